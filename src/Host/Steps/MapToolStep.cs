/*
 * Restates to a joiner that other players' map tools are open by sending each active tool's
 * SetActiveRPC(true) as the tool's owner. Build yields actions only on the host when MapToolSync
 * exists and is enabled, with one deferred send per qualifying avatar.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;

namespace LateJoin.Host.Steps;

/// <summary>Map tools other players hold open: the open state is only sent on change, so a joiner would otherwise see them closed.</summary>
internal sealed class MapToolStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 190;
    public string Name => "Players.MapTool";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost || Cfg.MapToolSync == null) yield break;
        if (!Cfg.MapToolSync.Value) yield break;

        int level = JoinTracker.LevelSerial;
        foreach (PlayerAvatar a in PlayerLinks.Others(e))
            if (Out(a)) { var avatar = a; yield return () => Send(avatar, e, level); }
    }

    private static bool Out(PlayerAvatar a) => a != null && !a.isDisabled && !a.deadSet && a.mapToolController != null && a.mapToolController.Active && a.mapToolController.photonView != null && a.mapToolController.photonView.ViewID != 0;

    private static void Send(PlayerAvatar a, JoinEntry e, int level)
    {
        if (!Out(a) || PlayerLinks.OwnedBy(a, e.Player)) return;
        var pv = a.mapToolController.photonView;
        // The key joins level serial, join attempt and tool view, so a tool is sent at most once
        // per attempt on a level. Out is checked again first because the tool may have closed
        // since Build ran.
        if (!e.Once($"MAPTOOL:{level}:{e.Attempt}:{pv.ViewID}")) return;
        Net.RpcAsOwner(pv, "SetActiveRPC", e.Player, true);
    }
}
