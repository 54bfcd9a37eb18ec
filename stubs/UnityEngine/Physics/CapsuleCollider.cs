// Stand-in for the Unity engine's CapsuleCollider so the plug-in runs outside the game.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        // The capsule's axis: 0 X, 1 Y, 2 Z.
        public int direction { get; set; } = 1;

        internal override bool CastShape(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal) =>
            Shape().CastCapsule(origin, dir, maxDistance, out t, out normal);

        internal override Solid Shape() => Solid.FromCapsule(transform, center, radius, height, direction);
    }
}
