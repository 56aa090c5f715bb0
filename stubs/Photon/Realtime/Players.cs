// Stand-in for Photon Realtime's Player, RoomInfo and Room: the client's copy of the room it is in
// (and of the rooms a lobby lists), kept up to date from the relay's responses and events. Setters
// and SetCustomProperties send operations; the change lands here when the relay's
// PropertiesChanged event comes back, as with Photon's BroadcastPropsChangeToAll.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        protected internal Room RoomReference { get; set; }
        readonly LoadBalancingClient client;
        string nickName = string.Empty;

        internal Player(LoadBalancingClient client, string nickName, int actorNumber, bool isLocal)
        {
            this.client = client;
            this.nickName = nickName ?? string.Empty;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public bool IsInactive { get; internal set; }
        public string UserId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        public string NickName
        {
            get => nickName;
            set
            {
                if (nickName == value) return;
                nickName = value ?? string.Empty;
                if (IsLocal && RoomReference != null)
                    client.OpSetPropertiesOfActor(ActorNumber, new Hashtable { [ActorProperties.PlayerName] = nickName }, null);
            }
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            var custom = new Hashtable();
            foreach (var kv in propertiesToSet) if (kv.Key is string) custom[kv.Key] = kv.Value;
            if (custom.Count == 0) return false;
            if (RoomReference == null)
            {
                // Outside a room only the local player's own copy changes; it goes with the next join.
                if (!IsLocal) return false;
                Merge(custom);
                return true;
            }
            return client.OpSetPropertiesOfActor(ActorNumber, custom, expectedValues);
        }

        // Well-known keys (name, user id, inactive) set the fields; string keys are custom.
        internal void Merge(Hashtable props)
        {
            foreach (var kv in props)
            {
                if (kv.Key is byte key)
                {
                    if (key == ActorProperties.PlayerName && kv.Value is string n) nickName = n;
                    else if (key == ActorProperties.UserId) UserId = kv.Value as string;
                    else if (key == ActorProperties.IsInactive) IsInactive = kv.Value is bool b && b;
                }
                else if (kv.Key is string)
                {
                    if (kv.Value == null) CustomProperties.Remove(kv.Key);
                    else CustomProperties[kv.Key] = kv.Value;
                }
            }
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class RoomInfo
    {
        public bool RemovedFromList;
        protected internal string name;
        protected internal int maxPlayers;
        protected internal int playerCount;
        protected internal bool isOpen = true;
        protected internal bool isVisible = true;
        protected internal int masterClientId;
        protected internal string[] propertiesListedInLobby;

        internal RoomInfo(string roomName, Hashtable roomProperties)
        {
            name = roomName;
            if (roomProperties != null) InternalCacheProperties(roomProperties);
        }

        public string Name => name;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public virtual int PlayerCount => playerCount;
        public int MaxPlayers => maxPlayers;
        public bool IsOpen => isOpen;
        public bool IsVisible => isVisible;

        protected internal virtual void InternalCacheProperties(Hashtable props)
        {
            if (props[GamePropertyKey.Removed] is bool removed && removed) { RemovedFromList = true; return; }
            foreach (var kv in props)
            {
                if (kv.Key is byte key)
                {
                    switch (key)
                    {
                        case GamePropertyKey.MaxPlayers: maxPlayers = System.Convert.ToInt32(kv.Value); break;
                        case GamePropertyKey.IsOpen: isOpen = (bool)kv.Value; break;
                        case GamePropertyKey.IsVisible: isVisible = (bool)kv.Value; break;
                        case GamePropertyKey.PlayerCount: playerCount = System.Convert.ToInt32(kv.Value); break;
                        case GamePropertyKey.MasterClientId: masterClientId = (int)kv.Value; break;
                        case GamePropertyKey.PropsListedInLobby: propertiesListedInLobby = kv.Value as string[]; break;
                    }
                }
                else if (kv.Key is string)
                {
                    if (kv.Value == null) CustomProperties.Remove(kv.Key);
                    else CustomProperties[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>
        /// Photon's RoomInfo.ToString also prints the player count, as count/max. This one prints
        /// only maxPlayers.
        /// </summary>
        public override string ToString() => $"Room: '{name}' {(isVisible ? "visible" : "hidden")},{(isOpen ? "open" : "closed")} {maxPlayers} players.";
    }

    public class Room : RoomInfo
    {
        readonly Dictionary<int, Player> players = new Dictionary<int, Player>();

        internal Room(LoadBalancingClient client, string roomName, Hashtable props) : base(roomName, props) { LoadBalancingClient = client; }

        public LoadBalancingClient LoadBalancingClient { get; }
        public Dictionary<int, Player> Players => players;
        public override int PlayerCount => players.Count;
        public int MasterClientId => masterClientId;
        public bool PublishUserId { get; internal set; }
        public string[] PropertiesListedInLobby => propertiesListedInLobby;

        public new bool IsOpen
        {
            get => isOpen;
            set
            {
                if (value != isOpen) LoadBalancingClient.OpSetPropertiesOfRoom(new Hashtable { [GamePropertyKey.IsOpen] = value }, null);
                isOpen = value;
            }
        }

        public new bool IsVisible
        {
            get => isVisible;
            set
            {
                if (value != isVisible) LoadBalancingClient.OpSetPropertiesOfRoom(new Hashtable { [GamePropertyKey.IsVisible] = value }, null);
                isVisible = value;
            }
        }

        public new int MaxPlayers
        {
            get => maxPlayers;
            set
            {
                if (value != maxPlayers) LoadBalancingClient.OpSetPropertiesOfRoom(new Hashtable { [GamePropertyKey.MaxPlayers] = value }, null);
                maxPlayers = value;
            }
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            var custom = new Hashtable();
            foreach (var kv in propertiesToSet) if (kv.Key is string) custom[kv.Key] = kv.Value;
            return custom.Count > 0 && LoadBalancingClient.OpSetPropertiesOfRoom(custom, expectedProperties);
        }

        public bool SetPropertiesListedInLobby(string[] lobbyProps) =>
            LoadBalancingClient.OpSetPropertiesOfRoom(new Hashtable { [GamePropertyKey.PropsListedInLobby] = lobbyProps ?? new string[0] }, null);

        // Asks the server to make another player the master client; only the current master's
        // request passes the server's compare-and-swap.
        public bool SetMasterClient(Player masterClientPlayer)
        {
            if (masterClientPlayer == null || !players.ContainsKey(masterClientPlayer.ActorNumber)) return false;
            return LoadBalancingClient.OpSetPropertiesOfRoom(
                new Hashtable { [GamePropertyKey.MasterClientId] = masterClientPlayer.ActorNumber },
                new Hashtable { [GamePropertyKey.MasterClientId] = masterClientId });
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            int want = findMaster && id == 0 ? masterClientId : id;
            return players.TryGetValue(want, out Player p) ? p : null;
        }

        internal Player[] Sorted => players.Values.OrderBy(p => p.ActorNumber).ToArray();

        internal void StorePlayer(Player p)
        {
            p.RoomReference = this;
            players[p.ActorNumber] = p;
        }

        internal void SetMaster(int actor) => masterClientId = actor;
    }
}
