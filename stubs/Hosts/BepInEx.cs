/*
 * Stand-in for BepInEx, the mod loader: a plain host that lets the plug-in's code run. A plug-in
 * is a MonoBehaviour whose config is the file <GUID>.cfg in Paths.ConfigPath, read when the first
 * setting is bound; a setting missing from the file is written there with its default.
 */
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
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version stays a string here, while BepInEx's own attribute parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value) => Value = value;
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<(string section, string key, string value, string description)> entries = new List<(string, string, string, string)>();

        bool read;

        public ConfigFile(string configPath) => path = configPath;

        void Read()
        {
            read = true;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    entries.Add((section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim(), null));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!read) Read();
            int index = entries.FindIndex(e => e.section == section && e.key == key);
            if (index >= 0)
            {
                var found = entries[index];
                entries[index] = (section, key, found.value, description);
                try
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(found.value, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                    return new ConfigEntry<T>(defaultValue);
                }
            }
            string text = defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            entries.Add((section, key, text, description));
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var writer = new StreamWriter(path);
            foreach (var group in entries.GroupBy(e => e.section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var entry in group)
                {
                    writer.WriteLine();
                    // Only the description is written above each entry here, while BepInEx also
                    // writes the setting's type and default value as comment lines.
                    if (entry.description != null) writer.WriteLine("## " + entry.description);
                    writer.WriteLine($"{entry.key} = {entry.value}");
                }
                writer.WriteLine();
            }
        }
    }
}
