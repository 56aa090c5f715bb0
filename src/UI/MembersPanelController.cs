using System;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>Builds and refreshes the players list inside the ESC menu's own MENU page.</summary>
internal sealed class MembersPanelController
{
    private const int MaxRows = 40; // screens past this are uncommon; the overflow note names them

    private readonly KitPopupPage page;
    private KitLabel legend;
    private KitScrollRow legendElem;
    // Note shown while this client hosts in place of the lobby's original host.
    private KitLabel standInNote;
    private KitScrollRow standInNoteElem;
    private int nameColorsVersion;
    private bool nameColorsShown;

    // Head thumbnail scale and offsets for each row.
    internal const float HeadScale = 0.16f;
    internal const float HeadNameShift = 18f;
    internal const float HeadLeftOfText = 10f;

    // Unhovered names draw at this fraction of their own color.
    private const float NameIdleFactor = 0.75f; // 75% of their color
    // Mark shown after a dead player's name.
    private const string DeadMark = "†"; // death sign
    private const string DeadMarkHex = "#ef5350";
    // Kills and deaths at the right edge, at the overlay's small-row size.
    private const float NumbersGap = 8f;
    private const float NumbersInset = 4f;

    private readonly KitButton[] rows = new KitButton[MaxRows];
    private readonly KitScrollRow[] rowElems = new KitScrollRow[MaxRows];
    private readonly int[] rowActors = new int[MaxRows];
    // Head thumbnail state per row.
    private readonly EscRowHeads.State[] rowHeads = NewRowHeads();
    private readonly PlayerAvatar[] rowAvatars = new PlayerAvatar[MaxRows]; // resolved avatar for the head pass

    // Caption parts kept per row so a caption can be rewritten without a full refresh.
    private readonly bool[] rowDead = new bool[MaxRows];
    private readonly int[] rowHealth = NewHealths();
    private readonly int[] rowHealthMax = new int[MaxRows];
    private readonly int[] rowPing = new int[MaxRows];
    private readonly TextMeshProUGUI[] rowNumbers = new TextMeshProUGUI[MaxRows];
    private readonly float[] rowNumbersRoom = new float[MaxRows]; // preferred width the label underruns
    private readonly bool[] rowNumbersUnmeasured = new bool[MaxRows]; // its last text waits on layout
    /// <summary>
    /// -1 never matches a real revision until the first WriteNumbers runs.
    /// </summary>
    private int numbersRevision = -1;                   // PlayerStatsCore revision the cells were read at
    private readonly float[] rowBaseRightMargin = new float[MaxRows];  // caption right margin, unbranched
    private readonly float[] rowBaseTopMargin = new float[MaxRows];    // caption top margin, and its bottom
    private readonly float[] rowBaseBottomMargin = new float[MaxRows];
    private readonly TextOverflowModes[] rowBaseOverflow = new TextOverflowModes[MaxRows];
    private readonly bool[] rowBaseWrap = new bool[MaxRows];
    private readonly float[] rowVerticalBudget = new float[MaxRows];   // the vertical overflow we permit
    private readonly bool[] rowEllipsized = new bool[MaxRows];         //   …and whether we are permitting it
    private readonly bool[] rowTinted = new bool[MaxRows];             // that row carries a name color
    private int hoveredRow = -1;                        // hovered row last frame; idle names repaint at the flip
    private bool tabVisible = true;

    private int overflowHidden;
    private bool suspended;
    private Action manageWatch;

    private static int[] NewHealths()
    {
        var healths = new int[MaxRows];
        for (var i = 0; i < healths.Length; i++)
        {
            // -1 means no health is known. Caption then shows no health figure.
            healths[i] = -1;
        }
        return healths;
    }

    private static EscRowHeads.State[] NewRowHeads()
    {
        var states = new EscRowHeads.State[MaxRows];
        for (var i = 0; i < states.Length; i++)
        {
            states[i] = new EscRowHeads.State(HeadScale, HeadNameShift, HeadLeftOfText, "SP Members Head");
        }
        return states;
    }

    // Note naming how many players did not fit in the rows.
    private KitLabel overflow;
    private KitScrollRow overflowElem;

    // Optional shortcut bar shown at the bottom of the Members tab only.
    private MembersKeyBar keyBar;

    internal MembersPanelController(KitPopupPage page)
    {
        this.page = page;
        // -1 marks an empty row. Every check elsewhere tests actor >= 0, so the default zero would
        // read as an occupied row.
        for (var i = 0; i < MaxRows; i++)
        {
            rowActors[i] = -1;
        }
    }

