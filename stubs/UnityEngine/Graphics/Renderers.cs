// Stand-in for the Unity engine's MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer and Sprite so the plug-in runs outside the game.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        private Mesh shared;

        public Mesh sharedMesh
        {
            get => shared;
            set => shared = value;
        }
    }

    /// <summary>
    /// Holds the material slots and the visual switches. bounds is the world box of the drawn
    /// geometry (LocalBounds through the transform), which Camera.Render projects.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] slots = new Material[0];
        private MaterialPropertyBlock block;
        private bool on = true;

        public bool enabled
        {
            get => on;
            set => on = value;
        }

        /// <summary>Set by the host for renderers the game combined into a static batch.</summary>
        public bool isPartOfStaticBatch { get; internal set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>A copy of the slots, as the engine returns.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>The first slot; setting it replaces the first slot (making one if there is none).</summary>
        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set
            {
                var next = slots.Length > 0 ? (Material[])slots.Clone() : new Material[1];
                next[0] = value;
                slots = next;
            }
        }

        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                if (!local.HasValue) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix;
                var c = m.MultiplyPoint3x4(local.Value.center);
                var e = local.Value.extents;
                // Each world axis extent sums the absolute matrix row times the local extents.
                var ax = m.MultiplyVector(new Vector3(e.x, 0, 0));
                var ay = m.MultiplyVector(new Vector3(0, e.y, 0));
                var az = m.MultiplyVector(new Vector3(0, 0, e.z));
                var size = new Vector3(
                    Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                    Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z)) * 2f;
                return new Bounds(c, size);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block = null;
                return;
            }
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        /// <summary>The drawn geometry's box in the object's own space; null when nothing is drawn.</summary>
        internal virtual Bounds? LocalBounds() => null;

        /// <summary>The main texture of the property block, which wins over the material's.</summary>
        internal Texture BlockTexture => block?.GetTexture("_MainTex");
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh shared;

        public Mesh sharedMesh
        {
            get => shared;
            set => shared = value;
        }

        /// <summary>No bones move here, so the baked pose is the shared mesh as it is.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (shared == null) return;
            mesh.CopyFrom(shared);
        }

        internal override Bounds? LocalBounds() => shared != null ? shared.bounds : (Bounds?)null;
    }

    public sealed class SpriteRenderer : Renderer
    {
        private Sprite current;

        public Sprite sprite
        {
            get => current;
            set => current = value;
        }

        public bool flipX { get; set; }

        public bool flipY { get; set; }

        internal override Bounds? LocalBounds() => current != null ? current.bounds : (Bounds?)null;
    }

    /// <summary>
    /// A rectangle of a texture drawn as a quad around its pivot, pixelsPerUnit pixels to a world
    /// unit.
    /// </summary>
    public sealed class Sprite : Object
    {
        private Texture2D source;
        private Rect area;
        private Vector2 pivotPixels;
        private float perUnit;

        private Sprite()
        {
        }

        /// <summary>pivot is relative to the rectangle (0..1), as the engine takes it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                source = texture,
                area = rect,
                pivotPixels = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                perUnit = pixelsPerUnit,
                name = "",
            };
        }

        public Texture2D texture => source;

        public Rect rect => area;

        /// <summary>The pivot in pixels from the rectangle's bottom-left corner.</summary>
        public Vector2 pivot => pivotPixels;

        public float pixelsPerUnit => perUnit;

        /// <summary>Corners bottom-left, top-left, top-right, bottom-right, in units around the pivot.</summary>
        public Vector2[] vertices
        {
            get
            {
                float l = -pivotPixels.x / perUnit, b = -pivotPixels.y / perUnit;
                float r = (area.width - pivotPixels.x) / perUnit, t = (area.height - pivotPixels.y) / perUnit;
                return new[] { new Vector2(l, b), new Vector2(l, t), new Vector2(r, t), new Vector2(r, b) };
            }
        }

        /// <summary>Two clockwise triangles (front faces toward -Z, as the engine draws sprites).</summary>
        public ushort[] triangles => new ushort[] { 0, 1, 2, 0, 2, 3 };

        public Vector2[] uv
        {
            get
            {
                float tw = source != null ? source.width : 1f, th = source != null ? source.height : 1f;
                float l = area.x / tw, b = area.y / th, r = (area.x + area.width) / tw, t = (area.y + area.height) / th;
                return new[] { new Vector2(l, b), new Vector2(l, t), new Vector2(r, t), new Vector2(r, b) };
            }
        }

        /// <summary>The quad's box, with no depth.</summary>
        public Bounds bounds
        {
            get
            {
                float w = area.width / perUnit, h = area.height / perUnit;
                var center = new Vector3(w * .5f - pivotPixels.x / perUnit, h * .5f - pivotPixels.y / perUnit, 0f);
                return new Bounds(center, new Vector3(w, h, 0f));
            }
        }
    }
}
