// Stand-in for Photon PUN's PhotonView and its companions: MonoBehaviourPun,
// MonoBehaviourPunCallbacks, RpcTarget, PunRPC, PhotonMessageInfo, PhotonStream, IPunObservable.
// A view is known by its ViewID (actor * 1000 + n; below 1000
// for scene and room objects, which the master client controls).
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    /// <summary>
    /// This holds only the sender and the view. PUN's PhotonMessageInfo also gives the server time
    /// the message was sent, which this stub lacks.
    /// </summary>
    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, PhotonView view)
        {
            Sender = player;
            photonView = view;
        }

        public override string ToString() => $"[PhotonMessageInfo: Sender='{Sender}' View={photonView?.ViewID}]";
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    // The values one view writes for the others in a serialization tick, read back in the same order.
    public class PhotonStream
    {
        readonly List<object> data;
        int read;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            data = incomingData == null ? new List<object>() : new List<object>(incomingData);
        }

        public bool IsWriting { get; }
        public int Count => data.Count;

        public void SendNext(object obj)
        {
            if (!IsWriting) { Debug.LogError("Error: you cannot write/send to a stream that's being read."); return; }
            data.Add(obj);
        }

        public object ReceiveNext()
        {
            if (IsWriting) { Debug.LogError("Error: you cannot read this stream that you are writing!"); return null; }
            return read < data.Count ? data[read++] : null;
        }

        public object[] ToArray() => data.ToArray();
    }

    /// <summary>
    /// There is no TransferOwnership, RequestOwnership or Controller here, unlike PUN's PhotonView.
    /// Ownership changes only through PhotonNetwork's ownership event and its cleanups.
    /// </summary>
    public class PhotonView : MonoBehaviour
    {
        [SerializeField] int viewIdField;
        internal int ownerActorNr;
        internal bool isRuntimeInstantiated;
        internal object[] lastSent;

        public List<Component> ObservedComponents = new List<Component>();

        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (value == viewIdField && PhotonNetwork.GetPhotonView(value) == this) return;
                PhotonNetwork.Unregister(this);
                viewIdField = value;
                if (!isRuntimeInstantiated) ownerActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                PhotonNetwork.Register(this);
            }
        }

        public int CreatorActorNr => viewIdField / PhotonNetwork.MAX_VIEW_IDS;
        public int OwnerActorNr => ownerActorNr;

        // Room and scene objects (owner 0) belong to the master client.
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(ownerActorNr, true);

        // Outside a room every object is this client's own.
        public bool IsMine => !PhotonNetwork.InRoom
            || (ownerActorNr == 0 ? PhotonNetwork.IsMasterClient : ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, target, null, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, RpcTarget.Others, targetPlayer, parameters);

        protected internal virtual void Awake()
        {
            if (viewIdField != 0 && PhotonNetwork.GetPhotonView(viewIdField) == null) ViewID = viewIdField;
        }

        protected internal virtual void OnDestroy() => PhotonNetwork.Unregister(this);

        public override string ToString() => $"View {viewIdField} on {(this != null ? gameObject.name : "GO==null")} (owner {ownerActorNr})";
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = GetComponentInParent<PhotonView>();
                return pvCache;
            }
        }
    }

    // Registers itself as a callback target while enabled, as PUN's does.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks, ILobbyCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        /// <summary>
        /// Fewer callbacks can be overridden than in PUN's class. There is no OnConnected,
        /// OnJoinRandomFailed, OnLeftLobby or OnRegionListReceived here.
        /// </summary>
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
