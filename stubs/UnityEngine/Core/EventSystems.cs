// Stand-in for the Unity engine's EventSystem, UnityEvent/UnityAction and the UI namespace so the plug-in runs outside the game.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems in the order they were enabled; the first one is current.
        static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        void OnEnable() => systems.Add(this);

        void OnDisable() => systems.Remove(this);

        internal static void ResetSystems() => systems.Clear();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    // Nothing from UnityEngine.UI is used; this keeps `using UnityEngine.UI;` compiling.
    internal static class Namespace
    {
    }
}
