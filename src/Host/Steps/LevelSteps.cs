/*
 * On the host, builds the catch-up actions that replay level layout to a player joining mid-level.
 * ModulesStep first sends the level generator's module target count, then yields one action per
 * set-up module, in view-id order, carrying that module's connection flags. It skips modules that
 * LevelStepState.ModuleSentLive reports as already sent live to this joiner. The two Harmony
 * postfixes feed that check by recording every module whose connection setter runs on the host.
 * NavMeshStep, at the Generated stage, asks the joiner to build its nav mesh only after
 * LevelStepState has marked a module replay as sent for that actor and level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LateJoin.Host.Steps
{
    // Replays the module count and each set-up module's connections to the joiner. Hosts only.
    internal sealed class ModulesStep : ICatchUpStep
    {
        public CatchUpStage Stage => CatchUpStage.InScene;
        public int Order => 300;
        public string Name => "Level.Modules";

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost)
            {
                yield break;
            }
            // A joiner flagged this way gets the modules live, so no actions are yielded at all.
            if (e.SkipModuleReplay)
            {
                Log.Debug("modules for " + e.Name + ": received live, not replayed");
                yield break;
            }
            LevelGenerator lg = LevelGenerator.Instance;
            if (lg == null || lg.PhotonView == null)
            {
                yield break;
            }
            // The serial is captured once, so every Once key and replay mark below names the level
            // the actions were built for, even if they run later.
            int level = JoinTracker.LevelSerial;

            yield return () =>
            {
                // The generator is looked up again when the action runs, because the one checked
                // above may be gone by then; nothing is sent until moduleAmountReceived is set.
                LevelGenerator gen = LevelGenerator.Instance;
                if (gen == null || gen.PhotonView == null || !gen.moduleAmountReceived)
                {
                    return;
                }
                if (!e.Once($"module-amount:{level}"))
                {
                    return;
                }
                Net.Rpc(gen.PhotonView, "ModuleAmountRPC", e.Player, new object[] { gen.ModulesSpawnedTarget });
            };

            // Only set-up modules with a nonzero view id are kept, sorted by view id so the replay
            // order is the same on every build.
            List<(Module Module, PhotonView View)> modules = UnityEngine.Object
                .FindObjectsByType<Module>(FindObjectsSortMode.None)
                .Where(m => m != null && m.SetupDone)
                .Select(m => (m, m.GetComponent<PhotonView>()))
                .Where(x => x.Item2 != null && x.Item2.ViewID != 0)
                .OrderBy(x => x.Item2.ViewID)
                .ToList();
            // A mismatch is only logged; replay goes on with whatever is set up.
            if (modules.Count != lg.ModulesSpawnedTarget)
            {
                Log.Warn($"modules for {e.Name}: {modules.Count} set up on the host but ModulesSpawnedTarget is {lg.ModulesSpawnedTarget}");
            }
            // RemoveAll returns how many entries it dropped. For example, 40 modules with 12 sent
            // live logs "12 received live, 28 to replay".
            int live = modules.RemoveAll(x => LevelStepState.ModuleSentLive(x.View.ViewID, level, e));
            if (live > 0)
            {
                Log.Debug($"modules for {e.Name}: {live} received live, {modules.Count} to replay");
            }

            foreach ((Module module, PhotonView view) in modules)
            {
                // The id is copied so the action can tell whether the view was given a different
                // id before it runs.
                int viewId = view.ViewID;
                yield return () =>
                {
                    // SkipModuleReplay is checked again because it can change between building and
                    // running the action.
                    if (e.SkipModuleReplay || module == null || view == null || view.ViewID != viewId || !module.SetupDone)
                    {
                        return;
                    }
                    if (!e.Once($"module:{level}:{viewId}"))
                    {
                        return;
                    }
                    bool sent;
                    // Mega modules send eight connection flags plus First, and other modules send
                    // four plus First. Each array's order must match the RPC's parameter order.
                    if (module.type == Module.Type.Mega)
                    {
                        sent = Net.Rpc(view, "ModuleConnectionSetMegaRPC", e.Player, new object[]
                        {
                            module.ConnectingTopRight, module.ConnectingTopLeft,
                            module.ConnectingRightTop, module.ConnectingRightBot,
                            module.ConnectingBottomRight, module.ConnectingBottomLeft,
                            module.ConnectingLeftTop, module.ConnectingLeftBot,
                            module.First,
                        });
                    }
                    else
                    {
                        sent = Net.Rpc(view, "ModuleConnectionSetRPC", e.Player, new object[]
                        {
                            module.ConnectingTop, module.ConnectingBottom,
                            module.ConnectingRight, module.ConnectingLeft,
                            module.First,
                        });
                    }
                    // The mark is set only when a send succeeds. One successful module send is
                    // enough for NavMeshStep to proceed for this actor and level.
                    if (sent)
                    {
                        LevelStepState.MarkModulesReplayed(e.Actor, level);
                    }
                };
            }
        }
    }

    // Remembers which modules have had their connections sent live by the host.
    [HarmonyPatch(typeof(Module), "ModuleConnectionSet")]
    internal static class ModuleSentClock
    {
        /// <summary>
        /// Runs after Module.ModuleConnectionSet. HarmonyWrapSafe makes Harmony catch any exception
        /// from this postfix rather than letting it reach the game's call.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix(Module __instance)
        {
            if (!Net.IsHost || __instance == null)
            {
                return;
            }
            PhotonView pv = __instance.GetComponent<PhotonView>();
            if (pv != null && pv.ViewID != 0)
            {
                LevelStepState.RecordModuleSent(pv.ViewID);
            }
        }
    }

    /// <summary>
    /// Same record for the mega setter, so either setter counts as a live send.
    /// </summary>
    [HarmonyPatch(typeof(Module), "ModuleConnectionSetMega")]
    internal static class ModuleSentClockMega
    {
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix(Module __instance)
        {
            if (!Net.IsHost || __instance == null)
            {
                return;
            }
            PhotonView pv = __instance.GetComponent<PhotonView>();
            if (pv != null && pv.ViewID != 0)
            {
                LevelStepState.RecordModuleSent(pv.ViewID);
            }
        }
    }

    // Asks the joiner to build its nav mesh once its modules have been replayed.
    internal sealed class NavMeshStep : ICatchUpStep
    {
        public CatchUpStage Stage => CatchUpStage.Generated;
        public int Order => 50;
        public string Name => "Level.NavMesh";

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost || e.SkipModuleReplay)
            {
                yield break;
            }
            int level = JoinTracker.LevelSerial;
            // The attempt is captured so that actions from an older attempt do nothing once a
            // retry has started.
            int attempt = e.Attempt;
            yield return () =>
            {
                // Does nothing if a newer attempt started, the joiner is on another level, or it
                // has not reached Generated with a generated time set.
                if (e.Attempt != attempt || e.SceneLevel != level || e.Phase < JoinPhase.Generated || e.GeneratedAt < 0f)
                {
                    return;
                }
                // Waits until ModulesStep has marked at least one successful replay for this actor
                // and level.
                if (!LevelStepState.ModulesReplayed(e.Actor, level))
                {
                    return;
                }
                LevelGenerator lg = LevelGenerator.Instance;
                if (lg == null || lg.PhotonView == null)
                {
                    return;
                }
                // The key includes the attempt, so a new attempt may send the request again.
                if (!e.Once($"navmesh:{level}:{attempt}"))
                {
                    return;
                }
                Net.Rpc(lg.PhotonView, "NavMeshSetupRPC", e.Player, Array.Empty<object>());
            };
        }
    }
}
