using System;
using SharePermissions.Core;
using Steamworks;

namespace SharePermissions.Players
{
    /// <summary>
    /// Steam profile links: the overlay when it is enabled, otherwise (or when the overlay fails) the
    /// browser gets the profile URL.
    /// </summary>
    internal static class SteamUtils
    {
        internal static void OpenProfile(string steamIdString)
        {
            // ulong.TryParse also accepts a leading "+", which this mod's id format refuses everywhere else.
            if (!TryParseValidSteamId(steamIdString, out SteamId steamId)) return;
            // The URL is built from the parsed value, so only the canonical decimal form reaches
            // the browser.
            string url = $"https://steamcommunity.com/profiles/{steamId.Value}";
            try
            {
                if (Steamworks.SteamUtils.IsOverlayEnabled) SteamFriends.OpenUserOverlay(steamId, "steamid");
                else UnityEngine.Application.OpenURL(url);
            }
            catch (Exception ex)
            {
                // A failing overlay falls back to the browser. A failure of that fallback is
                // swallowed because there is nothing further to try.
                Plugin.Logger.LogWarning($"Open Steam profile failed for {steamIdString}: {ex.Message}");
                try { UnityEngine.Application.OpenURL(url); } catch { }
            }
        }

        /// <summary>Strict decimal parse AND Steamworks' own validity rule (SteamId.IsValid).</summary>
        internal static bool TryParseValidSteamId(string steamIdString, out SteamId steamId)
        {
            steamId = default;
            if (!SteamIdText.TryParse(steamIdString, out ulong value)) return false;
            steamId = new SteamId { Value = value };
            // Strict decimal alone is not enough here: a well-formed number can still fail
            // Steamworks' validity rule.
            return steamId.IsValid;
        }
    }
}
