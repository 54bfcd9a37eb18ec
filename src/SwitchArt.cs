/*
 * Adds a small coloured disc to switch-like decorations that shows their state: green when on, red
 * when off. The first call to Button builds the indicator child. It places the disc on the item's
 * face by tracing a ray through the model along the mount axis, or on the bounds face if the ray
 * misses. Later calls find that child and only recolour it. The component owns the disc mesh and
 * material and destroys them with itself.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Safehouse
{
    internal sealed class SwitchArt : MonoBehaviour
    {
        private static readonly Color red = new Color(1, .16f, .12f), green = new Color(.2f, .96f, .36f);
        private Material indicator;
        private Mesh disc;

        internal static bool IsButton(Decor d)
        {
            if (d == null) return false;
            // The scene object name is checked before the scene mesh name; prefixes match
            // case-insensitively, and the "keypad" id also counts.
            string n = d.sceneObject ?? d.sceneMesh ?? "";
            return n.StartsWith("Prop_Button_", System.StringComparison.OrdinalIgnoreCase) ||
                   n.StartsWith("Elevator_Button", System.StringComparison.OrdinalIgnoreCase) ||
                   d.id == "keypad";
        }

        /// <summary>
        /// Supports covers both candle-light items and buttons.
        /// </summary>
        internal static bool Supports(Decor d) => d != null && (CandleLight.Supports(d.id) || IsButton(d));

        internal static void Button(GameObject go, Decor def, RoomView room, bool on)
        {
            var art = go.GetComponentInChildren<SwitchArt>(true);
            if (!art)
            {
                var child = new GameObject("Switch indicator");
                child.transform.SetParent(go.transform, false);
                // Wall items face along local +Z, all others along local +Y.
                Vector3 normal = def.mount == Mount.Wall ? Vector3.forward : Vector3.up;
                var b = def.bounds; float span = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                // The ray starts span+0.02 outside the centre and is as long as the distance to
                // the same point on the far side. With a span of 0.1 it starts 0.12 out and runs
                // 0.24, so it crosses the whole item.
                Vector3 origin = go.transform.TransformPoint(b.center + normal * (span + .02f));
                Vector3 rayDirection = go.transform.TransformDirection(-normal);
                Vector3 anchor, hitNormal;
                if (room.catalog.surfaces.Trace(def, go.transform, new Ray(origin, rayDirection),
                        Vector3.Distance(origin, go.transform.TransformPoint(b.center - normal * (span + .02f))),
                        out anchor, out hitNormal))
                {
                    child.transform.position = anchor;
                    // After a hit the disc faces the traced surface normal instead of the bounds
                    // axis.
                    normal = go.transform.localToWorldMatrix.transpose.MultiplyVector(hitNormal).normalized;
                }
                else child.transform.localPosition = b.center + normal * Vector3.Dot(normal, b.extents);
                // Lifts the disc 0.6% of the span off the surface, clamped to 1.5–8 mm. A span of
                // 0.5 gives 3 mm.
                child.transform.localPosition += normal * Mathf.Clamp(span * .006f, .0015f, .008f);
                child.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, normal);
                art = child.AddComponent<SwitchArt>();
                // The radius is one eighth of the smaller face size, clamped to 0.012–0.065. A 0.2
                // by 0.3 wall face gives 0.025.
                float radius = Mathf.Clamp((def.mount == Mount.Wall
                    ? Mathf.Min(b.size.x, b.size.y)
                    : Mathf.Min(b.size.x, b.size.z)) * .125f, .012f, .065f);
                // A 12-sided fan: vertex 0 is the centre and 1–12 are the rim. The last triangle
                // wraps from vertex 12 back to 1 through the modulo.
                Vector3[] vertices = new Vector3[13]; int[] faces = new int[36];
                for (int i = 0; i < 12; i++)
                {
                    float angle = i * Mathf.PI / 6f;
                    vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * radius;
                    faces[3 * i] = 0; faces[3 * i + 1] = i + 1; faces[3 * i + 2] = (i + 1) % 12 + 1;
                }
                art.disc = new Mesh { name = "Switch lens", vertices = vertices, triangles = faces };
                child.AddComponent<MeshFilter>().sharedMesh = art.disc;
                art.indicator = new Material(Shader.Find("Sprites/Default"));
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = art.indicator;
                renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            }
            art.indicator.color = on ? green : red;
        }

        /// <summary>
        /// The disc mesh and material were created per instance, so they are destroyed here with
        /// the component.
        /// </summary>
        private void OnDestroy()
        {
            if (disc) Destroy(disc);
            if (indicator) Destroy(indicator);
        }
    }
}
