// Stand-in for the game's physics objects and items (global namespace): grabbable objects and
// their impact detectors, equippable items, health packs, toggles, walkie-talkies, vehicles,
// drones and ladders, working from the state the example or a test gives them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

/// <summary>
/// In this stub the physics-object and item classes keep only their state. Most RPCs just copy
/// their arguments into fields, and the destroy RPCs destroy the whole GameObject. GrabLinkRPC,
/// AddToGrabbersList, RPC_StartUnequip, RPC_CompleteUnequip, RequestSeatRPC, NewRayHitPointRPC,
/// ScreenMessageRPC and the Update methods have empty bodies, so state changes only through these
/// calls or direct field writes. Lookups such as FindColliderFromID and GetVehicleForPlayer scan
/// child colliders or every vehicle's seats and give null when nothing matches. The
/// RPC_RequestEquip handler on the master equips the item for everyone at once.
/// </summary>
public class PhysGrabObject : MonoBehaviourPun
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        var grabber = PhotonView.Find(photonViewID)?.GetComponent<PhysGrabber>();
        if (grabber != null && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }

    /// <summary>The master destroys the object everywhere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(DestroyPhysGrabObjectRPC), RpcTarget.All);
        else DestroyPhysGrabObjectRPC(default);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObjectRPC(PhotonMessageInfo _info) { Destroy(gameObject); }

    public bool grabbed, physRidingDisabled, dead;

    public Vector3 centerPoint;

    [PunRPC] public void GrabLinkRPC(int _playerPhotonID, int _colliderID, Vector3 _point, Vector3 _cameraRelativeGrabbedForward, Vector3 _cameraRelativeGrabbedUp, int _grabRevision) { }

    public void Teleport(Vector3 _position, Quaternion _rotation) { transform.position = _position; transform.rotation = _rotation; }

    public Transform FindColliderFromID(int _colliderID)

    {

        foreach (var c in GetComponentsInChildren<PhysGrabObjectCollider>(true)) if (c.colliderID == _colliderID) return c.transform;

        return null;

    }

}

public class StaticGrabObject : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObjectRPC(PhotonMessageInfo _info) { Destroy(gameObject); }

    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

}

public class PhysGrabObjectGrabArea : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }

    public PhysGrabObject physGrabObject;

    public StaticGrabObject staticGrabObject;

    public List<PhysGrabber> listOfAllGrabbers = new List<PhysGrabber>();

    public PhotonView photonView;

    [PunRPC] public void AddToGrabbersList(int _photonViewID) { }

}

public class PhysGrabObjectImpactDetector : MonoBehaviourPun
{
    public bool isBroken;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue, PhotonMessageInfo _info) { breaks++; }

    /// <summary>Stand-in: how often the object broke.</summary>
    public int breaks;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObjectRPC(bool effects, PhotonMessageInfo _info) { isBroken = true; }

    public int breakLevelHeavy = 2;

    public bool inCart;

    [PunRPC] public void InCartRPC(bool _inCart) { inCart = _inCart; }

}

public class ItemEquippable : MonoBehaviourPun
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping, Held }
    public ItemState currentState;
    public int inventorySpotIndex;

    /// <summary>The master answers a player's request to store the item in a slot: it is equipped there for everyone.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID, PhotonMessageInfo _info)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
            photonView.RPC(nameof(RPC_UpdateItemState), RpcTarget.All, (int)ItemState.Equipped, spotIndex, physGrabberPhotonViewID);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StartUnequip(int requestingPlayerId) { }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CompleteUnequip(bool isForceUnequip, PhotonMessageInfo _info) { }

    public int ownerPlayerId;

    public bool isForceUnequipping, isEquipped;

    public Vector3 teleportPosition;

    public float teleportPositionForcedTimer;

    [PunRPC] public void RPC_UpdateItemState(int _state, int _spotIndex, int _ownerId) { currentState = (ItemState)_state; inventorySpotIndex = _spotIndex; ownerPlayerId = _ownerId; }

}

public class ItemHealthPack : MonoBehaviourPun
{
    public bool used;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UsedRPC() { used = true; }
}

public class ItemToggle : MonoBehaviourPun
{
    public bool toggleState;
    public UnityEngine.Events.UnityEvent onToggle = new UnityEngine.Events.UnityEvent();

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItemRPC(bool toggle, int player) { toggleState = toggle; onToggle.Invoke(); }

    public bool disabled;

    public int playerTogglePhotonID;

    [PunRPC] public void ToggleDisableRPC(bool _disable) { disabled = _disable; }

}

public class ItemWalkieBox : MonoBehaviourPun
{
    public Material[] walkieMaterials = new Material[0];

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LinkWalkiesRPC(int walkie1ViewID, int walkie2ViewID, int matIndex)
    {
        var a = PhotonView.Find(walkie1ViewID)?.GetComponent<ItemWalkieTalkie>();
        var b = PhotonView.Find(walkie2ViewID)?.GetComponent<ItemWalkieTalkie>();
        if (a != null) a.otherWalkie = b;
        if (b != null) b.otherWalkie = a;
    }
}

