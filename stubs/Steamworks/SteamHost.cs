// Stand-in for the Steam client itself: the host's side of the Steamworks stand-in. Each game
// instance has its own copy (its own SteamClient); what Steam shares between players (persona
// names, friends lists, lobbies) lives in one plain dictionary the host hands to every instance.
//
// HOST ENTRIES (static, called by reflection inside each game instance):
//   Steamworks.SteamHost.Start(ulong steamId, string name, Dictionary<string, object> world)
//       logs this instance into Steam (SteamClient.IsValid, SteamId, Name). Pass the SAME world
//       dictionary (may start empty) to every instance.
//   Steamworks.SteamHost.SetFriends(ulong[] friends)   this player's friends list (after Start)
//   Steamworks.SteamHost.Invite(ulong steamId)         this player invites another into its lobby
//   Steamworks.SteamHost.OverlayEnabled                (bool, settable) SteamUtils.IsOverlayEnabled
//   Steamworks.SteamHost.Calls                         (List<string>) what the mod asked of Steam
//       that a player would see: "OpenUserOverlay steamid <id>", "SetPlayedWith <id>"
//   Steamworks.SteamClient.RunCallbacks()              each frame: delivers persona answers
//       (SteamFriends.OnPersonaStateChange) asked for by RequestUserInformation
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamHost
    {
        internal static Dictionary<string, object> World = new Dictionary<string, object>();
        public static bool OverlayEnabled { get; set; } = true;
        public static readonly List<string> Calls = new List<string>();

        public static void Start(ulong steamId, string name, Dictionary<string, object> world)
        {
            World = world ?? new Dictionary<string, object>();
            lock (World)
            {
                Names[steamId] = name;
                if (!Friends.ContainsKey(steamId)) Friends[steamId] = new HashSet<ulong>();
            }
            SteamClient.SteamId = steamId;
            SteamClient.Name = name;
            SteamClient.IsValid = true;
        }

        public static void SetFriends(ulong[] friends)
        {
            lock (World) Friends[SteamClient.SteamId] = new HashSet<ulong>(friends ?? new ulong[0]);
        }

        /// <summary>This player invites another into every lobby it is in (Steam's invite, sent
        /// from the overlay): the invited player may then join it whatever its type.</summary>
        public static void Invite(ulong steamId)
        {
            lock (World)
                foreach (var lobby in Lobbies.Values)
                    if (((List<ulong>)lobby["members"]).Contains(SteamClient.SteamId))
                        ((HashSet<ulong>)lobby["invited"]).Add(steamId);
        }

        internal static void Record(string call)
        {
            lock (Calls) Calls.Add(call);
        }

        // The shared tables: every player's persona name, every player's friends, every lobby.
        internal static Dictionary<ulong, string> Names => Table<Dictionary<ulong, string>>("names");
        internal static Dictionary<ulong, HashSet<ulong>> Friends => Table<Dictionary<ulong, HashSet<ulong>>>("friends");
        internal static Dictionary<ulong, Dictionary<string, object>> Lobbies => Table<Dictionary<ulong, Dictionary<string, object>>>("lobbies");

        private static T Table<T>(string key) where T : new()
        {
            lock (World)
            {
                if (!World.TryGetValue(key, out object table)) World[key] = table = new T();
                return (T)table;
            }
        }

        internal static bool AreFriends(ulong a, ulong b)
        {
            lock (World) return Friends.TryGetValue(a, out var set) && set.Contains(b);
        }
    }
}
