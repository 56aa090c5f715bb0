/*
 * Drives the persistent-bans tab of a scroll page, showing one row per ban and letting the user
 * lift a ban. Build creates a fixed pool of button rows and labels once, and every later change
 * goes through Refresh, which reads BanListStore and decides what each row and label shows. A host
 * reads its list directly, while a client asks the host and waits for a store change or a timeout.
 * Lifting goes through a confirmation popup: a host lifts locally, and a client sends BanLift and
 * watches for the ban to vanish or for a refusal. BanListRefresher, attached to the page object,
 * relays store events and the sync timeout back into this controller. Build must run before
 * SetTabVisible or Tick.
 */
using System;
using System.Collections.Generic;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using Loc = SharePermissions.Core.Loc;
using MenuKit = SharePermissions.UI.Kit.MenuKit;

namespace SharePermissions.UI;

/// <summary>
/// Bans tab over its own scroll page.
/// </summary>
internal sealed class BansPanelController
{
    /// <summary>
    /// Spare pooled rows beyond the count at build time, so the list can grow by up to this many
    /// bans and still show without rebuilding the panel.
    /// </summary>
    private const int RowHeadroom = 8;
    /// <summary>
    /// Rows shown while collapsed, and also the smallest pool size.
    /// </summary>
    private const int BanRowsCollapsed = 10;
    private readonly KitPopupPage page;
    private static readonly Color ConfirmHeaderColor = ModStyle.ConfirmDanger;
    private static readonly Color HeadRed = ModStyle.SevBan;
    /// <summary>
    /// A darker shade of the ban colour, with each channel scaled to 62%.
    /// </summary>
    private static readonly Color JawRed = new(ModStyle.SevBan.r * 0.62f, ModStyle.SevBan.g * 0.62f, ModStyle.SevBan.b * 0.62f);

    private bool tabVisible;
    private bool builtAsHost;
    private KitScrollRow? banStandInElem;

    /// <summary>
    /// The number of rows Tick may draw heads on; it is zero while the tab is hidden.
    /// </summary>
    private int banShownCount;

    /// <summary>
    /// The heads setting the captions were last built with; Tick compares it to the live setting so
    /// the captions switch between the dot and a head.
    /// </summary>
    private bool captionsWithHeads;
    private KitLabel? banEmptyLabel;
    private KitScrollRow? banEmptyElem;
    private KitScrollRow? liftHintElem;
    private KitLabel? banTruncatedLabel;
    private KitScrollRow? banTruncatedElem;
    private KitLabel banStatus = null!;
    private KitScrollRow? banStatusElem;
    private KitButton? banExpandBtn;
    private KitScrollRow? banExpandElem;
    private bool showAllBans;

    /// <summary>
    /// Set when a client sends a list request and cleared by the first store change; while it is
    /// set, no second request is sent.
    /// </summary>
    private bool awaitingBanSync;
    private BanListRefresher? banListRefresher;
    private List<BanRecord> banRecords = [];
    private KitButton[] banRows = [];
    private KitScrollRow[] banElems = [];
    private EscRowHeads.State[] banHeads = [];
    /// <summary>
    /// A per-row cache key for headLook, so a look is redecoded only when its inputs change.
    /// </summary>
    private string[] headKey = [];
    private HeadLook[] headLook = [];
    private string banStatusText = "";
    private string pendingLiftName = "";

    /// <summary>
    /// A SteamId of 0 means no lift is pending.
    /// </summary>
    private ulong pendingLiftSteamId;
    private float pendingLiftSentAt;
    /// <summary>
    /// Marks that the pending lift was already reported as done, so the success message is shown
    /// only once.
    /// </summary>
    private bool pendingLiftListed;
    private const float PendingLiftWindowSeconds = 6f;

    private const float BanSyncTimeoutSeconds = 6f;

    // Minimum gap between two ban requests, and between two lift requests, sent to the host.
    private const float SendCooldownSeconds = 2f;

    /// <summary>
    /// Static, so the cooldown holds across rebuilt panel instances and not just within one.
    /// </summary>
    private static float lastBanRequestSentAt = float.NegativeInfinity;
    private static float lastBanLiftSentAt = float.NegativeInfinity;

    /// <summary>
    /// Raised from Refresh whenever Count differs from the value last reported, and on the first
    /// Refresh.
    /// </summary>
    internal Action? CountChanged;
    private int? lastReportedCount;
    private bool countReported;

