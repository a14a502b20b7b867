using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoin.Host.Spawn
{
    /// <summary>Gate for extraction point activation RPCs.</summary>
    internal static class ExtractionActivation
    {
        /// <summary>Allow only an Active, unlocked point.</summary>
        internal static bool Allowed(int photonViewID, string via)
        {
            // On any failure the activation is allowed, so this guard never blocks by its own
            // error.
            try
            {
                if (!Net.IsHost) return true;              // clients hold no extraction points
                PhotonView view = PhotonView.Find(photonViewID);
                ExtractionPoint? point = view ? view.GetComponent<ExtractionPoint>() : null;
                if (!point) return true;                   // leave unknown ids alone
                if (point.currentState == ExtractionPoint.State.Active && !point.isLocked) return true;

                Log.Info("ignored extraction point " + photonViewID + " activation (" + via + "): it is " +
                    (point.isLocked ? "locked" : point.currentState.ToString()));
                return false;
            }
            catch (System.Exception e)
            {
                Log.Warn("extraction guard: " + e.Message);
                return true;
            }
        }
    }

    /// <summary>Refuses activation requests from clients for points that are not allowed.</summary>
    [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.RequestExtractionPointActivationRPC))]
    internal static class ExtractionRequestGuard
    {
        // Off while FixesPlus's equivalent (ExtractionSoftlockFix) is on.
        private static bool Prepare() => !Compat.FixesPlusOn("ExtractionSoftlockFix");

        [HarmonyPrefix]
        private static bool Prefix(int photonViewID, bool __runOriginal)
        {
            // A prefix that already skipped the original keeps it skipped.
            if (!__runOriginal) return false;
            return ExtractionActivation.Allowed(photonViewID, "client request");
        }
    }

    /// <summary>Refuses the host-side activation for points that are not allowed.</summary>
    [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionPointActivate))]
    internal static class ExtractionActivateGuard
    {
        // Off while FixesPlus's equivalent (ExtractionSoftlockFix) is on.
        private static bool Prepare() => !Compat.FixesPlusOn("ExtractionSoftlockFix");

        [HarmonyPrefix]
        private static bool Prefix(int photonViewID, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            return ExtractionActivation.Allowed(photonViewID, "host");
        }
    }

    /// <summary>Per-player blocks on extraction point activation requests while the map tour runs on that
    /// player's screen.</summary>
    internal static class ExtractionTourGuard
    {
        /// <summary>The sender of the RPC currently executing, from Photon.</summary>
        [System.ThreadStatic] internal static Player? CurrentSender;

        private static bool _okSender;
        private static bool _okGuard;

        internal static bool AnyBlock => BlockedUntil.Count > 0;

        /// <summary>
        /// True only when both the sender capture and the tour request guard prefixes are in place.
        /// The sender capture is a late patch, so this stays false until the late pass has applied
        /// it.
        /// </summary>
        internal static bool Ok
            => Applied(AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc"), typeof(RpcSenderCapture))
            && Applied(AccessTools.Method(typeof(RoundDirector), nameof(RoundDirector.RequestExtractionPointActivationRPC)),
                typeof(ExtractionTourRequestGuard));

        /// <summary>Whether the given patch class has a prefix applied on the method. A positive result is
        /// cached.</summary>
        private static bool Applied(System.Reflection.MethodBase? m, System.Type patchClass)
        {
            // Only a positive result is cached. A negative one is checked again on every call, so
            // it can turn true after the late pass.
            bool cached = patchClass == typeof(RpcSenderCapture) ? _okSender : _okGuard;
            if (cached) return true;
            try
            {
                Patches? patches = m != null ? Harmony.GetPatchInfo(m) : null;
                bool ok = patches != null && patches.Prefixes.Any(p => p.PatchMethod != null && p.PatchMethod.DeclaringType == patchClass);
                if (patchClass == typeof(RpcSenderCapture)) _okSender = ok;
                else _okGuard = ok;
                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Overwrites unconditionally, even with an earlier time. Use BlockAtLeast to only extend.
        /// </summary>
        internal static void Block(int actor, float until) => BlockedUntil[actor] = until;

        /// <summary>Extend an active block; bare Block remains unconditional for first application.</summary>
        internal static void BlockAtLeast(int actor, float until)
        {
            if (!BlockedUntil.TryGetValue(actor, out float current) || current < until)
                BlockedUntil[actor] = until;
        }

        internal static void Clear() => BlockedUntil.Clear();

        /// <summary>Whether the sender currently has a live block (expired entries are dropped here).</summary>
        internal static bool Blocks(Player? sender)
        {
            // The local player is never blocked. With no blocks, nothing is looked up.
            if (sender == null || sender.IsLocal || BlockedUntil.Count == 0) return false;
            if (!BlockedUntil.TryGetValue(sender.ActorNumber, out float until)) return false;
            // A block holds while now is below its end time. An expired entry is removed on the
            // first check after it ends.
            if (UnityEngine.Time.realtimeSinceStartup < until) return true;
            BlockedUntil.Remove(sender.ActorNumber);
            return false;
        }

        private static readonly Dictionary<int, float> BlockedUntil = new Dictionary<int, float>();
    }

    /// <summary>Captures the sender of the executing RPC while any block exists.</summary>
    [LatePatch]
    [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
    internal static class RpcSenderCapture
    {
        [HarmonyPrefix]
        private static void Prefix(Player sender)
        {
            // Written for every RPC executed, not only activation requests. Without any block it
            // is reset to null, so no older sender carries over.
            ExtractionTourGuard.CurrentSender = ExtractionTourGuard.AnyBlock ? sender : null;
        }
    }

    [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.RequestExtractionPointActivationRPC))]
    internal static class ExtractionTourRequestGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(int photonViewID, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            try
            {
                if (!Net.IsHost || !ExtractionTourGuard.AnyBlock) return true;
                Player sender = ExtractionTourGuard.CurrentSender;
                // A null sender, as when the capture patch is absent, is never blocked, so the
                // request is allowed.
                if (!ExtractionTourGuard.Blocks(sender)) return true;
                Log.Info("ignored extraction point " + photonViewID + " activation from " + sender.NickName +
                    " (" + sender.ActorNumber + "): sent while the map tour ran on their screen");
                return false;
            }
            catch (System.Exception e)
            {
                Log.Warn("extraction tour guard: " + e.Message);
                return true;
            }
        }
    }
}
