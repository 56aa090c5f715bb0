// Stand-in for the game's menu prefabs and scene objects (Assembly-CSharp): builds, once, the menu
// manager with its sounds, the menu holder (the canvas the open pages live under) and one prefab
// per page, kept active under an inactive store as prefab assets are (so a copy comes alive, the
// prefab never does). The objects carry the names and components of the game's menus, the ones
// other code looks up by name among them included: "Menu Button - Quit game" (main page),
// "Bool Setting - Push to Talk" and "Slider - microphone" (audio settings), "Header Movement"
// (controls settings) and the whole "Menu Page Settings Graphics".
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

internal static partial class MenuPrefabs
{
    static readonly Vector2 PageSize = new Vector2(720f, 405f);
    static readonly Vector2 RowSize = new Vector2(256f, 30f);

    internal static void Build()
    {
        var holder = new GameObject("Menu Holder", typeof(RectTransform));
        ((RectTransform)holder.transform).sizeDelta = PageSize;
        holder.AddComponent<Canvas>();
        holder.AddComponent<MenuHolder>();
        UnityEngine.Object.DontDestroyOnLoad(holder);

        var managerObject = new GameObject("Menu Manager");
        UnityEngine.Object.DontDestroyOnLoad(managerObject);
        var store = new GameObject("Menu Page Prefabs", typeof(RectTransform));
        store.transform.SetParent(managerObject.transform, false);
        store.SetActive(false);

        var manager = managerObject.AddComponent<MenuManager>();
        manager.soundAction = MenuManager.NewSound(managerObject.transform, "Sound Action", 0.5f, 1f);
        manager.soundDud = MenuManager.NewSound(managerObject.transform, "Sound Dud", 0.5f, 0.6f);
        manager.soundHover = MenuManager.NewSound(managerObject.transform, "Sound Hover", 0.3f, 1f);
        manager.soundPopUpOpen = MenuManager.NewSound(managerObject.transform, "Sound Pop Up Open", 0.5f, 1f);

        void Add(MenuPageIndex index, GameObject page) =>
            manager.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = index, menuPage = page });
        var s = store.transform;
        Add(MenuPageIndex.Main, MainPage(s));
        Add(MenuPageIndex.Settings, SettingsPage(s));
        Add(MenuPageIndex.SettingsGraphics, GraphicsPage(s));
        Add(MenuPageIndex.SettingsAudio, AudioPage(s));
        Add(MenuPageIndex.SettingsControls, ControlsPage(s));
        Add(MenuPageIndex.ServerList, ServerListPage(s));
        Add(MenuPageIndex.Lobby, LobbyPage(s));
        Add(MenuPageIndex.Esc, EscPage(s));
        Add(MenuPageIndex.PopUpTwoOptions, TwoOptionsPage(s));
        Add(MenuPageIndex.PopUpTextInput, TextInputPage(s));
    }

    // --- used by the pages ----------------------------------------------------------------------

    // The object with this name: root itself or the first below it.
    internal static Transform Named(Component root, string name)
    {
        if (root == null) return null;
        if (root.name == name) return root.transform;
        return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    }

    // Runs action when the button with this object name is pressed.
    internal static void On(Component root, string name, UnityAction action)
    {
        var button = Named(root, name)?.GetComponent<Button>();
        if (button != null) button.onClick.AddListener(action);
    }

    // Escape pressed and not yet used this frame, on the page that takes input: the page goes back.
    internal static void EscapeBack(MenuPage page)
    {
        var manager = MenuManager.instance;
        if (manager == null || !Input.GetKeyDown(KeyCode.Escape) || manager.escapeUsedFrame == Time.frameCount
            || !manager.TakesInput(page)) return;
        manager.escapeUsedFrame = Time.frameCount;
        page.PageBack();
    }

    // Leaves the room; the game goes back to its main menu once Photon has left.
    internal static void LeaveToMainMenu()
    {
        MenuManager.instance.PageCloseAll();
        if (NetworkManager.instance != null) NetworkManager.instance.LeavePhotonRoom();
    }

    // --- the pages ------------------------------------------------------------------------------

    static GameObject MainPage(Transform store)
    {
        var (go, page) = Page<MenuPageMain>(store, "Menu Page Main", "");
        var main = go.GetComponent<MenuPageMain>();
        var left = Rect("Left Side", go.transform, new Vector2(-240f, 0f), new Vector2(240f, 405f));
        main.rectTransformLeft = left;
        var header = Rect("Header", left, new Vector2(0f, 140f), new Vector2(240f, 100f));
        Image("Logo", header, Vector2.zero, new Vector2(200f, 200f));
        Button("Menu Button - Server List", left, "Server List", new Vector2(0f, 40f));
        Button("Menu Button - Settings", left, "Settings", new Vector2(0f, 0f));
        var quit = Button("Menu Button - Quit game", left, "Quit game", new Vector2(0f, -40f));
        var popUp = quit.gameObject.AddComponent<MenuButtonPopUp>();
        popUp.headerText = "Quit game?";
        popUp.bodyText = "Do you really want to quit the game?";
        return go;
    }

    static GameObject SettingsPage(Transform store)
    {
        var (go, _) = Page<MenuPageSettings>(store, "Menu Page Settings", "Settings");
        Button("Menu Button - Graphics", go.transform, "Graphics", new Vector2(0f, 60f));
        Button("Menu Button - Audio", go.transform, "Audio", new Vector2(0f, 20f));
        Button("Menu Button - Controls", go.transform, "Controls", new Vector2(0f, -20f));
        Button("Menu Button - Back", go.transform, "Back", new Vector2(0f, -150f));
        return go;
    }

    static GameObject GraphicsPage(Transform store)
    {
        var (go, box) = SettingsListPage(store, "Menu Page Settings Graphics", "Graphics");
        // Measured from its foot, as the mod's pages cloned from it read it (the list's window
        // about 60 above the foot); the page stays centred.
        var rect = (RectTransform)go.transform;
        rect.pivot = Vector2.zero;
        rect.anchoredPosition = PageSize * -0.5f;
        ToggleRow(box, "Bool Setting - Vsync", "Vsync", 0);
        ToggleRow(box, "Bool Setting - Fullscreen", "Fullscreen", 1);
        return go;
    }

    static GameObject AudioPage(Transform store)
    {
        var (go, box) = SettingsListPage(store, "Menu Page Settings Audio", "Audio");
        var ptt = ToggleRow(box, "Bool Setting - Push to Talk", "Push to Talk", 0);
        ptt.gameObject.AddComponent<AudioButtonPushToTalk>();
        var mic = SliderRow(box.scroller, "Slider - microphone", "Microphone", 1);
        mic.gameObject.AddComponent<MenuSliderMicrophone>();
        // Both rows start at the list's left edge, as the rows cloned from them are laid out.
        foreach (var row in new[] { (RectTransform)ptt.transform, (RectTransform)mic.transform })
            row.anchorMin = row.anchorMax = row.pivot = new Vector2(0f, 0.5f);
        return go;
    }

    static GameObject ControlsPage(Transform store)
    {
        var (go, box) = SettingsListPage(store, "Menu Page Settings Controls", "Controls");
        var label = Text("Header Movement", box.scroller, "Movement", RowPosition(0), RowSize, 24f);
        label.gameObject.AddComponent<LocalizationChangedEvent>();
        return go;
    }

    static GameObject ServerListPage(Transform store)
    {
        var (go, _) = Page<MenuPageServerList>(store, "Menu Page Server List", "Server List");
        var list = go.GetComponent<MenuPageServerList>();
        list.serverElementParent = Rect("Server Elements", go.transform, new Vector2(0f, 120f), new Vector2(400f, 280f));
        list.serverElementTemplate = ServerElement(go.transform);
        Button("Menu Button - Create New", go.transform, "Create New", new Vector2(-120f, -170f));
        Button("Menu Button - Search", go.transform, "Search", new Vector2(0f, -170f));
        Button("Menu Button - Back", go.transform, "Back", new Vector2(120f, -170f));
        return go;
    }

    static GameObject ServerElement(Transform parent)
    {
        var root = Rect("Server Element", parent, Vector2.zero, new Vector2(400f, 30f));
        root.gameObject.SetActive(false);
        root.gameObject.AddComponent<Button>();
        var element = root.gameObject.AddComponent<MenuElementServer>();
        element.animationTransform = Rect("Animation", root, Vector2.zero, new Vector2(400f, 30f));
        element.textName = Text("Server Name", element.animationTransform, "", new Vector2(-40f, 0f), new Vector2(300f, 30f), 20f);
        element.textPlayers = Text("Players", element.animationTransform, "", new Vector2(170f, 0f), new Vector2(60f, 30f), 18f);
        return root.gameObject;
    }

    static GameObject LobbyPage(Transform store)
    {
        var (go, _) = Page<MenuPageLobby>(store, "Menu Page Lobby", "Lobby");
        var lobby = go.GetComponent<MenuPageLobby>();
        lobby.playerListParent = Rect("Player List", go.transform, new Vector2(-120f, 100f), new Vector2(300f, 240f));
        lobby.playerRowTemplate = PlayerRow(go.transform);
        lobby.startButton = Button("Menu Button - Start", go.transform, "Start Game", new Vector2(200f, -150f));
        Button("Menu Button - Leave", go.transform, "Leave", new Vector2(-200f, -150f));
        return go;
    }

    static GameObject PlayerRow(Transform parent)
    {
        var root = Rect("Player Row", parent, Vector2.zero, new Vector2(300f, 30f));
        root.gameObject.SetActive(false);
        Head(root, new Vector2(-130f, 0f));
        Text("Player Name", root, "", new Vector2(20f, 0f), new Vector2(240f, 30f), 20f);
        return root.gameObject;
    }

    static MenuPlayerHead Head(Transform parent, Vector2 position)
    {
        var rect = Rect("Player Head", parent, position, new Vector2(30f, 30f));
        var head = rect.gameObject.AddComponent<MenuPlayerHead>();
        Image("Head", rect, Vector2.zero, new Vector2(30f, 30f));
        head.muteIcon = Image("Mute Icon", rect, new Vector2(12f, -12f), new Vector2(14f, 14f));
        head.muteIconTransform = head.muteIcon.rectTransform;
        head.muteIconTransform.localScale = Vector3.zero;
        head.muteIcon.sprite = Sprite.Create(new Texture2D(14, 14), new UnityEngine.Rect(0f, 0f, 14f, 14f), new Vector2(0.5f, 0.5f));
        return head;
    }

    static GameObject EscPage(Transform store)
    {
        var (go, _) = Page<MenuPageEsc>(store, "Menu Page Esc", "Paused");
        var esc = go.GetComponent<MenuPageEsc>();
        Button("Menu Button - Continue", go.transform, "Continue", new Vector2(-200f, 60f));
        Button("Menu Button - Settings", go.transform, "Settings", new Vector2(-200f, 20f));
        Button("Menu Button - Main Menu", go.transform, "Main Menu", new Vector2(-200f, -20f));
        esc.playerListParent = Rect("Player List", go.transform, new Vector2(120f, 100f), new Vector2(360f, 260f));
        esc.playerRowTemplate = MicGainRow(go.transform);
        return go;
    }

    static GameObject MicGainRow(Transform parent)
    {
        var root = Rect("Player Mic Gain", parent, Vector2.zero, new Vector2(360f, 36f));
        root.gameObject.SetActive(false);
        var gain = root.gameObject.AddComponent<MenuSliderPlayerMicGain>();
        gain.menuPlayerHead = Head(root, new Vector2(-160f, 0f));
        gain.playerName = Text("Player Name", root, "", new Vector2(-80f, 0f), new Vector2(120f, 30f), 18f);
        SliderRow(root, "Slider - Player Volume", "", 0).transform.localPosition = Vector3.zero;
        return root.gameObject;
    }

    static GameObject TwoOptionsPage(Transform store)
    {
        var (go, _) = Page<MenuPageTwoOptions>(store, "Menu Page Two Options", "");
        var popUp = go.GetComponent<MenuPageTwoOptions>();
        popUp.bodyText = Text("Body Text", go.transform, "", new Vector2(0f, 30f), new Vector2(400f, 120f), 20f);
        popUp.option1Button = Button("Menu Button - Option 1", go.transform, "Yes", new Vector2(-80f, -80f));
        popUp.option2Button = Button("Menu Button - Option 2", go.transform, "No", new Vector2(80f, -80f));
        return go;
    }

    static GameObject TextInputPage(Transform store)
    {
        var (go, _) = Page<MenuPageTextInput>(store, "Menu Page Text Input", "");
        var input = go.GetComponent<MenuPageTextInput>();
        Image("Input Box", go.transform, new Vector2(0f, 20f), new Vector2(300f, 34f));
        input.inputText = Text("Input Text", go.transform, "", new Vector2(0f, 20f), new Vector2(290f, 30f), 20f);
        Button("Menu Button - Confirm", go.transform, "Confirm", new Vector2(-80f, -60f));
        Button("Menu Button - Cancel", go.transform, "Cancel", new Vector2(80f, -60f));
        return go;
    }

    // --- the parts ------------------------------------------------------------------------------

    // A page: its behaviour and MenuPage on the root, a panel behind it and a header above it.
    static (GameObject go, MenuPage page) Page<T>(Transform store, string name, string header) where T : Component
    {
        var root = Rect(name, store, Vector2.zero, PageSize);
        var page = root.gameObject.AddComponent<MenuPage>();
        root.gameObject.AddComponent<T>();
        var panel = Rect("Panel", root, Vector2.zero, PageSize);
        panel.gameObject.AddComponent<RawImage>().color = new Color(0f, 0f, 0f, 0.6f);
        var headerRect = Rect("Header", root, new Vector2(0f, 170f), new Vector2(400f, 50f));
        page.menuHeader = Text("Header Text", headerRect, header, Vector2.zero, new Vector2(400f, 50f), 36f);
        page.menuHeaderName = header;
        return (root.gameObject, page);
    }

    // A settings page: a list of rows in a scroll box.
    static (GameObject go, MenuScrollBox box) SettingsListPage(Transform store, string name, string header)
    {
        var (go, _) = Page<MenuPageSettingsPage>(store, name, header);
        return (go, ScrollBox(go.transform));
    }

    static MenuScrollBox ScrollBox(Transform parent)
    {
        var root = Rect("Scroll Box", parent, new Vector2(0f, 0f), new Vector2(300f, 280f));
        var box = root.gameObject.AddComponent<MenuScrollBox>();
        var mask = Rect("Mask", root, Vector2.zero, new Vector2(280f, 280f));
        mask.gameObject.AddComponent<RectMask2D>();
        // Held at its foot: the list inside is laid out upwards from there.
        mask.pivot = new Vector2(0.5f, 0f);
        mask.anchoredPosition = new Vector2(0f, -140f);
        box.scroller = Rect("Scroller", mask, Vector2.zero, new Vector2(280f, 280f));
        box.scroller.pivot = new Vector2(0.5f, 1f);
        Rect("[ALWAYS TOP CHILD]", box.scroller, Vector2.zero, new Vector2(280f, 0f));
        Rect("[ALWAYS SECOND CHILD]", box.scroller, Vector2.zero, new Vector2(280f, 0f));
        var bar = Rect("Scroll Bar", root, new Vector2(150f, 0f), new Vector2(8f, 280f));
        box.scrollBar = bar.gameObject;
        Image("Scroll Bar Bg (1)", bar, Vector2.zero, new Vector2(8f, 284f));
        Image("Scroll Bar Bg (2)", bar, Vector2.zero, new Vector2(8f, 280f));
        box.scrollBarBackground = Image("Scroll Bar Background", bar, Vector2.zero, new Vector2(8f, 280f)).rectTransform;
        box.scrollHandle = Image("Scroll Handle", bar, Vector2.zero, new Vector2(8f, 40f)).rectTransform;
        return box;
    }

    static Vector2 RowPosition(int row) => new Vector2(0f, -20f - 34f * row);

    // A setting with two option buttons ("ON" and "OFF").
    static MenuTwoOptions ToggleRow(MenuScrollBox box, string name, string caption, int row)
    {
        var root = Rect(name, box.scroller, RowPosition(row), RowSize);
        var options = root.gameObject.AddComponent<MenuTwoOptions>();
        root.gameObject.AddComponent<MenuSettingElement>();
        root.gameObject.AddComponent<MenuElementHover>().menuScrollBox = box;
        RowBackground(root);
        Text("Element Name", root, caption, new Vector2(-60f, 0f), new Vector2(130f, 30f), 18f)
            .gameObject.AddComponent<LocalizationChangedEvent>();
        Image("RawImage", root, new Vector2(78f, 0f), new Vector2(100f, 26f));
        Image("RawImage (1) Left", root, new Vector2(53f, 0f), new Vector2(48f, 24f));
        Image("RawImage (1) Right", root, new Vector2(103f, 0f), new Vector2(48f, 24f));
        Image("Option Box Behind", root, new Vector2(53f, 0f), new Vector2(52f, 28f));
        options.optionBox = Image("Option Box", root, new Vector2(53f, 0f), new Vector2(48f, 24f)).rectTransform;
        var on = Button("Menu Button - ON", root, "ON", new Vector2(53f, 0f));
        var off = Button("Menu Button - OFF", root, "OFF", new Vector2(103f, 0f));
        on.resizeButton = off.resizeButton = false;
        ((RectTransform)on.transform).sizeDelta = ((RectTransform)off.transform).sizeDelta = new Vector2(48f, 24f);
        on.buttonText.rectTransform.sizeDelta = off.buttonText.rectTransform.sizeDelta = new Vector2(48f, 24f);
        options.option1Button = on.GetComponent<Button>();
        options.option2Button = off.GetComponent<Button>();
        // The parts are measured from the row's left edge, the option buttons from their own left
        // edge, as the rows cloned from this one place them; each stays where it is drawn.
        foreach (RectTransform part in root)
        {
            var at = part.localPosition;
            part.anchorMin = part.anchorMax = new Vector2(0f, 0.5f);
            if (part.GetComponent<Button>() != null) { part.pivot = new Vector2(0f, 0.5f); at.x -= part.sizeDelta.x / 2f; }
            part.localPosition = at;
        }
        return options;
    }

    // A value between 0 and 100 moved by its < and > buttons.
    static MenuSlider SliderRow(Transform parentOrScroller, string name, string caption, int row)
    {
        var root = Rect(name, parentOrScroller, RowPosition(row), RowSize);
        var slider = root.gameObject.AddComponent<MenuSlider>();
        root.gameObject.AddComponent<MenuSettingElement>();
        var box = parentOrScroller.GetComponentInParent<MenuScrollBox>(true);
        if (box != null) root.gameObject.AddComponent<MenuElementHover>().menuScrollBox = box;
        var background = RowBackground(root);
        foreach (var n in new[] { "RawImage (1)", "RawImage (4)", "RawImage (5)" })
            Image(n, background, Vector2.zero, new Vector2(4f, 26f));
        Text("Element Name", root, caption, new Vector2(-60f, 0f), new Vector2(130f, 30f), 18f);
        var barSize = Rect("BarSize", root, new Vector2(60f, 0f), new Vector2(88f, 10f));
        var bar = Rect("Bar", root, new Vector2(60f, 0f), new Vector2(88f, 10f));
        slider.barFill = Image("Bar Fill", bar, Vector2.zero, new Vector2(88f, 10f)).rectTransform;
        Image("Extra Bar", bar, Vector2.zero, new Vector2(88f, 10f));
        var masked = Rect("MaskedText", root, new Vector2(60f, 0f), new Vector2(88f, 20f));
        masked.gameObject.AddComponent<RectMask2D>();
        Text("Masked Value", masked, "", Vector2.zero, new Vector2(88f, 20f), 16f);
        slider.valueText = Text("Bar Text", root, "", new Vector2(60f, 0f), new Vector2(88f, 20f), 16f);
        slider.decrementButton = Button("Menu Button - <", root, "<", new Vector2(8f, 0f)).GetComponent<Button>();
        slider.incrementButton = Button("Menu Button - >", root, ">", new Vector2(112f, 0f)).GetComponent<Button>();
        var pointer = Image("Pointer", root, new Vector2(16f, 0f), new Vector2(2f, 14f)).gameObject.AddComponent<MenuSliderPointer>();
        pointer.menuSlider = slider;
        pointer.bar = barSize;
        return slider;
    }

    // The row's backdrop with the images that stretch with its width.
    static RectTransform RowBackground(Transform row)
    {
        var background = Rect("SliderBG", row, Vector2.zero, RowSize);
        Image("RawImage (2)", background, Vector2.zero, new Vector2(256f, 28f));
        Image("RawImage (3)", background, Vector2.zero, new Vector2(256f, 30f));
        return background;
    }

    // A game button: Button + MenuButton with its caption under it.
    static MenuButton Button(string name, Transform parent, string caption, Vector2 position)
    {
        var rect = Rect(name, parent, position, new Vector2(120f, 30f));
        rect.gameObject.AddComponent<Button>();
        var button = rect.gameObject.AddComponent<MenuButton>();
        button.buttonText = Text("Button Text", rect, caption, Vector2.zero, new Vector2(120f, 30f), 22f);
        button.buttonTextString = caption;
        return button;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text, Vector2 position, Vector2 size, float fontSize)
    {
        var tmp = Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        tmp.fontSize = fontSize;
        return tmp;
    }

    static Image Image(string name, Transform parent, Vector2 position, Vector2 size) =>
        Rect(name, parent, position, size).gameObject.AddComponent<Image>();

    static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }
}
