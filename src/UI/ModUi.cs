using System;
using System.Reflection;
using BepInEx.Configuration;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

internal static class ModUi
{
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    internal static void Init()
    {
        MenuKit.AddElementToLobbyMenu(parent =>
        {
            // One gate per page, shared by every element this page gets, rather than a component
            // per element.
            var gate = parent.gameObject.GetComponent<ModButtonGate>() ?? parent.gameObject.AddComponent<ModButtonGate>();
            var button = MenuKit.CreateREPOButton("Mod", ModPanel.Open, parent, ModStyle.LobbyModFallback);
            // Styling comes before aligning, because the alignment measures the label's size,
            // which changes with the caption and key hint.
            gate.Caption(parent, button);
            AlignModButtonToTitle(parent, button);
            gate.Add(button.gameObject, () => ShowModButton);
            // Records the header text as it is now, so Update re-aligns only once it changes.
            gate.ReAnchor(parent, button);
            // Built after the Mod button is placed, since the switch is positioned under it.
            gate.Add(BuildJoinPolicySwitch(parent, button).gameObject, () => ShowJoinPolicySwitch);
            var nativeStart = NativeStartGo(parent);
            // The native start button shows in single player, for the host, and for a moderator
            // with RunControl.
            if (nativeStart != null)
                gate.Add(nativeStart, () => !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient()
                                                                     || ModerationActions.LocalMay(ModeratorCaps.RunControl));
            else
            {
                var startOwn = MenuKit.CreateREPOButton(Loc.T("Start game"), ModerationActions.StartGame, parent, ModStyle.LobbyStartFallback);
                // Both this and the countdown's own button use LobbyStartFallback, so this one
                // hides while a countdown runs.
                gate.Add(startOwn.gameObject, () => !SemiFunc.IsMasterClient() && ModerationActions.LocalMay(ModeratorCaps.RunControl)
                                                                             && !StartCountdown.Active);
            }
            BuildCountdown(parent, nativeStart);
        });

        MenuKit.AddElementToEscapeMenu(parent =>
        {
            var gate = parent.gameObject.GetComponent<ModButtonGate>() ?? parent.gameObject.AddComponent<ModButtonGate>();
            var button = MenuKit.CreateREPOButton("Mod", ModPanel.Open, parent, ModStyle.EscapeModFallback);
            gate.Caption(parent, button);
            AlignModButtonToTitle(parent, button);
            gate.Add(button.gameObject, () => ShowModButton);
            gate.ReAnchor(parent, button);
        });

        MenuKit.AddElementToMainMenu(BuildMainMenuButton);

        Plugin.Logger.LogInfo("Native moderation UI initialized");
    }

    private static void BuildMainMenuButton(Transform parent)
    {
        try
        {
            // Join the page's left side when it can be read, so the Mod button slides in and out with the
            // game's own buttons. When it cannot be read, the button sits on the page itself.
            Transform host = parent;
            var why = "";
            try
            {
                host = LeftSideRaw(parent) ?? parent;
                // LeftSideRaw returns null when the field or its value is missing, which leaves
                // host equal to parent.
                if (host == parent) why = "the field or its value is missing";
            }
            catch (Exception e)
            {
                host = parent;
                why = e.GetType().Name + ": " + e.Message;
            }
            var button = MenuKit.CreateREPOButton("Mod", ModPanel.Open, host, ModStyle.MainMenuModPosition);
            if (host == parent)
                Plugin.Logger.LogWarning("Main menu: the page's left side could not be read (" + why + "); " +
                                         "the Mod button sits on the page itself and does not slide in with the game's buttons");
            // The gate lives on the page even when the button hangs off the left side.
            var gate = parent.gameObject.GetComponent<ModButtonGate>() ?? parent.gameObject.AddComponent<ModButtonGate>();
            // Not title-anchored: re-styling this button must not pull it to the page title, away
            // from the logo.
            gate.Caption(parent, button, titleAnchored: false);
            var placed = MainMenuPlaceAfterLogo(host, button);
            button.rectTransform.localPosition = new Vector3(placed.x, placed.y, 0f);
            // The main menu lays its buttons out from `originalButtonPosition`, so the Mod button gets its
            // real home there too. Guarded: this pokes at a field by name, and a game update can end that.
            try { SetHomeRaw(button.menuButton, placed); }
            catch { }
            gate.Add(button.gameObject, () => ModPanel.OnMainMenu);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Main menu: the Mod button could not be built: {e}");
        }
    }

