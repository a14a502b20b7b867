/*
 * Checks plugin loading. The shared boot's log must show every Harmony patch class applied once,
 * split between load time and a later pass, with no failed fix and a config file written, and
 * connecting later must not repeat that pass. The other cases run the test assembly as a separate
 * dotnet process against a fresh temporary root. Reading its combined output shows that a disabled
 * config or another late-join plugin applies no patches, and that turning client fixes off applies
 * fewer classes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using LateJoin.Example;
using Xunit;

namespace LateJoin.Tests;

// J01, J02: loading and the late pass.
public class StartTests : GameTest
{
    [Fact]
    public void Load_applies_every_patch_class_and_the_late_pass_once()
    {
        var all = Boot.Log.ToArray();
        // Single throws unless exactly one log line starts with the prefix; the regex then takes
        // the digits right before " patch classes", so a line containing "(40 patch classes"
        // yields 40.
        int Count(string line) => int.Parse(System.Text.RegularExpressions.Regex.Match(all.Single(l => l.StartsWith(line)), @"(\d+) patch classes").Groups[1].Value);
        Assert.Contains(all, l => l.StartsWith("JustLateJoin 1.2.1 loaded (") && l.Contains("compat: Fixes+, SharePermissions, SharedUpgradesPlus, RepoAdminMenu"));
        Assert.DoesNotContain(all, l => l.Contains("failed, that fix is off"));
        // Only types carrying the attribute directly are counted. The load count plus the
        // late-pass count must equal this total, so a class applied twice or skipped breaks the
        // equality.
        var classes = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyLib.HarmonyPatch), false));
        Assert.Equal(classes, Count("JustLateJoin 1.2.1 loaded (") + Count("late patch pass: "));
        Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "veltafen.justlatejoin.cfg")));

        // Reaching the connect screen must not start the late pass a second time.
        Boot.ConnectScreen();
        Assert.DoesNotContain(Logged(), l => l.StartsWith("late patch pass"));
    }

    internal static string RunExample(string root, params string[] extra)
    {
        // The assembly holding Boot is itself the program run, with --bepinex pointing it at the
        // given root and any extra flags appended after it.
        var dll = typeof(Boot).Assembly.Location;
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add("--bepinex");
        psi.ArgumentList.Add(root);
        foreach (var a in extra) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Both streams are joined into one string, so the assertions match a message whichever
        // stream it was written to.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    internal static string FreshRoot(string config)
    {
        // A new GUID per call keeps runs from sharing config. With a null config only the empty
        // config folder exists, so the run starts from defaults.
        var root = Path.Combine(Path.GetTempPath(), "latejoin-fresh-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "config"));
        if (config != null) File.WriteAllText(Path.Combine(root, "config", "veltafen.justlatejoin.cfg"), config);
        return root;
    }

    [Fact]
    public void Disabled_in_config_or_beside_another_late_join_mod_patches_nothing()
    {
        var disabled = RunExample(FreshRoot("[General]\nEnabled = false\n"), "--load-only");
        Assert.Contains("JustLateJoin 1.2.1 disabled in config", disabled);
        Assert.DoesNotContain("patch classes", disabled);

        // The other plugin's id comes in through --plugin, and the expected message must repeat
        // it.
        var other = RunExample(FreshRoot(null), "--plugin", "zichen.latejoinnow", "--load-only");
        Assert.Contains("Another late-join mod is installed (zichen.latejoinnow)", other);
        Assert.DoesNotContain("patch classes", other);

        var full = RunExample(FreshRoot("[Client]\nFixes = true\n"), "--load-only");
        var noClient = RunExample(FreshRoot("[Client]\nFixes = false\n"), "--load-only");
        // Unlike the earlier Count, this regex requires "loaded (" before the number, so it reads
        // the load-time count and not the late pass; without client fixes that count must be
        // strictly smaller.
        int Count(string output) => int.Parse(System.Text.RegularExpressions.Regex.Match(output, @"loaded \((\d+) patch classes").Groups[1].Value);
        Assert.True(Count(noClient) < Count(full));
    }
}
