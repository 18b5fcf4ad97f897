/*
 * Sends each setting's apply action either to the Toolkit's live watcher or to a single call at
 * start. Watch tries the Toolkit only when its plugin is loaded. It falls back to ApplyOnce when
 * the Toolkit is absent or the call fails to bind. The Toolkit's types are named only inside
 * WatchWithToolkit, so this class loads without that assembly.
 */
using ExiledToolkit;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace CraftingHub.Adapters
{
    // The one place the Toolkit's live settings are reached from this plugin. The Toolkit is optional:
    // without it, or with a copy too old for live settings, each setting is applied once at start.
    internal static class OptionalLive
    {
        public const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
        public const string MissingNote = "Exiled's Toolkit is not installed, so settings are read once at start. Install Toolkit 0.4.0 or newer to change settings in game without a restart.";
        public const string ToolkitVersion = ">=0.11.0";

        /// <summary>
        /// Created on the first warning or error, so a run with nothing to report makes no log
        /// source.
        /// </summary>
        private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

        // Checked at runtime among the loaded plugins rather than through a reference, so a missing Toolkit
        // costs nothing.
        public static bool IsToolkitInstalled => IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

        /// <summary>
        /// The lambda reads entry.Value each time it runs, so apply always gets the current value.
        /// </summary>
        public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
            => Watch(() => apply(entry.Value), entry);

        public static void Watch(Action apply, params ConfigEntryBase[] entries)
        {
            // The installed check is repeated on every Watch call. Binding failures are caught
            // below, but any other exception from the Toolkit reaches the caller.
            if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries)) return;

            ApplyOnce(apply);
        }

        // Separate method so the Toolkit assembly isn't bound (and can be missing) until it is known to be present.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries) => LiveSettings.Watch(apply, entries);

        private static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
        {
            try
            {
                WatchWithToolkit(apply, entries);
                return true;
            }
            catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException)
            {
                // Present but older than 0.4.0, without LiveSettings: settings stay read at start until it's updated.
                Log.Value.LogWarning($"Exiled's Toolkit is older than 0.4.0, so settings are read once at start: {ex.Message}");
                return false;
            }
        }

        private static void ApplyOnce(Action apply)
        {
            // A failing apply is logged and swallowed, so one bad setting does not stop the others
            // from being applied at start.
            try { apply(); }
            catch (Exception ex) { Log.Value.LogError($"could not apply a setting: {ex}"); }
        }
    }
}
