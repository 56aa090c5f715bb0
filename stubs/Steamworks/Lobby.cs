// Stand-in for Facepunch Steamworks' Steamworks.Data.Lobby and SteamMatchmaking: Steam lobbies,
// kept in the world the host shares between instances (SteamHost). A lobby has an owner, members,
// a type (Public, FriendsOnly, Private), a joinable switch, a size and key/value data.
// Joining follows the type: Public admits anyone, FriendsOnly the owner's friends, Private nobody;
// a player a member invited (SteamHost.Invite) is admitted whatever the type; a lobby set not
// joinable, or full, admits nobody.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Steamworks.Data
{
    public enum RoomEnter
    {
        Success = 1,
        DoesntExist = 2,
        NotAllowed = 3,
        Full = 4,
        Error = 5,
    }

    public struct Lobby
    {
        public SteamId Id { get; internal set; }

        internal Lobby(SteamId id) { Id = id; }

        private Dictionary<string, object> Record
        {
            get
            {
                lock (SteamHost.World)
                    return SteamHost.Lobbies.TryGetValue(Id.Value, out var record) ? record : null;
            }
        }

        public Friend Owner
        {
            get
            {
                var record = Record;
                return record == null ? default : new Friend((ulong)record["owner"]);
            }
            set
            {
                // Only the owner may hand the lobby on, and only to a member.
                var record = Record;
                if (record == null) return;
                lock (SteamHost.World)
                {
                    if ((ulong)record["owner"] != SteamClient.SteamId.Value) return;
                    if (!((List<ulong>)record["members"]).Contains(value.Id.Value)) return;
                    record["owner"] = value.Id.Value;
                }
            }
        }

        public bool IsOwnedBy(SteamId k) => Owner.Id.Value == k.Value && k.Value != 0;

        public IEnumerable<Friend> Members
        {
            get
            {
                var record = Record;
                if (record == null) return Enumerable.Empty<Friend>();
                lock (SteamHost.World)
                    return ((List<ulong>)record["members"]).Select(id => new Friend(id)).ToList();
            }
        }



        public bool SetJoinable(bool b) => OwnerSets("joinable", b);
        public bool SetPublic() => OwnerSets("type", "Public");
        public bool SetPrivate() => OwnerSets("type", "Private");
        public bool SetFriendsOnly() => OwnerSets("type", "FriendsOnly");

        public bool SetData(string key, string value)
        {
            var record = Record;
            if (record == null) return false;
            lock (SteamHost.World)
            {
                if ((ulong)record["owner"] != SteamClient.SteamId.Value) return false;
                ((Dictionary<string, string>)record["data"])[key] = value;
                return true;
            }
        }


        /// <summary>Enters the lobby as this client, if its type, switch and size allow.</summary>
        public Task<RoomEnter> Join()
        {
            var record = Record;
            if (record == null) return Task.FromResult(RoomEnter.DoesntExist);
            ulong self = SteamClient.SteamId.Value;
            lock (SteamHost.World)
            {
                var members = (List<ulong>)record["members"];
                if (members.Contains(self)) return Task.FromResult(RoomEnter.Success);
                if (!(bool)record["joinable"]) return Task.FromResult(RoomEnter.NotAllowed);
                string type = (string)record["type"];
                ulong owner = (ulong)record["owner"];
                bool invited = ((HashSet<ulong>)record["invited"]).Contains(self);
                if (!invited && (type == "Private" || (type == "FriendsOnly" && !SteamHost.AreFriends(owner, self))))
                    return Task.FromResult(RoomEnter.NotAllowed);
                if (members.Count >= (int)record["max"]) return Task.FromResult(RoomEnter.Full);
                members.Add(self);
                return Task.FromResult(RoomEnter.Success);
            }
        }

        /// <summary>Leaves the lobby; a member takes over an owner who leaves, and an empty lobby
        /// is gone.</summary>
        public void Leave()
        {
            var record = Record;
            if (record == null) return;
            ulong self = SteamClient.SteamId.Value;
            lock (SteamHost.World)
            {
                var members = (List<ulong>)record["members"];
                members.Remove(self);
                if (members.Count == 0) SteamHost.Lobbies.Remove(Id.Value);
                else if ((ulong)record["owner"] == self) record["owner"] = members[0];
            }
        }

        private bool OwnerSets(string key, object value)
        {
            var record = Record;
            if (record == null) return false;
            lock (SteamHost.World)
            {
                if ((ulong)record["owner"] != SteamClient.SteamId.Value) return false;
                record[key] = value;
                return true;
            }
        }
    }
}

namespace Steamworks
{
    using Steamworks.Data;

    public static class SteamMatchmaking
    {
        /// <summary>Makes a lobby owned by this client, with it as the only member (public and
        /// joinable, as Steam makes them), or null when Steam is not running.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!SteamClient.IsValid) return Task.FromResult<Lobby?>(null);
            lock (SteamHost.World)
            {
                var lobbies = SteamHost.Lobbies;
                ulong number = SteamHost.World.TryGetValue("lobbyNumber", out object n) ? (ulong)n + 1 : 1;
                SteamHost.World["lobbyNumber"] = number;
                // A chat id (universe 1, type 7) with the lobby instance flag.
                ulong id = (1ul << 56) | (7ul << 52) | (0x20000ul << 32) | number;
                lobbies[id] = new Dictionary<string, object>
                {
                    ["owner"] = SteamClient.SteamId.Value,
                    ["members"] = new List<ulong> { SteamClient.SteamId.Value },
                    ["type"] = "Public",
                    ["joinable"] = true,
                    ["max"] = maxMembers,
                    ["data"] = new Dictionary<string, string>(),
                    ["invited"] = new HashSet<ulong>(),
                };
                return Task.FromResult<Lobby?>(new Lobby(id));
            }
        }

        /// <summary>Joins a lobby by id; null when it does not exist or refuses this client.</summary>
        public static async Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            var lobby = new Lobby(lobbyId);
            return await lobby.Join() == RoomEnter.Success ? lobby : (Lobby?)null;
        }
    }
}
