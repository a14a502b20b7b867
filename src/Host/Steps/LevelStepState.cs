using System;
using System.Collections.Generic;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    /// <summary>
    /// Catch-up state shared between steps: the level for which each joiner's modules were
    /// replayed, and when each module view's state was first sent in the current level.
    /// </summary>
    internal static class LevelStepState
    {
        /// <summary>
        /// Actor to the level serial it was replayed for. This is not cleared on a new level; the
        /// serial comparison makes older entries read as not replayed.
        /// </summary>
        private static readonly Dictionary<int, int> _modulesReplayed = new Dictionary<int, int>();

        // View id -> (level serial, when its state was first sent this level).
        private static readonly Dictionary<int, ValueTuple<int, float>> _moduleSentAt
            = new Dictionary<int, ValueTuple<int, float>>();

        static LevelStepState()
        {
            JoinTracker.NewLevel += delegate { _moduleSentAt.Clear(); };
        }

        internal static void MarkModulesReplayed(int actor, int level) { _modulesReplayed[actor] = level; }

        internal static bool ModulesReplayed(int actor, int level)
        {
            int done;
            return _modulesReplayed.TryGetValue(actor, out done) && done == level;
        }

        internal static void RecordModuleSent(int viewId)
        {
            var level = JoinTracker.LevelSerial;
            ValueTuple<int, float> prev;
            // Only the first send of a level is recorded.
            if (_moduleSentAt.TryGetValue(viewId, out prev) && prev.Item1 == level) return;
            // The level serial is stored with the time, so a record that survives from an earlier
            // level is overwritten on its next send.
            _moduleSentAt[viewId] = ValueTuple.Create(level, Time.realtimeSinceStartup);
        }

        // True when the view was sent in this level since the joiner entered.
        internal static bool ModuleSentLive(int viewId, int level, JoinEntry e)
        {
            ValueTuple<int, float> at;
            // A send before the joiner entered does not count.
            return e != null && _moduleSentAt.TryGetValue(viewId, out at) && at.Item1 == level && at.Item2 >= e.EnteredAt;
        }
    }
}
