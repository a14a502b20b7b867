/*
 * Replays to a joiner the expressions other players have active. Build takes a snapshot of each
 * avatar's active expression indices, waits until that avatar can be lent, then queues one send
 * per index. Each send checks again that the index is still active and sends the current value
 * once per level, attempt, view and index.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LateJoin.Host.Steps;
using LateJoin.Core;

internal sealed class ExpressionsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int         Order => 180;
    public string      Name  => "Players.Expressions";

    // Others only. Replays each active expression's state, not its animation.
    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        // The level serial is captured at build time, so a send queued for one level gets a
        // different once-key from one queued for a later level.
        int level = JoinTracker.LevelSerial;

        float until = Time.realtimeSinceStartup + 5f;
        foreach (var a in PlayerLinks.Others(e)) { var active = Active(a);
            if (active.Count == 0) continue;
            foreach (var step in PlayerLinks.AwaitLendable(a, until)) yield return step;
            // Active is read again after the lend wait, so indices that ended during the wait are
            // not queued.
            foreach (int idx in Active(a)) { int i = idx;
                yield return () => Send(a, i, e, level); }
        }
    }

    // The active expressions (value > 0, not stopped), as a snapshot.
    private static List<int> Active(PlayerAvatar a)
    {
        var active = new List<int>();
        // Dead avatars and missing expression data give an empty list, so the avatar is skipped.
        if (a == null || a.deadSet || a.playerExpressions == null || a.playerExpression == null ||
            a.playerExpression.expressions == null) return active;

        var expressions = a.playerExpression.expressions;
        // Iterates a copy of the dictionary. An entry counts only if its value is above zero, its
        // key indexes the expressions list and that expression is not stopping. Example: key 2
        // with value 0.3 on a list of 4 counts; key 4 does not.
        foreach (var kv in a.playerExpressions.ToList())
        {
            if (kv.Value <= 0f || kv.Key < 0 || kv.Key >= expressions.Count ||
                expressions[kv.Key] == null || expressions[kv.Key].stopExpressing) continue;
            active.Add(kv.Key);
        }
        return active;
    }

    private static void Send(PlayerAvatar a, int idx, JoinEntry e, int level)
    {
        if (a == null || a.photonView == null || PlayerLinks.OwnedBy(a, e.Player)) return;
        // The value sent is the one read now, not at build time.
        if (!Active(a).Contains(idx) || !a.playerExpressions.TryGetValue(idx, out var real)) return;

        // Keyed to the level and the attempt, so a stale send never goes out.
        if (!e.Once($"EXPR:{level}:{e.Attempt}:{a.photonView.ViewID}:{idx}")) return;
        Net.RpcAsOwner(a.photonView, nameof(PlayerAvatar.PlayerExpressionSetRPC), e.Player, idx, real);
    }
}
