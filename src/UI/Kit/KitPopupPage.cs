using SharePermissions.Core;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI.Kit;

/// <summary>Popup page built on the game's menu components (TriggerStage suppression included).</summary>
internal sealed class KitPopupPage : MonoBehaviour
{
    /// <summary>
    /// Local offset of the content holder inside the page. It is applied once in Init, and the page
    /// root itself is moved back to zero when it opens.
    /// </summary>
    internal static readonly Vector2 HomePosition = new(-280f, 0f);
    /// <summary>
    /// Shared by all popup pages, so one Esc press closes at most one page per frame, even when
    /// several pages see the same press.
    /// </summary>
    private static int escapeClosedFrame = -1;
    public MenuPage menuPage;
    public TextMeshProUGUI headerTMP;
    public MenuScrollBox menuScrollBox;
    public KitScrollView scrollView;
    public RectTransform maskRectTransform;
    public RectTransform scrollBarRectTransform;
    public Func<bool> onEscapePressed; // handler can swallow the press

    /// <summary>Width a full-width row's content takes in the scroll column (wrapped labels, pinned buttons).</summary>
    public float contentWidth = ModStyle.ContentWidth;
    /// <summary>Width of a kit row (toggle, slider, input field) built inside this page; see KitRowLayout.WidthFor.</summary>
    public float rowWidth = KitRowLayout.Width;
    /// <summary>Page-local x span of the fixed bands (tab row, bottom buttons); MenuUiHelpers aligns it to the mask.</summary>
    public float bandLeft = ModStyle.BandLeft;
    public float bandRight = ModStyle.BandRight;

    private RectTransform scrollBarOutline;
    private RectTransform scrollBarFill;
    private GameObject dimmer;
    private Vector2 defaultMaskSize;
    private Vector2 defaultMaskPosition;
    private KitPadding padding;
    private bool opened;
    private CanvasGroup group;

    internal void Init(string headerText, bool dimmed, float spacing)
    {
        // Init expects a game menu prefab with a MenuPage, a MenuScrollBox and a TextMeshPro
        // label. The header lookup falls back to any label, but the other parts are used without
        // null checks.
        menuPage = GetComponent<MenuPage>();

        var header = transform.Find("Header");
        headerTMP = header != null ? header.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        headerTMP ??= GetComponentInChildren<TextMeshProUGUI>(true);
        headerTMP.text = headerText;

        menuScrollBox = GetComponentInChildren<MenuScrollBox>(true);

        // nothing is reparented directly under the page: header + panel + box go into one holder, which the
        // entry animation then slides in as a whole (the game's own menus work the same, and instantiated
        // prefab roots need not start at position 0)
        var holder = (RectTransform)new GameObject("Page Content", typeof(RectTransform)).transform;
        holder.SetParent(transform, false);
        holder.anchorMin = Vector2.zero;
        holder.anchorMax = Vector2.one;
        holder.pivot = ((RectTransform)transform).pivot;
        holder.sizeDelta = Vector2.zero;
        holder.localPosition = HomePosition; // home position baked into the hierarchy, never set after the fact

        foreach (var child in new Transform[] { transform.Find("Panel"), header, menuScrollBox.transform })
            if (child != null)
                child.SetParent(holder, false);

        // The game's scroll box is switched off because KitScrollView drives the scroller, the
        // handle and scrollAmount itself.
        menuScrollBox.enabled = false;
        var scroller = menuScrollBox.scroller;
        // Runs backwards because DestroyImmediate removes the child at once and would shift the
        // indices of the children not yet visited. The two marker children are kept.
        for (var i = scroller.childCount - 1; i >= 0; i--)
        {
            var child = scroller.GetChild(i);
            if (child.name != "[ALWAYS TOP CHILD]" && child.name != "[ALWAYS SECOND CHILD]")
                DestroyImmediate(child.gameObject);
        }

        // the mask panel is the scroll window; the content starts at its top edge and stays static
        maskRectTransform = (RectTransform)scroller.parent;
        // Captured before any padding is applied. The maskPadding setter always measures from
        // these values, so padding never accumulates across repeated sets.
        defaultMaskSize = maskRectTransform.sizeDelta;
        defaultMaskPosition = maskRectTransform.localPosition;

        scroller.sizeDelta = defaultMaskSize;
        // Content y = 0 means scroll offset 0. KitScrollView then moves only this y value.
        scroller.localPosition = new Vector3(scroller.localPosition.x, 0, scroller.localPosition.z);

        scrollBarRectTransform = (RectTransform)menuScrollBox.scrollBar.transform;
        scrollBarOutline = (RectTransform)scrollBarRectTransform.Find("Scroll Bar Bg (1)");
        scrollBarFill = (RectTransform)scrollBarRectTransform.Find("Scroll Bar Bg (2)");

        scrollView = scroller.gameObject.AddComponent<KitScrollView>();
        scrollView.Init(this, spacing);

        if (dimmed)
            dimmer = MakeDimmer();

        // own priority slot (see KitLayer), outside the game's index range; takes effect when opened
        menuPage.menuPageIndex = (MenuPageIndex)(-1);

        // Assigned through the property rather than the field so the mask, scroller, scroll bar
        // and layout are all resized now. This also reserves 25 units at the bottom of the mask.
        maskPadding = new KitPadding(0, 0, 0, 25); // force-refit

        // A disabled MenuPage is what KitScrollView treats as parked. Rows scrolled to in this
        // state are deferred until the page opens.
        menuPage.enabled = false; // GameObject stays active forever; the page only acts when opened

        group = GetComponent<CanvasGroup>();
        if (group == null)
            group = gameObject.AddComponent<CanvasGroup>();
        // Alpha 0 hides the page while it stays active, which lets rows be built and laid out
        // before the page is shown.
        group.alpha = 0f;
        MenuKit.SetInteractable(menuPage, false);
        MenuKit.Pages[menuPage] = this;
    }