    internal void Build()
    {
        if (LobbyScope.IsStandIn && SemiFunc.IsMasterClient())
        {
            page.AddElementToScrollView(sv =>
            {
                var note = "<color=#8aa0b0>" + Loc.T("You are a temporary host in this lobby. Original host: {0}", MenuUiHelpers.SanitizePlayerName(LobbyScope.OwnerName, "Unknown")) + "</color>";
                standInNote = MenuKit.CreateREPOLabel(note, sv);
                standInNote.labelTMP.richText = true;
                standInNote.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(standInNote, note, page.contentWidth);
                return standInNote.rectTransform;
            }, 0f, 6f);
            standInNoteElem = standInNote != null
                ? standInNote.GetComponent<KitScrollRow>()
                : null;
        }

        page.AddElementToScrollView(sv =>
        {
            // The header names what the three numbers mean.
            var legendText = "<size=75%><color=#6f7d88>" + Loc.T("Killed · Deaths · Lost") + "</color></size>";
            legend = MenuKit.CreateREPOLabel(legendText, sv);
            legend.labelTMP.richText = true;
            legend.labelTMP.fontSize = 14f;
            legend.labelTMP.alignment = TextAlignmentOptions.MidlineRight;
            legend.labelTMP.overflowMode = TextOverflowModes.Overflow;
            legend.labelTMP.margin = new Vector4(0f, 0f, NumbersInset, 0f);
            MenuUiHelpers.SizeWrappedLabel(legend, legendText, page.contentWidth);
            // Never wrap - a second line would be clipped.
            legend.labelTMP.enableWordWrapping = false;
            return legend.rectTransform;
        }, 0f, 0f);
        // The header stays hidden until a row shows numbers.
        legendElem = legend != null ? legend.GetComponent<KitScrollRow>() : null;
        if (legendElem != null)
        {
            legendElem.visibility = false;
        }

        for (var i = 0; i < MaxRows; i++)
        {
            // The loop variable is shared by every iteration, so each row's click lambda needs its
            // own copy of the index.
            var slot = i;
            page.AddElementToScrollView(sv =>
            {
                rows[slot] = MenuKit.CreateREPOButton("", () => OnRowClick(slot), sv);
                rows[slot].labelTMP.richText = true;
                rows[slot].labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(rows[slot], new Vector2(page.contentWidth, 24f));
                // The saved state must be read before anything else writes the caption's margins,
                // overflow or wrapping. Every later write is computed from it.
                SaveCaption(slot, rows[slot].labelTMP);
                rowNumbers[slot] = CreateNumbersLabel(rows[slot]);
                return rows[slot].rectTransform;
            }, 0f, 2f);
            rowElems[i] = rows[i] != null ? rows[i].GetComponent<KitScrollRow>() : null;
        }

        page.AddElementToScrollView(sv =>
        {
            overflow = MenuKit.CreateREPOLabel("", sv);
            overflow.labelTMP.richText = true;
            overflow.labelTMP.fontSize = 14f;
            return overflow.rectTransform;
        }, 0f, 2f);
        overflowElem = overflow != null ? overflow.GetComponent<KitScrollRow>() : null;

        // Optional shortcut bar at the bottom of the Members tab only.
        try
        {
            keyBar = new MembersKeyBar(page);
            // The bar follows the tab's current visibility from the start.
            keyBar.SetVisible(tabVisible);
            SyncKeyBar(false, null);
        }
        catch (Exception exception)
        {
            // A failed bar leaves keyBar null. SyncKeyBar and SetTabVisible skip a null bar, and
            // the rest of the panel is built regardless.
            keyBar = null;
            Plugin.Logger.LogWarning($"Members key bar failed ({exception.GetType().Name}: {exception.Message})");
        }

        Refresh();
    }

    internal void SetTabVisible(bool visible)
    {
        tabVisible = visible;
        keyBar?.SetVisible(visible);
        // Refresh returns early while the tab is hidden, so showing it again must refresh to catch
        // up.
        if (visible)
        {
            Refresh();
            return;
        }
        if (standInNoteElem != null)
        {
            standInNoteElem.visibility = false;
        }
        if (legendElem != null)
        {
            legendElem.visibility = false;
        }
        // Hiding touches only visibility. Row contents stay and are overwritten by the next
        // Refresh.
        for (var i = 0; i < MaxRows; i++)
        {
            if (rowElems[i] != null)
            {
                rowElems[i].visibility = false;
            }
        }
        if (overflowElem != null)
        {
            overflowElem.visibility = false;
        }
    }

    private void SyncKeyBar(bool spectateLit, ReviveHealOutcome? revive)
    {
        if (keyBar == null)
        {
            return;
        }
        var actsForOthers = ViewerActs();
        var host = SemiFunc.IsMasterClient();
        keyBar.Sync(
            actsForOthers ? Loc.T("Manage") : Loc.T("Notes"),
            host || ModerationActions.LocalMay(ModeratorCaps.Spectate), ModConfig.MemberSpectateKey.Value, spectateLit,
            host || (ModerationActions.LocalMay(ModeratorCaps.ReviveHeal) && HostCapabilities.ReviveMember),
            ModConfig.MemberReviveKey.Value, revive);
    }

