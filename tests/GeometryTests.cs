using UnityEngine;
using Xunit;
using static UnityEngine.Vector3;

namespace Safehouse.Tests
{
    // The plug-in's geometry rules, worked through the engine stand-in's math and physics.
    public class GeometryTests
    {
        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-4f, "expected " + expected + ", got " + actual);

        static Transform Pose(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var t = new GameObject("pose").transform;
            t.position = position; t.rotation = rotation; t.localScale = scale;
            return t;
        }

        [Fact]
        public void RotationMapsTheMountAxisOntoTheNormalThenSpinsAboutIt()
        {
            // Floor: up onto the normal, then the turn about it (90 about up takes forward to right).
            var q = Placement.Rotation(Mount.Floor, up, 90);
            Near(up, q * up); Near(right, q * forward);
            // A slope toward +z: the turn spins about the normal after the basis, not before it.
            var slope = V(0, 0.8f, 0.6f);
            q = Placement.Rotation(Mount.Floor, slope, 90);
            Near(slope, q * up); Near(V(0, 0.6f, -0.8f), q * right);
            // Wall: forward along the normal, world up kept; the turn rolls up about the normal.
            q = Placement.Rotation(Mount.Wall, left, 90);
            Near(left, q * forward); Near(back, q * up);
            // Ceiling: down onto the normal; under a level ceiling the turn spins about world down.
            q = Placement.Rotation(Mount.Ceiling, down, 90);
            Near(down, q * down); Near(left, q * forward);
        }

        [Fact]
        public void MountNormalSubstitutesOnlyInFreeModeOnSurfacesThatCannotBearTheMount()
        {
            var wall = V(0, 0, -1); var slope = V(0, 0.8f, 0.6f); var look = V(0.3f, -0.5f, 0.4f);
            // Outside free mode any normal stays; in free mode so does a bearing one (0.8 > 0.78).
            Assert.Equal(wall, Placement.MountNormal(Mount.Floor, wall, look, false));
            Assert.Equal(slope, Placement.MountNormal(Mount.Floor, slope, look, true));
            // Else floor pieces get the floor (here from between the bands), ceiling pieces the ceiling.
            Assert.Equal(up, Placement.MountNormal(Mount.Floor, V(0, 0.7f, 0.714f), look, true));
            Assert.Equal(down, Placement.MountNormal(Mount.Ceiling, up, look, true));
            // Wall pieces face back toward the camera on the level; a 45-degree slope bears no wall.
            Near(V(-0.6f, 0, -0.8f), Placement.MountNormal(Mount.Wall, up, look, true));
            Near(left, Placement.MountNormal(Mount.Wall, V(0, 0.7071f, 0.7071f), V(0.011f, -1, 0), true));
            // Looking nearly straight down (under 0.01 across), world forward is used.
            Assert.Equal(forward, Placement.MountNormal(Mount.Wall, up, V(0.009f, -1, 0), true));
        }

        [Fact]
        public void ContactShiftSumsProjectedExtentsLessTheCenterOffset()
        {
            // The code's example: a box standing on its origin needs no shift.
            var standing = new Bounds(V(0, 0.5f, 0), V(0.4f, 1, 0.2f));
            Assert.Equal(0f, Placement.ContactShift(standing, Pose(zero, Quaternion.identity, one), up), 5);
            // Scale applies to both terms: extents.y 0.5 and center.y 0.25 at scale 2 give 1 - 0.5.
            var low = new Bounds(V(0, 0.25f, 0), V(0.4f, 1, 0.2f));
            Assert.Equal(0.5f, Placement.ContactShift(low, Pose(zero, Quaternion.identity, 2 * one), up), 5);
            // A ceiling lamp hanging from its origin touches as it is; a cube turned -45 about z
            // rests on an edge: 0.5 (cos 45 + sin 45). Both need the absolute projections.
            var lamp = new Bounds(V(0, -0.25f, 0), V(0.4f, 0.5f, 0.4f));
            Assert.Equal(0f, Placement.ContactShift(lamp, Pose(zero, Quaternion.identity, one), down), 5);
            var tilted = Pose(zero, Quaternion.Euler(0, 0, -45), one);
            Assert.Equal(0.70711f, Placement.ContactShift(new Bounds(zero, one), tilted, up), 4);
            // A wall piece facing out along n with its body behind the origin (z -0.1..0) moves out 0.1.
            var n = V(0, 0, -1);
            var plaque = new Bounds(V(0, 0, -0.05f), V(0.4f, 0.6f, 0.1f));
            Assert.Equal(0.1f, Placement.ContactShift(plaque, Pose(one, Quaternion.LookRotation(n), one), n), 5);
        }

        static bool Opening(Bounds b, Transform pot, Vector3 from, float reach = 9) =>
            Placement.PotOpening(b, pot, new Ray(from, down), reach, out _, out _);

