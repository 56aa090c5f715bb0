/*
 * Maps Photon actor numbers to Steam ID strings through one shared instance. Resolve returns a
 * cached binding if there is one, otherwise it tries the room player's UserId and then the Steam
 * ID of the avatar that actor owns, binding the first well-formed value. An actor bound from its
 * own envelope claim is re-checked by each Resolve until a UserId or avatar id is found, and a
 * different value replaces the claim. The avatar scan is throttled per actor, and Resolve and
 * CheckClaim share that timer. Forget and Clear empty all three collections together, so no
 * throttle or claim mark outlives its binding.
 */
using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.Players
{
    internal sealed class PlayerRegistry
    {
        /// <summary>
        /// The constructor is private, so every caller reads and writes the same maps through this
        /// instance.
        /// </summary>
        internal static PlayerRegistry Instance { get; } = new PlayerRegistry();

        /// <summary>
        /// Filled by BindIfAbsent and overwritten only by CheckClaim on a mismatch; entries leave
        /// only through Forget or Clear.
        /// </summary>
        private readonly Dictionary<int, string> actorToSteamId = new Dictionary<int, string>();
        /// <summary>
        /// Unscaled-time deadline before which a throttled caller may not scan avatars for that
        /// actor again.
        /// </summary>
        private readonly Dictionary<int, float> nextAvatarScanTime = new Dictionary<int, float>();

        // Actors whose Steam ID was taken from their own command envelope
        // and has not yet been checked against an independent source.
        private readonly HashSet<int> claimBound = new HashSet<int>();

        /// <summary>
        /// In seconds of Time.unscaledTime.
        /// </summary>
        private const float AvatarScanInterval = 1f;

        private PlayerRegistry() { }

        /// <summary>
        /// Cache-only lookup: no Photon or avatar query and no claim check, so an unverified
        /// claimed id comes back as it is.
        /// </summary>
        internal string TryGetSteamId(int actorNumber)
        {
            if (actorToSteamId.TryGetValue(actorNumber, out var id))
            {
                return id;
            }
            return null;
        }

        // Binds only a well-formed id; the first bind for an actor wins.
        internal string BindIfAbsent(int actorNumber, string steamId)
        {
            if (actorToSteamId.TryGetValue(actorNumber, out var existing))
            {
                return existing;
            }

            // A null or malformed id binds nothing and returns null, which leaves the actor open
            // for a later source.
            if (!SteamIdText.IsWellFormed(steamId))
            {
                return null;
            }

            actorToSteamId[actorNumber] = steamId;
            Plugin.Logger.LogInfo($"Bound Steam ID for actor {actorNumber}: {steamId}");
            return steamId;
        }

        // Last-resort binder for an actor that has neither a Photon UserId
        // nor an avatar yet: the id its own command envelope claims is bound
        // if well-formed, and remembered as self-asserted so a later resolve
        // can check it against an independent source. An already-bound actor
        // is never rewritten.
        internal string BindClaimIfAbsent(int actorNumber, string claimedSteamId)
        {
            if (actorToSteamId.TryGetValue(actorNumber, out var existing))
            {
                return existing;
            }

            // claimBound is marked only when the bind succeeded, so a malformed claim leaves
            // nothing to re-check.
            string id = BindIfAbsent(actorNumber, claimedSteamId);
            if (id != null)
            {
                claimBound.Add(actorNumber);
                Plugin.Logger.LogInfo($"Actor {actorNumber}'s Steam ID came from its own command envelope (no UserId or avatar yet)");
            }
            return id;
        }

        // Re-verification of an actor bound from a self-asserted envelope
        // claim. The Photon UserId is consulted first; the avatar fallback is
        // throttled to once per actor per second. Once an independent id is
        // known the claim is no longer checked; on a mismatch the binding is
        // replaced by the independently observed id.
        private void CheckClaim(int actorNumber, string claimed, bool throttled)
        {
            var room = PhotonNetwork.CurrentRoom;
            Photon.Realtime.Player photonPlayer = room?.GetPlayer(actorNumber, false);
            string independent = null;
            string source = "";

            // A UserId that is present but malformed does not count; the avatar is tried instead.
            if (photonPlayer != null && SteamIdText.IsWellFormed(photonPlayer.UserId))
            {
                independent = photonPlayer.UserId;
                source = "Photon UserId";
            }
            else
            {
                float now = Time.unscaledTime;
                // The throttle gates only throttled calls, and ResolveNow neither checks nor moves
                // the deadline, so it does not delay the next throttled scan.
                if (throttled
                    && nextAvatarScanTime.TryGetValue(actorNumber, out float nextScanTime)
                    && now < nextScanTime)
                {
                    return;
                }
                if (throttled)
                {
                    nextAvatarScanTime[actorNumber] = now + AvatarScanInterval;
                }

                PlayerAvatar avatar = AvatarForActor(actorNumber);
                if (avatar == null)
                {
                    // Returning here keeps the actor in claimBound, so the next Resolve checks
                    // again.
                    return;
                }

                string steamId = SemiFunc.PlayerGetSteamID(avatar);
                if (!SteamIdText.IsWellFormed(steamId))
                {
                    return;
                }

                independent = steamId;
                source = "avatar";
            }

            // Removed before the comparison, so a matching independent id also ends further
            // checking.
            claimBound.Remove(actorNumber);

            if (independent == claimed)
            {
                return;
            }

            // Written through the indexer, so this bypasses the first-bind-wins rule of
            // BindIfAbsent.
            actorToSteamId[actorNumber] = independent;
            Plugin.Logger.LogWarning(
                $"Identity mismatch: actor {actorNumber} was bound to the Steam ID its command envelope claimed ({claimed}), " +
                $"but its {source} carries {independent}. The binding now uses the {source} value.");
        }

        /// <summary>
        /// Throttled form: the avatar scan runs at most once per AvatarScanInterval per actor.
        /// </summary>
        internal string Resolve(int actorNumber)
        {
            return Resolve(actorNumber, true);
        }

        /// <summary>
        /// Unthrottled form: scans avatars on every call.
        /// </summary>
        internal string ResolveNow(int actorNumber)
        {
            return Resolve(actorNumber, false);
        }

        private string Resolve(int actorNumber, bool throttled)
        {
            if (actorToSteamId.TryGetValue(actorNumber, out var cached))
            {
                if (claimBound.Contains(actorNumber))
                {
                    CheckClaim(actorNumber, cached, throttled);
                    // Read again because CheckClaim may have replaced the cached value.
                    return actorToSteamId[actorNumber];
                }
                return cached;
            }

            var room = PhotonNetwork.CurrentRoom;
            var player = room?.GetPlayer(actorNumber, false);
            // A non-empty but malformed UserId makes BindIfAbsent return null, and control falls
            // through to the avatar scan.
            if (player != null && !string.IsNullOrEmpty(player.UserId))
            {
                var bound = BindIfAbsent(actorNumber, player.UserId);
                if (bound != null)
                {
                    return bound;
                }
            }

            var now = UnityEngine.Time.unscaledTime;
            // Example: a scan at t=10.2 sets the deadline to 11.2, a call at 10.9 skips the avatar
            // and returns null, and a call at 11.2 scans again. The UserId is still tried on every
            // call.
            if (!throttled || !nextAvatarScanTime.TryGetValue(actorNumber, out var nextTime) || now >= nextTime)
            {
                if (throttled)
                {
                    nextAvatarScanTime[actorNumber] = now + AvatarScanInterval;
                }

                var avatar = AvatarForActor(actorNumber);
                if (avatar != null)
                {
                    var bound = BindIfAbsent(actorNumber, SemiFunc.PlayerGetSteamID(avatar));
                    if (bound != null)
                    {
                        return bound;
                    }
                }
            }

            // Null means no source has a usable id yet; a later call may bind one.
            return null;
        }

        // Requires the avatar's PhotonView to still be creator-owned, so a
        // re-owned avatar is rejected outright rather than attributed to
        // one of the candidate actors.
        internal PlayerAvatar AvatarForActor(int actorNumber)
        {
            // Actor numbers of zero or less are rejected before the player list is walked.
            if (actorNumber <= 0)
            {
                return null;
            }
            var director = GameDirector.instance;
            if (director == null || director.PlayerList == null)
            {
                return null;
            }
            foreach (var avatar in director.PlayerList)
            {
                if (avatar == null)
                {
                    continue;
                }
                var pv = avatar.GetComponent<PhotonView>();
                if (pv == null)
                {
                    continue;
                }
                if (pv.OwnerActorNr != pv.CreatorActorNr)
                {
                    continue;
                }
                // The first avatar whose owner matches is returned; an avatar with no owner is
                // skipped.
                if (pv.Owner != null && pv.Owner.ActorNumber == actorNumber)
                {
                    return avatar;
                }
            }
            return null;
        }

        // Number of distinct live room players currently claiming `steamId`.
        internal int CountLiveClaimants(string steamId)
        {
            // Rejects empty, non-numeric and zero ids. The match is numeric, so "007" and "7"
            // count as the same value.
            if (string.IsNullOrEmpty(steamId) || !ulong.TryParse(steamId, out var wanted) || wanted == 0)
            {
                return 0;
            }

            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return 0;
            }

            // Keyed by actor number, so one actor that matches by cache, by UserId and by avatar
            // is counted once.
            var claimants = new HashSet<int>();

            foreach (var player in room.Players.Values)
            {
                if (player == null)
                {
                    continue;
                }

                if (SameValue(TryGetSteamId(player.ActorNumber), wanted) || SameValue(player.UserId, wanted))
                {
                    claimants.Add(player.ActorNumber);
                }
            }

            var director = GameDirector.instance;
            if (director != null && director.PlayerList != null)
            {
                foreach (var avatar in director.PlayerList)
                {
                    if (avatar == null)
                    {
                        continue;
                    }

                    var pv = avatar.GetComponent<PhotonView>();
                    // Counts the avatar's current owner, and only if that actor is still in the
                    // room.
                    if (pv == null || pv.Owner == null || room.GetPlayer(pv.Owner.ActorNumber, false) == null)
                    {
                        continue;
                    }

                    if (SameValue(SemiFunc.PlayerGetSteamID(avatar), wanted))
                    {
                        claimants.Add(pv.Owner.ActorNumber);
                    }
                }
            }

            return claimants.Count;
        }

        /// <summary>
        /// Null, empty or unparsable text never matches.
        /// </summary>
        private static bool SameValue(string raw, ulong wanted)
        {
            return !string.IsNullOrEmpty(raw)
                && ulong.TryParse(raw, out var parsed)
                && parsed == wanted;
        }

        // Reverse lookup: find the actor number in the room whose resolved
        // Steam ID matches. Returns -1 if no actor matches.
        internal int FindActorNumber(string steamId)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return -1;
            }
            if (string.IsNullOrEmpty(steamId))
            {
                return -1;
            }
            foreach (var player in room.Players.Values)
            {
                // Uses the throttled Resolve, so it can bind or re-check every player in the room.
                // The comparison is exact string equality, and the first match in the room's
                // enumeration order wins.
                if (Resolve(player.ActorNumber) == steamId)
                {
                    return player.ActorNumber;
                }
            }
            return -1;
        }

        /// <summary>
        /// Clears the binding, throttle and claim mark, so a reused actor number starts with
        /// nothing.
        /// </summary>
        internal void Forget(int actorNumber)
        {
            actorToSteamId.Remove(actorNumber);
            nextAvatarScanTime.Remove(actorNumber);
            claimBound.Remove(actorNumber);
        }

        internal void Clear()
        {
            actorToSteamId.Clear();
            nextAvatarScanTime.Clear();
            claimBound.Clear();
        }
    }
}
