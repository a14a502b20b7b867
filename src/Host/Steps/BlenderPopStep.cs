/*
 * Replays a missed blender pop to one joiner from the host. Each blender in Exploding or Empty
 * that StickyUtil.SeenLive does not report for the joiner gets Explode, then Exploding, then
 * Empty, sent to that player only and 0.4 s apart. The sends run under a proven HostHold token,
 * and Popped keeps Handled blenders from being sent again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LateJoin.Host.Steps;

using LateJoin.Core;
using LateJoin.Host.Barriers;

/// <summary>Replays a blender explosion that the joiner missed.</summary>
internal sealed class BlenderPopStep : ICatchUpStep
{
	private const string Work = "blender pop";
	private const float Gap = 0.4f;
	private const float MinDistance = 4f;
	/// <summary>
	/// Handed to HostHold.Done once any pop was sent; if none was sent, zero is passed instead.
	/// </summary>
	private const float Settle = 2.5f;
	private const float NeedSeconds = 1.5f;

	/// <summary>
	/// Instance IDs of popped blenders per (actor, level serial, attempt), so each new attempt or
	/// level starts empty; the whole map is cleared on every new level.
	/// </summary>
	private static readonly Dictionary<(int, int, int), HashSet<int>> Popped = new();

	static BlenderPopStep()
	{
		JoinTracker.NewLevel += Popped.Clear;
	}

	public BlenderPopStep()
	{
		// The hold interest uses the same Candidate test that Build uses to start, so both agree
		// on whether there is work.
		HostHold.Interest(Work, e => Cfg.BlenderPop.Value
		                            && StickyUtil.All<BlenderValuable>().Any(b => Candidate(b, e)));
	}

	public CatchUpStage Stage => CatchUpStage.Generated;
	public int Order => 351;
	public string Name => "Valuables.BlenderPop";

	/// <summary>Whether this joiner was already sent the explosion in this attempt.</summary>
	internal static bool Handled(JoinEntry e, BlenderValuable b)
	{
		return e != null
		       && b != null
		       && Popped.TryGetValue((e.Actor, JoinTracker.LevelSerial, e.Attempt), out var done)
		       && done.Contains(b.GetInstanceID());
	}

	public IEnumerable<Action> Build(JoinEntry e)
	{
		if (!Net.IsHost) yield break;
		if (!Cfg.BlenderPop.Value) yield break;
		if (!StickyUtil.All<BlenderValuable>().Any(b => Candidate(b, e))) yield break;

		// A null token means no hold was granted for this work, so nothing is sent.
		var token = HostHold.Acquire(e, Work);
		if (token == null) yield break;
		var settle = 0f;
		try
		{
			while (HostHold.ProofPending(e)) yield return null;
			if (!HostHold.Proven(e)) yield break;

			foreach (var b in StickyUtil.All<BlenderValuable>())
			{
				if (!Ready(b, e)) continue;

				var popped = false;
				yield return () =>
				{
					// Checked again when the action runs, since the joiner may have moved or the
					// hold time may have run low since this action was queued.
					if (!Ready(b, e)) return;
					popped = Net.Rpc(b, "SetStateRPC", e.Player, BlenderValuable.States.Explode);
					if (popped) Mark(e, b);
				};
				// popped is read after the enumerator resumes, so it reflects the send only if the
				// queued action ran first. A blender whose pop was not sent gets no follow-up
				// states.
				if (!popped) continue;
				settle = Settle;

				foreach (var step in Wait(Gap)) yield return step;
				float explodingSentAt = 0f;
				yield return () =>
				{
					if (b == null) return;
					explodingSentAt = Time.realtimeSinceStartup;
					Net.Rpc(b, "SetStateRPC", e.Player, BlenderValuable.States.Exploding);
				};
				// Empty is only replayed when the host's blender is Empty now; one still Exploding
				// stops after the second send.
				if (b == null || b.currentState != BlenderValuable.States.Empty) continue;

				foreach (var step in Wait(Gap)) yield return step;
				yield return () =>
				{
					if (b == null || b.currentState != BlenderValuable.States.Empty) return;
					// Skips Empty if ValuableItemSync.BlenderSetAt reports a time at or after the
					// Exploding send.
					if (ValuableItemSync.BlenderSetAt(b) >= explodingSentAt) return;
					Net.Rpc(b, "SetStateRPC", e.Player, BlenderValuable.States.Empty);
				};
			}
		}
		finally
		{
			// Runs on completion or on disposal of the enumerator, so the token is returned on
			// every path.
			HostHold.Done(token, settle);
		}
	}

	private static IEnumerable<Action> Wait(float seconds)
	{
		var until = Time.realtimeSinceStartup + seconds;
		while (Time.realtimeSinceStartup < until) yield return null;
	}

	private static bool Candidate(BlenderValuable b, JoinEntry e)
	{
		if (!StickyUtil.Live(b)) return false;
		if (b.cap == null || b.explosionCenter == null) return false;
		var s = b.currentState;
		if (s != BlenderValuable.States.Exploding && s != BlenderValuable.States.Empty) return false;
		return !StickyUtil.SeenLive(e, b, ValuableItemSync.BlenderState) && !Handled(e, b);
	}

	private static bool Ready(BlenderValuable b, JoinEntry e)
	{
		if (!Net.IsHost || !Cfg.BlenderPop.Value) return false;
		if (!Candidate(b, e)) return false;
		if (!HostHold.Proven(e) || HostHold.Remaining(e) < NeedSeconds) return false;

		// Leave a blender that someone is holding.
		var pg = b.GetComponent<PhysGrabObject>();
		if (pg == null || pg.grabbed || pg.playerGrabbing is {Count: > 0}) return false;
		if (!JoinerPosition(e, out var jp)) return false;
		// Don't replay the pop with the joiner standing next to it.
		if (Vector3.Distance(jp, b.explosionCenter.position) <= MinDistance) return false;
		// Example: a joiner 5 m from the explosion centre but 3 m from the blade is refused. A
		// missing blade skips this second test.
		return b.blade == null || Vector3.Distance(jp, b.blade.position) > MinDistance;
	}

	/// <summary>Where the joiner stands, from GameDirector's player list.</summary>
	private static bool JoinerPosition(JoinEntry e, out Vector3 pos)
	{
		pos = default;
		var gd = GameDirector.instance;
		if (gd == null || gd.PlayerList == null) return false;
		foreach (var a in gd.PlayerList)
		{
			var view = a != null ? a.photonView : null;
			if (view == null || view.Owner == null || view.Owner.ActorNumber != e.Actor) continue;
			pos = a.transform.position;
			return true;
		}
		return false;
	}

	private static void Mark(JoinEntry e, BlenderValuable b)
	{
		var key = (e.Actor, JoinTracker.LevelSerial, e.Attempt);
		if (!Popped.TryGetValue(key, out var set)) Popped[key] = set = new HashSet<int>();
		set.Add(b.GetInstanceID());
	}

}
