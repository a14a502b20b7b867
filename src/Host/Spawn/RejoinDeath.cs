using System;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Spawn;

/// <summary>
/// Records on the host a player's death that happens now.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
internal static class RecordPlayerDeath
{
    [HarmonyPrefix]
    static void Prefix(PlayerAvatar __instance, out bool __state)
    {
        __state = true; // unknown: count as already dead, leave his record untouched
        try
        {
            // True means already dead (or null); the postfix then leaves the record alone, so only
            // a change from alive to dead is recorded.
            __state = __instance == null || __instance.deadSet;
        }
        catch
        {
            /* the method runs anyway */
        }
    }

    [HarmonyPostfix, HarmonyWrapSafe]
    static void Postfix(PlayerAvatar __instance, bool __state)
    {
        if (!Net.IsHost || __state || __instance == null || !__instance.deadSet)
            return; // not a death that happened now
        Steps.WorldClock.Mark(__instance, "death");
        RejoinDeath.OnDeath(__instance);
    }
}

/// <summary>
/// Clears the recorded death on the host once the player is alive again.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
internal static class RecordPlayerRevive
{
    [HarmonyPostfix, HarmonyWrapSafe]
    static void Postfix(PlayerAvatar __instance)
    {
        // A revive that did not clear deadSet keeps the death on record.
        if (Net.IsHost && __instance != null && !__instance.deadSet)
            RejoinDeath.OnRevive(__instance);
    }
}

/// <summary>
/// Remembers by Steam ID who died this level; cleared when a new level starts.
/// </summary>
internal static class RejoinDeath
{
    /// <summary>
    /// Keyed by Steam ID, so the record outlives a reconnect. Players without a Steam ID are never
    /// recorded.
    /// </summary>
    private static readonly HashSet<string> DiedThisLevel = new();

    static RejoinDeath()
        => JoinTracker.NewLevel += () => DiedThisLevel.Clear();

    internal static bool Died(PlayerAvatar a)
        => a != null && !string.IsNullOrEmpty(a.steamID) && DiedThisLevel.Contains(a.steamID);

    internal static void OnDeath(PlayerAvatar a)
    {
        if (a == null || string.IsNullOrEmpty(a.steamID)) return;
        // Levels only.
        if (RunManager.instance == null || !SemiFunc.RunIsLevel()) return;
        DiedThisLevel.Add(a.steamID);
    }

    internal static void OnRevive(PlayerAvatar a)
    {
        if (a != null && !string.IsNullOrEmpty(a.steamID))
            DiedThisLevel.Remove(a.steamID);
    }
}

/// <summary>
/// Keeps a player who died this level dead after a rejoin (Core.Cfg.RejoinKeepsDeath): waits up
/// to HealthWait seconds for the avatar's health to be set, then sends PlayerDeathRPC to every
/// other player and to the host itself.
/// </summary>
internal sealed class RejoinDeathStep : ICatchUpStep
{
    private const float HealthWait = 3f;

    public CatchUpStage Stage => CatchUpStage.Joined;
    public int Order => 100;
    public string Name => "Players.RejoinDeath";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost || !Cfg.RejoinKeepsDeath.Value
            || RunManager.instance == null || !SemiFunc.RunIsLevel()) yield break;
        var own = Own(e);
        if (!RejoinDeath.Died(own)) yield break;
        // Each yield of null waits one step, for up to 3 s. After the timeout the kill is still
        // queued, even if health was never set.
        var until = Time.realtimeSinceStartup + HealthWait;
        while (own != null && own.playerHealth != null
               && !own.playerHealth.healthSet && Time.realtimeSinceStartup < until)
            yield return null;

        yield return () => Kill(own, e);
    }

    private static PlayerAvatar Own(JoinEntry e)
    {
        var director = GameDirector.instance;
        if (director == null || director.PlayerList == null)
            return null;
        foreach (var avatar in director.PlayerList)
        {
            if (Steps.PlayerLinks.OwnedBy(avatar, e.Player))
                return avatar;
        }
        return null;
    }

    private static void Kill(PlayerAvatar own, JoinEntry e)
    {
        // Everything is checked again because the avatar may have died, been revived or left the
        // level during the wait.
        if (own == null || own.deadSet || own.isDisabled
            || !SemiFunc.RunIsLevel()
            || !RejoinDeath.Died(own)) return;
        var photonView = own.photonView;
        if (photonView == null || photonView.ViewID == 0) return;
        if (!Steps.PlayerLinks.HeadLinked(own))
        {
            Log.Info(e.Name + " died earlier this level, but their death head is not linked; leaving them alive");
            return;
        }
        Log.Info(e.Name + " died earlier this level; keeping them dead on rejoin");
        // Each other player is sent PlayerDeathRPC separately, then the host runs it for itself
        // through its own LocalPlayer.
        foreach (var other in PhotonNetwork.PlayerListOthers)
            Net.Rpc(photonView, "PlayerDeathRPC", other, -1);
        photonView.RPC(nameof(PlayerAvatar.PlayerDeathRPC), PhotonNetwork.LocalPlayer, -1);
    }
}
