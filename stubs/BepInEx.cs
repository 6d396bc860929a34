// Stand-in for BepInEx, the plug-in loader that hosts this plug-in in the game. It holds only the
// members the plug-in uses, and a loader that does the host's part for the example and the tests.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(String GUID, String Name, String Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public String GUID { get; }
        public String Name { get; }
        public String Version { get; }
    }

    public static class Paths
    {
        // Settable so that tests can keep their settings in a temporary folder.
        public static String ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            Logger.Sources.Add(Log);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>
        /// The host's part: every [BepInPlugin] class of the assembly is created and loaded.
        /// </summary>
        public static List<BasePlugin> LoadAll(Assembly assembly)
        {
            List<BasePlugin> plugins = new List<BasePlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (typeof(BasePlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                {
                    BasePlugin plugin = (BasePlugin)Activator.CreateInstance(type);
                    plugin.Load();
                    plugins.Add(plugin);
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
    }

    public class ManualLogSource
    {
        public ManualLogSource(String sourceName)
        {
            SourceName = sourceName;
        }

        public String SourceName { get; }

        public void LogInfo(Object data)
        {
            Write("Info", data);
        }

        public void LogWarning(Object data)
        {
            Write("Warning", data);
        }

        private void Write(String level, Object data)
        {
            // A source prints only once it is registered, as the host's listeners see no other.
            if (Logger.Sources.Contains(this))
            {
                Console.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract Object Clamp(Object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // There is no check here, whereas BepInEx throws an ArgumentException when the minimum
            // is not lower than the maximum.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override Object Clamp(Object value)
        {
            T typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }

        public override String ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "From {0} to {1}", MinValue, MaxValue);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(String description, AcceptableValueBase acceptableValues = null, params Object[] tags)
        {
            // The tags are dropped, whereas BepInEx keeps them in the description's Tags property.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public String Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public String Section { get; internal set; }
        public String Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public Object DefaultValue { get; internal set; }
        public abstract Object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither clamps it to the acceptable range nor saves the file, whereas
        /// BepInEx clamps every new value and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }

        public override Object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly String path;
        private readonly Dictionary<String, String> written = new Dictionary<String, String>();

        public ConfigFile(String configPath, Boolean saveOnInit)
        {
            path = configPath;
            if (File.Exists(path))
            {
                String section = "";
                foreach (String line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    Int32 equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (!line.StartsWith("#") && equals > 0)
                    {
                        written[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(String section, String key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry, whereas BepInEx returns
            // the entry that is already bound.
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, Value = defaultValue };
            if (written.TryGetValue(section + "\n" + key, out String text))
            {
                try
                {
                    entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // A value that does not parse keeps the default.
                }
            }
            if (configDescription.AcceptableValues != null)
            {
                entry.Value = (T)configDescription.AcceptableValues.Clamp(entry.Value);
            }
            Entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            List<String> lines = new List<String>();
            foreach (IGrouping<String, ConfigEntryBase> section in Entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Setting type: " + entry.DefaultValue.GetType().Name);
                    lines.Add("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    if (entry.Description.AcceptableValues != null)
                    {
                        lines.Add("# Acceptable value range: " + entry.Description.AcceptableValues);
                    }
                    lines.Add(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
