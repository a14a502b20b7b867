/*
 * Replays stateful valuables to a late joiner, as host only. Each candidate yields a deferred
 * action, and before sending, that action checks again that the object is live, still in the state
 * seen at build time and, where tracked, not already seen live by the joiner. Each RPC is sent to
 * the joiner alone. Cauldrons, cocktails, weighing scales and dynamite are not checked against
 * SeenLive and are always sent while their condition holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

/// <summary>
/// Replays the state of stateful valuables to a late joiner: triggered
/// cauldrons, full or running blenders, active jackhammers, attached
/// instruments, spilled cocktails, scales, armed dynamite and launched rocks.
/// </summary>
internal sealed class ValuableItemStatesStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 750;
    public string Name => "Valuables.States";

    /// <summary>
    /// Build is an iterator, so each filter runs only when enumeration reaches it. Each foreach
    /// iteration has its own loop variable, so every lambda captures its own object.
    /// </summary>
    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        // Triggered cauldrons: TrapActivateRPC re-runs the trigger on the joiner.
        foreach (ValuableCauldronBox cb in StickyUtil.All<ValuableCauldronBox>())
        {
            // There is no SeenLive check here, so every triggered cauldron is sent.
            if (cb == null || !cb.trapTriggered) continue;
            yield return () =>
            {
                if (StickyUtil.Live(cb) && cb.trapTriggered)
                    Net.Rpc(cb, nameof(ValuableCauldronBox.TrapActivateRPC), e.Player);
            };
        }

        // Blenders: skipped when the joiner already saw the state live or
        // BlenderPopStep takes care of the blender.
        foreach (BlenderValuable b in StickyUtil.All<BlenderValuable>())
        {
            if (b == null) continue;
            // The state is captured at build time. If a blender goes from Running to Full before
            // the action runs, nothing is sent.
            var s = b.currentState;
            if (s != BlenderValuable.States.Full && s != BlenderValuable.States.Running) continue;
            if (StickyUtil.SeenLive(e, b, ValuableItemSync.BlenderState) || BlenderPopStep.Handled(e, b)) continue;
            yield return () =>
            {
                if (StickyUtil.Live(b)
                    && b.currentState == s
                    && !StickyUtil.SeenLive(e, b, ValuableItemSync.BlenderState)
                    && !BlenderPopStep.Handled(e, b))
                    Net.Rpc(b, nameof(BlenderValuable.SetStateRPC), e.Player, s);
            };
        }

        // Active jackhammers.
        foreach (JackhammerValuable jh in StickyUtil.All<JackhammerValuable>())
        {
            // Only the Active state is replayed; any other jackhammer state sends nothing.
            if (jh == null || jh.currentState != JackhammerValuable.States.Active) continue;
            if (StickyUtil.SeenLive(e, jh, ValuableItemSync.JackhammerActive)) continue;
            yield return () =>
            {
                if (StickyUtil.Live(jh) && jh.currentState == JackhammerValuable.States.Active && !StickyUtil.SeenLive(e, jh, ValuableItemSync.JackhammerActive))
                    Net.Rpc(jh, nameof(JackhammerValuable.SetStateRPC), e.Player, JackhammerValuable.States.Active);
            };
        }

        // Instruments attached to a player.
        foreach (ValuableMusicInstrument inst in StickyUtil.All<ValuableMusicInstrument>())
        {
            // The attached player's avatar view ID is read when the action runs, after
            // InstrumentAttached has passed again.
            if (!InstrumentAttached(inst, e)) continue;
            if (StickyUtil.SeenLive(e, inst, ValuableItemSync.InstrumentAttach)) continue;
            yield return () =>
            {
                if (StickyUtil.Live(inst) && InstrumentAttached(inst, e) && !StickyUtil.SeenLive(e, inst, ValuableItemSync.InstrumentAttach))
                    Net.Rpc(inst, nameof(ValuableMusicInstrument.SetStateRPC), e.Player, ValuableMusicInstrument.State.Attached, inst.attachedPlayer.photonView.ViewID);
            };
        }

        // Spilled cocktails.
        foreach (ValuableCocktail c in StickyUtil.All<ValuableCocktail>())
        {
            // Cocktails have no SeenLive key, so any spilled one is sent.
            if (c == null || !c.isSpilled) continue;
            yield return () =>
            {
                if (StickyUtil.Live(c) && c.isSpilled)
                    Net.Rpc(c, nameof(ValuableCocktail.SpillCocktailRPC), e.Player);
            };
        }

        // Scales: a weighing scale gets its current weight, a settled one
        // its state.
        foreach (ValuableScale scale in StickyUtil.All<ValuableScale>())
        {
            if (scale == null) continue;
            var st = scale.currentState;
            // A weighing scale is not gated by SeenLive. The weight w found at build time only
            // decides whether to yield, and the action reads a fresh weight and sends its two
            // parts.
            if (st == ValuableScale.State.Weighing)
            {
                if (ValuableItemSync.TryWeight(scale, out var w))
                    yield return () =>
                    {
                        if (StickyUtil.Live(scale) && scale.currentState == ValuableScale.State.Weighing && ValuableItemSync.TryWeight(scale, out var nw))
                            Net.Rpc(scale.photonView, nameof(ValuableScale.UpdateWeightRPC), e.Player, nw.Item1, nw.Item2);
                    };
            }
            else if (st == ValuableScale.State.Weighed || st == ValuableScale.State.Dead || st == ValuableScale.State.Healthy)
            {
                // Only Weighed, Dead and Healthy are replayed as states, each once unless already
                // seen live; any other state sends nothing.
                if (StickyUtil.SeenLive(e, scale, ValuableItemSync.ScaleState)) continue;
                yield return () =>
                {
                    if (StickyUtil.Live(scale) && scale.currentState == st && !StickyUtil.SeenLive(e, scale, ValuableItemSync.ScaleState))
                        Net.Rpc(scale.photonView, nameof(ValuableScale.UpdateStateRPC), e.Player, st);
                };
            }
        }

        // Armed dynamite: the joiner gets the running fuse speed.
        foreach (ValuableDesertExplosiveTowerDynamite dyn in StickyUtil.All<ValuableDesertExplosiveTowerDynamite>())
        {
            // A fuse speed above zero marks the dynamite as armed. The action sends the speed read
            // at send time, not at build time.
            if (dyn == null || dyn.enemyBangFuse == null || dyn.enemyBangFuse.standaloneFuseSpeed <= 0f) continue;
            yield return () =>
            {
                if (StickyUtil.Live(dyn) && dyn.enemyBangFuse != null && dyn.enemyBangFuse.standaloneFuseSpeed > 0f)
                    Net.Rpc(dyn.photonView, nameof(ValuableDesertExplosiveTowerDynamite.StandaloneSetupRPC), e.Player, dyn.enemyBangFuse.standaloneFuseSpeed);
            };
        }

        // Launched rock slide rocks: LaunchRPC ships direction and size.
        foreach (RockSlideRock rock in StickyUtil.All<RockSlideRock>())
        {
            // The direction and size sent are read when the action runs.
            if (!RockLive(rock)) continue;
            if (StickyUtil.SeenLive(e, rock, ValuableItemSync.RockLaunch)) continue;
            yield return () =>
            {
                if (RockLive(rock) && !StickyUtil.SeenLive(e, rock, ValuableItemSync.RockLaunch))
                    Net.Rpc(rock, nameof(RockSlideRock.LaunchRPC), e.Player, rock.travelDirection, rock.sizeMultiplier);
            };
        }
    }

    // Attached to an enabled player with a valid view, who is neither the
    // joiner nor still joining.
    private static bool InstrumentAttached(ValuableMusicInstrument inst, JoinEntry e)
    {
        // False for the joiner's own avatar, for players still joining, for disabled players, and
        // for views with ID 0 or no owner. So an instrument held by the joiner is never replayed.
        if (inst == null || inst.currentState != ValuableMusicInstrument.State.Attached) return false;
        var p = inst.attachedPlayer;
        if (p == null || p.isDisabled || p.photonView == null || p.photonView.ViewID == 0
            || p.photonView.Owner == null) return false;
        return p.photonView.Owner.ActorNumber != e.Actor && !JoinTracker.IsPending(p.photonView.Owner);
    }

    // Launched, not despawning, and its physics object still alive.
    private static bool RockLive(RockSlideRock rock)
    {
        // This includes the Live check, so callers need no separate one.
        if (!StickyUtil.Live(rock) || !rock.launched || rock.despawning) return false;
        var pgo = rock.GetComponent<PhysGrabObject>();
        return pgo != null && !pgo.dead;
    }
}
