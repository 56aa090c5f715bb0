using System.Collections.Generic;
using System.Linq;

namespace SharePermissions.Players
{
    /// <summary>
    /// The host's temporary-moderator grants: random opaque tokens that carry
    /// their caps from issue, with an optional deadline on the host clock.
    /// </summary>
    internal static class SessionGrants
    {
        const string Prefix = "session-";

        /// <summary>
        /// Static, so grants outlive rooms until Clear is called.
        /// </summary>
        static readonly Dictionary<string, (ModeratorCaps caps, float expiresAt)> grants = new();

        /// <summary>
        /// Issues a grant with the given caps; a positive remaining time sets
        /// its deadline, otherwise it stays open.
        /// </summary>
        internal static string Create(ModeratorCaps caps, int remainingSeconds, float now)
        {
            // The prefix is part of the token and of the dictionary key.
            string token = Prefix + TokenGenerator.NewToken();
            // expiresAt 0f means open. With now 100 and 60 seconds remaining, the deadline is 160.
            grants[token] = (caps, remainingSeconds > 0 ? now + remainingSeconds : 0f);
            return token;
        }

        internal static bool TryGet(string token, out ModeratorCaps caps)
        {
            // Expiry is not checked here. A lapsed grant keeps resolving until it is removed.
            if (token != null && grants.TryGetValue(token, out var grant))
            {
                caps = grant.caps;
                return true;
            }
            caps = ModeratorCaps.None;
            return false;
        }

        /// <summary>When the grant lapses on the host clock; 0f unknown/open.</summary>
        internal static float ExpiresAt(string token) =>
            token != null && grants.TryGetValue(token, out var grant) ? grant.expiresAt : 0f;

        /// <summary>Changes a grant's caps; false when unknown or unchanged.</summary>
        internal static bool SetCaps(string token, ModeratorCaps caps)
        {
            // Unchanged caps report false. The deadline is carried over as is.
            if (token == null || !grants.TryGetValue(token, out var old) || old.caps == caps)
            {
                return false;
            }
            grants[token] = (caps, old.expiresAt);
            return true;
        }

        /// <summary>Resets a grant's remaining time in place.</summary>
        internal static bool SetRemaining(string token, int remainingSeconds, float now)
        {
            if (token == null || !grants.TryGetValue(token, out var old))
            {
                return false;
            }
            // A non-positive time turns the grant open rather than expiring it.
            grants[token] = (old.caps, remainingSeconds > 0 ? now + remainingSeconds : 0f);
            return true;
        }

        internal static void Remove(string token)
        {
            if (token != null)
            {
                grants.Remove(token);
            }
        }

        /// <summary>
        /// The grants whose deadline passed, a snapshot so the sweep may
        /// remove them.
        /// </summary>
        internal static IEnumerable<string> Expired(float now) =>
            grants.Where(kv => kv.Value.expiresAt > 0f && now >= kv.Value.expiresAt)
                .Select(kv => kv.Key).ToList();

        internal static void Clear() => grants.Clear();

        internal static bool IsSession(string token) => token != null && grants.ContainsKey(token);

        internal static bool Any => grants.Count > 0;
    }
}
