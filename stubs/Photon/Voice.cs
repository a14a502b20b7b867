// Stand-in for Photon Voice: the voice client that follows the PUN room, and the Unity
// components the game puts on a player's voice object.
using UnityEngine;

namespace Photon.Voice
{
    /// <summary>The voice connection: a second Realtime client that follows the game room.</summary>
    public class VoiceFollowClient : MonoBehaviour
    {
        private enum MembershipState { Left, Rejoin, Joined }
        private MembershipState voiceMembershipState;
        private float voiceReconnectTimer;
        public Photon.Realtime.LoadBalancingClient Client { get; } = new Photon.Realtime.LoadBalancingClient();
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
