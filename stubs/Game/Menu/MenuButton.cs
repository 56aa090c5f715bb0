// Stand-in for the game's MenuButton and MenuButtonPopUp (Assembly-CSharp). A MenuButton sits on a
// UI Button with a caption under it; it tracks the mouse over it (SemiFunc.UIMouseHover), paints its
// caption in its rest/hover/click colours, and on a click runs OnSelect: a disabled button only
// makes the dud sound, a button with a MenuButtonPopUp asks its question first, any other runs the
// Button's onClick. MenuButtonKick is the look of a player row's kick button.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class MenuButton : MonoBehaviour
{
    static readonly Color RestColor = new Color(0.55f, 0.55f, 0.55f, 1f);
    static readonly Color HoverColor = Color.white;
    static readonly Color ClickColor = new Color(1f, 0.85f, 0.1f, 1f);
    const float ClickSeconds = 0.2f;

    public TextMeshProUGUI buttonText;
    public string buttonTextString = "";
    public MenuPage parentPage;
    public MenuScrollBox menuScrollBox;
    public bool hovering;
    public bool customHoverArea;
    public bool customColors;
    public Color colorNormal = RestColor;
    public Color colorHover = HoverColor;
    public Color colorClick = ClickColor;
    public bool disabled;
    // Whether the button's box follows its caption's width.
    public bool resizeButton = true;
    public Vector2 originalButtonPosition;
    public Vector3 buttonTextSelectedOriginalPos;
    public Vector3 buttonTextHoverPos;

    Button button;
    RectTransform rectTransform;
    float clickTimer;

    void Awake()
    {
        button = GetComponent<Button>();
        rectTransform = transform as RectTransform;
        if (buttonText == null) buttonText = GetComponentInChildren<TextMeshProUGUI>(true);
        if (buttonText != null)
        {
            if (buttonTextString.Length == 0) buttonTextString = buttonText.text;
            buttonTextSelectedOriginalPos = buttonText.transform.localPosition;
            buttonTextHoverPos = buttonTextSelectedOriginalPos + Vector3.up;
        }
        if (rectTransform != null) originalButtonPosition = rectTransform.localPosition;
    }

    void Start()
    {
        // A button with colours of its own keeps them; any other clicks in the game's yellow.
        if (!customColors && AssetManager.instance != null) colorClick = AssetManager.instance.colorYellow;
        if (parentPage == null || !transform.IsChildOf(parentPage.transform)) parentPage = GetComponentInParent<MenuPage>();
        if (menuScrollBox == null) menuScrollBox = GetComponentInParent<MenuScrollBox>();
        if (resizeButton) ResizeToText();
    }

    // The page this button is on now (a moved button may still name its old one).
    internal MenuPage ParentPageNow =>
        parentPage != null && transform.IsChildOf(parentPage.transform) ? parentPage : GetComponentInParent<MenuPage>();

    // Fits the button's box to its caption.
    public void ResizeToText()
    {
        if (buttonText == null || rectTransform == null) return;
        buttonText.ForceMeshUpdate();
        var size = buttonText.GetPreferredValues(buttonText.text);
        rectTransform.sizeDelta = new Vector2(size.x + 10f, rectTransform.sizeDelta.y);
    }

    void Update()
    {
        var page = ParentPageNow;
        var manager = MenuManager.instance;
        bool wasHovering = hovering;
        hovering = page != null && manager != null && manager.TakesInput(page) && rectTransform != null
            && SemiFunc.UIMouseHover(page, rectTransform, name, customHoverArea ? 0f : 2f, customHoverArea ? 0f : 2f, menuScrollBox);
        if (hovering && !wasHovering && !disabled) manager.MenuEffectHover();
        if (hovering && Input.GetMouseButtonDown(0)) OnSelect();

        clickTimer -= Time.unscaledDeltaTime;
        if (buttonText != null)
        {
            buttonText.color = clickTimer > 0f ? colorClick : hovering ? colorHover : colorNormal;
            buttonText.transform.localPosition = hovering ? buttonTextHoverPos : buttonTextSelectedOriginalPos;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelect() => Select();

    void Select()
    {
        var manager = MenuManager.instance;
        if (disabled)
        {
            if (manager != null) manager.MenuEffectClick(MenuManager.MenuClickEffectType.Dud, ParentPageNow);
            return;
        }
        clickTimer = ClickSeconds;
        if (manager != null) manager.MenuEffectClick(MenuManager.MenuClickEffectType.Action, ParentPageNow);
        var popUp = GetComponent<MenuButtonPopUp>();
        if (popUp != null && manager != null)
        {
            manager.PagePopUpTwoOptions(popUp, popUp.headerText, null, popUp.headerColor, popUp.bodyText, null,
                popUp.option1Text, null, popUp.option2Text, null, popUp.richText);
            return;
        }
        if (button != null) button.onClick.Invoke();
    }
}

// The question a button asks before it acts, and what each answer does.
public partial class MenuButtonPopUp : MonoBehaviour
{
    public string headerText = "";
    public Color headerColor = new Color(1f, 0.55f, 0f, 1f);
    public string bodyText = "";
    public string option1Text = "Yes";
    public string option2Text = "No";
    public bool richText = true;
    public UnityEvent option1Event = new UnityEvent();
    public UnityEvent option2Event = new UnityEvent();
}

// The look of the kick button on a player row: the background behind its caption.
public partial class MenuButtonKick : MonoBehaviour
{
    public RectTransform backgroundRect;
}
