// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in base class with its
// logger and config file, a config file that saves on every set and is read back on the next start, keyboard
// shortcuts read from Input, and a log that prints lines. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        // Nothing here reads the version; the parameter stays for the plug-in's attribute.
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        // The loader's config folder; the host points it elsewhere with --config.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value, string description)
        {
            this.file = file;
            this.value = value;
            Description = description;
        }

        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        internal override string Text
        {
            get => value is KeyboardShortcut k ? k.Serialize() : Convert.ToString(value, CultureInfo.InvariantCulture);
            set => this.value = typeof(T) == typeof(KeyboardShortcut)
                ? (T)(object)KeyboardShortcut.Deserialize(value)
                : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>An ini-like file: [Section], then "Key = value" lines with "## description" above them.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly SortedDictionary<string, SortedDictionary<string, ConfigEntryBase>> entries = new(StringComparer.Ordinal);
        // Values read from the file that nothing has bound yet; kept so saving doesn't lose them.
        readonly Dictionary<(string, string), string> unbound = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
            {
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                        unbound[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue(section, out var keys)) entries[section] = keys = new(StringComparer.Ordinal);
            if (keys.TryGetValue(key, out var found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, defaultValue, description);
            if (unbound.TryGetValue((section, key), out var text))
            {
                // A value the file can't be read as keeps the default, as BepInEx does.
                try { entry.Text = text; } catch (Exception) { }
                unbound.Remove((section, key));
            }
            keys[key] = entry;
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var section in entries.Keys.Union(unbound.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add("[" + section + "]");
                if (entries.TryGetValue(section, out var keys))
                    foreach (var pair in keys) lines.AddRange(new[] { "## " + pair.Value.Description, pair.Key + " = " + pair.Value.Text, "" });
                foreach (var pair in unbound.Where(p => p.Key.Item1 == section)) lines.AddRange(new[] { pair.Key.Item2 + " = " + pair.Value, "" });
            }
            File.WriteAllLines(path, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        readonly KeyCode[] modifiers;
        // A default shortcut has no modifier array.
        KeyCode[] Modifiers => modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>The main key went down this frame with every modifier held.</summary>
        public bool IsDown() =>
            MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        internal string Serialize() => MainKey == KeyCode.None
            ? "None"
            : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        // Debug lines are hidden, as in BepInEx's default console settings.
        public void LogDebug(object data) { }

        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
