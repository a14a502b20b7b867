using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Gate;

/// <summary>
/// Sends the host's Steam lobby to players in the Photon room who are not in it yet.
/// </summary>
internal static class SteamLobbySync
{
    /// <summary>How long a send is presumed to be still joining.</summary>
    private const float InFlightSeconds = 20f;

    // (lobby id, actor number) for sends already made.
    private static readonly HashSet<string> Sent = new();

    // Steam id -> (lobby id, time sent, actor number the send went to).
    private static readonly Dictionary<ulong, (ulong LobbyId, float Time, int Actor)>
        InFlight = new();

    /// <summary>
    /// Room name that Sent and InFlight belong to. Photon actor numbers start again in each room,
    /// so both are cleared when it changes.
    /// </summary>
    private static string _room;
    private static bool _subscribed;

    /// <summary>
    /// Sends the Steam lobby to p unless they are already in it or a send to them
    /// is still joining.
    /// </summary>
    internal static bool TrySend(Player p, string why)
    {
        // Only the host sends, never to itself, and only while the gate reports the lobby as
        // advertised.
        if (!Net.IsHost || p == null || p.IsLocal || !GateController.Advertised()) return false;

        var mgr = GateController.OwnedLobbyManager();
        var rm = RunManager.instance != null ? RunManager.instance.runManagerPUN : null;
        if (mgr == null || rm == null || rm.photonView == null) return false;

        // Hooks Steam's member-joined event on first use. A failed hook is tried again on the next
        // call, because _subscribed stays false.
        Subscribe();

        var lobby = mgr.currentLobby;
        // Only players known not to be in the lobby get a send.
        switch (IsMember(lobby, p, out ulong id))
        {
            case Membership.Member: return false;
            // A Steam id of 0 or an unreadable member list lands here. RetrySteamLobbyOnId calls
            // again once the avatar gives the id.
            case Membership.Unknown:
                Log.Debug($"Steam lobby for {p.NickName} ({p.ActorNumber}): membership " +
                    $"unknown yet, not sending ({why})");
                return false;
        }

        // A new room also makes old "lobby:actor" keys meaningless, so the send records are reset
        // before they are read.
        var room = PhotonNetwork.CurrentRoom?.Name;
        if (room != _room)
        {
            Sent.Clear();
            InFlight.Clear();
            _room = room;
        }

        ulong lobbyId = lobby.Id;

        // A send to this player is still joining; don't send it twice.
        if (InFlight.TryGetValue(id, out var flight) && flight.LobbyId == lobbyId &&
            Time.realtimeSinceStartup - flight.Time < InFlightSeconds)
        {
            // The player can leave while waiting for Steam's OnLobbyMemberJoined,
            // which would keep suppressing their reconnect. Notice that instead.
            if (flight.Actor != p.ActorNumber && Net.PlayerByActor(flight.Actor) == null)
            {
                // The earlier send went to another actor number, and that actor has left the room.
                // Drop it so this reconnect under a new actor number gets a send. If the actor
                // number is the same, or the old actor is still present, the send stays
                // suppressed.
                InFlight.Remove(id);
            }
            else
            {
                Log.Debug($"Steam lobby for {p.NickName} ({p.ActorNumber}): a copy " +
                    $"sent {Time.realtimeSinceStartup - flight.Time:0.0}s ago is still joining");
                return false;
            }
        }

        // Keyed by lobby id and actor number. For example, lobby 1234 and actor 5 give "1234:5". A
        // new lobby or a new actor number gets a fresh send. Within a room the same key never
        // sends twice, even after the 20 s in-flight window.
        string name = lobby.Id.ToString();
        string key = name + ":" + p.ActorNumber;

        if (!Sent.Add(key)) return false;
        if (Net.Rpc(rm.photonView, "JoinSteamLobbyRPC", p, name))
        {
            // Keyed by Steam id rather than actor number, so a rejoin under a new actor number is
            // held back for InFlightSeconds.
            InFlight[id] = (lobbyId, Time.realtimeSinceStartup, p.ActorNumber);

            Log.Info($"sent the Steam lobby to {p.NickName} ({p.ActorNumber}): {why}");
            return true;
        }

        // The send failed; allow another attempt.
        Sent.Remove(key);
        return false;
    }

    private static void Subscribe()
    {
        if (_subscribed) return;
        try
        {
            Steamworks.SteamMatchmaking.OnLobbyMemberJoined += OnMemberJoined;
            // Set only after the handler is attached.
            _subscribed = true;
        }
        catch (Exception e) { Log.Debug("Steam lobby member hook failed: " + e.Message); }
    }

