/*
 * Shows join toasts for remote players who joined this room, but only to a local player who can
 * moderate. It first shows an optional return alert summing up the player's past kicks and bans,
 * then a line counting their notes. Both entry points run through Seen, and toastedActors records
 * actors already handled so each gets at most one pass until Forget or Reset.
 */
using System.Collections.Generic;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

/// <summary>At most one toast per named player per session (the arrival/present split means a
/// gap is never mistaken for a rejoin). A return alert carries the player's kick/ban history,
/// and a second line counts the notes kept on them.</summary>
internal static class NotesJoinToast
{
    private static readonly HashSet<int> toastedActors = new HashSet<int>();

    internal static void Reset() => toastedActors.Clear();
    internal static void Forget(int actor) => toastedActors.Remove(actor);

    internal static void OnPlayerSeen(Player player) => Seen(player, false);
    internal static void OnPresent(Player player) => Seen(player, true);

    private static void Seen(Player player, bool presentEdge)
    {
        try
        {
            if (player == null || player.IsLocal) return;
            if (!MemberPresence.JoinedHere(player.ActorNumber)) return;
            if (toastedActors.Contains(player.ActorNumber)) return;

            // On the present edge the actor is marked before the moderation and Steam ID checks,
            // so it is not tried again even if nothing is shown. From OnPlayerSeen it is marked
            // only once an ID resolves, so an unresolved player can be tried again later.
            if (presentEdge) toastedActors.Add(player.ActorNumber);
            if (!ModerationActions.LocalCanModerate) return;

            string steamId = presentEdge
                ? PlayerRegistry.Instance.ResolveNow(player.ActorNumber)
                : PlayerRegistry.Instance.Resolve(player.ActorNumber);
            if (string.IsNullOrEmpty(steamId)) return;
            toastedActors.Add(player.ActorNumber);

            string handle = MenuUiHelpers.SanitizePlayerName(player.NickName, Loc.T("Player_{0}", player.ActorNumber));

            // Moderators get no return alert, though the notes line below still applies.
            if (ModConfig.ShowReturnAlerts.Value && !RoleResolver.IsModerator(player.ActorNumber, steamId))
            {
                string warning = ReturnAlertText(steamId, handle);
                if (warning != null)
                    NotificationCenter.EnqueueDirect(warning, ModStyle.SevFlood);
            }

            int count = NotesStore.CountFor(steamId);
            if (count == 0) return;
            NotificationCenter.EnqueueDirect(Loc.T("{0} joined - notes ({1})", handle, count), ModStyle.SevInfo);
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[SharePermissions] Notes join toast failed: {e}");
        }
    }

    private static string ReturnAlertText(string steamId, string name)
    {
        var s = HistoryFacts.Summarize(HistoryIndex.RemovalsOf(steamId));
        if (!s.Any) return null;
        // 0 days reads as today, 1 as yesterday, and anything else as a count, so 3 gives "last 3
        // days ago".
        int days = HistoryFacts.DaysBetween(s.Last, System.DateTime.Now);
        if (days == 0) return Loc.T("{0} is back - kicks: {1}, bans: {2} (last today)", name, s.Kicks, s.Bans);
        if (days == 1) return Loc.T("{0} is back - kicks: {1}, bans: {2} (last yesterday)", name, s.Kicks, s.Bans);
        return Loc.T("{0} is back - kicks: {1}, bans: {2} (last {3} days ago)", name, s.Kicks, s.Bans, days);
    }
}
