using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace SharePermissions.Players
{
    /// <summary>
    /// Host-side map of Actor Number to Steam ID.
    ///
    /// Only well-formed Steam IDs are ever bound, and a binding is first-write-wins for the
    /// lifetime of the actor - except a binding taken from the actor's own command envelope,
    /// which gives way to the Steam ID the room states once that is available.
    /// </summary>
    internal sealed class PlayerRegistry
    {
        /// <summary>
        /// One registry per process; it holds state for the current room only and is emptied
        /// through Clear or per actor through Forget.
        /// </summary>
        internal static PlayerRegistry Instance { get; } = new PlayerRegistry();

        /// <summary>
        /// Re-scanning the avatar list is a GetComponent per player, and Resolve is called
        /// often, so the avatar scan is throttled per actor instead of caching the miss -
        /// the miss can heal once the avatar spawns.
        /// </summary>
        private const float AvatarScanInterval = 1f;

        private readonly Dictionary<int, string> actorToSteamId = new Dictionary<int, string>();
        private readonly Dictionary<int, float> nextAvatarScanTime = new Dictionary<int, float>();

        /// <summary>
        /// Actors whose binding came from their own command envelope rather than from
        /// anything the room stated - see <see cref="BindClaimIfAbsent"/>. Such a binding is
        /// checked against the Photon UserId or the avatar once either is available.
        /// Cleared when the actor leaves.
        /// </summary>
        private readonly HashSet<int> claimBound = new HashSet<int>();

        /// <summary>
        /// Private so every caller shares the single instance and its bindings.
        /// </summary>
        private PlayerRegistry() { }

        /// <summary>
        /// The bound Steam ID for an actor, without resolving anything new.
        /// Null means no Steam ID was ever bound.
        /// </summary>
        internal string TryGetSteamId(int actorNumber)
        {
            // A miss here never triggers a UserId or avatar lookup, unlike Resolve.
            return actorToSteamId.TryGetValue(actorNumber, out string steamId) ? steamId : null;
        }

        /// <summary>
        /// Set the Steam ID for an actor, first write wins.
        ///
        /// Re-binding the same actor to a different ID is refused, and the original is kept.
        /// Actor numbers are assigned by the Photon master server and never reused within a
        /// room, so a live actor cannot legitimately acquire a different Steam ID.
        /// </summary>
        internal string BindIfAbsent(int actorNumber, string steamId)
        {
            if (actorToSteamId.TryGetValue(actorNumber, out string bound))
            {
                // The stored ID is returned even when it differs from the one offered, so callers
                // see which ID actually holds.
                return bound;
            }

            // Never let a malformed Steam ID become bound, or permissions keyed on it could
            // match the wrong actor or nobody.
            if (!SteamIdText.IsWellFormed(steamId))
            {
                // Null tells the caller nothing was bound, and the actor stays unbound for a
                // later, better source.
                return null;
            }

            actorToSteamId[actorNumber] = steamId;
            Plugin.Logger.LogInfo($"Bound Steam ID for actor {actorNumber}: {steamId}");
            return steamId;
        }

        /// <summary>
        /// Bind an actor to a Steam ID that arrived inside its own command envelope - the
        /// last-resort source of identity. An existing binding is returned, never
        /// overwritten; a new one is remembered as claimed so it can be checked later.
        /// </summary>
        internal string BindClaimIfAbsent(int actorNumber, string claimedSteamId)
        {
            if (actorToSteamId.TryGetValue(actorNumber, out string bound))
            {
                return bound;
            }

            // A Steam ID that another live actor already states cannot be claimed.
            if (SteamIdText.IsWellFormed(claimedSteamId) && CountLiveClaimants(claimedSteamId) > 0)
            {
                Plugin.Logger.LogWarning(
                    $"Actor {actorNumber}'s command envelope claimed Steam ID {claimedSteamId}, which another actor in the room already states; not bound");
                return null;
            }

            // BindIfAbsent still applies the well-formed check, so a malformed claim returns null
            // and is never marked as claimed.
            string claimed = BindIfAbsent(actorNumber, claimedSteamId);
            if (claimed != null)
            {
                claimBound.Add(actorNumber);
                Plugin.Logger.LogInfo(
                    $"Actor {actorNumber}'s Steam ID came from its own command envelope (no UserId or avatar yet)");
            }
            return claimed;
        }

        /// <summary>
        /// A claimed binding is checked against what the room states once the Photon UserId
        /// or the avatar is available; on a mismatch the room-stated ID replaces the claim.
        /// </summary>
        private void CheckClaim(int actorNumber, string claimed, bool throttled)
        {
            // The Photon UserId is preferred over the avatar because it needs no scan.
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber);

            string roomId = null;
            string source = "";
            if (player != null && SteamIdText.IsWellFormed(player.UserId))
            {
                roomId = player.UserId;
                source = "Photon UserId";
            }
            else
            {
                // Only the avatar path is throttled; a UserId check is cheap and runs every call.
                if (throttled
                    && nextAvatarScanTime.TryGetValue(actorNumber, out float next)
                    && Time.unscaledTime < next)
                {
                    return;
                }
                if (throttled)
                {
                    nextAvatarScanTime[actorNumber] = Time.unscaledTime + AvatarScanInterval;
                }

                // AvatarForActor skips re-owned views, so an avatar taken over by another actor
                // cannot confirm or replace the claim.
                PlayerAvatar avatar = AvatarForActor(actorNumber);
                if (avatar == null)
                {
                    // No avatar yet keeps the actor in claimBound, so the next Resolve tries
                    // again.
                    return;
                }

                string avatarId = SemiFunc.PlayerGetSteamID(avatar);
                if (!SteamIdText.IsWellFormed(avatarId))
                {
                    return;
                }

                roomId = avatarId;
                source = "avatar";
            }

            // The claim has been checked either way from here on.
            claimBound.Remove(actorNumber);

            if (roomId == claimed)
            {
                return;
            }

            // The room-stated ID replaces the claimed binding.
            actorToSteamId[actorNumber] = roomId;
            Plugin.Logger.LogWarning(
                $"Identity mismatch: actor {actorNumber} was bound to the Steam ID its command envelope claimed ({claimed}), "
                + $"but its {source} carries {roomId}. The actor is now bound to {roomId}.");
        }

        /// <summary>
        /// Resolve a Steam ID from an actor number, with fallbacks.
        /// </summary>
        internal string Resolve(int actorNumber)
        {
            return Resolve(actorNumber, throttled: true);
        }

        /// <summary>
        /// Resolve a Steam ID from an actor number, with fallbacks, but bypass the
        /// avatar-scan throttle.
        /// </summary>
        internal string ResolveNow(int actorNumber)
        {
            return Resolve(actorNumber, throttled: false);
        }

        private string Resolve(int actorNumber, bool throttled)
        {
            if (actorToSteamId.TryGetValue(actorNumber, out string cached))
            {
                // A claimed binding is re-checked on every resolve until the room states an ID for
                // the actor.
                if (claimBound.Contains(actorNumber))
                {
                    CheckClaim(actorNumber, cached, throttled);
                    // Read again because CheckClaim may have replaced the binding.
                    return actorToSteamId.TryGetValue(actorNumber, out string current) ? current : null;
                }
                return cached;
            }

            // Fallback 1: Photon UserId
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber);
            // A UserId that is not a well-formed Steam ID makes BindIfAbsent return null, and the
            // avatar scan is tried next.
            if (player != null && !string.IsNullOrEmpty(player.UserId))
            {
                if (BindIfAbsent(actorNumber, player.UserId) is { } idFromUserId)
                {
                    return idFromUserId;
                }
            }

            // Fallback 2: Search avatars (throttled per actor to avoid performance spam).
            float time = Time.unscaledTime;
            // ResolveNow passes throttled false, which scans every time and leaves the throttle
            // timestamp untouched.
            if (!throttled
                || !nextAvatarScanTime.TryGetValue(actorNumber, out float nextTime)
                || time >= nextTime)
            {
                if (throttled)
                {
                    // Stamped before the scan, so a miss still waits one AvatarScanInterval (1
                    // second) before the next scan.
                    nextAvatarScanTime[actorNumber] = time + AvatarScanInterval;
                }

                PlayerAvatar avatar = AvatarForActor(actorNumber);
                if (avatar != null)
                {
                    string idFromAvatar = SemiFunc.PlayerGetSteamID(avatar);
                    if (BindIfAbsent(actorNumber, idFromAvatar) is { } bound)
                    {
                        return bound;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The avatar that actor owns: its view must never have been re-owned, and its
        /// Photon owner must be that actor.
        /// </summary>
        internal PlayerAvatar AvatarForActor(int actorNumber)
        {
            // Photon actor numbers start at 1, so zero or negative never owns a view.
            if (actorNumber <= 0)
            {
                return null;
            }
            GameDirector director = GameDirector.instance;
            if (director == null || director.PlayerList == null)
            {
                return null;
            }
            foreach (PlayerAvatar candidate in director.PlayerList)
            {
                if (candidate == null)
                {
                    continue;
                }
                PhotonView view = candidate.GetComponent<PhotonView>();
                if (view == null)
                {
                    continue;
                }
                // A re-owned view no longer stands for its creator.
                if (view.OwnerActorNr != view.CreatorActorNr)
                {
                    continue;
                }
                if (view.Owner == null || view.Owner.ActorNumber != actorNumber)
                {
                    continue;
                }
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// How many current room actors state this Steam ID as theirs: through the registry
        /// binding, through Player.UserId, or through an avatar owned by a live actor that
        /// carries the id.
        /// </summary>
        internal int CountLiveClaimants(string steamId)
        {
            // Comparison is by parsed numeric value, so "0076" and "76" count as the same ID; zero
            // or unparsable never matches anything.
            if (string.IsNullOrEmpty(steamId) || !ulong.TryParse(steamId, out ulong wanted) || wanted == 0)
            {
                return 0;
            }

            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return 0;
            }

            // A set, so an actor matched through the binding, the UserId and an avatar is counted
            // once.
            HashSet<int> counted = new HashSet<int>();
            foreach (Player photonPlayer in room.Players.Values)
            {
                if (photonPlayer == null)
                {
                    continue;
                }
                if (SameValue(TryGetSteamId(photonPlayer.ActorNumber), wanted) || SameValue(photonPlayer.UserId, wanted))
                {
                    counted.Add(photonPlayer.ActorNumber);
                }
            }

            GameDirector director = GameDirector.instance;
            if (director != null && director.PlayerList != null)
            {
                foreach (PlayerAvatar avatar in director.PlayerList)
                {
                    if (avatar == null)
                    {
                        continue;
                    }
                    PhotonView view = avatar.GetComponent<PhotonView>();
                    // Avatars whose owner has left the room are not counted as live claimants.
                    if (view == null || view.Owner == null || room.GetPlayer(view.Owner.ActorNumber) == null)
                    {
                        continue;
                    }
                    if (SameValue(SemiFunc.PlayerGetSteamID(avatar), wanted))
                    {
                        counted.Add(view.Owner.ActorNumber);
                    }
                }
            }

            return counted.Count;
        }

        private static bool SameValue(string raw, ulong wanted)
        {
            return !string.IsNullOrEmpty(raw) && ulong.TryParse(raw, out ulong value) && value == wanted;
        }

        /// <summary>
        /// Returns -1 when there is no room, the ID is empty, or no actor resolves to it; each call
        /// may bind actors as a side effect of Resolve.
        /// </summary>
        internal int FindActorNumber(string steamId)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || string.IsNullOrEmpty(steamId))
            {
                return -1;
            }

            foreach (Player photonPlayer in room.Players.Values)
            {
                // Exact string match, unlike CountLiveClaimants, which compares numeric values.
                if (Resolve(photonPlayer.ActorNumber) == steamId)
                {
                    return photonPlayer.ActorNumber;
                }
            }

            return -1;
        }

        /// <summary>
        /// Called when the actor leaves, dropping its binding, throttle stamp and claim mark
        /// together.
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
