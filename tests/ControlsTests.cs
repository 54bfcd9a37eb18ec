/*
 * Drives a running game through scripted input to rebind the catalog key on the Controls page,
 * then checks the drawn buttons, the capture prompts, the saved config file and a second start.
 * Each Run call takes commands and returns what its printing steps produce, so every assertion
 * reads the state that earlier calls left behind. The config folder carries the new binding into
 * the next Game.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Safehouse.Tests
{
    public class ControlsTests
    {
        /// <summary>
        /// Title and default key pairs in on-screen order: entry 2i is a row's title and entry 2i+1
        /// is its key, so i = 8 gives "Delete decoration" with Delete.
        /// </summary>
        static readonly string[] Bindings =
        {
            "Open catalog", "B", "Place / pick up", "LMB", "Cancel", "RMB", "Back / cancel", "Escape",
            "Turn left", "Q", "Turn right", "E", "Make smaller", "−", "Make larger", "=",
            "Delete decoration", "Delete", "Undo last edit", "Z", "Toggle collision and grip", "G",
            "Cycle rotation axis", "R",
        };

        [Fact]
        public void RebindsAKeyRefusesOneInUseKeepsItAndRestoresDefaults()
        {
            var game = new Game();
            var shown = game.Run("wait 2", "press B", "click Controls", "screen");
            // Two columns of six: titles at x 499 and 968, key buttons beside them, rows 50 px apart.
            for (int i = 0; i < 12; i++)
            {
                // Example: i = 8 falls in the right column, so x = 968, and 8 % 6 = 2 gives y =
                // 519; its key button is drawn at 1263 519.
                int x = i < 6 ? 499 : 968, y = new[] { 417, 468, 519, 569, 620, 670 }[i % 6];
                Assert.Contains($"{x} {y} 295 40 | {Bindings[2 * i]}\n", shown);
                Assert.Contains($"{x + 295} {y} 142 40 | {Bindings[2 * i + 1]}\n", shown);
            }

            // The click that opens capture is not taken as the new binding.
            shown = game.Run("click B", "screen");
            Assert.Contains("| Press a new key or mouse button\n", shown);
            Assert.Contains("794 417 142 40 | …\n", shown);
            // G is already bound to collision and grip, so the key is refused and capture stays
            // open.
            shown = game.Run("press G", "screen");
            Assert.Contains("| Key already in use\n", shown);
            Assert.Contains("| Press a new key or mouse button\n", shown);
            shown = game.Run("press K", "screen");
            Assert.Contains("794 417 142 40 | K\n", shown);
            Assert.Contains("| Choose a binding to change it\n", shown);
            var file = Path.Combine(game.config, Studio.Id + ".cfg");
            var lines = File.ReadAllLines(file);
            Assert.Contains("[Controls]", lines);
            // K is stored under Menu, while FreePlacement still holds G, which shows the refused
            // key changed nothing.
            Assert.Contains("Menu = K", lines);
            Assert.Contains("FreePlacement = G", lines);

            // The catalog now opens with K and no longer with B.
            Assert.DoesNotContain("| Close\n", game.Run("press Escape", "press B", "screen"));
            Assert.Contains("| Close\n", game.Run("press K", "screen"));

            // Kept for the next start; Restore defaults puts B back.
            var next = new Game(game.config);
            // A new Game over the same config folder reads its bindings from the saved file.
            shown = next.Run("wait 2", "press K", "click Controls", "screen");
            Assert.Contains("catalog key K\n", next.Log);
            Assert.Contains("794 417 142 40 | K\n", shown);
            shown = next.Run("click Restore defaults", "screen");
            Assert.Contains("794 417 142 40 | B\n", shown);
            Assert.Contains("Menu = B", File.ReadAllLines(file));
        }
    }
}
