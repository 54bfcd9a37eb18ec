// Stand-in for the Unity engine's Object (identity, lifetime, Instantiate, Destroy, Find) so the plug-in runs outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every object ever made, in creation order; destroyed ones are skipped and compacted away between frames.
        static readonly List<Object> all = new List<Object>();
        static readonly List<Object> pending = new List<Object>();
        static readonly HashSet<Object> pendingSet = new HashSet<Object>();
        static int nextId;

        internal int id;
        internal bool destroyed;
        string objectName = "";

        public Object()
        {
            Register();
        }

        void Register()
        {
            id = ++nextId;
            destroyed = false;
            all.Add(this);
        }

        public string name
        {
            get => this is Component c && c.gameObject is GameObject go ? go.objectName : objectName;
            set
            {
                if (this is Component c && c.gameObject is GameObject go) go.objectName = value;
                else objectName = value;
            }
        }

        public int GetInstanceID() => id;

        public override bool Equals(object other) => other is Object o ? Same(this, o) : other is null && destroyed;

        public override int GetHashCode() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null and tests false, while its C# reference stays.
        static bool Same(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a.destroyed;
            if (a is null) return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Same(a, b);

        public static bool operator !=(Object a, Object b) => !Same(a, b);

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        // Every not-destroyed object in creation order (tolerates objects made while iterating).
        internal static IEnumerable<Object> Live()
        {
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (!o.destroyed) yield return o;
            }
        }

        internal static void Compact()
        {
            all.RemoveAll(o => o.destroyed);
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Live()) if (o is T t) found.Add(t);
            return found.ToArray();
        }

        // First object of the type that is loaded in a scene and active (assets and inactive objects excluded).
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in Live())
            {
                if (o is not T t) continue;
                if (o is Component c && !(c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid())) continue;
                if (o is GameObject g && !(g.activeInHierarchy && g.scene.IsValid())) continue;
                return t;
            }
            return null;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, instantiateInWorldSpace);

        // A root copy placed at a world pose.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null, false);
            var t = copy is Component c ? c.transform : (copy as GameObject)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return copy;
        }

        static Object Clone(Object original, Transform parent, bool worldSpace)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CopyHierarchy(go, parent, worldSpace, new Dictionary<object, object>());
            if (original is Component c)
            {
                // The engine copies the component's whole object and returns the copy's matching component.
                var map = new Dictionary<object, object>();
                CopyHierarchy(c.gameObject, parent, worldSpace, map);
                return (Object)map[c];
            }
            var copy = (Object)original.MemberwiseClone();
            copy.Register();
            copy.name = original.name + "(Clone)";
            var none = new Dictionary<object, object>();
            foreach (var f in CopiedFields(copy.GetType())) f.SetValue(copy, Remap(f.GetValue(copy), none));
            return copy;
        }

        // Deep copy as the engine does: objects, components, fields (references into the copy remapped), then Awake/OnEnable.
        static GameObject CopyHierarchy(GameObject original, Transform parent, bool worldSpace, Dictionary<object, object> map)
        {
            var copies = new List<(Component from, Component to)>();
            GameObject CopyNode(GameObject src, Transform into)
            {
                var dst = new GameObject(src.name);
                dst.layer = src.layer;
                dst.tag = src.tag;
                dst.activeSelfValue = src.activeSelf;
                map[src] = dst;
                map[src.transform] = dst.transform;
                var t = dst.transform;
                t.localPositionValue = src.transform.localPosition;
                t.localRotationValue = src.transform.localRotation;
                t.localScaleValue = src.transform.localScale;
                if (into != null) t.AttachTo(into);
                foreach (var comp in src.components.ToArray())
                {
                    if (comp is Transform || !comp) continue;
                    var made = (Component)Activator.CreateInstance(comp.GetType(), true);
                    dst.Attach(made);
                    if (comp is Behaviour b) ((Behaviour)made).enabledValue = b.enabledValue;
                    map[comp] = made;
                    copies.Add((comp, made));
                }
                foreach (var child in src.transform.children.ToArray()) CopyNode(child.gameObject, t);
                return dst;
            }

            var root = CopyNode(original, null);
            root.name = original.name + "(Clone)";
            foreach (var (from, to) in copies)
                foreach (var f in CopiedFields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));

            // Without a parent, or in world space, the copy keeps the original's world pose; else its local pose.
            var rt = root.transform;
            if (parent == null || worldSpace)
            {
                var p = original.transform.position;
                var r = original.transform.rotation;
                if (parent != null) rt.AttachTo(parent);
                rt.SetPositionAndRotation(p, r);
            }
            else rt.AttachTo(parent);
            root.sceneData = parent == null ? SceneManager.ActiveData : null;
            GameObject.Transition(root, false);
            return root;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // Instance fields of the type and its bases, stopping at the engine's own bookkeeping classes.
        static FieldInfo[] CopiedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }

        static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object && map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (array.Rank == 1 && !array.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapOne(copy.GetValue(i), map), i);
                return copy;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type, value);
                if (!type.GetGenericArguments()[0].IsValueType)
                    for (int i = 0; i < list.Count; i++) list[i] = RemapOne(list[i], map);
                return list;
            }
            return value;
        }

        static object RemapOne(object element, Dictionary<object, object> map)
            => element is Object && map.TryGetValue(element, out var mapped) ? mapped : element;

        public static void Destroy(Object obj)
        {
            if (!obj || pendingSet.Contains(obj)) return;
            pending.Add(obj);
            pendingSet.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            DestroyNow(obj);
        }

        // Runs the destroys asked for during the frame, including those asked for by OnDestroy handlers.
        internal static void RunPendingDestroys()
        {
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                pendingSet.Clear();
                foreach (var o in batch) if (o) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    GameObject.DestroyHierarchy(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.gameObject.DestroyComponent(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (!go) return;
            var root = go.transform.root.gameObject;
            if (!root.scene.IsValid()) return;
            root.sceneData = SceneManager.DontDestroyData;
        }

        // Forgets every object without running messages (after Loop.Reset has run the destroy messages).
        internal static void ClearAll()
        {
            foreach (var o in all) o.destroyed = true;
            all.Clear();
            pending.Clear();
            pendingSet.Clear();
        }
    }
}
