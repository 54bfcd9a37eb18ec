/*
 * Prepares models and pictures for rendering. PortraitMaterials records each mesh renderer's
 * shared materials when built. Apply swaps in simple lit or unlit copies with shadows and probes
 * turned off, and Dispose destroys every copy it made. PortraitPixels.Readable checks whether a
 * captured pixel buffer shows something besides its background. PosterCrop holds a poster's aspect
 * format, zoom and crop centre in texture coordinates, and PosterFrame uses it to rebuild a custom
 * poster's quad, cropping or fitting the image to the paper shape.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Safehouse
{
    // Swaps a model's materials for plain Standard/Unlit copies while a portrait is taken.
    internal sealed class PortraitMaterials : IDisposable
    {
        /// <summary>
        /// Albedo tries these names in order before falling back to the shader's main-texture flag.
        /// </summary>
        private static readonly string[] AlbedoNames =
        {
            "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo", "_Diffuse", "_DiffuseMap",
        };

        private readonly MeshRenderer[] renderers;
        private readonly Material[][] originals;
        private readonly List<Material> temporary = new List<Material>();

        internal PortraitMaterials(GameObject model)
        {
            // true includes inactive children; originals keeps each renderer's material array at
            // the same index.
            renderers = model.GetComponentsInChildren<MeshRenderer>(true);
            originals = new Material[renderers.Length][];
            for (int i = 0; i < renderers.Length; i++) originals[i] = renderers[i].sharedMaterials;
        }

        /// <summary>
        /// Returns the first named shader that exists and is supported, or null if none is.
        /// </summary>
        private static Shader Find(params string[] names)
        {
            foreach (string name in names)
            {
                Shader shader = Shader.Find(name);
                if (shader && shader.isSupported) return shader;
            }
            return null;
        }

        /// <summary>
        /// Only a 2D texture property that holds a texture counts, so an empty _MainTex lets a
        /// later name or the flagged property win. The method returns null when no such property is
        /// found.
        /// </summary>
        internal static string Albedo(Material source)
        {
            Shader shader = source.shader;
            foreach (string name in AlbedoNames)
            {
                int i = shader.FindPropertyIndex(name);
                if (i >= 0 && shader.GetPropertyType(i) == ShaderPropertyType.Texture
                    && shader.GetPropertyTextureDimension(i) == TextureDimension.Tex2D
                    && source.GetTexture(name)) return name;
            }
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) == ShaderPropertyType.Texture
                    && (shader.GetPropertyFlags(i) & ShaderPropertyFlags.MainTexture) != 0)
                {
                    string name = shader.GetPropertyName(i);
                    if (shader.GetPropertyTextureDimension(i) == TextureDimension.Tex2D
                        && source.GetTexture(name)) return name;
                }
            }
            return null;
        }

        internal void Apply(bool unlit)
        {
            // Each call makes one copy per distinct source material, so renderers sharing a
            // material share its copy. Null slots stay null, and every call makes fresh copies,
            // all kept for Dispose.
            var converted = new Dictionary<Material, Material>();
            for (int r = 0; r < renderers.Length; r++)
            {
                Material[] materials = new Material[originals[r].Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = originals[r][i];
                    if (!source) continue;
                    if (!converted.TryGetValue(source, out Material copy))
                    {
                        copy = Convert(source, unlit);
                        converted.Add(source, copy);
                    }
                    materials[i] = copy;
                }
                renderers[r].sharedMaterials = materials;
                // Turns off shadows and light and reflection probes on each renderer.
                renderers[r].shadowCastingMode = ShadowCastingMode.Off;
                renderers[r].receiveShadows = false;
                renderers[r].lightProbeUsage = LightProbeUsage.Off;
                renderers[r].reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }

        private Material Convert(Material src, bool unlit)
        {
            // Colour comes from _BaseColor, else _Color, else white; alpha is then forced to 1.
            Color color = src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor")
                : src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            // A material with this name is returned unchanged, not copied.
            if (src.name == "Safehouse Studio hidden submesh") return src;
            color.a = 1f;
            string albedo = Albedo(src);
            Texture texture = albedo == null ? null : src.GetTexture(albedo);
            // Lit copies use Standard or legacy Diffuse. Unlit requests, or a lit request where
            // neither shader is found, fall to the unlit shaders below. UI/Default is the last
            // resort, and an exception is thrown when even that is missing.
            Shader shader = unlit ? null : Find("Standard", "Legacy Shaders/Diffuse");
            float cutoff = src.HasProperty("_AlphaCutoff") ? src.GetFloat("_AlphaCutoff") : 0f;
            // Cutout is detected from a positive _AlphaCutoff, the alpha-test keyword or the
            // RenderType tag.
            bool cutout = cutoff > 0f || src.IsKeywordEnabled("_ALPHATEST_ON")
                || src.GetTag("RenderType", false) == "TransparentCutout";
            if (!shader)
            {
                shader = texture
                    ? cutout ? Find("Unlit/Transparent Cutout", "Unlit/Texture", "UI/Default") : Find("Unlit/Texture", "UI/Default")
                    : Find("Unlit/Color", "UI/Default");
            }
            if (!shader) throw new InvalidOperationException("No compatible catalog shader");
            Material copy = new Material(shader);
            temporary.Add(copy);
            // Unlit textured copies get white so the texture is not tinted; all others take the
            // source colour.
            if (copy.HasProperty("_Color")) copy.SetColor("_Color", unlit && texture ? Color.white : color);
            if (texture && copy.HasProperty("_MainTex"))
            {
                copy.SetTexture("_MainTex", texture);
                copy.SetTextureScale("_MainTex", src.GetTextureScale(albedo));
                copy.SetTextureOffset("_MainTex", src.GetTextureOffset(albedo));
            }
            // Lit copies emit 48% of their colour, with the albedo texture reused as the emission
            // map. Example: colour (1, 0.5, 0) emits (0.48, 0.24, 0).
            if (!unlit && copy.HasProperty("_EmissionColor"))
            {
                copy.EnableKeyword("_EMISSION");
                copy.SetColor("_EmissionColor", color * 0.48f);
                if (texture && copy.HasProperty("_EmissionMap"))
                {
                    copy.SetTexture("_EmissionMap", texture);
                    copy.SetTextureScale("_EmissionMap", src.GetTextureScale(albedo));
                    copy.SetTextureOffset("_EmissionMap", src.GetTextureOffset(albedo));
                }
                if (copy.HasProperty("_Glossiness")) copy.SetFloat("_Glossiness", 0.08f);
            }
            if (cutout && copy.HasProperty("_Cutoff"))
            {
                copy.EnableKeyword("_ALPHATEST_ON");
                // The threshold is _AlphaCutoff when positive, else the source's _Cutoff, else
                // 0.5. Queue 2450 is Unity's alpha-test queue.
                copy.SetFloat("_Cutoff", cutoff > 0f ? cutoff : src.HasProperty("_Cutoff") ? src.GetFloat("_Cutoff") : 0.5f);
                copy.renderQueue = 2450;
            }
            return copy;
        }

        public void Dispose()
        {
            // Destroys the copies made by every Apply call.
            foreach (Material material in temporary) UnityEngine.Object.Destroy(material);
        }
    }

    internal static class PortraitPixels
    {
        internal static bool Readable(Color32[] pixels)
        {
            // The first pixel is taken as background. Pixels whose summed channel difference from
            // it is under 20 are ignored.
            if (pixels == null || pixels.Length == 0) return false;
            Color32 first = pixels[0];
            int visible = 0, bright = 0, red = 0;
            foreach (Color32 c in pixels)
            {
                if (Math.Abs(c.r - first.r) + Math.Abs(c.g - first.g)
                    + Math.Abs(c.b - first.b) < 20) continue;
                visible++;
                if (Math.Max(c.r, Math.Max(c.g, c.b)) >= 42) bright++;
                if (c.r > 205 && c.b > 205 && c.g < 35) red++;
            }
            // Needs at least 12 differing pixels, of which at least one in sixteen (and at least
            // 6) have a channel of 42 or more. Fewer than half may have red and blue above 205
            // with green below 35. Example: 320 differing pixels need 20 bright ones and at most
            // 159 of that colour.
            return visible >= 12 && bright >= Math.Max(6, visible / 16) && red * 2 < visible;
        }
    }

    /// <summary>
    /// format indexes PosterFrame's ratios, zoom of 1 or more magnifies, and u and v are the window
    /// centre in texture coordinates.
    /// </summary>
    internal struct PosterCrop
    {
        public int format;
        public float zoom, u, v;
        internal static PosterCrop Original => new PosterCrop { zoom = 1f, u = .5f, v = .5f };
        internal static PosterCrop From(Piece p) => new PosterCrop
        {
            format = p.posterFormat, zoom = p.cropZoom, u = p.cropU, v = p.cropV,
        };
        internal void Normalize(float sourceAspect)
        {
            format = PosterFrame.Format(format);
            // The negated test also catches NaN. An invalid zoom resets the crop to the uncropped
            // centre.
            if (!(zoom >= 1f) || float.IsInfinity(zoom))
            {
                zoom = 1f;
                u = v = .5f;
            }
            // Zoom is capped at 16, then the centre is clamped so the window stays inside the
            // texture. Example: source aspect 2 with format 1:1 at zoom 1 gives a 0.5 × 1 window,
            // so u stays in [0.25, 0.75] and v is fixed at 0.5.
            zoom = Mathf.Min(16f, zoom);
            Rect c = Window(sourceAspect);
            u = Mathf.Clamp(float.IsNaN(u) ? .5f : u, c.width * .5f, 1f - c.width * .5f);
            v = Mathf.Clamp(float.IsNaN(v) ? .5f : v, c.height * .5f, 1f - c.height * .5f);
        }
        internal Rect Window(float sourceAspect)
        {
            float aspect = PosterFrame.Paper(sourceAspect, 1f, format).x;
            // The window takes the paper's aspect by cutting width or height, whichever side is
            // too wide, and zoom shrinks both sides. Format 0 at zoom 1 gives the whole texture.
            float w = Mathf.Min(1, aspect / sourceAspect) / zoom;
            float h = Mathf.Min(1, sourceAspect / aspect) / zoom;
            return new Rect(u - w * .5f, v - h * .5f, w, h);
        }
    }

    internal sealed class PosterFrame : MonoBehaviour
    {
        /// <summary>
        /// Formats and Ratios line up by index. Index 0 keeps the source's own aspect, so its ratio
        /// is never read.
        /// </summary>
        internal static readonly string[] Formats = { "", "1:1", "16:9", "9:16", "4:3", "3:4", "3:2", "2:3" };
        private static readonly float[] Ratios =
            { 0f, 1f, 16f / 9f, 9f / 16f, 4f / 3f, 3f / 4f, 1.5f, 2f / 3f };

        /// <summary>
        /// These fields remember the last built mesh so Apply can return early when nothing has
        /// changed.
        /// </summary>
        private bool initialized; private int format; private Rect window; private bool fitted;
        private Mesh instanceMesh, backingMesh; private Material backingMaterial; private GameObject border;
        /// <summary>
        /// A scene object or mesh whose name starts with poster-, or an image_ id, marks a poster.
        /// Only image_ ids are custom and can be reshaped.
        /// </summary>
        internal static bool IsPoster(Decor d) => d != null &&
            ((d.sceneObject ?? d.sceneMesh ?? "").StartsWith("poster-", StringComparison.OrdinalIgnoreCase)
             || d.id.StartsWith("image_", StringComparison.Ordinal));
        internal static bool IsCustom(Decor d) => d != null && d.id.StartsWith("image_", StringComparison.Ordinal);
        internal static int Format(int index) => index < 0 || index >= Ratios.Length ? 0 : index;
        internal static Vector2 Paper(float w, float h, int index)
        {
            // Height is kept and width follows the ratio. Example: height 1.2 at 16:9 gives width
            // 2.13.
            return new Vector2(Format(index) == 0 ? w : h * Ratios[index], h);
        }
        internal static Bounds BoundsFor(Decor def, int index)
        {
            Bounds b = def.bounds;
            if (!IsPoster(def)) return b;
            // Non-custom posters always keep their own aspect. The bounds move 8 mm forward, like
            // the model in Apply, and keep at least 6 mm of depth.
            if (!IsCustom(def)) index = 0;
            Vector2 paper = Paper(b.size.x, b.size.y, index);
            return new Bounds(b.center + Vector3.forward * .008f,
                new Vector3(paper.x, paper.y, Mathf.Max(b.size.z, .006f)));
        }
        internal static void Apply(GameObject go, Decor d, PosterCrop crop)
        {
            PosterFrame frame = go.GetComponent<PosterFrame>();
            if (!frame) frame = go.AddComponent<PosterFrame>();
            Transform model = go.transform.Find("Model");
            if (!model) return;
            // The model is moved forward 8 mm only on the first call.
            if (!frame.initialized) model.localPosition += Vector3.forward * .008f;
            if (!IsCustom(d)) { frame.initialized = true; return; }
            Vector3 size = d.bounds.size;
            // Fitted means zoom exactly 0 with a non-original format, and it is read before
            // Normalize turns that zoom into 1. The whole image is then shown, scaled to fit
            // inside the paper.
            bool fitted = crop.zoom == 0f && Format(crop.format) != 0; crop.Normalize(size.x / size.y);
            Rect source = fitted ? new Rect(0f, 0f, 1f, 1f) : crop.Window(size.x / size.y);
            if (frame.initialized && crop.format == frame.format && source == frame.window && fitted == frame.fitted)
                return;
            frame.initialized = true; frame.format = crop.format; frame.window = source; frame.fitted = fitted;
            Vector2 paper = Paper(size.x, size.y, crop.format);
            Vector2 print = paper;
            // Example: a 2 × 1 image on 1:1 paper of height 1 is scaled by min(0.5, 1) to a 1 ×
            // 0.5 print.
            if (fitted) print = new Vector2(size.x, size.y) * Mathf.Min(paper.x / size.x, paper.y / size.y);
            Mesh mesh = GameVisuals.PrintQuad(print.x, print.y, source);
            model.GetComponent<MeshFilter>().sharedMesh = mesh;
            // The previous generated quad is destroyed once the new one is assigned.
            if (frame.instanceMesh) Destroy(frame.instanceMesh);
            frame.instanceMesh = mesh;
            // The backing is built once: a unit quad 4 mm forward, with a copy of the model's
            // material given a white texture and a dark grey tint. It is then scaled to the paper
            // and shown only while fitted.
            if (fitted && !frame.border)
            {
                frame.border = new GameObject("Poster margins"); frame.border.transform.SetParent(go.transform, false);
                frame.border.transform.localPosition = Vector3.forward * .004f;
                frame.backingMesh = GameVisuals.PrintQuad(1, 1, new Rect(0f, 0f, 1f, 1f));
                frame.border.AddComponent<MeshFilter>().sharedMesh = frame.backingMesh;
                frame.backingMaterial = new Material(model.GetComponent<MeshRenderer>().sharedMaterial);
                frame.backingMaterial.mainTexture = Texture2D.whiteTexture;
                frame.backingMaterial.color = new Color(.09f, .10f, .10f);
                frame.border.AddComponent<MeshRenderer>().sharedMaterial = frame.backingMaterial;
            }
            if (frame.border) { frame.border.SetActive(fitted); frame.border.transform.localScale = new Vector3(paper.x, paper.y, 1f); }
        }
        private void OnDestroy()
        {
            if (instanceMesh) Destroy(instanceMesh);
            if (backingMesh) Destroy(backingMesh);
            if (backingMaterial) Destroy(backingMaterial);
        }
    }
}
