// Stand-in for ExitGames.Client.Photon (Photon's transport layer): Hashtable, EventData,
// OperationResponse, SendOptions and the peer's counters. The peer here is a connection to the
// host's room relay (stubs/Host/Relay.cs) rather than a UDP socket.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    // Photon's Hashtable: a Dictionary<object, object> whose indexer reads null for a missing key.
    // It crosses to the relay as a plain Dictionary<object, object> (see Photon.Realtime.Wire).
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int x) : base(x) { }

        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in this) parts.Add($"({kv.Key?.GetType().Name}){kv.Key}=({kv.Value?.GetType().Name}){kv.Value}");
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    public class EventData
    {
        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public int SenderKey = 254;   // ParameterCode.ActorNr
        public byte CustomDataKey = 245;   // ParameterCode.CustomEventContent

        public object this[byte key]
        {
            get => Parameters.TryGetValue(key, out object v) ? v : null;
            set => Parameters[key] = value;
        }

        // The actor that raised the event (-1 when the server did).
        public int Sender => this[(byte)SenderKey] is int actor ? actor : -1;
        public object CustomData => this[CustomDataKey];

        public override string ToString() => $"Event {Code} from {Sender}";
    }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

        public object this[byte key] => Parameters.TryGetValue(key, out object v) ? v : null;

        public override string ToString() => $"OperationResponse {OperationCode}: ReturnCode: {ReturnCode} ({DebugMessage})";
    }

    public enum DeliveryMode { Unreliable, Reliable, UnreliableUnsequenced, ReliableUnsequenced }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public DeliveryMode DeliveryMode;

        public bool Reliability
        {
            get => DeliveryMode == DeliveryMode.Reliable;
            set => DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable;
        }
    }

    // The peer: operations queued here go out on SendOutgoingCommands (the client's frame service
    // calls it every frame); ByteCountCurrentDispatch is the size of the message being dispatched.
    public class PhotonPeer
    {
        internal readonly List<Action> outgoing = new List<Action>();

        public int ByteCountCurrentDispatch { get; internal set; }
        internal bool IsConnected;

        // Sends everything queued; true while more is left to send (never, once all went out).
        public bool SendOutgoingCommands()
        {
            if (outgoing.Count == 0) return false;
            var batch = outgoing.ToArray();
            outgoing.Clear();
            foreach (var op in batch) op();
            return outgoing.Count > 0;
        }

        // Acknowledgements keep the server's timeout at bay: the relay has no timeouts, so this only
        // reports whether the connection is there to hear them.
        public bool SendAcksOnly() => IsConnected;
    }
}
