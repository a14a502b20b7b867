using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoin.Core;
using LateJoin.Host.Barriers;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    /// <summary>
    /// Strength, throw and range upgrade levels held back for a late joiner. The withheld
    /// values are delivered to the joiner afterwards as the game's upgrade commands, unless a
    /// stats sync of the host already carried that dictionary for the joiner. Host only.
    /// </summary>
    internal static class GrabUpgrades
    {
        internal static readonly string[] Keys = { "playerUpgradeStrength", "playerUpgradeThrow", "playerUpgradeRange" };
        /// <summary>
        /// Index-aligned with Keys; Add uses the same index for both.
        /// </summary>
        private static readonly string[] Commands = { "Strength", "Throw", "Range" };

        private const float AfterRead = 2f;
        internal const float SteamIdWait = 1f;

        private static bool _hooked;

        private sealed class State
        {
            // The joiner's Steam id the withheld values belong to.
            internal string SteamId;
            // Per dictionary, the withheld value.
            internal readonly Dictionary<string, int> Withheld = new Dictionary<string, int>();
            // Dictionaries a stats sync already carried for the joiner.
            internal readonly HashSet<string> Keyed = new HashSet<string>();
            // When the final withheld value was sent.
            internal float FinalSentAt = -1f;
        }

        // Keyed by (actor, level serial); cleared on every new level.
        private static readonly Dictionary<(int actor, int serial), State> States =
            new Dictionary<(int, int), State>();

        internal static void Hook()
        {
            // The NewLevel handler is attached only once, however many GrabUpgradeStep instances
            // are built.
            if (_hooked) return;
            _hooked = true;
            JoinTracker.NewLevel += delegate { States.Clear(); };
        }

        private static State Get(JoinEntry e, bool create)
        {
            // The level serial is part of the key, so state from an earlier level is never reused,
            // even before NewLevel clears it.
            var k = (e.Actor, JoinTracker.LevelSerial);
            State s;
            if (!States.TryGetValue(k, out s) && create) States[k] = s = new State();
            return s;
        }

        // The joiner's avatar steamId.
        private static string JoinerSteamId(JoinEntry e)
        {
            var gd = GameDirector.instance;
            var pa = gd == null ? null : gd.PlayerList.FirstOrDefault(
                delegate(PlayerAvatar a) { return PlayerLinks.OwnedBy(a, e.Player); });
            // An empty steamID counts as unknown and gives null.
            return pa != null && !string.IsNullOrEmpty(pa.steamID) ? pa.steamID : null;
        }

        private static bool Tracked(JoinEntry e)
        {
            // Entries that carried over from a previous level are not tracked.
            return e != null && Net.IsHost && !e.CarriedOverLevel;
        }

        private static bool Eligible(JoinEntry e)
        {
            return Tracked(e) && Cfg.GrabUpgrades != null && Cfg.GrabUpgrades.Value;
        }

        // True while the joiner's steamId is unknown and the host holds upgrade levels for a
        // steamId no present avatar has.
        internal static bool WaitForSteamId(JoinEntry e)
        {
            try
            {
                if (!Eligible(e) || JoinerSteamId(e) != null) return false;
                var sm = StatsManager.instance;
                var gd = GameDirector.instance;
                if (sm == null || gd == null) return false;
                // True when some upgrade dictionary holds a level above 0 for a steamId that no
                // present avatar has.
                var present = new HashSet<string>(gd.PlayerList
                    .Where(delegate(PlayerAvatar a) { return a != null && !string.IsNullOrEmpty(a.steamID); })
                    .Select(delegate(PlayerAvatar a) { return a.steamID; }));
                foreach (var key in Keys)
                    if (sm.dictionaryOfDictionaries.TryGetValue(key, out var d) && d != null
                        && d.Any(delegate(KeyValuePair<string, int> kv) { return kv.Value > 0 && kv.Key != null && !present.Contains(kv.Key); }))
                        return true;
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("grab upgrade wait check failed: " + ex.GetBaseException().Message);
                // A failed check never holds the joiner back.
                return false;
            }
        }

        // The steamId to withhold for, or null when it no longer matches the recorded one.
        internal static string WithholdId(JoinEntry e)
        {
            if (!Eligible(e)) return null;
            var id = JoinerSteamId(e);
            if (id == null) return null;
            var s = Get(e, false);
            // If the recorded id differs from the avatar's current one, nothing more is withheld
            // for this entry.
            return s != null && s.SteamId != null && s.SteamId != id ? null : id;
        }

        // True when the value was held back.
        internal static bool Withhold(JoinEntry e, string withholdId, string dictKey, string entryKey, int value)
        {
            // Only the joiner's own entry in one of the three upgrade dictionaries is held back.
            if (withholdId == null || entryKey != withholdId || Array.IndexOf(Keys, dictKey) < 0) return false;
            var s = Get(e, true);
            s.SteamId = withholdId;
            // Once a sync has carried this dictionary, values pass through and are not withheld.
            if (s.Keyed.Contains(dictKey)) return false;
            // A later value for the same dictionary replaces the earlier one.
            s.Withheld[dictKey] = value;
            return true;
        }

        internal static void FinalSent(JoinEntry e)
        {
            var s = Get(e, false);
            if (s != null) s.FinalSentAt = Time.realtimeSinceStartup;
        }

        // A sync that carries the joiner's steamId entry delivers that dictionary: the withheld
        // value for it is dropped and the dictionary is no longer withheld.
        internal static void SyncSent(string dictKey, Dictionary<string, int> sent)
        {
            if (sent == null) return;
            foreach (var e in JoinTracker.Entries.ToList())
            {
                if (!Tracked(e) || !Net.InRoom(e.Player)) continue;
                var s = Get(e, false);
                // If nothing is withheld yet, the avatar's current steamId is used.
                var id = (s != null ? s.SteamId : null) ?? JoinerSteamId(e);
                if (id == null || !sent.ContainsKey(id)) continue;
                if (s == null) s = Get(e, true);
                if (s.SteamId == null) s.SteamId = id;
                // Each dictionary is recorded and logged only once per joiner and level.
                if (!s.Keyed.Add(dictKey)) continue;
                var had = s.Withheld.Remove(dictKey);
                Log.Info(e.Name + ": a stats sync carried their " + dictKey
                         + (had ? "; not adding the withheld levels" : ""));
            }
        }

        internal static bool AnyWithheld(JoinEntry e)
        {
            var s = Get(e, false);
            // Withheld levels of 0 do not count.
            return s != null && s.Withheld.Any(delegate(KeyValuePair<string, int> kv) { return kv.Value > 0; });
        }

        // AfterRead seconds past the later of the joiner's generated time and the final send.
        internal static float AddAt(JoinEntry e)
        {
            var s = Get(e, false);
            // A negative GeneratedAt means not generated yet, and the current time is used
            // instead. For example, GeneratedAt 50 and FinalSentAt 53 give 53 + 2 = 55.
            var readAt = e.GeneratedAt >= 0f ? e.GeneratedAt : Time.realtimeSinceStartup;
            var lastSent = s != null && s.FinalSentAt >= 0f ? s.FinalSentAt : readAt;
            return Mathf.Max(readAt, lastSent) + AfterRead;
        }

        internal static void Add(JoinEntry e, int index)
        {
            if (index < 0 || index >= Keys.Length) return;
            var s = Get(e, false);
            var key = Keys[index];
            int v;
            if (s == null || s.SteamId == null || s.Keyed.Contains(key)
                || !s.Withheld.TryGetValue(key, out v) || v <= 0) return;
            // The id the entries are keyed by must still be this player's.
            if (JoinerSteamId(e) != s.SteamId) return;
            var pm = PunManager.instance;
            var view = pm == null ? null : pm.photonView != null ? pm.photonView : pm.GetComponent<PhotonView>();
            // Sent at most once per level and dictionary.
            if (view == null || !e.Once("grabadd:" + JoinTracker.LevelSerial + ":" + key)) return;
            // The value is removed before the RPC, so a failed send is not retried.
            s.Withheld.Remove(key);
            if (Net.Rpc(view, "TesterUpgradeCommandRPC", e.Player, s.SteamId, Commands[index], v))
                Log.Info(string.Format("{0}: added their {1} {2} upgrade level(s) after their grabber read none",
                    e.Name, v, Commands[index]));
        }
    }

    /// <summary>Delivers the withheld upgrade levels once GrabUpgrades.AddAt has passed.</summary>
    internal sealed class GrabUpgradeStep : ICatchUpStep
    {
        public GrabUpgradeStep() { GrabUpgrades.Hook(); }
        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 9000; } }
        public string Name { get { return "Players.GrabUpgrades"; } }

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!(Net.IsHost && GrabUpgrades.AnyWithheld(e))) yield break;
            while (Time.realtimeSinceStartup < GrabUpgrades.AddAt(e)) yield return null;
            for (var i = 0; i < GrabUpgrades.Keys.Length; i++)
            {
                // Each delegate needs its own copy of the index. Capturing i directly would give
                // every delegate the final value.
                var index = i;
                yield return new Action(delegate { GrabUpgrades.Add(e, index); });
            }
        }
    }

    /// <summary>
    /// Watches the host's SyncAllDictionaries: each tracked dictionary whose sync shadow was
    /// replaced by the call is reported to GrabUpgrades.SyncSent. Errors are swallowed.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SyncAllDictionaries), new Type[] { typeof(bool) })]
    internal static class GrabUpgradesSyncWatch
    {
        [HarmonyPrefix]
        private static void Prefix(out Dictionary<string, int>[] __state)
        {
            // A null state makes the postfix do nothing.
            __state = null;
            try
            {
                var sm = StatsManager.instance;
                if (!Net.IsHost || sm == null || sm.networkSyncShadow == null) return;
                __state = new Dictionary<string, int>[GrabUpgrades.Keys.Length];
                for (var i = 0; i < GrabUpgrades.Keys.Length; i++)
                    __state[i] = sm.networkSyncShadow.TryGetValue(GrabUpgrades.Keys[i], out var d) ? d : null;
            }
            catch (Exception e) { Log.Debug("grab upgrade sync watch failed: " + e.GetBaseException().Message); __state = null; }
        }

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix(Dictionary<string, int>[] __state)
        {
            var sm = StatsManager.instance;
            if (__state == null || sm == null || sm.networkSyncShadow == null) return;
            for (var i = 0; i < GrabUpgrades.Keys.Length; i++)
            {
                Dictionary<string, int> d;
                // Only a dictionary object that was replaced counts as sent. Changes made in place
                // to the same object are not reported.
                if (sm.networkSyncShadow.TryGetValue(GrabUpgrades.Keys[i], out d) && !ReferenceEquals(d, __state[i]))
                    GrabUpgrades.SyncSent(GrabUpgrades.Keys[i], d);
            }
        }
    }
}
