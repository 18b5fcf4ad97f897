/*
 * Stand-in for the toolkit plugin: LiveSettings applies a setting at once and again whenever one
 * of its entries changes, and its watcher re-reads a watched .cfg edited on disk; ModUiSize and
 * Toasts write a console line saying what they would show.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace ExiledToolkit
{
    [BepInPlugin("com.dev.survivallog.exiledtoolkit", "Exiled's Toolkit", "0.11.0")]
    public sealed class ToolkitPlugin : BasePlugin
    {
        public override void Load() => AddComponent<SettingsFileWatcher>();
    }

    public static class LiveSettings
    {
        internal static readonly Dictionary<ConfigFile, DateTime> Files = new();

        public static void Watch(Action apply, params ConfigEntryBase[] entries)
        {
            apply();
            foreach (var entry in entries)
            {
                entry.SettingChanged += (_, _) => apply();
                Files.TryAdd(entry.ConfigFile, File.GetLastWriteTimeUtc(entry.ConfigFile.ConfigFilePath));
            }
        }
    }

    /// <summary>Checks the watched files twice a second and reloads one whose write time moved.</summary>
    public sealed class SettingsFileWatcher : MonoBehaviour
    {
        private float _nextCheckAt;

        public SettingsFileWatcher(IntPtr pointer) : base(pointer) { }

        private void Update()
        {
            if (Time.unscaledTime < _nextCheckAt) return;
            _nextCheckAt = Time.unscaledTime + 0.5f;
            foreach (var (file, seen) in LiveSettings.Files.ToArray())
            {
                var written = File.GetLastWriteTimeUtc(file.ConfigFilePath);
                if (written == seen) continue;
                LiveSettings.Files[file] = written;
                file.Reload();
            }
        }
    }

    public static class ModUiSize
    {
        public static void Set(string mod, int percent)
            => Console.WriteLine(percent > 0
                ? $"[Toolkit] UI size of {mod}: {percent}%"
                : $"[Toolkit] UI size of {mod}: follows the toolkit's UiScale");
    }

    public enum ToastKind { Info, Success, Warning }

    public sealed record ToastRequest(string Source, string Message)
    {
        public ToastKind Kind { get; init; }
    }

    public static class Toasts
    {
        public static void Show(ToastRequest request)
            => Console.WriteLine($"[Toolkit] toast ({request.Kind}) {request.Source}: {request.Message}");
    }
}
