/*
 * After every extraction point of a level is completed, each other avatar with its final heal set
 * is replayed to the joiner. Avatars owned by the joiner, still pending, or whose final heal the
 * joiner already saw live are skipped. The RPC goes out as the avatar's owner once per level and
 * attempt. A Harmony patch marks the clock when an avatar's final heal turns on, which the
 * seen-live check reads.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LateJoin.Host.Steps;
using LateJoin.Core;

internal sealed class FinalHealStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int         Order => 185;
    public string      Name  => "Players.FinalHeal";

    // Only once every extraction point of the level is completed.
    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        if (!SemiFunc.RunIsLevel()) yield break;
        var d = RoundDirector.instance;
        if (d == null || !d.allExtractionPointsCompleted) yield break;
        int level = JoinTracker.LevelSerial;

        float until = Time.realtimeSinceStartup + 5f;
        foreach (var a in PlayerLinks.Others(e)) if (Needed(a, e)) { foreach (var step in PlayerLinks.AwaitLendable(a, until)) yield return step;
            yield return () => Send(a, e, level); }
    }

    private static bool Needed(PlayerAvatar a, JoinEntry e) =>
        a != null && a.finalHeal && !PlayerLinks.OwnedBy(a, e.Player) &&
        !JoinTracker.IsPending(a) && !WorldSync.SeenLive(e, a, "finalheal");

    private static void Send(PlayerAvatar a, JoinEntry e, int level)
    {
        // Needed is checked again at apply time, since the avatar may have changed during the lend
        // wait.
        if (!Needed(a, e) || !e.Once($"FH:{level}:{e.Attempt}:{a.photonView.ViewID}")) return;
        Net.RpcAsOwner(a.photonView, nameof(PlayerAvatar.FinalHealRPC), e.Player);
    }
}

// Records when an avatar's final heal first took effect.
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.FinalHealRPC))]
internal static class FinalHealClock
{
    /// <summary>
    /// __state records whether finalHeal was already on. It defaults to true, so a failed read
    /// suppresses the mark.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(PlayerAvatar __instance, out bool __state)
    {
        __state = true;
        try { __state = __instance == null || __instance.finalHeal; }
        catch { }
    }
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerAvatar __instance, bool __state)
    {
        // The mark is only made on the false-to-true transition, so repeated RPCs keep the first
        // time.
        if (__state || __instance == null || !__instance.finalHeal) return;
        WorldClock.Mark(__instance, "finalheal");
    }
}
