// Stand-in for the BepInEx plug-in loader: plug-in base class and attributes, paths, console logging, .cfg configuration
// files and a chainloader that loads the plug-in assemblies of a folder and adds each [BepInPlugin] class to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is dropped, so nothing checks dependencies here; BepInEx keeps it,
        /// and its chainloader skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static void LoadPlugins(string folder)
        {
            // An assembly the process cannot find by name (the plug-in) loads from the plug-in folder; a system library
            // (winmm.dll, xinput1_4.dll) a plug-in imports loads from beside the host, as Windows finds them on its system path.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                Path.Combine(folder, name.Name + ".dll") is string path && File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
                Path.Combine(AppContext.BaseDirectory, name) is string path && File.Exists(path) ? System.Runtime.InteropServices.NativeLibrary.Load(path) : IntPtr.Zero;
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
                // Loading by name returns an assembly the process already has (loaded or referenced) instead of a second copy.
                foreach (Type type in AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(Path.GetFileNameWithoutExtension(file))).GetTypes())
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    new UnityEngine.GameObject(metadata.Name).AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract Type SettingType { get; }
        internal abstract object Boxed { get; set; }
        internal abstract object Default { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(T defaultValue) { DefaultValue = defaultValue; value = defaultValue; }
        public T DefaultValue { get; }
        public T Value
        {
            get => value;
            // No SettingChanged event is raised here, unlike BepInEx's ConfigEntry, which raises
            // it when the value changes.
            set { Boxed = value; File.Save(); }
        }
        internal override Type SettingType => typeof(T);
        internal override object Boxed { get => value; set => this.value = Description.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value) : (T)value; }
        internal override object Default => DefaultValue;
    }

    public sealed class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, for their settings to take when bound.
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != '#' && line.IndexOf('=') is int split && split > 0)
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call makes a new entry, even for a section and key already bound, and a second
            // bind gets the default because the stored text was removed by the first; BepInEx
            // returns the entry bound before.
            ConfigEntry<T> created = new ConfigEntry<T>(defaultValue) { File = this, Section = section, Key = key, Description = configDescription };
            if (stored.Remove((section, key), out string text))
            {
                try { created.Boxed = Parse(text, typeof(T)); }
                catch (Exception bad) when (bad is FormatException || bad is ArgumentException || bad is OverflowException) { } // unreadable: default
            }
            entries.Add(created);
            Save();
            return created;
        }

        internal static string Format(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal void Save()
        {
            StringBuilder file = new StringBuilder();
            file.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            // Only bound entries are written, so a key read from the file but never bound is lost
            // on the next save; BepInEx writes such orphaned entries back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                file.Append($"\n[{section.Key}]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    file.Append($"\n## {entry.Description.Description}\n# Setting type: {entry.SettingType.Name}\n# Default value: {Format(entry.Default)}\n");
                    if (entry.Description.AcceptableValues != null) file.Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    file.Append($"{entry.Key} = {Format(entry.Boxed)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }
}
