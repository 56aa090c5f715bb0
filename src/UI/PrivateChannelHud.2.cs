/*
 * Draws a screen-overlay panel that lists the members of the local player's private voice channel.
 * Init builds it once, and from then on Update drives it. Each frame, while the config toggle is
 * on and a private channel is active, Update places the panel for the configured corner. It then
 * fills member rows from the channel's actor list and stacks up to three supporting lines
 * (overflow count, time-limit countdown, hang-up hint) in the slots after the shown rows. Text is
 * rewritten only when its inputs or the language change, and all labels are re-fonted when the
 * shared overlay font's generation moves.
 */
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.Voice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

// Private voice channel widget: a title, one row per member (self first) with a
// level meter and muted/offline state, then optional supporting lines.
//
// Eight member rows; members beyond them are counted in a faint one-line
// "+N more" footer instead of a row.
internal sealed class PrivateChannelHud : MonoBehaviour
{
    /// <summary>
    /// Rows are built this wide; MakeLine lines instead stretch to the panel's width, which is also
    /// set from this value.
    /// </summary>
    private const float PanelWidth = 264f;
    private const float TitleHeight = 26f;
    private const float LineHeight = 28f;
    /// <summary>
    /// Two pixels more than LineHeight, so stacked 28-pixel rows keep a 2-pixel gap between them.
    /// </summary>
    private const float RowStep = 30f;
    private const float TitleInset = 13f;

    /// <summary>
    /// Set once by Init; a second Init call returns early on it, so only one widget exists.
    /// </summary>
    private static PrivateChannelHud instance;

    // Row whose glyph diagnostic is pending, and the frame it is logged on.
    private static Row diagRow;
    /// <summary>
    /// Frame number from which the pending diagnostic may run; Show sets it two frames ahead of the
    /// frame that requested it.
    /// </summary>
    private static int diagFrame;

    /// <summary>
    /// Fixed pool of member rows, built once in BuildTree and reused; orderBuf below has the same
    /// length, so ScratchOrder never yields more actors than there are rows.
    /// </summary>
    private readonly Row[] rows = new Row[8];
    private readonly int[] orderBuf = new int[8];
    private RectTransform panel;
    private RectTransform titleLine;
    private TextMeshProUGUI title;
    private Language titleLanguage;

    // Hang-up hint: a single muted line under the roster, visible only while
    // hang-up is possible (LocalMayHangUp) and a key is bound.
    private RectTransform hintLine;
    private TextMeshProUGUI hint;
    private KeyCode hintKey;
    private Language hintLanguage;

    // Time-limit line: countdown under the roster, visible while the channel's
    // limit has time left.
    private RectTransform limitLine;
    private TextMeshProUGUI limitLabel;
    /// <summary>
    /// -1 never equals a positive remaining-seconds value, so the first visible frame always writes
    /// the countdown text.
    /// </summary>
    private int limitShownSeconds = -1;
    private Language limitLanguage;

    // "+N more" footer when the channel holds more than the displayable rows.
    private RectTransform overflowLine;
    private TextMeshProUGUI overflowLabel;
    private int overflowShown;
    private Language overflowLanguage;
    /// <summary>
    /// Hidden count last reported by SyncRoster, so the overflow warning is logged once per change
    /// and not every frame; it is reset to 0 when the widget hides.
    /// </summary>
    private int overflowLogged;

    // Growth direction and the row-0 anchor: the supporting lines are placed after
    // the shown rows along growSign.
    private float rowStartY;
    /// <summary>
    /// +1 or -1 from HudLayout; multiplying offsets by it makes the stack grow up or down from the
    /// title.
    /// </summary>
    private float growSign = -1;

    // Font asset generation. -1 forces the first sync to adopt the current asset.
    private int fontGeneration = -1;

