using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Client;

/// <summary>
/// On a late joiner, PhysGrabber.LateStart is held back until the host's stats have arrived or the wait runs out,
/// and only then does it run. Upgrades that arrived during the wait can be applied twice: once by the per-upgrade
/// handlers and once by LateStart. Check once after LateStart: if the grabber has exactly the stats the host
/// recorded, nothing happened twice and nothing is touched.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.LateStart))]
internal static class GrabberWaitForStats
{
    /// <summary>
    /// Wrapping __result defers the game's LateStart. The host and clients not marked as possibly
    /// late keep the original coroutine unchanged.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(PhysGrabber __instance, ref IEnumerator __result)
    {
        try
        {
            if (__result == null || __instance == null || Net.IsHost || !ClientState.MaybeLate) return;
            // The stats are read here, before the wrapped coroutine body has run. They are the
            // base that the host's upgrade counts are added to.
            __result = Wait(__instance, __result, __instance.grabStrength, __instance.throwStrength, __instance.grabRange);
        }
        catch (Exception e) { Log.Debug("client: grabber wait setup failed: " + e.Message); }
    }

    private static IEnumerator Wait(PhysGrabber g, IEnumerator original, float strengthBase, float throwBase, float rangeBase)
    {
        float since = Time.realtimeSinceStartup;
        // Polls every 0.2 s in real time. It ends when the stats arrive, when MaybeLate clears, or
        // after StatsWait seconds, whichever comes first.
        while (ClientState.MaybeLate && !ClientState.StatsReceived && Time.realtimeSinceStartup < since + ClientState.StatsWait)
            yield return new WaitForSeconds(0.2f);

        while (original.MoveNext()) yield return original.Current;

        // A failure here is logged and the coroutine still ends normally.
        try { Settle(g, strengthBase, throwBase, rangeBase); }
        catch (Exception e) { Log.Debug("client: grabber upgrade check failed: " + e.Message); }
    }

    private static void Settle(PhysGrabber g, float strengthBase, float throwBase, float rangeBase)
    {
        if (g == null || g.playerAvatar == null || !ClientState.MaybeLate || SemiFunc.MenuLevel()) return;

        StatsManager sm = StatsManager.instance;
        string id = SemiFunc.PlayerGetSteamID(g.playerAvatar);
        if (sm == null || string.IsNullOrEmpty(id)) return;

        // Example: with a base of 1 and two strength upgrades the desired value is 1.4. A grabber
        // holding 1.6 is one 0.2 step too high, so it is set back to 1.4.
        float desiredStrength = strengthBase
            + sm.playerUpgradeStrength.GetValueOrDefault(id, 0) * 0.2f;
        float desiredThrow = throwBase
            + sm.playerUpgradeThrow.GetValueOrDefault(id, 0) * 0.3f;
        float desiredRange = rangeBase
            + sm.playerUpgradeRange.GetValueOrDefault(id, 0) * 1f;

        // Each stat is corrected on its own, and only when its gap is a whole number of upgrade
        // steps. Any other gap is left as it is.
        bool strength = UpgradeSteps.Whole(desiredStrength - g.grabStrength, 0.2f);
        bool thrown = UpgradeSteps.Whole(desiredThrow - g.throwStrength, 0.3f);
        bool range = UpgradeSteps.Whole(desiredRange - g.grabRange, 1f);
        if (!strength && !thrown && !range) return;

        Log.Info($"client: grab upgrades of {g.playerAvatar.playerName} were counted twice " +
                 $"(strength {g.grabStrength} -> {desiredStrength}, throw {g.throwStrength} -> {desiredThrow}, " +
                 $"range {g.grabRange} -> {desiredRange}); fixed");
        if (strength) g.grabStrength = desiredStrength;
        if (thrown) g.throwStrength = desiredThrow;
        if (range) g.grabRange = desiredRange;
    }
}

/// <summary>
/// Marks the host's stats as received once the final chunk of the host's sync data has arrived.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(PunManager), nameof(PunManager.ReceiveSyncData))]
internal static class StatsReceivedFlag
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(bool finalChunk, PhotonMessageInfo _info)
    {
        if (!finalChunk || Net.IsHost) return;
        if (_info.Sender != null && _info.Sender == PhotonNetwork.MasterClient)
            ClientState.OnStatsSynced();
    }
}

/// <summary>
/// Inventory.LateStart is a coroutine that finds the local player's physGrabber, playerController and
/// playerAvatar to attach the inventory. If it ends without them, the inventory stays unlinked. After it has
/// run (or thrown), retry the link four times a second, up to two minutes.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(Inventory), nameof(Inventory.LateStart))]
internal static class InventoryRelink
{
    private const float MaxWait = 120f;

