using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;

namespace SharePermissions.Net
{
    /// <summary>Moderator fan-out: the host-only sender targets (every moderator in the room
    /// except the host and the given actor).</summary>
    internal static class ModeratorActors
    {
        internal static int[] InRoomExcept(int exceptActor)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return Array.Empty<int>();

            // Without a local player, -1 matches no actor, so no one is skipped as the host.
            int hostActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            var targets = new List<int>();
            foreach (var entry in room.Players.Values)
            {
                // Null entries and the excluded actor are skipped; -1 excludes nobody.
                if (entry == null || entry.ActorNumber == hostActor || entry.ActorNumber == exceptActor) continue;

                // Only moderators are targets.
                if (!AuthorizedActors.IsModeratorActor(entry.ActorNumber)) continue;

                targets.Add(entry.ActorNumber);
            }

            return targets.ToArray();
        }
    }
}