    private static void OnMemberJoined(Steamworks.Data.Lobby lobby, Steamworks.Friend friend)
    {
        // Joining ends the in-flight window at once. Later calls then find the player as a Member
        // and send nothing.
        try { InFlight.Remove(friend.Id.Value); }
        catch { }
    }

    /// <summary>
    /// Sends the Steam lobby to every other player with a spawned avatar who is
    /// not in it yet.
    /// </summary>
    internal static void SendToAllMissing(string why)
    {
        try
        {
            if (!Net.IsHost || !GateController.Advertised()) return;
            var nm = NetworkManager.instance;
            if (nm == null) return;

            foreach (Player member in PhotonNetwork.PlayerListOthers)
            {
                // Players whose avatar hasn't spawned are skipped. RetrySteamLobbyOnId and the
                // lobby-menu spawn patch reach them later.
                if (member == null || !nm.instantiatedPlayerAvatarsList.Contains(member)) continue;
                TrySend(member, why);
            }
        }
        catch (Exception e) { Log.Warn("Steam lobby sweep failed: " + e.GetBaseException().Message); }
    }

    /// <summary>A player's Steam id, from the player's own user id or the avatar.</summary>
    internal static ulong SteamIdOf(Player p)
    {
        // 0 means "unknown" everywhere in this class.
        if (p == null) return 0;

        // UserId first; the avatar's Steam id is the fallback.
        if (ulong.TryParse(p.UserId, out ulong fromUserId) && fromUserId != 0)
        {
            return fromUserId;
        }

        var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(p);
        if (avatar != null && ulong.TryParse(avatar.steamID, out ulong fromAvatar) && fromAvatar != 0)
        {
            return fromAvatar;
        }

        // The host's own id only names the host, never a client whose lookup
        // hasn't returned.
        return p.IsLocal && Steamworks.SteamClient.IsValid ? (ulong)Steamworks.SteamClient.SteamId : 0;
    }

    private enum Membership { Member, NotMember, Unknown }

    /// <summary>
    /// Whether this player is in the Steam lobby; Unknown when their Steam id is
    /// not known yet or the member list can't be read.
    /// </summary>
    private static Membership IsMember(Steamworks.Data.Lobby lobby, Player p, out ulong steamId)
    {
        steamId = SteamIdOf(p);
        // No send without a Steam id, since membership can't be checked.
        if (steamId == 0) return Membership.Unknown;
        try
        {
            // Reading the member list can throw; that counts as Unknown, not as NotMember.
            foreach (Steamworks.Friend member in lobby.Members)
            {
                if (member.Id.Value == steamId) return Membership.Member;
            }
            return Membership.NotMember;
        }
        catch (Exception e)
        {
            Log.Debug("Steam lobby member check failed: " + e.Message);
            return Membership.Unknown;
        }
    }
}

/// <summary>Tries the Steam lobby again once a player's avatar, and with it their Steam id, is known.</summary>
[HarmonyLib.HarmonyPatch(typeof(PlayerAvatar), "AddToStatsManagerForced")]
internal static class RetrySteamLobbyOnId
{
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyWrapSafe]
    private static void Postfix(PlayerAvatar __instance)
    {
        if (!Net.IsHost || __instance == null || __instance.photonView == null ||
            !GateController.Advertised()) return;

        var player = __instance.photonView.Owner;
        if (player == null || player.IsLocal) return;

        // Only send in the lobby menu or while the Steam lobby is unlocked.
        if (SemiFunc.RunIsLobbyMenu() || GateController.SteamUnlocked)
        {
            SteamLobbySync.TrySend(player, "player id known");
        }
    }
}

