/*
 * Catches up birthday boy balloons. On the host, every SpawnBalloonRPC is recorded with
 * StickyUtil.MarkBroadcast under BalloonKey of its key position. At the Generated stage, the step
 * replays SpawnBalloonRPC to the joiner for each balloon still in a boy's dictionary whose key
 * SeenLive does not report. The recorder and the step share BalloonKey, so both must build the key
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LateJoin.Host.Steps;

using LateJoin.Core;

/// <summary>Sends the joiner the birthday boy's live balloons that it has not
/// already seen spawn.</summary>
internal sealed class BirthdayBalloonsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 735;
    public string Name => "Sticky.BirthdayBalloons";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        foreach (var boy in StickyUtil.AllIncludingInactive<EnemyBirthdayBoy>())
        {
            if (boy == null || boy.balloons == null) continue;
            // Snapshotted with ToList so the dictionary can change while the queued actions wait;
            // each action then checks that the entry still holds the same object.
            foreach (var kv in boy.balloons.ToList())
            {
                var key = kv.Key;
                var go = kv.Value;
                yield return () => Send(boy, key, go, e);
            }
        }
    }

    private static void Send(EnemyBirthdayBoy boy, Vector3 key, GameObject go, JoinEntry e)
    {
        if (boy == null || go == null || boy.balloons == null) return;
        if (!boy.balloons.TryGetValue(key, out var live) || live != go) return;
        var comp = go.GetComponentInChildren<BirthdayBoyBalloon>();
        if (comp == null || comp.moveTransform == null) return;
        if (StickyUtil.SeenLive(e, boy, BalloonKey(key))) return;

        Net.Rpc(boy, "SpawnBalloonRPC", e.Player,
            key, comp.moveTransform.position, comp.moveTransform.localScale, comp.randomSpeed);
    }

    /// <summary>
    /// Round-trip formatting with the invariant culture gives the same key for the same Vector3
    /// under any locale; for example, 1.5 always gives "1.5" and never "1,5".
    /// </summary>
    internal static string BalloonKey(Vector3 v) =>
        "balloon:" + F(v.x) + ";" + F(v.y) + ";" + F(v.z);

    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);
}

/// <summary>On the host, records each balloon spawn that went out to everyone.</summary>
[HarmonyPatch(typeof(EnemyBirthdayBoy), "SpawnBalloonRPC")]
internal static class BirthdayBalloonSpawnRecord
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(EnemyBirthdayBoy __instance, Vector3 _keyPos)
    {
        if (Net.IsHost)
            StickyUtil.MarkBroadcast(__instance, BirthdayBalloonsStep.BalloonKey(_keyPos));
    }
}
