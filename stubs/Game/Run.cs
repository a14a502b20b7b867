// Stand-in for the game's run flow (global namespace, as in the game): the run and its levels,
// the game director, level generation, the network manager and connect screen, the reload
// barrier and SemiFunc's helpers, working from the objects the example or a test sets up.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

/// <summary>A level of the run (the game keeps them as assets).</summary>
public class Level : Object
{
    public Level(string name) { this.name = name; }
    public bool HasEnemies = true;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 singleplayer, 1 multiplayer.</summary>
    public int gameMode;
    void Awake() => instance = this;
    public static bool Multiplayer() => instance != null && instance.gameMode == 1;

    public bool connectRandom;

}

public class RunManager : MonoBehaviour
{
    public enum SessionLeaveState { None, Leaving }

    public static RunManager instance;
    public RunManagerPUN runManagerPUN;
    public Level levelCurrent, levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena, levelTutorial,
        levelRecording, levelSplashScreen;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;
    public bool restarting, restartingDone, gameOver, lobbyJoin, runStarted = true, allPlayersDead,
        allPlayersDeadCheckDisabled, SceneHandoffActive;
    public SessionLeaveState sessionLeaveState;

    void Awake() { instance = this; runManagerPUN = GetComponent<RunManagerPUN>(); }

    /// <summary>Ends the level: the next level becomes current and the scene restarts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || restarting) return;
        gameOver = _levelFailed;
        if (_completedLevel) levelsCompleted++;
        var next = levels.Count == 0 ? levelCurrent : levels[(levels.IndexOf(levelCurrent) + 1) % levels.Count];
        levelCurrent = _levelFailed ? levelLobbyMenu ?? next : next;
        restarting = true;
        restartingDone = false;
    }

    /// <summary>Once a restart is under way, leaves the level for the reload scene; there, loads the
    /// current level's scene once every player is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        if (!restarting) return;
        if (!restartingDone)
        {
            restartingDone = true;
            SemiFunc.OnSceneSwitch(gameOver, false);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Reload");
            return;
        }
        if (ReloadScene.instance == null || !ReloadScene.instance.AllPlayersReady()) return;
        restarting = false;
        restartingDone = false;
        gameOver = false;
        UnityEngine.SceneManagement.SceneManager.LoadScene(levelCurrent != null ? levelCurrent.name : "Level");
    }

    void Update()
    {
        if (restarting) { RestartScene(); return; }
        // Outside a restart it does nothing (it is called every frame).
        RestartScene();
        var gd = GameDirector.instance;
        if (allPlayersDeadCheckDisabled || !runStarted || gd == null || gd.currentState != GameDirector.gameState.Main
            || SemiFunc.RunIsArena() || gd.PlayerList.Count == 0) return;
        // Everyone dead: game over.
        if (gd.PlayerList.All(a => a == null || a.isDisabled)) allPlayersDead = true;
    }

    public bool skipLoadingUI, levelIsShop;

    public float cosmeticWorldObjectCooldown;

    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();

}

public class RunManagerPUN : MonoBehaviourPun
{
    public static RunManagerPUN instance;
    void Awake() => instance = this;

    /// <summary>The master's level: this machine's run moves to it.</summary>
    [PunRPC]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        var run = RunManager.instance;
        if (run == null) return;
        var all = new List<Level>(run.levels) { run.levelMainMenu, run.levelLobbyMenu, run.levelLobby, run.levelShop, run.levelArena, run.levelTutorial, run.levelRecording, run.levelSplashScreen };
        var level = all.FirstOrDefault(l => l != null && l.name == _levelName);
        if (level != null) run.levelCurrent = level;
        run.levelsCompleted = _levelsCompleted;
        run.gameOver = _gameOver;
    }
    [PunRPC] public void JoinSteamLobbyRPC(string _lobbyID) { }

    /// <summary>Invites every other player to this machine's Steam lobby.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendJoinSteamLobby()
    {
        var slm = SteamLobbyManager.instance;
        if (slm == null || !slm.currentLobby.Id.IsValid) return;
        photonView.RPC(nameof(JoinSteamLobbyRPC), RpcTarget.Others, slm.currentLobby.Id.ToString());
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Shop }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;

    /// <summary>The level starts once it is built and every player has loaded it.</summary>
    void Update()
    {
        var lg = LevelGenerator.Instance;
        if (currentState == gameState.Start && lg != null && lg.Generated && AllLoaded())
            currentState = SemiFunc.RunIsShop() ? gameState.Shop : gameState.Main;
    }

    /// <summary>Whether every avatar's loading animation has ended.</summary>
    internal bool AllLoaded() => PlayerList.Count > 0 && PlayerList.All(a => a == null || a.levelAnimationCompleted);
}

