// Stand-in for BepInEx (plugin attribute and base class, config file, log source) and for
// HarmonyX's Harmony.UnpatchSelf, which the served Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Set up before Awake, as BepInEx does, so Awake can bind and log at once.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes only to standard output, whereas BepInEx's ManualLogSource hands each message to its
    /// log listeners, such as the console and the log file.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogError(object data) { Write("Error", data); }

        // Both levels go to standard output, as they share BepInEx's one console window.
        private void Write(string level, object data) { Console.WriteLine("[" + level + " : " + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check on the bounds here, whereas BepInEx's constructor throws when minValue is not
        /// below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        // Values outside the range are pulled to its nearest bound.
        protected object Clamp(object value)
        {
            return Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, typeof(T), defaultValue, description)
        {
            value = (T)Clamp(defaultValue);
        }

        public override object BoxedValue { get { return value; } }

        /// <summary>
        /// Read-only here, whereas BepInEx's ConfigEntry also has a setter that clamps the value
        /// and raises SettingChanged.
        /// </summary>
        public T Value { get { return value; } }

        // Takes the text a user wrote in the file; text that does not parse keeps the default.
        internal void Load(string text)
        {
            try
            {
                // Text that does not parse is dropped silently, where BepInEx logs a warning
                // before ignoring it.
                value = (T)Clamp(Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception error) when (error is FormatException || error is InvalidCastException || error is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly BepInPlugin owner;
        // What the file held when opened, by section and key, waiting for its entry to be bound.
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            if (File.Exists(path))
                Read(File.ReadAllLines(path));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Each call adds a new entry, so binding a key twice writes it twice; BepInEx returns the
        /// entry already bound for that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description ?? new ConfigDescription(""));
            if (written.TryGetValue((section, key), out string text))
                entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Read(string[] lines)
        {
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                    written[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        // Writes every bound entry, sections in the order first bound and entries in bind order.
        public void Save()
        {
            // Keys read from the file but never bound are lost on save, whereas BepInEx keeps such
            // orphaned entries in the file.
            var sections = new List<string>();
            foreach (var entry in entries)
                if (!sections.Contains(entry.Section))
                    sections.Add(entry.Section);
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (var entry in entries)
                {
                    if (entry.Section != section)
                        continue;
                    foreach (string line in entry.Description.Description.Split('\n'))
                        text.AppendLine("## " + line.TrimEnd('\r'));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Format(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(entry.Key + " = " + Format(entry.BoxedValue));
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // Invariant culture so a float reads back the same on any machine; bools as BepInEx writes them.
        internal static string Format(object value)
        {
            if (value is bool flag)
                return flag ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes only the patches registered under this instance's Id; UnpatchAll(null) would
        // strip every other mod's patches too.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
