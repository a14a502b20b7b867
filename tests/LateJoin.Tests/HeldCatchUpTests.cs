/*
 * Checks that state changes made while a late joiner is still loading are kept from that joiner
 * and sent afterwards, while the plug-in holds the joiner's loading screen. Host starts a level
 * that Bob has finished loading. Join adds a late joiner whose loading callback runs once their
 * modules are ready, then runs frames. To pulls out, in order of sending, the RPCs addressed to
 * that player alone, so each test can compare them with the catch-up it expects. Small builders
 * set up extraction points, explored rooms, blenders and a truck scene for the catch-up to find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J33 extraction replay, J34 floor withhold, J35 fog tour, J36 blender pop, J37 clowns: catch-up
// behind the held loading screen. Bob plays already; Ann (and Cal) join late.
public class HeldCatchUpTests : GameTest
{
    Game G;
    Player Bob;

    void Host()
    {
        G = Game.Hosting();
        // Bob enters and gets an avatar before the level starts, and LoadingDone marks him as
        // fully in, so he counts as an existing player.
        Bob = G.Enter("Bob");
        G.Avatar(Bob, "76561190000000005");
        G.StartLevel();
        G.LoadingDone(Bob);
        Engine.Run(1f);
    }

    /// <summary>A player joins late as LateJoiner does; loading runs once their modules are ready.</summary>
    Player Join(string name, Action<Player> loading = null, float after = 12f)
    {
        // One frame runs first so any setup is processed before the joiner arrives.
        Engine.Step();
        // The Steam ID grows with the room's size: with the host and Bob in the room the count is
        // 2, so Ann gets the base plus 3.
        var p = G.LateJoiner(name, 76561190000000100 + (ulong)PhotonNetwork.CurrentRoom.PlayerCount + 1, modulesReady: loading);
        // With the default of 12 this runs 11.5 s, enough for the hold and the catch-up to finish.
        Engine.Run(after - 0.5f);
        return p;
    }

    /// <summary>"view.Method(args)" of each RPC sent to this player alone.</summary>
    static List<string> To(Player p, params string[] methods) => Wire.Log
        .Where(r => r.Kind == WireKind.Rpc && r.To == p && methods.Contains(r.Method))
        .Select(r => $"{r.ViewName}.{r.Method}({string.Join(",", r.Args)})").ToList();

    ExtractionPoint Point(string name, ExtractionPoint.State state)
    {
        var p = G.Scene<ExtractionPoint>(name);
        // The point is put in the round director's list so that the catch-up, which works from
        // that list, finds it.
        G.Round.extractionPointList.Add(p.gameObject);
        p.StateSet(state);
        return p;
    }

    [Fact]
    public void Extraction_states_withheld_while_loading_are_replayed_behind_the_hold()
    {
        Host();
        Point("A", ExtractionPoint.State.Complete);
        var b = Point("B", ExtractionPoint.State.Active);
        G.Round.ExtractionPointActivate(b.photonView.ViewID);
        G.Round.extractionPointSurplus = 50;
        // B moves to Success while Ann is loading, so that change is sent to Bob alone.
        var ann = Join("Ann", _ => b.StateSet(ExtractionPoint.State.Success));

        Assert.Equal(ExtractionPoint.State.Success, b.currentState);
        Assert.Single(Wire.Rpcs("StateSetRPC"), r => r.To == Bob && r.Args[0].Equals(ExtractionPoint.State.Success));
        Assert.Contains("holding Ann's loading screen for possible catch-up (extraction floors)", Logged());
        // Ann's replay goes through A's states in order (Active before Complete), then the
        // activation of B, B's Active state and the surplus of 50.
        Assert.Equal(new[] { "A.StateSetRPC(Active)", "A.StateSetRPC(Complete)", "Round Director.ExtractionPointActivateRPC(" + b.photonView.ViewID + ")",
            "B.StateSetRPC(Active)", "B.ExtractionPointSurplusRPC(50)" },
            To(ann, "StateSetRPC", "ExtractionPointActivateRPC", "ExtractionPointSurplusRPC", "ExtractionCompletedAllRPC"));
        // Released: the next state reaches her live.
        b.StateSet(ExtractionPoint.State.Complete);
        // After the release the next change is sent live to a target that reaches Ann.
        Assert.True(Wire.Log.Last().Reaches(ann.ActorNumber));
    }

    [Fact]
    public void Extraction_replay_off_replays_completions_plainly_and_the_all_done()
    {
        Boot.Set("Vanilla", "ExtractionReplay", false);
        Host();
        Point("A", ExtractionPoint.State.Complete);
        var b = Point("B", ExtractionPoint.State.Active);
        var ann = Join("Ann", _ => b.StateSet(ExtractionPoint.State.Complete));
        // Off, the state goes to everyone at once; the catch-up sends no Active before a Complete.
        Assert.Single(Wire.Rpcs("StateSetRPC"), r => r.Target == RpcTarget.All && r.ViewName == "B" && r.Args[0].Equals(ExtractionPoint.State.Complete));
        // A is sent only as Complete, with no Active step in front of it.
        Assert.Equal(new[] { "A.StateSetRPC(Complete)" }, To(ann, "StateSetRPC", "ExtractionCompletedAllRPC"));

        G.Round.photonView.RPC(nameof(RoundDirector.ExtractionCompletedAllRPC), RpcTarget.All);
        // Cal joins after the all-done broadcast, so the catch-up sends both completions and then
        // the all-done.
        var cal = Join("Cal");
        Assert.Equal(new[] { "A.StateSetRPC(Complete)", "B.StateSetRPC(Complete)", "Round Director.ExtractionCompletedAllRPC()" },
            To(cal, "StateSetRPC", "ExtractionCompletedAllRPC"));
        Assert.DoesNotContain(Logged(), l => l.Contains("(extraction floors)"));
    }

    [Fact]
    public void Floor_break_while_loading_goes_to_the_others_and_is_replayed_once_generated()
    {
        Host();
        var f = G.Scene<BreakableFloor>("Floor");
        var attic = G.Scene<BreakableFloor>("Attic Boards");
        var ann = Join("Ann", _ =>
        {
            f.StateSet(BreakableFloor.State.Break);
            attic.StateSet(BreakableFloor.State.Break);
            attic.StateSet(BreakableFloor.State.Fell);
        });
        Assert.Equal(BreakableFloor.State.Break, f.stateCurrent);
        // All three breaks made during Ann's load went to Bob alone.
        Assert.Equal(3, Wire.Rpcs("StateSetRPC").Count(r => r.To == Bob));
        // The floor that fell meanwhile goes as the timeout flush sends it.
        Assert.Equal(new[] { "Floor.StateSetRPC(Break)", "Floor.StateSetRPC(BreakPhysical)", "Attic Boards.StateSetRPC(Break)", "Attic Boards.StateSetRPC(Fell)" },
            To(ann, "StateSetRPC"));
    }

    [Fact]
    public void Floor_break_held_from_a_joiner_who_times_out_is_flushed_and_goes_to_all_when_off()
    {
        // A 2 s limit on the generated report lets the test reach the timeout path quickly.
        Boot.Set("Advanced", "GeneratedTimeoutSeconds", 2f);
        Host();
        var f = G.Scene<BreakableFloor>("Floor");
        var ann = G.Enter("Ann");
        G.SceneSpawned(ann);
        G.Avatar(ann, "76561190000000102");
        // Ann is brought in step by step and stops after her modules are ready, so she never
        // reports her level as built.
        G.ModulesReady(ann);
        f.StateSet(BreakableFloor.State.Break);
        // The break is kept from her while she is still loading.
        Assert.Empty(To(ann, "StateSetRPC"));
        // Ann never reports her level built: excluded, she is sent the break she missed.
        Engine.Run(4f);
        Assert.Equal(new[] { "Floor.StateSetRPC(Break)" }, To(ann, "StateSetRPC"));

        Boot.Set("Vanilla", "FloorWithhold", false);
        var cal = G.Enter("Cal");
        G.SceneSpawned(cal);
        // Cal is mid-load but the withhold is off, so the change is broadcast.
        f.StateSet(BreakableFloor.State.Fell);
        Assert.Single(Wire.Rpcs("StateSetRPC"), r => r.Target == RpcTarget.All && r.Args[0].Equals(BreakableFloor.State.Fell));
    }

    /// <summary>An explored room of its own module at x: a trigger volume over a floor on the navmesh.</summary>
    static void Room(float x)
    {
        // The volume sits on the RoomVolume layer so layer-based room lookups find it.
        var rv = new GameObject("Room " + x) { layer = LayerMask.NameToLayer("RoomVolume") }.AddComponent<RoomVolume>();
        rv.Module = new GameObject("Module " + x).AddComponent<Module>();
        rv.Explored = true;
        rv.transform.position = new Vector3(x, 1.5f, 0);
        // A 6 by 3 by 6 trigger box centred 1.5 m up covers the room, over a thin floor collider
        // and a navmesh patch of the same footprint.
        var box = rv.gameObject.AddComponent<BoxCollider>();
        box.size = new Vector3(6, 3, 6);
        box.isTrigger = true;
        var floor = new GameObject("Floor " + x).AddComponent<BoxCollider>();
        floor.transform.position = new Vector3(x, -0.1f, 0);
        floor.size = new Vector3(6, 0.2f, 6);
        UnityEngine.AI.NavMesh.AddWalkable(new Bounds(new Vector3(x, 0, 0), new Vector3(6, 0.1f, 6)));
    }

    /// <summary>The host stands at the truck, its first extraction point on, three rooms explored.</summary>
    PlayerController TourWorld()
    {
        Host();
        var me = G.Me;
        // The host needs a collision capsule and a grounded controller for the tour to place and
        // move it.
        var col = new GameObject("Collision").AddComponent<CapsuleCollider>();
        col.transform.SetParent(me.transform);
        col.center = Vector3.up;
        me.playerAvatarCollision = col.gameObject.AddComponent<PlayerAvatarCollision>();
        me.playerAvatarCollision.Collider = col;
        var pc = new GameObject("Player Controller").AddComponent<PlayerController>();
        pc.CollisionGrounded = pc.gameObject.AddComponent<PlayerCollisionGrounded>();
        // The host and the controller stand at x = 1, near the truck.
        me.transform.position = pc.transform.position = new Vector3(1, 0, 2);
        var door = G.Scene<TruckDoor>("Truck Door");
        // The truck door's intro is marked done and its nearest extraction point is an active A,
        // so the level counts as under way.
        door.introActivationDone = true;
        door.extractionPointNearest = Point("A", ExtractionPoint.State.Active);
        // Rooms at x = 20, 10 and -15 are 19, 9 and 16 m from the host, so the nearest-first order
        // is 10, -15, 20.
        Room(20); Room(10); Room(-15);
        return pc;
    }

    static bool Carries(WireRecord r, int view)
        => r.EventCode == 201 && ((List<object>)r.Content).Skip(2).OfType<List<object>>().Any(d => (int)d[0] == view);

    [Fact]
    public void Fog_tour_shows_a_vanilla_joiner_the_explored_rooms_nearest_first_with_the_host_stream_withheld()
    {
        var pc = TourWorld();
        var hostView = G.Me.photonView.ViewID;
        var ann = Join("Ann", after: 0f);
        // The tour has started once the first SpawnRPC is sent to Ann.
        Assert.True(Engine.RunUntil(() => Wire.Rpcs("SpawnRPC").Any(r => r.To == ann), 10f));
        // The host walks on meanwhile: her stream reaches Bob only.
        pc.transform.position = G.Me.transform.position = new Vector3(3, 0, 2);
        int from = Wire.Log.Count;
        Engine.Run(10f);

        var spawns = Wire.Rpcs("SpawnRPC").Where(r => r.To == ann).Select(r => (Vector3)r.Args[0]).ToList();
        // Each room is visited with two spawns, in nearest-first order, and the last spawn returns
        // to the host's new position at x = 3.
        Assert.Equal(new[] { 10f, 10f, -15f, -15f, 20f, 20f, 3f }, spawns.Select(v => v.x));
        // The index of the spawn back to the host marks the end of the tour.
        int back = Wire.Log.FindIndex(r => r.To == ann && r.Method == "SpawnRPC" && ((Vector3)r.Args[0]).x == 3f);
        var stream = Wire.Log.Select((r, i) => (r, i)).Where(x => x.i >= from && Carries(x.r, hostView)).ToList();
        // Before that index the host's movement stream is sent to Bob alone and never reaches Ann;
        // after it the stream is broadcast again.
        Assert.Contains(stream, x => x.i < back && x.r.TargetActors.SequenceEqual(new[] { Bob.ActorNumber }));
        Assert.DoesNotContain(stream, x => x.i < back && x.r.Reaches(ann.ActorNumber));
        Assert.Contains(stream, x => x.i > back && x.r.TargetActors == null);
        Assert.Contains(Logged(), l => l.StartsWith("released Ann's loading screen"));
    }

    [Fact]
    public void Fog_tour_shows_nothing_to_a_modded_joiner_or_when_off()
    {
        TourWorld();
        // Ann announces the plug-in, so she counts as modded and is not shown the tour.
        var ann = Join("Ann", Announce);
        Boot.Set("Vanilla", "FogTour", false);
        var cal = Join("Cal");
        Assert.DoesNotContain(Wire.Rpcs("SpawnRPC"), r => r.ViewID == G.Me.photonView.ViewID && (r.To == ann || r.To == cal));
    }

    BlenderValuable Blender(float x, BlenderValuable.States state)
    {
        var b = G.Scene<BlenderValuable>("Blender " + x);
        // The blender needs a grab object, a cap and an explosion centre for the replay to act on
        // it.
        b.gameObject.AddComponent<PhysGrabObject>();
        b.transform.position = new Vector3(x, 0, 0);
        b.cap = new GameObject("Cap").transform;
        b.explosionCenter = b.transform;
        // The state is broadcast through the RPC so it is the state the other players saw.
        b.photonView.RPC(nameof(BlenderValuable.SetStateRPC), RpcTarget.All, state);
        return b;
    }

    [Fact]
    public void Blender_that_popped_is_popped_again_for_a_joiner_far_enough_away()
    {
        Host();
        Blender(10, BlenderValuable.States.Empty);
        Blender(-10, BlenderValuable.States.Exploding);
        Blender(3, BlenderValuable.States.Empty);
        var ann = Join("Ann");
        // The blenders at 10 and -10 are popped again, through Explode and Exploding, and the one
        // at 10 returns to Empty; the one at 3 gets no replay.
        Assert.Equal(new[] { "Blender 10.SetStateRPC(Explode)", "Blender 10.SetStateRPC(Exploding)", "Blender 10.SetStateRPC(Empty)",
            "Blender -10.SetStateRPC(Explode)", "Blender -10.SetStateRPC(Exploding)" }, To(ann, "SetStateRPC"));
    }

    [Fact]
    public void Clown_honk_is_withheld_from_a_loading_joiner_and_caught_up_with_the_counts()
    {
        Host();
        var c = G.Scene<ClownTrap>("Clown");
        // The honk happens during Ann's load, and 15 s gives time for the release and the
        // catch-up.
        var ann = Join("Ann", _ => c.TouchNose(), after: 15f);
        Assert.Equal(1, c.WarningCount);
        Assert.Single(Wire.Rpcs("TouchNoseRPC"), r => r.To == Bob);
        Assert.Equal(new[] { "Clown.TouchNoseRPC()" }, To(ann, "TouchNoseRPC"));
        // The count event that reaches Ann holds, in its third element, parallel arrays of view
        // ids and warning counts.
        var counts = (object[])((object[])Wire.Events(197).Single(r => r.Reaches(ann.ActorNumber)).Content)[2];
        Assert.Equal(new[] { c.photonView.ViewID }, counts[2]);
        Assert.Equal(new[] { 1 }, counts[3]);
    }

    [Fact]
    public void Clown_honk_with_the_fanout_off_goes_to_everyone_as_the_games()
    {
        Boot.Set("Vanilla", "ClownFanout", false);
        Host();
        var c = G.Scene<ClownTrap>("Clown");
        Join("Ann", _ => c.TouchNose());
        Assert.Single(Wire.Rpcs("TouchNoseRPC"));
        Assert.Equal(RpcTarget.All, Wire.Rpcs("TouchNoseRPC").Single().Target);
    }
}
