// Stand-in for the Unity engine's Physics queries so the plug-in runs outside the game.
using System.Collections.Generic;

namespace UnityEngine
{
    // Queries see enabled colliders of active objects in a loaded scene without its own physics
    // world, filtered by layer mask and trigger rule. Nothing is simulated.
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        // ignored[a] bit b set: layers a and b do not collide (kept symmetric).
        static readonly int[] ignored = new int[32];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                ignored[layer1] |= 1 << layer2;
                ignored[layer2] |= 1 << layer1;
            }
            else
            {
                ignored[layer1] &= ~(1 << layer2);
                ignored[layer2] &= ~(1 << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (ignored[layer1] & (1 << layer2)) != 0;

        // Transforms are read live by every query, so there is nothing to push.
        public static void SyncTransforms()
        {
        }

        // Clears the layer matrix (for fresh worlds in tests).
        internal static void Reset()
        {
            System.Array.Clear(ignored, 0, ignored.Length);
            queriesHitTriggers = true;
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide
                || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var o in Object.Live())
            {
                if (!(o is Collider c) || !c.InWorld) continue;
                var go = c.gameObject;
                var scene = go.scene;
                if (!scene.IsValid() || scene.HasOwnPhysics) continue;
                if ((layerMask & (1 << go.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // The nearest hit along the ray within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            bool found = false;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.Cast(origin, d, maxDistance, out RaycastHit h)) continue;
                if (found && h.distance >= hitInfo.distance) continue;
                hitInfo = h;
                found = true;
            }
            return found;
        }

        // One hit per collider the ray meets, in no set order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits.ToArray();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Cast(origin, d, maxDistance, out RaycastHit h)) hits.Add(h);
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // True when the oriented box touches any collider (box colliders exactly, meshes by their box).
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default,
            int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.Equals(default(Quaternion))) orientation = Quaternion.identity;
            Solid box = Solid.Box(center, orientation * new Vector3(halfExtents.x, 0f, 0f),
                orientation * new Vector3(0f, halfExtents.y, 0f), orientation * new Vector3(0f, 0f, halfExtents.z));
            foreach (var c in Candidates(layermask, queryTriggerInteraction))
                if (Solid.Overlap(box, c.Shape())) return true;
            return false;
        }

        // Every collider touching the capsule swept from point0 to point1 with the radius.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Solid capsule = Solid.Capsule(point0, point1, radius);
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (Solid.Overlap(capsule, c.Shape())) found.Add(c);
            return found.ToArray();
        }
    }
}
