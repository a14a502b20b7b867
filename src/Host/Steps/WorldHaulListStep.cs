/*
 * Re-sends the host's haul lists to a joiner. Each valuable in dollarHaulList re-runs its add
 * through AddToDollarHaulListRPC, and each valuable box goes through AddToExtractionHaulRPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps;

internal sealed class WorldHaulListStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 210;
    public string Name => "World.HaulList";
    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        var rd = RoundDirector.instance;
        if (rd == null) yield break;

        // Loot in the haul list: AddToDollarHaulListRPC re-runs the add on the joiner.
        foreach (var go in rd.dollarHaulList.ToList())
        {
            if (go == null) continue;
            // An object without a ValuableObject produces null and is skipped, as is any null
            // result from WorldSync.Try.
            var step = WorldSync.Try("haul list", () =>
            {
                var v = go.GetComponent<ValuableObject>();
                return v == null ? null : new Action(() => Net.Rpc(v, "AddToDollarHaulListRPC", e.Player));
            });
            if (step != null) yield return step;
        }

        // Valuable boxes go through their own extraction haul RPC.
        foreach (var box in rd.valuableBoxHaulList.ToList())
            if (box != null) yield return () => Net.Rpc(box, "AddToExtractionHaulRPC", e.Player);
    }
}
