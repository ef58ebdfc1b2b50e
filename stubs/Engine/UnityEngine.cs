// Stand-in for the Unity engine (namespace UnityEngine): not Unity, only the members that the
// scripts call, plus Engine, the host's side that builds scenes and runs the frame loop and the
// audio thread. Textures are RGBA bytes, top row first; nothing is drawn and no sound is played.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Destruction happens at once here, with OnDestroy called before this call returns. Unity
        /// delays destruction until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj) => obj?.destroy();
        internal virtual void destroy() { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.components().OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly string name;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            lock (Engine.objects) Engine.objects.Add(this);
        }

        /// <summary>
        /// Only the flag changes here: components of an inactive object still get Start, Update and
        /// OnAudioFilterRead and are still found by FindObjectOfType. Unity skips inactive objects
        /// for all of these.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            lock (components) components.Add(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            lock (components) return components.FirstOrDefault(type.IsInstanceOfType);
        }

        internal Component[] snapshot()
        {
            lock (components) return components.ToArray();
        }

        internal override void destroy()
        {
            foreach (var component in snapshot()) component.destroy();
            lock (Engine.objects) Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool started, destroyed;
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void destroy()
        {
            if (destroyed) return;
            destroyed = true;
            lock (gameObject.components) gameObject.components.Remove(this);
            Engine.call(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => Engine.startCoroutine(this, routine);
    }

    /// <summary>
    /// The host's side: the player registers and loads scenes, posts input and runs the loop. Each
    /// frame runs Start once, the posted input, Update, then the coroutines, about 60 times a second
    /// (unthrottled while targetFrameRate is -1 and vSyncCount is 0). An audio thread calls
    /// OnAudioFilterRead with one buffer per GameObject: 48 kHz, 2 channels, 1024 frames a block.
    /// </summary>
    public static class Engine
    {
        public static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static string nextScene;
        internal static bool quit;
        private static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> coroutines_ = new List<(MonoBehaviour, Stack<IEnumerator>)>();
        private static readonly ConcurrentQueue<Action> posted_ = new ConcurrentQueue<Action>();
        private static Thread audio_;

        /// <summary>Runs the action on the loop's thread in the next frame, before Update.</summary>
        public static void Post(Action action) => posted_.Enqueue(action);

        /// <summary>Destroys the scene and builds the one registered under the name (none for null).</summary>
        public static void Load(string name)
        {
            GameObject[] list;
            lock (objects) list = objects.ToArray();
            foreach (var obj in list) obj.destroy();
            coroutines_.Clear();
            if (name != null) Scenes[name]();
        }

        /// <summary>
        /// Runs frames until `until` holds (true) or `seconds` pass (false); on Application.Quit
        /// the scene is destroyed and false is returned.
        /// </summary>
        public static bool Run(Func<bool> until = null, double seconds = double.PositiveInfinity)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            startAudio();
            while (!quit)
            {
                frame();
                if (until != null && until()) return true;
                if (clock.Elapsed.TotalSeconds > end) return false;
            }
            quit = false;
            Load(null);
            return false;
        }

        private static void frame()
        {
            double start = clock.Elapsed.TotalSeconds;
            Time.time = (float)start;
            Input.down.Clear();
            var list = components();
            foreach (var component in list.Where(c => !c.started))
            {
                component.started = true;
                if (call(component, "Start") is IEnumerator routine) ((MonoBehaviour)component).StartCoroutine(routine);
            }
            while (posted_.TryDequeue(out var action)) run(action);
            foreach (var component in list.Where(c => !c.destroyed)) call(component, "Update");
            foreach (var coroutine in coroutines_.ToArray())
            {
                if (coroutine.owner.destroyed || !step(coroutine.stack)) coroutines_.Remove(coroutine);
            }
            if (nextScene != null)
            {
                string name = nextScene;
                nextScene = null;
                Load(name);
            }
            double wait = start + 1.0 / 60 - clock.Elapsed.TotalSeconds;
            if ((Application.targetFrameRate != -1 || QualitySettings.vSyncCount != 0) && wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        internal static Component[] components()
        {
            lock (objects) return objects.SelectMany(o => o.snapshot()).ToArray();
        }

        internal static object call(Component component, string method, params object[] args)
        {
            object result = null;
            run(() => result = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, args));
            return result;
        }

        private static void run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e is TargetInvocationException ? e.InnerException : e);
            }
        }

        internal static void startCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (step(stack)) coroutines_.Add((owner, stack));
        }

        /// <summary>Runs a coroutine to its next yield; a yielded IEnumerator runs to its end first.</summary>
        private static bool step(Stack<IEnumerator> stack)
        {
            bool waiting = false;
            run(() =>
            {
                while (!waiting && stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) stack.Pop();
                    else if (top.Current is IEnumerator inner) stack.Push(inner);
                    else waiting = true;
                }
            });
            return waiting;
        }

        private static void startAudio()
        {
            if (audio_ != null) return;
            // As in Unity, an exception on a script's own thread is logged and the program goes on.
            ExceptionHandling.SetUnhandledExceptionHandler(e =>
            {
                Debug.LogError(e);
                return true;
            });
            audio_ = new Thread(() =>
            {
                var audioClock = Stopwatch.StartNew();
                for (long block = 1; ; ++block)
                {
                    GameObject[] list;
                    lock (objects) list = objects.ToArray();
                    foreach (var obj in list)
                    {
                        var data = new float[1024 * 2];
                        foreach (var component in obj.snapshot().Where(c => c.started)) call(component, "OnAudioFilterRead", data, 2);
                    }
                    var wait = TimeSpan.FromSeconds(block * 1024.0 / AudioSettings.outputSampleRate) - audioClock.Elapsed;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                }
            }) { IsBackground = true };
            audio_.Start();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The height is fixed at 1080 in this stub, while Unity reports the height of the actual
        /// screen or window.
        /// </summary>
        public static int height = 1080;
    }

    public enum KeyCode { Escape = 27 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        /// <summary>Host side, on the loop's thread: the key is down for this frame.</summary>
        public static void Press(KeyCode key) => down.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        /// <summary>
        /// Both paths are writable fields here, and the player sets them per scene; in Unity they
        /// are read-only properties.
        /// </summary>
        public static string streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "unity3d", "MascotGirlClient");
        public static void Quit() => Engine.quit = true;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// The rate is fixed at 48000 here, while in Unity this is a property giving the output
        /// device's rate.
        /// </summary>
        public const int outputSampleRate = 48000;
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    /// <summary>Kept in PlayerPrefs.json under persistentDataPath; changes are written by Save.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> changed_;
        private static string path => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        private static Dictionary<string, string> prefs => changed_ ?? (File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
            : new Dictionary<string, string>());

        public static string GetString(string key, string defaultValue) => prefs.TryGetValue(key, out var value) ? value : defaultValue;
        public static int GetInt(string key, int defaultValue) => prefs.TryGetValue(key, out var value) ? int.Parse(value) : defaultValue;
        public static void SetString(string key, string value) => (changed_ = prefs)[key] = value;
        public static void SetInt(string key, int value) => (changed_ = prefs)[key] = value.ToString();

        /// <summary>
        /// Changes reach the file only through Save here, while Unity also writes PlayerPrefs to
        /// disk when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(path, JsonSerializer.Serialize(prefs));
            changed_ = null;
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options_ = new JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// System.Text.Json also reads and writes public properties, which Unity's JsonUtility
        /// leaves out because it serializes fields only.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options_);
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options_);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        internal readonly byte[] pixels;
        public int width { get; }
        public int height { get; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        /// <summary>A copy of the RGBA bytes (in Unity on Texture2D only; here also for the host).</summary>
        public byte[] GetRawTextureData() => (byte[])pixels.Clone();
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }
        public void LoadRawTextureData(byte[] data) => Array.Copy(data, pixels, pixels.Length);
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the target, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            var from = MemoryMarshal.Cast<byte, int>(source.pixels);
            var to = MemoryMarshal.Cast<byte, int>(dest.pixels.AsSpan());
            for (int y = 0; y < dest.height; ++y)
            {
                int row = y * source.height / dest.height * source.width;
                for (int x = 0; x < dest.width; ++x) to[y * dest.width + x] = from[row + x * source.width / dest.width];
            }
        }
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// This is a plain property here, while in Unity the first read of material makes and
        /// assigns a copy of the shared material.
        /// </summary>
        public Material material { get; set; } = new Material();
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly double until_;
        public WaitForSecondsRealtime(float time) { until_ = Engine.clock.Elapsed.TotalSeconds + time; }
        public override bool keepWaiting => Engine.clock.Elapsed.TotalSeconds < until_;
    }

    public class AsyncOperation : CustomYieldInstruction
    {
        private readonly Task task_;
        internal AsyncOperation(Task task) { task_ = task; }
        public bool isDone => task_.IsCompleted;
        public override bool keepWaiting => !isDone;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
