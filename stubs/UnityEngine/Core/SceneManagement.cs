// Stand-in for the Unity engine's scene management (SceneManager, Scene, SceneHandle) so the plug-in runs outside the game.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    // One scene's record; Scene values point at it.
    internal sealed class SceneData
    {
        internal int handle;
        internal string name;
        internal bool valid = true;
        internal bool ownPhysics;
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name
        {
            get => data?.name;
            set
            {
                if (data != null) data.name = value;
            }
        }

        /// <summary>
        /// Same as IsValid here, unlike Unity, where a scene that is still loading is valid but not
        /// yet loaded.
        /// </summary>
        public bool isLoaded => data != null && data.valid;

        public SceneHandle handle => data?.handle ?? 0;

        public bool IsValid() => data != null && data.valid;

        // Made with LocalPhysicsMode.Physics3D: its colliders are invisible to the main scene's Physics queries.
        internal bool HasOwnPhysics => data != null && data.ownPhysics;

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;

        public static bool operator !=(Scene a, Scene b) => a.data != b.data;

        public override bool Equals(object other) => other is Scene s && s.data == data;

        public override int GetHashCode() => data?.handle ?? 0;
    }

    public struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int value;

        SceneHandle(int value)
        {
            this.value = value;
        }

        public static implicit operator SceneHandle(int value) => new SceneHandle(value);

        public static explicit operator int(SceneHandle handle) => handle.value;

        public static bool operator ==(SceneHandle a, SceneHandle b) => a.value == b.value;

        public static bool operator !=(SceneHandle a, SceneHandle b) => a.value != b.value;

        public bool Equals(SceneHandle other) => other.value == value;

        public override bool Equals(object other) => other is SceneHandle h && h.value == value;

        public override int GetHashCode() => value;

        public override string ToString() => value.ToString();
    }

    public enum LocalPhysicsMode
    {
        None = 0,
        Physics2D = 1,
        Physics3D = 2,
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;

        public CreateSceneParameters(LocalPhysicsMode physicsMode)
        {
            localPhysicsMode = physicsMode;
        }
    }

    public static class SceneManager
    {
        static readonly List<SceneData> loaded = new List<SceneData>();
        static int nextHandle;
        static SceneData active;
        static SceneData dontDestroy;
        static string pendingLoad;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            Start();
        }

        internal static SceneData ActiveData => active;

        internal static SceneData DontDestroyData => dontDestroy ??= Make("DontDestroyOnLoad", false);

        static SceneData Make(string name, bool ownPhysics)
        {
            var data = new SceneData { handle = ++nextHandle, name = name, ownPhysics = ownPhysics };
            loaded.Add(data);
            return data;
        }

        // One fresh active scene (the host renames it through Scene.name).
        internal static void Start()
        {
            foreach (var s in loaded) s.valid = false;
            loaded.Clear();
            dontDestroy = null;
            pendingLoad = null;
            active = Make("SampleScene", false);
        }

        public static Scene GetActiveScene() => new Scene(active);

        // Single-mode load, run by the loop at the end of the frame.
        public static void LoadScene(string sceneName)
        {
            if (!Application.KnownScenes.Contains(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it is not known to the host.");
                return;
            }
            pendingLoad = sceneName;
        }

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            foreach (var s in loaded)
                if (s.name == sceneName) throw new ArgumentException("A scene named '" + sceneName + "' already exists.");
            return new Scene(Make(sceneName, parameters.localPhysicsMode == LocalPhysicsMode.Physics3D));
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!scene.IsValid()) throw new ArgumentException("Scene is not valid.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene.");
            bool was = go.Running;
            go.sceneData = scene.data;
            GameObject.Transition(go, was);
        }

        // Destroys the scene's objects (OnDisable/OnDestroy) and unloads it at once.
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Any valid scene can be unloaded here, the last loaded one too, and nothing waits for
            // later frames, unlike Unity, which refuses to unload the last loaded scene and
            // completes an unload over later frames.
            if (!scene.IsValid()) return null;
            DestroyScene(scene.data);
            return new AsyncOperation();
        }

        static void DestroyScene(SceneData data)
        {
            foreach (var o in new List<Object>(Object.Live()))
                if (o is GameObject go && go && go.transform.parent == null && go.sceneData == data) Object.DestroyNow(go);
            data.valid = false;
            loaded.Remove(data);
            if (dontDestroy == data) dontDestroy = null;
        }

        internal static void RunPendingLoad()
        {
            if (pendingLoad == null) return;
            string name = pendingLoad;
            pendingLoad = null;
            var old = new Scene(active);
            foreach (var s in loaded.ToArray())
                if (s != dontDestroy) DestroyScene(s);
            active = Make(name, false);
            var next = new Scene(active);
            Loop.BuildScene?.Invoke(name);
            activeSceneChanged?.Invoke(old, next);
        }
    }
}
