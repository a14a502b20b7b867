/*
 * Builds one deferred action per ItemEquippable, including inactive objects. At apply time, each
 * item still in the Equipped state with a player owner other than the joiner has its equipped
 * state, inventory slot and owner sent to the joiner.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;
using LateJoin.Core;

internal sealed class EquippedItemsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int         Order => 120;
    public string      Name  => "Players.EquippedItems";

    // Every equippable item, inactive ones included; the state is read at apply time.
    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        foreach (var item in Object.FindObjectsByType<ItemEquippable>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            yield return () => Send(item, e);
    }

    private static void Send(ItemEquippable item, JoinEntry e)
    {
        if (item == null || item.currentState != ItemEquippable.ItemState.Equipped) return;

        int ownerId = item.ownerPlayerId;
        // An owner id of zero or below means there is no player owner, so nothing is sent.
        if (ownerId <= 0) return;

        var owner = SemiFunc.PlayerAvatarGetFromPhotonID(ownerId);
        if (owner == null || PlayerLinks.OwnedBy(owner, e.Player)) return;

        // The state is sent as its int value, next to the slot index and owner id read at apply
        // time.
        Net.Rpc(item.photonView, nameof(ItemEquippable.RPC_UpdateItemState), e.Player,
            (int)ItemEquippable.ItemState.Equipped, item.inventorySpotIndex, ownerId);
    }
}
