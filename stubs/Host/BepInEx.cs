// Stand-in for BepInEx 5: plug-in attributes, BaseUnityPlugin, ConfigFile writing a real <guid>.cfg, and a console logger.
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute { public string GUID { get; } = GUID; public string Name { get; } = Name; public string Version { get; } = Version; }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID; public DependencyFlags Flags { get; } = Flags;
    }

    /// <summary>The folder the host keeps the settings files in.</summary>
    public static class Paths { public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config"); }

    public class PluginInfo { public string Location = null!; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Setting Value here only changes the property; in BepInEx the setter raises SettingChanged
    /// and, with SaveOnConfigSet on by default, saves the file.
    /// </summary>
    public class ConfigEntry<T>(T value) { public T Value { get; set; } = value; }

    /// <summary>Reads the file once; every Bind writes back all bound keys, by section.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new();
        readonly List<(string Section, string Key, string Description, Func<string> Text)> _bound = new();
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadLines(path).Select(l => l.Trim()))
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var i) _read[section + "\n" + line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        /// <summary>
        /// Binding the same section and key twice adds a second entry with its own value here;
        /// BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = _read.TryGetValue(section + "\n" + key, out var text) ? Parse<T>(text, defaultValue) : defaultValue;
            var entry = new ConfigEntry<T>(value);
            _bound.Add((section, key, description, () => Format(entry.Value)));
            Save();
            return entry;
        }
        static T Parse<T>(string text, T fallback)
        {
            try { return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { return fallback; }
        }
        static string Format(object? value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using var writer = new StreamWriter(_path);
            foreach (var group in _bound.GroupBy(b => b.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{group.Key}]\n");
                foreach (var entry in group) writer.WriteLine($"## {entry.Description}\n{entry.Key} = {entry.Text()}\n");
            }
        }
    }
}
