/*
 * Restates which players sit in mountings and vehicles to a joiner. Build yields one deferred
 * action per seat, mountings first, and vehicles only when no ArenaRace instance exists. Each
 * action rereads its seat when run. A seat is sent only when its occupant is alive, enabled, not
 * the joiner and has a linked tumble.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;
using LateJoin.Host.Barriers;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>Seated players on mountings and vehicles: the seat's grabber and, once settled, the finished mount are restated to the joiner.</summary>
internal sealed class SeatsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 130;
    public string Name => "Players.Seats";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        foreach (SemiMounting m in UnityEngine.Object.FindObjectsByType<SemiMounting>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (m == null || m.seats == null) continue;
            for (int i = 0; i < m.seats.Length; i++)
            {
                // The loop index is copied so each lambda keeps its own seat number rather than
                // the final loop value.
                int seat = i;
                yield return () => Mount(m, seat, e);
            }
        }

        if (ArenaRace.instance) yield break;
        foreach (ItemVehicle v in UnityEngine.Object.FindObjectsByType<ItemVehicle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (v == null || v.seats == null) continue;
            for (int i = 0; i < v.seats.Length; i++)
            {
                int seat = i;
                yield return () => Vehicle(v, seat, e);
            }
        }
    }

    private static bool Seatable(PlayerAvatar p, JoinEntry e)
        => p != null && !p.deadSet && !p.isDisabled && !PlayerLinks.OwnedBy(p, e.Player) && PlayerLinks.TumbleLinked(p);

    private static void Mount(SemiMounting m, int seat, JoinEntry e)
    {
        // The index is checked again because the seats array is read anew when the action runs.
        if (m == null || m.seats == null || seat >= m.seats.Length) return;
        var s = m.seats[seat];
        PlayerAvatar holder = s?.seatedPlayer;
        if (!Seatable(holder, e)) return;

        PhotonView v = m.photonView != null ? m.photonView : m.GetComponent<PhotonView>();
        int avatar = holder.photonView.ViewID;
        // FinishSeatMountRPC follows only when the grabber send succeeded and the seat has
        // settled. An unsettled seat gets just the grabber.
        if (!Net.Rpc(v, "SetSeatGrabberRPC", e.Player, seat, avatar)) return;
        if (s.settledAtSeat) Net.Rpc(v, "FinishSeatMountRPC", e.Player, seat, avatar);
    }

    private static void Vehicle(ItemVehicle v, int seat, JoinEntry e)
    {
        if (v == null || v.seats == null || seat >= v.seats.Length) return;
        var s = v.seats[seat];
        PlayerAvatar holder = s?.seatedPlayer;
        if (!Seatable(holder, e)) return;

        PhotonView pv = v.photonView != null ? v.photonView : v.GetComponent<PhotonView>();
        int avatar = holder.photonView.ViewID;
        if (!Net.Rpc(pv, "SetSeatGrabberRPC", e.Player, seat, avatar)) return;
        // For vehicles, a seat counts as settled once mountFinishTimer has reached zero or below.
        if (s.mountFinishTimer <= 0f) Net.Rpc(pv, "FinishSeatMountRPC", e.Player, seat, avatar);
    }
}
