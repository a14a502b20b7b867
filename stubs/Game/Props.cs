// Stand-in for the game's level props (global namespace): breakable floors, traps, the clown,
// the animatronic, the shop radio and keeper, the cosmetic machine and world objects, mine
// carts, rock slides, slow projectiles, mountings and lights.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public class BreakableFloor : MonoBehaviourPun
{
    public enum State { Idle, Freeze, Break, BreakPhysical, Fell, Broken }
    public State stateCurrent;

    /// <summary>The master sets the floor's state on every machine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State _state)
    {
        if (_state == stateCurrent || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(StateSetRPC), RpcTarget.All, _state);
        else StateSetRPC(_state);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSetRPC(State _state) { stateCurrent = _state; }

    public List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();

}

public class Trap : MonoBehaviourPun
{
    public bool trapActive, trapTriggered;
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void TrapStartRPC() { trapActive = true; }
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void TrapActivateSyncRPC() { trapActive = true; }
}

public class ChompBookTrap : Trap { }

public class ClownTrap : Trap
{
    /// <summary>A nose touch warns everyone: each one takes a warning off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchNose()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(TouchNoseRPC), RpcTarget.All);
        else TouchNoseRPC();
    }

    public bool CountDownActive;

    public int WarningCount = 2;

    public float ArmRaiseSpeed = 1f, HeadSpinSpeed = 1f;

    [PunRPC] public void TouchNoseRPC() { if (WarningCount > 0) WarningCount--; }

}

public class AnimatronicScene : MonoBehaviourPun
{
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateRPC() { }

    public bool active;

    public int activeIndex;

    public List<AudioClip> clips = new List<AudioClip>();

}

public class ShopRadio : MonoBehaviourPun
{
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void PlayNewClipRPC(int _clipIndex) { }

    public Sound shopMusic;

    public AudioClip[] shopMusicClips = new AudioClip[0];

    public NotValuableObject notValuableObject;

    public int syncedHealth;

}

public class ShopKeeper : MonoBehaviourPun
{
    public enum State { Sleep, Idle }
    public State currentState;
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void WakeUpRPC() { currentState = State.Idle; }

    public bool sleepColliderActive;

    public GameObject skeletonSkull, onOffSwitchLight;

    public bool ruckusFlow, itemReactionFlow;

    public bool InRuckusFlow() => ruckusFlow;

    public bool InItemReactionFlow() => itemReactionFlow;

    [PunRPC] public void UpdateSleepColliderRPC() { sleepColliderActive = true; }

    [PunRPC] public void UpdateAwakeColliderRPC() { sleepColliderActive = false; }

    [PunRPC] public void SetSkullActiveRPC() { }

}

public class CosmeticShopMachine : MonoBehaviourPun
{
    public enum State { Off, Idle, RewardIntro, Reward }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) { stateCurrent = _state; }

    public State stateCurrent;

    public PlayerAvatar interactingPlayer;

    public SemiFunc.Rarity interactingRarity;

    public int interactingReward;

}

public class CosmeticWorldObject : MonoBehaviourPun
{
    /// <summary>The master tells every machine the box was extracted and destroys it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Extract()
    {
        photonView.RPC(nameof(ExtractRPC), RpcTarget.All);
        physGrabObject.DestroyPhysGrabObject();
    }

    /// <summary>Stand-in: whether this machine was told of the extract.</summary>
    public bool extracted;
    [PunRPC] public void ExtractRPC() { extracted = true; }

    public PhysGrabObject physGrabObject;

    public bool exploding;

    public ValuableVolume valuableVolumeDebugDisplay;

    public Vector3 spawnPosition;

    public float healthAmountTarget = 100f;

    [PunRPC] public void ExplodingSetRPC(bool _exploding) { exploding = _exploding; }

}

public class MineCart : MonoBehaviourPun
{
    public enum State { Idle, Moving }
    public State currentState;

    public enum DefaultDriveState { None, DriveAlwaysLeft, DriveAlwaysRight }

    public bool onTrackSynced;

    public DefaultDriveState defaultDriveState;

    public int minecartHP = 100, minecartHPMax = 100;

    [PunRPC] public void SetOnTrackRPC(bool _onTrack) { onTrackSynced = _onTrack; }

    [PunRPC] public void DefaultDriveStateRPC(int _driveState, int _state) { defaultDriveState = (DefaultDriveState)_driveState; }

    [PunRPC] public void SetStateRPC(int _state, bool _fromMaster) { currentState = (State)_state; }

}

public class RockSlideRock : MonoBehaviourPun
{
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchRPC(Vector3 _direction, float _size) { (travelDirection, sizeMultiplier, launched) = (_direction, _size, true); }

    public float sizeMultiplier = 1f;

    public Vector3 travelDirection;

    public bool launched, despawning;

}

public class SlowProjectile : MonoBehaviourPun
{
    float lifetime = 5f;

    /// <summary>Each machine's projectile ends by itself once its lifetime is up.</summary>
    void Update() { if (!destroyed && (lifetime -= Time.deltaTime) <= 0f) DestroyLogic(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DestroyLogic() { destroyed = true; Destroy(gameObject); }

    public bool destroyed;

}

public class SemiMounting : MonoBehaviour {

    public MountSeat[] seats = new MountSeat[0];

    public PhotonView photonView;

}

public class LightManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] void HandleLightActivation(PropLight _propLight) { }
    [MethodImpl(MethodImplOptions.NoInlining)] void HandleEmissionActivation(PropLightEmission _propLightEmission) { }
}

public class PropLight : MonoBehaviour { }
public class PropLightEmission : MonoBehaviour { }

public class BottleTrap : Trap { }
public class FlatScreenTV : MonoBehaviourPun {
    public bool broken;
}
public class TruckDoor : MonoBehaviourPun {
    public bool introActivationDone;
    public ExtractionPoint extractionPointNearest;
}
public class TruckScreenOpen : MonoBehaviourPun {
    public bool doorClose;
}
public class SemiWorldTextSequence : MonoBehaviourPunCallbacks { }

public class ChargingStation : MonoBehaviourPun
{
    public static ChargingStation instance;
    void Awake() => instance = this;
    [PunRPC] public void ChargingStationSegmentChangedRPC(byte _segment) { }

    public bool isCharging;

    public int lastSentSegment = -1, chargeSegments = 40;

}

public class MuseumLaserLogic : MonoBehaviourPun
{
    public enum MuseumLaserState { Off, On, Flickering }
    public MuseumLaserState currentState;
    [PunRPC] public void StateSetRPC(int _state) { currentState = (MuseumLaserState)_state; }
}

public class ShopKeycardDoor : MonoBehaviourPun
{
    public enum State { Locked, Unlocked }
    public static ShopKeycardDoor instance;
    public State currentState;
    void Awake() => instance = this;
}

public class UpgradeStand : MonoBehaviourPun
{
    public enum State { Idle, Broken }
    public State currentState;

    public bool isBroken;

    public int rerollCount, maxRerollCount = -1;

}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    void Awake() => instance = this;
}

public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];

    public float Pitch = 1f;

}
