// The room relay: plays Photon's cloud (master server with its lobby, and the game servers) for every
// game instance of a run. One Relay per run, shared by all instances (stubs/Host is loaded once, in
// the default AssemblyLoadContext); each Photon client of an instance holds a RelayPeer.
//
// An instance is put on the relay by calling, inside it and before its game connects,
//     Photon.Realtime.StandInRelay.Attach(Host.Relay relay, string label)     (by reflection)
// after which every LoadBalancingClient of that instance (PUN's and any voice client) connects here.
//
// It speaks Photon's own protocol in BCL types only, so nothing of an instance's Photon copy crosses:
//   peer.Op(opCode, parameters)  an operation request (Photon's operation and parameter codes, see
//                                stubs/Photon/Realtime/Codes.cs); an ExitGames Hashtable crosses as
//                                a Dictionary<object, object>, a Player as its actor number.
//   peer.Drain()                 the operation responses and events that reached this peer since the
//                                last call, oldest first. The instance's Photon stand-in drains it in
//                                its frame loop, so delivery happens on the receiver's next frame.
// Operations: JoinLobby 229, CreateGame 227, JoinGame 226 (JoinMode 1 = create if missing),
// JoinRandomGame 225 (JoinMode 3 = create if none fits), Leave 254, RaiseEvent 253 (receiver group,
// target actors, room cache: 4 the sender's, dropped when it leaves, 5 the room's; later joiners get
// the cache after their Join), SetProperties 252 (room or actor, with expected values as a
// compare-and-swap). Events raised the way Photon raises them: Join 255 (to everyone in the room, the
// joiner too), Leave 254 (with the new MasterClientId 203 when the master left: the lowest remaining
// actor), PropertiesChanged 253 (to everyone, the sender too), GameList 230 / GameListUpdate 229 to
// peers in the lobby. Actor numbers start at 1; the master client is the room's creator until
// MasterClientId (game property 248) is set or the master leaves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Host
{
    // A response (IsEvent false: Code is the operation) or an event, as delivered to a peer.
    public sealed class RelayMessage
    {
        public bool IsEvent;
        public byte Code;
        public short ReturnCode;
        public string DebugMessage;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
    }

    // What the host reads off a room ("the room" of the commands).
    public sealed class RelayRoomState
    {
        public string Name;
        public int MasterClientId;
        public bool IsOpen, IsVisible, PublishUserId;
        public int MaxPlayers;
        public Dictionary<object, object> Properties;
        public RelayActorState[] Actors;
    }

    public sealed class RelayActorState
    {
        public int ActorNumber;
        public string NickName, UserId, Label;
        public Dictionary<object, object> Properties;
    }

    public sealed class RelayPeer
    {
        readonly Relay relay;
        readonly List<RelayMessage> inbox = new List<RelayMessage>();
        internal RelayRoom Room;
        internal int ActorNr;
        internal bool InLobby;

        internal RelayPeer(Relay relay, string userId, string label) { this.relay = relay; UserId = userId; Label = label; }

        // The authenticated user id (the game sets the Steam id) and a label for the host's logs.
        public string UserId { get; }
        public string Label { get; }
        public bool Connected { get; internal set; } = true;

        public void Op(byte opCode, Dictionary<byte, object> parameters) => relay.Handle(this, opCode, parameters ?? new Dictionary<byte, object>());

        public RelayMessage[] Drain()
        {
            lock (relay.Gate)
            {
                var all = inbox.ToArray();
                inbox.Clear();
                return all;
            }
        }

        public void Disconnect() => relay.Disconnect(this);

        internal void Deliver(RelayMessage m) { if (Connected) inbox.Add(m); }
    }

    internal sealed class RelayActor
    {
        public int Nr;
        public RelayPeer Peer;
        public Dictionary<object, object> Props = new Dictionary<object, object>();
    }

    internal sealed class RelayCached
    {
        public int Sender;
        public byte Code;
        public object Data;
    }

    internal sealed class RelayRoom
    {
        public string Name;
        public int NextActor = 1;
        public int MasterClientId;
        public bool PublishUserId;
        public readonly SortedDictionary<int, RelayActor> Actors = new SortedDictionary<int, RelayActor>();
        public readonly Dictionary<object, object> Props = new Dictionary<object, object>();
        public readonly List<RelayCached> Cache = new List<RelayCached>();

        public bool IsOpen => !(Props.TryGetValue((byte)253, out object v) && v is bool b && !b);
        public bool IsVisible => !(Props.TryGetValue((byte)254, out object v) && v is bool b && !b);
        public int MaxPlayers => Props.TryGetValue((byte)255, out object v) && v != null ? Convert.ToInt32(v) : 0;
        public string[] Listed => Props.TryGetValue((byte)250, out object v) && v is string[] s ? s : new string[0];
    }

    public sealed class Relay
    {
        internal readonly object Gate = new object();
        readonly Dictionary<string, RelayRoom> rooms = new Dictionary<string, RelayRoom>();
        readonly List<RelayPeer> peers = new List<RelayPeer>();

        // The cloud region the relay plays (PhotonNetwork.CloudRegion of every client on it).
        public string Region { get; set; } = "eu";

        // A new connection, for one Photon client of an instance (the game's, or a voice client).
        public RelayPeer Connect(string userId, string label)
        {
            lock (Gate)
            {
                var peer = new RelayPeer(this, userId ?? Guid.NewGuid().ToString("N"), label);
                peers.Add(peer);
                return peer;
            }
        }

        public RelayRoomState[] Rooms()
        {
            lock (Gate)
            {
                return rooms.Values.Select(r => new RelayRoomState
                {
                    Name = r.Name,
                    MasterClientId = r.MasterClientId,
                    IsOpen = r.IsOpen,
                    IsVisible = r.IsVisible,
                    PublishUserId = r.PublishUserId,
                    MaxPlayers = r.MaxPlayers,
                    Properties = new Dictionary<object, object>(r.Props),
                    Actors = r.Actors.Values.Select(a => new RelayActorState
                    {
                        ActorNumber = a.Nr,
                        NickName = a.Props.TryGetValue((byte)255, out object n) ? n as string : null,
                        UserId = a.Peer.UserId,
                        Label = a.Peer.Label,
                        Properties = new Dictionary<object, object>(a.Props),
                    }).ToArray(),
                }).ToArray();
            }
        }

        internal void Disconnect(RelayPeer peer)
        {
            lock (Gate)
            {
                if (!peer.Connected) return;
                if (peer.Room != null) LeaveRoom(peer);
                peer.InLobby = false;
                peer.Connected = false;
                peers.Remove(peer);
            }
        }

        internal void Handle(RelayPeer peer, byte op, Dictionary<byte, object> p)
        {
            lock (Gate)
            {
                if (!peer.Connected) return;
                switch (op)
                {
                    case 229: // JoinLobby
                        peer.InLobby = true;
                        Respond(peer, op, 0, null, null);
                        var list = new Dictionary<object, object>();
                        foreach (var r in rooms.Values) if (r.IsVisible) list[r.Name] = LobbyEntry(r);
                        peer.Deliver(Event(230, new Dictionary<byte, object> { [222] = list }));
                        break;
                    case 227: // CreateGame
                        Create(peer, op, p.TryGetValue(255, out object n) ? n as string : null, Dict(p, 248), p);
                        break;
                    case 226: // JoinGame
                        JoinByName(peer, op, p);
                        break;
                    case 225: // JoinRandomGame
                        JoinRandom(peer, op, p);
                        break;
                    case 254: // Leave
                        if (peer.Room == null) { Respond(peer, op, -3, "Not in a room", null); break; }
                        LeaveRoom(peer);
                        Respond(peer, op, 0, null, null);
                        break;
                    case 253: // RaiseEvent
                        RaiseEvent(peer, p);
                        break;
                    case 252: // SetProperties
                        SetProperties(peer, op, p);
                        break;
                    default:
                        Respond(peer, op, -2, $"Operation {op} is not known to the relay", null);
                        break;
                }
            }
        }

        static Dictionary<object, object> Dict(Dictionary<byte, object> p, byte key) =>
            p.TryGetValue(key, out object v) ? v as Dictionary<object, object> : null;

        static RelayMessage Event(byte code, Dictionary<byte, object> parameters) =>
            new RelayMessage { IsEvent = true, Code = code, Parameters = parameters };

        static void Respond(RelayPeer peer, byte op, short code, string message, Dictionary<byte, object> parameters) =>
            peer.Deliver(new RelayMessage { Code = op, ReturnCode = code, DebugMessage = message, Parameters = parameters ?? new Dictionary<byte, object>() });

        void Create(RelayPeer peer, byte op, string name, Dictionary<object, object> gameProps, Dictionary<byte, object> p)
        {
            if (peer.Room != null) { Respond(peer, op, -3, "Already in a room", null); return; }
            if (string.IsNullOrEmpty(name)) name = Guid.NewGuid().ToString();
            if (rooms.ContainsKey(name)) { Respond(peer, op, 32766, "A game with the specified id already exist.", null); return; }
            var room = new RelayRoom { Name = name, PublishUserId = p.TryGetValue(239, out object pub) && pub is bool b && b };
            if (gameProps != null)
                foreach (var kv in gameProps)
                    if (kv.Value != null && !(kv.Key is byte k && (k == 248 || k == 252 || k == 251))) room.Props[kv.Key] = kv.Value;
            rooms[name] = room;
            Join(peer, op, room, p);
        }

        void JoinByName(RelayPeer peer, byte op, Dictionary<byte, object> p)
        {
            string name = p.TryGetValue(255, out object n) ? n as string : null;
            bool createIfMissing = p.TryGetValue(215, out object mode) && mode is byte m && m == 1;
            if (peer.Room != null) { Respond(peer, op, -3, "Already in a room", null); return; }
            if (name == null || !rooms.TryGetValue(name, out RelayRoom room))
            {
                if (createIfMissing) Create(peer, op, name, Dict(p, 248), p);
                else Respond(peer, op, 32758, "Game does not exist", null);
                return;
            }
            if (!room.IsOpen) { Respond(peer, op, 32764, "Game closed", null); return; }
            if (room.MaxPlayers > 0 && room.Actors.Count >= room.MaxPlayers) { Respond(peer, op, 32765, "Game full", null); return; }
            Join(peer, op, room, p);
        }

        void JoinRandom(RelayPeer peer, byte op, Dictionary<byte, object> p)
        {
            if (peer.Room != null) { Respond(peer, op, -3, "Already in a room", null); return; }
            var expected = Dict(p, 248) ?? new Dictionary<object, object>();
            foreach (var room in rooms.Values)
            {
                if (!room.IsOpen || !room.IsVisible) continue;
                if (room.MaxPlayers > 0 && room.Actors.Count >= room.MaxPlayers) continue;
                bool fits = expected.All(kv => kv.Key is byte k && k == 255
                    ? room.MaxPlayers == Convert.ToInt32(kv.Value)
                    : room.Props.TryGetValue(kv.Key, out object have) && Equals(have, kv.Value));
                if (fits) { Join(peer, op, room, p); return; }
            }
            if (p.TryGetValue(215, out object mode) && mode is byte m && m == 3)
                Create(peer, op, p.TryGetValue(255, out object n) ? n as string : null, Dict(p, 251), p);
            else
                Respond(peer, op, 32760, "No match found", null);
        }

        void Join(RelayPeer peer, byte op, RelayRoom room, Dictionary<byte, object> p)
        {
            var actor = new RelayActor { Nr = room.NextActor++, Peer = peer };
            var props = Dict(p, 249);
            if (props != null) foreach (var kv in props) if (kv.Value != null) actor.Props[kv.Key] = kv.Value;
            if (room.PublishUserId) actor.Props[(byte)253] = peer.UserId;
            if (room.Actors.Count == 0) room.MasterClientId = actor.Nr;
            room.Actors[actor.Nr] = actor;
            peer.Room = room;
            peer.ActorNr = actor.Nr;
            peer.InLobby = false;

            var players = new Dictionary<object, object>();
            foreach (var a in room.Actors.Values) players[a.Nr] = new Dictionary<object, object>(a.Props);
            Respond(peer, op, 0, null, new Dictionary<byte, object>
            {
                [254] = actor.Nr,
                [255] = room.Name,
                [248] = RoomProps(room),
                [249] = players,
                [252] = room.Actors.Keys.ToArray(),
                [203] = room.MasterClientId,
                [239] = room.PublishUserId,
            });
            foreach (var a in room.Actors.Values)
                a.Peer.Deliver(Event(255, new Dictionary<byte, object>
                {
                    [254] = actor.Nr,
                    [249] = new Dictionary<object, object>(actor.Props),
                    [252] = room.Actors.Keys.ToArray(),
                }));
            foreach (var c in room.Cache)
                peer.Deliver(Event(c.Code, new Dictionary<byte, object> { [254] = c.Sender, [245] = c.Data }));
            LobbyUpdate(room, false);
        }

        void LeaveRoom(RelayPeer peer)
        {
            var room = peer.Room;
            int nr = peer.ActorNr;
            room.Actors.Remove(nr);
            peer.Room = null;
            peer.ActorNr = 0;
            if (room.Actors.Count == 0)
            {
                rooms.Remove(room.Name);
                LobbyUpdate(room, true);
                return;
            }
            bool masterLeft = room.MasterClientId == nr;
            if (masterLeft) room.MasterClientId = room.Actors.Keys.First();
            room.Cache.RemoveAll(c => c.Sender == nr);
            var leave = new Dictionary<byte, object> { [254] = nr, [233] = false };
            if (masterLeft) leave[203] = room.MasterClientId;
            foreach (var a in room.Actors.Values) a.Peer.Deliver(Event(254, new Dictionary<byte, object>(leave)));
            LobbyUpdate(room, false);
        }

        void RaiseEvent(RelayPeer peer, Dictionary<byte, object> p)
        {
            var room = peer.Room;
            if (room == null) return;
            byte code = p.TryGetValue(244, out object c) && c is byte cb ? cb : (byte)0;
            p.TryGetValue(245, out object data);
            byte receivers = p.TryGetValue(246, out object r) && r is byte rb ? rb : (byte)0;
            byte cache = p.TryGetValue(247, out object k) && k is byte kb ? kb : (byte)0;
            int[] targets = p.TryGetValue(252, out object t) ? t as int[] : null;

            // 4 AddToRoomCache (dropped when the sender leaves), 5 AddToRoomCacheGlobal (the room's).
            if (cache == 4 || cache == 5)
                room.Cache.Add(new RelayCached { Sender = cache == 5 ? 0 : peer.ActorNr, Code = code, Data = data });

            IEnumerable<RelayActor> to;
            if (targets != null) to = room.Actors.Values.Where(a => targets.Contains(a.Nr));
            else if (receivers == 1) to = room.Actors.Values;
            else if (receivers == 2) to = room.Actors.Values.Where(a => a.Nr == room.MasterClientId);
            else to = room.Actors.Values.Where(a => a.Nr != peer.ActorNr);
            foreach (var a in to.ToArray())
                a.Peer.Deliver(Event(code, new Dictionary<byte, object> { [254] = peer.ActorNr, [245] = data }));
        }

        void SetProperties(RelayPeer peer, byte op, Dictionary<byte, object> p)
        {
            var room = peer.Room;
            if (room == null) { Respond(peer, op, -3, "Not in a room", null); return; }
            var props = Dict(p, 251);
            if (props == null) { Respond(peer, op, -2, "No properties", null); return; }
            int target = p.TryGetValue(254, out object t) && t is int ti ? ti : 0;
            Dictionary<object, object> store;
            if (target > 0)
            {
                if (!room.Actors.TryGetValue(target, out RelayActor actor)) { Respond(peer, op, -2, $"No actor {target} in the room", null); return; }
                store = actor.Props;
            }
            else store = room.Props;

            var expected = Dict(p, 231);
            if (expected != null)
                foreach (var kv in expected)
                {
                    object have = target == 0 && kv.Key is byte mk && mk == 248 ? room.MasterClientId : store.TryGetValue(kv.Key, out object v) ? v : null;
                    if (!Equals(have, kv.Value))
                    {
                        Respond(peer, op, -2, $"CAS update failed: property='{kv.Key}' has value='{have}'", null);
                        return;
                    }
                }
            if (target == 0 && props.TryGetValue((byte)248, out object newMaster))
            {
                if (!(newMaster is int nm) || !room.Actors.ContainsKey(nm))
                {
                    Respond(peer, op, -2, $"MasterClientId {newMaster} is not an actor in the room", null);
                    return;
                }
                room.MasterClientId = nm;
            }
            foreach (var kv in props)
            {
                if (target == 0 && kv.Key is byte gk && gk == 248) continue;
                if (kv.Value == null) store.Remove(kv.Key);
                else store[kv.Key] = kv.Value;
            }
            Respond(peer, op, 0, null, null);
            foreach (var a in room.Actors.Values)
                a.Peer.Deliver(Event(253, new Dictionary<byte, object>
                {
                    [253] = target,
                    [251] = new Dictionary<object, object>(props),
                    [254] = peer.ActorNr,
                }));
            if (target == 0) LobbyUpdate(room, false);
        }

        static Dictionary<object, object> RoomProps(RelayRoom room)
        {
            var d = new Dictionary<object, object>(room.Props)
            {
                [(byte)248] = room.MasterClientId,
                [(byte)252] = room.Actors.Count,
            };
            return d;
        }

        // What a lobby shows of a room: its size, state and the custom properties listed in the lobby.
        static Dictionary<object, object> LobbyEntry(RelayRoom room)
        {
            var d = new Dictionary<object, object>
            {
                [(byte)255] = room.MaxPlayers,
                [(byte)253] = room.IsOpen,
                [(byte)254] = room.IsVisible,
                [(byte)252] = room.Actors.Count,
            };
            foreach (string key in room.Listed)
                if (key != null && room.Props.TryGetValue(key, out object v)) d[key] = v;
            return d;
        }

        void LobbyUpdate(RelayRoom room, bool removed)
        {
            object entry = removed || !room.IsVisible
                ? new Dictionary<object, object> { [(byte)251] = true }
                : LobbyEntry(room);
            foreach (var peer in peers)
                if (peer.InLobby)
                    peer.Deliver(Event(229, new Dictionary<byte, object> { [222] = new Dictionary<object, object> { [room.Name] = entry } }));
        }
    }
}
