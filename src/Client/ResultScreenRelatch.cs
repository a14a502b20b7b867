using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Client;

/// <summary>
/// The results screen can decide to skip itself before a late joiner's level has arrived. Once the level is
/// there, and the game has not yet reached its main state, re-enable it.
/// </summary>
internal static class ResultScreenRelatch
{
    internal static void AfterUpdateLevel()
    {
        if (!ClientState.MaybeLate) return;
        ResultScreenUI r = ResultScreenUI.instance;
        GameDirector gd = GameDirector.instance;
        if (r == null || gd == null || RunManager.instance == null) return;
        // Acts only when the screen has fetched, has decided to skip, and the run is now on a
        // level.
        if (!r.fetched || !r.skip || !SemiFunc.RunIsLevel()) return;
        // Relies on the order of gameState: Main and every state after it count as running.
        if (gd.currentState >= GameDirector.gameState.Main) return;  // the level is already running
        r.skip = false;
        Log.Info("client: results screen had decided this was not a level before the level arrived; re-enabled it");
    }
}

/// <summary>
/// A late-joining client that reaches the results screen while the extracted cosmetic tokens are still on cooldown
/// drops those tokens and skips the screen instead of processing them.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(ResultScreenUI), nameof(ResultScreenUI.Update))]
internal static class ResultScreenNoKick
{
    /// <summary>
    /// Runs before every Update, so the skip is set before the screen handles the tokens in that
    /// frame.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(ResultScreenUI __instance)
    {
        try
        {
            if (__instance == null || !ClientState.IsLateJoin) return;
            GameDirector gd = GameDirector.instance;
            RoundDirector rd = RoundDirector.instance;
            RunManager rm = RunManager.instance;
            if (gd == null || rd == null || rm == null) return;
            // Acts only while the game waits in EndWait.
            if (gd.currentState != GameDirector.gameState.EndWait) return;
            // Multiplayer clients only
            if (!SemiFunc.IsMultiplayer() || Photon.Pun.PhotonNetwork.IsMasterClient) return;
            // States are compared by order. Once the screen is past Fetched the tokens are not
            // touched.
            if (__instance.stateCurrent > ResultScreenUI.State.Fetched) return;
            List<SemiFunc.Rarity> cosmetics = rd.cosmeticWorldObjectsExtracted;
            if (cosmetics == null || cosmetics.Count == 0) return;
            // With no cooldown left, the tokens are processed normally.
            if (rm.cosmeticWorldObjectCooldown <= 0f) return;
            Log.Info($"client: joined {rm.cosmeticWorldObjectCooldown:0}s too close to the end of this level for " +
                     "cosmetic tokens; skipping them instead of being sent out of the game");
            // This clears RoundDirector's own list, so this client loses these tokens for the
            // level.
            cosmetics.Clear();
            __instance.skip = true;
        }
        catch (Exception ex) { Log.Debug("client: result screen guard failed: " + ex.Message); }
    }
}

/// <summary>
/// PlayerController.LateStart applies the stamina, sprint and jump upgrades the host records for this player.
/// After it has run, wait for the host's stats, then check once: stamina and sprint that differ by a whole number
/// of upgrade steps are corrected, and the extra jumps are corrected if the stats arrived only after LateStart.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.LateStart))]
internal static class ControllerUpgradeRead
{
    [HarmonyPostfix]
    private static void Postfix(PlayerController __instance, ref IEnumerator __result)
    {
        try
        {
            if (__result == null || __instance == null || Net.IsHost || !ClientState.MaybeLate) return;
            // Energy and sprint are read before the wrapped coroutine body has run and serve as
            // the base values.
            __result = Run(__instance, __result,
                __instance.EnergyStart, __instance.SprintSpeedUpgrades);
        }
        catch (Exception e) { Log.Debug("client: controller upgrade read setup failed: " + e.Message); }
    }

