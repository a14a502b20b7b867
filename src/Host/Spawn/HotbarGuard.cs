using System;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Spawn;

/// <summary>
/// On the host: a late joiner whose hotbar slots did not register asks again and again to store an
/// item in a slot that already holds one of theirs. The first such request marks them as
/// unregistered, hands their stored items back and declines their hotbar requests until the next
/// level. Taking an item out of a slot, or a forced unequip on their death, proves the slots work.
/// </summary>
internal static class HotbarGuard
{
    enum SlotState
    {
        /// No verdict yet.
        Unknown,
        /// Their slots work: their requests are answered.
        Registered,
        /// Their slots did not register: their requests are declined until the level changes.
        Unregistered,
    }

    /// State by actor number.
    private static readonly Dictionary<int, SlotState> States = new();
    /// ViewID of each item -> when we answered an equip of it, this level.
    private static readonly Dictionary<int, float> EquippedAt = new();
    private static readonly HashSet<int> Told = new();
    /// How long an item we just equipped for them does not count as an old equip in the slot.
    private const float ProofAfterSeconds = 1f;

    /// <summary>
    /// Clearing all three on a new level means a verdict lasts one level only: an Unregistered
    /// player starts the next level as Unknown and is judged again.
    /// </summary>
    static HotbarGuard()
        => JoinTracker.NewLevel += () =>
        {
            States.Clear();
            EquippedAt.Clear();
            Told.Clear();
        };

    /// <summary>
    /// The null check keeps the guard off until the config entry exists.
    /// </summary>
    private static bool Active => Net.IsHost && Cfg.HotbarGuard != null && Cfg.HotbarGuard.Value;

    /// Players whose slot registration is in doubt: remote players who arrived from the menu and
    /// are not known to run the mod.
    private static bool Concerned(Player p)
    {
        // Non-concerned players never get a state, so their requests always pass untouched.
        if (p == null || p.IsLocal) return false;
        if (p.IsLocal || !JoinTracker.ArrivedFromMenu(p.ActorNumber)) return false;
        var e = JoinTracker.Get(p.ActorNumber);
        return !ModChannel.ModdedActors.Contains(p.ActorNumber) && (e == null || !e.Modded);
    }

    private static SlotState StateOf(int actor)
        => States.TryGetValue(actor, out var s) ? s : SlotState.Unknown;

    private static Player OwnerOfGrabber(int grabberViewId)
    {
        var view = grabberViewId > 0 ? PhotonView.Find(grabberViewId) : null;
        return view != null ? view.Owner : null;
    }

    /// Marks a concerned player's slots as working.
    internal static void ProveRegistered(Player p, string how)
    {
        // An early return for Registered keeps the "slots work" line to once per player per level.
        if (p == null || !Concerned(p) || StateOf(p.ActorNumber) == SlotState.Registered)
            return;
        var was = StateOf(p.ActorNumber);
        States[p.ActorNumber] = SlotState.Registered;
        Log.Info($"hotbar: {p.NickName}'s hotbar slots work ({how})" +
                 (was == SlotState.Unregistered
                     ? "; their hotbar requests are answered again"
                     : ""));
    }

    /// True when another item, equipped in our game by this grabber into the same slot, holds it
    /// and was not equipped a moment ago.
    private static bool OldEquipInSlot(int grabberViewId, int spotIndex,
                                       ItemEquippable except, float now)
    {
        // This scans every ItemEquippable in the scene on each judged request.
        foreach (var e in UnityEngine.Object.FindObjectsByType<ItemEquippable>(
                     FindObjectsSortMode.None))
        {
            if (e == null || e == except || e.photonView == null) continue;
            if (e.currentState != ItemEquippable.ItemState.Equipped ||
                e.ownerPlayerId != grabberViewId || e.inventorySpotIndex != spotIndex)
                continue;
            // Example: an equip answered at 10.0 s and a repeat at 10.6 s gives 0.6 < 1, so it is
            // skipped. At 11.2 s it counts as an old equip.
            if (EquippedAt.TryGetValue(e.photonView.ViewID, out var at) &&
                now - at < ProofAfterSeconds)
                continue; // equipped by their own last request a moment ago
            return true;
        }
        return false;
    }

