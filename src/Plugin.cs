/*
 * Entry point of the BepInEx plugin. Awake binds logging and config, then stops early when the
 * config disables it or another late-join mod is detected. Otherwise it creates the Harmony
 * instance, applies every non-late patch class, and adds the tracking and catch-up components to
 * the plugin's object. It then sets up the gate controller and, with client fixes on, initializes
 * the client-side syncs. Classes marked LatePatch wait for RunLatePass, which applies them once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LateJoin.Core;
using LateJoin.Host.Gate;
using LateJoin.Host.Spawn;

namespace LateJoin
{
    [BepInPlugin("veltafen.justlatejoin", "JustLateJoin", "1.2.1")]
    [BepInDependency("ricketywrecked.repo.fixesplus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Vippy.SharedUpgradesPlus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RED.SharePermissions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("proferabg.REPO.RepoAdminMenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("veltafen.joinplayeraudit", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("ricketywrecked.repo.latejoinplus")]
    [BepInIncompatibility("zichen.latejoinnow")]
    [BepInIncompatibility("repolatejoin.unified")]
    [BepInIncompatibility("cn_xc.LateJoinSimple")]
    [BepInIncompatibility("ozoka.latejoin")]
    [BepInIncompatibility("chaos.holz.laterepo")]
    [BepInIncompatibility("laterepo.fix.runtime")]
    [BepInIncompatibility("knightmike.latejoin")]
    [BepInIncompatibility("jp.laterepo.introfix")]
    [BepInIncompatibility("com.repo.latejoinfixed")]
    [BepInIncompatibility("rebateman.latejoin")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake, even when the plugin then stays off.
        /// </summary>
        public static Plugin Instance { get; private set; } = null!;
        internal static HarmonyLib.Harmony? Harmony;
        private static bool _latePassDone;
        internal static bool LatePassDone => _latePassDone;

        private void Awake()
        {
            Instance = this;
            Log.Init(Logger);
            Cfg.Bind(Config);
            // Returning here leaves Harmony null, so a later RunLatePass does nothing.
            if (!Cfg.Enabled.Value)
            {
                Logger.LogMessage("JustLateJoin 1.2.1 disabled in config");
                return;
            }

            Compat.Detect();
            // Checked before Harmony is created, so no patch from this assembly is applied
            // alongside the other mod.
            if (Compat.OtherLateJoinMod != null)
            {
                Logger.LogError("Another late-join mod is installed (" + Compat.OtherLateJoinMod + "). " +
                    "JustLateJoin stays off; remove one of them.");
                return;
            }
            Harmony = new HarmonyLib.Harmony("veltafen.justlatejoin");
            int count = PatchPass(late: false);
            gameObject.AddComponent<JoinTracker>();
            gameObject.AddComponent<CatchUpRunner>();
            GateController.Ensure();
            if (Cfg.ClientFixes.Value)
            {
                Client.MapExploredSync.Init();
                Client.PropSwitchSync.Init();
                Client.DeadVoices.Init();
                Client.GimmickJoinerFixes.Init();
                Client.ValuableJoinerFixes.Init();
            }
            Logger.LogMessage("JustLateJoin 1.2.1 loaded (" +
                count + " patch classes, compat: " + Compat.Summary() + ")");
        }

        /// <summary>Second patch pass: applies the patch classes marked with <see cref="LatePatchAttribute"/>.
        /// Runs once.</summary>
        internal static void RunLatePass()
        {
            if (_latePassDone || Harmony == null) return;
            // Set before patching, so a second call returns at once even if this pass logs
            // failures.
            _latePassDone = true;
            int count = PatchPass(late: true);
            Log.Info("late patch pass: " + count + " patch classes");
        }

        private static int PatchPass(bool late)
        {
            int count = 0;
            // Only the class's own HarmonyPatch attribute counts (inherit false). A class lands in
            // the early pass when it lacks LatePatch and in the late pass when it has it, so the
            // two passes apply disjoint sets. Ordinal sorting by full name keeps the patch order
            // the same on every run.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0
                    && (t.GetCustomAttributes(typeof(LatePatchAttribute), false).Length > 0) == late)
                .OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                // ClientFix classes are skipped in either pass while client fixes are off.
                if (type.GetCustomAttributes(typeof(ClientFixAttribute), false).Length > 0 && !Cfg.ClientFixes.Value) continue;
                // A class counts only if it patched at least one method, and a null result is
                // treated as empty. A throwing class is logged and skipped without stopping the
                // pass.
                try { if ((Harmony!.CreateClassProcessor(type).Patch() ?? new List<System.Reflection.MethodInfo>()).Count > 0) count++; }
                catch (Exception e) { Log.Warn("patch " + type.Name + " failed, that fix is off: " + e.GetBaseException().Message); }
            }
            return count;
        }
    }

    /// <summary>Patch classes that are applied in the late patch pass instead of on load.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class LatePatchAttribute : Attribute { }

    /// <summary>Patch classes that are only applied when client fixes are enabled in the config.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class ClientFixAttribute : Attribute { }
}
