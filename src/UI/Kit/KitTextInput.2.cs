/*
 * Holds the text of one field and edits it from keyboard input each frame while focused, capping
 * its length at 500 and removing control characters. A static set records which instances are
 * focused, so other code can ask whether any field is taking keys, and EscapeFrame records when
 * Escape released one. Value changes are reported either live or only on Enter, depending on
 * onlyNotifyOnSubmit. Redraw paints the value or the placeholder with a blinking caret onto the
 * assigned TMP text and scrolls it inside the mask.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;

namespace SharePermissions.UI.Kit;

/// <summary>
///     Plain, system-typed text input; the input field is a thin display around this.
/// </summary>
internal sealed class KitTextInput : MonoBehaviour
{
    private const int MaxLength = 500;
    /// <summary>
    /// Kept in step by isFocused and OnDestroy; hasAnyFocus reads its count.
    /// </summary>
    private static readonly HashSet<KitTextInput> Focused = new();
    private static readonly Color FocusedColor = Color.white;
    private static readonly Color UnfocusedColor = new(0.6f, 0.6f, 0.6f);
    private static readonly Color HoverColor = new(0.85f, 0.85f, 0.85f);
    private static readonly Color PlaceholderColor = new(1f, 0.6f, 0.4f, 0.85f);
    private static readonly Color PlaceholderFocusedColor = new(1f, 0.6f, 0.4f, 0.5f);

    public TMP_Text inputTMP = null!;
    public RectTransform? maskRectTransform;
    public Action<string>? onValueChanged;
    public Action? onSubmit;
    public bool onlyNotifyOnSubmit;
    public string placeholder = "";

    private bool focused;

    /// <summary>Frame (Time.frameCount) on which Escape released a field.</summary>
    internal static int EscapeFrame { get; private set; } = -1;

    public static bool hasAnyFocus => Focused.Count > 0;
    public bool isHovering { get; internal set; }
    /// <summary>
    /// Starts as a control-character sentinel, so the first comparison in Redraw normally fails and
    /// the text is written.
    /// </summary>
    private string shownText = "\0";
    private Color shownColor;

    public string currentValue { get; private set; } = "";

    public bool isFocused
    {
        get => focused;
        set
        {
            // Repeated assignments are ignored, so the set and the redraw change only on real
            // transitions.
            if (focused == value)
            {
                return;
            }
            focused = value;
            if (value)
            {
                Focused.Add(this);
            }
            else
            {
                Focused.Remove(this);
            }
            Redraw(true);
        }
    }

    public void SetValue(string value, bool notify)
    {
        string next = Clean(value);
        // An unchanged value without notify only repaints; with notify, the callback fires even
        // when the value is the same.
        if (next == currentValue && !notify)
        {
            Redraw(true);
            return;
        }
        currentValue = next;
        Redraw(true);
        if (notify)
        {
            onValueChanged?.Invoke(currentValue);
        }
    }

    private void Update()
    {
        if (focused)
        {
            if (MenuManager.instance != null)
            {
                MenuManager.instance.TextInputActive();
            }
            Type();
        }

        // The caret blinks without an event to trigger the redraw.
        Redraw(false);
    }

    private void Type()
    {
        string before = currentValue;
        bool submit = false;

        // Ctrl+V appends the cleaned clipboard instead of reading typed characters that frame;
        // e.g. 495 characters plus a 10-character paste keeps 500.
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.V))
        {
            currentValue = Clean(currentValue + GUIUtility.systemCopyBuffer);
        }
        else
        {
            string typed = Input.inputString;
            for (int i = 0; i < typed.Length; i++)
            {
                char code = typed[i];
                // Backspace drops the last char, and Enter only flags a submit, so later
                // characters in the same frame are still applied.
                if (code == '\b')
                {
                    if (currentValue.Length > 0)
                    {
                        currentValue = currentValue.Substring(0, currentValue.Length - 1);
                    }
                }
                else if (code == '\n' || code == '\r')
                {
                    submit = true;
                }
                else if (!char.IsControl(code) && currentValue.Length < MaxLength)
                {
                    currentValue += code;
                }
            }
        }

        // Escape unfocuses after typing has been applied, and a live change is still reported
        // below.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            EscapeFrame = Time.frameCount;
            isFocused = false;
        }

        if (currentValue != before && !onlyNotifyOnSubmit)
        {
            onValueChanged?.Invoke(currentValue);
        }

        // With onlyNotifyOnSubmit, the single notification carries the final value; the field is
        // released before onSubmit runs.
        if (submit)
        {
            if (onlyNotifyOnSubmit)
            {
                onValueChanged?.Invoke(currentValue);
            }
            isFocused = false;
            onSubmit?.Invoke();
        }
    }

    /// <summary>
    /// Line breaks and tabs become spaces, other control characters are dropped, and output stops
    /// at 500; e.g. a, tab, b, carriage return becomes "a b ".
    /// </summary>
    private static string Clean(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        StringBuilder sb = new(value.Length);
        foreach (char c in value)
        {
            switch (c)
            {
                case '\n':
                case '\r':
                case '\t':
                    sb.Append(' ');
                    break;
                default:
                {
                    if (!char.IsControl(c))
                    {
                        sb.Append(c);
                    }
                    break;
                }
            }
            if (sb.Length >= MaxLength)
            {
                break;
            }
        }
        return sb.ToString();
    }

    private void Redraw(bool force)
    {
        if (inputTMP == null)
        {
            return;
        }

        bool empty = currentValue.Length == 0;
        // The caret is visible during the first half of each unscaled second.
        bool caret = focused && Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f;
        string text;
        Color color;
        bool rich;
        if (empty)
        {
            // On the off phase the caret of an empty focused field is drawn fully transparent, so
            // the placeholder after it does not shift as it blinks.
            text = focused
                ? (caret ? "<color=#FFFFFF>|</color>" : "<alpha=#00>|<alpha=#FF>") + placeholder
                : placeholder;
            color = focused ? PlaceholderFocusedColor : PlaceholderColor;
            rich = true;
        }
        else
        {
            text = currentValue + (caret ? "|" : focused ? " " : "");
            color = focused ? FocusedColor : isHovering ? HoverColor : UnfocusedColor;
            // Rich text is off for typed values, so any tags a user types appear literally.
            rich = false;
        }
        // Unforced calls skip the TMP update when nothing visible has changed.
        if (!force && text == shownText && color == shownColor)
        {
            return;
        }
        shownText = text;
        shownColor = color;

        inputTMP.richText = rich;
        inputTMP.text = text;
        inputTMP.color = color;

        if (maskRectTransform != null)
        {
            // Text wider than the mask is shifted left to keep its end in view; e.g. a view of 160
            // and text of 200 give x -42, while shorter text stays at 0.
            float width = inputTMP.GetPreferredValues(text).x;
            float viewWidth = maskRectTransform.rect.width;
            inputTMP.rectTransform.localPosition = new Vector3(
                Mathf.Min(0f, viewWidth - width - 2f),
                inputTMP.rectTransform.localPosition.y,
                inputTMP.rectTransform.localPosition.z);
        }
    }

    /// <summary>
    /// Disabling releases focus, which also removes the instance from the static set.
    /// </summary>
    private void OnDisable() => isFocused = false;

    /// <summary>
    /// Drops the static reference so a destroyed field cannot keep hasAnyFocus true.
    /// </summary>
    private void OnDestroy() => Focused.Remove(this);
}
