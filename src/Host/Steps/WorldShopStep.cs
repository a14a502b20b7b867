/*
 * Each yielded action sends one RPC to this joiner only. The conditions are checked when the list
 * is built, but the values passed (total cost, list contents, reroll counts, the player's view id)
 * are read when the action runs, so they reflect the host's state at send time.
 */
using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>
/// Shop state a joiner misses: the shopping list while in the shop, each
/// upgrade stand's broken state and reroll counts, the keycard door once
/// unlocked, and the player using each running cosmetic machine.
/// </summary>
internal sealed class WorldShopStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 610;
    public string Name => "World.Shop";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        var shop = ShopManager.instance;
        var pun = PunManager.instance;
        // The list is sent only on a shop level and only when both managers exist; the item names
        // and values are copied to arrays at send time.
        if (SemiFunc.RunIsShop() && shop != null && pun != null)
            yield return () => Net.Rpc(pun, "UpdateShoppingListRPC", e.Player,
                shop.totalCost, shop.shoppingListItemNames.ToArray(), shop.shoppingListItemValues.ToArray());

        foreach (var up in WorldSync.All<UpgradeStand>())
        {
            if (up == null) continue;
            // The broken flag goes first. The state RPC follows only if the stand is currently in
            // its Broken state, so a broken stand in any other state gets just the flag.
            if (up.isBroken)
            {
                yield return () => Net.Rpc(up, "SetBrokenRPC", e.Player);
                if (up.currentState == UpgradeStand.State.Broken)
                    yield return () => Net.Rpc(up, "StateSetRPC", e.Player, (int)UpgradeStand.State.Broken);
            }
            // A zero reroll count is never sent. A negative maximum is skipped, but a maximum of 0
            // is sent.
            if (up.rerollCount != 0)
                yield return () => Net.Rpc(up, "SyncRerollCountRPC", e.Player, up.rerollCount);
            if (up.maxRerollCount >= 0)
                yield return () => Net.Rpc(up, "SyncMaxRerollCountRPC", e.Player, up.maxRerollCount);
        }

        var door = ShopKeycardDoor.instance;
        if (door != null && door.currentState == ShopKeycardDoor.State.Unlocked)
            yield return () => Net.Rpc(door, "StateSetRPC", e.Player, (int)ShopKeycardDoor.State.Unlocked);

        foreach (var machine in WorldSync.All<CosmeticShopMachine>())
        {
            // A machine is replayed only while a player is using it, that player has a photon
            // view, and the machine is not Off.
            if (machine == null || machine.interactingPlayer == null) continue;
            var pv = machine.interactingPlayer.photonView;
            if (pv == null || machine.stateCurrent == CosmeticShopMachine.State.Off) continue;
            yield return () => Net.Rpc(machine, "InteractingPlayerSetRPC", e.Player,
                pv.ViewID, (int)machine.interactingRarity);
        }
    }
}