public class ItemWalkieTalkie : MonoBehaviourPun
{
    public ItemWalkieTalkie otherWalkie;

    public bool someoneInThisWalkie;

    public PlayerAvatar inThisWalkie;

}

public class ItemVehicle : MonoBehaviourPun
{
    public enum State { Closed, Open, Driving }
    public State currentState;
    public GameObject[] destructionStates = new GameObject[0];

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeDestructionStateRPC(int _stateIndex) { currentDestructionStateIndex = _stateIndex; }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestSeatRPC(int _seatIndex, PhotonMessageInfo _info) { }

    public int currentDestructionStateIndex, grabVisualState;

    public VehicleSeat[] seats = new VehicleSeat[0];

    public void SetDestructionStateLocal(int _index) { currentDestructionStateIndex = _index; }

    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar _player)

    {

        foreach (var v in FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None))

            foreach (var s in v.seats) if (s != null && s.seatedPlayer == _player) return v;

        return null;

    }

    [PunRPC] public void SetStateRPC(int _state) { currentState = (State)_state; }

    [PunRPC] public void SetGrabVisualRPC(int _state) { grabVisualState = _state; }

}

public class ItemDrone : MonoBehaviourPun
{
    public enum State { Inactive, Idle, Recharging }
    public State currentState;

    public bool magnetActive, targetIsPlayer;

    public Transform magnetTarget;

    public Vector3 rayHitPosition;

    public PlayerAvatar playerAvatarTarget;

    public PhysGrabObject magnetTargetPhysGrabObject;

    [PunRPC] public void StateSetRPC(int _state) { currentState = (State)_state; }

    [PunRPC] public void MagnetActiveToggleRPC(bool _active) { magnetActive = _active; }

    [PunRPC] public void NewRayHitPointRPC(Vector3 _hitPosition, int _photonViewId, int _colliderId) { }

}

public class ItemLadder : MonoBehaviourPun
{
    public enum States { Retract, Extend }
    public States currentState;

    public int extensionIndex;

    [PunRPC] public void StateChangeRPC(States _state) { currentState = _state; }

    [PunRPC] public void SetExtensionIndexRPC(int _index) { extensionIndex = _index; }

}

public class ItemReviveItem : MonoBehaviourPun {

    public bool hasTarget;

    public PlayerAvatar playerTarget;

}

public class ItemValuableBox : MonoBehaviourPun
{
    public enum Message { NewRecord = 0, Value = 1 }
    public enum State { Idle, Impacted, Bombed, BustedCan, InactiveInSurprise }
    public State currentState;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScreenMessageRPC(int message, int _value) { }

    public float CurrentValue;

    public Message? activeStickyMessage;

}

public class Material : Object { }

public class ItemAttributes : MonoBehaviour {

    public int value;

    public string instanceName;

}
public class ItemBattery : MonoBehaviourPun {
    public int batteryLifeInt = 6;
    public float batteryLife = 100f;
    public bool batteryActive;
}
public class ItemTracker : MonoBehaviourPun { }
public class ItemUpgrade : MonoBehaviourPun { }
public class ItemOrb : MonoBehaviourPun { }
public class ItemLeafBlower : MonoBehaviourPun { }
public class ItemStaffTorque : MonoBehaviourPun { }
public class ItemStaffVoid : MonoBehaviourPun { }
public class ItemStaffZeroGravity : MonoBehaviourPun { }
public class PhysGrabHinge : MonoBehaviourPun {
    public bool dead, broken, closed = true;
}
public class PhysGrabObjectCollider : MonoBehaviour {
    public int colliderID;
}

public class ItemCartCannonMain : MonoBehaviourPun
{
    public enum state { Idle, Active }
    public state stateCurrent;
    [PunRPC] public void StateSetRPC(int _state) { stateCurrent = (state)_state; }
}

public class PhysGrabCart : MonoBehaviourPun
{
    public enum State { Locked, Dragged, Handled }
    public State currentState;
    [PunRPC] public void StateSwitchRPC(State _state) { currentState = _state; }
}

public class ItemGrenade : MonoBehaviourPun
{
    public bool isActive;
    [PunRPC] public void TickStartRPC() { isActive = true; }

    public ItemEquippable itemEquippable;

}

public class ItemGun : MonoBehaviourPun
{
    public enum State { Idle, OutOfAmmo }
    public State stateCurrent;
}

public class ItemMelee : MonoBehaviourPun
{
    public enum State { Ready, Swinging, Cooldown, Break }
    public State currentState;
    [PunRPC] public void MeleeBreakRPC() { currentState = State.Break; }
    [PunRPC] public void StateSetRPC(int _state) { currentState = (State)_state; }
}

public class ItemMine : MonoBehaviourPun
{
    public enum States { Inactive, Arming, Armed, Triggering, Triggered }
    public States state;
}

public class VehicleSeat
{
    public PlayerAvatar seatedPlayer;
    public float mountFinishTimer;
}

public class MountSeat
{
    public PlayerAvatar seatedPlayer;
    public bool settledAtSeat;
}

public class NotValuableObject : MonoBehaviour
{
    public float healthMax = 100f;
}