    internal void Refresh()
    {
        // While suspended or hidden nothing is rewritten. Unsuspend and SetTabVisible(true) both
        // refresh afterwards.
        if (page == null || suspended || !tabVisible)
        {
            return;
        }
        if (standInNoteElem != null)
        {
            standInNoteElem.visibility = LobbyScope.IsStandIn && SemiFunc.IsMasterClient();
        }
        nameColorsVersion = NameColors.Version;
        nameColorsShown = ModConfig.ShowModeratorNameColor.Value;
        // A null player list counts as empty, which hides every row.
        var players = PhotonNetwork.PlayerList ?? System.Array.Empty<Player>();
        // Players still loading stay off the list unless their name shows something.
        var present = Array.FindAll(players, p =>
            p.IsLocal || MemberPresence.StateOf(p.ActorNumber) != MemberPresenceState.Loading
            || MenuUiHelpers.HasVisibleGlyph(p.NickName));
        var all = RoleResolver.SortedByRole(present);
        // With 45 players sorted by role, 5 are left off and the first 40 are shown.
        var hidden = Math.Max(0, all.Length - MaxRows);
        // The log and the overflow text change only when the hidden count moves. The overflow
        // label is rewritten once per change, not once per Refresh.
        if (hidden != overflowHidden)
        {
            // Edges while the count changes - steady at forty stays quiet.
            if (hidden > 0)
            {
                Plugin.Logger.LogWarning(
                    $"Members panel: {all.Length} players exceeds {MaxRows} rows; showing first {MaxRows}, {hidden} not shown");
            }
            else
            {
                Plugin.Logger.LogInfo(
                    $"Members panel: all {all.Length} players fit in {MaxRows} rows again");
            }
            if (overflow != null)
            {
                var overflowText = "<color=#6f7d88>" + Loc.T("More players not shown: {0}", hidden) + "</color>";
                overflow.labelTMP.text = overflowText;
                MenuUiHelpers.SizeWrappedLabel(overflow, overflowText, page.contentWidth);
            }
            overflowHidden = hidden;
        }
        for (var i = 0; i < MaxRows; i++)
        {
            var show = i < all.Length;
            if (rowElems[i] != null)
            {
                rowElems[i].visibility = show;
            }
            if (!show)
            {
                // Losing a row is how someone leaves the list or moves on - close its head.
                if (rowActors[i] >= 0)
                {
                    EscRowHeads.Drop(rowHeads[i]);
                }
                rowAvatars[i] = null; // nothing on a blank row
                rowActors[i] = -1;

                rowTinted[i] = false;
                rowDead[i] = false;
                rowHealth[i] = -1;
                rowPing[i] = 0;
                continue;
            }
            var player = all[i];
            if (rowActors[i] != player.ActorNumber)
            {
                // A row that changes who it shows answers to its new head the next tick, not one due timer later.
                EscRowHeads.Recheck(rowHeads[i]);
            }
            rowActors[i] = player.ActorNumber;
            var avatar = PlayerRegistry.Instance.AvatarForActor(player.ActorNumber);
            rowDead[i] = IsDead(avatar);
            rowHealth[i] = HealthOf(avatar, out rowHealthMax[i]);
            rowPing[i] = PingOf(avatar);
            if (rows[i] != null)
            {
                // The local player always counts as present, whatever the presence tracker holds
                // for it.
                rows[i].labelTMP.text = Caption(player, player.IsLocal ? MemberPresenceState.Present : MemberPresence.StateOf(player.ActorNumber), i == hoveredRow, rowDead[i], rowHealth[i], rowHealthMax[i], rowPing[i], out rowTinted[i]);
            }
        }
        if (overflowElem != null)
        {
            overflowElem.visibility = hidden > 0;
        }
        WriteNumbers();
    }

    internal void Tick()
    {
        if (page == null)
        {
            return;
        }
        if (suspended)
        {
            // While a page opened from here is up, only its watch runs each tick.
            manageWatch?.Invoke();
            return;
        }
        if (!tabVisible)
        {
            return;
        }
        // Heads run first because they refresh rowAvatars, which the spectate and revive checks
        // below read in the same frame.
        TickHeads();
        // The tally moves without a roster change, so its cells alone read fresh each frame.
        if (PlayerStatsCore.Revision != numbersRevision)
        {
            WriteNumbers();
        }
        // Measuring comes before KeepCaptionsClear, so the margins use this frame's room.
        for (var i = 0; i < MaxRows; i++)
        {
            MeasureNumbers(i);
        }
        KeepCaptionsClear();
        // The hover row is read once and shared by the name colors and the key hints, so both
        // agree within a frame.
        var hovered = HoveredRow();
        TickNameColors(hovered);
        TickSpectateKey(hovered);
    }

    // A change to the name colors or their setting rewrites every row; otherwise only the rows
    // entering or leaving hover repaint.
    private void TickNameColors(int hovered)
    {
        if (NameColors.Version != nameColorsVersion
            || ModConfig.ShowModeratorNameColor.Value != nameColorsShown)
        {
            // hoveredRow is set before Refresh, so the rewritten captions dim against the current
            // hover.
            hoveredRow = hovered;
            Refresh();
            return;
        }
        if (hovered == hoveredRow)
        {
            return;
        }
        var previous = hoveredRow;
        hoveredRow = hovered;
        RepaintName(previous);
        RepaintName(hovered);
    }

    private void RepaintName(int r)
    {
        // An untinted caption is the same hovered or not, so it is never rewritten for hover.
        if (r < 0 || r >= MaxRows || !rowTinted[r])
        {
            return;
        }
        RewriteCaption(r);
    }

