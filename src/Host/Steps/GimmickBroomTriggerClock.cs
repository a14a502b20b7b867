/*
 * Marks the moment a broom trap goes from untriggered to triggered on the host, by comparing the
 * trap flag before and after TrapActivate runs.
 */
using System;
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

// Marks the time a broom trap is first triggered on the host.
[HarmonyPatch(typeof(WizardBroomValuable), "TrapActivate")]
internal static class GimmickBroomTriggerClock
{
    [HarmonyPrefix]
    private static void Prefix(WizardBroomValuable __instance, out bool __state)
    {
        // __state carries the before value to the postfix; it stays false on a client, on error,
        // or when the trap was already triggered, so repeat activations mark nothing.
        __state = false;
        try { __state = __instance != null && Net.IsHost && !__instance.trapTriggered; }
        catch (Exception e) { Log.Debug("broom trigger check failed: " + e.Message); }
    }

    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(WizardBroomValuable __instance, bool __state)
    {
        if (__state && __instance != null && __instance.trapTriggered) WorldClock.Mark(__instance, "broomTrigger");
    }
}
