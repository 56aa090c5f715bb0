// Stand-in for the game's menu page (Assembly-CSharp): MenuPage, the component on every page of the
// menu, with its index (MenuPageIndex), its header, its state (opening, active, inactive under
// another page, activating again, closing) and its place in the page stack that MenuManager keeps.
// A page opens with a short intro (Opening, then Active) and closes with a short outro (Closing,
// then it leaves the stack and is destroyed). MenuHolder is the canvas object the open pages live
// under.
using UnityEngine;
using TMPro;

public enum MenuPageIndex
{
    Main,
    Settings,
    SettingsGraphics,
    SettingsAudio,
    SettingsControls,
    ServerList,
    Lobby,
    Esc,
    PopUpTwoOptions,
    PopUpTextInput,
}

public partial class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Inactive, Activating, Closing }

    // Seconds of the intro and outro animations.
    const float StateSeconds = 0.2f;

    public MenuPageIndex menuPageIndex;
    public TextMeshProUGUI menuHeader;
    public string menuHeaderName = "";
    public PageState currentPageState = PageState.Opening;
    public bool addedPageOnTop;
    public MenuPage parentPage;
    public bool pageIsOnTopOfOtherPage;
    public MenuPage pageUnderThisPage;
    public int interactionPriority;
    public bool isInteractable { get; private set; } = true;

    float stateTime;

    void Awake()
    {
        if (menuHeader != null && menuHeaderName.Length == 0) menuHeaderName = menuHeader.text;
    }

    public void SetInteractable(bool interactable) => isInteractable = interactable;

    public void PageStateSet(PageState state)
    {
        currentPageState = state;
        stateTime = 0f;
    }

    // The header's text and the name the page is known by.
    internal void SetHeader(string text)
    {
        menuHeaderName = text ?? "";
        if (menuHeader != null) menuHeader.text = menuHeaderName;
    }

    // Open and not on its way out or parked under another page.
    internal bool IsOpen => this != null && enabled && gameObject.activeInHierarchy
        && currentPageState != PageState.Closing && currentPageState != PageState.Inactive;

    // Closes this page; the page it was opened over becomes current again.
    internal void PageBack()
    {
        var manager = MenuManager.instance;
        PageStateSet(PageState.Closing);
        if (manager == null) return;
        manager.addedPagesOnTop.Remove(this);
        if (pageUnderThisPage != null) manager.PageSetCurrent(pageUnderThisPage.menuPageIndex, pageUnderThisPage);
        else if (manager.currentMenuPage == this) manager.currentMenuPage = null;
    }

    void Update()
    {
        stateTime += Time.unscaledDeltaTime;
        if (stateTime < StateSeconds) return;
        switch (currentPageState)
        {
            case PageState.Opening:
            case PageState.Activating:
                currentPageState = PageState.Active;
                break;
            case PageState.Closing:
                MenuManager.instance?.PageRemove(this);
                Destroy(gameObject);
                break;
        }
    }
}

// The canvas object that holds the open pages.
public partial class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;

    void Awake() => instance = this;
}
