// Stand-in for the BepInEx loader, which can't be had here: the plug-in attributes, a logger that
// prints, settings kept in a .cfg file that a user can edit, and a Chainloader that creates the
// plug-ins found in the assemblies it is handed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public static class Paths
    {
        /// <summary>
        /// The config folder hangs off the process's current directory here; BepInEx places it
        /// under its own folder in the game directory.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
        public BepInPlugin Metadata;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string source)
    {
        private void Log(string level, object data) => System.Console.WriteLine($"[{level}:{source}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it and never rewrites the file, unlike BepInEx, which
        /// raises SettingChanged and saves the config.
        /// </summary>
        public T Value { get; set; }
    }

    public struct KeyboardShortcut(KeyCode MainKey)
    {
        public KeyCode MainKey { get; } = MainKey;
        public bool IsPressed() => Input.GetKey(MainKey);
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    /// <summary>
    /// Settings in the ini-like .cfg format: "[Section]" lines, then "Key = Value" lines. A value is
    /// read from the file when it is bound; the file is then written with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                string text = line.Trim();
                if (text.StartsWith('[')) section = text.Trim('[', ']');
                else if (!text.StartsWith('#') && text.Contains('=')) saved[section + "." + text[..text.IndexOf('=')].Trim()] = text[(text.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A saved value that can't be parsed throws here, where BepInEx logs a warning and
            // keeps the default.
            ConfigEntry<T> entry = new() { Value = saved.TryGetValue(section + "." + key, out string text) ? Parse<T>(text) : defaultValue };
            entries.Add((section, key, description, () => entry.Value));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => new[] { $"[{g.Key}]", "" }
                .Concat(g.SelectMany(e => new[] { "# " + e.Description, $"{e.Key} = {Convert.ToString(e.Value(), CultureInfo.InvariantCulture)}", "" }))));
            return entry;
        }

        private static T Parse<T>(string text) => typeof(T) == typeof(KeyboardShortcut)
            ? (T)(object)new KeyboardShortcut(Enum.Parse<KeyCode>(text))
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();

        /// <summary>
        /// Creates the plug-ins found in the given assemblies, each on its own GameObject so that
        /// its Awake runs, and each after the plug-ins it depends on.
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            List<Type> waiting = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            while (waiting.Count > 0)
            {
                // A dependency on a GUID that no waiting plug-in carries is passed over, so a
                // plug-in still loads without its hard dependency, which BepInEx skips.
                Type next = waiting.First(t => !t.GetCustomAttributes<BepInDependency>().Any(d => waiting.Any(w => w.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
                waiting.Remove(next);
                BepInPlugin metadata = next.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(next) };
            }
        }
    }
}
