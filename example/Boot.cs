using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Example;

/// <summary>
/// The host's part around the plug-in: BepInEx lays out its folder and loads the plug-in (a
/// GameObject, AddComponent), the game shows its connect screen, hosts or joins a room, sets up
/// a run and a level, and players' games send what a joining game sends.
/// </summary>
public static class Boot
{
    /// <summary>Every line the plug-in logged, in order.</summary>
    public static readonly List<string> Log = new List<string>();
    public static GameObject Manager { get; private set; }
    static readonly Dictionary<ConfigEntryBase, object> Defaults = new Dictionary<ConfigEntryBase, object>();

    /// <summary>The BepInEx folder, as BepInEx lays it out.</summary>
    public static void LayOut(string root)
    {
        Paths.SetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        ManualLogSource.Logged += (level, source, text) => { if (source == "JustLateJoin") Log.Add(text); };
        Manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(Manager);
    }

    /// <summary>Loads a plug-in as the chainloader does: registered, then added to the manager object.</summary>
    public static T Load<T>() where T : BaseUnityPlugin
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin));
        var info = new PluginInfo { Metadata = meta };
        Chainloader.PluginInfos[meta.GUID] = info;
        var plugin = Manager.AddComponent<T>();
        info.Instance = plugin;
        if (plugin is Plugin) foreach (var kv in plugin.Config) Defaults[kv.Value] = kv.Value.BoxedValue;
        return plugin;
    }

    /// <summary>Sets one of the plug-in's settings, as editing its config would.</summary>
    public static void Set(string section, string key, object value)
        => Plugin.Instance.Config.First(kv => kv.Key.Section == section && kv.Key.Key == key).Value.BoxedValue = value;

    /// <summary>Puts every setting back to its default.</summary>
    public static void ResetConfig()
    {
        foreach (var kv in Defaults) kv.Key.BoxedValue = kv.Value;
    }

    /// <summary>The game's connect screen (its Start runs on the next frame).</summary>
    public static void ConnectScreen()
    {
        new GameObject("NetworkConnect").AddComponent<NetworkConnect>();
        Engine.Step();
    }

    /// <summary>Lines logged since the given count.</summary>
    public static IEnumerable<string> LogSince(int count) => Log.Skip(count);

    /// <summary>Clears the world of the last game: its objects, the room and the wire log.</summary>
    public static void Reset()
    {
        PhotonNetwork.Reset();
        Game.End();
        Engine.Reset();
        UnityEngine.AI.NavMesh.Clear();
        Steamworks.SteamClient.Shutdown();
        ResetConfig();
    }
}

/// <summary>One game: the run, its level and the room, with the local machine as host or joiner.</summary>
public sealed class Game
{
    public Room Room;
    public RunManager Run;
    public GameDirector Director;
    public LevelGenerator Level;
    public NetworkManager Network;
    public PunManager Pun;
    public StatsManager Stats;
    public RoundDirector Round;
    public ValuableDirector Valuables;
    public EnemyDirector Enemies;
    public LoadingUI Loading;
    public PlayerAvatar Me;
    public ulong SteamId;
    public readonly Dictionary<int, PlayerAvatar> Avatars = new Dictionary<int, PlayerAvatar>();
    static int _sceneView = 1;
    /// <summary>The game running now: it builds each scene its run loads.</summary>
    static Game _current;
    /// <summary>What the run keeps across scene loads, until the game ends.</summary>
    static readonly List<GameObject> Kept = new List<GameObject>();

    static Game() => UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (_, scene) => _current?.SceneLoaded(scene.name);

    public Level Lobby, LobbyMenu, MainMenu, Shop, Arena, Tutorial, Recording, Splash;
    public readonly List<Level> Levels = new List<Level>();

    /// <summary>The run, with this machine hosting a room on the menu.</summary>
    public static Game Hosting(string roomName = null, string nickName = "Host", ulong steamId = 76561190000000001)
    {
        var g = new Game { SteamId = steamId };
        g.SetUpRun();
        g.Room = PhotonNetwork.HostRoom(roomName ?? NewRoomName(), nickName);
        Steamworks.SteamClient.Start(steamId);
        g.Keep<SteamLobbyManager>("Steam Lobby").currentLobby = Steamworks.Data.Lobby.Create(steamId);
        g.Keep<DiscordManager>("Discord");
        g.Me = g.Avatar(PhotonNetwork.LocalPlayer, steamId.ToString());
        return g;
    }

    /// <summary>The run, with this machine joining a room someone else hosts.</summary>
    public static Game Joining(string roomName = null, string hostName = "Host", string nickName = "Me", params string[] others)
    {
        var g = new Game { SteamId = 76561190000000005 };
        g.SetUpRun();
        new GameObject("NetworkConnect").AddComponent<NetworkConnect>();
        g.Room = PhotonNetwork.JoinRemoteRoom(roomName ?? NewRoomName(), hostName, nickName, others);
        // This machine is in the host's Steam lobby too.
        Steamworks.SteamClient.Start(g.SteamId);
        var lobby = Steamworks.Data.Lobby.Create(76561190000000001);
        lobby.AddMember(g.SteamId);
        g.Keep<SteamLobbyManager>("Steam Lobby").currentLobby = lobby;
        return g;
    }

