/*
 * Decides where and how a placement ghost sits in a room. Aim casts the camera ray at world
 * colliders, pot openings and the tops of placed furniture, and keeps the nearest hit as a Target.
 * MountNormal, Rotation and ContactShift turn that hit into a normal, an orientation and an offset
 * along the normal. Allowed then checks the posed ghost against the room bounds, the surface under
 * it and the other placed pieces. Pick uses the same ray to choose an existing piece. No state is
 * kept between calls.
 */
using UnityEngine;

namespace Safehouse
{
    // Surface-aware placement. The ghost orients to whatever it aims at.
    internal static class Placement
    {
        /// <summary>
        /// Ray length in world units for Aim, and Pick's default reach.
        /// </summary>
        private const float Reach = 9f;

        // What kind of surface bears a given mount: floors/tables accept floor pieces,
        // walls accept wall pieces, ceilings accept ceiling pieces.
        internal static bool Surface(Mount type, Vector3 n)
        {
            // Treats n as unit length, so up is how far the surface faces upward. Floors need up
            // above 0.78 and ceilings below -0.78. Every other mount, walls included, needs |up|
            // under 0.34, so a 45° slope (up ≈ 0.71) bears no mount at all.
            float up = Vector3.Dot(n, Vector3.up);
            switch (type)
            {
                case Mount.Ceiling: return up < -0.78f;
                case Mount.Floor: return up > 0.78f;
                default: return Mathf.Abs(up) < 0.34f;
            }
        }

        // Spin `turn` about the surface normal. The basis differs per mount family.
        internal static Quaternion Rotation(Mount type, Vector3 n, float turn)
        {
            // Walls point local forward along the normal and keep world up. Floors map local up
            // onto the normal, and any other mount maps local down onto it.
            Quaternion basis = type == Mount.Wall
                ? Quaternion.LookRotation(n, Vector3.up)
                : Quaternion.FromToRotation(type == Mount.Floor ? Vector3.up : Vector3.down, n);
            // Multiplying on the left spins about the world-space normal after the basis, so turn
            // stays in the surface plane.
            return Quaternion.AngleAxis(turn, n) * basis;
        }

        /// <summary>
        /// Rotates about one of tilt's own local axes. Axis 1 uses local right; any other value
        /// uses local up for walls and local forward otherwise. Multiplying on the right keeps the
        /// axis tied to the tilted frame, and normalizing stops repeated calls from drifting.
        /// </summary>
        internal static Quaternion TurnTilt(Quaternion tilt, Mount mount, int axis, float degrees)
        {
            Vector3 local = axis == 1 ? Vector3.right : mount == Mount.Wall ? Vector3.up : Vector3.forward;
            return (tilt * Quaternion.AngleAxis(degrees, local)).normalized;
        }

        // How far along `n` the mesh origin must sit for its bounds to touch the surface.
        internal static float ContactShift(Bounds bounds, Transform ghost, Vector3 n)
        {
            // Direction-only transforms count rotation and scale but not position. Each term
            // projects one world-space half-axis onto n, and their sum is how far the box reaches
            // along n. Subtracting the centre's offset along n gives how far the origin must sit
            // above the surface. Example: unrotated, unit scale, centre (0,0.5,0), extents 0.5 and
            // n up give 0.5 - 0.5 = 0.
            Matrix4x4 m = ghost.localToWorldMatrix;
            return Mathf.Abs(Vector3.Dot(n, m.MultiplyVector(Vector3.right * bounds.extents.x)))
                 + Mathf.Abs(Vector3.Dot(n, m.MultiplyVector(Vector3.up * bounds.extents.y)))
                 + Mathf.Abs(Vector3.Dot(n, m.MultiplyVector(Vector3.forward * bounds.extents.z)))
                 - Vector3.Dot(n, m.MultiplyVector(bounds.center));
        }

