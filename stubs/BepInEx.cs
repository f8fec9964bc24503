// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class with its logger,
// and the configuration file at BepInEx/config/<GUID>.cfg under the working directory.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin:Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// Version is dropped here, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public class BaseUnityPlugin:MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;

        public ConfigFile(string path) { this.path = path; }

        // The key's value under [section] in the file, else the default; kept inside the range.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Only reads the file; BepInEx also writes the file with the defaults when it binds.
            T value = defaultValue;
            string current = null;
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && !line.StartsWith("#") && split > 0 && line.Substring(0, split).Trim() == key)
                    value = (T)Convert.ChangeType(line.Substring(split + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> {Value = value};
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it here; BepInEx's setter also clamps to the acceptable values
        /// and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigDescription
    {
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>:AcceptableValueBase where T:IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        public override object Clamp(object value) { return min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value; }
    }
}
