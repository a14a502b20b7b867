using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Steps;

using LateJoin.Core;
using LateJoin.Host.Barriers;

/// <summary>Replays clown trap nose touches to a joiner until its warning
/// counts match the host's, then sends the host's counts.
///
/// <para>While a joiner's replay runs, touches for it are held back. A touch
/// that goes to everyone in that time stops the clown replays for the rest
/// of the level.</para>
///
/// <para>A replayed touch is only sent once both the host's trap and the
/// joiner's model have been idle for a cycle plus a margin.</para>
/// </summary>
internal static class ClownFanout
{
	internal const float Margin = 1f;
	private const float MaxWait = 30f;
	private const float SettleWait = 10f;

	private static readonly HashSet<int> Pending = new();
	private static readonly HashSet<int> Finished = new();
	/// <summary>
	/// (actor, view) pairs that need no more replays.
	/// </summary>
	private static readonly HashSet<(int, int)> Done = new();
	private static readonly Dictionary<(int, int), Model> Models = new();
	/// <summary>
	/// Real time of the last touch per clown view, whether it went to one player or to everyone.
	/// </summary>
	private static readonly Dictionary<int, float> LastTouch = new();
	private static bool _poisoned;

	static ClownFanout()
	{
		JoinTracker.NewLevel += Clear;
		// The joiner is held from the phase onwards, before its replay starts.
		JoinTracker.PhaseReached += e => { if (e != null) Hold(e.Actor); };
		JoinTracker.Dropped += e => { if (e != null) Forget(e.Actor); };
	}

	/// <summary>
	/// Empty on purpose: calling it runs the static constructor, which subscribes the handlers
	/// above.
	/// </summary>
	internal static void Init()
	{
	}

	private static void Clear()
	{
		Pending.Clear();
		Finished.Clear();
		Done.Clear();
		Models.Clear();
		LastTouch.Clear();
		_poisoned = false;
	}

	private static void Hold(int actor)
	{
		// An actor that has finished is never held again in this level.
		if (!Finished.Contains(actor)) Pending.Add(actor);
	}

	private static void Forget(int actor)
	{
		Pending.Remove(actor);
		Finished.Remove(actor);
		Done.RemoveWhere(k => k.Item1 == actor);
		var gone = new List<(int, int)>();
		foreach (var k in Models.Keys)
			if (k.Item1 == actor) gone.Add(k);
		foreach (var k in gone) Models.Remove(k);
	}

	internal static bool Withhold(Player p, int view, bool hostIgnores)
	{
		var actor = p.ActorNumber;
		// Once finished, withholding follows hostIgnores instead of the replay.
		if (Finished.Contains(actor) || Done.Contains((actor, view)))
			return hostIgnores;
		if (Pending.Contains(actor)) return true;
		// A player with a join entry is held until its replay has finished.
		if (JoinTracker.Get(p) == null) return false;
		// The first touch for a joiner that is not yet pending puts it on hold.
		Pending.Add(actor);
		return true;
	}

	internal static void OnTouchSent(int view)
	{
		LastTouch[view] = Time.realtimeSinceStartup;
	}

	/// <summary>A touch sent to everyone while a joiner is held back stops
	/// the clown replays for the rest of the level.</summary>
	internal static void OnOriginalSent(int view)
	{
		// Recorded even when poisoned, so HostIdle still waits out this touch.
		LastTouch[view] = Time.realtimeSinceStartup;
		if (_poisoned) return;
		// Also poisons while JoinTracker.AnyPending, before any actor is held.
		if (Pending.Count > 0 || JoinTracker.AnyPending)
		{
			_poisoned = true;
			Log.Info("a clown touch went to everyone while a joiner was held back; no more clown replays in this level");
		}
	}

	private static int ViewOf(ClownTrap c)
	{
		var pv = c != null ? c.GetComponent<Photon.Pun.PhotonView>() : null;
		return pv != null ? pv.ViewID : 0;
	}

