using System;
using System.Collections.Generic;
using LateJoin.Core;
using LateJoin.Host.Barriers;

namespace LateJoin.Host.Steps {
    // Re-applies the SpawnRPC (avatar position) and ReviveRPC of living players to a vanilla late joiner,
    // while the host hold for this joiner is proven.
    internal sealed class VoiceMixerRepairHeldStep : ICatchUpStep {
        internal const string What = "voice";
        public CatchUpStage Stage => CatchUpStage.Generated;
        public int Order => 9000;
        public string Name => "Players.VoiceMixerRepairHeld";

        public VoiceMixerRepairHeldStep() {
            VoiceMixerRepair.Hook();
            // MayHaveWork uses the same Candidate test as Pass, so the hold's interest and the
            // actual work agree.
            HostHold.Interest(What, VoiceMixerRepair.MayHaveWork);
        }

        public IEnumerable<Action> Build(JoinEntry e) {
            if (e.Modded) { yield break; }                         // vanilla joiners only
            if (!VoiceMixerRepair.On) { yield break; }             // the setting
            object token = HostHold.Acquire(e, What);
            // Without a token this step sends nothing.
            if (token == null) { yield break; }
            // The finally also runs when the enumerator is disposed early, so the hold is always
            // handed back, even if this step stops partway.
            try {
                // Waits frame by frame while the proof is pending; an unproven hold sends nothing.
                while (HostHold.ProofPending(e)) { yield return null; }
                if (!HostHold.Proven(e)) { yield break; }
                // settled is false here, so tumbling or riding avatars are sent at once and no
                // retry list is needed.
                foreach (Action a in VoiceMixerRepair.Pass(e, false, null)) { yield return a; }
            } finally { HostHold.Done(token, 0.5f); }
        }
    }

    // Vanilla joiners again, once joined: repeats the same repair, retrying avatars that were tumbling
    // or riding a few times with a short pause in between.
    internal sealed class VoiceMixerRepairJoinedStep : ICatchUpStep {
        public CatchUpStage Stage => CatchUpStage.Joined;
        public int Order => 200;
        public string Name => "Players.VoiceMixerRepairJoined";

        private const int Tries = 6;
        private const float RetrySeconds = 0.5f;

        public IEnumerable<Action> Build(JoinEntry e) {
            if (!e.Modded) {                                       // vanilla joiners only
                if (!VoiceMixerRepair.On) { yield break; }
                // The last try passes settled false, so it sends even tumbling or riding avatars;
                // at most five pauses, 2.5 s in all.
                for (int tr = 0; tr < Tries; tr++) {
                    var retry = new List<PlayerAvatar>();
                    foreach (Action a in VoiceMixerRepair.Pass(e, tr < Tries - 1, retry)) { yield return a; }
                    if (retry.Count == 0) { yield break; }         // nothing left to retry
                    float until = UnityEngine.Time.realtimeSinceStartup + RetrySeconds;
                    // Real-time wait polled each frame, so time scale does not stretch it.
                    while (UnityEngine.Time.realtimeSinceStartup < until) { yield return null; }
                }
            }
        }
    }
}
