/*
 * Draws a screen-corner overlay listing the members of the local player's private voice channel,
 * each with a live level meter and muted or offline styling, plus optional lines for hidden
 * members, driver status, remaining call time and the hang-up key. Init builds a single persistent
 * canvas and panel once; after that, Update polls the voice, config and localization state every
 * frame and shows the panel only while the local player is in the channel. Each frame it runs
 * Reposition, then the title, then the roster, overflow, status, limit and hint lines in that
 * order. Each line after the roster returns how many lines it used, so the next one is stacked one
 * row pitch further down. Most text is rewritten only when a cached input (language, key, second,
 * count, state) changes.
 */
using System;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.Voice;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>
/// Small corner panel shown while the local player is in the private voice channel.
/// Display only; it takes no input.
/// </summary>
internal sealed class PrivateChannelHud : MonoBehaviour
{
    /// <summary>
    /// The one live HUD; Init returns early once it is set, so repeated calls build nothing more.
    /// </summary>
    private static PrivateChannelHud instance;

    private RectTransform panel;
    private RectTransform titleLine;
    private TMPro.TextMeshProUGUI title;
    /// <summary>
    /// Language and scope the title was last written for; SyncTitle compares against both to skip
    /// rewriting unchanged text.
    /// </summary>
    private Language titleLanguage;
    private PrivateVoiceScope titleScope;
    private RectTransform statusLine;
    private TMPro.TextMeshProUGUI statusLabel;
    /// <summary>
    /// Driver state the status text was last written for; it is reset to Off while the line is
    /// hidden so the next show always rewrites.
    /// </summary>
    private PrivateVoiceDriver.Health statusShown;
    private Language statusLanguage;
    /// <summary>
    /// Previous frame's driver state, used to fire the failure notification only on the frame the
    /// state enters Failed.
    /// </summary>
    private PrivateVoiceDriver.Health lastDriverState;
    private OverlayKeyCap hintCap;
    /// <summary>
    /// Starts at -1, which matches no value HangUpKind returns, so the first visible frame always
    /// writes the hint.
    /// </summary>
    private int hintKind = -1;
    /// <summary>
    /// Total lines shown last frame; Reposition uses it one frame later to place the title when the
    /// panel grows upward.
    /// </summary>
    private int lastLines;

    private RectTransform hintLine;
    private TMPro.TextMeshProUGUI hint;
    private KeyCode hintKey;
    private Language hintLanguage;
    /// <summary>
    /// Fixed pool of roster rows; members beyond this count are summarized by the overflow line
    /// instead.
    /// </summary>
    private readonly Row[] rows = new Row[ModStyle.PrivateHudMaxRows];
    private RectTransform limitLine;
    private TMPro.TextMeshProUGUI limitLabel;
    /// <summary>
    /// Sentinel -1 means no second is on screen, so any positive remaining time triggers a rewrite.
    /// </summary>
    private int limitShownSeconds = -1;
    private Language limitLanguage;
    private RectTransform overflowLine;
    private TMPro.TextMeshProUGUI overflowLabel;
    private int overflowShown;
    private Language overflowLanguage;
    /// <summary>
    /// Hidden count last written to the log, so the overflow warning is logged only when the count
    /// changes and not every frame.
    /// </summary>
    private int overflowLogged;
    private float rowStartY;
    /// <summary>
    /// Vertical step direction for the extra lines; Reposition always sets it to -1, so they stack
    /// downward below the rows.
    /// </summary>
    private float growSign = -1f;

    /// <summary>
    /// Font generation last applied to the labels; a differing OverlayFont.Generation causes all
    /// labels to be refreshed.
    /// </summary>
    private int fontGeneration = -1;

    /// <summary>
    /// Scratch list of actor numbers in display order; it has the same length as rows, so
    /// ScratchOrder can never return more entries than there are rows.
    /// </summary>
    private readonly int[] orderBuf = new int[ModStyle.PrivateHudMaxRows];

    private static Row diagRow;
    /// <summary>
    /// Frame on or after which Update runs the pending glyph diagnostic for diagRow.
    /// </summary>
    private static int diagFrame;

    internal static void Init()
    {
        if (instance != null)
        {
            return;
        }

        // HideAndDontSave together with DontDestroyOnLoad keeps the host out of the hierarchy view
        // and alive across scene loads.
        var host = new GameObject("SharePermissionsPrivateHud") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(host);

        var canvas = host.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = ModStyle.PrivateHudSortingOrder;

        var scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // With a 1920x1080 reference and match 1, the UI scales with screen height alone, so on a
        // 3840x2160 screen every size doubles.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;

        OverlayFont.RegisterOwnRoot(host.transform);
        instance = host.AddComponent<PrivateChannelHud>();
        // The canvas and scaler must already exist before BuildTree parents the panel under this
        // host.
        instance.BuildTree(host.transform);
    }

