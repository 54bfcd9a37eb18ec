// Stand-in for the Unity engine's Texture, Texture2D, ImageConversion, RenderTexture and Graphics so the plug-in runs outside the game.
using System;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// A texture keeps its Color32 pixels bottom-up (row 0 is the bottom row), index y * width + x.
    /// The pixels stay here even when a Texture2D is no longer readable, standing for the GPU copy
    /// that Graphics.Blit, Camera.Render and the GUI still use.
    /// </summary>
    public class Texture : Object
    {
        private object owner;
        internal int w, h;
        internal Color32[] pixels = new Color32[0];
        private Color32? average;

        internal Texture()
        {
            owner = this;
            name = "";
        }

        public virtual int width => w;

        public virtual int height => h;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>The pixel store, cloned on first use by a MemberwiseClone (Instantiate) copy.</summary>
        internal Color32[] Pixels
        {
            get
            {
                if (!ReferenceEquals(owner, this))
                {
                    owner = this;
                    pixels = (Color32[])pixels.Clone();
                }
                return pixels;
            }
        }

        internal void Resize(int width, int height, Color32[] data)
        {
            owner = this;
            w = width;
            h = height;
            pixels = data ?? new Color32[width * height];
            average = null;
        }

        /// <summary>Call after any pixel write so the cached average is recomputed.</summary>
        internal void Changed() => average = null;

        /// <summary>Mean of every pixel, channel by channel (what a flat render of this texture shows).</summary>
        internal Color32 Average()
        {
            if (average.HasValue) return average.Value;
            long r = 0, g = 0, b = 0, a = 0;
            var px = Pixels;
            foreach (var p in px)
            {
                r += p.r;
                g += p.g;
                b += p.b;
                a += p.a;
            }
            int n = Math.Max(1, px.Length);
            average = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
            return average.Value;
        }

        /// <summary>Copies source scaled to this texture's size, nearest pixel.</summary>
        internal void CopyScaled(Texture source)
        {
            var dst = Pixels;
            var src = source.Pixels;
            if (source.w == 0 || source.h == 0) return;
            for (int y = 0; y < h; y++)
            {
                int sy = (int)((long)y * source.h / h);
                for (int x = 0; x < w; x++)
                    dst[y * w + x] = src[sy * source.w + (int)((long)x * source.w / w)];
            }
            Changed();
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white, black;
        private bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            format = textureFormat;
            Resize(width, height, null);
        }

        public TextureFormat format { get; internal set; }

        public bool isReadable => readable;

        /// <summary>A 4x4 opaque white texture shared by everyone (not readable).</summary>
        public static Texture2D whiteTexture => white != null ? white : white = Solid("UnityWhite", new Color32(255, 255, 255, 255));

        /// <summary>A 4x4 opaque black texture shared by everyone (not readable).</summary>
        public static Texture2D blackTexture => black != null ? black : black = Solid("UnityBlack", new Color32(0, 0, 0, 255));

        public Color32[] GetPixels32(int miplevel = 0)
        {
            Readable();
            return (Color32[])Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            Readable();
            if (colors == null || colors.Length != w * h)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled does not match the texture size.");
            Array.Copy(colors, Pixels, colors.Length);
            Changed();
        }

        /// <summary>
        /// Copies the rectangle source (bottom-left origin) of RenderTexture.active into this
        /// texture at (destX, destY); parts outside either texture are skipped.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            var from = RenderTexture.active;
            if (from == null) return;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            var src = from.Pixels;
            var dst = Pixels;
            for (int y = 0; y < sh; y++)
            {
                int fy = sy + y, ty = destY + y;
                if (fy < 0 || fy >= from.h || ty < 0 || ty >= h) continue;
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, tx = destX + x;
                    if (fx < 0 || fx >= from.w || tx < 0 || tx >= w) continue;
                    dst[ty * w + tx] = src[fy * from.w + fx];
                }
            }
            Changed();
        }

        /// <summary>Uploads the pixels; with makeNoLongerReadable scripts can no longer read or write them.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) readable = false;
        }

        internal void Load(int width, int height, Color32[] data, TextureFormat textureFormat, bool markNonReadable)
        {
            Resize(width, height, data);
            format = textureFormat;
            if (markNonReadable) readable = false;
        }

        private void Readable()
        {
            if (!readable)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        private static Texture2D Solid(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            t.readable = false;
            return t;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPEG data into tex (new size and pixels, rows bottom-up). False, with the
        /// texture unchanged, when the data cannot be decoded.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Decoders give the top row first; the engine keeps the bottom row first.
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int i = row + x * 4;
                    px[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            var sourceHasAlpha = image.SourceComp == ColorComponents.RedGreenBlueAlpha || image.SourceComp == ColorComponents.GreyAlpha;
            tex.Load(w, h, px, sourceHasAlpha ? TextureFormat.ARGB32 : TextureFormat.RGB24, markNonReadable);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture current;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture dimensions must be positive.");
            Resize(width, height, null);
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; }

        public RenderTextureFormat format { get; }

        /// <summary>What ReadPixels reads from. A destroyed texture reads as none.</summary>
        public static RenderTexture active
        {
            get => current != null ? current : null;
            set => current = value;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };

        /// <summary>The temporary texture goes away (the engine's pool would reuse it later).</summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source's pixels into dest, scaled nearest when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            dest.CopyScaled(source);
        }
    }
}
