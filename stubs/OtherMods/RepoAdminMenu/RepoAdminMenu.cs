// Stand-in for the Admin Menu mod (GUID proferabg.REPO.RepoAdminMenu), which the mod reaches by
// type and member names (AdminMenuBridge, AdminMenuActions, AdminMenuGatePatch, AdminMenuRepairs):
// its settings (Settings: instance, toJson, loadFromJson, UpdateClients, spawnerCount, boomhammer,
// isNoTarget, isForceTumble) shared from the host on event 180, its config (Configuration), its
// menu (Menu: toggleMenu on the menu key or '!menu' in chat (ChatManagerPatch), host only; pages built on MenuLib with addIntSlider and
// the page pre-callbacks), its Boom Hammer patch, and its utilities (Utils.*), which act on the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using RepoAdminMenu.Utils;
using UnityEngine;

namespace RepoAdminMenu
{
    [BepInPlugin("proferabg.REPO.RepoAdminMenu", "RepoAdminMenu", "1.5.2")]
    [BepInDependency("nickklmao.menulib")]
    [BepInDependency("REPOLib")]
    public class RepoAdminMenu : BaseUnityPlugin
    {
        internal const string HarmonyId = "proferabg.REPO.RepoAdminMenu";
        internal static RepoAdminMenu Instance;

        private void Awake()
        {
            Instance = this;
            Configuration.Init(Config);
            Settings.instance = new Settings();
            var harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(Patches.RunManagerPatch)).Patch();
            harmony.CreateClassProcessor(typeof(Patches.BoomHammerPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ChatManagerPatch)).Patch();
            PhotonNetwork.AddCallbackTarget(new NetworkUtil());
            Logger.LogInfo("Admin Menu loaded");
        }

        private void Update()
        {
            if (Input.GetKeyDown(Configuration.MenuKey.Value)) Menu.toggleMenu();
            PlayerUtil.KeepNoTarget();
            PlayerUtil.KeepForcedTumbling();
        }

