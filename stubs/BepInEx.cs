// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration): only the members the plug-in calls.
// A plug-in's config is a real file of [Section] and Key = value lines in the config folder.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        public BepInPlugin(string guid, string name, string version) => GUID = guid;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
    }

    public static class Paths
    {
        public static string ConfigPath;
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new Runner();

        // Runs what it is given, at once.
        private class Runner : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;

            public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description) { }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string GetSerializedValue()
        {
            var text = Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
            return BoxedValue is bool ? text.ToLowerInvariant() : text;
        }

        public void SetSerializedValue(string value) => BoxedValue = value;
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public ConfigEntry(string section, string key, T value) : base(section, key) => Value = value;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configFilePath) => ConfigFilePath = configFilePath;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue);
            m_entries.Add(entry);
            Reload();
            Save();
            return entry;
        }

        // Reads the file again into the bound entries.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath))
                return;
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath))
            {
                var text = line.Trim();
                var equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2);
                else if (equals > 0)
                    m_entries.Find(e => e.Section == section && e.Key == text.Substring(0, equals).Trim())?.SetSerializedValue(text.Substring(equals + 1).Trim());
            }
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var entry in m_entries)
            {
                if (!lines.Contains($"[{entry.Section}]"))
                    lines.Add($"[{entry.Section}]");
                lines.Insert(lines.IndexOf($"[{entry.Section}]") + 1, $"{entry.Key} = {entry.GetSerializedValue()}");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