/// <summary>
/// Replaces SendJoinSteamLobby on the host: unlocks the Steam lobby (in the lobby
/// menu, or through the gate while it is open), clears the buffered
/// JoinSteamLobbyRPC calls and sends the lobby to every player not yet in it.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(RunManagerPUN), "SendJoinSteamLobby")]
internal static class GateSendJoinSteamLobby
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(RunManagerPUN __instance, bool __runOriginal)
    {
        // Another prefix already skipped the original; leave it skipped.
        if (!__runOriginal) return false;

        // Set once this replacement starts changing state; the original must not
        // run after that.
        bool stateChanged = false;
        try
        {
            if (!Net.IsHost || __instance == null || __instance.photonView == null) return true;
            var mgr = SteamLobbyManager.instance;
            // Without a valid lobby nothing here applies, and the original runs.
            if (mgr == null || !mgr.currentLobby.Id.IsValid) return true;

            bool menu = SemiFunc.RunIsLobbyMenu();
            // Set before the unlock, because from here on the original must not run, even on an
            // exception.
            stateChanged = true;

            // Outside the menu with the gate closed, nothing is unlocked or sent. The buffered
            // calls are still cleared, and the original is still skipped.
            if (menu)
            {
                mgr.UnlockLobby(true);
            }
            else if (GateController.IsOpen)
            {
                GateController.UnlockSteam(Compat.SharePermissionsWhoCanJoin());
            }

            // PUN replays buffered RPCs to every player who joins later. Removing them means the
            // lobby reaches players only through the targeted sends in SteamLobbySync.
            PhotonNetwork.RemoveBufferedRPCs(__instance.photonView.ViewID,
                "JoinSteamLobbyRPC");

            if (menu || GateController.IsOpen)
            {
                SteamLobbySync.SendToAllMissing("Steam lobby ready");
            }
            return false; // the sends that matter already happened.
        }
        catch (Exception e)
        {
            Log.Warn("SendJoinSteamLobby replacement failed: " + e.GetBaseException().Message);
            return !stateChanged; // state already changed; don't run the original on top
        }
    }
}

/// <summary>Sends the Steam lobby to a player who spawns in the lobby menu.</summary>
[HarmonyLib.HarmonyPatch(typeof(NetworkManager), "PlayerSpawnedRPC")]
internal static class GateLobbyMenuSteamLobby
{
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyWrapSafe]
    private static void Postfix(PhotonMessageInfo _info)
    {
        // Runs for every spawn, before the host and menu checks.
        GateController.Ensure();

        if (!Net.IsHost || _info.Sender == null || !SemiFunc.RunIsLobbyMenu()) return;
        SteamLobbySync.TrySend(_info.Sender, "joined in the lobby menu");
    }
}

/// <summary>Sends the Steam lobby at the InScene stage, to late joiners.</summary>
internal sealed class SteamLobbyStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.InScene;
    public int Order => 200;
    public string Name => "SteamLobby";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        yield return () =>
        {
            // Checked when the action runs, not when Build is called, so a lobby locked in between
            // gets no send.
            if (GateController.SteamUnlocked)
            {
                SteamLobbySync.TrySend(e.Player, "late join");
            }
        };
    }
}

/// <summary>
/// Watches whether players who join the room also reach the voice room, warns
/// when one never does, and keeps a per-server record of those misses.
/// </summary>
internal static class VoiceServerWatch
{
    /// <summary>How long after joining to wait for the player to show up in the voice room.</summary>
    private const float VoiceCheckSeconds = 45f;

    private const string PunActorKey = "punActorNumber";

    // Actor number -> name and time entered. Cleared when the room changes or the player leaves.
    private static readonly Dictionary<int, Pending> Waiting = new();

    private static string _voiceRoom;
    private static string _voiceAddress;
    private static int _roomMisses;

    /// <summary>The PUN voice client's inner Photon client, or null before it exists.</summary>
    internal static LoadBalancingClient VoiceClient()
    {
        var vc = Photon.Voice.PUN.PunVoiceClient.ExistingInstance;
        return vc != null ? vc.Client : null;
    }

    /// <summary>The voice room name for the current room, or null when there is no room.</summary>
    internal static string ExpectedRoom()
    {
        // For example, game room "abc" gives voice room "abc_voice_". Tick and VoiceServerReroll
        // both compare against this name.
        return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
            !string.IsNullOrEmpty(PhotonNetwork.CurrentRoom.Name)
            ? PhotonNetwork.CurrentRoom.Name + "_voice_"
            : null;
    }

    /// <summary>Whether this voice server should be avoided, and why.</summary>
    internal static bool Avoided(string address, out string why)
    {
        if (JoinDiagnostics.ServerAvoided(address, out why)) return true;

        // The history file is consulted only when both settings are on.
        if (Cfg.AvoidBadServers != null && Cfg.AvoidBadServers.Value &&
            Cfg.JoinRecordFile != null && Cfg.JoinRecordFile.Value &&
            VoiceHistory.Bad(address, out int misses, out int enters))
        {
            why = $"{misses} of {enters} players never got into the voice chat on " +
                $"{JoinDiagnostics.ServerHistory.Key(address)}.x before";
            return true;
        }
        return false;
    }

