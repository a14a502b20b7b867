/*
 * Replays to a joiner which other players are holding which objects. For each grab object, each
 * qualifying grabber waits for a lend under one shared deadline, then its grab link and
 * object-wide grab add are sent, plus the beam when active. Grab areas then get each grabber added
 * to their list, with no wait. A Harmony patch marks a per-grabber clock on each host-side grab
 * add, so grabs the joiner already saw live are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LateJoin.Host.Steps;
using LateJoin.Core;

internal sealed class HeldObjectsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int         Order => 140;
    public string      Name  => "Players.HeldObjects";

    // Two sends: the object-wide grab (GrabPlayerAddRPC, after the grab link) and each grab
    // area's list of grabbers (AddToGrabbersList).
    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        // One shared deadline for every object's lends.
        float until = Time.realtimeSinceStartup + 5f;
        // Objects without a valid view are skipped; the grabber list is copied because it can
        // change during the waits.
        foreach (var o in WorldSync.All<PhysGrabObject>()) { if (o == null || o.photonView == null || o.photonView.ViewID == 0) continue;
            foreach (var g in o.playerGrabbing.ToList()) { if (!Grabber(g, e)) continue;
                foreach (var step in PlayerLinks.AwaitLendable(g.playerAvatar, until)) yield return step;
                yield return () => Held(o, g, e); } }

        foreach (var area in WorldSync.All<PhysGrabObjectGrabArea>()) { if (area == null || area.listOfAllGrabbers == null) continue;
            foreach (var g in area.listOfAllGrabbers.ToList()) { if (!Grabber(g, e)) continue;
                yield return () => Area(area, g, e); } }
    }

    /// <summary>
    /// Excludes grabbers with no owner, the joiner's own grabbers and those of players still
    /// pending.
    /// </summary>
    private static bool Grabber(PhysGrabber g, JoinEntry e) =>
        g != null && g.photonView != null && g.photonView.ViewID != 0 && g.photonView.Owner != null &&
        g.photonView.Owner.ActorNumber != e.Actor && !JoinTracker.IsPending(g.photonView.Owner);

    private static void Held(PhysGrabObject o, PhysGrabber g, JoinEntry e)
    {
        if (o == null || !Grabber(g, e) || !o.playerGrabbing.Contains(g)) return;
        // Only sent while the grabber still holds this very object with a revision above zero.
        if (!g.grabbed || g.grabbedPhysGrabObject != o || g.grabRevision <= 0) return;

        int view = g.photonView.ViewID;
        // The clock kind is per grabber, so a grab the joiner saw live by one player does not
        // suppress another player's.
        if (WorldSync.SeenLive(e, o, GrabClock.Kind(view))) return;

        Vector3 point = o.transform.TransformPoint(g.localGrabPosition);
        // The grab add only follows a successful link send.
        if (!PlayerLinks.RpcAsOwnerOf(g.photonView, o.photonView, nameof(PhysGrabObject.GrabLinkRPC), e.Player,
                view, g.grabbedPhysGrabObjectColliderID, point,
                g.cameraRelativeGrabbedForward, g.cameraRelativeGrabbedUp, g.grabRevision)) return;

        Net.Rpc(o.photonView, nameof(PhysGrabObject.GrabPlayerAddRPC), e.Player, view);
        if (g.physGrabBeamActive)
            Net.RpcAsOwner(g.photonView, nameof(PhysGrabber.PhysGrabBeamActivateRPC), e.Player);
    }

    private static void Area(PhysGrabObjectGrabArea area, PhysGrabber g, JoinEntry e)
    {
        if (area == null || !Grabber(g, e) || !area.listOfAllGrabbers.Contains(g)) return;
        // Sent again after re-checking that the grabber is still on the area's list.
        Net.Rpc(area.photonView, nameof(PhysGrabObjectGrabArea.AddToGrabbersList), e.Player, g.photonView.ViewID);
    }
}

/// <summary>
/// Example: grabber view 1001 gives the kind "grab:1001".
/// </summary>
internal static class GrabClock
{
    // Per-grabber (viewID in the name).
    internal static string Kind(int grabberViewId) => "grab:" + grabberViewId;
}

[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabPlayerAddRPC))]
internal static class GrabClockPatch
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PhysGrabObject __instance, int photonViewID)
    {
        // Marks only on the host, keyed by the grabber view passed to the RPC.
        if (Net.IsHost && __instance != null) WorldClock.Mark(__instance, GrabClock.Kind(photonViewID));
    }
}
