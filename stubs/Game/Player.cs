// Stand-in for the game's player classes (global namespace): the avatar and its parts (health,
// voice, cosmetics, death head, tumble, controller, grabber, inventory), working from the state
// the example or a test gives them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour, IPunObservable
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string steamID;
    public string playerName;
    public bool isDisabled, levelAnimationCompleted, outroDone, voiceChatFetched, spawned, deadSet, isLocal;
    public int voiceChatPhotonViewID;
    public RoomVolumeCheck RoomVolumeCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        RoomVolumeCheck = GetComponent<RoomVolumeCheck>();
        // Joins the player list unless its owner already has an avatar there.
        var gd = GameDirector.instance;
        if (gd != null && !gd.PlayerList.Any(a => a != null && a.photonView != null && photonView != null && a.photonView.Owner == photonView.Owner))
            gd.PlayerList.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (photonView != null && photonView.IsMine) { instance = this; isLocal = true; }
        AddToStatsManagerForced();
        VoiceChatFetch();
    }

    void OnDestroy()
    {
        GameDirector.instance?.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToStatsManagerForced()
    {
        if (!string.IsNullOrEmpty(steamID)) StatsManager.instance?.PlayerAdd(steamID, playerName);
    }

    /// <summary>Places the avatar and tells the others where it spawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 position, Quaternion rotation, bool _debug)
    {
        transform.position = position;
        transform.rotation = rotation;
        spawned = true;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(SpawnRPC), RpcTarget.All, position, rotation, _debug);
    }

    [PunRPC] public void SpawnRPC(Vector3 position, Quaternion rotation, bool _debug, PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        transform.position = position;
        transform.rotation = rotation;
        spawned = true;
    }

    [PunRPC] public void LoadingLevelAnimationCompletedRPC(PhotonMessageInfo _info) { levelAnimationCompleted = true; }
    [PunRPC] public void PlayerDeathRPC(int enemyIndex) { isDisabled = true; deadSet = true; }
    [PunRPC] public void ReviveRPC(bool _revivedByTruck) { isDisabled = false; deadSet = false; }
    [PunRPC] public void FinalHealRPC() { finalHeal = true; }
    /// <summary>The avatar's owner finished joining the level and plays.</summary>
    [PunRPC] public void FinishedJoiningRPC(PhotonMessageInfo _info) { }

    /// <summary>Links the owner's voice chat, once the run lists it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VoiceChatFetch()
    {
        var voice = RunManager.instance?.voiceChats.FirstOrDefault(v => v != null && v.photonView.Owner == photonView.Owner);
        if (voice == null) return;
        voiceChat = voice;
        voice.playerAvatar = this;
        voiceChatFetched = true;
    }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) { stream.SendNext(transform.position); stream.SendNext(transform.rotation.eulerAngles); }
    }

    public PhysGrabber physGrabber;

    public PlayerVoiceChat voiceChat;

    public PlayerDeathHead playerDeathHead;

    public PlayerTumble tumble;

    public PlayerHealth playerHealth;

    public int playerPing;

    public bool isTumbling, finalHeal, upgradeTumbleWingsVisualsActive, upgradeTumbleWingsVisualsPink, clientPhysRiding;

    public float LastNavMeshPositionTimer;

    public Vector3 LastNavmeshPosition;

    public Transform playerTransform;

    public Dictionary<int, float> playerExpressions = new Dictionary<int, float>();

    public PlayerExpression playerExpression;

    public PlayerAvatarCollision playerAvatarCollision;

    public MapToolController mapToolController;

    public PlayerVisionTarget PlayerVisionTarget;

    /// <summary>This machine's loading animation ended: it tells the others.</summary>
    public void LoadingLevelAnimationCompleted()
    {
        levelAnimationCompleted = true;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(LoadingLevelAnimationCompletedRPC), RpcTarget.Others);
    }

    [PunRPC] public void PlayerExpressionSetRPC(int _index, float _percent) { playerExpressions[_index] = _percent; }

}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Steamworks.Data.Lobby currentLobby;
    /// <summary>Stand-in: whether the lobby is locked (not joinable).</summary>
    public bool locked;
    void Awake() => instance = this;

    public void LockLobby() { locked = true; currentLobby.SetJoinable(false); }
    public void UnlockLobby(bool _open)
    {
        locked = false;
        currentLobby.SetJoinable(true);
        if (_open) currentLobby.SetPublic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyEntered(Steamworks.Data.Lobby _lobby)
    {
        if (currentLobby.Id.IsValid) currentLobby.Leave();
        currentLobby = _lobby;
    }
}

public class PlayerHealth : MonoBehaviourPun
{
    public int health = 100, maxHealth = 100;
    public bool healthSet;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool _setInShop, PhotonMessageInfo _info)
    {
        health = healthNew;
        maxHealth = healthMax;
        healthSet = true;
    }

    public bool isMenuAvatar;

    /// <summary>Stand-in: how often Fetch ran.</summary>

    public int fetched;

    public IEnumerator Fetch() { fetched++; yield break; }

}

public class PlayerVoiceChat : MonoBehaviourPun
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    /// <summary>Stand-in: whether the voice plays through the dead mixer.</summary>
    public bool mixerDead;

    /// <summary>Every voice chat is listed in the run's voice chats.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { RunManager.instance?.voiceChats.Add(this); }

    /// <summary>A voice that starts after its avatar did is linked by the avatar now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var a = SemiFunc.PlayerAvatarGetFromPhotonPlayer(photonView.Owner);
        if (a != null && !a.voiceChatFetched) a.VoiceChatFetch();
    }

    public void ToggleMixer(bool _dead, bool _lobby) { mixerDead = _dead; inLobbyMixer = _lobby; }

    public bool inLobbyMixer;

}

