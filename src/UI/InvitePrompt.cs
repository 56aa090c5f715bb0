/*
 * Shows an on-screen card for a pending voice invite and takes the keypresses that answer it. Init
 * builds one persistent overlay canvas and the single instance. Each Update first reapplies the
 * overlay font when its generation changes, then reads the current invite from Voice1on1Invites
 * (master client) or Voice1on1Local (other clients). A new invite id makes Show reset the card,
 * and losing the invite makes Depart start the fade. While the card is shown, the slide-in
 * animation, the countdown bar, title and hint refreshes, and key polling all run in that order.
 * Title and hint are rebuilt only when their cached inputs change.
 */
using System;
using System.Reflection;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    // Invite prompt: a bottom card at ModStyle.InvitePromptPos with no scrim, a spring slide-in and a linear fade-out,
    // a colored side bar and two key caps. The card names the inviter and a bar counts down to the invite's expiry.
    internal sealed class InvitePrompt : MonoBehaviour
    {
        /// <summary>
        /// Timings are in unscaled seconds, so a paused or slowed game clock does not stall the
        /// animations or the countdown.
        /// </summary>
        const float AppearSeconds = 0.35f;
        const float DepartSeconds = 0.25f;
        const float SlideInPx = 32f;
        /// <summary>
        /// The bar switches to the revoke colour once the remaining time drops to this many seconds
        /// or fewer.
        /// </summary>
        const float UrgentSeconds = 5f;
        const float CapHeight = 24f;
        const float CapFontSize = 15f;
        const float CapGap = 7f;
        const float ItemGap = 20f;
        const float BarBottom = 6f;
        const float TabHoldSeconds = 0.6f;

        /// <summary>
        /// The single prompt created by Init; static helpers such as PollKeys read its outgoing
        /// flag through this field.
        /// </summary>
        static InvitePrompt instance;

        /// <summary>
        /// Turns a key into the short caption printed on a key cap. Named keys are matched first.
        /// Remaining keys go by their enum name, tried as a mouse button number, then as a keypad
        /// symbol, then as a generic label.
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
                case KeyCode.Print: return Loc.T("");
                case KeyCode.Minus: return Loc.T("Minus");
                case KeyCode.LeftShift: return Loc.T("LShift");
                case KeyCode.RightShift: return Loc.T("RShift");
                case KeyCode.LeftControl: return Loc.T("LCtrl");
                case KeyCode.RightControl: return Loc.T("RCtrl");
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
                case KeyCode.Mouse1: return Loc.T("Right mouse");
                case KeyCode.Mouse2: return Loc.T("Middle mouse");
            }
            // Mouse1 and Mouse2 were handled above with their own wording, so only other mouse
            // buttons reach this numbered form.
            int? button = KeyText.MouseButtonNumber(key.ToString());
            if (button != null) return Loc.T("Mouse {0}", button.Value);
            string keypad = KeyText.KeypadSymbol(key.ToString());
            if (keypad != null) return Loc.T("Num {0}", keypad);
            return KeyText.Label(key.ToString());
        }

        // true while the card is shown or still fading out
        internal static bool Active => instance != null && (instance.shown || instance.departElapsed >= 0f);

        /// <summary>
        /// Calling this again after the first time does nothing, so only one holder and canvas ever
        /// exist.
        /// </summary>
        internal static void Init()
        {
            if (instance != null) return;

            // HideAndDontSave together with DontDestroyOnLoad keeps the holder out of the
            // hierarchy and alive across scene loads.
            var holder = new GameObject("SharePermissionsInvitePrompt") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(holder);
            OverlayFont.RegisterOwnRoot(holder.transform);

            var canvas = holder.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Higher sorting orders draw on top of overlay canvases with lower ones.
            canvas.sortingOrder = 106;
            var scaler = holder.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With a match of 1 the scale follows screen height only, so every layout value below
            // is in units of a 1080-pixel-tall screen.
            scaler.matchWidthOrHeight = 1f;

            instance = holder.AddComponent<InvitePrompt>();
            instance.Build(holder.transform);
        }

        RectTransform rect;
        CanvasGroup group;
        TextMeshProUGUI title;
        TextMeshProUGUI hint;
        RectTransform keyRow;
        float keyRowWidth;
        OverlayKeyCap acceptCap;
        OverlayKeyCap declineCap;
        TextMeshProUGUI acceptLabel;
        TextMeshProUGUI declineLabel;
        RectTransform fill;
        Graphic fillImage;
        bool shownOutgoing;
        float titleWidth;
        /// <summary>
        /// Starts at -1 so the first Update sees a generation mismatch and applies the font, unless
        /// the generation is itself -1.
        /// </summary>
        int fontGeneration = -1;

        bool shown;
        /// <summary>
        /// Compared with each new read in Update; a different id restarts the card even while it is
        /// already visible.
        /// </summary>
        int shownId;
        int shownFrom;
        bool shownJoin;
        Language titleLanguage;
        KeyCode hintAccept;
        KeyCode hintDecline;
        int hintLimit;
        Language hintLanguage;
        /// <summary>
        /// Time since Show, which drives the slide-in. departElapsed is -1 when no fade-out is
        /// running and counts up from 0 during one.
        /// </summary>
        float elapsed;
        float departElapsed = -1f;

        /// <summary>
        /// Lays out a 560 by 92 card whose pivot and anchors sit at the bottom-left, so
        /// InvitePromptPos places its bottom-left corner. The title spans heights 46 to 86. The key
        /// row spans 16 to 46 (BarBottom + 10 up to 92 - 46). The countdown track spans 6 to 12.
        /// </summary>
        void Build(Transform parent)
        {
            var rectObject = new GameObject("Prompt", typeof(RectTransform), typeof(CanvasGroup));
            rect = (RectTransform)rectObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(560f, 92f);
            rect.anchoredPosition = ModStyle.InvitePromptPos;
            group = rectObject.GetComponent<CanvasGroup>();

            var backing = NewImage(rect, "Backing");
            Stretch(backing.rectTransform, Vector2.zero, Vector2.zero);
            backing.color = new Color(0f, 0f, 0f, 0.75f);

            var sideBar = NewImage(rect, "Bar");
            sideBar.rectTransform.anchorMin = new Vector2(0f, 0f);
            sideBar.rectTransform.anchorMax = new Vector2(0f, 1f);
            sideBar.rectTransform.pivot = new Vector2(0f, 0.5f);
            sideBar.rectTransform.sizeDelta = new Vector2(6f, 0f);
            sideBar.rectTransform.anchoredPosition = Vector2.zero;
            sideBar.color = ModStyle.RoleModerator;

            float side = 18f;
            float titleTop = 46f;
            title = NewLabel(rect, "Title", ItemGap);
            Stretch(title.rectTransform, new Vector2(side, titleTop), new Vector2(-10f, -6f));
            // The title's usable width is 560 - 18 - 10 - 4 = 528, which is passed to the name
            // fitter in WriteTitle.
            titleWidth = 560f - side - 10f - 4f;

            var keysObject = new GameObject("Keys", typeof(RectTransform));
            keyRow = (RectTransform)keysObject.transform;
            keyRow.SetParent(rect, false);
            Stretch(keyRow, new Vector2(side, BarBottom + 10f), new Vector2(-10f, -titleTop));
            // The key row's inner width is 532. WriteHint gives the limit text whatever is left of
            // this after the key items.
            keyRowWidth = 560f - side - 10f;

            acceptCap = OverlayKeyCap.Build(keyRow, CapHeight, CapFontSize, 7f, 5f);
            acceptCap.SetFace(ModStyle.RoleModerator);
            acceptLabel = NewLabel(keyRow, "Accept", 17f);
            PinLeft(acceptLabel.rectTransform);

            declineCap = OverlayKeyCap.Build(keyRow, CapHeight, CapFontSize, 7f, 5f);
            declineLabel = NewLabel(keyRow, "Decline", 17f);
            PinLeft(declineLabel.rectTransform);
            hint = NewLabel(keyRow, "Limit", 17f);
            PinLeft(hint.rectTransform);

            var track = NewBox(rect, "Track", BarBottom * 0.5f);
            track.rectTransform.anchorMin = new Vector2(0f, 0f);
            track.rectTransform.anchorMax = new Vector2(1f, 0f);
            track.rectTransform.pivot = new Vector2(0f, 0f);
            track.rectTransform.offsetMin = new Vector2(side, BarBottom);
            track.rectTransform.offsetMax = new Vector2(-10f, BarBottom + 6f);
            track.color = ModStyle.PrivateHudMeterTrack;
            fillImage = NewBox(track.rectTransform, "Fill", BarBottom * 0.5f);
            fill = fillImage.rectTransform;
            fill.anchorMin = Vector2.zero;
            // The fill stretches over the whole track. TickShown then sets only anchorMax.x to
            // shrink it from the right as time runs out.
            fill.anchorMax = new Vector2(1f, 1f);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;
            fillImage.color = ModStyle.RoleModerator;
            // The card starts inactive and becomes visible only when Show activates it.
            rectObject.SetActive(false);
        }

        static Image NewImage(RectTransform parent, string name)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var image = gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        static RoundedBoxGraphic NewBox(RectTransform parent, string name, float radius)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(RoundedBoxGraphic));
            gameObject.transform.SetParent(parent, false);
            var graphic = gameObject.GetComponent<RoundedBoxGraphic>();
            graphic.Radius = radius;
            graphic.raycastTarget = false;
            return graphic;
        }

        /// <summary>
        /// Anchors and pivots at the left-middle, so an anchoredPosition x is measured from the
        /// row's left edge, vertically centred.
        /// </summary>
        static void PinLeft(RectTransform label)
        {
            label.anchorMin = new Vector2(0f, 0.5f);
            label.anchorMax = new Vector2(0f, 0.5f);
            label.pivot = new Vector2(0f, 0.5f);
        }

        static TextMeshProUGUI NewLabel(RectTransform parent, string name, float fontSize)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var label = gameObject.AddComponent<TextMeshProUGUI>();
            label.fontSize = fontSize;
            label.color = ModStyle.ToastText;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.richText = true;
            ModStyle.ConfigureSingleLineEllipsis(label);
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

        /// <summary>
        /// Forces a mesh rebuild so text already shown is redrawn with the new font at once.
        /// </summary>
        static void ApplyFont(TextMeshProUGUI label, TMP_FontAsset font)
        {
            label.font = font;
            label.ForceMeshUpdate(true, true);
        }

        void Update()
        {
            OverlayFont.Pump();
            if (OverlayFont.Generation != fontGeneration)
            {
                fontGeneration = OverlayFont.Generation;
                var font = OverlayFont.Font;
                if (font != null)
                {
                    ApplyFont(title, font);
                    ApplyFont(hint, font);
                    ApplyFont(acceptLabel, font);
                    ApplyFont(declineLabel, font);
                    acceptCap.ApplyFont(font);
                    declineCap.ApplyFont(font);
                    // The text is rewritten only while a card is shown, because the new font can
                    // change measured widths for both the name fit and the key layout.
                    if (shown)
                    {
                        WriteTitle(Loc.Current);
                        WriteHint(hintAccept, hintDecline, hintLimit, Loc.Current);
                    }
                }
            }

            // While the handover prompt is up, a new invite waits behind it and is read again once it's cleared.
            bool has = Read(out int id, out int from, out float expiresAt, out float window, out bool outgoing);
            // The gate applies only before a card appears. A card already shown stays up even if
            // the handover prompt opens.
            if (has && HandoverPrompt.Active && !shown) has = false;
            if (has && (!shown || id != shownId)) Show(id, from, outgoing);
            else if (!has && shown) Depart();

            // Exactly one branch runs per frame: the live card or its fade-out, never both.
            if (shown)
            {
                TickShown(expiresAt, window);
                SyncTitle();
                SyncHint();
                PollKeys();
            }
            else if (departElapsed >= 0f)
            {
                TickDepart();
            }
        }

        // The invite this client answers (the master reads its own pending invite, others the one they hold), else the one it waits on.
        static bool Read(out int id, out int from, out float expiresAt, out float window, out bool outgoing)
        {
            // Only the waiting branch sets this to true. Both invite branches leave it false.
            outgoing = false;
            if (SemiFunc.IsMasterClient())
            {
                // With no local player the value falls back to -1, and the me > 0 check then
                // rejects the invite.
                int me = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
                if (me > 0 && Voice1on1Invites.Pending && Voice1on1Invites.Target == me)
                {
                    id = Voice1on1Invites.PendingId;
                    from = Voice1on1Invites.Requester;
                    expiresAt = Voice1on1Invites.ExpiresAt;
                    window = Voice1on1Invites.InviteSeconds;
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

            // On a non-master client, a received invite is checked first, so the outgoing card
            // shows only when none is held.
            if (!SemiFunc.IsMasterClient() && Voice1on1Local.Waiting && Voice1on1Local.WaitingOn > 0)
            {
                // The id is the waited-on actor number negated. Update compares ids, so waiting on
                // a different player counts as a new card and restarts it.
                id = -Voice1on1Local.WaitingOn;
                from = Voice1on1Local.WaitingOn;
                expiresAt = Voice1on1Local.WaitingUntil;
                // The outgoing bar divides by the shared invite length rather than a per-invite
                // window.
                window = Voice1on1Invites.InviteSeconds;
                outgoing = true;
                return true;
            }

            id = 0;
            from = 0;
            expiresAt = 0f;
            window = 0f;
            return false;
        }

        /// <summary>
        /// Resets every piece of animation and countdown state, including any running fade-out, so
        /// a new invite always starts from the slide-in.
        /// </summary>
        void Show(int id, int from, bool outgoing)
        {
            shown = true;
            shownId = id;
            shownFrom = from;
            shownOutgoing = outgoing;
            // The group-call wording applies only to incoming invites. An outgoing card always
            // uses the waiting wording.
            shownJoin = !outgoing && ModerationActions.InviteIsJoin;
            elapsed = 0f;
            departElapsed = -1f;
            fill.anchorMax = new Vector2(1f, 1f);
            fillImage.color = ModStyle.RoleModerator;
            group.alpha = 0f;
            // Starts 32 units left of the final spot and fully transparent; TickShown animates
            // both toward their rest values.
            rect.anchoredPosition = new Vector2(ModStyle.InvitePromptPos.x - SlideInPx, ModStyle.InvitePromptPos.y);
            rect.gameObject.SetActive(true);
            var lang = Loc.Current;
            WriteTitle(lang);
            WriteHint(ModConfig.Voice1on1AcceptKey.Value, ModConfig.Voice1on1DeclineKey.Value, LimitShown, lang);
            if (!outgoing) ModSfx.Notify();
        }

        void SyncTitle()
        {
            var lang = Loc.Current;
            if (lang != titleLanguage) WriteTitle(lang);
        }

        void WriteTitle(Language lang)
        {
            titleLanguage = lang;
            string hex = ModerationActions.CallerHex(shownFrom);
            Func<string, string> format = shownJoin
                ? n => Loc.T("{0} invites you to a group call", "<color=" + hex + ">" + n + "</color>")
                : n => Loc.T("{0} wants a 1-on-1", "<color=" + hex + ">" + n + "</color>");
            if (shownOutgoing) format = n => Loc.T("Waiting for {0}", "<color=" + hex + ">" + n + "</color>");
            // The coloured name goes through the format and the 528-unit width so the helper can
            // fit the name to the title row.
            title.text = MenuUiHelpers.FitNameToRow(title, format, ModerationActions.ActorNickname(shownFrom), titleWidth);
        }

        /// <summary>
        /// Compares against the values WriteHint last cached, so the key row is laid out again only
        /// when a key binding, the limit or the language changes.
        /// </summary>
        void SyncHint()
        {
            var accept = ModConfig.Voice1on1AcceptKey.Value;
            var decline = ModConfig.Voice1on1DeclineKey.Value;
            int limit = LimitShown;
            var lang = Loc.Current;
            if (accept != hintAccept || decline != hintDecline || limit != hintLimit || lang != hintLanguage) WriteHint(accept, decline, limit, lang);
        }

        /// <summary>
        /// The time limit appears only on an incoming 1-on-1 invite. Group-call and outgoing cards
        /// get 0, which hides the limit text.
        /// </summary>
        int LimitShown => !shownJoin && !shownOutgoing ? ModerationActions.InviteLimitMinutes : 0;

        // An incoming invite shows accept and decline keys, an outgoing one only the cancel key; a 1-on-1 invite also shows its time limit.
        void WriteHint(KeyCode accept, KeyCode decline, int limitMinutes, Language lang)
        {
            hintAccept = accept;
            hintDecline = decline;
            hintLimit = limitMinutes;
            hintLanguage = lang;

            // Items are placed left to right, each call returning the x where the next item
            // starts. For an outgoing card the accept item gets a null caption and is hidden, so
            // the cancel item starts at 0.
            float x = 0f;
            x = WriteItem(acceptCap, acceptLabel, accept,
                shownOutgoing ? null : Loc.T("Accept"), x);
            x = WriteItem(declineCap, declineLabel, decline,
                shownOutgoing ? Loc.T("Cancel") : Loc.T("Decline"), x);

            hint.text = limitMinutes > 0 ? "<color=#9aa4ad>" + Loc.T("Lasts up to {0} min", limitMinutes) + "</color>" : string.Empty;
            hint.rectTransform.anchoredPosition = new Vector2(x, 0f);
            // The limit text takes the remaining row width, clamped so a wide key row never gives
            // it a negative width.
            hint.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, keyRowWidth - x), 28f);
        }

        static float WriteItem(OverlayKeyCap cap, TextMeshProUGUI label, KeyCode key, string caption, float x)
        {
            // An item is hidden and takes no space when it has no caption or its key is unbound.
            bool active = caption != null && key != KeyCode.None;
            cap.SetActive(active);
            if (label.gameObject.activeSelf != active) label.gameObject.SetActive(active);
            if (!active) return x;

            float capWidth = cap.Write(KeyName(key));
            cap.Place(x, 0f);
            // Worked layout: a cap 40 wide at x 0 puts the caption at 47. With a caption 60 wide
            // (58 + 2), the next item starts at 47 + 60 + 20 = 127.
            x += capWidth + CapGap;
            label.text = caption;
            float labelWidth = label.GetPreferredValues(caption).x + 2f;
            label.rectTransform.sizeDelta = new Vector2(labelWidth, 28f);
            label.rectTransform.anchoredPosition = new Vector2(x, 0f);
            return x + labelWidth + ItemGap;
        }

        /// <summary>
        /// Only flags the change; TickDepart does the fade on the following frames while Active
        /// stays true.
        /// </summary>
        void Depart()
        {
            shown = false;
            departElapsed = 0f;
        }

        void TickShown(float expiresAt, float window)
        {
            elapsed += Time.unscaledDeltaTime;
            if (elapsed < AppearSeconds)
            {
                float t = Mathf.Clamp01(elapsed / AppearSeconds) - 1f;
                // This is the standard back ease-out, which overshoots before settling. At elapsed
                // 0, t is -1 and spring is 0, giving the full 32-unit offset. At 0.175 s, t is
                // -0.5 and spring is about 1.088, so the card sits about 2.8 units right of rest.
                // At t = 0, spring is 1.
                float spring = 1f + 2.70158f * t * t * t + 1.70158f * t * t;
                rect.anchoredPosition = new Vector2(ModStyle.InvitePromptPos.x - SlideInPx * (1f - spring), ModStyle.InvitePromptPos.y);
                // Opacity is full after 0.175 s, half of the slide-in time.
                group.alpha = Mathf.Clamp01(elapsed / 0.175f);
            }
            else
            {
                rect.anchoredPosition = ModStyle.InvitePromptPos;
                group.alpha = 1f;
            }

            float remaining = expiresAt - Time.realtimeSinceStartup;
            // Example: a 30 s window with 12 s left fills 0.4 of the track. A non-positive window
            // shows an empty bar instead of dividing by it.
            float fraction = window > 0f ? Mathf.Clamp01(remaining / window) : 0f;
            fill.anchorMax = new Vector2(fraction, 1f);
            fillImage.color = remaining <= UrgentSeconds ? ModStyle.SevRevoke : ModStyle.RoleModerator;

            // This only zeroes opacity. The countdown keeps running and PollKeys still reads the
            // answer keys while the card is hidden this way.
            if (HiddenByTab) group.alpha = 0f;
        }

        // hidden while the voice tab was seen within the last TabHoldSeconds
        static bool HiddenByTab => Time.unscaledTime - ExtrasPanelController.VoiceTabSeenAt < TabHoldSeconds;

        void TickDepart()
        {
            departElapsed += Time.unscaledDeltaTime;
            // Example: at 0.125 s, t is 0.5, so opacity is 0.5 and the card sits 5 units left of
            // rest.
            float t = Mathf.Clamp01(departElapsed / DepartSeconds);
            group.alpha = 1f - t;
            rect.anchoredPosition = new Vector2(ModStyle.InvitePromptPos.x - 10f * t, ModStyle.InvitePromptPos.y);
            if (t >= 1f)
            {
                // Setting this back to -1 ends the fade and makes Active false.
                departElapsed = -1f;
                rect.gameObject.SetActive(false);
            }
        }

        static void PollKeys()
        {
            if (IsTyping()) return;
            // A key-rebinding row owns the keys while it listens.
            if (SettingsPanelController.AnyKeyRowListening) return;

            // While the local player is waiting on someone, only the decline key does anything,
            // and it cancels the request.
            if (instance != null && instance.shownOutgoing)
            {
                if (Input.GetKeyDown(ModConfig.Voice1on1DeclineKey.Value)) ModerationActions.CancelOneOnOne();
                return;
            }

            // The accept key is checked first, so if both bindings are the same key, one press
            // accepts.
            if (Input.GetKeyDown(ModConfig.Voice1on1AcceptKey.Value)) ModerationActions.AnswerOneOnOne(true);
            else if (Input.GetKeyDown(ModConfig.Voice1on1DeclineKey.Value)) ModerationActions.AnswerOneOnOne(false);
        }

        // Either chat surface open, or some input field holding focus, so a typed message can't press a prompt key.
        internal static bool IsTyping()
        {
            if (KitTextInput.hasAnyFocus || MenuLibFieldFocused()) return true;
            var menu = MenuManager.instance;
            if (menu != null && menu.textInputActive) return true;
            var chat = ChatManager.instance;
            return chat != null && chat.chatActive;
        }

        // Fields from MenuLib focus through its own input system; read its focus flag by reflection.
        static FieldInfo menuLibFocus;
        static bool menuLibFocusResolved;
        static bool MenuLibFieldFocused()
        {
            if (!menuLibFocusResolved)
            {
                menuLibFocusResolved = true;
                menuLibFocus = Type.GetType("MenuLib.MonoBehaviors.REPOInputStringSystem, MenuLib")?.GetField("hasAnyFocus",
                    BindingFlags.Public | BindingFlags.Static);
            }
            // Only a boxed true counts as focused. A failed read is treated as not focused.
            try { return menuLibFocus?.GetValue(null) is true; }
            catch (Exception) { return false; }
        }
    }
}
