/*
 * Host-side view of the protected-player list, read from the ModConfig.ProtectedPlayers string and
 * parsed into a cached set. Actor checks map Photon actor numbers to Steam IDs through
 * PlayerRegistry and pass every live actor binding to ProtectedPlayersCore.IsProtected, which
 * picks one actor per ID. The master client and moderator actors are never eligible. Every query
 * except Contains, ConfiguredCount and ConfiguredIds returns false or empty on a non-host.
 */
using System;
using System.Collections.Generic;
using ModConfig = SharePermissions.Core.ModConfig;

namespace SharePermissions.Players
{
    internal static class ProtectedPlayers
    {
        private static HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        private static string parsedFrom;

        private static HashSet<string> Ids {
            get {
                string value = ModConfig.ProtectedPlayers.Value ?? "";
                // The set is reparsed only when the config text changes; since parsedFrom starts
                // null, the first read always parses, even for an empty value.
                if (!string.Equals(value, parsedFrom, StringComparison.Ordinal))
                {
                    ids = ProtectedPlayersCore.ParseCsv(value);
                    parsedFrom = value;
                }
                return ids;
            }
        }

        internal static int ConfiguredCount => Ids.Count;

        internal static bool Contains(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && Ids.Contains(steamId);
        }

        internal static List<string> ConfiguredIds()
        {
            // Returns a copy, so callers can modify it without touching the cached set.
            return new List<string>(Ids);
        }

        internal static bool IsProtectedRecordId(string rawId)
        {
            return SemiFunc.IsMasterClient() && ProtectedPlayersCore.IsProtectedRecordId(rawId, Ids);
        }

        /// Protection for actor commands. Host-only.
        internal static bool IsProtectedActor(int actor)
        {
            if (actor <= 0 || !SemiFunc.IsMasterClient())
                return false;
            var set = Ids;
            if (set.Count == 0)
                return false;
            var room = Photon.Pun.PhotonNetwork.CurrentRoom;
            if (room == null)
                return false;
            Photon.Realtime.Player target = room.GetPlayer(actor);
            if (target == null || !IsEligible(target))
                return false;
            // The target's ID comes from Resolve, while LiveBindings uses TryGetSteamId for every
            // actor in the room, including the host and moderators.
            return ProtectedPlayersCore.IsProtected(set, PlayerRegistry.Instance.Resolve(actor), actor, LiveBindings(room));
        }

        internal static List<int> ComputeProtectedActors()
        {
            var result = new List<int>();
            if (!SemiFunc.IsMasterClient())
                return result;
            var set = Ids;
            if (set.Count == 0)
                return result;
            var room = Photon.Pun.PhotonNetwork.CurrentRoom;
            if (room == null)
                return result;

            // Candidates are gathered before LiveBindings is built, so each IsProtected call is
            // checked against the same bindings list.
            var candidates = new List<(int actor, string id)>();
            foreach (Photon.Realtime.Player player in room.Players.Values) {
                if (player == null || !IsEligible(player))
                    continue;
                candidates.Add((player.ActorNumber, PlayerRegistry.Instance.Resolve(player.ActorNumber)));
            }

            var liveBindings = LiveBindings(room);
            foreach ((int actor, string id) in candidates) {
                if (ProtectedPlayersCore.IsProtected(set, id, actor, liveBindings))
                    result.Add(actor);
            }
            // Sorted ascending so the list comes out in the same order for the same room.
            result.Sort();
            return result;
        }

        internal static bool SetProtected(string steamId, bool on)
        {
            if (!SemiFunc.IsMasterClient())
                return false;
            if (!ProtectedPlayersCore.TryToggle(ModConfig.ProtectedPlayers.Value, steamId, on, out string next))
                return false;
            // Writing the normalized CSV changes the config text, so the next Ids read reparses
            // it.
            ModConfig.ProtectedPlayers.Value = next;
            return true;
        }

        private static bool IsEligible(Photon.Realtime.Player player)
        {
            return !player.IsMasterClient && !AuthorizedActors.IsModeratorActor(player.ActorNumber);
        }

        private static List<(int actor, string id)> LiveBindings(Photon.Realtime.Room room)
        {
            var bindings = new List<(int actor, string id)>(room.Players.Count);
            foreach (int actor in room.Players.Keys)
                bindings.Add((actor, PlayerRegistry.Instance.TryGetSteamId(actor)));
            return bindings;
        }
    }
}