    /// <summary>
    /// Creates the hidden, scene-persistent canvas object and builds the widget tree on it;
    /// repeated calls do nothing once the instance exists.
    /// </summary>
    internal static void Init()
    {
        if (instance != null)
        {
            return;
        }

        var go = new GameObject("SharePermissionsPrivateHud")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        DontDestroyOnLoad(go);

        // Overlay canvas at sorting order 90, drawn over the scene and over overlay canvases with
        // a lower order.
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 90;

        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match value of 1 scales by screen height only, so the panel keeps its size relative to
        // a 1080-pixel-tall screen at any aspect ratio.
        scaler.matchWidthOrHeight = 1f;

        // Registered with OverlayFont before any label exists, so the font handling applies to
        // this canvas's text.
        OverlayFont.RegisterOwnRoot(go.transform);

        instance = go.AddComponent<PrivateChannelHud>();
        instance.BuildTree(go.transform);
    }

    /// <summary>
    /// Creates the title, all eight rows and the three supporting lines under one panel, each
    /// starting hidden; Update positions and reveals them later.
    /// </summary>
    private void BuildTree(Transform canvasRoot)
    {
        var panelGo = new GameObject("Panel", typeof(RectTransform));
        panel = (RectTransform)panelGo.transform;
        panel.SetParent(canvasRoot, false);
        // The panel's own rect covers only the title height; rows and lines are placed outside it
        // through their anchored positions.
        panel.sizeDelta = new Vector2(PanelWidth, TitleHeight);

        titleLine = MakeLine(panel, TitleHeight, bold: true, out title);
        WriteTitle(Loc.Current);

        for (var i = 0; i < rows.Length; i++)
        {
            rows[i] = Row.Build(panel, i);
        }

        // Supporting lines start inactive; their Sync methods switch them on only while they have
        // something to show.
        overflowLine = MakeLine(panel, LineHeight, bold: false, out overflowLabel);
        overflowLine.gameObject.SetActive(false);

        limitLine = MakeLine(panel, LineHeight, bold: false, out limitLabel);
        limitLine.gameObject.SetActive(false);

        hintLine = MakeLine(panel, LineHeight, bold: false, out hint);
        hintLine.gameObject.SetActive(false);

        // The whole panel starts hidden, so the first Update whose show test passes does the first
        // activation.
        panelGo.SetActive(false);
    }

    private void Update()
    {
        // Pumped every frame, before the generation check and before the early return below, so
        // font work continues while the widget is hidden.
        OverlayFont.Pump();

        // On an asset swap, re-apply the adopted font to every line.
        if (OverlayFont.Generation != fontGeneration)
        {
            fontGeneration = OverlayFont.Generation;

            var adopted = OverlayFont.Font;
            if (adopted != null)
            {
                ApplyFont(title, adopted);
                ApplyFont(hint, adopted);
                ApplyFont(limitLabel, adopted);
                ApplyFont(overflowLabel, adopted);
                foreach (var row in rows)
                {
                    row.ApplyFont(adopted);
                }
            }
        }

        // Visible only while the config toggle is on and a private channel is active locally.
        var shouldShow = ModConfig.ShowPrivateChannelHud.Value
            && PrivateVoiceChannel.LocalActive;

        if (panel.gameObject.activeSelf != shouldShow)
        {
            panel.gameObject.SetActive(shouldShow);
            if (!shouldShow)
            {
                // Widget hidden: hide every row so a re-show re-resolves names
                // (and nickname changes) fresh.
                foreach (var row in rows)
                {
                    row.Hide();
                }
                // Zeroing these makes a later re-show rewrite the overflow text and log the
                // overflow warning again.
                overflowShown = 0;
                overflowLogged = 0;
            }
        }

        if (!shouldShow)
        {
            return;
        }

        // The order of the calls below sets the stacking. Each supporting line takes the slot
        // index equal to the rows and lines already placed. For example, 8 shown rows and 3 hidden
        // members put "+3 more" in slot 8, the countdown in slot 9 and the hint in slot 10. With
        // growSign -1 and rowStartY -39, the hint sits at -39 - 10*30 = -339.
        Reposition();
        SyncTitle();
        var shown = SyncRoster(out var hidden);
        var rowCount = shown + SyncOverflow(shown, hidden);
        rowCount += SyncLimit(rowCount);
        SyncHint(rowCount);

        // A pending diagnostic waits while the widget is hidden, because the early return above
        // skips this check. It is cleared before logging, so a Show during the log can queue a new
        // one.
        if (diagRow != null && Time.frameCount >= diagFrame)
        {
            var row = diagRow;
            diagRow = null;
            row.LogGlyphDiagnostic();
        }
    }

