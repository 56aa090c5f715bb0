/*
 * Holds a text value, reads the keyboard while focused, and draws either the value or its
 * placeholder, with a blinking caret, into inputTMP. The focus setter adds each focused input to
 * the static Focused set and removes it again, which is what hasAnyFocus reads. Update types while
 * focused, then calls Redraw(false), which writes only when the text or colour changed. Edits
 * reach onValueChanged either at once or only on Enter, depending on onlyNotifyOnSubmit.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;

namespace SharePermissions.UI.Kit;

internal sealed class KitTextInput : MonoBehaviour
{
    private const int MaxLength = 500;

    public TMP_Text inputTMP;
    public RectTransform maskRectTransform;
    public System.Action<string> onValueChanged;
    public System.Action onSubmit;
    public bool onlyNotifyOnSubmit;
    public bool wrap;
    public System.Action onRedrawn;
    public string placeholder = "";

    public string currentValue { get; private set; } = "";

    /// <summary>
    /// Clean drops control characters, so a cleaned value is drawn as text that differs from this
    /// start value.
    /// </summary>
    private string shownText = "\0";
    private bool focused;
    private Color shownColor;

    private static readonly HashSet<KitTextInput> Focused = new HashSet<KitTextInput>();

    private static readonly Color FocusedColor = Color.white;
    private static readonly Color UnfocusedColor = new Color(0.6f, 0.6f, 0.6f);
    private static readonly Color HoverColor = new Color(0.85f, 0.85f, 0.85f);
    private static readonly Color PlaceholderColor = new Color(1f, 0.6f, 0.4f, 0.85f);
    private static readonly Color PlaceholderFocusedColor = new Color(1f, 0.6f, 0.4f, 0.5f);

    /// <summary>
    /// Frame of the last Escape that unfocused an input, or -1 until one has.
    /// </summary>
    internal static int EscapeFrame { get; private set; } = -1;
    public static bool hasAnyFocus => Focused.Count > 0;

    // Set by the owning field from its own hover check
    public bool isHovering { get; internal set; }

    public bool isFocused
    {
        get => focused;
        set
        {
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
        string cleaned = Clean(value);
        // An unchanged value only redraws. With notify set, onValueChanged fires even when nothing
        // changed.
        if (cleaned == currentValue && !notify)
        {
            Redraw(true);
            return;
        }

        currentValue = cleaned;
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

        Redraw(false);
    }

    private void Type()
    {
        string before = currentValue;
        bool submit = false;

        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.V))
        {
            // Pasting goes through Clean, which turns newlines into spaces and caps the value at
            // 500. Other keys are ignored for that frame.
            currentValue = Clean(currentValue + GUIUtility.systemCopyBuffer);
        }
        else
        {
            foreach (char c in Input.inputString)
            {
                if (c == '\b')
                {
                    if (currentValue.Length > 0)
                    {
                        // Removes the last UTF-16 char. Backspace on an empty value does nothing.
                        currentValue = currentValue.Substring(0, currentValue.Length - 1);
                    }
                }
                else if (c == '\n' || c == '\r')
                {
                    // Enter marks a submit, but any later characters in the same frame are still
                    // typed.
                    submit = true;
                }
                else if (!char.IsControl(c) && currentValue.Length < MaxLength)
                {
                    currentValue += c;
                }
            }
        }

        // Escape unfocuses after this frame's characters have already been applied.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            EscapeFrame = Time.frameCount;
            isFocused = false;
        }

        if (currentValue != before && !onlyNotifyOnSubmit)
        {
            onValueChanged?.Invoke(currentValue);
        }

        if (submit)
        {
            // In submit-only mode the listener hears the value once, here. Unfocusing comes before
            // onSubmit.
            if (onlyNotifyOnSubmit)
            {
                onValueChanged?.Invoke(currentValue);
            }
            isFocused = false;
            onSubmit?.Invoke();
        }
    }

    private static string Clean(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        StringBuilder sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            // Line breaks and tabs become spaces, and other control characters are dropped. "a\tb"
            // becomes "a b".
            if (c == '\n' || c == '\r' || c == '\t')
            {
                sb.Append(' ');
            }
            else if (!char.IsControl(c))
            {
                sb.Append(c);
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
        // The caret shows for the first half of each second of unscaled time.
        bool caretShown = focused && Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f;

        string text;
        Color color;
        bool richText;
        if (empty)
        {
            // A hidden caret is drawn fully transparent, so the placeholder does not move as the
            // caret blinks.
            text = (focused
                       ? (caretShown ? "<color=#FFFFFF>|</color>" : "<alpha=#00>|<alpha=#FF>")
                       : "") + placeholder;
            color = focused ? PlaceholderFocusedColor : PlaceholderColor;
            richText = true;
        }
        else
        {
            text = currentValue + (caretShown ? "|" : (focused ? " " : ""));
            color = focused ? FocusedColor : (isHovering ? HoverColor : UnfocusedColor);
            // Rich text is off for real values, so typed tags show as they are.
            richText = false;
        }

        if (!force && text == shownText && color == shownColor)
        {
            return;
        }
        shownText = text;
        shownColor = color;

        inputTMP.richText = richText;
        inputTMP.text = text;
        inputTMP.color = color;

        // A single line scrolls, shifting left only once the whole text wouldn't fit anyway
        if (maskRectTransform != null && !wrap)
        {
            float textWidth = inputTMP.GetPreferredValues(text).x;
            float visibleWidth = maskRectTransform.rect.width;
            RectTransform rect = inputTMP.rectTransform;
            Vector3 offset = rect.localPosition;
            // Text wider than the mask shifts left. With a visible width of 300 and text 350 wide,
            // x is -52. Narrower text stays at 0.
            offset.x = Mathf.Min(0f, visibleWidth - textWidth - 2f);
            rect.localPosition = offset;
        }

        // Fires after every write, not on skipped frames.
        onRedrawn?.Invoke();
    }

    private void OnDisable()
    {
        // Leaving focus here also takes the input out of the Focused set.
        isFocused = false;
    }

    private void OnDestroy()
    {
        Focused.Remove(this);
    }
}