        internal static void Log(string line) => Instance?.Logger.LogInfo(line);
    }

    public static class Configuration
    {
        public static ConfigEntry<KeyCode> MenuKey { get; private set; }
        public static ConfigEntry<int> MaxSpawnCount { get; private set; }

        internal static void Init(ConfigFile config)
        {
            MenuKey = config.Bind("General", "MenuKey", KeyCode.F4, "Key that opens and closes the Admin Menu (host only)");
            MaxSpawnCount = config.Bind("General", "MaxSpawnCount", 10,
                new ConfigDescription("Most copies one spawn button makes", new AcceptableValueRange<int>(1, 100)));
        }
    }

    public class Settings
    {
        public static Settings instance;

        public int spawnerCount = 1;
        public bool boomhammer;
        public List<string> noTarget = new List<string>();
        public List<string> forceTumble = new List<string>();

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        public string toJson() => JsonSerializer.Serialize(this, Json);

        public static void loadFromJson(string json)
        {
            var loaded = JsonSerializer.Deserialize<Settings>(json, Json);
            if (loaded == null) return;
            instance = loaded;
        }

        /// <summary>After a change (and when a client asks): the host sends its settings to
        /// everybody else.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateClients()
        {
            if (!SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClient() || instance == null) return;
            NetworkUtil.Send(new object[] { "SettingsSync", instance.toJson() }, ReceiverGroup.Others);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool isNoTarget(PlayerAvatar avatar) =>
            avatar != null && instance != null && instance.noTarget.Contains(SemiFunc.PlayerGetSteamID(avatar));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool isForceTumble(PlayerAvatar avatar) =>
            avatar != null && instance != null && instance.forceTumble.Contains(SemiFunc.PlayerGetSteamID(avatar));
    }

    public static class Menu
    {
        private static REPOPopupPage current;
        private static readonly Dictionary<string, Action<string, REPOPopupPage>> preCallbacks = new Dictionary<string, Action<string, REPOPopupPage>>();

        /// <summary>The page on screen, or null (read by the host).</summary>
        public static REPOPopupPage CurrentPage => current != null ? current : null;

        /// <summary>The menu key: opens the menu for the host (or single player), closes it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void toggleMenu()
        {
            if (current != null)
            {
                current.ClosePage();
                current = null;
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Anyone but the host asks the host for the current settings first.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient())
                NetworkUtil.Send(new object[] { "NeedSettings" }, ReceiverGroup.MasterClient);
            OpenPage("main");
        }

        public static void addMenuPreCallback(string id, Action<string, REPOPopupPage> callback) => preCallbacks[id] = callback;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void addIntSlider(string text, Action<int> action, REPOPopupPage page, int min, int max, int defaultValue) =>
            page.AddSlider(text, action, min, max, defaultValue);

        internal static void OpenPage(string name, Action<REPOPopupPage> build = null)
        {
            if (current != null) current.ClosePage();
            current = REPOPopupPage.Create(name);
            foreach (var callback in preCallbacks.Values)
            {
                try { callback(name, current); }
                catch (Exception e) { RepoAdminMenu.Log("Admin Menu page callback failed: " + e.Message); }
            }
            (build ?? (p => BuildPage(name, p)))(current);
        }

        private static void BuildPage(string name, REPOPopupPage page)
        {
            switch (name)
            {
                case "main":
                    page.AddButton("Players", () => OpenPage("players"));
                    page.AddButton("Spawn Item", () => OpenPage("spawnItem"));
                    page.AddButton("Spawn Valuable", () => OpenPage("spawnValuable"));
                    page.AddButton("Spawn Enemy", () => OpenPage("spawnEnemy"));
                    page.AddButton("Spawn Cosmetic", () => OpenPage("spawnCosmetic"));
                    page.AddButton("Map", () => OpenPage("map"));
                    page.AddButton("Level Selector", () => OpenPage("levelSelector"));
                    page.AddButton("Run", () => OpenPage("run"));
                    page.AddButton("Boom Hammer: " + (Settings.instance.boomhammer ? "on" : "off"), () =>
                    {
                        Settings.instance.boomhammer = !Settings.instance.boomhammer;
                        Settings.UpdateClients();
                        OpenPage("main");
                    });
                    addIntSlider("Spawn Count", v => { Settings.instance.spawnerCount = v; Settings.UpdateClients(); }, page, 1,
                        Configuration.MaxSpawnCount.Value, Settings.instance.spawnerCount);
                    break;
                case "players":
                    foreach (var avatar in PlayerUtil.Players())
                    {
                        var target = avatar;
                        page.AddButton(SemiFunc.PlayerGetName(target), () => OpenPage("player", p => BuildPlayerPage(p, target)));
                    }
                    break;
                case "spawnItem":
                    foreach (var kv in ItemUtil.getItems())
                        page.AddButton(kv.Key, () => Repeat(() => ItemUtil.spawnItem(kv.Value)));
                    break;
                case "spawnValuable":
                    foreach (var bucket in ValuableUtil.Buckets())
                        foreach (var kv in bucket)
                            page.AddButton(kv.Key, () => Repeat(() => ValuableUtil.spawnValuable(kv.Value)));
                    break;
                case "spawnEnemy":
                    foreach (var kv in EnemyUtil.getEnemies().Concat(EnemyUtil.getModEnemies()))
                        page.AddButton(kv.Key, () => Repeat(() => EnemyUtil.spawnEnemy(kv.Key)));
                    break;
                case "spawnCosmetic":
                    foreach (ValuableDirector.Rarity rarity in Enum.GetValues(typeof(ValuableDirector.Rarity)))
                        page.AddButton(rarity.ToString(), () => Repeat(() => CosmeticUtil.spawnCosmetic(rarity)));
                    break;
                case "map":
                    foreach (var kv in MapUtil.getMaps())
                    {
                        bool on = MapUtil.IsEnabled(kv.Value);
                        page.AddButton(kv.Key + ": " + (on ? "on" : "off"), () => { MapUtil.setMapEnabled(kv.Value, !on); OpenPage("map"); });
                    }
                    page.AddButton("Discover Extraction", ExtractionPointUtil.discoverNext);
                    page.AddButton("Complete Extraction", ExtractionPointUtil.complete);
                    break;
                case "levelSelector":
                    foreach (var kv in MapUtil.getMaps().Concat(MapUtil.getArenas()).Concat(MapUtil.getShops()))
                        page.AddButton(kv.Key, () => MapUtil.changeLevel(kv.Value));
                    break;
                case "run":
                    var run = RunManager.instance;
                    addIntSlider("Current Level", v => { if (RunManager.instance != null) RunManager.instance.levelsCompleted = v; },
                        page, 0, 100, run != null ? run.levelsCompleted : 0);
                    addIntSlider("Money", v => { if (PunManager.instance != null) PunManager.instance.SetRunStatSet("currency", v); },
                        page, 0, 10000, 0);
                    break;
            }
            page.AddButton("Close", () => toggleMenu());
        }

        private static void BuildPlayerPage(REPOPopupPage page, PlayerAvatar target)
        {
            page.AddButton("Kill", () => PlayerUtil.killPlayer(target));
            page.AddButton("Revive", () => PlayerUtil.revivePlayer(target));
            page.AddButton("Heal", () => PlayerUtil.healPlayer(target));
            page.AddButton("Give Crown", () => PlayerUtil.giveCrown(target));
            page.AddButton("Return To Truck", () => PlayerUtil.returnToTruck(target));
            page.AddButton("Teleport To", () => PlayerUtil.teleportTo(target));
            page.AddButton("Summon", () => PlayerUtil.summon(target));
            page.AddButton("Kick", () => PlayerUtil.KickPlayer(target));
            page.AddButton("Ban", () => PlayerUtil.BanPlayer(target));
            string steam = SemiFunc.PlayerGetSteamID(target);
            page.AddButton("No Target", () => Toggle(Settings.instance.noTarget, steam));
            page.AddButton("Force Tumble", () => Toggle(Settings.instance.forceTumble, steam));
            addIntSlider("Health Upgrade", v => UpgradeUtil.SetUpgrade(target, "playerUpgradeHealth", v), page, 0, 20, 0);
            addIntSlider("Strength Upgrade", v => UpgradeUtil.SetUpgrade(target, "playerUpgradeStrength", v), page, 0, 20, 0);
            page.AddButton("Back", () => OpenPage("players"));
        }

        private static void Toggle(List<string> list, string steam)
        {
            if (string.IsNullOrEmpty(steam)) return;
            if (!list.Remove(steam)) list.Add(steam);
            Settings.UpdateClients();
        }

        private static void Repeat(Action spawn)
        {
            int count = Math.Clamp(Settings.instance.spawnerCount, 1, Configuration.MaxSpawnCount.Value);
            for (int i = 0; i < count; i++) spawn();
        }
    }
}

