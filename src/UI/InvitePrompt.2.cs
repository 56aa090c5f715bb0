/*
 * Shows a single overlay prompt for an incoming voice invite, as a 1-on-1 or a group call, with
 * the inviter's coloured name, the accept and decline keys and a countdown bar. Init builds the
 * canvas and widgets once, and Update then drives everything each frame. Update polls the invite
 * source through Read, shows the prompt when a new invite id appears and starts the fade-out when
 * the invite goes away. While the prompt is visible, Update animates the entry, shrinks the bar
 * and rewrites the title or hint text when the language, the keys or the font change. It also
 * polls the keys to send the answer.
 */
using System;
using System.Reflection;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using UnityEngine;
using UnityEngine.UI;
using static SharePermissions.UI.MenuUiHelpers;
using static SharePermissions.UI.ModStyle;
using TMPro;

namespace SharePermissions.UI;

/// <summary>
/// Only one instance ever exists, created by Init, and all the state below belongs to it.
/// </summary>
internal sealed class InvitePrompt : MonoBehaviour
{
    const float AppearSeconds = 0.35f;
    const float DepartSeconds = 0.25f;
    const float SlideInPx = 32f;
    const float UrgentSeconds = 5f;

    static InvitePrompt instance;

    /// <summary>
    /// Starts at -1 so the first Update always counts as a font change and applies the overlay
    /// font.
    /// </summary>
    int fontGeneration = -1;
    RectTransform rect;
    CanvasGroup group;
    TextMeshProUGUI title;
    TextMeshProUGUI hint;
    RectTransform fill;
    Image fillImage;
    /// <summary>
    /// Width in pixels available for the title row, used to shorten the inviter's name to fit.
    /// </summary>
    float titleWidth;

    /// <summary>
    /// Negative means no fade-out is running, and zero or more is the time spent in the fade-out so
    /// far.
    /// </summary>
    float departElapsed = -1f;
    bool shown;
    /// <summary>
    /// The cached hint and title inputs below let SyncTitle and SyncHint skip rebuilding text that
    /// has not changed.
    /// </summary>
    int shownId;
    int shownFrom;
    bool shownJoin;
    Language titleLanguage;
    KeyCode hintAccept;
    KeyCode hintDecline;
    int hintLimit;
    Language hintLanguage;
    float elapsed;

    /// <summary>
    /// Gives a short localized label for a key binding, with explicit names for keys whose enum
    /// names read poorly.
    /// </summary>
    internal static string KeyName(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.None: return "-";
            case KeyCode.End: return Loc.T("End");
            case KeyCode.Home: return Loc.T("Home");
            case KeyCode.Delete: return Loc.T("Del");
            case KeyCode.Insert: return Loc.T("Ins");
            case KeyCode.PageUp: return Loc.T("PgUp");
            case KeyCode.PageDown: return Loc.T("PgDn");
            case KeyCode.UpArrow: return Loc.T("Up arrow");
            case KeyCode.DownArrow: return Loc.T("Down arrow");
            case KeyCode.LeftArrow: return Loc.T("Left arrow");
            case KeyCode.RightArrow: return Loc.T("Right arrow");
            case KeyCode.Return: return Loc.T("Enter");
            case KeyCode.KeypadEnter: return Loc.T("Num Enter");
            case KeyCode.Print: return Loc.T("`");
            case KeyCode.Minus: return Loc.T("Minus");
            case KeyCode.LeftShift: return Loc.T("LShift");
            case KeyCode.RightShift: return Loc.T("RShift");
            case KeyCode.LeftControl: return Loc.T("Ctrl");
            case KeyCode.RightControl: return Loc.T("Ctrl");
            case KeyCode.LeftAlt: return Loc.T("LAlt");
            case KeyCode.RightAlt: return Loc.T("RAlt");
            case KeyCode.LeftWindows: return Loc.T("LWin");
            case KeyCode.RightWindows: return Loc.T("RWin");
            case KeyCode.CapsLock: return Loc.T("Caps Lock");
            case KeyCode.ScrollLock: return Loc.T("Scroll Lock");
            case KeyCode.Numlock: return Loc.T("Num Lock");
            case KeyCode.Pause: return Loc.T("Pause");
            case KeyCode.Break: return Loc.T("Break");
            case KeyCode.SysReq: return Loc.T("SysRq");
            case KeyCode.Menu: return Loc.T("Menu");
            case KeyCode.AltGr: return Loc.T("AltGr");
            case KeyCode.Clear: return Loc.T("Clear");
            case KeyCode.Mouse2: return Loc.T("Middle mouse");
        }

