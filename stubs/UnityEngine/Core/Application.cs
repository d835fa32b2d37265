// Stand-in for Unity's engine (UnityEngine): application, console, settings that persist, JSON and resources. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isEditor => false;
        public static bool isBatchMode => Engine.BatchMode;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Only sets Engine.QuitRequested, which Engine.Run checks before each frame. Unity's
        /// player closes the application, but here code that is already running goes on.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Engine.Report(e);
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    /// <summary>A 1920x1080 display that keeps the mode and size it is set to.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>Kept in a JSON file: $PLAYERPREFS_PATH, else playerprefs.json in the user's config folder.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> s_Values;
        static string PathName => Environment.GetEnvironmentVariable("PLAYERPREFS_PATH") is string p && p.Length > 0 ? p
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIBENIX", "playerprefs.json");

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                try { s_Values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(PathName)); }
                catch (Exception) { }
                return s_Values ??= new Dictionary<string, JsonElement>();
            }
        }

        internal static void Reload() => s_Values = null;

        /// <summary>
        /// Each Set writes the whole file at once through Save. Unity keeps changes in memory until
        /// Save is called or the application quits, so a key set here survives even without a Save
        /// call.
        /// </summary>
        static void Set(string key, object value) { Values[key] = JsonSerializer.SerializeToElement(value); Save(); }
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0)
            => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f)
            => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "")
            => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }
        public static void Save()
        {
            var path = PathName;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(Values));
        }
    }

    /// <summary>Reads JSON into an object's public and [SerializeField] fields; unknown names are skipped.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Any T is read, including arrays, lists and primitives at the top level. Unity's
        /// JsonUtility rejects top-level arrays and primitive types.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            using var doc = JsonDocument.Parse(json);
            return (T)Read(doc.RootElement, typeof(T));
        }

        static object Read(JsonElement e, Type type)
        {
            if (e.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True;
            if (type.IsEnum) return Enum.ToObject(type, e.GetInt32());
            if (type.IsPrimitive) return Convert.ChangeType(e.GetDouble(), type);
            if (type.IsArray)
            {
                var items = e.EnumerateArray().Select(x => Read(x, type.GetElementType())).ToArray();
                var arr = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var x in e.EnumerateArray()) list.Add(Read(x, type.GetGenericArguments()[0]));
                return list;
            }
            var obj = Activator.CreateInstance(type, true);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && e.TryGetProperty(f.Name, out var v))
                    f.SetValue(obj, Read(v, f.FieldType));
            return obj;
        }
    }

    /// <summary>Files under the game's Resources folder (.json/.txt as TextAsset, .wav as AudioClip) and assets the player registers.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>();
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        /// <summary>The folder Load reads from: $UNITY_RESOURCES, else Resources beside the program (the game's build copies it there).</summary>
        public static string Root
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("UNITY_RESOURCES");
                return string.IsNullOrEmpty(env) ? System.IO.Path.Combine(AppContext.BaseDirectory, "Resources") : env;
            }
        }

        /// <summary>An asset the stand-in player supplies under a Resources path (not a Unity member).</summary>
        public static void Register(string path, Object asset) => s_Registered[path] = asset;

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            if (s_Registered.TryGetValue(path, out var reg) && type.IsInstanceOfType(reg)) return reg;
            if (s_Loaded.TryGetValue(path, out var done) && done && type.IsInstanceOfType(done)) return done;
            var root = Root;
            if (root == null) return null;
            Object asset = null;
            // Only .json, .txt and .wav files are looked for, in that order, and the first file
            // that exists and fits the asked type wins. Unity's Resources.Load finds any kind of
            // imported asset, such as textures and prefabs.
            foreach (var ext in new[] { ".json", ".txt", ".wav" })
            {
                var file = System.IO.Path.Combine(root, path + ext);
                if (!File.Exists(file)) continue;
                if (ext == ".wav") { if (type.IsAssignableFrom(typeof(AudioClip))) asset = AudioClip.LoadWav(file); }
                else if (type.IsAssignableFrom(typeof(TextAsset))) asset = new TextAsset(File.ReadAllBytes(file));
                if (asset != null) break;
            }
            if (asset == null) return null;
            asset.name = System.IO.Path.GetFileName(path);
            s_Loaded[path] = asset;
            return asset;
        }

        public static void UnloadAsset(Object asset)
        {
            foreach (var k in s_Loaded.Where(p => ReferenceEquals(p.Value, asset)).Select(p => p.Key).ToArray()) s_Loaded.Remove(k);
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// Header, Tooltip, Range and TextArea discard their arguments. Unity keeps them in public
    /// fields (header, tooltip, min and max, minLines and maxLines) for the Inspector, so code that
    /// reads those fields by reflection finds none here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
}
