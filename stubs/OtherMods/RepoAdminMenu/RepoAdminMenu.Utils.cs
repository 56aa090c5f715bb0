// Stand-in for the Admin Menu mod, part 2: its utilities (RepoAdminMenu.Utils.*), which the menu's
// buttons call and the mod's gate redirects for a moderator (or calls on the host for a
// moderator's request): player actions, the spawn lists and spawns (through REPOLib), the level
// lists and level change, the extraction points, the upgrades and the settings event (180).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoAdminMenu.Utils
{
    /// <summary>Event 180: "NeedSettings", "SettingsSync" json, "UpgradeSync" steamId key level.</summary>
    public class NetworkUtil : IOnEventCallback
    {
        internal const byte EventCode = 180;

        internal static void Send(object[] body, ReceiverGroup receivers) =>
            PhotonNetwork.RaiseEvent(EventCode, body, new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode || !(photonEvent.CustomData is object[] body) || body.Length == 0) return;
            switch (body[0] as string)
            {
                case "NeedSettings":
                    if (SemiFunc.IsMasterClient()) Settings.UpdateClients();
                    break;
                case "SettingsSync":
                    if (!SemiFunc.IsMasterClient() && body.Length == 2 && body[1] is string json) Settings.loadFromJson(json);
                    break;
                case "UpgradeSync":
                    if (body.Length == 4 && body[1] is string steam && body[2] is string key && body[3] is int level)
                    {
                        var avatar = SemiFunc.PlayerGetFromSteamID(steam);
                        if (avatar != null) UpgradeUtil.UpgradeSync(avatar, key, level);
                    }
                    break;
            }
        }
    }

    public static class UpgradeUtil
    {
        /// <summary>The menu's upgrade slider: set here and sent on (the host tells everybody,
        /// anyone else tells the host).</summary>
        internal static void SetUpgrade(PlayerAvatar avatar, string key, int level)
        {
            UpgradeSync(avatar, key, level);
            if (SemiFunc.IsMultiplayer())
                NetworkUtil.Send(new object[] { "UpgradeSync", SemiFunc.PlayerGetSteamID(avatar), key, level },
                    SemiFunc.IsMasterClient() ? ReceiverGroup.Others : ReceiverGroup.MasterClient);
        }

        /// <summary>Writes the upgrade level into the run's stats.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpgradeSync(PlayerAvatar avatar, string key, int level)
        {
            var stats = StatsManager.instance;
            string steam = avatar == null ? null : SemiFunc.PlayerGetSteamID(avatar);
            if (stats == null || string.IsNullOrEmpty(steam)) return;
            if (!stats.dictionaryOfDictionaries.TryGetValue(key, out var dict))
                stats.dictionaryOfDictionaries[key] = dict = new Dictionary<string, int>();
            dict[steam] = level;
        }
    }

    public static class PlayerUtil
    {
        internal static IEnumerable<PlayerAvatar> Players() =>
            GameDirector.instance != null ? GameDirector.instance.PlayerList.Where(a => a != null).ToList() : new List<PlayerAvatar>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void killPlayer(PlayerAvatar avatar)
        {
            if (avatar != null && !avatar.deadSet) avatar.PlayerDeath(-1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void revivePlayer(PlayerAvatar avatar)
        {
            if (avatar != null && avatar.deadSet) avatar.Revive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void healPlayer(PlayerAvatar avatar)
        {
            var health = avatar != null ? avatar.playerHealth : null;
            if (health != null) health.HealOther(health.maxHealth, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void giveCrown(PlayerAvatar avatar)
        {
            if (avatar != null && SessionManager.instance != null) SessionManager.instance.crownedPlayerSteamID = SemiFunc.PlayerGetSteamID(avatar);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void returnToTruck(PlayerAvatar avatar)
        {
            var truck = TruckSafetySpawnPoint.instance;
            if (avatar != null && truck != null) teleport(avatar, truck.transform.position, truck.transform.rotation);
        }

        /// <summary>Takes the local player to the target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void teleportTo(PlayerAvatar avatar) => teleport(PlayerAvatar.instance, avatar);

        /// <summary>Brings the target to the local player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void summon(PlayerAvatar avatar) => teleport(avatar, PlayerAvatar.instance);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void teleport(PlayerAvatar from, PlayerAvatar to)
        {
            if (from != null && to != null) teleport(from, to.transform.position, to.transform.rotation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void teleport(PlayerAvatar avatar, Vector3 position, Quaternion rotation)
        {
            if (avatar == null) return;
            var body = avatar.tumble != null ? avatar.tumble.physGrabObject : null;
            if (body != null) body.Teleport(position, rotation);
            else avatar.transform.SetPositionAndRotation(position, rotation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void KickPlayer(PlayerAvatar avatar) => Remove(avatar, 123);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BanPlayer(PlayerAvatar avatar) => Remove(avatar, 124);

        // The game's own kick (123) and ban (124) events, naming the actor.
        private static void Remove(PlayerAvatar avatar, byte code)
        {
            var owner = avatar != null && avatar.photonView != null ? avatar.photonView.Owner : null;
            if (owner == null || !SemiFunc.IsMasterClient()) return;
            PhotonNetwork.RaiseEvent(code, new object[] { owner.ActorNumber },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        /// <summary>Each frame on the host: enemies do not see a player set to No Target.</summary>
        internal static void KeepNoTarget()
        {
            var director = EnemyDirector.instance;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || director == null || Settings.instance == null) return;
            foreach (var avatar in Players())
            {
                string steam = SemiFunc.PlayerGetSteamID(avatar);
                if (string.IsNullOrEmpty(steam)) continue;
                bool hidden = director.debugNoVision.Contains(steam);
                if (Settings.isNoTarget(avatar) && !hidden) director.debugNoVision.Add(steam);
                else if (!Settings.isNoTarget(avatar) && hidden) director.debugNoVision.Remove(steam);
            }
        }

        /// <summary>Each frame on the host: a player set to Force Tumble is knocked down again.</summary>
        internal static void KeepForcedTumbling()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Settings.instance == null || Settings.instance.forceTumble.Count == 0) return;
            foreach (var avatar in Players())
                if (Settings.isForceTumble(avatar) && avatar.tumble != null && !avatar.tumble.isTumbling)
                    avatar.tumble.TumbleRequest(true, false);
        }
    }

    public static class ItemUtil
    {
        private static Dictionary<string, Item> items = new Dictionary<string, Item>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            items = new Dictionary<string, Item>();
            if (StatsManager.instance == null) return;
            foreach (var item in StatsManager.instance.itemDictionary.Values)
                if (item != null) items[item.name.Replace("Item ", "")] = item;
        }

        public static Dictionary<string, Item> getItems() => items;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void spawnItem(Item item)
        {
            if (item == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            REPOLib.Modules.Items.SpawnItem(item, SpawnPoint.InFront(), Quaternion.identity);
        }
    }

    public static class ValuableUtil
    {
        private static readonly Dictionary<string, PrefabRef>[] buckets = Enumerable.Range(0, 7).Select(_ => new Dictionary<string, PrefabRef>()).ToArray();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            foreach (var bucket in buckets) bucket.Clear();
            var level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (level == null) return;
            foreach (var preset in level.ValuablePresets)
            {
                if (preset == null) continue;
                Add(0, preset.tiny); Add(1, preset.small); Add(2, preset.medium); Add(3, preset.big);
                Add(4, preset.wide); Add(5, preset.tall); Add(6, preset.veryTall);
            }
        }

        private static void Add(int bucket, List<PrefabRef> prefabs)
        {
            if (prefabs == null) return;
            foreach (var prefab in prefabs)
                if (prefab != null) buckets[bucket][prefab.PrefabName.Replace("Valuable ", "")] = prefab;
        }

        internal static IEnumerable<Dictionary<string, PrefabRef>> Buckets() => buckets;

        public static Dictionary<string, PrefabRef> getTinyValuables() => buckets[0];
        public static Dictionary<string, PrefabRef> getSmallValuables() => buckets[1];
        public static Dictionary<string, PrefabRef> getMediumValuables() => buckets[2];
        public static Dictionary<string, PrefabRef> getBigValuables() => buckets[3];
        public static Dictionary<string, PrefabRef> getWideValuables() => buckets[4];
        public static Dictionary<string, PrefabRef> getTallValuables() => buckets[5];
        public static Dictionary<string, PrefabRef> getVeryTallValuables() => buckets[6];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void spawnValuable(PrefabRef valuable)
        {
            if (valuable == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            REPOLib.Modules.Valuables.SpawnValuable(valuable, SpawnPoint.InFront(), Quaternion.identity);
        }
    }

    public static class EnemyUtil
    {
        private static Dictionary<string, EnemySetup> enemies = new Dictionary<string, EnemySetup>();
        private static Dictionary<string, EnemySetup> modEnemies = new Dictionary<string, EnemySetup>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            enemies = new Dictionary<string, EnemySetup>();
            modEnemies = new Dictionary<string, EnemySetup>();
            var director = EnemyDirector.instance;
            if (director == null) return;
            foreach (var setup in director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3))
                if (setup != null) enemies[setup.name.Replace("Enemy - ", "")] = setup;
            foreach (var setup in REPOLib.Modules.Enemies.RegisteredEnemies)
                if (setup != null) modEnemies[setup.name.Replace("Enemy - ", "")] = setup;
        }

        public static Dictionary<string, EnemySetup> getEnemies() => enemies;
        public static Dictionary<string, EnemySetup> getModEnemies() => modEnemies;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void spawnEnemy(string enemy)
        {
            if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!enemies.TryGetValue(enemy, out var setup) && !modEnemies.TryGetValue(enemy, out setup)) return;
            var me = PlayerAvatar.instance;
            REPOLib.Modules.Enemies.SpawnEnemy(setup, me != null ? me.transform.position : Vector3.zero, Quaternion.identity, false);
        }
    }

    public static class MapUtil
    {
        private static Dictionary<string, Level> maps = new Dictionary<string, Level>();
        private static Dictionary<string, Level> arenas = new Dictionary<string, Level>();
        private static Dictionary<string, Level> shops = new Dictionary<string, Level>();
        private static readonly List<Level> disabled = new List<Level>();

        private static string Key(Level level) => level.name.Replace("Level - ", "");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            var run = RunManager.instance;
            if (run == null) return;
            maps = run.levels.Concat(disabled).Where(l => l != null).Distinct().ToDictionary(Key);
            arenas = new[] { run.levelArena }.Where(l => l != null).ToDictionary(Key);
            shops = run.levelShop.Where(l => l != null).Distinct().ToDictionary(Key);
        }

        public static Dictionary<string, Level> getMaps() => maps;
        public static Dictionary<string, Level> getArenas() => arenas;
        public static Dictionary<string, Level> getShops() => shops;

        internal static bool IsEnabled(Level level) => RunManager.instance != null && RunManager.instance.levels.Contains(level);

        /// <summary>Takes the run to this level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void changeLevel(Level level)
        {
            var run = RunManager.instance;
            if (level == null || run == null || run.restarting || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            run.levelPrevious = run.levelCurrent;
            run.levelCurrent = level;
            if (SemiFunc.IsMultiplayer() && run.runManagerPUN != null && run.runManagerPUN.photonView != null)
                run.runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, level.name, run.levelsCompleted, false);
            SemiFunc.OnSceneSwitch(false, false);
            run.RestartScene();
        }

        /// <summary>Adds the level to the run's rotation or takes it out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void setMapEnabled(Level level, bool enabled)
        {
            var run = RunManager.instance;
            if (level == null || run == null) return;
            if (enabled && !run.levels.Contains(level)) { run.levels.Add(level); disabled.Remove(level); }
            else if (!enabled && run.levels.Remove(level)) disabled.Add(level);
        }
    }

    public static class ExtractionPointUtil
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void discoverNext()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || RoundDirector.instance == null) return;
            RoundDirector.instance.ExtractionPointActivate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void complete()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || RoundDirector.instance == null) return;
            RoundDirector.instance.ExtractionCompleted();
        }
    }

    public static class CosmeticUtil
    {
        /// <summary>A cosmetic box of this rarity from the level's setups, in front of the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void spawnCosmetic(ValuableDirector.Rarity rarity)
        {
            var director = ValuableDirector.instance;
            if (director == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var setup = director.cosmeticWorldObjectSetups.FirstOrDefault(s => s != null && s.rarity == rarity);
            if (setup != null) REPOLib.Modules.Spawner.Spawn(setup.prefab, SpawnPoint.InFront(), Quaternion.identity);
        }
    }

    internal static class SpawnPoint
    {
        /// <summary>A metre in front of the local player, a little up.</summary>
        internal static Vector3 InFront()
        {
            var me = PlayerAvatar.instance;
            if (me == null) return Vector3.zero;
            return me.transform.position + Vector3.up + me.transform.forward;
        }
    }
}
