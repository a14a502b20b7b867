using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoin.Core;
using LateJoin.Host.Barriers;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>Tracks which avatar each death head and tumble was last set up for, and holds helpers shared by the player steps.</summary>
internal static class PlayerLinks
{
    /// <summary>
    /// Keys are Unity instance ids of heads and tumbles. Values are avatar view ids, with 0 for no
    /// view. All three maps are emptied on each new level.
    /// </summary>
    private static readonly Dictionary<int, int> HeadAvatarView = new();
    private static readonly Dictionary<int, int> TumbleAvatarView = new();
    private static readonly Dictionary<int, float> DeathSentAt = new();

    static PlayerLinks() => JoinTracker.NewLevel += Clear;

    private static void Clear() { HeadAvatarView.Clear(); TumbleAvatarView.Clear(); DeathSentAt.Clear(); }

    /// <summary>
    /// 0 stands for no view. HeadLinked and TumbleLinked then report not linked.
    /// </summary>
    private static int AvatarViewId(PlayerAvatar a) => a != null && a.photonView != null ? a.photonView.ViewID : 0;

    internal static void RecordHead(PlayerDeathHead h) { if (h != null && h.playerAvatar != null) HeadAvatarView[h.GetInstanceID()] = AvatarViewId(h.playerAvatar); }
    internal static void RecordTumble(PlayerTumble t) { if (t != null && t.playerAvatar != null) TumbleAvatarView[t.GetInstanceID()] = AvatarViewId(t.playerAvatar); }

    /// <summary>Whether the SetupDone postfixes are in place; without them the link checks fall back to the game's own setup flag, and this is logged once.</summary>
    private static bool? _headHooked, _tumbleHooked;

    /// <summary>
    /// The result is cached for the process, including a failed lookup, so the warning is logged at
    /// most once per type.
    /// </summary>
    private static bool Hooked(Type target, Type patchClass, ref bool? cache)
    {
        if (cache.HasValue) return cache.Value;
        try
        {
            var m = AccessTools.Method(target, "SetupDone");
            var info = m == null ? null : Harmony.GetPatchInfo(m);
            // Only a postfix declared by the given patch class counts. Another patch on SetupDone
            // does not.
            cache = info != null && info.Postfixes.Any(p => p.PatchMethod != null && p.PatchMethod.DeclaringType == patchClass);
        }
        catch { cache = false; }
        if (!cache.Value) Log.Warn(target.Name + ".SetupDone hook is off; falling back to the host's setup flag for " + target.Name + " links");
        return cache.Value;
    }

    internal static bool HeadLinked(PlayerAvatar a)
    {
        int av = AvatarViewId(a);
        if (av == 0) return false;
        var h = a.playerDeathHead;
        if (h == null || h.photonView == null || h.playerAvatar != a) return false;
        if (!Hooked(typeof(PlayerDeathHead), typeof(RecordDeathHeadSetup), ref _headHooked)) return h.setup;
        // Linked only if the last recorded setup named this same avatar view. A head set up for an
        // earlier avatar does not match.
        return HeadAvatarView.TryGetValue(h.GetInstanceID(), out int v) && v == av;
    }

    internal static bool HeadLinked(PlayerAvatar a, JoinEntry e) => HeadLinked(a);

    internal static bool TumbleLinked(PlayerAvatar a)
    {
        int av = AvatarViewId(a);
        if (av == 0) return false;
        var t = a.tumble;
        if (t == null || t.photonView == null || t.playerAvatar != a) return false;
        if (!Hooked(typeof(PlayerTumble), typeof(RecordTumbleSetup), ref _tumbleHooked)) return t.setup;
        return TumbleAvatarView.TryGetValue(t.GetInstanceID(), out int v) && v == av;
    }

    /// <summary>
    /// Keyed by the joiner's actor number. The time is realtimeSinceStartup.
    /// </summary>
    internal static void MarkDeathSent(int actor) => DeathSentAt[actor] = Time.realtimeSinceStartup;