        // The normal a mount stands on. In free mode a surface that cannot bear its family
        // (a Floor piece on a wall) gives way to the floor, the ceiling or the facing wall.
        internal static Vector3 MountNormal(Mount type, Vector3 normal, Vector3 cameraForward, bool free)
        {
            // Outside free mode the hit normal is returned even when Surface rejects it; Allowed's
            // own Surface check catches that.
            if (!free || Surface(type, normal)) return normal;
            if (type == Mount.Floor) return Vector3.up;
            if (type == Mount.Ceiling) return Vector3.down;
            // Wall pieces fall back to a horizontal normal pointing back at the camera. If the
            // camera looks almost straight up or down, that vector vanishes and world forward is
            // used.
            Vector3 inward = new Vector3(-cameraForward.x, 0f, -cameraForward.z);
            return inward.sqrMagnitude > 0.0001f ? inward.normalized : Vector3.forward;
        }

        internal struct Target
        {
            internal Vector3 point, normal;
            internal Collider collider;
            internal GameObject furniture;
            internal Decor furnishing;
            internal bool potOpening;

            /// <summary>
            /// World hits leave furniture null, which makes Allowed and Supported use collider
            /// checks instead of furniture surface traces.
            /// </summary>
            internal static Target World(RaycastHit hit)
            {
                return new Target { point = hit.point, normal = hit.normal, collider = hit.collider };
            }
        }

