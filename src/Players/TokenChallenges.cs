using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// The host's challenges for its <c>sp_rid</c> identity proofs: one nonce per actor, issued on that
    /// actor's ask, kept until the actor is forgotten (leaves the room) or everything is cleared.
    /// Nonces live only in this client's memory.
    /// </summary>
    internal static class TokenChallenges
    {
        private static readonly Dictionary<int, string> byActor = new Dictionary<int, string>();

        /// <summary>Issue a fresh 16-byte challenge for <paramref name="actor"/>, or return the one already on
        /// file.</summary>
        internal static string IssueOrCurrent(int actor)
        {
            // Repeated asks return the same nonce until Forget or Clear, so a proof built from an
            // earlier answer stays verifiable. NewToken output satisfies the IsHexToken check
            // FindHolder applies to nonces.
            if (!byActor.TryGetValue(actor, out string nonce)) { nonce = TokenGenerator.NewToken(); byActor[actor] = nonce; }
            return nonce;
        }

        /// <summary>The outstanding nonce for <paramref name="actor"/>, or null if none was issued.</summary>
        internal static string Current(int actor) => byActor.TryGetValue(actor, out string nonce) ? nonce : null;

        internal static void Forget(int actor) => byActor.Remove(actor);
        internal static void Clear() => byActor.Clear();
    }
}