public class PlayerCosmetics : MonoBehaviourPun
{
    public int[] colorsEquipped = new int[0];

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCosmeticsRPC(int[] _cosmeticEquipped, bool _forced, PhotonMessageInfo _info) { cosmeticEquippedRaw = new List<int>(_cosmeticEquipped); }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupColorsRPC(int[] _colors, PhotonMessageInfo _info) { colorsEquipped = _colors; }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupColorsAllRPC(int _updatedColor, PhotonMessageInfo _info) { }

    public PlayerAvatarVisuals playerAvatarVisuals;

    public PlayerDeathHead deathHead;

    public List<int> cosmeticEquippedRaw = new List<int>();

}

public class PlayerDeathHead : MonoBehaviourPun
{
    public PlayerAvatar playerAvatar;
    public bool spectated, overrideSpectated;

    void Start() { if (playerAvatar != null) SetupDone(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupDone() { setup = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateParticleColors() { }

    [PunRPC] public void SeenSetRPC(bool _seen) { }
    [PunRPC] public void SpectatedSetRPC(bool _spectated) { spectated = _spectated; }
    [PunRPC] public void SpectatedLowEnergySetRPC(bool _lowEnergy) { }
    [PunRPC] public void OverrideSpectatedRPC(bool _override) { overrideSpectated = _override; }

    public bool setup;

    public PlayerCosmetics playerCosmetics;

    public bool triggered, serverSeen, spectatedLowEnergy;

}

public class PlayerTumble : MonoBehaviourPun
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;

    void Start() { if (playerAvatar != null) SetupDone(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupDone() { setup = true; }

    public bool tumbleOverride, setup;

    public int tumbleStateRevision;

}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    void Awake() => instance = this;
    void Start() => StartCoroutine(LateStart());

    /// <summary>Applies the stamina, sprint and jump upgrades the stats hold for the avatar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LateStart()
    {
        var sm = StatsManager.instance;
        string id = SemiFunc.PlayerGetSteamID(playerAvatarScript);
        if (sm == null || id == null) yield break;
        EnergyStart += sm.playerUpgradeStamina.GetValueOrDefault(id) * 10f;
        EnergyCurrent = EnergyStart;
        int speed = sm.playerUpgradeSpeed.GetValueOrDefault(id);
        SprintSpeed += speed; SprintSpeedUpgrades += speed; playerOriginalSprintSpeed += speed;
        JumpExtra = sm.playerUpgradeExtraJump.GetValueOrDefault(id);
    }

    public float EnergyStart = 40f, EnergyCurrent = 40f, SprintSpeed = 5f, SprintSpeedUpgrades, playerOriginalSprintSpeed = 5f;

    public int JumpExtra;

    public PlayerCollisionGrounded CollisionGrounded;

}

public class PhysGrabber : MonoBehaviourPun
{
    public PlayerAvatar playerAvatar;
    void Start() => StartCoroutine(LateStart());

    /// <summary>Applies the strength, throw and range upgrades the stats hold for the avatar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LateStart()
    {
        var sm = StatsManager.instance;
        string id = SemiFunc.PlayerGetSteamID(playerAvatar);
        if (sm == null || id == null) yield break;
        grabStrength += sm.playerUpgradeStrength.GetValueOrDefault(id) * 0.2f;
        throwStrength += sm.playerUpgradeThrow.GetValueOrDefault(id) * 0.3f;
        grabRange += sm.playerUpgradeRange.GetValueOrDefault(id) * 1f;
    }

    [PunRPC] public void PhysGrabBeamActivateRPC() { }

    public float grabStrength = 1f, throwStrength, grabRange = 4f;

    public Transform physGrabPoint;

    public bool grabbed, physGrabBeamActive;

    public PhysGrabObject grabbedPhysGrabObject;

    public int grabRevision, grabbedPhysGrabObjectColliderID;

    public Vector3 localGrabPosition, cameraRelativeGrabbedForward, cameraRelativeGrabbedUp;

}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public PlayerAvatar playerAvatar;
    void Awake() => instance = this;
    void Start() => StartCoroutine(LateStart());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LateStart() { yield break; }

    public PhysGrabber physGrabber;

    public PlayerController playerController;

    public List<InventorySpot> inventorySpots = new List<InventorySpot>();

    public void InventorySpotAddAtIndex(InventorySpot _spot, int _index)

    {

        while (inventorySpots.Count <= _index) inventorySpots.Add(null);

        inventorySpots[_index] = _spot;

    }

}

public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    void Start() => StartCoroutine(LateStart());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LateStart() { yield break; }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public bool isMenuAvatar;
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }
}

public class PlayerExpression : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }

    public class Expression { public bool stopExpressing; }

    public List<Expression> expressions = new List<Expression>();

}
public class PlayerAvatarTalkAnimation : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class PlayerAvatarLeftArm : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class PlayerEyes : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    /// <summary>The eyes follow their avatar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { transform.position = playerAvatar.transform.position; }
}
public class PlayerNameChecker : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class WorldSpaceUIPlayerName : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }
    public TextMeshProUGUI text;
    public PlayerAvatar playerAvatar;
}
public class EnergyUI : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class PhysGrabBeam : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void LateUpdate() { } }

public class ResultScreenUI : MonoBehaviour
{
    public enum State { Idle, Fetching, Fetched, Shown, Done }
    public State stateCurrent;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }

    public static ResultScreenUI instance;

    public bool fetched, skip;

    void Awake() => instance = this;

}

public class PlayerAvatarCollision : MonoBehaviour { public CapsuleCollider Collider; }
public class PlayerCollisionGrounded : MonoBehaviour { public bool physRiding; }
public class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }

public class MapToolController : MonoBehaviourPun
{
    public bool Active;
}
