/*
 * Binds the Interface UiScale setting and passes each value to the Toolkit's UI sizing for this
 * mod. It goes through OptionalLive, so the value is reapplied on change when live settings exist.
 * Two flags shape Set: _isUnavailable stops every call after the first binding failure, and
 * _hasSent lets a 0 through only after some size has been sent.
 */
using ExiledToolkit;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace CraftingHub.Adapters
{
    // Runtime only, like OptionalLive: the Toolkit is reached only once it is known to be installed, and a
    // copy too old for UI sizes turns this setting off with one warning.
    internal static class OptionalUiSize
    {
        /// <summary>
        /// The name this mod's size is registered under in the Toolkit.
        /// </summary>
        public const string Mod = "CraftingHub";

        private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource(typeof(OptionalUiSize).Assembly.GetName().Name ?? "UiSize"));
        private static bool _isUnavailable;
        private static bool _hasSent; // a size has reached the Toolkit at least once, so turning back to 0 still clears it there

        public static void Bind(ConfigFile config)
            => OptionalLive.Watch(config.Bind("Interface", "UiScale", 0, new ConfigDescription("How big Crafting Hub's own windows, panels and messages are drawn, in percent, from 75 to 200. At 0 they follow the UI size set in Exiled's Toolkit (its UiScale). Needs Exiled's Toolkit 0.11.0 or newer.\nCrafting Hub 自己的窗口、面板和提示的显示大小（百分比），范围 75 到 200。设为 0 时跟随 Exiled's Toolkit 的界面大小设置（它的 UiScale）。需要 Exiled's Toolkit 0.11.0 或更新版本。",
                new AcceptableValueRange<int>(0, 200))), Set);

        private static void Set(int percent)
        {
            // A 0 before anything was sent is skipped, since there is nothing to clear. For
            // example, starting at 0 sends nothing, but 120 and then 0 sends both values.
            if (_isUnavailable || !OptionalLive.IsToolkitInstalled || percent <= 0 && !_hasSent) return;

            try { SetWithToolkit(percent is > 0 and < 75 ? 75 : percent); _hasSent = true; } // 1 to 74 is below the smallest size
            catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException or InvalidOperationException)
            {
                // A Toolkit without UI sizes: warned about once, and the setting does nothing from then on.
                _isUnavailable = true;
                Log.Value.LogWarning($"UiScale under Interface needs Exiled's Toolkit 0.11.0 or newer, so it does nothing: {ex.Message}");
            }
        }

        // Separate method so the Toolkit assembly isn't bound (and can be missing) until it is known to be present.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetWithToolkit(int percent) => ModUiSize.Set(Mod, percent);
    }
}
