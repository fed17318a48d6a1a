// Stand-in for UnityEngine.PlayerPrefs: kept in memory and in the file PlayerPrefs.txt under Application.persistentDataPath
// (written by Save and when the player quits).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Keeps preferences in a dictionary loaded on first access from a tab-separated text file, not
    /// Unity's platform storage; Save writes every entry back as key, type letter and escaped
    /// value, one per line.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> s_Values;
        private static string s_Path;

        private static Dictionary<string, object> Values
        {
            get
            {
                string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
                // A change of persistentDataPath reloads from the new file and drops values not
                // yet saved, which Unity would keep in memory.
                if (s_Values == null || s_Path != path)
                {
                    s_Path = path;
                    s_Values = Load(path);
                }
                return s_Values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? string.Empty;

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, string.Empty);
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            Dictionary<string, object> values = Values;
            var text = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in values)
            {
                string kind = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
                string value = pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                text.Append(Escape(pair.Key)).Append('\t').Append(kind).Append('\t').Append(Escape(value)).Append('\n');
            }
            File.WriteAllText(s_Path, text.ToString());
        }

        /// <summary>Forgets the cache (the next access reads the file again).</summary>
        internal static void Unload()
        {
            s_Values = null;
            s_Path = null;
        }

        private static Dictionary<string, object> Load(string path)
        {
            var values = new Dictionary<string, object>();
            if (!File.Exists(path)) return values;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3) continue;
                string key = Unescape(parts[0]), value = Unescape(parts[2]);
                switch (parts[1])
                {
                    case "i":
                        values[key] = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "f":
                        values[key] = float.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        values[key] = value;
                        break;
                }
            }
            return values;
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char next = s[++i];
                    sb.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }
    }
}
