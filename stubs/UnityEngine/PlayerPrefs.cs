// Stand-in for UnityEngine.PlayerPrefs: string preferences kept in memory for the process.
using System.Collections.Generic;

namespace UnityEngine {
    public static class PlayerPrefs {
        static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static void SetString(string key, string value) => _strings[key] = value;

        public static string GetString(string key, string defaultValue = "") => _strings.GetValueOrDefault(key, defaultValue);

        public static void Save() { }
    }
}
