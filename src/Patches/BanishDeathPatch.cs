using HarmonyLib;
using Photon.Pun;
using SharePermissions.Core;

namespace SharePermissions.Patches
{
    // A banished player's death is noted before the game sets it, so the host can stand a player
    // who killed themselves up again (Banish.NoteDeath). Their own death reaches the host from
    // their own client; one the host or another player caused does not count.
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    internal static class BanishDeathPatch
    {
        [HarmonyPrefix, HarmonyWrapSafe]
        private static void Prefix(PlayerAvatar __instance, PhotonMessageInfo _info)
        {
            Banish.NoteDeath(__instance, _info.Sender != null && _info.Sender.ActorNumber == ReviveHeal.ActorOf(__instance));
        }
    }
}