    /// <summary>
    /// Set by the first store change, so an empty list after a reply counts as a known zero.
    /// </summary>
    private bool heardFromHost;

    /// <summary>
    /// Clears both timestamps, so the next request and the next lift are sent at once.
    /// </summary>
    internal static void ResetSendCooldown()
    {
        lastBanRequestSentAt = float.NegativeInfinity;
        lastBanLiftSentAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Null means unknown: a client holding no records that hasn't heard from the host yet. For
    /// example, a client waiting for a reply gets null, and after the host replies with no bans it
    /// gets 0.
    /// </summary>
    internal int? Count => builtAsHost || heardFromHost || banRecords.Count > 0 ? banRecords.Count : null;

    internal BansPanelController(KitPopupPage page) => this.page = page;

    /// <param name="expandBans">The panel was reopened to show every ban, so the list starts expanded.</param>
    internal void Build(bool expandBans = false)
    {
        // The host check is captured only for build-time choices; later checks call SemiFunc again
        // so they follow a host change.
        builtAsHost = SemiFunc.IsMasterClient();
        if (builtAsHost)
            ReadHostList();
        if (builtAsHost && LobbyScope.IsStandIn)
            banStandInElem = ElemOf(MakeLabel(TokensPanelController.StandInLine()));

        // The hint is always created; Refresh decides whether it is visible.
        liftHintElem = ElemOf(MakeLabel(Hint(Loc.T("Lifting needs the persistent-ban permission."))));
        banRecords = BanListStore.Records;
        // The pool holds at least ten rows, or one per current ban, plus the headroom. For
        // example, 25 bans give 33 rows and 3 bans give 18.
        int banRowCount = Math.Max(BanRowsCollapsed, banRecords.Count);

        (banRows, banElems) = BuildRowPool(banRowCount + RowHeadroom, OnBanClicked);
        // There is one head state per pooled row, with indices matching banRows.
        banHeads = new EscRowHeads.State[banRows.Length];
        for (int banHeadSlot = 0; banHeadSlot < banHeads.Length; banHeadSlot++)
            banHeads[banHeadSlot] = new EscRowHeads.State(0.16f, 18f, 10f, "SP Ban Head");
        headKey = new string[banRows.Length];
        headLook = new HeadLook[banRows.Length];

        page.AddElementToScrollView(sv =>
        {
            banExpandBtn = MenuKit.CreateREPOButton("", ToggleShowAllBans, sv, Vector2.zero);
            banExpandBtn.labelTMP.richText = true;
            banExpandBtn.labelTMP.fontSize = 14f;
            MenuUiHelpers.PinButtonSize(banExpandBtn, new Vector2(page.contentWidth, 24f));
            return banExpandBtn.rectTransform;
        }, 0f, 2f);
        // This stays null if the scroll-view callback didn't produce a button, and every later use
        // checks for that.
        banExpandElem = banExpandBtn != null ? banExpandBtn.GetComponent<KitScrollRow>() : null;

        banEmptyLabel = MakeLabel("");
        banEmptyElem = ElemOf(banEmptyLabel);
        banTruncatedLabel = MakeLabel("");
        banTruncatedElem = ElemOf(banTruncatedLabel);
        banStatus = MakeLabel("");
        banStatusElem = ElemOf(banStatus);

        // The refresher lives on the page object, so its event subscriptions follow that object's
        // enable and disable.
        banListRefresher = page.gameObject.AddComponent<BanListRefresher>();
        banListRefresher.OnChanged = OnBanListChanged;
        banListRefresher.OnTimeout = Refresh;
        banListRefresher.OnLiftRefused = OnLiftRefused;
        // This is set before the first Refresh so a reopened panel starts expanded; Refresh still
        // collapses it when ten or fewer bans exist.
        showAllBans = expandBans;
        Refresh();
    }

    private static void ReadHostList()
    {
        // available reports whether the host list could be read at all, and complete whether the
        // whole list was read.
        List<BanRecord> snapshot = Bans.Snapshot(out bool available, out bool complete);
        // The list counts as truncated when it was readable but not complete.
        BanListStore.Replace(snapshot, available && !complete, available);
    }

    /// <summary>
    /// Hiding the tab drops the heads. Showing it clears the status and any pending lift, then
    /// re-reads the list on a host or asks the host from a client. In both cases the tab is
    /// refreshed.
    /// </summary>
    internal void SetTabVisible(bool visible)
    {
        tabVisible = visible;
        if (!visible)
            DropHeads();
        if (visible)
        {
            SetBanStatus("");
            ClearPendingLift();
            if (SemiFunc.IsMasterClient())
            {
                ReadHostList();
            }
            else if (!awaitingBanSync
                     && Time.realtimeSinceStartup - lastBanRequestSentAt >= SendCooldownSeconds)
            {
                awaitingBanSync = true;
                lastBanRequestSentAt = Time.realtimeSinceStartup;
                // When the deadline passes without a store change, the refresher calls Refresh,
                // which then shows the "didn't answer" text.
                banListRefresher?.ArmTimeout(lastBanRequestSentAt + BanSyncTimeoutSeconds);
                BanSync.RequestFromHost();
            }
        }
        Refresh();
    }

    private void Refresh()
    {
        // Recomputes every row, label and visibility from the store and the current flags, and is
        // safe to call repeatedly.
        bool visible = tabVisible;
        banRecords = BanListStore.Records;
        // A list that fits in the collapsed view can't stay expanded.
        if (banRecords.Count <= BanRowsCollapsed)
            showAllBans = false;
        // When expanded, every pooled row may be used; when collapsed, ten rows at most.
        int capacity = showAllBans ? banRows.Length : Math.Min(BanRowsCollapsed, banRows.Length);
        int shown = Math.Min(banRecords.Count, capacity);
        banShownCount = visible ? shown : 0;
        captionsWithHeads = ModConfig.ShowEscMenuHeads.Value;
        // The list overflows only when the whole pool is in use. For example, with 18 rows and 20
        // bans expanded, 18 are shown and this is true; collapsed, 10 are shown, 10 < 18, so it is
        // false.
        bool moreThanFit = shown < banRecords.Count && shown >= banRows.Length;
        if (moreThanFit)
            Plugin.Logger.LogWarning($"Bans list: {banRecords.Count} bans exceed {banRows.Length} rows; reopen the panel to see all");
        bool liftable = CanLiftBans;
        for (int banRowIndex = 0; banRowIndex < banRows.Length; banRowIndex++)
        {
            // Rows past the shown count are hidden and their heads dropped, so stale captions from
            // a longer list never show.
            bool inRange = banRowIndex < shown;
            if (banElems[banRowIndex] != null)
                banElems[banRowIndex].visibility = visible && inRange;
            if (inRange && banRows[banRowIndex] != null)
                banRows[banRowIndex].labelTMP.text = BanCaption(banRecords[banRowIndex], captionsWithHeads);
            if (banRowIndex < banHeads.Length)
            {
                if (inRange)
                    EscRowHeads.Recheck(banHeads[banRowIndex]);
                else
                    EscRowHeads.Drop(banHeads[banRowIndex]);
            }
            // Every pooled row gets the same enabled state, whether or not it is shown.
            MenuUiHelpers.SetButtonEnabled(banRows[banRowIndex], liftable);
        }

        if (liftHintElem != null)
            liftHintElem.visibility = visible && !ModerationActions.LocalMay(ModeratorCaps.PersistentBan) && banRecords.Count > 0;

        bool overflow = banRecords.Count > BanRowsCollapsed;
        if (banExpandElem != null)
            banExpandElem.visibility = visible && (overflow || showAllBans);
        if (banExpandBtn != null)
        {
            string expandText = showAllBans ? Loc.T("Show only the last {0}", BanRowsCollapsed) : Loc.T("Show all {0} bans", banRecords.Count);
            banExpandBtn.labelTMP.text = $"<color=#66b2ff>{expandText}</color>";
        }

        if (banEmptyElem != null)
            banEmptyElem.visibility = visible && banRecords.Count == 0;
        if (banRecords.Count == 0)
        {
            // Messages are checked in order: a timed-out request, then a request still waiting,
            // then a truncated list, then an empty readable list, then an unreadable one.
            bool stuck = awaitingBanSync && Time.realtimeSinceStartup - lastBanRequestSentAt >= BanSyncTimeoutSeconds;
            string emptyText = stuck
                ? Loc.T("The host didn't answer - it may be running an older version without this feature.")
                : awaitingBanSync
                    ? Loc.T("Asking the host for its ban list…")
                    : BanListStore.Truncated
                        ? Loc.T("The list couldn't be shown in full this session. Reopen to try again.")
                        : BanListStore.Available ? Loc.T("No persistent bans on this host.")
                              : SemiFunc.IsMasterClient() || HostCapabilities.OwnBanList
                                  ? Loc.T("The host's ban list couldn't be read right now.")
                                  : Loc.T("BanEnforcer isn't installed on the host, so there's no ban list to show.");
            Relabel(banEmptyLabel, $"<color=#6f7d88>{emptyText}</color>");
        }

        // The truncation note covers both a list the store marked incomplete and a list longer
        // than the row pool.
        bool truncated = BanListStore.Truncated || moreThanFit;
        if (banTruncatedElem != null)
            banTruncatedElem.visibility = visible && truncated;
        if (truncated)
        {
            // For a split list, the count shown is the rows displayed when the pool overflows, and
            // otherwise the records held.
            string note = BanListStore.Split
                ? Loc.T("List couldn't be shown in full - showing {0}. Reopen to try again.", moreThanFit ? shown : banRecords.Count)
                : moreThanFit
                    ? Loc.T("List was shortened - showing the {0} most recent of {1}. Close and reopen the panel to see more.", shown, banRecords.Count)
                    : Loc.T("List was shortened - showing the {0} most recent.", banRecords.Count);
            Relabel(banTruncatedLabel, Hint(note));
        }

        if (banStandInElem != null)
            banStandInElem.visibility = visible && LobbyScope.IsStandIn;
        if (banStatusElem != null)
            banStatusElem.visibility = visible && banStatusText.Length > 0;
        int? current = Count;
        // countReported forces the first report even when Count is null, so listeners always get
        // one initial call.
        if (!countReported || current != lastReportedCount)
        {
            countReported = true;
            lastReportedCount = current;
            CountChanged?.Invoke();
        }
    }

    private void ToggleShowAllBans()
    {
        // Expanding past the pool size asks the panel to rebuild, because the pooled rows can't
        // grow after Build.
        if (!showAllBans && banRecords.Count > banRows.Length)
        {
            ModPanel.Rebuild(0, true);
            return;
        }
        showAllBans = !showAllBans;
        Refresh();
    }

    private void OnBanListChanged()
    {
        // Any store change answers the pending request, so the timeout is disarmed and the
        // empty-list text stops saying it is waiting.
        banListRefresher?.DisarmTimeout();
        awaitingBanSync = false;
        heardFromHost = true;

        // A client infers a lift succeeded only if the list is readable and complete and the
        // SteamId is gone; a truncated list can't prove absence.
        if (PendingLiftOpen() && !pendingLiftListed && BanListStore.Available
            && !BanListStore.Truncated
            && !BanListStore.Records.Exists(r => r.SteamId == pendingLiftSteamId))
        {
            SetBanStatus(Loc.T("Lifted {0}'s ban", pendingLiftName));
            pendingLiftListed = true;
        }

        Refresh();
    }

    /// <summary>Shows the host's refusal while a lift request is still pending.</summary>
    private void OnLiftRefused(string text)
    {
        // Refusals that arrive with no pending lift, or after its window, are ignored.
        if (!PendingLiftOpen())
            return;
        ClearPendingLift();
        SetBanStatus(text);
        Refresh();
    }

    /// <summary>
    /// Reports whether a lift is still awaited, and clears it once the window has passed. For
    /// example, a lift sent at 100 s is open at 105.9 s and cleared at 106 s.
    /// </summary>
    private bool PendingLiftOpen()
    {
        if (pendingLiftSteamId == 0)
            return false;
        if (Time.realtimeSinceStartup - pendingLiftSentAt < PendingLiftWindowSeconds)
            return true;
        ClearPendingLift();
        return false;
    }

    private void ClearPendingLift()
    {
        pendingLiftSteamId = 0;
        pendingLiftName = "";
        pendingLiftListed = false;
    }

    private static string Trim(string x) => CaptionWidth.FitRowName(x);

    private static string TrimWide(string x) => CaptionWidth.FitWideRowName(x);

    /// <summary>
    /// Builds a row caption: the ban name, then a small dim line with the lobby scope, the reason
    /// and a date. A reason the mod wrote becomes "by Host" or "by name", and any other stored
    /// reason is shown trimmed.
    /// </summary>
    private static string BanCaption(BanRecord record, bool withHead)
    {
        string name = TrimWide(MenuUiHelpers.SanitizedBanName(record));
        string reasonText;
        if (BanRecordText.TryReadModReason(record.Reason, out bool reasonWasHost, out string reasonName))
        {
            string byName = Trim(MenuUiHelpers.SanitizePlayerName(reasonName));

            reasonText = reasonWasHost ? Loc.T("by Host") : byName.Length > 0 ? Loc.T("by {0}", byName) : "";
        }
        else
        {
            reasonText = Trim(MenuUiHelpers.SanitizePlayerName(record.Reason));
        }

        string? readableCode = ReasonLabels.Label(record.ReasonCode);
        // A readable reason-code label is appended after the reason with a middle dot, or stands
        // alone.
        if (readableCode != null)
            reasonText = reasonText.Length > 0 ? reasonText + " · " + readableCode : readableCode;

        string reasonLine = reasonText.Length > 0 ? reasonText + "  " : "";
        // A default date means unknown and leaves the stamp empty. When an expiry exists, it
        // replaces the creation date.
        string dateStamp = record.CreatedUtc != default ? record.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd") : "";
        if (record.ExpiresUtc != default)
            dateStamp = Loc.T("until {0}", record.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));

        string scope = LobbyScope.IsOverlayBan(record.SteamId) ? Loc.T("This lobby only") + "  " : "";

        // The red dot marks the row only when no head is drawn in its place.
        string dot = withHead ? "" : "<color=#ef5350>●</color> ";
        return $"{dot}{name}  <size=75%><color=#6f7d88>{scope}{reasonLine}{dateStamp}</color></size>";
    }

