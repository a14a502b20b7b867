/*
 * Sends each hinge's state to a joiner: dead hinges are destroyed, broken ones broken, and open
 * ones pushed open, while closed intact hinges send nothing. Separately, on the host, records a
 * vehicle when it reaches its last destruction state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps;

internal sealed class WorldHingeStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 207;
    public string Name => "World.Hinges";
    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        foreach (var h in WorldSync.All<PhysGrabHinge>())
        {
            if (h == null) continue;
            // Dead is checked first, so a hinge that is both dead and broken only gets the destroy
            // RPC.
            if (h.dead) { yield return () => Net.Rpc(h, "DestroyHingeRPC", e.Player); continue; }
            if (h.broken) { yield return () => Net.Rpc(h, "HingeBreakRPC", e.Player); continue; }
            if (!h.closed) yield return () => Net.Rpc(h, "OpenImpulseRPC", e.Player);
        }
    }
}

[HarmonyPatch(typeof(ItemVehicle), nameof(ItemVehicle.ChangeDestructionStateRPC))]
internal static class VehicleWreckRecord
{
    internal const string Key = "vehicle:wreck";
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(ItemVehicle __instance, int _stateIndex)
    {
        if (!Net.IsHost || __instance == null || __instance.destructionStates == null) return;
        // Only the final index counts: with 4 destruction states, index 3 marks the vehicle under
        // Key.
        if (_stateIndex != __instance.destructionStates.Length - 1) return;
        StickyUtil.MarkBroadcast(__instance, Key);
    }
}
