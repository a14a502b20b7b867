/*
 * Host-side cleanup and list sizing for objects that keep per-player state. Before a grab area or
 * static grab object updates, its grabber list is pruned of entries whose grabber was destroyed or
 * lacks a grab point. Before the gumball valuable checks for players that left, its three
 * per-player lists are padded to the current player count. Every prefix catches its own exceptions
 * and logs them at debug level, so the game's method still runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Spawn
{
    /// <summary>Removes grabbers that no longer exist, or have no grab point, from a grab list.</summary>
    internal static class DeadGrabbers
    {
        internal static void Prune(List<PhysGrabber>? list, Object where)
        {
            if (list == null) return;
            // Walks from the end so RemoveAt does not shift items not yet visited. Unity's null
            // check also treats destroyed grabbers as missing.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                PhysGrabber pg = list[i];
                if (!pg || !pg.physGrabPoint)
                {
                    list.RemoveAt(i);
                    Log.Info("removed a departed player's grab from " + (where ? where.name : "an object"));
                }
            }
        }
    }

    /// <summary>Host cleanup of departed players' grabs before a grab area updates.</summary>
    [HarmonyPatch(typeof(PhysGrabObjectGrabArea), "Update")]
    internal static class GrabAreaGuard
    {
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObjectGrabArea __instance)
        {
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Prefers the dynamic object's grab list and falls back to the static object's.
                // When neither is set it passes null, which Prune ignores.
                DeadGrabbers.Prune(__instance.physGrabObject ? __instance.physGrabObject.playerGrabbing
                    : __instance.staticGrabObject ? __instance.staticGrabObject.playerGrabbing : null, __instance);
            }
            catch (System.Exception e)
            {
                Log.Debug("grab area guard failed: " + e.GetBaseException().Message);
            }
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), "Update")]
    internal static class StaticGrabGuard
    {
        [HarmonyPrefix]
        private static void Prefix(StaticGrabObject __instance)
        {
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (__instance.playerGrabbing.Count > 0) DeadGrabbers.Prune(__instance.playerGrabbing, __instance);
            }
            catch (System.Exception e)
            {
                Log.Debug("static grab guard failed: " + e.GetBaseException().Message);
            }
        }
    }

    /// <summary>Grows the gumball's per-player lists (sight flags, previously-seen flags and eye lines) to the
    /// current player count before it checks for players that left.</summary>
    [HarmonyPatch(typeof(GumballValuable), nameof(GumballValuable.CheckForLeftPlayers))]
    internal static class GumballPlayerLists
    {
        [HarmonyPrefix]
        private static void Prefix(GumballValuable __instance)
        {
            try
            {
                // Singleplayer is skipped. A client continues only while in a room with client
                // fixes enabled.
                if (__instance == null || !SemiFunc.IsMultiplayer()) return;
                if (!Net.IsHost)
                {
                    if (!PhotonNetwork.InRoom || !Cfg.ClientFixes.Value) return;
                }
                var players = SemiFunc.PlayerGetList();
                if (players == null) return;
                // Lists only grow. With 2 entries each and 3 players, one false is added to each
                // flag list and one line is built for players[2]; longer lists are left as they
                // are.
                int target = players.Count;
                while (__instance.playerInSight.Count < target) __instance.playerInSight.Add(false);
                while (__instance.previouslySeenList.Count < target) __instance.previouslySeenList.Add(false);
                while (__instance.hypnosisLines.Count < target)
                {
                    // the avatar the new line represents, by its index in the player list
                    PlayerAvatar? avatar = __instance.hypnosisLines.Count < players.Count ? players[__instance.hypnosisLines.Count] : null;
                    // Each new line is created at the gumball and parented under its line holder.
                    // It is bound to its avatar when both exist, and left inactive.
                    GameObject line = Object.Instantiate(__instance.hypnosisLine, __instance.transform.position, Quaternion.identity);
                    line.transform.SetParent(__instance.HypnosisLinesParenTransform);
                    EyeLines? eye = line.GetComponent<EyeLines>();
                    if (eye != null && avatar != null) eye.InitializeLine(avatar);
                    line.SetActive(false);
                    __instance.hypnosisLines.Add(line);
                }
            }
            catch (System.Exception e)
            {
                Log.Debug("gumball list grow: " + e.Message);
            }
        }
    }
}
