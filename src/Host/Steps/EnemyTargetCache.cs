using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace LateJoin.Host.Steps;

// Puts the enemy spawn target registration into the room's event cache once per generated level, so later joiners
// receive it with their first batch.
[HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
internal static class EnemyTargetCache
{
    private const string Method = "EnemySpawnTargetRPC";
    private const bool LiveToOthers = false;

    /// <summary>
    /// The generator already cached. GenerateDoneApply may run again, so this allows one cache
    /// entry per generator. The echo guard reads it too.
    /// </summary>
    internal static LevelGenerator SentFor;
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(LevelGenerator __instance)
    {
        if (!Net.IsHost || Cfg.EnemyTargetCache == null || !Cfg.EnemyTargetCache.Value) return;
        // Only the current generator is cached, and only once.
        if (__instance == null || __instance != LevelGenerator.Instance || SentFor == __instance) return;
        if (!GameManager.Multiplayer() || PhotonNetwork.OfflineMode) return;
        var lv = __instance.Level;
        if (lv == null || !lv.HasEnemies || __instance.DebugNoEnemy || __instance.EnemiesSpawnTarget <= 0) return;
        var view = __instance.PhotonView;
        if (view == null || view.ViewID == 0) return;
        // Set before the send, so a failed or throwing send is never retried for this generator.
        SentFor = __instance;

        // Same shape as PUN's own RPC event.
        var data = new Hashtable { [(byte)0] = view.ViewID, [(byte)2] = PhotonNetwork.ServerTimestamp, [(byte)3] = Method, [(byte)4] = new object[] { 0 } };
        // The prefix key is added only when the prefix is positive, matching the event PUN builds.
        if (view.Prefix > 0) data[(byte)1] = (short)view.Prefix;
        data[(byte)9] = view.PersistAcrossSceneReset;
        // The room cache keeps the event for later joiners. The live copy goes only to the master
        // client, and the echo guard drops it there when it is the host's own.
        var options = new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache, Receivers = ReceiverGroup.MasterClient };
        try
        {
            // A false return is only logged, not retried.
            bool ok = PhotonNetwork.NetworkingClient.OpRaiseEvent(200, data, options, SendOptions.SendReliable); // 200: PUN's RPC event
            Log.Info("cached enemy registration for later joiners (target 0 after " + __instance.EnemiesSpawnTarget + ")" + (ok ? "" : ": send failed"));
        }
        catch (System.Exception e) { Log.Warn("caching the enemy target failed: " + e.GetBaseException().Message); }
    }
}

// Keeps the Photon echo of the join-time cache from running the vanilla receiver a second time on the generating host itself.
[HarmonyPatch(typeof(LevelGenerator), "EnemySpawnTargetRPC")]
internal static class EnemyTargetCacheEchoGuard
{
    [HarmonyPrefix]
    private static bool Prefix(LevelGenerator __instance, int _amount, PhotonMessageInfo _info, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        try
        {
            // Only a zero amount on the master client, for a generated level, can be the cached
            // echo.
            if (_amount != 0 || !PhotonNetwork.IsMasterClient || __instance == null || !__instance.Generated) return true;
            // Only the echo of this generator's own cache entry is dropped; the same RPC from any
            // other sender still runs.
            if (EnemyTargetCache.SentFor != __instance || _info.Sender == null || !_info.Sender.IsLocal) return true;
            Log.Debug("ignored the host's own cached enemy target echo");
            return false;
        } catch (System.Exception e) { Log.Debug("enemy target echo guard failed: " + e.Message); return true; }
    }
}
