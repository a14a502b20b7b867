/*
 * Buffers the level-start run stats for players who join during the level, running on the host
 * after RunManager.ChangeLevel. It copies the runStats and itemsPurchased dictionaries from
 * StatsManager into a Photon Hashtable. It then sends them as a buffered ReceiveSyncData RPC to
 * the other players on the PunManager view. This happens only when LevelCacheWipe flagged a wipe
 * during the same call, and not for menu, lobby, tutorial, recording, splash or arena levels.
 * Failures are logged as warnings instead of being thrown.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Cache
{
    /// <summary>
    /// On a level change, buffers the level-start run stats on the PunManager view so that
    /// players who join during the level receive them.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class LevelStartStats
    {
        private const string Rpc = "ReceiveSyncData";
        private static readonly string[] Keys = { "runStats", "itemsPurchased" };

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyWrapSafe]
        private static void Postfix(RunManager __instance)
        {
            // The flag is read and reset before any early return, so a true value set during this
            // call never carries over into the next ChangeLevel.
            var wiped = LevelCacheWipe.WipeSentThisCall;
            LevelCacheWipe.WipeSentThisCall = false;
            try
            {
                if (!wiped || __instance == null || Cfg.StatsCache == null || !Cfg.StatsCache.Value) return;
                if (!Net.IsHost || !GameManager.Multiplayer() || PhotonNetwork.OfflineMode || __instance.gameOver) return;

                // As a postfix, this reads levelCurrent after ChangeLevel has run.
                var next = __instance.levelCurrent;
                if (next == null || next == __instance.levelMainMenu || next == __instance.levelLobbyMenu
                    || next == __instance.levelTutorial || next == __instance.levelRecording
                    || next == __instance.levelSplashScreen || SemiFunc.IsLevelArena(next)) return;

                var punManager = PunManager.instance;
                var statsManager = StatsManager.instance;
                if (punManager == null || statsManager == null || statsManager.dictionaryOfDictionaries == null) return;

                var view = punManager.photonView != null
                    ? punManager.photonView
                    : punManager.GetComponent<PhotonView>();
                // A ViewID of 0 means the view has no network id, so there is nothing to buffer an
                // RPC on.
                if (view == null || view.ViewID == 0) return;

                var values = new Hashtable();
                foreach (var key in Keys)
                {
                    if (!statsManager.dictionaryOfDictionaries.TryGetValue(key, out var local)
                        || local == null) continue;
                    // When stripTheseDictionaries has an entry for the key, entries equal to that
                    // value are left out. For example, with a default of 0, runStats {a:0, b:3}
                    // sends only {b:3}. Without a default, every entry with a non-null key is
                    // sent.
                    var defaultValue = 0;
                    var hasDefault = statsManager.stripTheseDictionaries != null
                        && statsManager.stripTheseDictionaries.TryGetValue(key, out defaultValue);
                    var entries = new Hashtable();
                    foreach (var kv in local)
                    {
                        if (kv.Key == null) continue;
                        if (hasDefault && kv.Value == defaultValue) continue;
                        entries[kv.Key] = kv.Value;
                    }
                    values[key] = entries;
                }
                // values is empty only when neither dictionary exists in dictionaryOfDictionaries.
                if (values.Count == 0) return;

                // The host's earlier buffered ReceiveSyncData on this view is cleared before the
                // new one is buffered.
                Net.RemoveHostBuffered(view.ViewID, Rpc);
                if (Net.RpcBufferedOthers(view, Rpc, values, false))
                    Log.Info("level change: cached the level-start stats for joiners"
                             + " (charging station " + GetInt(statsManager, "chargingStationChargeTotal")
                             + "%, " + GetCrystals(statsManager) + " crystals)");
            }
            catch (Exception e)
            {
                Log.Warn("level-start stats cache failed: " + e.GetBaseException().Message);
            }
        }

        private static int GetInt(StatsManager sm, string stat)
        {
            // A missing stat logs as -1, while a missing crystal count logs as 0.
            return sm.runStats != null && sm.runStats.TryGetValue(stat, out var v) ? v : -1;
        }

        private static int GetCrystals(StatsManager sm)
        {
            return sm.itemsPurchased != null && sm.itemsPurchased.TryGetValue("Item Power Crystal", out var v) ? v : 0;
        }
    }
}
