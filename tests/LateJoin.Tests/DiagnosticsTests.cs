/*
 * Checks join diagnostics and guards from the host's side and at plug-in load. It covers
 * per-joiner join records and their daily files, a warning for a streak of quick silent leaves,
 * the load tracker's timed status lines, a clamp on the speech synth's buffer clear, and how other
 * plug-ins' settings turn fixes off or delay an upgrade share. Tests build a hosting game, let
 * players enter, report loading steps and leave, advance the clock, and match the log lines or
 * files written. Some tests run the example program in a fresh root folder and read its output
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using Strobotnik.Klattersynth;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J64 join diagnostics, J65 drop streak, J66 load tracker, J67 speech synth guard, J68 other plug-ins.
public class DiagnosticsTests : GameTest
{
    static GameObject Box(bool persistent)
    {
        var go = new GameObject("Box");
        go.AddComponent<PhotonView>().PersistAcrossSceneReset = persistent;
        return go;
    }

    [Fact]
    public void Join_records_count_what_each_joiner_sent_warn_of_a_silent_one_and_sum_up_the_room()
    {
        var g = HostOnLevel();
        PhotonNetwork.Prefabs["Crate"] = () => Box(true);
        PhotonNetwork.Prefabs["Box"] = () => Box(false);
        // One persistent instantiate, plus one room object created and then destroyed, produce the
        // counts the record expects: persistent 1 and removes 1.
        PhotonNetwork.Instantiate("Crate", Vector3.zero, Quaternion.identity);
        PhotonNetwork.Destroy(PhotonNetwork.InstantiateRoomObject("Box", Vector3.zero, Quaternion.identity));

        var ann = g.Enter("Ann");
        Assert.Contains(Logged(), l => l.StartsWith("join record enter: Ann (2, ") && l.Contains("room 2/6")
            && l.Contains("cache level 0, persistent 1 [202x1], unkeyed 0, global 1, removes 1"));
        // Six silent seconds give exactly one nothing-sent warning, and the leave line records 6.0
        // s of silence and no events.
        Engine.Run(6f);
        Assert.Single(Logged(), l => l.StartsWith("Ann (2) has sent nothing 3."));
        g.Leave(ann);
        Assert.Contains(Logged(), l => l.StartsWith("join record leave: Ann (2, ") && l.Contains("[connection lost, silent for 6.0s]") && l.Contains("; 0 events"));

        var ben = g.Enter("Ben");
        // This joiner reports its scene and modules, so its leave shows 2 events, no silence
        // warning appears, and the loading status is logged once at 15 s.
        g.SceneSpawned(ben);
        g.ModulesReady(ben);
        Engine.Run(16f);
        Assert.Single(Logged(), l => l.StartsWith("loading status: Ben (3) 15s in: "));
        g.Leave(ben);
        Assert.Contains(Logged(), l => l.StartsWith("join record leave: Ben (3, ") && l.Contains("; 2 events (first 200 at 0.00s"));
        Assert.DoesNotContain(Logged(), l => l.StartsWith("Ben (3) has sent nothing"));

        PhotonNetwork.LeaveRoom();
        // Leaving the room logs a summary of enters and of joiners lost while joining.
        Assert.Contains("join record room summary: 2 enters, 1 lost the connection while joining", Logged());
    }

    [Fact]
    public void Join_records_go_to_the_day_file_and_files_older_than_a_week_are_deleted()
    {
        var root = StartTests.FreshRoot(null);
        var dir = Directory.CreateDirectory(Path.Combine(root, "JustLateJoin")).FullName;
        string old = Path.Combine(dir, "joins-20000101.log"), recent = Path.Combine(dir, "joins-20000102.log");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        // File ages are set from now: 8 days is past the one-week limit and gets deleted at start,
        // while 6 days is kept.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-6));

        StartTests.RunExample(root);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        // Today's file name is built from the UTC date.
        var lines = File.ReadAllLines(Path.Combine(dir, $"joins-{DateTime.UtcNow:yyyyMMdd}.log"));
        Assert.Contains(lines, l => l.Contains(" room=Example room enter: Ann (2, "));
        Assert.Contains(lines, l => l.Contains(" room=Example room leave: Ann (2, "));
    }

    [Fact]
    public void Third_quick_silent_leave_in_a_row_warns_and_shows_a_notice_in_the_lobby_menu_and_in_a_level()
    {
        const string notice = "New players keep dropping right after joining. Recreating the lobby usually fixes it.";
        var g = Game.Hosting();
        var menu = new GameObject("Menu Manager").AddComponent<MenuManager>();
        menu.currentMenuPage = menu.gameObject.AddComponent<MenuPage>();
        g.StartLevel(g.LobbyMenu);
        // Three enter-and-leave cycles a second apart; the warning appears only on the third and
        // carries the running streak, so the second call expects 6.
        void QuickLeaves(int streak)
        {
            for (int i = 1; i <= 3; i++)
            {
                g.Leave(g.Enter("Dud"));
                Engine.Run(1f);
                Assert.Equal(i == 3, LoggedLine($"{streak} joiners in a row left within 15s without sending anything"));
            }
        }

        QuickLeaves(3);
        Engine.Run(1f);
        Assert.Empty(menu.popUps);   // the menu has to be up for 3 s first
        Engine.Run(2f);
        Assert.Equal(new[] { "Joining trouble: " + notice }, menu.popUps);

        // In a level the notice goes to the focus text instead of a new pop-up, so the menu still
        // holds only one.
        g.StartLevel();
        new GameObject("Mission UI").AddComponent<MissionUI>();
        SemiFunc.FocusText = null;
        QuickLeaves(6);
        Assert.Equal(notice, SemiFunc.FocusText);
        Assert.Single(menu.popUps);
    }

    [Fact]
    public void Load_tracker_reports_every_ten_seconds_from_twenty_and_sums_up_once_everyone_plays()
    {
        var g = Game.Hosting();
        var bob = g.Enter("Bob");
        // The level change starts a load; the joiner then reports reload, scene, modules and
        // avatar spawn, but not playing.
        g.Run.ChangeLevel(true, false);
        Engine.Step();
        g.ReloadReady(bob);
        Engine.Step();
        g.SceneSpawned(bob);
        g.ModulesReady(bob);
        g.Avatar(bob, "76561190000000005");
        g.AvatarSpawned(bob);
        // After 31 s there are status lines at 20 s and 30 s; the first lists the joiner as
        // spawned since 20 s.
        Engine.Run(31f);
        string[] Status() => Logged().Where(l => l.StartsWith("load status: Level - Wizard (load #")).ToArray();
        Assert.Collection(Status(),
            l => Assert.Matches(@" 20s since the level change, host built at 0\.[12]s; 0 playing, 1 not yet: Bob at spawned \(since 20s\), next playing", l),
            l => Assert.Contains(" 30s since the level change", l));

        // Finishing the join means everyone is playing, so one summary is logged with about 31 s
        // for the joiner, and no further status lines follow.
        g.FinishedJoining(bob);
        Engine.Run(11f);
        Assert.Single(Logged(), l => Regex.IsMatch(l, @"^load summary: Level - Wizard \(load #\d+, everyone is playing\), host built at [\d.]+s; "
            + @"Bob 31\.\ds \[reload [\d.]+, scene [\d.]+, modules [\d.]+, spawned [\d.]+, playing 31\.\d\]$"));
        Assert.Equal(2, Status().Length);
    }

    [Fact]
    public void Speech_synth_buffer_clear_past_its_end_is_clamped()
    {
        var buffer = Enumerable.Repeat(1f, 512).ToArray();
        // 600 is past the 512-entry buffer, so the clear is clamped and every entry becomes 0; 100
        // clears exactly 100 entries.
        new SpeechSynth(600).Fill(buffer);
        Assert.All(buffer, x => Assert.Equal(0f, x));
        // A count within the buffer is left alone.
        buffer = Enumerable.Repeat(1f, 512).ToArray();
        new SpeechSynth(100).Fill(buffer);
        Assert.Equal(100, buffer.Count(x => x == 0f));
    }

    [Fact]
    public void Fixes_plus_with_a_fix_on_turns_the_matching_fix_off_at_load_and_live()
    {
        int Count(bool on)
        {
            var root = StartTests.FreshRoot(null);
            // Writes the other plug-in's config with one fix on or off, loads only, and parses the
            // patch-class count from the output.
            File.WriteAllText(Path.Combine(root, "config", "ricketywrecked.repo.fixesplus.cfg"), $"[Fixes]\nExtractionSoftlockFix = {on}\n");
            var output = StartTests.RunExample(root, "--fixesplus", "--load-only");
            Assert.Contains("compat: Fixes+)", output);
            return int.Parse(Regex.Match(output, @"loaded \((\d+) patch classes").Groups[1].Value);
        }
        // With the matching fix on in the other plug-in, fewer patch classes load.
        Assert.True(Count(true) < Count(false));

        // The quick-match join retry reads Fixes+ at each failure.
        var retry = Chainloader.PluginInfos["ricketywrecked.repo.fixesplus"].Instance.Config.First(kv => kv.Key.Key == "ServerListJoinRetry").Value;
        new GameObject("Game Manager").AddComponent<GameManager>().connectRandom = true;
        new GameObject("Data Director").AddComponent<DataDirector>().networkJoinServerName = "Busy room";
        new GameObject("Server List").AddComponent<MenuPageServerList>()
            .OnRoomListUpdate(new List<RoomInfo> { new RoomInfo("Busy room", new Hashtable { { "jlj", true } }) });
        var connect = new GameObject("Network Connect").AddComponent<NetworkConnect>();
        try
        {
            // With the other plug-in's retry switched on, this code logs no retry; switched off,
            // it logs a 4 s retry, 1 of 3.
            retry.BoxedValue = true;
            connect.OnJoinRoomFailed(32764, "Game full");
            Assert.False(LoggedLine("retrying"));
            retry.BoxedValue = false;
            connect.OnJoinRoomFailed(32764, "Game full");
            Assert.True(LoggedLine("client: join failed (\"Game full\"); retrying in 4s (1/3)"));
        }
        finally
        {
            // The setting is shared plug-in config, so it is restored even if an assert fails;
            // OnJoinedRoom then runs after the failures.
            retry.BoxedValue = false;
            connect.OnJoinedRoom();
        }
    }

    [Fact]
    public void SharedUpgradesPlus_share_for_a_joiner_waits_until_their_level_is_built()
    {
        var g = HostOnLevel();
        // The host holds 3 health upgrades; the joiner's id gets none while its modules are not
        // ready.
        var health = g.Stats.dictionaryOfDictionaries["playerUpgradeHealth"] = new Dictionary<string, int> { ["76561190000000001"] = 3 };
        var ann = g.Enter("Ann");
        g.SceneSpawned(ann);
        g.Avatar(ann, "76561190000000006");
        Engine.Run(3f);
        Assert.Contains("holding the SharedUpgradesPlus late-join share for Ann until its level is built", Logged());
        Assert.Equal(0, health.GetValueOrDefault("76561190000000006"));

        // Modules ready means the joiner's level is built; two seconds later it receives the same
        // 3.
        g.ModulesReady(ann);
        Engine.Run(2f);
        Assert.Equal(3, health["76561190000000006"]);
    }

    [Fact]
    public void RepoAdminMenu_force_tumble_check_is_false_for_an_avatar_without_a_steam_id()
    {
        var g = HostOnLevel();
        var avatar = g.Avatar(g.Enter("Ann"), null);
        // An avatar with a null Steam id must give false.
        Assert.False(RepoAdminMenu.Settings.isForceTumble(avatar));

        avatar.steamID = "76561190000000007";
        RepoAdminMenu.Settings.forceTumble[avatar.steamID] = true;
        // The force-tumble table is static, so it is cleared in finally.
        try { Assert.True(RepoAdminMenu.Settings.isForceTumble(avatar)); }
        finally { RepoAdminMenu.Settings.forceTumble.Clear(); }
    }
}
