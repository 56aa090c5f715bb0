using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Core
{
    /// <summary>
    /// Builds the lobby record that is handed over.  A stand-in passes on the record it holds, with its
    /// bans cut down to the newest; anyone else builds it from its own settings, ban list and protected
    /// players.
    /// </summary>
    internal static class LobbyCopyCapture
    {
        /// <summary>
        /// Builds one record of the lobby.
        /// </summary>
        internal static LobbyCopy Capture(out int bansLeftOut)
        {
            // An out parameter must be set on every path; both paths below overwrite it with the
            // count Newest passes back.
            bansLeftOut = 0;
            if (LobbyScope.IsStandIn && LobbyScope.Copy != null)
            {
                // The trimming below is done on the clone rather than on LobbyScope.Copy itself.
                LobbyCopy standIn = LobbyScope.Copy.Clone();
                standIn.HasLooks = true;
                // The same cap of 2000 as a freshly built record, so a record handed on twice is
                // not larger than the first.
                List<LobbyBan> standInBans = LobbyCopyWire.Newest(standIn.Bans.Values, LobbyCopyWire.MaxCarriedBans,
                    out bansLeftOut);
                // Emptied and refilled so the dictionary holds only the kept bans, keyed by
                // SteamId.
                standIn.Bans.Clear();
                foreach (LobbyBan ban in standInBans)
                    standIn.Bans[ban.SteamId] = ban;
                return standIn;
            }

            LobbyCopy copy = new LobbyCopy
            {
                OwnerSteamId = ModerationActions.LocalSteamClientId,
                OwnerName = MenuUiHelpers.SanitizePlayerName(
                    Photon.Pun.PhotonNetwork.LocalPlayer?.NickName, "Unknown"),
            };

            List<LobbyBan> holderBans = new List<LobbyBan>();
            IReadOnlyList<BanRecord> saved = Bans.Snapshot(out bool read, out bool complete);
            if (!read || !complete)
                // The part we read is still sent; telling the log is the least that can be done about
                // the rest.
                Plugin.Logger.LogWarning(
                    "Hand-over: the ban list could not be read in full; the lobby copy may miss bans");
            foreach (BanRecord record in saved)
            {
                // A record with SteamId 0 has no key to sit under in Bans, so it never enters the
                // copy.
                if (record.SteamId == 0)
                    continue;
                // A default ExpiresUtc goes out as 0 ticks rather than the ticks of DateTime's
                // default.
                holderBans.Add(new LobbyBan(record.SteamId, record.DisplayName, record.Reason,
                    record.CreatedUtc.Ticks, record.ExpiresUtc == default ? 0 : record.ExpiresUtc.Ticks,
                    record.ReasonCode));
            }

            // These are merged before the cap, so the 2000 limit covers saved and lobby bans
            // together.
            if (LobbyScope.IsOwnerBack)
                holderBans.AddRange(LobbyScope.Bans);

            // Where a SteamId appears twice, the ban that Newest yields last overwrites the
            // earlier one.
            foreach (LobbyBan capped in LobbyCopyWire.Newest(holderBans, LobbyCopyWire.MaxCarriedBans,
                out bansLeftOut))
                copy.Bans[capped.SteamId] = capped;

            foreach (string steamId in ProtectedPlayers.ConfiguredIds())
            {
                // At most 64 protected players travel; configured ids after that are dropped. A
                // repeated id overwrites its entry and does not add to the count.
                if (copy.Protected.Count >= LobbyCopyWire.MaxProtected)
                    break;
                copy.Protected[steamId] = ProtectedNames.NameFor(steamId) ?? "";
            }

            // The name colours and heads ride along too, cleaned before they go.
            copy.HostColor = LobbyCopyWire.CleanColor(ModConfig.NameColorHost.Value, true) ?? "";
            copy.ModeratorColor = LobbyCopyWire.CleanColor(ModConfig.NameColorModerator.Value, true) ?? "";
            // A head that will not clean falls back to the built-in head rather than to an empty
            // string, unlike the colours above.
            copy.HostHead = LobbyCopyWire.CleanHead(ModConfig.HeadHost.Value, true) ?? "halo";
            copy.ModeratorHead = LobbyCopyWire.CleanHead(ModConfig.HeadModerator.Value, true) ?? "horns";
            // A key repeated in the setting keeps the value parsed last.
            foreach (KeyValuePair<string, string> pair in
                LobbyCopy.ParseOverridesCsv(ModConfig.NameColorOverrides.Value, false))
                copy.ColorOverrides[pair.Key] = pair.Value;
            foreach (KeyValuePair<string, string> pair in
                LobbyCopy.ParseOverridesCsv(ModConfig.HeadOverrides.Value, true))
                copy.HeadOverrides[pair.Key] = pair.Value;
            copy.HasLooks = true;

            // Every rule rides along cleaned, under the name it is saved with.
            AddRule(copy, "WhoCanJoin",
                ((int)ModConfig.WhoCanJoin.Value).ToString(CultureInfo.InvariantCulture));
            AddRule(copy, "Voice1on1MaxMinutes",
                ModConfig.Voice1on1MaxMinutes.Value.ToString(CultureInfo.InvariantCulture));
            AddRule(copy, "Voice1on1CooldownMinutes",
                ModConfig.Voice1on1CooldownMinutes.Value.ToString(CultureInfo.InvariantCulture));
            AddRule(copy, "Voice1on1PlayersMayCall",
                Bit(ModConfig.Voice1on1PlayersMayCall.Value));
            AddRule(copy, "PlayersBuildHeads", Bit(ModConfig.PlayersBuildHeads.Value));
            AddRule(copy, "StartCountdownSeconds",
                ModConfig.StartCountdownSeconds.Value.ToString(CultureInfo.InvariantCulture));
            AddRule(copy, "ShopStartNeedsRunControl",
                Bit(ModConfig.ShopStartNeedsRunControl.Value));
            AddRule(copy, "GrantAdminMenu", Bit(ModConfig.GrantAdminMenu.Value));
            AddRule(copy, "PunishTumbleSeconds",
                ModConfig.PunishTumbleSeconds.Value.ToString(CultureInfo.InvariantCulture));
            AddRule(copy, "PunishStrengthPercent",
                ModConfig.PunishStrengthPercent.Value.ToString(CultureInfo.InvariantCulture));
            AddRule(copy, "PunishModeratorWaitSeconds",
                ModConfig.PunishModeratorWaitSeconds.Value.ToString(CultureInfo.InvariantCulture));
            AddRule(copy, "AdvertiseInServerList",
                Bit(ModConfig.AdvertiseInServerList.Value));
            AddRule(copy, "ServerListNameColor", ModConfig.ServerListNameColor.Value ?? "");
            return copy;
        }

        /// <summary>
        /// Booleans travel as "1" or "0".
        /// </summary>
        private static string Bit(bool on) => on ? "1" : "0";

        /// <summary>
        /// Cleans one value and keeps the result.  A value that will not clean is left off the copy, so
        /// the stand-in falls back to its own default; only the colour can legitimately be empty.
        /// </summary>
        private static void AddRule(LobbyCopy copy, string key, string raw)
        {
            if (LobbyRulesCore.TryClean(key, raw, out string cleaned))
                copy.Rules[key] = cleaned;
            else if (key == "ServerListNameColor")
                copy.Rules[key] = "";
        }
    }
}
