// Stand-in for the Unity engine's Rigidbody so the plug-in runs outside the game.
namespace UnityEngine
{
    // No simulation runs here; the body only marks its colliders as attached to it.
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }
}
