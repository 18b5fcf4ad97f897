/*
 * Stand-in for the plugin loader (BepInEx 6, IL2CPP flavour): the plugin attributes, the folders,
 * the plugin base class and the chainloader that finds, orders and starts the plugins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        /// <summary>A hard dependency with a minimum version, written as "&gt;=1.2.3".</summary>
        public BepInDependency(string DependencyGUID, string VersionRange) : this(DependencyGUID)
            => MinimumVersion = new Version(VersionRange.TrimStart('>', '='));

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// Unlike BepInEx 6, which keeps a full semantic-version range on a dependency, this stub
        /// keeps only a lower bound, read by stripping leading '&gt;' and '=' characters from the
        /// range text.
        /// </summary>
        public Version? MinimumVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;

        public string IncompatibilityGUID { get; }
    }

    /// <summary>The loader's folders, under the game folder the host is given.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetGameRoot(string path)
        {
            GameRootPath = Path.GetFullPath(path);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public sealed class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata) => Metadata = metadata;

        public BepInPlugin Metadata { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour => UnityEngine.EngineLoop.AddComponent<T>();
    }

    /// <summary>
    /// Finds every [BepInPlugin] class in the given assemblies, drops those whose hard dependency
    /// is missing or too old or that name a loaded plugin as incompatible, and loads the rest with
    /// each plugin after its dependencies.
    /// </summary>
    public sealed class IL2CPPChainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("Chainloader");

        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        public void Load(IEnumerable<Assembly> assemblies)
        {
            var found = new Dictionary<string, Type>();
            foreach (var assembly in assemblies)
                foreach (var type in Types(assembly))
                    if (type.GetCustomAttribute<BepInPlugin>() is { } plugin && typeof(BasePlugin).IsAssignableFrom(type) && !type.IsAbstract)
                        found.TryAdd(plugin.GUID, type);

            var loading = new HashSet<string>();
            foreach (var guid in found.Keys.OrderBy(guid => guid, StringComparer.Ordinal))
                LoadWithDependencies(guid, found, loading);
        }

        private bool LoadWithDependencies(string guid, Dictionary<string, Type> found, HashSet<string> loading)
        {
            if (Plugins.ContainsKey(guid)) return true;
            if (!found.TryGetValue(guid, out var type) || !loading.Add(guid)) return false;
            var metadata = type.GetCustomAttribute<BepInPlugin>()!;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                var isHard = dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency);
                if (!LoadWithDependencies(dependency.DependencyGUID, found, loading) && isHard)
                    return Skip(metadata, "it needs " + dependency.DependencyGUID);
                if (isHard && dependency.MinimumVersion is { } minimum
                    && Plugins[dependency.DependencyGUID].Metadata.Version < minimum)
                    return Skip(metadata, $"it needs {dependency.DependencyGUID} {minimum} or newer");
            }
            foreach (var incompatible in type.GetCustomAttributes<BepInIncompatibility>())
                if (found.ContainsKey(incompatible.IncompatibilityGUID))
                    return Skip(metadata, "it is incompatible with " + incompatible.IncompatibilityGUID);

            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var instance = (BasePlugin)Activator.CreateInstance(type)!;
            Plugins[guid] = new PluginInfo(metadata);
            // An exception thrown by a plugin's Load leaves this method and stops the whole load;
            // BepInEx's chainloader catches it, logs an error for that plugin and goes on with the
            // rest.
            instance.Load();
            return true;
        }

        private static bool Skip(BepInPlugin metadata, string why)
        {
            Log.LogError($"Skipping [{metadata.Name}]: {why}");
            return false;
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx, this stub has no All member that combines the other levels.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>A named log source; every line goes to the console and to LogEvent.</summary>
    public sealed class ManualLogSource
    {
        private static readonly object Gate = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public event EventHandler<LogEventArgs>? LogEvent;

        public void Log(LogLevel level, object data)
        {
            var line = new LogEventArgs(data, level, this);
            // The stub prints every line to the console itself; in BepInEx a source only raises
            // LogEvent, and the registered listeners do the writing.
            lock (Gate) Console.WriteLine(line);
            LogEvent?.Invoke(this, line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        /// <summary>
        /// Unlike BepInEx, which adds each new source to Logger.Sources, this stub keeps no list of
        /// sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
