/*
 * Registers a catch-up step that, at the Generated stage with order 845, gets each joiner's
 * actions from FogTour.Run.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;

namespace LateJoin.Host.Steps
{
    /// <summary>Late joiners run the host's fog tour too.</summary>
    internal sealed class FogTourStep : ICatchUpStep
    {
        public FogTourStep()
        {
            // Each construction registers FogTour's interest with the host hold and calls
            // FogTour.Hook before any Build runs.
            Host.Barriers.HostHold.Interest(FogTour.What, FogTour.MayHaveWork);
            FogTour.Hook();
        }
        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 845; } }
        public string Name { get { return "Map.FogTour"; } }
        public IEnumerable<Action> Build(JoinEntry e) { return FogTour.Run(e); }
    }
}
