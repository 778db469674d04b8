/*
 * Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
 * plug-in attributes, BaseUnityPlugin with its console logger and its config file, config entries
 * and keyboard shortcuts. It is not the loader; it holds only what the plug-in and the example call.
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here. BepInEx's attribute parses it and exposes it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// ProcessName is dropped here, unlike BepInEx, which keeps it as the ProcessName property
        /// for filtering by game process.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    /// <summary>Reads the plug-in's attribute to name its logger and its config file BepInEx/config/&lt;guid&gt;.cfg.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console with its level and the source's name.</summary>
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Values come from the file where it holds the key, else from the default; every bind and
    /// every change writes the file again with all bound entries.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        private readonly string configFilePath;

        public ConfigFile(string configPath)
        {
            configFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = "";
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (fileValues.TryGetValue(section + "\n" + key, out text))
            {
                entry.BoxedValue = entry.Parse(text);
            }

            entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configFilePath)));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + entry.Serialize());
                    lines.Add("");
                }
            }

            File.WriteAllLines(configFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Floats in invariant culture and shortcuts as their text; unreadable text keeps the current value.</summary>
        internal object Parse(string text)
        {
            try
            {
                return BoxedValue is KeyboardShortcut ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, BoxedValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return BoxedValue;
            }
        }

        internal string Serialize() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            value = defaultValue;
        }

        /// <summary>Setting clamps through the description's acceptable range and saves the file.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                BoxedValue = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return value; }
            set { this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : (T)value; }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0)
            {
                return minValue;
            }

            return maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }

    /// <summary>A main key with modifiers, written as "LeftAlt + F9" and read back from that text.</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? new KeyCode[0] : keys.Skip(1);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] parsed = text.Split('+').Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim())).ToArray();
            return parsed.Length == 0 || parsed[parsed.Length - 1] == KeyCode.None
                ? new KeyboardShortcut(KeyCode.None)
                : new KeyboardShortcut(parsed[parsed.Length - 1], parsed.Take(parsed.Length - 1).ToArray());
        }
    }
}
