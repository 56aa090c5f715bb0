using SharePermissions.Net;
using SharePermissions.Players;

namespace SharePermissions.Core;

/// <summary>
/// Starting and ending a player's tumble the way the game asks for it, for the host's banish, menu
/// teleport and punish and for the spectator getting their body up.
/// </summary>
internal static class TumbleCalls
{
    /// <summary>Asks for the tumble to start (true) or end (false). A start the spectate guard refuses -
    /// on a spectator's body - is not asked for and gives false; otherwise true once asked.</summary>
    internal static bool Request(PlayerTumble tumble, bool isTumbling)
    {
        if (tumble == null) return false;
        if (isTumbling && (ModSpectate.Active || SpectateProtection.Any)
            && SpectateRules.RefusesTumble(true, false, ModSpectate.IsSpectatorBody(tumble.playerAvatar)))
            return false;
        tumble.TumbleRequest(isTumbling, false);
        return true;
    }
}
