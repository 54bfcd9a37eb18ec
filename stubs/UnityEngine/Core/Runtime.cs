// Stand-in for the Unity engine's Time, Application, Resources, Debug, SystemInfo, LayerMask and small engine types so the plug-in runs outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Simulated time: each frame is 1/60 s, never the wall clock.
    public static class Time
    {
        const double Step = 1.0 / 60.0;

        public static int frameCount { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime => time;

        public static float deltaTime => (float)Step;

        public static float unscaledDeltaTime => (float)Step;

        internal static void Advance()
        {
            frameCount++;
            time = (float)(frameCount * Step);
        }

        internal static void Start()
        {
            frameCount = 0;
            time = 0;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        // Addresses passed to OpenURL, for the host and tests.
        public static List<string> OpenedUrls = new List<string>();
        // Scene names the host can build (CanStreamedLevelBeLoaded, LoadScene).
        public static HashSet<string> KnownScenes = new HashSet<string>();

        public static bool isFocused { get; set; } = true;

        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static void OpenURL(string url)
        {
            // Only records and prints the address, unlike Unity, which hands it to the system to
            // open.
            OpenedUrls.Add(url);
            Console.WriteLine("OpenURL " + url);
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => KnownScenes.Contains(levelName);

        internal static void Start()
        {
            OpenedUrls.Clear();
            KnownScenes.Clear();
            isFocused = true;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();

        // Host hook: makes an asset loadable by path.
        public static void Register(string path, Object o) => registered[path] = o;

        public static T Load<T>(string path) where T : Object
            => registered.TryGetValue(path, out var o) && o is T t && t ? t : null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfTypeAll<T>();

        internal static void Clear() => registered.Clear();
    }

    // Writes to standard output in the form BepInEx's console gives Unity log lines.
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);

        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);

        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);

        public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity Log] " + exception);
    }

    public static class SystemInfo
    {
        // No GPU here, so meshes the engine keeps non-readable cannot be read back.
        public static bool supportsAsyncGPUReadback => false;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }
    }

    public class AsyncOperation
    {
        /// <summary>
        /// Always true here, unlike Unity, where an operation finishes on a later frame and reads
        /// false until then.
        /// </summary>
        public bool isDone => true;
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];

        int mask;

        static LayerMask()
        {
            ResetNames();
        }

        public int value
        {
            get => mask;
            set => mask = value;
        }

        public static implicit operator int(LayerMask m) => m.mask;

        public static implicit operator LayerMask(int v) => new LayerMask { mask = v };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < names.Length; i++)
                if (names[i] == layerName && !string.IsNullOrEmpty(layerName)) return i;
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) m |= 1 << layer;
            }
            return m;
        }

        // Host hook: names a user layer.
        public static void SetName(int layer, string name) => names[layer] = name;

        internal static void ResetNames()
        {
            Array.Clear(names);
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
        }
    }
}
