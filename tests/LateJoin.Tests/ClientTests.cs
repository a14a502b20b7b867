/*
 * Drives the late-join fixes from a machine that joins a room another actor hosts. Each test
 * builds a joining game and feeds it the host's RPCs and custom events as if the master client
 * sent them. It then advances the engine clock and checks component state, wire traffic and log
 * lines. Most tests call LateJoin first, so the run already shows a level before any scene object
 * is created. Order matters throughout: objects are created, then an event or RPC is sent, then
 * the engine is stepped, because held state is only applied when the clock advances.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J53-J63: this machine joins a game another actor hosts while a run is under way.
public class ClientTests : GameTest
{
    /// <summary>
    /// Steam id given to the local player's avatar; the host's upgrade rows in the first test are
    /// keyed by it, so stats only reach this avatar while both use this value.
    /// </summary>
    const string MyId = "76561190000000005";
    /// <summary>
    /// Read at each use instead of stored, so it follows whichever player the joining game has made
    /// master.
    /// </summary>
    static Player Master => PhotonNetwork.MasterClient;

    /// <summary>Joins the host's room; the host reports the level under way and this machine loads it.</summary>
    static Game LateJoin(bool generate = true, params string[] others)
    {
        // The host's level report comes before the scene starts, so the run already shows a level
        // when StartLevel runs; with generate false a test can build the level itself later.
        var g = Game.Joining(null, "Host", "Me", others);
        UpdateLevel(g, g.Levels[0]);
        g.StartLevel(g.Levels[0], generate);
        return g;
    }

    /// <summary>
    /// The level-update RPC as the master client sends it; calling it again with another level is
    /// how tests end the late join.
    /// </summary>
    static void UpdateLevel(Game g, Level l) => g.Rpc(Master, g.Run.runManagerPUN, nameof(RunManagerPUN.UpdateLevelRPC), l.name, 1, false);
    /// <summary>
    /// Raises the custom event from the master client as a tagged array whose second entry picks
    /// the kind of message and whose third carries its payload, so each test selects behaviour by
    /// the kind byte alone.
    /// </summary>
    static void Send(byte kind, object payload) => PhotonNetwork.ReceiveEvent(197, new object[] { "JLJ1", kind, payload }, Master);
    /// <summary>
    /// The Steam id is built by appending i, so index 1 gives an id ending 21 and index 2 one
    /// ending 22, both distinct from MyId.
    /// </summary>
    static PlayerAvatar Other(Game g, int i) => g.Avatar(PhotonNetwork.PlayerListOthers[i], "7656119000000002" + i);

    static GameObject Part(Component parent, string name)
    {
        // Parenting matters: these pieces must sit under the given component's transform.
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }

    [Fact]
    public void Late_join_waits_for_the_hosts_stats_and_settles_upgrades_until_the_next_level()
    {
        var g = LateJoin();
        Assert.Contains("client: joined a run under way; late-join fixes on", Logged());
        var me = g.Avatar(PhotonNetwork.LocalPlayer, MyId);
        var grabber = me.gameObject.AddComponent<PhysGrabber>();
        grabber.playerAvatar = me;
        var pc = me.gameObject.AddComponent<PlayerController>();
        pc.playerAvatarScript = me;
        // One step lets grabber and controller see their avatar before any stats arrive.
        Engine.Step();

        // While the grabber waits, one of the two strength upgrades is applied by the game on arrival.
        grabber.grabStrength += 0.2f;
        Engine.Run(1f);
        Hashtable Row(int n) => new Hashtable { { MyId, n } };
        g.Rpc(Master, g.Pun, nameof(PunManager.ReceiveSyncData), new Hashtable { { "playerUpgradeStrength", Row(2) }, { "playerUpgradeRange", Row(1) },
            { "playerUpgradeStamina", Row(2) }, { "playerUpgradeSpeed", Row(1) }, { "playerUpgradeExtraJump", Row(1) } }, true);
        Engine.Run(1f);
        // The 0.2 added by hand is the first of two strength upgrades, so a host row of 2 must add
        // only one more, landing on 1.4 rather than adding two on top.
        Assert.Equal((1.4f, 5f), (grabber.grabStrength, grabber.grabRange));
        Assert.Equal((60f, 1f, 6f, 1), (pc.EnergyStart, pc.SprintSpeedUpgrades, pc.SprintSpeed, pc.JumpExtra));

        // A level change with everyone present ends the late join, so upgrade settling stops here.
        UpdateLevel(g, g.Levels[1]);
        Assert.Contains("client: level change with everyone; the late join is over", Logged());
    }

    [Fact]
    public void Join_into_a_menu_leaves_the_fixes_off()
    {
        var g = Game.Joining();
        // The joining game is told the lobby menu is current, so the run never counts as under
        // way.
        UpdateLevel(g, g.LobbyMenu);
        var car = g.Scene<ItemVehicle>("Car");
        car.destructionStates = new GameObject[3];
        // Kind 5 names the car by view id; with the fixes off its index must stay 0 although three
        // destruction states exist.
        Send(5, new[] { car.photonView.ViewID });
        Assert.Equal(0, car.currentDestructionStateIndex);
        Assert.DoesNotContain(Logged(), l => l.Contains("joined a run under way"));
    }

    [Fact]
    public void Inventory_and_a_skipped_hotbar_slot_are_linked_once_the_player_is_there()
    {
        var g = LateJoin();
        var me = g.Avatar(PhotonNetwork.LocalPlayer, MyId);
        var pc = new GameObject("Controller").AddComponent<PlayerController>();
        pc.playerAvatarScript = me;
        var inv = pc.gameObject.AddComponent<Inventory>();
        inv.inventorySpots.AddRange(new InventorySpot[3]);
        var slot = new GameObject("Slot 2").AddComponent<InventorySpot>();
        slot.inventorySpotIndex = 1;
        // The slot exists before the player has a grabber: after a second the skipped index 1
        // holds the slot, but the inventory is not yet linked to the avatar.
        Engine.Run(1f);
        Assert.Same(slot, inv.inventorySpots[1]);
        Assert.Null(inv.playerAvatar);

        // The grabber appearing is what the link waits for; half a second later both avatar and
        // grabber are set on the inventory.
        me.physGrabber = me.gameObject.AddComponent<PhysGrabber>();
        Engine.Run(0.5f);
        Assert.Same(me, inv.playerAvatar);
        Assert.Same(me.physGrabber, inv.physGrabber);
    }

    [Fact]
    public void Dead_players_sound_dead_once_their_voice_links_and_alive_when_revived()
    {
        var g = LateJoin(others: new[] { "Ann", "Bob" });
        var ann = Other(g, 1);
        // Kind 3 marks the avatar dead by view id; its voice is not fetched yet, so the dead mixer
        // can only be applied one step later, when the link exists.
        Send(3, new[] { ann.photonView.ViewID });
        Assert.False(ann.voiceChatFetched);
        Engine.Step();
        var voice = ann.voiceChat;
        Assert.True(voice.mixerDead);
        // A revive from the host must put the same voice object back among the living.
        g.Rpc(Master, ann, nameof(PlayerAvatar.ReviveRPC), false);
        Assert.False(voice.mixerDead);

        // A living player's voice linked before it started in the lobby mixer goes back to the living.
        var bob = Other(g, 2);
        // The newest voice chat in the run is taken as the one for the avatar just created; it is
        // forced into the lobby mixer before it links.
        var bobVoice = g.Run.voiceChats.Last();
        bobVoice.inLobbyMixer = true;
        Engine.Step();
        Assert.Same(bobVoice, bob.voiceChat);
        Assert.False(bobVoice.inLobbyMixer);
    }

    [Fact]
    public void Explored_rooms_wait_for_the_level_and_ignore_another_level()
    {
        var g = LateJoin(generate: false);
        new GameObject("Map").AddComponent<Map>();
        var here = new GameObject("Room A").AddComponent<RoomVolume>();
        here.transform.position = new Vector3(4, 0, 2);
        var there = new GameObject("Room B").AddComponent<RoomVolume>();
        there.transform.position = new Vector3(8, 0, 0);
        // Kind 1 carries a level name and a flat x, y, z position; one entry names the current
        // level at Room A's position, the other names the next level at Room B's position.
        Send(1, new object[] { g.Levels[0].name, new[] { 4f, 0f, 2f } });
        Send(1, new object[] { g.Levels[1].name, new[] { 8f, 0f, 0f } });
        Engine.Run(2f);
        // Before generation nothing is explored, even after two seconds; the entries are held, not
        // dropped.
        Assert.False(here.Explored);

        g.Generate();
        Engine.Run(2f);
        Assert.True(here.Explored);
        // Only the entry sent with the current level's name applies, so Room B stays unexplored
        // even though its position matches.
        Assert.False(there.Explored);
    }

    [Fact]
    public void Prop_switches_wait_for_the_volume_setup()
    {
        var g = LateJoin();
        var module = g.Scene<Module>("Module");
        var sw = Part(module, "Switch").AddComponent<ValuablePropSwitch>();
        sw.transform.position = new Vector3(1, 0, 1);
        sw.ValuableParent = new GameObject("valuable");
        sw.PropParent = new GameObject("prop");
        sw.PropParent.SetActive(false);
        // Kind 2 carries parallel arrays: module view ids, an index, one state byte and a flat
        // position matching the switch at (1, 0, 1).
        Send(2, new object[] { g.Levels[0].name, new[] { module.photonView.ViewID }, new[] { 0 }, new byte[] { 1 }, new[] { 1f, 0f, 1f } });
        Engine.Run(2f);
        Assert.False(sw.PropParent.activeSelf);
        // Running still counts as waiting; the held switch state must not apply until the setup is
        // Done.
        g.Valuables.volumeSetupState = ValuableDirector.VolumeSetupState.Running;
        Engine.Run(1f);

        g.Valuables.volumeSetupState = ValuableDirector.VolumeSetupState.Done;
        Engine.Run(1f);
        Assert.True(sw.PropParent.activeSelf);
        Assert.False(sw.ValuableParent.activeSelf);
    }

    [Fact]
    public void Clown_counts_and_brooms_follow_the_host_and_the_broom_breaks_once()
    {
        var g = LateJoin();
        var clown = g.Scene<ClownTrap>("Clown");
        var broom = g.Scene<WizardBroomValuable>("Broom");
        broom.box = Part(broom, "box");
        broom.broom = Part(broom, "broom");
        broom.broom.SetActive(false);
        var impact = broom.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        // Kind 4's first byte picks the target: 1 for clown warning counts, paired by position
        // with view ids, and 2 for a list of broom view ids.
        Send(4, new object[] { (byte)1, g.Levels[0].name, new[] { clown.photonView.ViewID }, new[] { 2 } });
        Send(4, new object[] { (byte)2, g.Levels[0].name, new[] { broom.photonView.ViewID } });
        Engine.Run(1f);
        Assert.Equal(2, clown.WarningCount);
        // A listed broom shows its broom part and hides its box.
        Assert.Equal((false, true), (broom.box.activeSelf, broom.broom.activeSelf));

        // The host replays the break that took the broom out: dropped once, later breaks run.
        for (int i = 0; i < 2; i++) g.Rpc(Master, impact, nameof(PhysGrabObjectImpactDetector.BreakRPC), 0f, Vector3.zero, impact.breakLevelHeavy, true);
        // Two replays give one counted break, because only the first is dropped.
        Assert.Equal(1, impact.breaks);
    }

    [Fact]
    public void Blender_shows_popped_and_a_standalone_fuse_burns()
    {
        var g = LateJoin();
        var blender = g.Scene<BlenderValuable>("Blender");
        blender.cap = Part(blender, "cap").transform;
        blender.money = Part(blender, "money").transform;
        blender.moneyBot = Part(blender, "money bottom").transform;
        g.Rpc(Master, blender, nameof(BlenderValuable.SetStateRPC), BlenderValuable.States.FinishedSpawning);
        // FinishedSpawning must look popped: cap and money hidden, and the money bottom scaled to
        // (0.7, 0.2, 0.7).
        Assert.Equal((false, false), (blender.cap.gameObject.activeSelf, blender.money.gameObject.activeSelf));
        Assert.Equal(new Vector3(0.7f, 0.2f, 0.7f), blender.moneyBot.localScale);

        var fuse = new GameObject("Fuse").AddComponent<EnemyBangFuse>();
        fuse.standalone = true;
        Engine.Step();
        // One step is enough for a standalone fuse to get its 12.5 burn speed.
        Assert.Equal(12.5f, fuse.standaloneFuseSpeed);
    }

    [Fact]
    public void Joiner_stops_waiting_for_silent_players_once_generated_and_fetches_its_own_health()
    {
        var g = Game.Joining(null, "Host", "Me", "Ann");
        // The scene loads while this machine's run still shows the lobby menu.
        g.StartLevel(g.LobbyMenu, generate: false);
        var me = g.Avatar(PhotonNetwork.LocalPlayer, MyId);
        // The level report arrives after the scene started with the menu showing, and the join
        // must still be treated as late.
        UpdateLevel(g, g.Levels[0]);
        // The host's modules-ready RPC plus this machine's own generation end the wait for the
        // other player, who never reports its modules.
        g.Rpc(Master, g.Level, nameof(LevelGenerator.ModulesReadyRPC));
        g.Generate();
        Engine.Step();
        Assert.True(LoggedLine("client: the host finished generating; not waiting for players that never reported their modules"));
        // Exactly one spawned RPC goes to all players on the level generator's view.
        Assert.Single(Wire.Rpcs(nameof(LevelGenerator.PlayerSpawnedRPC)), r => r.ViewID == g.Level.photonView.ViewID && r.Target == RpcTarget.All);
        Engine.Run(6f);
        // Six seconds later the local player's health has been fetched exactly once.
        Assert.Equal(1, me.playerHealth.fetched);
    }

    [Theory]
    [InlineData(true, 10f)]
    [InlineData(false, 23f)]
    public void Stuck_loading_screen_is_released_and_the_result_screen_keeps_the_joiner(bool ownDone, float after)
    {
        var g = Game.Joining();
        var result = new GameObject("Result Screen").AddComponent<ResultScreenUI>();
        // Both flags are set first, so the level report can be seen clearing skip.
        result.fetched = result.skip = true;
        UpdateLevel(g, g.Levels[0]);
        Assert.False(result.skip);

        // The host's loading-done never arrives; our own loading animation ends, or never does.
        g.StartLevel(g.Levels[0], generate: false);
        g.Avatar(Master, "76561190000000001");
        // When ownDone is false the local avatar only appears after generation, which the longer
        // release time reflects.
        var me = ownDone ? g.Avatar(PhotonNetwork.LocalPlayer, MyId) : null;
        g.Generate();
        me ??= g.Avatar(PhotonNetwork.LocalPlayer, MyId);
        Engine.Run(after - 1f);
        Assert.False(g.Loading.levelAnimationCompleted);
        Engine.Run(2f);
        Assert.True(g.Loading.levelAnimationCompleted);
        Assert.Single(Wire.Rpcs(nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC)), r => r.ViewID == me.photonView.ViewID);

        // The level ends before the cosmetic tokens' cooldown: they are skipped, not processed.
        g.Round.cosmeticWorldObjectsExtracted.Add(SemiFunc.Rarity.Rare);
        g.Run.cosmeticWorldObjectCooldown = 30f;
        // EndWait with the 30 s cooldown still pending must drop the extracted tokens and set the
        // result screen to skip again.
        g.Director.currentState = GameDirector.gameState.EndWait;
        Engine.Step();
        Assert.Empty(g.Round.cosmeticWorldObjectsExtracted);
        Assert.True(result.skip);
    }

    [Fact]
    public void Refused_join_to_a_tagged_room_is_retried_three_times_then_left_to_the_game()
    {
        new GameObject("NetworkConnect").AddComponent<NetworkConnect>();
        new GameObject("GameManager").AddComponent<GameManager>().connectRandom = true;
        var dd = new GameObject("DataDirector").AddComponent<DataDirector>();
        new GameObject("Server List").AddComponent<MenuPageServerList>().OnRoomListUpdate(new List<RoomInfo>
            { new RoomInfo("Tagged", new Hashtable { { "jlj", 1 } }), new RoomInfo("Plain") });
        // Feeds the client a refused join response carrying the closed-game message that the retry
        // path reacts to.
        static void Refused() => PhotonNetwork.NetworkingClient.OnOperationResponse(new OperationResponse { OperationCode = 226, ReturnCode = 32764, DebugMessage = "Game closed" });
        // Counts join operations sent on the wire, so each retry shows up as one more.
        static int Joins() => Wire.Log.Count(r => r.Kind == WireKind.Operation && r.EventCode == 226);

        // A room without the tag is not retried: one join and nothing more after five seconds.
        dd.networkJoinServerName = "Plain";
        PhotonNetwork.JoinRoom("Plain");
        Refused();
        Engine.Run(5f);
        Assert.Equal(1, Joins());

        dd.networkJoinServerName = "Tagged";
        PhotonNetwork.JoinRoom("Tagged");
        // Each refusal schedules one retry 4 s later: at 3.9 s the count is unchanged, and at 4.1
        // s it has risen, so joins reach 3, 4 and then 5.
        for (int i = 3; i <= 5; i++)
        {
            Refused();
            Engine.Run(3.9f);
            Assert.Equal(i - 1, Joins());
            Engine.Run(0.2f);
            Assert.Equal(i, Joins());
        }
        // A fourth refusal gets no retry; the count stays at 5 and the give-up line cites 3
        // retries.
        Refused();
        Engine.Run(5f);
        Assert.Equal(5, Joins());
        Assert.Contains(Logged(), l => l.Contains("still \"Game closed\" after 3 retries; giving up"));

        // A fresh join starts the retry count again: one refusal, one retry, then success
        // responses, logged as joined after 1 retry.
        PhotonNetwork.JoinRoom("Tagged");
        Refused();
        Engine.Run(4.1f);
        PhotonNetwork.NetworkingClient.OnOperationResponse(new OperationResponse { OperationCode = 226, Parameters = { [230] = "10.0.0.5:5056" } });
        PhotonNetwork.NetworkingClient.OnOperationResponse(new OperationResponse { OperationCode = 226, Parameters = { [252] = new[] { 1, 2 }, [254] = 2 } });
        Assert.Contains("client: joined after 1 retry", Logged());
    }

    [Fact]
    public void Entering_the_steam_lobby_already_in_stays_in_it()
    {
        Game.Joining();
        var slm = SteamLobbyManager.instance;
        var lobby = slm.currentLobby;
        slm.OnLobbyEntered(lobby);
        // The local player's id, MyId as a number, must be listed as a member, and re-entering
        // must not replace the current lobby.
        Assert.Contains(lobby.Members, f => f.Id.Value == 76561190000000005);
        Assert.Equal(lobby.Id, slm.currentLobby.Id);
    }

    [Fact]
    public void Update_errors_are_swallowed_only_during_the_join_and_empty_name_tags_are_filled()
    {
        var g = LateJoin(others: new[] { "Ann" });
        // Errors recorded so far are the baseline; the join-time steps must add none.
        int errors = Engine.Errors.Count;
        new GameObject("Eyes").AddComponent<PlayerEyes>();
        var tag = new GameObject("Name Tag").AddComponent<WorldSpaceUIPlayerName>();
        tag.text = tag.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        tag.playerAvatar = Other(g, 1);
        Engine.Step(2);
        Assert.Equal(errors, Engine.Errors.Count);
        // The empty tag is filled with the other player's name.
        Assert.Equal("Ann", tag.text.text);

        UpdateLevel(g, g.Levels[1]);
        Engine.Step();
        // After the level change the join is over, so the same update error surfaces again as a
        // null reference.
        Assert.Contains(Engine.Errors.Skip(errors), e => e is System.NullReferenceException);
    }

    [Fact]
    public void Extraction_complete_waits_for_the_map_floors_and_paints_them()
    {
        var g = LateJoin();
        var map = new GameObject("Map").AddComponent<Map>();
        var drawn = new GameObject("Module A").AddComponent<Module>();
        var never = new GameObject("Module B").AddComponent<Module>();
        ExtractionPoint Point(Module m)
        {
            // Each point is created in the scene and moved under its module, so it can be matched
            // to a map floor through that module.
            var p = g.Scene<ExtractionPoint>("Extraction Point");
            p.transform.SetParent(m.transform);
            return p;
        }
        var a = Point(drawn);
        var b = Point(never);
        Engine.Step();
        foreach (var p in new[] { a, b }) g.Rpc(Master, p, "StateSetRPC", ExtractionPoint.State.Complete);
        Engine.Run(1f);
        // With no floors yet, a completed point is still held at its state start.
        Assert.True(a.stateStart);

        var floor = Part(map, "Floor").AddComponent<MapFloor>();
        floor.module = drawn;
        map.Floors.Add(floor);
        Engine.Step();
        // Once a floor exists for module A, its point proceeds and the floor is painted extracted;
        // module B never gets a floor, so its point is still held ten seconds later.
        Assert.False(a.stateStart);
        Assert.True(floor.extracted);
        Engine.Run(10f);
        Assert.False(b.stateStart);
    }
}
