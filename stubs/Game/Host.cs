/*
 * Stand-in for the game's executable: sets up the game folder and the world, serves the workbench
 * page, loads the plugins found beside it through the loader's chainloader, and runs the frame
 * loop: the page's messages, the game's own frame, every component's Update and LateUpdate, and
 * the page redrawn when the game changed.
 */
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameCore;
using UnityEngine;
using Vuplex.WebView.Internal;

namespace GameHost;

public sealed class Host : IDisposable
{
    private readonly Stopwatch _clock = new();
    private PageServer? _server;

    /// <summary>The page's address once started.</summary>
    public string Address => _server?.Address ?? "";

    public void Start(string gameDir, string worldPath, int port)
    {
        Paths.SetGameRoot(gameDir);
        Game.Load(File.ReadAllText(worldPath));
        _server = new PageServer(port, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "page.html")));
        Game.Attach(_server);
        _clock.Start();
        IL2CPPChainloader.Instance.Load(PluginAssemblies());
    }

    public void Frame()
    {
        var now = (float)_clock.Elapsed.TotalSeconds;
        Game.DeliverMessages();
        Game.Update(now);
        EngineLoop.Frame(now);
        Game.PushPage();
    }

    /// <summary>Frames at about sixty a second until cancelled.</summary>
    public void Run(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            Frame();
            Thread.Sleep(16);
        }
    }

    public void Dispose() => _server?.Dispose();

    /// <summary>The assemblies beside the program that are built against the loader.</summary>
    private static IEnumerable<Assembly> PluginAssemblies()
    {
        foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            Assembly assembly;
            try { assembly = Assembly.LoadFrom(path); }
            catch (BadImageFormatException) { continue; }
            if (assembly.GetReferencedAssemblies().Any(name => name.Name == "GameStubs")) yield return assembly;
        }
    }
}
