/*
 * Turns a template menu row into a labelled single-line text box and runs it each frame. Init
 * removes the row's button and decoration children but keeps one button caption as the editable
 * text. It puts that caption inside a clipping Input Area and hands typing to an added
 * KitTextInput. MakeSearchBar can reshape the result afterwards. Update then sets hover, focus,
 * fill alpha and the clear button from that input component's state, looking up the owning
 * MenuPage lazily.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SharePermissions.UI.Kit;

internal sealed class KitInputField : KitElement
{
    private const float BoxLeft = 90f;

    public TextMeshProUGUI? labelTMP;
    public KitTextInput inputStringSystem = null!;
    private RectTransform inputArea = null!;
    private RawImage? fill;
    private Color fillColor;
    private MenuPage? page;
    private KitButton? clearButton;

    internal void Init(string labelText, Action<string> onValueChanged, bool onlyNotifyOnSubmit, string placeholder, string defaultValue)
    {
        rectTransform = (RectTransform)transform;

        Transform labels = transform.Find("Element Name");
        // Prefers text under the Element Name child, otherwise takes the first text anywhere in
        // the row.
        labelTMP = labels?.GetComponentInChildren<TextMeshProUGUI>(true) ?? GetComponentInChildren<TextMeshProUGUI>(true);
        labelTMP.text = labelText;

        TextMeshProUGUI? caption = null;
        // Walks children from last to first because DestroyImmediate removes them at once, which
        // would shift the indices of later children.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            if (child.GetComponent<Button>() != null)
            {
                TextMeshProUGUI? childText = child.GetComponentInChildren<TextMeshProUGUI>(true);
                // Only the first caption found is kept, which belongs to the last button child; it
                // is moved up to the row before its button is destroyed so it survives.
                if (childText != null && caption == null)
                {
                    childText.transform.SetParent(transform, false);
                    caption = childText;
                }
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            else if (child.name.StartsWith("Option Box") || child.name.StartsWith("RawImage (1)"))
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }
        if (caption == null)
        {
            throw new InvalidOperationException("The field template has no caption to type into - the game's menus changed");
        }

        KitRowLayout.Fit(rectTransform);
        KitRowLayout.Caption(labelTMP, BoxLeft - 10f);

        KitRowLayout.Place(transform, "RawImage", 173f, 166f);
        fill = transform.Find("RawImage")?.GetComponent<RawImage>();
        if (fill != null)
        {
            fillColor = fill.color;
        }

        GameObject area = new("Input Area", typeof(RectTransform));
        inputArea = (RectTransform)area.transform;
        inputArea.SetParent(transform, false);
        inputArea.anchorMin = inputArea.anchorMax = new Vector2(0f, 0.5f);
        inputArea.pivot = new Vector2(0f, 0.5f);
        // The text area starts 3 units right of the box edge (x 93), and its RectMask2D clips the
        // caption to 160 by 20.
        inputArea.anchoredPosition = new Vector2(BoxLeft + 3f, -1f);
        inputArea.sizeDelta = new Vector2(160f, 20f);
        area.AddComponent<RectMask2D>();

        caption.transform.SetParent(inputArea, false);
        RectTransform captionRect = caption.rectTransform;
        captionRect.anchorMin = Vector2.zero;
        captionRect.anchorMax = new Vector2(0f, 1f);
        captionRect.pivot = new Vector2(0f, 0.5f);
        // A 2000-wide, left-pivoted caption does not wrap; KitTextInput shifts it left so the end
        // of long text stays inside the mask.
        captionRect.sizeDelta = new Vector2(2000f, 0f);
        captionRect.anchoredPosition = Vector2.zero;
        caption.enableAutoSizing = false;
        caption.fontSizeMin = caption.fontSizeMax = caption.fontSize = 16f;
        caption.enableWordWrapping = false;
        caption.overflowMode = TextOverflowModes.Overflow;
        caption.alignment = TextAlignmentOptions.Left;
        caption.margin = new Vector4(2f, 0f, 0f, 0f);

        inputStringSystem = gameObject.AddComponent<KitTextInput>();
        inputStringSystem.inputTMP = caption;
        inputStringSystem.maskRectTransform = inputArea;
        inputStringSystem.onValueChanged = onValueChanged;
        inputStringSystem.onlyNotifyOnSubmit = onlyNotifyOnSubmit;
        inputStringSystem.placeholder = placeholder ?? "";
        // The default value is set without notifying, so the change callback does not fire while
        // the field is being built.
        inputStringSystem.SetValue(defaultValue ?? "", false);

        page = GetComponentInParent<MenuPage>();
    }

    /// <summary>
    /// Forwards to the input component, so it only works after Init has created it.
    /// </summary>
    internal Action? onSubmit
    {
        get => inputStringSystem.onSubmit;
        set => inputStringSystem.onSubmit = value;
    }

    /// <summary>
    /// Must follow Init. It hides the label, passes 116 and 228 to Place for the 230-wide box,
    /// moves the text area to x 5 with width 222, and adds a hidden X button at x 232.
    /// </summary>
    internal void MakeSearchBar()
    {
        labelTMP!.gameObject.SetActive(false);

        const float boxWidth = 230f;
        KitRowLayout.Place(transform, "RawImage", (2f + boxWidth) / 2f, boxWidth - 2f);

        inputArea.anchoredPosition = new Vector2(5f, inputArea.anchoredPosition.y);
        inputArea.sizeDelta = new Vector2(boxWidth - 8f, inputArea.sizeDelta.y);

        // Clearing unfocuses first, then sets an empty value with notify, so listeners hear about
        // it even if the field was already empty.
        clearButton = MenuKit.CreateREPOButton("X", () =>
        {
            inputStringSystem.isFocused = false;
            inputStringSystem.SetValue("", true);
        }, transform);
        clearButton.labelTMP.enableAutoSizing = false;
        clearButton.labelTMP.fontSize = 16f;
        clearButton.labelTMP.alignment = TextAlignmentOptions.Center;
        clearButton.overrideButtonSize = new Vector2(22f, 21f);
        clearButton.rectTransform.localPosition = new Vector3(boxWidth + 2f, 2f, 0f);
        clearButton.gameObject.SetActive(false);
    }

    private void Update()
    {
        // Shows the clear button only while there is text, and changes its active state only when
        // it differs.
        if (clearButton != null && clearButton.gameObject.activeSelf != (inputStringSystem.currentValue.Length > 0))
        {
            clearButton.gameObject.SetActive(inputStringSystem.currentValue.Length > 0);
        }

        if (page == null)
        {
            page = GetComponentInParent<MenuPage>();
        }

        bool hover = page != null && SemiFunc.UIMouseHover(page, inputArea, null, 0.0f, 0.0f, GetComponentInParent<MenuScrollBox>());
        inputStringSystem.isHovering = hover;

        if (fill != null)
        {
            // Fill alpha is a fraction of the template's alpha: 0.4 when focused, 0.22 when
            // hovered, 0.1 otherwise; e.g. alpha 0.5 while hovered becomes 0.11.
            float factor = inputStringSystem.isFocused ? 0.4f : hover ? 0.22f : 0.1f;
            Color target = new(fillColor.r, fillColor.g, fillColor.b, fillColor.a * factor);
            if (fill.color != target)
            {
                fill.color = target;
            }
        }

        // A left click focuses the field when it lands over the text area and unfocuses it
        // anywhere else, including on the clear button, which sits outside that area.
        if (Input.GetMouseButtonDown(0))
        {
            inputStringSystem.isFocused = hover;
        }
    }

    /// <summary>
    /// Reparenting can change which page is an ancestor, so the cached page is refreshed before
    /// MenuKit.Rehome runs.
    /// </summary>
    private void OnTransformParentChanged()
    {
        page = GetComponentInParent<MenuPage>();
        MenuKit.Rehome(this);
    }
}
