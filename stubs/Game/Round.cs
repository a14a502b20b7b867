// Stand-in for the game's round (global namespace): the round director and its extraction
// points, the Halloween tower, the truck screen, the valuable director and the arena, working
// from the state the example or a test gives them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public class RoundDirector : MonoBehaviourPun
{
    public static RoundDirector instance;
    public bool extractionPointActive, allExtractionPointsCompleted;
    public ExtractionPoint extractionPointCurrent;
    public int extractionPointSurplus, haulGoal, totalHaul;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<ItemValuableBox> valuableBoxHaulList = new List<ItemValuableBox>();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    public List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new List<SemiFunc.Rarity>();
    void Awake() => instance = this;

    /// <summary>A player asks the master to activate a point.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestExtractionPointActivationRPC(int photonViewID, PhotonMessageInfo _info) => ExtractionPointActivate(photonViewID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionPointActivate(int photonViewID)
    {
        if (extractionPointActive) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ExtractionPointActivateRPC), RpcTarget.All, photonViewID);
        else ExtractionPointActivateRPC(photonViewID);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionPointActivateRPC(int photonViewID)
    {
        extractionPointActive = true;
        var pv = PhotonView.Find(photonViewID);
        extractionPointCurrent = pv != null ? pv.GetComponent<ExtractionPoint>() : null;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompletedAllRPC() { allExtractionPointsCompleted = true; }
}

public class ExtractionPoint : MonoBehaviourPun
{
    public enum State
    {
        Idle, Active, Success, Warning, Extracting, Complete, Surplus, TaxReturn, Shop,
        RoundActivityWin, RoundActivityWinDone, RoundTakeWin, RoundTakeWinDone, RoundOvertimeOutro,
    }
    public State currentState = State.Idle;
    public bool isLocked, isShop;
    /// <summary>Its room's floors on the map, collected when the point starts.</summary>
    public List<MapFloor> mapFloors = new List<MapFloor>();

    void Start()
    {
        var module = GetComponentInParent<Module>();
        if (Map.Instance != null && module != null) mapFloors = Map.Instance.Floors.Where(f => f != null && f.module == module).ToList();
    }

    void Update()
    {
        if (currentState == State.Complete) StateComplete();
        else if (currentState == State.TaxReturn) StateTaxReturn();
    }
    public int haulGoal;
    public float stateTimer;

    /// <summary>Changes state on every machine (the master sends StateSetRPC to all).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("StateSetRPC", RpcTarget.All, newState);
        else StateSetRPC(newState);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSetRPC(State state) { currentState = state; stateTimer = 0f; stateStart = true; }

    /// <summary>Its first frame paints the room's floors on the map as done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateComplete()
    {
        if (!stateStart) return;
        stateStart = false;
        foreach (var f in mapFloors) if (f != null) f.extracted = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateTaxReturn() { stateStart = false; }

    public bool stateStart, haulGoalFetched, taxReturn, tubeHit;

}

public class ExtractionHalloweenTower : MonoBehaviourPun
{
    public enum State { Idle, Staging, UnusedRewards, UsedRewards }
    public State currentState;
    public float stateStartedTime;

    public bool rewardAccepted, rewardUsed, setup = true;

    public int pillarLightCount = -1;

}

public class TruckScreenText : MonoBehaviourPun
{
    public static TruckScreenText instance;
    public bool selfDestructingPlayers;
    /// <summary>Stand-in: whether the last departure check found everyone outside dead.</summary>
    public bool departed;
    void Awake() => instance = this;

    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeTextTypingRPC() { }
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void NextLineRPC() { }
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void GotoPageRPC(int _pageIndex) { }

    /// <summary>The truck leaves once every living avatar is aboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSelfDestruction()
    {
        if (!selfDestructingPlayers) return;
        departed = SemiFunc.PlayerGetList().All(a => a == null || a.isDisabled || a.RoomVolumeCheck != null && a.RoomVolumeCheck.inTruck);
    }

    public enum PlayerChatBoxState { Idle, Typing, SwitchScreenStart, SwitchScreenDone }

    public PlayerChatBoxState playerChatBoxState;

    public bool started, isTyping;

    public int currentPageIndex, currentLineIndex, currentCharIndex;

    public List<TextPage> pages = new List<TextPage>();

    public TextMeshProUGUI textMesh;

    public string nicknameTaxman = "Taxman";

    public class TextLine { public string text; }

    public class TextPage { public List<TextLine> textLines = new List<TextLine>(); }

}

public class ValuableDirector : MonoBehaviourPun
{
    public static ValuableDirector instance;
    public List<Player> volumesAndSwitchReadyPlayers = new List<Player>();
    void Awake() => instance = this;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VolumesAndSwitchReadyRPC(PhotonMessageInfo _info) { volumesAndSwitchReadyPlayers.Add(_info.Sender); }

    /// <summary>True once every other player reported its setup.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupPlayersReady(List<Player> _readyPlayers)
        => PhotonNetwork.CurrentRoom == null || _readyPlayers.Count >= PhotonNetwork.CurrentRoom.PlayerCount - 1;

    public enum VolumeSetupState { Idle, Running, Done }

    public VolumeSetupState volumeSetupState;

    public List<ValuableObject> valuableList = new List<ValuableObject>();

    public bool setupComplete;

    public PhotonView PhotonView;

    public int cosmeticWorldObjectLevelLoops = 1;

    public int CosmeticWorldObjectLevelLoopsClampedGet() => Mathf.Clamp(cosmeticWorldObjectLevelLoops, 1, 10);

}

public class Arena : MonoBehaviourPun
{
    public enum States { Idle, Level1, Level2, Level3, GameOver, Reset }
    public static Arena instance;
    public States currentState = States.Idle;
    /// <summary>Stand-in: the avatar the crown went to.</summary>
    public PlayerAvatar winnerPlayer;
    void Awake() => instance = this;

    /// <summary>The last one standing gets the crown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrownLogic()
    {
        var alive = SemiFunc.PlayerGetList().Where(a => a != null && !a.isDisabled).ToList();
        if (alive.Count == 1) winnerPlayer = alive[0];
    }
}

public class ArenaRace : MonoBehaviourPun
{
    public static ArenaRace instance;
    public bool crownChasing, crownExploded, allDead;
    public int numberOfPlayers;
    /// <summary>Stand-in: the avatar left alive alone.</summary>
    public PlayerAvatar lastAlive;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAliveCheck()
    {
        var alive = SemiFunc.PlayerGetList().Where(a => a != null && !a.isDisabled).ToList();
        lastAlive = alive.Count == 1 ? alive[0] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AllPlayersDeadCheck()
    {
        allDead = SemiFunc.PlayerGetList().All(a => a == null || a.isDisabled);
    }
}
