using GameHost;

namespace CraftingHub.Tests.Support;

/// <summary>
/// The game stand-in with the plugin, started once in this process (the game and the plugin's
/// hooks are one per process) in a game folder of its own; frames are driven by the test.
/// </summary>
public sealed class HostGame : IDisposable
{
    public HostGame()
    {
        Dir = Directory.CreateTempSubdirectory("craftinghub-host-").FullName;
        Host.Start(Dir, Path.Combine(AppContext.BaseDirectory, "world.txt"), GameProcess.FreePort());
    }

    public Host Host { get; } = new();
    public string Dir { get; }
    public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "com.dev.survivallog.craftinghub.cfg");

    public string Log
    {
        get
        {
            using var reader = new StreamReader(new FileStream(Path.Combine(Dir, "BepInEx", "crafting-hub.log"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
    }

    /// <summary>Frames at about sixty a second, real time passing, until the condition holds.</summary>
    public void FramesUntil(Func<bool> condition, string what, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException($"waited for {what}\n--- log\n{Log}");
            Host.Frame();
            Thread.Sleep(16);
        }
    }

    /// <summary>Edits the .cfg on disk and waits for the line the running plugin logs on taking it.</summary>
    public void EditConfig(string from, string to, string logLine)
    {
        var logged = Log.Length;
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(from, to));
        FramesUntil(() => Log[logged..].Contains(logLine), "the log line: " + logLine);
    }

    public void Dispose()
    {
        Host.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
