/*
 * Host-side tests for how late joiners and level changes are handled: which RPCs and instantiates
 * reach whom, which events are taken out of Photon's room cache, how stale avatars and late
 * messages are dealt with, and how enemies, extraction points, cosmetic boxes and grabs follow
 * joins and departures. Each test sets up a hosted game, moves time on with Engine.Step, Run or
 * RunUntil, and checks the network records Wire captured and the lines Logged returns. The helpers
 * below read those records: Key indexes an event's hashtable content by byte key, and RawRpcs and
 * Uncached filter the records by receiver, event code and caching option.
 */
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J45-J52: room cache and cleanup on the host.
public class CacheTests : GameTest
{
    /// <summary>
    /// Brings a player in as a late joiner, marks the join finished and steps one frame, so
    /// whatever the finished join sets off has run before the test goes on.
    /// </summary>
    static Player Joined(Game g, string name, ulong steamId)
    {
        var p = g.LateJoiner(name, steamId);
        g.FinishedJoining(p);
        Engine.Step();
        return p;
    }

    /// <summary>
    /// Casts the record's content to a Photon Hashtable and reads one byte key; a record whose
    /// content is not a Hashtable throws an InvalidCastException.
    /// </summary>
    static object Key(WireRecord r, byte key) => ((Hashtable)r.Content)[key];

    // The raw RPC events (200) about this view that reach the player, by method.
    static string[] RawRpcs(Player p, int view) => Wire.To(p.ActorNumber)
        .Where(r => r.Kind == WireKind.Event && r.EventCode == 200 && (int)Key(r, 0) == view).Select(r => (string)Key(r, 3)).ToArray();

    /// <summary>
    /// Collects, under the given key, the content of every recorded event with this code that
    /// removes an entry from the room cache; duplicates stay, so a test can count how often one id
    /// was removed, and the tests read key 7 of code 202 and key 0 of code 200 against an object's
    /// ids.
    /// </summary>
    static int[] Uncached(byte code, byte key) => Wire.Events(code)
        .Where(r => r.Caching == EventCaching.RemoveFromRoomCache).Select(r => (int)Key(r, key)).ToArray();

    [Fact]
    public void Broken_child_destroy_skips_a_loading_joiner_whose_scene_catch_up_replays_it()
    {
        var g = HostOnLevel();
        var bea = Joined(g, "Bea", 76561190000000002);
        var cal = g.Enter("Cal");
        var vase = g.Scene<PhysGrabObject>("Vase");
        vase.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        int id = vase.photonView.ViewID;
        // The host's game breaks the vase: Bea sees it, Cal is still loading.
        vase.photonView.RPC(nameof(PhysGrabObjectImpactDetector.DestroyObjectRPC), RpcTarget.All, false);
        // Dan enters and finishes loading after the break but before the destroy, while Cal is
        // still loading; the one-second run lets Dan's catch-up go out first.
        var dan = g.Enter("Dan");
        g.SceneSpawned(dan);
        Engine.Run(1f);
        vase.DestroyPhysGrabObject();
        // A runtime root is not recorded: its instantiate leaves the room cache.
        PhotonNetwork.Prefabs["Crate"] = () => new GameObject("Crate").AddComponent<PhotonView>().gameObject.AddComponent<PhysGrabObject>().gameObject;
        var crate = PhotonNetwork.InstantiateRoomObject("Crate", Vector3.zero, Quaternion.identity).GetComponent<PhysGrabObject>();
        int crateId = crate.photonView.ViewID;
        crate.DestroyPhysGrabObject();

        Assert.True(vase == null);
        // Bea, who saw the break live, gets the destroy only as a direct RPC and no raw events;
        // Dan gets both calls as raw events, and Cal gets none yet.
        var destroys = Wire.Rpcs(nameof(PhysGrabObject.DestroyPhysGrabObjectRPC)).Where(r => r.ViewID == id).ToList();
        Assert.Equal(bea, Assert.Single(destroys).To);
        Assert.Empty(RawRpcs(bea, id));
        string[] withBreak = { "DestroyObjectRPC", "DestroyPhysGrabObjectRPC" };
        Assert.Equal(withBreak, RawRpcs(dan, id));
        Assert.Empty(RawRpcs(cal, id));
        Assert.Contains(crateId, Uncached(202, 7));

        // Once Cal's scene is spawned, his catch-up replays the break and the destroy, and sends
        // no RPCs for the crate, whose instantiate left the room cache.
        g.SceneSpawned(cal);
        Engine.Run(1f);
        Assert.Equal(withBreak, RawRpcs(cal, id));
        Assert.Empty(RawRpcs(cal, crateId));
    }