    /// <summary>Everything the row captions left out, kept for the Lift confirmation.</summary>
    internal static string IdWithDetails(BanRecord record)
    {
        // The result starts with the raw SteamId, followed by up to three dim lines: who banned
        // and when, the reason label and duration, and the lobby scope.
        var lines = new List<string>(3);
        var originBits = new List<string>(2);
        string byName;
        if (BanRecordText.TryReadModReason(record.Reason, out bool reasonWasHost, out string reasonName))
        {
            byName = Trim(MenuUiHelpers.SanitizePlayerName(reasonName));
            if (reasonWasHost)
                originBits.Add(Loc.T("Banned by the host"));
            else if (byName.Length > 0)
                originBits.Add(Loc.T("Banned by {0}", byName));
        }
        else
        {
            string bannerReason = MenuUiHelpers.SanitizePlayerName(record.Reason);
            if (bannerReason.Length > 0)
                originBits.Add(Loc.T("Stored reason: {0}", bannerReason));
        }
        if (record.CreatedUtc != default)
            originBits.Add(Loc.T("Banned on {0}", record.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
        if (originBits.Count > 0)
            lines.Add(string.Join(" · ", originBits));

        var dateBits = new List<string>(2);
        string? reasonLabel = ReasonLabels.Line(record.ReasonCode);
        if (reasonLabel != null)
            dateBits.Add(reasonLabel);
        // A ban with no expiry date is reported as permanent.
        dateBits.Add(record.ExpiresUtc != default
            ? Loc.T("until {0}", record.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))
            : Loc.T("Permanent"));
        lines.Add(string.Join(" · ", dateBits));

        if (LobbyScope.IsOverlayBan(record.SteamId))
            lines.Add(Loc.T("This lobby only"));
        return $"{record.SteamId}\n<size=85%><color=#9aa4ad>{string.Join("\n", lines)}</color></size>";
    }

    internal void Tick()
    {
        // Heads are drawn only while the tab is visible.
        if (!tabVisible)
            return;
        // When the heads setting has flipped since the last Refresh, the captions are rebuilt
        // before any head is drawn.
        if (ModConfig.ShowEscMenuHeads.Value != captionsWithHeads)
            Refresh();
        if (!ModConfig.ShowEscMenuHeads.Value)
        {
            DropHeads();
            return;
        }
        for (int banHeadRowIndex = 0; banHeadRowIndex < banHeads.Length; banHeadRowIndex++)
        {
            var banRowLabelTMP = banRows[banHeadRowIndex] != null ? banRows[banHeadRowIndex].labelTMP : null;
            // Rows past the shown count, past the records, or with no label get no head.
            if (banHeadRowIndex >= banShownCount || banHeadRowIndex >= banRecords.Count || banRowLabelTMP == null)
                continue;
            EscRowHeads.State banHeadState = banHeads[banHeadRowIndex];
            // A head is redrawn only when Due says so, while Follow runs every tick to keep it on
            // the moving label.
            if (EscRowHeads.Due(banHeadState))
                EscRowHeads.Show(banHeadState, banRowLabelTMP, LookFor(banHeadRowIndex, banRecords[banHeadRowIndex].SteamId), HeadRed, JawRed);
            EscRowHeads.Follow(banHeadState, banRowLabelTMP, null);
        }
    }

    /// <summary>The remembered look of the player, cached per row; the stock look when lobby heads are off.</summary>
    private HeadLook LookFor(int i, ulong steamId)
    {
        // The cache key joins the id, the remembered encoded look and the lobby-heads flag, so a
        // change to any of them redecodes the look. An unknown player gives an empty look.
        string id = steamId.ToString();
        bool lobbyHeads = ModConfig.ShowLobbyHeads.Value;
        string encoded = RecentPlayers.Find(id)?.Look ?? "";
        string key = id + "\n" + encoded + "\n" + lobbyHeads;
        if (key != headKey[i])
        {
            headKey[i] = key;
            headLook[i] = lobbyHeads ? RecentText.DrawnLook(encoded, id) : HeadLook.Stock;
        }
        return headLook[i];
    }

    private void DropHeads()
    {
        for (int banHeadDropIndex = 0; banHeadDropIndex < banHeads.Length; banHeadDropIndex++)
            EscRowHeads.Drop(banHeads[banHeadDropIndex]);
    }

    /// <summary>
    /// Clicks on rows beyond the current list are ignored, and so are clicks when lifting isn't
    /// allowed at this moment.
    /// </summary>
    private void OnBanClicked(int slot)
    {
        if (slot < 0 || slot >= banRecords.Count)
            return;
        if (!CanLiftBans)
            return;

        BanRecord record = banRecords[slot];
        string name = MenuUiHelpers.SanitizedBanName(record);
        MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Lift ban"), ConfirmHeaderColor,
            Loc.T("Lift the persistent ban on {0}?\n{1}\nOnly this host's list is affected.", name, IdWithDetails(record)),
            () => DoLiftBan(record, name), null,
            Loc.T("Lift"), Loc.T("Keep"));
    }