        // Mouse buttons reach this point only for Mouse0, Mouse1 and Mouse3 to Mouse6, and are
        // numbered from one, so Mouse3 shows as "Mouse 4".
        int mouse = KeyText.MouseButtonNumber(key.ToString()) ?? 0;
        if (mouse > 0) return Loc.T("Mouse {0}", mouse.ToString());
        // Keypad keys get a "Num" prefix, so Keypad7 shows as "Num 7". Anything else falls through
        // to the plain symbol or enum name.
        string keypad = KeyText.KeypadSymbol(key.ToString());
        if (keypad != null) return Loc.T("Num {0}", keypad);
        return KeyText.Label(key.ToString());
    }

    /// <summary>
    /// Repeated calls do nothing once the prompt exists. The hidden object is kept across scene
    /// loads, so the prompt lives for the whole session.
    /// </summary>
    internal static void Init()
    {
        if (instance != null) return;

        var go = new GameObject("SharePermissionsInvitePrompt")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        DontDestroyOnLoad(go);
        OverlayFont.RegisterOwnRoot(go.transform);

        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 106;

        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A match value of 1 scales the UI by screen height alone, against the 1080-pixel
        // reference.
        scaler.matchWidthOrHeight = 1f;

        instance = go.AddComponent<InvitePrompt>();
        instance.Build(go.transform);
    }

    /// <summary>
    /// Lays out a 560 by 92 panel, anchored and pivoted at its bottom-left corner, at
    /// InvitePromptPos. The panel has a dark backing, a 6-pixel accent bar on the left, the title
    /// in the upper band from 46 up to 86, the hint from 12 to 46 and a 6-pixel countdown track
    /// along the bottom.
    /// </summary>
    void Build(Transform parent)
    {
        var root = new GameObject("Prompt", typeof(RectTransform), typeof(CanvasGroup));
        rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        rect.sizeDelta = new Vector2(560f, 92f);
        rect.anchoredPosition = InvitePromptPos;
        group = root.GetComponent<CanvasGroup>();

        var backing = NewImage(rect, "Backing");
        Stretch(backing.rectTransform, Vector2.zero, Vector2.zero);
        backing.color = new Color(0f, 0f, 0f, 0.75f);

        var bar = NewImage(rect, "Bar");
        bar.rectTransform.anchorMin = new Vector2(0f, 0f);
        bar.rectTransform.anchorMax = new Vector2(0f, 1f);
        bar.rectTransform.pivot = new Vector2(0f, 0.5f);
        bar.rectTransform.sizeDelta = new Vector2(6f, 0f);
        bar.rectTransform.anchoredPosition = Vector2.zero;
        bar.color = RoleModerator;

        const float Pad = 18f;
        const float TitleTop = 46f;
        title = NewLabel(rect, "Title", 20f);
        Stretch(title.rectTransform, new Vector2(Pad, TitleTop), new Vector2(-10f, -6f));
        // 560 minus the 18 left pad, the 10 right inset and 4 more gives 528.
        titleWidth = 560f - Pad - 10f - 4f;

        hint = NewLabel(rect, "Hint", 17f);
        Stretch(hint.rectTransform, new Vector2(Pad, 12f), new Vector2(-10f, -TitleTop));

        var track = NewImage(rect, "Track");
        track.rectTransform.anchorMin = new Vector2(0f, 0f);
        track.rectTransform.anchorMax = new Vector2(1f, 0f);
        track.rectTransform.pivot = new Vector2(0f, 0f);
        track.rectTransform.offsetMin = new Vector2(6f, 0f);
        track.rectTransform.offsetMax = new Vector2(0f, 6f);
        track.color = PrivateHudMeterTrack;

        fillImage = NewImage(track.rectTransform, "Fill");
        fill = fillImage.rectTransform;
        fill.anchorMin = Vector2.zero;
        // The fill spans the whole track at first. TickShown later moves anchorMax.x to the
        // fraction of time left.
        fill.anchorMax = new Vector2(1f, 1f);
        fill.offsetMin = Vector2.zero;
        fill.offsetMax = Vector2.zero;
        fillImage.color = RoleModerator;

        // The panel starts hidden. Show activates it, and TickDepart deactivates it after the
        // fade-out.
        root.SetActive(false);
    }

    static Image NewImage(RectTransform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        // Raycasts are off on every image and label, so the overlay never blocks clicks meant for
        // the game UI.
        image.raycastTarget = false;
        return image;
    }

    static TextMeshProUGUI NewLabel(RectTransform parent, string name, float fontSize)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        label.color = ToastText;
        label.alignment = TextAlignmentOptions.Left;
        label.richText = true;
        ConfigureSingleLineEllipsis(label);
        label.raycastTarget = false;
        return label;
    }

    static void Stretch(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
    }

    static void ApplyFont(TextMeshProUGUI label, TMP_FontAsset font)
    {
        label.font = font;
        // Forces a mesh rebuild so the new font shows up at once, not on the next layout pass.
        label.ForceMeshUpdate(true, true);
    }

    void Update()
    {
        OverlayFont.Pump();
        // When the shared font generation changes and the prompt is visible, the title is
        // rewritten, because its name fitting depends on how wide the font's glyphs are.
        if (OverlayFont.Generation != fontGeneration)
        {
            fontGeneration = OverlayFont.Generation;
            var font = OverlayFont.Font;
            if (font != null)
            {
                ApplyFont(title, font);
                ApplyFont(hint, font);
                if (shown) WriteTitle(Loc.Current);
            }
        }

        bool has = Read(out int id, out int from, out float expiresAt, out float window);
        // A changed id while the prompt is visible counts as a fresh invite. It restarts the entry
        // animation and plays the sound again.
        if (has && (!shown || id != shownId)) Show(id, from);
        else if (!has && shown) Depart();

        if (shown) {
            TickShown(expiresAt, window);
            SyncTitle();
            SyncHint();
            PollKeys();
        } else if (departElapsed >= 0f) {
            TickDepart();
        }
    }

    /// <summary>
    /// The host reads the shared invite table and only sees invites aimed at its own actor number,
    /// with a fixed 30-second window. Every other client reads its locally received invite and the
    /// window that came with it.
    /// </summary>
    static bool Read(out int id, out int from, out float expiresAt, out float window)
    {
        if (SemiFunc.IsMasterClient())
        {
            int me = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            // A missing local player gives -1, which fails the positive check, so no invite is
            // reported.
            if (me > 0 && Voice1on1Invites.Pending && Voice1on1Invites.Target == me)
            {
                id = Voice1on1Invites.PendingId;
                from = Voice1on1Invites.Requester;
                expiresAt = Voice1on1Invites.ExpiresAt;
                window = 30f;
                return true;
            }
        }
        else if (Voice1on1Local.HasInvite)
        {
            id = Voice1on1Local.InviteId;
            from = Voice1on1Local.InviteFrom;
            expiresAt = Voice1on1Local.InviteExpiresAt;
            window = Voice1on1Local.InviteWindowSeconds;
            return true;
        }
        id = 0; from = 0; expiresAt = 0f; window = 0f;
        return false;
    }

    /// <summary>
    /// Resets the animation and the bar and starts the panel 32 pixels left of its resting spot and
    /// fully transparent. TickShown then slides it in and fades it up.
    /// </summary>
    void Show(int id, int from)
    {
        shown = true;
        shownId = id;
        shownFrom = from;
        // The invite type is captured once here, so the title and the time limit stay the same for
        // the life of this invite.
        shownJoin = ModerationActions.InviteIsJoin;
        elapsed = 0f;
        departElapsed = -1f;
        fill.anchorMax = new Vector2(1f, 1f);
        fillImage.color = RoleModerator;
        group.alpha = 0f;
        rect.anchoredPosition = new Vector2(InvitePromptPos.x - SlideInPx, InvitePromptPos.y);
        rect.gameObject.SetActive(true);

        var lang = Loc.Current;
        WriteTitle(lang);
        WriteHint(ModConfig.Voice1on1AcceptKey.Value, ModConfig.Voice1on1DeclineKey.Value, LimitShown, lang);
        ModSfx.Notify();
    }

    void SyncTitle()
    {
        var lang = Loc.Current;
        if (lang != titleLanguage) WriteTitle(lang);
    }

    /// <summary>
    /// The inviter's name is wrapped in a colour tag inside the localized sentence. FitNameToRow
    /// shortens only the name, so the sentence still fits the 528-pixel row.
    /// </summary>
    void WriteTitle(Language lang)
    {
        titleLanguage = lang;
        string hex = ModerationActions.CallerHex(shownFrom);
        var compose = shownJoin
            ? (Func<string, string>)(n => Loc.T("{0} invites you to a group call", "<color=" + hex + ">" + n + "</color>"))
            : n => Loc.T("{0} wants a 1-on-1", "<color=" + hex + ">" + n + "</color>");
        title.text = FitNameToRow(title, compose, ModerationActions.ActorNickname(shownFrom), titleWidth);
    }

    void SyncHint()
    {
        KeyCode accept = ModConfig.Voice1on1AcceptKey.Value;
        KeyCode decline = ModConfig.Voice1on1DeclineKey.Value;
        int limit = LimitShown;
        var lang = Loc.Current;
        if (accept != hintAccept || decline != hintDecline
            || limit != hintLimit || lang != hintLanguage)
            WriteHint(accept, decline, limit, lang);
    }

    /// <summary>
    /// Group-call invites show no time limit, because a limit of 0 removes the "Lasts up to" tail
    /// in WriteHint.
    /// </summary>
    int LimitShown => shownJoin ? 0 : ModerationActions.InviteLimitMinutes;

    void WriteHint(KeyCode accept, KeyCode decline, int limitMinutes, Language lang)
    {
        hintAccept = accept;
        hintDecline = decline;
        hintLimit = limitMinutes;
        hintLanguage = lang;
        string tail = limitMinutes > 0
            ? $"      <color=#9aa4ad>{Loc.T("Lasts up to {0} min", limitMinutes)}</color>"
            : string.Empty;

        hint.text =
            $"<color=#66b2ff>[{KeyName(accept)}]</color> {Loc.T("Accept")}      " +
            $"<color=#9aa4ad>[{KeyName(decline)}]</color> {Loc.T("Decline")}{tail}";
    }

    /// <summary>
    /// Only flags the fade-out. TickDepart does the animation and deactivates the panel.
    /// </summary>
    void Depart()
    {
        shown = false;
        departElapsed = 0f;
    }

    /// <summary>
    /// Uses unscaled time so the animation still runs while the game's time scale is changed or
    /// paused.
    /// </summary>
    void TickShown(float expiresAt, float window)
    {
        elapsed += Time.unscaledDeltaTime;

        if (elapsed < AppearSeconds) {
            float t = Mathf.Clamp01(elapsed / AppearSeconds);
            float c = t - 1f;
            // Back-out easing: with c = t - 1, it gives 0 at t = 0 and 1 at t = 1, and goes a
            // little above 1 in between. The panel overshoots its spot slightly before it settles.
            float eased = 1f + 2.70158f * c * c * c + 1.70158f * c * c;
            rect.anchoredPosition = new Vector2(
                InvitePromptPos.x - SlideInPx * (1f - eased), InvitePromptPos.y);
            // Opacity reaches full at half the entry time, which is 0.175 seconds.
            group.alpha = Mathf.Clamp01(elapsed / (AppearSeconds * 0.5f));
        } else {
            rect.anchoredPosition = InvitePromptPos;
            group.alpha = 1f;
        }

        float remaining = expiresAt - Time.realtimeSinceStartup;
        // For example, 15 seconds left of a 30-second window fills half the track. A zero window
        // shows an empty bar instead of dividing by zero.
        float fraction = window > 0f ? Mathf.Clamp01(remaining / window) : 0f;
        fill.anchorMax = new Vector2(fraction, 1f);
        // The bar switches to the revoke colour in the last 5 seconds, and also once the expiry
        // time has passed.
        fillImage.color = remaining <= UrgentSeconds ? SevRevoke : RoleModerator;
    }

    /// <summary>
    /// Fades out over 0.25 seconds while drifting 10 pixels left, then deactivates the panel and
    /// resets departElapsed to -1 so Update stops calling this.
    /// </summary>
    void TickDepart()
    {
        departElapsed += Time.unscaledDeltaTime;
        float t = Mathf.Clamp01(departElapsed / DepartSeconds);
        group.alpha = 1f - t;
        rect.anchoredPosition = new Vector2(InvitePromptPos.x - 10f * t, InvitePromptPos.y);
        if (t >= 1f) {
            departElapsed = -1f;
            rect.gameObject.SetActive(false);
        }
    }

    static void PollKeys()
    {
        // Keys are ignored while any text field has focus or while a settings row waits for a new
        // binding, so typing or rebinding does not answer the invite.
        if (IsTyping() || SettingsPanelController.AnyKeyRowListening) return;
        if (Input.GetKeyDown(ModConfig.Voice1on1AcceptKey.Value)) {
            // Accept is checked first and returns, so if both keys go down in the same frame only
            // the accept is sent.
            ModerationActions.AnswerOneOnOne(accept: true);
            return;
        }
        if (Input.GetKeyDown(ModConfig.Voice1on1DeclineKey.Value))
            ModerationActions.AnswerOneOnOne(accept: false);
    }

    /// <summary>
    /// Checks the kit's text inputs, the optional MenuLib field, the game menu's text input and the
    /// chat box in that order. Any one of them counts as typing.
    /// </summary>
    internal static bool IsTyping()
    {
        if (KitTextInput.hasAnyFocus || MenuLibFieldFocused()) return true;
        var menu = MenuManager.instance;
        if (menu != null && menu.textInputActive) return true;
        var chat = ChatManager.instance;
        return chat != null && chat.chatActive;
    }

    /// <summary>
    /// Looks up the MenuLib type by reflection only on the first call and caches the result, even
    /// when it is not found. Without that assembly the field stays null and the method returns
    /// false.
    /// </summary>
    static bool MenuLibFieldFocused()
    {
        if (!menuLibFocusResolved)
        {
            menuLibFocusResolved = true;
            var type = Type.GetType("MenuLib.MonoBehaviors.REPOInputStringSystem, MenuLib");
            menuLibFocus = type?.GetField("hasAnyFocus", BindingFlags.Public | BindingFlags.Static);
        }
        // The pattern match yields true only for a boxed true. Null, a non-bool value or an
        // exception all yield false.
        try { return menuLibFocus?.GetValue(null) is true; }
        catch { return false; }
    }

    static FieldInfo menuLibFocus;
    static bool menuLibFocusResolved;
}
