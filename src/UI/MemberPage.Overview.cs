/*
 * Builds the Overview tab's fact cards: the level tally, the grant's access length and
 * permissions, the player's own head pick and built head, and then the removed-before section. The
 * static predicates TallyShows, CapsShow and HeadLinesFor are used both by OverviewHasFacts, when
 * the layout is decided, and by BuildOverview, so the tab exists only when it has something to
 * show. Fact lines share one value column. BuildOverview lists the keys into pendingFactKeys, the
 * first AddFact measures them into factColumnShare and factKeyWidths, and FactText uses those
 * values for every line, including the line RefreshOverviewCaps rewrites after a permission
 * toggle.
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
using TMPro;
using UnityEngine;

// The Overview tab's fact cards for MemberPage.
internal sealed partial class MemberPage
{
    private static bool OverviewHasFacts(Player member, int actor, string steamId)
    {
        // These out locals exist only to call HeadLinesFor. The `||` chain stops at the first fact
        // that shows.
        string ownPick;
        HeadLook built;
        return TallyShows(member, actor)
               || SpectatingShows(member, actor)
               || CapsShow(member, actor, steamId, out _)
               || HeadLinesFor(member, actor, steamId, out ownPick, out built)
               || steamId.Length > 0 && HistoryIndex.RemovalsOf(steamId).Count > 0;
    }

    private void BuildOverview(Player member)
    {
        var tally = TallyShows(member, actor);
        var caps = CapsShow(member, actor, steamId, out var capsToken);
        var head = HeadLinesFor(member, actor, steamId, out var ownPick, out var built);
        // The grant token found here is kept in grantToken, so the permission line and the Access
        // grid read the same token.
        if (caps) grantToken = capsToken;

        // The fact labels this card will show; the widest one sets the shared value column.
        var factKeys = new List<string>(5);
        if (tally) factKeys.Add(Loc.T("This level"));
        if (caps) { factKeys.Add(Loc.T("Access")); factKeys.Add(Loc.T("Permissions")); }
        if (head && ownPick != null) factKeys.Add(Loc.T("Their own head"));
        if (head && !built.IsStock) factKeys.Add(Loc.T("Their built head"));
        // The column state is reset so the first AddFact measures this card's keys again.
        factColumnShare = -1f;
        factKeyWidths.Clear();
        pendingFactKeys = factKeys;

        if (SpectatingShows(member, actor))
            MenuUiHelpers.AddLabel(sub, "<size=75%><color=#66b2ff>●</color>  <color=#cdd2d8>"
                                        + Loc.T("Spectating right now. Players with this mod don't see their body.")
                                        + "</color></size>");
        var first = true;
        // Gap returns 0 for the first group and FactGroupGap for each later group. Second lines
        // inside a group, such as Permissions or the second head line, are passed 0 directly.
        float Gap() { var g = first ? 0f : FactGroupGap; first = false; return g; }

        if (tally) AddFact(Loc.T("This level"), GriefAlerts.TallyCounts(PlayerStatsCore.Get(actor)), Gap());
        if (caps)
        {
            AddFact(Loc.T("Access"), TokensPanelController.AccessLengthValue(grantToken), Gap());
            // The permission label is kept so RefreshOverviewCaps can rewrite it after a toggle.
            overviewCaps = AddFact(Loc.T("Permissions"), OverviewCapsValue(), 0f);
        }

        if (head)
        {
            var gap = Gap();
            if (ownPick != null)
            {
                AddFact(Loc.T("Their own head"), HeadPickerPage.DisplayName(ownPick), gap);
                gap = 0f;
            }

            if (!built.IsStock)
                AddFact(Loc.T("Their built head"), MyHeadPage.PieceNames(built, " · "), gap);
        }

        MembersPanelController.BuildRemovedBeforeSection(sub, steamId);
    }

    // The permission line for this grant's token.
    private string OverviewCapsValue() => CapsLine.Build(PromotedTokenStore.CapsFor(grantToken),
        word => CapsLine.PermissionWord(word, Loc.Current), "#e6eaee", "#6f7d88");

    // One small label and its value on one line, the value starting at the shared column.
    private KitLabel AddFact(string key, string value, float topPadding)
    {
        KitLabel made = null;
        sub.AddElementToScrollView(sv =>
        {
            var label = MenuKit.CreateREPOLabel("", sv, default);
            var tmp = label.labelTMP;
            tmp.richText = true;
            tmp.fontSize = 14f;
            tmp.alignment = TextAlignmentOptions.TopLeft;
            MeasureFactColumn(tmp);
            var paragraph = FactText(key, value);
            tmp.text = paragraph;
            MenuUiHelpers.SizeWrappedLabel(label, paragraph, sub.contentWidth);
            made = label;
            return label.rectTransform;
        }, topPadding, 6f);
        return made;
    }

    // Measures every label once; the widest one that fits under the maximum share sets the column.
    private void MeasureFactColumn(TextMeshProUGUI tmp)
    {
        // Measuring runs once per build, since BuildOverview sets factColumnShare back to -1.
        if (factColumnShare >= 0f) return;
        var width = Mathf.Max(1f, sub.contentWidth);
        var widest = 0f;
        foreach (var key in pendingFactKeys)
        {
            var measured = tmp.GetPreferredValues("<size=75%>" + key + "</size>").x;
            factKeyWidths[key] = measured;
            // A key too wide for the maximum share does not widen the column. For example, with
            // width 400 the limit is 168. A key of 170 gives 170 + 12 = 182, which is too wide and
            // is skipped. A key of 100 gives (100 + 12) / 400 = 0.28.
            if (measured + FactColumnGap <= width * FactColumnMaxShare)
                widest = Mathf.Max(widest, measured);
        }

        // With no fitting key, widest stays 0 and the share becomes 12 / width. The clamp keeps
        // the share between 0.05 and 0.42.
        factColumnShare = Mathf.Clamp((widest + FactColumnGap) / width, 0.05f, FactColumnMaxShare);
    }

    // A label too wide for the column puts its value on the next line.
    private string FactText(string key, string value)
    {
        // Invariant culture keeps a dot as the decimal separator inside the indent tag.
        var share = (factColumnShare * 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var columnWidth = factColumnShare * Mathf.Max(1f, sub.contentWidth);
        // A key that was never measured counts as fitting. The 0.5 allowance absorbs rounding. A
        // key that does not fit puts its value on the next line, still indented to the column.
        var single = !factKeyWidths.TryGetValue(key, out var keyWidth)
            || keyWidth + FactColumnGap <= columnWidth + 0.5f;
        return "<size=75%><color=#6f7d88>" + key + "</color>"
               + (single ? "" : "\n") + "<indent=" + share + "%><color=#e6eaee>" + value + "</color></indent></size>";
    }

    private void RefreshOverviewCaps()
    {
        if (overviewCaps == null) return;
        var paragraph = FactText(Loc.T("Permissions"), OverviewCapsValue());
        overviewCaps.labelTMP.text = paragraph;
        MenuUiHelpers.SizeWrappedLabel(overviewCaps, paragraph, sub.contentWidth);
        // UpdateElements lets a change in the label's height move the rows below it.
        if (sub.scrollView != null) sub.scrollView.UpdateElements();
    }

    /// <summary>
    /// The tally shows only for another live player whose numbers are shown and whose numbers text
    /// is not empty.
    /// </summary>
    private static bool TallyShows(Player member, int actor) =>
        member != null && !member.IsLocal && GriefAlerts.ShowsNumbersFor(actor)
        && MembersPanelController.NumbersText(PlayerStatsCore.Get(actor)).Length > 0;

    private static bool SpectatingShows(Player member, int actor) =>
        member != null && !member.IsLocal && SpectatorActors.Contains(actor);

    // Host only: the live moderator's token, or the stored grant of an absent player.
    private static bool CapsShow(Player member, int actor, string steamId, out string token)
    {
        token = "";
        // Only the host sees caps. For an absent player they come from the stored grant for the
        // steam id; for a live player, from the token of a non-local moderator.
        if (!SemiFunc.IsMasterClient()) return false;
        if (member == null)
        {
            if (!PhotonNetwork.InRoom || steamId.Length == 0) return false;
            var away = ModerationActions.GrantForSteamId(steamId, out _);
            token = away?.Token ?? "";
            return token.Length > 0;
        }

        if (member.IsLocal) return false;
        if (RoleResolver.ResolveByPlayer(member) != ModRole.Moderator) return false;
        token = AuthorizedActors.TokenFor(actor) ?? "";
        return token.Length > 0;
    }

    private static bool HeadLinesFor(Player member, int actor, string steamId, out string ownPick, out HeadLook built)
    {
        ownPick = null;
        built = HeadLook.Stock;
        // Head lines are host-only, for another live player with a steam id, and are skipped when
        // a signature head is held.
        if (member == null || member.IsLocal || !SemiFunc.IsMasterClient() || steamId.Length == 0) return false;
        if (HeadStylesCore.SignatureFor(steamId) != null) return false;

        var role = RoleResolver.ResolveByPlayer(member);
        // Only moderators have an own pick listed.
        ownPick = role == ModRole.Moderator ? HeadStyles.OwnPickFor(actor) : null;

        built = BuiltHead(actor, role);
        return ownPick != null || !built.IsStock;
    }

    // The head the player built, unless this host's lobby does not let players build heads.
    private static HeadLook BuiltHead(int actor, ModRole role) =>
        SemiFunc.IsMasterClient() && !LobbyRules.PlayersBuildHeads
            ? HeadLook.Stock
            : AvatarSlotsCore.WithoutRoleLookAlikes(HeadStyles.BuiltFor(actor),
                HeadStyles.ToHeadRole(role), HeadStyles.HostHead, HeadStyles.ModeratorHead);

    private static string Dim(string text) => "<size=75%><color=#6f7d88>" + text + "</color></size>";
}
