using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    // The Access tab, and everything about access given or held.
    internal sealed class TokensPanelController
    {
        // Spare rows built past the current count, so a few new entries show without
        // reopening the panel.
        private const int RowHeadroom = 8;

        internal TokensPanelController(KitPopupPage page)
        {
            this.page = page;
        }
        private readonly KitPopupPage page;
        // The Access card counts moderators while you host, otherwise the access you hold.
        internal int TabCount { get; private set; }
        private readonly List<KitScrollRow> staticElems = [];
        // The lobby's live presence, by SteamId; rebuilt with Refresh.
        private readonly HashSet<string> presentSteamIds = [];
        // The Access tab is shown only while this is true.
        private bool tabVisible = true;

        internal void Build()
        {
            // The host manages the moderators it promoted and the players it protected; a
            // plain client's access area is what he holds, and which lobby that covers.
            builtAsHost = SemiFunc.IsMasterClient();
            // Pick the section shown, in the tab's own style, and remember the pick across panel
            // opens when the section still exists; the first section when it is gone.
            var opts = new List<Section>();
            // sections is never empty: a host always gets Issued and a plain client always gets
            // Held, so sections[0] is safe.
            if (builtAsHost) { opts.Add(Section.Issued); opts.Add(Section.Protected); }
            if (!builtAsHost || ClientTokenStore.Entries().Count > 0) {
                opts.Add(Section.Held);
            }
            sections = opts.ToArray();
            // rememberedSection is static, so it outlives a panel instance; a section that no
            // longer exists, such as Held for a host who forgot all access, falls back to the
            // first one.
            section = rememberedSection is Section r && Array.IndexOf(sections, r) >= 0
                ? r : sections[0];
            // A lone section needs no picker, so sectionBand stays null and is always used through
            // ?.
            if (sections.Length > 1) {
                var names = new string[sections.Length];
                // The captions here carry a fixed count; Refresh repaints them with each section's
                // real count through Paint.
                for (int i = 0; i < sections.Length; i++) names[i] = SectionCaption(sections[i], 88);
                sectionBand = new PanelSubBand(page, "SP Access Tabs", names, PickSection);
            }
            if (builtAsHost) {
                // Pools are sized from the counts at build plus RowHeadroom; entries past the pool
                // stay unlisted until the panel is reopened, and Refresh logs a warning when that
                // happens.
                issued = PromotedTokenStore.Entries();
                // Rows whose grantee is present sort to the top on each refresh.
                (issuedRows, issuedElems) = BuildRowPool(issued.Count + RowHeadroom,
                    slot => OnIssuedClicked(slot));
                issuedHeads = new SteamRowHeads(issuedRows.Length, "SP Access Head");
                issuedEmptyElem = ElemOf(MakeLabel("<color=#6f7d88>"
                    + Loc.T("No access given yet. Promote a player from the Members tab.") + "</color>"));
                page.AddElementToScrollView(sv =>
                {
                    reviewBtn = MenuKit.CreateREPOButton("", OpenReviewUnused, sv);
                    reviewBtn.labelTMP.richText = true;
                    reviewBtn.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(reviewBtn, new Vector2(page.contentWidth, 24));
                    MenuUiHelpers.MakeLink(reviewBtn);
                    return reviewBtn.rectTransform;
                }, 0f, 2f);
                // reviewElem stays null when the button was not made; every use checks for that.
                reviewElem = reviewBtn != null ? reviewBtn.GetComponent<KitScrollRow>() : null;
                legacyHintElem = ElemOf(MakeLabel(Hint(Loc.T("Unnamed rows came from an older version."))));
                issuedStatus = MakeLabel("");
                issuedStatusElem = ElemOf(issuedStatus);
                // A stand-in hosting a ringmate's lobby sees, and changes, only what is ringed here;
                // the tab says so instead of leaving a short list looking like the truth.
                if (LobbyScope.IsStandIn) {
                    protectedStandInElem = ElemOf(MakeLabel(StandInLine()));
                }
                protectedIds = ProtectedPlayers.ConfiguredIds();
                (protectedRows, protectedElems) = BuildRowPool(protectedIds.Count + RowHeadroom,
                    slot => OnProtectedClicked(slot));
                protectedHeads = new SteamRowHeads(protectedRows.Length, "SP Protected Head");
                page.AddElementToScrollView(sv =>
                {
                    protectedExpandBtn = MenuKit.CreateREPOButton("", ToggleShowAllProtected,
                        sv);
                    protectedExpandBtn.labelTMP.richText = true;
                    protectedExpandBtn.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(protectedExpandBtn,
                        new Vector2(page.contentWidth, 24));
                    return protectedExpandBtn.rectTransform;
                }, 0f, 2f);
                protectedExpandElem = protectedExpandBtn != null
                    ? protectedExpandBtn.GetComponent<KitScrollRow>() : null;
                protectedEmptyElem = ElemOf(MakeLabel("<color=#6f7d88>"
                    + Loc.T("Nobody is protected. Protect a player from the Members tab.") + "</color>"));
                protectedStatus = MakeLabel("");
                protectedStatusElem = ElemOf(protectedStatus);
                // Platform names arrive a beat after a member appears; once they land, the
                // rows that still wear an id underneath are repainted.
                page.gameObject.AddComponent<SteamNameWatcher>().OnNames = Refresh;
            }
            // Every row gets a caps line under it; the one for the lobby you are in is the only
            // one that ever shows it.
            held = ClientTokenStore.Entries();
            // heldCapsLabels and heldCapsElems match the held pool slot for slot, so the caps line
            // for a slot always sits under its row.
            int heldSlots = held.Count + RowHeadroom;
            heldCapsLabels = new KitLabel[heldSlots];
            heldCapsElems = new KitScrollRow[heldSlots];
            (heldRows, heldElems) = BuildRowPool(heldSlots, OnHeldClicked, slot =>
            {
                heldCapsLabels[slot] = MakeLabel("");
                heldCapsElems[slot] = ElemOf(heldCapsLabels[slot]);
            });
            heldHeads = new SteamRowHeads(heldRows.Length, "SP Held Head");
            heldEmptyElem = ElemOf(MakeLabel("<color=#6f7d88>"
                + Loc.T("No access yet. A host gives you access when they promote you.") + "</color>"));
            heldStatus = MakeLabel("");
            heldStatusElem = ElemOf(heldStatus);
            // The ring arrives a beat after the change, so once it lands in the tally the open
            // page is repainted in place instead of waiting to be reopened.
            page.gameObject.AddComponent<LocalCapsRefresher>().OnChanged = Refresh;
            // The first Refresh sets every row's visibility and reports the first TabCount.
            Refresh();
        }
        // Showing the tab again clears the statuses of an earlier visit.
        internal void SetTabVisible(bool visible)
        {
            // Hiding the tab makes Refresh hide every section, because each section's On flag
            // needs tabVisible.
            tabVisible = visible;
            sectionBand?.Show(visible);
            foreach (var elem in staticElems)
                if (elem != null) elem.visibility = visible;
            if (visible)
            {
                SetIssuedStatus("");
                SetProtectedStatus("");
                SetHeldStatus("");
            }
            Refresh();
        }
        internal static void ResetSection() => rememberedSection = null;
        private bool builtAsHost;
        private KitScrollRow issuedEmptyElem;
        private KitScrollRow heldEmptyElem;
        // Whether the captions were last built for rows wearing a platform head.
        private bool captionsWithHeads;
        private static Section? rememberedSection;
        private Section section;
        private PanelSubBand sectionBand;
        private Section[] sections = [];
        private KitScrollRow legacyHintElem;
        private KitScrollRow protectedStandInElem;

        // The areas the tab can show.
        private enum Section { Issued, Protected, Held }
        // ---- Issued ("You gave access in this lobby") ----
        private KitLabel issuedStatus;
        private string issuedStatusText = ""; // what the post-action line currently says
        private KitScrollRow issuedStatusElem;
        // ---- Protected players ("You protected them from being kicked or banned") ----
        private KitLabel heldStatus;
        private string heldStatusText = "";
        private KitScrollRow heldStatusElem;
        private KitScrollRow protectedEmptyElem;
        private KitLabel protectedStatus;
        private string protectedStatusText = "";
        private KitScrollRow protectedStatusElem;
        // A big lobby can protect many players; only the first are listed until the host
        // asks for the whole list.
        private const int ProtectedRowsCollapsed = 10;
        private List<string> protectedIds = [];
        private KitButton[] protectedRows = [];
        private KitScrollRow[] protectedElems = [];
        private KitButton protectedExpandBtn;
        private KitScrollRow protectedExpandElem;
        private readonly Dictionary<string, string> presentNames = [];
        private bool showAllProtected;
        // The button to the bulk review of issued access nobody has used lately.
        private KitButton reviewBtn;
        private KitScrollRow reviewElem;
        /// <summary>
        /// This one threshold drives the review selection, the orange last-seen color and the
        /// 30-day activity window.
        /// </summary>
        private const int UnusedDays = 30;
        // ---- Held ("Your access") ----
        // The count last told through CountChanged.
        private int lastReportedCount = -1;
        // Told when TabCount changes: the card's badge wears it.
        internal Action CountChanged;

        private List<IssuedToken> issued = [];
        private List<HeldToken> held = [];
        // Row pools of each section, fixed at build.
        private KitButton[] issuedRows = [];
        private KitScrollRow[] issuedElems = [];
        private KitButton[] heldRows = [];
        private KitScrollRow[] heldElems = [];
        // Platform square head per visible row of its section.
        private SteamRowHeads issuedHeads = new(0, "SP Access Head");
        private SteamRowHeads protectedHeads = new(0, "SP Protected Head");
        private SteamRowHeads heldHeads = new(0, "SP Held Head");
        private KitLabel[] heldCapsLabels = [];
        private KitScrollRow[] heldCapsElems = [];

        // ---- Lifecycle ----
        internal void Tick()
        {
            // A hidden tab does no head or caption work.
            if (!tabVisible) return;
            // Turning the heads on or off changes every caption's lead dot, so the captions are
            // rebuilt when the setting differs from the one they were built with.
            if (SteamRowHeads.On != captionsWithHeads) Refresh();
            issuedHeads.Tick(issuedRows);
            protectedHeads.Tick(protectedRows);
            heldHeads.Tick(heldRows);
        }

        // Each area caption carries its count in the small badge format.
        private static string SectionCaption(Section which, int count)
        {
            string noun = which switch
            {
                Section.Issued => Loc.T("Moderators"),
                Section.Protected => Loc.T("Protected"),
                _ => Loc.T("Your access"),
            };
            return noun + " " + ModStyle.CountBadge(count, "0.12em");
        }
        // How many entries a section holds.
        private int SectionCount(Section which) => which switch
        {
            Section.Issued => issued.Count,
            Section.Protected => protectedIds.Count,
            _ => held.Count,
        };

        // A section button: show that area, in place. No page is rebuilt or navigated.
        private void PickSection(int index)
        {
            // Out-of-range indexes and a tap on the section already shown do nothing.
            if (index < 0 || index >= sections.Length || sections[index] == section) return;
            section = sections[index];
            rememberedSection = section;
            Refresh();
            // The new area may be taller or shorter; it starts from the top.
            if (page.scrollView != null)
            {
                // The scroll view is updated before the scroll is reset, so the position is
                // applied to the new set of rows.
                page.scrollView.UpdateElements();
                page.scrollView.SetScrollPosition(0f);
            }
        }
        private void ToggleShowAllProtected()
        {
            showAllProtected = !showAllProtected;
            Refresh();
        }
        // ---- Refresh ----
        private void Refresh()
        {
            // Three areas: issued and protected while you host, your access about the rest. Each
            // shows only its own card, and every unused row stays hidden.
            RebuildPresence();
            // Null while there is no master client, or when the master cannot be resolved.
            string hostSteamId = CurrentHostSteamId();
            bool issuedOn = tabVisible && section == Section.Issued;
            bool protectedOn = tabVisible && section == Section.Protected;
            bool heldOn = tabVisible && section == Section.Held;
            captionsWithHeads = SteamRowHeads.On;
            if (builtAsHost)
            {
                // Present grantees surface above the absent.
                issued = PromotedTokenStore.Entries()
                    .OrderByDescending(t => t.SteamId.Length > 0 && presentSteamIds.Contains(t.SteamId))
                    .ToList();
                if (issued.Count > issuedRows.Length)
                    Plugin.Logger.LogWarning($"Access tab: {issued.Count} issued grants exceed {issuedRows.Length} rows; reopen the panel to see all");
                for (int slot = 0; slot < issuedRows.Length; slot++)
                {
                    bool used = slot < issued.Count;
                    if (issuedElems[slot] != null) issuedElems[slot].visibility = issuedOn && used;
                    // A hidden or unused row is given a null id, which frees its head.
                    issuedHeads.Assign(slot, issuedOn && used ? issued[slot].SteamId : null);
                    if (used && issuedRows[slot] != null)
                        issuedRows[slot].labelTMP.text = IssuedCaption(
                            issued[slot], issuedRows[slot].labelTMP, slot);
                }
                // The empty line shows only in the Issued section and only with no grants.
                if (issuedEmptyElem != null) issuedEmptyElem.visibility = issuedOn && issued.Count == 0;
                if (legacyHintElem != null) legacyHintElem.visibility =
                    issuedOn && issued.Any(t => t.Name.Length == 0);
                if (issuedStatusElem != null) issuedStatusElem.visibility =
                    issuedOn && issuedStatusText.Length > 0;
                // Grants nobody has used for a while; the button stays hidden when there are
                // none and repeats the count while there are.
                var reviewCount = issued.Count(IsReviewCandidate);
                if (reviewElem != null) reviewElem.visibility = issuedOn && reviewCount > 0;
                // The label is rewritten only while the button shows, so it always carries the
                // current count.
                if (reviewBtn != null && reviewCount > 0)
                    reviewBtn.labelTMP.text = Loc.T("Review unused access ({0})", reviewCount);
                // Present players first, then by name.
                protectedIds = ProtectedPlayers.ConfiguredIds()
                    .OrderByDescending(id => presentSteamIds.Contains(id))
                    .ThenBy(ProtectedName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(id => id, StringComparer.Ordinal).ToList();
                if (protectedIds.Count > protectedRows.Length)
                    Plugin.Logger.LogWarning($"Access tab: {protectedIds.Count} protected players exceed {protectedRows.Length} rows; reopen the panel to see all");
                // Once the list is back at or under the collapsed size, the expanded state is
                // dropped, so a later growth starts collapsed again.
                if (protectedIds.Count <= ProtectedRowsCollapsed) showAllProtected = false;
                // For example, 25 protected ids with a pool of 33 rows show 10 rows while
                // collapsed and 25 rows when expanded; a pool smaller than the list caps both.
                int protectedShown = Math.Min(protectedIds.Count, showAllProtected
                    ? protectedRows.Length : Math.Min(ProtectedRowsCollapsed, protectedRows.Length));
                for (int slot = 0; slot < protectedRows.Length; slot++)
                {
                    bool used = slot < protectedShown;
                    if (protectedElems[slot] != null) protectedElems[slot].visibility = protectedOn && used;
                    protectedHeads.Assign(slot, protectedOn && used ? protectedIds[slot] : null);
                    // The pattern test checks only the reference, while the Unity != null
                    // comparison also catches a destroyed button, so both are needed.
                    if (used && protectedRows[slot] is { } protectedRow && protectedRow != null)
                    {
                        string sid = protectedIds[slot];
                        protectedRow.labelTMP.text = ProtectedCaption(sid, captionsWithHeads);
                        // A name that resolves to the bare id means no name is known yet; asking
                        // for the platform name lets SteamNameWatcher repaint the row later.
                        if (ProtectedName(sid) == sid) KnownNames.RequestSteamName(sid);
                    }
                }
                if (protectedExpandElem != null) protectedExpandElem.visibility =
                    protectedOn && (protectedIds.Count > ProtectedRowsCollapsed || showAllProtected);
                if (protectedExpandBtn != null)
                {
                    string exLabel = showAllProtected ? Loc.T("Show fewer")
                        : Loc.T("Show all protected players ({0})", protectedIds.Count);
                    protectedExpandBtn.labelTMP.text = "<color=#66b2ff>" + exLabel + "</color>";
                }
                if (protectedStandInElem != null)
                    protectedStandInElem.visibility = protectedOn && LobbyScope.IsStandIn;
                if (protectedEmptyElem != null)
                    protectedEmptyElem.visibility = protectedOn && protectedIds.Count == 0;
                if (protectedStatusElem != null) protectedStatusElem.visibility =
                    protectedOn && protectedStatusText.Length > 0;
            }
            // Access held in this lobby first, then the rest.
            held = ClientTokenStore.Entries()
                .OrderByDescending(t => hostSteamId != null && t.HostSteamId == hostSteamId).ToList();
            if (held.Count > heldRows.Length)
                Plugin.Logger.LogWarning($"Access tab: {held.Count} held grants exceed {heldRows.Length} rows; reopen the panel to see all");
            int heldCount = held.Count;
            for (int slot = 0; slot < this.heldRows.Length; slot++)
            {
                bool used = slot < heldCount;
                if (heldElems[slot] != null) heldElems[slot].visibility = heldOn && used;
                heldHeads.Assign(slot, heldOn && used ? held[slot].HostSteamId : null);
                // As with the other rows, the pattern test checks the reference and the Unity
                // comparison also catches a destroyed button.
                if (used && this.heldRows[slot] is { } heldRow && heldRow != null)
                    heldRow.labelTMP.text = HeldCaption(
                        held[slot], hostSteamId, captionsWithHeads);
                // The caps line rides under the one grant you hold here, and only once the
                // host has told your permissions.
                bool showCaps = heldOn && used && LocalCaps.Told && ModerationActions.LocalIsModerator
                    && hostSteamId != null && held[slot].HostSteamId == hostSteamId;
                if (showCaps) Relabel(heldCapsLabels[slot], PermissionLine(LocalCaps.Current));
                if (heldCapsElems[slot] != null) heldCapsElems[slot].visibility = showCaps;
            }
            // A host sees this area only while holding something, so the empty line is a
            // plain client's.
            bool anyHeld = held.Count > 0 || !builtAsHost;
            if (heldEmptyElem != null)
                heldEmptyElem.visibility = heldOn && anyHeld && held.Count == 0;
            if (heldStatusElem != null) heldStatusElem.visibility = heldOn && heldStatusText.Length > 0;
            sectionBand?.Paint(Array.IndexOf(sections, section),
                i => SectionCaption(sections[i], SectionCount(sections[i])));
            // lastReportedCount starts at -1, so the first Refresh always reports, even a count of
            // zero.
            TabCount = builtAsHost ? issued.Count : held.Count;
            if (TabCount != lastReportedCount)
            {
                lastReportedCount = TabCount;
                CountChanged?.Invoke();
            }
        }
        private void RebuildPresence()
        {
            presentSteamIds.Clear();
            presentNames.Clear();
            var players = PhotonNetwork.PlayerList;
            // With no player list the presence sets stay empty, so every row reads as offline.
            if (players is null) return;
            foreach (var p in players)
            {
                if (p is null) continue;
                string sid = PlayerRegistry.Instance.Resolve(p.ActorNumber);
                // Players whose SteamId cannot be resolved are left out of presence.
                if (string.IsNullOrEmpty(sid)) continue;
                presentSteamIds.Add(sid);
                // When two players resolve to one SteamId, the first nickname is kept.
                if (!presentNames.ContainsKey(sid)) presentNames[sid] = MenuUiHelpers.SanitizePlayerName(p.NickName, "");
            }
        }
        private static string CurrentHostSteamId()
        {
            var master = PhotonNetwork.MasterClient;
            return master is null ? null : PlayerRegistry.Instance.Resolve(master.ActorNumber);
        }
        // A row reveals that much of a token: a knowing host reads it at a glance, a
        // bystander learns nothing.
        private const int TokenPrefix = 12;
        /// <summary>
        /// A 20-character token shows its first 12 characters plus "…"; a token of 12 or fewer
        /// characters shows whole, still followed by "…".
        /// </summary>
        private static string Prefix(string token)
            => (token.Length > TokenPrefix ? token[..TokenPrefix] : token) + "…";
        
        private static string Trim(string x) => CaptionWidth.FitRowName(x);
        private static string TrimWide(string x) => CaptionWidth.FitWideRowName(x);
        // A row caption wears the player's own name, then smaller lines: presence, last seen,
        // expiry and how many permissions the grant carries.
        private string IssuedCaption(IssuedToken t, TMPro.TMP_Text label, int slot)
        {
            // A stored name may carry whatever another client sent: strip it for display
            // while the store keeps the original.
            bool unlabeled = t.Name.Length == 0;
            string name = MenuUiHelpers.SanitizePlayerName(t.Name, Loc.T("(unnamed)"));
            string nameColor = unlabeled ? "#8aa0b0" : "#66b2ff";
            const string sep = "<color=#6f7d88> · </color>";
            // An unnamed grant shows its token prefix where the others show presence, since it has
            // no player to look up.
            string inLobby = unlabeled ? "<color=#6f7d88>" + Prefix(t.Token) + "</color>"
                : presentSteamIds.Contains(t.SteamId) ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color>"
                : "<color=#6f7d88>" + Loc.T("offline") + "</color>";
            var days = TokenLastSeen.DaysSinceSeen(t.Token);
            // A null day count never reaches the threshold, so never-seen grants keep the muted
            // color.
            string ageColor = days >= UnusedDays ? "#ffa726" : "#6f7d88";
            string age = "<color=" + ageColor + ">" + LastSeenText(t.Token) + "</color>";
            // A value of 0 or less means no expiry, so that part of the caption is left out.
            long until = GrantExpiry.ExpiresUnix(t.Token);
            string expiry = until > 0 ? sep + "<color=#6f7d88>" + Loc.T("until {0}", LocalDateTime(until)) + "</color>" : "";
            // For example, a grant holding 3 of the words listed reads "Permissions 3/N", where N
            // is the length of ModeratorCapsText.Words.
            string caps = $"{sep}<color=#cdd2d8>{Loc.T("Permissions")} {HeldCount(t.Caps)}/{ModeratorCapsText.Words.Length}</color>";
            string tail = "  <size=75%>" + inLobby + sep + age + expiry + caps + "</size>";
            // A platform head replaces the dot in front of named grants; unnamed ones keep it.
            string lead = captionsWithHeads && !unlabeled && t.SteamId.Length > 0 ? "" : "<color=" + nameColor + ">●</color> ";
            // Room for the name is the content width less 4, less any positive x offset of the
            // label, less the shift its head is about to add.
            float avail = page.contentWidth - 4f
                - Mathf.Max(0f, label.rectTransform.localPosition.x) - issuedHeads.PendingShift(slot, label);
            // The name is fitted to the remaining room, while the lead and the tail are kept
            // whole.
            return MenuUiHelpers.FitNameToRow(label, n => lead + n + tail, name, avail);
        }
        private static int HeldCount(ModeratorCaps caps)
        {
            int c = 0;
            // A flag counts only when all of its bits are set.
            foreach (var (flag, _) in ModeratorCapsText.Words) if ((caps & flag) == flag) ++c;
            return c;
        }
        // The permissions a detail page reads back, smaller and muted under its names like
        // the rest of a confirmable row's caption.
        internal static string PermissionLine(ModeratorCaps caps) => "<size=75%>" + CapsLine.Build(
            caps, word => CapsLine.PermissionWord(word, Loc.Current), "#cdd2d8", "#6f7d88", false) + "</size>";
        // The local writing of an absolute moment; yyyy-MM-dd HH:mm as the machine's zone sees it.
        private static string LocalDateTime(long unix)
            => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // What the unused review may offer for revocation: a grant not seen for UnusedDays,
        // or one never seen at all.
        private static bool IsReviewCandidate(IssuedToken grant)
            => TokenLastSeen.DaysSinceSeen(grant.Token) is { } d ? d >= UnusedDays : true;
        internal static string AccessLengthText(string token)
        {
            long endUnix = ModeratorSync.GrantEndUnix(token);
            // An end of 0 or less reads as permanent.
            return endUnix <= 0 ? Loc.T("Access: permanent")
                : Loc.T("Access until {0}", LocalDateTime(endUnix));
        }
        // The same fact without its label, for a page that names the column already.
        internal static string AccessLengthValue(string token)
        {
            long endUnix = ModeratorSync.GrantEndUnix(token);
            return endUnix <= 0 ? Loc.T("Permanent") : Loc.T("until {0}", LocalDateTime(endUnix));
        }
        private static string LastSeenText(string token)
            => TokenLastSeen.DaysSinceSeen(token) is not { } days ? Loc.T("Last seen: unknown")
            : days switch { 0 => Loc.T("Last seen today"), 1 => Loc.T("Last seen yesterday"),
                _ => Loc.T("Last seen {0} days ago", days) };
        // A held grant's caption: the host, whether it is this lobby, the lobby name and the
        // token's start.
        private static string HeldCaption(HeldToken entry, string hostSteamId, bool withHead)
        {
            string label = HostDisplayName(entry);
            string name = TrimWide(label);
            bool current = hostSteamId != null && entry.HostSteamId == hostSteamId;
            string where = current ? "<color=#9bd17a>" + Loc.T("this lobby") + "</color>  " : "";
            // Only the current lobby's row shows an end time, and that time comes from the host's
            // told caps, not from the stored token.
            if (current && LocalCaps.AccessEndsUnix > 0)
                where += "<color=#ffa726>" + Loc.T("until {0}", LocalDateTime(LocalCaps.AccessEndsUnix)) + "</color>  ";
            string lobby = "";
            string sentLobby = MenuUiHelpers.SanitizePlayerName(entry.Lobby, "");
            // A lobby name that matches the host label, ignoring case, is not repeated.
            if (sentLobby.Length > 0 && !string.Equals(sentLobby, label, StringComparison.OrdinalIgnoreCase))
            {
                sentLobby = CaptionWidth.FitLobby(sentLobby);
                lobby = "<color=#6f7d88>" + sentLobby + "</color>  ";
            }
            // The dot is dropped only when heads are on and the entry has a host SteamId for the
            // head.
            string lead = withHead && entry.HostSteamId.Length > 0 ? "" : "<color=#ffd24a>●</color> ";
            return lead + name + "  <size=75%>" + where + lobby
                + "<color=#6f7d88>" + Prefix(entry.Token) + "</color></size>";
        }
        // A host's name: the player in this lobby, then the stored name, then the id itself.
        private static string HostDisplayName(HeldToken entry)
        {
            // A live player's name wins; when sanitizing leaves it empty, the id is shown instead.
            var onClient = SemiFunc.PlayerGetFromSteamID(entry.HostSteamId);
            if (onClient != null) return MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(onClient), entry.HostSteamId);
            if (entry.HostName.Length > 0)
            {
                string sanitized = MenuUiHelpers.SanitizePlayerName(entry.HostName, "");
                // A stored name that sanitizes to nothing falls through to the bare id.
                if (sanitized.Length > 0) return sanitized;
            }
            return entry.HostSteamId;
        }
        private string ProtectedName(string steamId)
        {
            string freshest = ProtectedNames.NameFor(steamId);
            // Sources in order: the protected list's own name, then the name of a present player,
            // then an offline known name, then the id itself.
            if (!string.IsNullOrEmpty(freshest)) return MenuUiHelpers.SanitizePlayerName(freshest, steamId);
            if (presentNames.TryGetValue(steamId, out string n) && n.Length > 0) return n;
            return KnownNames.Offline(steamId) ?? steamId;
        }
        // A row's caption: the name first, the player's state after it, smaller.
        private string ProtectedCaption(string steamId, bool withHead)
        {
            string name = ProtectedName(steamId);
            // A bare id is shown whole; only a real name is fitted to the row.
            string label = name == steamId ? name : TrimWide(name);
            string state = presentSteamIds.Contains(steamId) ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color>" : "<color=#6f7d88>" + Loc.T("offline") + "</color>";
            string lead = withHead ? "" : "<color=#66bb6a>●</color> ";
            return lead + label + "  <size=75%>" + state + "</size>";
        }
        // A status from an earlier action no longer reads as a result once another starts.
        private void ClearActionStatuses()
        {
            // With nothing to clear there is no Refresh, so a tap does not repaint the list
            // needlessly.
            if (issuedStatusText.Length == 0 && protectedStatusText.Length == 0
                && heldStatusText.Length == 0) return;
            if (builtAsHost) { SetIssuedStatus(""); SetProtectedStatus(""); }
            SetHeldStatus("");
            Refresh();
        }
        // ---- Click handlers ----
        // An issued row tap: the named, head-carrying grants detail on their own member
        // page (caps, length, exact revoke); token-only and unnamed ones keep their
        // confirmed send-back-home on this tab.
        private void OnIssuedClicked(int slot)
        {
            if (slot < 0 || slot >= issued.Count) return;
            // Hosting can move after the panel is built, so each host action checks again at tap
            // time.
            if (!SemiFunc.IsMasterClient()) return;
            // While another page is still opening, the tap is ignored so two pages cannot stack.
            if (MenuUiHelpers.IsOpenPending) return;
            var grant = issued[slot];
            ClearActionStatuses();
            // A named grant opens on its member's Access page; otherwise the access page here.
            if (grant.SteamId.Length > 0 && ModPanel.OpenProfile(
                grant.SteamId, Refresh, MemberTab.Access)) return;
            OpenAccessPage(grant);
        }
        // The access detail page, in place of the list: the grant's state, what it may do,
        // its activity, and the length picker and revoke as the page's own rows.
        private void OpenAccessPage(IssuedToken grant)
        {
            // Presence is rebuilt here because the page can open without a Refresh having run just
            // before.
            RebuildPresence();
            bool unlabeled = grant.Name.Length == 0;
            string name = MenuUiHelpers.SanitizePlayerName(grant.Name, Loc.T("(unnamed)"));
            bool present = grant.SteamId.Length > 0 && presentSteamIds.Contains(grant.SteamId);
            string token = grant.Token;
            // Refresh is the close callback, so closing the page always repaints the list under
            // it.
            var sub = MenuUiHelpers.CreatePage(Loc.T("Moderator access"), Refresh, false);
            string inLobby = unlabeled ? "" : present ? "<color=#9bd17a>" + Loc.T("in lobby") + "</color>  "
                : "<color=#6f7d88>" + Loc.T("offline") + "</color>  ";
            string idLine = grant.SteamId.Length > 0 ? "\n<color=#6f7d88>" + grant.SteamId + "</color>" : "";
            string seenLine = "\n<color=#6f7d88>" + LastSeenText(token) + "</color>";
            string expiryLine = "\n<color=#6f7d88>" + AccessLengthText(token) + "</color>";
            MenuUiHelpers.AddLabel(sub, "<size=115%>" + name + "</size>\n<size=75%>" + inLobby
                + "<color=#6f7d88>" + Prefix(token) + "</color>" + idLine + seenLine + expiryLine + "</size>");
            // The page closes while a dialog stands; cancelling the length reopens it.
            void ClosePage()
            {
                MenuUiHelpers.ClosePage(sub, Refresh);
            }
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Change how long"),
                () => { ClosePage(); ModerationActions.ChooseAccessLength(
                    Loc.T("How long should {0} keep moderator access?\nCounted from now.", name),
                    hours =>
                    {
                        // Hosting may have moved while the length dialog stood, so the master
                        // check is repeated before the change.
                        if (!SemiFunc.IsMasterClient()) return;
                        if (ModerationActions.SetGrantLength(token, hours))
                            SetIssuedStatus(Loc.T("Changed how long {0} keeps access", name));
                        Refresh();
                    },
                    () => MenuUiHelpers.OpenAgainAt(0f, false, () => OpenAccessPage(grant))); });
            if (grant.SteamId.Length > 0)
            {
                MenuUiHelpers.AddLabel(sub, "<size=75%><color=#6f7d88>" + Loc.T("What {0} may do", name) + "</color></size>");
                MenuUiHelpers.AddPermissionSwitches(sub, PromotedTokenStore.CapsFor(token),
                    () => PromotedTokenStore.CapsFor(token),
                    caps => { if (!ModerationActions.SetGrantCaps(token, caps)) ClosePage(); });
                // Caps changed for an absent moderator take effect when they next join.
                if (!present) MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Applies when they next join.")));
                AddActivityBlock(sub, grant.SteamId);
            }
            else
            {
                MenuUiHelpers.AddLabel(sub, PermissionLine(grant.Caps));
                MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Unnamed access can only be revoked.")));
            }
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Revoke access"), () =>
            {
                // The grant may have gone while the dialog stood: keeping it reopens the page
                // only for a grant that still exists.
                var scroll = sub.scrollView;
                // Scroll position and end state are read before the page closes, so a Keep reopens
                // the page where it was.
                float offset = scroll != null ? scroll.scrollOffset : 0f;
                bool atEnd = scroll == null || scroll.atEnd;
                ClosePage();
                ConfirmRevoke(grant, unlabeled, name, onKeep: () =>
                {
                    var still = PromotedTokenStore.Find(token);
                    // The grant may have been revoked elsewhere, or hosting may have moved, while
                    // the dialog stood; then only the list is repainted.
                    if (still is not { } again || !SemiFunc.IsMasterClient())
                    {
                        Refresh();
                        return;
                    }
                    // The page reopens with the re-read grant, not the one captured when the page
                    // was built.
                    MenuUiHelpers.OpenAgainAt(offset, atEnd, () => OpenAccessPage(again));
                });
            }, MenuUiHelpers.MakeDanger);
            MenuUiHelpers.OpenPage(sub);
        }
        private const int ActivityLatestLines = 3;
        // The Activity section, from this computer's Mod log: counts for the last 7 and 30
        // days, then the newest lines.
        private static void AddActivityBlock(KitPopupPage sub, string steamId)
        {
            string Body(string text) => "<size=75%><color=#cdd2d8>" + text + "</color></size>";
            var facts = HistoryIndex.ActivityOf(steamId);
            MenuUiHelpers.AddLabel(sub, "<size=115%>" + Loc.T("Activity") + "</size>");
            // With no facts, the block shows a single hint and no counts.
            if (facts.Count == 0)
            {
                MenuUiHelpers.AddLabel(sub, Hint(Loc.T("No moderation actions in the Mod log on this computer.")));
                return;
            }
            // Local time, to match the local dates the log lines show.
            var now = DateTime.Now;
            var recent = HistoryFacts.SummarizeActivity(facts, now, 7);
            var month = HistoryFacts.SummarizeActivity(facts, now, UnusedDays);
            MenuUiHelpers.AddLabel(sub, Body(Loc.T("Last 7 days - kicks: {0}, bans: {1}, persistent bans: {2}, Admin Menu: {3}", recent.Kicks, recent.Bans, recent.PersistentBans, recent.AdminMenu)));
            MenuUiHelpers.AddLabel(sub, Body(Loc.T("Last 30 days - kicks: {0}, bans: {1}, persistent bans: {2}, Admin Menu: {3}", month.Kicks, month.Bans, month.PersistentBans, month.AdminMenu)));
            // The flood line shows only when the 30-day window has any flood reports.
            if (month.FloodReports > 0)
                MenuUiHelpers.AddLabel(sub, Body(Loc.T("Automatic flood reports - last 7 days: {0}, last 30 days: {1}", recent.FloodReports, month.FloodReports)));
            // OrderByDescending is a stable sort, so facts with the same time keep the reversed
            // log order and the one listed last in the log comes first.
            foreach (var fact in facts.Reverse().OrderByDescending(f => f.When).Take(ActivityLatestLines))
                MenuUiHelpers.AddLabel(sub, "<size=75%><color=#9aa4ad>" + ActivityLine(fact) + "</color></size>");
            MenuUiHelpers.AddLabel(sub, Hint(Loc.T("From the Mod log on this computer.")));
        }
        // One line per fact: date, what happened, the player when named, reason last.
        private static string ActivityLine(ActivityFact fact)
        {
            string d = fact.When.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string what = fact.Kind switch
            {
                ActivityKind.Kick => Loc.T("Kicked"),
                ActivityKind.Ban => Loc.T("Banned"),
                ActivityKind.PersistentBan => Loc.T("Banned (persistent)"),
                ActivityKind.FloodReport => Loc.T("Auto-kicked (flood)"),
                ActivityKind.AdminMenu => HistoryPageController.AdminMenuTitle(fact.AdminAction),
                ActivityKind.StartCountdown => Loc.T("Started the countdown"),
                ActivityKind.CancelCountdown => Loc.T("Cancelled the countdown"),
                ActivityKind.BackToLobby => Loc.T("Returned to the lobby"),
                _ => Loc.T("Lifted a ban")
            };
            string line = d + " · " + what;
            string who = Trim(MenuUiHelpers.SanitizePlayerName(fact.TargetName, ""));
            if (who.Length > 0) line += " · " + who;
            string reason = ReasonLabels.Label(fact.ReasonCode);
            // A missing reason is left out, and flood reports never show a reason.
            if (reason != null && fact.Kind != ActivityKind.FloodReport)
                line += " · " + reason;
            return line;
        }
        // The whole bulk action runs on this page: choose with the switches, then one Revoke
        // for the selection.
        private void OpenReviewUnused()
        {
            if (!SemiFunc.IsMasterClient() || MenuUiHelpers.IsOpenPending) return;
            ClearActionStatuses();
            var candidates = PromotedTokenStore.Entries().Where(IsReviewCandidate).ToList();
            // When every candidate is gone, only the list is repainted.
            if (candidates.Count == 0) { Refresh(); return; }
            // Unknowns are real picks but shown unchecked: the list says what was verified.
            var selected = new HashSet<string>(candidates
                .Where(g => TokenLastSeen.DaysSinceSeen(g.Token).HasValue).Select(g => g.Token), StringComparer.Ordinal);
            var sub = MenuUiHelpers.CreatePage(Loc.T("Unused access"), Refresh, false);
            // revoke stays null until the button's creation callback hands it over, so
            // UpdateRevokeButton returns early before that.
            KitButton revoke = null;
            // The Revoke button is enabled, and red, only while something is selected.
            void UpdateRevokeButton()
            {
                if (revoke == null) return;
                bool any = selected.Count > 0;
                MenuUiHelpers.SetButtonEnabled(revoke, any);
                // The danger color is applied only while something is selected.
                if (any) MenuUiHelpers.MakeDanger(revoke);
            }
            MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Moderators not seen for 30 days or more are selected. Unknown means they have not joined since this was recorded.")));
            foreach (var grant in candidates)
            {
                string token = grant.Token;
                string n = MenuUiHelpers.SanitizePlayerName(grant.Name, Loc.T("(unnamed)"));
                MenuUiHelpers.AddScrollViewToggle(sub, Trim(n), selected.Contains(token), on =>
                {
                    if (on) selected.Add(token); else selected.Remove(token);
                    UpdateRevokeButton();
                });
                MenuUiHelpers.AddLabel(sub, Hint(LastSeenText(token)));
            }
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Revoke selected"), () =>
            {
                // The button is disabled while nothing is picked; this check still keeps an empty
                // revoke from going out.
                if (selected.Count == 0) return;
                // The selection is copied before the page closes, so the revoke acts on the set
                // counted in the prompt.
                var chosen = new List<string>(selected);
                MenuUiHelpers.ClosePage(sub, Refresh);
                MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Revoke access"), ConfirmHeaderColor,
                    Loc.T("Take moderator access back from the selected moderators ({0})?\nIt stops working immediately, rejoins included.", chosen.Count),
                    () =>
                    {
                        // Hosting may move while the confirmation stands, so the check runs again
                        // when it is answered.
                        if (!SemiFunc.IsMasterClient()) return;
                        int done = ModerationActions.RevokeIssuedTokens(chosen, "unused");
                        // A status line appears only when at least one grant was actually revoked.
                        if (done > 0) SetIssuedStatus(Loc.T("Revoked unused access ({0})", done));
                        Refresh();
                    }, null, Loc.T("Revoke"), Loc.T("Keep"), true);
            }, made => { revoke = made; UpdateRevokeButton(); });
            MenuUiHelpers.OpenPage(sub);
        }
        // Confirm, then take the grant back.
        private void ConfirmRevoke(IssuedToken grant, bool unlabeled, string name, Action onKeep = null)
        {
            // An unnamed grant is named by its token prefix, a named one by its name and SteamId.
            string who = unlabeled
                ? Loc.T("Take back this unnamed access?\n{0}\nAnyone still holding a copy loses moderator immediately.", Prefix(grant.Token))
                : Loc.T("Take moderator access back from {0}?\n{1}\nIt stops working immediately, rejoins included.", name, grant.SteamId);
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Revoke access"), ConfirmHeaderColor, who, () =>
            {
                if (!SemiFunc.IsMasterClient()) return;
                // Re-read before editing: the grant may have gone while the dialog stood.
                if (PromotedTokenStore.Find(grant.Token) is null) { Refresh(); return; }
                ModerationActions.RevokeIssuedToken(grant.Token);
                SetIssuedStatus(unlabeled ? Loc.T("Revoked unnamed access ({0})", Prefix(grant.Token))
                    : Loc.T("Revoked {0}'s access", name));
                Refresh();
            }, onKeep, Loc.T("Revoke"), Loc.T("Keep"), true);
        }
        // The header color of every confirmation on this tab.
        private static readonly Color ConfirmHeaderColor = ModStyle.ConfirmDanger;
        // A protected player tap: confirm, then let them be kicked and banned again here.
        private void OnProtectedClicked(int slot)
        {
            if (slot < 0 || slot >= protectedIds.Count) return;
            if (!SemiFunc.IsMasterClient()) return;
            string steamId = protectedIds[slot];
            ClearActionStatuses();
            string name = ProtectedName(steamId);
            // The id line is added only when the shown name is not already the id.
            string idLine = name == steamId ? "" : "\n" + steamId;
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Remove protection"), ConfirmHeaderColor,
                Loc.T("Let moderators kick and ban {0} again?{1}", name, idLine),
                () => DoUnprotect(steamId, name), null, Loc.T("Remove"), Loc.T("Keep"), true);
        }
        // Lifts the protection and records it in the audit log.
        private void DoUnprotect(string steamId, string name)
        {
            if (!SemiFunc.IsMasterClient()) return;
            // Audit and status follow only when SetProtected reports a change; the list is
            // repainted either way.
            if (ProtectedPlayers.SetProtected(steamId, false))
            {
                // The audit name follows the same sources as the row, falling back to "Unknown"
                // when none gives one.
                string shown = ProtectedNames.NameFor(steamId) ?? (presentNames.TryGetValue(steamId, out var pn) ? pn : null) ?? KnownNames.Offline(steamId) ?? "";
                AuditEvents.KickProtectionRemoved(shown.Length > 0 ? shown : "Unknown", steamId);
                SetProtectedStatus(Loc.T("Removed {0}'s protection", name));
            }
            Refresh();
        }

        // A held-access row tap: forget this host's token after confirmation.
        private void OnHeldClicked(int slot)
        {
            if (slot < 0 || slot >= held.Count) return;
            var entry = held[slot];
            ClearActionStatuses();
            string label = HostDisplayName(entry);
            string idLine = label == entry.HostSteamId ? "" : "\n" + entry.HostSteamId;
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Forget access"), ConfirmHeaderColor,
                Loc.T("Forget your moderator access to {0}?{1}\nYou would need to be promoted again by that host.", label, idLine)
                + (HistoryScope.Current() == entry.HostSteamId ? "\n" + Loc.T("You stay a moderator in this lobby until you leave it.") : ""),
                () =>
                {
                    // Forgetting touches only this client's store, so no host check is needed.
                    ClientTokenStore.Remove(entry.HostSteamId);
                    SetHeldStatus(Loc.T("Forgot your access to {0}", label));
                    Refresh();
                }, null, Loc.T("Forget"), Loc.T("Keep"), true);
        }

        // ---- Row pool ----
        // A fixed pool of row buttons, each reporting its slot when clicked.
        private (KitButton[] Rows, KitScrollRow[] Elems) BuildRowPool(int count, Action<int> onClick, Action<int> afterRow = null)
        {
            var rows = new KitButton[count];
            var elems = new KitScrollRow[count];
            for (int i = 0; i < count; i++)
            {
                // The loop variable is shared by every lambda made in a for loop, so each row
                // copies its own slot; without the copy every row would report the last slot.
                int slot = i;
                page.AddElementToScrollView(sv =>
                {
                    var btn = MenuKit.CreateREPOButton("", () => onClick(slot), sv);
                    btn.labelTMP.richText = true;
                    btn.labelTMP.enableAutoSizing = false;
                    btn.labelTMP.fontSize = 14f;
                    MenuUiHelpers.PinButtonSize(btn, new Vector2(page.contentWidth, 24));
                    // The row is stored by slot inside the builder, and its KitScrollRow is read
                    // only when the builder set it.
                    rows[slot] = btn;
                    return btn.rectTransform;
                }, 0f, 2f);
                elems[i] = rows[i] != null ? rows[i].GetComponent<KitScrollRow>() : null;
                // Extra rows for a slot, such as the held caps line, are made right after that
                // slot's button so they scroll with it.
                afterRow?.Invoke(slot);
            }
            return (rows, elems);
        }

        private KitLabel MakeLabel(string richText)
        {
            // Stays null when the builder is not run; ElemOf and Relabel both accept a null label.
            KitLabel made = null;
            page.AddElementToScrollView(sv =>
            {
                var l = MenuKit.CreateREPOLabel(richText, sv);
                l.labelTMP.richText = true;
                l.labelTMP.fontSize = 14f;
                MenuUiHelpers.SizeWrappedLabel(l, richText, page.contentWidth);
                made = l;
                return l.rectTransform;
            }, 0f, 6f);
            return made;
        }
        // A small muted hint line.
        private static string Hint(string text) => "<size=75%><color=#6f7d88>" + text + "</color></size>";
        // The notice that this host stands in for another's lobby.
        internal static string StandInLine()
            => "<size=75%><color=#8aa0b0>" + Loc.T("Standing in for {0}: changes here last for this lobby only", MenuUiHelpers.SanitizePlayerName(LobbyScope.OwnerName, null)) + "</color></size>";
        // The scroll row carrying a label, if the label was made.
        private static KitScrollRow ElemOf(KitLabel label)
            => label != null ? label.GetComponent<KitScrollRow>() : null;
        private void Relabel(KitLabel label, string text)
        {
            // A label that was never made is skipped.
            if (label == null) return;
            label.labelTMP.text = text;
            // The label is re-sized after every text change, so a wrapped status takes its true
            // height.
            MenuUiHelpers.SizeWrappedLabel(label, text, page.contentWidth);
        }
        // Status lines name active, success and caution states: each set colors its own.
        private void SetIssuedStatus(string text)
        {
            issuedStatusText = text;
            // An empty text clears the line, and Refresh then hides its row because the stored
            // text is empty.
            Relabel(issuedStatus, text.Length == 0 ? "" : "<size=75%><color=#ffa726>" + text + "</color></size>");
        }
        private void SetProtectedStatus(string text)
        {
            protectedStatusText = text;
            Relabel(protectedStatus, text.Length == 0 ? "" : "<size=75%><color=#ffa726>" + text + "</color></size>");
        }
        private void SetHeldStatus(string text)
        {
            heldStatusText = text;
            // Held statuses are muted, unlike the orange ones of the host sections.
            Relabel(heldStatus, text.Length == 0 ? "" : "<size=75%><color=#6f7d88>" + text + "</color></size>");
        }
    }
}
