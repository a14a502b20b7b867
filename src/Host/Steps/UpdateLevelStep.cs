/*
 * A catch-up step, ordered 0 in the InScene stage, that builds one action sending the host's
 * current level name, completed-level count and game-over flag to the joiner through
 * UpdateLevelRPC.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    /// <summary>UpdateLevel directed to the joiner (host only), once per level.</summary>
    internal sealed class UpdateLevelStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.InScene; } }
        public int Order { get { return 0; } }
        public string Name { get { return "Level.UpdateLevel"; } }

        /// <summary>Directed to: JOINER (host only).</summary>
        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost) yield break;
            // Captured at build time, so the Once key stays tied to this level even if the action
            // runs later. A repeat for the same level sends nothing.
            int level = JoinTracker.LevelSerial;
            yield return () =>
            {
                RunManager rm = RunManager.instance;
                if (rm == null || rm.levelCurrent == null || rm.runManagerPUN == null
                    || rm.runManagerPUN.photonView == null) return;
                if (!e.Once(string.Format("update-level:{0}", level))) return;
                Net.Rpc(rm.runManagerPUN.photonView, "UpdateLevelRPC", e.Player,
                    rm.levelCurrent.name, rm.levelsCompleted, rm.gameOver);
            };
        }
    }
}
