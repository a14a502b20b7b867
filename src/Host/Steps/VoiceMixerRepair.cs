using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoin.Core;
using LateJoin.Host.Spawn;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps {
    // Re-sends ReviveRPC and SpawnRPC of living avatars whose voice chat was created during the current
    // level to a joiner, so the joiner sees them alive and in place. A death that lands shortly after
    // such a repair is re-sent to that joiner.
    internal static class VoiceMixerRepair {
        // Owner actor -> level serial at which that player's voice chat was seen.
        private static readonly Dictionary<int, int> LateVoice = new Dictionary<int, int>();
        // (joiner actor, avatar view) -> when this host resent SpawnRPC+ReviveRPC to that joiner.
        // Cleared when the joiner resets or a new level starts.
        private static readonly Dictionary<ValueTuple<int, int>, float> RepairAt = new Dictionary<ValueTuple<int, int>, float>();

        // A death this close behind our own repair to that pair is re-sent to the joiner.
        private const float DeathWindow = 3f;

        private static bool _hooked;
        internal static void Hook() {
            // Runs once however many steps are constructed, so the handlers are never subscribed
            // twice.
            if (_hooked) { return; }
            _hooked = true;
            JoinTracker.SignalsReset += e => {
                if (e == null) { return; }
                // Keys are copied first, because removing while enumerating the dictionary would
                // throw.
                foreach (ValueTuple<int, int> k in RepairAt.Keys.Where(x => x.Item1 == e.Actor).ToList()) { RepairAt.Remove(k); }
            };
            JoinTracker.NewLevel += () => {
                RepairAt.Clear();
                int cur = JoinTracker.LevelSerial;
                // Keeps only voices stamped with the serial current when this runs; older ones
                // stop counting as at risk.
                foreach (int actor in LateVoice.Where(kv => kv.Value != cur).Select(kv => kv.Key).ToList()) { LateVoice.Remove(actor); }
            };
        }

        internal static bool On => Cfg.VoiceMixerRepair != null && Cfg.VoiceMixerRepair.Value;

        // ---- recording which avatars got a voice this level -------------------------------------

        internal static void NoteVoice(PlayerVoiceChat v) {
            if (!Net.IsHost || v == null) { return; }
            PhotonView view = v.photonView;
            // The host's own voice and ownerless views are not recorded.
            if (view == null || view.IsMine || view.Owner == null) { return; }
            RunManager rm = RunManager.instance;
            // Only voice chats that RunManager already lists are recorded.
            if (rm == null || rm.voiceChats == null || !rm.voiceChats.Contains(v)) { return; }
            LateVoice[view.Owner.ActorNumber] = JoinTracker.LevelSerial;   // a later level overwrites, never accumulates
        }

        private static bool AtRisk(PlayerAvatar a) {
            return a != null && a.photonView != null && a.photonView.Owner != null
                && LateVoice.TryGetValue(a.photonView.Owner.ActorNumber, out int cur) && cur == JoinTracker.LevelSerial;
        }

        // ---- eligibility -------------------------------------------------------------------------

        private static bool SceneOk() {
            if (!Net.IsHost || SemiFunc.MenuLevel()) { return false; }
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) { return false; }
            return JoinTracker.HostPlaying(GameDirector.instance) && !RunManager.instance.restarting;
        }

        // One criterion, shared by the hold's interest check and the pass.
        private static bool Candidate(PlayerAvatar a, JoinEntry e, out string why) {
            why = null;
            // ViewID 0 is an unallocated PUN view.
            if (a == null || a.photonView == null || a.photonView.ViewID == 0 || a.photonView.Owner == null) { why = "no view"; return false; }
            if (a.photonView.IsMine || PlayerLinks.OwnedBy(a, e.Player)) { why = "own avatar"; return false; }
            if (!Net.InRoom(a.photonView.Owner)) { why = "owner left"; return false; }
            // The first failing check gives the reason that Pass logs.
            if (!AtRisk(a)) { why = "voice older than this level"; return false; }
            if (a.deadSet || a.isDisabled) { why = "dead"; return false; }
            if (!a.voiceChatFetched || a.voiceChat == null) { why = "voice not linked yet"; return false; }
            if (a.playerDeathHead == null || a.playerDeathHead.spectated || !PlayerLinks.HeadLinked(a)) { why = "death head not linked"; return false; }
            return true;
        }

        internal static bool MayHaveWork(JoinEntry e) {
            if (e == null || e.Modded || !On || !SceneOk()) { return false; }
            return PlayerLinks.Others(e).Any(a => Candidate(a, e, out _));
        }

        private static bool Sent(JoinEntry e, PlayerAvatar a) => RepairAt.ContainsKey((e.Actor, a.photonView.ViewID));

        internal static bool Send(JoinEntry e, PlayerAvatar a) {
            PhotonView v = a.photonView;
            (int, int) key = (e.Actor, v.ViewID);
            // Before the RPCs, the joiner is blocked for at least 1 s plus its round trip: ping
            // 150 ms gives 1 + 0.3 = 1.3 s, never more than 2 s.
            if (ExtractionTourGuard.Ok) {
                ExtractionTourGuard.BlockAtLeast(e.Actor, Time.realtimeSinceStartup + 1f + JoinerRoundTrip(e));
            }
            // A failed revive records nothing and skips SpawnRPC, so a later pass can try this
            // avatar again.
            if (!Net.Rpc(v, "ReviveRPC", e.Player, false)) { return false; }
            // Stamped only after the revive went out; the stamp marks the pair as sent and opens
            // its death window.
            RepairAt[key] = Time.realtimeSinceStartup;
            Net.Rpc(v, "SpawnRPC", e.Player, a.transform.position, a.transform.rotation, false);
            Log.Info($"voice repair: re-applied {a.playerName}'s living voice for {e.Name}");
            return true;
        }

        private static float JoinerRoundTrip(JoinEntry e) {
            // Ping in milliseconds, doubled and clamped: 200 ms gives 0.4 s, 500 ms or more gives
            // 1 s.
            try { return Mathf.Clamp(2f * PhotonNetwork.GetPing() / 1000f, 0f, 1f); }
            catch { return 0.3f; }           // no ping reading: a mid figure
        }

        internal static void OnDeath(PlayerAvatar a, int enemyIndex) {
            // An empty map cannot match any repair, so the scan is skipped.
            if (!Net.IsHost || a == null || a.photonView == null || RepairAt.Count == 0) { return; }
            int view = a.photonView.ViewID;
            float now = Time.realtimeSinceStartup;
            // Copied so entries can be removed inside the loop.
            foreach (KeyValuePair<ValueTuple<int, int>, float> kv in RepairAt.ToList()) {
                // Only a repair of this avatar within the last 3 s counts; exactly 3 s still does.
                if (kv.Key.Item2 != view || now - kv.Value > DeathWindow) { continue; }
                RepairAt.Remove(kv.Key);             // spends the match: a second death must not resend
                Photon.Realtime.Player pp = Net.PlayerByActor(kv.Key.Item1);
                // The entry is spent even when the joiner has left or owns the dying avatar.
                if (pp == null || PlayerLinks.OwnedBy(a, pp)) { continue; }
                if (Net.Rpc(a.photonView, "PlayerDeathRPC", pp, enemyIndex)) {
                    Log.Info($"voice repair: {a.playerName} died right after their repair for {pp.NickName}; re-sent the death");
                }
            }
        }

        // One pass per recipient: one action per avatar that still needs the repair.
        internal static IEnumerable<Action> Pass(JoinEntry e, bool settled, List<PlayerAvatar> retry) {
            foreach (PlayerAvatar a in PlayerLinks.Others(e)) {
                // Checked again for every avatar as the pass is enumerated; the whole pass stops
                // once the scene no longer qualifies or the joiner has left.
                if (!SceneOk() || !Net.InRoom(e.Player)) { break; }
                // Each joiner and avatar pair is repaired at most once until the joiner resets or
                // a new level starts.
                if (Sent(e, a)) { continue; }
                if (!Candidate(a, e, out string why)) {
                    // Avatars whose voice is older than this level are skipped silently.
                    if (AtRisk(a)) { Log.Debug($"voice repair: {a.playerName} for {e.Name} skipped: {why}"); }
                    continue;
                }
                // Only settled passes defer moving avatars; retry may be null.
                if (settled) {
                    if (a.isTumbling || a.clientPhysRiding) { retry?.Add(a); continue; }   // the next pass answers
                }
                yield return () => Send(e, a);
            }
        }
    }

    // Records each voice chat as it is created.
    [HarmonyPatch(typeof(PlayerVoiceChat), "Awake")]
    internal static class VoiceMixerRepairNoteVoice {
        /// <summary>
        /// HarmonyWrapSafe catches exceptions thrown by the postfix, so Awake's caller is
        /// unaffected.
        /// </summary>
        [HarmonyPostfix, HarmonyWrapSafe]
        static void Postfix(PlayerVoiceChat __instance) { VoiceMixerRepair.NoteVoice(__instance); }
    }

    // A death right after this mod repaired that avatar for a joiner is re-sent to that joiner.
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    internal static class VoiceMixerRepairDeathRace {
        [HarmonyPostfix, HarmonyWrapSafe]
        static void Postfix(PlayerAvatar __instance, int enemyIndex) {
            // deadSet limits the re-send to deaths that took effect on the host.
            if (Net.IsHost && __instance != null && __instance.deadSet) { VoiceMixerRepair.OnDeath(__instance, enemyIndex); }
        }
    }
}
