/*
 * Restates other players' health, death, tumble and wing state to a joining player as deferred RPC
 * actions run on the host. Build yields every health send first, then the deaths, tumbles and
 * wings, and each action rechecks its avatar when it runs. Death replay depends on
 * PlayerLinks.HeadLinked. When the head is not linked, the step instead sends a dead-voices mod
 * message and may park the avatar through GhostPark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using LateJoin.Host.Barriers;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>Restates other players' health, death, tumble and tumble-wing state to a joiner.</summary>
internal sealed class PlayerStateStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 100;
    public string Name => "Players.State";

    /// <summary>Mod message that moves a dead player's voice for modded joiners.</summary>
    internal const ModChannel.Kind DeadVoices = ModChannel.Kind.DeadVoices;

    /// <summary>
    /// Registers with HostHold, under the label "dead players", a check that is true for a joiner
    /// only while HeadSetupRepair is on and some other avatar is dead.
    /// </summary>
    public PlayerStateStep()
        => HostHold.Interest("dead players", e => Cfg.HeadSetupRepair.Value && PlayerLinks.Others(e).Any(a => a.deadSet));

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        // Each facet restates an RPC the host already sent to the others.
        var others = PlayerLinks.Others(e);
        foreach (PlayerAvatar a in others) yield return () => Health(a, e);
        foreach (PlayerAvatar a in others) yield return () => Death(a, e);
        foreach (PlayerAvatar a in others) yield return () => Tumble(a, e);
        foreach (PlayerAvatar a in others) yield return () => Wings(a, e);
    }

    private static void Health(PlayerAvatar a, JoinEntry e)
    {
        if (a == null || PlayerLinks.OwnedBy(a, e.Player)) return;
        PlayerHealth ph = a.playerHealth;
        if (ph == null || !ph.healthSet) return;
        Net.Rpc(ph.photonView, "UpdateHealthRPC", e.Player, ph.health, ph.maxHealth, false, false);
    }

    private static void Death(PlayerAvatar a, JoinEntry e)
    {
        if (a == null || !a.deadSet || PlayerLinks.OwnedBy(a, e.Player)) return;
        bool linked = PlayerLinks.HeadLinked(a, e);
        // Skips when the joiner already saw this death live, unless the head is unlinked and
        // repair is on. For example, seen live, unlinked and repair on falls through to the
        // unlinked branch below.
        if (WorldSync.SeenLive(e, a, "death") && (linked || !Cfg.HeadSetupRepair.Value)) return;
        if (!linked)
        {
            var pv = a.photonView;
            bool voices = pv != null && pv.ViewID != 0 && ModChannel.Send(DeadVoices, new[] { pv.ViewID }, e.Player);
            bool parked = Cfg.HeadSetupRepair.Value && GhostPark.Park(a, e);
            Log.Info($"not replaying {a.playerName}'s death to {e.Name}: their death head is not linked for this joiner" + (voices ? "; sent their voice to the dead mixer (modded joiners)" : "") + (parked ? "; parked their avatar out of sight" : ""));
            return;
        }
        // SpawnRPC at the avatar's current pose goes before PlayerDeathRPC. A successful death
        // send records the time under the joiner's actor number, for PlayerLinks.LastDeathSent.
        Net.Rpc(a.photonView, "SpawnRPC", e.Player, a.transform.position, a.transform.rotation, false);
        if (Net.Rpc(a.photonView, "PlayerDeathRPC", e.Player, -1)) PlayerLinks.MarkDeathSent(e.Actor);
    }

    private static void Tumble(PlayerAvatar a, JoinEntry e)
    {
        if (a == null || a.deadSet || a.isDisabled || PlayerLinks.OwnedBy(a, e.Player)) return;
        PlayerTumble t = a.tumble;
        if (t == null || (!t.isTumbling && !t.tumbleOverride)) return;
        if (!PlayerLinks.TumbleLinked(a)) return;

        // Tumble is restated only after the tumble link check passes, and the current state
        // revision is passed along with it.
        if (t.isTumbling) Net.Rpc(t.photonView, "TumbleSetRPC", e.Player, true, false, t.tumbleStateRevision);
        if (t.tumbleOverride) Net.Rpc(t.photonView, "TumbleOverrideRPC", e.Player, true);
    }

    private static void Wings(PlayerAvatar a, JoinEntry e)
    {
        if (a == null || a.deadSet || a.isDisabled || PlayerLinks.OwnedBy(a, e.Player)) return;
        if (!a.upgradeTumbleWingsVisualsActive) return;
        Net.Rpc(a.photonView, "UpgradeTumbleWingsVisualsActiveRPC", e.Player, true, a.upgradeTumbleWingsVisualsPink);
    }
}
