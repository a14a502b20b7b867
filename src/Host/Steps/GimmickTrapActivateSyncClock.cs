/*
 * Marks trapStart after each trap activate sync RPC, the same key the trap start RPC patch writes.
 */
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

[HarmonyPatch(typeof(Trap), "TrapActivateSyncRPC")]
internal static class GimmickTrapActivateSyncClock
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(Trap __instance) => WorldClock.Mark(__instance, "trapStart");
}