    [Fact]
    public void Late_rpc_for_an_object_destroyed_3s_ago_gets_a_destroy_event_and_is_quieted()
    {
        var g = HostOnLevel();
        var ann = Joined(g, "Ann", 76561190000000002);
        var pv = g.Scene<PhysGrabObject>("Vase").photonView;
        pv.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        // Sends a grab RPC to the destroyed vase's view as if it came from Ann.
        void Grab() => g.Rpc(ann, pv, nameof(PhysGrabObject.GrabPlayerAddRPC), 5);
        Grab();
        Engine.Run(3.1f);
        // Two late grabs 3.1 s after the destroy yield a single destroy event 204 aimed at Ann
        // alone, so the repeat is quieted instead of being repaired twice.
        Grab();
        Grab();
        var repair = Assert.Single(Wire.Events(204));
        Assert.Equal(new[] { ann.ActorNumber }, repair.TargetActors);
        Assert.Equal(pv.ViewID, Key(repair, 0));
        Assert.Contains(Logged(), l => l.StartsWith($"ghost repair: Ann ({ann.ActorNumber}) still had Vase (view {pv.ViewID}), destroyed here 3s ago"));

        // At the next level start the total is reported: all three grabs, the one sent right after
        // the destroy included, count for the one vase.
        g.StartLevel();
        Engine.Step();
        Assert.Contains(Logged(), l => l.StartsWith("quieted 3 late message(s) for 1 object(s) this level"));
    }

    [Fact]
    public void Level_change_wipes_the_room_cache_and_keeps_outro_objects_out_of_the_next()
    {
        var g = HostOnLevel();
        // The recorder keeps a vehicle's instantiate: a wreck is rebuilt from it for a late joiner.
        PhotonNetwork.Prefabs["Cart"] = () =>
        {
            var c = new GameObject("Cart").AddComponent<PhotonView>().gameObject.AddComponent<ItemVehicle>();
            c.gameObject.AddComponent<ItemBattery>();
            c.destructionStates = new GameObject[3];
            return c.gameObject;
        };
        var cart = PhotonNetwork.InstantiateRoomObject("Cart", Vector3.zero, Quaternion.identity).GetComponent<ItemVehicle>();
        cart.SetDestructionStateLocal(2);
        // Registers a prefab that carries only a PhotonView with the given persistence flag,
        // instantiates it as a room object and returns its view.
        PhotonView Make(string name, bool persist)
        {
            PhotonNetwork.Prefabs[name] = () => { var v = new GameObject(name).AddComponent<PhotonView>(); v.PersistAcrossSceneReset = persist; return v.gameObject; };
            return PhotonNetwork.InstantiateRoomObject(name, Vector3.zero, Quaternion.identity).GetComponent<PhotonView>();
        }
        int kept = Make("Kept Item", true).ViewID, cartId = cart.photonView.ViewID;
        var ann = g.LateJoiner("Ann", 76561190000000002);
        // The rebuild is the one instantiate record to Ann with explicit target actors; its key 0
        // carries the prefab name and key 7 the cart's view id.
        var rebuilt = Assert.Single(Wire.To(ann.ActorNumber), r => r.EventCode == 202 && r.TargetActors != null);
        Assert.Equal(("Cart", cartId), (Key(rebuilt, 0), Key(rebuilt, 7)));

        g.Run.ChangeLevel(true, false);
        // Exactly one event 0 is sent by the level change, the wipe, asserted as a tuple of
        // caching option, receivers and the false under key 9.
        var wipe = Assert.Single(Wire.Events(0));
        Assert.Equal((EventCaching.RemoveFromRoomCache, ReceiverGroup.MasterClient, (object)false), (wipe.Caching, wipe.Receivers, Key(wipe, 9)));
        Assert.Contains("level change: removed the non-persistent room cache of the old level", Logged());
        // The level-start stats are buffered after the wipe, so it does not take them.
        Assert.True(Wire.Log.IndexOf(wipe) < Wire.Log.FindIndex(r => r.Method == "ReceiveSyncData" && r.Buffered));

        // Made after the change but before the next level: only the non-persistent one has its
        // instantiate removed, so the whole list is just its id.
        int outro = Make("Outro Item", false).ViewID;
        Make("Kept Outro Item", true);
        Assert.Equal(new[] { outro }, Uncached(202, 7));
        Assert.Contains($"level change: an object created during the outro (view {outro}) was kept out of the next level's room cache", Logged());

        // On the next level, a player who joins gets the persistent object from the room cache, not the old level's cart.
        Engine.Step();
        // Ann must report ready from the reload for the next level to start; the one-second run
        // lets it come up before Bob enters.
        g.ReloadReady(ann);
        Engine.Run(1f);
        var bob = g.Enter("Bob");
        var sent = Wire.To(bob.ActorNumber).Where(r => r.EventCode == 202).Select(r => (int)Key(r, 7)).ToArray();
        Assert.Contains(kept, sent);
        Assert.DoesNotContain(cartId, sent);
    }

