/*
 * Host-only catch-up step, order 203 in the Generated stage, that sends DespawnRPC to a late
 * joiner for each enemy in EnemyDirector.enemiesSpawned whose Spawned flag is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    internal sealed class WorldEnemyDespawnStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 203; } }
        public string Name { get { return "World.EnemyDespawn"; } }

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost)
            {
                yield break;
            }
            EnemyDirector d = EnemyDirector.instance;
            if (d == null)
            {
                yield break;
            }
            if (d.enemiesSpawned == null)
            {
                yield break;
            }
            // Copied before the first yield, so the director's list can change while the caller
            // runs the actions without breaking this loop.
            List<EnemyParent> eps = d.enemiesSpawned.ToList();
            foreach (EnemyParent ep in eps)
            {
                if (ep == null || ep.Spawned)
                {
                    continue;
                }
                yield return () =>
                {
                    Net.Rpc(ep, "DespawnRPC", e.Player);
                };
            }
        }
    }
}
