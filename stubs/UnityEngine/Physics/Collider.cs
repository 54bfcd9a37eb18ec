// Stand-in for the Unity engine's Collider so the plug-in runs outside the game.
namespace UnityEngine
{
    // Base of every collider. Each kind gives its exact ray test and its world solid (a box, or a
    // capsule) for overlap queries.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        // The Rigidbody on this object or the nearest parent that has one.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        // World axis-aligned box; empty while the collider is disabled or its object inactive.
        public Bounds bounds => InWorld ? Shape().Aabb() : default;

        // Tests this collider alone, whatever its scene, layer or trigger flag.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!InWorld) return false;
            return Cast(ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        // Enabled and on an active object that still exists.
        internal bool InWorld => this && enabled && gameObject != null && gameObject.activeInHierarchy;

        // Nearest entry of the ray (unit direction) into the solid from outside, within maxDistance.
        internal bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!CastShape(origin, direction, maxDistance, out float t, out Vector3 normal)) return false;
            hit.point = origin + direction * t;
            hit.normal = normal;
            hit.distance = t;
            hit.collider = this;
            return true;
        }

        internal virtual bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            return false;
        }

        internal virtual Solid Shape() => Solid.Point(transform.position);
    }
}
