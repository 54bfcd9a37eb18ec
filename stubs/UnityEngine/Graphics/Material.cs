// Stand-in for the Unity engine's Material, Shader and MaterialPropertyBlock so the plug-in runs outside the game.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A shader is a name, a property list (name, type, flags, default value) and a few tags.
    /// Find knows the engine's built-in shaders that the plug-in asks for; the host adds the game's
    /// own with Register.
    /// </summary>
    public sealed class Shader : Object
    {
        internal sealed class Property
        {
            public string name;
            public ShaderPropertyType type;
            public ShaderPropertyFlags flags;
            public Color color;
            public float number;
        }

        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal readonly List<Property> properties = new List<Property>();
        internal readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        /// <summary>Stand-in constructor for the host: a shader named like the engine's, with no properties yet.</summary>
        public Shader(string name)
        {
            this.name = name;
            isSupported = true;
        }

        public bool isSupported { get; set; }

        /// <summary>Render queue materials of this shader start with (2000 opaque, 2450 cutout, 3000 transparent).</summary>
        public int renderQueue { get; set; } = 2000;

        /// <summary>Stand-in helper for the host: adds a property (colors default to white, floats to number).</summary>
        public Shader AddProperty(string propertyName, ShaderPropertyType type, ShaderPropertyFlags flags = ShaderPropertyFlags.None, float number = 0f)
        {
            properties.Add(new Property { name = propertyName, type = type, flags = flags, color = new Color(1f, 1f, 1f, 1f), number = number });
            return this;
        }

        /// <summary>Stand-in helper for the host: sets a SubShader tag such as RenderType.</summary>
        public Shader SetTag(string tag, string value)
        {
            tags[tag] = value;
            return this;
        }

        /// <summary>Makes Find return this shader under its name (the host registers the game's shaders).</summary>
        public static void Register(Shader s)
        {
            known[s.name] = s;
        }

        public static Shader Find(string name)
        {
            if (name != null && known.TryGetValue(name, out var s) && s != null) return s;
            var made = BuiltIn(name);
            if (made != null) known[name] = made;
            return made;
        }

        public int GetPropertyCount() => properties.Count;

        public int FindPropertyIndex(string propertyName) => properties.FindIndex(p => p.name == propertyName);

        public string GetPropertyName(int propertyIndex) => At(propertyIndex).name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => At(propertyIndex).type;

        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => At(propertyIndex).flags;

        /// <summary>
        /// Every texture property reports Tex2D here, because the stub keeps no dimension per
        /// property. Unity reports the declared dimension, such as Cube or Tex3D.
        /// </summary>
        public TextureDimension GetPropertyTextureDimension(int propertyIndex) =>
            At(propertyIndex).type == ShaderPropertyType.Texture ? TextureDimension.Tex2D : TextureDimension.None;

        internal Property Get(string propertyName) => properties.Find(p => p.name == propertyName);

        private Property At(int i)
        {
            if (i < 0 || i >= properties.Count) throw new IndexOutOfRangeException("Property index is out of bounds.");
            return properties[i];
        }

        /// <summary>The engine's built-in shaders the plug-in looks up, each with its usual properties.</summary>
        private static Shader BuiltIn(string name)
        {
            const ShaderPropertyType C = ShaderPropertyType.Color, T = ShaderPropertyType.Texture,
                F = ShaderPropertyType.Float, R = ShaderPropertyType.Range;
            const ShaderPropertyFlags Main = ShaderPropertyFlags.MainTexture;
            switch (name)
            {
                case "Standard":
                    return new Shader(name).SetTag("RenderType", "Opaque")
                        .AddProperty("_Color", C).AddProperty("_MainTex", T, Main).AddProperty("_Cutoff", R, number: .5f)
                        .AddProperty("_Glossiness", R, number: .5f).AddProperty("_GlossMapScale", R, number: 1f)
                        .AddProperty("_Metallic", R).AddProperty("_MetallicGlossMap", T)
                        .AddProperty("_BumpScale", F, number: 1f).AddProperty("_BumpMap", T, ShaderPropertyFlags.Normal)
                        .AddProperty("_OcclusionStrength", R, number: 1f).AddProperty("_OcclusionMap", T)
                        .AddProperty("_EmissionColor", C, ShaderPropertyFlags.HDR).AddProperty("_EmissionMap", T)
                        .AddProperty("_Mode", F).AddProperty("_SrcBlend", F, number: 1f).AddProperty("_DstBlend", F)
                        .AddProperty("_ZWrite", F, number: 1f).Black("_EmissionColor");
                case "Legacy Shaders/Diffuse":
                    return new Shader(name).SetTag("RenderType", "Opaque")
                        .AddProperty("_Color", C).AddProperty("_MainTex", T, Main);
                case "Legacy Shaders/Transparent/Diffuse":
                    return new Shader(name) { renderQueue = 3000 }.SetTag("RenderType", "Transparent")
                        .AddProperty("_Color", C).AddProperty("_MainTex", T, Main);
                case "Sprites/Default":
                    return new Shader(name) { renderQueue = 3000 }.SetTag("RenderType", "Transparent")
                        .AddProperty("_MainTex", T, Main | ShaderPropertyFlags.PerRendererData).AddProperty("_Color", C)
                        .AddProperty("PixelSnap", F).AddProperty("_RendererColor", C).AddProperty("_Flip", ShaderPropertyType.Vector)
                        .AddProperty("_AlphaTex", T, ShaderPropertyFlags.PerRendererData).AddProperty("_EnableExternalAlpha", F);
                case "Unlit/Color":
                    return new Shader(name).SetTag("RenderType", "Opaque").AddProperty("_Color", C);
                case "Unlit/Texture":
                    return new Shader(name).SetTag("RenderType", "Opaque").AddProperty("_MainTex", T, Main);
                case "Unlit/Transparent":
                    return new Shader(name) { renderQueue = 3000 }.SetTag("RenderType", "Transparent").AddProperty("_MainTex", T, Main);
                case "Unlit/Transparent Cutout":
                    return new Shader(name) { renderQueue = 2450 }.SetTag("RenderType", "TransparentCutout")
                        .AddProperty("_MainTex", T, Main).AddProperty("_Cutoff", R, number: .5f);
                case "UI/Default":
                    return new Shader(name) { renderQueue = 3000 }.SetTag("RenderType", "Transparent")
                        .AddProperty("_MainTex", T, Main | ShaderPropertyFlags.PerRendererData).AddProperty("_Color", C)
                        .AddProperty("_StencilComp", F, number: 8f).AddProperty("_Stencil", F).AddProperty("_ColorMask", F, number: 15f);
                // Any other built-in shader name gives null in this stub unless the host
                // registered it. Unity finds its other built-in shaders by name.
                default:
                    return null;
            }
        }

        private Shader Black(string propertyName)
        {
            Get(propertyName).color = new Color(0f, 0f, 0f, 1f);
            return this;
        }
    }

    /// <summary>
    /// Property values by name over the shader's defaults, keywords, override tags and disabled
    /// passes. Containers are cloned on first use after an Instantiate (MemberwiseClone) copy.
    /// </summary>
    public class Material : Object
    {
        private object owner;
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private HashSet<string> keywords = new HashSet<string>();
        private HashSet<string> disabledPasses = new HashSet<string>();
        private Dictionary<string, string> overrideTags = new Dictionary<string, string>();
        private Shader currentShader;
        private int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            owner = this;
            currentShader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            owner = this;
            currentShader = source.currentShader;
            name = source.name;
            queue = source.queue;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            scales = new Dictionary<string, Vector2>(source.scales);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
            disabledPasses = new HashSet<string>(source.disabledPasses);
            overrideTags = new Dictionary<string, string>(source.overrideTags);
        }

        public Shader shader
        {
            get => currentShader;
            set => currentShader = value;
        }

        /// <summary>The main colour: _Color, or _BaseColor when the shader has only that.</summary>
        public Color color
        {
            get => GetColor(MainColorName);
            set => SetColor(MainColorName, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTextureName);
            set => SetTexture(MainTextureName, value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale(MainTextureName);
            set => SetTextureScale(MainTextureName, value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset(MainTextureName);
            set => SetTextureOffset(MainTextureName, value);
        }

        /// <summary>-1 (the default) means the shader's queue.</summary>
        public int renderQueue
        {
            get => queue >= 0 || currentShader == null ? queue : currentShader.renderQueue;
            set => queue = value;
        }

        public bool HasProperty(string name)
        {
            Own();
            // This is also true for any name already set on this material, even when the shader
            // lacks that property. Unity's HasProperty asks only the shader.
            return (currentShader != null && currentShader.Get(name) != null) || colors.ContainsKey(name) || floats.ContainsKey(name)
                || textures.ContainsKey(name) || scales.ContainsKey(name) || offsets.ContainsKey(name);
        }

        public Color GetColor(string name)
        {
            Own();
            if (colors.TryGetValue(name, out var c)) return c;
            var p = currentShader?.Get(name);
            return p != null && p.type == ShaderPropertyType.Color ? p.color : new Color(0f, 0f, 0f, 0f);
        }

        public void SetColor(string name, Color value)
        {
            Own();
            colors[name] = value;
        }

        public float GetFloat(string name)
        {
            Own();
            if (floats.TryGetValue(name, out var f)) return f;
            return currentShader?.Get(name)?.number ?? 0f;
        }

        public void SetFloat(string name, float value)
        {
            Own();
            floats[name] = value;
        }

        /// <summary>A real null when nothing is assigned.</summary>
        public Texture GetTexture(string name)
        {
            Own();
            return textures.TryGetValue(name, out var t) ? t : null;
        }

        public void SetTexture(string name, Texture value)
        {
            Own();
            textures[name] = value;
        }

        public Vector2 GetTextureScale(string name)
        {
            Own();
            return scales.TryGetValue(name, out var v) ? v : new Vector2(1f, 1f);
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Own();
            scales[name] = value;
        }

        public Vector2 GetTextureOffset(string name)
        {
            Own();
            return offsets.TryGetValue(name, out var v) ? v : new Vector2(0f, 0f);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Own();
            offsets[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            Own();
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            Own();
            keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            Own();
            return keywords.Contains(keyword);
        }

        public void SetOverrideTag(string tag, string val)
        {
            Own();
            if (string.IsNullOrEmpty(val)) overrideTags.Remove(tag);
            else overrideTags[tag] = val;
        }

        /// <summary>The override tag if set, else the shader's tag, else defaultValue.</summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "")
        {
            Own();
            // searchFallbacks is ignored because shaders in this stub have no fallback shaders.
            // Unity also searches the fallback shaders when it is true.
            if (overrideTags.TryGetValue(tag, out var v)) return v;
            if (currentShader != null && currentShader.tags.TryGetValue(tag, out v)) return v;
            return defaultValue;
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            Own();
            if (enabled) disabledPasses.Remove(passName.ToUpperInvariant());
            else disabledPasses.Add(passName.ToUpperInvariant());
        }

        public bool GetShaderPassEnabled(string passName)
        {
            Own();
            return !disabledPasses.Contains(passName.ToUpperInvariant());
        }

        /// <summary>
        /// The flat colour Camera.Render paints: the main colour (white when the shader has none and
        /// none was set) times the average of the main texture's pixels when there is one.
        /// </summary>
        internal Color32 Flat()
        {
            Own();
            string colorName = MainColorName;
            var c = colors.ContainsKey(colorName) || currentShader?.Get(colorName) != null ? GetColor(colorName) : new Color(1f, 1f, 1f, 1f);
            var t = GetTexture(MainTextureName);
            float r = c.r, g = c.g, b = c.b, a = c.a;
            if (t != null && t.width > 0 && t.height > 0)
            {
                var avg = t.Average();
                r *= avg.r / 255f;
                g *= avg.g / 255f;
                b *= avg.b / 255f;
                a *= avg.a / 255f;
            }
            return new Color32(Byte(r), Byte(g), Byte(b), Byte(a));
        }

        private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        /// <summary>
        /// The MainColor property flag is never consulted here; only _Color, then _BaseColor, is
        /// tried. Unity treats a colour marked MainColor as the main colour.
        /// </summary>
        private string MainColorName =>
            currentShader != null && currentShader.Get("_Color") == null && currentShader.Get("_BaseColor") != null ? "_BaseColor" : "_Color";

        private string MainTextureName
        {
            get
            {
                if (currentShader != null)
                {
                    var flagged = currentShader.properties.Find(p => p.type == ShaderPropertyType.Texture && (p.flags & ShaderPropertyFlags.MainTexture) != 0);
                    if (flagged != null) return flagged.name;
                    if (currentShader.Get("_MainTex") == null && currentShader.Get("_BaseMap") != null) return "_BaseMap";
                }
                return "_MainTex";
            }
        }

        /// <summary>After Instantiate's MemberwiseClone the copy takes its own containers before any use.</summary>
        private void Own()
        {
            if (ReferenceEquals(owner, this)) return;
            owner = this;
            colors = new Dictionary<string, Color>(colors);
            floats = new Dictionary<string, float>(floats);
            textures = new Dictionary<string, Texture>(textures);
            scales = new Dictionary<string, Vector2>(scales);
            offsets = new Dictionary<string, Vector2>(offsets);
            keywords = new HashSet<string>(keywords);
            disabledPasses = new HashSet<string>(disabledPasses);
            overrideTags = new Dictionary<string, string>(overrideTags);
        }
    }

    /// <summary>Per-renderer property overrides; only textures are kept (what the plug-in reads).</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public bool isEmpty => textures.Count == 0;

        public void SetTexture(string name, Texture value) => textures[name] = value;

        /// <summary>A real null when the block holds no such texture.</summary>
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;

        public void Clear() => textures.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            textures.Clear();
            if (other == null) return;
            foreach (var pair in other.textures) textures[pair.Key] = pair.Value;
        }
    }
}