    internal static void OnRoomChanged()
    {
        // The summary and Flush run before the address is cleared, so the last room's misses are
        // logged and saved.
        Waiting.Clear();
        if (_roomMisses > 0)
        {
            Log.Info($"voice record room summary: {_roomMisses} player(s) never got into " +
                $"the voice chat on {_voiceAddress}");
        }
        VoiceHistory.Flush();
        _voiceAddress = null;
        _voiceRoom = null;
        _roomMisses = 0;
    }

    internal static void OnPlayerEntered(Player p)
    {
        if (p == null || p.IsLocal || !Net.IsHost) return;
        Waiting[p.ActorNumber] = new Pending
        {
            Name = p.NickName,
            EnteredAt = Time.realtimeSinceStartup,
        };
    }

    internal static void OnPlayerLeft(Player p)
    {
        if (p != null) Waiting.Remove(p.ActorNumber);
    }

    /// <summary>Runs every main-thread update; logs once per verdict.</summary>
    internal static void Tick()
    {
        try
        {
            var voice = VoiceClient();
            string expected = ExpectedRoom();
            // Nothing is judged until the voice client is in this game's voice room. Waiting
            // entries keep ageing in the meantime.
            if (voice == null || expected == null || !voice.InRoom ||
                voice.CurrentRoom == null || voice.CurrentRoom.Name != expected)
            {
                return;
            }

            // First tick in a new voice room: record its server once.
            if (_voiceRoom != expected)
            {
                _voiceRoom = expected;
                _voiceAddress = voice.GameServerAddress;
                JoinDiagnostics.Note($"voice server: {_voiceAddress} " +
                    $"({voice.CurrentRoom.PlayerCount} in the voice room)");
                VoiceHistory.EnterRoom(_voiceAddress);
            }

            if (Waiting.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // Verdicts are collected and removed after the loop, since the dictionary can't change
            // during foreach.
            List<int> resolved = null;
            foreach (KeyValuePair<int, Pending> kv in Waiting)
            {
                bool found = InVoiceRoom(voice, kv.Key);
                float age = now - kv.Value.EnteredAt;
                // A verdict comes once the player is found, or once VoiceCheckSeconds have passed
                // without them.
                if (!found && age < VoiceCheckSeconds) continue;

                (resolved ?? (resolved = new List<int>())).Add(kv.Key);

                // A player who left has vanished from both rooms, which looks
                // exactly like a failed voice link; ignore them.
                if (Net.InRoom(PhotonNetwork.CurrentRoom.GetPlayer(kv.Key)))
                {
                    // Players who left get no record and are just dropped from Waiting.
                    VoiceHistory.Record(_voiceAddress, missed: !found);
                    if (found)
                    {
                        Log.Debug($"voice: {kv.Value.Name} ({kv.Key}) is in the voice chat after {age:0.0}s");
                    }
                    else
                    {
                        _roomMisses++;
                        Log.Warn($"voice: {kv.Value.Name} ({kv.Key}) is not in the voice chat " +
                            $"{age:0}s after joining (voice server {_voiceAddress}); " +
                            "their link to that voice server probably fails. " +
                            "A new lobby gets another voice server.");
                    }
                }
            }
            if (resolved != null)
            {
                foreach (int actor in resolved) Waiting.Remove(actor);
            }
        }
        catch (Exception e) { Log.Debug("voice watch tick failed: " + e.GetBaseException().Message); }
    }

    private static bool InVoiceRoom(LoadBalancingClient c, int punActor)
    {
        foreach (Player p in c.CurrentRoom.Players.Values)
        {
            // Inactive voice players don't count. The punActorNumber property links a voice player
            // to their PUN actor.
            if (p == null || p.IsInactive || p.CustomProperties == null) continue;
            if (p.CustomProperties.TryGetValue(PunActorKey, out object a) &&
                a is int actor && actor == punActor)
            {
                return true;
            }
        }
        return false;
    }

    private sealed class Pending { internal string Name; internal float EnteredAt; }

    /// <summary>Per Photon voice-server subnet: how many players entered, and how many never got in.</summary>
    private static class VoiceHistory
    {
        private const int MinMisses = 3;
        private const float MinRate = 0.10f;
        private const int KeepDays = 30;
        private const int SaveEvery = 10;

        private static Dictionary<string, Stat> _stats;
        private static int _unsaved;

        private static bool On => Cfg.JoinRecordFile != null && Cfg.JoinRecordFile.Value;

        private static string FilePath => System.IO.Path.Combine(
            BepInEx.Paths.BepInExRootPath, "JustLateJoin", "voice-servers.txt");

        internal static bool Bad(string address, out int misses, out int enters)
        {
            misses = enters = 0;
            string key = JoinDiagnostics.ServerHistory.Key(address);
            if (key == null || !On) return false;
            Load();
            if (!_stats.TryGetValue(key, out Stat s)) return false;
            misses = s.Misses;
            enters = s.Enters;
            // Bad needs at least 3 misses and at least 10% of enters. 3 of 30 is bad; 3 of 31 is
            // not (3 < 3.1); 2 of 5 is not.
            return s.Misses >= MinMisses && s.Misses >= MinRate * s.Enters;
        }

        internal static void EnterRoom(string address)
        {
            // Only warns. Enters are counted one player at a time in Record.
            if (Bad(address, out int misses, out int enters))
            {
                Log.Warn($"this lobby's voice chat is on Photon server " +
                    $"{JoinDiagnostics.ServerHistory.Key(address)}.x, where {misses} of " +
                    $"{enters} players never got into the voice chat in your earlier lobbies. " +
                    "Recreating the lobby usually gets another one.");
            }
        }

        internal static void Record(string address, bool missed)
        {
            string key = JoinDiagnostics.ServerHistory.Key(address);
            if (key == null || !On) return;
            Load();
            if (!_stats.TryGetValue(key, out Stat s)) _stats[key] = s = new Stat();
            s.Enters++;
            // The yyyyMMdd form lets Load compare dates as plain strings.
            s.Last = DateTime.UtcNow.ToString("yyyyMMdd");
            if (missed) s.Misses++;

            // A miss is saved at once. Other results are saved every SaveEvery records.
            if (missed || ++_unsaved >= SaveEvery)
            {
                // Flush returns early when _unsaved is 0, so it is set to 1 to force the write.
                // Flush then resets it to 0.
                _unsaved = 1;
                Flush();
            }
        }

        private static void Load()
        {
            // Loaded once per session. A failed or missing file leaves an empty table that is
            // kept.
            if (_stats != null) return;
            _stats = new Dictionary<string, Stat>();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                // yyyyMMdd strings sort in date order, so the ordinal compare below is a date
                // compare.
                string cut = DateTime.UtcNow.AddDays(-KeepDays).ToString("yyyyMMdd");
                foreach (string line in System.IO.File.ReadAllLines(FilePath))
                {
                    string[] f = line.Split(new[] { ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries);
                    // The header line starts with '#'. Lines with fewer than four fields or bad
                    // counts are skipped.
                    if (f.Length < 4 || f[0].StartsWith("#")) continue;
                    if (!int.TryParse(f[1], out int e) || !int.TryParse(f[2], out int m)) continue;

                    // Entries last seen before the cut-off are dropped.
                    if (string.CompareOrdinal(f[3], cut) < 0) continue;
                    // A repeated server key keeps the last line read.
                    _stats[f[0]] = new Stat { Enters = e, Misses = m, Last = f[3] };
                }
            }
            catch (Exception e)
            {
                Log.Debug("voice server history load failed: " + e.GetBaseException().Message);
            }
        }

        internal static void Flush()
        {
            // Nothing to write before the first Load or when no change is pending.
            if (_stats == null || _unsaved == 0) return;
            _unsaved = 0;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                var lines = new List<string>
                {
                    "# JustLateJoin: per Photon voice-server subnet: players who entered " +
                        "your lobbies, and how many never got into the voice chat. " +
                        "server enters misses lastSeenUtc"
                };
                // Ordinal order keeps the file layout the same between saves.
                lines.AddRange(_stats.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => $"{kv.Key} {kv.Value.Enters} {kv.Value.Misses} {kv.Value.Last}"));
                System.IO.File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e)
            {
                Log.Debug("voice server history save failed: " + e.GetBaseException().Message);
            }
        }

