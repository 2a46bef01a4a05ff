// Stand-in for the parts of the BepInEx 5 loader that the plug-in calls; no registry serves it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// Version is dropped in this stub, whereas BepInEx keeps it as the plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public class PluginInfo { }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        public readonly ConfigFile Config;

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, whereas BepInEx passes log events to its listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + _sourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + _sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && eq > 0)
                    _values[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Only reads the file. BepInEx's Bind also writes missing entries with their defaults to
        /// the .cfg, and setting Value there raises SettingChanged, which this stub lacks.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string text;
            bool found = _values.TryGetValue(section + "/" + key, out text);
            return new ConfigEntry<T>
            {
                Definition = new ConfigDefinition { Key = key },
                Description = configDescription,
                Value = found ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text) : defaultValue
            };
        }
    }

    public class ConfigDefinition { public string Key; }

    public class ConfigDescription
    {
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        public override object Clamp(object value)
        {
            return _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;
        internal ConfigDescription Description;
        public ConfigDefinition Definition;

        public T Value
        {
            get { return _value; }
            set { _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }
    }
}

namespace HarmonyLib
{
    // BepInEx ships HarmonyX, whose Harmony has these two calls; NuGet's Lib.Harmony lacks them.
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
