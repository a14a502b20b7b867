/*
 * Replays vehicles to a late joiner, as host, and does nothing while an ArenaRace instance exists.
 * Each vehicle can yield a closed-state action, and always yields a grab-visual action. Wrecked
 * vehicles not handled by VehicleWreckRebuildStep are collected by view ID and sent in one
 * ModChannel message at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

/// <summary>
/// Vehicles outside the arena: replays closed state and grab visuals to a
/// late joiner and sends the wrecked vehicles not yet rebuilt in one message.
/// </summary>
internal sealed class ValuableItemVehiclesStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 760;
    public string Name => "Valuables.Vehicles";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost || ArenaRace.instance) yield break;

        // The final lambda captures this list. The loop has filled it before that lambda is
        // yielded.
        var wrecked = new List<int>();
        foreach (ItemVehicle v in StickyUtil.All<ItemVehicle>())
        {
            if (v == null) continue;
            if (v.currentState == ItemVehicle.State.Closed)
                yield return () =>
                {
                    if (StickyUtil.Live(v) && v.currentState == ItemVehicle.State.Closed)
                        Net.Rpc(v, nameof(ItemVehicle.SetStateRPC), e.Player, (int)ItemVehicle.State.Closed);
                };
            // The grab visual is sent for every vehicle whatever its state, using the value at
            // send time.
            yield return () =>
            {
                if (StickyUtil.Live(v))
                    Net.Rpc(v, nameof(ItemVehicle.SetGrabVisualRPC), e.Player, v.grabVisualState);
            };
            // ViewID 0 is excluded because the ID must resolve later through PhotonView.Find.
            if (ValuableItemSync.Wrecked(v) && v.photonView != null && v.photonView.ViewID != 0
                && !VehicleWreckRebuildStep.Handled(e, v))
                wrecked.Add(v.photonView.ViewID);
        }

        // Wrecks are checked again when sent.
        if (wrecked.Count > 0)
            yield return () =>
            {
                // Each ID is resolved again, so vehicles rebuilt, handled or gone since the build
                // drop out. If none remain, nothing is sent.
                int[] ids = wrecked.Where(id =>
                {
                    var wv = PhotonView.Find(id);
                    var wr = wv != null ? wv.GetComponent<ItemVehicle>() : null;
                    return ValuableItemSync.Wrecked(wr) && !VehicleWreckRebuildStep.Handled(e, wr);
                }).ToArray();
                if (ids.Length > 0)
                    ModChannel.Send(ModChannel.Kind.WreckedVehicles, ids, e.Player);
            };
    }
}
