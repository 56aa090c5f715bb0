/*
 * Builds and refreshes the Access tab of the mod panel. The host gets sections for promoted
 * moderators and protected players, and every player gets held grants and the host's persistent
 * ban list. Build creates a fixed pool of rows per section once, sized from the entries present at
 * that moment plus headroom; Refresh then only rewrites captions and toggles visibility, so a list
 * that outgrows its pool is logged and needs a reopen. SetTabVisible shows or hides the tab and,
 * on show, pulls a fresh ban list, read directly on the host and requested over the network on a
 * client. Components added to the page call back into Refresh or the ban-list handlers, and
 * CountChanged reports the tab's count.
 */
namespace SharePermissions.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SharePermissions.Core;
    using SharePermissions.Net;
    using SharePermissions.Players;
    using SharePermissions.UI.Kit;
    using TMPro;
    using UnityEngine;

    internal sealed partial class TokensPanelController
    {
        /// <summary>
        /// Spare rows built beyond the entries present at build time, so entries added while the
        /// panel stays open still get a row; for example, 3 grants give a pool of 11 rows.
        /// </summary>
        private const int RowHeadroom = 8;
        /// <summary>
        /// Ban rows shown before "Show all" is pressed; lists of this size or smaller always show
        /// in full and reset the expanded state.
        /// </summary>
        private const int BanRowsCollapsed = 10;
        /// <summary>
        /// Number of leading token characters Prefix shows before the ellipsis.
        /// </summary>
        private const int TokenPrefix = 12;
        /// <summary>
        /// Seconds a client waits for the host's ban list before the empty-list text switches to
        /// the no-answer message.
        /// </summary>
        private const float BanSyncTimeoutSeconds = 6f;

        /// <summary>
        /// Static so the send throttles survive a panel rebuild, which creates a new controller;
        /// both start at negative infinity so the first request is never throttled.
        /// </summary>
        private static float lastBanRequestSentAt = float.NegativeInfinity;
        private static float lastBanLiftSentAt = float.NegativeInfinity;

        // Called when the mod panel starts opening, so the next Ban open is not
        // refused with "Please wait a few seconds" for requests that are long over
        internal static void ResetSendCooldown()
        {
            lastBanRequestSentAt = float.NegativeInfinity;
            lastBanLiftSentAt = float.NegativeInfinity;
        }

        /// <summary>
        /// The popup page every row and label of this tab is added to; refresher components are
        /// attached to its GameObject.
        /// </summary>
        private readonly KitPopupPage page;
        /// <summary>
        /// Captured once in Build, because the host-only rows exist only if the tab was built on
        /// the host; Refresh checks this instead of the live host status before touching them.
        /// </summary>
        private bool builtAsHost;

        private KitScrollRow issuedEmptyElem;
        private KitScrollRow heldEmptyElem;
        private KitLabel issuedHeader;
        private KitScrollRow issuedHeaderElem;
        private KitLabel heldHeader;
        private KitScrollRow heldHeaderElem;
        private KitScrollRow legacyHintElem;
        private KitLabel issuedStatus;
        private KitScrollRow issuedStatusElem;
        private KitLabel heldStatus;
        private KitScrollRow heldStatusElem;

        private KitLabel protectedHeader;
        private KitScrollRow protectedHeaderElem;
        private KitScrollRow protectedEmptyElem;
        private KitLabel protectedStatus;
        private KitScrollRow protectedStatusElem;
        /// <summary>
        /// Protected rows shown before the expand button is used.
        /// </summary>
        private const int ProtectedRowsCollapsed = 10;
        private KitButton protectedExpandBtn;
        private KitScrollRow protectedExpandElem;
        /// <summary>
        /// Whether every built protected row may show; Refresh resets it when the list has no more
        /// than ProtectedRowsCollapsed entries.
        /// </summary>
        private bool showAllProtected;

        // Empty-ban-list explanation label
        private KitLabel banEmptyLabel;
        private KitScrollRow banEmptyElem;

        // Banned-players (host's persistent ban list)
        private KitLabel banHeader;
        private KitScrollRow banHeaderElem;
        private KitScrollRow liftHintElem;
        private KitLabel banTruncatedLabel;
        private KitScrollRow banTruncatedElem;
        private KitLabel banStatus;
        private KitScrollRow banStatusElem;
        private KitButton banExpandBtn;
        private KitScrollRow banExpandElem;

        private KitButton reviewBtn;
        private KitScrollRow reviewElem;
        /// <summary>
        /// Days without being seen after which a grant counts as unused; the activity block reuses
        /// it as its month window.
        /// </summary>
        private const int UnusedDays = 30;

        /// <summary>
        /// Number of newest activity lines listed on a moderator's access page.
        /// </summary>
        private const int ActivityLatestLines = 3;

        /// <summary>
        /// Whether the ban list uses every built row instead of the collapsed count; Build seeds it
        /// from its argument when a rebuild asks for the expanded view.
        /// </summary>
        private bool showAllBans;

        // True while a client waits for the host's ban list to arrive
        private bool awaitingBanSync;

        // Listens for ban list changes on this page's GameObject while the panel is open
        private BanListRefresher banListRefresher;

        // The ban a lift was sent for
        private ulong pendingLiftSteamId;
        /// <summary>
        /// Time of the lift request; PendingLiftOpen measures the answer window from here.
        /// </summary>
        private float pendingLiftSentAt;
        /// <summary>
        /// Set once a received list confirms the lift, so the success status is written only once
        /// per request.
        /// </summary>
        private bool pendingLiftListed;
        private const float PendingLiftWindowSeconds = 6f;

        /// <summary>
        /// Issued grants on the host, held grants on a client, as counted by the last Refresh.
        /// </summary>
        internal int TabCount { get; private set; }
        /// <summary>
        /// Raised only when TabCount differs from the last reported value.
        /// </summary>
        internal Action CountChanged;

        /// <summary>
        /// Hint labels whose text never changes; SetTabVisible toggles them directly because
        /// Refresh does not touch them.
        /// </summary>
        private readonly List<KitScrollRow> staticElems = new List<KitScrollRow>();
        /// <summary>
        /// SteamIDs of the players in the current Photon room, rebuilt by RebuildPresence before
        /// each use.
        /// </summary>
        private readonly HashSet<string> presentSteamIds = new HashSet<string>();
        private bool tabVisible = true;
        /// <summary>
        /// Issued and held lists in the order last shown; a clicked slot index points into these,
        /// so they must match the row captions.
        /// </summary>
        private List<IssuedToken> issued = new List<IssuedToken>();
        private List<HeldToken> held = new List<HeldToken>();
        /// <summary>
        /// Parallel arrays: index i of the rows, their scroll elements, caption labels and caption
        /// elements all belong to the same slot.
        /// </summary>
        private KitButton[] issuedRows = Array.Empty<KitButton>();
        private KitScrollRow[] issuedElems = Array.Empty<KitScrollRow>();
        private KitLabel[] issuedCapsLabels = Array.Empty<KitLabel>();
        private KitScrollRow[] issuedCapsElems = Array.Empty<KitScrollRow>();
        private KitButton[] heldRows = Array.Empty<KitButton>();
        private KitScrollRow[] heldElems = Array.Empty<KitScrollRow>();
        private KitLabel[] heldCapsLabels = Array.Empty<KitLabel>();
        private KitScrollRow[] heldCapsElems = Array.Empty<KitScrollRow>();
        private string issuedStatusText = "";
        private string heldStatusText = "";
        private List<string> protectedIds = new List<string>();
        private KitButton[] protectedRows = Array.Empty<KitButton>();
        private KitScrollRow[] protectedElems = Array.Empty<KitScrollRow>();
        private string protectedStatusText = "";
        /// <summary>
        /// First sanitized nickname seen for each present SteamID.
        /// </summary>
        private readonly Dictionary<string, string> presentNames = new Dictionary<string, string>();
        private List<BanRecord> banRecords = new List<BanRecord>();
        private KitButton[] banRows = Array.Empty<KitButton>();
        private KitScrollRow[] banElems = Array.Empty<KitScrollRow>();
        private string banStatusText = "";
        private string pendingLiftName = "";
        /// <summary>
        /// Starts at -1 so the first Refresh always raises CountChanged, since a real count is
        /// never negative.
        /// </summary>
        private int lastReportedCount = -1;

        internal TokensPanelController(KitPopupPage page)
        {
            this.page = page;
        }

        // Creates every element of this tab once; Refresh only changes their
        // text and visibility
        internal void Build(bool expandBans = false)
        {
            // Decides once which sections this build contains.
            builtAsHost = SemiFunc.IsMasterClient();

            if (builtAsHost)
            {
                issuedHeader = MakeLabel("<size=115%>" + Loc.T("Moderators you've promoted") + "</size>");
                issuedHeaderElem = ElemOf(issuedHeader);
                // The hint goes into staticElems, so only SetTabVisible shows or hides it.
                AddStaticLabel(Hint(Loc.T("Click a row to see or change access.")));
                page.AddElementToScrollView((Transform sv) =>
                {
                    reviewBtn = MenuKit.CreateREPOButton("", OpenReviewUnused, sv);
                    reviewBtn.labelTMP.richText = true;
                    reviewBtn.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(reviewBtn, new Vector2(250f, 24f));
                    return reviewBtn.rectTransform;
                }, 0f, 2f);
                // Null if the button builder did not run; Refresh null-checks it before use.
                reviewElem = reviewBtn != null ? reviewBtn.GetComponent<KitScrollRow>() : null;
                // Read here only to size the pool; Refresh reloads and reorders the list each
                // time.
                issued = PromotedTokenStore.Entries();
                // Pool size is the grant count plus RowHeadroom; 5 grants give 13 slots, each with
                // a row and a caption label under it.
                int issuedPool = issued.Count + RowHeadroom;
                issuedCapsLabels = new KitLabel[issuedPool];
                issuedCapsElems = new KitScrollRow[issuedPool];
                (issuedRows, issuedElems) = BuildRowPool(issuedPool, OnIssuedClicked, delegate (int slot)
                {
                    issuedCapsLabels[slot] = MakeLabel("");
                    issuedCapsElems[slot] = ElemOf(issuedCapsLabels[slot]);
                });
                issuedEmptyElem = ElemOf(MakeLabel("<color=#6f7d88>" + Loc.T("No access given yet. Promote a player from the Members tab.") + "</color>"));
                legacyHintElem = ElemOf(MakeLabel(Hint(Loc.T("Unnamed rows came from an older version."))));
                issuedStatus = MakeLabel("");
                issuedStatusElem = ElemOf(issuedStatus);

                protectedHeader = MakeLabel("<size=115%>" + Loc.T("Protected players") + "</size>");
                protectedHeaderElem = ElemOf(protectedHeader);
                AddStaticLabel(Hint(Loc.T("Moderators can't kick or ban these players. Click a row to remove the protection.")));
                // As with grants, the current count sizes the protected pool.
                protectedIds = ProtectedPlayers.ConfiguredIds();
                (protectedRows, protectedElems) = BuildRowPool(protectedIds.Count + RowHeadroom, OnProtectedClicked);
                page.AddElementToScrollView((Transform sv) =>
                {
                    protectedExpandBtn = MenuKit.CreateREPOButton("", ToggleShowAllProtected, sv);
                    protectedExpandBtn.labelTMP.richText = true;
                    protectedExpandBtn.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(protectedExpandBtn, new Vector2(250f, 24f));
                    return protectedExpandBtn.rectTransform;
                }, 0f, 2f);
                protectedExpandElem = protectedExpandBtn != null ? protectedExpandBtn.GetComponent<KitScrollRow>() : null;
                protectedEmptyElem = ElemOf(MakeLabel("<color=#6f7d88>" + Loc.T("Nobody is protected. Protect a player from the Members tab.") + "</color>"));
                protectedStatus = MakeLabel("");
                protectedStatusElem = ElemOf(protectedStatus);

                // Once per steam id, so no idle resolve spam
                page.gameObject.AddComponent<SteamNameWatcher>().OnNames = Refresh;
            }

            // Held grants and the ban list are built for host and client alike.
            heldHeader = MakeLabel("<size=115%>" + Loc.T("Hosts who gave you access") + "</size>");
            heldHeaderElem = ElemOf(heldHeader);
            AddStaticLabel(Hint(Loc.T("Offered when you join their lobby.")));
            held = ClientTokenStore.Entries();
            int heldPool = held.Count + RowHeadroom;
            heldCapsLabels = new KitLabel[heldPool];
            heldCapsElems = new KitScrollRow[heldPool];
            (heldRows, heldElems) = BuildRowPool(heldPool, OnHeldClicked, delegate (int slot)
            {
                heldCapsLabels[slot] = MakeLabel("");
                heldCapsElems[slot] = ElemOf(heldCapsLabels[slot]);
            });
            heldEmptyElem = ElemOf(MakeLabel("<color=#6f7d88>" + Loc.T("No access yet. A host gives you access when they promote you.") + "</color>"));
            heldStatus = MakeLabel("");
            heldStatusElem = ElemOf(heldStatus);

            banHeader = MakeLabel("<size=115%>" + Loc.T("Banned players") + "</size>");
            banHeaderElem = ElemOf(banHeader);
            // Static hint, toggled only by SetTabVisible.
            AddStaticLabel(Hint(Loc.T("This host's list. A lift affects only this host.")));
            // Shown on every copy: the host is who decides whether the lift is
            // allowed, and their BanEnforcer version may not know the command
            liftHintElem = ElemOf(MakeLabel(Hint(Loc.T("Lifting needs the persistent-ban permission."))));
            banRecords = BanListStore.Records;
            // The host counts the live ban list, a client the last synced records; the pool holds
            // at least BanRowsCollapsed plus headroom, so 3 bans give 18 rows and 25 bans give 33.
            int banMax = Mathf.Max(BanRowsCollapsed, builtAsHost ? Bans.Snapshot().Count : banRecords.Count) + RowHeadroom;
            (banRows, banElems) = BuildRowPool(banMax, OnBanClicked);
            page.AddElementToScrollView((Transform sv) =>
            {
                banExpandBtn = MenuKit.CreateREPOButton("", ToggleShowAllBans, sv);
                banExpandBtn.labelTMP.richText = true;
                banExpandBtn.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(banExpandBtn, new Vector2(250f, 24f));
                return banExpandBtn.rectTransform;
            }, 0f, 2f);
            banExpandElem = banExpandBtn != null ? banExpandBtn.GetComponent<KitScrollRow>() : null;
            banEmptyLabel = MakeLabel("");
            banEmptyElem = ElemOf(banEmptyLabel);
            banTruncatedLabel = MakeLabel("");
            banTruncatedElem = ElemOf(banTruncatedLabel);
            banStatus = MakeLabel("");
            banStatusElem = ElemOf(banStatus);
            // The refresher tells the tab when a ban list arrives, when the sync wait times out
            // and when a lift is refused.
            banListRefresher = page.gameObject.AddComponent<BanListRefresher>();
            banListRefresher.OnChanged = OnBanListChanged;
            banListRefresher.OnTimeout = Refresh;
            banListRefresher.OnLiftRefused = OnLiftRefused;
            // Refreshes whenever the local player's caps change, which also updates the held rows'
            // permission lines.
            page.gameObject.AddComponent<LocalCapsRefresher>().OnChanged = Refresh;

            // Set before the first Refresh so a rebuild started by ToggleShowAllBans opens already
            // expanded.
            showAllBans = expandBans;

            // Fills every caption and sets visibility, so the built elements are never shown
            // blank.
            Refresh();
        }

        internal void SetTabVisible(bool visible)
        {
            // Dynamic elements read this in Refresh; the static hints are toggled right here.
            tabVisible = visible;
            foreach (KitScrollRow static_ in staticElems)
            {
                if (static_ != null) { static_.visibility = visible; }
            }
            // Each time the tab appears, old status lines and any pending lift are dropped and the
            // ban list is reloaded.
            if (visible)
            {
                SetIssuedStatus("");
                SetProtectedStatus("");
                SetHeldStatus("");
                SetBanStatus("");
                ClearPendingLift();
                // Checks the live host status, not builtAsHost, because the ban source depends on
                // who is host now.
                if (SemiFunc.IsMasterClient())
                {
                    bool available;
                    bool truncated;
                    List<BanRecord> fresh = Bans.Snapshot(out available, out truncated);
                    // The host reads its own list directly, so no request or timeout is needed.
                    BanListStore.Replace(fresh, available && !truncated, available);
                }
                else if (!awaitingBanSync && Time.realtimeSinceStartup - lastBanRequestSentAt >= 2f)
                {
                    // Stays set until a list arrives through OnBanListChanged; Refresh uses it for
                    // the "asking" and "didn't answer" texts.
                    awaitingBanSync = true;
                    lastBanRequestSentAt = Time.realtimeSinceStartup;
                    // The refresher's timeout calls Refresh at the deadline so the no-answer text
                    // can appear without further input.
                    banListRefresher?.ArmTimeout(lastBanRequestSentAt + BanSyncTimeoutSeconds);
                    BanSync.RequestFromHost();
                }
            }
            // Applies the new visibility to every element, including when hiding.
            Refresh();
        }

        private void Refresh()
        {
            // Presence must be current before the lists are ordered and captioned.
            RebuildPresence();
            // Null until the host's SteamID resolves, which keeps any held row from being treated
            // as this lobby's.
            string hostSteamId = CurrentHostSteamId();

            if (builtAsHost)
            {
                // People in the lobby first, so the rows you act on are visible
                issued = PromotedTokenStore.Entries()
                    .OrderByDescending(t => t.SteamId.Length > 0 && presentSteamIds.Contains(t.SteamId))
                    .ToList();
                // Rows exist only for the pool built in Build; entries past it are simply not
                // shown.
                if (issued.Count > issuedRows.Length)
                {
                    Plugin.Logger.LogWarning($"Access tab: {issued.Count} issued grants exceed {issuedRows.Length} rows; reopen the panel to see all");
                }
                // Walks the whole pool so slots past the list end are hidden rather than left with
                // stale captions.
                for (int i = 0; i < issuedRows.Length; i++)
                {
                    bool used = i < issued.Count;
                    if (issuedElems[i] != null) { issuedElems[i].visibility = tabVisible && used; }
                    if (used && issuedRows[i] != null)
                    {
                        issuedRows[i].labelTMP.text = IssuedCaption(issued[i]);
                    }
                    if (used)
                    {
                        // Relabel null-guards the label, so a slot whose label was never built is
                        // skipped.
                        Relabel(issuedCapsLabels[i], SeenAndPermissionLine(issued[i]));
                    }
                    if (issuedCapsElems[i] != null) { issuedCapsElems[i].visibility = tabVisible && used; }
                }
                if (issuedEmptyElem != null)
                {
                    issuedEmptyElem.visibility = tabVisible && issued.Count == 0;
                }
                if (legacyHintElem != null)
                {
                    // Shown as soon as one grant has an empty name, the case where IssuedCaption
                    // writes "(unnamed)".
                    legacyHintElem.visibility = tabVisible && issued.Any(t => t.Name.Length == 0);
                }
                if (issuedStatusElem != null)
                {
                    issuedStatusElem.visibility = tabVisible && issuedStatusText.Length > 0;
                }
                if (issuedHeaderElem != null) { issuedHeaderElem.visibility = tabVisible; }
                Relabel(issuedHeader, "<size=115%>" + Loc.T("Moderators you've promoted") + "</size>  <color=#6f7d88>" + ModStyle.CountBadge(issued.Count) + "</color>");

                // Grants unseen for UnusedDays or more, or with no last-seen record; the button
                // appears only when there is at least one.
                int reviewCandidates = issued.Count(IsReviewCandidate);
                if (reviewElem != null) { reviewElem.visibility = tabVisible && reviewCandidates > 0; }
                if (reviewBtn != null && reviewCandidates > 0)
                {
                    reviewBtn.labelTMP.text = "<color=#66b2ff>" + Loc.T("Review unused access ({0})", reviewCandidates) + "</color>";
                }

                // Present players first, then by shown name ignoring case, then by SteamID so
                // equal names keep a fixed order.
                protectedIds = ProtectedPlayers.ConfiguredIds()
                    .OrderByDescending(id => presentSteamIds.Contains(id))
                    .ThenBy(ProtectedName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(id => id, StringComparer.Ordinal)
                    .ToList();
                if (protectedIds.Count > protectedRows.Length)
                {
                    Plugin.Logger.LogWarning($"Access tab: {protectedIds.Count} protected players exceed {protectedRows.Length} rows; reopen the panel to see all");
                }
                // With 10 or fewer protected players there is nothing to expand, so the expanded
                // state is dropped.
                if (protectedIds.Count <= ProtectedRowsCollapsed) { showAllProtected = false; }
                // Example: 14 protected players collapsed show min(14, 10) = 10; expanded with 18
                // rows built they show 14.
                int protectedVisible = Math.Min(protectedIds.Count, showAllProtected ? protectedRows.Length : Math.Min(ProtectedRowsCollapsed, protectedRows.Length));
                for (int i = 0; i < protectedRows.Length; i++)
                {
                    bool used = i < protectedVisible;
                    if (protectedElems[i] != null) { protectedElems[i].visibility = tabVisible && used; }
                    if (!used || protectedRows[i] == null) { continue; }
                    string steamId = protectedIds[i];
                    protectedRows[i].labelTMP.text = ProtectedCaption(steamId);
                    // ProtectedName returns the bare SteamID when no name is known, so a lookup is
                    // started; the name watcher added in Build calls Refresh when names arrive.
                    if (ProtectedName(steamId) == steamId)
                    {
                        KnownNames.RequestSteamName(steamId);
                    }
                }
                if (protectedExpandElem != null)
                {
                    // Also kept while expanded, so "Show fewer" stays reachable.
                    protectedExpandElem.visibility = tabVisible && (protectedIds.Count > ProtectedRowsCollapsed || showAllProtected);
                }
                if (protectedExpandBtn != null)
                {
                    string btnText = showAllProtected ? Loc.T("Show fewer") : Loc.T("Show all protected players ({0})", protectedIds.Count);
                    protectedExpandBtn.labelTMP.text = "<color=#66b2ff>" + btnText + "</color>";
                }
                if (protectedEmptyElem != null)
                {
                    protectedEmptyElem.visibility = tabVisible && protectedIds.Count == 0;
                }
                if (protectedStatusElem != null)
                {
                    protectedStatusElem.visibility = tabVisible && protectedStatusText.Length > 0;
                }
                if (protectedHeaderElem != null) { protectedHeaderElem.visibility = tabVisible; }
                Relabel(protectedHeader, "<size=115%>" + Loc.T("Protected players") + "</size>  <color=#6f7d88>" + ModStyle.CountBadge(protectedIds.Count) + "</color>");
            }

            // Yours for this lobby first, then the rest
            held = ClientTokenStore.Entries()
                .OrderByDescending(t => hostSteamId != null && t.HostSteamId == hostSteamId)
                .ToList();
            // Held rows use the same fixed-pool approach as issued rows.
            if (held.Count > heldRows.Length)
            {
                Plugin.Logger.LogWarning($"Access tab: {held.Count} held grants exceed {heldRows.Length} rows; reopen the panel to see all");
            }
            for (int i = 0; i < heldRows.Length; i++)
            {
                bool used = i < held.Count;
                if (heldElems[i] != null) { heldElems[i].visibility = tabVisible && used; }
                if (used && heldRows[i] != null)
                {
                    heldRows[i].labelTMP.text = HeldCaption(held[i], hostSteamId);
                }
                // The permission line appears only under the row for this lobby's host, and only
                // once caps are known and the local player is a moderator here.
                bool showDetail = tabVisible && used && LocalCaps.Told && ModerationActions.LocalIsModerator
                                  && hostSteamId != null && held[i].HostSteamId == hostSteamId;
                if (showDetail)
                {
                    Relabel(heldCapsLabels[i], PermissionLine(LocalCaps.Current));
                }
                if (heldCapsElems[i] != null) { heldCapsElems[i].visibility = showDetail; }
            }
            if (heldEmptyElem != null)
            {
                heldEmptyElem.visibility = tabVisible && held.Count == 0;
            }
            if (heldStatusElem != null)
            {
                heldStatusElem.visibility = tabVisible && heldStatusText.Length > 0;
            }
            if (heldHeaderElem != null) { heldHeaderElem.visibility = tabVisible; }
            Relabel(heldHeader, "<size=115%>" + Loc.T("Hosts who gave you access") + "</size>  <color=#6f7d88>" + ModStyle.CountBadge(held.Count) + "</color>");

            banRecords = BanListStore.Records;
            // A list short enough to fit collapsed drops the expanded state.
            if (banRecords.Count <= BanRowsCollapsed) { showAllBans = false; }
            // Rows allowed to show: all built rows when expanded, otherwise at most
            // BanRowsCollapsed.
            int shownBanRowCount = showAllBans ? banRows.Length : Math.Min(BanRowsCollapsed, banRows.Length);
            int visibleBans = Math.Min(banRecords.Count, shownBanRowCount);

            // Too few rows to hold the full list - say so instead of cutting
            // it off silently
            bool clippedByRows = visibleBans < banRecords.Count && visibleBans >= banRows.Length;
            if (clippedByRows)
            {
                Plugin.Logger.LogWarning($"Access tab: {banRecords.Count} bans exceed {banRows.Length} rows; reopen the panel to see all");
            }
            // Read once so every row gets the same enabled state in this pass.
            bool liftAvailable = CanLiftBans;
            for (int i = 0; i < banRows.Length; i++)
            {
                bool used = i < visibleBans;
                if (banElems[i] != null) { banElems[i].visibility = tabVisible && used; }
                if (used && banRows[i] != null)
                {
                    banRows[i].labelTMP.text = BanCaption(banRecords[i]);
                }
                // Applied to every slot, hidden ones included, so a row that later becomes visible
                // already has the right state.
                MenuUiHelpers.SetButtonEnabled(banRows[i], liftAvailable);
            }
            if (liftHintElem != null)
            {
                liftHintElem.visibility = tabVisible && !ModerationActions.LocalMay(ModeratorCaps.PersistentBan) && banRecords.Count > 0;
            }
            // The expand button is needed only when the list exceeds the collapsed size, or to
            // collapse an expanded view.
            bool moreBans = banRecords.Count > BanRowsCollapsed;
            if (banExpandElem != null)
            {
                banExpandElem.visibility = tabVisible && (moreBans || showAllBans);
            }
            if (banExpandBtn != null)
            {
                string show = showAllBans ? Loc.T("Show only the last {0}", BanRowsCollapsed) : Loc.T("Show all {0} bans", banRecords.Count);
                banExpandBtn.labelTMP.text = "<color=#66b2ff>" + show + "</color>";
            }

            if (banEmptyElem != null)
            {
                banEmptyElem.visibility = tabVisible && banRecords.Count == 0;
            }
            // Says why the list is empty instead of implying there are no bans
            if (banRecords.Count == 0)
            {
                // Needs both a pending request and 6 seconds elapsed since it was sent.
                bool timedOut = awaitingBanSync && Time.realtimeSinceStartup - lastBanRequestSentAt >= BanSyncTimeoutSeconds;
                // Checked in order: timeout, waiting, truncated store, available but empty, then
                // unavailable, whose text depends on whether this is the host or the host reports
                // its own ban list.
                string empty = timedOut
                    ? Loc.T("The host didn't answer - it may be running an older version without this feature.")
                    : awaitingBanSync ? Loc.T("Asking the host for its ban list…")
                    : BanListStore.Truncated ? Loc.T("The list couldn't be shown in full this session. Reopen to try again.")
                    : BanListStore.Available ? Loc.T("No persistent bans on this host.")
                    : SemiFunc.IsMasterClient() || HostCapabilities.OwnBanList
                        ? Loc.T("The host's ban list couldn't be read right now.")
                        : Loc.T("BanEnforcer isn't installed on the host, so there's no ban list to show.");
                Relabel(banEmptyLabel, "<color=#6f7d88>" + empty + "</color>");
            }
            // A truncated store and a pool too small both show the shortened-list note.
            bool showingTruncation = BanListStore.Truncated || clippedByRows;
            if (banTruncatedElem != null) { banTruncatedElem.visibility = tabVisible && showingTruncation; }
            if (showingTruncation)
            {
                // With Split set the count shown is the visible rows when clipped by the pool,
                // else the whole record count; otherwise the clipped case names both shown and
                // total counts.
                string why = BanListStore.Split
                    ? Loc.T("List couldn't be shown in full - showing {0}. Reopen to try again.",
                            clippedByRows ? shownBanRowCount : banRecords.Count)
                    : clippedByRows
                        ? Loc.T("List was shortened - showing the {0} most recent of {1}. Close and reopen the panel to see more.", visibleBans, banRecords.Count)
                        : Loc.T("List was shortened - showing the {0} most recent.", banRecords.Count);
                Relabel(banTruncatedLabel, Hint(why));
            }
            if (banStatusElem != null)
            {
                banStatusElem.visibility = tabVisible && banStatusText.Length > 0;
            }
            if (banHeaderElem != null) { banHeaderElem.visibility = tabVisible; }
            Relabel(banHeader, "<size=115%>" + Loc.T("Banned players") + "</size>  <color=#6f7d88>" + ModStyle.CountBadge(banRecords.Count) + "</color>");

            // The host's tab count is its issued grants, a client's its held grants.
            int count = builtAsHost ? issued.Count : held.Count;
            TabCount = count;

            if (count != lastReportedCount)
            {
                lastReportedCount = count;
                CountChanged?.Invoke();
            }
        }

        private void ToggleShowAllProtected()
        {
            // No rebuild here, so expanding can show at most the protected rows built in Build.
            showAllProtected = !showAllProtected;
            Refresh();
        }

        // The shown rows are fixed at build time, so growing the list means
        // rebuilding the panel to add the missing rows. Bounded: one rebuild at
        // most, and each later toggle is free once the rows exist.
        private void ToggleShowAllBans()
        {
            // Rebuilds only when expanding and the records outnumber the built rows; collapsing,
            // or expanding within the pool, just refreshes.
            if (!showAllBans && banRecords.Count > banRows.Length)
            {
                ModPanel.Rebuild(2, expandBans: true);
                return;
            }
            showAllBans = !showAllBans;
            Refresh();
        }
    }
}
