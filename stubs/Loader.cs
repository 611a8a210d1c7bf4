/*
 * Stand-in for the mod loader: the plug-in attribute, the plug-in base class with its config file
 * and logger, and the loader entry that finds and starts plug-ins. Written from the mod's callers;
 * the loader itself is not needed or used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(PluginLoader.GameFolder, "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        /// <summary>
        /// Writes straight to standard output, where BepInEx's ManualLogSource instead hands each
        /// message to the registered log listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }

    /// <summary>
    /// The loader's entry, called once by the host at the game's start.
    /// </summary>
    public static class PluginLoader
    {
        internal static string GameFolder = ".";
        private static bool started;

        /// <summary>
        /// Loads each [BepInPlugin] class of the assembly on a new GameObject, one class per GUID
        /// (the highest version); a second call in the same process does nothing.
        /// </summary>
        public static IReadOnlyList<BaseUnityPlugin> Load(Assembly assembly, string gameFolder)
        {
            if (started) return Array.Empty<BaseUnityPlugin>();
            started = true;
            GameFolder = gameFolder;
            var plugins = new List<BaseUnityPlugin>();
            var chosen = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .GroupBy(t => t.GetCustomAttribute<BepInPlugin>().GUID)
                .Select(g => g.OrderByDescending(t => t.GetCustomAttribute<BepInPlugin>().Version).First());
            foreach (Type type in chosen)
            {
                var holder = new GameObject(type.FullName);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                plugins.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>
        /// Setting the value saves the file.
        /// </summary>
        public T Value
        {
            get => value;
            // Saves on every set, even when the new value equals the old one, and raises no
            // SettingChanged event; BepInEx returns early on an equal value and otherwise raises
            // SettingChanged, saving only while SaveOnConfigSet is on.
            set
            {
                this.value = value;
                File.Save();
            }
        }

        internal override string DefaultText => ConfigFile.Write(DefaultValue);
        internal override string ValueText => ConfigFile.Write(value);

        internal void Load(string text)
        {
            if (ConfigFile.TryRead(text, out T parsed)) value = parsed;
        }
    }

    /// <summary>
    /// A settings file of "[Section]" headers and "Key = value" lines; '#' lines are comments.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int at = line.IndexOf('=');
                    stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binds a setting: a value stored in the file is read back (an unparseable one keeps the
        /// default), and the file is written with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice here adds a second entry, so the key is
            // written twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Sections are written in the order they were first bound, followed by those found
            // only in the file; BepInEx writes them sorted by name.
            foreach (string section in entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct())
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase entry in entries.Where(e => e.Section == section))
                {
                    text.AppendLine($"## {entry.Description}");
                    text.AppendLine($"# Default value: {entry.DefaultText}");
                    text.AppendLine($"{entry.Key} = {entry.ValueText}").AppendLine();
                }
                foreach (var orphan in stored.Where(s => s.Key.Item1 == section && !entries.Any(e => e.Section == section && e.Key == s.Key.Item2)))
                    text.AppendLine($"{orphan.Key.Item2} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write<T>(T value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static bool TryRead<T>(string text, out T value)
        {
            try
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                value = default;
                return false;
            }
        }
    }
}