    private void BuildTree(Transform canvasRoot)
    {
        var panelGo = new GameObject("Panel", typeof(RectTransform));
        panel = (RectTransform)panelGo.transform;
        panel.SetParent(canvasRoot, false);
        // Position is set in Reposition. Width only here: the ellipsized name can never
        // push the panel past its fixed pixel width.
        panel.sizeDelta = new Vector2(ModStyle.PrivateHudWidth, ModStyle.PrivateHudTitleHeight);

        // Children are created in this order: title, rows, overflow, limit, status, hint. Later
        // siblings draw on top of earlier ones under the same parent.
        titleLine = MakeLine(panel, ModStyle.PrivateHudTitleHeight, bold: true, out title);
        WriteTitle(Loc.Current);
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i] = Row.Build(panel, i);
        }

        overflowLine = MakeLine(panel, ModStyle.PrivateHudRowHeight, bold: false, out overflowLabel);
        overflowLine.gameObject.SetActive(false);
        limitLine = MakeLine(panel, ModStyle.PrivateHudRowHeight, bold: false, out limitLabel);
        limitLine.gameObject.SetActive(false);
        statusLine = MakeLine(panel, ModStyle.PrivateHudRowHeight, bold: false, out statusLabel);
        statusLine.gameObject.SetActive(false);
        hintLine = MakeLine(panel, ModStyle.PrivateHudRowHeight, bold: false, out hint);
        // The key cap lives inside the hint line at x = 8; SyncHint pushes the caption text to the
        // right of the cap's measured width.
        hintCap = OverlayKeyCap.Build(hintLine, ModStyle.PrivateHudCapHeight, ModStyle.PrivateHudCapFontSize, 7f, 5f);
        hintCap.Place(8f, 0f);
        hintLine.gameObject.SetActive(false);

        // The panel starts hidden; Update turns it on only when the config option is set and the
        // local player is in the channel.
        panelGo.SetActive(false);
    }

    private void Update()
    {
        // Pump runs even while the panel is hidden, so font loading advances regardless of HUD
        // visibility.
        OverlayFont.Pump();
        if (OverlayFont.Generation != fontGeneration)
        {
            fontGeneration = OverlayFont.Generation;
            var font = OverlayFont.Font;
            if (font != null)
            {
                ApplyFont(title, font);
                ApplyFont(hint, font);
                ApplyFont(statusLabel, font);
                hintCap.ApplyFont(font);
                // Clearing the cached key forces SyncHint to redraw the cap text in the new font
                // on its next visible frame.
                hintKey = KeyCode.None;
                ApplyFont(limitLabel, font);
                ApplyFont(overflowLabel, font);
                foreach (var r in rows)
                {
                    r.ApplyFont(font);
                }
            }
        }

        var state = PrivateVoiceDriver.State;
        // The notification fires on the edge into Failed, not on every failed frame, and only if
        // the local player is in the channel at that moment.
        if (state == PrivateVoiceDriver.Health.Failed
            && lastDriverState != PrivateVoiceDriver.Health.Failed
            && PrivateVoiceChannel.LocalActive)
        {
            NotificationCenter.EnqueueReply(
                Loc.T("Private channel: {0}", Loc.T("failed")),
                ModStyle.SevBan);
        }
        // Updated before the visibility check, so edge detection keeps working while the HUD is
        // hidden.
        lastDriverState = state;

        bool active = ModConfig.ShowPrivateChannelHud.Value && PrivateVoiceChannel.LocalActive;
        if (panel.gameObject.activeSelf != active)
        {
            panel.gameObject.SetActive(active);
            if (!active)
            {
                // Hiding the rows clears their cached actor and name, so reopening the panel
                // resolves names again.
                foreach (var r in rows)
                {
                    r.Hide();
                }

                overflowShown = 0;
                // Resetting the logged count lets a later session log the overflow warning again.
                overflowLogged = 0;
            }
        }
        if (!active)
        {
            return;
        }

        Reposition();
        SyncTitle();
        // Each Sync call below returns 0 or 1 lines and is given the running total, so it can
        // place itself directly under the lines already shown.
        int rowsShown = SyncRoster(out int hidden);
        rowsShown += SyncOverflow(rowsShown, hidden);
        rowsShown += SyncStatus(rowsShown);
        rowsShown += SyncLimit(rowsShown);
        rowsShown += SyncHint(rowsShown);
        lastLines = rowsShown;

        // Runs at most one pending glyph diagnostic, two frames after a row asked for it, then
        // clears the request.
        if (diagRow != null && Time.frameCount >= diagFrame)
        {
            var row = diagRow;
            diagRow = null;
            row.LogGlyphDiagnostic();
        }
    }

    private void Reposition()
    {
        var corner = ModConfig.PrivateChannelHudCorner.Value;
        var p = HudLayout.For(corner);
        panel.anchorMax = panel.anchorMin = new Vector2(p.AnchorX, p.AnchorY);
        panel.pivot = new Vector2(p.PivotX, p.PivotY);
        // The bottom left corner is user-tunable; the others keep their layout inset.
        float insetY = corner == HudCorner.BottomLeft
            ? ModStyle.PrivateHudBottomLeftY
            : p.InsetY;
        panel.anchoredPosition = new Vector2(p.InsetX, insetY);
        // Growing downward puts the title top at 0. Growing upward with no lines yet uses 26;
        // otherwise it uses 53 plus one pitch per extra line from last frame. For example, with 3
        // lines and pitch P, top = 53 + 2P, the title sits at 40 + 2P and row 0 at 14 + 2P.
        float top = p.GrowSign < 0f || lastLines <= 0
            ? (p.GrowSign < 0f ? 0f : 26f)
            : 53f + (lastLines - 1) * ModStyle.PrivateHudRowPitch;
        float titleY = top - 13f;
        titleLine.anchoredPosition = new Vector2(0f, titleY);
        float rowY = titleY - 26f;
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i].SetY(rowY - i * ModStyle.PrivateHudRowPitch);
        }

        rowStartY = rowY;
        // The extra lines are always laid out downward from rowStartY, whatever the corner's own
        // grow sign.
        growSign = -1f;
    }

    private void SyncTitle()
    {
        var lang = Loc.Current;
        var scope = PrivateVoiceChannel.Scope;
        // A scope change rewrites the title even if the language is the same.
        if (lang != titleLanguage || scope != titleScope)
        {
            WriteTitle(lang);
        }
    }

    private void WriteTitle(Language lang)
    {
        titleLanguage = lang;
        titleScope = PrivateVoiceChannel.Scope;
        title.text = titleScope switch
        {
            PrivateVoiceScope.Team => Loc.T("Team channel"),
            PrivateVoiceScope.Group => Loc.T("Group call"),
            _ => Loc.T("Private channel"),
        };
    }

    private int SyncHint(int rowCount)
    {
        var key = ModConfig.Voice1on1HangUpKey.Value;
        // The hint needs both a bound key and permission from ModerationActions to hang up;
        // otherwise the line is hidden and takes no slot.
        bool show = key != KeyCode.None && ModerationActions.LocalMayHangUp;
        if (hintLine.gameObject.activeSelf != show)
        {
            hintLine.gameObject.SetActive(show);
        }
        if (!show)
        {
            return 0;
        }

        var lang = Loc.Current;
        int kind = HangUpKind();
        // The cap and caption are rebuilt only when the key, language or caption kind changes,
        // because measuring the cap is not free.
        if (key != hintKey || lang != hintLanguage || kind != hintKind)
        {
            hintKey = key;
            hintLanguage = lang;
            hintKind = kind;
            float capWidth = hintCap.Write(InvitePrompt.KeyName(key));
            // The caption starts 6 units after the cap, which itself starts at 8, so it never
            // overlaps the key.
            hint.rectTransform.offsetMin = new Vector2(8f + capWidth + 6f, 0f);
            hint.text = HangUpCaption(kind);
        }
        // With growSign -1, the line sits rowCount pitches below the first row. For example, after
        // 2 roster rows and a status line (rowCount 3) it lands at rowStartY - 3P.
        hintLine.anchoredPosition = new Vector2(0f, rowStartY + growSign * rowCount * ModStyle.PrivateHudRowPitch);
        return 1;
    }

    /// <summary>
    /// 0 outside a group call (hang up); 1 group call host (end for everyone);
    /// 2 group call member (leave).
    /// </summary>
    internal static int HangUpKind()
    {
        if (PrivateVoiceChannel.Scope != PrivateVoiceScope.Group)
        {
            return 0;
        }
        // Inside a group call the master client gets kind 1 and everyone else kind 2.
        return SemiFunc.IsMasterClient() ? 1 : 2;
    }

    /// <summary>
    /// Any kind other than 1 or 2 falls back to the plain hang-up caption.
    /// </summary>
    internal static string HangUpCaption(int kind) => kind switch
    {
        2 => Loc.T("Leave call"),
        1 => Loc.T("End call for everyone"),
        _ => Loc.T("Hang up"),
    };

    /// <summary>
    /// Connecting / failed line for the private voice driver; hidden in every other state.
    /// </summary>
    private int SyncStatus(int rowCount)
    {
        var state = PrivateVoiceDriver.State;
        // Only the Provisioning and Failed states show a line; the text is red for Failed and
        // amber for connecting.
        bool show = state == PrivateVoiceDriver.Health.Provisioning
            || state == PrivateVoiceDriver.Health.Failed;
        if (statusLine.gameObject.activeSelf != show)
        {
            statusLine.gameObject.SetActive(show);
        }
        if (!show)
        {
            // Re-shows "Connecting..." if the channel is rebuilt after a spell of silence.
            statusShown = PrivateVoiceDriver.Health.Off;
            return 0;
        }

        var lang = Loc.Current;
        if (state != statusShown || lang != statusLanguage)
        {
            statusShown = state;
            statusLanguage = lang;
            statusLabel.text = state == PrivateVoiceDriver.Health.Failed
                ? "<color=#ef5350>" + Loc.T("failed") + "</color>"
                : "<color=#e0b84d>" + Loc.T("connecting") + "</color>";
        }
        statusLine.anchoredPosition = new Vector2(0f, rowStartY + growSign * rowCount * ModStyle.PrivateHudRowPitch);
        return 1;
    }

    /// <summary>
    /// Whole seconds left on the call time cap; no line when unlimited / not counting
    /// down. Re-renders only when the displayed second or the language changes.
    /// </summary>
    private int SyncLimit(int rowCount)
    {
        // Uses realtimeSinceStartup, so the countdown keeps running while game time is paused or
        // scaled.
        int remaining = Voice1on1Invites.SecondsUntil(
            PrivateVoiceChannel.LimitEndsAt,
            Time.realtimeSinceStartup);
        bool show = remaining > 0;
        if (limitLine.gameObject.activeSelf != show)
        {
            limitLine.gameObject.SetActive(show);
        }
        if (!show)
        {
            // Resetting to -1 makes sure a new countdown is written even if it starts on the same
            // second as the last one shown.
            limitShownSeconds = -1;
            return 0;
        }

        var lang = Loc.Current;
        if (remaining != limitShownSeconds || lang != limitLanguage)
        {
            limitShownSeconds = remaining;
            limitLanguage = lang;
            // At 30 seconds or fewer the text turns orange; above that it stays grey.
            var color = remaining <= 30 ? "#ffa726" : "#9aa4ad";
            limitLabel.text = "<color=" + color + ">"
                + Loc.T("{0} left", Voice1on1Local.FormatClock(remaining))
                + "</color>";
        }
        limitLine.anchoredPosition = new Vector2(0f, rowStartY + growSign * rowCount * ModStyle.PrivateHudRowPitch);
        return 1;
    }

    private int SyncOverflow(int rowCount, int hidden)
    {
        bool show = hidden > 0;
        if (overflowLine.gameObject.activeSelf != show)
        {
            overflowLine.gameObject.SetActive(show);
        }

        if (!show)
        {
            overflowShown = 0;
            return 0;
        }

        var lang = Loc.Current;
        if (hidden != overflowShown || lang != overflowLanguage)
        {
            overflowShown = hidden;
            overflowLanguage = lang;
            // Exactly one hidden member uses its own singular string instead of the formatted
            // plural.
            string moreText = hidden == 1
                ? Loc.T("+1 more")
                : Loc.T("+{0} more", hidden);
            overflowLabel.text = "<color=#9aa4ad>" + moreText + "</color>";
        }
        overflowLine.anchoredPosition = new Vector2(
            0f,
            rowStartY
                + growSign * rowCount * ModStyle.PrivateHudRowPitch);
        return 1;
    }

    private int SyncRoster(out int hidden)
    {
        int[] members = PrivateVoiceChannel.MemberActors();
        // When not in a room, localActor is -1, which never matches a member, so no row is marked
        // as self.
        int localActor = PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        var voice = PrivateVoiceClient.Instance;

        // ScratchOrder fills orderBuf and returns how many rows to use; it is never more than
        // rows.Length.
        int count = ScratchOrder(members, localActor);
        // Self first then actor order.
        for (int i = 0; i < rows.Length; i++)
        {
            if (i >= count)
            {
                rows[i].Hide();
                continue;
            }

            int actor = orderBuf[i];
            bool isSelf = actor == localActor;
            // The self row reads the local mic tap; remote rows read per-actor speaker levels.
            // Muted and offline are also taken from separate sources for self and for others.
            float amplitude = isSelf ? LocalAmplitude() : PrivateSpeakers.AmplitudeFor(actor);
            bool muted = isSelf ? PrivateVoiceDriver.LocalDisplayMuted() : voice != null && voice.RemoteMuted(actor);
            bool offline = isSelf
                ? !PrivateVoicePresenceReporter.IsConnected(PrivateVoiceDriver.State)
                : PrivateVoiceChannel.IsMemberOffline(actor);
            rows[i].Show(actor, isSelf, amplitude, muted, offline);
        }

        // Members not placed in orderBuf count as hidden; the overflow line reports them.
        hidden = members.Length - count;
        if (hidden != overflowLogged)
        {
            if (hidden > 0)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Private HUD: {members.Length} members exceeds {rows.Length} rows; showing first {count}, {hidden} not shown");
            }

            overflowLogged = hidden;
        }

        return count;
    }

    /// <summary>
    /// Writes the HUD order into the scratch buffer: self first, then actor number ascending.
    /// Returns the count; members beyond the buffer's capacity are left out.
    /// </summary>
    private int ScratchOrder(int[] members, int localActor)
    {
        int capacity = orderBuf.Length;
        // Actor numbers of zero or less never count as self, and self is placed first only if it
        // is actually in the member list.
        bool selfIncluded = localActor > 0 && Array.IndexOf(members, localActor) >= 0;
        int count = 0;
        if (selfIncluded)
        {
            orderBuf[count++] = localActor;
        }

        // Each pass picks the smallest actor strictly greater than lastRank, so the buffer fills
        // in ascending order and repeated actor numbers are placed once. For example, members {7,
        // 3, 5} with local 5 gives [5, 3, 7].
        int lastRank = 0;
        while (count < capacity)
        {
            int next = 0;
            foreach (int actor in members)
            {
                // The local actor is always skipped here, whether or not it was placed first.
                if (actor <= lastRank || actor == localActor)
                {
                    continue;
                }

                // next == 0 means nothing found yet; because lastRank starts at 0, actors of zero
                // or less are never selected.
                if (next == 0 || actor < next)
                {
                    next = actor;
                }
            }

            if (next == 0)
            {
                break; // no members of this set left
            }

            orderBuf[count++] = next;
            lastRank = next;
        }

        return count;
    }

    /// <summary>
    /// Local mic level for the self row; zero while the private recorder is missing
    /// or not transmitting.
    /// </summary>
    private static float LocalAmplitude()
    {
        var recorder = PrivateVoiceClient.Instance?.PrivateRecorder;
        if (recorder == null || !recorder.TransmitEnabled)
        {
            return 0f;
        }

        // MicTee.Level is only read once the private recorder exists and is transmitting.
        return MicTee.Level;
    }

    private static string ResolveName(int actor)
    {
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (player == null)
        {
            // With no room or no matching player, the localized placeholder with the actor number
            // is shown.
            return Loc.T("Player_{0}", actor);
        }

        // The same placeholder is passed as the fallback for when sanitizing leaves no usable
        // name.
        return MenuUiHelpers.SanitizePlayerName(player.NickName, Loc.T("Player_{0}", actor));
    }

    private static RectTransform MakeLine(RectTransform parent, float height, bool bold, out TMPro.TextMeshProUGUI label)
    {
        var lineGo = new GameObject(bold ? "Title" : "Line", typeof(RectTransform));
        var line = (RectTransform)lineGo.transform;
        line.SetParent(parent, false);
        // The line stretches across the panel's full width at the given fixed height, centred on
        // its anchored Y.
        line.anchorMin = new Vector2(0f, 0.5f);
        line.anchorMax = new Vector2(1f, 0.5f);
        line.pivot = new Vector2(0.5f, 0.5f);
        line.sizeDelta = new Vector2(0f, height);

        var backingGo = new GameObject("Backing", typeof(RectTransform));
        var backing = (RectTransform)backingGo.transform;
        backing.SetParent(line, false);
        backing.anchorMin = Vector2.zero;
        backing.anchorMax = Vector2.one;
        // The title's backing is inset 1.5 units top and bottom; plain lines fill their whole
        // height.
        float inset = bold ? 1.5f : 0f;
        backing.offsetMin = new Vector2(0f, inset);
        backing.offsetMax = new Vector2(0f, -inset);
        var bg = backingGo.AddComponent<RoundedBoxGraphic>();
        bg.Radius = ModStyle.PrivateHudCornerRadius;
        bg.raycastTarget = false;
        bg.color = new Color(0f, 0f, 0f, ModStyle.PrivateHudBackingAlpha);

        var labelGo = new GameObject("Label", typeof(RectTransform));
        var rect = (RectTransform)labelGo.transform;
        rect.SetParent(line, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // The 8-unit padding on each side keeps text off the rounded edges; ellipsis setup keeps
        // long text on one line.
        rect.offsetMin = new Vector2(8f, 0f);
        rect.offsetMax = new Vector2(-8f, 0f);
        label = labelGo.AddComponent<TMPro.TextMeshProUGUI>();
        label.fontSize = ModStyle.PrivateHudFontSize;
        label.color = ModStyle.ToastText;
        label.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
        ModStyle.ConfigureSingleLineEllipsis(label);
        label.raycastTarget = false;
        label.richText = true;
        if (bold)
        {
            label.fontStyle = TMPro.FontStyles.Bold;
        }
        return line;
    }

    private static void ApplyFont(TMPro.TextMeshProUGUI label, TMPro.TMP_FontAsset font)
    {
        label.font = font;
        // The mesh is rebuilt immediately so the new font shows on this frame and text
        // measurements reflect it.
        label.ForceMeshUpdate(true, true);
    }

    /// <summary>
    /// One roster row: backing, self marker bar, name label, amplitude meter and
    /// muted-mic glyph. Not an interaction target.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Row object whose anchoredPosition SetY moves and whose active state Show and Hide
        /// toggle.
        /// </summary>
        private readonly RectTransform rect;
        private readonly Graphic backing;
        private readonly TMPro.TextMeshProUGUI label;
        private readonly Graphic meterTrack;
        private readonly RectTransform meterFill;
        private readonly GameObject selfMark;
        private readonly RawImage mutedMic;
        /// <summary>
        /// lastMuted and lastOffline cache the style last written, so label and icon work is
        /// skipped unless they change.
        /// </summary>
        private bool lastMuted;
        private bool lastOffline;
        /// <summary>
        /// Smoothed meter level between 0 and 1; it rises instantly and falls at a fixed rate.
        /// </summary>
        private float displayLevel;
        private bool nameDirty;
        private string lastName = "";

        /// <summary>
        /// Actor this row currently shows; -1 means none, so the next Show always resolves a name.
        /// </summary>
        private int actor = -1;

        private Row(RectTransform rect, Graphic backing, TMPro.TextMeshProUGUI label, Graphic meterTrack, RectTransform meterFill, RawImage mutedMic, GameObject selfMark)
        {
            this.rect = rect;
            this.backing = backing;
            this.label = label;
            this.meterTrack = meterTrack;
            this.meterFill = meterFill;
            this.mutedMic = mutedMic;
            this.selfMark = selfMark;
        }

        internal static Row Build(RectTransform parent, int index)
        {
            var lineGo = new GameObject("Member" + index, typeof(RectTransform));
            var line = (RectTransform)lineGo.transform;
            line.SetParent(parent, false);
            line.anchorMin = new Vector2(0f, 0.5f);
            line.anchorMax = new Vector2(0f, 0.5f);
            line.pivot = new Vector2(0f, 0.5f);
            // Rows use the panel's fixed width and are anchored at the left edge, unlike
            // MakeLine's stretched lines.
            line.sizeDelta = new Vector2(ModStyle.PrivateHudWidth, ModStyle.PrivateHudRowHeight);

            var backingGo = new GameObject("Backing", typeof(RectTransform));
            backingGo.transform.SetParent(line, false);
            var backing = (RectTransform)backingGo.transform;
            backing.anchorMin = Vector2.zero;
            backing.anchorMax = Vector2.one;
            backing.offsetMin = Vector2.zero;
            backing.offsetMax = Vector2.zero;
            var bg = backingGo.AddComponent<RoundedBoxGraphic>();
            bg.Radius = ModStyle.PrivateHudCornerRadius;
            bg.raycastTarget = false;
            bg.color = new Color(0f, 0f, 0f, ModStyle.PrivateHudBackingAlpha);

            var selfGo = new GameObject("SelfMark", typeof(RectTransform), typeof(RoundedBoxGraphic));
            var selfRect = (RectTransform)selfGo.transform;
            selfRect.SetParent(line, false);
            selfRect.anchorMin = new Vector2(0f, 0.5f);
            selfRect.anchorMax = new Vector2(0f, 0.5f);
            selfRect.pivot = new Vector2(0f, 0.5f);
            selfRect.anchoredPosition = new Vector2(2.5f, 0f);
            // A thin vertical bar at the row's left edge, shown only on the local player's row.
            selfRect.sizeDelta = new Vector2(ModStyle.PrivateHudSelfMarkWidth, 18f);
            var selfBar = selfGo.GetComponent<RoundedBoxGraphic>();
            selfBar.Radius = 1.5f;
            selfBar.raycastTarget = false;
            selfBar.color = ModStyle.RoleModerator;
            selfGo.SetActive(false);

            var labelGo = new GameObject("Label", typeof(RectTransform));
            var labelRect = (RectTransform)labelGo.transform;
            labelRect.SetParent(line, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(8f, 0f);
            // The 78-unit right inset leaves room for the meter or the muted icon, so the name
            // ellipsizes before reaching them.
            labelRect.offsetMax = new Vector2(-78f, 0f);
            var label = labelGo.AddComponent<TMPro.TextMeshProUGUI>();
            label.fontSize = ModStyle.PrivateHudFontSize;
            label.color = ModStyle.ToastText;
            label.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            ModStyle.ConfigureSingleLineEllipsis(label);
            label.raycastTarget = false;
            label.richText = true;

            var meterGo = new GameObject("Meter", typeof(RectTransform));
            var meterRect = (RectTransform)meterGo.transform;
            meterRect.SetParent(line, false);
            meterRect.anchorMin = new Vector2(1f, 0.5f);
            meterRect.anchorMax = new Vector2(1f, 0.5f);
            meterRect.pivot = new Vector2(1f, 0.5f);
            meterRect.anchoredPosition = new Vector2(-ModStyle.PrivateHudMeterInset, 0f);
            meterRect.sizeDelta = new Vector2(ModStyle.PrivateHudMeterWidth, ModStyle.PrivateHudMeterHeight);
            var meter = meterGo.AddComponent<RoundedBoxGraphic>();
            meter.Radius = 4f;
            meter.raycastTarget = false;
            meter.color = ModStyle.PrivateHudMeterTrack;

            var fillGo = new GameObject("Fill", typeof(RectTransform));
            var fillRect = (RectTransform)fillGo.transform;
            fillRect.SetParent(meterRect, false);
            fillRect.anchorMin = new Vector2(0f, 0f);
            // The fill is anchored to the track's left edge and spans its height; Show sets only
            // its width.
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = Vector2.zero;
            fillRect.sizeDelta = new Vector2(0f, 0f);
            var fill = fillGo.AddComponent<RoundedBoxGraphic>();
            fill.Radius = 4f;
            fill.raycastTarget = false;
            fill.color = ModStyle.PrivateHudMeterFill;
            fillGo.SetActive(false);

            var mutedGo = new GameObject("MutedMic", typeof(RectTransform));
            var mutedRect = (RectTransform)mutedGo.transform;
            mutedRect.SetParent(line, false);
            mutedRect.anchorMin = new Vector2(1f, 0.5f);
            mutedRect.anchorMax = new Vector2(1f, 0.5f);
            mutedRect.pivot = new Vector2(1f, 0.5f);
            // The muted icon occupies the right end of the row. Show never shows it together with
            // the meter track, because the track needs unmuted and online while the icon needs
            // muted and online.
            mutedRect.anchoredPosition = new Vector2(-8f, 0f);
            mutedRect.sizeDelta = ModStyle.PrivateHudMutedIconSize;
            var mutedMic = mutedGo.AddComponent<RawImage>();
            mutedMic.raycastTarget = false;
            mutedMic.color = ModStyle.PrivateHudMutedMic;

            var slashGo = new GameObject("Slash", typeof(RectTransform));
            var slashRect = (RectTransform)slashGo.transform;
            slashRect.SetParent(mutedRect, false);
            slashRect.anchorMin = new Vector2(0.5f, 0.5f);
            slashRect.anchorMax = new Vector2(0.5f, 0.5f);
            slashRect.pivot = new Vector2(0.5f, 0.5f);
            slashRect.anchoredPosition = Vector2.zero;
            slashRect.sizeDelta = ModStyle.PrivateHudMuteSlashSize;
            // A bar rotated -45 degrees, centred over the mic icon, to draw the slash.
            slashRect.localRotation = Quaternion.Euler(0f, 0f, -45f);
            var slash = slashGo.AddComponent<Image>();
            slash.raycastTarget = false;
            slash.color = ModStyle.PrivateHudMuteSlash;
            mutedGo.SetActive(false);

            var row = new Row(line, bg, label, meter, fillRect, mutedMic, selfGo);
            lineGo.SetActive(false);
            return row;
        }

        internal void ApplyFont(TMPro.TMP_FontAsset font)
        {
            label.font = font;
            label.ForceMeshUpdate(true, true);
        }

        internal void SetY(float y)
        {
            rect.anchoredPosition = new Vector2(0f, y);
        }

        internal void Show(int actor, bool isSelf, float amplitude, bool muted, bool offline)
        {
            if (!rect.gameObject.activeSelf)
            {
                rect.gameObject.SetActive(true);
            }

            if (actor != this.actor)
            {
                this.actor = actor;
                // The name is resolved only when the row gets a new actor; a nickname change is
                // not picked up while the same actor stays in this row.
                lastName = ResolveName(actor);
                nameDirty = true;
                // Resetting the level stops the previous actor's meter from decaying into the new
                // one.
                displayLevel = 0f;
            }

            backing.color = new Color(0f, 0f, 0f, isSelf ? ModStyle.PrivateHudSelfBackingAlpha : ModStyle.PrivateHudBackingAlpha);
            if (selfMark.activeSelf != isSelf)
            {
                selfMark.SetActive(isSelf);
            }

            // Muted and offline rows show an empty meter.
            float level = !muted && !offline && amplitude > 0.005f
                ? Mathf.Sqrt(Mathf.Clamp01(amplitude / ModStyle.PrivateHudMeterFullLevel))
                : 0f;
            // Rises jump straight up; falls are limited to the release rate times frame time. For
            // example, a release of 2 per second at 0.05 s per frame drops 0.8 to 0.7 when the new
            // level is 0.
            displayLevel = level >= displayLevel
                ? level
                : Mathf.Max(level, displayLevel - ModStyle.PrivateHudMeterReleasePerSecond * Time.unscaledDeltaTime);
            float fillWidth = displayLevel * ModStyle.PrivateHudMeterWidth;
            meterFill.sizeDelta = new Vector2(fillWidth, 0f);
            // Fills narrower than one unit are hidden rather than drawn as a sliver.
            bool fillActive = fillWidth >= 1f;
            if (meterFill.gameObject.activeSelf != fillActive)
            {
                meterFill.gameObject.SetActive(fillActive);
            }

            // Text, font style and icons are rebuilt only when the name, muted or offline state
            // changes; the meter above still updates every frame.
            if (nameDirty || muted != lastMuted || offline != lastOffline)
            {
                nameDirty = false;
                lastMuted = muted;
                lastOffline = offline;
                // Offline wins over muted.
                label.text = offline
                    ? "<color=#8a8a8a>" + lastName + "</color>"
                    : muted ? "<color=#ef5350>" + lastName + "</color>" : lastName;
                label.fontStyle = offline ? TMPro.FontStyles.Italic : TMPro.FontStyles.Normal;

                bool showTrack = !muted && !offline;
                if (meterTrack.gameObject.activeSelf != showTrack)
                {
                    meterTrack.gameObject.SetActive(showTrack);
                }
                bool showMic = muted && !offline;
                if (mutedMic.gameObject.activeSelf != showMic)
                {
                    if (showMic)
                    {
                        // Assigned on show, not at build: the icon loads only when needed.
                        var mic = VoiceTabIcon.MicTexture();
                        mutedMic.texture = mic;
                        mutedMic.enabled = mic != null;
                    }
                    mutedMic.gameObject.SetActive(showMic);
                }

                // Only one diagnostic can be pending at a time; later rows wait until Update has
                // run and cleared diagRow.
                if (diagRow == null && OverlayFont.WantsGlyphDiagnostic(lastName, "hud"))
                {
                    diagRow = this;
                    // The two-frame delay gives the label's text time to be laid out before glyphs
                    // are inspected.
                    diagFrame = Time.frameCount + 2;
                }
            }
        }

        internal void LogGlyphDiagnostic()
        {
            OverlayFont.LogGlyphDiagnostic(label, "hud");
        }

        internal void Hide()
        {
            if (rect.gameObject.activeSelf)
            {
                rect.gameObject.SetActive(false);
            }

            // Clearing the actor and cached state means the next Show rebuilds the name, style and
            // icons from scratch.
            actor = -1;
            lastName = "";
            lastMuted = false;
            lastOffline = false;
            displayLevel = 0f;
            meterFill.sizeDelta = Vector2.zero;
            if (meterFill.gameObject.activeSelf)
            {
                meterFill.gameObject.SetActive(false);
            }

            if (selfMark.activeSelf)
            {
                selfMark.SetActive(false);
            }

            // The track is restored to visible, which is the default for an unmuted, online row.
            if (!meterTrack.gameObject.activeSelf)
            {
                meterTrack.gameObject.SetActive(true);
            }

            if (mutedMic.gameObject.activeSelf)
            {
                mutedMic.gameObject.SetActive(false);
            }

            if (label.fontStyle != TMPro.FontStyles.Normal)
            {
                label.fontStyle = TMPro.FontStyles.Normal;
            }
        }
    }
}