    [HarmonyPostfix]
    private static void Postfix(Inventory __instance, ref IEnumerator __result)
    {
        try
        {
            if (__result == null || __instance == null) return;
            __result = Run(__instance, __result);
        }
        catch (Exception e) { Log.Debug("client: inventory relink setup failed: " + e.Message); }
    }

    private static IEnumerator Run(Inventory inv, IEnumerator original)
    {
        // Remembers a failed coroutine so it is relinked even on a client that is not marked late.
        bool threw = false;
        while (true)
        {
            object step;
            // C# does not allow yield return inside a try with a catch, so the step is fetched
            // inside the try and yielded after it.
            try
            {
                if (!original.MoveNext()) break;
                step = original.Current;
            }
            catch (Exception e)
            {
                Log.Debug("client: Inventory.LateStart threw: " + e.Message);
                threw = true;
                break;
            }
            yield return step;
        }

        // Already linked: nothing to do. Otherwise only a late joiner, or a coroutine that threw, is relinked here.
        if (inv == null || (inv.physGrabber != null && inv.playerAvatar != null)) yield break;
        if (!threw && !ClientState.MaybeLate) yield break;

        float until = Time.realtimeSinceStartup + MaxWait;
        // Stops when the inventory is destroyed or after MaxWait. If no player is found, the
        // inventory stays unlinked.
        while (inv != null && Time.realtimeSinceStartup < until)
        {
            // Falls back to the PlayerController on the inventory's own object when the field is
            // unset.
            PlayerController pc = inv.playerController != null ? inv.playerController : inv.GetComponent<PlayerController>();
            PlayerAvatar avatar = pc != null ? pc.playerAvatarScript : null;
            if (avatar != null && avatar.physGrabber != null)
            {
                inv.playerController = pc;
                inv.physGrabber = avatar.physGrabber;
                inv.playerAvatar = avatar;
                Log.Info("client: linked the inventory to the local player late");
                yield break;
            }
            yield return new WaitForSeconds(0.25f);
        }
    }
}

/// <summary>
/// On a late joiner a hotbar slot can end its LateStart without being registered with the inventory. After the
/// game's own coroutine, retry every half second for up to two minutes and add the slot at its index with
/// InventorySpotAddAtIndex when that index is still empty.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(InventorySpot), nameof(InventorySpot.LateStart))]
internal static class InventorySpotReRegister
{
    private const float MaxWait = 120f;

    [HarmonyPostfix]
    private static void Postfix(InventorySpot __instance, ref IEnumerator __result)
    {
        try
        {
            if (__result == null || __instance == null || Net.IsHost || !ClientState.MaybeLate) return;
            __result = Run(__instance, __result);
        }
        catch (Exception e) { Log.Debug("client: slot re-register setup failed: " + e.Message); }
    }

    private static IEnumerator Run(InventorySpot spot, IEnumerator original)
    {
        while (true)
        {
            object step;
            try
            {
                if (!original.MoveNext()) break;
                step = original.Current;
            }
            catch (Exception e)
            {
                Log.Debug("client: InventorySpot.LateStart threw: " + e.Message);
                break;
            }
            yield return step;
        }
        float until = Time.realtimeSinceStartup + MaxWait;
        // Retrying also stops as soon as MaybeLate clears.
        while (spot != null && ClientState.MaybeLate && Time.realtimeSinceStartup < until)
        {
            bool done;
            try { done = TryRegister(spot); }
            catch (Exception e) { Log.Debug("client: slot re-register failed: " + e.Message); done = true; }
            if (done) yield break;
            yield return new WaitForSeconds(0.5f);
        }
    }

    private static bool TryRegister(InventorySpot spot)
    {
        Inventory inv = Inventory.instance;
        // Returning false means try again later; returning true ends the retries.
        if (inv == null || RunManager.instance == null) return false;
        // Nothing is registered in menus, the lobby or the arena; keep waiting instead.
        if (SemiFunc.MenuLevel() || SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsArena()) return false;
        List<InventorySpot> spots = inv.inventorySpots;
        int i = spot.inventorySpotIndex;
        // An index outside the list is treated as final, and no retry follows.
        if (spots == null || i < 0 || i >= spots.Count) return true;
        InventorySpot existing = spots[i];
        // The slot is already registered, or another slot holds the index: either way nothing is added on top.
        if (existing == spot) return true;
        if (existing != null) return true;
        inv.InventorySpotAddAtIndex(spot, i);
        Log.Info($"client: registered hotbar slot {i + 1} that the late join skipped");
        return true;
    }
}