        private sealed class Stat
        {
            internal int Enters;
            internal int Misses;
            internal string Last;
        }
    }
}

/// <summary>
/// When the voice client's join or create answer names a voice server that should
/// be avoided, drops that answer and lets the voice client ask again after a
/// delay, a limited number of times.
/// </summary>
[LatePatch]
[HarmonyLib.HarmonyPatch(typeof(LoadBalancingClient), "OnOperationResponse")]
internal static class VoiceServerReroll
{
    private const byte OpJoinGame = 226;
    private const byte OpCreateGame = 227;
    private const byte KeyAddress = 230;

    private const int MaxRerolls = 3;
    private const float RetryDelaySeconds = 8f;
    private const float SeriesSeconds = 60f;

    // Fields the retry needs, looked up once; without any of them the retry is off.
    private static readonly System.Reflection.FieldInfo StateField =
        HarmonyLib.AccessTools.Field(typeof(LoadBalancingClient), "state");
    private static readonly System.Reflection.FieldInfo MembershipField =
        HarmonyLib.AccessTools.Field(typeof(Photon.Voice.VoiceFollowClient), "voiceMembershipState");
    private static readonly System.Reflection.FieldInfo TimerField =
        HarmonyLib.AccessTools.Field(typeof(Photon.Voice.VoiceFollowClient), "voiceReconnectTimer");