	private sealed class Model
	{
		/// <summary>The warning count the joiner is assumed to have; it
		/// starts at two and drops with each replayed touch.</summary>
		internal int Count = 2;
		/// <summary>
		/// -1 means nothing was replayed yet, so JoinerIdle is true.
		/// </summary>
		internal float LastSent = -1f;
	}

	private static Model ModelOf(int actor, int view)
	{
		if (!Models.TryGetValue((actor, view), out var m)) Models[(actor, view)] = m = new Model();
		return m;
	}

	private static float CycleOf(ClownTrap c)
	{
		// A cycle is arm raise plus head spin in seconds, with 1.5 s when a speed is about zero,
		// and it is capped at 10 s. Example: speeds 2 and 1 at timeScale 1 give 0.5 + 1 = 1.5 s,
		// so idle comes 2.5 s after the last touch.
		var wind = c.ArmRaiseSpeed > 0.01f ? 1f / c.ArmRaiseSpeed : 1.5f;
		var spin = c.HeadSpinSpeed > 0.01f ? 1f / c.HeadSpinSpeed : 1.5f;
		// A timeScale near zero counts as 1, so the division can't blow up.
		var scale = Time.timeScale > 0.05f ? Time.timeScale : 1f;
		return Mathf.Min((wind + spin) / scale, SettleWait);
	}

	private static bool JoinerIdle(Model m, float cycle, float now)
	{
		return m.LastSent < 0f || now >= m.LastSent + cycle + Margin;
	}

	private static bool HostIdle(ClownTrap c, int view, float cycle, float now)
	{
		return !c.trapTriggered
		       && !c.CountDownActive
		       && (!LastTouch.TryGetValue(view, out var t) || now >= t + cycle + Margin);
	}

	private static bool Valid(JoinEntry e, int level)
	{
		return Net.IsHost && Net.InRoom(e.Player)
		                  && JoinTracker.LevelSerial == level
		                  && RunManager.instance != null
		                  && !RunManager.instance.restarting;
	}

	internal static IEnumerator CatchUp(JoinEntry e, int level, int attempt)
	{
		var clowns = new List<ClownTrap>();
		try
		{
			// One scan per catch-up. On an exception the clowns collected so far are kept.
			foreach (var c in StickyUtil.AllIncludingInactive<ClownTrap>()) if (c != null) clowns.Add(c);
		}
		catch (Exception x)
		{
			Log.Debug("clown scan: " + x.GetBaseException().Message);
		}

		var handedOver = false;
		try
		{
			// Hold the joiner's touches for the whole replay.
			if (JoinTracker.LevelSerial == level) Hold(e.Actor);

			var until = Time.realtimeSinceStartup + MaxWait;
			while (true)
			{
				if (!Valid(e, level)) yield break;
				// A newer join attempt has taken over this joiner.
				if (e.Attempt != attempt) { handedOver = true; yield break; }
				if (!Cfg.ClownFanout.Value || _poisoned || Finished.Contains(e.Actor)) break;

				var now = Time.realtimeSinceStartup;
				// Tick is false when every clown is done or an exception was caught.
				if (!Tick(e, clowns, now)) break;
				if (now > until)
				{
					Log.Debug($"clown replays for {e.Name} gave up after {MaxWait:0}s");
					break;
				}
				yield return new WaitForSecondsRealtime(0.1f);
			}
		}
		finally
		{
			// Marks the joiner finished on break, yield break or disposal, unless a newer attempt
			// has taken over.
			if (!handedOver) FinishNow(e.Actor, level);
		}

		// Wait until the clowns have settled before sending the counts.
		var settle = Time.realtimeSinceStartup + SettleWait;
		while (true)
		{
			if (!Valid(e, level)) yield break;
			if (e.Attempt != attempt) yield break;
			var now = Time.realtimeSinceStartup;
			if (Settled(e, clowns, now) || now > settle) break;
			yield return new WaitForSecondsRealtime(0.1f);
		}
		SendCounts(e, clowns);
	}

