/*
 * Rescues items that a rejoining player's inventory still points at. The host waits up to ten
 * seconds for the new avatar to spawn and report its Steam id, then reads the three inventory
 * slots for that id. It yields one Drop per equippable item in the scene, inactive ones included.
 * Drop clears the matching slot, moves the item beside the avatar and sends an Unequipping state
 * that names the host's avatar as the new owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>A rejoining player's inventory slots still name items that are held by their old, gone avatar. Each such item is dropped beside the player's new avatar and its slot is cleared.</summary>
internal sealed class RejoinerItemsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 125;
    public string Name => "Players.RejoinerItems";

    private const float SpawnWait = 10f;

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost || StatsManager.instance == null) yield break;

        GameDirector d = GameDirector.instance;
        var a = d == null || d.PlayerList == null ? null : d.PlayerList.FirstOrDefault(x => PlayerLinks.OwnedBy(x, e.Player));
        if (a == null) yield break;

        // Give the new avatar time to spawn and report its Steam id.
        float until = Time.realtimeSinceStartup + SpawnWait;
        // Yielding null makes the caller step again later. The loop ends once the id is known and
        // the avatar has spawned, or at the deadline, and a missing id then ends the step.
        while (a != null && (string.IsNullOrEmpty(a.steamID) || !a.spawned) && Time.realtimeSinceStartup < until)
            yield return null;
        if (a == null || string.IsNullOrEmpty(a.steamID)) yield break;

        StatsManager f = StatsManager.instance;
        int[] spots = [f.playerInventorySpot1.GetValueOrDefault(a.steamID, -1), f.playerInventorySpot2.GetValueOrDefault(a.steamID, -1), f.playerInventorySpot3.GetValueOrDefault(a.steamID, -1)];
        // A value of -1 marks an empty slot, whether it is stored that way or absent for this id.
        // When all three slots are empty there is nothing to rescue.
        if (spots.All(s => s == -1)) yield break;

        int level = JoinTracker.LevelSerial;
        foreach (var item in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            yield return () => Drop(item, a, spots, e, level);
    }

    private static void Drop(ItemEquippable item, PlayerAvatar a, int[] spots, JoinEntry e, int level)
    {
        if (item == null || a == null || item.currentState != ItemEquippable.ItemState.Held || item.ownerPlayerId <= 0)
            return;
        // Still held by a live avatar: nothing to rescue.
        var owner = PhotonView.Find(item.ownerPlayerId);
        if (owner != null && owner.GetComponent<PlayerAvatar>() != null) return;
        var attrs = item.GetComponent<ItemAttributes>();
        if (attrs == null || string.IsNullOrEmpty(attrs.instanceName)) return;
        // Slots hold the hash of an item's instance name, so the index found here is the
        // zero-based slot. For example, a match in the second slot gives 1 and is logged as spot
        // 2.
        int spot = Array.IndexOf(spots, attrs.instanceName.GetHashCode());
        if (spot < 0) return;

        var view = item.photonView;
        var phys = item.GetComponent<PhysGrabObject>();
        PlayerAvatar me = PlayerAvatar.instance;
        if (view == null || view.ViewID == 0 || phys == null || me == null || me.photonView == null || me.photonView.ViewID == 0) return;
        if (!e.Once($"RJI:{level}:{view.ViewID}")) return;

        // The slot is emptied before the item moves. The small random offset around the avatar's
        // vision point, or one unit above its feet, spreads out items dropped together.
        StatsManager.instance.PlayerInventoryUpdate(a.steamID, "", spot, true);
        var vt = a.PlayerVisionTarget != null ? a.PlayerVisionTarget.VisionTransform : null;
        Vector3 at = (vt != null ? vt.position : a.transform.position + Vector3.up) + UnityEngine.Random.insideUnitSphere * 0.2f;
        item.isForceUnequipping = true;
        item.teleportPosition = at;
        item.teleportPositionForcedTimer = 0.1f;
        phys.Teleport(at, Quaternion.identity);
        var rb = item.GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = false;

        int newOwner = me.photonView.ViewID;
        foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers)
            Net.Rpc(view, "RPC_UpdateItemState", p, (int)ItemEquippable.ItemState.Unequipping, -1, newOwner);
        // Other clients get the state RPC one by one, and the host applies it to itself through
        // view.RPC.
        view.RPC("RPC_UpdateItemState", PhotonNetwork.LocalPlayer, (int)ItemEquippable.ItemState.Unequipping, -1, newOwner);
        Log.Info($"{e.Name} rejoined; dropped their stranded {item.name} (spot {spot + 1}) next to them");
    }
}