public class LevelGenerator : MonoBehaviourPun
{
    public enum States { Start, ModuleGeneration, Check, Generate, Done }
    public static LevelGenerator Instance;
    public Level Level;
    public bool Generated;
    public States State = States.Start;
    public PhotonView PhotonView;
    public List<Player> ModulesReadyPlayerList = new List<Player>();
    public List<Player> SpawnedReadyPlayerList = new List<Player>();
    public int EnemiesSpawnTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
        Level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        // The level's loading screen comes up.
        var ui = LoadingUI.instance;
        if (ui != null) { ui.levelAnimationStarted = true; ui.levelAnimationCompleted = false; }
    }

    [PunRPC] public void ModulesReadyRPC(PhotonMessageInfo _info) { if (!ModulesReadyPlayerList.Contains(_info.Sender)) ModulesReadyPlayerList.Add(_info.Sender); }
    [PunRPC] public void PlayerSpawnedRPC(PhotonMessageInfo _info) { if (!SpawnedReadyPlayerList.Contains(_info.Sender)) SpawnedReadyPlayerList.Add(_info.Sender); }
    [PunRPC] public void EnemySpawnTargetRPC(int _amount, PhotonMessageInfo _info) { EnemiesSpawnTarget += _amount; }
    [PunRPC] public void NavMeshSetupRPC() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayersReadyCheck(List<Player> _players)
        => PhotonNetwork.CurrentRoom == null || _players.Count >= PhotonNetwork.CurrentRoom.PlayerCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerSpawnReadyCheck()
        => PhotonNetwork.CurrentRoom == null || SpawnedReadyPlayerList.Count >= PhotonNetwork.CurrentRoom.PlayerCount;

    /// <summary>Marks the level generated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDoneApply()
    {
        Generated = true;
        State = States.Done;
    }

    /// <summary>The master spawns every avatar at the level's spawn point (stand-in: the generator's position).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        var gd = GameDirector.instance;
        if (gd == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var a in gd.PlayerList.ToList())
            if (a != null && a.photonView != null) a.Spawn(transform.position, Quaternion.identity, false);
    }

    public bool generateDonePending, AllPlayersReady, DebugNoEnemy, moduleAmountReceived = true;

    /// <summary>Once the level is built, all players are ready when every avatar in the game has
    /// finished its level start; that holds for the rest of this level.</summary>
    void Update()
    {
        var gd = GameDirector.instance;
        if (!AllPlayersReady && Generated && gd != null && gd.AllLoaded())
            AllPlayersReady = true;
        // A machine that reported its modules generates on once every player reported theirs, then says it spawned.
        var me = PhotonNetwork.LocalPlayer;
        if (ModulesReadyPlayerList.Contains(me) && !SpawnedReadyPlayerList.Contains(me)
            && PlayersReadyCheck(ModulesReadyPlayerList))
            PhotonView.RPC(nameof(PlayerSpawnedRPC), RpcTarget.All);
    }

    public int EnemiesSpawned, ModulesSpawnedTarget;

}

public class Module : MonoBehaviourPun
{
    public enum Type { Normal, Passage, DeadEnd, Extraction, Mega }
    public bool ConnectingTop, ConnectingRight, ConnectingLeft, SetupDone, First, StartRoom, Explored;

    [PunRPC] public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSet(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        ConnectingTop = _top; ConnectingBottom = _bottom; ConnectingRight = _right; ConnectingLeft = _left; First = _first;
        SetupDone = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetMega() { SetupDone = true; }

    public Type type;

    public bool ConnectingTopRight, ConnectingTopLeft, ConnectingRightTop, ConnectingRightBot, ConnectingBottomRight, ConnectingBottomLeft, ConnectingLeftTop, ConnectingLeftBot, ConnectingBottom;

}

public class RoomVolume : MonoBehaviour
{
    public bool Truck, Extraction, Explored;
    public Module Module;

