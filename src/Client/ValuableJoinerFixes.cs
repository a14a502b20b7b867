using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Client;

/// <summary>
/// Puts the vehicles the host reports as wrecked into their last destruction state on a late-joining client.
/// </summary>
internal static class ValuableJoinerFixes
{
    internal static void Init()
    {
        ModChannel.Register(ModChannel.Kind.WreckedVehicles, OnWreckedVehicles);
    }

    private static void OnWreckedVehicles(object payload)
    {
        // The payload is an int array of view ids. Any other payload is ignored.
        if (!ClientState.MaybeLate || !(payload is int[] views)) return;
        int fixedCount = 0;
        foreach (int viewId in views)
        {
            PhotonView pv = PhotonView.Find(viewId);
            ItemVehicle v = pv != null ? pv.GetComponent<ItemVehicle>() : null;
            // Views that are not found, or vehicles without destruction states, are skipped.
            if (v == null || v.destructionStates == null || v.destructionStates.Length == 0) continue;
            int last = v.destructionStates.Length - 1;
            // A vehicle already in its last state is not counted.
            if (v.currentDestructionStateIndex == last) continue;
            // A failure on one vehicle does not stop the others.
            try { v.SetDestructionStateLocal(last); fixedCount++; }
            catch (Exception e) { Log.Debug("client: wreck state for " + v.name + " failed: " + e.Message); }
        }
        if (fixedCount > 0) Log.Info($"client: set {fixedCount} vehicle(s) to the host's wrecked state");
    }
}

/// <summary>
/// When a late-joining client gets the host's blender state for spawning or finished spawning while its cap or
/// money is still shown, put the blender into its popped, empty state: cap, cap collider, bill soup and money
/// hidden and the bottom money scaled down.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(BlenderValuable), nameof(BlenderValuable.SetStateRPC))]
internal static class ValuableJoinerBlenderEmpty
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(BlenderValuable __instance, BlenderValuable.States state, PhotonMessageInfo _info)
    {
        if (__instance == null || PhotonNetwork.IsMasterClient || !ClientState.MaybeLate) return;
        if (state != BlenderValuable.States.Spawning && state != BlenderValuable.States.FinishedSpawning) return;
        // Only states that MasterOnlyRPC accepts are mirrored.
        if (!SemiFunc.MasterOnlyRPC(_info) || __instance.cap == null) return;
        // A missing money object counts as not shown.
        bool moneyOut = __instance.money != null && __instance.money.gameObject.activeSelf;
        // This check lets a repeated RPC change nothing.
        if (!__instance.cap.gameObject.activeSelf && !moneyOut) return;   // already shows the popped state
        __instance.cap.gameObject.SetActive(false);
        if (__instance.capCollider != null) __instance.capCollider.SetActive(false);
        if (__instance.billSoup != null) __instance.billSoup.gameObject.SetActive(false);
        if (__instance.money != null) __instance.money.gameObject.SetActive(false);
        if (__instance.moneyBot != null) __instance.moneyBot.localScale = EmptyMoneyScale;
        Log.Debug($"client: {__instance.name} shows the host's popped (empty) state");
    }

    private static readonly Vector3 EmptyMoneyScale = new Vector3(0.7f, 0.2f, 0.7f);
}

/// <summary>
/// A standalone fuse on a late-joining multiplayer client can be left with a standaloneFuseSpeed of zero. Give it
/// the default speed before Update runs, and reset a lerp value that is not a finite number.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(EnemyBangFuse), nameof(EnemyBangFuse.Update))]
internal static class ValuableJoinerFuseSpeed
{
    private const float DefaultSpeed = 12.5f;

    [HarmonyPrefix]
    private static void Prefix(EnemyBangFuse __instance, bool __runOriginal)
    {
        // If another prefix has already cancelled Update, nothing is changed.
        if (!__runOriginal) return;
        try
        {
            // Only a speed of zero or below is replaced. A fuse with a valid speed keeps it.
            if (__instance == null || !__instance.standalone || __instance.standaloneFuseSpeed > 0f) return;
            if (PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer() || !ClientState.MaybeLate) return;
            __instance.standaloneFuseSpeed = DefaultSpeed;
            // The lerp is reset only when it is NaN or infinite.
            if (float.IsNaN(__instance.standaloneFuseLerp) || float.IsInfinity(__instance.standaloneFuseLerp))
                __instance.standaloneFuseLerp = 0f;
        }
        catch (Exception e) { Log.Debug("client: fuse speed fix failed: " + e.Message); }
    }
}
