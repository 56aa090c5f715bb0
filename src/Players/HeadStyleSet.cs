using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// The full head-style picture for one room: the default head for host actors, the default head for
    /// moderator actors, and any number of per-player overrides keyed by Steam id. Pure data and lookup, no
    /// Photon or Unity.
    /// </summary>
    internal sealed class HeadStyleSet
    {
        private readonly Dictionary<string, string> overrides = new Dictionary<string, string>(System.StringComparer.Ordinal);

        internal string HostHead { get; private set; } = HeadStylesCore.DefaultHostHead;

        internal string ModeratorHead { get; private set; } = HeadStylesCore.DefaultModeratorHead;

        internal IReadOnlyDictionary<string, string> Overrides => overrides;

        internal bool SetHostHead(string id)
        {
            // Returns false on no change as well as on refusal. Callers rely on this to skip the
            // config write and the Version bump.
            if (!HeadStylesCore.IsKnown(id) || id == HostHead)
            {
                return false;
            }

            HostHead = id;
            return true;
        }

        internal bool SetModeratorHead(string id)
        {
            if (!HeadStylesCore.IsKnown(id) || id == ModeratorHead)
            {
                return false;
            }

            ModeratorHead = id;
            return true;
        }

        /// <summary>Null clears the override. An id the mod does not ship is rejected outright, as is a new
        /// entry once the list is at its cap.</summary>
        internal bool SetOverride(string steamId, string id)
        {
            if (!SteamIdText.IsWellFormed(steamId))
            {
                return false;
            }

            string key = steamId;
            // Clearing works even at the cap, since a removal never grows the list.
            if (id == null)
            {
                return overrides.Remove(key);
            }

            if (!HeadStylesCore.IsKnown(id))
            {
                return false;
            }

            // The cap blocks only a new Steam id; an existing entry can still be changed when 64
            // are held.
            if (overrides.TryGetValue(key, out string existing))
            {
                if (existing == id)
                {
                    return false;
                }
            }
            else if (overrides.Count >= HeadStylesCore.MaxOverrides)
            {
                return false;
            }

            overrides[key] = id;
            return true;
        }

        internal string GetOverride(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && overrides.TryGetValue(steamId, out string id)
                ? id
                : null;
        }

        /// <summary>The head a given player should be wearing on this lobby.</summary>
        internal string Resolve(string steamId, HeadRole role, string ownPick = null)
        {
            string overridden = GetOverride(steamId);
            if (overridden != null)
            {
                return overridden;
            }

            // A moderator's own pick wins over the moderator default.
            if (role == HeadRole.Moderator && HeadStylesCore.IsKnown(ownPick))
            {
                return ownPick;
            }

            // HeadRole.None with no override yields null.
            return role switch
            {
                HeadRole.Host => HostHead,
                HeadRole.Moderator => ModeratorHead,
                _ => null,
            };
        }
    }
}