    /// <summary>
    /// Runs every frame, so a change to the corner setting moves the panel and re-places every row
    /// without a rebuild.
    /// </summary>
    private void Reposition()
    {
        var corner = ModConfig.PrivateChannelHudCorner.Value;
        var placement = HudLayout.For(corner);
        panel.anchorMin = panel.anchorMax = new Vector2(placement.AnchorX, placement.AnchorY);
        panel.pivot = new Vector2(placement.PivotX, placement.PivotY);

        // The bottom-left corner uses its own inset; the other corners keep the
        // configured one.
        var insetY = corner == HudCorner.BottomLeft
            ? ModStyle.PrivateHudBottomLeftY
            : placement.InsetY;
        panel.anchoredPosition = new Vector2(placement.InsetX, insetY);

        // The title is offset from the panel's centre, flipping with the growth
        // direction.
        var localInset = placement.GrowSign < 0
            ? -TitleInset
            : TitleInset;
        titleLine.anchoredPosition = new Vector2(0f, localInset);

        // Rows start one title height past the title and stack one RowStep apart.
        var rowStartY = localInset + (placement.GrowSign * TitleHeight);
        // Worked values: for growing downward (GrowSign -1), the title sits at -13 and rowStartY
        // is -13 - 26 = -39. Row 0 is then at -39, row 1 at -69 and row 7 at -249. For growing
        // upward, the same steps give +13, +39 and +249.
        for (var i = 0; i < rows.Length; i++)
        {
            rows[i].SetY(rowStartY + (placement.GrowSign * i * RowStep));
        }

        // Cached for SyncOverflow, SyncLimit and SyncHint, which run later in the same Update and
        // place their lines from these values.
        this.rowStartY = rowStartY;
        growSign = placement.GrowSign;
    }

    /// <summary>
    /// titleLanguage is set by WriteTitle during BuildTree, so this rewrites the title only after
    /// the language really changes.
    /// </summary>
    private void SyncTitle()
    {
        var lang = Loc.Current;
        if (lang == titleLanguage)
        {
            return;
        }

        WriteTitle(lang);
    }

    private void WriteTitle(Language lang)
    {
        titleLanguage = lang;
        title.text = Loc.T("Private channel");
    }

