// Part of the host's entries into the game stand-in (GameWorld, see GameWorld.cs): what a hostile or
// broken client does to a lobby, for the mod's lobby guards and its flood and ghost checks.
//
//   bool GameWorld.TakeHost()          on the player's instance: asks the room to make this player
//       the master client (a cheat: the room's compare-and-swap passes with the master it knows).
//   bool GameWorld.Flood(int count)    on the player's instance: sends this many RPCs at once from
//       its avatar to the others (PingRPC).
//   bool GameWorld.DestroyAvatar(int actor)   on the player's instance: sends the destroy event
//       (204) for another player's avatar, as a cheat does.
//   bool GameWorld.Announce(string steamId)   on the player's instance: its avatar announces this
//       Steam id as its own (PlayerProfileRPC to everyone), as a cheat does.
//   bool GameWorld.VoiceAs(int actor)  on the player's instance: its voice restarts claiming another
//       player's character (the recorder's user data names that player's voice view), as a cheat does.
//   bool GameWorld.Vanish(int actor)   on one instance: that player's avatar is gone from this game
//       (their game hangs while they stay in the room; the host calls it on every game there).
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

public static partial class GameWorld
{
    public static bool TakeHost()
    {
        var room = PhotonNetwork.CurrentRoom;
        return room != null && !PhotonNetwork.IsMasterClient && room.SetMasterClient(PhotonNetwork.LocalPlayer);
    }

    public static bool Flood(int count)
    {
        var who = PhotonNetwork.InRoom ? Player(PhotonNetwork.LocalPlayer.ActorNumber) : null;
        if (who == null || count <= 0) return false;
        for (int i = 0; i < count; i++) who.photonView.RPC("PingRPC", RpcTarget.Others, 33);
        return true;
    }

    public static bool DestroyAvatar(int actor)
    {
        var target = PhotonNetwork.InRoom ? Player(actor) : null;
        if (target == null || target.isLocal) return false;
        return PhotonNetwork.RaiseEvent(204, new Hashtable { [(byte)0] = target.photonView.ViewID },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    public static bool Announce(string steamId)
    {
        var who = PhotonNetwork.InRoom ? Player(PhotonNetwork.LocalPlayer.ActorNumber) : null;
        if (who == null) return false;
        who.photonView.RPC("PlayerProfileRPC", RpcTarget.All, who.playerName, steamId, who.playerHealth.health, who.playerHealth.maxHealth);
        return true;
    }

    public static bool VoiceAs(int actor)
    {
        var who = PhotonNetwork.InRoom ? Player(PhotonNetwork.LocalPlayer.ActorNumber) : null;
        var other = Player(actor);
        var recorder = who != null && who.voiceChat != null ? who.voiceChat.recorder : null;
        if (recorder == null || other == null || other == who || other.voiceChat == null) return false;
        recorder.enabled = false;   // the voice stops; it starts again on the next frame with the new data
        recorder.UserData = other.voiceChat.photonView.ViewID;
        recorder.enabled = true;
        return true;
    }

    public static bool Vanish(int actor)
    {
        var who = Player(actor);
        if (who == null) return false;
        who.Despawn();
        return true;
    }
}
