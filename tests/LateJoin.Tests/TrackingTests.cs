/*
 * Checks that a late joiner is tracked through its join phases, that the host's catch-up for that
 * joiner is paced and targeted, and that mod-channel messages are recognised in both directions.
 * Each test builds a game with the GameTest helpers and advances the engine clock with Step, Run
 * or RunUntil so queued work happens. It then reads back log lines through Logged() and sent
 * traffic through Wire, filtered to one joiner. Tests that need a Boot setting, such as
 * RpcsPerFrame, set it before building the game.
 */
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J03 tracking, J04 catch-up runner, J05 mod channel.
public class TrackingTests : GameTest
{
    [Fact]
    public void Joiner_goes_through_every_phase_and_its_entry_is_removed()
    {
        // On the run's second level, in the same room.
        var g = HostOnLevel();
        // The host moves to the run's second level before anyone joins, so the UpdateLevelRPC
        // check below must carry Levels[1]'s name rather than the first level's.
        g.Run.ChangeLevel(true, false);
        Engine.Run(1f);
        var p = g.LateJoiner("Ann", 76561190000000002);
        g.FinishedJoining(p);
        Engine.Step();
        // Phase lines read "Ann: <phase>", and Substring(5) cuts the five-character "Ann: "
        // prefix. The filter on the next line keeps only one-word entries, so the expected array
        // fixes both which phases are logged and their order.
        var phases = Logged().Where(l => l.StartsWith("Ann: ")).Select(l => l.Substring(5)).ToArray();
        Assert.Equal(new[] { "InScene", "ModulesReady", "Generated", "Joined" }, phases.Where(x => !x.Contains(' ')));
        Assert.Contains(Logged(), l => l.StartsWith("Ann finished joining ("));
        // The level name is the first argument and goes to the joiner alone, not as a broadcast.
        Assert.Contains(Wire.Rpcs("UpdateLevelRPC"), r => r.To == p && r.Args[0].Equals(g.Levels[1].name));

        // Finished: a later leave drops nothing.
        g.Leave(p);
        Engine.Step();
        Assert.DoesNotContain(Logged(), l => l.StartsWith("Ann dropped"));
    }

    [Fact]
    public void Joiner_in_the_scene_before_the_host_generated_waits_and_one_who_leaves_is_dropped()
    {
        var g = Game.Hosting();
        // With generate: false the host's level is not built, so a joiner who reaches the scene
        // has to wait for the host.
        g.StartLevel(generate: false);
        var p = g.Enter("Ben");
        g.SceneSpawned(p);
        Engine.Run(2f);
        Assert.Contains(Logged(), l => l == "Ben reached the scene while the host is not ready; catch-up waits for the host");
        Assert.DoesNotContain(Logged(), l => l == "Ben: InScene");

        // Generating releases the waiting catch-up, and the four seconds of engine time let it
        // reach the InScene phase.
        g.Generate();
        Engine.Run(4f);
        Assert.Contains(Logged(), l => l == "Ben: InScene");

        g.Leave(p);
        Engine.Step();
        // The leave line names the phase still pending, which proves Ben's record was alive when
        // he left.
        Assert.Contains(Logged(), l => l.StartsWith("join record leave: Ben") && l.Contains("still pending: phase InScene"));
        // Dropped: the next joiner sees nobody else pending.
        var q = g.Enter("Cal");
        // Cal enters and leaves at once; "other pending: none" in his leave line shows that Ben's
        // record was dropped.
        g.Leave(q);
        Assert.Contains(Logged(), l => l.StartsWith("join record leave: Cal") && l.Contains("other pending: none"));
    }

    [Fact]
    public void Stages_send_in_order_to_the_joiner_only_and_one_message_a_frame()
    {
        // With one RPC allowed per frame, the grouping by Frame at the end of this test must find
        // exactly one message in every frame.
        Boot.Set("Advanced", "RpcsPerFrame", 1);
        var g = HostOnLevel();
        // Only traffic logged after this point counts, so RPCs from the host's own setup are
        // excluded.
        int before = Wire.Log.Count;
        var p = g.LateJoiner("Cid", 76561190000000003);
        Engine.Run(3f);
        // Only RPCs sent to a single player are kept, and every one of them must target Cid.
        var rpcs = Wire.Log.Skip(before).Where(r => r.Kind == WireKind.Rpc && r.To != null).ToList();
        Assert.All(rpcs, r => Assert.Equal(p.ActorNumber, r.To.ActorNumber));
        var order = rpcs.Select(r => r.Method).ToList();
        // InScene: UpdateLevel (0) before the stats, the module count and own health; Generated after them.
        Assert.True(order.IndexOf("UpdateLevelRPC") < order.IndexOf("ReceiveSyncData"));
        Assert.True(order.IndexOf("ReceiveSyncData") < order.IndexOf("ModuleAmountRPC"));
        Assert.True(order.LastIndexOf("ModuleAmountRPC") < order.IndexOf("ExtractionPointsUnlockRPC"));
        Assert.True(rpcs.GroupBy(r => r.Frame).All(f => f.Count() == 1));
    }

