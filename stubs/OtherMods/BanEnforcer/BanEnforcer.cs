// Stand-in for the BanEnforcer mod (GUID com.empress.repo.banenforcer), reached by the mod's
// BanEnforcerBridge: a persistent ban list by Steam id (VippyBan.Ban/Unban/IsBanned, the rows of
// EmpressBanManager.BanRecordsSnapshot), kept in a file in the config folder; while this client is
// the host, a banned player who enters the room is removed with the game's ban event (124).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Empress.REPO.BanEnforcer
{
    [BepInPlugin("com.empress.repo.banenforcer", "BanEnforcer", "1.2.0")]
    public class BanEnforcerPlugin : BaseUnityPlugin
    {
        internal static BanEnforcerPlugin Instance;

        private void Awake()
        {
            Instance = this;
            EmpressBanManager.Load(Path.Combine(Paths.ConfigPath, "Empress.BanEnforcer.bans.txt"));
            PhotonNetwork.AddCallbackTarget(new BanWatch());
            Logger.LogInfo($"BanEnforcer loaded, {EmpressBanManager.Count} ban(s)");
        }

        internal static void Log(string line) => Instance?.Logger.LogInfo(line);
    }

    public sealed class BanRecord
    {
        public ulong SteamId { get; set; }
        public string DisplayName { get; set; }
        public string Reason { get; set; }
        public DateTime CreatedUtc { get; set; }
    }

    /// <summary>The public API other mods call.</summary>
    public static class VippyBan
    {
        public static bool Ban(ulong steamId, string reason, string displayName) =>
            EmpressBanManager.Add(steamId, reason, displayName);

        public static bool Unban(ulong steamId) => EmpressBanManager.Remove(steamId);

        public static bool IsBanned(ulong steamId) => EmpressBanManager.Find(steamId) != null;
    }

    public static class EmpressBanManager
    {
        private static readonly List<BanRecord> bans = new List<BanRecord>();
        private static string file;

        internal static int Count => bans.Count;

        public static List<BanRecord> BanRecordsSnapshot() =>
            bans.Select(b => new BanRecord { SteamId = b.SteamId, DisplayName = b.DisplayName, Reason = b.Reason, CreatedUtc = b.CreatedUtc }).ToList();

        internal static BanRecord Find(ulong steamId) => bans.FirstOrDefault(b => b.SteamId == steamId);

        internal static bool Add(ulong steamId, string reason, string displayName)
        {
            if (steamId == 0) return false;
            var record = Find(steamId);
            if (record == null) bans.Add(record = new BanRecord { SteamId = steamId, CreatedUtc = DateTime.UtcNow });
            record.Reason = reason ?? "";
            record.DisplayName = displayName ?? "";
            Save();
            BanEnforcerPlugin.Log($"Banned {steamId} ({record.DisplayName}): {record.Reason}");
            return true;
        }

        internal static bool Remove(ulong steamId)
        {
            if (bans.RemoveAll(b => b.SteamId == steamId) == 0) return false;
            Save();
            BanEnforcerPlugin.Log($"Unbanned {steamId}");
            return true;
        }

        // One ban a line: steamId, created (UTC ticks), name, reason, separated by tabs.
        internal static void Load(string path)
        {
            file = path;
            bans.Clear();
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                if (parts.Length < 4 || !ulong.TryParse(parts[0], out ulong id)) continue;
                long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks);
                bans.Add(new BanRecord { SteamId = id, CreatedUtc = new DateTime(ticks, DateTimeKind.Utc), DisplayName = parts[2], Reason = parts[3] });
            }
        }

        private static void Save()
        {
            if (file == null) return;
            static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
            File.WriteAllLines(file, bans.Select(b => b.SteamId + "\t" + b.CreatedUtc.Ticks.ToString(CultureInfo.InvariantCulture)
                + "\t" + Clean(b.DisplayName) + "\t" + Clean(b.Reason)));
        }
    }

    /// <summary>Removes a banned player who enters the room while this client hosts it.</summary>
    internal sealed class BanWatch : IInRoomCallbacks
    {
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (!PhotonNetwork.IsMasterClient || newPlayer == null) return;
            if (!ulong.TryParse(newPlayer.UserId, out ulong steamId) || EmpressBanManager.Find(steamId) == null) return;
            BanEnforcerPlugin.Log($"Banned player {newPlayer.NickName} ({steamId}) joined - removing");
            PhotonNetwork.RaiseEvent(124, new object[] { newPlayer.ActorNumber },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        public void OnPlayerLeftRoom(Player otherPlayer) { }
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
