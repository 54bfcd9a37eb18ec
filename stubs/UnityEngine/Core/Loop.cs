// Stand-in for the Unity engine's player loop (frames, script messages, end-of-frame destroys, scene loads) so the plug-in runs outside the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Loop
    {
        // Set by the host: builds the scene named while SceneManager.LoadScene runs.
        public static Action<string> BuildScene;

        // Exceptions thrown by script messages (logged and swallowed, as the engine does).
        internal static readonly List<Exception> Errors = new List<Exception>();

        public static void Frame()
        {
            Time.Advance();
            Pass("FixedUpdate");
            Pass("Update");
            Pass("LateUpdate");
            GUIHost.RunFrame(() => Pass("OnGUI"));
            Object.RunPendingDestroys();
            SceneManager.RunPendingLoad();
            InputSystem.InputHost.EndFrame();
            Object.Compact();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // Destroys everything (scene objects get OnDisable/OnDestroy) and starts a fresh world at time zero.
        public static void Reset()
        {
            foreach (var o in new List<Object>(Object.Live()))
                if (o is GameObject go && go && go.transform.parent == null && go.scene.IsValid()) Object.DestroyNow(go);
            Object.ClearAll();
            SceneManager.Start();
            Time.Start();
            Application.Start();
            Resources.Clear();
            LayerMask.ResetNames();
            EventSystem.ResetSystems();
            Errors.Clear();
        }

        // One message to every enabled script of a running object, ordered by [DefaultExecutionOrder] then creation.
        static void Pass(string message)
        {
            var list = new List<MonoBehaviour>();
            foreach (var o in Object.Live())
                if (o is MonoBehaviour b && Messages.Has(b.GetType(), message) && Ready(b)) list.Add(b);
            list.Sort((a, b) =>
            {
                int c = Messages.Order(a.GetType()).CompareTo(Messages.Order(b.GetType()));
                return c != 0 ? c : a.id.CompareTo(b.id);
            });
            foreach (var b in list)
                if (Ready(b)) Messages.Send(b, message);
        }

        static bool Ready(MonoBehaviour b) => b.awoken && b.enabledValue && !b.destroyed && b.gameObject.Running;
    }

    // Finds and calls the parameterless message methods a script declares (any visibility, base classes included).
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        internal static bool Has(Type type, string message) => Find(type, message) != null;

        static MethodInfo Find(Type type, string message)
        {
            if (methods.TryGetValue((type, message), out var m)) return m;
            m = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            if (!typeof(MonoBehaviour).IsAssignableFrom(type)) m = null;
            return methods[(type, message)] = m;
        }

        internal static int Order(Type type)
        {
            if (orders.TryGetValue(type, out int order)) return order;
            var attribute = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            return orders[type] = attribute?.order ?? 0;
        }

        internal static void Send(Component target, string message)
        {
            var m = Find(target.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Loop.Errors.Add(e.InnerException);
                Debug.LogException(e.InnerException);
            }
        }
    }
}
