/*
 * Checks the host's join gate by the log lines the plug-in writes while the harness runs a hosted
 * game. Host makes a matchmaking room and keeps it and its Steam lobby in fields. Expect marks the
 * log length, runs an action, then steps frames until the wanted line appears after that mark.
 * RoomShut reads the three flags that a closed gate clears together. The tests cover the gate's
 * opening and closing, Discord, server-list tagging, avoided game and voice servers, and the
 * SharePermissions policies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using SharePermissions.Core;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J06-J15: the join gate, the Steam lobby, Discord, the server list and server choice.
public class GateTests : GameTest
{
    /// <summary>
    /// A Steam ID that is put in the Steam lobby but not in the room, so it stands for an entrant
    /// still on the way; its decimal string is later used as the Photon user id.
    /// </summary>
    const ulong CatId = 76561190000000003;
    const string Open = "join gate: OPEN (joinable in the level)";
    /// <summary>
    /// Set by Host or by Game.Hosting in each test; lobby is only set by Host, so RoomShut is used
    /// only after Host.
    /// </summary>
    Game g;
    Lobby lobby;

    /// <summary>A public room hosted with its Steam lobby and Discord presence, on the lobby menu.</summary>
    Game Host()
    {
        g = Game.Hosting();
        // With connectRandom set the room goes to matchmaking; the server-list test shows that the
        // room tag appears only after this flag is true.
        GameManager.instance.connectRandom = true;
        lobby = SteamLobbyManager.instance.currentLobby;
        return g;
    }

    /// <summary>Does act, then runs frames until the plug-in logs the line.</summary>
    static void Expect(string line, Action act = null, float max = 20f)
    {
        // The mark is taken before act runs, so a line that act logs at once still counts and an
        // older identical line does not.
        int from = Boot.Log.Count;
        act?.Invoke();
        // RunUntil gives up after max seconds of game time, and the message then names the missing
        // line.
        Assert.True(Engine.RunUntil(() => Boot.LogSince(from).Contains(line), max), "never logged: " + line);
    }

    /// <summary>
    /// Real time, so delays that span many stepped frames can be measured.
    /// </summary>
    static float Now => Time.realtimeSinceStartup;
    /// <summary>
    /// All three must be false for a shut room; an open gate is checked the other way, with all
    /// three true.
    /// </summary>
    bool RoomShut => !g.Room.IsOpen && !g.Room.IsVisible && !lobby.Joinable;
    /// <summary>
    /// The records live in a plug-in folder under the BepInEx root, and the files are read back to
    /// check what was saved.
    /// </summary>
    static string Saved(string name) => Path.Combine(BepInEx.Paths.BepInExRootPath, "JustLateJoin", name);

    [Fact]
    public void Gate_opens_once_steady_and_closes_by_each_policy()
    {
        Host();
        // Each tuple gives the level to start, its Join config key, the word in the open line and
        // the reason in the closed line. The key is turned back on at the end of the loop so the
        // next level's gate can open.
        foreach (var (level, key, kind, off) in new[] {
            (g.Lobby, "AllowInTruck", "truck", "joining in the truck is off"),
            (g.Shop, "AllowInShop", "shop", "joining in the shop is off"),
            (g.Levels[0], "AllowInLevel", "level", "joining in a level is off") })
        {
            float t = Now;
            Expect($"join gate: OPEN (joinable in the {kind})", () => g.StartLevel(level));
            Assert.InRange(Now - t, 3f, 3.5f); // ReopenDelaySeconds after the host is steady
            Assert.True(g.Room.IsOpen && g.Room.IsVisible && lobby.Joinable && lobby.Kind == LobbyKind.Public);
            // The lobby carries the plug-in's data key with the same version string that the room
            // tag uses.
            Assert.Equal("1.2.1", lobby.GetData("veltafen.justlatejoin"));
            Expect($"join gate: CLOSED ({off})", () => Boot.Set("Join", key, false));
            Assert.True(RoomShut);
            Boot.Set("Join", key, true);
        }
        // The last key was only just turned back on, so the gate reopens inside the same level
        // with no new start.
        Expect(Open);
        // The arena and the tutorial close the gate, while every normal level that follows reopens
        // it.
        Expect("join gate: CLOSED (arena)", () => g.StartLevel(g.Arena));
        Expect(Open, () => g.StartLevel(g.Levels[1]));
        Expect("join gate: CLOSED (menu scene)", () => g.StartLevel(g.Tutorial));
        Expect(Open, () => g.StartLevel(g.Levels[0]));
        // The host is the only player, so the host's own death leaves all players dead.
        Expect("join gate: CLOSED (all players dead)", () => g.Me.PlayerDeathRPC(0));
        Assert.True(RoomShut);
    }

    [Fact]
    public void Loading_joiners_over_the_cap_close_the_gate_and_the_one_that_reaches_it_closes_it_on_entry()
    {
        Host();
        Expect(Open, () => g.StartLevel());
        // Three players enter but never finish loading; the default cap lets them in and the room
        // stays open.
        foreach (var n in new[] { "Ann", "Ben", "Cal" }) g.Enter(n);
        Assert.True(g.Room.IsOpen);
        // Lowering the cap to 2 below the 3 who are still loading closes the gate, and the log
        // line carries the count.
        Expect("join gate: CLOSED (3 joiner(s) still loading (MaxLoadingJoiners))", () => Boot.Set("Join", "MaxLoadingJoiners", 2));
        Expect(Open, () => Boot.Set("Join", "MaxLoadingJoiners", 4));
        // No frames run after Dan enters: he is the fourth loader and meets the cap of 4, so the
        // gate closes during his entry, with a different reason.
        int from = Boot.Log.Count;
        g.Enter("Dan");
        Assert.Contains("join gate: CLOSED (a joiner is loading)", Boot.LogSince(from));
        Assert.True(RoomShut);
    }

    [Fact]
    public void Soft_close_keeps_the_room_open_for_Steam_entrants_until_they_arrive_or_15_s_pass()
    {
        Host();
        Expect(Open, () => g.StartLevel());
        // Nobody on the way: closed at once.
        Expect("join gate: CLOSED (all extractions done)", () => g.Round.ExtractionCompletedAllRPC());
        Expect(Open, () => g.StartLevel(g.Levels[1]));
        // The Steam lobby now has one member who is not in the room, which turns the next close
        // into a soft close.
        lobby.AddMember(CatId);
        const string closing = "join gate: CLOSING (all extractions done); 1 player(s) in the Steam lobby are not in the room yet, it stays open for them up to 15 s";
        Expect(closing, () => g.Round.ExtractionCompletedAllRPC());
        // During a soft close the room stays open but is taken out of the list and the lobby stops
        // being joinable, so only those already in the Steam lobby can still arrive.
        Assert.True(g.Room.IsOpen);
        Assert.False(g.Room.IsVisible || lobby.Joinable);
        float t = Now;
        Expect("join gate: CLOSED (all extractions done; waited 15 s for Steam entrants)");
        // Measured from the CLOSING line, the wait ends between 15 and 15.5 s.
        Assert.InRange(Now - t, 15f, 15.5f);

        Expect(Open, () => g.StartLevel(g.Levels[0]));
        Expect(closing, () => g.Round.ExtractionCompletedAllRPC());
        // The player added here has the user id CatId.ToString(), which matches the pending lobby
        // member, so the close completes at once without the wait.
        Expect("join gate: CLOSED (all extractions done; no Steam entrant on the way)", () => g.Room.AddPlayer("Cat", CatId.ToString()));
        Assert.False(g.Room.IsOpen);
    }

    [Fact]
    public void Lock_key_closes_the_gate_and_opens_it_again()
    {
        // Set before hosting, so the host starts with F8 as the toggle key.
        Boot.Set("Join", "LockToggleKey", KeyCode.F8);
        Host();
        Expect(Open, () => g.StartLevel());
        Expect("join gate: CLOSED (locked by the host)", () => Input.Press(KeyCode.F8));
        Assert.Contains("join gate: host locked late joining for this run", Logged());
        Assert.True(RoomShut);
        Expect(Open, () => Input.Press(KeyCode.F8));
        Assert.Contains("join gate: host unlocked late joining for this run", Logged());
    }

    [Fact]
    public void Level_change_closes_the_room_and_a_game_over_restart_waits_for_the_persistent_close()
    {
        Host();
        Expect(Open, () => g.StartLevel());
        // The level change closes the room during the call, before any frame runs.
        g.Run.ChangeLevel(false, true);
        Assert.Contains("join gate: CLOSED (level change)", Logged());
        Assert.True(RoomShut);
        // One frame later the restart is still pending, with restarting set and restartingDone not
        // set.
        Engine.Step(); // the restart waits for the server to confirm the close
        Assert.True(g.Run.restarting && !g.Run.restartingDone);
        // Three more frames are enough for the harness to confirm the close, pass through the
        // reload and reach the lobby menu scene.
        Engine.Step(3);
        Assert.Equal(g.LobbyMenu.name, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name); // through the reload to the lobby menu

        // A game-over restart that starts while the gate is open: the room is closed through
        // SetRoomOpen, Discord withdraws the join secret, and a server that never confirms is
        // given up on after 3 s.
        Host();
        Expect(Open, () => g.StartLevel());
        Assert.True(DiscordManager.instance.joinSecretOffered);
        // A harness switch that stops the server from confirming the close, so that the timeout
        // path is taken.
        PhotonNetwork.ServerConfirmsClose = false;
        // These flags are set by hand so RestartScene takes the game-over restart path while the
        // gate is still open.
        g.Run.restarting = g.Run.gameOver = true;
        g.Run.RestartScene();
        Assert.Contains("restart deferred: closing the room through SetRoomOpen so run objects are destroyed the persistent way", Logged());
        Assert.False(g.Room.IsOpen || DiscordManager.instance.joinSecretOffered);
        float t = Now;
        Expect("the server did not confirm the room close in time; restarting anyway (voice objects will be re-created)");
        // The give-up comes 3 to 3.5 s after the deferral, and the scene left active is the reload
        // scene.
        Assert.InRange(Now - t, 3f, 3.5f);
        Assert.Equal("Reload", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void Discord_offers_the_join_secret_mid_run_only_while_the_gate_is_open()
    {
        Host();
        var discord = DiscordManager.instance;
        discord.RefreshDiscordRichPresence();
        Assert.True(discord.joinSecretOffered); // the lobby menu, as vanilla
        g.StartLevel();
        // Right after the level starts the gate is not yet open, so a refresh takes the join
        // secret away.
        discord.RefreshDiscordRichPresence();
        Assert.False(discord.joinSecretOffered);
        Expect(Open);
        // No refresh is called here: opening the gate offers the secret on its own.
        Assert.True(discord.joinSecretOffered);
        Expect("join gate: CLOSED (joining in a level is off)", () => Boot.Set("Join", "AllowInLevel", false));
        Assert.False(discord.joinSecretOffered);
        // No log line starting with that prefix may appear during the test.
        Assert.DoesNotContain(Boot.Log, l => l.StartsWith("Discord join secret: found"));
    }

    [Fact]
    public void Advertised_room_is_tagged_for_the_server_list_and_a_client_collects_tagged_rooms()
    {
        g = Game.Hosting();
        // One frame without connectRandom: the room is not tagged.
        Engine.Step();
        Assert.False(g.Room.CustomProperties.ContainsKey("jlj")); // not in matchmaking
        GameManager.instance.connectRandom = true;
        Engine.Step();
        Assert.Equal("1.2.1", g.Room.CustomProperties["jlj"]);
        Assert.Contains("jlj", g.Room.PropertiesListedInLobby);

        // A client's server list: only a tagged room's "game closed" is retried.
        PhotonNetwork.LeaveRoom();
        // A client-side server list receives one tagged and one plain room, so the join path can
        // tell which rooms are tagged.
        new GameObject("Server List").AddComponent<MenuPageServerList>().OnRoomListUpdate(new List<RoomInfo> {
            new RoomInfo("Tagged", new Hashtable { ["jlj"] = "1.2.1" }), new RoomInfo("Plain") });
        // NetworkConnect and DataDirector exist so the join and its failure go through the game's
        // own client path.
        new GameObject("NetworkConnect").AddComponent<NetworkConnect>();
        var data = new GameObject("Data Director").AddComponent<DataDirector>();
        // Plain is tried first and then Tagged; each join is answered with a "Game closed"
        // failure, and only the tagged room's failure leads to a retry log.
        foreach (var name in new[] { "Plain", "Tagged" })
        {
            data.networkJoinServerName = name;
            PhotonNetwork.JoinRoom(name);
            PhotonNetwork.NetworkingClient.OnOperationResponse(new OperationResponse { OperationCode = 226, ReturnCode = 32764, DebugMessage = "Game closed" });
        }
        Assert.Single(Logged(), l => l.StartsWith("client: join failed (\"Game closed\"); retrying"));
    }

    [Fact]
    public void Player_missing_from_the_Steam_lobby_is_invited_once()
    {
        Host();
        Expect(Open, () => g.StartLevel());
        const ulong annId = 76561190000000002, benId = 76561190000000004;
        // Ben is already a member of the Steam lobby and Ann is not, so only Ann should be
        // invited.
        lobby.AddMember(benId);
        var ann = g.Enter("Ann");
        var ben = g.Enter("Ben");
        // Each player needs a spawned scene and an avatar with a Steam ID before the plug-in can
        // compare them with the lobby members.
        foreach (var (p, id) in new[] { (ann, annId), (ben, benId) }) { g.SceneSpawned(p); g.Avatar(p, id.ToString()); }
        Engine.Run(1f);
        var sent = Wire.Rpcs("JoinSteamLobbyRPC").ToList();
        Assert.Single(sent);
        Assert.Equal(ann, sent[0].To);
        // The invite carries the lobby id as a string.
        Assert.Equal(lobby.Id.ToString(), sent[0].Args[0]);

        // The game asks for the lobby to be sent again within 20 s: nothing more goes out.
        g.Run.runManagerPUN.SendJoinSteamLobby();
        Engine.Run(1f);
        Assert.Single(Wire.Rpcs("JoinSteamLobbyRPC"));
    }

    [Fact]
    public void Create_answer_on_an_avoided_server_is_dropped_and_asked_again_up_to_5_times()
    {
        var c = PhotonNetwork.NetworkingClient;
        // Create puts the client in the master-server state the create call needs and sends the
        // create; Answer feeds back a response carrying the offered address.
        void Create() { c.State = ClientState.ConnectedToMasterServer; c.Server = ServerConnection.MasterServer; c.OpCreateRoom(new EnterRoomParams()); }
        void Answer(string address) => c.OnOperationResponse(new OperationResponse { OperationCode = 227, Parameters = { [230] = address } });
        // Counts every create operation sent, so each request for another server adds one.
        int Creates() => Wire.Log.Count(r => r.Kind == WireKind.Operation && r.EventCode == 227);

        // A server with no record is taken; five joiners lose their connection there.
        Create();
        // An address with no saved record is accepted as offered.
        Answer("10.9.8.7:5056");
        Assert.Equal("10.9.8.7:5056", c.GameServerAddress);
        g = Game.Hosting();
        // Each joiner stays 5.5 s and then leaves, which counts as a lost connection; after five
        // of them the record keyed by the first three octets reads 5 of 5.
        for (int i = 0; i < 5; i++) { var p = g.Enter("Drop" + i); Engine.Run(5.5f); g.Leave(p); }
        Assert.Contains(File.ReadAllLines(Saved("servers.txt")), l => l.StartsWith("10.9.8 5 5 "));

        PhotonNetwork.LeaveRoom();
        Create();
        // The new address has the same 10.9.8 prefix, so its record makes the client ask again, as
        // try 1 of 5.
        Answer("10.9.8.20:5056");
        Assert.Contains("lobby server: Photon offered 10.9.8.20:5056 (5 of 5 joining players lost their connection on 10.9.8.x before); asked for another one (1/5)", Logged());
        Boot.Set("Join", "AvoidServers", "203.0.113");
        // The first three answers on the avoided prefix are tries 2 to 4 and the fourth is try 5;
        // the limit of five is shared across both reasons within one creation.
        for (int i = 0; i < 5; i++) Answer("203.0.113.59:5056");
        Assert.Contains("lobby server: Photon offered 203.0.113.59:5056 (listed in AvoidServers); asked for another one (5/5)", Logged());
        // One first create, one second create and five asks again give 7 creates; the fifth
        // avoided answer is taken rather than asked again.
        Assert.Equal(1 + 1 + 5, Creates());
        Assert.Contains("lobby server: Photon offered 203.0.113.59:5056 again after 5 tries (listed in AvoidServers); creating the lobby there", Logged());
        Assert.Equal("203.0.113.59:5056", c.GameServerAddress);
    }

    [Fact]
    public void Voice_watch_records_hits_and_misses_and_an_avoided_voice_server_is_asked_again_up_to_3_times()
    {
        g = Game.Hosting();
        var v = new GameObject("Voice").AddComponent<PunVoiceClient>().Client;
        // Waits up to 9 s for the voice client to ask to join, since asks after a rejection come
        // with a delay.
        void Asked() => Assert.True(Engine.RunUntil(() => v.State == ClientState.Joining, 9f));
        OperationResponse Answer(string address) => new OperationResponse { OperationCode = 226, Parameters = { [230] = address } };
        Asked();
        v.OnOperationResponse(Answer("10.7.7.7:5056"));
        // A second answer that lets the voice client into the room, so the server is recorded with
        // one member.
        v.OnOperationResponse(new OperationResponse { OperationCode = 226, Parameters = { [252] = new[] { 1 }, [254] = 1 } }); // the game server lets it in
        Engine.Step();
        Assert.Contains("voice server: 10.7.7.7:5056 (1 in the voice room)", Logged());

        var players = new[] { "Ann", "Ben", "Cal", "Dan" }.Select(g.Enter).ToList();
        // Only Ann is put in the voice room, linked to her Photon actor number, so the other three
        // are reported missing.
        v.CurrentRoom.AddPlayer("Ann").SetCustomProperties(new Hashtable { ["punActorNumber"] = players[0].ActorNumber });
        // The 45 s check is reached within the 50 s limit for Ben, Cal and Dan, giving three
        // lines.
        Assert.True(Engine.RunUntil(() => Logged().Count(l => l.Contains("is not in the voice chat 45s after joining (voice server 10.7.7.7:5056)")) == 3, 50f));
        Assert.DoesNotContain(Logged(), l => l.StartsWith("voice: Ann"));
        // The voice record for the 10.7.7 prefix reads 4 players and 3 misses.
        Assert.Contains(File.ReadAllLines(Saved("voice-servers.txt")), l => l.StartsWith("10.7.7 4 3 "));

        // The host, alone again, opens a new room: the voice client follows it.
        players.ForEach(g.Leave);
        PhotonNetwork.HostRoom("Again");
        // Four offers of the same avoided prefix: the first three are asked again 8 s apart, as
        // tries 1 to 3, and the fourth is accepted.
        for (int i = 0; i < 4; i++) { Asked(); v.OnOperationResponse(Answer("10.7.7.9:5056")); }
        const string why = "(3 of 4 players never got into the voice chat on 10.7.7.x before)";
        Assert.Contains($"voice server: Photon offered 10.7.7.9:5056 {why}; asking again in 8s (3/3)", Logged());
        Assert.Contains($"voice server: Photon offered 10.7.7.9:5056 again after 3 tries {why}; joining the voice chat there", Logged());
        Assert.Equal("10.7.7.9:5056", v.GameServerAddress);
    }

    [Fact]
    public void SharePermissions_Nobody_closes_and_named_only_policies_hide_the_room()
    {
        // ModConfig.WhoCanJoin is shared static config, so the finally block puts it back to
        // Everyone for the other tests.
        var who = ModConfig.WhoCanJoin;
        try
        {
            who.Value = WhoCanJoin.FriendsOnly;
            Host();
            Expect(Open, () => g.StartLevel());
            // FriendsOnly keeps the gate open but gives a friends-only Steam lobby and leaves the
            // room out of the public list.
            Assert.True(g.Room.IsOpen && lobby.Joinable && lobby.Kind == LobbyKind.FriendsOnly);
            Assert.False(g.Room.IsVisible);
            Expect("join gate: CLOSED (SharePermissions: nobody can join)", () => who.Value = WhoCanJoin.Nobody);
            Assert.True(RoomShut);
            // Moving from Nobody to InvitesOnly reopens the gate with a private lobby that is
            // still joinable.
            Expect(Open, () => who.Value = WhoCanJoin.InvitesOnly);
            Assert.True(lobby.Joinable && lobby.Kind == LobbyKind.Private);
            Assert.False(g.Room.IsVisible);
        }
        finally { who.Value = WhoCanJoin.Everyone; }
    }
}
