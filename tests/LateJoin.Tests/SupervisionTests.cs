/*
 * Drives a simulated hosted game on a stepped clock to check how the host supervises players who
 * join mid-level. Each test sets config through Boot.Set before building the game, then advances
 * time with Engine.Run or Engine.Step. It judges the outcome from log lines, the fake network's
 * kicked list and the recorded RPC traffic. Together the cases cover stuck-joiner timeouts and
 * kicks, the grace for a joiner holding level setup, release and resend of loading-done RPCs,
 * enemy vision, ready barriers, and the death, truck and arena checks.
 */
using System.Linq;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J16-J23: joiner supervision on the host.
public class SupervisionTests : GameTest
{
    /// <summary>
    /// Reads the fake network's kicked collection, so a kick made by any path counts.
    /// </summary>
    static bool Kicked(Game g, Player p) => g.Network.kicked.Contains(p);

    [Fact]
    public void Stuck_joiner_is_excluded_and_kicked_as_configured()
    {
        // With a 2 s limit, Bob (at ModulesReady) is flagged at 2 s and Ann at 4 s. After 3.5 s
        // only Bob appears; after 4.5 s Ann does too, and only Ann, who never built the level, is
        // kicked.
        Boot.Set("Advanced", "GeneratedTimeoutSeconds", 2f);
        var g = HostOnLevel();
        var ann = g.Enter("Ann");
        g.SceneSpawned(ann);
        var bob = g.Enter("Bob");
        g.SceneSpawned(bob);
        g.ModulesReady(bob);
        Engine.Run(3.5f);
        // Bob built the level: excluded only. Ann, in the building phase, has twice the time.
        Assert.Contains("Bob stuck in ModulesReady for 2s; no longer waiting for them", Logged());
        Assert.DoesNotContain(Logged(), l => l.StartsWith("Ann stuck"));
        Engine.Run(1f);
        Assert.Contains("Ann stuck in InScene for 4s; no longer waiting for them", Logged());
        Assert.True(Kicked(g, ann));
        Assert.False(Kicked(g, bob));

        // Once the action is Kick, reaching ModulesReady no longer protects anyone: Cal is kicked
        // 2.5 s in.
        Boot.Set("Advanced", "TimeoutAction", 1); // Kick
        var cal = g.Enter("Cal");
        g.SceneSpawned(cal);
        g.ModulesReady(cal);
        Engine.Run(2.5f);
        Assert.True(Kicked(g, cal));
        Assert.Contains(Logged(), l => l.StartsWith("kicking Cal (4): stuck in ModulesReady"));
    }

