/*
 * Covers placing decorations with the catalog tool, editing them in the room and from the Placed
 * items tab, undo, and layouts kept per room across starts. Tests build a Game, often the lamp and
 * arrow from Furnished, run scripted input, and check the screen and object listings against the
 * room's layout JSON. Pieces and Piece read that JSON again after every step. One check reaches
 * the Studio's private views by reflection to call Placement's aim and allow checks directly.
 * Passing a Game's config folder to a new Game simulates the next start.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Safehouse.Tests
{
    // Placing, editing and undoing decorations, the placed-items tab and the layouts kept per room.
    public class PlacementTests
    {
        /// <summary>
        /// Leading text of an active placed object's line in the objects listing; the position
        /// follows it.
        /// </summary>
        const string Lamp = "Safe_Zone_Alpha/Safehouse Studio/Desk lamp | True | ";
        const string Arrow = "Safe_Zone_Alpha/Safehouse Studio/Left arrow button | True | ";

        // <config>/SafehouseStudio/local/<SHA-256 of the room key, upper-case hex>.json
        static string LayoutFile(Game game) => Path.Combine(game.config, "SafehouseStudio", "local",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("safe_zone_alpha"))) + ".json");

        /// <summary>
        /// The file is parsed fresh on each call, so it reflects the state the last Run left.
        /// </summary>
        static JArray Pieces(Game game) => (JArray)JObject.Parse(File.ReadAllText(LayoutFile(game)))["pieces"];

        /// <summary>
        /// Single throws when the item is missing or placed more than once.
        /// </summary>
        static JToken Piece(Game game, string item) => Pieces(game).Single(p => (string)p["item"] == item);

        // The desk lamp on the floor at (1, 0, 1) and the left arrow button on the wall at x = 5.
        static Game Furnished()
        {
            var game = new Game();
            // The arrow is aimed at x 4.99, just inside the wall at x 5.
            game.Run("wait 2", "press B", "click Props", "click Desk lamp", "aim 1 0 1", "press MouseLeft",
                "press B", "click Electronics", "click Left arrow button", "aim 4.99 1.5 0", "press MouseLeft");
            return game;
        }

        // Clicks the nth (from 1) control showing exactly this text on the last screen.
        static void ClickNth(Game game, string text, int n)
        {
            // Screen lines read "x y w h | text", and matching the end after "| " keeps only
            // controls with exactly this text.
            var line = game.Run("screen").Split('\n').Where(l => l.EndsWith("| " + text)).ElementAt(n - 1);
            var r = line.Split('|')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // Example: "794 417 142 40 | K" is clicked at its centre, 865 437; invariant
            // formatting keeps a dot as the decimal separator in any culture.
            game.Run(FormattableString.Invariant($"clickat {r[0] + r[2] / 2} {r[1] + r[3] / 2}"));
        }

        [Fact]
        public void PlacesTurnsResizesAndLeavesDecorations()
        {
            var game = new Game();
            // The point 4.9 2.9 4.9 offers no clear surface, so the status asks for another aim.
            var shown = game.Run("wait 2", "press B", "click Props", "click Desk lamp", "aim 4.9 2.9 4.9", "screen");
            Assert.DoesNotContain("| Props\n", shown);                        // the panel closed
            Assert.Contains("| Desk lamp   ·   Floor   ·   0.25 m   ·   ×1   ·   Aim at a clear surface\n", shown);
            Assert.Contains("| Desk lamp   ·   Floor   ·   0.25 m   ·   ×1   ·   Ready to place\n", game.Run("aim 1 0 1", "screen"));
            // One E and one Shift+E turn 16°; one R moves to the X axis and two more return to
            // surface, so R cycles three axes.
            Assert.Contains("Q / E X · R axis", game.Run("press E", "hold LeftShift", "press E", "release LeftShift", "press R", "screen"));
            Assert.Contains("Q / E surface · R axis", game.Run("press R", "press R", "screen"));
            // Two Equals and one Minus leave one step up, and the wheel notches up and down
            // cancel, so the size is ×1.12.
            Assert.Contains("·   ×1.12   ·", game.Run("press Equals", "press Equals", "press Minus", "wheel 120", "wheel -120", "screen"));
            Assert.Contains("Alt+wheel inset 0.03 m", game.Run("hold LeftAlt", "wheel 120", "screen"));
            // The opposite notch brings the inset back to 0.00 m, and G marks the piece solid.
            Assert.Contains("G solid · Alt+wheel inset 0.00 m", game.Run("wheel -120", "release LeftAlt", "press G", "screen"));
            Assert.Contains("| Saved\n", game.Run("press MouseLeft", "screen"));
            Assert.Contains(Lamp + "(1.00, 0.00, 1.00)", game.Run("objects"));
            var lamp = Piece(game, "desk_lamp");
            Assert.Equal(0.0015f, (float)lamp["y"], 4);
            Assert.Equal(1f, (float)lamp["x"], 3); Assert.Equal(1f, (float)lamp["z"], 3);
            Assert.Equal(16f, (float)lamp["turn"]);                          // 15° and 1° with Shift
            // A 16° turn about Y gives a quaternion y of sin(16°/2) = sin(8°).
            Assert.Equal(MathF.Sin(8 * MathF.PI / 180), (float)lamp["qy"], 4);
            Assert.Equal(1.12f, (float)lamp["size"], 4);
            Assert.True((bool)lamp["solid"]);

            // Right mouse and Escape leave the tool without placing; a wall piece faces out of its wall.
            foreach (var leave in new[] { "press MouseRight", "press Escape", "press MouseLeft" })
                game.Run("press B", "click Electronics", "click Left arrow button", "aim 4.99 1.5 0", leave);
            var placed = game.Run("objects");
            Assert.Single(placed.Split('\n'), l => l.StartsWith(Arrow));
            var arrow = Piece(game, "arrow_left");
            Assert.Equal(2, Pieces(game).Count);
            // A qy of -sqrt(0.5) is a -90° turn about Y.
            Assert.Equal(-MathF.Sqrt(0.5f), (float)arrow["qy"], 4);            // forward -X, out of the x = 5 wall
            Assert.Equal(5f, (float)arrow["x"], 2);

            // Strict placement finds a pass-through desk's top under a tabletop piece and under a
            // winter piece, whose probes start 18 mm and 9 cm above it.
            game.Run("press B", "click Furniture", "click Station desk", "press G", "aim 2 0 2", "press MouseLeft", "press MouseRight", "aim 2 0.75 2");
            // views is private, so reflection reads it; the alpha room's view supplies the catalog
            // for the direct calls.
            var views = (System.Collections.IDictionary)typeof(Studio).GetField("views",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(game.studio);
            var view = views.Values.Cast<RoomView>().Single(v => v.key == "safe_zone_alpha");
            foreach (var item in new[] { "milk", "candles" })
            {
                var def = view.catalog.Get(item);
                // Aim must report a hit on the desk top for each item, returned in top.
                Assert.True(Placement.Aim(view, ENT_Player.playerObject.cam, null, out var top, def));
                var ghost = new UnityEngine.GameObject("ghost").transform;
                // A bare ghost transform 12 mm up the hit normal, turned for the item's mount,
                // must be allowed; the item name labels any failure.
                ghost.SetPositionAndRotation(top.point + top.normal * 0.012f, Placement.Rotation(def.mount, top.normal, 0));
                Assert.True(Placement.Allowed(view, top, def, ghost, null), item);
            }
        }

        [Fact]
        public void EditsPlacedDecorationsInTheRoom()
        {
            var game = Furnished();
            var id = (string)Piece(game, "desk_lamp")["id"];
            game.Run("press B", "click Edit a placed decoration", "aim 0 3 0");
            // With nothing aimed at, Delete only shows a prompt.
            Assert.Contains("| Aim at a placed decoration\n", game.Run("press Delete", "screen"));
            Assert.Contains("| Desk lamp\n", game.Run("aim 1 0.1 1", "screen"));
            // While held, the lamp's object is listed inactive (False) and follows the aim.
            Assert.Contains("Desk lamp | False | ", game.Run("press MouseLeft", "aim -1 0 2", "objects"));
            Assert.Contains(Lamp + "(-1.00, 0.00, 2.00)", game.Run("press MouseLeft", "objects"));
            var lamp = Piece(game, "desk_lamp");
            // Moving keeps the piece's id.
            Assert.Equal(id, (string)lamp["id"]);
            Assert.Equal(-1f, (float)lamp["x"], 3); Assert.Equal(2f, (float)lamp["z"], 3);

            // Still picking: G toggles the aimed piece's grip, Delete removes it.
            game.Run("aim 4.99 1.5 0", "press G");
            Assert.True((bool)Piece(game, "arrow_left")["solid"]);
            Assert.Contains("| Deleted Left arrow button   ·   Z to undo\n", game.Run("press Delete", "screen"));
            Assert.DoesNotContain("arrow_left", File.ReadAllText(LayoutFile(game)));
            // Delete while holding removes the held piece.
            Assert.Contains("| Deleted Desk lamp   ·   Z to undo\n", game.Run("aim -1 0.1 2", "press MouseLeft", "aim 2 0 2", "press Delete", "screen"));
            Assert.Empty(Pieces(game));
            // frames lets the deletions take effect before the listing.
            Assert.DoesNotContain("Safehouse Studio/", game.Run("frames", "objects"));
        }

        [Fact]
        public void PlacedItemsTabActsOnEachRow()
        {
            var game = Furnished();
            var shown = game.Run("press B", "click Placed items", "screen");
            // Each row gives a number and name, then rounded coordinates.
            foreach (var text in new[] { "1. Desk lamp", "X 1    Y 0    Z 1", "2. Left arrow button", "X 5    Y 1.5    Z 0.01" })
                Assert.Contains("| " + text + "\n", shown);
            // The second Pass-through button belongs to the arrow's row, so only the arrow turns
            // solid and its button then reads Solid.
            ClickNth(game, "Pass-through", 2);
            Assert.True((bool)Piece(game, "arrow_left")["solid"]);
            Assert.False((bool)Piece(game, "desk_lamp")["solid"]);
            Assert.Contains("| Solid\n", game.Run("screen"));
            // Move on the first row picks up the lamp to place it again.
            ClickNth(game, "Move", 1);
            Assert.Contains(Lamp + "(-2.00, 0.00, 2.00)", game.Run("aim -2 0 2", "press MouseLeft", "objects"));
            Assert.Equal(-2f, (float)Piece(game, "desk_lamp")["x"], 3);
            game.Run("press B", "click Placed items", "screen");
            // Deleting the second row leaves the lamp alone, still numbered 1.
            ClickNth(game, "Delete", 2);
            Assert.Equal(new[] { "desk_lamp" }, Pieces(game).Select(p => (string)p["item"]));
            var after = game.Run("screen", "objects");
            Assert.Contains("| 1. Desk lamp\n", after);
            Assert.DoesNotContain("2. Left arrow button", after);
            Assert.DoesNotContain(Arrow, after);
        }

        [Fact]
        public void UndoReversesTheLastEditOfTheRoom()
        {
            var game = Furnished();
            string file = LayoutFile(game);
            // A snapshot is taken after each step, so after undoing down to index i the file must
            // equal states[i].
            var states = new[] { File.ReadAllText(file) }.ToList();
            // A change (grip), a move and a delete, each undone in turn; then the two adds.
            game.Run("press B", "click Edit a placed decoration", "aim 4.99 1.5 0", "press G");
            states.Add(File.ReadAllText(file));
            game.Run("aim 1 0.1 1", "press MouseLeft", "aim -1 0 2", "press MouseLeft");
            states.Add(File.ReadAllText(file));
            game.Run("aim 4.99 1.5 0", "press Delete", "press Escape");
            Assert.DoesNotContain(Arrow, game.Run("objects"));
            // Undoes the delete, the move and the grip from newest: the first Z restores the state
            // after the move, and the last restores the furnished layout.
            for (int i = states.Count - 1; i >= 0; i--)
            {
                Assert.Contains("| Edit undone\n", game.Run("press Z", "screen"));
                Assert.Equal(states[i], File.ReadAllText(file));
            }
            var room = game.Run("objects");
            Assert.Contains(Lamp + "(1.00, 0.00, 1.00)", room);
            Assert.Contains(Arrow, room);
            // The panel's button undoes the adds; with nothing left, undo changes nothing.
            game.Run("press B", "click Undo last edit", "click Undo last edit");
            Assert.Empty(Pieces(game));
            // Once the history is empty, extra Z presses leave the file unchanged.
            game.Run("press Escape", "press Z", "press Z");
            Assert.Empty(Pieces(game));
            Assert.DoesNotContain("Safehouse Studio/", game.Run("objects"));
        }

        [Fact]
        public void LayoutsAreKeptForTheNextStart()
        {
            var first = Furnished();
            string file = LayoutFile(first);
            // Saving keeps the previous file as .bak, so after the arrow's add it holds the lamp
            // only.
            Assert.True(File.Exists(file + ".bak"));                          // the layout before the arrow
            var again = new Game(first.config);
            var room = again.Run("wait 2", "objects");
            Assert.Contains(Lamp + "(1.00, 0.00, 1.00)", room);
            Assert.Contains(Arrow + "(5.00, 1.50, 0.01)", room);
            // The header counts the pieces placed in the room.
            Assert.Contains("| Safe Zone Alpha   /   2 placed\n", again.Run("press B", "screen"));

            // A corrupt file with a backup loads the backup.
            File.WriteAllText(file, "{ not json");
            // The corrupt file is replaced on load by its backup, which has only the lamp.
            room = new Game(first.config).Run("wait 2", "objects");
            Assert.Contains(Lamp, room);
            Assert.DoesNotContain(Arrow, room);

            // Without a backup the room gets no view and a note, and the file is left as it is.
            File.Delete(file + ".bak");
            var broken = new Game(first.config);
            var shown = broken.Run("wait 2", "objects", "screen");
            Assert.Contains("no decorations", shown);
            Assert.Contains("| Layout unavailable or not saved. See LogOutput.log.\n", shown);
            Assert.Equal("{ not json", File.ReadAllText(file));
            // The rooms listed after it still get theirs.
            Assert.Contains("| Safe Zone Beta   /   0 placed\n", broken.Run("goto 0 0 57", "press B", "screen"));
        }
    }
}
