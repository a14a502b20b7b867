/*
 * Three host-only catch-up steps for the Generated stage, orders 204 to 206, that replay item
 * state to a late joiner. Each Build is a lazy iterator, so the host check and the scan run only
 * when the caller enumerates it. Each yielded action sends one targeted RPC to e.Player. Fields
 * read inside an action, such as ia.value or box.CurrentValue, take their value when the action
 * runs; values copied into locals first, such as the vehicle index or the box state, keep their
 * build-time value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    internal sealed class WorldItemValueStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 204; } }
        public string Name { get { return "World.ItemValues"; } }
        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost) { yield break; }
            ItemAttributes[] items = WorldSync.All<ItemAttributes>();
            for (int i = 0; i < items.Length; i++)
            {
                ItemAttributes ia = items[i];
                // Items whose value is 0 get no action.
                if (ia == null || ia.value == 0)
                {
                    continue;
                }
                yield return () =>
                {
                    Net.Rpc(ia, "GetValueRPC", e.Player, ia.value);
                };
            }
        }
    }

    internal sealed class WorldBatteryStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 205; } }
        public string Name { get { return "World.Batteries"; } }
        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost) { yield break; }
            ItemBattery[] items = WorldSync.All<ItemBattery>();
            for (int i = 0; i < items.Length; i++)
            {
                ItemBattery b = items[i];
                if (b == null)
                {
                    continue;
                }
                // Two actions per battery: the charge level first, then the on/off state.
                yield return () =>
                {
                    Net.Rpc(b, "BatteryFullPercentChangeRPC", e.Player,
                        b.batteryLifeInt, false, b.batteryLife, false);
                };
                yield return () =>
                {
                    Net.Rpc(b, "BatteryToggleRPC", e.Player, b.batteryActive);
                };
            }
        }
    }

    internal sealed class WorldItemStickyStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 206; } }
        public string Name { get { return "World.ItemSticky"; } }
        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost) { yield break; }
            ItemMine[] mines = WorldSync.All<ItemMine>();
            for (int i = 0; i < mines.Length; i++)
            {
                ItemMine m = mines[i];
                // Only armed mines and out-of-ammo guns are replayed; every other state is
                // skipped.
                if (m == null || m.state != ItemMine.States.Armed)
                {
                    continue;
                }
                yield return () =>
                {
                    Net.Rpc(m, "StateSetRPC", e.Player, (int)ItemMine.States.Armed);
                };
            }
            ItemGun[] guns = WorldSync.All<ItemGun>();
            for (int i = 0; i < guns.Length; i++)
            {
                ItemGun g = guns[i];
                if (g == null || g.stateCurrent != ItemGun.State.OutOfAmmo)
                {
                    continue;
                }
                yield return () =>
                {
                    Net.Rpc(g, "StateSetRPC", e.Player, (int)ItemGun.State.OutOfAmmo);
                };
            }
            ItemVehicle[] vehs = WorldSync.All<ItemVehicle>();
            for (int i = 0; i < vehs.Length; i++)
            {
                ItemVehicle v = vehs[i];
                if (v == null || v.destructionStates == null)
                {
                    continue;
                }
                // idx is capped one below the last destruction state, and an idx of 0 or less
                // means nothing to replay. With five states, last is 4 and a current index of 4
                // sends 3, while index 0 is skipped. An empty array gives last -1, so idx is at
                // most -2 and is skipped.
                int last = v.destructionStates.Length - 1;
                int idx = Math.Min(v.currentDestructionStateIndex, last - 1);
                if (idx <= 0 || WreckShown(v, e))
                {
                    continue;
                }
                yield return () =>
                {
                    // Checked again when the action runs, because the wreck may have been seen
                    // live or rebuilt between build and send.
                    if (v == null || WreckShown(v, e))
                    {
                        return;
                    }
                    Net.Rpc(v, "ChangeDestructionStateRPC", e.Player, idx);
                };
            }
            ItemToggle[] toggles = WorldSync.All<ItemToggle>();
            for (int i = 0; i < toggles.Length; i++)
            {
                ItemToggle t = toggles[i];
                // Skipped when off, already seen live by the joiner, or refused by
                // ItemToggleReplay. The action repeats these checks and also needs the toggle to
                // be live.
                if (t == null || !t.toggleState
                    || StickyUtil.SeenLive(e, t, "toggle") || !ItemToggleReplay.Allowed(t))
                {
                    continue;
                }
                yield return () =>
                {
                    if (StickyUtil.Live(t) && t.toggleState
                        && !StickyUtil.SeenLive(e, t, "toggle") && ItemToggleReplay.Allowed(t))
                    {
                        Net.Rpc(t, "ToggleItemRPC", e.Player, true, t.playerTogglePhotonID);
                    }
                };
            }
            ItemValuableBox[] boxes = WorldSync.All<ItemValuableBox>();
            for (int i = 0; i < boxes.Length; i++)
            {
                ItemValuableBox box = boxes[i];
                if (box == null)
                {
                    continue;
                }
                // A box gets its value when it is above zero, and its state only when Bombed or
                // Impacted; the two checks are independent.
                if (box.CurrentValue > 0f)
                {
                    yield return () =>
                    {
                        Net.Rpc(box, "UpdateValueRPC", e.Player, box.CurrentValue);
                    };
                }
                ItemValuableBox.State s = box.currentState;
                if (s == ItemValuableBox.State.Bombed || s == ItemValuableBox.State.Impacted)
                {
                    yield return () =>
                    {
                        Net.Rpc(box, "StateSetRPC", e.Player, (int)s);
                    };
                }
            }
        }

        /// <summary>
        /// True when the vehicle is wrecked and the joiner either saw the wreck live or
        /// VehicleWreckRebuildStep handled it; then no destruction state is sent.
        /// </summary>
        static bool WreckShown(ItemVehicle v, JoinEntry e)
        {
            return ValuableItemSync.Wrecked(v) && (StickyUtil.SeenLive(e, v, VehicleWreckRecord.Key)
                || VehicleWreckRebuildStep.Handled(e, v));
        }
    }
}
