// Stand-in for UnityEngine.PlayerPrefs (small saved settings). Values live in memory and in
// persistentDataPath/PlayerPrefs.json, written on every change; reloaded when
// Application.persistentDataPath changes.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Nothing in this stub throws it. Unity raises it when the saved preferences outgrow the space
    /// allowed them. Here a failed write in Store surfaces as whatever exception File.WriteAllBytes
    /// throws.
    /// </summary>
    public class PlayerPrefsException : System.Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public static class PlayerPrefs
    {
        private static readonly object prefsLock = new object();
        private static Dictionary<string, object> values;
        private static string loadedFrom;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        private static Dictionary<string, object> Values
        {
            get
            {
                string file = FilePath;
                if (values == null || loadedFrom != file)
                {
                    values = Load(file);
                    loadedFrom = file;
                }
                return values;
            }
        }

        private static Dictionary<string, object> Load(string file)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (!File.Exists(file))
            {
                return result;
            }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    foreach (JsonProperty entry in doc.RootElement.EnumerateObject())
                    {
                        string type = entry.Value.GetProperty("type").GetString();
                        JsonElement v = entry.Value.GetProperty("value");
                        if (type == "int")
                        {
                            result[entry.Name] = v.GetInt32();
                        }
                        else if (type == "float")
                        {
                            result[entry.Name] = v.GetSingle();
                        }
                        else
                        {
                            result[entry.Name] = v.GetString();
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + file + ": " + e.Message);
            }
            return result;
        }

        private static void Store()
        {
            Dictionary<string, object> v = Values;
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    foreach (KeyValuePair<string, object> entry in v)
                    {
                        writer.WriteStartObject(entry.Key);
                        if (entry.Value is int)
                        {
                            writer.WriteString("type", "int");
                            writer.WriteNumber("value", (int)entry.Value);
                        }
                        else if (entry.Value is float)
                        {
                            writer.WriteString("type", "float");
                            writer.WriteNumber("value", (float)entry.Value);
                        }
                        else
                        {
                            writer.WriteString("type", "string");
                            writer.WriteString("value", (string)entry.Value);
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                File.WriteAllBytes(FilePath, stream.ToArray());
            }
        }

        private static void Set(string key, object value)
        {
            lock (prefsLock)
            {
                Values[key] = value;
                Store();
            }
        }

        private static object Get(string key)
        {
            lock (prefsLock)
            {
                object value;
                Values.TryGetValue(key, out value);
                return value;
            }
        }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? string.Empty); }

        public static int GetInt(string key) { return GetInt(key, 0); }

        public static int GetInt(string key, int defaultValue)
        {
            object v = Get(key);
            return v is int ? (int)v : defaultValue;
        }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }

        public static float GetFloat(string key, float defaultValue)
        {
            object v = Get(key);
            return v is float ? (float)v : defaultValue;
        }

        public static string GetString(string key) { return GetString(key, string.Empty); }

        public static string GetString(string key, string defaultValue)
        {
            object v = Get(key);
            return v is string ? (string)v : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (prefsLock)
            {
                return Values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (prefsLock)
            {
                if (Values.Remove(key))
                {
                    Store();
                }
            }
        }

        public static void DeleteAll()
        {
            lock (prefsLock)
            {
                Values.Clear();
                Store();
            }
        }

        /// <summary>
        /// Every setter and every successful delete already rewrites the file, so this only writes
        /// the same contents again. Unity, by contrast, keeps changes in memory until Save is
        /// called or the application quits.
        /// </summary>
        public static void Save()
        {
            lock (prefsLock)
            {
                Store();
            }
        }
    }
}
