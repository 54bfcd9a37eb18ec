// Stand-in for the Unity engine's Component, Behaviour, MonoBehaviour and ScriptableObject so the plug-in runs outside the game.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectValue;
        // Awake has run (the object has been active in a scene since the component was added).
        internal bool awoken;

        public GameObject gameObject => gameObjectValue;

        public Transform transform => gameObjectValue?.transform;

        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObjectValue.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObjectValue.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObjectValue.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                var go = gameObjectValue;
                if (go == null || !awoken || destroyed || !go.Running) return;
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity, whose
        /// CreateInstance calls both on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
