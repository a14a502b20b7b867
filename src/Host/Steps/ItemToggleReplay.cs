/*
 * Decides whether an item's toggle state may be replayed to a joiner, and records toggles on the
 * host. Allowed needs one Polled component and no Never component, refuses a tracker whose battery
 * reads 0, and then checks that every enabled persistent onToggle listener is on a fixed list of
 * type and method pairs. A Harmony postfix on ItemToggle.ToggleItemRPC marks the toggled item with
 * the "toggle" broadcast key when running as host.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

namespace LateJoin.Host.Steps
{
    internal static class ItemToggleReplay
    {
        private static readonly Type[] Polled =
        {
            typeof(ItemOrb), typeof(ItemGun), typeof(ItemCartCannonMain), typeof(ItemDrone),
            typeof(ItemWalkieTalkie), typeof(ItemLeafBlower), typeof(ItemTracker),
            typeof(ItemStaffTorque), typeof(ItemStaffVoid), typeof(ItemStaffZeroGravity)
        };

        /// <summary>
        /// Any of these components rules out replay, even when a Polled type is also present.
        /// </summary>
        private static readonly Type[] Never =
        {
            typeof(ItemUpgrade), typeof(ItemGrenade), typeof(ItemMine),
            typeof(ItemHealthPack), typeof(ItemLadder)
        };

        /// <summary>
        /// Each entry pairs a target type with a method name; a listener is accepted only when both
        /// match.
        /// </summary>
        private static readonly HashSet<ValueTuple<Type, string>> SafeListeners = new HashSet<ValueTuple<Type, string>>
        {
            (typeof(ItemDrone), "ButtonToggle"), (typeof(ItemDrone), "DeactivateDrone"),
            (typeof(ItemDrone), "RejectFromCube"), (typeof(ItemOrb), "RejectFromCube"),
            (typeof(ItemGun), "Misfire"), (typeof(ItemLeafBlower), "OnEnemyHit")
        };

        internal static bool Allowed(ItemToggle t)
        {
            if (t == null) return false;
            bool kind = false;
            foreach (Type c in Polled)
                if (t.GetComponent(c) != null) { kind = true; break; }
            if (!kind) return false;
            foreach (Type c in Never)
                if (t.GetComponent(c) != null) return false;
            // A tracker with a battery at 0 is refused. A tracker with no battery component passes
            // this check.
            if (t.GetComponent<ItemTracker>() != null)
            {
                ItemBattery bat = t.GetComponent<ItemBattery>();
                if (bat != null && bat.batteryLifeInt == 0) return false;
            }
            return ListenersSafe(t);
        }

        private static bool ListenersSafe(ItemToggle t)
        {
            UnityEvent ev = t.onToggle;
            // A missing event has no listeners, so it passes.
            if (ev == null) return true;
            int n = ev.GetPersistentEventCount();
            for (int i = 0; i < n; i++)
            {
                // Listeners set to Off never fire and are ignored, and so are listeners with a
                // null target.
                if (ev.GetPersistentListenerState(i) == UnityEventCallState.Off) continue;
                UnityEngine.Object target = ev.GetPersistentTarget(i);
                if (target == null) continue;
                string method = ev.GetPersistentMethodName(i);
                bool safe = false;
                foreach (ValueTuple<Type, string> ok in SafeListeners)
                    if (ok.Item1.IsInstanceOfType(target) && ok.Item2 == method) { safe = true; break; }
                if (!safe)
                {
                    Log.Debug("toggle replay skipped for " + t.name + ": onToggle -> " + target.GetType().Name + "." + method);
                    // A single listener that is not on the list blocks replay for the whole item.
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ItemToggle), "ToggleItemRPC")]
    internal static class ItemToggleRecord
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(ItemToggle __instance)
        {
            if (Net.IsHost) StickyUtil.MarkBroadcast(__instance, "toggle");
        }
    }
}
