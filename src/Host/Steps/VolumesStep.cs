using System;
using System.Collections.Generic;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    /// <summary>ValuableDirector volume and switch setup (host-only): replays the
    /// host's `VolumesAndSwitchSetupRPC` directed to the joiner, once per level and
    /// only after the host's ValuableDirector has finished its setup.</summary>
    internal sealed class VolumesStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.InScene; } }
        public int Order { get { return 450; } }
        public string Name { get { return "Level.Volumes"; } }

        /// <summary>Directed to: JOINER.</summary>
        public IEnumerable<Action> Build(JoinEntry e)
        {
            // Joiners flagged SkipModuleReplay get no volume replay.
            if (!Net.IsHost || e.SkipModuleReplay) yield break;
            int level = JoinTracker.LevelSerial;
            yield return () =>
            {
                ValuableDirector vd = ValuableDirector.instance;
                // Returning before Once leaves the key unused, so a later pass can still send
                // after the setup completes.
                if (vd == null || !vd.setupComplete || vd.PhotonView == null) return;
                if (!e.Once(string.Format("volumes:{0}", level))) return;
                Net.Rpc(vd.PhotonView, "VolumesAndSwitchSetupRPC", e.Player);
            };
        }
    }
}