    /// <summary>
    /// Clients need only the permission, while a host also needs its ban list to be readable.
    /// </summary>
    private bool CanLiftBans => ModerationActions.LocalMay(ModeratorCaps.PersistentBan)
        && (!SemiFunc.IsMasterClient() || Bans.ListAvailable);

    private void DoLiftBan(BanRecord record, string name)
    {
        // A host lifts directly and, on success, sends the new list to every moderator; on failure
        // it only shows the status.
        if (SemiFunc.IsMasterClient())
        {
            if (ModerationActions.LiftBanAsHost(record.SteamId, name))
            {
                SetBanStatus(Loc.T("Lifted {0}'s ban", name));
                BanSync.SendListToAllModerators();
            }
            else
            {
                SetBanStatus(Loc.T("Could not lift {0}'s ban", name));
                Refresh();
            }
            return;
        }

        // Clients may send one lift request every two seconds, shared across panels through the
        // static timestamp.
        float now = Time.realtimeSinceStartup;
        if (now - lastBanLiftSentAt < SendCooldownSeconds)
        {
            SetBanStatus(Loc.T("Please wait a moment before lifting another ban."));
            Refresh();
            return;
        }

        // If the send fails, no pending lift is kept, so a later list change can't be mistaken for
        // this lift.
        if (!CommandSender.Send("BanLift", [record.SteamId.ToString()], ReceiverGroup.MasterClient))
        {
            ClearPendingLift();
            SetBanStatus(Loc.T("Could not lift {0}'s ban", name));
            Refresh();
            return;
        }

        // The cooldown starts only after a send succeeds. The outcome then arrives through
        // OnBanListChanged or OnLiftRefused within six seconds.
        lastBanLiftSentAt = now;
        pendingLiftSteamId = record.SteamId;
        pendingLiftName = name;
        pendingLiftSentAt = now;
        pendingLiftListed = false;
        SetBanStatus(Loc.T("Requested a lift for {0}", name));
        Refresh();
    }

