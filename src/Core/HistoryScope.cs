/*
 * Picks the scope string for the local session: "me" outside a Photon room, otherwise whatever
 * HistoryScopeCore.OfLobby returns from the master, lobby-owner and room-creation facts; any
 * exception gives "other".
 */
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Core
{
    /// <summary>Engine entry for the history-scope resolution (the testable
    /// core lives in SharePermissions.Players.HistoryScopeCore).</summary>
    internal static class HistoryScope
    {
        internal static string Current()
        {
            try
            {
                if (!global::Photon.Pun.PhotonNetwork.InRoom)
                {
                    return "me";
                }
                bool isMaster = global::Photon.Pun.PhotonNetwork.IsMasterClient;
                // Stays null when this client is the master.
                string masterId = null;
                if (!isMaster)
                {
                    var master = global::Photon.Pun.PhotonNetwork.MasterClient;
                    if (master == null) return "other";
                    // Uses the master's Photon UserId when it is a well-formed Steam ID, else
                    // resolves one from the player registry by actor number.
                    masterId = SteamIdText.IsWellFormed(master.UserId)
                        ? master.UserId
                        : PlayerRegistry.Instance.Resolve(master.ActorNumber);
                }
                return HistoryScopeCore.OfLobby(
                    true, isMaster, LobbyScope.IsStandIn, LobbyScope.OwnerSteamId,
                    HostCapabilities.AnnouncedOwner, masterId,
                    ModerationActions.LocalSteamClientId,
                    CreatedRooms.Contains(global::Photon.Pun.PhotonNetwork.CurrentRoom?.Name));
            }
            catch
            {
                return "other";
            }
        }
    }
}
