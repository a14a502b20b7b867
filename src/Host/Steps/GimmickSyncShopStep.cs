using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

// Catch-up (generated): shop radio clips and the shopkeeper's wake state for a joiner who has not seen them yet.
internal sealed class GimmickSyncShopStep : ICatchUpStep
{
    public GimmickSyncShopStep() => GimmickSync.Init();
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 775;
    public string Name => "Gimmick.Shop";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        // Radios whose last clip change the joiner has not reached get their current clip sent.
        foreach (var r in StickyUtil.All<ShopRadio>()) if (r != null && !GimmickSync.ReachedGenerated(e, WorldClock.At(r, "clip")))
            yield return () => Radio(r, e);

        // A shopkeeper whose wake the joiner has not reached is woken for him, unless he sleeps or is busy reacting.
        foreach (var sk in StickyUtil.All<ShopKeeper>())
            if (sk != null && sk.onOffSwitchLight != null
                && !GimmickSync.ReachedGenerated(e, WorldClock.At(sk, "wake")))
                yield return () =>
                {
                    // Apply re-checks that the shopkeeper is live and its switch light is active;
                    // an inactive light skips the wake.
                    if (!StickyUtil.Live(sk) || sk.onOffSwitchLight == null || !sk.onOffSwitchLight.activeSelf) return;
                    if (sk.currentState == ShopKeeper.State.Sleep || sk.InRuckusFlow() || sk.InItemReactionFlow()) return;
                    Net.Rpc(sk, "WakeUpRPC", e.Player);
                };
    }

    // The current clip is looked up in the radio's clip list; a damaged radio sends its health along.
    private static readonly FieldInfo SoundClips = AccessTools.Field(typeof(Sound), "Sounds");
    /// <summary>
    /// Both fields are looked up once by reflection. If either is missing, Radio sends nothing.
    /// </summary>
    private static readonly FieldInfo RadioClips = AccessTools.Field(typeof(ShopRadio), "shopMusicClips");
    private static void Radio(ShopRadio r, JoinEntry e)
    {
        if (!StickyUtil.Live(r) || r.shopMusic == null || SoundClips == null || RadioClips == null) return;
        // The first entry of the Sound's list is taken as the current clip; an empty list sends
        // nothing.
        var sounds = SoundClips.GetValue(r.shopMusic) as Array;
        if (sounds == null || sounds.Length == 0) return;
        var clips = RadioClips.GetValue(r) as System.Collections.IList;
        if (clips == null) return;
        // The RPC carries the clip's index in the radio's own list, not the clip itself.
        int idx = clips.IndexOf(sounds.GetValue(0));
        if (idx < 0) return; // not one of the radio's clips
        // Below half health, for example 40 against a maximum of 100 (limit 50), the index goes
        // with the health in PlayNewClipRPC. Otherwise, or without a health object,
        // RandomClipOnAwakeRPC carries only the index.
        var obj = r.notValuableObject;
        if (obj != null && r.syncedHealth < obj.healthMax / 2)
            Net.Rpc(r, "PlayNewClipRPC", e.Player, idx, r.syncedHealth);
        else
            Net.Rpc(r, "RandomClipOnAwakeRPC", e.Player, idx);
    }
}
