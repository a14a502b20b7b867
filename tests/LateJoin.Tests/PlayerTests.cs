/*
 * Checks how a late joiner is caught up on the players already in the level: stats in chunks,
 * health, deaths, tumbles, cosmetics, held items, seats and voice. It also covers the rules for
 * rejoining, spawn placement and the hotbar. HostWith and the base class's HostOnLevel set up the
 * level and the players in it. The helpers read the wire log: Chunks and Stat give the stat
 * dictionaries sent to the joiner, Direct gives the text of messages sent to exactly that actor,
 * and At and InOrder find calls in that list and check their order.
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

// J25-J29 catch-up of the players, J41 voice repair, J42 rejoin death, J43 spawn, J44 hotbar guard.
public class PlayerTests : GameTest
{
    /// <summary>The host on a level with players who were in it from the start (none of them joining).</summary>
    static (Game, PlayerAvatar[]) HostWith(params string[] names)
    {
        var g = Game.Hosting();
        // Each avatar gets a Steam ID built from its index: the first becomes ...100 and the
        // second ...101.
        var avatars = names.Select((n, i) => g.Avatar(g.Enter(n), "7656119000000010" + i)).ToArray();
        g.StartLevel();
        // LoadingDone for each owner marks them as already in, so none of them is treated as
        // joining.
        foreach (var a in avatars) g.LoadingDone(a.photonView.Owner);
        Engine.Run(1f);
        return (g, avatars);
    }

    /// <summary>
    /// SentTo may include messages that only reach the player as part of a wider target; Chunks
    /// keeps only those addressed to the player alone.
    /// </summary>
    static List<WireRecord> To(Player p, string method) => Game.SentTo(p).Where(r => r.Method == method).ToList();

    /// <summary>The host's stats chunks sent to the joiner alone.</summary>
    static List<WireRecord> Chunks(Player p) => To(p, "ReceiveSyncData").Where(r => r.To == p).ToList();

    /// <summary>One of the host's stat dictionaries as the joiner was sent it.</summary>
    static Hashtable Stat(Player p, string key)
        => (Hashtable)Chunks(p).Select(r => (Hashtable)r.Args[0]).Single(h => h.ContainsKey(key))[key];

    /// <summary>The messages sent to this player alone, as text.</summary>
    static List<string> Direct(Player p)
        => Wire.Log.Where(r => r.TargetActors?.SequenceEqual(new[] { p.ActorNumber }) == true).Select(r => r.ToString()).ToList();

    /// <summary>Where in the messages sent to this player alone the first one that reads like call is.</summary>
    static int At(Player p, string call)
    {
        int i = Direct(p).FindIndex(r => r.Contains(call));
        Assert.True(i >= 0, call + " was not sent");
        return i;
    }

    /// <summary>Asserts that these calls reached the player alone in this order; returns where the last one is.</summary>
    static int InOrder(Player p, params string[] calls)
    {
        var at = calls.Select(c => At(p, c)).ToArray();
        Assert.True(at.SequenceEqual(at.Order()), string.Join(" < ", calls) + ": out of order");
        // Returns the last call's position, so a caller can look at the messages around it.
        return at[^1];
    }

    [Fact]
    public void Stats_reach_the_joiner_in_chunks_of_four_and_ChangeLevel_buffers_the_level_start_stats()
    {
        var g = HostOnLevel();
        // The station's last sent segment is 12, which the joiner must receive as a byte.
        g.Scene<ChargingStation>("Charging Station").lastSentSegment = 12;
        g.Stats.runStats["chargingStationChargeTotal"] = 60;
        g.Stats.itemsPurchased["Item Power Crystal"] = 2;
        var p = g.LateJoiner("Ann", 76561190000000002);
        Engine.Run(2f);
        var chunks = Chunks(p);
        // The stat dictionaries go out four per chunk: ten of them make chunks of 4, 4 and 2, and
        // only the last chunk has the final flag set.
        Assert.Equal(new[] { 4, 4, 2 }, chunks.Select(r => ((Hashtable)r.Args[0]).Count));
        Assert.Equal(new[] { false, false, true }, chunks.Select(r => (bool)r.Args[1]));
        Assert.Equal((byte)12, Assert.Single(To(p, "ChargingStationSegmentChangedRPC")).Args[0]);

        // Two level changes (the first restart over in between): only the latest level-start stats stay buffered.
        g.Run.ChangeLevel(true, false);
        Engine.Run(1f);
        // The charge is changed between the two level changes, so the buffered copy must hold the
        // later value of 80.
        g.Stats.runStats["chargingStationChargeTotal"] = 80;
        g.Run.ChangeLevel(true, false);
        var cached = Assert.Single(PhotonNetwork.RpcBuffer, r => r.Method == "ReceiveSyncData");
        // Only one buffered sync is left, and it goes to others, so joiners who arrive later get
        // it from the server.
        Assert.Equal(RpcTarget.OthersBuffered, cached.Target);
        var data = (Hashtable)cached.Args[0];
        // The buffered level-start copy holds only itemsPurchased and runStats.
        Assert.Equal(new[] { "itemsPurchased", "runStats" }, data.Keys.Cast<string>().OrderBy(k => k));
        Assert.Equal(80, ((Hashtable)data["runStats"])["chargingStationChargeTotal"]);
        Assert.True(LoggedLine("cached the level-start stats for joiners (charging station 80%, 2 crystals)"));
    }

    [Fact]
    public void Joiner_waiting_for_the_host_gets_the_stats_at_once_and_in_full_at_a_scene_switch()
    {
        var g = Game.Hosting();
        // The host has not generated the level yet, so the joiner arrives while the host is still
        // waiting.
        g.StartLevel(generate: false);
        Engine.Run(1f);
        var p = g.Enter("Ann");
        g.SceneSpawned(p);
        Engine.Run(0.5f);
        // Within half a second the early pass has sent all three chunks.
        Assert.Equal(3, Chunks(p).Count);
        // Once the host is generated, the regular pass only closes what the early one sent.
        g.Generate();
        Engine.Run(4f);
        g.Run.ChangeLevel(true, false);
        Engine.Step();
        var sent = Chunks(p);
        // After generation the regular pass sends one empty closing chunk with the final flag set,
        // and the scene switch then sends the full 4, 4, 2 set again.
        Assert.Equal(new[] { false, false, true, true, false, false, true }, sent.Select(r => (bool)r.Args[1]));
        Assert.Equal(new[] { 4, 4, 2, 0, 4, 4, 2 }, sent.Select(r => ((Hashtable)r.Args[0]).Count));
    }

    [Fact]
    public void Grab_upgrades_are_left_out_of_the_joiners_stats_and_added_once_by_command()
    {
        const string Ann = "76561190000000002", Cy = "76561190000000004";
        var g = Game.Hosting();
        // Upgrades from the run's earlier levels.
        g.Stats.playerUpgradeStrength[Ann] = g.Stats.playerUpgradeStrength["76561190000000001"] = 2;
        g.Stats.playerUpgradeStrength[Cy] = 1;
        g.Stats.playerUpgradeThrow["76561190000000001"] = 1;
        g.StartLevel();
        Engine.Run(1f);
        var p = g.LateJoiner("Ann", ulong.Parse(Ann));
        Engine.Run(5f);
        // Ann's strength row is kept out of the stats she is sent, while other players' rows stay.
        Assert.False(Stat(p, "playerUpgradeStrength").ContainsKey(Ann));
        Assert.Equal(1, Stat(p, "playerUpgradeThrow")["76561190000000001"]);
        var add = Assert.Single(To(p, "TesterUpgradeCommandRPC"));
        // The withheld level comes back once, as a command giving Ann Strength 2.
        Assert.Equal(new object[] { Ann, "Strength", 2 }, add.Args);

        // Dan arrives while Cy loads: the host syncs the stats, which carry Cy's row, so no command follows.
        var cy = g.LateJoiner("Cy", ulong.Parse(Cy), modulesReady: _ => g.Avatar(g.Enter("Dan"), "76561190000000005"));
        Engine.Run(5f);
        Assert.Contains("Cy: a stats sync carried their playerUpgradeStrength; not adding the withheld levels", Logged());
        Assert.Empty(To(cy, "TesterUpgradeCommandRPC"));

        // Off: the rows stay in the stats and no command follows.
        Boot.Set("Vanilla", "GrabUpgrades", false);
        g.Stats.playerUpgradeStrength["76561190000000003"] = 3;
        var q = g.LateJoiner("Ben", 76561190000000003);
        Engine.Run(5f);
        // With GrabUpgrades off, the row for the joiner's ID (3) stays in the stats.
        Assert.Equal(3, Stat(q, "playerUpgradeStrength")["76561190000000003"]);
        Assert.Empty(To(q, "TesterUpgradeCommandRPC"));
    }

    [Fact]
    public void Joiner_is_told_other_players_health_deaths_tumbles_and_wings()
    {
        var g = Game.Hosting();
        var b = g.Avatar(g.Enter("Bo"), "76561190000000100");
        var c = g.Avatar(g.Enter("Cy"), "76561190000000101");
        var d = g.Avatar(g.Enter("Di"), "76561190000000102");
        d.playerDeathHead.playerAvatar = null;   // Di's head never gets set up for her avatar
        g.StartLevel();
        foreach (var x in new[] { b, c, d }) g.LoadingDone(x.photonView.Owner);
        Engine.Run(1f);
        // Sent as Bo, so his health of 80 out of 100 is what the other players saw.
        g.Rpc(b.photonView.Owner, b.playerHealth, nameof(PlayerHealth.UpdateHealthRPC), 80, 100, false, false);
        // Bo is tumbling at revision 3 with pink wings shown, and these are replayed as they
        // stand.
        b.tumble.isTumbling = true; b.tumble.tumbleStateRevision = 3;
        b.upgradeTumbleWingsVisualsActive = true; b.upgradeTumbleWingsVisualsPink = true;
        g.Rpc(c.photonView.Owner, c, nameof(PlayerAvatar.PlayerDeathRPC), 0);
        g.Rpc(d.photonView.Owner, d, nameof(PlayerAvatar.PlayerDeathRPC), 0);
        var head = c.playerDeathHead;
        // Cy's head is marked triggered, seen, spectate-overridden and spectated.
        head.triggered = head.serverSeen = head.overrideSpectated = head.spectated = true;
        Engine.Run(1f);

        var p = g.LateJoiner("Ann", 76561190000000002);
        Engine.Run(3f);
        int V(Component x) => x.GetComponent<PhotonView>().ViewID;
        At(p, $"({V(b)}).UpdateHealthRPC(80, 100, False, False)");
        // Cy: spawned and killed, then her head seen, its spectate override and spectated as Cy.
        int spectated = InOrder(p, $"({V(c)}).SpawnRPC(", $"({V(c)}).PlayerDeathRPC(-1)", $"({V(head)}).SeenSetRPC(True)",
            $"({V(head)}).OverrideSpectatedRPC(True)", $"({V(head)}).SpectatedSetRPC(True)");
        // The message just before the spectated call moves ownership of Cy's view, so the head
        // call is handled as coming from its owner.
        Assert.Equal($"Ownership view {V(c)}  {V(c)}, 1 -> #{p.ActorNumber}", Direct(p)[spectated - 1]);
        // Di's death is not replayed: her voice goes to the dead mixer (modded joiners) and her avatar is parked.
        Assert.Contains(Wire.Events(197), r => r.TargetActors.SequenceEqual(new[] { p.ActorNumber })
            && ((object[])r.Content)[2] is int[] v && v.SequenceEqual(new[] { V(d) }));
        At(p, $"({V(d)}).SpawnRPC((0.00, -3000.00, 0.00)");
        Assert.DoesNotContain(Direct(p), r => r.Contains($"({V(d)}).PlayerDeathRPC"));
        // Revived: her avatar is brought back for Ann.
        d.photonView.RPC(nameof(PlayerAvatar.ReviveRPC), RpcTarget.All, false);
        // Di's revive makes a respawn at the origin the last message sent to Ann alone.
        Assert.Equal($"RPC PlayerAvatar(Clone)({V(d)}).SpawnRPC((0.00, 0.00, 0.00), (0.00, 0.00, 0.00, 1.00), False) -> #{p.ActorNumber}", Direct(p).Last());
        At(p, $"({V(b.tumble)}).TumbleSetRPC(True, False, 3)");
        At(p, $"({V(b)}).UpgradeTumbleWingsVisualsActiveRPC(True, True)");
        // Tumble refresh: every set-up tumble that is not tumbling.
        At(p, $"({V(c.tumble)}).SetupRPC({V(c)})");
        Assert.DoesNotContain(Direct(p), r => r.Contains($"({V(b.tumble)}).SetupRPC"));
    }

    [Fact]
    public void Joiner_gets_their_own_health_with_upgrades_early_and_everyone_gets_it_once_generated()
    {
        const string Ann = "76561190000000002";
        // With the tumble refresh off no SetupRPC may appear, so the health RPCs stand alone.
        Boot.Set("Vanilla", "TumbleRefresh", false);
        var (g, others) = HostWith("Bo");
        // One health upgrade raises Ann's maximum from 100 to 120, and her saved health is 50.
        g.Stats.playerUpgradeHealth[Ann] = 1;
        g.Stats.playerHealth[Ann] = 50;
        var p = g.LateJoiner("Ann", ulong.Parse(Ann));
        Engine.Run(2f);
        var health = g.Avatars[p.ActorNumber].playerHealth;
        var sent = Wire.Rpcs(nameof(PlayerHealth.UpdateHealthRPC)).Where(r => r.ViewID == health.photonView.ViewID).ToList();
        // Ann gets her own health early, then each player gets it once she is generated: to Ann,
        // to Bo, and again to Ann.
        Assert.Equal(new[] { p, others[0].photonView.Owner, p }, sent.Select(r => r.To));
        Assert.All(sent, r => Assert.Equal(new object[] { 50, 120, false, false }, r.Args));
        // The host's copy also holds 50 of 120 and is marked as set.
        Assert.Equal((50, 120, true), (health.health, health.maxHealth, health.healthSet));
        Assert.Empty(Wire.Rpcs("SetupRPC"));
    }

    [Fact]
    public void Head_cosmetics_are_rebuffered_by_the_host_and_replayed_to_a_joiner_as_their_owner()
    {
        var (g, others) = HostWith("Bo");
        var b = others[0];
        var bo = b.photonView.Owner;
        var cos = b.playerDeathHead.playerCosmetics;
        g.Rpc(bo, cos, nameof(PlayerCosmetics.SetupCosmeticsRPC), new[] { 1, 2 }, false);
        // The second setup replaces the first in the host's buffer, so only [3, 4] stays cached
        // for that view.
        g.Rpc(bo, cos, nameof(PlayerCosmetics.SetupCosmeticsRPC), new[] { 3, 4 }, false);
        g.Rpc(bo, cos, nameof(PlayerCosmetics.SetupColorsRPC), new[] { 0, 2 });
        var cached = PhotonNetwork.RpcBuffer.Where(r => r.ViewID == cos.photonView.ViewID).ToList();
        Assert.Equal(new[] { "SetupCosmeticsRPC", "SetupColorsRPC" }, cached.Select(r => r.Method));
        Assert.Equal(new[] { 3, 4 }, cached[0].Args[0]);

        var p = g.LateJoiner("Ann", 76561190000000002);
        Engine.Run(3f);
        // The window starts one message before the first cosmetics call so it takes in the
        // ownership move that comes first.
        var sent = Direct(p).Skip(At(p, "SetupCosmeticsRPC") - 1).Take(6);
        int bv = b.photonView.ViewID, cv = cos.photonView.ViewID;
        // Each cached call is wrapped: ownership of Bo's view moves to actor 1, the call is sent,
        // and ownership goes back to Bo's actor.
        Assert.Equal(new[]
        {
            $"Ownership view {bv}  {bv}, 1 -> #{p.ActorNumber}",
            $"RPC Head Cosmetics({cv}).SetupCosmeticsRPC([3,4], False) -> #{p.ActorNumber}",
            $"Ownership view {bv}  {bv}, {bo.ActorNumber} -> #{p.ActorNumber}",
            $"Ownership view {bv}  {bv}, 1 -> #{p.ActorNumber}",
            $"RPC Head Cosmetics({cv}).SetupColorsRPC([0,2]) -> #{p.ActorNumber}",
            $"Ownership view {bv}  {bv}, {bo.ActorNumber} -> #{p.ActorNumber}",
        }, sent);

        g.Leave(bo);
        // When Bo leaves, the cached calls for his head's cosmetics are dropped from the buffer.
        Assert.DoesNotContain(PhotonNetwork.RpcBuffer, r => r.ViewID == cos.photonView.ViewID);
    }

    [Fact]
    public void Joiner_is_told_what_other_players_hold_ride_aim_at_and_show()
    {
        var (g, others) = HostWith("Bo", "Cy");
        var (b, c) = (others[0], others[1]);
        int bv = b.photonView.ViewID, cv = c.photonView.ViewID;
        g.Rpc(c.photonView.Owner, c, nameof(PlayerAvatar.PlayerDeathRPC), 0);
        var item = g.Scene<ItemEquippable>("Gun");
        (item.currentState, item.inventorySpotIndex, item.ownerPlayerId) = (ItemEquippable.ItemState.Equipped, 1, bv);
        var grabber = b.gameObject.AddComponent<PhysGrabber>();
        var box = g.Scene<PhysGrabObject>("Box");
        (grabber.playerAvatar, grabber.grabbed, grabber.grabbedPhysGrabObject, grabber.grabRevision, grabber.physGrabBeamActive) = (b, true, box, 2, true);
        g.Rpc(b.photonView.Owner, box, nameof(PhysGrabObject.GrabPlayerAddRPC), bv);
        var area = g.Scene<PhysGrabObjectGrabArea>("Handle");
        area.photonView = area.GetComponent<PhotonView>();
        area.listOfAllGrabbers.Add(grabber);
        var cart = g.Scene<ItemVehicle>("Cart");
        // Bo sits in the cart's seat 0, which is replayed as the grabber being set and then the
        // mount being finished, in that order.
        cart.seats = new[] { new VehicleSeat { seatedPlayer = b } };
        var revive = g.Scene<ItemReviveItem>("Defibrillator");
        (revive.hasTarget, revive.playerTarget) = (true, c);
        b.mapToolController = g.Scene<MapToolController>("Map Tool");
        b.mapToolController.photonView.OwnerActorNr = b.photonView.OwnerActorNr;
        b.mapToolController.Active = true;
        var walkie = g.Scene<ItemWalkieTalkie>("Walkie");
        (walkie.otherWalkie, walkie.someoneInThisWalkie, walkie.inThisWalkie) = (g.Scene<ItemWalkieTalkie>("Walkie 2"), true, b);
        b.playerExpression = b.gameObject.AddComponent<PlayerExpression>();
        b.playerExpression.expressions.Add(new PlayerExpression.Expression());
        b.playerExpressions[0] = 0.5f;
        // With all extraction points done, Bo's final heal counts as state a joiner must see.
        g.Round.allExtractionPointsCompleted = true;
        g.Rpc(b.photonView.Owner, b, nameof(PlayerAvatar.FinalHealRPC));
        Engine.Step();

        // The host's own final heal goes off while Ann is in the room: not replayed.
        var p = g.LateJoiner("Ann", 76561190000000002, entered: _ => g.Me.photonView.RPC(nameof(PlayerAvatar.FinalHealRPC), RpcTarget.All));
        Engine.Run(3f);
        At(p, $"Gun({item.photonView.ViewID}).RPC_UpdateItemState({(int)ItemEquippable.ItemState.Equipped}, 1, {bv})");
        At(p, $".GrabLinkRPC({bv}, ");
        At(p, $"Box({box.photonView.ViewID}).GrabPlayerAddRPC({bv})");
        At(p, $"({bv}).PhysGrabBeamActivateRPC()");
        At(p, $"Handle({area.photonView.ViewID}).AddToGrabbersList({bv})");
        InOrder(p, $"SetSeatGrabberRPC(0, {bv})", $"FinishSeatMountRPC(0, {bv})");
        At(p, $"Defibrillator({revive.photonView.ViewID}).UpdatePlayerTargetRPC({cv})");
        At(p, "Map Tool(" + b.mapToolController.photonView.ViewID + ").SetActiveRPC(True)");
        At(p, $"Walkie({walkie.photonView.ViewID}).UpdateInThisWalkiePlayerRPC({bv})");
        At(p, $"({bv}).PlayerExpressionSetRPC(0, 0.5)");
        At(p, $"({bv}).FinalHealRPC()");
        Assert.DoesNotContain(Direct(p), r => r.Contains($"({g.Me.photonView.ViewID}).FinalHealRPC()"));
    }

    [Fact]
    public void Rejoiner_has_the_item_their_old_avatar_held_in_a_slot_dropped_beside_them()
    {
        var (g, others) = HostWith("Ann");
        var steam = others[0].steamID;
        var gun = g.Scene<ItemEquippable>("Gun");
        gun.gameObject.AddComponent<ItemAttributes>().instanceName = "Item Gun/1";
        gun.gameObject.AddComponent<PhysGrabObject>();
        (gun.currentState, gun.ownerPlayerId) = (ItemEquippable.ItemState.Held, others[0].photonView.ViewID);
        // The gun is put in inventory spot 1, which the log calls spot 2.
        g.Stats.PlayerInventoryUpdate(steam, "Item Gun/1", 1, false);
        // Ann leaves while still holding the gun, which strands it in her old slot.
        g.Leave(others[0].photonView.Owner);
        Engine.Step();

        var p = g.LateJoiner("Ann", ulong.Parse(steam));
        Engine.Run(2f);
        // One item state update is sent to her, with the host's view as the owner.
        Assert.Equal(new object[] { 3, -1, g.Me.photonView.ViewID }, Assert.Single(To(p, "RPC_UpdateItemState")).Args);
        // Her spot is cleared to -1 so the item is not put back in it.
        Assert.Equal(-1, g.Stats.playerInventorySpot2[steam]);
        // The gun is dropped about 1 m above her new avatar, within 0.3 m.
        Assert.True(Vector3.Distance(gun.transform.position, g.Avatars[p.ActorNumber].transform.position + Vector3.up) < 0.3f);
        Assert.True(LoggedLine("Ann rejoined; dropped their stranded Gun (spot 2) next to them"));
    }

    /// <summary>A late joiner's game, step by step, announcing the plug-in first when modded.</summary>
    static Player Join(Game g, string name, ulong steamId, bool modded)
    {
        // A modded joiner announces the plug-in at entry, before the catch-up checks what kind of
        // joiner it is.
        var p = g.LateJoiner(name, steamId, entered: modded ? Announce : null);
        Engine.Run(2.5f);
        return p;
    }

    [Fact]
    public void Vanilla_joiner_gets_an_earlier_joiners_voice_revived_under_a_proven_hold_or_once_joined()
    {
        var g = HostOnLevel();
        var bo = g.LateJoiner("Bo", 76561190000000100);
        g.FinishedJoining(bo);
        var b = g.Avatars[bo.ActorNumber];
        Engine.Run(1f);
        // Both calls are matched by the prefix of Bo's view, so only their presence and order are
        // checked.
        string revive = $"({b.photonView.ViewID}).ReviveRPC(False)", spawn = $"({b.photonView.ViewID}).SpawnRPC(";

        var ann = Join(g, "Ann", 76561190000000002, false);
        // Under a held loading screen the repair (revive, then spawn) reaches vanilla Ann before
        // the host's loading-completed call ends her load.
        InOrder(ann, revive, spawn, $"({g.Me.photonView.ViewID}).LoadingLevelAnimationCompletedRPC");
        Assert.True(LoggedLine("released Ann's loading screen"));

        // No hold: the repair waits for the joined stage.
        Boot.Set("Vanilla", "HoldLoadingScreen", false);
        var cy = Join(g, "Cy", 76561190000000003, false);
        // With the hold off nothing is revived for Cy until she has joined fully.
        Assert.DoesNotContain(Direct(cy), r => r.Contains(revive));
        g.FinishedJoining(cy);
        Engine.Run(1f);
        InOrder(cy, revive, spawn);
        // Bo dies right after: his death goes to Cy again.
        g.Rpc(bo, b, nameof(PlayerAvatar.PlayerDeathRPC), 2);
        // Bo's death after the repair is sent to Cy again, so her copy of him does not stay alive.
        At(cy, $"({b.photonView.ViewID}).PlayerDeathRPC(2)");

        var di = Join(g, "Di", 76561190000000004, true);
        g.FinishedJoining(di);
        Engine.Run(3f);
        // Di is modded, so no revive is sent to her.
        Assert.DoesNotContain(Direct(di), r => r.Contains("ReviveRPC"));
    }

    [Fact]
    public void Player_who_died_this_level_is_killed_again_for_everyone_on_rejoin_unless_turned_off()
    {
        var (g, others) = HostWith("Bo");
        Player Rejoin(Player old)
        {
            // The old player leaves first so the new Ann is a rejoin of the same Steam ID.
            if (old != null) g.Leave(old);
            var p = g.LateJoiner("Ann", 76561190000000002);
            g.FinishedJoining(p);
            Engine.Run(4f);
            return p;
        }
        var ann = Rejoin(null);
        g.Rpc(ann, g.Avatars[ann.ActorNumber], nameof(PlayerAvatar.PlayerDeathRPC), 0);
        Boot.Set("Spawn", "RejoinKeepsDeath", false);
        var again = Rejoin(ann);
        // With RejoinKeepsDeath off, the rejoin sends no death at all.
        Assert.Empty(Wire.Rpcs(nameof(PlayerAvatar.PlayerDeathRPC)));

        Boot.Set("Spawn", "RejoinKeepsDeath", true);
        var third = Rejoin(again);
        var a = g.Avatars[third.ActorNumber];
        var deaths = Wire.Rpcs(nameof(PlayerAvatar.PlayerDeathRPC)).ToList();
        // With it on, the death goes to Bo and to the rejoined Ann, each for her new avatar's view
        // with -1, and the host marks the avatar dead.
        Assert.Equal(new[] { others[0].photonView.Owner, third }, deaths.Select(r => r.To));
        Assert.All(deaths, r => Assert.Equal((a.photonView.ViewID, -1), (r.ViewID, (int)r.Args[0])));
        Assert.True(a.deadSet);
    }

    static T Box<T>(string name, Vector3 min, Vector3 max, string layer = "Default") where T : Component
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = (min + max) / 2f;
        go.AddComponent<BoxCollider>().size = max - min;
        // Adding a BoxCollider means T is found when T is BoxCollider; for other types T is added
        // next to it.
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    [Fact]
    public void Late_joiner_spawns_on_free_walkable_ground_beside_the_host_facing_them()
    {
        Boot.Set("Spawn", "SpawnLocation", 1);   // NearHost
        var g = HostOnLevel();
        g.Level.transform.position = new Vector3(0, 0, -8);   // the truck
        // The first PlayerSpawn with only the host present places the host, so later spawns can be
        // checked for moving him.
        g.Level.PlayerSpawn();
        g.Me.transform.position = g.Me.LastNavmeshPosition = Vector3.zero;
        // A floor with a plank in it straight ahead of the host, a wall just in front of him, a room around.
        Box<BoxCollider>("Floor W", new Vector3(-6, -1, -10), new Vector3(-0.4f, 0, 6));
        Box<BoxCollider>("Floor E", new Vector3(0.4f, -1, -10), new Vector3(6, 0, 6));
        Box<BoxCollider>("Floor S", new Vector3(-0.4f, -1, -10), new Vector3(0.4f, 0, 1));
        Box<BoxCollider>("Floor N", new Vector3(-0.4f, -1, 2), new Vector3(0.4f, 0, 6));
        var plank = Box<BoxCollider>("Plank", new Vector3(-0.4f, -1, 1), new Vector3(0.4f, 0, 2));
        var wall = Box<BoxCollider>("Wall", new Vector3(-0.3f, 0, 0.7f), new Vector3(0.3f, 3, 0.8f));
        var room = Box<RoomVolume>("Room", new Vector3(-6, 0, -10), new Vector3(6, 3, 6), "RoomVolume");
        // The navmesh covers x from -6 to 6 and z from -10 to 6 around the host.
        UnityEngine.AI.NavMesh.AddWalkable(new Bounds(new Vector3(0, 0, -2), new Vector3(12, 0.1f, 16)));
        int n = 0;
        PlayerAvatar Arrive(string name)
        {
            var p = g.Enter(name);
            g.SceneSpawned(p);
            var a = g.Avatar(p, "7656119000000020" + n++);
            Engine.Step();
            // PlayerSpawn runs again for each arrival; the check near the end shows it keeps those
            // who have already spawned where they are.
            g.Level.PlayerSpawn();
            return a;
        }
        // The first spot is behind the wall, then over a drop: the next one, 30 degrees to the left, is taken.
        var beside = new Vector3(-0.75f, 0.05f, 1.299f);
        var ann = Arrive("Ann");
        Assert.True(Vector3.Distance(beside, ann.transform.position) < 0.01f);
        // The joiner faces back toward the host, along (0.75, 0, -1.299).
        Assert.True(Quaternion.Angle(ann.transform.rotation, Quaternion.LookRotation(new Vector3(0.75f, 0, -1.299f))) < 0.5f);
        Assert.True(LoggedLine("spawning late joiner Ann next to the host"));
        Object.Destroy(wall.gameObject);
        // With the wall gone and the plank disabled, the spot straight ahead is over the gap, so
        // the same spot to the left is chosen.
        plank.enabled = false;
        Assert.True(Vector3.Distance(beside, Arrive("Bo").transform.position) < 0.01f);

        // No spot outside the extraction room: the level spawn.
        room.Extraction = true;
        Assert.Equal(new Vector3(0, 0, -8), Arrive("Cy").transform.position);
        Assert.True(LoggedLine("no safe spot next to the host for Cy; using the level spawn point"));
        room.Extraction = false;
        // In truck mode the level spawn point is always used.
        Boot.Set("Spawn", "SpawnLocation", 0);   // Truck
        Assert.Equal(new Vector3(0, 0, -8), Arrive("Di").transform.position);
        // Every PlayerSpawn kept those who had spawned in place.
        Assert.True(g.Me.transform.position == Vector3.zero && Vector3.Distance(beside, ann.transform.position) < 0.01f);
        // Ann's game tries to move her itself: the spawn watch notes that only the host may.
        g.Rpc(ann.photonView.Owner, ann, nameof(PlayerAvatar.SpawnRPC), new Vector3(0, 0, 20), Quaternion.identity, false);
        // From Ann at (-0.75, 0.05, 1.299) to (0, 0, 20) is about sqrt(0.56 + 349.7), which is
        // 18.7 m.
        Assert.True(LoggedLine($"spawn watch: Ann ({ann.photonView.OwnerActorNr}) sent a SpawnRPC to move Ann 18.7 m; the game ignores it"));
    }

    [Fact]
    public void Vanilla_joiner_asking_to_fill_a_full_slot_gets_their_items_back_and_no_answers_until_a_slot_works()
    {
        var g = HostOnLevel();
        var ann = g.LateJoiner("Ann", 76561190000000002);
        g.FinishedJoining(ann);
        int grabber = g.Avatars[ann.ActorNumber].gameObject.AddComponent<PhysGrabber>().photonView.ViewID;
        var items = Enumerable.Range(1, 3).Select(i => g.Scene<ItemEquippable>("Item " + i)).ToArray();
        bool Answered(int item, int slot)
        {
            // Returns whether any item state update went out within 2 s of Ann's equip request.
            int before = Wire.Log.Count;
            g.Rpc(ann, items[item], nameof(ItemEquippable.RPC_RequestEquip), slot, grabber);
            Engine.Run(2f);
            return Wire.Log.Skip(before).Any(r => r.Method == nameof(ItemEquippable.RPC_UpdateItemState));
        }
        Assert.True(Answered(0, 0));
        // Slot 0 is full, so the request gets no answer, and she is sent an unequip so the item
        // goes back to her.
        Assert.False(Answered(1, 0));
        Assert.Equal(new object[] { grabber }, Assert.Single(To(ann, "RPC_StartUnequip")).Args);
        // The log counts slots from 1, so slot index 0 is reported as slot 1.
        Assert.True(LoggedLine("hotbar: Ann asked to store an item in slot 1, which already holds one of theirs"));
        // After the refused request, even a request for the free slot is not answered.
        Assert.False(Answered(2, 1));

        g.Rpc(ann, items[0], nameof(ItemEquippable.RPC_StartUnequip), grabber);
        // Once Ann unequips the first item herself, her next request is answered again.
        Assert.True(Answered(2, 1));
    }
}