    private static IEnumerator Run(PlayerController pc, IEnumerator original, float energyBase, float sprintUpgradesBase)
    {
        while (original.MoveNext()) yield return original.Current;

        // Set only if the stats were still missing after LateStart. That is the only case in which
        // the jumps are compared.
        bool waited = false;
        float since = Time.realtimeSinceStartup;
        while (ClientState.MaybeLate && !ClientState.StatsReceived && Time.realtimeSinceStartup < since + ClientState.StatsWait)
        {
            waited = true;
            yield return new WaitForSeconds(0.2f);
        }

        try { Settle(pc, energyBase, sprintUpgradesBase, waited); }
        catch (Exception e) { Log.Debug("client: controller upgrade check failed: " + e.Message); }
    }

    private static void Settle(PlayerController pc, float energyBase, float sprintUpgradesBase, bool waited)
    {
        if (pc == null || pc.playerAvatarScript == null || !ClientState.MaybeLate || SemiFunc.MenuLevel()) return;

        StatsManager sm = StatsManager.instance;
        string id = SemiFunc.PlayerGetSteamID(pc.playerAvatarScript);
        if (sm == null || string.IsNullOrEmpty(id)) return;

        // Example: a base of 40 with two stamina upgrades gives 60. An EnergyStart of 80 is a gap
        // of -20, two steps, so it is corrected.
        float desiredEnergy = energyBase + sm.playerUpgradeStamina.GetValueOrDefault(id, 0) * 10f;
        float desiredSprint = sprintUpgradesBase + sm.playerUpgradeSpeed.GetValueOrDefault(id, 0);
        int desiredJump = sm.playerUpgradeExtraJump.GetValueOrDefault(id, 0);

        float energyGap = desiredEnergy - pc.EnergyStart;
        float sprintGap = desiredSprint - pc.SprintSpeedUpgrades;
        // Jumps are an absolute count, so any difference is corrected, but only when the wait
        // happened.
        bool jump = waited && pc.JumpExtra != desiredJump;

        bool energy = UpgradeSteps.Whole(energyGap, 10f);
        bool sprint = UpgradeSteps.Whole(sprintGap, 1f);

        if (!energy && !sprint && !jump)
        {
            if (energyGap != 0f || sprintGap != 0f)
                Log.Debug($"client: stamina/sprint differ by a non-upgrade amount ({energyGap}, {sprintGap}); left alone");
            return;
        }

        Log.Info($"client: stamina/sprint upgrades {(waited ? "were read before the host's stats" : "were counted twice")} " +
                 $"(energy {pc.EnergyStart} {energyGap:+0.##;-0.##;0}, sprint {pc.SprintSpeedUpgrades} " +
                 $"{sprintGap:+0.##;-0.##;0}, jump {pc.JumpExtra} -> {desiredJump}); fixed");
        if (energy)
        {
            pc.EnergyStart += energyGap;
            // Current energy moves by the same gap, kept within 0 and the new EnergyStart.
            pc.EnergyCurrent = Mathf.Clamp(pc.EnergyCurrent + energyGap, 0f, pc.EnergyStart);
        }
        if (sprint)
        {
            // All three sprint fields move by the same gap so they stay consistent with each
            // other.
            pc.SprintSpeed += sprintGap;
            pc.SprintSpeedUpgrades += sprintGap;
            pc.playerOriginalSprintSpeed += sprintGap;
        }
        if (jump) pc.JumpExtra = desiredJump;
    }
}

/// <summary>A gap counts as an upgrade applied wrongly only if it is a whole, non-zero number of upgrade
/// steps.</summary>
internal static class UpgradeSteps
{
    internal static bool Whole(float gap, float step)
    {
        // Example: -0.6 / 0.3 = -2.0, so n = -2 and the gap is whole. 0.05 / 0.2 = 0.25 rounds to
        // 0, which is not an upgrade.
        float steps = gap / step;
        int n = Mathf.RoundToInt(steps);
        // The 0.01 allowance absorbs float rounding in the division.
        return n != 0 && Mathf.Abs(steps - n) < 0.01f;
    }
}
