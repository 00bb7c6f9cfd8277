// Stand-in for BepInEx 5, the plugin loader, which can't be had here: a plugin's metadata, Info, Config and Logger,
// the game's folders, config files a user can edit (BepInEx/config/<GUID>.cfg) and logging to the console and
// BepInEx/LogOutput.log. The host does the Chainloader's part: a GameObject with the plugin added.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>The game folder is the current folder; BepInEx's own lies in it.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description, acceptableValues, tags);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description) =>
            (ConfigFile, Definition, SettingType, DefaultValue, Description) = (file, definition, type, defaultValue, description);

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>A value the file holds that can't be read as the setting's type leaves the setting as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Any exception other than FormatException from the conversion, such as an
            // OverflowException, reaches the caller here, and a FormatException is dropped without
            // a word; BepInEx catches every parse failure and logs a warning that the value is
            // ignored.
            try { BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get => value;
            // Every set saves the file, even when the value is unchanged, and nothing clamps it to
            // AcceptableValues or raises SettingChanged; BepInEx clamps the value, returns early
            // when it is equal and raises SettingChanged before it saves.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, string> fileValues = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>The bound settings, as ConfigurationManager lists them.</summary>
        public IEnumerable<ConfigEntryBase> Values => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The setting's value is what the file holds, else the default; the file is written with it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here; BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            if (fileValues.TryGetValue(entry.Definition, out string text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        /// <summary>Reads the file again into the bound settings.</summary>
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in entries)
                if (fileValues.TryGetValue(entry.Definition, out string text)) entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Only bound settings are written, so keys in the file that no setting has bound are
            // lost on save; BepInEx keeps them as orphaned entries and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (ConfigEntryBase entry in section)
                    text.Append($"## {entry.Description.Description}\n# Setting type: {entry.SettingType.Name}\n" +
                                $"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}\n" +
                                $"{entry.Definition.Key} = {entry.GetSerializedValue()}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (split > 0 && !line.StartsWith('#')) fileValues[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        private static readonly object writing = new();
        private static StreamWriter logFile;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        internal static void Write(string line)
        {
            lock (writing)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                logFile ??= new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
                logFile.WriteLine(line);
            }
        }
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Logger.Write($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Logger.Write($"[Warning:{SourceName}] {data}");
    }
}