    /// <summary>
    /// Each loop copies the index into slot, so every button's closure reports its own row.
    /// rows[slot] is filled inside the scroll-view callback, and a slot the callback didn't fill
    /// leaves its scroll element null.
    /// </summary>
    private (KitButton[] rows, KitScrollRow[] elems) BuildRowPool(int count, Action<int> onClick, Action<int>? afterRow = null)
    {
        var rows = new KitButton[count];
        var elems = new KitScrollRow[count];
        for (int i = 0; i < count; i++)
        {
            int slot = i;
            page.AddElementToScrollView(sv =>
            {
                var kit = MenuKit.CreateREPOButton("", () => onClick(slot), sv, Vector2.zero);
                kit.labelTMP.richText = true;
                kit.labelTMP.enableAutoSizing = false;
                kit.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(kit, new Vector2(page.contentWidth, 24f));
                rows[slot] = kit;
                return kit.rectTransform;
            }, 0f, 2f);
            elems[i] = rows[i] != null ? rows[i].GetComponent<KitScrollRow>() : null!;
            afterRow?.Invoke(slot);
        }
        return (rows, elems);
    }

    /// <summary>
    /// Caption for a wrapping read-only line.
    /// </summary>
    private KitLabel MakeLabel(string richText)
    {
        // The label is captured from the scroll-view callback, so the result is null if that
        // callback didn't run.
        KitLabel? made = null;
        page.AddElementToScrollView(sv =>
        {
            var kit = MenuKit.CreateREPOLabel(richText, sv, Vector2.zero);
            kit.labelTMP.richText = true;
            kit.labelTMP.fontSize = 14f;
            MenuUiHelpers.SizeWrappedLabel(kit, richText, page.contentWidth);
            made = kit;
            return kit.rectTransform;
        }, 0f, 6f);
        return made!;
    }

