// Stands in for the game's room ban list (part of NetworkManager): the host remembers the user id
// of each player its ban event (124) names, and removes that player again (the kick event) when
// they come back into the same room; the list ends with the room.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

public partial class NetworkManager
{
    static readonly HashSet<string> bannedUserIds = new HashSet<string>();

    static void RememberBan(int actor)
    {
        var player = PhotonNetwork.IsMasterClient ? PhotonNetwork.CurrentRoom?.GetPlayer(actor) : null;
        if (!string.IsNullOrEmpty(player?.UserId)) bannedUserIds.Add(player.UserId);
    }

    static void RefuseBanned(Player player)
    {
        if (!PhotonNetwork.IsMasterClient || string.IsNullOrEmpty(player.UserId) || !bannedUserIds.Contains(player.UserId)) return;
        PhotonNetwork.RaiseEvent(KickEvent, new object[] { player.ActorNumber },
            new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
    }
}
