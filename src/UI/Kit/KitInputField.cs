/*
 * Turns a cloned two-option settings row into a single-line text field. Init keeps the text object
 * from the row's button, deletes the button and the spare boxes, moves that text into a masked
 * input area, and hands typing to a KitTextInput added on the same object. MakeSearchBar and
 * MakeComposer are optional reshapes for after Init, and they depend on the width, inputArea and
 * labelTMP that Init sets. Each frame, Update turns mouse hover over the input area into the
 * input's hover flag, its focus on a left click, and the fill's alpha. In composer mode, each
 * redraw of the input calls FitToText, which grows the row and its fixed-height children and asks
 * the popup's scroll box to lay out again.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SharePermissions.UI.Kit;

internal sealed class KitInputField : KitElement
{
    /// <summary>
    /// Holds the default width until Init replaces it with KitRowLayout.WidthFor(this). Every later
    /// offset in this class is measured from it.
    /// </summary>
    private float width = KitRowLayout.Width;

    public TextMeshProUGUI labelTMP;
    public KitTextInput inputStringSystem;

    /// <summary>
    /// The x where the input box starts. The caption is given BoxLeft minus 10, and the input area
    /// starts 3 units past it.
    /// </summary>
    private const float BoxLeft = 90f;

    private RectTransform inputArea;
    private RawImage fill;
    private Color fillColor;
    private MenuPage page;
    private KitButton clearButton;
    /// <summary>
    /// The input area's height before any growth. FitToText measures the text's extra height
    /// against it.
    /// </summary>
    private float baseAreaHeight;
    /// <summary>
    /// Total height already added to the row, so FitToText applies only the difference from the new
    /// target.
    /// </summary>
    private float grown;

    internal void Init(string labelText, System.Action<string> onValueChanged, bool onlyNotifyOnSubmit, string placeholder, string defaultValue)
    {
        rectTransform = (RectTransform)transform;

        labelTMP = transform.Find("Element Name")?.GetComponentInChildren<TextMeshProUGUI>(true)
                   ?? GetComponentInChildren<TextMeshProUGUI>(true);
        labelTMP.text = labelText;

        TextMeshProUGUI inputTMP = null;

        // Keep the text the prefab's button held, then drop the button and the template's extra boxes
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            // The loop walks backwards because DestroyImmediate removes children at once. A text
            // moved to the end of the list sits past i, so it is not visited again.
            Transform child = transform.GetChild(i);
            if (child.GetComponent<Button>() != null)
            {
                TextMeshProUGUI grabbed = child.GetComponentInChildren<TextMeshProUGUI>(true);
                // Only the first button's text found from the end is kept. Any other button is
                // destroyed together with its text.
                if (grabbed != null && inputTMP == null)
                {
                    // Reparenting has to happen before DestroyImmediate, or the text would be
                    // destroyed with its button.
                    grabbed.transform.SetParent(transform, false);
                    inputTMP = grabbed;
                }
                DestroyImmediate(child.gameObject);
            }
            else if (child.name.StartsWith("Option Box") || child.name.StartsWith("RawImage (1)"))
            {
                DestroyImmediate(child.gameObject);
            }
        }
        if (inputTMP == null)
        {
            throw new System.InvalidOperationException($"The field template has no caption to type into - the game's menus changed");
        }

        width = KitRowLayout.WidthFor(this);
        KitRowLayout.Fit(rectTransform, width);
        KitRowLayout.Caption(labelTMP, BoxLeft - 10f);

        // Centres the box between BoxLeft and the row's right edge. For width 400 the centre is at
        // 245 and the box is 310 wide.
        KitRowLayout.Place(transform, "RawImage",
            (BoxLeft + width) / 2f,
            width - BoxLeft);

        fill = transform.Find("RawImage")?.GetComponent<RawImage>();
        if (fill != null)
        {
            // Keeps the original colour so that Update scales alpha from it, and never from an
            // already faded value.
            fillColor = fill.color;
        }

        GameObject areaObj = new GameObject("Input Area", typeof(RectTransform));
        inputArea = (RectTransform)areaObj.transform;
        inputArea.SetParent(transform, false);
        inputArea.anchorMin = inputArea.anchorMax = new Vector2(0f, 0.5f);
        inputArea.pivot = new Vector2(0f, 0.5f);
        // The area is anchored at the left middle. For width 400 it starts at x 93, is 304 wide
        // and 20 tall.
        inputArea.anchoredPosition = new Vector2(BoxLeft + 3f, -1f);
        inputArea.sizeDelta = new Vector2(width - BoxLeft - 6f, 20f);
        areaObj.AddComponent<RectMask2D>();

        // Long values scroll inside the masked area instead of wrapping
        inputTMP.transform.SetParent(inputArea, false);
        RectTransform textRect = inputTMP.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = new Vector2(0f, 1f);
        textRect.pivot = new Vector2(0f, 0.5f);
        // A 2000-wide strip anchored at the left, so text never wraps. KitTextInput shifts it left
        // once the text overflows the mask.
        textRect.sizeDelta = new Vector2(2000f, 0f);
        textRect.anchoredPosition = Vector2.zero;
        inputTMP.enableAutoSizing = false;
        inputTMP.enableWordWrapping = false;
        inputTMP.overflowMode = TextOverflowModes.Overflow;
        inputTMP.alignment = TextAlignmentOptions.MidlineLeft;
        inputTMP.margin = new Vector4(2f, 0f, 0f, 0f);
        inputTMP.fontSizeMin = inputTMP.fontSizeMax = inputTMP.fontSize = 16f;

        inputStringSystem = gameObject.AddComponent<KitTextInput>();
        inputStringSystem.inputTMP = inputTMP;
        inputStringSystem.maskRectTransform = inputArea;
        inputStringSystem.onValueChanged = onValueChanged;
        inputStringSystem.onlyNotifyOnSubmit = onlyNotifyOnSubmit;
        inputStringSystem.placeholder = placeholder ?? "";
        // Notify is false, so the default value does not fire onValueChanged.
        inputStringSystem.SetValue(defaultValue ?? "", false);

        // The field may not be under a page yet. Update and OnTransformParentChanged look for the
        // page again.
        page = GetComponentInParent<MenuPage>();
    }

    internal System.Action onSubmit
    {
        // Reads inputStringSystem, which exists only after Init. Using this before Init throws.
        get => inputStringSystem.onSubmit;
        set => inputStringSystem.onSubmit = value;
    }

    // Search bar: caption gone, an X appears once there is text and clears it
    internal void MakeSearchBar()
    {
        labelTMP.gameObject.SetActive(false);

        // Leaves room for the 22-wide X at width minus 24. For width 400 the box is centred at 188
        // and is 372 wide, the area is 366 wide from x 5, and the X sits at x 376.
        float areaWidth = width - 24f - 2f;
        KitRowLayout.Place(transform, "RawImage", (2f + areaWidth) / 2f, areaWidth - 2f);

        inputArea.anchoredPosition = new Vector2(5f, inputArea.anchoredPosition.y);
        inputArea.sizeDelta = new Vector2(areaWidth - 8f, inputArea.sizeDelta.y);

        clearButton = MenuKit.CreateREPOButton("X", () =>
        {
            // Unfocuses first, then clears with notify true. onValueChanged receives "" even if
            // the field was already empty.
            inputStringSystem.isFocused = false;
            inputStringSystem.SetValue("", true);
        }, transform);
        clearButton.labelTMP.enableAutoSizing = false;
        clearButton.labelTMP.fontSize = 16f;
        clearButton.labelTMP.alignment = TextAlignmentOptions.Center;
        clearButton.overrideButtonSize = new Vector2(22f, 21f);
        clearButton.rectTransform.localPosition = new Vector3(width - 24f, 2f, 0f);
        // Starts hidden. Update shows it while the value has text.
        clearButton.gameObject.SetActive(false);
    }

    // Text composer: the input grows with its text and an empty slot is kept at the side
    internal RectTransform MakeComposer(float captionWidth, float rightReserve)
    {
        // For width 400 and rightReserve 60, the box is centred at 170 and is 336 wide. The slot
        // then starts at 342 and is 56 wide.
        float contentWidth = width - rightReserve;
        KitRowLayout.Refit(rectTransform, width, contentWidth);

        RectTransform image = KitRowLayout.Place(transform, "RawImage", contentWidth / 2f, contentWidth - 4f);

        // An empty rect beside the bar for the caller to fill
        RectTransform slot = new GameObject("Side Slot", typeof(RectTransform)).transform as RectTransform;
        slot.SetParent(transform, false);
        float slotLeft = contentWidth + 2f;
        float slotWidth = width - 2f - slotLeft;
        if (image != null)
        {
            slot.anchorMin = image.anchorMin;
            slot.anchorMax = image.anchorMax;
            slot.pivot = image.pivot;
            slot.sizeDelta = new Vector2(slotWidth, image.sizeDelta.y);
            // Adding slotWidth times pivot.x puts the slot's left edge at slotLeft, whatever pivot
            // was copied from the image.
            slot.anchoredPosition = new Vector2(slotLeft + slotWidth * slot.pivot.x, image.anchoredPosition.y);
        }
        else
        {
            slot.anchorMin = slot.anchorMax = new Vector2(0f, 0.5f);
            slot.pivot = new Vector2(0f, 0.5f);
            slot.sizeDelta = new Vector2(slotWidth, 22f);
            slot.anchoredPosition = new Vector2(slotLeft, 0f);
        }

        // The caption is right-aligned at contentWidth minus 6. For contentWidth 340 and
        // captionWidth 80, the area is 246 wide from x 6, and the caption spans 254 to 334.
        float areaWidth = contentWidth - captionWidth - 8f;
        inputArea.anchoredPosition = new Vector2(6f, inputArea.anchoredPosition.y);
        inputArea.sizeDelta = new Vector2(areaWidth - 6f, inputArea.sizeDelta.y);
        // The height is taken before any growth: the 20 that Init set.
        baseAreaHeight = inputArea.sizeDelta.y;

        RectTransform captionRect = labelTMP.rectTransform;
        captionRect.anchorMin = captionRect.anchorMax = new Vector2(0f, 0.5f);
        captionRect.pivot = new Vector2(1f, 0.5f);
        captionRect.anchoredPosition = new Vector2(contentWidth - 6f, -1f);
        captionRect.sizeDelta = new Vector2(captionWidth, 36f);
        labelTMP.alignment = TextAlignmentOptions.MidlineRight;
        labelTMP.margin = Vector4.zero;
        labelTMP.overflowMode = TextOverflowModes.Overflow;
        labelTMP.enableWordWrapping = false;
        labelTMP.enableAutoSizing = false;
        (transform.Find("Element Name") ?? labelTMP.transform).SetAsLastSibling();

        TMP_Text inputTMP = inputStringSystem.inputTMP;
        RectTransform textRect = inputTMP.rectTransform;
        textRect.anchorMin = Vector2.zero;
        // The text now stretches over the area instead of the 2000-wide strip. With wrap set on
        // the input, KitTextInput skips its horizontal shift.
        textRect.anchorMax = Vector2.one;
        textRect.pivot = new Vector2(0f, 0.5f);
        textRect.sizeDelta = Vector2.zero;
        textRect.anchoredPosition = Vector2.zero;
        inputTMP.enableWordWrapping = true;
        inputStringSystem.wrap = true;
        // Hooked before the first FitToText, so every later redraw measures the text again.
        inputStringSystem.onRedrawn = FitToText;

        FitToText();
        return slot;
    }

    // Grows the row and its fixed-height panels to fit the text, then has the popup's scroll box re-lay its elements
    private void FitToText()
    {
        KitTextInput input = inputStringSystem;
        if (input == null || input.inputTMP == null)
        {
            return;
        }

        // The "|" makes the measurement include the caret, so the height stays the same when the
        // caret blinks. An empty value is measured by its placeholder.
        string value = input.currentValue.Length > 0 ? input.currentValue + "|" : input.placeholder;
        float wrapWidth = inputArea.rect.width - 2f;
        // Returns when the area has not been laid out yet, that is, when its width is 2 or less.
        if (wrapWidth <= 0f)
        {
            return;
        }

        float needed = input.inputTMP.GetPreferredValues(value, wrapWidth, 0f).y;
        // The extra height is rounded up and is never negative. If 40 is needed over a base of 20,
        // the target is ceil(22) = 22. If 15 is needed, the target is 0.
        float target = Mathf.Max(0f, Mathf.Ceil(needed + 2f - baseAreaHeight));
        float delta = target - grown;
        // Changes under half a unit are skipped, so an unchanged text causes no re-layout.
        if (Mathf.Abs(delta) < 0.5f)
        {
            return;
        }

        grown = target;
        // Delta can be negative, which shrinks the row back as text is removed.
        GrowChildren(transform, delta);
        rectTransform.sizeDelta += new Vector2(0f, delta);

        // The scroll box sized its content when the row was placed, told to redo that now that the row is taller
        GetComponentInParent<KitPopupPage>(true)?.scrollView?.UpdateElements();
    }

    // Grows fixed-height children, skipping vertically stretched ones and buttons
    private static void GrowChildren(Transform parent, float delta)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            if (parent.GetChild(i) is not RectTransform child)
            {
                continue;
            }

            // Children stretched vertically follow their parent on their own, and buttons keep
            // their size. Their descendants are skipped as well.
            if (!Mathf.Approximately(child.anchorMin.y, child.anchorMax.y) || child.GetComponent<KitButton>() != null)
            {
                continue;
            }

            child.sizeDelta += new Vector2(0f, delta);
            GrowChildren(child, delta);
        }
    }

    private void Update()
    {
        if (clearButton != null)
        {
            // Only a search bar has a clear button.
            bool hasText = inputStringSystem.currentValue.Length > 0;
            if (clearButton.gameObject.activeSelf != hasText)
            {
                clearButton.gameObject.SetActive(hasText);
            }
        }

        if (page == null)
        {
            page = GetComponentInParent<MenuPage>();
        }
        // The parent scroll box is passed in, so KitScrollHoverPatch can limit hover inside kit
        // popups to their mask.
        bool hovering = page != null && SemiFunc.UIMouseHover(page, inputArea, null, 0f, 0f, GetComponentInParent<MenuScrollBox>());
        inputStringSystem.isHovering = hovering;

        if (fill != null)
        {
            // The alpha is 0.4, 0.22 or 0.1 of the original, in that order of precedence. An
            // original alpha of 0.5 hovered gives 0.11.
            float strength = inputStringSystem.isFocused ? 0.4f : (hovering ? 0.22f : 0.1f);
            Color want = fillColor;
            want.a = fillColor.a * strength;
            // Assigns only on change, so the graphic is not touched every frame.
            if (fill.color != want)
            {
                fill.color = want;
            }
        }

        if (Input.GetMouseButtonDown(0))
        {
            // Any left click sets focus to whether this field is hovered, so clicking elsewhere
            // unfocuses it.
            inputStringSystem.isFocused = hovering;
        }
    }

    private void OnTransformParentChanged()
    {
        // Finds the page again and points the row's game buttons, such as the X, at the new page
        // and scroll box.
        page = GetComponentInParent<MenuPage>();
        MenuKit.Rehome(this);
    }
}