    private void RewriteCaption(int r)
    {
        if (r < 0 || r >= MaxRows || rows[r] == null)
        {
            return;
        }
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(rowActors[r]);
        // A row whose player has left the room keeps its old caption until the next Refresh.
        if (player == null)
        {
            return;
        }
        rows[r].labelTMP.text = Caption(player, player.IsLocal ? MemberPresenceState.Present : MemberPresence.StateOf(player.ActorNumber), r == hoveredRow, rowDead[r], rowHealth[r], rowHealthMax[r], rowPing[r], out rowTinted[r]);
    }

    // A lazily-sized cell reports zero the frame its text changes - measuring again is what makes
    // the first frame's room true rather than the label's zero. One query per cell, once.
    private void MeasureNumbers(int r)
    {
        if (!rowNumbersUnmeasured[r])
        {
            return;
        }
        var label = rowNumbers[r];
        if (label == null)
        {
            rowNumbersUnmeasured[r] = false;
            return;
        }
        if (!label.gameObject.activeInHierarchy)
        {
            // The flag stays set, so the measure is retried on each Tick until the cell is active
            // in the hierarchy.
            return; // no rect yet - try on a frame when the page is put up
        }
        // The room is the preferred width plus NumbersGap. A cell whose text prefers 52 reserves
        // 60.
        rowNumbersRoom[r] = label.GetPreferredValues(label.text).x + NumbersGap;
        rowNumbersUnmeasured[r] = false;
    }

    // Reasserts each caption's margins from its saved state every frame, so a name never runs
    // under the numbers at the row's right edge.
    private void KeepCaptionsClear()
    {
        for (var i = 0; i < MaxRows; i++)
        {
            var button = rows[i];
            if (button == null)
            {
                continue;
            }
            var label = button.labelTMP;
            if (label == null)
            {
                continue;
            }
            // The vertical overflow is spent only while the numbers are up.
            var right = rowBaseRightMargin[i];
            var top = rowBaseTopMargin[i];
            var bottom = rowBaseBottomMargin[i];
            // Margins are Vector4 (left, top, right, bottom). Lowering top and bottom by the
            // budget lets the text spill one font size past the rect. At size 14 both margins drop
            // by 14.
            if (rowEllipsized[i])
            {
                top -= rowVerticalBudget[i];
                bottom -= rowVerticalBudget[i];
                // While the width is unknown, the current right margin is kept, not reset to the
                // base.
                if (rowNumbersUnmeasured[i])
                {
                    // We do not yet know what the cell needs - keep the room it had.
                    right = label.margin.z;
                }
                else if (rowNumbersRoom[i] > 0f)
                {
                    // The distance from the name's right edge to the row's right edge, read back
                    // from the transforms every frame.
                    var nameRight = label.rectTransform.TransformPoint(
                        new Vector3(label.rectTransform.rect.xMax, 0f, 0f));
                    // windowGap is the label's right edge measured in button space, minus the
                    // button's right edge. It is negative when the label stops short of the row.
                    // With a room of 60, an inset of 4 and a label ending 10 short, the right
                    // margin becomes max(base, 60 + 4 - 10) = 54.
                    var windowGap = button.rectTransform.InverseTransformPoint(nameRight).x
                        - button.rectTransform.rect.xMax;
                    right = Mathf.Max(right, rowNumbersRoom[i] + NumbersInset + windowGap);
                }
            }
            var margin = label.margin;
            // The margin is written only when one side moved by 0.01 or more, so a steady frame
            // leaves it untouched.
            if (Mathf.Abs(margin.z - right) < 0.01f
                && Mathf.Abs(margin.y - top) < 0.01f
                && Mathf.Abs(margin.w - bottom) < 0.01f)
            {
                continue;
            }
            margin.y = top;
            margin.z = right;
            margin.w = bottom;
            label.margin = margin;
        }
    }

    internal static bool IsDead(PlayerAvatar avatar) =>
        avatar != null && avatar.deadSet;

    internal static int HealthOf(PlayerAvatar avatar, out int max)
    {
        max = 0;
        if (avatar == null || avatar.deadSet)
        {
            return -1;
        }
        var health = avatar.playerHealth;
        if (health == null)
        {
            return -1;
        }
        max = health.maxHealth;
        return health.health;
    }

    internal static int PingOf(PlayerAvatar avatar) =>
        avatar != null ? Math.Max(0, avatar.playerPing) : 0;

