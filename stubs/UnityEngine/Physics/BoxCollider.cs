// Stand-in for the Unity engine's BoxCollider so the plug-in runs outside the game.
namespace UnityEngine
{
    // A box in the object's local space, mapped through the transform's full matrix.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, out float t, out Vector3 normal) =>
            Solid.CastLocalBox(transform.localToWorldMatrix, new Bounds(center, size), origin, direction, maxDistance,
                out t, out normal);

        internal override Solid Shape() => Solid.FromLocalBox(transform.localToWorldMatrix, new Bounds(center, size));
    }
}