    [Fact]
    public void Timed_out_joiner_who_never_built_the_level_is_kicked_at_level_change()
    {
        Boot.Set("Advanced", "InSceneTimeoutSeconds", 1f);
        var g = Game.Hosting();
        // Dee enters before generation. Two seconds pass with no timeout logged, yet right after
        // Generate one step logs her as stuck in Entered. She is only kicked when the level
        // changes.
        g.StartLevel(generate: false);
        var dee = g.Enter("Dee");
        g.SceneSpawned(dee);
        Engine.Run(2f);
        Assert.DoesNotContain(Logged(), l => l.StartsWith("Dee stuck"));
        g.Generate();
        Engine.Step();
        Assert.Contains(Logged(), l => l.StartsWith("Dee stuck in Entered"));
        Assert.False(Kicked(g, dee));
        g.Run.ChangeLevel(true, false);
        Assert.True(Kicked(g, dee));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void Joiner_who_alone_holds_the_level_setup_is_kicked_after_the_clamped_grace(bool kick, bool alone)
    {
        Boot.Set("Join", "KickBlockingJoiner", kick);
        // The configured 100 s grace is clamped. Ann is still present 11.5 s after Bob reports his
        // modules and is gone at 12.5 s, matching the logged 12 s.
        Boot.Set("Join", "BlockingGraceSeconds", 100f);
        var g = Game.Hosting();
        var bob = g.Enter("Bob");
        Engine.Step();
        g.StartLevel(generate: false);
        var ann = g.Enter("Ann");
        // Unless Ann is alone, Cal, as slow as she is, holds the setup too: neither is kicked.
        var cal = alone ? null : g.Enter("Cal");
        g.Generate();
        Engine.Run(30f);
        // Bob reports his modules 30 s into the level and waits for Ann from then on, as the host does.
        g.ModulesReady(bob);
        Engine.Run(11.5f);
        Assert.False(Kicked(g, ann));
        Engine.Run(1f);
        Assert.Equal(kick && alone, Kicked(g, ann));
        Assert.Equal(kick && alone, LoggedLine("held 1 other player(s)' level setup for 12s"));
        // With cal null this check is trivially false; otherwise neither slow joiner may be
        // kicked.
        Assert.False(cal != null && Kicked(g, cal));
    }

    [Fact]
    public void Loading_joiner_alone_holding_the_level_start_is_marked_done_and_released_to_the_others_as_owner()
    {
        var g = Game.Hosting();
        var bob = g.Enter("Bob");
        g.Avatar(bob, "76561190000000003");
        Engine.Step();
        g.StartLevel(generate: false);
        var ann = g.Enter("Ann");
        var annAvatar = g.Avatar(ann, "76561190000000002");
        g.Generate();
        // Bob, who is not joining late, still loads too: nobody is released.
        Engine.Run(7f);
        Assert.False(annAvatar.levelAnimationCompleted);
        g.LoadingDone(bob);
        Engine.Run(5.5f);
        Assert.False(annAvatar.levelAnimationCompleted);
        Assert.Equal(GameDirector.gameState.Start, g.Director.currentState);
        Engine.Run(1f);
        Assert.True(annAvatar.levelAnimationCompleted);
        // Everyone has loaded: the level starts.
        Assert.Equal((GameDirector.gameState.Main, true), (g.Director.currentState, g.Loading.levelAnimationCompleted));
        int view = annAvatar.photonView.ViewID;
        // Bob must receive exactly these three messages for Ann's view, spawn RPCs aside and in
        // this order: the loading-completed RPC sits between two ownership changes.
        Assert.Equal(new[]
        {
            $"Ownership view {view}  {view}, 1 -> #2",
            $"RPC PlayerAvatar(Clone)({view}).LoadingLevelAnimationCompletedRPC() -> #2",
            $"Ownership view {view}  {view}, 3 -> #2",
        }, Wire.To(bob.ActorNumber).Where(r => r.ViewID == view && r.Method != "SpawnRPC").Select(r => r.ToString()));
    }

    [Fact]
    public void Joiner_still_loading_after_its_loading_done_gets_the_others_loading_done_again_at_most_twice()
    {
        var g = Game.Hosting();
        var bob = g.Enter("Bob");
        g.Avatar(bob, "76561190000000003");
        Engine.Step();
        g.StartLevel();
        g.LoadingDone(bob);
        Engine.Run(1f);
        var ann = g.LateJoiner("Ann", 76561190000000002);
        // Counts loading-completed RPCs sent to Ann. Each resend adds 2, one per other player
        // (host and Bob). The resends come about 6 s and 16 s after the baseline, and nothing
        // follows in the next 20 s.
        int Sent() => Wire.To(ann.ActorNumber).Count(r => r.Method == "LoadingLevelAnimationCompletedRPC");
        Engine.Run(1f);
        int first = Sent();
        Engine.Run(4f);
        Assert.Equal(first, Sent());
        Engine.Run(1f);
        Assert.Equal(first + 2, Sent());
        Engine.Run(9f);
        Assert.Equal(first + 2, Sent());
        Engine.Run(1f);
        Assert.Equal(first + 4, Sent());
        Engine.Run(20f);
        Assert.Equal(first + 4, Sent());
    }

    [Theory]
    [InlineData(true, 10f, "catch-up done")]
    [InlineData(true, 1f, "deadline")]
    [InlineData(false, 10f, null)]
    public void Hold_keeps_the_hosts_loading_done_until_the_catch_up_is_done_or_the_deadline(bool hold, float max, string reason)
    {
        Boot.Set("Vanilla", "HoldLoadingScreen", hold);
        Boot.Set("Vanilla", "HoldMaxSeconds", max);
        var g = Game.Hosting();
        var bob = g.Enter("Bob");
        var dead = g.Avatar(bob, "76561190000000003");
        Engine.Step();
        g.StartLevel();
        g.LoadingDone(bob);
        // Marking Bob dead gives the hold something to catch up on. When holding, the host's own
        // loading-done reaches Ann in a later frame than Bob's; the reason is "deadline" when the
        // 1 s cap runs out first.
        dead.deadSet = dead.isDisabled = true;
        Engine.Run(1f);
        var ann = g.LateJoiner("Ann", 76561190000000002);
        Engine.Run(3f);
        var sent = Game.SentTo(ann).Where(r => r.Method == "LoadingLevelAnimationCompletedRPC").ToList();
        var bobs = sent.First(r => r.ViewID == dead.photonView.ViewID);
        var host = sent.First(r => r.ViewID == g.Me.photonView.ViewID);
        Assert.Equal(hold, host.Frame > bobs.Frame);
        Assert.Equal(hold, LoggedLine("holding Ann's loading screen for possible catch-up (dead players)"));
        // When hold is off, reason is null and no release line may appear at all.
        Assert.Equal(hold, Logged().Any(l => l.StartsWith("released Ann's loading screen after") && l.EndsWith(": " + reason)));
    }

    [Fact]
    public void Enemies_ignore_a_loading_joiner_until_it_finished_joining_or_left()
    {
        var g = HostOnLevel();
        var ann = g.LateJoiner("Ann", 76561190000000002);
        var bob = g.LateJoiner("Bob", 76561190000000003);
        // hidden is the live list, so later asserts see its updates. Bob's id goes within 1 s of
        // leaving, while Ann's stays for more than 1 s after she finishes and is cleared within 5
        // s.
        var hidden = g.Enemies.debugNoVision;
        Assert.Equal(new[] { "76561190000000002", "76561190000000003" }, hidden);
        g.FinishedJoining(ann);
        g.Leave(bob);
        Engine.Run(1f);
        Assert.Equal(new[] { "76561190000000002" }, hidden);
        Engine.Run(4f);
        Assert.Empty(hidden);
    }

    [Fact]
    public void Ready_barriers_do_not_wait_for_pending_joiners_only()
    {
        var g = Game.Hosting();
        var bob = g.Enter("Bob");
        Engine.Step();
        g.StartLevel();
        var reload = g.Scene<ReloadScene>("Reload Scene");
        g.Enter("Ann");
        Engine.Step();
        g.ReloadReady(bob);
        g.SceneSpawned(bob);
        g.ModulesReady(bob);
        g.AvatarSpawned(bob);
        Engine.Step();
        // Ann is only pending, so all four barriers pass on Bob's readiness alone.
        Assert.True(reload.AllPlayersReady());
        Assert.True(g.Network.PlayerAvatarsReady());
        Assert.True(g.Level.PlayersReadyCheck(g.Level.ModulesReadyPlayerList));
        Assert.True(g.Level.PlayerSpawnReadyCheck());
        Assert.True(LoggedLine("Avatar spawn check: not waiting") && LoggedLine("Player spawn ready check: not waiting"));
        // This barrier does not pass until Bob, a real player, sends his own RPC.
        Assert.False(g.Valuables.SetupPlayersReady(g.Valuables.volumesAndSwitchReadyPlayers));
        g.Rpc(bob, g.Valuables, nameof(ValuableDirector.VolumesAndSwitchReadyRPC));
        Assert.True(g.Valuables.SetupPlayersReady(g.Valuables.volumesAndSwitchReadyPlayers));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Outcome_checks_ignore_pending_joiners(bool truckAndArena)
    {
        Boot.Set("Advanced", "IgnorePendingInArenaAndTruck", truckAndArena);
        var g = Game.Hosting();
        var bob = g.Avatar(g.Enter("Bob"), "76561190000000003");
        Engine.Step();
        g.StartLevel();
        g.LoadingDone(bob.photonView.Owner);
        Engine.Step();
        g.Avatar(g.Enter("Ann"), "76561190000000002");
        Engine.Step();
        // Ann is pending, so with the host and Bob disabled everyone counts as dead, whatever the
        // setting.
        g.Me.isDisabled = bob.isDisabled = true;
        Engine.Step();
        Assert.True(g.Run.allPlayersDead);

        g.Me.isDisabled = bob.isDisabled = false;
        g.Me.RoomVolumeCheck.inTruck = bob.RoomVolumeCheck.inTruck = true;
        var screen = g.Scene<TruckScreenText>("Truck Screen");
        screen.selfDestructingPlayers = true;
        screen.PlayerSelfDestruction();
        Assert.Equal(truckAndArena, screen.departed);
        Assert.Equal(truckAndArena, SemiFunc.PlayersAllInTruck());

        g.Run.levelCurrent = g.Arena;
        var arena = g.Scene<Arena>("Arena");
        var race = g.Scene<ArenaRace>("Arena Race");
        // Three players are counted, Ann included. With the flag on she is ignored and the host is
        // both winner and last alive. With it off there is no winner, and the all-dead check stays
        // false.
        race.numberOfPlayers = 3;
        bob.isDisabled = true;
        arena.CrownLogic();
        race.PlayerAliveCheck();
        Assert.Equal(truckAndArena ? g.Me : null, arena.winnerPlayer);
        Assert.Equal(truckAndArena ? g.Me : null, race.lastAlive);
        g.Me.isDisabled = true;
        race.AllPlayersDeadCheck();
        Assert.Equal(truckAndArena, race.allDead);
    }

    [Fact]
    public void New_avatar_is_spawned_during_generation_and_released_to_the_other_joiners_once_loaded()
    {
        var g = Game.Hosting();
        g.StartLevel(generate: false);
        // Cal enters after players spawn but before generation is applied, and the next step
        // spawns his avatar.
        g.Level.PlayerSpawn();
        var cal = g.Enter("Cal");
        var avatar = g.Avatar(cal, "76561190000000004");
        Engine.Step();
        Assert.True(avatar.spawned);
        Assert.Contains("Cal's avatar arrived during generation; spawning it", Logged());

        g.Level.GenerateDoneApply();
        var ann = g.Enter("Ann");
        g.SceneSpawned(ann);
        Engine.Run(1f);
        // Cal's avatar is released to Ann only after Cal finishes loading, and only once within 3
        // s.
        int Released() => Game.SentTo(ann).Count(r => r.ViewID == avatar.photonView.ViewID && r.Method == "LoadingLevelAnimationCompletedRPC");
        Assert.Equal(0, Released());
        g.LoadingDone(cal);
        Engine.Run(3f);
        Assert.Equal(1, Released());
    }
}
