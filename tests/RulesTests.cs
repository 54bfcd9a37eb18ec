/*
 * Tests the plug-in's rules that run without a game world: the per-room layout files with their
 * backup and refusal rules, piece checks, image size reading, catalog search and shelf visibility,
 * poster cropping, size and wheel steps, candle wick points, and the shared language switch. Each
 * store test gets its own temporary folder, so no test sees another's files. These tests and the
 * world tests touch static state such as the shared language owner and Harmony patches, so the
 * assembly attribute makes xUnit run every test one at a time.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Safehouse;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Safehouse.Tests
{
    // The plug-in's own rules that need no world.
    public class RulesTests
    {
        /// <summary>
        /// Builds a piece that passes Valid(): a fresh 32-digit hex id, qw 1 and size 1; the tests
        /// below show that a qw of 0 or 0.5 fails. Passing x gives a second piece different
        /// content.
        /// </summary>
        static Piece NewPiece(float x = 1) => new Piece
        {
            id = Guid.NewGuid().ToString("N"), item = "desk_lamp", x = x, qw = 1, size = 1, nativeSize = true
        };

        /// <summary>
        /// Every call makes a new, uniquely named folder under the system temp path, and nothing
        /// here deletes it.
        /// </summary>
        static string TempDir() => Directory.CreateTempSubdirectory("layouts").FullName;

        /// <summary>
        /// Change(room, old, new) adds when old is null, removes when new is null and otherwise
        /// replaces, then returns the stored layout.
        /// </summary>
        [Fact]
        public void LayoutStoreAddsChangesRemovesAndKeepsABackup()
        {
            var store = new LayoutStore(TempDir());
            var a = NewPiece(); var b = NewPiece(2);
            store.Change("room", null, a);
            store.Change("room", null, b);
            // The copy keeps a's id, which replacing requires (ids that differ are refused further
            // down).
            var moved = a.WithCollision(true);
            var layout = store.Change("room", a, moved);
            // Replacing keeps the count at two because the id is unchanged.
            Assert.Equal(2, layout.pieces.Count);
            // Loading reads from disk, so this shows the change was written and not only returned.
            Assert.True(store.Load("room").pieces.Find(p => p.id == a.id).solid);
            // The file before the last change is the backup.
            var file = store.Filename("room");
            // The .bak holds the layout as it was before this last write, so a is still not solid
            // there.
            Assert.False(JsonConvert.DeserializeObject<Layout>(File.ReadAllText(file + ".bak")).pieces.Find(p => p.id == a.id).solid);
            store.Change("room", b, null);
            Assert.Equal(new[] { a.id }, store.Load("room").pieces.ConvertAll(p => p.id));
            // A room that was never written loads as an empty layout instead of throwing.
            Assert.Empty(store.Load("other room").pieces);
            // The file name is 64 uppercase hex digits plus .json, so the room name never appears
            // in it.
            Assert.Matches("^[0-9A-F]{64}\\.json$", Path.GetFileName(file));
        }

        /// <summary>
        /// Old must equal the stored piece exactly. A conflict with what is stored raises
        /// IOException, and a malformed request raises ArgumentException.
        /// </summary>
        [Fact]
        public void LayoutStoreRefusesConflictsAndBadEdits()
        {
            var store = new LayoutStore(TempDir());
            var a = NewPiece();
            store.Change("room", null, a);
            Assert.Throws<IOException>(() => store.Change("room", null, a));                  // id taken
            Assert.Throws<IOException>(() => store.Change("room", NewPiece(), null));         // not stored
            Assert.Throws<IOException>(() => store.Change("room", a.WithLight(true), null)); // stored piece differs
            Assert.Throws<ArgumentException>(() => store.Change("room", a, NewPiece()));      // ids differ
            // Both null is neither an add nor a remove.
            Assert.Throws<ArgumentException>(() => store.Change("room", null, null));
            var bad = NewPiece(); bad.qw = 0;
            Assert.Throws<ArgumentException>(() => store.Change("room", null, bad));
            // None of the refused calls wrote anything, so only a is stored.
            Assert.Single(store.Load("room").pieces);
        }

        [Fact]
        public void LayoutStoreFallsBackToTheBackupOrFails()
        {
            var store = new LayoutStore(TempDir());
            var a = NewPiece();
            store.Change("room", null, a);
            // The second write copies the file that holds only a to the .bak.
            store.Change("room", null, NewPiece(3));
            var file = store.Filename("room");
            File.WriteAllText(file, "{ not json");
            // The main file no longer parses, so Load falls back to the .bak, which holds only a.
            Assert.Equal(new[] { a.id }, store.Load("room").pieces.ConvertAll(p => p.id));
            File.Delete(file + ".bak");
            // With no backup the parse error reaches the caller; ThrowsAny also accepts types
            // derived from JsonException.
            Assert.ThrowsAny<JsonException>(() => store.Load("room"));
            // A file stored under another room's name is refused too.
            File.WriteAllText(file, JsonConvert.SerializeObject(Layout.Empty("elsewhere")));
            // The layout records its own room name, and Load refuses a file whose name does not
            // match.
            Assert.Throws<InvalidDataException>(() => store.Load("room"));
            // A newer format is refused even with a backup, and never overwritten.
            var newer = Layout.Empty("room"); newer.version = 2;
            File.WriteAllText(file, JsonConvert.SerializeObject(newer));
            File.WriteAllText(file + ".bak", JsonConvert.SerializeObject(Layout.Empty("room")));
            // A newer version is refused before the backup is tried.
            Assert.Throws<NotSupportedException>(() => store.Load("room"));
            Assert.Throws<NotSupportedException>(() => store.Change("room", null, NewPiece()));
            // The compact form with no space after the colon is Newtonsoft's default output, so
            // the file is still the one written above.
            Assert.Contains("\"version\":2", File.ReadAllText(file));
        }

        [Fact]
        public void PieceValidity()
        {
            Assert.True(NewPiece().Valid());
            // A tiltY of 1 is accepted, while each change in breaks, made alone, makes the piece
            // invalid.
            var tilted = NewPiece(); tilted.tiltY = 1; Assert.True(tilted.Valid());
            Action<Piece>[] breaks =
            {
                p => p.id = "not-a-guid", p => p.item = " ", p => p.qw = 0.5f, p => p.tiltX = 0.5f,
                p => p.x = float.NaN, p => p.y = 100000, p => p.turn = 361, p => p.size = 0,
                p => p.size = float.PositiveInfinity,
            };
            // Each break starts from a fresh piece, so only one field is wrong at a time.
            foreach (var change in breaks) { var p = NewPiece(); change(p); Assert.False(p.Valid()); }
        }

        /// <summary>
        /// Builds a 24-byte header. After 16 fixed leading bytes it writes width and height as
        /// big-endian 32-bit integers at offsets 16 and 20; for example, 640 gives 0, 0, 2, 128.
        /// </summary>
        static byte[] Png(int w, int h)
        {
            var b = new byte[24];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(b, 0);
            b[16] = (byte)(w >> 24); b[17] = (byte)(w >> 16); b[18] = (byte)(w >> 8); b[19] = (byte)w;
            b[20] = (byte)(h >> 24); b[21] = (byte)(h >> 16); b[22] = (byte)(h >> 8); b[23] = (byte)h;
            return b;
        }

        [Fact]
        public void ImageSizeReadsHeadersWithinTheLimits()
        {
            Assert.True(Catalog.ImageSize(Png(640, 480), out int w, out int h));
            Assert.Equal((640, 480), (w, h));
            // 4096 by 4096 passes, but a side of 8193 fails, and so does 8192 by 8192.
            Assert.True(Catalog.ImageSize(Png(4096, 4096), out _, out _));
            Assert.False(Catalog.ImageSize(Png(8193, 10), out _, out _));
            Assert.False(Catalog.ImageSize(Png(8192, 8192), out _, out _));
            // -1 puts 255 in all four width bytes.
            Assert.False(Catalog.ImageSize(Png(-1, 10), out _, out _));
            // [..20] keeps only the first 20 bytes, which cuts off the height.
            Assert.False(Catalog.ImageSize(Png(10, 10)[..20], out w, out h));
            // On failure both outputs are set to zero, even though w and h held 640 and 480
            // before.
            Assert.Equal((0, 0), (w, h));
            // JPEG: fill bytes, an APP0 segment, a standalone marker, then the frame header.
            byte[] jpeg = { 255, 216, 255, 255, 224, 0, 4, 1, 2, 255, 208, 255, 192, 0, 11, 8, 1, 44, 2, 128, 3, 1, 34, 0 };
            Assert.True(Catalog.ImageSize(jpeg, out w, out h));
            Assert.Equal((640, 300), (w, h));
            // A DHT segment (196) is not a frame header, and start of scan ends the walk.
            byte[] noFrame = { 255, 216, 255, 196, 0, 11, 8, 1, 44, 2, 128, 3, 1, 34, 0, 255, 218, 0, 2 };
            Assert.False(Catalog.ImageSize(noFrame, out _, out _));
        }

        [Fact]
        public void SearchMatchesEveryWordAcrossNamesAndShelves()
        {
            // Words match in any order and case, across the id and both names.
            Assert.True(Catalog.Matches("desk_lamp", "Настольная лампа", "Desk lamp", "LAMP desk"));
            // The query "елка" matches "Ёлка", so ё and е count as the same letter.
            Assert.True(Catalog.Matches("pine", "Ёлка", "Pine tree", "елка"));
            // A part of the id, "crate" from metal_crate, is enough.
            Assert.True(Catalog.Matches("metal_crate", "Ящик", "Box", "crate"));
            Assert.True(Catalog.Matches("candles", "Свечи", "Wax candles", "wick"));
            Assert.True(Catalog.Matches("image_ABC", "Плакат", "Poster", "custom poster"));
            // Every word must match, and "tree" matches nothing.
            Assert.False(Catalog.Matches("desk_lamp", "Настольная лампа", "Desk lamp", "lamp tree"));
            // A blank query matches everything.
            Assert.True(Catalog.Matches("desk_lamp", "", "", "  "));

            var lamp = new Decor("desk_lamp", "Лампа", "Desk lamp", Mount.Floor, Shelf.Electronics, sceneMesh: "Prop_DeskLamp_01") { template = new GameObject("lamp") };
            Assert.True(Catalog.Visible(lamp, Shelf.Electronics, ""));
            // With an empty query only the piece's own shelf shows it.
            Assert.False(Catalog.Visible(lamp, Shelf.Props, ""));
            // A matching query shows it on any shelf.
            Assert.True(Catalog.Visible(lamp, Shelf.Props, "lamp"));
            Assert.False(Catalog.Visible(lamp, Shelf.Props, "tree"));
            var unbound = new Decor("pine", "Ёлка", "Pine tree", Mount.Floor, Shelf.Winter, sceneObject: "ChristmasTree");
            // Without a template the decor stays hidden even on its own shelf.
            Assert.False(Catalog.Visible(unbound, Shelf.Winter, ""));
        }

        [Fact]
        public void PosterCropStaysInsideTheImage()
        {
            var crop = new PosterCrop { format = 1, zoom = 1, u = 0.9f, v = 0.1f };
            // u 0.9 is pulled down to 0.75, so the window spans 0.75 − 0.25 = 0.5 to 1. The window
            // covers the full height, so v has no effect and y is 0.
            crop.Normalize(2f);
            // A 2:1 image in 1:1 shows half its width, so u is kept within 0.25..0.75.
            Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), crop.Window(2f));
            crop = new PosterCrop { format = 99, zoom = float.NaN, u = 0.1f, v = 0.1f };
            // The unknown format falls back to 0 and the NaN zoom to 1, and at zoom 1 both centres
            // end up at 0.5.
            crop.Normalize(1.5f);
            Assert.Equal((0, 1f, 0.5f, 0.5f), (crop.format, crop.zoom, crop.u, crop.v));
            crop = new PosterCrop { format = 0, zoom = 40, u = float.NaN, v = 1 };
            crop.Normalize(1f);
            // A zoom of 40 is capped at 16.
            Assert.Equal(16f, crop.zoom);
            Assert.Equal(0.5f, crop.u);
            // A window 1/16 tall can be centred no closer than half its height to the edge, so v 1
            // becomes 1 − 0.03125 = 0.96875.
            Assert.Equal(1f - 0.5f / 16f, crop.v, 5);
        }

        [Fact]
        public void ResizeAndWheelSteps()
        {
            Assert.Equal(1.2544f, Controls.Resize(1, 2), 4);
            Assert.Equal(0.8929f, Controls.Resize(1, -1), 4);
            // Zero steps and infinite steps both leave the size as it was.
            Assert.Equal(3f, Controls.Resize(3, 0));
            Assert.Equal(2f, Controls.Resize(2, float.PositiveInfinity));
            Assert.Equal(1f, Controls.WheelSteps(120));
            Assert.Equal(-0.5f, Controls.WheelSteps(-60));
            // Small values such as 4 pass through unchanged.
            Assert.Equal(4f, Controls.WheelSteps(4));
            // A NaN wheel delta gives no steps.
            Assert.Equal(0f, Controls.WheelSteps(float.NaN));
        }

        [Fact]
        public void CandleWicksAreFoundOnFlatSpots()
        {
            const int side = 21;
            var heights = new float[side * side];
            // NaN marks a cell with no surface.
            for (int i = 0; i < heights.Length; i++) heights[i] = float.NaN;
            // One flat candle top of radius 4 cells around (10, 10).
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                    if ((x - 10) * (x - 10) + (y - 10) * (y - 10) <= 16) heights[y * side + x] = 0.2f;
            // The bounds span 0.21 on x and z around 0, and their top is 0.1 + 0.2 / 2 = 0.2, the
            // same height as the disc.
            var b = new Bounds(new Vector3(0, 0.1f, 0), new Vector3(0.21f, 0.2f, 0.21f));
            var wicks = CandleWicks.Locate(b, heights, side);
            Assert.Equal(3, wicks.Length);
            // The first wick sits at the centre of the disc, at its height.
            Assert.Equal(0f, wicks[0].x, 3);
            Assert.Equal(0.2f, wicks[0].y, 3);
            Assert.Equal(0f, wicks[0].z, 3);
            for (int i = 0; i < heights.Length; i++) heights[i] = float.NaN;
            // With no flat spot the three fallback points stand in.
            Assert.Equal(CandleWicks.Fallback(b), CandleWicks.Locate(b, heights, side));
        }

        [Fact]
        public void SharedLanguageFollowsTheGameUntilChosenAndKeepsTheChoice()
        {
            var dir = TempDir();
            string changed = null;
            // A plug-in left by an earlier world test would own the button.
            WKModUI.SharedLanguage.Disconnect(Studio.Id);
            WKModUI.SharedLanguage.Disconnect("unknown");
            WKModUI.SharedLanguage.Connect("a", s => changed = s, () => true, "russian", null, () => WKModUI.SharedLanguageConfig.Open(dir), null);
            // The game language "russian" becomes the code "ru".
            Assert.Equal("ru", WKModUI.SharedLanguage.Current);
            WKModUI.SharedLanguage.Automatic("a", "english");
            // Following the game, the language becomes "en", and the first plug-in's callback
            // receives it.
            Assert.Equal(("en", "en"), (WKModUI.SharedLanguage.Current, changed));
            WKModUI.SharedLanguage.Connect("b", null, () => true, "en", null, null, null);
            // The first plug-in to connect keeps the button.
            Assert.True(WKModUI.SharedLanguage.OwnsButton("a"));
            Assert.False(WKModUI.SharedLanguage.OwnsButton("b"));
            WKModUI.SharedLanguage.Toggle();
            // A toggle is a user's choice.
            Assert.Equal(("ru", "RU"), (WKModUI.SharedLanguage.Current, WKModUI.SharedLanguage.Label));
            WKModUI.SharedLanguage.Automatic("a", "english");
            // After a choice, the game's language is no longer followed.
            Assert.Equal("ru", WKModUI.SharedLanguage.Current);
            WKModUI.SharedLanguage.Disconnect("a"); WKModUI.SharedLanguage.Disconnect("b");
            WKModUI.SharedLanguageConfig.Open(Directory.CreateTempSubdirectory().FullName);
            // With everyone disconnected and an empty config folder there is no choice, so the
            // game's language is followed again.
            WKModUI.SharedLanguage.Automatic("a", "en");
            Assert.Equal("en", WKModUI.SharedLanguage.Current);
            WKModUI.SharedLanguageConfig.Open(dir);
            // Reopening the first folder brings back the stored choice "ru".
            Assert.Equal("ru", WKModUI.SharedLanguage.Current);
            // Leaves an empty config so later tests do not inherit "ru".
            WKModUI.SharedLanguageConfig.Open(Directory.CreateTempSubdirectory().FullName);
        }
    }
}
