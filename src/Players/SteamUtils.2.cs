/*
 * Opens a player's Steam profile from ID text. It uses the Steam overlay when that is enabled and
 * the system browser otherwise. TryParseValidSteamId gates both paths, so invalid text opens
 * nothing.
 */
using System;
using Steamworks;
using UnityEngine;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    internal static class SteamUtils
    {
        internal static void OpenProfile(string steamIdString)
        {
            SteamId steamId;
            // Unusable id text returns silently, without logging.
            if (!TryParseValidSteamId(steamIdString, out steamId)) return;
            var urlToOpen = $"https://steamcommunity.com/profiles/{steamId.Value}";

            try
            {
                if (Steamworks.SteamUtils.IsOverlayEnabled)
                {
                    SteamFriends.OpenUserOverlay(steamId, "steamid");
                }
                else
                {
                    Application.OpenURL(urlToOpen);
                }
            }
            catch (Exception ex)
            {
                Core.Plugin.Logger.LogWarning($"Open Steam profile failed for {steamIdString}: {ex.Message}");
                // If the overlay call throws, the browser is tried as a fallback, and any failure
                // there is swallowed.
                try { Application.OpenURL(urlToOpen); } catch {}
            }
        }

        // Parse + validity in one place: only 64-bit non-zero ids are usable.
        internal static bool TryParseValidSteamId(string steamIdString, out SteamId steamId)
        {
            steamId = default;
            ulong parsed;
            if (!SteamIdText.TryParse(steamIdString, out parsed)) return false;
            steamId = new SteamId { Value = parsed };
            // SteamIdText accepts "0", so the SteamId's own IsValid check is what rejects values
            // that Steamworks considers invalid.
            return steamId.IsValid;
        }
    }
}
