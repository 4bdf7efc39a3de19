/*
 * Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
 * attribute, the plug-in base class with its logger and its config file under
 * BepInEx/config in the current folder, and the log source.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        readonly List<(string section, string text)> _entries = new List<(string, string)>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string section = "";
            if (File.Exists(_path))
                foreach (string line in File.ReadAllLines(_path).Select(l => l.Trim()))
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        _fromFile[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The file's value wins over the default; the file is then written back with every entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (_fromFile.TryGetValue(section + "." + key, out string text))
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException) { }
            _entries.Add((section, "## " + configDescription.Description + "\n# Default value: " + Text(defaultValue) + "\n" + key + " = " + Text(entry.Value) + "\n"));
            File.WriteAllText(_path, string.Concat(_entries.GroupBy(e => e.section)
                .Select(g => "[" + g.Key + "]\n\n" + string.Join("\n", g.Select(e => e.text)) + "\n")));
            return entry;
        }

        static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigDescription _description;
        T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            _description = description;
            Value = defaultValue;
        }

        // Kept inside the acceptable range, if the entry has one.
        public T Value
        {
            get => _value;
            set => _value = _description.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line logged, for the host and the tests to read.
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
