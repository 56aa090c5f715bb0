/*
 * A member page is put together in one pass by Open. Open resolves the actor and the display name,
 * derives the MemberPageFacts and the layout through MemberPageRules, creates the popup page, and
 * registers Watch with the owner or with ModPanel before calling Build. Build appends each tab's
 * rows to the scroll view and records them per tab. It then places the header strip, the quick
 * actions and the tab band above the scroll mask, selects the starting tab and draws the header.
 * The layout is fixed for the life of a page object, so a change in the facts is picked up by
 * building a new page through Open. The fields below hold the header's draw caches, the Access
 * grant state and the Overview column state.
 */
namespace SharePermissions.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Kit;
using Net;
using Photon.Pun;
using Photon.Realtime;
using Players;
using UnityEngine;

// One player's own page: the head and name, every member action, and the note, split into tabs,
// with back returning to where it was opened from.
internal sealed partial class MemberPage
{
    /// <summary>
    /// One button of a pill row, as used by BuildButtonRow. Style, when given, runs on the finished
    /// button.
    /// </summary>
    internal readonly struct RowButton
    {
        internal readonly string Caption;

        // The word that must fit too: the caption is the bigger half of the toggle.
        internal readonly string Alternate;
        internal readonly System.Action Click;
        internal readonly System.Action<KitButton> Style;

        internal RowButton(string caption, System.Action click, System.Action<KitButton> style = null, string alternate = null)
        {
            Caption = caption;
            Click = click;
            Style = style;
            Alternate = alternate;
        }
    }

    private const float HeadScale = 0.3f;
    private const float HeadSlotWidth = 40f;

    private const float NameFont = 17f;
    private const float StatusFont = 11f;
    private const float SteamFont = 10f;
    private const float StarSide = 13f;
    private const float StarGap = 5f;
    private const float HeaderControlGap = 10f;

    private const float ButtonPad = 6f;
    private const float ButtonGap = 6f;
    private const float ButtonFontMin = 11f;

    private const float PillRadius = 4f;
    private static readonly Color PillFill = new(1f, 1f, 1f, 0.06f);
    private const int GridColumns = 3;
    private const float GridCellHeight = 20f;
    private const float GridFont = 12f;

    /// <summary>
    /// The slower checks in Watch run at most every 0.25 seconds.
    /// </summary>
    private const float ReadInterval = 0.25f;
    /// <summary>
    /// A new layout has to hold for this many seconds before WatchLayout rebuilds the page.
    /// </summary>
    internal const float RebuildSettleSeconds = 0.5f;
    private const string DeadMark = "†";

    /// <summary>
    /// This is null when the page was opened outside a members panel. In that case ModPanel's page
    /// watch is used instead.
    /// </summary>
    private readonly MembersPanelController owner;
    private readonly string name;
    private readonly string requestedName;
    private readonly string steamId;
    private readonly int actor;
    private readonly Action afterClose;
    private readonly KitPopupPage sub;

    // What this member's page holds, decided by the facts at open time.
    private readonly MemberPageLayout layout;

    private FlatTabBand tabBand;
    private MemberTab active;
    private bool closed;

    private KitLabel nameLabel;
    private KitLabel statusLabel;
    private KitLabel steamLabel;
    private readonly EscRowHeads.State head = new(HeadScale, 0f, 0f, "SP Member Page Head");
    private int seenRevision = -1;
    private RectTransform headSlot;
    private PlayerAvatar headAvatar;
    private HeadLook drawnLook = HeadLook.Stock;
    private Color drawnTop = EscRowHeads.Neutral;
    private Color drawnBottom = EscRowHeads.NeutralJaw;
    private float nextRead;

    // Whether the player was already gone when this page was built, or has left since.
    private bool left;

    // The role the header was last drawn with.
    private Players.ModRole lastRole;
    /// <summary>
    /// The rows each tab appended, which Select shows or hides as a group.
    /// </summary>
    private readonly Dictionary<MemberTab, List<KitScrollRow>> tabRows = [];
    private bool builtWithRecord;
    private string drawnLookText;
    private string drawnTopHex;
    private string drawnBottomHex;
    private bool drawnHeadsOn;

    // A layout change has to stay steady before the page rebuilds on it.
    private MemberPageLayout? pending;
    private float pendingSince;

    private ChipGrid grid;
    private KitLabel gridLine;
    /// <summary>
    /// Build resets this to -1 whenever a grid is made.
    /// </summary>
    private int gridHovered = -2;
    private string grantToken = "";

    // The Access tab's permission words and masks.
    private (string Id, ModeratorCaps Caps, string What)[] permissions = [];

    // Whether the grant shown is a stored grant of an absent player.
    private bool awayGrant;

    private SharePermissions.UI.Kit.KitLabel overviewCaps;
    private const float FactColumnGap = 12f;
    private const float FactColumnMaxShare = 0.42f;
    private const float FactGroupGap = 8f;

