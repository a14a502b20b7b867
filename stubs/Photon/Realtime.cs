// Stand-in for Photon Realtime: players, the room (hosted here or joined), the client connection
// with its events and operation responses, and the callback interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    /// <summary>
    /// Imitates Photon Realtime's players, rooms and client for local runs, where a room keeps its
    /// players, master client and cached events in memory. The client writes its operations and
    /// events to Wire and moves from master server to game server through the responses fed to
    /// OnOperationResponse. Registered callback targets are reached through
    /// PhotonNetwork.Callbacks.
    /// </summary>
    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer,
        ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer,
        ConnectingToMasterServer, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer,
        ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol,
    }

    public enum ServerConnection { MasterServer, GameServer, NameServer }
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte
    {
        DoNotCache = 0, MergeCache = 1, ReplaceCache = 2, RemoveCache = 3, AddToRoomCache = 4, AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6, RemoveFromRoomCacheForActorsLeft = 7, SliceIncreaseIndex = 10, SliceSetIndex = 11,
        SlicePurgeIndex = 12, SlicePurgeUpToIndex = 13,
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public class EnterRoomParams
    {
        public string RoomName;
    }

    public class FriendInfo
    {
        public string UserId;
    }

    public class Player
    {
        internal Room room;
        public Player(int actorNumber, string nickName, string userId = null)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            // Photon leaves UserId null unless the room publishes user IDs, but this stub makes
            // one from the actor number whenever none is given, so actor 3 gets "user3".
            UserId = userId ?? "user" + actorNumber;
        }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsInactive { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => PhotonNetwork.LocalPlayer != null && ReferenceEquals(PhotonNetwork.LocalPlayer, this);
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;
        /// <summary>
        /// Photon sends the change to the server, removes keys whose value is null and reports the
        /// change through OnPlayerPropertiesUpdate. This stub only merges the values into the local
        /// table, keeps null values, calls no callback and always returns true.
        /// </summary>
        public bool SetCustomProperties(Hashtable props)
        {
            foreach (var kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class RoomInfo
    {
        public RoomInfo(string name, Hashtable properties = null)
        {
            Name = name;
            if (properties != null) foreach (var kv in properties) CustomProperties[kv.Key] = kv.Value;
        }
        public string Name { get; }
        public bool RemovedFromList { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public virtual int PlayerCount { get; set; }
        public virtual int MaxPlayers { get; set; } = 6;
        public virtual bool IsOpen { get; set; } = true;
        public virtual bool IsVisible { get; set; } = true;
    }

    /// <summary>Stand-in API: AddPlayer and RemovePlayer make players come and go, firing the
    /// callbacks of the registered targets.</summary>
    public class Room : RoomInfo
    {
        public Room(string name) : base(name) { }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public override int PlayerCount { get => Players.Count; set { } }
        public string[] PropertiesListedInLobby { get; private set; } = Array.Empty<string>();
        /// <summary>The cached events this machine raised, handed to every player who enters.</summary>
        internal readonly List<WireRecord> Cache = new List<WireRecord>();
        int _nextActor = 1;

        /// <summary>
        /// Photon sends the change to the server, removes keys set to null and calls
        /// OnRoomPropertiesUpdate once the server reports the change. This stub merges the values
        /// at once, keeps null values, fires the callback before returning and always returns true.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            PhotonNetwork.Callbacks<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }

        public bool SetPropertiesListedInLobby(string[] lobbyProps)
        {
            PropertiesListedInLobby = lobbyProps ?? Array.Empty<string>();
            return true;
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (id == 0 && findMaster) id = MasterClientId;
            return Players.TryGetValue(id, out var p) ? p : null;
        }

        internal Player Add(string nick, string userId, bool callbacks, int actor = 0)
        {
            var p = new Player(actor > 0 ? actor : _nextActor, nick, userId) { room = this };
            _nextActor = Math.Max(_nextActor, p.ActorNumber + 1);
            Players[p.ActorNumber] = p;
            if (MasterClientId == 0) MasterClientId = p.ActorNumber;
            if (PhotonNetwork.NetworkingClient.CurrentRoom == this) foreach (var r in Cache.Concat(PhotonNetwork.RpcBuffer)) r.FromCache.Add(p.ActorNumber);
            if (callbacks && PhotonNetwork.NetworkingClient.CurrentRoom == this) PhotonNetwork.Callbacks<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
            return p;
        }

        public Player AddPlayer(string nickName, string userId = null) => Add(nickName, userId, true);

        /// <summary>The player leaves; the objects their game instantiated go with them.</summary>
        public void RemovePlayer(Player p)
        {
            if (p == null || !Players.Remove(p.ActorNumber)) return;
            foreach (var v in PhotonNetwork.Views.Values.ToList())
                if (v != null && v.isRuntimeInstantiated && v.OwnerActorNr == p.ActorNumber && v.ViewID == v.InstantiationId)
                    UnityEngine.Object.Destroy(v.gameObject);
            PhotonNetwork.Callbacks<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
            if (p.ActorNumber == MasterClientId && Players.Count > 0)
            {
                MasterClientId = Players.Keys.Min();
                var m = Players[MasterClientId];
                PhotonNetwork.Callbacks<IInRoomCallbacks>(t => t.OnMasterClientSwitched(m));
            }
        }

        public override string ToString() => $"Room '{Name}' {PlayerCount}/{MaxPlayers} open={IsOpen} visible={IsVisible}";
    }

    public class LoadBalancingClient
    {
        protected internal ClientState state = ClientState.PeerCreated;
        private EnterRoomParams enterRoomParamsCache;

        public ClientState State { get => state; set => state = value; }
        public PhotonPeer LoadBalancingPeer { get; } = new PhotonPeer();
        public ServerConnection Server { get; set; } = ServerConnection.MasterServer;
        public string CurrentServerAddress { get; set; } = "";
        public string GameServerAddress { get; set; } = "";
        public string CloudRegion { get; set; } = "eu";
        public Room CurrentRoom { get; internal set; }
        public Player LocalPlayer { get; internal set; }
        public bool IsConnected => state != ClientState.Disconnected && state != ClientState.PeerCreated;
        public bool InRoom => CurrentRoom != null && state == ClientState.Joined;

        public event Action<EventData> EventReceived;

        public virtual bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var opts = raiseEventOptions ?? RaiseEventOptions.Default;
            var rec = new WireRecord
            {
                Kind = WireKind.Event, EventCode = eventCode, Content = customEventContent,
                Reliable = sendOptions.Reliability, TargetActors = opts.TargetActors, Receivers = opts.Receivers,
                Caching = opts.CachingOption,
            };
            Wire.Add(rec);
            // The room keeps cached events; a removal drops those of its code (0: any) whose content
            // holds every key and value of the given one.
            if (opts.CachingOption == EventCaching.AddToRoomCache || opts.CachingOption == EventCaching.AddToRoomCacheGlobal) CurrentRoom.Cache.Add(rec);
            if (opts.CachingOption == EventCaching.RemoveFromRoomCache)
                CurrentRoom.Cache.RemoveAll(r => (eventCode == 0 || r.EventCode == eventCode)
                    && (!(customEventContent is Hashtable filter) || r.Content is Hashtable c && filter.All(kv => Equals(c[kv.Key], kv.Value))));
            bool toLocal = opts.TargetActors != null ? opts.TargetActors.Contains(LocalPlayer.ActorNumber)
                : opts.Receivers == ReceiverGroup.All || opts.Receivers == ReceiverGroup.MasterClient && LocalPlayer.IsMasterClient;
            // What reaches this machine arrives as any event does: an RPC event runs its RPC.
            if (toLocal) PhotonNetwork.ReceiveEvent(eventCode, customEventContent, LocalPlayer);
            return true;
        }

        internal void Deliver(byte code, object content, int sender)
        {
            var ev = new EventData { Code = code, CustomData = content, Sender = sender };
            ev.Parameters[245] = content;
            ev.Parameters[254] = sender;
            EventReceived?.Invoke(ev);
        }

        /// <summary>Sends a room create to the master server; its answer comes back through
        /// OnOperationResponse.</summary>
        public virtual bool OpCreateRoom(EnterRoomParams enterRoomParams)
        {
            if (state != ClientState.ConnectedToMasterServer && state != ClientState.JoinedLobby) return false;
            enterRoomParamsCache = enterRoomParams;
            state = ClientState.Joining;
            Wire.Add(new WireRecord { Kind = WireKind.Operation, EventCode = 227, Content = enterRoomParams });
            return true;
        }

        public virtual bool OpJoinRoom(EnterRoomParams enterRoomParams)
        {
            if (state != ClientState.ConnectedToMasterServer && state != ClientState.JoinedLobby) return false;
            enterRoomParamsCache = enterRoomParams;
            state = ClientState.Joining;
            Wire.Add(new WireRecord { Kind = WireKind.Operation, EventCode = 226, Content = enterRoomParams });
            return true;
        }

        /// <summary>An answer from the server to the create or join this client sent. Answered with an
        /// address, the client moves on to that game server; the game server's answer lists the
        /// actors in the room (252), this client's (254) and their properties (249, nick name 255).</summary>
        public virtual void OnOperationResponse(OperationResponse operationResponse)
        {
            if (operationResponse == null) return;
            if ((operationResponse.OperationCode == 227 || operationResponse.OperationCode == 226) && Server == ServerConnection.MasterServer && state == ClientState.Joining)
            {
                if (operationResponse.ReturnCode == 0 && operationResponse[230] is string address)
                {
                    GameServerAddress = address;
                    CurrentServerAddress = address;
                    Server = ServerConnection.GameServer;
                    state = ClientState.ConnectingToGameServer;
                }
                else if (operationResponse.ReturnCode != 0)
                {
                    state = ClientState.ConnectedToMasterServer;
                    var code = operationResponse.ReturnCode;
                    var msg = operationResponse.DebugMessage;
                    if (operationResponse.OperationCode == 226)
                        PhotonNetwork.Callbacks<IMatchmakingCallbacks>(t => t.OnJoinRoomFailed(code, msg));
                    else
                        PhotonNetwork.Callbacks<IMatchmakingCallbacks>(t => t.OnCreateRoomFailed(code, msg));
                }
            }
            // The game server's answer to the same create or join: the client is in the room.
            else if ((operationResponse.OperationCode == 227 || operationResponse.OperationCode == 226) && operationResponse.ReturnCode == 0
                && state == ClientState.ConnectingToGameServer && enterRoomParamsCache != null)
            {
                var room = new Room(enterRoomParamsCache.RoomName);
                var props = operationResponse[249] as Hashtable;
                foreach (var actor in operationResponse[252] as int[] ?? Array.Empty<int>())
                {
                    var p = room.Add((props?[actor] as Hashtable)?[(byte)255] as string, null, false, actor);
                    if (operationResponse[254] is int me && me == actor) LocalPlayer = p;
                }
                CurrentRoom = room;
                state = ClientState.Joined;
                if (this != PhotonNetwork.NetworkingClient) return;
                if (operationResponse.OperationCode == 227) PhotonNetwork.Callbacks<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
                PhotonNetwork.Callbacks<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            }
        }
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

}