    /// <summary>
    /// The hint appears only when a hang-up key is bound and ModerationActions reports that the
    /// local player may hang up. It is placed in the slot after every row and line counted in
    /// rowCount.
    /// </summary>
    private void SyncHint(int rowCount)
    {
        var key = ModConfig.Voice1on1HangUpKey.Value;
        var show = key != KeyCode.None && ModerationActions.LocalMayHangUp;

        if (hintLine.gameObject.activeSelf != show)
        {
            hintLine.gameObject.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        var lang = Loc.Current;
        // The key name and the translated words are rebuilt only when the bound key or the
        // language changes; the position below is still set every frame.
        if (key != hintKey || lang != hintLanguage)
        {
            hintKey = key;
            hintLanguage = lang;
            hint.text = $"<color=#9aa4ad>[{InvitePrompt.KeyName(key)}]</color> {Loc.T("Hang up")}";
        }

        hintLine.anchoredPosition = new Vector2(
            0f, rowStartY + (growSign * rowCount * RowStep));
    }

    // Countdown to the channel's time limit, rewritten only when the whole-second
    // value or the language changes; it turns to the warning colour for the last
    // 30 seconds.
    private int SyncLimit(int rowCount)
    {
        var remaining = Voice1on1Invites.SecondsUntil(
            PrivateVoiceChannel.LimitEndsAt, Time.realtimeSinceStartup);
        // Zero or negative remaining seconds, including a channel with no limit as SecondsUntil
        // reports it, hides the line and takes no slot.
        var show = remaining > 0;

        if (limitLine.gameObject.activeSelf != show)
        {
            limitLine.gameObject.SetActive(show);
        }

        if (!show)
        {
            // Resetting to -1 makes the text be written again when a new limit appears, even if it
            // starts at a second count seen before.
            limitShownSeconds = -1;
            return 0;
        }

        var lang = Loc.Current;
        if (remaining != limitShownSeconds || lang != limitLanguage)
        {
            limitShownSeconds = remaining;
            limitLanguage = lang;
            // Colour changes exactly at 30: 31 seconds left is grey, 30 is orange.
            var color = remaining <= 30
                ? "#ffa726"
                : "#9aa4ad";
            limitLabel.text = $"<color={color}>{Loc.T("{0} left", Voice1on1Local.FormatClock(remaining))}</color>";
        }

        limitLine.anchoredPosition = new Vector2(
            0f, rowStartY + (growSign * rowCount * RowStep));
        // Returns the number of slots used (0 or 1) so Update can pass the next free slot to
        // SyncHint.
        return 1;
    }

    /// <summary>
    /// Shown whenever SyncRoster left members without a row; rowCount is the number of shown rows,
    /// so the footer takes the slot right after the last one.
    /// </summary>
    private int SyncOverflow(int rowCount, int hidden)
    {
        var show = hidden > 0;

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
            // One hidden member uses its own fixed string; any other count is formatted into the
            // plural text.
            var text = hidden == 1
                ? Loc.T("+1 more")
                : Loc.T("+{0} more", hidden);
            overflowLabel.text = $"<color=#9aa4ad>{text}</color>";
        }

        overflowLine.anchoredPosition = new Vector2(
            0f, rowStartY + (growSign * rowCount * RowStep));
        return 1;
    }

    // Rows follow the channel's member list: self first, then the rest ascending
    // by actor number. Self reads offline while the local private voice connection
    // is down; other members use the channel's offline flags. Members beyond the
    // rows are counted in hidden.
    private int SyncRoster(out int hidden)
    {
        var members = PrivateVoiceChannel.MemberActors();
        // -1 is used when not in a room; it can never equal a real actor number, so no row is
        // marked as self.
        var local = PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber
            : -1;

        var voice = PrivateVoiceClient.Instance;

        var shownCount = ScratchOrder(members, local);
        // ScratchOrder writes each distinct positive actor at most once, so any entry of members
        // it did not write counts as hidden here.
        hidden = members.Length - shownCount;

        for (var i = 0; i < rows.Length; i++)
        {
            if (i >= shownCount)
            {
                rows[i].Hide();
                continue;
            }

            var actor = orderBuf[i];
            var isSelf = actor == local;
            // Self uses the local connection state, local mic level and local display mute. Others
            // use the channel's offline flag, PrivateSpeakers' level and the voice client's
            // remote-mute state, which reads as not muted when no client instance exists.
            var offline = isSelf
                ? !PrivateVoicePresenceReporter.IsConnected(PrivateVoiceDriver.State)
                : PrivateVoiceChannel.IsMemberOffline(actor);
            var amplitude = isSelf
                ? LocalAmplitude()
                : PrivateSpeakers.AmplitudeFor(actor);
            var muted = isSelf
                ? PrivateVoiceDriver.LocalDisplayMuted()
                : voice != null && voice.RemoteMuted(actor);
            rows[i].Show(actor, isSelf, amplitude, muted, offline);
        }

        // Logs only when the hidden count changes, so a steady overflow gives one warning rather
        // than one per frame.
        if (hidden != overflowLogged)
        {
            if (hidden > 0)
            {
                Plugin.Logger.LogWarning(
                    $"[SharePermissions] Private HUD: {members.Length} members exceeds {rows.Length} " +
                    $"rows; showing first {shownCount}, {hidden} not shown");
            }

            overflowLogged = hidden;
        }

        return shownCount;
    }

