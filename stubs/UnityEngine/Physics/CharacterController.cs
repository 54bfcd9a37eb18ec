// Stand-in for the Unity engine's CharacterController so the plug-in runs outside the game.
namespace UnityEngine
{
    // An upright capsule; no movement is simulated here (the game's stand-in moves the transform).
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public float slopeLimit { get; set; } = 45f;

        public float skinWidth { get; set; } = 0.08f;

        public float stepOffset { get; set; } = 0.3f;

        internal override bool CastShape(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal) =>
            Shape().CastCapsule(origin, dir, maxDistance, out t, out normal);

        internal override Solid Shape() => Solid.FromCapsule(transform, center, radius, height, 1);
    }
}