    private void WriteNumbers()
    {
        numbersRevision = PlayerStatsCore.Revision;
        var anyNumbers = false;
        for (var i = 0; i < MaxRows; i++)
        {
            var label = rowNumbers[i];
            var actor = rowActors[i];
            var text = actor >= 0 && GriefAlerts.ShowsNumbersFor(actor)
                ? NumbersText(PlayerStatsCore.Get(actor))
                : "";
            if (label == null)
            {
                // An unbuilt cell reserves no width either, so nothing downstream has to tell the
                // two cases apart.
                rowNumbersRoom[i] = 0f;
                rowNumbersUnmeasured[i] = false;
                continue;
            }
            var usable = text.Length > 0;
            // A changed number waits for its next measured frame before the width it needs is
            // known - zero until then, so the name keeps its full room that one frame.
            if (label.text != text)
            {
                label.text = text;
                if (!usable)
                {
                    rowNumbersRoom[i] = 0f;
                }
                // An empty cell has nothing to wait for. Only a non-empty new text is marked for
                // measuring.
                rowNumbersUnmeasured[i] = usable;
            }
            // SetActive runs only on a change. It must come before MeasureNumbers, which skips a
            // cell that is not active in the hierarchy.
            if (label.gameObject.activeSelf != usable)
            {
                label.gameObject.SetActive(usable);
            }
            MeasureNumbers(i);
            // The overflow opens only behind a number and is restored the instant the cell empties.
            if (rows[i] != null && rowEllipsized[i] != usable)
            {
                SetCaptionEllipsis(i, rows[i].labelTMP, usable);
            }
            // The legend shows if any one row has numbers.
            anyNumbers |= usable;
        }
        if (legendElem != null)
        {
            // A hidden tab keeps the legend hidden, even when numbers exist.
            legendElem.visibility = anyNumbers && tabVisible;
        }
        KeepCaptionsClear();
    }

    // Kills, deaths and value lost for a row; empty when all three are zero.
    internal static string NumbersText(PlayerTally tally)
    {
        // Value lost counts whole dollars only.
        var lostRounded = Mathf.RoundToInt(tally.ValueLost);
        if (tally.PlayersKilled == 0 && tally.Deaths == 0 && lostRounded == 0)
        {
            return "";
        }
        // A tally of 2 kills, 1 death and 1234.6 lost reads "2 · 1 · $1,235", with the 2 in
        // orange. Zero kills stay in the muted color.
        var killed = tally.PlayersKilled > 0
            ? $"<color=#ff7043>{tally.PlayersKilled}</color>"
            : tally.PlayersKilled.ToString(CultureInfo.InvariantCulture);
        // Smaller and muted; kills above zero stand out in their own color.
        return "<size=75%><color=#6f7d88>"
            + killed + "  ·  " + tally.Deaths.ToString(CultureInfo.InvariantCulture)
            + "  ·  $" + lostRounded.ToString("N0", CultureInfo.InvariantCulture) + "</color></size>";
    }