    private static string Hint(string text) => $"<size=75%><color=#6f7d88>{text}</color></size>";

    private static KitScrollRow ElemOf(KitLabel label) => label != null ? label.GetComponent<KitScrollRow>() : null!;

    /// <summary>
    /// Resizes after changing the text, so a wrapped label's height matches the new line count.
    /// </summary>
    private void Relabel(KitLabel label, string text)
    {
        if (label == null)
            return;
        label.labelTMP.text = text;
        MenuUiHelpers.SizeWrappedLabel(label, text, page.contentWidth);
    }

    private void SetBanStatus(string text)
    {
        banStatusText = text;
        // An empty text clears the label, and Refresh hides its row because banStatusText is
        // empty.
        Relabel(banStatus, text.Length == 0 ? "" : $"<size=75%><color=#ffa726>{text}</color></size>");
    }
}

/// <summary>
/// Relays ban-list changes, lift refusals and the sync timeout to the bans tab.
/// </summary>
internal sealed class BanListRefresher : MonoBehaviour
{
    /// <summary>
    /// Set by the owning controller after AddComponent, and invoked only when non-null.
    /// </summary>
    internal Action? OnChanged;
    internal Action? OnTimeout;
    internal Action<string>? OnLiftRefused;

    /// <summary>
    /// Null means no timeout is armed. timeoutFired keeps the timeout to one call until ArmTimeout
    /// runs again.
    /// </summary>
    private float? timeoutDeadline;
    private bool timeoutFired;

    private void OnEnable()
    {
        // Subscriptions follow the enabled state, so a disabled or destroyed page stops receiving
        // store and refusal events.
        BanListStore.Changed += HandleChanged;
        ModRequestRefusedCommand.BanLiftRefused += HandleLiftRefused;
    }

    private void OnDisable()
    {
        BanListStore.Changed -= HandleChanged;
        ModRequestRefusedCommand.BanLiftRefused -= HandleLiftRefused;
    }

    private void HandleChanged() => OnChanged?.Invoke();

    private void HandleLiftRefused(string text) => OnLiftRefused?.Invoke(text);

    internal void ArmTimeout(float deadlineRealtime)
    {
        timeoutDeadline = deadlineRealtime;
        timeoutFired = false;
    }

    internal void DisarmTimeout() => timeoutDeadline = null;

    private void Update()
    {
        // The deadline is polled each frame against real time, so a paused game clock doesn't hold
        // it back.
        if (timeoutFired || timeoutDeadline == null)
            return;
        if (Time.realtimeSinceStartup < timeoutDeadline.Value)
            return;
        timeoutFired = true;
        OnTimeout?.Invoke();
    }
}
