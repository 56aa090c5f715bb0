/*
 * Turns an actor number into a call role and hands the voice and pairing questions to
 * PlayerCallPolicy, so every decision here rests on RoleOf's ordering.
 */
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net
{
    /// <summary>
    /// Resolves an actor's role in the 1-on-1 call and the call policy
    /// that follows from it. Actor 0 stays closed.
    /// </summary>
    internal static class PlayerCalls
    {
        /// <summary>
        /// The checks run in order: the local actor is Host, and an authorized actor who is also
        /// call-capable counts as Moderator, not Player.
        /// </summary>
        internal static CallRole RoleOf(int actor)
        {
            if (actor <= 0) return CallRole.None;
            // With no local player, -1 never matches, since the actor is already positive.
            int me = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            if (actor == me) return CallRole.Host;
            if (AuthorizedActors.Contains(actor)) return CallRole.Moderator;
            if (CallCapableActors.Contains(actor)) return CallRole.Player;
            return CallRole.None;
        }

        internal static bool MayVoice(int actor)
        {
            return PlayerCallPolicy.MayVoice(RoleOf(actor));
        }

        internal static bool PairHolds(int a, int b)
        {
            return PlayerCallPolicy.PairHolds(RoleOf(a), RoleOf(b));
        }

        internal static bool IsPresent(int actor)
        {
            // Any presence state other than Present counts as absent.
            return MemberPresence.StateOf(actor) == MemberPresenceState.Present;
        }

        internal static bool PlayersMayCall { get { return LobbyRules.Voice1on1PlayersMayCall; } }
    }
}
