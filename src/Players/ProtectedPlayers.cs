using System;
using System.Collections.Generic;
using System.Linq;
using SharePermissions.Core;
using SharePermissions.Net;
using Photon.Pun;
using Photon.Realtime;

namespace SharePermissions.Players
{
    // The Steam ids listed in the settings as protected from admin actions.
    internal static class ProtectedPlayers
    {
        // The parsed setting, re-parsed only when its text changes.
        private static string parsedFrom;
        /// <summary>
        /// Ordinal comparison: ids are matched exactly, with no case or culture folding.
        /// </summary>
        private static HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);

        private static HashSet<string> Ids
        {
            get
            {
                LobbyCopy copy = LobbyScope.Copy;
                if (copy != null) // a lobby copy answers from its own list
                    return new HashSet<string>(copy.Protected.Keys, StringComparer.Ordinal);
                string text = ModConfig.ProtectedPlayers.Value ?? "";
                // parsedFrom starts null and text is never null, so the first access always
                // parses.
                if (!string.Equals(text, parsedFrom, StringComparison.Ordinal))
                {
                    ids = ProtectedPlayersCore.ParseCsv(text);
                    parsedFrom = text;
                }
                return ids;
            }
        }

        internal static int ConfiguredCount => Ids.Count;

        /// <summary>
        /// A null or empty id is never on the list.
        /// </summary>
        internal static bool Contains(string steamId) => !string.IsNullOrEmpty(steamId) && Ids.Contains(steamId);

        // A copy of the list itself.
        internal static List<string> ConfiguredIds() => new List<string>(Ids);

        internal static bool IsProtectedRecordId(string rawId)
        {
            // Master only; the id is compared by numeric value.
            return SemiFunc.IsMasterClient()
                && ProtectedPlayersCore.IsProtectedRecordId(rawId, Ids);
        }

        // Whether an actor in the current room is protected, decided on the master: the lobby
        // owner always, else an eligible player whose resolved id is on the list.
        internal static bool IsProtectedActor(int actor)
        {
            // Non-master machines always answer false, whatever the list holds.
            if (actor <= 0 || !SemiFunc.IsMasterClient()) return false;
            // The lobby owner is always protected.
            if (LobbyOwner.IsOwnerActor(actor)) return true;
            var set = Ids;
            // With an empty list, only the owner can be protected.
            if (set.Count == 0) return false;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return false;
            Player player = room.GetPlayer(actor, false);
            if (player == null || !IsEligible(player)) return false;
            // Only the lowest live actor bound to an id is protected by it.
            return ProtectedPlayersCore.IsProtected(
                set, PlayerRegistry.Instance.Resolve(actor), actor, LiveBindings(room));
        }

        // The actors currently protected, computed on the master: the lobby owner plus every
        // eligible player whose id is on the list, each id protecting only its lowest live actor.
        internal static List<int> ComputeProtectedActors()
        {
            var actors = new List<int>();
            if (!SemiFunc.IsMasterClient()) return actors;
            int owner = LobbyOwner.Actor;
            // The owner is included even when the list is empty or the room is unavailable.
            if (owner > 0) actors.Add(owner);
            var set = Ids;
            if (set.Count == 0) return actors;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return actors;

            var eligible = new List<(int actor, string id)>();
            foreach (Player player in room.Players.Values)
                if (player != null && IsEligible(player))
                    eligible.Add((player.ActorNumber, PlayerRegistry.Instance.Resolve(player.ActorNumber)));
            List<(int, string)> live = LiveBindings(room);

            foreach (var (actor, id) in eligible)
                if (actor != owner && ProtectedPlayersCore.IsProtected(set, id, actor, live))
                    actors.Add(actor);
            // Sorted so the same protected set always yields the same order.
            actors.Sort();
            return actors;
        }

        internal static bool SetProtected(string steamId, bool on)
        {
            if (!SemiFunc.IsMasterClient()) return false;
            if (LobbyScope.IsStandIn)
            {
                // A stand-in edits the lobby's own list.
                if (!SteamIdText.IsWellFormed(steamId)) return false;
                if (!LobbyScope.SetProtected(steamId, on, ProtectedNames.NameFor(steamId))) return false;
                ProtectedSync.RecomputeNow();
                return true;
            }
            // False means nothing changed, and the setting is then left as it was.
            if (!ProtectedPlayersCore.TryToggle(ModConfig.ProtectedPlayers.Value, steamId, on, out string newCsv))
                return false;
            // The new text differs from parsedFrom, so the next Ids access re-parses it.
            ModConfig.ProtectedPlayers.Value = newCsv;
            return true;
        }

        // The master and moderators are never protected.
        private static bool IsEligible(Player player)
            => !player.IsMasterClient && !AuthorizedActors.IsModeratorActor(player.ActorNumber);