    [Fact]
    public void Avatar_arriving_while_the_host_leaves_is_uncached_and_one_replacing_a_real_avatar_gets_its_owner_kicked()
    {
        // At the game over below, the restart waits up to 3 s for the server to confirm the room close.
        PhotonNetwork.ServerConfirmsClose = false;
        var g = HostOnLevel();
        var bob = Joined(g, "Bob", 76561190000000003);
        // Bob already has his avatar from joining, so this second one for his Steam id replaces a
        // real avatar, and that case ends in a kick.
        g.Avatar(bob, "76561190000000003");
        Assert.Contains(bob, g.Network.kicked);
        Assert.Contains(Logged(), l => l.StartsWith($"kicking Bob ({bob.ActorNumber}): their avatar from the previous level arrived after the level change"));

        var ann = Joined(g, "Ann", 76561190000000002);
        var cal = Joined(g, "Cal", 76561190000000004);
        g.Run.ChangeLevel(false, true);
        // spawned is reset so the assertion shows that PlayerSpawn, called while the host is
        // leaving the level, does not spawn the host.
        g.Me.spawned = false;
        g.Level.PlayerSpawn();
        Assert.False(g.Me.spawned);
        var stale = g.Avatar(ann, "76561190000000002").photonView;
        Assert.Contains("Ann's avatar arrived in a scene the host is leaving; removing it from the room cache", Logged());
        // The counts are exact, so a missing or an extra removal of the instantiate or of the
        // view's RPCs fails the test; Ann stays unkicked.
        Engine.Run(2.1f);
        Assert.Equal(2, Uncached(202, 7).Count(v => v == stale.InstantiationId));
        Assert.Equal(2, Uncached(200, 0).Count(v => v == stale.ViewID));
        Assert.DoesNotContain(ann, g.Network.kicked);

        // The restart goes on to the reload scene, which waits for Ann and Cal; Cal's old avatar arrives there,
        // and is cleaned again once the next level is up.
        Engine.Run(1.5f);
        var late = g.Avatar(cal, "76561190000000004").photonView;
        Assert.Contains("Cal's avatar arrived in a scene the host is leaving; removing it from the room cache", Logged());
        // Both joiners must report ready before the reload scene moves on; after 2.1 s the next
        // level's generator exists and Cal's stale instantiate has been removed for the second
        // time.
        foreach (var p in new[] { ann, cal }) g.ReloadReady(p);
        Engine.Run(2.1f);
        Assert.False(LevelGenerator.Instance == null);
        Assert.Equal(2, Uncached(202, 7).Count(v => v == late.InstantiationId));
    }

    [Fact]
    public void Cosmetic_box_extracted_soon_after_a_late_join_is_not_given_to_the_joiner()
    {
        var g = Game.Hosting();
        var old = g.Enter("Old");
        g.StartLevel();
        Engine.Run(1f);
        // Looks up the scene's Cosmetic Box and gives it the PhysGrabObject it needs; it is called
        // again for each extraction because an extracted box is destroyed, as asserted below.
        CosmeticWorldObject Box()
        {
            var b = g.Scene<CosmeticWorldObject>("Cosmetic Box");
            b.physGrabObject = b.gameObject.AddComponent<PhysGrabObject>();
            return b;
        }
        Box().Extract();
        var ann = Joined(g, "Ann", 76561190000000002);
        var box = Box();
        box.Extract();

        // The first extraction, from before Ann joined, went to everyone; the one after her join
        // goes as a single RPC to Old alone.
        var sent = Wire.Rpcs("ExtractRPC").ToList();
        Assert.Equal(RpcTarget.All, sent[0].Target);
        Assert.Equal(old, Assert.Single(sent.Skip(1)).To);
        Assert.True(box.extracted && box == null);
        Assert.Contains(Logged(), l => l.StartsWith("cosmetic box extracted: not giving it to Ann, who joined less than 75s ago"));

        // After 75 s Ann no longer counts as a recent joiner, so the next box goes to everyone
        // again.
        Engine.Run(75f);
        Box().Extract();
        Assert.Equal(RpcTarget.All, Wire.Rpcs("ExtractRPC").Last().Target);
    }

