// Stand-in for BepInEx, the plug-in loader, and for the one member of HarmonyX (BepInEx's Harmony
// fork) that Lib.Harmony lacks. Neither is served here; only the members the plug-in calls exist.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub drops the version argument, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }

        /// <summary>
        /// This stub ignores both arguments, while BepInEx keeps them as the dependency's GUID and
        /// flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static readonly Dictionary<string, object> PluginInfos = new Dictionary<string, object>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value in this stub only stores it, while BepInEx raises SettingChanged and can
        /// save the file on each change.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A settings file of [section] headers, "## description" comments and "key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fromFile = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, string Value)> bound = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (fromFile.TryGetValue(section + "\n" + key, out text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);

            bound.Add((section, key, description, entry.Value is bool b ? (b ? "true" : "false") : Convert.ToString(entry.Value)));
            Save();
            return entry;
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            foreach (string section in bound.Select(e => e.Section).Distinct())
            {
                lines.Add("[" + section + "]");
                foreach (var e in bound.Where(e => e.Section == section))
                    lines.AddRange(new[] { "", "## " + e.Description, e.Key + " = " + e.Value });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes only the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
