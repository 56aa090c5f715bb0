/*
 * Host-side detail pages for issued moderator grants. OpenAccessPage shows one grant with its
 * presence, token prefix, last-seen and expiry lines, then permission switches and an activity
 * summary for grants tied to a SteamID, plus buttons to change the access length or revoke.
 * OpenReviewUnused lists grants that qualify as unused and revokes a chosen subset after a
 * confirm. Each action first closes its page with Refresh as the close callback, then re-checks
 * host status inside the later callback because the lobby may have changed while the popup was
 * open. Activity comes from the local History and is summarised over 7 and 30 days.
 */
namespace SharePermissions.UI
{
    using System.Collections.Generic;
    using System.Linq;
    using SharePermissions.Core;
    using SharePermissions.Players;
    using SharePermissions.UI.Kit;
    using System;
    using TMPro;
    using UnityEngine;

    internal sealed partial class TokensPanelController
    {
        private void OpenAccessPage(IssuedToken grant)
        {
            // Presence is rebuilt so the in-lobby or offline tag matches the room right now.
            RebuildPresence();
            bool unlabeled = grant.Name.Length == 0;
            string name = MenuUiHelpers.SanitizePlayerName(grant.Name, Loc.T("(unnamed)"));
            bool inLobby = grant.SteamId.Length > 0 && presentSteamIds.Contains(grant.SteamId);
            string token = grant.Token;
            // Closing the page refreshes the tab so changed caps, length or revocation show at
            // once.
            KitPopupPage sub = MenuUiHelpers.CreatePage(Loc.T("Moderator access"), delegate { Refresh(); });
            // Unnamed grants get no presence tag, matching their rows in the list.
            string state = unlabeled ? "" : inLobby ? $"<color=#9bd17a>{Loc.T("in lobby")}</color>  " : $"<color=#6f7d88>{Loc.T("offline")}</color>  ";
            string idLine = grant.SteamId.Length > 0 ? $"\n<color=#6f7d88>{grant.SteamId}</color>" : "";
            string seenLine = $"\n<color=#6f7d88>{LastSeenText(token)}</color>";
            string lengthLine = $"\n<color=#6f7d88>{AccessLengthText(token)}</color>";
            MenuUiHelpers.AddLabel(sub, $"<size=115%>{name}</size>\n<size=75%>{state}<color=#6f7d88>{Prefix(token)}</color>{idLine}{seenLine}{lengthLine}</size>");

            if (grant.SteamId.Length > 0)
            {
                MenuUiHelpers.AddLabel(sub, $"<size=75%><color=#6f7d88>{Loc.T("What {0} may do", name)}</color></size>");
                // Passes the current caps, a getter that rereads them from the store, and a
                // setter; a failed SetGrantCaps closes the page.
                MenuUiHelpers.AddPermissionSwitches(sub,
                    PromotedTokenStore.CapsFor(token),
                    () => PromotedTokenStore.CapsFor(token),
                    delegate (ModeratorCaps caps)
                    {
                        if (!ModerationActions.SetGrantCaps(token, caps))
                        {
                            MenuUiHelpers.ClosePage(sub, delegate { Refresh(); });
                        }
                    });
                // Offline moderators get a note that the change takes effect on their next join.
                if (!inLobby)
                {
                    MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Applies when they next join.")));
                }
                AddActivityBlock(sub, grant.SteamId);
            }
            else
            {
                // Unnamed grants have no identity to send caps to
                MenuUiHelpers.AddLabel(sub, PermissionLine(grant.Caps));
                MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Unnamed access can only be revoked.")));
            }
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Change how long"), delegate
            {
                MenuUiHelpers.ClosePage(sub, delegate { Refresh(); });
                // The chosen length counts from now, not from the original grant time.
                ModerationActions.ChooseAccessLength(Loc.T("How long should {0} keep moderator access?\nCounted from now.", name), delegate (int hours)
                {
                    // Time passes while the chooser is open, so host status is checked again
                    // before changing the grant.
                    if (!SemiFunc.IsMasterClient()) { return; }
                    if (ModerationActions.SetGrantLength(token, hours))
                    {
                        SetIssuedStatus(Loc.T("Changed how long {0} keeps access", name));
                    }
                    Refresh();
                });
            }, null);
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Revoke access"), delegate
            {
                MenuUiHelpers.ClosePage(sub, delegate { Refresh(); });
                // The detail page is closed first so the confirm popup is the only thing on
                // screen.
                ConfirmRevoke(grant, unlabeled, name);
            }, null);
            MenuUiHelpers.OpenPage(sub);
        }

        // What this moderator has been doing, read from the History this PC
        // keeps. Only the host is asked about an issued token, so only the
        // host sees this block - and only for someone actually identified by
        // their SteamID.
        private static void AddActivityBlock(KitPopupPage sub, string steamId)
        {
            // Wraps each summary line in the block's shared size and colour.
            string Body(string text) => $"<size=75%><color=#cdd2d8>{text}</color></size>";

            IReadOnlyList<ActivityFact> facts = HistoryIndex.ActivityOf(steamId);
            MenuUiHelpers.AddLabel(sub, $"<size=115%>{Loc.T("Activity")}</size>");
            if (facts.Count == 0)
            {
                // "This computer", because the History folder is per machine
                // and install - another host may have a very different record
                MenuUiHelpers.AddLabel(sub, Hint(Loc.T("No moderation actions in the History on this computer.")));
                return;
            }
            DateTime now = DateTime.Now;
            // Both summaries use the same "now" so the 7- and 30-day windows line up.
            ActivitySummary week = HistoryFacts.SummarizeActivity(facts, now, 7);
            ActivitySummary month = HistoryFacts.SummarizeActivity(facts, now, UnusedDays);
            MenuUiHelpers.AddLabel(sub, Body(Loc.T("Last 7 days - kicks: {0}, bans: {1}, persistent bans: {2}, Admin Menu: {3}", week.Kicks, week.Bans, week.PersistentBans, week.AdminMenu)));
            MenuUiHelpers.AddLabel(sub, Body(Loc.T("Last 30 days - kicks: {0}, bans: {1}, persistent bans: {2}, Admin Menu: {3}", month.Kicks, month.Bans, month.PersistentBans, month.AdminMenu)));
            // The flood line is skipped when the 30-day count is zero, since the 7-day count
            // cannot be higher.
            if (month.FloodReports > 0)
            {
                MenuUiHelpers.AddLabel(sub, Body(Loc.T("Automatic flood reports - last 7 days: {0}, last 30 days: {1}", week.FloodReports, month.FloodReports)));
            }
            // Reversed before the stable descending sort, so among facts with equal times the one
            // stored later comes first.
            List<ActivityFact> newest = new List<ActivityFact>(facts);
            newest.Reverse();
            foreach (ActivityFact fact in newest.OrderByDescending(f => f.When).Take(ActivityLatestLines))
            {
                MenuUiHelpers.AddLabel(sub, $"<size=75%><color=#9aa4ad>{ActivityLine(fact)}</color></size>");
            }
            MenuUiHelpers.AddLabel(sub, Hint(Loc.T("From the History on this computer.")));
        }

        private static string ActivityLine(ActivityFact fact)
        {
            // Invariant culture keeps the date format the same on every system locale.
            string date = fact.When.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Any kind not listed falls through to the lifted-ban text.
            string action = fact.Kind switch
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
            string line = $"{date} · {action}";
            // The target name is sanitized with an empty fallback, so a fact without a target adds
            // no separator.
            string target = Trim(MenuUiHelpers.SanitizePlayerName(fact.TargetName, ""));
            if (target.Length > 0)
            {
                line += $" · {target}";
            }
            string reason = ReasonLabels.Label(fact.ReasonCode);
            // Flood reports skip the reason tag.
            if (reason != null && fact.Kind != ActivityKind.FloodReport)
            {
                line += $" · {reason}";
            }
            return line;
        }

        // The host records when each issued moderator was last seen in the
        // lobby, so it can hand the rights back from moderators nobody sees
        // any more. A fixed 30 days.
        private void OpenReviewUnused()
        {
            // Host only, and not while another page is still opening.
            if (!SemiFunc.IsMasterClient() || MenuUiHelpers.IsOpenPending) { return; }
            List<IssuedToken> candidates = PromotedTokenStore.Entries().Where(IsReviewCandidate).ToList();
            if (candidates.Count == 0)
            {
                // The button is hidden in exactly this case
                Refresh();
                return;
            }
            // Only grants with a known last-seen start selected; those with unknown last-seen are
            // listed but start unticked.
            HashSet<string> selected = new HashSet<string>(candidates.Where(g => TokenLastSeen.DaysSinceSeen(g.Token) != null).Select(g => g.Token), StringComparer.Ordinal);
            KitPopupPage sub = MenuUiHelpers.CreatePage(Loc.T("Unused access"), delegate { Refresh(); });
            MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Moderators not seen for 30 days or more are selected. Unknown means they have not joined since this was recorded.")));
            foreach (IssuedToken grant in candidates)
            {
                string token = grant.Token;
                string name = MenuUiHelpers.SanitizePlayerName(grant.Name, Loc.T("(unnamed)"));
                // Each toggle edits the shared selection set by token.
                MenuUiHelpers.AddScrollViewToggle(sub, Trim(name), selected.Contains(token), on =>
                {
                    if (on) { selected.Add(token); } else { selected.Remove(token); }
                });
                MenuUiHelpers.AddLabel(sub, Hint(LastSeenText(token)));
            }
            MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Revoke selected"), delegate
            {
                // Nothing selected means nothing to confirm.
                if (selected.Count == 0) { return; }
                // Copied before the page closes, so later toggles cannot change what the confirm
                // acts on.
                List<string> chosen = new List<string>(selected);
                MenuUiHelpers.ClosePage(sub, delegate { Refresh(); });
                MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Revoke access"), ConfirmHeaderColor,
                    Loc.T("Take moderator access back from the selected moderators ({0})?\nIt stops working immediately, rejoins included.", chosen.Count),
                    delegate
                    {
                        // Revocation is host-side, so the host status is checked again when the
                        // confirm is accepted.
                        if (!SemiFunc.IsMasterClient()) { return; }
                        int revoked = ModerationActions.RevokeIssuedTokens(chosen, "unused");
                        // The status names only grants actually revoked; zero leaves the status
                        // line unchanged.
                        if (revoked > 0)
                        {
                            SetIssuedStatus(Loc.T("Revoked unused access ({0})", revoked));
                        }
                        Refresh();
                    }, null, Loc.T("Revoke"), Loc.T("Keep"));
            }, null);
            MenuUiHelpers.OpenPage(sub);
        }

        private void ConfirmRevoke(IssuedToken grant, bool unlabeled, string name)
        {
            // An unnamed grant is identified by its token prefix, a named one by its SteamID.
            string text = unlabeled
                ? Loc.T("Take back this unnamed access?\n{0}\nAnyone still holding a copy loses moderator immediately.", Prefix(grant.Token))
                : Loc.T("Take moderator access back from {0}?\n{1}\nIt stops working immediately, rejoins included.", name, grant.SteamId);
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Revoke access"), ConfirmHeaderColor, text,
                delegate
                {
                    if (!SemiFunc.IsMasterClient()) { return; }
                    // The confirm covers the panel; the grant may have gone in
                    // the meantime (revoked from elsewhere)
                    if (PromotedTokenStore.Find(grant.Token) == null)
                    {
                        Refresh();
                        return;
                    }
                    // The existence check above makes sure the grant still exists before the
                    // revoke call.
                    ModerationActions.RevokeIssuedToken(grant.Token, null);
                    SetIssuedStatus(unlabeled
                        ? Loc.T("Revoked unnamed access ({0})", Prefix(grant.Token))
                        : Loc.T("Revoked {0}'s access", name));
                    Refresh();
                }, null, Loc.T("Revoke"), Loc.T("Keep"));
        }
    }
}
