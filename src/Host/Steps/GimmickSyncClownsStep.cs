using System;
using System.Collections.Generic;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps;

// Catch-up (generated): starts the clown touch catch-up for the joiner.
// Later state is event-driven: the host fans each touch to the players who should learn it (ClownFanout).
internal sealed class GimmickSyncClownsStep : ICatchUpStep
{
    /// <summary>
    /// Constructing the step sets up both static helpers before any Build runs.
    /// </summary>
    public GimmickSyncClownsStep() { GimmickSync.Init(); ClownFanout.Init(); }
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 772;
    public string Name => "Gimmick.Clowns";

    // One check per round: Generated is generator-driven and can re-run DoneApply/ApplyGeneration for the same level.
    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        // Level and attempt are captured at build time. The once key built from them makes a
        // re-run for the same level and attempt do nothing, while a new attempt starts its own
        // catch-up.
        int level = JoinTracker.LevelSerial, attempt = e.Attempt;
        yield return () =>
        {
            if (!e.Once("GimmickClowns:" + level + ":" + attempt)) return;
            // Without the plugin instance no coroutine can run, so the catch-up is finished at once.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(ClownFanout.CatchUp(e, level, attempt));
            else { ClownFanout.FinishNow(e.Actor, level); }
        };
    }
}
