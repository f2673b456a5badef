// Stand-in for Unity's PlayerPrefs (no Unity here), written from the game's calls: settings kept
// in a file in Application.persistentDataPath, read on first use and written by Save and at quit.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Small settings by key, kept across sessions.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;

        /// <summary>
        /// Values are kept in a JSON file under persistentDataPath in this stub, unlike Unity,
        /// which keeps them in the registry on Windows and in a plist file on macOS.
        /// </summary>
        internal static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>The kept values: read from the file on first use.</summary>
        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return _values;
                var kept = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)) ?? new Stored();
                foreach (var kv in kept.ints) _values[kv.Key] = kv.Value;
                foreach (var kv in kept.floats) _values[kv.Key] = kv.Value;
                foreach (var kv in kept.strings) _values[kv.Key] = kv.Value;
                return _values;
            }
        }

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void SetFloat(string key, float value) => Values[key] = value;

        public static void SetString(string key, string value) => Values[key] = value ?? "";

        /// <summary>Writes every value to the file.</summary>
        public static void Save()
        {
            if (_values == null) return;
            var kept = new Stored();
            foreach (var kv in _values)
            {
                switch (kv.Value)
                {
                    case int i: kept.ints[kv.Key] = i; break;
                    case float f: kept.floats[kv.Key] = f; break;
                    case string s: kept.strings[kv.Key] = s; break;
                }
            }
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(kept, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }

        private sealed class Stored
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }
    }

    public static partial class EngineLoop
    {
        static partial void SaveOnQuit() => PlayerPrefs.Save();
    }
}