    [Fact]
    public void Late_avatar_is_registered_with_spawned_enemies_and_enabled_vision_adds_every_player()
    {
        var g = HostOnLevel();
        var enemy = g.Scene<Enemy>("Enemy");
        var vision = enemy.gameObject.AddComponent<EnemyVision>();
        enemy.gameObject.AddComponent<EnemyOnScreen>();
        var parent = enemy.gameObject.AddComponent<EnemyParent>();
        parent.Enemy = enemy;
        // The enemy is listed as spawned so that the late joiner's avatar is registered with its
        // EnemyVision.
        g.Enemies.enemiesSpawned.Add(parent);
        var ann = g.LateJoiner("Ann", 76561190000000002);
        int host = g.Me.photonView.ViewID, late = g.Avatars[ann.ActorNumber].photonView.ViewID;
        Assert.Contains(late, vision.VisionsTriggered.Keys);

        // A vision or on-screen check enabled later adds every player it lacks.
        var eyes = new GameObject("Eyes");
        // The object starts inactive so its components are enabled only by SetActive(true) below,
        // after Ann's avatar exists; with the host's entries preset, only the late id is lacking.
        eyes.SetActive(false);
        var v = eyes.AddComponent<EnemyVision>();
        var o = eyes.AddComponent<EnemyOnScreen>();
        v.VisionsTriggered[host] = true;
        o.OnScreenPlayer[host] = true;
        eyes.SetActive(true);
        Assert.Equal(new[] { host, late }, v.VisionsTriggered.Keys.OrderBy(k => k));
        Assert.Equal(new[] { host, late }, o.OnScreenPlayer.Keys.OrderBy(k => k));
    }

    [Fact]
    public void Activation_request_for_a_point_not_active_and_unlocked_is_ignored()
    {
        var g = HostOnLevel();
        var ann = Joined(g, "Ann", 76561190000000002);
        var point = g.Scene<ExtractionPoint>("Extraction Point");
        int id = point.photonView.ViewID;
        void Request() => g.Rpc(ann, g.Round, nameof(RoundDirector.RequestExtractionPointActivationRPC), id);
        Request();
        // The host's own activation goes through a check too: an Active point that is locked is
        // refused with a different reason.
        point.currentState = ExtractionPoint.State.Active;
        point.isLocked = true;
        g.Round.ExtractionPointActivate(id);
        Assert.Equal(new[] { $"ignored extraction point {id} activation (client request): it is Idle", $"ignored extraction point {id} activation (host): it is locked" },
            Logged().Where(l => l.StartsWith("ignored extraction point")));
        Assert.Empty(Wire.Rpcs(nameof(RoundDirector.ExtractionPointActivateRPC)));

        // Unlocked and Active, the point now accepts Ann's same request.
        point.isLocked = false;
        Request();
        Assert.True(g.Round.extractionPointActive);
    }

