using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using LateJoin.Core;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LateJoin.Host.Steps
{
    /// <summary>
    /// Full player stats snapshot (host-only).
    ///
    /// Replays StatsManager.ReceiveSyncData with the host's dictionaryOfDictionaries
    /// minus the rows a join strips (equal to stripTheseDictionaries), as Hashtable
    /// of Hashtable&lt;string,int&gt;. The snapshot is split into 4-key chunks: all
    /// chunks but the last go out with the finishing flag false and the final one true.
    /// </summary>
    internal sealed class StatsStep : ICatchUpStep
    {
        /// <summary>
        /// Snapshots are split into chunks of this many stat keys. For example, 10 keys go out as
        /// three messages of 4, 4 and 2 keys, and only the third one finishes.
        /// </summary>
        private const int KeysPerChunk = 4;

        public CatchUpStage Stage { get { return CatchUpStage.InScene; } }
        public int Order { get { return 100; } }
        public string Name { get { return "Level.Stats"; } }

        /// <summary>The built snapshot as one-shot catch-up actions (chunked).</summary>
        public IEnumerable<Action> Build(JoinEntry e) { return Build(e, false); }

        /// <summary>Early variant: a chunk that was already sent is not followed by
        /// the extra final message.</summary>
        private static IEnumerable<Action> Build(JoinEntry e, bool early)
        {
            if (!Net.IsHost) yield break;
            var sm = StatsManager.instance;
            if (sm == null || PunManager.instance == null || sm.dictionaryOfDictionaries == null) yield break;

            // The level is captured when the step is built, so the Once keys and the sent snapshot
            // stay tied to that level even if the action runs later.
            int level = JoinTracker.LevelSerial;

            // Give the joiner's Steam id up to a second to arrive before the
            // withhold id is taken.
            float waitUntil = Time.realtimeSinceStartup + 1f;
            // Each null yielded here is a wait point that costs the runner one frame. The wait
            // ends early as soon as WaitForSteamId returns false.
            while (Time.realtimeSinceStartup < waitUntil && GrabUpgrades.WaitForSteamId(e))
                yield return null;

            string withholdId = GrabUpgrades.WithholdId(e);
            // The key list is fixed at build time, but the values are read only when each chunk's
            // action runs.
            List<List<string>> chunks = Chunks(sm);

            for (int i = 0; i < chunks.Count; i++)
            {
                List<string> chunkKeys = chunks[i];
                bool final = i == chunks.Count - 1;
                // A per-iteration copy of i is needed because a for loop variable is shared by
                // every closure. Without it, all actions would see the final value.
                int chunkIndex = i;
                yield return () =>
                {
                    // The instances are looked up again because the action may run frames after
                    // Build, when they could be gone.
                    PunManager p = PunManager.instance;
                    StatsManager s = StatsManager.instance;
                    if (p == null || s == null || p.photonView == null) return;
                    // Keying on level and chunk sends each chunk at most once per join and level,
                    // across the early pass and the regular pass together.
                    if (!e.Once(string.Format("stats:{0}:{1}", level, chunkIndex)))
                    {
                        // Already sent - still deliver one final message per
                        // join and level on a repeat pass.
                        if (final && !early
                            && e.Once(string.Format("stats-final:{0}", level))
                            && Net.Rpc(p.photonView, "ReceiveSyncData", e.Player, new Hashtable(), true))
                            GrabUpgrades.FinalSent(e);
                        return;
                    }
                    Hashtable data = ChunkData(s, chunkKeys, e, withholdId);

                    // FinalSent is reported only when the finishing chunk's RPC reports that it
                    // was sent.
                    if (Net.Rpc(p.photonView, "ReceiveSyncData", e.Player, data, final) && final)
                        GrabUpgrades.FinalSent(e);
                };
            }
        }

        /// <summary>Declared stat keys chunked 4 per message. An empty register still
        /// yields one (empty) chunk.</summary>
        private static List<List<string>> Chunks(StatsManager sm)
        {
            var keys = sm.dictionaryOfDictionaries.Keys.ToList();
            var chunks = new List<List<string>>();
            for (int i = 0; i < keys.Count; i += KeysPerChunk)
                chunks.Add(keys.GetRange(i, Math.Min(KeysPerChunk, keys.Count - i)));
            // Without this chunk an empty register would send no message, and the finishing flag
            // would never go out.
            if (chunks.Count == 0) chunks.Add(new List<string>());
            return chunks;
        }

        private static Hashtable ChunkData(StatsManager stats, List<string> chunkKeys, JoinEntry e, string withholdId)
        {
            var data = new Hashtable();
            foreach (string key in chunkKeys)
            {
                // The value dictionaries are copied into fresh Hashtables instead of
                // handing over the live reference.
                if (stats.dictionaryOfDictionaries.TryGetValue(key, out Dictionary<string, int> peerValues) && peerValues != null)
                {
                    // A row is dropped when its value equals the strip value declared for its key.
                    // Keys without a strip value keep every row.
                    int stripValue = 0;
                    bool hasStrip = stats.stripTheseDictionaries != null
                        && stats.stripTheseDictionaries.TryGetValue(key, out stripValue);
                    var outTable = new Hashtable();
                    foreach (var kv in peerValues)
                    {
                        // Null keys are skipped because a Hashtable cannot hold a null key.
                        if (kv.Key == null) continue;
                        if (hasStrip && kv.Value == stripValue) continue; // stripped row
                        // Rows are withheld only when an id is known. SendFull passes null, so it
                        // sends every row.
                        if (withholdId != null && GrabUpgrades.Withhold(e, withholdId, key, kv.Key, kv.Value)) continue;
                        outTable[kv.Key] = kv.Value;
                    }
                    // The key is still included when every row was filtered out, and its table is
                    // then empty.
                    data[key] = outTable;
                }
            }
            return data;
        }

        /// <summary>Sends every stat key's current value, chunked like the snapshots,
        /// with the last chunk finishing. Returns the number of chunks sent.</summary>
        internal static int SendFull(JoinEntry e)
        {
            PunManager p = PunManager.instance;
            StatsManager s = StatsManager.instance;
            if (!Net.IsHost || e == null || p == null || s == null || p.photonView == null || s.dictionaryOfDictionaries == null)
                return 0;
            // Unlike Build, this path uses no Once keys, so every call sends all chunks again.
            List<List<string>> chunks = Chunks(s);
            int sent = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                Hashtable data = ChunkData(s, chunks[i], e, null);
                if (Net.Rpc(p.photonView, "ReceiveSyncData", e.Player, data, i == chunks.Count - 1))
                    sent++;
            }
            return sent;
        }

        /// <summary>One early pass over the snapshot. Stops when the host, the
        /// joiner's room membership, the level or the run changes.</summary>
        internal static IEnumerator SendNow(JoinEntry e)
        {
            int level = JoinTracker.LevelSerial;
            int applied = 0;
            IEnumerator<Action> it;
            try { it = Build(e, true).GetEnumerator(); }
            catch (Exception ex)
            { Log.Warn("early stats for " + e.Name + " failed to start: " + ex.GetBaseException().Message); yield break; }
            while (true)
            {
                RunManager rm = RunManager.instance;
                // These checks run before every step, so a departed joiner, a new level or a
                // restart stops the pass between chunks.
                if (!Net.IsHost || !Net.InRoom(e.Player) || JoinTracker.LevelSerial != level
                    || rm == null || rm.restarting) break;
                Action step;
                try
                {
                    if (!it.MoveNext()) break;
                    step = it.Current;
                }
                catch (Exception ex)
                { Log.Warn("early stats for " + e.Name + " stopped: " + ex.GetBaseException().Message); break; }
                // Null steps are wait points: yield a frame at each one.
                if (step == null) { yield return null; continue; }
                // A failed message is logged and the pass moves on to the next chunk.
                try { step(); applied++; }
                catch (Exception ex)
                { Log.Warn("early stats message for " + e.Name + " failed: " + ex.GetBaseException().Message); }
            }
            it.Dispose();
            Log.Debug(string.Format("early stats for {0}: {1} chunks", e.Name, applied));
        }
    }

    /// <summary>When a joiner that waits for the host's level generation reports
    /// its spawn, the host sends it the stats snapshot right away.</summary>
    [HarmonyPatch(typeof(NetworkManager), "PlayerSpawnedRPC")]
    internal static class StatsWhileHostGenerates
    {
        [HarmonyPostfix]
        [HarmonyPriority(200)]
        [HarmonyWrapSafe]
        private static void Postfix(PhotonMessageInfo _info)
        {
            if (!Net.IsHost || _info.Sender == null || Plugin.Instance == null) return;
            JoinEntry e = JoinTracker.Get(_info.Sender);
            // Only joiners waiting for the host's generation get the early pass. Other joiners get
            // their stats from the catch-up steps.
            if (e == null || !e.AwaitingHostGenerated) return;
            Plugin.Instance.StartCoroutine(StatsStep.SendNow(e));
        }
    }

    /// <summary>On a level change the host sends the full stats to every pending
    /// joiner still in the room.</summary>
    [HarmonyPatch(typeof(SemiFunc), "OnSceneSwitch")]
    internal static class StatsOnSceneSwitch
    {
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix(bool _gameOver, bool _leaveGame)
        {
            // Game over, leaving the game and menu levels send nothing.
            if (_gameOver || _leaveGame || !Net.IsHost || !JoinTracker.AnyPending) return;
            if (RunManager.instance == null || SemiFunc.MenuLevel()) return;
            // The entries are copied so the tracker can change while the loop runs.
            foreach (JoinEntry e in JoinTracker.Entries.ToList())
            {
                if (e == null || !Net.InRoom(e.Player)) continue;
                int sent = StatsStep.SendFull(e);
                if (sent > 0) Log.Debug(string.Format("level change: full stats ({0} chunks) to pending joiner {1}", sent, e.Name));
            }
        }
    }

    /// <summary>Tumble refresh: re-sends each set-up, non-tumbling player's
    /// SetupRPC directed to the joiner, once per tumble view and level.</summary>
    internal sealed class TumbleRefreshStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.InScene; } }
        public int Order { get { return 150; } }
        public string Name { get { return "Players.TumbleRefresh"; } }

        /// <summary>Directed to: JOINER.</summary>
        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost || Cfg.TumbleRefresh == null) yield break;
            if (!Cfg.TumbleRefresh.Value) yield break;
            GameDirector gd = GameDirector.instance;
            if (gd == null) yield break;
            int level = JoinTracker.LevelSerial;
            foreach (PlayerAvatar avatar in gd.PlayerList.Where(x => x != null).ToList())
            {
                yield return () =>
                {
                    PlayerTumble tumble = avatar != null ? avatar.tumble : null;
                    // Players that are tumbling, not yet set up, or whose tumble belongs to
                    // another avatar are skipped.
                    if (tumble == null || !tumble.setup || tumble.isTumbling || tumble.playerAvatar != avatar) return;
                    PhotonView tv = tumble.photonView;
                    Photon.Realtime.Player owner = avatar.photonView != null ? avatar.photonView.Owner : null;
                    if (tv == null || tv.ViewID == 0 || owner == null || !Net.InRoom(owner)) return;
                    int avatarView = avatar.photonView.ViewID;
                    if (avatarView == 0
                        || !e.Once(string.Format("tumble:{0}:{1}", level, tv.ViewID))) return;
                    Net.Rpc(tv, "SetupRPC", e.Player, avatarView);
                };
            }
        }
    }
}