	internal static void FinishNow(int actor, int level)
	{
		if (JoinTracker.LevelSerial != level) return;
		Pending.Remove(actor);
		Finished.Add(actor);
	}

	private static bool Tick(JoinEntry e, List<ClownTrap> clowns, float now)
	{
		try
		{
			var any = false;
			foreach (var c in clowns)
			{
				var view = ViewOf(c);
				if (view == 0 || Done.Contains((e.Actor, view))) continue;
				// A dead clown or one counting down is never replayed.
				if (!StickyUtil.Live(c) || c.CountDownActive) { Done.Add((e.Actor, view)); continue; }

				var m = ModelOf(e.Actor, view);
				var cycle = CycleOf(c);
				// Still inside the last replay's cycle: waits, but counts as work left.
				if (!JoinerIdle(m, cycle, now)) { any = true; continue; }

				// Host count, minus one while triggered. WarningCount 1 with the trap triggered
				// gives 0, so a model at 2 gets two replays.
				var built = c.WarningCount - (c.trapTriggered && c.WarningCount > 0 ? 1 : 0);
				if (m.Count > built && m.Count > 0)
				{
					any = true;
					if (Net.Rpc(c, nameof(ClownTrap.TouchNoseRPC), e.Player))
					{
						// The count drops only after a successful RPC. A failed send is tried
						// again on the next tick.
						m.Count--;
						m.LastSent = now;
						Log.Debug($"clown warning replay to {e.Name} ({c.gameObject.name}): {m.Count + 1} -> {m.Count}, host {built}");
					}
				}
				else
				{
					Done.Add((e.Actor, view));
					if (m.LastSent >= 0f) Log.Debug($"clown {c.gameObject.name} caught up for {e.Name} at {m.Count}");
				}
			}
			return any;
		}
		catch (Exception x)
		{
			Log.Debug("clown replay: " + x.GetBaseException().Message);
			return false;
		}
	}

	private static bool Settled(JoinEntry e, List<ClownTrap> clowns, float now)
	{
		try
		{
			foreach (var c in clowns)
			{
				if (!StickyUtil.Live(c) || c.CountDownActive) continue;
				var view = ViewOf(c);
				var cycle = CycleOf(c);
				if (!HostIdle(c, view, cycle, now)) return false;
				if (Models.TryGetValue((e.Actor, view), out var m) && !JoinerIdle(m, cycle, now))
					return false;
			}
		}
		catch (Exception x)
		{
			Log.Debug("clown settle: " + x.GetBaseException().Message);
		}
		// An exception counts as settled, so the counts still go out.
		return true;
	}

	/// <summary>Sends the host's warning counts of the idle clowns. A clown at
	/// two or more warnings that was never replayed to this joiner is left out.</summary>
	private static void SendCounts(JoinEntry e, List<ClownTrap> clowns)
	{
		try
		{
			var now = Time.realtimeSinceStartup;
			var views = new List<int>();
			var counts = new List<int>();
			foreach (var c in clowns)
			{
				if (!StickyUtil.Live(c)) continue;
				var view = ViewOf(c);
				var cycle = CycleOf(c);
				// A clown that is not idle is left out of the counts.
				if (view == 0 || !HostIdle(c, view, cycle, now)) continue;
				if (Models.TryGetValue((e.Actor, view), out var m) && !JoinerIdle(m, cycle, now)) continue;
				if (c.WarningCount >= 2 && (m == null || m.LastSent < 0f)) continue;
				views.Add(view);
				counts.Add(c.WarningCount);
			}
			if (views.Count == 0) return;

			if (ModChannel.Send(ModChannel.Kind.Gimmicks, new object[]
			    {
				    GimmickSync.SubClownCounts,
				    GimmickSync.LevelName(),
				    views.ToArray(),
				    counts.ToArray()
			    }, e.Player))
				Log.Debug($"sent {views.Count} clown warning counts to {e.Name}");
		}
		catch (Exception x)
		{
			Log.Debug("clown counts: " + x.GetBaseException().Message);
		}
	}
}