    public KitPadding maskPadding
    {
        get => padding;
        set
        {
            padding = value;
            // Example: a 500x400 default mask with padding bottom 25 becomes 500x375, and its
            // position moves up 25. Left padding moves it right; top and right padding only shrink
            // it.
            maskRectTransform.sizeDelta = new Vector2(defaultMaskSize.x - value.left - value.right, defaultMaskSize.y - value.top - value.bottom);
            maskRectTransform.localPosition = new Vector3(defaultMaskPosition.x + value.left, defaultMaskPosition.y + value.bottom, 0);

            // The scroller must match the mask height because the row layout starts from that
            // height.
            menuScrollBox.scroller.sizeDelta = maskRectTransform.sizeDelta;

            FitScrollBar();

            // A null check is needed because Init sets this property's backing state before the
            // scroll view exists on the first call.
            if (scrollView != null)
                scrollView.UpdateElements();
        }
    }

    public bool pageDimmerVisibility
    {
        get => dimmer != null && dimmer.activeSelf;
        set
        {
            // The dimmer is created lazily, so pages built without dimming can turn it on later.
            if (value && dimmer == null)
                dimmer = MakeDimmer();
            if (dimmer != null)
                dimmer.SetActive(value);
        }
    }

    /// <summary>Builds arbitrary UI straight onto the page surface: fixed (non-scrolling) elements.</summary>
    public void AddElement(Action<Transform> builder)
        => builder?.Invoke(transform);

