/*
 * Sends the round's haul goal and current total haul to a joiner, on the host only.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps;

internal sealed class WorldRoundStateStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 200;
    public string Name => "World.Round";
    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        var rd = RoundDirector.instance;
        if (rd == null) yield break;

        // StartRoundRPC is skipped while haulGoal is zero or less; SyncHaul is skipped when
        // totalHaul is 0 or PunManager is missing.
        if (rd.haulGoal > 0) yield return () => Net.Rpc(rd, "StartRoundRPC", e.Player, rd.haulGoal);

        var pm = PunManager.instance;
        if (pm != null && rd.totalHaul != 0) yield return () => Net.Rpc(pm, "SyncHaul", e.Player, rd.totalHaul);
    }
}