    public bool SetExplored()

    {

        if (Explored) return false;

        Explored = true;

        return true;

    }

}

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;
    public List<Player> instantiatedPlayerAvatarsList = new List<Player>();
    /// <summary>Stand-in: the players KickPlayer removed.</summary>
    public readonly List<Player> kicked = new List<Player>();
    void Awake() => instance = this;

    [PunRPC] public void PlayerSpawnedRPC(PhotonMessageInfo _info)
    {
        if (!instantiatedPlayerAvatarsList.Contains(_info.Sender)) instantiatedPlayerAvatarsList.Add(_info.Sender);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerAvatarsReady()
        => PhotonNetwork.CurrentRoom == null || instantiatedPlayerAvatarsList.Count >= PhotonNetwork.CurrentRoom.PlayerCount;

    /// <summary>Removes the player from the room (the game asks the server to close their connection).</summary>
    public void KickPlayer(Player _player)
    {
        kicked.Add(_player);
        PhotonNetwork.CurrentRoom?.RemovePlayer(_player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Player otherPlayer) { instantiatedPlayerAvatarsList.Remove(otherPlayer); }

    public float loadingScreenTimer;

    public bool leavePhotonRoom;

    /// <summary>Counts how long the level's loading screen has been up.</summary>
    void Update()
    {
        var ui = LoadingUI.instance;
        loadingScreenTimer = ui != null && ui.levelAnimationStarted && !ui.levelAnimationCompleted ? loadingScreenTimer + Time.deltaTime : 0f;
    }

}

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinedRoom() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinRoomFailed(short returnCode, string _cause) { }

    public string RoomName;
    public void TryJoiningRoom() => PhotonNetwork.JoinRoom(RoomName);

}

public class ReloadScene : MonoBehaviourPun
{
    public static ReloadScene instance;
    public List<Player> PlayersReadyList = new List<Player>();
    void Awake() => instance = this;
    /// <summary>This machine tells the master it reached the reload scene.</summary>
    void Start() => photonView.RPC(nameof(PlayerReady), RpcTarget.MasterClient);

    [PunRPC] public void PlayerReady(PhotonMessageInfo _info) { if (!PlayersReadyList.Contains(_info.Sender)) PlayersReadyList.Add(_info.Sender); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AllPlayersReady()
        => PhotonNetwork.CurrentRoom == null || PlayersReadyList.Count >= PhotonNetwork.CurrentRoom.PlayerCount;
}

public class MenuPageMain : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class MenuPageServerList : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRoomListUpdate(List<RoomInfo> _roomList) { }
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationCompleted;
    void Awake() => instance = this;

    public bool levelAnimationStarted;

    /// <summary>The loading screen ends once every player has loaded the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var gd = GameDirector.instance;
        if (levelAnimationStarted && !levelAnimationCompleted && gd != null && gd.AllLoaded()) levelAnimationCompleted = true;
    }

}

public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;
    void Awake() => instance = this;
}

public class DiscordManager : MonoBehaviour
{
    public static DiscordManager instance;
    /// <summary>Stand-in: whether the last refresh offered the join secret.</summary>
    public bool joinSecretOffered;
    void Awake() => instance = this;

    /// <summary>Offers the join secret only in the lobby menu (one RunIsLobbyMenu call).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDiscordRichPresence()
    {
        bool offer = SemiFunc.RunIsLobbyMenu();
        joinSecretOffered = offer && PhotonNetwork.InRoom;
    }
}

public class ConnectionHandler : MonoBehaviour
{
    public static bool AppQuits;
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkJoinServerName = "";
    void Awake() => instance = this;
}