    // Builds the display order in orderBuf and returns how many entries it wrote:
    // local (when a member) first, then the rest ascending by actor number, at most
    // orderBuf.Length entries. Selection without allocation: each step picks the
    // smallest actor number greater than the last written one, excluding local.
    private int ScratchOrder(int[] members, int localActor)
    {
        // Capacity is orderBuf's length (8), which also caps how many rows can be filled.
        var count = orderBuf.Length;
        // Local goes first only when it is a positive actor actually listed in members.
        var localIsMember = localActor > 0 && System.Array.IndexOf(members, localActor) >= 0;

        var written = 0;
        if (localIsMember)
        {
            orderBuf[written++] = localActor;
        }

        // Floor rises to each chosen actor, so every pass picks the next larger one. Example:
        // members {7,3,5,1,9,2,4,6,8,10} with local 5 gives 5,1,2,3,4,6,7,8, returns 8, and
        // SyncRoster counts 2 hidden.
        var floor = 0;
        while (written < count)
        {
            var next = 0;
            foreach (var actor in members)
            {
                // Strictly greater than floor, so duplicate entries are written once and actor
                // numbers of 0 or below are never picked. A next of 0 means nothing has been found
                // in this pass yet.
                if (actor > floor && actor != localActor && (next == 0 || actor < next))
                {
                    next = actor;
                }
            }

            // No actor above floor remains, so every eligible member has been written before the
            // buffer filled.
            if (next == 0)
            {
                break;
            }

            orderBuf[written++] = next;
            floor = next;
        }

        return written;
    }

    // Local meter level: idle whenever the private recorder is missing or not
    // transmitting.
    private static float LocalAmplitude()
    {
        // With no private voice client the null-conditional yields null, so the meter reads idle
        // here and not through MicTee.
        var recorder = PrivateVoiceClient.Instance?.PrivateRecorder;
        if (recorder == null || !recorder.TransmitEnabled)
        {
            return 0f;
        }

        return MicTee.Level;
    }

    /// <summary>
    /// Falls back to the "Player_{n}" text when there is no current room or no player with that
    /// actor number; otherwise the sanitizer gets the same fallback for nicknames it cannot use.
    /// </summary>
    private static string ResolveName(int actor)
    {
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (player == null)
        {
            return Loc.T("Player_{0}", actor);
        }

        return MenuUiHelpers.SanitizePlayerName(
            player.NickName,
            Loc.T("Player_{0}", actor));
    }

    /// <summary>
    /// Builds one full-width text line centred vertically on the panel: a translucent black backing
    /// plus a single-line, ellipsised rich-text label. Bold marks the title.
    /// </summary>
    private static RectTransform MakeLine(
        RectTransform parent,
        float height,
        bool bold,
        out TextMeshProUGUI label)
    {
        var rowGo = new GameObject(bold ? "Title" : "Line", typeof(RectTransform));
        var row = (RectTransform)rowGo.transform;
        row.SetParent(parent, false);
        // Anchors span the panel's width, and a zero x size keeps the line exactly that wide.
        row.anchorMin = new Vector2(0f, 0.5f);
        row.anchorMax = new Vector2(1f, 0.5f);
        row.pivot = new Vector2(0.5f, 0.5f);
        row.sizeDelta = new Vector2(0f, height);

        var backingGo = new GameObject("Backing", typeof(RectTransform));
        var backingRect = (RectTransform)backingGo.transform;
        backingRect.SetParent(row, false);
        backingRect.anchorMin = Vector2.zero;
        backingRect.anchorMax = Vector2.one;
        // The title's backing is pulled in by 1.5 pixels at top and bottom, leaving a thin gap
        // between it and the rows stacked beside it.
        var backingInset = bold ? 1.5f : 0f;
        backingRect.offsetMin = new Vector2(0f, backingInset);
        backingRect.offsetMax = new Vector2(0f, -backingInset);

        var backing = backingGo.AddComponent<Image>();
        backing.raycastTarget = false;
        backing.color = new Color(0f, 0f, 0f, 0.55f);

        var labelGo = new GameObject("Label", typeof(RectTransform));
        var labelRect = (RectTransform)labelGo.transform;
        labelRect.SetParent(row, false);
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(8f, 0f);
        labelRect.offsetMax = new Vector2(-8f, 0f);

        label = labelGo.AddComponent<TextMeshProUGUI>();
        label.fontSize = 18f;
        label.color = ModStyle.ToastText;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        ModStyle.ConfigureSingleLineEllipsis(label);
        label.raycastTarget = false;
        label.richText = true;
        if (bold)
        {
            label.fontStyle = FontStyles.Bold;
        }

        return row;
    }

