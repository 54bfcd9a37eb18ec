/*
 * Drives the decoration panel end to end through the Game harness. Each Run call plays a list of
 * script commands (wait, frames, press, click and type, plus the screen and button probes) and
 * returns what they printed, in which every visible screen line reads as "| text" and a newline.
 * Between runs the tests read and set shared statics: the game manager, the current event system,
 * the host look vector, the console flag, the cursor and the Steam client. The console, lock and
 * Steam values a test changes are set back before it ends. Every test runs wait 2 before its first
 * press B.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Safehouse.Tests
{
    public class CatalogPanelTests
    {
        /// <summary>
        /// Counts literal occurrences of the text in a screen dump. Escaping keeps characters such
        /// as | from being read as pattern syntax, so "| Rendering…" counts placeholder lines.
        /// </summary>
        static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

        [Fact]
        public void BOpensThePanelWhichMasksTheGameAndEveryWayOutRestoresIt()
        {
            var game = new Game();
            game.Run("wait 2");
            var gm = CL_GameManager.gMan; var ui = EventSystem.current;
            // A nonzero host look tells masking apart from no input: it must read zero while the
            // panel is open and come back as (3, -2) after each close.
            InputManager.hostLook = new Vector2(3, -2);
            // With the panel open, Pause and Fire1 read not down, although the loop shows they
            // read down and pressed once it closes.
            var open = game.Run("press B", "button Pause", "button Fire1", "screen");
            Assert.Contains("Pause down=False", open);
            Assert.Contains("Fire1 down=False", open);
            Assert.Contains("| Decorations\n", open);
            Assert.Equal(Vector2.zero, InputManager.GetLookVector());
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None && gm.lockPlayerInput);
            Assert.False(ui.enabled);
            // The first press B closes the panel opened above. Every later way out first reopens
            // it with press B and checks that the Close button is shown.
            foreach (var close in new[] { "press B", "press Escape", "press MouseRight", "click ×", "click Close" })
            {
                if (close != "press B") Assert.Contains("| Close\n", game.Run("press B", "screen"));
                var after = game.Run(close, "screen", "button Pause", "button Fire1");
                // Equality with just the two button lines proves that the screen probe printed
                // nothing, so the panel is gone and both game buttons read through again.
                Assert.Equal("Pause down=True pressed=True\nFire1 down=True pressed=True\n", after);
                // Closing must undo what opening did: the cursor is hidden and locked again and
                // player input is unlocked. The close name serves as the failure message.
                Assert.False(Cursor.visible || Cursor.lockState != CursorLockMode.Locked || gm.lockPlayerInput, close);
                // The same event system instance must be enabled and current again, not a
                // replacement.
                Assert.True(ui.enabled && EventSystem.current == ui, close);
                Assert.Equal(new Vector2(3, -2), InputManager.GetLookVector());
            }
            // Neither with the console open nor with the player busy.
            CommandConsole.consoleVisible = true;
            // An empty result means press B opened nothing. Each blocker is set alone and cleared
            // right after, and the last run shows the panel opening once all are clear, so each
            // empty result comes from its own flag.
            Assert.Equal("", game.Run("press B", "screen"));
            CommandConsole.consoleVisible = false;
            gm.localPlayer.interactionLocked = true;
            Assert.Equal("", game.Run("press B", "screen"));
            gm.localPlayer.interactionLocked = false;
            // A lock already held blocks opening, even though the panel sets this same flag itself
            // while it is open.
            gm.lockPlayerInput = true;
            Assert.Equal("", game.Run("press B", "screen"));
            gm.lockPlayerInput = false;
            Assert.Contains("| Close\n", game.Run("press B", "screen"));
        }

        [Fact]
        public void ShelvesTrinketsPagesSearchAndPortraits()
        {
            var game = new Game();
            // A black model renders as blank as the background: its portrait fails.
            var arrow = Object.FindObjectsOfTypeAll<MeshRenderer>().First(r => r.name == "Prop_Button_Arrow_Left");
            arrow.sharedMaterial.color = Color.black;
            game.Run("wait 2", "press B");
            // Props holds ten rows: the click renders the first portrait, each frame one more.
            var props = game.Run("click Props", "screen");
            Assert.Equal((1, 7), (Count(props, "<texture  224x128>"), Count(props, "| Rendering…")));
            props = game.Run("frames 7", "screen");
            Assert.Equal((8, 0), (Count(props, "<texture  224x128>"), Count(props, "| Rendering…")));
            Assert.Contains("| 1 / 2\n", props);
            // The second page holds the remaining rows, among them the poster, and ‹ goes back to
            // the first.
            Assert.Contains("| Poster · staycalm\n", game.Run("click ›", "screen"));
            Assert.Contains("| 2 / 2\n", game.Run("screen"));
            Assert.Contains("| 1 / 2\n", game.Run("click ‹", "screen"));

            // Each shelf is paired with a row its screen must show. Storage has no models, so its
            // empty-shelf message is expected instead.
            var rows = new[] { ("Table setting", "Milk carton"), ("Props", "Desk lamp"), ("Furniture", "Station desk"), ("Plants", "Small pot 2"),
                ("Weapons", "Hammer"), ("Winter", "Holiday pine"), ("Storage", "No models in this section yet"), ("Electronics", "Left arrow button") };
            foreach (var (shelf, row) in rows)
                Assert.Contains("| " + row + "\n", game.Run("click " + shelf, "screen"));
            // Checked after Electronics, the shelf that holds the blackened arrow: its failed
            // portrait waits for a retry, and the log names both failed passes.
            Assert.Contains("| Retry pending\n", game.Run("screen"));
            Assert.Contains("Catalog preview arrow_left: Both catalog passes returned blank", game.Log);
            // Trinkets is not in the list above; it reports its model count, two, and lists the
            // carabiner.
            var trinkets = game.Run("click Trinkets", "screen");
            Assert.Contains("| Available models: 2\n", trinkets);
            Assert.Contains("| Carabiner\n", trinkets);

            // Search across every shelf; е finds ё ("Нарядная ёлка") as well as "стрелка".
            var found = game.Run("click [field Studio search]", "type елка", "screen");
            Assert.Contains("| Across all categories · 2\n", found);
            Assert.Contains("| Holiday pine\n", found);
            Assert.DoesNotContain("| Desk lamp\n", found);
            // Here × clears the search text, unlike the × that closes the panel in the first test.
            // The Search items placeholder returns and the cross-shelf header goes.
            var cleared = game.Run("click ×", "screen");
            Assert.Contains("| Search items\n", cleared);
            Assert.DoesNotContain("Across all categories", cleared);
            Assert.Contains("| No matches\n", game.Run("click [field Studio search]", "type qqq", "screen"));
            // The three \b steps erase qqq and then e is typed. That query matches 23 items across
            // all shelves, which fill three pages, and › moves to page 2 of 3.
            var many = game.Run("type \\b\\b\\be", "screen");
            Assert.Contains("| Across all categories · 23\n", many);
            Assert.Contains("| 2 / 3\n", game.Run("click ›", "screen"));
        }

        [Fact]
        public void LanguageToggleIsKeptAndAutomaticFollowsTheGame()
        {
            var game = new Game();
            // The toggle shows the language in use, so clicking EN switches to Russian. The choice
            // is written as Language = ru in the config folder, and a new Game on the same folder
            // opens in Russian.
            var shown = game.Run("wait 2", "press B", "click EN", "screen");
            Assert.Contains("| Украшения\n", shown);
            Assert.Contains("| Закрыть\n", shown);
            Assert.Equal("Language = ru", File.ReadAllText(Path.Combine(game.config, "WKModUI.Language.cfg")).Trim());
            Assert.Contains("| Украшения\n", new Game(game.config).Run("wait 2", "press B", "screen"));
            try
            {
                // A Russian game with no choice made gives Russian; a choice made beats it, and is kept.
                SteamClient.IsValid = true; SteamApps.GameLanguage = "russian";
                game = new Game();
                shown = game.Run("wait 2", "press B", "screen");
                Assert.Contains("| Украшения\n", shown);
                Assert.Contains("| RU\n", shown);
                Assert.Contains("| Decorations\n", game.Run("click RU", "screen"));
                Assert.Contains("| Decorations\n", new Game(game.config).Run("wait 2", "press B", "screen"));
            }
            finally { SteamClient.IsValid = false; SteamApps.GameLanguage = "english"; }
        }

        [Fact]
        public void CreatorButtonOpensTheChannel()
        {
            var game = new Game();
            // Clicking the creator button prints an OpenURL line and records the address in
            // Application.OpenedUrls. The list must hold that one channel address and nothing
            // else.
            var shown = game.Run("wait 2", "press B", "click Creator’s YouTube");
            Assert.Contains("OpenURL https://www.youtube.com/@decorcreator\n", shown);
            Assert.Equal(new[] { "https://www.youtube.com/@decorcreator" }, Application.OpenedUrls);
        }
    }
}
