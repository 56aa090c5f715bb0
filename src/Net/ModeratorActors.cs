using System;
using System.Collections.Generic;
using Photon.Pun;

namespace SharePermissions.Net
{
    /// <summary>
    /// The host's moderators in the room, minus the local player and one
    /// actor, for sends that go to every moderator but their author.
    /// </summary>
    internal static class ModeratorActors
    {
        internal static int[] InRoomExcept(int exceptActor)
        {
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return Array.Empty<int>();
            // -1 when there is no local player; it matches no actor.
            int mine = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            var actors = new List<int>();
            foreach (Photon.Realtime.Player p in room.Players.Values)
            {
                // Passing -1 as exceptActor leaves out only the local player.
                if (p == null || p.ActorNumber == mine || p.ActorNumber == exceptActor) continue;
                if (Players.AuthorizedActors.IsModeratorActor(p.ActorNumber))
                    actors.Add(p.ActorNumber);
            }
            return actors.ToArray();
        }
    }
}
