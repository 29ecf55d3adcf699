// Stand-in for the Unity engine (not Unity's code): the player loop that the host drives, and the
// engine's static services (time, input, application, player prefs, JSON, logging).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    // The host's handle on the player: one call of Frame runs one frame.
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static MainThreadContext context = new MainThreadContext();

        public static IReadOnlyList<GameObject> RootObjects => roots;
        public static bool QuitRequested { get; internal set; }

        // Drops the whole scene and starts the clock again; the calling thread becomes the main
        // thread, whose posted work runs at the next frame.
        public static void Reset()
        {
            foreach (GameObject go in roots.ToArray()) go.DestroyTree();
            roots.Clear();
            behaviours.Clear();
            coroutines.Clear();
            QuitRequested = false;
            Time.Restart();
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        public static void Frame()
        {
            Time.Advance();
            context.RunPosted();
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.Alive && !b.started)
                {
                    b.started = true;
                    b.SendMessage("Start");
                }
            }
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.Alive && b.started) b.SendMessage("Update");
            }
            foreach (Coroutine c in coroutines.ToArray()) c.Step();
            coroutines.RemoveAll(c => c.done);
            behaviours.RemoveAll(b => b.destroyed);
            Input.keysDown.Clear();
        }

        // The key counts as pressed during the next frame.
        public static void PressKey(KeyCode key) => Input.keysDown.Add(key);

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            internal void RunPosted()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out var work); n--)
                {
                    try { work.Item1(work.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = new Stopwatch();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Restart()
        {
            clock.Restart();
            time = deltaTime = 0;
        }

        internal static void Advance()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            deltaTime = now - time;
            time = now;
        }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Application
    {
        /// <summary>
        /// Settable here and null until the host sets it; Unity's is read-only and filled in by the
        /// player.
        /// </summary>
        public static string persistentDataPath { get; set; }
        /// <summary>
        /// Settable, with a fixed starting value; Unity's is read-only and reports the device's
        /// actual network state.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void Quit()
        {
            foreach (MonoBehaviour b in Engine.behaviours.ToArray())
            {
                if (b.Alive) b.SendMessage("OnApplicationQuit");
            }
            // Only raises QuitRequested for the host to act on; Unity's player shuts down after
            // sending OnApplicationQuit.
            Engine.QuitRequested = true;
        }

        // There is no browser: the URL is printed where the system would open it.
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class Screen
    {
        public static bool fullScreen { get; set; } = true;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed model name that can be set; Unity's is read-only and names the device the player
        /// runs on.
        /// </summary>
        public static string deviceModel { get; set; } = "Google Pixel 3";
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error, not to Unity's console or player log.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    // Kept in a JSON file in the persistent data folder, so the values survive a restart.
    public static class PlayerPrefs
    {
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static string GetString(string key) => Load().TryGetValue(key, out string value) ? value : string.Empty;

        /// <summary>
        /// Reads and rewrites the whole file on every call, so each value is on disk at once; Unity
        /// keeps changes in memory until PlayerPrefs.Save or quit.
        /// </summary>
        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
    }

    public static class JsonUtility
    {
        // Public and [SerializeField] fields are read from the JSON; a value that does not fit its
        // field is passed over, and what the JSON lacks starts empty, as Unity's serializer does.
        public static T FromJson<T>(string json)
        {
            object result = Activator.CreateInstance(typeof(T), true);
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                foreach (FieldInfo f in Serialization.Fields(typeof(T)))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType) || !doc.RootElement.TryGetProperty(f.Name, out JsonElement value)) continue;
                    try { f.SetValue(result, value.Deserialize(f.FieldType, Serialization.Options)); }
                    catch (Exception) { }
                }
            }
            Serialization.FillEmpty(result, 0);
            return (T)result;
        }
    }

    // What Unity's serializer does to the fields of a component or a [Serializable] class.
    static class Serialization
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        const int MaxDepth = 7;

        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly) yield return f;
                }
            }
        }

        static bool IsSerializableClass(Type t) => t.IsClass && !t.IsGenericType && t != typeof(string)
            && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(t);

        // Serialized fields of type string, List, array, UnityEvent or [Serializable] class are
        // never null.
        internal static void FillEmpty(object obj, int depth)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                Type t = f.FieldType;
                object value = f.GetValue(obj);
                if (value == null)
                {
                    if (t == typeof(string)) value = string.Empty;
                    else if (t.IsArray) value = Array.CreateInstance(t.GetElementType(), 0);
                    else if ((t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) || typeof(Events.UnityEvent).IsAssignableFrom(t)
                        || (IsSerializableClass(t) && depth < MaxDepth))
                        value = Activator.CreateInstance(t, true);
                    f.SetValue(obj, value);
                }
                if (value != null && IsSerializableClass(t) && depth < MaxDepth) FillEmpty(value, depth + 1);
            }
        }

        // A copy of a serialized value, with references found in the map replaced.
        internal static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Events.UnityEvent e:
                    return e.CopyWith(map);
                case Array a:
                    Array array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(Copy(a.GetValue(i), map, depth), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    IList newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Copy(item, map, depth));
                    return newList;
            }
            if (!IsSerializableClass(value.GetType()) || depth >= MaxDepth) return value;
            object copy = Activator.CreateInstance(value.GetType(), true);
            foreach (FieldInfo f in Fields(value.GetType())) f.SetValue(copy, Copy(f.GetValue(value), map, depth + 1));
            return copy;
        }
    }
}