    [Fact]
    public void Activation_request_from_a_joiner_during_its_map_tour_is_ignored()
    {
        var g = HostOnLevel();
        // The host stands spawned in the truck; the truck's extraction point is active.
        g.Level.PlayerSpawn();
        var pc = new GameObject("Player Controller").AddComponent<PlayerController>();
        pc.CollisionGrounded = pc.gameObject.AddComponent<PlayerCollisionGrounded>();
        g.Me.gameObject.layer = LayerMask.NameToLayer("Player");
        g.Me.playerAvatarCollision = g.Me.gameObject.AddComponent<PlayerAvatarCollision>();
        g.Me.playerAvatarCollision.Collider = g.Me.gameObject.AddComponent<CapsuleCollider>();
        var point = g.Scene<ExtractionPoint>("Truck Extraction Point");
        point.currentState = ExtractionPoint.State.Active;
        var door = new GameObject("Truck Door").AddComponent<TruckDoor>();
        door.introActivationDone = true;
        door.extractionPointNearest = point;
        // An explored room away from the truck, with a floor and a walkable area.
        var room = new GameObject("Room Volume") { layer = LayerMask.NameToLayer("RoomVolume") };
        room.transform.position = new Vector3(20, 1, 0);
        var volume = room.AddComponent<RoomVolume>();
        volume.Explored = true;
        volume.Module = new GameObject("Module").AddComponent<Module>();
        room.AddComponent<BoxCollider>().size = new Vector3(6, 2, 6);
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(20, -0.5f, 0);
        floor.AddComponent<BoxCollider>().size = new Vector3(10, 1, 10);
        // The floor's centre at y -0.5 with height 1 puts its top at y 0, where the walkable box
        // (0.2 thick) is centred and where the room volume (centre y 1, height 2) begins.
        UnityEngine.AI.NavMesh.AddWalkable(new Bounds(new Vector3(20, 0, 0), new Vector3(10, 0.2f, 10)));

        var ann = g.LateJoiner("Ann", 76561190000000002);
        // RunUntil gives up after 5 s; its result is asserted so the test fails if the tour never
        // reports the one explored room.
        Assert.True(Engine.RunUntil(() => LoggedLine("fog tour for Ann: 1 explored rooms"), 5f));
        // Sent while the tour still runs on Ann's screen, so the request is refused and the point
        // stays inactive.
        g.Rpc(ann, g.Round, nameof(RoundDirector.RequestExtractionPointActivationRPC), point.photonView.ViewID);
        Assert.Contains($"ignored extraction point {point.photonView.ViewID} activation from Ann ({ann.ActorNumber}): sent while the map tour ran on their screen", Logged());
        Assert.False(g.Round.extractionPointActive);
    }

    [Fact]
    public void Departed_players_grab_is_removed_and_gumball_lists_grow_to_the_player_count()
    {
        var g = HostOnLevel();
        var ann = Joined(g, "Ann", 76561190000000002);
        PhysGrabber Grabber(PlayerAvatar a)
        {
            var pg = a.gameObject.AddComponent<PhysGrabber>();
            pg.physGrabPoint = new GameObject("Grab Point").transform;
            return pg;
        }
        var mine = Grabber(g.Me);
        var hers = Grabber(g.Avatars[ann.ActorNumber]);
        var crate = g.Scene<PhysGrabObject>("Crate");
        crate.gameObject.AddComponent<PhysGrabObjectGrabArea>().physGrabObject = crate;
        var lever = g.Scene<StaticGrabObject>("Lever");
        // Each avatar's crate grab goes through an RPC from its owner, while the lever's grabber
        // list is filled in directly with both.
        foreach (var a in new[] { g.Me, g.Avatars[ann.ActorNumber] }) g.Rpc(a.photonView.Owner, crate, nameof(PhysGrabObject.GrabPlayerAddRPC), a.photonView.ViewID);
        lever.playerGrabbing.AddRange(new[] { hers, mine });

        // After Ann leaves, each gumball list holds a single entry and each hypnosis line is an
        // inactive EyeLines aimed at the host, the only player left.
        var gumball = g.Scene<GumballValuable>("Gumball");
        gumball.hypnosisLine = new GameObject("Eye Line").AddComponent<EyeLines>().gameObject;
        gumball.HypnosisLinesParenTransform = gumball.transform;

        // One frame after Ann leaves, her grabber is gone from both the crate's and the lever's
        // lists, each removal logged by object name.
        g.Leave(ann);
        Engine.Step();
        Assert.Single(gumball.playerInSight);
        Assert.Single(gumball.previouslySeenList);
        Assert.Equal(new[] { g.Me }, gumball.hypnosisLines.Select(l => l.GetComponent<EyeLines>().target));
        Assert.All(gumball.hypnosisLines, l => Assert.False(l.activeSelf));
        Assert.Equal(new[] { mine }, crate.playerGrabbing);
        Assert.Equal(new[] { mine }, lever.playerGrabbing);
        Assert.Contains("removed a departed player's grab from Crate", Logged());
        Assert.Contains("removed a departed player's grab from Lever", Logged());
    }
}
