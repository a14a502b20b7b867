// Stand-in for Photon PUN 2: PhotonNetwork (a room this process hosts or joins, RPCs, raw
// events, instantiation, view serialization), PhotonView and the wire log (stand-in API) that
// records every send for the example and tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;
        /// <summary>
        /// The timestamp argument is dropped, so this PhotonMessageInfo offers no SentServerTime or
        /// SentServerTimestamp, unlike PUN's, which keeps the send time.
        /// </summary>
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; photonView = view; }
        public override string ToString() => $"[PhotonMessageInfo: Sender='{Sender}']";
    }

    public class PhotonStream
    {
        readonly List<object> _data = new List<object>();
        public PhotonStream(bool write) { IsWriting = write; }
        public bool IsWriting { get; }
        /// <summary>
        /// Only the writing side exists: values are appended to a list, and there is no ReceiveNext
        /// as PUN's stream has.
        /// </summary>
        public void SendNext(object obj) => _data.Add(obj);
        internal List<object> Data => _data;
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView _view;
        public PhotonView photonView => _view != null ? _view : _view = GetComponent<PhotonView>();
    }

    /// <summary>Registers itself for the Photon callbacks while enabled.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// Only the in-room and matchmaking callbacks are implemented. PUN's class also receives
        /// connection, lobby, WebRPC and error callbacks.
        /// </summary>
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
    }

    public class PhotonView : MonoBehaviour
    {
        int _viewId;
        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0 && PhotonNetwork.Views.TryGetValue(_viewId, out var old) && ReferenceEquals(old, this)) PhotonNetwork.Views.Remove(_viewId);
                _viewId = value;
                // A view already registered under the same number is replaced without notice. PUN
                // logs an error for a duplicate view ID.
                if (value != 0) PhotonNetwork.Views[value] = this;
            }
        }
        public int OwnerActorNr { get; set; }
        public int InstantiationId { get; set; }
        public bool isRuntimeInstantiated { get; set; }
        public int Prefix { get; set; }
        public byte Group { get; set; }
        public ViewSynchronization Synchronization { get; set; } = ViewSynchronization.Off;
        public bool PersistAcrossSceneReset { get; set; }
        public List<Component> ObservedComponents { get; set; } = new List<Component>();
        public object[] lastOnSerializeDataSent;

        public bool IsRoomView => OwnerActorNr == 0;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr, true);
        /// <summary>
        /// Controller is always the owner in this stub. In PUN the controller can differ from the
        /// owner, for example when the master client takes over a room object or a view whose owner
        /// left.
        /// </summary>
        public Player Controller => Owner;
        /// <summary>
        /// IsMine checks only offline mode and whether the owner is local, with no rule for room
        /// views. In PUN the master client counts as controlling a room object.
        /// </summary>
        public bool IsMine => PhotonNetwork.OfflineMode || Owner != null && Owner.IsLocal;

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);
        public static PhotonView Get(Component component) => component == null ? null : component.GetComponent<PhotonView>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.RPC(this, methodName, target, null, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.RPC(this, methodName, RpcTarget.Others, targetPlayer, parameters);

        protected internal virtual void OnDestroy()
        {
            if (_viewId != 0 && PhotonNetwork.Views.TryGetValue(_viewId, out var v) && ReferenceEquals(v, this))
                PhotonNetwork.Views.Remove(_viewId);
        }
    }

    public enum WireKind { Rpc, Event, Ownership, RemoveBufferedRpcs, CleanRpcBuffer, Operation }

    /// <summary>One thing this machine sent: an RPC (view, method, target, args, buffered), a raw
    /// event (code, content, options), an ownership update or a cache operation.</summary>
    public class WireRecord
    {
        public WireKind Kind;
        public int Frame = UnityEngine.Time.frameCount;
        public int ViewID;
        public string ViewName;
        public string Method;
        public RpcTarget? Target;
        public Player To;
        public object[] Args = Array.Empty<object>();
        public bool Buffered;
        public byte EventCode;
        public object Content;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
        public EventCaching Caching;
        public bool Reliable;
        /// <summary>The players in the room when it was sent, and those who entered later and got
        /// it from the room's cache.</summary>
        internal readonly int[] Present = PhotonNetwork.PlayerList.Select(p => p.ActorNumber).ToArray();
        internal readonly List<int> FromCache = new List<int>();

        /// <summary>Whether this send reaches the given remote actor.</summary>
        public bool Reaches(int actor)
        {
            if (FromCache.Contains(actor)) return true;
            if (!Present.Contains(actor)) return false;
            var room = PhotonNetwork.CurrentRoom;
            int local = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            switch (Kind)
            {
                case WireKind.Rpc:
                    if (To != null) return To.ActorNumber == actor;
                    if (Target == RpcTarget.MasterClient) return room != null && room.MasterClientId == actor;
                    return actor != local;
                case WireKind.Event:
                case WireKind.Ownership when TargetActors != null:
                    if (TargetActors != null) return TargetActors.Contains(actor);
                    if (Receivers == ReceiverGroup.MasterClient) return room != null && room.MasterClientId == actor;
                    return actor != local;
                default: return false;
            }
        }

        public override string ToString() => Kind switch
        {
            WireKind.Rpc => $"RPC {ViewName}({ViewID}).{Method}({string.Join(", ", Args.Select(Show))}) -> {(To != null ? "#" + To.ActorNumber : Target.ToString())}{(Buffered ? " buffered" : "")}",
            WireKind.Event => $"event {EventCode} -> {(TargetActors != null ? "#" + string.Join(",#", TargetActors) : Receivers.ToString())} {Caching}",
            _ => $"{Kind} view {ViewID} {Method} {string.Join(", ", Args.Select(Show))}{(TargetActors != null ? " -> #" + string.Join(",#", TargetActors) : "")}",
        };

        static string Show(object a) => a is Array arr ? "[" + string.Join(",", arr.Cast<object>()) + "]" : a?.ToString() ?? "null";
    }

    /// <summary>Stand-in API: every send of this machine, in order.</summary>
    public static class Wire
    {
        public static readonly List<WireRecord> Log = new List<WireRecord>();
        public static event Action<WireRecord> Sent;
        internal static void Add(WireRecord r) { Log.Add(r); Sent?.Invoke(r); }
        public static IEnumerable<WireRecord> Rpcs(string method) => Log.Where(r => r.Kind == WireKind.Rpc && r.Method == method);
        public static IEnumerable<WireRecord> To(int actor) => Log.Where(r => r.Reaches(actor));
        public static IEnumerable<WireRecord> Events(byte code) => Log.Where(r => r.Kind == WireKind.Event && r.EventCode == code);
    }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static readonly List<object> _targets = new List<object>();
        static readonly Dictionary<int, int> _lastViewId = new Dictionary<int, int>();
        static int _serializeFrame;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom => NetworkingClient.InRoom ? NetworkingClient.CurrentRoom : null;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => OfflineMode || InRoom && LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? Array.Empty<Player>() : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static bool OfflineMode { get; set; }
        public static bool IsConnected => NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => IsConnected && NetworkingClient.State != ClientState.Joining;
        public static bool IsMessageQueueRunning { get; set; } = true;
        public static int SerializationRate { get; set; } = 10;
        public static ClientState NetworkClientState => NetworkingClient.State;
        public static string ServerAddress => NetworkingClient.CurrentServerAddress;
        public static string CloudRegion => NetworkingClient.CloudRegion;
        public static string NickName { get; set; } = "Player";
        public static byte currentLevelPrefix { get; set; }
        /// <summary>Stand-in API: the round trip GetPing reports.</summary>
        public static int Ping = 40;
        /// <summary>
        /// Returns the settable Ping field, which is 40 unless a caller changes it. PUN measures
        /// the real round trip to the server.
        /// </summary>
        public static int GetPing() => Ping;
        /// <summary>
        /// Both ServerTimestamp and Time come from this process's realtimeSinceStartup. PUN's
        /// values follow the Photon server's clock, which all clients share.
        /// </summary>
        public static int ServerTimestamp => (int)(UnityEngine.Time.realtimeSinceStartup * 1000f);
        public static double Time => UnityEngine.Time.realtimeSinceStartup;

        /// <summary>The game's persistent-object support: closing the room through SetRoomOpen
        /// issues a close request that the server confirms on the next frame, unless
        /// ServerConfirmsClose is off (stand-in API).</summary>
        public static bool persistentObjectsRoomClosed;
        public static object persistentObjectsCloseRequest;
        public static bool ServerConfirmsClose = true;
        public static bool PersistentObjectsSupported() => InRoom && !OfflineMode;
        public static void SetRoomOpen(bool open)
        {
            var room = CurrentRoom;
            if (room == null) return;
            room.IsOpen = open;
            if (open) { persistentObjectsRoomClosed = false; persistentObjectsCloseRequest = null; }
            else if (PersistentObjectsSupported()) persistentObjectsCloseRequest = new object();
        }

        public static void AddCallbackTarget(object target) { if (!_targets.Contains(target)) _targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => _targets.Remove(target);
        internal static void Callbacks<T>(Action<T> call)
        {
            foreach (var t in _targets.ToList())
                if (t is T c && !(t is UnityEngine.Object o && o == null)) call(c);
        }

        // ---- rooms (stand-in API) ------------------------------------------------------

        /// <summary>Hosts a room: the local player is actor 1 and master.</summary>
        public static Room HostRoom(string name, string nickName = "Host")
        {
            var room = Enter(name);
            NetworkingClient.LocalPlayer = room.Add(nickName, "host", false);
            Callbacks<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            Callbacks<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return room;
        }

        /// <summary>Joins a room someone else hosts: the master is actor 1, then the given
        /// players, then this machine.</summary>
        public static Room JoinRemoteRoom(string name, string hostName, string nickName, params string[] others)
        {
            var room = Enter(name);
            room.Add(hostName, "host", false);
            foreach (var o in others) room.Add(o, null, false);
            NetworkingClient.LocalPlayer = room.Add(nickName, "me", false);
            Callbacks<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return room;
        }

        static Room Enter(string name)
        {
            if (InRoom) LeaveRoom();
            var room = new Room(name);
            NetworkingClient.CurrentRoom = room;
            NetworkingClient.State = ClientState.Joined;
            NetworkingClient.Server = ServerConnection.GameServer;
            persistentObjectsRoomClosed = false;
            persistentObjectsCloseRequest = null;
            return room;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (NetworkingClient.CurrentRoom == null) return false;
            // The room is left at once, and OnLeftRoom runs before this method returns. PUN leaves
            // asynchronously and calls OnLeftRoom only after the client is back on the master
            // server.
            NetworkingClient.CurrentRoom = null;
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            NetworkingClient.Server = ServerConnection.MasterServer;
            _buffer.Clear();
            Callbacks<IMatchmakingCallbacks>(t => t.OnLeftRoom());
            return true;
        }

        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
            => NetworkingClient.OpJoinRoom(new EnterRoomParams { RoomName = roomName });

        /// <summary>Stand-in API: leaves the room, forgets the views and clears the wire log.</summary>
        public static void Reset()
        {
            if (NetworkingClient.CurrentRoom != null) LeaveRoom();
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            NetworkingClient.LocalPlayer = null;
            NetworkingClient.CurrentServerAddress = NetworkingClient.GameServerAddress = "";
            NetworkingClient.Server = ServerConnection.MasterServer;
            OfflineMode = false;
            IsMessageQueueRunning = true;
            ServerConfirmsClose = true;
            Views.Clear();
            _lastViewId.Clear();
            Wire.Log.Clear();
            _buffer.Clear();
            _targets.RemoveAll(t => t is UnityEngine.Object o && o == null);
        }

        // ---- views ----------------------------------------------------------------------

        public static PhotonView GetPhotonView(int viewID)
            => Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        public static int AllocateViewID(int ownerId)
        {
            _lastViewId.TryGetValue(ownerId, out var last);
            // Unlike PUN, which throws once an owner's MAX_VIEW_IDS range is used up, this counter
            // has no ceiling. For example, after id 999 owner 1 receives 2000 and then 2001, which
            // lies in owner 2's range. The loop below skips only numbers that are already
            // registered.
            int id = last + 1;
            while (Views.ContainsKey(ownerId * MAX_VIEW_IDS + id)) id++;
            _lastViewId[ownerId] = id;
            return ownerId * MAX_VIEW_IDS + id;
        }

        public static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor = -1)
            => Wire.Add(new WireRecord
            {
                Kind = WireKind.Ownership, ViewID = viewOwnerPairs.Length > 0 ? viewOwnerPairs[0] : 0,
                Args = viewOwnerPairs.Cast<object>().ToArray(), TargetActors = targetActor > 0 ? new[] { targetActor } : null,
            });

        // ---- RPCs -----------------------------------------------------------------------

        static readonly List<WireRecord> _buffer = new List<WireRecord>();
        /// <summary>Stand-in API: the buffered RPCs the room holds for later joiners.</summary>
        public static IReadOnlyList<WireRecord> RpcBuffer => _buffer;

        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, object[] parameters)
        {
            // Both checks throw an exception here. PUN instead logs an error and drops the call.
            if (view == null || view.ViewID == 0) throw new InvalidOperationException("RPC " + methodName + " on a view without an ID");
            if (!InRoom && !OfflineMode) throw new InvalidOperationException("RPC " + methodName + " while not in a room");
            parameters ??= Array.Empty<object>();
            bool buffered = player == null && (target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer);
            var rec = new WireRecord
            {
                Kind = WireKind.Rpc, ViewID = view.ViewID, ViewName = view.name, Method = methodName,
                Target = player == null ? target : (RpcTarget?)null, To = player, Args = parameters, Buffered = buffered,
                TargetActors = player != null ? new[] { player.ActorNumber } : null,
            };
            rec.Content = LocalPlayer?.ActorNumber ?? 0;
            // AllViaServer and AllBufferedViaServer run locally at once in this stub. PUN runs
            // them only when the server echoes them back, in the same order as the other clients.
            bool local = player != null ? player.IsLocal
                : target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                  || target == RpcTarget.AllBufferedViaServer || target == RpcTarget.MasterClient && IsMasterClient;
            // A send only to this machine never goes out.
            if (!(player != null && player.IsLocal) && !(target == RpcTarget.MasterClient && IsMasterClient && player == null))
            {
                Wire.Add(rec);
                if (buffered) _buffer.Add(rec);
            }
            if (local) ExecuteRpc(RpcData(view, methodName, parameters), LocalPlayer);
        }

        static Hashtable RpcData(PhotonView view, string method, object[] parameters)
        {
            var h = new Hashtable { { (byte)0, view.ViewID }, { (byte)2, ServerTimestamp }, { (byte)3, method } };
            if (view.Prefix > 0) h[(byte)1] = (short)view.Prefix;
            if (parameters.Length > 0) h[(byte)4] = parameters;
            return h;
        }

        /// <summary>Runs an RPC that arrived from sender (keys: 0 view ID, 1 prefix, 2 server time,
        /// 3 method name, 4 parameters) on every component of the view's object that has a
        /// [PunRPC] method of that name; a remote player's RPC arrives here.</summary>
        public static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !(rpcData[(byte)0] is int viewId)) return;
            var method = rpcData[(byte)3] as string;
            var args = rpcData[(byte)4] as object[] ?? Array.Empty<object>();
            int timestamp = rpcData[(byte)2] is int ts ? ts : ServerTimestamp;
            var view = GetPhotonView(viewId);
            if (view == null)
            {
                UnityEngine.Debug.LogWarning($"Received RPC \"{method}\" for viewID {viewId} but this PhotonView does not exist! Was remote PV. Owner called.");
                return;
            }
            bool found = false;
            foreach (var mb in view.GetComponents<MonoBehaviour>())
            {
                foreach (var m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != method || m.GetCustomAttribute<PunRPC>() == null) continue;
                    var ps = m.GetParameters();
                    bool withInfo = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    if (ps.Length - (withInfo ? 1 : 0) != args.Length) continue;
                    var call = new object[ps.Length];
                    for (int i = 0; i < args.Length; i++) call[i] = Convert(args[i], ps[i].ParameterType);
                    if (withInfo) call[ps.Length - 1] = new PhotonMessageInfo(sender, timestamp, view);
                    found = true;
                    try { m.Invoke(mb, call); }
                    catch (TargetInvocationException e) { Engine.Errors.Add(e.InnerException); UnityEngine.Debug.LogException(e.InnerException); }
                    break;
                }
            }
            if (!found) UnityEngine.Debug.LogError($"PhotonView with ID {viewId} has no [PunRPC] method \"{method}\" taking {args.Length} argument(s).");
        }

        static object Convert(object arg, Type type)
        {
            if (arg == null || type.IsInstanceOfType(arg)) return arg;
            if (type.IsEnum) return Enum.ToObject(type, arg);
            return System.Convert.ChangeType(arg, type);
        }

        public static bool RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            Wire.Add(new WireRecord { Kind = WireKind.RemoveBufferedRpcs, ViewID = viewId, Method = methodName, Args = (callersActorNumbers ?? Array.Empty<int>()).Cast<object>().ToArray() });
            _buffer.RemoveAll(r => (viewId == 0 || r.ViewID == viewId) && (methodName == null || r.Method == methodName)
                && (callersActorNumbers == null || callersActorNumbers.Contains((int)r.Content)));
            return InRoom;
        }

        public static void OpCleanRpcBuffer(PhotonView view)
        {
            Wire.Add(new WireRecord { Kind = WireKind.CleanRpcBuffer, ViewID = view.ViewID, ViewName = view.name });
            _buffer.RemoveAll(r => r.ViewID == view.ViewID);
        }

        /// <summary>Stand-in API: an event a player raised arrives here; RPC events (200) run
        /// through ExecuteRpc, every event reaches EventReceived.</summary>
        public static void ReceiveEvent(byte code, object content, Player sender)
        {
            if (code == 200 && content is Hashtable rpc) ExecuteRpc(rpc, sender);
            NetworkingClient.Deliver(code, content, sender?.ActorNumber ?? 0);
        }

        // ---- instantiation --------------------------------------------------------------

        /// <summary>Stand-in API: the prefabs Instantiate can build, by name.</summary>
        public static readonly Dictionary<string, Func<GameObject>> Prefabs = new Dictionary<string, Func<GameObject>>();
        public static Hashtable SendInstantiateEvHashtable = new Hashtable();

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => NetworkInstantiate(prefabName, position, rotation, group, data, LocalPlayer?.ActorNumber ?? 0);

        /// <summary>
        /// There is no master-client check here. PUN refuses, with an error and a null result, an
        /// InstantiateRoomObject call from any other client.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => NetworkInstantiate(prefabName, position, rotation, group, data, 0);

        static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, int owner)
        {
            // A name missing from Prefabs throws. PUN logs an error and returns null when it
            // cannot find the prefab.
            if (!Prefabs.TryGetValue(prefabName, out var make)) throw new ArgumentException("no prefab " + prefabName);
            var go = make();
            go.transform.position = position;
            go.transform.rotation = rotation;
            var views = go.GetComponentsInChildren<PhotonView>(true);
            int[] ids = views.Select(_ => AllocateViewID(owner)).ToArray();
            for (int i = 0; i < views.Length; i++)
            {
                views[i].ViewID = ids[i];
                views[i].InstantiationId = ids[0];
                views[i].OwnerActorNr = owner;
                views[i].isRuntimeInstantiated = true;
                views[i].Prefix = currentLevelPrefix;
                views[i].Group = group;
            }
            var ev = new Hashtable
            {
                { (byte)0, prefabName }, { (byte)1, position }, { (byte)2, rotation }, { (byte)6, ServerTimestamp },
                { (byte)7, ids.Length > 0 ? ids[0] : 0 },
            };
            if (group != 0) ev[(byte)3] = group;
            if (ids.Length > 1) ev[(byte)4] = ids;
            if (data != null) ev[(byte)5] = data;
            if (currentLevelPrefix > 0) ev[(byte)8] = (short)currentLevelPrefix;
            ev[(byte)9] = ids.Length > 0 && views[0].PersistAcrossSceneReset;
            SendInstantiate(ev, owner);
            return go;
        }

        static bool SendInstantiate(Hashtable ev, int creator)
        {
            SendInstantiateEvHashtable = ev;
            var opts = new RaiseEventOptions { CachingOption = creator == 0 ? EventCaching.AddToRoomCacheGlobal : EventCaching.AddToRoomCache };
            return NetworkingClient.OpRaiseEvent(202, ev, opts, SendOptions.SendReliable);
        }

        public static void Destroy(GameObject go)
        {
            var pv = go != null ? go.GetComponent<PhotonView>() : null;
            // There is no ownership check here. PUN refuses, with an error, a Destroy from a
            // client that neither owns the view nor is the master client.
            if (pv != null && pv.ViewID != 0 && InRoom)
            {
                var opts = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };
                NetworkingClient.OpRaiseEvent(202, new Hashtable { { (byte)7, pv.InstantiationId } }, opts, SendOptions.SendReliable);
                NetworkingClient.OpRaiseEvent(204, new Hashtable { { (byte)0, pv.ViewID } }, new RaiseEventOptions(), SendOptions.SendReliable);
            }
            UnityEngine.Object.Destroy(go);
        }

        // ---- view serialization -----------------------------------------------------------

        public class RaiseEventBatch
        {
            public byte Group;
            public bool Reliable;
        }

        public class SerializeViewBatch
        {
            public readonly RaiseEventBatch Batch;
            public readonly List<object> ObjectUpdates;
            public SerializeViewBatch(RaiseEventBatch batch, int capacity)
            {
                Batch = batch;
                ObjectUpdates = new List<object>(capacity) { null, null };
            }
        }

        public static void ResetPhotonViewsOnSerialize()
        {
            foreach (var v in Views.Values) if (v != null) v.lastOnSerializeDataSent = null;
        }

        /// <summary>Runs once a frame from the engine: at SerializationRate, the views this machine
        /// owns send their state (OnPhotonSerializeView of the observed components, or the
        /// position) in one batch per interest group and reliability; unchanged states are not resent.</summary>
        public static void RunViewUpdate()
        {
            if (!InRoom || !IsMessageQueueRunning || PlayerListOthers.Length == 0) return;
            // The cadence is counted in frames rather than in time. For example, at
            // SerializationRate 10 and a FrameSeconds of about 0.0167, every is round(0.1 /
            // 0.0167) = 6, so the views send on every sixth call. PUN times this by the
            // serialization interval in milliseconds.
            int every = Math.Max(1, (int)Math.Round(1f / Math.Max(1, SerializationRate) / Math.Max(1e-3f, Engine.FrameSeconds)));
            if (++_serializeFrame % every != 0) return;
            var batches = new Dictionary<(byte, bool), SerializeViewBatch>();
            foreach (var view in Views.Values.ToList())
            {
                if (view == null || !view.isActiveAndEnabled || view.Synchronization == ViewSynchronization.Off || !view.IsMine) continue;
                var stream = new PhotonStream(true);
                var observed = view.ObservedComponents.OfType<IPunObservable>().ToList();
                if (observed.Count == 0) stream.SendNext(view.transform.position);
                foreach (var o in observed) o.OnPhotonSerializeView(stream, new PhotonMessageInfo(LocalPlayer, ServerTimestamp, view));
                var state = stream.Data.ToArray();
                // Every synchronization mode skips an unchanged state here. PUN resends Unreliable
                // views on every update, skips only for UnreliableOnChange, and delta-compresses
                // ReliableDeltaCompressed views.
                if (view.lastOnSerializeDataSent != null && state.SequenceEqual(view.lastOnSerializeDataSent)) continue;
                view.lastOnSerializeDataSent = state;
                var data = new List<object> { view.ViewID, false, null };
                data.AddRange(state);
                bool reliable = view.Synchronization == ViewSynchronization.ReliableDeltaCompressed;
                if (!batches.TryGetValue((view.Group, reliable), out var batch))
                    batches[(view.Group, reliable)] = batch = new SerializeViewBatch(new RaiseEventBatch { Group = view.Group, Reliable = reliable }, 4);
                batch.ObjectUpdates.Add(data);
            }
            foreach (var batch in batches.Values) SendSerializeViewBatch(batch);
        }

        static void SendSerializeViewBatch(SerializeViewBatch batch)
        {
            if (batch.ObjectUpdates.Count <= 2) return;
            batch.ObjectUpdates[0] = ServerTimestamp;
            batch.ObjectUpdates[1] = currentLevelPrefix != 0 ? (object)currentLevelPrefix : null;
            var opts = new RaiseEventOptions { InterestGroup = batch.Batch.Group };
            NetworkingClient.OpRaiseEvent(batch.Batch.Reliable ? (byte)206 : (byte)201, batch.ObjectUpdates.ToList(), opts,
                batch.Batch.Reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        /// <summary>Once a frame from the engine: serialization, and the server's answer to a
        /// room close request.</summary>
        internal static void Tick()
        {
            if (persistentObjectsCloseRequest != null && ServerConfirmsClose && CurrentRoom != null && !CurrentRoom.IsOpen)
                persistentObjectsRoomClosed = true;
            RunViewUpdate();
        }
    }
}
