using System;
using System.IO;
using System.Linq;
using LateJoin.Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LateJoin.Tests.ClassOrder", "LateJoin.Tests")]

namespace LateJoin.Tests;

/// <summary>
/// Loads the plug-in once per test process, as BepInEx does, beside the other plug-ins it knows
/// (all Fixes+ fixes off), and passes the connect screen. Each test builds its own game; the
/// stand-ins are reset after it.
/// </summary>
public abstract class GameTest : IDisposable
{
    static bool _loaded;
    protected static string Root;
    protected readonly int LogStart;

    protected GameTest()
    {
        if (!_loaded)
        {
            _loaded = true;
            BepInEx.Logging.ManualLogSource.Echo = System.Environment.GetEnvironmentVariable("LJ_ECHO") == "1";
            Root = Path.Combine(Path.GetTempPath(), "latejoin-tests-" + Environment.ProcessId, "BepInEx");
            Boot.LayOut(Root);
            Boot.Load<FixesPlus.FixesPlusPlugin>();
            Boot.Load<SharePermissions.Core.ModConfig>();
            Boot.Load<SharedUpgradesPlus.SharedUpgradesPlusPlugin>();
            Boot.Load<RepoAdminMenu.RepoAdminMenuPlugin>();
            Boot.Load<Plugin>();
            Boot.ConnectScreen();
        }
        LogStart = Boot.Log.Count;
        if (BepInEx.Logging.ManualLogSource.Echo) Console.WriteLine("=== " + GetType().Name);
    }

    /// <summary>The host on a generated level, a second in.</summary>
    protected static Game HostOnLevel()
    {
        var g = Game.Hosting();
        g.StartLevel();
        Engine.Run(1f);
        return g;
    }

    /// <summary>A joiner's game that runs the plug-in announces it.</summary>
    protected static void Announce(Photon.Realtime.Player p) => Photon.Pun.PhotonNetwork.ReceiveEvent(197, new object[] { "JLJ1", (byte)64, null }, p);

    /// <summary>What the plug-in logged during this test.</summary>
    protected static string[] Logged(int since) => Boot.LogSince(since).ToArray();
    protected string[] Logged() => Logged(LogStart);
    protected bool LoggedLine(string part) => Logged().Any(l => l.Contains(part));

    public void Dispose()
    {
        Boot.Reset();
        Engine.Run(5f);
    }
}

/// <summary>Runs the test classes in name order, or shuffled by LJ_ORDER_SEED.</summary>
public sealed class ClassOrder : ITestCollectionOrderer
{
    public System.Collections.Generic.IEnumerable<ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<ITestCollection> collections)
    {
        var list = collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal).ToList();
        if (int.TryParse(Environment.GetEnvironmentVariable("LJ_ORDER_SEED"), out int seed))
        {
            var rng = new System.Random(seed);
            list = list.OrderBy(_ => rng.Next()).ToList();
        }
        return list;
    }
}
