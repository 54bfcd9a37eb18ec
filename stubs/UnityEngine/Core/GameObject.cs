// Stand-in for the Unity engine's GameObject (components, active state, layers, scenes, lifecycle messages) so the plug-in runs outside the game.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        // The scene of a root object (children take their root's); null for assets.
        internal SceneData sceneData;
        readonly Transform transformValue;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            sceneData = SceneManager.ActiveData;
            transformValue = new Transform();
            Attach(transformValue);
        }

        public Transform transform => transformValue;

        /// <summary>
        /// Any int is stored here, unlike Unity, which logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when the assigned tag
        /// is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public Scene scene => new Scene(transformValue.root.gameObject.sceneData);

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transformValue; t != null; t = t.parentValue)
                    if (!t.gameObject.activeSelfValue) return false;
                return true;
            }
        }

        // Active in a loaded scene: the only state in which components get messages.
        internal bool Running => activeInHierarchy && scene.IsValid();

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = Running;
            activeSelfValue = value;
            Transition(this, was);
        }

        // Makes this object and its children a host-registered asset: in no scene and out of the loop.
        public void MarkAsset()
        {
            if (transformValue.parentValue != null) transformValue.AttachTo(null);
            sceneData = null;
        }

        internal void Attach(Component c)
        {
            c.gameObjectValue = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) throw new ArgumentException("A GameObject already has a Transform.");
            // RequireComponent attributes are not looked at here, unlike Unity, which also adds
            // the components a type requires.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (Running) Wake(c);
            return c;
        }

        // Awake, then OnEnable when the component is an enabled behaviour and the object still runs.
        static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Messages.Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabledValue && !c.destroyed && c.gameObject.Running) Messages.Send(c, "OnEnable");
        }

        // Sends OnEnable (with Awake the first time) or OnDisable through a subtree whose running state changed.
        internal static void Transition(GameObject go, bool was)
        {
            bool now = go.Running;
            if (was == now) return;
            if (now) EnableTree(go);
            else DisableTree(go);
        }

        static void EnableTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (!c.destroyed && go.Running) Wake(c);
            foreach (var child in go.transformValue.children.ToArray())
                if (child.gameObject.activeSelfValue && !child.destroyed) EnableTree(child.gameObject);
        }

        static void DisableTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is Behaviour b && b.enabledValue && c.awoken && !c.destroyed) Messages.Send(c, "OnDisable");
            foreach (var child in go.transformValue.children.ToArray())
                if (child.gameObject.activeSelfValue && !child.destroyed) DisableTree(child.gameObject);
        }

        // Destroys the object and its children: OnDisable where active, OnDestroy for awoken scripts, then gone.
        internal static void DestroyHierarchy(GameObject go)
        {
            if (go.Running) DisableTree(go);
            var nodes = new List<GameObject>();
            Collect(go, nodes);
            foreach (var node in nodes)
                foreach (var c in node.components.ToArray())
                    if (c.awoken && !c.destroyed) Messages.Send(c, "OnDestroy");
            var parent = go.transformValue.parentValue;
            if (parent != null) parent.children.Remove(go.transformValue);
            foreach (var node in nodes)
            {
                foreach (var c in node.components) c.destroyed = true;
                node.destroyed = true;
            }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transformValue.children) Collect(child.gameObject, into);
        }

        internal void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.enabledValue && c.awoken && Running) Messages.Send(c, "OnDisable");
            if (c.awoken) Messages.Send(c, "OnDestroy");
            components.Remove(c);
            c.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transformValue.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Gather(this, includeInactive, found);
            return found.ToArray();
        }

        static void Gather<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t) found.Add(t);
            foreach (var child in go.transformValue.children) Gather(child.gameObject, includeInactive, found);
        }

        // Self, then parents; objects inactive in the hierarchy are skipped, as the engine does by default.
        public T GetComponentInParent<T>()
        {
            for (var t = transformValue; t != null; t = t.parentValue)
            {
                var go = t.gameObject;
                if (!go.activeInHierarchy) continue;
                var found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }
}
