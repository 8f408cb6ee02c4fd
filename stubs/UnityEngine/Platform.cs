// Stand-in for Unity's platform services (UnityEngine is not to be had here): PlayerPrefs in one JSON file per
// device (setting DOMINOES_PREFS), JsonUtility, Application, Debug and SceneManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        class Store { public Dictionary<string, int> ints { get; set; } = new(); public Dictionary<string, string> strings { get; set; } = new(); }

        static Store store;
        static string loadedPath;

        static string FilePath => Environment.GetEnvironmentVariable("DOMINOES_PREFS") is { Length: > 0 } path
            ? path : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dominoes-prefs.json");

        static Store Current
        {
            get
            {
                if (store == null || loadedPath != FilePath)
                {
                    loadedPath = FilePath;
                    store = File.Exists(loadedPath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(loadedPath)) : new Store();
                }
                return store;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Current.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Current.strings.TryGetValue(key, out var v) ? v : defaultValue;
        /// <summary>
        /// Every set writes the whole file at once, whereas Unity keeps changes in memory until
        /// Save is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value) { Current.ints[key] = value; Save(); }
        public static void SetString(string key, string value) { Current.strings[key] = value; Save(); }
        public static void Save() => File.WriteAllText(loadedPath ?? FilePath, JsonSerializer.Serialize(Current));
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    public enum SystemLanguage { English, Spanish, Portuguese }

    public static class Application
    {
        /// <summary>From the process's language: LC_ALL or LANG starting es or pt, else English.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                var lang = Environment.GetEnvironmentVariable("LC_ALL") is { Length: > 0 } all ? all : Environment.GetEnvironmentVariable("LANG") ?? "";
                return lang.StartsWith("es") ? SystemLanguage.Spanish : lang.StartsWith("pt") ? SystemLanguage.Portuguese : SystemLanguage.English;
            }
        }

        public static void Quit() => Runtime.QuitRequested = true;
        /// <summary>
        /// Prints the URL to standard output instead of opening it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("open: " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("error: " + message);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loads at the end of the frame: the scene's objects go (not those kept across loads) and the host builds the new one.</summary>
        public static void LoadScene(string sceneName) => Runtime.LoadScene(sceneName);
    }
}
