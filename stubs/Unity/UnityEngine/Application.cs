// Stand-in for the Unity engine: Application, PlayerPrefs (a file under persistentDataPath), Resources, TextAsset, JsonUtility, Screen, Cursor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Application
    {
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Game";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false; // der Konsolen-Spieler ist ein Desktop-Player

        /// <summary>Persistente Daten liegen unter ~/.local/share/unity3d/&lt;Produkt&gt;, wie beim Linux-Player; die Umgebungsvariable UNITY_PERSISTENT_DATA_PATH setzt einen anderen Ort.</summary>
        public static string persistentDataPath
        {
            get
            {
                // The environment-variable override exists only in this stub; Unity's
                // persistentDataPath reads no such variable.
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d", productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit() => Engine.Quit();
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(loadedFrom)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(loadedFrom)) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        /// <summary>
        /// Every set writes the whole file at once here, unlike Unity, which keeps changes in
        /// memory until Save or quit.
        /// </summary>
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static void SetInt(string key, int value) { Values[key] = (long)value; Save(); }
        public static void SetFloat(string key, float value) { Values[key] = (double)value; Save(); }
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is double d ? (float)d : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        /// <summary>Liest Assets/Resources/&lt;path&gt;.json (TextAsset) aus dem Build-Ordner (null, wenn es fehlt); Kunst (Sprite, Texture2D, AudioClip, Material, Shader) ist ein leerer Platzhalter.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(TextAsset) || typeof(T) == typeof(Object))
            {
                // Only .json files count as text assets here, while Unity also loads .txt, .bytes
                // and other text extensions.
                string file = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources", path + ".json");
                return File.Exists(file) ? (T)(Object)new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) } : null;
            }
            // Art never fails to load: any path gives a new blank placeholder, where Unity returns
            // null when no asset lies at the path.
            return (T)Placeholder(typeof(T), Path.GetFileName(path));
        }

        /// <summary>Länge des stillen Platzhalters für einen Audio-Clip (Sprache, Vorträge), in Sekunden.</summary>
        public const int PlaceholderClipSeconds = 3;

        // Die Kunst des Spiels gibt es hier nicht: ein leerer Platzhalter mit dem Namen des Assets.
        private static Object Placeholder(Type type, string name)
        {
            Object art = type == typeof(Sprite) ? Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f))
                : type == typeof(Texture2D) || type == typeof(Texture) ? new Texture2D(4, 4)
                : type == typeof(AudioClip) ? AudioClip.Create(name, PlaceholderClipSeconds * 44100, 1, 44100, false)
                : type == typeof(Material) ? new Material(Shader.Find("Standard"))
                : type == typeof(Shader) ? Shader.Find(name)
                : null;
            if (art != null) art.name = name;
            return art;
        }

        public static Object Load(string path) => Load<Object>(path);
    }

    public static class JsonUtility
    {
        // Wie Unity: öffentliche und [SerializeField]-Felder, keine Eigenschaften.
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
                    .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, Settings);
        public static string ToJson(object obj, bool prettyPrint) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values here, unlike Unity, which reports the current window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
