// Part of the Photon PUN stand-in: networked objects. The view registry, view id allocation,
// InstantiateRoomObject (event 202, kept in the room cache for later joiners), the destroy events
// (204 one view, 207 an actor's objects) and the master's ownership list (212) as received, a
// leaver's objects, RPCs (event 200: { 0 view id, 3 method name or 5 its RpcList index, 4 args }, run
// on every [PunRPC] method of that name on the view's object) and OnPhotonSerializeView (201).
// PUN's events reach this code through NetworkingClient.EventReceived, after OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    // Prefabs by name: the game registers them in ResourceCache (Resources.Load's part in PUN).
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
            {
                Debug.LogError($"DefaultPool failed to load \"{prefabId}\". Make sure it's in a \"Resources\" folder.");
                return null;
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static partial class PhotonNetwork
    {
        internal const byte RpcEvent = 200, SendSerializeEvent = 201, InstantiationEvent = 202, DestroyEvent = 204,
            DestroyPlayerEvent = 207, OwnershipUpdateEvent = 212;

        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static readonly Dictionary<Type, MethodInfo[]> rpcMethods = new Dictionary<Type, MethodInfo[]>();
        static float nextSerializeAt;

        internal static void Register(PhotonView view)
        {
            if (view.ViewID == 0) return;
            if (views.TryGetValue(view.ViewID, out PhotonView other) && other != view && other != null)
                Debug.LogError($"PhotonView ID duplicate found: {view.ViewID}. New: {view} old: {other}.");
            views[view.ViewID] = view;
        }

        internal static void Unregister(PhotonView view)
        {
            if (views.TryGetValue(view.ViewID, out PhotonView known) && ReferenceEquals(known, view)) views.Remove(view.ViewID);
        }

        public static PhotonView GetPhotonView(int viewID) =>
            views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        // The first free id of an actor's range (0: room objects).
        static int AllocateViewID(int ownerId)
        {
            for (int n = 1; n < MAX_VIEW_IDS; n++)
            {
                int id = ownerId * MAX_VIEW_IDS + n;
                if (GetPhotonView(id) == null) return id;
            }
            throw new InvalidOperationException($"AllocateViewID() failed. The actor {ownerId} is out of view ids.");
        }

        // ---- instantiate / destroy ----

        // A room object: made by the master, owned by the room (the master controls it), kept for
        // later joiners in the room's global cache.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Unlike PUN's InstantiateRoomObject, this one takes no interest group and no
            // instantiation data array, so the objects it makes cannot read custom data at their
            // creation.
            if (!IsMasterClient)
            {
                Debug.LogError($"PhotonNetwork.InstantiateRoomObject() can only be called by the Master Client. Could not instantiate {prefabName}.");
                return null;
            }
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            var list = go.GetComponentsInChildren<PhotonView>(true);
            var ids = new int[list.Length];
            for (int i = 0; i < list.Length; i++)
            {
                ids[i] = AllocateViewID(0);
                SetUp(list[i], ids[i], 0);
            }
            var content = new Hashtable
            {
                [(byte)0] = prefabName,
                [(byte)1] = position,
                [(byte)2] = rotation,
                [(byte)4] = ids,
            };
            RaiseEventInternal(InstantiationEvent, content,
                new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCacheGlobal }, SendOptions.SendReliable);
            go.SetActive(true);
            return go;
        }

        static void SetUp(PhotonView view, int id, int owner)
        {
            view.isRuntimeInstantiated = true;
            view.ownerActorNr = owner;
            view.ViewID = id;
        }

        static void OnInstantiate(Hashtable content)
        {
            string prefabName = content[(byte)0] as string;
            int[] ids = content[(byte)4] as int[] ?? new int[0];
            var go = PrefabPool.Instantiate(prefabName, content[(byte)1] is Vector3 p ? p : Vector3.zero,
                content[(byte)2] is Quaternion r ? r : Quaternion.identity);
            if (go == null) return;
            var list = go.GetComponentsInChildren<PhotonView>(true);
            if (list.Length != ids.Length)
            {
                Debug.LogError($"Error in Instantiation! The resource's PhotonView count is not the same as in incoming data. {list.Length} != {ids.Length}");
                return;
            }
            for (int i = 0; i < list.Length; i++) SetUp(list[i], ids[i], ids[i] / MAX_VIEW_IDS);
            go.SetActive(true);
        }

        static void DestroyLocal(PhotonView view)
        {
            var root = view.gameObject;
            foreach (var v in root.GetComponentsInChildren<PhotonView>(true)) Unregister(v);
            if (view.isRuntimeInstantiated) PrefabPool.Destroy(root);
            else UnityEngine.Object.Destroy(root);
        }

        static void DestroyObjectsOf(int actor)
        {
            foreach (var v in views.Values.ToArray())
                if (v != null && v.isRuntimeInstantiated && (actor < 0 || v.CreatorActorNr == actor)) DestroyLocal(v);
        }

        // A leaver's own objects go; what it held of others' returns to their creators.
        static void LeaverCleanup(int actor)
        {
            // Leavers' objects are always destroyed here, whereas PUN does so only when the room's
            // CleanupCacheOnLeave option is on (its default) and keeps them when it is off.
            DestroyObjectsOf(actor);
            foreach (var v in views.Values.ToArray())
                if (v != null && v.ownerActorNr == actor) v.ownerActorNr = v.CreatorActorNr;
        }

        static void LeftRoomCleanup()
        {
            foreach (var v in views.Values.ToArray())
            {
                if (v == null) continue;
                if (v.isRuntimeInstantiated) DestroyLocal(v);
                else v.ownerActorNr = v.CreatorActorNr;
            }
        }

        // ---- RPC ----

        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, object[] parameters)
        {
            if (view == null || string.IsNullOrEmpty(methodName)) return;
            if (!InRoom)
            {
                Debug.LogWarning($"RPC method {methodName} shouldn't be called when not in a room.");
                return;
            }
            parameters ??= new object[0];
            var rpc = new Hashtable { [(byte)0] = view.ViewID };
            int index = PhotonServerSettings.RpcList.IndexOf(methodName);
            if (index >= 0) rpc[(byte)5] = (byte)index;
            else rpc[(byte)3] = methodName;
            if (parameters.Length > 0) rpc[(byte)4] = parameters;

            if (player != null)
            {
                if (player.IsLocal) ExecuteRpc(rpc, LocalPlayer);
                else RaiseEventInternal(RpcEvent, rpc, new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } }, SendOptions.SendReliable);
                return;
            }
            var options = new RaiseEventOptions();
            switch (target)
            {
                case RpcTarget.All:
                    RaiseEventInternal(RpcEvent, rpc, options, SendOptions.SendReliable);
                    ExecuteRpc(rpc, LocalPlayer);
                    break;
                case RpcTarget.AllBuffered:
                    options.CachingOption = EventCaching.AddToRoomCache;
                    RaiseEventInternal(RpcEvent, rpc, options, SendOptions.SendReliable);
                    ExecuteRpc(rpc, LocalPlayer);
                    break;
                case RpcTarget.Others:
                    RaiseEventInternal(RpcEvent, rpc, options, SendOptions.SendReliable);
                    break;
                case RpcTarget.OthersBuffered:
                    options.CachingOption = EventCaching.AddToRoomCache;
                    RaiseEventInternal(RpcEvent, rpc, options, SendOptions.SendReliable);
                    break;
                case RpcTarget.AllViaServer:
                    options.Receivers = ReceiverGroup.All;
                    RaiseEventInternal(RpcEvent, rpc, options, SendOptions.SendReliable);
                    break;
                case RpcTarget.AllBufferedViaServer:
                    options.Receivers = ReceiverGroup.All;
                    options.CachingOption = EventCaching.AddToRoomCache;
                    RaiseEventInternal(RpcEvent, rpc, options, SendOptions.SendReliable);
                    break;
                case RpcTarget.MasterClient:
                    if (IsMasterClient) ExecuteRpc(rpc, LocalPlayer);
                    else RaiseEventInternal(RpcEvent, rpc, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                    break;
            }
        }

        static MethodInfo[] RpcMethodsOf(Type type)
        {
            if (rpcMethods.TryGetValue(type, out MethodInfo[] found)) return found;
            var list = new List<MethodInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.IsDefined(typeof(PunRPC), false)) list.Add(m);
            return rpcMethods[type] = list.ToArray();
        }

        static void ExecuteRpc(Hashtable rpc, Player sender)
        {
            if (!(rpc[(byte)0] is int viewId)) return;
            string name = rpc[(byte)3] as string;
            if (name == null && rpc[(byte)5] is byte index && index >= 0 && index < PhotonServerSettings.RpcList.Count) name = PhotonServerSettings.RpcList[index];
            object[] args = rpc[(byte)4] as object[] ?? new object[0];
            var view = GetPhotonView(viewId);
            if (view == null)
            {
                Debug.LogWarning($"Received RPC \"{name}\" for viewID {viewId} but this PhotonView does not exist! Was remote PV. Remote called. By: {sender?.ActorNumber}");
                return;
            }
            if (name == null) return;
            var info = new PhotonMessageInfo(sender, view);
            int calls = 0;
            foreach (var mb in view.gameObject.GetComponents<MonoBehaviour>())
            {
                if (mb == null) continue;
                foreach (var m in RpcMethodsOf(mb.GetType()))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    object[] call;
                    if (Fits(ps, args, ps.Length)) call = args;
                    else if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) && Fits(ps, args, args.Length))
                        call = args.Concat(new object[] { info }).ToArray();
                    else continue;
                    calls++;
                    try
                    {
                        var result = m.Invoke(m.IsStatic ? null : mb, call);
                        if (result is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
                    }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                }
            }
            if (calls == 0)
                Debug.LogError($"PhotonView with ID {viewId} has no (non-static) method \"{name}\" marked with the [PunRPC](C#) or @PunRPC(JS) property! Args: {string.Join(", ", args.Select(a => a?.GetType().Name ?? "null"))}");
        }

        static bool Fits(ParameterInfo[] ps, object[] args, int count)
        {
            if (ps.Length < count || args.Length < count) return false;
            if (count != args.Length && count != ps.Length - 1) return false;
            for (int i = 0; i < count; i++)
            {
                var want = ps[i].ParameterType;
                if (args[i] == null ? want.IsValueType && Nullable.GetUnderlyingType(want) == null : !want.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }

        // ---- serialization ----

        internal static void RunViewUpdate()
        {
            if (!InRoom || !IsMessageQueueRunning) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < nextSerializeAt) return;
            nextSerializeAt = now + 1f / Math.Max(1, SerializationRate);
            var changed = new List<object>();
            // There is no per-view Synchronization setting here as in PUN's PhotonView. Every
            // active view this client controls is written each tick, and none can be switched off
            // or sent reliably.
            foreach (var view in views.Values.ToArray())
            {
                if (view == null || !view.IsMine || !view.isActiveAndEnabled) continue;
                var stream = new PhotonStream(true, null);
                var info = new PhotonMessageInfo(LocalPlayer, view);
                foreach (var c in view.ObservedComponents)
                    if (c is IPunObservable o && c != null) o.OnPhotonSerializeView(stream, info);
                if (stream.Count == 0) continue;
                var data = stream.ToArray();
                // Unreliable on change: what a view wrote goes out when it differs from the last.
                if (view.lastSent != null && data.SequenceEqual(view.lastSent)) continue;
                view.lastSent = data;
                changed.Add(new object[] { view.ViewID, data });
            }
            if (changed.Count > 0) RaiseEventInternal(SendSerializeEvent, changed.ToArray(), new RaiseEventOptions(), SendOptions.SendUnreliable);
        }

        static void OnSerializeRead(object[] content, Player sender)
        {
            for (int i = 0; i < content.Length; i++)
            {
                if (!(content[i] is object[] entry) || entry.Length < 2 || !(entry[0] is int viewId)) continue;
                var view = GetPhotonView(viewId);
                if (view == null || view.IsMine) continue;
                int controller = view.OwnerActorNr == 0 ? CurrentRoom.MasterClientId : view.OwnerActorNr;
                if (sender == null || sender.ActorNumber != controller) continue;
                var stream = new PhotonStream(false, entry[1] as object[]);
                var info = new PhotonMessageInfo(sender, view);
                foreach (var c in view.ObservedComponents)
                    if (c is IPunObservable o && c != null) o.OnPhotonSerializeView(stream, info);
            }
        }

        // ---- PUN's events ----

        static void OnEvent(EventData ev)
        {
            if (CurrentRoom == null) return;
            int senderNr = ev.Sender;
            var sender = CurrentRoom.GetPlayer(senderNr);
            // Only these codes are handled. Unlike PUN, ownership requests and transfers (209,
            // 210) and reliable serialization (206) are ignored here, so ownership changes only
            // through the master's list (212) and leaver cleanup.
            switch (ev.Code)
            {
                case RpcEvent:
                    if (ev.CustomData is Hashtable rpc) ExecuteRpc(rpc, sender);
                    break;
                case SendSerializeEvent:
                    if (ev.CustomData is object[] serialized) OnSerializeRead(serialized, sender);
                    break;
                case InstantiationEvent:
                    if (ev.CustomData is Hashtable inst && inst.ContainsKey((byte)0)) OnInstantiate(inst);
                    break;
                case DestroyEvent:
                    if (ev.CustomData is Hashtable d && d[(byte)0] is int viewId)
                    {
                        var view = GetPhotonView(viewId);
                        if (view != null) DestroyLocal(view);
                    }
                    break;
                case DestroyPlayerEvent:
                    if (ev.CustomData is Hashtable dp && dp[(byte)0] is int actor) DestroyObjectsOf(actor);
                    break;
                case EventCode.Leave:
                    // After the room's callbacks, as in PUN: the leaver's objects go.
                    LeaverCleanup(senderNr);
                    break;
                case OwnershipUpdateEvent:
                    if (ev.CustomData is int[] pairs)
                        for (int i = 0; i + 1 < pairs.Length; i += 2)
                        {
                            var view = GetPhotonView(pairs[i]);
                            if (view != null) view.ownerActorNr = pairs[i + 1];
                        }
                    break;
            }
        }
    }

    // Services PhotonNetwork's client from Unity's frame loop: incoming at Update (while the message
    // queue runs), the views' serialization, outgoing at LateUpdate.
    public class PhotonHandler : MonoBehaviour
    {
        static PhotonHandler instance;

        internal static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<PhotonHandler>();
        }

        void Update()
        {
            if (PhotonNetwork.IsMessageQueueRunning) PhotonNetwork.NetworkingClient.Dispatch(() => PhotonNetwork.IsMessageQueueRunning);
            PhotonNetwork.RunViewUpdate();
        }

        void LateUpdate() => PhotonNetwork.NetworkingClient.LoadBalancingPeer.SendOutgoingCommands();
    }
}
