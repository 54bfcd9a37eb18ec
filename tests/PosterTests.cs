/*
 * Imports custom posters from image files and checks the crop dialog, placement, the saved layout
 * and crop, and reloading on a new start. The test images are built in memory: Png writes a small
 * gradient PNG chunk by chunk, and Jpeg holds fixed bytes. An imported file is copied under
 * Posters with its own name, in a folder named by the lower-case SHA-256 of its bytes. Hash and
 * Posters rebuild that path, and refused files must leave the Posters folder uncreated.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Safehouse.Tests
{
    // Custom posters from the player's own PNG and JPEG files.
    public class PosterTests
    {
        /// <summary>An RGB PNG, gradient pixels, written with zlib and real CRCs.</summary>
        static byte[] Png(int width, int height)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                // Each scanline starts with filter byte 0 (none), as PNG requires, followed by
                // three bytes per pixel.
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) raw.Write(new[] { (byte)(x * 31), (byte)(y * 63), (byte)128 });
            }
            var idat = new MemoryStream();
            // leaveOpen true keeps idat usable after the zlib stream is disposed, and disposing
            // flushes the compressed data into it.
            using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var file = new MemoryStream();
            // The fixed PNG file signature.
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            // The remaining header bytes stay zero: default compression and filter method, no
            // interlace.
            header[8] = 8; header[9] = 2; // 8 bits, RGB
            Chunk(file, "IHDR", header); Chunk(file, "IDAT", idat.ToArray()); Chunk(file, "IEND", new byte[0]);
            return file.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            // The CRC covers the chunk type and data, while the length field counts the data only.
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = ~0u;
            // Bitwise CRC-32 with the reflected polynomial PNG uses, started at all ones and
            // inverted when written.
            foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            var n = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, data.Length); s.Write(n);
            s.Write(body);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, ~crc); s.Write(n);
        }

        // A 16x8 baseline greyscale JPEG made by hand: two flat 8x8 blocks (grey 64 and 192).
        static readonly byte[] Jpeg = Convert.FromBase64String(
            "/9j/2wBDAAEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/wAALCAAIABABAREA/8QA" +
            "FQAAAgAAAAAAAAAAAAAAAAAACgv/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/9oACAEBAAA/AB/zAB//2Q==");

        static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

        static string Posters(Game game) => Path.Combine(game.config, "SafehouseStudio", "Posters");

        static string[] OpenImage(string path) =>
            new[] { "click [field Poster path]", "type " + path, "click Open image", "screen" };

        [Fact]
        public void ImportsCropsPlacesSavesAndReloadsAPoster()
        {
            var game = new Game();
            var png = Png(8, 4); var hash = Hash(png);
            var source = Path.Combine(Directory.CreateTempSubdirectory("images").FullName, "sunset.png");
            File.WriteAllBytes(source, png);
            // Searching "custom" lists the poster formats, and picking 16:9 opens the path dialog.
            var dialog = game.Run("wait 2", "press B", "click Search items", "type custom", "click 16:9 · Select image", "screen");
            Assert.Contains("| Custom poster · 16:9\n", dialog);
            Assert.Contains("| Path to a PNG or JPEG image\n", dialog);
            Assert.DoesNotContain("Browse…", dialog);   // Windows only
            var crop = game.Run(OpenImage(source));
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(Posters(game), hash, "sunset.png")));
            foreach (var text in new[] { "sunset", "Original", "1:1", "16:9", "2:3", "1.00×", "Reset crop", "Place" })
                Assert.Contains("| " + text + "\n", crop);
            // The 16:9 preview of the 8x4 image fills 570x321 around (960, 540).
            Assert.Contains("675 380 570 321 | <texture  8x4>", crop);
            // Slider middle is 4x, the wheel stops at 16x, Reset recentres.
            Assert.Matches(@"\| 4\.0\d×\n", game.Run("clickat 1013 740", "screen"));
            Assert.Contains("| 16.00×\n", game.Run("clickat 960 540", "wheel 3600", "screen"));
            Assert.Contains("| 1.00×\n", game.Run("click Reset crop", "screen"));
            // Two notches in at the centre, then pan 40 px right and 20 px down.
            Assert.Contains("| 1.25×\n", game.Run("clickat 960 540", "wheel 240", "drag 960 540 1000 560", "screen"));
            game.Run("click Place", "aim 0 1.5 5", "press MouseLeft");

            var layout = Directory.GetFiles(Path.Combine(game.config, "SafehouseStudio", "local"), "*.json").Single();
            var piece = JsonConvert.DeserializeObject<Layout>(File.ReadAllText(layout)).pieces.Single();
            Assert.Equal("image_" + hash, piece.item);
            // The 16:9 format is saved as 2; the 1:1 crop below is saved as 1.
            Assert.Equal(2, piece.posterFormat);
            Assert.Equal(1.2544, piece.cropZoom, 3);
            Assert.Equal(0.45, piece.cropU, 2);   // u falls as the image follows the cursor right
            Assert.Equal(0.55, piece.cropV, 2);   // v rises on a downward drag
            // The room's print shows that window of the image on 16:9 paper.
            var frame = Resources.FindObjectsOfTypeAll<PosterFrame>().Single(f => f && f.transform.parent && f.transform.parent.name == "Safehouse Studio");
            var model = frame.transform.Find("Model");
            var window = PosterCrop.From(piece).Window(2f);
            var uv = model.GetComponent<MeshFilter>().sharedMesh.uv;
            // The model's UV extents equal the crop window, so the print shows exactly that part
            // of the image.
            Assert.Equal(window.xMin, uv.Min(p => p.x), 4); Assert.Equal(window.xMax, uv.Max(p => p.x), 4);
            Assert.Equal(window.yMin, uv.Min(p => p.y), 4); Assert.Equal(window.yMax, uv.Max(p => p.y), 4);
            var size = model.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            Assert.Equal(16f / 9f, size.x / size.y, 3);
            // The texture keeps the source's 8 px width.
            Assert.Equal(8, model.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width);

            // Outside a room the button saves the crop beside the image.
            game.Run("goto 40 0 0");
            var saving = game.Run("press B", "click Search items", "type custom poster", "click ›", "click sunset", "click 1:1", "screen");
            Assert.Contains("| Save crop\n", saving);
            Assert.Contains("| Crop saved in catalog\n", game.Run("click Save crop", "screen"));
            var saved = JsonConvert.DeserializeObject<PosterCrop>(File.ReadAllText(Path.Combine(Posters(game), hash, "crop.json")));
            Assert.Equal(1, saved.format);

            // A new start reloads the poster with its saved crop: the 1:1 preview is square.
            var again = new Game(game.config);
            var found = again.Run("wait 2", "press B", "click Search items", "type custom poster", "click ›", "screen");
            // The imported poster adds one result to the 8 listed when nothing has been imported.
            Assert.Contains("Across all categories · 9\n", found);
            Assert.Contains("| sunset\n", found);
            // The backreference needs the preview's width and height to be equal, so it is square.
            Assert.Matches(@"\d+ \d+ (\d+) \1 \| <texture  8x4>", again.Run("click sunset", "screen"));
            Assert.Contains("Safe_Zone_Alpha/Safehouse Studio/sunset | True", again.Run("click Back", "press B", "objects"));
        }

        [Fact]
        public void ImportsAJpegAndRefusesFilesThatAreNotUsableImages()
        {
            var game = new Game();
            var folder = Directory.CreateTempSubdirectory("images").FullName;
            string Write(string name, byte[] bytes) { var p = Path.Combine(folder, name); File.WriteAllBytes(p, bytes); return p; }
            game.Run("wait 2", "press B", "click Search items", "type custom");
            // The note shown for every refused file.
            var refused = "| Choose a PNG or JPEG up to 32 MB, 8192 px per side and 16 MP.\n";
            // Bytes that are not an image, a PNG 9000 px wide against the 8192 px side limit, and
            // a path never written.
            foreach (var bad in new[] { Write("note.png", System.Text.Encoding.ASCII.GetBytes("not an image")),
                                        Write("wide.png", Png(9000, 1)), Path.Combine(folder, "missing.png") })
            {
                Assert.Contains(refused, game.Run(OpenImage(bad).Prepend("click 3:4 · Select image").ToArray()));
                // Back returns to the search with the count unchanged, so nothing was added.
                Assert.Contains("| Across all categories · 8\n", game.Run("click Back", "screen"));
            }
            Assert.False(Directory.Exists(Posters(game)));

            // Browse… is drawn on Windows only; its picker needs the Windows shell, so here it can
            // only fail, and the dialog asks for a pasted path.
            game.Run("click 3:4 · Select image");
            // BrowseImage is private, so it is invoked by reflection.
            typeof(Studio).GetMethod("BrowseImage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(game.studio, null);
            // frames lets the failure note be drawn before the screen is read.
            Assert.Contains("| Could not open the file picker. Paste the image path above.\n", game.Run("frames", "screen"));
            game.Run("click Back");

            var jpeg = Write("photo.jpg", Jpeg);
            var crop = game.Run(OpenImage(jpeg).Prepend("click 3:4 · Select image").ToArray());
            Assert.Contains("| photo\n", crop);
            Assert.Contains("| <texture  16x8>\n", crop);
            // The JPEG is stored byte for byte in its hash folder under the source's name.
            Assert.Equal(Jpeg, File.ReadAllBytes(Path.Combine(Posters(game), Hash(Jpeg), "photo.jpg")));
        }
    }
}
