// Stand-in for the LateJoinPlus mod (GUID exampledev.repo.latejoinplus), reached by the mod's
// LateJoinPlusBridge by type and member names. Its parts that the bridge reads, patches or
// switches: the lists of other mods it takes over (Plugin.Conflicts, OtherLateJoinMods.Known and
// .Off) and its sweep, which switches every mod on the Off list off (its Harmony patches removed,
// its plug-in disabled) on the first frame and again when Photon starts; PunGate (PhotonInitialised,
// Initialised), which applies its Photon guards when Photon starts; the switches Hub.Enabled,
// Hub.SharePermissionsInstalled, Guard.On, HostHijack/VoiceGuard/PublishIds.Enabled; and its
// guard patches Firewall+OnEventPatch (drops a kick or ban event not sent by the host) and
// PublishIds+CreatePatch (rooms it creates publish user ids).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoinPlus
{
    [BepInPlugin("exampledev.repo.latejoinplus", "LateJoinPlus", "0.9.2")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string HarmonyId = "exampledev.repo.latejoinplus";
        internal static Plugin Instance;

        /// <summary>Moderation mods this one replaces: switched off on sight.</summary>
        internal static readonly Dictionary<string, string> Conflicts = new Dictionary<string, string>
        {
            ["RED.SharePermissions"] = "SharePermissions",
        };

        private void Awake()
        {
            Instance = this;
            PhotonNetwork.AddCallbackTarget(new Hub.RoomWatch());
            Logger.LogInfo("LateJoinPlus loaded");
        }

        private void Start() => OtherLateJoinMods.Sweep();

        private void Update() => PunGate.Poll();

        internal static void Log(string line) => Instance?.Logger.LogInfo(line);
    }
}

namespace LateJoinPlus.Core
{
    public static class OtherLateJoinMods
    {
        public class OtherMod
        {
            public string Guid;
            public string Name;
        }

        /// <summary>Other late-join mods, always taken over.</summary>
        internal static readonly Dictionary<string, string> Known = new Dictionary<string, string>
        {
            ["RED.SharePermissions"] = "SharePermissions",
        };

        /// <summary>The loaded mods this one has switched off.</summary>
        public static readonly List<OtherMod> Off = new List<OtherMod>();

        public static void Sweep()
        {
            TakeOver(Known);
            TakeOver(Plugin.Conflicts);
            DropStaticHooks();
            foreach (var mod in Off)
            {
                if (Chainloader.PluginInfos.TryGetValue(mod.Guid, out var info) && info.Instance != null && info.Instance.enabled)
                {
                    info.Instance.enabled = false;
                    Plugin.Log($"LateJoinPlus switched {mod.Name} off: it does the same job");
                }
            }
        }

        /// <summary>Removes the Harmony patches of every mod switched off (those made under its
        /// GUID). Harmony is shared by every game instance the host runs, so only patches whose
        /// code is in this instance's load context are taken.</summary>
        public static void DropStaticHooks()
        {
            var harmony = new Harmony(Plugin.HarmonyId);
            var here = AssemblyLoadContext.GetLoadContext(typeof(Plugin).Assembly);
            foreach (var mod in Off)
                foreach (var original in Harmony.GetAllPatchedMethods().ToList())
                {
                    var info = Harmony.GetPatchInfo(original);
                    if (info == null) continue;
                    foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList())
                        if (patch.owner == mod.Guid && AssemblyLoadContext.GetLoadContext(patch.PatchMethod.Module.Assembly) == here)
                            harmony.Unpatch(original, patch.PatchMethod);
                }
        }

        public static void TakeOver(IDictionary<string, string> mods)
        {
            foreach (var kv in mods)
            {
                if (!Chainloader.PluginInfos.ContainsKey(kv.Key) || Off.Exists(m => m.Guid == kv.Key)) continue;
                Off.Add(new OtherMod { Guid = kv.Key, Name = kv.Value });
            }
        }
    }

    /// <summary>Waits for Photon to start, then applies the guards.</summary>
    public static class PunGate
    {
        public static bool PhotonInitialised { get; private set; }
        public static event Action Initialised;

        internal static void Poll()
        {
            if (PhotonInitialised || !PhotonNetwork.IsConnected) return;
            PhotonInitialised = true;
            var harmony = new Harmony(Plugin.HarmonyId);
            harmony.CreateClassProcessor(typeof(Guard.Firewall.OnEventPatch)).Patch();
            harmony.CreateClassProcessor(typeof(Guard.PublishIds.CreatePatch)).Patch();
            Plugin.Log("LateJoinPlus: Photon started, guards on");
            Initialised?.Invoke();
            OtherLateJoinMods.Sweep();
        }
    }
}

namespace LateJoinPlus.Moderation
{
    public static class Hub
    {
        public static bool Enabled = true;
        /// <summary>Set by SharePermissions: this mod then leaves it the countdown, name colours
        /// and server-list tag.</summary>
        public static bool SharePermissionsInstalled { get; set; }

        public static void OnPlayerEntered(Player player)
        {
            if (!Enabled || player == null) return;
            Plugin.Log($"LateJoinPlus: {player.NickName} joined" + (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.IsOpen ? "" : " a closed room"));
        }

        public static void OnPlayerLeft(Player player)
        {
            if (!Enabled || player == null) return;
            Plugin.Log($"LateJoinPlus: {player.NickName} left");
        }

        internal sealed class RoomWatch : IInRoomCallbacks
        {
            public void OnPlayerEnteredRoom(Player newPlayer) => OnPlayerEntered(newPlayer);
            public void OnPlayerLeftRoom(Player otherPlayer) => OnPlayerLeft(otherPlayer);
            public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
            public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
            public void OnMasterClientSwitched(Player newMasterClient) { }
        }
    }
}

namespace LateJoinPlus.Guard
{
    public static class Guard
    {
        public static bool On = true;
    }

    public static class HostHijack
    {
        public static bool Enabled = true;
    }

    public static class VoiceGuard
    {
        public static bool Enabled = true;
    }

    public static class Firewall
    {
        [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OnEvent), typeof(EventData))]
        public static class OnEventPatch
        {
            // A kick (123) or ban (124) only counts from the host.
            [HarmonyPrefix]
            public static bool Prefix(EventData photonEvent)
            {
                if (!Guard.On || photonEvent == null || (photonEvent.Code != 123 && photonEvent.Code != 124)) return true;
                var master = PhotonNetwork.MasterClient;
                if (master == null || photonEvent.Sender == master.ActorNumber) return true;
                Plugin.Log($"LateJoinPlus Guard: dropped a kick/ban event from actor {photonEvent.Sender}, who is not the host");
                return false;
            }
        }
    }

    public static class PublishIds
    {
        public static bool Enabled = true;

        [HarmonyPatch(typeof(LoadBalancingClient), "OpCreateRoom", typeof(EnterRoomParams))]
        public static class CreatePatch
        {
            [HarmonyPrefix]
            public static void Prefix(EnterRoomParams enterRoomParams)
            {
                if (Enabled && enterRoomParams?.RoomOptions != null) enterRoomParams.RoomOptions.PublishUserId = true;
            }
        }
    }
}
