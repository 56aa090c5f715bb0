using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net
{
    // The voice seam: role resolution reads the host's own sets (host via the local actor,
    // grants via AuthorizedActors, call-capable players via CallCapableActors) and
    // PlayerCallPolicy decides.
    internal static class PlayerCalls
    {
        internal static CallRole RoleOf(int actor)
        {
            // Non-positive actor numbers never hold a role.
            if (actor <= 0) return CallRole.None;

            int hostActor = PhotonNetwork.LocalPlayer ?.ActorNumber ?? -1;
            // Checks run host first, then moderator, then player, so the most privileged role
            // wins.
            if (actor == hostActor) return CallRole.Host;
            if (AuthorizedActors.Contains(actor)) return CallRole.Moderator;
            if (CallCapableActors.Contains(actor)) return CallRole.Player;
            return CallRole.None;
        }

        internal static bool MayVoice(int actor) => PlayerCallPolicy.MayVoice(RoleOf(actor));

        internal static bool PairHolds(int a, int b) =>
            PlayerCallPolicy.PairHolds(RoleOf(a), RoleOf(b));

        // Presence of the remote actor; see MemberPresence.
        internal static bool IsPresent(int actor) =>
            MemberPresence.StateOf(actor) == MemberPresenceState.Present;

        internal static bool PlayersMayCall => ModConfig.Voice1on1PlayersMayCall.Value;
    }
}