    private static int _rerolls;
    private static float _lastAt = -100f;
    private static string _room;

    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(LoadBalancingClient __instance,
        ExitGames.Client.Photon.OperationResponse operationResponse,
        EnterRoomParams ___enterRoomParamsCache,
        bool __runOriginal)
    {
        // Another prefix already skipped the original; leave it skipped.
        if (!__runOriginal) return false;

        try
        {
            // Only successful join or create answers are checked.
            if (operationResponse == null || operationResponse.ReturnCode != 0) return true;
            if (operationResponse.OperationCode != OpJoinGame &&
                operationResponse.OperationCode != OpCreateGame)
            {
                return true;
            }

            // Only the voice connection's answers on the master server.
            var vc = Photon.Voice.PUN.PunVoiceClient.ExistingInstance;
            // Only the voice client's own answers on the master server; game-server answers pass
            // through.
            if (vc == null || __instance != vc.Client ||
                __instance.Server != ServerConnection.MasterServer)
            {
                return true;
            }

            string address = operationResponse[KeyAddress] as string;
            string expectedRoom = VoiceServerWatch.ExpectedRoom();
            var enterParams = ___enterRoomParamsCache;
            // Answers for any room other than this game's voice room are left alone.
            if (enterParams == null || expectedRoom == null ||
                enterParams.RoomName != expectedRoom || string.IsNullOrEmpty(address))
            {
                return true;
            }

            // Only retry while the host is alone in the game room.
            var room = PhotonNetwork.CurrentRoom;
            // Any other player in the game room resets the count and accepts whatever server is
            // offered.
            if (!PhotonNetwork.IsMasterClient || room == null || room.PlayerCount > 1)
            {
                _rerolls = 0;
                return true;
            }

            float now = Time.realtimeSinceStartup;
            // A new voice room, or more than SeriesSeconds since the last retry, starts a fresh
            // count.
            if (_room != expectedRoom || now - _lastAt > SeriesSeconds) _rerolls = 0;
            _room = expectedRoom;

            if (!VoiceServerWatch.Avoided(address, out string endpoint))
            {
                if (_rerolls > 0)
                {
                    Log.Info($"voice server: got {address} after asking {_rerolls} more time(s)");
                }
                _rerolls = 0;
                return true;
            }

            // After MaxRerolls tries, the offered server is accepted even if avoided.
            if (_rerolls >= MaxRerolls)
            {
                Log.Warn($"voice server: Photon offered {address} again after {_rerolls} " +
                    $"tries ({endpoint}); joining the voice chat there");
                _rerolls = 0;
                return true;
            }

            // If any of the three fields is missing, the retry can't be set up, and the answer is
            // used.
            if (StateField == null || MembershipField == null || TimerField == null)
            {
                Log.Warn($"voice server: Photon offered {address} ({endpoint}), but this Photon " +
                    "Voice build has no retry fields; joining there");
                return true;
            }

            // Back on the master server; the voice client's reconnect timer asks again.
            StateField.SetValue(__instance, ClientState.ConnectedToMasterServer);
            MembershipField.SetValue(vc, Enum.ToObject(MembershipField.FieldType, 1));
            TimerField.SetValue(vc, RetryDelaySeconds);
            _rerolls++;
            _lastAt = now;
            Log.Info($"voice server: Photon offered {address} ({endpoint}); asking again in " +
                $"{RetryDelaySeconds:0}s ({_rerolls}/{MaxRerolls})");
            return false;
        }
        catch (Exception e)
        {
            Log.Warn("voice server check failed: " + e.GetBaseException().Message);
            // On any error, the answer is used as is.
            return true;
        }
    }
}
