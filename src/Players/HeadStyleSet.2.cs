using System;
using System.Collections.Generic;
using SharePermissions.Core;

namespace SharePermissions.Players;

// The head state a host keeps: both role fallbacks and the per-account overrides. Every setter refuses
// what isn't a known style and reports whether anything changed.
internal sealed class HeadStyleSet
{
    /// <summary>
    /// Keyed by SteamID text exactly as given, so two spellings of one account would be two keys.
    /// SetOverride only takes well-formed ids.
    /// </summary>
    readonly Dictionary<string, string> overrides = new Dictionary<string, string>(StringComparer.Ordinal);

    internal IReadOnlyDictionary<string, string> Overrides => overrides;

    internal string HostHead { get; private set; } = HeadStylesCore.DefaultHostHead;
    internal string ModeratorHead { get; private set; } = HeadStylesCore.DefaultModeratorHead;

    /// <summary>
    /// Returns false both for an unknown id and for no change, so callers cannot tell a refusal
    /// from a no-op.
    /// </summary>
    internal bool SetHostHead(string? id)
    {
        if (!HeadStylesCore.IsKnown(id) || id == HostHead) return false;
        HostHead = id;
        return true;
    }

    internal bool SetModeratorHead(string? id)
    {
        if (!HeadStylesCore.IsKnown(id) || id == ModeratorHead) return false;
        ModeratorHead = id;
        return true;
    }

    // null removes the account's override; a new account is refused once the cap is reached
    internal bool SetOverride(string? steamId, string? id)
    {
        if (!SteamIdText.IsWellFormed(steamId)) return false;
        string key = steamId!;
        // Removal skips the IsKnown check, and returns false if nothing was there.
        if (id == null) return overrides.Remove(key);
        if (!HeadStylesCore.IsKnown(id)) return false;
        // Setting an existing account to a new value is allowed even at the cap. Only a new
        // account is refused.
        if (overrides.TryGetValue(key, out string? current))
        {
            if (current == id) return false;
        }
        else if (overrides.Count >= HeadStylesCore.MaxOverrides)
        {
            return false;
        }
        overrides[key] = id;
        return true;
    }

    internal string? GetOverride(string? steamId) =>
        string.IsNullOrEmpty(steamId) || !overrides.TryGetValue(steamId!, out var id) ? null : id;

    // An override wins; a moderator's own known pick comes next; then the role's fallback. Anyone else
    // without an override resolves to null.
    internal string? Resolve(string? steamId, HeadRole role, string? ownPick = null)
    {
        // Overrides beat both role fallbacks and any own pick.
        string? pinned = GetOverride(steamId);
        if (pinned != null) return pinned;
        // Only moderators get their own pick honoured. A host's own pick is ignored here.
        if (role == HeadRole.Moderator && HeadStylesCore.IsKnown(ownPick)) return ownPick;
        return role switch
        {
            HeadRole.Host => HostHead,
            HeadRole.Moderator => ModeratorHead,
            _ => null,
        };
    }
}
