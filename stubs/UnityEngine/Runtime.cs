// Stand-in for the Unity engine: time, the application, logging, the screen, preferences, JSON and resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float unscaledSeconds)
        {
            frameCount++;
            unscaledDeltaTime = unscaledSeconds;
            deltaTime = unscaledSeconds * timeScale;
        }

        internal static void Reset()
        {
            timeScale = 1f;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed at true here, whereas Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool isPlaying => true;

        /// <summary>Where saves and preferences go; a host points it at a folder.</summary>
        public static string persistentDataPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "PersistentData");

        public static void Quit() => EngineHost.QuitRequested = true;
    }

    public static class Debug
    {
        public static bool isDebugBuild => true;
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1280 by 720 here, whereas Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    /// <summary>String preferences kept in one JSON file under <see cref="Application.persistentDataPath"/>.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string value) ? value : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    /// <summary>JSON of public fields, handed to System.Text.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also writes and reads public properties, which Unity's JsonUtility
        /// ignores, since Unity works on serializable fields only.
        /// </summary>
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), Options);

        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, Options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, nameof(json), e);
            }
        }
    }

    /// <summary>Assets read from the <c>Resources</c> folder beside the program: views (UXML) for now.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".uxml");
            return typeof(T) == typeof(UIElements.VisualTreeAsset) && File.Exists(file) ? (T)(Object)UIElements.VisualTreeAsset.Load(file) : null;
        }
    }
}