    /// <summary>
    /// Swaps the font asset of a supporting line or the title.
    /// </summary>
    private static void ApplyFont(TextMeshProUGUI label, TMP_FontAsset font)
    {
        label.font = font;
        // In TextMesh Pro the two flags ignore the active state and force a reparse, so lines that
        // are hidden right now are rebuilt with the new font too.
        label.ForceMeshUpdate(true, true);
    }

    // One member row: name label, level meter and a muted-mic icon with a red
    // slash rotated -45 degrees.
    private sealed class Row
    {
        /// <summary>
        /// Fill width at full level; the fill's x size is displayLevel times this.
        /// </summary>
        private const float MeterWidth = 64f;

        private readonly RectTransform rect;
        private readonly Image backing;
        private readonly TextMeshProUGUI label;
        private readonly Image meterTrack;
        private readonly RectTransform meterFill;
        private readonly RawImage mutedMic;
        /// <summary>
        /// Last muted and offline states written to the label; together with nameDirty they let
        /// Show skip rewriting text when nothing changed.
        /// </summary>
        private bool lastMuted;
        private bool lastOffline;
        private float displayLevel;
        private bool nameDirty;
        private string lastName = "";
        /// <summary>
        /// -1 marks an empty row, so any real actor shown next counts as a new occupant.
        /// </summary>
        private int actor = -1;

        private Row(
            RectTransform rect,
            Image backing,
            TextMeshProUGUI label,
            Image meterTrack,
            RectTransform meterFill,
            RawImage mutedMic)
        {
            this.rect = rect;
            this.backing = backing;
            this.label = label;
            this.meterTrack = meterTrack;
            this.meterFill = meterFill;
            this.mutedMic = mutedMic;
        }

