using Photon.Realtime;
using SharePermissions.Players;

namespace SharePermissions.Net
{
    // Host-only helpers for keeping the non-host clients aligned with the host's AuthorizedActors.
    internal static class ModeratorSync
    {
        // Full snapshot to the rest of the room, one ack per actor. Each actor's stable id is
        // resolved where known; an unresolved actor rides with "".
        internal static void BroadcastFullModeratorList()
        {
            foreach (var actor in AuthorizedActors.Snapshot())
            {
                // An empty id lets receivers fall back to the actor number.
                var steamId = PlayerRegistry.Instance.Resolve(actor) ?? "";
                CommandSender.Send("InitModeratorAck", new object[] { steamId, actor }, ReceiverGroup.Others);
            }
        }

        /// <summary>Host-authoritative removal, sent to the rest of the room.</summary>
        internal static void BroadcastRemoval(string steamId, int actor)
        {
            // Nothing is sent unless at least one identifier is usable.
            if (string.IsNullOrEmpty(steamId) && actor <= 0) return;

            CommandSender.Send("RemoveModeratorAck", new object[] { steamId ?? "", actor }, ReceiverGroup.Others);
        }

        /// <summary>Caps + effective expiry (empty when the caps are permanent) to the named actor.</summary>
        internal static void SendCapsTo(int actor, string token)
        {
            if (actor <= 0 || string.IsNullOrEmpty(token)) return;

            var expires = GrantExpiry.ExpiresUnix(token);
            // Invariant culture keeps the digits free of locale separators; zero or less means
            // permanent and goes as "".
            var expiresArg = expires > 0 ? expires.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            CommandSender.SendToActors("ModeratorCapsAck",
                new object[] { ModeratorCapsText.Format(PromotedTokenStore.CapsFor(token)), expiresArg },
                new[] { actor });

            // Protected-player and voice-call records ride along with the caps.
            Net.ProtectedSync.SendTo(actor);
            // Both follow the caps so a new moderator receives its whole state in one step.
            Net.CallableSync.SendTo(actor);
        }
    }
}
