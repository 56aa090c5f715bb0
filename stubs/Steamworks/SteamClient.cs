// Stand-in for Facepunch Steamworks' SteamClient, SteamUtils and SteamFriends: this game
// instance's Steam login (set by SteamHost.Start), the overlay switch, persona names and the
// friends calls the mod makes (recorded in SteamHost.Calls for the host to show).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid { get; internal set; }
        public static SteamId SteamId { get; internal set; }
        public static string Name { get; internal set; }

        /// <summary>Delivers Steam's answers that arrived since the last call (Steam answers a
        /// persona request later, never inside the request).</summary>
        public static void RunCallbacks()
        {
            if (!IsValid) return;
            var answered = new List<ulong>();
            lock (SteamHost.World)
            {
                foreach (ulong id in SteamFriends.Requested)
                    if (SteamHost.Names.ContainsKey(id)) answered.Add(id);
                foreach (ulong id in answered)
                {
                    SteamFriends.Requested.Remove(id);
                    SteamFriends.Known.Add(id);
                }
            }
            foreach (ulong id in answered)
                SteamFriends.RaisePersonaStateChange(new Friend(id));
        }
    }

    public static class SteamUtils
    {
        public static bool IsOverlayEnabled => SteamClient.IsValid && SteamHost.OverlayEnabled;
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid) { Id = steamid; }

        /// <summary>The persona name, or "[unknown]" while this client has not learned it
        /// (neither itself, a friend, a member of its lobby nor answered to a request).</summary>
        public string Name
        {
            get
            {
                ulong id = Id.Value;
                if (id == SteamClient.SteamId.Value) return SteamClient.Name;
                lock (SteamHost.World)
                {
                    if (SteamHost.Names.TryGetValue(id, out string name) && SteamFriends.KnowsPersona(id)) return name;
                }
                return "[unknown]";
            }
        }
    }

    public static class SteamFriends
    {
        internal static readonly HashSet<ulong> Known = new HashSet<ulong>();
        internal static readonly HashSet<ulong> Requested = new HashSet<ulong>();

        public static event Action<Friend> OnPersonaStateChange;

        internal static void RaisePersonaStateChange(Friend friend) => OnPersonaStateChange?.Invoke(friend);

        /// <summary>True when Steam has to fetch the persona and will call back
        /// (OnPersonaStateChange, at a later RunCallbacks); false when it is known already.</summary>
        public static bool RequestUserInformation(SteamId steamid, bool nameonly = true)
        {
            lock (SteamHost.World)
            {
                if (steamid.Value == SteamClient.SteamId.Value || KnowsPersona(steamid.Value)) return false;
                Requested.Add(steamid.Value);
                return true;
            }
        }

        public static void SetPlayedWith(SteamId steamid) => SteamHost.Record("SetPlayedWith " + steamid.Value);

        public static void OpenUserOverlay(SteamId id, string type) => SteamHost.Record("OpenUserOverlay " + type + " " + id.Value);

        // Call with SteamHost.World locked.
        internal static bool KnowsPersona(ulong id)
        {
            if (Known.Contains(id) || SteamHost.AreFriends(SteamClient.SteamId, id)) return true;
            foreach (var lobby in SteamHost.Lobbies.Values)
            {
                var members = (List<ulong>)lobby["members"];
                if (members.Contains(id) && members.Contains(SteamClient.SteamId)) return true;
            }
            return false;
        }
    }
}