    // Right of the logo's title, in the button's own space.
    private static Vector2 MainMenuPlaceAfterLogo(Transform side, KitButton button)
    {
        var half = 0f;
        // If the label cannot be measured, no half-height offset is applied.
        try { half = button.GetLabelSize().y / 2f; }
        catch { }
        var fallback = new Vector2(ModStyle.MainMenuModPosition.x, ModStyle.MainMenuModPosition.y - half);
        try
        {
            // The logo is looked up at either of these paths:
            // - Header/Logo
            // - LeftTransform/Header/Logo
            var logo = (side.Find("Header/Logo") ?? side.Find("LeftTransform/Header/Logo")) as RectTransform;
            if (logo == null) return fallback;
            // Near the logo's right edge, about halfway up.
            var rect = logo.rect;
            var titleMid = logo.TransformPoint(new Vector3(
                rect.xMin + rect.width * ModStyle.MainMenuLogoInkRight, rect.yMin + rect.height * ModStyle.MainMenuLogoInkCentreY, 0f));
            // Converted into the left side's space, since the button is a child of it.
            var local = side.InverseTransformPoint(titleMid);
            return new Vector2(local.x + ModStyle.ModTitleOffset.x, local.y - half + ModStyle.ModTitleOffset.y);
        }
        catch { return fallback; }
    }

