// Stand-in helper for the Unity engine's physics shapes (ray and overlap math) so the plug-in runs outside the game.
using System;

namespace UnityEngine
{
    // A collider's solid in world space: a parallelepiped (centre and three half-edge vectors) or a
    // capsule (segment a-b swept by radius).
    internal struct Solid
    {
        public bool capsule;
        public Vector3 center, ax, ay, az;
        public Vector3 a, b;
        public float radius;

        public static Solid Point(Vector3 p) => new Solid { center = p };

        public static Solid Box(Vector3 center, Vector3 ax, Vector3 ay, Vector3 az) =>
            new Solid { center = center, ax = ax, ay = ay, az = az };

        public static Solid FromLocalBox(Matrix4x4 m, Bounds local)
        {
            Vector3 e = local.extents;
            return Box(m.MultiplyPoint3x4(local.center), m.MultiplyVector(new Vector3(e.x, 0f, 0f)),
                m.MultiplyVector(new Vector3(0f, e.y, 0f)), m.MultiplyVector(new Vector3(0f, 0f, e.z)));
        }

        public static Solid Capsule(Vector3 a, Vector3 b, float radius) =>
            new Solid { capsule = true, a = a, b = b, radius = radius, center = (a + b) * 0.5f };

        // The engine scales a capsule's radius by the larger of the two scales across its axis and
        // its height by the scale along it; the capsule stays round.
        public static Solid FromCapsule(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 s = t.lossyScale;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            float along = s[direction];
            float across = Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float r = Math.Abs(radius) * across;
            float half = Math.Max(Math.Abs(height) * along * 0.5f, r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            axis = t.rotation * axis;
            Vector3 c = t.TransformPoint(center);
            return Capsule(c - axis * (half - r), c + axis * (half - r), r);
        }

        public Bounds Aabb()
        {
            var result = new Bounds();
            if (capsule)
            {
                Vector3 r = new Vector3(radius, radius, radius);
                result.SetMinMax(Vector3.Min(a, b) - r, Vector3.Max(a, b) + r);
                return result;
            }
            Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(center, e * 2f);
        }

        // ---- rays (unit direction; t is the world distance) ----

        // Box given in local space under matrix m; a ray starting inside does not hit.
        public static bool CastLocalBox(Matrix4x4 m, Bounds local, Vector3 origin, Vector3 direction, float maxDistance,
            out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            Matrix4x4 inv = m.inverse;
            if (inv == Matrix4x4.zero) return false;
            // An affine map keeps the ray parameter, so t in local space is the world distance.
            Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(direction);
            Vector3 lo = local.min, hi = local.max;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int face = -1;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t0 = (lo[i] - o[i]) / d[i], t1 = (hi[i] - o[i]) / d[i];
                if (t0 > t1)
                {
                    float tmp = t0;
                    t0 = t1;
                    t1 = tmp;
                }
                if (t0 > enter)
                {
                    enter = t0;
                    face = i;
                }
                if (t1 < exit) exit = t1;
            }
            if (face < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[face] = d[face] > 0f ? -1f : 1f;
            t = enter;
            normal = WorldNormal(inv, n);
            return true;
        }

        // Triangle list in local space under matrix m. Only front faces (clockwise seen from the
        // ray, the engine's winding) are hit.
        public static bool CastLocalTriangles(Matrix4x4 m, Vector3[] vertices, int[] triangles, Vector3 origin,
            Vector3 direction, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            Matrix4x4 inv = m.inverse;
            if (inv == Matrix4x4.zero) return false;
            Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(direction);
            float best = maxDistance;
            bool found = false;
            Vector3 bestNormal = default;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 v0 = vertices[triangles[i]], v1 = vertices[triangles[i + 1]], v2 = vertices[triangles[i + 2]];
                Vector3 e1 = v1 - v0, e2 = v2 - v0;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // det = -dot(d, e1 x e2): positive only when the ray meets the front face.
                if (!(det > 0f)) continue;
                Vector3 s = o - v0;
                float u = Vector3.Dot(s, p);
                if (u < 0f || u > det) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q);
                if (v < 0f || u + v > det) continue;
                float hitT = Vector3.Dot(e2, q) / det;
                if (hitT < 0f || hitT > best) continue;
                best = hitT;
                bestNormal = Vector3.Cross(e1, e2);
                found = true;
            }
            if (!found) return false;
            t = best;
            normal = WorldNormal(inv, bestNormal);
            return true;
        }

        // Normals map through the inverse transpose so they stay perpendicular under any scale.
        static Vector3 WorldNormal(Matrix4x4 inverse, Vector3 localNormal) =>
            inverse.transpose.MultiplyVector(localNormal).normalized;