    /// Sends RPC_StartUnequip to the player for every item of their grabber that is equipped in
    /// our game; returns how many were sent.
    private static int Rescue(Player p, int grabberViewId)
    {
        var returned = 0;
        foreach (var e in UnityEngine.Object.FindObjectsByType<ItemEquippable>(
                     FindObjectsSortMode.None))
        {
            if (e == null || e.photonView == null) continue;
            if (e.currentState != ItemEquippable.ItemState.Equipped ||
                e.ownerPlayerId != grabberViewId) continue;
            // Only sends that Net.Rpc reports as made are counted. Each item gets one RPC,
            // addressed to this player alone.
            if (Net.Rpc(e.photonView, "RPC_StartUnequip", p, grabberViewId))
                returned++;
        }
        return returned;
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
    internal static class RequestEquip
    {
        [HarmonyPrefix]
        static bool Prefix(ItemEquippable __instance, bool __runOriginal, int spotIndex,
                           int physGrabberPhotonViewID, PhotonMessageInfo _info)
        {
            // Another prefix already skipped the original, so skipping again keeps that outcome.
            if (!__runOriginal) return false; // another mod already declined it
            try
            {
                if (!Active) return true;
                var sender = _info.Sender;
                if (sender == null || sender.IsLocal) return true;
                if (!Concerned(sender)) return true;
                // Only requests through the sender's own grabber are judged here.
                var owner = OwnerOfGrabber(physGrabberPhotonViewID);
                // A request naming someone else's grabber, or a grabber view that cannot be found,
                // is left to the game.
                if (owner == null || owner.ActorNumber != sender.ActorNumber) return true;

                switch (StateOf(sender.ActorNumber))
                {
                    case SlotState.Registered:
                        return true; // their slots work
                    case SlotState.Unregistered:
                        if (Told.Add(sender.ActorNumber))
                            Log.Info($"hotbar: not answering {sender.NickName}'s hotbar " +
                                     "requests until the next level (their slots did not " +
                                     "register on the late join)");
                        return false;
                }

                // realtimeSinceStartup ignores timeScale, so a pause or slowdown does not stretch
                // the 1 s window.
                var now = Time.realtimeSinceStartup;
                if (OldEquipInSlot(physGrabberPhotonViewID, spotIndex, __instance, now))
                {
                    // Adding to Told here stops the Unregistered branch from logging a second line
                    // on their next request.
                    States[sender.ActorNumber] = SlotState.Unregistered;
                    Told.Add(sender.ActorNumber);
                    var returned = Rescue(sender, physGrabberPhotonViewID);
                    Log.Info($"hotbar: {sender.NickName} asked to store an item in slot {spotIndex + 1}, " +
                             $"which already holds one of theirs: their slots did not " +
                             $"register on the late join. Gave {returned} stored item(s) back; their hotbar requests " +
                             "are not answered until the next level (the item stays in their hand)");
                    // Skipping the original declines this equip as well; the item stays in their
                    // hand.
                    return false;
                }
                // Remember when an idle item was equipped for them, so a repeat within
                // ProofAfterSeconds does not count as an old equip in the slot.
                if (__instance != null && __instance.photonView != null &&
                    __instance.currentState == ItemEquippable.ItemState.Idle)
                {
                    // Only Idle items are stamped, so a request on an item already equipped keeps
                    // its earlier time.
                    EquippedAt[__instance.photonView.ViewID] = now;
                    Log.Debug($"hotbar: answering {sender.NickName}'s equip into slot {spotIndex + 1} " +
                              "(slots not proven either way yet)");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("hotbar guard failed: " + ex.GetBaseException().Message);
                return true; // never let the guard itself break gameplay
            }
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_StartUnequip")]
    internal static class StartUnequip
    {
        // A remote player taking an item out of a slot proves their slots work.
        [HarmonyPostfix, HarmonyWrapSafe]
        static void Postfix(int requestingPlayerId)
        {
            if (!Active) return;
            // requestingPlayerId is resolved as a grabber view ID. Zero or negative IDs, or an
            // unknown view, prove nothing.
            var sender = OwnerOfGrabber(requestingPlayerId);
            if (sender != null && !sender.IsLocal)
                ProveRegistered(sender, "they took an item out of a slot");
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_CompleteUnequip")]
    internal static class CompleteUnequip
    {
        // Only a forced unequip sent by a remote player counts as proof.
        [HarmonyPostfix, HarmonyWrapSafe]
        static void Postfix(bool isForceUnequip, PhotonMessageInfo _info)
        {
            if (!Active || !isForceUnequip) return;
            // The host's own forced unequips never prove a remote player's slots.
            if (_info.Sender == null || _info.Sender.IsLocal) return;
            ProveRegistered(_info.Sender, "their death dropped a stored item");
        }
    }
}
