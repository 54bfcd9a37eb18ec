// Stand-in for the Unity engine's MeshCollider so the plug-in runs outside the game.
namespace UnityEngine
{
    // Keeps a copy of the mesh's triangles taken when sharedMesh is set (as the engine cooks it
    // then), so later edits to the mesh need a new assignment. Concave: exact ray-triangle tests
    // (front faces only). Convex: the box around the mesh.
    public class MeshCollider : Collider
    {
        Mesh mesh;
        Vector3[] cookedVertices = new Vector3[0];
        int[] cookedTriangles = new int[0];
        Bounds cookedBounds;

        public bool convex { get; set; }

        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                Cook();
            }
        }

        void Cook()
        {
            cookedVertices = new Vector3[0];
            cookedTriangles = new int[0];
            cookedBounds = default;
            if (mesh == null) return;
            if (mesh.isReadable)
            {
                cookedVertices = mesh.vertices;
                cookedTriangles = mesh.triangles;
            }
            if (cookedVertices.Length == 0)
            {
                // A non-readable mesh keeps only its bounds here, so it collides as that box.
                cookedBounds = mesh.bounds;
                return;
            }
            cookedBounds = new Bounds(cookedVertices[0], Vector3.zero);
            foreach (var v in cookedVertices) cookedBounds.Encapsulate(v);
        }

        bool HullOnly => convex || cookedTriangles.Length == 0;

        internal override bool CastShape(Vector3 origin, Vector3 direction, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            if (mesh == null) return false;
            Matrix4x4 m = transform.localToWorldMatrix;
            if (HullOnly) return Solid.CastLocalBox(m, cookedBounds, origin, direction, maxDistance, out t, out normal);
            return Solid.CastLocalTriangles(m, cookedVertices, cookedTriangles, origin, direction, maxDistance,
                out t, out normal);
        }

        internal override Solid Shape() =>
            mesh == null ? Solid.Point(transform.position) : Solid.FromLocalBox(transform.localToWorldMatrix, cookedBounds);
    }
}
