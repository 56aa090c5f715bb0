using System;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// Host-side broadcasts about the moderator list: rebroadcasting the whole
    /// list so every peer converges, broadcasting one removal, and pushing a
    /// moderator their own capability mask and the host's protected set.
    /// </summary>
    internal static class ModeratorSync
    {
        internal static void BroadcastFullModeratorList()
        {
            foreach (int actor in AuthorizedActors.Snapshot())
            {
                // An unresolved actor goes out with an empty Steam ID rather than being skipped.
                string steamId = PlayerRegistry.Instance.Resolve(actor) ?? "";
                CommandSender.Send("InitModeratorAck", new object[] { steamId, actor }, ReceiverGroup.All);
            }
        }

        internal static void BroadcastRemoval(string steamId, int actor)
        {
            // At least one of steamId and actor must identify the moderator.
            if (string.IsNullOrEmpty(steamId) && actor <= 0) return;
            CommandSender.Send("RemoveModeratorAck", new object[] { steamId ?? "", actor }, ReceiverGroup.All);
        }

        /// <summary>The moment a grant stops being valid, in Unix seconds:
        /// the end of a session grant (now + what's left of its deadline),
        /// a timed grant's expiry, or 0 for an open-ended one.</summary>
        internal static long GrantEndUnix(string token)
        {
            if (!SessionGrants.IsSession(token))
                return GrantExpiry.ExpiresUnix(token);
            float at = SessionGrants.ExpiresAt(token);
            // A session grant without a deadline is open-ended.
            if (at <= 0f) return 0L;
            // Rounding up means the grant never ends early. For example, 12.3 s left gives 13. A
            // passed deadline gives now.
            long secondsLeft = (long)Math.Ceiling(at - UnityEngine.Time.realtimeSinceStartup);
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (secondsLeft > 0 ? secondsLeft : 0L);
        }

        /// <summary>Sends the actor's current caps, their grant's end, the
        /// protected roster and the callable set.</summary>
        internal static void SendCapsTo(int actor, string token)
        {
            if (actor <= 0 || string.IsNullOrEmpty(token)) return;
            long endUnix = GrantEndUnix(token);
            CommandSender.SendToActors("ModeratorCapsAck",
                new object[] { ModeratorCapsText.Format(PromotedTokenStore.CapsFor(token)),
                               endUnix > 0 ? endUnix.ToString(CultureInfo.InvariantCulture) : "" },
                new int[] { actor });
            ProtectedSync.SendTo(actor);
            CallableSync.SendTo(actor);
        }
    }
}
