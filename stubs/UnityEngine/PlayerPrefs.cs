// A stand-in for the Unity engine (the host, not rebuilt here): only what src calls.
// PlayerPrefs: keys kept in one JSON file, so saved games and settings last between runs.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        static string s_FilePath = "PlayerPrefs.json";
        // Values are int or string; loaded on first use.
        static Dictionary<string, object> s_Keys;

        /// <summary>
        /// Stand-in addition: the file holding the keys (default "PlayerPrefs.json" in the working
        /// directory). Setting it drops the keys read so far; they are read again from the new file.
        /// </summary>
        public static string FilePath
        {
            get { return s_FilePath; }
            set
            {
                s_FilePath = value;
                s_Keys = null;
            }
        }

        static Dictionary<string, object> Keys
        {
            get
            {
                if (s_Keys == null)
                {
                    s_Keys = new Dictionary<string, object>();
                    if (File.Exists(s_FilePath))
                    {
                        Dictionary<string, JsonElement> stored = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(s_FilePath));
                        foreach (KeyValuePair<string, JsonElement> entry in stored)
                        {
                            if (entry.Value.ValueKind == JsonValueKind.Number)
                            {
                                s_Keys[entry.Key] = entry.Value.GetInt32();
                            }
                            else
                            {
                                s_Keys[entry.Key] = entry.Value.GetString();
                            }
                        }
                    }
                }
                return s_Keys;
            }
        }

        static void Write()
        {
            File.WriteAllText(s_FilePath, JsonSerializer.Serialize(Keys));
        }

        public static int GetInt(string key, int defaultValue)
        {
            object value;
            if (Keys.TryGetValue(key, out value) && value is int i)
            {
                return i;
            }
            return defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Keys[key] = value;
            Write();
        }

        public static string GetString(string key)
        {
            object value;
            if (Keys.TryGetValue(key, out value) && value is string s)
            {
                return s;
            }
            return string.Empty;
        }

        public static void SetString(string key, string value)
        {
            Keys[key] = value;
            Write();
        }

        public static bool HasKey(string key)
        {
            return Keys.ContainsKey(key);
        }

        public static void DeleteAll()
        {
            Keys.Clear();
            Write();
        }

        public static void Save()
        {
            Write();
        }
    }
}
