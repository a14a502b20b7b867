// Stand-in for Photon Voice: the voice client that follows the PUN room, and the Unity
// components the game puts on a player's voice object.
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice
{
    /// <summary>The voice connection: a second Realtime client that follows the game room. While
    /// PUN is in a room and voice is not in its voice room, it goes to the master server and asks
    /// for it; set to rejoin, it asks again once the reconnect timer runs out.</summary>
    public class VoiceFollowClient : MonoBehaviour
    {
        private enum MembershipState { Left, Rejoin, Joined }
        private MembershipState voiceMembershipState;
        private float voiceReconnectTimer;
        public Photon.Realtime.LoadBalancingClient Client { get; } = new Photon.Realtime.LoadBalancingClient();

        void Update()
        {
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name + "_voice_" : null;
            if (Client.InRoom && Client.CurrentRoom.Name == room) { voiceMembershipState = MembershipState.Joined; return; }
            if (room == null || Client.State == ClientState.Joining || Client.State == ClientState.ConnectingToGameServer) return;
            if (voiceMembershipState == MembershipState.Rejoin && (voiceReconnectTimer -= Time.deltaTime) > 0f) return;
            voiceMembershipState = MembershipState.Left;
            Client.State = ClientState.ConnectedToMasterServer;
            Client.Server = ServerConnection.MasterServer;
            Client.OpJoinRoom(new EnterRoomParams { RoomName = room });
        }
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : VoiceFollowClient
    {
        public static PunVoiceClient ExistingInstance { get; private set; }
        void Awake() => ExistingInstance = this;
        void OnDestroy() { if (ExistingInstance == this) ExistingInstance = null; }
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour { }
}
