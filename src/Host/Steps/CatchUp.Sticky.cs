/*
 * Builds host-only catch-up actions that resend the lasting state of items, valuables, world
 * gimmicks, ladder and tray indices, and the charging station to one late-joining player through
 * RPCs aimed at that player. Each step's Build scans the scene when it is enumerated and yields
 * deferred actions. Each action checks again, at send time, that the object is still live and its
 * state still qualifies, so a change made between building and sending is not replayed stale.
 * Harmony postfixes record when the host itself broadcast certain RPCs into StickyUtil's per-level
 * table, and SeenLive compares those times against the join entry to skip replays the joiner
 * already received. The sequence step spaces its sends by yielding null entries while it waits, so
 * whatever consumes these sequences has to tolerate null actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// Generated for the late player: item, valuable, and world state that the join placement bundle
/// cannot carry. Every query is a scene-wide scan of host objects.
internal static class StickyUtil
{
    /// (instance id, key) -> broadcast time, filled by the record patches below. Cleared per level.
    static readonly Dictionary<(int Id, string Key), float> Broadcast = new();

    /// <summary>
    /// Clearing on every NewLevel stops broadcast times from one level carrying into the next. The
    /// subscription is made the first time StickyUtil is touched.
    /// </summary>
    static StickyUtil() => JoinTracker.NewLevel += Broadcast.Clear;

    /// <summary>
    /// Inactive objects are skipped and no sort is requested, so the steps below send in no fixed
    /// order.
    /// </summary>
    internal static T[] All<T>() where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    internal static T[] AllIncludingInactive<T>() where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);

    /// <summary>
    /// The null test uses Unity's overloaded equality, so a destroyed component counts as not live.
    /// activeInHierarchy also requires every parent to be active.
    /// </summary>
    internal static bool Live(Component c) => c != null && c.gameObject.activeInHierarchy;

    /// Object active AND, when it sits under an EnemyParent, that parent's spawned flag.
    internal static bool EnemyLive(Component c)
    {
        if (!Live(c)) return false;
        // GetComponentInParent checks the object itself and then its ancestors. An active object
        // with no EnemyParent above it counts as live.
        var parent = c.GetComponentInParent<EnemyParent>();
        return parent == null || parent.Spawned;
    }

    internal static void MarkBroadcast(Component c, string key)
    {
        // Keyed by instance id plus key, so a later broadcast overwrites the earlier time and only
        // the most recent one is kept. A null component records nothing.
        if (c != null) Broadcast[(c.GetInstanceID(), key)] = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Returns false when no broadcast was recorded, so that state is replayed. Otherwise
    /// JoinTracker.SeenLive decides whether the recorded time counts as already seen by this entry.
    /// </summary>
    internal static bool SeenLive(JoinEntry e, Component c, string key) =>
        c != null && Broadcast.TryGetValue((c.GetInstanceID(), key), out var t) && JoinTracker.SeenLive(e, t);
}

/// Records when the host broadcast UsedRPC, so catch-up skips packs the joiner already saw used.
[HarmonyPatch(typeof(ItemHealthPack), nameof(ItemHealthPack.UsedRPC))]
internal static class StickyHealthPackUsedRecord
{
    /// <summary>
    /// The postfix runs after UsedRPC and records only on the host, the only side that reads the
    /// table. HarmonyWrapSafe keeps an exception here from escaping into the game's RPC.
    /// </summary>
    [HarmonyPostfix, HarmonyWrapSafe]
    static void Postfix(ItemHealthPack __instance) { if (Net.IsHost) StickyUtil.MarkBroadcast(__instance, "used"); }
}

/// Records when the host broadcast the small-to-big transform.
[HarmonyPatch(typeof(EnemyElsa), nameof(EnemyElsa.TransformSmallToBigRPC))]
internal static class StickyElsaBigRecord
{
    /// <summary>
    /// Stores the host's broadcast time under the key "big" for lookups through SeenLive.
    /// </summary>
    [HarmonyPostfix, HarmonyWrapSafe]
    static void Postfix(EnemyElsa __instance) { if (Net.IsHost) StickyUtil.MarkBroadcast(__instance, "big"); }
}

/// Records when the host broadcast SetHeadRPC.
[HarmonyPatch(typeof(EnemyBang), nameof(EnemyBang.SetHeadRPC))]
internal static class StickyBangHeadRecord
{
    /// <summary>
    /// Stores the host's broadcast time under the key "head" for lookups through SeenLive.
    /// </summary>
    [HarmonyPostfix, HarmonyWrapSafe]
    static void Postfix(EnemyBang __instance) { if (Net.IsHost) StickyUtil.MarkBroadcast(__instance, "head"); }
}

/// Static committed item state. ItemDrone's magnet is replayed as MagnetActiveToggleRPC(true)
/// followed by NewRayHitPointRPC.
internal sealed class StickyItemsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 700;
    public string Name => "Sticky.Items";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        // On a client the sequence is empty, so the step contributes nothing.
        if (!Net.IsHost) yield break;

        foreach (var l in StickyUtil.All<ItemLadder>())
        {
            if (l == null) continue;
            // The state is captured at build time, and the action resends only that same state. A
            // ladder that has since changed state sends nothing.
            var s = l.currentState;
            if (s != ItemLadder.States.Extend && s != ItemLadder.States.Retract) continue;
            yield return () => { if (StickyUtil.Live(l) && l.currentState == s)
                Net.Rpc(l, nameof(ItemLadder.StateChangeRPC), e.Player, new object[] { s }); };
        }

        foreach (var d in StickyUtil.All<ItemDrone>())
        {
            if (d == null) continue;
            var s = d.currentState;
            // Only Inactive, Idle and Recharging drones are replayed. Inactive sends just the
            // state, while the other two also get the magnet replay.
            if (s != ItemDrone.State.Inactive && s != ItemDrone.State.Idle && s != ItemDrone.State.Recharging) continue;
            yield return () => { if (StickyUtil.Live(d) && d.currentState == s)
                Net.Rpc(d, nameof(ItemDrone.StateSetRPC), e.Player, new object[] { (int)s }); };
            // An Inactive drone has no magnet to restore, so only the state action is queued for
            // it.
            if (s == ItemDrone.State.Inactive) continue;
            // Queued ahead of DroneTarget, so the joiner's drone has its magnet on before it
            // receives the hit point.
            yield return () => { if (StickyUtil.Live(d) && d.magnetActive)
                Net.Rpc(d, nameof(ItemDrone.MagnetActiveToggleRPC), e.Player, new object[] { true }); };
            yield return () => DroneTarget(d, e);
        }

        foreach (var c in StickyUtil.All<ItemCartCannonMain>())
        {
            // Any non-Idle cannon state is replayed as StateSetRPC with the value 1, whichever
            // non-Idle state it actually holds.
            if (c == null || c.stateCurrent == ItemCartCannonMain.state.Idle) continue;
            yield return () => { if (StickyUtil.Live(c) && c.stateCurrent != ItemCartCannonMain.state.Idle)
                Net.Rpc(c, nameof(ItemCartCannonMain.StateSetRPC), e.Player, new object[] { 1 }); };
        }

        foreach (var t in StickyUtil.All<ItemToggle>())
        {
            // Only disabled toggles are replayed, always as a disable.
            if (t == null || !t.disabled) continue;
            yield return () => { if (StickyUtil.Live(t) && t.disabled)
                Net.Rpc(t, nameof(ItemToggle.ToggleDisableRPC), e.Player, new object[] { true }); };
        }

        foreach (var h in StickyUtil.All<ItemHealthPack>())
        {
            // A pack the joiner already saw used is skipped. The send-time check repeats this
            // because the postfix may record a UsedRPC broadcast after the step was built.
            if (h == null || !h.used || StickyUtil.SeenLive(e, h, "used")) continue;
            yield return () => { if (StickyUtil.Live(h) && h.used && !StickyUtil.SeenLive(e, h, "used"))
                Net.Rpc(h, nameof(ItemHealthPack.UsedRPC), e.Player); };
        }

        foreach (var cart in StickyUtil.All<PhysGrabCart>())
        {
            if (cart == null) continue;
            // Every live cart is sent its current state, read at send time, with no filtering by
            // state.
            yield return () => { if (StickyUtil.Live(cart))
                Net.Rpc(cart, nameof(PhysGrabCart.StateSwitchRPC), e.Player, new object[] { cart.currentState }); };
        }

        foreach (var d in StickyUtil.All<PhysGrabObjectImpactDetector>())
        {
            // Only detectors marked in-cart are replayed.
            if (d == null || !d.inCart) continue;
            yield return () => { if (StickyUtil.Live(d) && d.inCart)
                Net.Rpc(d, nameof(PhysGrabObjectImpactDetector.InCartRPC), e.Player, new object[] { true }); };
        }

        foreach (var g in StickyUtil.All<ItemGrenade>())
        {
            if (g == null || !g.isActive) continue;
            // At send time the grenade must also be unequipped. If itemEquippable is null, nothing
            // is sent.
            yield return () => { if (StickyUtil.Live(g) && g.isActive && g.itemEquippable != null && !g.itemEquippable.isEquipped)
                Net.Rpc(g, nameof(ItemGrenade.TickStartRPC), e.Player); };
        }

        foreach (var m in StickyUtil.All<ItemMelee>())
        {
            if (m == null) continue;
            var s = m.currentState;
            // Break gets its own RPC. Every other non-Ready state collapses to StateSetRPC with 1,
            // and its action re-checks the state at send time.
            if (s == ItemMelee.State.Ready) continue;
            if (s == ItemMelee.State.Break) yield return () => { if (StickyUtil.Live(m) && m.currentState == ItemMelee.State.Break)
                Net.Rpc(m, nameof(ItemMelee.MeleeBreakRPC), e.Player); };
            else yield return () => { if (StickyUtil.Live(m) && m.currentState != ItemMelee.State.Ready && m.currentState != ItemMelee.State.Break)
                Net.Rpc(m, nameof(ItemMelee.StateSetRPC), e.Player, new object[] { 1 }); };
        }
    }

    /// Replays the magnet hit point in world space with the target's view id and collider id.
    static void DroneTarget(ItemDrone d, JoinEntry e)
    {
        // Runs at send time, so it bails when the magnet has been switched off or the target has
        // gone since the step was built.
        if (!StickyUtil.Live(d) || !d.magnetActive || d.magnetTarget == null) return;
        if (d.currentState != ItemDrone.State.Idle && d.currentState != ItemDrone.State.Recharging) return;
        // rayHitPosition is treated as local to magnetTarget and converted to world space. For
        // example, a target at (10,0,0) with no rotation or scale and a local point of (0,1,0)
        // gives (10,1,0).
        var p = d.magnetTarget.TransformPoint(d.rayHitPosition);
        if (d.targetIsPlayer)
        {
            var a = d.playerAvatarTarget;
            if (a == null || a.photonView == null) return;
            // A player target is sent with its avatar's view id and -1 in the collider slot.
            Net.Rpc(d, nameof(ItemDrone.NewRayHitPointRPC), e.Player, new object[] { p, a.photonView.ViewID, -1 });
        }
        else
        {
            var grab = d.magnetTargetPhysGrabObject;
            // The collider component is looked up on the magnet target transform itself, not on
            // its parents.
            var col = d.magnetTarget.GetComponent<PhysGrabObjectCollider>();
            if (grab == null || grab.photonView == null || col == null) return;
            if (grab.FindColliderFromID(col.colliderID) != d.magnetTarget) return;   // collider id no longer resolves to the target
            Net.Rpc(d, nameof(ItemDrone.NewRayHitPointRPC), e.Player, new object[] { p, grab.photonView.ViewID, col.colliderID });
        }
    }
}

/// Static committed valuable state.
internal sealed class StickyValuablesStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 710;
    public string Name => "Sticky.Valuables";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        foreach (var v in StickyUtil.All<FireExtinguisherValuable>())
        {
            // Only Sprayed is replayed, and it is passed as the enum value.
            if (v == null || v.currentState != FireExtinguisherValuable.States.Sprayed) continue;
            yield return () => { if (StickyUtil.Live(v) && v.currentState == FireExtinguisherValuable.States.Sprayed)
                Net.Rpc(v, nameof(FireExtinguisherValuable.SetStateRPC), e.Player, new object[] { FireExtinguisherValuable.States.Sprayed }); };
        }

        foreach (var v in StickyUtil.All<FlamethrowerValuable>())
        {
            if (v == null || v.currentState != FlamethrowerValuable.States.Sprayed) continue;
            yield return () => { if (StickyUtil.Live(v) && v.currentState == FlamethrowerValuable.States.Sprayed)
                Net.Rpc(v, nameof(FlamethrowerValuable.SetStateRPC), e.Player, new object[] { FlamethrowerValuable.States.Sprayed }); };
        }

        foreach (var egg in StickyUtil.All<ValuableEgg>())
        {
            if (egg == null) continue;
            var s = egg.currentState;
            // Only the SitRustle, Crack and UnCrack egg states are replayed, and each action sends
            // the state captured at build time.
            if (s != ValuableEgg.EggState.SitRustle && s != ValuableEgg.EggState.Crack && s != ValuableEgg.EggState.UnCrack) continue;
            yield return () => { if (StickyUtil.Live(egg) && egg.currentState == s)
                Net.Rpc(egg, nameof(ValuableEgg.SetStateRPC), e.Player, new object[] { s }); };
        }

        foreach (var cage in StickyUtil.All<ValuableDesertBirdCage>())
        {
            if (cage == null || cage.stateCurrent != ValuableDesertBirdCage.State.Free) continue;
            yield return () => { if (StickyUtil.Live(cage) && cage.stateCurrent == ValuableDesertBirdCage.State.Free)
                Net.Rpc(cage, nameof(ValuableDesertBirdCage.StateSetRPC), e.Player, new object[] { ValuableDesertBirdCage.State.Free }); };
        }

        foreach (var cart in StickyUtil.All<ValuableDesertGolfcart>())
        {
            if (cart == null || cart.currentState != ValuableDesertGolfcart.State.Drive) continue;
            // The golf cart and snow bike pass their state as an int, while the extinguisher, egg
            // and cage pass the enum value.
            yield return () => { if (StickyUtil.Live(cart) && cart.currentState == ValuableDesertGolfcart.State.Drive)
                Net.Rpc(cart, nameof(ValuableDesertGolfcart.SetStateRPC), e.Player, new object[] { (int)ValuableDesertGolfcart.State.Drive }); };
        }

        foreach (var bike in StickyUtil.All<ValuableArcticSnowBike>())
        {
            if (bike == null || bike.currentState != ValuableArcticSnowBike.State.Drive) continue;
            yield return () => { if (StickyUtil.Live(bike) && bike.currentState == ValuableArcticSnowBike.State.Drive)
                Net.Rpc(bike, nameof(ValuableArcticSnowBike.SetStateRPC), e.Player, new object[] { (int)ValuableArcticSnowBike.State.Drive }); };
        }

        foreach (var v in StickyUtil.All<ValuableCar>())
        {
            if (v == null || v.currentState == ValuableCar.State.Idle) continue;
            // The car, horse and plane resend whatever non-Idle state they hold at send time,
            // which may differ from the state seen at build time.
            yield return () => { if (StickyUtil.Live(v) && v.currentState != ValuableCar.State.Idle)
                Net.Rpc(v, nameof(ValuableCar.UpdateStateRPC), e.Player, new object[] { v.currentState }); };
        }

        foreach (var v in StickyUtil.All<ValuableHorseOnWheels>())
        {
            if (v == null || v.currentState == ValuableHorseOnWheels.State.Idle) continue;
            yield return () => { if (StickyUtil.Live(v) && v.currentState != ValuableHorseOnWheels.State.Idle)
                Net.Rpc(v, nameof(ValuableHorseOnWheels.UpdateStateRPC), e.Player, new object[] { v.currentState }); };
        }

        foreach (var p in StickyUtil.All<ValuablePlane>())
        {
            if (p == null || p.currentState == ValuablePlane.State.Idle) continue;
            yield return () => { if (StickyUtil.Live(p) && p.currentState != ValuablePlane.State.Idle)
                Net.Rpc(p, nameof(ValuablePlane.UpdateStateRPC), e.Player, new object[] { (int)p.currentState }); };
        }

        foreach (var phone in StickyUtil.All<PhoneValuable>())
        {
            // Only ringing phones are replayed, as a ring-on.
            if (phone == null || !phone.phoneRinging) continue;
            yield return () => { if (StickyUtil.Live(phone) && phone.phoneRinging)
                Net.Rpc(phone, nameof(PhoneValuable.SetRingRPC), e.Player, new object[] { true }); };
        }
    }
}

/// Static committed world gimmick state.
internal sealed class StickyGimmicksStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 720;
    public string Name => "Sticky.Gimmicks";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        foreach (var l in StickyUtil.All<MuseumLaserLogic>())
        {
            if (l == null) continue;
            var s = l.currentState;
            // Only Flickering and On are replayed, sent as an int and only if unchanged since
            // build time.
            if (s != MuseumLaserLogic.MuseumLaserState.Flickering && s != MuseumLaserLogic.MuseumLaserState.On) continue;
            yield return () => { if (StickyUtil.Live(l) && l.currentState == s)
                Net.Rpc(l, nameof(MuseumLaserLogic.StateSetRPC), e.Player, new object[] { (int)s }); };
        }

        foreach (var mc in StickyUtil.All<MineCart>())
        {
            if (mc == null) continue;
            // MineCartDrive is queued for every cart regardless of state and decides at send time
            // what, if anything, to send.
            yield return () => MineCartDrive(mc, e);
            if (mc.onTrackSynced) yield return () => { if (StickyUtil.Live(mc) && mc.onTrackSynced)
                Net.Rpc(mc, nameof(MineCart.SetOnTrackRPC), e.Player, new object[] { true }); };
        }

        foreach (var c in StickyUtil.All<Cauldron>())
        {
            if (c == null || !c.cauldronActive) continue;
            // At send time the cook start is also held back unless explosionTimer is at or below
            // zero.
            yield return () => { if (StickyUtil.Live(c) && c.cauldronActive && c.explosionTimer <= 0f)
                Net.Rpc(c, nameof(Cauldron.CookStartRPC), e.Player); };
        }

        foreach (var cw in StickyUtil.All<CosmeticWorldObject>())
        {
            if (cw == null || !cw.exploding) continue;
            yield return () => { if (StickyUtil.Live(cw) && cw.exploding)
                Net.Rpc(cw, nameof(CosmeticWorldObject.ExplodingSetRPC), e.Player, new object[] { true }); };
        }

        foreach (var sk in StickyUtil.All<ShopKeeper>())
        {
            if (sk == null) continue;
            // Each live shopkeeper gets exactly one collider RPC, chosen by sleepColliderActive at
            // send time.
            yield return () => { if (StickyUtil.Live(sk))
                Net.Rpc(sk, sk.sleepColliderActive ? nameof(ShopKeeper.UpdateSleepColliderRPC) : nameof(ShopKeeper.UpdateAwakeColliderRPC), e.Player); };
            // The skull RPC is queued only when the skull is active at build time, and it is
            // checked again at send time.
            if (sk.skeletonSkull != null && sk.skeletonSkull.activeSelf) yield return () => { if (StickyUtil.Live(sk) && sk.skeletonSkull != null && sk.skeletonSkull.activeSelf)
                Net.Rpc(sk, nameof(ShopKeeper.SetSkullActiveRPC), e.Player); };
        }
    }

    static void MineCartDrive(MineCart mc, JoinEntry e)
    {
        if (!StickyUtil.Live(mc)) return;
        // An always-left or always-right default sends both the default and the current state in
        // one RPC. Any other default sends SetStateRPC with false, and only when the cart is not
        // Idle.
        var d = mc.defaultDriveState;
        var s = (int)mc.currentState;
        if (d == MineCart.DefaultDriveState.DriveAlwaysLeft || d == MineCart.DefaultDriveState.DriveAlwaysRight)
            Net.Rpc(mc, nameof(MineCart.DefaultDriveStateRPC), e.Player, new object[] { (int)d, s });
        else if (mc.currentState != MineCart.State.Idle)
            Net.Rpc(mc, nameof(MineCart.SetStateRPC), e.Player, new object[] { s, false });
    }
}

/// Index walks. All sequences advance together, one send each per round, with Gap seconds between rounds.
internal sealed class StickySequencesStep : ICatchUpStep
{
    /// <summary>
    /// Real-time seconds waited between rounds.
    /// </summary>
    const float Gap = 0.25f;
    /// <summary>
    /// Caps each walk at 24 rounds. A ladder at index 30 would send only indices 0 through 23.
    /// </summary>
    const int MaxSends = 24;

    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 790;
    public string Name => "Sticky.Sequences";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        var seqs = new List<IEnumerator<Action>>();
        // Only extended ladders and trays with a non-negative drop count and at least one tray
        // thing get a walk.
        foreach (var l in StickyUtil.All<ItemLadder>())
            if (l != null && l.extensionIndex > 0) seqs.Add(Ladder(l, e).GetEnumerator());
        foreach (var tr in StickyUtil.All<ValuableTray>())
            if (tr != null && tr.dropped >= 0 && tr.trayThings != null && tr.trayThings.Count > 0)
                seqs.Add(Tray(tr, e).GetEnumerator());
        // The finally block disposes any walks still open if the consumer stops enumerating early.
        try
        {
            while (seqs.Count > 0)
            {
                // Iterating backwards lets RemoveAt drop a finished walk without skipping the next
                // one. Each round yields at most one action per walk.
                for (var i = seqs.Count - 1; i >= 0; i--)
                {
                    var q = seqs[i];
                    if (!q.MoveNext()) { q.Dispose(); seqs.RemoveAt(i); }
                    else yield return q.Current;
                }
                // Skips the pause after the final round.
                if (seqs.Count == 0) break;
                // The wait yields null until Gap real seconds have passed, so how long it spans
                // depends on how often the consumer advances the sequence.
                var until = Time.realtimeSinceStartup + Gap;
                while (Time.realtimeSinceStartup < until) yield return null;
            }
        }
        finally { foreach (var q in seqs) q.Dispose(); }
    }

    /// Sends extension indices 0..target one per round, restarting from 0 when the live index changes.
    static IEnumerable<Action> Ladder(ItemLadder l, JoinEntry e)
    {
        // The target index is captured at build time and replaced whenever the live index changes.
        var target = l.extensionIndex;
        var i = 0;
        for (var s = 0; s < MaxSends; s++)
        {
            if (!StickyUtil.Live(l)) yield break;
            var now = l.extensionIndex;
            // A ladder back at index zero or below ends its walk.
            if (now <= 0) yield break;
            // A changed index restarts from 0. For example, with target 3, after sending 0 and 1 a
            // live index of 5 restarts the walk as 0 through 5.
            if (now != target) { target = now; i = 0; }
            // Stops after the target itself has been sent, so a target of 3 sends 0, 1, 2 and 3,
            // and the fifth round ends the walk.
            if (i > target) yield break;
            // Each round gets its own idx variable, so every queued action sends its own index
            // rather than the final one.
            var idx = i++;
            yield return () => Net.Rpc(l, nameof(ItemLadder.SetExtensionIndexRPC), e.Player, new object[] { idx });
        }
    }

    /// Sends drop amounts 0..min(dropped, count-1) one per round, re-reading dropped each round.
    static IEnumerable<Action> Tray(ValuableTray t, JoinEntry e)
    {
        var i = 0;
        for (var s = 0; s < MaxSends; s++)
        {
            if (!StickyUtil.Live(t) || t.trayThings == null) yield break;
            // Re-read every round. With 5 tray things and dropped at 7, top is 4, so 0 through 4
            // are sent. If dropped has fallen to -1, the walk ends at once.
            var top = Mathf.Min(t.dropped, t.trayThings.Count - 1);
            if (i > top) yield break;
            var idx = i++;
            yield return () => Net.Rpc(t, nameof(ValuableTray.UpdateDropAmountRPC), e.Player, new object[] { idx });
        }
    }
}

/// Charging station segment for the late player, sent once per level and join attempt.
internal sealed class ChargingBarStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 605;
    public string Name => "World.ChargingBar";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        // Requires the host and the StatsCache setting to be present and enabled.
        if (!Net.IsHost || Cfg.StatsCache == null || !Cfg.StatsCache.Value) yield break;
        var run = RunManager.instance;
        // Nothing is queued without a charging station or run manager, or on a shop level.
        if (ChargingStation.instance == null || run == null || run.levelIsShop || SemiFunc.RunIsShop())
            yield break;
        // Captured at build time, so the once key refers to the level that was current when the
        // step was built.
        var level = JoinTracker.LevelSerial;
        yield return () =>
        {
            var cs = ChargingStation.instance;
            if (cs == null) return;
            var seg = cs.lastSentSegment;
            // Keeps the segment between 0 and chargeSegments and within byte range before the
            // cast. Without the range check an unchecked cast would wrap, turning 300 into 44.
            if (seg < 0 || seg > cs.chargeSegments || seg > byte.MaxValue) return;
            // The key joins the level serial and the attempt with invariant formatting, for
            // example chargebar:3:1. The segment is sent only when e.Once accepts that key.
            if (!e.Once(FormattableString.Invariant($"chargebar:{level}:{e.Attempt}"))) return;
            Net.Rpc(cs, nameof(ChargingStation.ChargingStationSegmentChangedRPC), e.Player, new object[] { (byte)seg });
        };
    }
}