    private float factColumnShare = -1f;
    private readonly Dictionary<string, float> factKeyWidths = [];
    private List<string> pendingFactKeys = [];

    private MemberPage(MembersPanelController owner, string name, string requestedName, string steamId,
        int actor, Action afterClose, KitPopupPage sub, MemberPageLayout layout)
    {
        this.owner = owner;
        this.name = name;
        this.requestedName = requestedName;
        // The steam id is normalized to "", so every Length check works on it.
        this.steamId = steamId ?? "";
        this.actor = actor;
        this.afterClose = afterClose;
        this.sub = sub;
        this.layout = layout;
    }

    // Opens a live player's page when an actor is known or can be resolved from the steam id;
    // otherwise the remembered record's page for that steam id.
    internal static bool Open(string steamId, int actor, string name, Action afterClose,
        MembersPanelController owner = null, MemberTab? tab = null)
    {
        steamId ??= "";

        // An actor is resolved from the steam id only when the room has a single live claimant.
        if (actor <= 0) actor = LiveActorFor(steamId);

        var member = actor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(actor) : null;
        // The display name comes from the first of these that exists: the given name, the live row
        // name, the stored Recent name, and finally the steam id.
        var displayName = string.IsNullOrEmpty(name)
            ? member != null ? MembersPanelController.RowName(member)
                : RecentPlayers.Find(steamId) is { } record ? RecentText.StoredName(record) : steamId
            : name;
        var layout = MemberPageRules.For(FactsFor(member, actor, steamId));

        MemberPage page = null;
        var title = layout.ProfileOnly ? Loc.T("Player") : layout.Manage ? Loc.T("Manage Member") : Loc.T("Player Notes");
        // The close callback uses `page?.` because the page object is assigned only after the
        // popup is created.
        var sub = MenuUiHelpers.CreatePage(title, () => page?.Closed(true), true);
        page = new(owner, displayName, name ?? "", steamId, actor, afterClose, sub, layout);
        // The watch is registered before Build. If Build throws, Closed(false) releases it again,
        // the popup is closed, and the method returns false without firing afterClose.
        if (owner != null) owner.Suspend(page.Watch);
        else ModPanel.SetPageWatch(page.Watch);
        try { page.Build(member, tab); }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Member page for actor {actor} failed to build: {e}");
            page.Closed(false);
            MenuUiHelpers.ClosePage(sub);
            return false;
        }

