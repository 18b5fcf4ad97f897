using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CraftingHub.Tests.Support;

/// <summary>
/// The game stand-in started as the README starts it, in a game folder of its own, on a free
/// port of 127.0.0.1; its console and the hub's log file can be waited on.
/// </summary>
public sealed class GameProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    /// <summary>Config and targets, when given, are the files the game folder starts with.</summary>
    public GameProcess(string? config = null, string? world = null, string? targets = null)
    {
        Dir = Directory.CreateTempSubdirectory("craftinghub-").FullName;
        Port = FreePort();
        // Creates BepInEx/config first so the config and targets writes below have a folder to
        // land in.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        if (config is not null) File.WriteAllText(ConfigPath, config);
        if (targets is not null) File.WriteAllText(TargetsPath, targets);
        // Dir is quoted so a temp path with spaces stays one argument.
        var arguments = $"Game.dll --dir \"{Dir}\" --port {Port}";
        if (world is not null)
        {
            File.WriteAllText(Path.Combine(Dir, "world.txt"), world);
            arguments += $" --world \"{Path.Combine(Dir, "world.txt")}\"";
        }
        _process = Process.Start(new ProcessStartInfo("dotnet", arguments)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // These handlers run on background threads while tests read Output, hence the shared lock;
        // the null Data sent at stream end only adds an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // The constructor returns only once the page address is printed, so the server is up;
        // otherwise it throws after 20 seconds or on exit.
        WaitFor(() => Output.Contains("The workbench page is at"), "the page's address");
    }

    public string Dir { get; }
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/";
    public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "com.dev.survivallog.craftinghub.cfg");
    public string TargetsPath => Path.Combine(Dir, "BepInEx", "config", "com.dev.survivallog.craftinghub.targets.txt");

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public string Log
    {
        get
        {
            var path = Path.Combine(Dir, "BepInEx", "crafting-hub.log");
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite keeps the open from failing while the game still has the log
            // open for writing.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
    }

    public void WaitForLog(string text, int seconds = 20) => WaitFor(() => Log.Contains(text), "the log line: " + text, seconds);

    public void WaitFor(Func<bool> condition, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Checking for exit ends the wait at once when the game crashes, but a condition
            // already met still wins because it is tested first.
            if (_process.HasExited || DateTime.UtcNow > until)
                throw new TimeoutException($"waited for {what}\n--- console\n{Output}\n--- log\n{Log}");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        // Waiting for exit releases the folder's files before the delete; an IOException from the
        // delete is ignored.
        _process.WaitForExit();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    public static int FreePort()
    {
        // Port 0 makes the system choose a free port, and the listener is stopped so the game can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