    [Fact]
    public void Joiner_who_leaves_mid_stage_gets_nothing_more()
    {
        // At one RPC a frame, twenty valued objects need twenty frames of DollarValueSetRPC.
        // Leaving after the first one is sent must cut the stage short.
        Boot.Set("Advanced", "RpcsPerFrame", 1);
        var g = HostOnLevel();
        for (int i = 0; i < 20; i++)
        {
            var v = g.Scene<ValuableObject>("Valuable " + i);
            v.dollarValueSet = true;
            v.dollarValueCurrent = 100 + i;
        }
        var p = g.LateJoiner("Dee", 76561190000000004);
        // Runs the engine, for at most 5f, until the first value RPC goes out, so Dee leaves in
        // the middle of the stage.
        Assert.True(Engine.RunUntil(() => Wire.Rpcs("DollarValueSetRPC").Any(), 5f));
        g.Leave(p);
        int sent = Wire.Rpcs("DollarValueSetRPC").Count();
        Engine.Run(3f);
        Assert.True(sent < 20);
        // Three more seconds add no value RPCs, so nothing queued for Dee is sent after she
        // leaves.
        Assert.Equal(sent, Wire.Rpcs("DollarValueSetRPC").Count());
    }

    [Fact]
    public void Host_marks_a_joiner_that_announces_the_mod()
    {
        var g = HostOnLevel();
        var p = g.Enter("Eve");
        Announce(p);
        Assert.Contains(Logged(), l => l == "Eve runs JustLateJoin (client fixes on their side)");
        // A wrong magic is not an announcement.
        var q = g.Enter("Fay");
        // A mod-channel event carries a magic string, a kind byte and a payload. With the wrong
        // magic, the same kind byte is not taken as an announcement.
        PhotonNetwork.ReceiveEvent(197, new object[] { "XXXX", (byte)64, null }, q);
        Assert.DoesNotContain(Logged(), l => l.StartsWith("Fay runs"));
    }

    [Fact]
    public void Client_announces_itself_and_each_host_message_reaches_its_handler()
    {
        var g = Game.Joining();
        var master = PhotonNetwork.MasterClient;
        // Right after joining, the client has sent an event 197 to the master client alone, whose
        // kind byte is 64.
        Assert.Contains(Wire.Events(197), r => r.Receivers == ReceiverGroup.MasterClient && ((object[])r.Content)[1] is byte k && k == 64);

        var level = g.Levels[0];
        // The host's level RPC and the local StartLevel put the client on the level whose name the
        // mod messages below carry.
        g.Rpc(master, g.Run.runManagerPUN, nameof(RunManagerPUN.UpdateLevelRPC), level.name, 1, false);
        g.StartLevel(level);
        var map = new GameObject("Map").AddComponent<Map>();
        g.Valuables.volumeSetupState = ValuableDirector.VolumeSetupState.Done;
        // Delivers a mod-channel event as if the master client had sent it, with the same
        // three-part content the host checks.
        void Send(byte kind, object payload) => PhotonNetwork.ReceiveEvent(197, new object[] { "JLJ1", kind, payload }, master);

        var other = g.Room.AddPlayer("Dead");
        var dead = g.Avatar(other, "76561190000000009");
        var room = g.Scene<RoomVolume>("Room Volume");
        room.transform.position = new Vector3(4, 0, 2);
        var sw = g.Scene<ValuablePropSwitch>("Switch");
        sw.SetupComplete = true;
        sw.ValuableParent = new GameObject("valuable"); sw.PropParent = new GameObject("prop");
        sw.ValuableParent.SetActive(true); sw.PropParent.SetActive(false);
        var broom = g.Scene<WizardBroomValuable>("Broom");
        var car = g.Scene<ItemVehicle>("Car");
        car.destructionStates = new GameObject[3];
        Engine.Step();

        // Kinds 1 to 5 go to separate handlers: an explored room position, a prop-switch state,
        // dead players' view ids, a gimmick list with sub-kind 2 and broom ids, and vehicle ids.
        // Each one is checked by its own assert at the end.
        Send(1, new object[] { level.name, new[] { 4f, 0f, 2f } });
        Send(2, new object[] { level.name, new[] { 0 }, new[] { 0 }, new byte[] { 1 }, new[] { 0f, 0f, 0f } });
        Send(3, new[] { dead.photonView.ViewID });
        Send(4, new object[] { (byte)2, level.name, new[] { broom.photonView.ViewID } });
        Send(5, new[] { car.photonView.ViewID });
        Engine.Run(2f);

        Assert.True(room.Explored);
        Assert.True(sw.PropParent.activeSelf);
        Assert.True(dead.voiceChat.mixerDead);
        Assert.True(broom.trapTriggered);
        // The car was given three destruction states; kind 5 leaves it at index 2.
        Assert.Equal(2, car.currentDestructionStateIndex);
    }
}