        MenuUiHelpers.OpenPage(sub);
        return true;
    }

    private static MemberPageFacts FactsFor(Player member, int actor, string steamId)
    {
        var inRoom = PhotonNetwork.InRoom;
        // Being host counts only while in a room, so every host-only fact is false outside one.
        var viewerHost = inRoom && SemiFunc.IsMasterClient();
        var moderates = inRoom && ModerationActions.LocalCanModerate;
        var ownRow = actor > 0 && PhotonNetwork.LocalPlayer != null
                                && actor == PhotonNetwork.LocalPlayer.ActorNumber;
        var avatar = member != null ? PlayerRegistry.Instance.AvatarForActor(actor) : null;
        var isMember = member != null;
        var otherMember = member != null && !member.IsLocal;
        // Both cases mean an absent player with a steam id who is not the viewer. They differ only
        // in whether the viewer is host.
        var hostOffline = viewerHost && !isMember && !ownRow && steamId.Length > 0;
        var guestOffline = inRoom && !viewerHost && !isMember && !ownRow && steamId.Length > 0;
        var knownBanned = hostOffline && ModerationActions.IsKnownBanned(steamId);
        return new MemberPageFacts
        {
            ViewerIsHost = viewerHost,
            ViewerModerates = moderates,
            ViewerActs = moderates && MembersPanelController.ViewerActs(),
            OwnRow = ownRow,
            InRoom = isMember,
            HasSteamId = steamId.Length > 0,
            Role = RoleKey(member, actor),
            SpectateOffered = otherMember && SharePermissions.Core.ModSpectate.Offers(avatar),
            BanishOffered = otherMember && BanishButton.Offered(actor),
            KickOffered = member != null && ModerationActions.ShouldShowKickForMember(member),
            HasOverviewFacts = moderates && OverviewHasFacts(member, actor, steamId),
            MicOffered = otherMember && VoiceHoldRow.Offered(actor),
            LooksOffered = steamId.Length > 0
                && (Players.NameColorsCore.SignatureHexFor(steamId) == null
                    || Players.HeadStylesCore.SignatureFor(steamId) == null),
            InRecent = steamId.Length > 0 && RecentPlayers.Find(steamId) != null,
            OfflineBanOffered = hostOffline && ModerationActions.CanBanFromHistory(steamId, knownBanned)
                || guestOffline && ModerationActions.ModeratorMayBanAbsent(steamId),
            OfflineLiftOffered = knownBanned,
            HasAwayGrant = hostOffline && ModerationActions.GrantForSteamId(steamId, out _) != null
        };
    }

    private static int LiveActorFor(string steamId)
    {
        // Resolution needs a steam id and a room, and only a registry match above 0 counts.
        if (steamId.Length == 0 || PhotonNetwork.CurrentRoom == null) return 0;
        var found = PlayerRegistry.Instance.FindActorNumber(steamId);
        if (found <= 0) return 0;

        // Resolve only a sole claimant; when the room claims the id twice, the page opens by name.
        if (PlayerRegistry.Instance.CountLiveClaimants(steamId) != 1) return 0;

        return found;
    }

    // A key over the role and the host-side facts that change which actions the page offers.
    // -1 with no live player.
    private static int RoleKey(Player member, int actor)
    {
        if (member == null) return -1;
        var role = RoleResolver.ResolveByPlayer(member);
        var unknown = RoleUnknown(member, role);

        // The role is multiplied by 32, leaving the low bits for the other facts: 1 when the role
        // is unknown, 2 when the moderator has a token, 4 when Make host shows, and 8 times the
        // pending hand-over state. For example, a role of 2 with a token and Make host gives 64 +
        // 2 + 4 = 70.
        var key = (int)role * 32 + (unknown ? 1 : 0);
        if (SemiFunc.IsMasterClient() && role == ModRole.Moderator)
        {
            if (!string.IsNullOrEmpty(AuthorizedActors.TokenFor(actor))) key += 2;
            if (HandoverButton.Shows(member)) key += 4;

            key += 8 * HandoverButton.PendingState(actor);
        }

        return key;
    }

    private static bool RoleUnknown(Player member, ModRole role)
        => role == ModRole.None && !member.IsLocal && MemberPresence.StateOf(member.ActorNumber) != MemberPresenceState.Present;

    private void Build(Player member, MemberTab? wanted)
    {
        // If an actor was asked for but is not in the room, the page starts as "left".
        left = actor > 0 && member == null;
        lastRole = member != null ? RoleResolver.ResolveByPlayer(member) : ModRole.None;
        // WatchRecord uses this flag to close the page if the record it was built from disappears.
        builtWithRecord = steamId.Length > 0 && RecentPlayers.Find(steamId) != null;
        seenRevision = RecentPlayers.Revision;

        active = MemberPageRules.Resolve(layout, wanted);

        // Each tab appends its rows to the scroll view; the rows a tab added are remembered so
        // switching shows one tab's worth at a time.
        foreach (MemberTab tab in layout.Tabs)
        {
            // The scroller's child count before and after a tab's build marks the rows that tab
            // added.
            var before = sub.menuScrollBox.scroller.childCount;
            switch (tab)
            {
                case MemberTab.Overview:
                    BuildOverview(member);
                    break;
                case MemberTab.History:
                    BuildHistory();
                    break;
                case MemberTab.Access:
                    // A live player gets the role-based Access view. An absent player gets the
                    // stored-grant view.
                    if (member != null) BuildAccess(member);
                    else BuildAwayAccess();
                    break;
                case MemberTab.Looks:
                    BuildLooks(member);
                    break;
                case MemberTab.Notes:
                    NotesSection.Build(sub, CloseSub, name, steamId, Reopen);
                    break;
            }

            var added = new List<KitScrollRow>();
            var scroller = sub.menuScrollBox.scroller;
            for (var child = before; child < scroller.childCount; child++)
            {
                var row = scroller.GetChild(child).GetComponent<KitScrollRow>();
                if (row != null) added.Add(row);
            }

            tabRows[tab] = added;
        }

        // The star is taken out of the quick row because it is drawn as a glyph beside the name
        // instead.
        var quick = System.Array.FindAll(layout.QuickActions, a => a != MemberQuickAction.Star);
        var star = layout.Has(MemberQuickAction.Star);
        // The shield shows under the same conditions PressProtect checks: a live player, not a
        // moderator, with a steam id, on a page with an Access tab.
        var shield = layout.Has(MemberTab.Access) && member != null
                     && lastRole != ModRole.Moderator && steamId.Length > 0;

        // The scroll mask is lowered by the strip height, which depends on whether a quick row and
        // a band exist. The header strip is built in the space above it.
        var maskTopY = MenuUiHelpers.LayoutScrollMask(sub, MemberPageRules.StripHeight(quick.Length != 0, layout.HasBand));
        sub.AddElement(t =>
        {
            BuildHeader(t, maskTopY, member, star, shield);
            if (quick.Length != 0) BuildQuickActions(t, maskTopY, quick);
            if (layout.HasBand) BuildTabBand(t, (maskTopY - MemberPageRules.BandTop(quick.Length != 0)) - MemberPageRules.BandHeight);
        });

        // The active tab's rows are shown first, and then the header text is filled in.
        Select(active, true);
        RewriteHeader();
    }
}
