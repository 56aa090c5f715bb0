// Stand-in for the game's MenuManager (Assembly-CSharp): the menu's page stack (the pages that are
// open, the current one, pages added on top of it, pages parked inactive under another), the page
// prefabs by index, the pop-ups (two options, text input), the menu's sounds, and the page the
// game shows for where the run is: when a level's scene has loaded, the pages of the scene before
// are gone and the main menu level shows the main menu page, the lobby menu level the lobby page;
// in any other level Escape opens the ESC page. The manager and the holder outlive scene loads.
//
// Entries for the host (public and static; called by reflection inside a game instance):
//   void     MenuManager.Boot()              builds the menu (manager, holder, page prefabs) once;
//                                            GameWorld.Boot calls it. From then on the pages follow
//                                            the level at each scene load: the main menu page opens
//                                            with the first.
//   bool     MenuManager.Click(string label) clicks the button with this caption on the page that
//                                            takes input (rich text ignored, case-insensitive; failing
//                                            an exact caption, one that starts with the label and a
//                                            space): a game MenuButton through OnSelect, else a plain
//                                            UI Button with that caption; false when there is none.
//   string[] MenuManager.OpenPages()         the open pages, bottom to top: "name [state]" each, the
//                                            one taking input marked with "*".
//   GameObject[] MenuManager.ShownPages()    the pages on screen, bottom to top (not those parked
//                                            inactive under another page, nor those closing): what
//                                            the host's screen walks.
// Each method the mod patches (MenuButton.OnSelect, the pages' Start/Update, ButtonStart, the server
// list's, PagePopUpTextInput, MenuPlayerHead.Update) is NoInlining and names no generic type built on
// the game's own types: where it needs one, it hands over to a helper. (Seen here: Harmony, shared by
// all game instances, gives such a type in a patched body the first instance's copy, and in the
// second instance that body fails.)
// A text pop-up (the server's name, the search) takes the typed text of Input (StandInLoop.Type),
// Backspace, and Return to confirm (its text comes selected, so the first key replaces it); Escape
// goes back from any page, as the game's pages do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    public enum MenuClickEffectType { Action, Dud }

    [Serializable]
    public partial class MenuPages
    {
        public MenuPageIndex menuPageIndex;
        public GameObject menuPage;
    }

    public List<MenuPages> menuPages = new List<MenuPages>();
    public MenuPage currentMenuPage;
    public List<MenuPage> allPages = new List<MenuPage>();
    public List<MenuPage> inactivePages = new List<MenuPage>();
    public List<MenuPage> addedPagesOnTop = new List<MenuPage>();
    // Where the left mouse button went down while it is held; zero otherwise.
    public Vector2 mouseHoldPosition;
    // True while some text field of the menu has the keyboard (kept up by TextInputActive).
    public bool textInputActive;

    float textInputTimer;
    // The frame an Escape press was used by a page, so the same press opens nothing.
    internal int escapeUsedFrame = -1;

    void Awake()
    {
        instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy() => SceneManager.sceneLoaded -= OnSceneLoaded;

    // A new scene: the pages of the last one are gone, the level's own page opens.
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (MenuHolder.instance != null)
            foreach (Transform page in MenuHolder.instance.transform) Destroy(page.gameObject);
        allPages.Clear();
        inactivePages.Clear();
        addedPagesOnTop.Clear();
        currentMenuPage = null;
        var run = RunManager.instance;
        if (run == null || run.levelCurrent == null) return;
        if (run.levelCurrent == run.levelMainMenu) PageOpen(MenuPageIndex.Main);
        else if (run.levelCurrent == run.levelLobbyMenu) PageOpen(MenuPageIndex.Lobby);
    }

    // --- host entries ---------------------------------------------------------------------------

    public static void Boot()
    {
        if (instance == null) MenuPrefabs.Build();
    }

    public static bool Click(string label)
    {
        var manager = instance;
        if (manager == null) return false;
        string want = Plain(label);
        // An exact caption first; else one that starts with the label (a caption may carry a key hint).
        foreach (bool exact in new[] { true, false })
        {
            bool Fits(string caption)
            {
                string plain = Plain(caption);
                return exact ? plain == want : plain.StartsWith(want + " ");
            }
            var menuButton = UnityEngine.Object.FindObjectsOfType<MenuButton>()
                .FirstOrDefault(b => Fits(b.buttonText != null ? b.buttonText.text : b.buttonTextString) && manager.TakesInput(b.ParentPageNow));
            if (menuButton != null)
            {
                menuButton.OnSelect();
                return true;
            }
            foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>())
            {
                if (button.GetComponent<MenuButton>() != null) continue;
                var caption = button.GetComponentInChildren<TMP_Text>();
                if (caption == null || !Fits(caption.text)) continue;
                var page = button.GetComponentInParent<MenuPage>();
                if (page != null && !manager.TakesInput(page)) continue;
                button.onClick.Invoke();
                return true;
            }
        }
        return false;
    }

    public static string[] OpenPages()
    {
        var manager = instance;
        if (manager == null) return Array.Empty<string>();
        var top = manager.TopPage();
        return manager.allPages.Where(p => p != null)
            .Select(p => (p == top ? "* " : "") + p.name + " [" + p.currentPageState + "]").ToArray();
    }

    public static GameObject[] ShownPages()
    {
        var manager = instance;
        if (manager == null) return Array.Empty<GameObject>();
        return manager.allPages.Where(p => p != null && p.IsOpen).Select(p => p.gameObject).ToArray();
    }

    static string Plain(string text) =>
        Regex.Replace(text ?? "", "<[^>]*>", "").Trim().ToLowerInvariant();

    // --- the page stack -------------------------------------------------------------------------

    // Instantiates the page with this index under the holder and makes it current (or adds it on
    // top of the current page).
    public MenuPage PageOpen(MenuPageIndex index, bool addedPageOnTop = false)
    {
        var prefab = menuPages.FirstOrDefault(p => p.menuPageIndex == index)?.menuPage;
        if (prefab == null) return null;
        var page = Instantiate(prefab, MenuHolder.instance.transform).GetComponent<MenuPage>();
        page.menuPageIndex = index;
        page.PageStateSet(MenuPage.PageState.Opening);
        page.interactionPriority = HighestOpenPriority() + (addedPageOnTop ? 1 : 0);
        PageAdd(page);
        page.addedPageOnTop = addedPageOnTop;
        if (addedPageOnTop)
        {
            page.parentPage = currentMenuPage;
            addedPagesOnTop.Add(page);
        }
        else PageSetCurrent(index, page);
        return page;
    }

    // Opens a page over the current one, which waits inactive until the new page goes back.
    internal MenuPage PageOpenOver(MenuPageIndex index)
    {
        var previous = currentMenuPage;
        if (previous != null)
        {
            PageInactiveAdd(previous);
            previous.PageStateSet(MenuPage.PageState.Inactive);
        }
        var page = PageOpen(index);
        if (page != null)
        {
            page.pageIsOnTopOfOtherPage = previous != null;
            page.pageUnderThisPage = previous;
        }
        return page;
    }

    public void PageAdd(MenuPage page)
    {
        if (page != null && !allPages.Contains(page)) allPages.Add(page);
    }

    public void PageRemove(MenuPage page)
    {
        allPages.Remove(page);
        inactivePages.Remove(page);
        addedPagesOnTop.Remove(page);
        if (currentMenuPage == page) currentMenuPage = null;
    }

    public void PageSetCurrent(MenuPageIndex index, MenuPage page)
    {
        currentMenuPage = page;
        if (page == null) return;
        PageAdd(page);
        if (inactivePages.Remove(page) || page.currentPageState == MenuPage.PageState.Inactive)
            page.PageStateSet(MenuPage.PageState.Activating);
    }

    public void PageInactiveAdd(MenuPage page)
    {
        if (page != null && !inactivePages.Contains(page)) inactivePages.Add(page);
    }

    public void PageCloseAll()
    {
        foreach (var page in allPages.ToArray())
            if (page != null && page.currentPageState != MenuPage.PageState.Closing)
                page.PageStateSet(MenuPage.PageState.Closing);
        addedPagesOnTop.Clear();
        inactivePages.Clear();
        currentMenuPage = null;
    }

    public void PageCloseAllAddedOnTop()
    {
        foreach (var page in addedPagesOnTop.ToArray())
            if (page != null) page.PageStateSet(MenuPage.PageState.Closing);
        addedPagesOnTop.Clear();
    }

    public int HighestOpenPriority()
    {
        int highest = 0;
        foreach (var page in allPages)
            if (page != null && page.IsOpen) highest = Math.Max(highest, page.interactionPriority);
        return highest;
    }

    // The page that takes clicks: the open page of the highest priority, the latest of equals.
    internal MenuPage TopPage()
    {
        MenuPage top = null;
        foreach (var page in allPages)
            if (page != null && page.IsOpen && (top == null || page.interactionPriority >= top.interactionPriority))
                top = page;
        return top;
    }

    internal bool TakesInput(MenuPage page) => page != null && page.isInteractable && page == TopPage();

    // --- pop-ups --------------------------------------------------------------------------------

    // A two-option question on top of the current page; the options run the pop-up's events.
    // The *Key arguments name a localized text to use instead of the plain one; the stand-in has
    // no localization tables, so the plain text is shown.
    public void PagePopUpTwoOptions(MenuButtonPopUp menuButtonPopUp, string popUpHeader, string popUpHeaderKey,
        Color popUpHeaderColor, string popUpText, string popUpTextKey, string option1Text, string option1TextKey,
        string option2Text, string option2TextKey, bool richText)
    {
        var page = PageOpen(MenuPageIndex.PopUpTwoOptions, true);
        if (page == null) return;
        MenuEffectPopUpOpen();
        page.GetComponent<MenuPageTwoOptions>().Show(menuButtonPopUp, popUpHeader, popUpHeaderColor, popUpText,
            option1Text, option2Text, richText);
    }

    // A text field on top of the current page; Confirm (or Enter) hands the typed text to confirmEvent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PagePopUpTextInput(string popUpHeader, Color popUpHeaderColor, string defaultText,
        UnityAction<string> confirmEvent) => OpenTextInput(popUpHeader, popUpHeaderColor, defaultText, confirmEvent);

    void OpenTextInput(string popUpHeader, Color popUpHeaderColor, string defaultText, UnityAction<string> confirmEvent)
    {
        var page = PageOpen(MenuPageIndex.PopUpTextInput, true);
        if (page == null) return;
        MenuEffectPopUpOpen();
        page.GetComponent<MenuPageTextInput>().Show(popUpHeader, popUpHeaderColor, defaultText, confirmEvent);
    }

    // Called every frame a text field has the keyboard.
    public void TextInputActive()
    {
        textInputActive = true;
        textInputTimer = 0.1f;
    }

    // --- the page for the level, Escape, the mouse ----------------------------------------------

    void Update()
    {
        textInputTimer -= Time.unscaledDeltaTime;
        if (textInputTimer <= 0f) textInputActive = false;

        if (Input.GetMouseButtonDown(0)) mouseHoldPosition = SemiFunc.UIMousePosToUIPos();
        else if (!Input.GetMouseButton(0)) mouseHoldPosition = Vector2.zero;

        if (Input.GetKeyDown(KeyCode.Escape) && escapeUsedFrame != Time.frameCount && currentMenuPage == null
            && addedPagesOnTop.Count == 0 && !textInputActive && !SemiFunc.MenuLevel()
            && (GameDirector.instance == null || GameDirector.instance.disableEscMenuTimer <= 0f)
            && (ChatManager.instance == null || !ChatManager.instance.chatActive))
        {
            escapeUsedFrame = Time.frameCount;
            PageOpen(MenuPageIndex.Esc);
        }
    }
}
