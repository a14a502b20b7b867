/*
 * Holds the state of one player joining a session already in progress. Its identity and entry time
 * are fixed at construction, while the phase, flags, level numbers and timestamps are mutable
 * fields, most set to -1 until assigned. A set of one-shot keys lets callers run a step at most
 * once per entry through Once and test it through Spent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace LateJoin.Core
{
    /// <summary>
    /// State of one client that is late-joining the session.
    /// </summary>
    internal sealed class JoinEntry
    {
        internal readonly int Actor;
        internal readonly Player Player;
        internal readonly float EnteredAt;

        internal JoinPhase Phase;
        internal float       PhaseAt;
        /// <summary>
        /// A value of -1 marks that no level has been recorded yet.
        /// </summary>
        internal int ExcludedLevel = -1;
        internal bool EnteredDuringTransition;
        internal bool CarriedOverLevel;
        internal bool Excluded;
        internal bool SkipModuleReplay;
        internal bool AwaitingHostGenerated, JoinedSeen;
        internal float HostGeneratedSeenAt = -1f;
        internal int Attempt;
        internal int  ModulesReadyLevel = -1;

        internal int GeneratedSeenLevel = -1;

        internal int  LevelSerial = -1;
        internal int  SceneLevel = -1;
        internal bool LoadingLent;
        internal float HeldSeenAt = -1f;
        internal float GeneratedAt = -1f, OwnLoadDoneAt = -1f;
        internal int  WatchdogRounds;
        internal float BlockingSince = -1f;
        internal float HeldStartAt = -1f;
        internal float WatchdogAt = -1f;
        internal float WatchdogHeldAt = -1f;

        internal bool HostFlagAtEntry;

        internal bool Modded;
        internal bool EnteredBeforeGenerated;

        readonly HashSet<string> _once = new HashSet<string>();
        internal JoinEntry(Player p)
        {
            Player = p; Actor = p.ActorNumber;
            // Both times start equal, so SincePhase counts from entry until PhaseAt is reassigned.
            EnteredAt = PhaseAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Falls back to "#" plus the actor number when the player or nickname is null, for example
        /// "#5".
        /// </summary>
        internal string Name => Player?.NickName ?? ("#" + Actor);
        internal bool Once(string key) => _once.Add(key);   // false if already spent
        internal bool Spent(string key) => _once.Contains(key);
        /// <summary>
        /// This uses real time since startup, so Time.timeScale does not affect it.
        /// </summary>
        internal float SincePhase => Time.realtimeSinceStartup - PhaseAt;
    }

}
