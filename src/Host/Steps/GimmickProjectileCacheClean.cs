using System;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Steps;

// Removes the cached instantiation of an ended projectile, so later joiners do not receive it.
[HarmonyPatch(typeof(SlowProjectile), "DestroyLogic")]
internal static class GimmickProjectileCacheClean
{
    [HarmonyPrefix]
    private static void Prefix(SlowProjectile __instance, bool __runOriginal)
    {
        try
        {
            if (!__runOriginal || __instance == null || !Net.IsHost || PhotonNetwork.OfflineMode) return;
            // A projectile already flagged destroyed is skipped.
            if (__instance.destroyed) return;

            var view = __instance.GetComponent<PhotonView>();
            // Only host-owned root views created at runtime have their own instantiation event in
            // the cache. Scene views and child views are skipped.
            if (view == null || !view.isRuntimeInstantiated || view.InstantiationId <= 0 || view.ViewID != view.InstantiationId || !view.IsMine)
                return;
            int instantiationId = view.InstantiationId;

            // 202 is PUN's instantiation event; key 7 holds its instantiation id.
            var options = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };
            // Removes the cached instantiation event whose instantiation id matches, so later
            // joiners never create the ended projectile.
            PhotonNetwork.NetworkingClient.OpRaiseEvent(202,
                new ExitGames.Client.Photon.Hashtable { { (byte)7, instantiationId } }, options,
                ExitGames.Client.Photon.SendOptions.SendReliable);
            // Also clean the RPC buffers of the views that belong to this instantiation.
            foreach (var child in __instance.GetComponentsInChildren<PhotonView>(true))
                if (child != null && child.ViewID != 0 && child.InstantiationId == instantiationId)
                    PhotonNetwork.OpCleanRpcBuffer(child);
            Log.Debug("removed cache of ended projectile " + instantiationId + " (" + view.name + ")");
        }
        catch (Exception e) { Log.Warn("projectile cache clean failed: " + e.GetBaseException().Message); }
    }
}