    // Photon names a room that is created without a name.
    static int _rooms;
    static string NewRoomName() => "Room " + System.Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + ++_rooms;

    void SetUpRun()
    {
        End();
        _current = this;
        Keep<GameManager>("GameManager").gameMode = 1;
        MainMenu = new Level("Level - Main Menu"); LobbyMenu = new Level("Level - Lobby Menu"); Lobby = new Level("Level - Lobby");
        Shop = new Level("Level - Shop"); Arena = new Level("Level - Arena"); Tutorial = new Level("Level - Tutorial");
        Recording = new Level("Level - Recording"); Splash = new Level("Level - Splash Screen");
        Levels.Add(new Level("Level - Wizard"));
        Levels.Add(new Level("Level - Manor"));
        var runObject = Keep(Scene<RunManagerPUN>("Run Manager"));
        Run = runObject.gameObject.AddComponent<RunManager>();
        Run.runManagerPUN = runObject;
        Run.levelMainMenu = MainMenu; Run.levelLobbyMenu = LobbyMenu; Run.levelLobby = Lobby; Run.levelShop = Shop;
        Run.levelArena = Arena; Run.levelTutorial = Tutorial; Run.levelRecording = Recording; Run.levelSplashScreen = Splash;
        Run.levels.AddRange(Levels);
        Run.levelCurrent = LobbyMenu;
        Director = new GameObject("Game Director").AddComponent<GameDirector>();
        Director.currentState = GameDirector.gameState.Start;
        Stats = Keep<StatsManager>("Stats Manager");
        Pun = Keep(Scene<PunManager>("Pun Manager"));
        Network = Keep(Scene<NetworkManager>("Network Manager"));
        Loading = Keep<LoadingUI>("Loading UI");
        Keep<AssetManager>("Asset Manager");
        Keep<MetaManager>("Meta Manager").colors.AddRange(new[] { Color.white, Color.yellow, new Color(1, 0, 0), new Color(0, 0, 1) });
    }

    /// <summary>An object the run keeps across scene loads (DontDestroyOnLoad).</summary>
    T Keep<T>(T c) where T : Component
    {
        UnityEngine.Object.DontDestroyOnLoad(c);
        Kept.Add(c.gameObject);
        return c;
    }

    T Keep<T>(string name) where T : Component => Keep(new GameObject(name).AddComponent<T>());

    /// <summary>The game ends: what its run kept goes too.</summary>
    public static void End()
    {
        foreach (var go in Kept) UnityEngine.Object.Destroy(go);
        Kept.Clear();
        _current = null;
    }

    /// <summary>The run loaded a scene: the reload scene, or the next level's, which the host's game
    /// builds with its own avatar and generates.</summary>
    void SceneLoaded(string name)
    {
        if (name == "Reload")
        {
            Scene<ReloadScene>("Reload Scene");
            return;
        }
        Director = new GameObject("Game Director").AddComponent<GameDirector>();
        Me = Avatar(PhotonNetwork.LocalPlayer, SteamId.ToString());
        StartLevel(Run.levelCurrent);
    }

