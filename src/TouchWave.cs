/*
 * Draws a short, expanding ring ripple on a decoration's surface at a touch point. Fire replaces
 * any ripple already on the owner, builds a frame around the touch normal and sizes the ring from
 * the owner's scaled bounds. LateUpdate rebuilds the ring for 0.38 seconds of unscaled time by
 * tracing each vertex onto the model, fading it as it grows, then destroys the object. OnDestroy
 * frees the mesh and material made in Fire.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Safehouse
{
    internal sealed class TouchWave : MonoBehaviour
    {
        /// <summary>
        /// Each of the 24 segments has an inner and an outer vertex: index 2i is inner and 2i+1 is
        /// outer.
        /// </summary>
        private const int Segments = 24;
        private readonly Vector3[] vertices = new Vector3[Segments * 2];
        /// <summary>
        /// Marks which vertices landed on a surface facing the touch normal this frame.
        /// </summary>
        private readonly bool[] visible = new bool[Segments * 2];
        private readonly List<int> triangles = new List<int>(Segments * 6);
        private GameObject owner;
        private Decor def;
        private FurnitureSurfaces surfaces;
        private Vector3 point, normal, right, up;
        private float extent, started;
        private Mesh mesh;
        private Material ink;

        internal static void Fire(GameObject owner, Decor def, FurnitureSurfaces surfaces,
            Vector3 at, Vector3 normal)
        {
            var old = owner.GetComponentInChildren<TouchWave>(true);
            // The old wave is hidden at once, since its destruction is deferred to the end of the
            // frame.
            if (old) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
            var go = new GameObject("Switch touch wave");
            go.transform.SetParent(owner.transform, false);
            var wave = go.AddComponent<TouchWave>();
            wave.owner = owner; wave.def = def; wave.surfaces = surfaces;
            wave.point = at; wave.normal = normal;
            // World up is crossed with the normal unless the normal is near vertical (|y| ≥ 0.88),
            // where world right is used so the cross product does not collapse.
            wave.right = Vector3.Cross(normal, Mathf.Abs(normal.y) < .88f ? Vector3.up : Vector3.right).normalized;
            wave.up = Vector3.Cross(normal, wave.right);
            // Extent is 45% of the world-scaled bounds diagonal, clamped to 0.04–0.38. A size of
            // (0.2, 0.2, 0.1) at scale 1 gives 0.3 × 0.45 = 0.135.
            wave.extent = Mathf.Clamp(Vector3.Scale(def.bounds.size,
                owner.transform.lossyScale).magnitude * .45f, .04f, .38f);
            wave.mesh = new Mesh { name = "Surface ripple" };
            go.AddComponent<MeshFilter>().sharedMesh = wave.mesh;
            // A render queue of 3010 draws the ripple after ordinary transparent geometry.
            wave.ink = new Material(Shader.Find("Sprites/Default")) { renderQueue = 3010 };
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = wave.ink;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            wave.started = Time.unscaledTime;
        }

        private void LateUpdate()
        {
            // Age runs from 0 to 1 over 0.38 seconds.
            float age = (Time.unscaledTime - started) / .38f;
            if (age >= 1f) { Destroy(gameObject); return; }
            // Cast each ring against the model rather than guessing a shape:
            // this follows the item's local plane, including curved fronts.
            float front = (.035f + .96f * age) * extent, thickness = Mathf.Max(.0018f, extent * .05f * (1f - age));
            // Rays start this far above the touch plane and run twice as far, so they reach the
            // same distance below it.
            float start = Mathf.Max(.015f, extent * .33f);
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * 2f * Mathf.PI / Segments;
                Vector3 outward = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                for (int r = 0; r < 2; r++)
                {
                    int k = 2 * i + r;
                    Vector3 pushed = point + normal * start + outward * (front + r * thickness);
                    Vector3 hit, hitNormal;
                    visible[k] = surfaces.Trace(def, owner.transform, new Ray(pushed, -normal),
                        2f * start, out hit, out hitNormal) && Vector3.Dot(hitNormal, normal) > .25f;
                    // Hits are lifted 2 mm off the surface. Missed slots keep old positions, but
                    // they are never used by a triangle.
                    if (visible[k]) vertices[k] = transform.InverseTransformPoint(hit + hitNormal * .002f);
                }
            }
            triangles.Clear();
            for (int i = 0; i < Segments; i++)
            {
                // Segment i joins segment i+1, wrapping from 23 to 0. A quad is built only when
                // all four of its vertices hit.
                int a = 2 * i, b = 2 * ((i + 1) % Segments);
                if (visible[a] && visible[a + 1] && visible[b] && visible[b + 1])
                { triangles.Add(a); triangles.Add(a + 1); triangles.Add(b); triangles.Add(b); triangles.Add(a + 1); triangles.Add(b + 1); }
            }
            // The mesh is cleared first so the old triangles never refer to the new vertex set.
            mesh.Clear(); mesh.vertices = vertices; mesh.SetTriangles(triangles, 0);
            // Alpha falls from 1 to 0 over the ripple's life.
            ink.color = new Color(1f, .98f, .92f, 1f - age);
        }

        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (ink) Destroy(ink);
        }
    }
}
