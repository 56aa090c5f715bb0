using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>
    /// The one rule for starting a shop: the host always, or a moderator
    /// holding RunControl.
    /// </summary>
    internal static class ShopStartRules
    {
        /// <summary>Who may set the host's shop off: the host always, or a granted mod with the cap.</summary>
        internal static bool MayLeaveShop(int actor, int hostActor, bool isModerator, ModeratorCaps caps) =>
            actor > 0 && (actor == hostActor || (isModerator && (caps & ModeratorCaps.RunControl) != 0));
    }
}
