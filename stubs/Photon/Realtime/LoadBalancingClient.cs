// Stand-in for Photon Realtime's LoadBalancingClient and LoadBalancingPeer, over the host's room
// relay (stubs/Host/Relay.cs) instead of Photon's cloud.
//
// The host's door (set once per game instance, by reflection, before the game connects):
//     Photon.Realtime.StandInRelay.Attach(Host.Relay relay, string label)
// Every LoadBalancingClient of the instance (PUN's PhotonNetwork.NetworkingClient, and a voice
// client's own) connects to that relay; label names the instance in the relay's room listing.
//
// Operations go out on LoadBalancingPeer.SendOutgoingCommands (PUN's PhotonHandler calls it each
// LateUpdate, a VoiceConnection each frame); the relay's answers and events are dispatched by
// Dispatch on the client's next frame: every event passes through OnEvent(EventData) (the mod
// patches it) before the callback targets and EventReceived get it; room creation goes through
// OpCreateRoom / OpJoinOrCreateRoom / OpJoinRandomOrCreateRoom with their EnterRoomParams.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public static class StandInRelay
    {
        internal static Host.Relay Relay;
        internal static string Label;

        public static void Attach(Host.Relay relay, string label)
        {
            Relay = relay;
            Label = label;
        }
    }

    /// <summary>
    /// Photon's LoadBalancingPeer carries the operation methods, but this one adds nothing. The
    /// client's Op methods queue their sends on the inherited outgoing list instead.
    /// </summary>
    public class LoadBalancingPeer : PhotonPeer { }

    public class LoadBalancingClient
    {
        enum JoinType { Create, Join, JoinOrCreate, JoinRandomOrCreate }

        readonly List<object> targets = new List<object>();
        readonly Queue<Action> local = new Queue<Action>();
        readonly Queue<Host.RelayMessage> pending = new Queue<Host.RelayMessage>();
        Host.RelayPeer peer;
        JoinType lastJoin;

        public LoadBalancingClient()
        {
            LocalPlayer = new Player(this, string.Empty, -1, true);
        }

        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public AuthenticationValues AuthValues { get; set; }
        public string UserId
        {
            get => AuthValues?.UserId;
            set => (AuthValues ??= new AuthenticationValues()).UserId = value;
        }
        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public Room CurrentRoom { get; private set; }
        public Player LocalPlayer { get; private set; }
        public string CloudRegion { get; private set; }

        public bool IsConnected => peer != null && peer.Connected && State != ClientState.Disconnecting && State != ClientState.Disconnected;
        public bool IsConnectedAndReady => IsConnected && (State == ClientState.ConnectedToMasterServer || State == ClientState.JoinedLobby || State == ClientState.Joined);
        public bool InLobby => State == ClientState.JoinedLobby;
        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;

        public string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        public event Action<EventData> EventReceived;
        public event Action<OperationResponse> OpResponseReceived;

        /// <summary>
        /// Photon's client queues callback target additions and removals and applies them before
        /// its next callback dispatch. This stub changes the list at once, and Each works on a copy
        /// so that a change made during a callback does not break its loop.
        /// </summary>
        public void AddCallbackTarget(object target)
        {
            if (target != null && !targets.Contains(target)) targets.Add(target);
        }

        public void RemoveCallbackTarget(object target) => targets.Remove(target);

        /// <summary>
        /// Photon's callback containers let a target's exception propagate. Here each call is
        /// wrapped, so the exception is logged and the remaining targets still run. Destroyed Unity
        /// objects are skipped.
        /// </summary>
        void Each<T>(Action<T> call)
        {
            foreach (var t in targets.ToArray())
            {
                if (!(t is T typed) || !targets.Contains(t)) continue;
                if (t is UnityEngine.Object o && o == null) continue;
                try { call(typed); }
                catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
            }
        }

        // ---- connection ----

        public bool ConnectUsingSettings(AppSettings settings)
        {
            // Unlike Photon, no name server or region ping is involved. The client attaches
            // straight to the relay set by StandInRelay.Attach, AppIdRealtime is never read, and
            // CloudRegion is FixedRegion or else the relay's region. Without an attached relay it
            // fails and reports OnDisconnected(ExceptionOnConnect) on the next Dispatch.
            if (IsConnected) return false;
            var relay = StandInRelay.Relay;
            if (relay == null)
            {
                State = ClientState.Disconnected;
                local.Enqueue(() => Each<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.ExceptionOnConnect)));
                return false;
            }
            peer = relay.Connect(UserId, StandInRelay.Label);
            LocalPlayer.UserId = peer.UserId;
            CloudRegion = string.IsNullOrEmpty(settings?.FixedRegion) ? relay.Region : settings.FixedRegion;
            LoadBalancingPeer.IsConnected = true;
            State = ClientState.ConnectingToMasterServer;
            local.Enqueue(() =>
            {
                State = ClientState.ConnectedToMasterServer;
                Each<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            });
            return true;
        }

        public void Disconnect()
        {
            if (peer == null || State == ClientState.Disconnected) return;
            peer.Disconnect();
            peer = null;
            LoadBalancingPeer.IsConnected = false;
            LoadBalancingPeer.outgoing.Clear();
            pending.Clear();
            State = ClientState.Disconnecting;
            local.Enqueue(() =>
            {
                State = ClientState.Disconnected;
                CloudRegion = null;
                if (CurrentRoom != null)
                {
                    LeftRoomCleanup();
                    Each<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                }
                Each<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
            });
        }

        void LeftRoomCleanup()
        {
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            LocalPlayer.RoomReference = null;
        }

        // ---- operations ----

        bool Send(byte op, Dictionary<byte, object> parameters)
        {
            var to = peer;
            if (to == null || !to.Connected) return false;
            LoadBalancingPeer.outgoing.Add(() => to.Op(op, parameters));
            return true;
        }

        public bool OpJoinLobby(TypedLobby lobby)
        {
            // The lobby argument is ignored and no lobby name or type is sent, whereas Photon
            // sends them. Every client lands in the one default lobby.
            if (!IsConnectedAndReady || InRoom) return false;
            State = ClientState.JoiningLobby;
            return Send(OperationCode.JoinLobby, new Dictionary<byte, object>());
        }

        static Hashtable GameProperties(RoomOptions o)
        {
            var h = new Hashtable();
            o ??= new RoomOptions();
            if (o.CustomRoomProperties != null)
                foreach (var kv in o.CustomRoomProperties) if (kv.Key is string) h[kv.Key] = kv.Value;
            h[GamePropertyKey.IsOpen] = o.IsOpen;
            h[GamePropertyKey.IsVisible] = o.IsVisible;
            h[GamePropertyKey.PropsListedInLobby] = o.CustomRoomPropertiesForLobby ?? new string[0];
            if (o.MaxPlayers > 0) h[GamePropertyKey.MaxPlayers] = o.MaxPlayers;
            return h;
        }

        Dictionary<object, object> ActorProperties(EnterRoomParams p)
        {
            var h = new Hashtable();
            foreach (var kv in LocalPlayer.CustomProperties) h[kv.Key] = kv.Value;
            if (p?.PlayerProperties != null) foreach (var kv in p.PlayerProperties) h[kv.Key] = kv.Value;
            h[Realtime.ActorProperties.PlayerName] = LocalPlayer.NickName;
            return Wire.OutTable(h);
        }

        bool CanEnter => IsConnectedAndReady && !InRoom && State != ClientState.Joining;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpCreateRoom(EnterRoomParams enterRoomParams)
        {
            if (!CanEnter) return false;
            lastJoin = JoinType.Create;
            State = ClientState.Joining;
            return Send(OperationCode.CreateGame, new Dictionary<byte, object>
            {
                [ParameterCode.RoomName] = enterRoomParams?.RoomName,
                [ParameterCode.GameProperties] = Wire.OutTable(GameProperties(enterRoomParams?.RoomOptions)),
                [ParameterCode.PlayerProperties] = ActorProperties(enterRoomParams),
                [ParameterCode.PublishUserId] = enterRoomParams?.RoomOptions?.PublishUserId ?? false,
            });
        }

        public bool OpJoinRoom(EnterRoomParams enterRoomParams)
        {
            if (!CanEnter || string.IsNullOrEmpty(enterRoomParams?.RoomName)) return false;
            lastJoin = JoinType.Join;
            State = ClientState.Joining;
            return Send(OperationCode.JoinGame, new Dictionary<byte, object>
            {
                [ParameterCode.RoomName] = enterRoomParams.RoomName,
                [ParameterCode.PlayerProperties] = ActorProperties(enterRoomParams),
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams)
        {
            if (!CanEnter || string.IsNullOrEmpty(enterRoomParams?.RoomName)) return false;
            lastJoin = JoinType.JoinOrCreate;
            State = ClientState.Joining;
            return Send(OperationCode.JoinGame, new Dictionary<byte, object>
            {
                [ParameterCode.RoomName] = enterRoomParams.RoomName,
                [ParameterCode.JoinMode] = (byte)1,
                [ParameterCode.GameProperties] = Wire.OutTable(GameProperties(enterRoomParams.RoomOptions)),
                [ParameterCode.PlayerProperties] = ActorProperties(enterRoomParams),
                [ParameterCode.PublishUserId] = enterRoomParams.RoomOptions?.PublishUserId ?? false,
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpJoinRandomOrCreateRoom(OpJoinRandomRoomParams opJoinRandomRoomParams, EnterRoomParams createRoomParams)
        {
            // opJoinRandomRoomParams is never read, so no expected-properties filter, matchmaking
            // mode or player limit reaches the relay. Photon's operation sends them.
            if (!CanEnter) return false;
            lastJoin = JoinType.JoinRandomOrCreate;
            State = ClientState.Joining;
            return Send(OperationCode.JoinRandomGame, new Dictionary<byte, object>
            {
                [ParameterCode.JoinMode] = (byte)3,
                [ParameterCode.RoomName] = createRoomParams?.RoomName,
                [ParameterCode.Properties] = Wire.OutTable(GameProperties(createRoomParams?.RoomOptions)),
                [ParameterCode.PlayerProperties] = ActorProperties(createRoomParams),
                [ParameterCode.PublishUserId] = createRoomParams?.RoomOptions?.PublishUserId ?? false,
            });
        }

        public bool OpLeaveRoom(bool becomeInactive)
        {
            // becomeInactive is ignored and no inactive flag is sent, whereas Photon sends it so
            // that the actor can stay in the room as inactive.
            if (!InRoom) return false;
            State = ClientState.Leaving;
            return Send(OperationCode.Leave, new Dictionary<byte, object>());
        }

        public virtual bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            // sendOptions is never read, so reliability, encryption and channel choices do not
            // reach the relay. Photon's client passes them to its peer.
            var o = raiseEventOptions ?? RaiseEventOptions.Default;
            var p = new Dictionary<byte, object>
            {
                [ParameterCode.Code] = eventCode,
                [ParameterCode.Data] = Wire.Out(customEventContent),
                [ParameterCode.ReceiverGroup] = (byte)o.Receivers,
                [ParameterCode.Cache] = (byte)o.CachingOption,
            };
            if (o.TargetActors != null) p[ParameterCode.ActorList] = (int[])o.TargetActors.Clone();
            if (o.InterestGroup != 0) p[ParameterCode.Group] = o.InterestGroup;
            return Send(OperationCode.RaiseEvent, p);
        }

        public bool OpSetPropertiesOfRoom(Hashtable gameProperties, Hashtable expectedProperties)
        {
            if (!InRoom || gameProperties == null || gameProperties.Count == 0) return false;
            var p = new Dictionary<byte, object> { [ParameterCode.Properties] = Wire.OutTable(gameProperties) };
            if (expectedProperties != null && expectedProperties.Count > 0) p[ParameterCode.ExpectedValues] = Wire.OutTable(expectedProperties);
            return Send(OperationCode.SetProperties, p);
        }

        public bool OpSetPropertiesOfActor(int actorNr, Hashtable actorProperties, Hashtable expectedProperties)
        {
            if (!InRoom || actorProperties == null || actorProperties.Count == 0) return false;
            var p = new Dictionary<byte, object>
            {
                [ParameterCode.ActorNr] = actorNr,
                [ParameterCode.Properties] = Wire.OutTable(actorProperties),
            };
            if (expectedProperties != null && expectedProperties.Count > 0) p[ParameterCode.ExpectedValues] = Wire.OutTable(expectedProperties);
            return Send(OperationCode.SetProperties, p);
        }

        // ---- incoming ----

        // Dispatches what the relay delivered, one message at a time while keepGoing holds (PUN stops
        // when IsMessageQueueRunning is turned off, and the rest waits for a later frame).
        internal void Dispatch(Func<bool> keepGoing)
        {
            while (local.Count > 0) local.Dequeue()();
            if (peer != null) foreach (var m in peer.Drain()) pending.Enqueue(m);
            while (pending.Count > 0 && (keepGoing == null || keepGoing()))
            {
                var m = pending.Dequeue();
                int bytes = 12;
                var parameters = new Dictionary<byte, object>();
                foreach (var kv in m.Parameters) parameters[kv.Key] = Wire.In(kv.Value, CurrentRoom, ref bytes);
                LoadBalancingPeer.ByteCountCurrentDispatch = bytes;
                if (m.IsEvent)
                {
                    var ev = new EventData { Code = m.Code };
                    foreach (var kv in parameters) ev.Parameters[kv.Key] = kv.Value;
                    OnEvent(ev);
                }
                else
                {
                    OnOperationResponse(new OperationResponse
                    {
                        OperationCode = m.Code,
                        ReturnCode = m.ReturnCode,
                        DebugMessage = m.DebugMessage,
                        Parameters = parameters,
                    });
                }
                LoadBalancingPeer.ByteCountCurrentDispatch = 0;
            }
        }

        // One frame of service: what arrived, then what is queued to go out.
        public void Service()
        {
            Dispatch(null);
            LoadBalancingPeer.SendOutgoingCommands();
        }

        public virtual void OnOperationResponse(OperationResponse r)
        {
            switch (r.OperationCode)
            {
                case OperationCode.CreateGame:
                case OperationCode.JoinGame:
                case OperationCode.JoinRandomGame:
                    if (r.ReturnCode != 0)
                    {
                        State = ClientState.ConnectedToMasterServer;
                        if (lastJoin == JoinType.Create) Each<IMatchmakingCallbacks>(c => c.OnCreateRoomFailed(r.ReturnCode, r.DebugMessage));
                        else Each<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(r.ReturnCode, r.DebugMessage));
                        break;
                    }
                    // Photon gets a game-server address from this response and reconnects before
                    // entering. Here the response already carries the room, actors and master, so
                    // EnterRoom builds CurrentRoom at once, and the Join event that follows fires
                    // OnJoinedRoom.
                    EnterRoom(r);
                    break;
                // Photon's client returns to the master server after leaving and reports
                // OnConnectedToMaster once connected there. With no server switch here, both
                // callbacks fire in the same dispatch as the Leave response.
                case OperationCode.Leave:
                    if (CurrentRoom != null) LeftRoomCleanup();
                    State = ClientState.ConnectedToMasterServer;
                    Each<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                    Each<IConnectionCallbacks>(c => c.OnConnectedToMaster());
                    break;
                case OperationCode.JoinLobby:
                    if (State == ClientState.JoiningLobby) State = ClientState.JoinedLobby;
                    Each<ILobbyCallbacks>(c => c.OnJoinedLobby());
                    break;
                case OperationCode.SetProperties:
                    if (r.ReturnCode != 0) UnityEngine.Debug.LogWarning($"Operation SetProperties failed: {r.ReturnCode} {r.DebugMessage}");
                    break;
            }
            OpResponseReceived?.Invoke(r);
        }

        void EnterRoom(OperationResponse r)
        {
            var room = new Room(this, r[ParameterCode.RoomName] as string, r[ParameterCode.GameProperties] as Hashtable)
            {
                PublishUserId = r[ParameterCode.PublishUserId] is bool pub && pub,
            };
            int me = (int)r[ParameterCode.ActorNr];
            LocalPlayer.ActorNumber = me;
            if (r[ParameterCode.PlayerProperties] is Hashtable players)
                foreach (var kv in players)
                {
                    int nr = (int)kv.Key;
                    var p = nr == me ? LocalPlayer : new Player(this, null, nr, false);
                    if (kv.Value is Hashtable props) p.Merge(props);
                    room.StorePlayer(p);
                }
            room.StorePlayer(LocalPlayer);
            if (r[ParameterCode.MasterClientId] is int master) room.SetMaster(master);
            CurrentRoom = room;
            State = ClientState.Joined;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEvent(EventData photonEvent)
        {
            var room = CurrentRoom;
            switch (photonEvent.Code)
            {
                case EventCode.GameList:
                case EventCode.GameListUpdate:
                    var list = new List<RoomInfo>();
                    if (photonEvent[ParameterCode.GameList] is Hashtable games)
                        foreach (var kv in games) list.Add(new RoomInfo(kv.Key as string, kv.Value as Hashtable));
                    Each<ILobbyCallbacks>(c => c.OnRoomListUpdate(list));
                    break;

                case EventCode.Join:
                    if (room == null) break;
                    int joined = photonEvent.Sender;
                    if (joined == LocalPlayer.ActorNumber)
                    {
                        if (photonEvent[ParameterCode.PlayerProperties] is Hashtable mine) LocalPlayer.Merge(mine);
                        if (lastJoin == JoinType.Create || (lastJoin != JoinType.Join && joined == 1 && room.PlayerCount == 1))
                            Each<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
                        Each<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
                    }
                    else
                    {
                        var p = room.GetPlayer(joined) ?? new Player(this, null, joined, false);
                        if (photonEvent[ParameterCode.PlayerProperties] is Hashtable props) p.Merge(props);
                        room.StorePlayer(p);
                        Each<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(p));
                    }
                    break;

                case EventCode.Leave:
                    if (room == null) break;
                    int left = photonEvent.Sender;
                    var leaver = room.GetPlayer(left);
                    room.Players.Remove(left);
                    Player newMaster = null;
                    if (photonEvent[ParameterCode.MasterClientId] is int nm && nm != room.MasterClientId)
                    {
                        room.SetMaster(nm);
                        newMaster = room.GetPlayer(nm);
                    }
                    if (leaver != null) Each<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(leaver));
                    if (newMaster != null) Each<IInRoomCallbacks>(c => c.OnMasterClientSwitched(newMaster));
                    break;

                case EventCode.PropertiesChanged:
                    if (room == null) break;
                    var changed = photonEvent[ParameterCode.Properties] as Hashtable ?? new Hashtable();
                    int target = photonEvent[ParameterCode.TargetActorNr] is int t ? t : 0;
                    if (target == 0)
                    {
                        int before = room.MasterClientId;
                        room.InternalCacheProperties(changed);
                        if (room.MasterClientId != before)
                        {
                            var master = room.GetPlayer(room.MasterClientId);
                            Each<IInRoomCallbacks>(c => c.OnMasterClientSwitched(master));
                        }
                        Each<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed));
                    }
                    else
                    {
                        var p = room.GetPlayer(target);
                        if (p == null) break;
                        p.Merge(changed);
                        Each<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(p, changed));
                    }
                    break;
            }
            Each<IOnEventCallback>(c => c.OnEvent(photonEvent));
            EventReceived?.Invoke(photonEvent);
        }
    }
}
