using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;

namespace LateJoin.Core
{
    /// <summary>
    /// Finds all ICatchUpStep implementations via reflection, and for each joiner walks
    /// them in fixed stage order.
    /// </summary>
    internal sealed class CatchUpRunner : MonoBehaviour
    {
        /// <summary>
        /// Static, and rebuilt by every Awake, so all runner instances share whichever step list
        /// was built last.
        /// </summary>
        static List<ICatchUpStep> _steps;

        readonly Dictionary<int, Coroutine> _running = new Dictionary<int, Coroutine>();
        /// <summary>
        /// Each entry is (stage, delay in seconds, level serial when queued, join attempt when
        /// queued). RunStage compares the last two against current values, so a stage queued for an
        /// earlier level or attempt sends nothing.
        /// </summary>
        readonly Dictionary<int, Queue<(CatchUpStage, float, int, int)>> _pending =
            new Dictionary<int, Queue<(CatchUpStage, float, int, int)>>();
        readonly Dictionary<int, CatchUpStage> _current = new Dictionary<int, CatchUpStage>();

        void Awake()
        {
            // Only types with a public parameterless constructor qualify. A constructor that
            // throws is logged, and that step is left out rather than stopping Awake. Order is
            // Stage, then Order, then Name compared ordinally, so steps with equal Order still run
            // in the same order on every machine.
            _steps = typeof(CatchUpRunner).Assembly.GetTypes()
                .Where(t => typeof(ICatchUpStep).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface
                            && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => { try { return (ICatchUpStep)Activator.CreateInstance(t); }
                               catch (Exception e) { Log.Warn("catch-up step " + t.Name
                                   + " failed to construct: " + e.GetBaseException().Message); return null; } })
                .Where(s => s != null)
                .OrderBy(s => s.Stage)
                .ThenBy(s => s.Order)
                .ThenBy(s => s.Name, StringComparer.Ordinal)
                .ToList();
            Log.Info($"{_steps.Count} catch-up steps: "
                     + string.Join(", ", _steps.Select(s => $"{s.Stage}/{s.Name}")));

            // A handler is added on each Awake and none is ever removed.
            JoinTracker.PhaseReached += OnPhase;
            JoinTracker.Dropped += e => Stop(e.Actor);
            JoinTracker.SignalsReset += OnSignalsReset;
        }

        /// <summary>
        /// Drops the joiner's queued catch-up stages other than InScene, and stops a
        /// stage other than InScene that is already running for them.
        /// </summary>
        void OnSignalsReset(JoinEntry e)
        {
            if (_pending.TryGetValue(e.Actor, out var queue))
            {
                // InScene entries survive a reset. Generated and Joined entries are dropped
                // because they came from signals of the joiner's previous scene.
                var keep = queue.Where(x => x.Item1 == CatchUpStage.InScene).ToList();
                queue.Clear();
                foreach (var x in keep) queue.Enqueue(x);
            }
            // queue stays null when the actor has nothing pending; the check further down allows
            // for that.
            if (!_current.TryGetValue(e.Actor, out var stage) || stage == CatchUpStage.InScene) return;
            if (_running.TryGetValue(e.Actor, out var co) && co != null) StopCoroutine(co);
            _running.Remove(e.Actor);
            _current.Remove(e.Actor);
            Log.Info($"catch-up {stage} for {e.Name} stopped: it was started by a signal from their "
                     + "previous scene");
            // The stopped Drain would have run the kept InScene entries. A fresh Drain is needed,
            // or they would sit in the queue until the next phase.
            if (queue != null && queue.Count > 0)
                StartDrain(e);
        }

        void OnPhase(JoinEntry e)
        {
            switch (e.Phase)
            {
                case JoinPhase.InScene:
                    Queue(e, CatchUpStage.InScene, 0);
                    break;
                case JoinPhase.Generated:
                    // If OwnLoadDoneAt is negative, the Generated stage waits one real-time second
                    // before it runs.
                    Queue(e, CatchUpStage.Generated, e.OwnLoadDoneAt >= 0 ? 0 : 1.0f);
                    break;
                case JoinPhase.Joined:
                    Queue(e, CatchUpStage.Joined, 0);
                    break;
            }
        }

        void Queue(JoinEntry e, CatchUpStage stage, float delay)
        {
            if (!_pending.TryGetValue(e.Actor, out var queue)) _pending[e.Actor] = queue = new Queue<(CatchUpStage, float, int, int)>();
            queue.Enqueue((stage, delay, JoinTracker.LevelSerial, e.Attempt));
            // Only one Drain runs per actor. Later phases only append, so stages always run in
            // arrival order.
            if (!_running.ContainsKey(e.Actor)) StartDrain(e);
        }