        // Nearest hit inside reach: the world, a pot opening, or the support surface of a
        // placed piece of furniture.
        internal static bool Aim(RoomView view, Camera cam, string skip, out Target target, Decor placing = null)
        {
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            bool world = Physics.Raycast(ray, out RaycastHit hit, Reach, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            // distance is the nearest hit so far, and later candidates are searched only up to it,
            // so the last accepted piece is also the closest. With no world hit, target starts as
            // a default Target.
            float distance = world ? hit.distance : Reach;
            target = world ? Target.World(hit) : new Target();
            foreach (Piece p in view.layout.pieces)
            {
                // The piece whose id equals skip is ignored, as are pieces without a live
                // GameObject.
                if (p.id == skip || !view.objects.TryGetValue(p.id, out GameObject go) || !go) continue;
                Decor d = view.catalog.Get(p.item);
                if (d == null) continue;
                // Pot openings count only when the piece being placed is foliage. The target
                // normal is then the pot's up axis, not a surface normal.
                if (d.pot && placing != null && placing.Foliage &&
                    PotOpening(d.bounds, go.transform, ray, distance, out Vector3 seat, out float openingDistance))
                {
                    target = new Target
                    {
                        point = seat, normal = go.transform.up, furniture = go, furnishing = d, potOpening = true,
                    };
                    world = true;
                    distance = openingDistance;
                    continue;
                }
                // Only supportTop pieces can carry others, and their trace is capped at the
                // current nearest distance.
                if (!d.supportTop) continue;
                if (!view.catalog.surfaces.Trace(d, go.transform, ray, distance,
                    out Vector3 point, out Vector3 normal)) continue;
                target = new Target { point = point, normal = normal, furniture = go, furnishing = d };
                distance = Vector3.Distance(ray.origin, point);
                world = true;
            }
            return world;
        }

        // Downward ray into a pot's opening: an ellipse at the top of its bounds.
        internal static bool PotOpening(Bounds b, Transform t, Ray ray, float reach,
            out Vector3 seat, out float distance)
        {
            // The seat is 85% up the bounds at the horizontal centre, below the top of the bounds.
            Vector3 center = new Vector3(b.center.x, b.min.y + b.size.y * 0.85f, b.center.z);
            seat = t.TransformPoint(center);
            distance = 0f;
            // In the pot's local space the opening is an axis-aligned ellipse. An affine map
            // leaves the ray parameter unchanged, so the distance below is in world units along
            // the unit-length world ray.
            Vector3 direction = t.InverseTransformVector(ray.direction);
            if (direction.y >= -0.00001f || b.extents.x <= 0f || b.extents.z <= 0f) return false;
            Vector3 origin = t.InverseTransformPoint(ray.origin);
            // Parameter where the ray meets the top plane of the bounds. It is negative when the
            // camera is below that plane, and it must also beat the nearest hit so far.
            distance = (b.max.y - origin.y) / direction.y;
            if (distance < 0f || distance >= reach) return false;
            Vector3 offset = origin + direction * distance - center;
            // Ellipse radii are 94% of the horizontal extents. Example: extents x 0.2 and z 0.1
            // give radii 0.188 and 0.094; an offset of (0.1, 0.05) scores 0.283 + 0.283 = 0.57,
            // which is inside.
            float fx = offset.x / (b.extents.x * 0.94f), fz = offset.z / (b.extents.z * 0.94f);
            return fx * fx + fz * fz <= 1f;
        }

        // A mount is allowed when it stays inside the room, rests on a supporting surface
        // and overlaps neither the world nor another placed piece.
        internal static bool Allowed(RoomView view, Target hit, Decor def, Transform ghost, string skip, bool free = false)
        {
            // Pieces in any furnishing group count as tabletop. They may rest on kinematic bodies
            // and get the finer probe and overlap tolerances below.
            bool tabletop = def.group != FurnishingGroup.None;
            if (!hit.furniture)
            {
                if (!hit.collider || !CanSupport(hit.collider, view.room, tabletop)) return false;
            }
            // Expand grows the size by 0.12, so 6 cm on each side.
            Bounds local = view.room.GetLocalBounds();
            local.Expand(0.12f);
            // Free mode checks only that the aimed point lies in the room; surface, support and
            // overlap checks are skipped.
            if (free) return local.Contains(view.room.transform.InverseTransformPoint(hit.point));
            if (!Surface(def.mount, hit.normal)) return false;
            Bounds bounds = def.bounds;
            // The three low bits of i pick the sign on x, y and z, which lists all eight corners
            // of the ghost's bounds. Each corner must land inside the room.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                if (!local.Contains(view.room.transform.InverseTransformPoint(ghost.TransformPoint(corner))))
                    return false;
            }
            if (def.mount != Mount.Ceiling && !hit.potOpening)
            {
                // Probes go 62% of the half-width sideways and 55% of the half-height (walls) or
                // half-depth (others) the other way. The piece therefore needs support near all
                // four sides, not just under its centre.
                Vector3 across = Vector3.right * (bounds.extents.x * 0.62f);
                Vector3 along = (def.mount == Mount.Wall ? Vector3.up : Vector3.forward)
                    * (def.mount == Mount.Wall ? bounds.extents.y : bounds.extents.z) * 0.55f;
                if (!Supported(hit, view, ghost, across, hit.normal, tabletop)
                    || !Supported(hit, view, ghost, -across, hit.normal, tabletop)
                    || !Supported(hit, view, ghost, along, hit.normal, tabletop)
                    || !Supported(hit, view, ghost, -along, hit.normal, tabletop)) return false;
            }
            Vector3 center = ghost.TransformPoint(bounds.center);
            Vector3 half = Vector3.Scale(bounds.extents, ghost.lossyScale);
            // Shrinks the overlap box so flush contact does not register: by 18 mm for normal
            // pieces. Tabletop pieces shrink by 3 mm or a fifth of the smallest half-extent,
            // whichever is less; half (0.1, 0.02, 0.1) gives min(0.003, 0.004) = 0.003. Each
            // half-extent keeps at least 0.5 mm.
            float inset = tabletop
                ? Mathf.Min(0.003f, Mathf.Min(Mathf.Abs(half.x), Mathf.Min(Mathf.Abs(half.y), Mathf.Abs(half.z))) * 0.2f)
                : 0.018f;
            half = new Vector3(Mathf.Max(0.0005f, Mathf.Abs(half.x) - inset),
                Mathf.Max(0.0005f, Mathf.Abs(half.y) - inset), Mathf.Max(0.0005f, Mathf.Abs(half.z) - inset));
            if (Physics.CheckBox(center, half, ghost.rotation, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore)) return false;
            // Placed pieces are also compared by bounds, so the inset rotated box is wrapped in a
            // world-aligned box built from its eight corners.
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                box.Encapsulate(center + ghost.rotation * Vector3.Scale(half,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            }
            foreach (Piece p in view.layout.pieces)
            {
                // The furniture being aimed at is excluded, so resting on it is not an overlap.
                if (p.id == skip || !view.objects.TryGetValue(p.id, out GameObject go) || !go
                    || go == hit.furniture) continue;
                Decor d = view.catalog.Get(p.item);
                if (d == null) continue;
                Matrix4x4 m = go.transform.localToWorldMatrix;
                Bounds other = d.bounds;
                Vector3 x = m.MultiplyVector(Vector3.right * other.extents.x);
                Vector3 y = m.MultiplyVector(Vector3.up * other.extents.y);
                Vector3 z = m.MultiplyVector(Vector3.forward * other.extents.z);
                // World-aligned extent of the other piece's rotated, scaled bounds: each axis sums
                // the absolute components of the three transformed half-axes.
                Vector3 extent = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                    Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                // Boxes around rotated pieces are larger than the pieces, so two pieces set
                // diagonally can be rejected without touching.
                if (box.Intersects(new Bounds(m.MultiplyPoint3x4(other.center), extent * 2f))) return false;
            }
            return true;
        }

        // Static room geometry supports a mount; tabletop pieces may also stand on kinematic bodies.
        private static bool CanSupport(Collider c, M_Level room, bool tabletop)
        {
            Rigidbody body = c.attachedRigidbody;
            // A rigidbody rules the collider out unless the piece is tabletop and the body is
            // kinematic.
            if (body && !(tabletop && body.isKinematic)) return false;
            // Colliders under a GameEntity never support a piece, and the collider must belong to
            // this room's M_Level.
            return !c.GetComponentInParent<GameEntity>() && c.GetComponentInParent<M_Level>() == room;
        }

        // Probes straight down onto the aimed surface below one offset point of the ghost.
        private static bool Supported(Target hit, RoomView view, Transform ghost, Vector3 offset, Vector3 normal, bool tabletop)
        {
            Vector3 foot = ghost.TransformPoint(offset);
            // Slides the offset point along the normal onto the plane through the aimed point, so
            // every probe starts at the same height above that plane.
            foot -= normal * Vector3.Dot(foot - hit.point, normal);
            // The probe starts 18 mm (tabletop) or 9 cm above the plane. The ray reaches 36 mm or
            // 23 cm, ending 18 mm or 14 cm below the plane.
            Vector3 start = foot + normal * (tabletop ? 0.018f : 0.09f);
            float reach = tabletop ? 0.036f : 0.23f;
            if (hit.furniture)
            {
                // Furniture hits trace only that piece's own surfaces. A probe passes when the
                // found normal's dot with the aimed normal is above 0.65, about 49°.
                return view.catalog.surfaces.Trace(hit.furnishing, hit.furniture.transform, new Ray(start, -normal),
                    reach, out _, out Vector3 surface) && Vector3.Dot(surface, normal) > 0.65f;
            }
            return Physics.Raycast(start, -normal, out RaycastHit below, reach,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && Vector3.Dot(below.normal, normal) > 0.65f && CanSupport(below.collider, view.room, tabletop);
        }

        // The placed piece nearest along the view ray, not hidden behind the world.
        internal static Piece Pick(RoomView view, Catalog catalog, Camera cam, float reach = Reach, bool precise = false)
        {
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // The 18 mm allowance lets a piece whose bounds begin just behind the world hit still
            // be picked.
            float best = Physics.Raycast(ray, out RaycastHit hit, reach, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore) ? Mathf.Min(reach, hit.distance + 0.018f) : reach;
            Piece picked = null;
            foreach (Piece p in view.layout.pieces)
            {
                if (!view.objects.TryGetValue(p.id, out GameObject go) || !go) continue;
                Transform t = go.transform;
                // Testing in local space lets BoundsFor's box match the rotated piece; the entry
                // point is mapped back to world space to measure distance.
                Ray local = new Ray(t.InverseTransformPoint(ray.origin), t.InverseTransformVector(ray.direction));
                Decor d = catalog.Get(p.item);
                if (!PosterFrame.BoundsFor(d, p.posterFormat).IntersectRay(local, out float enter)) continue;
                float distance = Vector3.Distance(ray.origin, t.TransformPoint(local.GetPoint(enter)));
                // Precise mode replaces the box distance with a trace of the piece's real
                // surfaces, except for custom images. Boxes already past the best distance are
                // skipped.
                if (precise && !PosterFrame.IsCustom(d))
                {
                    if (distance > best || !catalog.surfaces.Trace(d, t, ray, best, out Vector3 point, out _)) continue;
                    distance = Vector3.Distance(ray.origin, point);
                }
                if (distance < best)
                {
                    best = distance;
                    picked = p;
                }
            }
            return picked;
        }
    }
}
