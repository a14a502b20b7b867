/*
 * Queues, on the host only, one deferred action for each walkie talkie WorldSync.All returns. When
 * it runs, each action sends the joiner the view ID of the avatar inside that walkie. Nothing is
 * sent if nobody is inside, the walkie has no partner, or the occupant is the joiner's own avatar
 * or still pending.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;

namespace LateJoin.Host.Steps {
    // Tells a joiner who is inside each walkie talkie (UpdateInThisWalkiePlayerRPC).
    internal sealed class WalkieOccupantStep : ICatchUpStep {
        public CatchUpStage Stage => CatchUpStage.Generated;
        public int Order => 625;
        public string Name => "Players.WalkieOccupant";

        public IEnumerable<Action> Build(JoinEntry e) {
            if (!Net.IsHost) { yield break; }
            foreach (ItemWalkieTalkie w in WorldSync.All<ItemWalkieTalkie>()) { yield return () => Send(w, e); }
        }

        private static void Send(ItemWalkieTalkie w, JoinEntry e) {
            if (w == null || !w.someoneInThisWalkie || w.otherWalkie == null) { return; }
            PlayerAvatar a = w.inThisWalkie;                          // read when the action runs
            // An avatar with view ID 0 is skipped, so no unassigned ID is sent.
            if (a == null || a.photonView == null || a.photonView.ViewID == 0) { return; }
            if (PlayerLinks.OwnedBy(a, e.Player) || JoinTracker.IsPending(a)) { return; }
            Net.Rpc(w, "UpdateInThisWalkiePlayerRPC", e.Player, a.photonView.ViewID);
        }
    }
}