        [Fact]
        public void PotOpeningTakesDownwardRaysThroughTheShrunkTopEllipse()
        {
            var b = new Bounds(V(0, 0.1f, 0), V(0.2f, 0.2f, 0.2f));
            var pot = Pose(V(1, 0, 2), Quaternion.identity, one);
            // The seat is at 85% of the height; the distance is to the plane of the top.
            Assert.True(Placement.PotOpening(b, pot, new Ray(V(1, 1, 2), down), 9, out var seat, out var distance));
            Near(V(1, 0.17f, 2), seat); Assert.Equal(0.8f, distance, 5);
            // 94% of extents.x 0.1 is 0.094: 0.09 off center is in, 0.096 (inside the bounds) is out.
            Assert.True(Opening(b, pot, V(1.09f, 1, 2)));
            Assert.False(Opening(b, pot, V(1.096f, 1, 2)));
            // The top must lie strictly within reach, and ahead of the ray.
            Assert.False(Opening(b, pot, V(1, 1, 2), 0.8f));
            Assert.True(Opening(b, pot, V(1, 1, 2), 0.81f));
            Assert.False(Opening(b, pot, V(1, 0.1f, 2)));
            // A ray going up never counts.
            Assert.False(Placement.PotOpening(b, pot, new Ray(V(1, -1, 2), up), 9, out _, out _));
            // An oval top (extents 0.1 by 0.05) sums both axes; each alone would pass 0.07, 0.035.
            var oval = new Bounds(V(0, 0.1f, 0), V(0.2f, 0.2f, 0.1f));
            Assert.True(Opening(oval, pot, V(1.06f, 1, 2.03f)));
            Assert.False(Opening(oval, pot, V(1.07f, 1, 2.035f)));
            // Scale 2: the top is at world y 0.4, so the world distance is 0.6 and the seat at 0.34.
            Assert.True(Placement.PotOpening(b, Pose(V(1, 0, 2), Quaternion.identity, 2 * one), new Ray(V(1, 1, 2), down), 9,
                out seat, out distance));
            Near(V(1, 0.34f, 2), seat); Assert.Equal(0.6f, distance, 5);
            // A pot on its side (its up is world left) takes a level ray going +x: down in its frame.
            var lying = Pose(zero, Quaternion.Euler(0, 0, 90), one);
            Assert.True(Placement.PotOpening(b, lying, new Ray(V(-1, 0, 0), right), 9, out seat, out distance));
            Near(V(-0.17f, 0, 0), seat); Assert.Equal(0.8f, distance, 5);
        }

        [Fact]
        public void TransformBoundsEnclosesAllEightMappedCorners()
        {
            // Into the frame of a turned, half-scaled object, as the player-overlap check does.
            var contacts = Pose(V(1, 2, 3), Quaternion.Euler(0, 90, 0), 0.5f * one);
            var local = DecorationPhysics.TransformBounds(contacts.worldToLocalMatrix, new Bounds(V(4, 2, 3), V(2, 4, 6)));
            Near(V(0, 0, 6), local.center); Near(V(12, 8, 4), local.size);
            // At 45 degrees the box widens to the corners' reach.
            var turn = Matrix4x4.Rotate(Quaternion.Euler(0, 45, 0));
            var turned = DecorationPhysics.TransformBounds(turn, new Bounds(right, 2 * one));
            Near(V(0.70711f, 0, -0.70711f), turned.center); Near(V(2.82843f, 2, 2.82843f), turned.size);
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        // A quad wound clockwise as seen from the side it faces (Unity's winding).
        static void Quad(GameObject model, params Vector3[] corners) =>
            Child(model.transform, "part").AddComponent<MeshFilter>().sharedMesh =
                new Mesh { vertices = corners, triangles = new[] { 0, 1, 2, 0, 2, 3 } };

        [Fact]
        public void TraceFindsTheNearestMeshHitInWorldUnits()
        {
            Loop.Reset();
            // Templates are active models under an inactive holder, as in the catalog.
            var assets = new GameObject("assets"); assets.SetActive(false);
            var table = Child(assets.transform, "table");
            // A level top at 1 comes first, so the shelf at 0.5 must not overwrite the nearer hit.
            foreach (float y in new[] { 1, 0.5f })
                Quad(table, V(-0.5f, y, -0.5f), V(-0.5f, y, 0.5f), V(0.5f, y, 0.5f), V(0.5f, y, -0.5f));
            var desk = new Decor("table", "", "Table", Mount.Floor, supportTop: true)
                { template = table, bounds = new Bounds(V(0, 0.75f, 0), V(1, 0.5f, 1)) };
            // A ramp y = x over x 0..1, its normal (-1, 1, 0) before scale.
            var slope = Child(assets.transform, "ramp");
            Quad(slope, V(0, 0, -0.5f), V(0, 0, 0.5f), V(1, 1, 0.5f), V(1, 1, -0.5f));
            var ramp = new Decor("ramp", "", "Ramp", Mount.Floor, supportTop: true)
                { template = slope, bounds = new Bounds(V(0.5f, 0.5f, 0), one) };
            using var surfaces = new FurnitureSurfaces();

            // Turned and doubled at (2, 0, 0): the top is at world y 2, three below the eye.
            var placed = Pose(V(2, 0, 0), Quaternion.Euler(0, 90, 0), 2 * one);
            var ray = new Ray(V(2.2f, 5, 0.3f), down);
            Assert.True(surfaces.Trace(desk, placed, ray, 10, out var point, out var normal));
            Near(V(2.2f, 2, 0.3f), point); Near(up, normal);
            // Reach is in world units, scaled into the placement: 2.9 falls short of 3.
            Assert.False(surfaces.Trace(desk, placed, ray, 2.9f, out _, out _));
            // Stretched twice along x the ramp is y = x / 2: normals go through the inverse transpose.
            var stretched = Pose(zero, Quaternion.identity, V(2, 1, 1));
            Assert.True(surfaces.Trace(ramp, stretched, new Ray(V(1, 5, 0.2f), down), 10, out point, out normal));
            Near(V(1, 0.5f, 0.2f), point); Near(V(-0.44721f, 0.89443f, 0), normal);
        }
    }
}