    // The left column of the main menu page, read from the non-public `rectTransformLeft` field.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static RectTransform LeftSideRaw(Transform page)
    {
        var menu = page.GetComponent<MenuPageMain>();
        var field = typeof(MenuPageMain).GetField("rectTransformLeft", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        return menu != null && field != null ? field.GetValue(menu) as RectTransform : null;
    }

    // Kept out of the caller behind a try: whatever it throws is caught there, and the button has a home either way.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetHomeRaw(MenuButton button, Vector2 home)
    {
        var field = typeof(MenuButton).GetField("originalButtonPosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        // The type check keeps SetValue from throwing on a field whose type has changed; then
        // nothing is written.
        if (button != null && field != null && field.FieldType == typeof(Vector2)) field.SetValue(button, home);
    }

    // Place the Mod button right of the page title, vertically centred on it.
    private static void AlignModButtonToTitle(Transform page, KitButton button)
    {
        // On failure the button keeps whatever position it already had.
        try { AlignToTitleRaw(page, button); }
        catch { }
    }

    private static void PlaceBelow(KitButton button, KitButton below)
    {
        var position = button.rectTransform.localPosition;
        // The switch is centred under the Mod button and dropped by its own height. Example: Mod
        // 100 wide, switch 160 wide: the switch starts 30 further left.
        var size = below.GetLabelSize();
        below.rectTransform.localPosition = new Vector3(
            position.x + (button.GetLabelSize().x - size.x) / 2f + ModStyle.JoinPolicySwitchOffset.x,
            position.y - size.y + ModStyle.JoinPolicySwitchOffset.y, 0f);
    }

    /// <summary>
    /// NoInlining keeps this a separate method, so a failure to resolve the game's menu types
    /// surfaces at the call inside the caller's try rather than while the caller itself is
    /// compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AlignToTitleRaw(Transform page, KitButton button)
    {
        var menuPage = page.GetComponent<MenuPage>();
        // Without a header the button is left where it is.
        if (menuPage == null || menuPage.menuHeader == null) return;
        var header = menuPage.menuHeader;
        header.ForceMeshUpdate(); // a freshly built page would measure its fallback size otherwise
        Vector3 titleRight;
        var bounds = header.textBounds; // the visible glyphs, not the box that holds the title and its margins
        // Zero extents means no glyphs were measured.
        if (bounds.extents.x > 0f) titleRight = header.transform.TransformPoint(new Vector3(bounds.max.x, bounds.center.y, 0f));
        else
        {
            var box = header.rectTransform.rect; // no text set right now: use the header's box
            titleRight = header.rectTransform.TransformPoint(new Vector3(box.xMax, box.center.y, 0f));
        }
        var title = page.InverseTransformPoint(titleRight);
        var ownSize = button.GetLabelSize();
        button.rectTransform.localPosition = new Vector3(
            title.x + ModStyle.ModTitleOffset.x,
            title.y - ownSize.y / 2f + ModStyle.ModTitleOffset.y, 0f);
    }

    // Under the Mod button, which players the lobby lets in. Only the host sees it.
    private static KitButton BuildJoinPolicySwitch(Transform page, KitButton mod)
    {
        // The switch cycles Everyone -> Friends only -> Invites only -> Nobody. A click saves the config
        // value; JoinPolicySwitch reads the policy back and repaints.
        KitButton? made = null;
        // made is declared first so the click handler can refer to the button it belongs to.
        made = MenuKit.CreateREPOButton(JoinPolicySwitchText(LobbyRules.WhoCanJoin), () =>
        {
            // A click from anyone but the host does nothing.
            if (made == null || !SemiFunc.IsMasterClient()) return;
            // A locked lobby keeps the rule someone else set, so the click only explains that.
            if (LobbyRules.Locked)
            {
                NotificationCenter.EnqueueReply(Loc.T("Set by {0} for this lobby",
                    MenuUiHelpers.SanitizePlayerName(LobbyRules.LockedBy, null)), ModStyle.SevInfo);
                return;
            }
            // Only the config value is written here. Any value outside the first three goes back
            // to Everyone.
            ModConfig.WhoCanJoin.Value = LobbyRules.WhoCanJoin switch
            {
                JoinPolicy.Everyone => JoinPolicy.FriendsOnly,
                JoinPolicy.FriendsOnly => JoinPolicy.InvitesOnly,
                JoinPolicy.InvitesOnly => JoinPolicy.Nobody,
                _ => JoinPolicy.Everyone,
            };
        }, page, ModStyle.LobbyModFallback);
        // Rich text lets the red colour tag through.
        made.labelTMP.richText = true;
        made.labelTMP.fontSize = ModStyle.JoinPolicySwitchFontSize;
        // Wire repaints and places the switch at once, so it is right before the first Update.
        made.gameObject.AddComponent<JoinPolicySwitch>().Wire(made, mod);
        return made;
    }

    private static bool ShowJoinPolicySwitch => SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClient();

    internal static string JoinPolicyName(JoinPolicy policy) => policy switch
    {
        JoinPolicy.FriendsOnly => Loc.T("Friends only"),
        JoinPolicy.InvitesOnly => Loc.T("Invites only"),
        JoinPolicy.Nobody => Loc.T("Nobody"),
        _ => Loc.T("Everyone"),
    };

    // Anything but Everyone is shown in red.
    private static string JoinPolicySwitchText(JoinPolicy policy)
    {
        var line = Loc.T("Who can join: {0}", JoinPolicyName(policy));
        return policy == JoinPolicy.Everyone ? line : $"<color=#ef5350>{line}</color>";
    }

    // The countdown line sits in a slot copied from the native start button. Where that cannot be
    // built, a button of its own shows the countdown instead.
    private static void BuildCountdown(Transform page, GameObject? nativeStart)
    {
        // If building the slot throws, all three stay null and the own button below is used.
        GameObject? slotObj = null;
        CanvasGroup? slotCg = null;
        TMP_Text? slotText = null;
        if (nativeStart != null)
        {
            try
            {
                (slotObj, slotCg, slotText) = BuildCountdownSlotRaw(nativeStart);
            }
            catch
            {
                slotObj = null;
                slotCg = null;
                slotText = null;
            }
        }
        var fallback = false;
        if (slotObj == null || slotText == null)
        {
            // Clicking it runs CancelCountdownIfAllowed: a start for the host, a cancel for a
            // permitted moderator.
            var own = MenuKit.CreateREPOButton(Loc.T("Starts in {0}", 5), CancelCountdownIfAllowed, page, ModStyle.LobbyStartFallback);
            own.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            own.labelTMP.richText = true;
            slotObj = own.gameObject;
            slotText = own.labelTMP;
            fallback = true;
        }
        // Hidden until StartCountdownDisplay shows it.
        slotObj.SetActive(false);
        // slotCg is null on the fallback path.
        page.gameObject.AddComponent<StartCountdownDisplay>().Wire(slotObj, slotCg, slotText, fallback, nativeStart);
    }

    // A slot of its own, placed where the native start button is, with a stripped copy of its label.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static (GameObject slot, CanvasGroup? group, TMP_Text text) BuildCountdownSlotRaw(GameObject nativeStart)
    {
        var native = (RectTransform)nativeStart.transform;
        var slot = new GameObject("SharePermissions Countdown", typeof(RectTransform), typeof(CanvasGroup));
        var rect = (RectTransform)slot.transform;
        // worldPositionStays is false, so the anchors, position and size copied below act as local
        // values under the native button's own parent.
        rect.SetParent(native.parent, false);
        rect.anchorMin = native.anchorMin;
        rect.anchorMax = native.anchorMax;
        rect.pivot = native.pivot;
        rect.anchoredPosition = native.anchoredPosition;
        rect.sizeDelta = native.sizeDelta;
        rect.localScale = native.localScale;
        rect.localRotation = native.localRotation;

        // true includes an inactive label.
        var source = nativeStart.GetComponentInChildren<TextMeshProUGUI>(true);
        // Thrown on purpose: BuildCountdown catches it and falls back to a button of its own.
        if (source == null) throw new InvalidOperationException("native Start button has no label");
        var label = UnityEngine.Object.Instantiate(source.gameObject, rect);
        label.name = "Countdown Label";
        // A language switch would otherwise rewrite the countdown text with the game's own words.
        foreach (var changed in label.GetComponentsInChildren<LocalizationChangedEvent>(true)) changed.localizedAsset = null;
        // Only the transform, the renderer and the text are kept from the copied label.
        foreach (var component in label.GetComponents<Component>())
            if (component is not RectTransform and not CanvasRenderer and not TMP_Text)
                UnityEngine.Object.Destroy(component);
        // The copied label's own children would otherwise stay on screen.
        foreach (Transform child in label.transform)
            UnityEngine.Object.Destroy(child.gameObject);

        var text = label.GetComponent<TextMeshProUGUI>();
        text.text = Loc.T("Starts in {0}", 5);
        text.color = ModStyle.NativeAccent;
        return (slot, slot.GetComponent<CanvasGroup>(), text);
    }

    private static GameObject? NativeStartGo(Transform page)
    {
        // Guarded: the fallback button is the way out of an exception from here.
        try { return NativeStartGoRaw(page); }
        catch { return null; }
    }

    /// <summary>
    /// NoInlining for the same reason as AlignToTitleRaw: a failure here is thrown into
    /// NativeStartGo's try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static GameObject? NativeStartGoRaw(Transform page)
    {
        var lobbyMenu = page.GetComponent<MenuPageLobby>();
        return lobbyMenu != null && lobbyMenu.startButton != null ? lobbyMenu.startButton.gameObject : null;
    }

    private static void CancelCountdownIfAllowed()
    {
        // For the host this is a start, not a cancel: ask to go now.
        if (ModerationActions.HostStartsNow && StartCountdown.StartNowFromHost())
            return;
        if (ModerationActions.LocalMay(ModeratorCaps.RunControl))
            StartCountdown.RequestCancelFromUi();
    }

    // The Mod button carries its shortcut in the label itself, dimmed, right of the name.
    private static void StyleModButton(KitButton button, KeyCode key)
    {
        // KeyCode.None gets no hint at all.
        var hint = key == KeyCode.None ? "" : $"<size=60%><color=#6f7d88> [{InvitePrompt.KeyName(key)}]</color></size>";
        button.labelTMP.richText = true;
        // A caption change also makes JoinPolicySwitch re-place itself, since it compares this
        // text.
        button.labelTMP.text = $"<color=#66b2ff>Mod</color>{hint}";
    }

    private static bool ShowModButton => SemiFunc.IsMultiplayer();

    private sealed class JoinPolicySwitch : MonoBehaviour
    {
        private KitButton? button;
        private KitButton? mod;
        /// <summary>
        /// Null at first, so the first Refresh always paints.
        /// </summary>
        private JoinPolicy? shown;
        private Language shownIn;
        private Vector3? placedUnder;
        private string? placedUnderCaption;

        internal void Wire(KitButton target, KitButton under)
        {
            button = target;
            mod = under;
            Refresh();
        }

        private void OnEnable() => Refresh();

        /// <summary>
        /// Polled every frame; the comparisons below keep most frames to a few reads.
        /// </summary>
        private void Update() => Refresh();

        private void Refresh()
        {
            if (button == null || mod == null) return;
            var policy = LobbyRules.WhoCanJoin;
            var language = Loc.Current;
            // The switch text is localized, so a language change repaints as well.
            var repainted = policy != shown || language != shownIn;
            if (repainted)
            {
                shown = policy;
                shownIn = language;
                button.labelTMP.text = JoinPolicySwitchText(policy);
            }
            // Re-place under the Mod button whenever it moves or its caption changes.
            var under = mod.rectTransform.localPosition;
            var caption = mod.labelTMP.text;
            // A repaint changes the label width, so it always re-places too.
            if (!repainted && placedUnder.HasValue && placedUnder.Value == under && placedUnderCaption == caption) return;
            placedUnder = under;
            placedUnderCaption = caption;
            PlaceBelow(mod, button);
        }
    }

    // Shows and hides the mod's buttons on a page, keeps the Mod button aligned with the page title
    // and keeps its caption in line with the configured key and the language.
    private sealed class ModButtonGate : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<(GameObject go, Func<bool> show)> buttons = new();
        /// <summary>
        /// caption here is the page header's text, not the button's.
        /// </summary>
        private readonly System.Collections.Generic.List<(Transform page, KitButton button, MenuPage? menuPage, string caption)> anchors = new();
        private readonly System.Collections.Generic.List<(Transform page, KitButton button, KeyCode key, Language lang, bool titleAnchored)> captions = new();

        internal void Add(GameObject go, Func<bool> show)
        {
            buttons.Add((go, show));
            // Visibility is set at once instead of waiting for the next Update.
            go.SetActive(show());
        }

        internal void ReAnchor(Transform page, KitButton button)
        {
            var menu = MenuPageOf(page);
            anchors.Add((page, button, menu, HeaderText(menu)));
        }

        internal void Caption(Transform page, KitButton button, bool titleAnchored = true)
        {
            var key = ModConfig.ModMenuKey.Value;
            ModUi.StyleModButton(button, key);
            captions.Add((page, button, key, Loc.Current, titleAnchored));
        }

        private static MenuPage? MenuPageOf(Transform page) => page != null ? page.GetComponent<MenuPage>() : null;
        private static string HeaderText(MenuPage? menuPage) => menuPage != null && menuPage.menuHeader != null ? menuPage.menuHeader.text : "";

        private void Update()
        {
            for (var i = 0; i < buttons.Count; i++)
            {
                var (go, show) = buttons[i];
                // Destroyed objects compare equal to null; their entries stay and are skipped.
                if (go == null) continue;
                var wanted = show();
                if (go.activeSelf != wanted) go.SetActive(wanted);
            }
            // Re-align whenever the page's header text changes.
            for (var i = 0; i < anchors.Count; i++)
            {
                var (page, button, menuPage, caption) = anchors[i];
                if (page == null || button == null) continue;
                var now = HeaderText(menuPage);
                if (now == caption) continue;
                anchors[i] = (page, button, menuPage, now);
                ModUi.AlignModButtonToTitle(page, button);
            }
            if (captions.Count == 0) return;
            // Re-style when the configured key or the language changes.
            var key = ModConfig.ModMenuKey.Value;
            var language = Loc.Current;
            for (var i = 0; i < captions.Count; i++)
            {
                var (page, button, seen, lang, titleAnchored) = captions[i];
                if (page == null || button == null) continue;
                // seen and lang hold what the button was last styled with.
                if (seen == key && lang == language) continue;
                captions[i] = (page, button, key, language, titleAnchored);
                ModUi.StyleModButton(button, key);
                // The new caption changes the label width, so title-anchored buttons are
                // re-aligned.
                if (titleAnchored) ModUi.AlignModButtonToTitle(page, button);
            }
        }
    }
}