namespace RepoAdminMenu
{
    /// <summary>"!menu" typed in chat opens the menu (host only) instead of going out as a message.</summary>
    [HarmonyPatch(typeof(ChatManager), nameof(ChatManager.MessageSend))]
    public static class ChatManagerPatch
    {
        [HarmonyPrefix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool MessageSend_Prefix(ChatManager __instance)
        {
            if (!string.Equals(__instance.chatMessage.Trim(), "!menu", StringComparison.OrdinalIgnoreCase)
                || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            if (Menu.CurrentPage == null) Menu.toggleMenu();
            return false;
        }
    }
}

namespace RepoAdminMenu.Patches
{
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    public static class RunManagerPatch
    {
        /// <summary>After each level change (the host's) the lists are read again from the new
        /// level.</summary>
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ChangeLevel_Postfix()
        {
            ItemUtil.Init();
            ValuableUtil.Init();
            EnemyUtil.Init();
            MapUtil.Init();
        }
    }

    /// <summary>Boom Hammer: with the setting on, every hit of the inflatable hammer pops it.</summary>
    [HarmonyPatch(typeof(ItemMeleeInflatableHammer), nameof(ItemMeleeInflatableHammer.OnHit))]
    public static class BoomHammerPatch
    {
        [HarmonyPrefix]
        public static bool OnHit_Prefix(ItemMeleeInflatableHammer __instance)
        {
            if (Settings.instance == null || !Settings.instance.boomhammer) return true;
            __instance.ExplosionRPC(default);
            return false;
        }
    }
}
