using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;

namespace LateJoin.Host.Steps;

// Catch-up (generated): send the enemy spawn target to the joiner, then to the other loading joiners of the same level,
// and force a full state resend of the host's spawned enemies.
internal sealed class EnemySyncRegistrationStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 740;
    public string Name => "EnemySync.Registration";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        var lg = LevelGenerator.Instance;
        var dir = EnemyDirector.instance;
        // With no spawned enemies, no target and no resend are sent.
        if (lg == null || dir == null || dir.enemiesSpawned == null || dir.enemiesSpawned.Count == 0) yield break;

        // Links the two actions: the other joiners and the state resend follow only if the
        // joiner's own RPC went out.
        bool sent = false;
        yield return () =>
        {
            sent = lg != null && Net.Rpc(lg.PhotonView, "EnemySpawnTargetRPC", e.Player, 0);
        };
        yield return () =>
        {
            if (!sent || EnemyDirector.instance == null) return;
            // The entries are copied first, so tracker changes during the sends do not break the
            // loop. Other joiners count only from ModulesReady on and only on the current level.
            foreach (var j in JoinTracker.Entries.ToList())
                if (j != e && j.Player != null && j.Phase >= JoinPhase.ModulesReady
                    && j.LevelSerial == JoinTracker.LevelSerial && LevelGenerator.Instance != null)
                    Net.Rpc(LevelGenerator.Instance.PhotonView, "EnemySpawnTargetRPC", j.Player, 0);
            int resend = 0;
            foreach (var parent in EnemyDirector.instance.enemiesSpawned.ToList())
            {
                var pv = parent ? parent.photonView : null;
                // Only views the host owns are reset, since only their serialization runs here.
                if (pv == null || pv.ViewID == 0 || !pv.IsMine) continue;
                pv.lastOnSerializeDataSent = null; // the next serialization sends the full state again
                resend++;
            }
            Log.Debug("enemy registration for " + e.Name + ": SetupDone resent for " + resend + " enemies");
        };
    }
}