        // Capsule solid; a ray starting inside does not hit.
        public bool CastCapsule(Vector3 origin, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            if ((origin - ClosestOnSegment(origin)).sqrMagnitude < radius * radius) return false;
            // The capsule is the union of a finite cylinder and two balls: its first entry is the
            // nearest of their entries.
            float best = float.PositiveInfinity;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-7f)
            {
                Vector3 axis = ab / len;
                Vector3 ao = origin - a;
                Vector3 dp = d - axis * Vector3.Dot(d, axis), op = ao - axis * Vector3.Dot(ao, axis);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, op), qc = op.sqrMagnitude - radius * radius;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t0 = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(ao + d * t0, axis);
                    if (t0 >= 0f && along >= 0f && along <= len) best = t0;
                }
            }
            Ball(origin, d, a, ref best);
            Ball(origin, d, b, ref best);
            if (best > maxDistance) return false;
            t = best;
            Vector3 hit = origin + d * t;
            normal = (hit - ClosestOnSegment(hit)).normalized;
            return true;
        }

        void Ball(Vector3 origin, Vector3 d, Vector3 c, ref float best)
        {
            Vector3 oc = origin - c;
            float qb = Vector3.Dot(oc, d), qc = oc.sqrMagnitude - radius * radius;
            float disc = qb * qb - qc;
            if (disc < 0f) return;
            float t0 = -qb - (float)Math.Sqrt(disc);
            if (t0 >= 0f && t0 < best) best = t0;
        }

        Vector3 ClosestOnSegment(Vector3 p) => ClosestOnSegment(a, b, p);

        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-14f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        // ---- overlaps (touching counts) ----

        public static bool Overlap(Solid s, Solid o)
        {
            if (!s.Aabb().Intersects(o.Aabb())) return false;
            if (s.capsule && o.capsule)
                return SegmentDistance(s.a, s.b, p => (p - ClosestOnSegment(o.a, o.b, p)).magnitude) <= s.radius + o.radius;
            if (s.capsule) return SegmentDistance(s.a, s.b, o.DistanceToBox) <= s.radius;
            if (o.capsule) return SegmentDistance(o.a, o.b, s.DistanceToBox) <= o.radius;
            return BoxesOverlap(s, o);
        }

        // Smallest distance from the segment a-b to a convex set, by ternary search on the convex
        // distance function along the segment.
        static float SegmentDistance(Vector3 a, Vector3 b, Func<Vector3, float> distance)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60 && hi - lo > 1e-7f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (distance(a + (b - a) * m1) <= distance(a + (b - a) * m2)) hi = m2;
                else lo = m1;
            }
            return Math.Min(distance(a + (b - a) * ((lo + hi) * 0.5f)), Math.Min(distance(a), distance(b)));
        }

        // Distance from a point to the box (exact for boxes with perpendicular edges, which every
        // unsheared transform gives).
        float DistanceToBox(Vector3 p)
        {
            Vector3 closest = center;
            Vector3 rel = p - center;
            foreach (Vector3 axis in new[] { ax, ay, az })
            {
                float len = axis.magnitude;
                if (len < 1e-9f) continue;
                Vector3 unit = axis / len;
                closest += unit * Mathf.Clamp(Vector3.Dot(rel, unit), -len, len);
            }
            return (p - closest).magnitude;
        }

        // Separating-axis test between two parallelepipeds: face normals, edges and edge pairs.
        static bool BoxesOverlap(Solid s, Solid o)
        {
            Vector3[] ea = { s.ax, s.ay, s.az }, eb = { o.ax, o.ay, o.az };
            Vector3 between = o.center - s.center;
            for (int i = 0; i < 3; i++)
            {
                if (Separates(Vector3.Cross(ea[(i + 1) % 3], ea[(i + 2) % 3]), between, ea, eb)) return false;
                if (Separates(Vector3.Cross(eb[(i + 1) % 3], eb[(i + 2) % 3]), between, ea, eb)) return false;
                if (Separates(ea[i], between, ea, eb) || Separates(eb[i], between, ea, eb)) return false;
                for (int j = 0; j < 3; j++)
                    if (Separates(Vector3.Cross(ea[i], eb[j]), between, ea, eb)) return false;
            }
            return true;
        }

        static bool Separates(Vector3 axis, Vector3 between, Vector3[] ea, Vector3[] eb)
        {
            float len2 = axis.sqrMagnitude;
            if (len2 < 1e-18f) return false;
            axis /= (float)Math.Sqrt(len2);
            float ra = 0f, rb = 0f;
            for (int k = 0; k < 3; k++)
            {
                ra += Math.Abs(Vector3.Dot(ea[k], axis));
                rb += Math.Abs(Vector3.Dot(eb[k], axis));
            }
            return Math.Abs(Vector3.Dot(between, axis)) > ra + rb;
        }
    }
}