    // One bare TMP on the button's right edge that takes no raycasts, so clicks still reach the row.
    private static TextMeshProUGUI CreateNumbersLabel(KitButton row)
    {
        var go = new GameObject("SP Member Numbers", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(row.rectTransform, false);
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(-NumbersInset, 0f);
        rect.sizeDelta = new Vector2(0f, 24f);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.font = row.labelTMP.font;
        label.fontSharedMaterial = row.labelTMP.fontSharedMaterial;
        label.enableAutoSizing = false;
        label.fontSize = 14f;
        label.richText = true;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.alignment = TextAlignmentOptions.MidlineRight;
        label.margin = Vector4.zero;
        label.color = Color.white;
        // The label takes no raycasts, so a click over the numbers still reaches the row button.
        label.raycastTarget = false;
        label.text = "";
        // Built inactive and empty. WriteNumbers activates it only when there is text.
        go.SetActive(false);
        return label;
    }

    // What the caption's margins, overflow mode and wrapping are before we touch anything. Every
    // later write is computed from these, so an opening and a closing always pair exactly.
    // Middle- and midline-aligned captions get one font size of vertical budget.
    private void SaveCaption(int slot, TextMeshProUGUI label)
    {
        var margin = label.margin;
        rowBaseTopMargin[slot] = margin.y;
        rowBaseRightMargin[slot] = margin.z;
        rowBaseBottomMargin[slot] = margin.w;
        rowBaseOverflow[slot] = label.overflowMode;
        rowBaseWrap[slot] = label.enableWordWrapping;
        // TextMeshPro packs the horizontal alignment into the low byte and the vertical one into
        // bits 8 to 15, so this mask keeps only the vertical half. A MidlineRight caption masks to
        // Geometry and gets the budget; a top-aligned one gets zero.
        const int verticalBits = 255 << 8;
        var vertical = (int)label.alignment & verticalBits;
        var middleAnchored = vertical == (int)VerticalAlignmentOptions.Middle
            || vertical == (int)VerticalAlignmentOptions.Geometry;
        rowVerticalBudget[slot] = middleAnchored ? label.fontSize : 0f;
        rowEllipsized[slot] = false;
    }

    // On turns the overflow into an ellipsis and spends the vertical budget; off restores wrapping,
    // overflow and margins as they were saved.
    private void SetCaptionEllipsis(int slot, TextMeshProUGUI label, bool on)
    {
        rowEllipsized[slot] = on;
        // The ellipsis works on a single line, so wrapping is off while it is on. Turning it off
        // restores the saved wrap, not a forced true.
        label.enableWordWrapping = !on && rowBaseWrap[slot];
        label.overflowMode = on ? TextOverflowModes.Ellipsis : rowBaseOverflow[slot];
        // The right margin is not touched here. KeepCaptionsClear sets it, and WriteNumbers runs
        // it right after.
        var widen = on ? rowVerticalBudget[slot] : 0f;
        var margin = label.margin;
        margin.y = rowBaseTopMargin[slot] - widen;
        margin.w = rowBaseBottomMargin[slot] - widen;
        label.margin = margin;
    }

    internal static bool ViewerActs() =>
        SemiFunc.IsMasterClient()
        || ModerationActions.LocalMay(ModeratorCaps.Spectate)
        || ModerationActions.LocalMay(ModeratorCaps.Kick)
        || ModerationActions.LocalMayBanSomehow;

    private void TickSpectateKey(int hovered)
    {
        // No key bound means no spectate hint.
        if (ModConfig.MemberSpectateKey.Value == KeyCode.None)
        {
            hovered = -1;
        }

        // No spectate hint appears for the row already being spectated.
        if (hovered >= 0 && ModSpectate.Active
            && rowActors[hovered] == ModSpectate.TargetActor)
        {
            hovered = -1;
        }
        var canSpectate = hovered >= 0
            && ModSpectate.Check(rowAvatars[hovered]) == SpectateRefusal.None;

        // The revive key - its own key and its own judge (Offer) - shows its own hint.
        var revivable = ModConfig.MemberReviveKey.Value == KeyCode.None ? -1 : HoveredRow();
        var revive = revivable < 0 ? null : MemberReviveKey.Offer(rowAvatars[revivable], rowActors[revivable]);
        SyncKeyBar(canSpectate, revive);
        // Both keys are ignored while a key row is listening, an invite is being typed, or a page
        // open is pending.
        var keyIsFree = !SettingsPanelController.AnyKeyRowListening && !InvitePrompt.IsTyping() && !MenuUiHelpers.IsOpenPending;
        if (revive.HasValue && keyIsFree && Input.GetKeyDown(ModConfig.MemberReviveKey.Value))
        {
            MemberReviveKey.Press(rowAvatars[revivable], rowActors[revivable]);
        }

        if (!canSpectate
            || !Input.GetKeyDown(ModConfig.MemberSpectateKey.Value))
        {
            return;
        }
        if (!keyIsFree)
        {
            return; // typing in an open page - the key belongs to it
        }
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(rowActors[hovered]);
        if (player == null)
        {
            return;
        }
        StartSpectate(player, null);
    }

    // Which row the mouse is over - the row's own hover flag, only while this page is the current one.
    private int HoveredRow()
    {
        var manager = MenuManager.instance;
        if (manager == null || manager.currentMenuPage != page.menuPage)
        {
            return -1;
        }
        for (var i = 0; i < MaxRows; i++)
        {
            var button = rows[i];
            // Rows are scanned in order and the first hovered one wins. Blank rows never count.
            if (rowActors[i] >= 0
                && button != null
                && button.menuButton != null
                && button.menuButton.hovering
                && button.gameObject.activeInHierarchy)
            {
                return i;
            }
        }
        return -1;
    }
    internal static void StartSpectate(Player player, Action closeSub)
    {
        var name = RowName(player);
        var avatar = PlayerRegistry.Instance.AvatarForActor(player.ActorNumber);
        // The refusal is checked before closing menus, so a refused spectate leaves every page
        // open.
        var refusal = ModSpectate.Check(avatar); // judged before anything closes
        if (refusal != SpectateRefusal.None)
        {
            NotificationCenter.EnqueueReply(ModSpectate.RefusalText(refusal, name), ModStyle.SevInfo);
            return;
        }

        // Close order: the caller's sub page, then the mod panel, then every menu page.
        closeSub?.Invoke();
        ModPanel.CloseIfTopmost();
        if (MenuManager.instance != null)
        {
            MenuManager.instance.PageCloseAll();
        }

        // While spectating, the view switches to the new avatar instead of starting a second
        // session.
        var began = ModSpectate.Active
            ? ModSpectate.SwitchTo(avatar, out refusal)
            : ModSpectate.TryStart(avatar, out refusal);
        if (!began)
        {
            NotificationCenter.EnqueueReply(ModSpectate.RefusalText(refusal, name), ModStyle.SevInfo);
        }
    }

    // Repaints each row's head whenever its timer is due and keeps it following the label every frame.
    private void TickHeads()
    {
        for (var i = 0; i < MaxRows; i++)
        {
            var actor = rowActors[i];
            var label = rows[i] != null ? rows[i].labelTMP : null;
            if (actor < 0 || label == null)
            {
                continue;
            }
            var state = rowHeads[i];
            if (EscRowHeads.Due(state))
            {
                ReadHead(actor, out var avatar, out var look, out var top, out var bottom);
                rowAvatars[i] = avatar;
                EscRowHeads.Show(state, label, look, top, bottom);
                // The caption is rewritten only when death, health or ping moved.
                var dead = IsDead(avatar);
                int health;
                int healthMax;
                health = HealthOf(avatar, out healthMax);
                var ping = PingOf(avatar);
                if (dead != rowDead[i] || health != rowHealth[i] || healthMax != rowHealthMax[i]
                    || ping != rowPing[i])
                {
                    rowDead[i] = dead;
                    rowHealth[i] = health;
                    rowHealthMax[i] = healthMax;
                    rowPing[i] = ping;
                    RewriteCaption(i);
                }
            }
            var rowAvatar = rowAvatars[i];
            EscRowHeads.Follow(state, label, rowAvatar != null ? rowAvatar : null);
        }
    }

    // With an avatar the head follows it live; without one the look comes from the player's ID and
    // role in the room, in neutral colors.
    internal static void ReadHead(int actor, out PlayerAvatar avatar, out HeadLook look,
        out Color top, out Color bottom)
    {
        avatar = PlayerRegistry.Instance.AvatarForActor(actor);
        if (avatar != null)
        {
            look = ModConfig.ShowLobbyHeads.Value
                ? HeadStyles.ResolveLookForAvatar(avatar)
                : HeadLook.Stock;
            EscRowHeads.HeadColors(avatar, out top, out bottom);
            return;
        }
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        look = ModConfig.ShowLobbyHeads.Value && player != null
            ? HeadStyles.ResolveLook(
                PlayerRegistry.Instance.Resolve(actor),
                RoleResolver.ResolveByPlayer(player),
                actor)
            : HeadLook.Stock;
        top = EscRowHeads.Neutral;
        bottom = EscRowHeads.NeutralJaw;
    }

    private void OnRowClick(int slot)
    {
        if (slot < 0 || slot >= MaxRows)
        {
            return;
        }
        var actor = rowActors[slot];
        if (actor < 0)
        {
            return;
        }
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (player == null)
        {
            return;
        }
        OpenFor(player, null);
    }

    // Opens the member page for a Steam ID through the same gate a click on the row goes through.
    internal bool OpenMember(string steamId, Action afterClose)
    {
        if (page == null || string.IsNullOrEmpty(steamId))
        {
            return false;
        }
        // Two players in the room claiming one ID means whichever this finds is not necessarily the
        // right one, so the page is declined.
        Player match = null;
        var matches = 0;
        foreach (var candidate in PhotonNetwork.PlayerList ?? Array.Empty<Player>())
        {
            if (candidate == null
                || PlayerRegistry.Instance.Resolve(candidate.ActorNumber) != steamId)
            {
                continue;
            }
            match ??= candidate;
            matches++;
        }
        // The larger of room matches and live claimants is used. One match in the room with two
        // claimants in the registry still declines the page.
        var claimants = Math.Max(matches, PlayerRegistry.Instance.CountLiveClaimants(steamId));
        if (claimants > 1)
        {
            Plugin.Logger.LogInfo($"Member page for Steam ID {steamId} not opened - {claimants} players in the room claim it, so it could be the wrong one");
            return false;
        }
        // No match in the room returns false without opening anything.
        return match != null && OpenFor(match, afterClose);
    }

    private bool OpenFor(Player player, Action afterClose)
    {
        if (MenuUiHelpers.IsOpenPending || !ModerationActions.LocalCanModerate)
        {
            return false;
        }
        // A host cannot open the page of another player who resolves to the Host role. The local
        // player's own row is exempt.
        if (!player.IsLocal && SemiFunc.IsMasterClient() && RoleResolver.ResolveByPlayer(player) == ModRole.Host)
        {
            return false;
        }
        return MemberPage.Open(
            PlayerRegistry.Instance.Resolve(player.ActorNumber) ?? "",
            player.ActorNumber, RowName(player),
            afterClose, this);
    }

    // While a page opened from here is up, the list stands still; only the watch runs each tick.
    internal void Suspend(Action watch)
    {
        suspended = true;
        manageWatch = watch;
    }

    internal void Unsuspend()
    {
        suspended = false;
        manageWatch = null;
        Refresh();
    }

    // Present non-moderators on the protected list show as protected to anyone who can moderate.
    internal static bool ListsAsProtected(int actor, ModRole role, bool present) =>
        present
        && role != ModRole.Moderator
        && ModerationActions.LocalCanModerate
        && ProtectedActors.Contains(actor);

    // At most this many removal lines are listed on a member's page.
    private const int MaxRemovalLines = 5;

    // Lists this ID's earlier removals on the member page, newest first, with the remainder counted.
    internal static void BuildRemovedBeforeSection(KitPopupPage sub, string steamId)
    {
        if (string.IsNullOrEmpty(steamId))
        {
            return;
        }
        var facts = HistoryIndex.RemovalsOf(steamId);
        if (facts.Count == 0)
        {
            return; // no removal on record - the section says nothing rather than a bare heading
        }
        MenuUiHelpers.AddLabel(sub, "<size=115%>" + Loc.T("Removed before") + "</size>");
        var drawn = 0;
        // The walk goes from the end of the list and stops after MaxRemovalLines. drawn ends equal
        // to the lines actually added.
        for (var i = facts.Count - 1; i >= 0 && drawn < MaxRemovalLines; i--, drawn++)
        {
            MenuUiHelpers.AddLabel(sub, "<size=75%><color=#cdd2d8>" + RemovalLine(facts[i]) + "</color></size>");
        }

        // A cap must not read as a complete count - the remainder is named, exactly as it exists.
        var earlier = facts.Count - drawn;
        var note = Loc.T("From the Mod log on this computer.");
        if (earlier > 0)
        {
            note = (earlier == 1 ? Loc.T("+1 more") : Loc.T("+{0} more", earlier)) + "  " + note;
        }
        MenuUiHelpers.AddLabel(sub, "<size=75%><color=#6f7d88>" + note + "</color></size>");
    }

    private static string RemovalLine(RemovalFact fact)
    {
        var stamp = fact.When.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var kind = fact.Kind switch
        {
            RemovalKind.Kick => Loc.T("Kicked"),
            RemovalKind.Ban => Loc.T("Banned"),
            RemovalKind.PersistentBan => Loc.T("Banned (persistent)"),
            _ => Loc.T("Auto-kicked (flood)"), // The remover is this computer's own policy - never a moderator.
        };
        var line = stamp + " · " + kind;
        // A flood kick ends after its kind, with no remover and no reason.
        if (fact.Kind == RemovalKind.FloodKick)
        {
            return line;
        }
        var body = MenuUiHelpers.SanitizePlayerName(fact.ActorName, "");
        // ByHost wins over the stored name. A name that sanitizes to empty leaves out the "by"
        // part entirely.
        var who = fact.ByHost ? Loc.T("by Host")
            : body.Length > 0 ? Loc.T("by {0}", body) : "";
        if (who.Length > 0)
        {
            line += " · " + who;
        }
        var reason = ReasonLabels.Label(fact.ReasonCode);
        // A reason code with no label adds nothing.
        if (reason != null)
        {
            line += " · " + reason;
        }
        return line;
    }

    internal static string RowName(Player player) =>
        MenuUiHelpers.ShownPlayerName(player.NickName, player.ActorNumber);

    private static string Caption(Player player, MemberPresenceState presence, bool hovered, bool dead, int health, int healthMax, int ping, out bool tinted)
    {
        var role = RoleResolver.ResolveByPlayer(player);
        var hex = ModStyle.RoleHex(role);
        var name = RowName(player);

        // The name is fitted before markup is added, so the color tags never count toward its
        // width.
        name = CaptionWidth.FitWideRowName(name);

        var steamId = PlayerRegistry.Instance.Resolve(player.ActorNumber);
        tinted = false;
        if (ModConfig.ShowModeratorNameColor.Value)
        {
            var resolved = NameColors.Resolve(steamId, role, player.ActorNumber);
            if (resolved is { } color)
            {
                var tinted_color = NameColors.Legible(color);
                if (!hovered)
                {
                    // Idle names draw dimmed; the hovered row shows the full color.
                    tinted_color = NameColors.Dimmed(tinted_color, NameIdleFactor);
                }
                name = "<color=#" + NameColors.ToHex(tinted_color) + ">" + name + "</color>";
                tinted = true;
            }
        }
        if (dead)
        {
            name += " <color=" + DeadMarkHex + "><b>" + DeadMark + "</b></color>";
        }
        else if (health >= 0)
        {
            name += " <size=75%>" + HealthText.Current(health, healthMax) + "</size>";
        }
        if (ping > 0)
        {
            name += " <size=75%>" + PingText.Current(ping) + "</size>";
        }
        if (player.IsLocal)
        {
            name += " <color=#9aa4ad>" + Loc.T("(you)") + "</color>";
        }
        // How many notes exist for this person, painted in their most serious note's color.
        var noteCount = string.IsNullOrEmpty(steamId) ? 0 : NotesStore.CountFor(steamId);
        if (noteCount > 0)
        {
            name += $" <size=75%><color={NoteTagStyle.Hex(NoteTagsCore.MostSerious(NotesStore.For(steamId)))}>({noteCount})</color></size>";
        }

        // Loading and ghost replace the role label. Protection and the version tag apply only to
        // players who are present.
        var running = presence == MemberPresenceState.Present;
        var roleText = presence switch
        {
            MemberPresenceState.Loading => "<color=#8aa0b0>" + Loc.T("loading") + "</color>",
            MemberPresenceState.Ghost => "<color=#ffaa00>" + Loc.T("ghost") + "</color>",
            _ => role == ModRole.None ? "" : "<color=" + hex + ">" + ModStyle.RoleLabel(role) + "</color>",
        };
        if (ListsAsProtected(player.ActorNumber, role, running))
        {
            var protectedTag = Loc.T("· protected");
            if (roleText.Length == 0) // no label - nothing owns this dot
            {
                protectedTag = protectedTag.TrimStart('·', ' ');
            }
            roleText += " <color=#6f7d88>" + protectedTag + "</color>";
        }
        else if (running)
        {
            // The installed mod version shows only when it differs from this one.
            var installed = ModUsers.Instance.VersionOf(steamId);
            // A null version means none is known for that ID, so nothing is appended.
            if (installed != null && installed != "2.51.1")
            {
                roleText += " <color=#6f7d88>v" + installed + "</color>";
            }
        }
        // When there is no role label, the tag appended after it begins with a space. Trimming
        // keeps the caption from starting its role part with a blank.
        roleText = roleText.TrimStart();

        return roleText.Length == 0
            ? name
            : name + "  <size=75%>" + roleText + "</size>";
    }
}