    /// <summary>A scene object with its own room view.</summary>
    public T Scene<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        var pv = go.AddComponent<PhotonView>();
        while (PhotonView.Find(_sceneView) != null) _sceneView++;
        pv.ViewID = _sceneView++;
        return go.AddComponent<T>();
    }

    /// <summary>A player's avatar as the host sees it once their game instantiated it.</summary>
    public PlayerAvatar Avatar(Player owner, string steamId)
    {
        int id = owner.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + 1;
        while (PhotonView.Find(id) != null) id += 10;
        var go = new GameObject("PlayerAvatar(Clone)");
        go.SetActive(false);
        var pv = go.AddComponent<PhotonView>();
        pv.ViewID = id; pv.OwnerActorNr = owner.ActorNumber; pv.InstantiationId = id; pv.isRuntimeInstantiated = true;
        pv.Synchronization = ViewSynchronization.UnreliableOnChange;
        var a = go.AddComponent<PlayerAvatar>();
        a.steamID = steamId;
        a.playerName = owner.NickName;
        pv.ObservedComponents.Add(a);
        a.playerHealth = go.AddComponent<PlayerHealth>();
        a.playerDeathHead = Part<PlayerDeathHead>(go, "Death Head", owner, id + 1);
        a.playerDeathHead.playerAvatar = a;
        // The head's cosmetics are the host's to keep for everyone.
        a.playerDeathHead.playerCosmetics = Scene<PlayerCosmetics>("Head Cosmetics");
        a.playerDeathHead.playerCosmetics.transform.SetParent(a.playerDeathHead.transform);
        a.playerDeathHead.playerCosmetics.deathHead = a.playerDeathHead;
        a.tumble = Part<PlayerTumble>(go, "Tumble", owner, id + 2);
        a.tumble.playerAvatar = a;
        a.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        go.SetActive(true);
        Avatars[owner.ActorNumber] = a;
        if (owner.IsLocal) Me = a;
        // The player's game instantiates its voice once a run; the avatar links it as it starts.
        if (!Run.voiceChats.Any(v => v != null && v.photonView.OwnerActorNr == owner.ActorNumber))
            Keep(Part<PlayerVoiceChat>(null, "PlayerVoiceChat(Clone)", owner, id + 3));
        return a;
    }

    static T Part<T>(GameObject avatar, string name, Player owner, int viewId) where T : Component
    {
        var go = new GameObject(name);
        if (avatar != null) go.transform.SetParent(avatar.transform);
        var pv = go.AddComponent<PhotonView>();
        pv.ViewID = viewId; pv.OwnerActorNr = owner.ActorNumber; pv.InstantiationId = viewId;
        return go.AddComponent<T>();
    }

    /// <summary>The host starts a level and generates it; this machine's avatar finishes loading.</summary>
    public LevelGenerator StartLevel(Level level = null, bool generate = true)
    {
        Run.levelCurrent = level ?? Levels[0];
        Director.currentState = GameDirector.gameState.Start;
        Round = Scene<RoundDirector>("Round Director");
        Valuables = Scene<ValuableDirector>("Valuable Director");
        Valuables.PhotonView = Valuables.GetComponent<PhotonView>();
        Enemies = Scene<EnemyDirector>("Enemy Director");
        Level = Scene<LevelGenerator>("Level Generator");
        if (generate) Generate();
        return Level;
    }

    /// <summary>This machine built the level: it reports its scene spawn and its modules, the master
    /// spawns the players, and its own loading animation ends. A machine that joins a level under
    /// way plays at once; the host's level starts once every player has loaded.</summary>
    public void Generate()
    {
        Network.photonView.RPC(nameof(NetworkManager.PlayerSpawnedRPC), RpcTarget.MasterClient);
        Level.photonView.RPC(nameof(LevelGenerator.ModulesReadyRPC), RpcTarget.All);
        Level.State = LevelGenerator.States.Generate;
        Level.GenerateDoneApply();
        Level.PlayerSpawn();
        if (!PhotonNetwork.IsMasterClient) Director.currentState = SemiFunc.RunIsShop() ? GameDirector.gameState.Shop : GameDirector.gameState.Main;
        if (Me != null) Me.LoadingLevelAnimationCompleted();
    }

    /// <summary>A player enters the room.</summary>
    public Player Enter(string nickName) => Room.AddPlayer(nickName);

    public void Leave(Player p) => Room.RemovePlayer(p);

    /// <summary>An RPC a player's game sent, arriving at this machine.</summary>
    public void Rpc(Player from, Component on, string method, params object[] args)
    {
        var view = on as PhotonView ?? on.GetComponent<PhotonView>();
        var data = new ExitGames.Client.Photon.Hashtable { { (byte)0, view.ViewID }, { (byte)2, PhotonNetwork.ServerTimestamp }, { (byte)3, method } };
        if (args.Length > 0) data[(byte)4] = args;
        PhotonNetwork.ReceiveEvent(200, data, from);
    }

    /// <summary>A player's game reached the reload scene of a level change.</summary>
    public void ReloadReady(Player p) => Rpc(p, ReloadScene.instance, nameof(ReloadScene.PlayerReady));

    // What a joining game sends, in order.
    public void SceneSpawned(Player p) => Rpc(p, Network, nameof(NetworkManager.PlayerSpawnedRPC));
    public void ModulesReady(Player p) => Rpc(p, Level, nameof(LevelGenerator.ModulesReadyRPC));
    public void AvatarSpawned(Player p) => Rpc(p, Level, nameof(LevelGenerator.PlayerSpawnedRPC));
    public void LoadingDone(Player p) => Rpc(p, Avatars[p.ActorNumber], nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC));
    public void FinishedJoining(Player p) => Rpc(p, Avatars[p.ActorNumber], nameof(PlayerAvatar.FinishedJoiningRPC));

    /// <summary>A player joins while the level runs and goes all the way in; entered runs right
    /// after they enter, modulesReady once they reported their modules.</summary>
    public Player LateJoiner(string nickName, ulong steamId, float secondsBetween = 0.5f,
        Action<Player> entered = null, Action<Player> modulesReady = null)
    {
        var p = Enter(nickName);
        entered?.Invoke(p);
        Engine.Run(secondsBetween);
        SceneSpawned(p);
        var a = Avatar(p, steamId.ToString());
        Engine.Run(secondsBetween);
        ModulesReady(p);
        modulesReady?.Invoke(p);
        Engine.Run(secondsBetween);
        Rpc(p, a, nameof(PlayerAvatar.SpawnRPC), Level.transform.position, Quaternion.identity, false);
        AvatarSpawned(p);
        Engine.Run(secondsBetween);
        LoadingDone(p);
        Engine.Run(secondsBetween);
        return p;
    }

    /// <summary>The messages sent so far that reach the given player.</summary>
    public static List<WireRecord> SentTo(Player p) => Wire.To(p.ActorNumber).ToList();
}