    internal static bool LastDeathSent(int actor, out float t) => DeathSentAt.TryGetValue(actor, out t);

    internal const float LendWait = 5f;

    /// <summary>Waits until the avatar's view may be lent, its owner is still joining, or the time runs out.</summary>
    internal static IEnumerable<Action> AwaitLendable(PlayerAvatar a, float until)
    {
        while (a != null && a.photonView != null && !Net.LendSafe(a.photonView) && !JoinTracker.IsPending(a.photonView.Owner) && Time.realtimeSinceStartup < until) yield return null;
    }

    /// <summary>Sends an RPC to the target as the owner of ownerView: the target is briefly told the host owns the view, then the real owner is restored. Refuses when the target owns the view itself or the owner may not be lent yet.</summary>
    internal static bool RpcAsOwnerOf(PhotonView ownerView, PhotonView sendView, string method, Photon.Realtime.Player target, params object[] args)
    {
        if (!Net.IsHost || ownerView == null || ownerView.ViewID == 0 || sendView == null || !Net.InRoom(target)) return false;
        Photon.Realtime.Player cur = ownerView.Owner;
        int host = PhotonNetwork.LocalPlayer.ActorNumber;
        // A view the host owns, or one without an owner, needs no lending, so the RPC is sent
        // plainly.
        if (cur == null || cur.ActorNumber == host) return Net.Rpc(sendView, method, target, args);
        // The target already owns the view, so lending to it has no meaning.
        if (cur.ActorNumber == target.ActorNumber) return false;
        if (!Net.LendSafe(ownerView))
        {
            Log.Info($"not lending {ownerView.name} to {target.ActorNumber} for {method}: the host has not seen its owner's voice link yet");
            return false;
        }
        try
        {
            // Only the target is told the host owns the view. Other players keep the real owner.
            PhotonNetwork.OwnershipUpdate(new[] { ownerView.ViewID, host }, target.ActorNumber);
            return Net.Rpc(sendView, method, target, args);
        }
        catch (Exception ex) { Log.Warn("owner-send " + method + " on " + sendView.name + " failed: " + ex.GetBaseException().Message); return false; }
        finally
        {
            // Runs even when the RPC fails or throws. A failed restore is only logged.
            try { PhotonNetwork.OwnershipUpdate(new[] { ownerView.ViewID, cur.ActorNumber }, target.ActorNumber); }
            catch (Exception ex) { Log.Warn("restoring owner of " + ownerView.name + " failed: " + ex.GetBaseException().Message); }
        }
    }

    internal static bool OwnedBy(PlayerAvatar a, Photon.Realtime.Player p)
    {
        if (a == null || p == null) return false;
        PhotonView v = a.photonView;
        // Players are compared by actor number, not by reference.
        return v != null && v.Owner != null && v.Owner.ActorNumber == p.ActorNumber;
    }

    /// <summary>Every networked avatar not owned by the joiner.</summary>
    internal static List<PlayerAvatar> Others(JoinEntry e)
    {
        GameDirector d = GameDirector.instance;
        if (d == null || d.PlayerList == null) return new();
        // Avatars with no view or no owner are left out.
        return d.PlayerList.Where(a => a != null && a.photonView != null && a.photonView.Owner != null && !OwnedBy(a, e.Player)).ToList();
    }
}

/// <summary>Records, on the host, which avatar each death head and tumble was set up for.</summary>
[HarmonyPatch(typeof(PlayerDeathHead), "SetupDone")]
internal static class RecordDeathHeadSetup
{
    /// <summary>
    /// Recorded only on the host. HarmonyWrapSafe keeps an exception here from breaking the game's
    /// SetupDone.
    /// </summary>
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerDeathHead __instance) { if (Net.IsHost) PlayerLinks.RecordHead(__instance); }
}

[HarmonyPatch(typeof(PlayerTumble), "SetupDone")]
internal static class RecordTumbleSetup
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerTumble __instance) { if (Net.IsHost) PlayerLinks.RecordTumble(__instance); }
}