    /// <summary>
    /// Adopts the element into the scroll content and keeps the list laid out. <paramref name="builder"/> gets
    /// the VISIBLE content area (the scroll content before ScrollView children exist, where layouts stay
    /// top-anchored) and returns the element root; foreign reparenting re-anchors the root (MenuKit.Rehome).
    /// </summary>
    public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float padBottom = 0f)
    {
        // The builder receives the scroller itself. A returned root that lives elsewhere is moved
        // under it and re-anchored.
        var row = builder?.Invoke(menuScrollBox.scroller);
        if (row == null)
            return;

        if (row.parent != menuScrollBox.scroller)
        {
            row.SetParent(menuScrollBox.scroller, false);
            MenuKit.Rehome(row);
        }

        // Reuses an existing KitScrollRow, so adding the same root twice keeps one wrapper with
        // the latest padding values.
        var rowWrapper = row.gameObject.GetComponent<KitScrollRow>() ?? row.gameObject.AddComponent<KitScrollRow>();
        // Changes to a row's settings trigger a relayout of the whole list.
        rowWrapper.onSettingChanged = scrollView.UpdateElements;
        rowWrapper.topPadding = topPadding;
        rowWrapper.bottomPadding = padBottom;

        scrollView.UpdateElements();
    }

    /// <summary>
    /// Makes the page wider by <paramref name="extra"/> to the right: the panel, the mask and the
    /// scroll column grow, the scroll bar moves along, and rows built afterwards take the new widths.
    /// </summary>
    public void Widen(float extra)
    {
        contentWidth += extra;
        rowWidth += extra;
        bandRight += extra;

        var panel = transform.Find("Page Content/Panel") as RectTransform;
        if (panel != null)
        {
            panel.sizeDelta += new Vector2(extra, 0f);
            // Moving by extra × pivot keeps the left edge where it was.
            panel.localPosition += new Vector3(extra * panel.pivot.x, 0f, 0f);
        }

        if (scrollBarRectTransform != null)
            scrollBarRectTransform.localPosition += new Vector3(extra, 0f, 0f);

        defaultMaskSize.x += extra;
        defaultMaskPosition.x += extra * maskRectTransform.pivot.x;
        // Reassigned so the mask, the scroller and the layout take the new size.
        maskPadding = padding;
    }

    /// <summary>
    /// Marks this frame's Esc press as used, so no popup page closes on it as well (a two-option
    /// popup answered this frame, for one).
    /// </summary>
    public static void SpendEscape()
    {
        escapeClosedFrame = Time.frameCount;
    }

    public void OpenPage(bool openOnTop)
    {
        var manager = MenuManager.instance;
        // A second open of the same page is ignored until the page is destroyed; ClosePage never
        // clears this flag.
        if (manager == null || opened)
            return;
        opened = true;

        var previous = manager.currentMenuPage;
        if (openOnTop && previous == null)
            openOnTop = false;

        group.alpha = 1;
        menuPage.enabled = true;
        ((RectTransform)transform).localPosition = Vector3.zero; // home position is baked into the hierarchy
        // One above every open page, so this page's input and drawing win over the page it covers.
        MenuKit.SetPriority(menuPage, MenuKit.HighestOpenPriority(manager) + 1);
        MenuKit.SetInteractable(menuPage, true);
        transform.SetAsLastSibling(); // stack above already-open equal-priority siblings

        if (!openOnTop && previous != null)
        {
            manager.PageInactiveAdd(previous);
            previous.PageStateSet(MenuPage.PageState.Inactive);
        }

        menuPage.PageStateSet(MenuPage.PageState.Opening); // reset to the intro anim
        manager.PageAdd(menuPage);
        menuPage.addedPageOnTop = openOnTop;

        if (openOnTop)
        {
            menuPage.parentPage = previous;
            if (!manager.addedPagesOnTop.Contains(menuPage))
                manager.addedPagesOnTop.Add(menuPage);
        }
        else
        {
            manager.PageSetCurrent(menuPage.menuPageIndex, menuPage); // drives level/Esc state + location text
            // Must be set before the game's own not-on-top handling runs on this page.
            menuPage.pageIsOnTopOfOtherPage = true; // tag before NotTop() kicks in
            menuPage.pageUnderThisPage = previous;
        }

        scrollView.UpdateElements();
        // Every open starts scrolled to the top. A row queued while parked is dropped here and
        // does not reappear on open.
        scrollView.SetScrollPosition(0f);
    }

    public void ClosePage(bool closePagesAddedOnTop)
    {
        var manager = MenuManager.instance;
        if (manager == null)
            return;

        // A page that was never opened has no state in the menu manager, so it is just destroyed.
        if (!opened)
        {
            Destroy(gameObject);
            return;
        }

        if (closePagesAddedOnTop)
            manager.PageCloseAllAddedOnTop();

        menuPage.PageStateSet(MenuPage.PageState.Closing);

        // Focus goes back to the page that was replaced. Pages opened on top never set
        // pageUnderThisPage, so nothing is restored for them here.
        var previous = menuPage.pageUnderThisPage;
        if (previous != null)
            manager.PageSetCurrent(previous.menuPageIndex, previous);
    }

    private void Update()
    {
        // esc popup behavior: GameDirector of the game, two presses inside a frame count once. Tab and pause are
        // NOT here: they belong to the player (chat/debug tab, profile list, pause control).
        if (!opened || menuPage.currentPageState == MenuPage.PageState.Closing || !SemiFunc.InputDown(InputKey.Esc))
            return;
        // An Esc press used to leave a text field, whether this frame or while any field has
        // focus, must not also close the page.
        if (KitTextInput.hasAnyFocus || KitTextInput.EscapeFrame == Time.frameCount)
            return;
        if (ChatManager.instance != null && ChatManager.instance.chatActive)
            return;
        if (escapeClosedFrame == Time.frameCount)
            return;
        if (!MenuKit.IsInteractable(menuPage))
            return;

        bool allowClose;
        try { allowClose = onEscapePressed == null || onEscapePressed(); }
        catch (Exception e) { Plugin.Logger.LogError($"Esc handler of page {name} failed: {e}"); allowClose = true; }
        if (!allowClose)
            return;

        escapeClosedFrame = Time.frameCount;
        var director = GameDirector.instance;
        if (menuPage.pageUnderThisPage == null && director != null)
            director.SetDisableEscMenu(Mathf.Max(director.disableEscMenuTimer, 0.1f));

        ClosePage(false);
    }

    private void OnDestroy()
    {
        if (menuPage != null)
            MenuKit.Pages.Remove(menuPage);
    }

    private void FitScrollBar()
    {
        if (scrollBarRectTransform == null)
            return;

        // The bar follows the mask's vertical position and height so its travel matches the
        // visible window.
        scrollBarRectTransform.localPosition = new Vector3(scrollBarRectTransform.localPosition.x, maskRectTransform.localPosition.y, scrollBarRectTransform.localPosition.z);

        var height = maskRectTransform.sizeDelta.y;
        scrollBarRectTransform.sizeDelta = new Vector2(scrollBarRectTransform.sizeDelta.x, height);
        menuScrollBox.scrollBarBackground.sizeDelta = new Vector2(menuScrollBox.scrollBarBackground.sizeDelta.x, height);
        if (scrollBarFill != null)
            scrollBarFill.sizeDelta = new Vector2(scrollBarFill.sizeDelta.x, height);
        if (scrollBarOutline != null)
            scrollBarOutline.sizeDelta = new Vector2(scrollBarOutline.sizeDelta.x, height + 4);
    }

    private GameObject MakeDimmer()
    {
        // dims even the fixed element surface above the content; the title/nav are children, hence above it too
        var go = new GameObject("Page Dimmer", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(transform, false);
        // As the first sibling it draws behind every other child of the page, including the
        // content holder.
        rect.SetAsFirstSibling();
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // A fixed 4000x4000 square centred on the page, larger than the screen for common
        // resolutions.
        rect.sizeDelta = new Vector2(4000, 4000);
        rect.anchoredPosition = Vector2.zero;

        var image = go.AddComponent<RawImage>();
        image.color = new Color(0f, 0f, 0f, 0.6f);
        // The dimmer does not catch clicks, so clicks still reach anything behind it.
        image.raycastTarget = false;
        return go;
    }
}
