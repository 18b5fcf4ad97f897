/*
 * Drives HubLog directly with a BepInEx ManualLogSource and a temporary file, checking the level
 * each line gets, the timestamp on each file line, and the trimming of an oversized file.
 */
using BepInEx.Logging;
using CraftingHub.Adapters;
using Xunit;

namespace CraftingHub.Tests;

public class LogTests
{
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
        // Each file line starts with a date and a time to the millisecond; \r?\n accepts either
        // line ending.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} could not hook the workbench recipe list: gone\r?\n"
            + @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} queue finished\r?\n$", File.ReadAllText(path));
    }

    [Fact]
    public void LogPastOneMebibyteIsCutToItsTailAtALineBoundary()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("craftinghub-trim-").FullName, "crafting-hub.log");
        // 30000 lines of 52 characters plus a line break come to over 1.5 million bytes, past one
        // mebibyte (1,048,576).
        File.WriteAllLines(path, Enumerable.Range(0, 30000).Select(line => $"line {line:D6} " + new string('x', 40)));
        var log = new HubLog(new ManualLogSource("test"), path);

        log.TrimIfLarge();

        var kept = File.ReadAllText(path);
        Assert.InRange(kept.Length, 150 * 1024, 200 * 1024);
        Assert.StartsWith("line ", kept);
        // After trimming, the file starts at a whole line and still ends with the last one.
        Assert.EndsWith("line 029999 " + new string('x', 40) + "\n", kept);
    }
}