public static class SemiFunc
{
    static RunManager Run => RunManager.instance;
    static bool Is(Level l) => Run != null && l != null && Run.levelCurrent == l;

    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info)
        => !IsMultiplayer() || _info.Sender != null && _info.Sender.IsMasterClient;

    public static bool MenuLevel() => Run == null || Is(Run.levelMainMenu) || Is(Run.levelLobbyMenu) || Is(Run.levelSplashScreen);
    public static bool RunIsLobbyMenu() => Run != null && Is(Run.levelLobbyMenu);
    public static bool RunIsLobby() => Run != null && Is(Run.levelLobby);
    public static bool RunIsShop() => Run != null && Is(Run.levelShop);
    public static bool RunIsArena() => Run != null && Is(Run.levelArena);
    public static bool RunIsTutorial() => Run != null && Is(Run.levelTutorial);
    public static bool RunIsRecording() => Run != null && Is(Run.levelRecording);
    public static bool RunIsLevel() => Run != null && RunIsLevel(Run.levelCurrent);
    public static bool RunIsLevel(Level _level) => Run != null && _level != null && Run.levels.Contains(_level);
    public static bool IsLevelShop(Level _level) => Run != null && _level != null && _level == Run.levelShop;
    public static bool IsLevelArena(Level _level) => Run != null && _level != null && _level == Run.levelArena;
    public static bool IsCurrentLevel(Level _level, Level _other) => _level != null && _level == _other;

    /// <summary>Stand-in: the game's Halloween event.</summary>
    public static bool HalloweenEvent;
    public static bool GameEventIsHalloween() => HalloweenEvent;
    /// <summary>Stand-in: whether a text field has focus.</summary>
    public static bool TextInputActive;
    public static bool NoTextInputsActive() => !TextInputActive;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player != null ? _player.steamID : null;
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int _photonId)
        => PlayerGetList().FirstOrDefault(a => a != null && a.photonView != null && a.photonView.ViewID == _photonId);
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player _player)
        => PlayerGetList().FirstOrDefault(a => a != null && a.photonView != null && a.photonView.Owner == _player);

    /// <summary>True once every living avatar stands in the truck.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool PlayersAllInTruck()
    {
        foreach (var a in PlayerGetList())
        {
            if (a == null || a.isDisabled) continue;
            if (a.RoomVolumeCheck == null || !a.RoomVolumeCheck.inTruck) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnSceneSwitch(bool _gameOver, bool _leaveGame) { }

    public static LayerMask LayerMaskGetPlayersAndPhysObjects() => LayerMask.GetMask("Player", "PhysGrabObject");
    public static LayerMask LayerMaskGetShouldHits() => LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy");

    public static void CapsuleColliderGetWorldPoints(CapsuleCollider _collider, Vector3 _position, ref Vector3 _point1, ref Vector3 _point2, ref float _radius)
    {
        _radius = _collider.radius;
        float half = Mathf.Max(0f, _collider.height / 2f - _collider.radius);
        var c = _position + _collider.center;
        _point1 = c + Vector3.down * half;
        _point2 = c + Vector3.up * half;
    }

    /// <summary>Stand-in: the last focus text shown.</summary>
    public static string FocusText;
    public static void UIFocusText(string _message, Color _color, Color _flashColor, float _time = 3f) => FocusText = _message;

    public enum Rarity { Common, Uncommon, Rare, UltraRare }

}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    void Awake() => instance = this;

    public Vector3 physDisabledPosition = new Vector3(0f, -3000f, 0f);

}

public class DebugCommandHandler : MonoBehaviour
{
    public static DebugCommandHandler instance;
    void Awake() => instance = this;

    public List<string> enemyNoVision = new List<string>();

}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    void Awake() => instance = this;

    public MenuPage currentMenuPage;

    /// <summary>Stand-in: the pop-ups shown.</summary>

    public List<string> popUps = new List<string>();

    public void PagePopUp(string _headerText, Color _headerColor, string _bodyText, string _buttonText, bool _richText) => popUps.Add(_headerText + ": " + _bodyText);


}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    void Awake() => instance = this;

    public List<Color> colors = new List<Color>();

}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    void Awake() => instance = this;

    public int totalCost;

    public List<string> shoppingListItemNames = new List<string>();

    public List<int> shoppingListItemValues = new List<int>();

}

/// <summary>The minimap: it draws each room's floor tiles as the level is set up on this machine.</summary>
public class Map : MonoBehaviour
{
    public static Map Instance;
    public List<MapFloor> Floors = new List<MapFloor>();
    void Awake() => Instance = this;
}

/// <summary>A floor tile of a room on the minimap; an extraction point paints its room's tiles when done.</summary>
public class MapFloor : MonoBehaviour
{
    public Module module;
    public bool extracted;
}

public class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;
    void Awake() => instance = this;

    public CapsuleCollider Collider;

    public LayerMask LayerMask;

}

public class MenuPage : MonoBehaviour { }
