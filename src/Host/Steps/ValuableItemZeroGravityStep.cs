/*
 * Replays, as host, the zero-gravity effects of crystals held by at least one player. Each crystal
 * can yield an action for its own effect and one action per qualifying holder, and every action is
 * keyed so that effects the joiner saw live are skipped. The duration sent is half the crystal's
 * lingerTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

/// <summary>
/// Replays the zero-gravity effects of held zero-gravity crystals to a late
/// joiner: the crystal's own effect and the effect on each player holding it.
/// </summary>
internal sealed class ValuableItemZeroGravityStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 755;
    public string Name => "Valuables.ZeroGravity";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        foreach (var c in StickyUtil.All<ValuableDesertZeroGravCrystal>())
        {
            if (c == null) continue;
            // pgo is captured by the actions and checked again before sending.
            var pgo = c.GetComponent<PhysGrabObject>();
            if (pgo == null || pgo.playerGrabbing.Count == 0) continue;
            if (!StickyUtil.SeenLive(e, c, ValuableItemSync.CrystalAffect))
                yield return () =>
                {
                    // The duration argument is half lingerTime, so a lingerTime of 4 sends 2.
                    if (StickyUtil.Live(c) && pgo != null && pgo.playerGrabbing.Count > 0 && !StickyUtil.SeenLive(e, c, ValuableItemSync.CrystalAffect))
                        Net.Rpc(c, nameof(ValuableDesertZeroGravCrystal.CrystalZeroGravityAffectRPC), e.Player, c.lingerTime * 0.5f);
                };
            // ToList takes a snapshot, because the iterator pauses at each yield and the game may
            // change playerGrabbing in between, which would break enumeration of the live list.
            foreach (var g in pgo.playerGrabbing.ToList())
            {
                if (!Holder(g, e)) continue;
                // The key is built per avatar view ID, so each holder is tracked separately for
                // SeenLive.
                int id = g.playerAvatar.photonView.ViewID;
                string key = ValuableItemSync.PlayerAffect(id);
                if (StickyUtil.SeenLive(e, c, key)) continue;
                yield return () =>
                {
                    // The action checks that the grabber still holds this crystal and still
                    // qualifies as a holder.
                    if (StickyUtil.Live(c) && pgo != null && pgo.playerGrabbing.Contains(g) && Holder(g, e) && !StickyUtil.SeenLive(e, c, key))
                        Net.Rpc(c, nameof(ValuableDesertZeroGravCrystal.PlayerZeroGravityAffectRPC), e.Player, id, c.lingerTime * 0.5f);
                };
            }
        }
    }

    /// <summary>
    /// A holder has an owned grabber view and an avatar with a nonzero view ID, and is neither the
    /// joiner nor still joining.
    /// </summary>
    private static bool Holder(PhysGrabber g, JoinEntry e) =>
        g != null && g.photonView != null && g.photonView.Owner != null
        && g.playerAvatar != null && g.playerAvatar.photonView != null && g.playerAvatar.photonView.ViewID != 0
        && g.photonView.Owner.ActorNumber != e.Actor
        && !JoinTracker.IsPending(g.photonView.Owner);
}
