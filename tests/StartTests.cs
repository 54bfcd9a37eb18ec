/*
 * Starts a game, presses the catalog key and checks the startup log lines, that exactly six
 * methods are patched under Studio.Id, and that the catalog's tabs and the current zone's header
 * are drawn.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Safehouse.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsPatchesTheGameAndOpensOnTheRoom()
        {
            var game = new Game();
            var shown = game.Run("wait 2", "press B", "screen");
            Assert.Contains("[Info   :CustomSafeZone] CustomSafeZone 0.11.0, WK The Core; catalog key B", game.Log);
            Assert.Matches(@"Placeable models: [1-9]\d*;", game.Log);
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Studio.Id)));
            foreach (var text in new[] { "CustomSafeZone", "Decorations", "Safe zones", "Controls", "Placed items", "Trinkets", "Safe Zone Alpha   /   0 placed" })
                Assert.Contains("| " + text + "\n", shown);
        }
    }
}
