using BepInEx.Logging;
using CraftingHub.Adapters;
using CraftingHub.Tests.Support;
using GameHost;
using Xunit;

namespace CraftingHub.Tests;

public class StartTests
{
    /// <summary>Job 1. The only test that starts the host in this process: the game is one per process.</summary>
    [Fact]
    public void StartBindsTheEightSettingsLogsStartAndSettingsAndHooksEverything()
    {
        var dir = Directory.CreateTempSubdirectory("craftinghub-start-").FullName;
        using var host = new Host();
        host.Start(dir, Path.Combine(AppContext.BaseDirectory, "world.txt"), GameProcess.FreePort());
        for (var frame = 0; frame < 10; frame++) host.Frame();

        var config = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "com.dev.survivallog.craftinghub.cfg"));
        foreach (var entry in new[] { "UiScale = 0", "UseAllHomeStorages = True", "MaxDepth = 4", "ShowMarks = True",
                     "KeepStocked = True", "AutoStart = True", "ResumeOnReopen = True", "OtherBenches = True" })
            Assert.Contains(entry, config);
        Assert.Contains("## How many layers of intermediates", config);

        var log = File.ReadAllText(Path.Combine(dir, "BepInEx", "crafting-hub.log"));
        Assert.Contains("===== Crafting Hub 0.10.3 started", log);
        Assert.Contains("intermediates up to 4 deep, marks on, keep stocked on, auto start on, resume on reopen on, other workbenches on", log);
        foreach (var hooked in new[] { "hooked the workbench's storage list", "watching the workbench recipe list",
                     "watching for finished crafts", "workbench recipe list rebuilds are batched", "listening for workbench page messages" })
            Assert.Contains(hooked, log);
        Assert.DoesNotContain("could not hook", log);
    }

    /// <summary>Job 16.</summary>
    [Fact]
    public void HookFailuresAreErrorsAndEveryLineIsStampedInTheFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("craftinghub-log-").FullName, "crafting-hub.log");
        var source = new ManualLogSource("test");
        var levels = new List<(LogLevel, string)>();
        source.LogEvent += (_, e) => levels.Add((e.Level, (string)e.Data));
        var log = new HubLog(source, path);

        log.Write("could not hook the workbench recipe list: gone");
        log.Write("queue finished");

        Assert.Equal([(LogLevel.Error, "could not hook the workbench recipe list: gone"), (LogLevel.Info, "queue finished")], levels);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} could not hook the workbench recipe list: gone\r?\n"
            + @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} queue finished\r?\n$", File.ReadAllText(path));
    }

    [Fact]
    public void LogPastOneMebibyteIsCutToItsTailAtALineBoundary()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("craftinghub-trim-").FullName, "crafting-hub.log");
        File.WriteAllLines(path, Enumerable.Range(0, 30000).Select(line => $"line {line:D6} " + new string('x', 40)));
        var log = new HubLog(new ManualLogSource("test"), path);

        log.TrimIfLarge();

        var kept = File.ReadAllText(path);
        Assert.InRange(kept.Length, 150 * 1024, 200 * 1024);
        Assert.StartsWith("line ", kept);
        Assert.EndsWith("line 029999 " + new string('x', 40) + "\n", kept);
    }
}
