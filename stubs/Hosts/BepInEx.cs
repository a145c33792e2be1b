// Stand-in for BepInEx, which can't be had outside the game: the plug-in base class, its .cfg file of
// `Key = value` lines, its console log, and a chainloader that loads a plugins folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// The game's folder, which the host sets before the plug-ins load.
    public static class Paths
    {
        public static string GameRootPath;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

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
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;

            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#"))
                    _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// The value in the file, or the default, which is then written to the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Keys are looked up without their section here, so the same key in two sections would
            // share one value; BepInEx keeps each setting under its section.
            if (_values.TryGetValue(key, out string text))
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Appends one commented line per setting here, while BepInEx saves the whole file
            // grouped under [Section] headers.
            File.AppendAllText(_path, $"# [{section}] {description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();

        /// Loads every assembly in the folder, creates each plug-in class in it and calls its Awake; once all
        /// are loaded, calls each one's Start.
        public static void Start(string pluginsFolder)
        {
            string[] files = Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories);
            // Plug-ins load in file-path order here; BepInEx orders them by their declared
            // dependencies.
            Array.Sort(files, StringComparer.Ordinal);
            var created = new List<BaseUnityPlugin>();

            foreach (string file in files)
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null)
                        continue;

                    var plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                    Call(plugin, "Awake");
                    created.Add(plugin);
                }
            }

            foreach (BaseUnityPlugin plugin in created)
                Call(plugin, "Start");
            _plugins.AddRange(created);
        }

        /// One frame: each plug-in's Update.
        public static void Update()
        {
            foreach (BaseUnityPlugin plugin in _plugins)
                Call(plugin, "Update");
        }

        private static void Call(BaseUnityPlugin plugin, string message)
        {
            plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(plugin, null);
        }
    }
}