        // Drain runs up to its first yield inside StartCoroutine. One that already ended there has
        // removed its marks, and keeping its handle would stop every later Drain for this actor.
        void StartDrain(JoinEntry e)
        {
            var co = StartCoroutine(Drain(e));
            if (_pending.ContainsKey(e.Actor)) _running[e.Actor] = co;
        }

        /// <summary>Stops everything still running for this actor: they left or timed out.</summary>
        void Stop(int actor)
        {
            if (_running.TryGetValue(actor, out var co) && co != null) StopCoroutine(co);
            _running.Remove(actor);
            _pending.Remove(actor);
            _current.Remove(actor);
        }

        IEnumerator Drain(JoinEntry e)
        {
            // The loop ends when the queue is empty, and also when Stop has removed it in the
            // meantime.
            while (_pending.TryGetValue(e.Actor, out var queue) && queue.Count > 0)
            {
                var (stage, delay, level, attempt) = queue.Dequeue();
                _current[e.Actor] = stage;
                if (delay > 0) yield return new WaitForSecondsRealtime(delay);
                yield return RunStage(e, stage, level, attempt);
            }
            _running.Remove(e.Actor);
            _pending.Remove(e.Actor);
            _current.Remove(e.Actor);
        }

        static bool StillValid(JoinEntry e, int level) =>
            Net.IsHost && Net.InRoom(e.Player) && JoinTracker.LevelSerial == level
            && !RunManager.instance.restarting;

        /// <summary>One stage for one joiner. Steps run lazily and send at most
        /// Cfg.RpcsPerFrame messages a frame. A step that sends nothing returns a null marker
        /// so its filtered scan gets its own frame; a generator that ends without a message
        /// never spends a frame at all.</summary>
        IEnumerator RunStage(JoinEntry e, CatchUpStage stage, int level, int attempt)
        {
            // InScene steps get one Once mark per level. Other stages get one per level and
            // attempt, so a new attempt runs Generated and Joined steps again.
            string key = stage == CatchUpStage.InScene ? $"{level}" : $"{level}:{attempt}";
            // Never below 1, so a config value of 0 or less still sends one message per frame.
            int budget = Mathf.Max(1, Cfg.RpcsPerFrame.Value);
            int sentThisFrame = 0;
            foreach (var step in _steps)
            {
                if (step.Stage != stage) continue;
                if (!StillValid(e, level)) yield break;
                // A newer attempt started while this stage waited, so this stage sends nothing
                // more for the old one.
                if (stage != CatchUpStage.InScene && e.Attempt != attempt) yield break;
                if (!e.Once($"{stage}:{step.Name}:{key}")) continue;
                IEnumerator<Action> it;
                // This catch only sees errors thrown by Build itself. An iterator body throws
                // later, from MoveNext, and that is caught below.
                try { it = step.Build(e)?.GetEnumerator(); }
                catch (Exception ex) { Log.Warn("catch-up " + step.Name + " failed to start: "
                                                                        + ex.GetBaseException().Message); continue; }
                if (it == null) continue;
                int count = 0;
                while (true)
                {
                    // Dispose runs the iterator's finally blocks before leaving.
                    if (!StillValid(e, level)) { it.Dispose(); yield break; }
                    Action send;
                    try { if (!it.MoveNext()) break; send = it.Current; }
                    catch (Exception ex) { Log.Warn("catch-up " + step.Name + " for " + e.Name
                                                                            + " stopped: " + ex.GetBaseException().Message); break; }
                    // A step with nothing to send this frame returns null: resetting the
                    // budget gives its filtered scan a frame of its own instead of being
                    // forced to carry a message.
                    if (send == null) { sentThisFrame = 0; yield return null; continue; }
                    // A failed message is logged and still counts against the frame budget. The
                    // step then goes on to its next message.
                    try { send(); count++; }
                    catch (Exception ex) { Log.Warn("catch-up " + step.Name + " message for " + e.Name
                                                                            + " failed: " + ex.GetBaseException().Message); }
                    // Only a frame that spent its budget waits.
                    if (++sentThisFrame >= budget) { sentThisFrame = 0; yield return null; }
                }
                it.Dispose();
                Log.Debug($"catch-up {stage}/{step.Name} for {e.Name}: {count} messages");
            }
        }
    }
}