        // Every room actor with the Steam id it resolves to, if any.
        private static List<(int actor, string id)> LiveBindings(Room room)
        {
            var bindings = new List<(int actor, string id)>(room.Players.Count);
            foreach (int actor in room.Players.Keys)
                bindings.Add((actor, PlayerRegistry.Instance.TryGetSteamId(actor)));
            return bindings;
        }
    }

    // Pure helpers for the protected-ids setting.
    internal static class ProtectedPlayersCore
    {
        internal const int MaxEntries = 64;
        const char Separator = ',';

        internal static HashSet<string> ParseCsv(string csv)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (string piece in csv.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
            {
                // The cap counts only accepted ids. Malformed pieces don't use up a slot, and
                // well-formed ids past 64 are ignored.
                if (set.Count >= MaxEntries) break;
                string id = Unpadded(piece.Trim());
                if (SteamIdText.IsWellFormed(id)) set.Add(id);
            }
            return set;
        }

        // Leading zeros carry nothing; they are dropped so a padded id matches its plain form.
        static string Unpadded(string id)
        {
            // Only all-digit text is unpadded: "007" becomes "7", while anything with another
            // character is returned unchanged.
            if (id.Length < 2 || id[0] != '0') return id;
            foreach (char c in id) if (c < '0' || c > '9') return id;
            return id.TrimStart('0');
        }

        // Canonical form: well-formed, deduplicated, ordinally sorted, capped.
        internal static string FormatCsv(IEnumerable<string> ids)
        {
            return string.Join(Separator.ToString(),
                ids.Where(id => SteamIdText.IsWellFormed(id))
                   .Distinct(StringComparer.Ordinal)
                   .OrderBy(id => id, StringComparer.Ordinal)
                   .Take(MaxEntries));
        }

        internal static bool TryToggle(string csv, string steamId, bool on, out string newCsv)
        {
            // The canonical re-serialization below keeps the setting free of garbage.
            var set = ParseCsv(csv);
            // Turning on adds only below the cap, and an id already present reports no change. A
            // malformed id never changes anything. newCsv is canonical either way.
            bool changed = SteamIdText.IsWellFormed(steamId) && (on ? set.Count < MaxEntries && set.Add(steamId) : set.Remove(steamId));
            newCsv = FormatCsv(set);
            return changed;
        }

        // An actor counts only when its id is in the set and no lower live actor carries the
        // same id.
        internal static bool IsProtected(
            System.Collections.Generic.ICollection<string> set,
            string targetId, int targetActor, System.Collections.Generic.IEnumerable<(int actor, string id)> liveBindings)
        {
            if (targetActor <= 0 || string.IsNullOrEmpty(targetId) || !set.Contains(targetId)) return false;
            foreach (var (actor, id) in liveBindings)
            {
                // Only lower positive actors can shadow the target. The target's own binding is
                // skipped because its actor is not lower.
                if (actor <= 0 || actor >= targetActor) continue;
                if (string.Equals(id, targetId, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        // Parse first, so the comparison happens by numeric value rather than by text.
        internal static bool IsProtectedRecordId(
            string rawId, System.Collections.Generic.IEnumerable<string> set)
        {
            // Zero and non-numeric ids never match, so leading zeros on either side don't affect
            // the comparison.
            if (string.IsNullOrEmpty(rawId) || !ulong.TryParse(rawId, out ulong raw) || raw == 0) return false;
            foreach (string id in set)
                if (SteamIdText.TryParse(id, out ulong parsed) && parsed == raw) return true;
            return false;
        }

        // The wire value takes bare actors (default formatting is culture-sensitive, so the
        // invariant spellings are deliberate); the same cap as the id list.
        internal static string FormatActors(System.Collections.Generic.IEnumerable<int> actors)
        {
            var kept = new System.Collections.Generic.List<string>();
            // Deduplicated and sorted before the cap, so the 64 lowest actors are the ones kept.
            foreach (int actor in System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(actors, a => a > 0)), a => a))
            {
                if (kept.Count >= MaxEntries) break;
                kept.Add(actor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return string.Join(Separator.ToString(), kept);
        }

        // Reject line noise; same entry cap as the id list.
        internal static HashSet<int> ParseActors(string csv)
        {
            var actors = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(csv)) return actors;
            foreach (string piece in csv.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
            {
                if (actors.Count >= MaxEntries) break;
                // NumberStyles.None rejects signs, inner spaces and group separators. Overflowing
                // pieces fail to parse and are skipped.
                if (int.TryParse(piece.Trim(), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int actor) && actor > 0)
                    actors.Add(actor);
            }
            return actors;
        }
    }
}
