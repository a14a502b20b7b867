/*
 * Host-side bookkeeping for valuables and items. Holds the broadcast keys that the Harmony
 * postfixes below pass to StickyUtil.MarkBroadcast, and three per-level caches: scale weights,
 * blender set times and view ids already forgotten. JoinTracker.NewLevel clears all three caches.
 * Dynamite and egg explosion postfixes call ForgetDestroyed, which logs the destruction through
 * ChildDestroyLog once per view id. A seat-request prefix refuses late senders on wrecked
 * vehicles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using LateJoin.Host.Cache;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace LateJoin.Host.Steps
{
    internal static class ValuableItemSync
    {
        internal const ModChannel.Kind WreckedVehicles = ModChannel.Kind.WreckedVehicles;

        // Broadcast keys for runtime state changes.
        internal const string BlenderState = "blender:state";
        internal const string JackhammerActive = "jackhammer:active";
        internal const string InstrumentAttach = "instrument:attach";
        internal const string RockLaunch = "rock:launch";
        internal const string CrystalAffect = "zerograv:crystal";
        internal const string ScaleState = "scale:state";
        internal const string BoxMessage = "box:message";
        /// <summary>
        /// One key per player avatar, so each affected player is recorded separately. For example,
        /// view id 1001 gives "zerograv:1001".
        /// </summary>
        internal static string PlayerAffect(int avatarViewId) { return "zerograv:" + avatarViewId; }

        /// <summary>
        /// Keyed by Unity instance id, with the weight value and unit as the host last received
        /// them.
        /// </summary>
        private static readonly Dictionary<int, ValueTuple<float, int>> Weights = new Dictionary<int, ValueTuple<float, int>>();
        /// <summary>
        /// View ids already passed to ForgetDestroyed during this level.
        /// </summary>
        private static readonly HashSet<int> Cleaned = new HashSet<int>();
        private static readonly Dictionary<int, float> BlenderSet = new Dictionary<int, float>();

        static ValuableItemSync()
        {
            // Unity instance ids and Photon view ids from a previous level must not carry over, so
            // all three caches are cleared on a new level.
            JoinTracker.NewLevel += delegate { Weights.Clear(); Cleaned.Clear(); BlenderSet.Clear(); };
        }

        // When the host last set each blender's state; cleared on a new level.
        internal static void MarkBlenderSet(BlenderValuable b)
        {
            if (b == null)
                return;
            // Each call overwrites the earlier time with realtimeSinceStartup.
            BlenderSet[b.GetInstanceID()] = Time.realtimeSinceStartup;
        }
        internal static float BlenderSetAt(BlenderValuable b)
        {
            // -1 stands for a null blender or one never set this level.
            if (b == null)
                return -1f;
            float at;
            return BlenderSet.TryGetValue(b.GetInstanceID(), out at) ? at : -1f;
        }

        // Last weight the host received per scale.
        internal static void SetWeight(ValuableScale s, float value, int unit)
        {
            if (s != null)
                Weights[s.GetInstanceID()] = new ValueTuple<float, int>(value, unit);
        }

        internal static bool TryWeight(ValuableScale s, out ValueTuple<float, int> w)
        {
            // When the method returns false, w stays at its default value.
            w = default(ValueTuple<float, int>);
            return s != null && Weights.TryGetValue(s.GetInstanceID(), out w);
        }

        internal static bool Wrecked(ItemVehicle v)
        {
            // Wrecked means the vehicle is on its last destruction state; with 4 states that is
            // index 3. An empty state array never counts as wrecked.
            return v != null && v.destructionStates != null && v.destructionStates.Length > 0
                && v.currentDestructionStateIndex == v.destructionStates.Length - 1;
        }
        internal static void ForgetDestroyed(PhotonView pv, string what)
        {
            // Cleaned.Add returns false for a repeated id, so each view is handled at most once
            // per level. The id is also recorded for views that fail the check below.
            if (!Net.IsHost || pv == null || pv.ViewID == 0 || !Cleaned.Add(pv.ViewID))
                return;
            if (pv.GetComponent<PhysGrabObject>() == null) // grabbable objects only
                return;
            // Builds message info with the local player as sender and the current server
            // timestamp, as if the host had sent the destroy itself.
            ChildDestroyLog.OnHostDestroy(pv, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, pv));
            Log.Debug(string.Format("{0}: {1} ({2}) will not reach later joiners", what, pv.name, pv.ViewID));
        }
    }

    // Only detonations sent by the master client are recorded.
    [HarmonyPatch(typeof(ValuableDesertExplosiveTowerDynamite), "ExplodeRPC")]
    internal static class ValuableItemDynamiteForget
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ValuableDesertExplosiveTowerDynamite __instance, PhotonMessageInfo _info)
        {
            if (!Net.IsHost || __instance == null)
                return;
            if (_info.Sender == null || _info.Sender != PhotonNetwork.MasterClient)
                return;
            // The PhotonView is searched on the dynamite and on its parents.
            ValuableItemSync.ForgetDestroyed(__instance.GetComponentInParent<PhotonView>(), "exploded dynamite");
        }
    }

    [HarmonyPatch(typeof(ValuableEgg), "Explode")]
    internal static class ValuableItemEggForget
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ValuableEgg __instance)
        {
            if (!Net.IsHost || __instance == null)
                return;
            ValuableItemSync.ForgetDestroyed(__instance.GetComponent<PhotonView>(), "exploded egg");
        }
    }

    [HarmonyPatch(typeof(ItemVehicle), "RequestSeatRPC")]
    internal static class ValuableItemWreckSeatGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemVehicle __instance, int _seatIndex, PhotonMessageInfo _info, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, it stays skipped.
            if (!__runOriginal)
                return false;
            // If the guard throws, it returns true and lets the original handle the request.
            try
            {
                // Returning true lets the original run. The request is refused only on the host,
                // for a wrecked vehicle and a late sender.
                if (!Net.IsHost || !ValuableItemSync.Wrecked(__instance) || !LateSender(_info.Sender))
                    return true;
                Log.Debug(string.Format("refused a seat request for the wrecked {0} (seat {1})", __instance.name, _seatIndex));
                return false;
            }
            catch (Exception e) { Log.Debug("wreck seat guard failed: " + e.Message); return true; }
        }

        private static bool LateSender(Player p)
        {
            // A late sender is a non-local player who is either tracked by JoinTracker or has a
            // late-arrival time recorded.
            return p != null && !p.IsLocal && (JoinTracker.Get(p) != null || JoinTracker.LateArrivalTime(p.ActorNumber, out _));
        }
    }

    // Host records runtime state changes so later joiners receive them.
    [HarmonyPatch(typeof(BlenderValuable), "SetStateRPC")]
    internal static class ValuableItemBlenderStateRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(BlenderValuable __instance)
        {
            if (!Net.IsHost)
                return;
            // Records the broadcast key and also the time the host set the state, which
            // BlenderSetAt reads back.
            StickyUtil.MarkBroadcast(__instance, ValuableItemSync.BlenderState);
            ValuableItemSync.MarkBlenderSet(__instance);
        }
    }

    [HarmonyPatch(typeof(JackhammerValuable), "SetStateRPC")]
    internal static class ValuableItemJackhammerRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(JackhammerValuable __instance, JackhammerValuable.States state) // Active only
        {
            // Other jackhammer states are not recorded.
            if (Net.IsHost && state == JackhammerValuable.States.Active)
                StickyUtil.MarkBroadcast(__instance, ValuableItemSync.JackhammerActive);
        }
    }

    [HarmonyPatch(typeof(ValuableMusicInstrument), "SetStateRPC")]
    internal static class ValuableItemInstrumentRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ValuableMusicInstrument __instance, ValuableMusicInstrument.State state) // Attached only
        {
            // Other instrument states are not recorded.
            if (Net.IsHost && state == ValuableMusicInstrument.State.Attached)
                StickyUtil.MarkBroadcast(__instance, ValuableItemSync.InstrumentAttach);
        }
    }

    [HarmonyPatch(typeof(RockSlideRock), "LaunchRPC")]
    internal static class ValuableItemRockLaunchRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(RockSlideRock __instance)
        {
            if (Net.IsHost)
                StickyUtil.MarkBroadcast(__instance, ValuableItemSync.RockLaunch);
        }
    }

    [HarmonyPatch(typeof(ValuableDesertZeroGravCrystal), "CrystalZeroGravityAffectRPC")]
    internal static class ValuableItemCrystalAffectRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ValuableDesertZeroGravCrystal __instance)
        {
            if (Net.IsHost)
                StickyUtil.MarkBroadcast(__instance, ValuableItemSync.CrystalAffect);
        }
    }

    [HarmonyPatch(typeof(ValuableDesertZeroGravCrystal), "PlayerZeroGravityAffectRPC")]
    internal static class ValuableItemPlayerAffectRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ValuableDesertZeroGravCrystal __instance, int _playerViewID)
        {
            if (Net.IsHost)
                StickyUtil.MarkBroadcast(__instance, ValuableItemSync.PlayerAffect(_playerViewID));
        }
    }

    [HarmonyPatch(typeof(ValuableScale), "UpdateStateRPC")]
    internal static class ValuableItemScaleStateRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ValuableScale __instance)
        {
            if (Net.IsHost)
                StickyUtil.MarkBroadcast(__instance, ValuableItemSync.ScaleState);
        }
    }

    [HarmonyPatch(typeof(ValuableScale), "UpdateWeightRPC")]
    internal static class ValuableItemScaleWeightRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ValuableScale __instance, float _weightValue, int _weightUnit)
        {
            // Weights are only cached, not broadcast; TryWeight reads them back later.
            if (Net.IsHost)
                ValuableItemSync.SetWeight(__instance, _weightValue, _weightUnit);
        }
    }

    [HarmonyPatch(typeof(ItemValuableBox), "ScreenMessageRPC")]
    internal static class ValuableItemBoxMessageRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ItemValuableBox __instance, int message)
        {
            if (!Net.IsHost)
                return;
            // Only the NewRecord and Value messages are recorded; any other value is ignored.
            if (message == (int)ItemValuableBox.Message.NewRecord || message == (int)ItemValuableBox.Message.Value)
                StickyUtil.MarkBroadcast(__instance, ValuableItemSync.BoxMessage);
        }
    }
}
