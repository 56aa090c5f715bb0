using System;
using System.Collections.Generic;
using Photon.Realtime;

namespace SharePermissions.UI;

/// <summary>
/// The on-join toasts: a return alert with the player's kick and ban history
/// when the local player can moderate, and "(player name) joined - notes (N)"
/// when the SteamID has notes. Fires once per join.
/// </summary>
internal static class NotesJoinToast
{
    /// <summary>
    /// Actor numbers already toasted this join; Forget lets a rejoin with the same actor toast
    /// again, Reset clears the lot.
    /// </summary>
    private static readonly HashSet<int> toastedActors = new HashSet<int>();

    internal static void Reset()
    {
        toastedActors.Clear();
    }

    internal static void Forget(int actor)
    {
        toastedActors.Remove(actor);
    }

    internal static void OnPlayerSeen(Player player)
    {
        Seen(player, presentEdge: false);
    }

    internal static void OnPresent(Player player)
    {
        Seen(player, presentEdge: true);
    }

    /// <summary>
    /// The present edge marks the actor as done even when nothing is shown, so a player seen before
    /// resolving gets at most one attempt from then on.
    /// </summary>
    private static void Seen(Player player, bool presentEdge)
    {
        try
        {
            if (player == null || player.IsLocal)
            {
                return;
            }

            var actor = player.ActorNumber;
            /* Only players who joined while we were here. */
            if (!Players.MemberPresence.JoinedHere(actor))
            {
                return;
            }

            /* Once per join. */
            if (toastedActors.Contains(actor))
            {
                return;
            }

            // Recorded before the moderation check, so losing and regaining moderation later does
            // not replay the toast.
            if (presentEdge)
            {
                toastedActors.Add(actor);
            }

            if (!ModerationActions.LocalCanModerate)
            {
                return;
            }

            // The present edge resolves immediately; other events use the ordinary lookup and may
            // come back empty.
            var steamId = presentEdge
                ? Players.PlayerRegistry.Instance.ResolveNow(actor)
                : Players.PlayerRegistry.Instance.Resolve(actor);
            if (string.IsNullOrEmpty(steamId))
            {
                /* Not resolved yet: a later event may still toast. */
                return;
            }

            // Added again here for the non-present path, once a SteamID is known.
            toastedActors.Add(actor);
            var name = MenuUiHelpers.SanitizePlayerName(player.NickName, Core.Loc.T("Player_{0}", actor));

            /* Moderators get no history line. */
            if (Core.ModConfig.ShowReturnAlerts.Value
                && !Players.RoleResolver.IsModerator(actor, steamId))
            {
                var line = ReturnAlertText(steamId, name);
                if (line != null)
                {
                    NotificationCenter.EnqueueDirect(line, ModStyle.SevFlood);
                }
            }

            /* Only when there is something to surface - no line otherwise. */
            var count = Players.NotesStore.CountFor(steamId);
            if (count == 0)
            {
                return;
            }

            NotificationCenter.EnqueueDirect(Core.Loc.T("{0} joined - notes ({1})", name, count), ModStyle.SevInfo);
        }
        catch (Exception e)
        {
            // A failure is only logged, so a faulty toast never breaks the join handling.
            Core.Plugin.Logger.LogWarning($"[SharePermissions] Notes join toast failed: {e}");
        }
    }

    /*
     * Null when the player has no recorded kicks or bans.
     */
    private static string ReturnAlertText(string steamId, string name)
    {
        var summary = HistoryFacts.Summarize(Players.HistoryIndex.RemovalsOf(steamId));
        if (!summary.Any)
        {
            return null;
        }

        // Zero days reads as "today", one as "yesterday", anything else as a day count.
        var days = HistoryFacts.DaysBetween(summary.Last, DateTime.Now);
        return days switch
        {
            0 => Core.Loc.T("{0} is back - kicks: {1}, bans: {2} (last today)", name, summary.Kicks, summary.Bans),
            1 => Core.Loc.T("{0} is back - kicks: {1}, bans: {2} (last yesterday)", name, summary.Kicks, summary.Bans),
            _ => Core.Loc.T("{0} is back - kicks: {1}, bans: {2} (last {3} days ago)", name, summary.Kicks, summary.Bans, days),
        };
    }
}
