/*
 * Stand-in for the BepInEx plug-in loader: the plug-in attributes, Paths (whose root the start
 * sets), a console logger, and a ConfigFile that really reads and writes the .cfg file.
 */
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        /// <summary>
        /// Unlike BepInEx, whose BepInPlugin also exposes the version, this stub keeps only GUID
        /// and Name and discards the Version argument.
        /// </summary>
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string guid, string minimumVersion) : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility(string guid) : Attribute;

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string source)
    {
        private void Log(string level, object? message) => Console.WriteLine($"[{level,-7}:{source}] {message}");
        public void LogDebug(object? message) => Log("Debug", message);
        public void LogInfo(object? message) => Log("Info", message);
        public void LogWarning(object? message) => Log("Warning", message);
        public void LogError(object? message) => Log("Error", message);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable<T>
    {
        internal override object Clamp(object value) =>
            ((T)value).CompareTo(minValue) < 0 ? minValue : ((T)value).CompareTo(maxValue) > 0 ? maxValue : value;
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        internal readonly ConfigFile file = file;
        internal readonly string section = section, key = key;
        internal readonly ConfigDescription description = description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T standard, ConfigDescription description)
            : base(file, section, key, description) => value = Clamp(standard);

        public T Value
        {
            get => value;
            set
            {
                this.value = Clamp(value);
                // This stub saves on every set, even to the same value, and raises no
                // SettingChanged event; BepInEx raises that event and saves only when the value
                // actually changes.
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        private T Clamp(T input) => description.AcceptableValues is { } range ? (T)range.Clamp(input!) : input;

        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            set
            {
                try { this.value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
        }
    }

    /// <summary>
    /// Values read from the file are kept per section and key until an entry is bound to them, and
    /// saved again with the bound entries, each under its description as a comment.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string section, string key), string> saved = [];
        private readonly Dictionary<(string section, string key), ConfigEntryBase> entries = [];
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']'))
                        section = line[1..^1].Trim();
                    else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int split)
                        saved[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase? existing))
                return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (saved.TryGetValue((section, key), out string? text))
                entry.Text = text;
            entries[(section, key)] = entry;
            return entry;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries.Values)
                saved[(entry.section, entry.key)] = entry.Text;
            List<string> lines = [];
            foreach (var section in saved.GroupBy(pair => pair.Key.section).OrderBy(group => group.Key))
            {
                lines.Add($"[{section.Key}]");
                foreach (var pair in section)
                {
                    // Only the description is written above each key; BepInEx also writes setting
                    // type and default value comment lines.
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase? entry) && entry.description.Description.Length > 0)
                        lines.Add("## " + entry.description.Description);
                    lines.Add($"{pair.Key.key} = {pair.Value}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
