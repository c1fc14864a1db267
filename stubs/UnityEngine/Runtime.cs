// Stand-in for Unity's runtime services: Time, Application, Debug, PlayerPrefs, JsonUtility,
// Resources and SceneManager. Time is stepped by the host's frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        internal const float Step = 1f / 60f;
        static float s_timeScale = 1f;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Equals deltaTime here, so it is never smoothed across frames as Unity's is.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// Advances in fixed frame steps with the host loop rather than following the wall clock as
        /// in Unity, and it is never slowed by timeScale.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time - LevelLoadTime;
        public static float timeScale { get => s_timeScale; set => s_timeScale = Math.Max(0f, value); }
        internal static float LevelLoadTime;

        /// <summary>
        /// Each call moves time by exactly 1/60 s (scaled by timeScale), whatever real time passed;
        /// Unity uses the measured frame duration.
        /// </summary>
        internal static void Advance()
        {
            unscaledDeltaTime = Step;
            unscaledTime += Step;
            deltaTime = Step * s_timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = LevelLoadTime = 0f;
            s_timeScale = 1f;
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        // LIDAFLOW_MOBILE=1 stands in for a phone.
        public static bool isMobilePlatform => Environment.GetEnvironmentVariable("LIDAFLOW_MOBILE") == "1";
        public static bool runInBackground { get; set; }
        public static bool isFocused { get; internal set; } = true;
        /// <summary>
        /// Fixed here, where Unity returns the project's configured version string.
        /// </summary>
        public static string version => "1.0";
        public static event Action<bool> focusChanged;
        internal static bool QuitRequested;

        public static string persistentDataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("LIDAFLOW_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lidaflow");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>
        /// Only sets a flag here; Unity's player closes the application.
        /// </summary>
        public static void Quit() { QuitRequested = true; }

        internal static void SetFocus(bool focused)
        {
            if (isFocused == focused) return;
            isFocused = focused;
            focusChanged?.Invoke(focused);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    // Kept in prefs.json under persistentDataPath, written on Save and when the game quits.
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }
        static Store s_store;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        static Store Values
        {
            get
            {
                if (s_store != null) return s_store;
                s_store = new Store();
                try
                {
                    if (File.Exists(FilePath)) s_store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? s_store;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs unreadable: " + e.Message); }
                return s_store;
            }
        }

        public static void SetInt(string key, int value) { DeleteKey(key); Values.ints[key] = value; }
        public static void SetFloat(string key, float value) { DeleteKey(key); Values.floats[key] = value; }
        public static void SetString(string key, string value) { DeleteKey(key); Values.strings[key] = value ?? ""; }
        public static int GetInt(string key, int defaultValue = 0) => Values.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.strings.TryGetValue(key, out var v) ? v : defaultValue;

        public static bool HasKey(string key) => Values.ints.ContainsKey(key) || Values.floats.ContainsKey(key) || Values.strings.ContainsKey(key);
        public static void DeleteKey(string key) { Values.ints.Remove(key); Values.floats.Remove(key); Values.strings.Remove(key); }

        public static void Save()
        {
            if (s_store == null) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s_store, new JsonSerializerOptions { WriteIndented = true }));
        }

        // Forgets what is in memory, so the next read comes from the file (a new session).
        internal static void Reload() { s_store = null; }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            try { return JsonSerializer.Deserialize<T>(json, s_options); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    // No art ships with the stand-in: every load finds nothing, so the game's fallbacks run.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        static Scene s_active;

        public static Scene GetActiveScene() => s_active;
        public static void LoadScene(string sceneName) => Host.RequestScene(sceneName);

        internal static void Loaded(string name)
        {
            s_active = new Scene { name = name };
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
