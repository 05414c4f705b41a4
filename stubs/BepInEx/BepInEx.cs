// Stand-in for BepInEx 5 (the plugin loader) and for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks.
// The config file <GUID>.cfg is read from Paths.ConfigPath; log lines go to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; MinimumVersion = minimumVersion; }
    }
    public static class Paths {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
    public abstract class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigEntry<T> {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx the setter also raises SettingChanged and
        /// can save the file.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
    }
    public sealed class ConfigFile {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike BepInEx, which creates the .cfg file and writes each bound entry into it, this
        /// stub only reads an existing file and never writes one. saveOnInit is ignored.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            T value = defaultValue;
            // A value that does not parse is reported and ignored, and the default stays, as BepInEx does.
            if (values.TryGetValue(section + "\n" + key, out string text)) try { value = (T)Convert(text, typeof(T)); }
                catch (Exception error) when (error is ArgumentException || error is FormatException) { new ManualLogSource("BepInEx").LogWarning("Config value of " + section + "." + key + " could not be parsed and is ignored: " + error.Message); }
            return new ConfigEntry<T>(value);
        }
        private static object Convert(string text, Type type) {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
    public struct KeyboardShortcut {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public static KeyboardShortcut Deserialize(string text) {
            var keys = text.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey); }
        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0])); }
    }
}

namespace HarmonyLib {
    public static class HarmonyXExtensions {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