        /// <summary>
        /// Builds a left-anchored row as wide as the panel and LineHeight tall. The meter and the
        /// muted icon share the same right-edge spot, and Show keeps at most one of them visible at
        /// a time.
        /// </summary>
        internal static Row Build(RectTransform parent, int index)
        {
            var rowGo = new GameObject($"Member{index}", typeof(RectTransform));
            var rowRect = (RectTransform)rowGo.transform;
            rowRect.SetParent(parent, false);
            rowRect.anchorMin = new Vector2(0f, 0.5f);
            rowRect.anchorMax = new Vector2(0f, 0.5f);
            rowRect.pivot = new Vector2(0f, 0.5f);
            rowRect.sizeDelta = new Vector2(PanelWidth, LineHeight);

            var backingGo = new GameObject("Backing", typeof(RectTransform));
            backingGo.transform.SetParent(rowRect, false);
            var backingRect = (RectTransform)backingGo.transform;
            backingRect.anchorMin = Vector2.zero;
            backingRect.anchorMax = Vector2.one;
            backingRect.offsetMin = Vector2.zero;
            backingRect.offsetMax = Vector2.zero;

            var backing = backingGo.AddComponent<Image>();
            backing.raycastTarget = false;
            backing.color = new Color(0f, 0f, 0f, 0.55f);

            var labelGo = new GameObject("Label", typeof(RectTransform));
            var labelRect = (RectTransform)labelGo.transform;
            labelRect.SetParent(rowRect, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(8f, 0f);
            // The right inset of 78 leaves space for the 64-pixel meter and its 8-pixel edge gap,
            // so names ellipsise before reaching it.
            labelRect.offsetMax = new Vector2(-78f, 0f);

            var label = labelGo.AddComponent<TextMeshProUGUI>();
            label.fontSize = 18f;
            label.color = ModStyle.ToastText;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            ModStyle.ConfigureSingleLineEllipsis(label);
            label.raycastTarget = false;
            label.richText = true;

            var meterGo = new GameObject("Meter", typeof(RectTransform));
            var meterRect = (RectTransform)meterGo.transform;
            meterRect.SetParent(rowRect, false);
            meterRect.anchorMin = new Vector2(1f, 0.5f);
            meterRect.anchorMax = new Vector2(1f, 0.5f);
            meterRect.pivot = new Vector2(1f, 0.5f);
            meterRect.anchoredPosition = new Vector2(-8f, 0f);
            meterRect.sizeDelta = new Vector2(MeterWidth, 8f);

            var meterTrack = meterGo.AddComponent<Image>();
            meterTrack.raycastTarget = false;
            meterTrack.color = ModStyle.PrivateHudMeterTrack;

            var fillGo = new GameObject("Fill", typeof(RectTransform));
            var fillRect = (RectTransform)fillGo.transform;
            fillRect.SetParent(meterRect, false);
            // The fill is anchored to the meter's left edge and stretches over its full height;
            // only its width changes, through sizeDelta.x.
            fillRect.anchorMin = new Vector2(0f, 0f);
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = Vector2.zero;
            fillRect.sizeDelta = new Vector2(0f, 0f);

            var fill = fillGo.AddComponent<Image>();
            fill.raycastTarget = false;
            fill.color = ModStyle.PrivateHudMeterFill;

            var micGo = new GameObject("MutedMic", typeof(RectTransform));
            var micRect = (RectTransform)micGo.transform;
            micRect.SetParent(rowRect, false);
            // Placed on the same right-edge spot as the meter; it appears only when muted and
            // online, when the meter is hidden.
            micRect.anchorMin = new Vector2(1f, 0.5f);
            micRect.anchorMax = new Vector2(1f, 0.5f);
            micRect.pivot = new Vector2(1f, 0.5f);
            micRect.anchoredPosition = new Vector2(-8f, 0f);
            micRect.sizeDelta = ModStyle.PrivateHudMutedIconSize;

            var mic = micGo.AddComponent<RawImage>();
            mic.raycastTarget = false;
            mic.color = ModStyle.PrivateHudMutedMic;

            var slashGo = new GameObject("Slash", typeof(RectTransform));
            var slashRect = (RectTransform)slashGo.transform;
            slashRect.SetParent(micRect, false);
            slashRect.anchorMin = new Vector2(0.5f, 0.5f);
            slashRect.anchorMax = new Vector2(0.5f, 0.5f);
            slashRect.pivot = new Vector2(0.5f, 0.5f);
            slashRect.anchoredPosition = Vector2.zero;
            slashRect.sizeDelta = ModStyle.PrivateHudMuteSlashSize;
            slashRect.localRotation = Quaternion.Euler(0f, 0f, -45f);

            var slash = slashGo.AddComponent<Image>();
            slash.raycastTarget = false;
            slash.color = ModStyle.PrivateHudMuteSlash;

            // Starts hidden to match the unmuted state that lastMuted's default records.
            micGo.SetActive(false);

            var row = new Row(rowRect, backing, label, meterTrack, fillRect, mic);
            rowGo.SetActive(false);
            return row;
        }

        internal void ApplyFont(TMP_FontAsset font)
        {
            label.font = font;
            label.ForceMeshUpdate(true, true);
        }

        internal void SetY(float y)
        {
            rect.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>
        /// Called every frame for each occupied row. It updates the meter each time, but rewrites
        /// the label and switches the meter and icon only when the actor, muted or offline state
        /// changes.
        /// </summary>
        internal void Show(int actor, bool isSelf, float amplitude, bool muted, bool offline)
        {
            if (!rect.gameObject.activeSelf)
            {
                rect.gameObject.SetActive(true);
            }

            // A new occupant resolves its name once and restarts the meter from zero, so a level
            // never carries over from another member.
            if (actor != this.actor)
            {
                this.actor = actor;
                lastName = ResolveName(actor);
                nameDirty = true;
                displayLevel = 0f;
            }

            // The local player's row gets a darker backing (alpha 0.8 against 0.55).
            backing.color = new Color(0f, 0f, 0f, isSelf ? 0.8f : 0.55f);

            // Meter rises at once and falls back at a fixed rate.
            var target = !muted && !offline && amplitude > 0.005f
                ? Mathf.Sqrt(Mathf.Clamp01(amplitude / 0.18f))
                : 0f;
            // Rises instantly to a higher target but falls by at most 3 per unscaled second, so a
            // full bar empties in about a third of a second even when time scale is 0. Example:
            // amplitude 0.045 gives 0.045/0.18 = 0.25, square root 0.5, so the fill is 32 pixels.
            // Any amplitude from 0.18 up fills all 64 pixels.
            displayLevel = target >= displayLevel
                ? target
                : Mathf.Max(target, displayLevel - (3f * Time.unscaledDeltaTime));
            meterFill.sizeDelta = new Vector2(displayLevel * MeterWidth, 0f);

            // Early return when nothing label-related changed; the glyph diagnostic check below
            // runs only on frames that rewrite the label.
            if (!nameDirty && muted == lastMuted && offline == lastOffline)
            {
                return;
            }

            nameDirty = false;
            lastMuted = muted;
            lastOffline = offline;
            label.text = offline
                ? $"<color=#8a8a8a>{lastName}</color>"
                : muted
                    ? $"<color=#ef5350>{lastName}</color>"
                    : lastName;
            label.fontStyle = offline ? FontStyles.Italic : FontStyles.Normal;

            // Offline hides both the meter and the mic icon, and only the grey italic name
            // remains.
            var showMeter = !muted && !offline;
            var showMic = muted && !offline;
            if (meterTrack.gameObject.activeSelf != showMeter)
            {
                meterTrack.gameObject.SetActive(showMeter);
            }

            if (mutedMic.gameObject.activeSelf != showMic)
            {
                if (showMic)
                {
                    var texture = VoiceTabIcon.MicTexture();
                    mutedMic.texture = texture;
                    // With no texture only the RawImage stops drawing; the slash is a separate
                    // child Image and still shows while the icon's object is active.
                    mutedMic.enabled = texture != null;
                }

                mutedMic.gameObject.SetActive(showMic);
            }

            // Only one row can hold the pending diagnostic at a time; Update logs it once
            // diagFrame is reached.
            if (diagRow == null && OverlayFont.WantsGlyphDiagnostic(lastName, "hud"))
            {
                diagRow = this;
                diagFrame = Time.frameCount + 2;
            }
        }

        internal void LogGlyphDiagnostic()
        {
            OverlayFont.LogGlyphDiagnostic(label, "hud");
        }

        /// <summary>
        /// Returns the row to its freshly built state: inactive, empty actor, zero meter, meter
        /// visible, icon hidden and normal style. The next Show then resolves the name and rewrites
        /// the label.
        /// </summary>
        internal void Hide()
        {
            if (rect.gameObject.activeSelf)
            {
                rect.gameObject.SetActive(false);
            }

            actor = -1;
            lastName = "";
            lastMuted = false;
            lastOffline = false;
            displayLevel = 0f;
            meterFill.sizeDelta = new Vector2(0f, 0f);

            if (!meterTrack.gameObject.activeSelf)
            {
                meterTrack.gameObject.SetActive(true);
            }

            if (mutedMic.gameObject.activeSelf)
            {
                mutedMic.gameObject.SetActive(false);
            }

            if (label.fontStyle != FontStyles.Normal)
            {
                label.fontStyle = FontStyles.Normal;
            }
        }
    }
}
