using System.Text.RegularExpressions;
using Host;
using UnityEngine;
using Xunit;

namespace Safehouse.Tests
{
    public class GameModelsTests
    {
        static int Coverage(Game game) => Regex.Matches(game.Log, "Placeable models: ").Count;

        [Fact]
        public void BindsAndDiscoversTheGamesModelsAndRebindsWhenLevelsChange()
        {
            var game = new Game();
            game.Run("wait 2");
            foreach (var bound in new[]
            {
                "pine | ChristmasTree", "desk_lamp | Prop_DeskLamp_01", "asset_l_desk | L_Desk",
                "candles | Rho_Candle_Beige_03", "arrow_left | Prop_Button_Arrow_Left",
                "asset_poster_64x64_staycalm | poster-64x64-staycalm", "asset_smallplantpot_02 | SmallPlantPot_02",
                "asset_l_smallbush | L_SmallBush", "milk | Item_Milk",
                // Discovered rows: an item, a weapon, a granted trinket, a badge-only trinket's plaque, a scene prop.
                "wk_item_item_canteen | Item_Canteen", "wk_weapon_item_crowbar | Item_Crowbar",
                "trinket_compass | Item_Trinket_Compass", "trinket_whistle | Whistle display",
                "wk_prop_prop_stool_01 | Prop_Stool_01",
            })
                Assert.Contains("[Info   :CustomSafeZone] " + bound + " | native size (m) ", game.Log);
            Assert.Matches(@"\] Placeable models: 25; 3D trinkets: 2; pending trinkets: moonrock, .*trinket_chalk, .*, trinket_whistle\n", game.Log);

            // Cards of bound rows show their portraits; rows with no model in the world are off the shelves.
            var shown = game.Run("press B", "click Weapons", "wait 1", "screen");
            Assert.Matches(@"<texture [^>]*224x128>\n\d+ \d+ 197 28 \| Crowbar\n", shown);
            shown = game.Run("click Trinkets", "wait 1", "screen");
            Assert.Matches(@"<texture [^>]*224x128>\n\d+ \d+ 197 28 \| Compass\n", shown);
            Assert.Contains("| Available models: 2\n", shown);
            shown = game.Run("click Decorations", "click Search items", "type radio", "screen");
            Assert.Contains("| Across all categories · 0\n", shown);
            // The panel's 20 s rebind finds nothing new, so the coverage line is not written again.
            game.Run("wait 21");
            Assert.Equal(1, Coverage(game));

            // The game loads a level with a new prop, then unloads it.
            var annex = new GameObject("Hall_Annex");
            annex.transform.position = new Vector3(-40, 0, 0);
            var level = annex.AddComponent<M_Level>();
            level.levelName = "Hall_Annex";
            World.Prop(annex, "Prop_Bench_02", 0, new Vector3(1.2f, 0.45f, 0.4f), new Color(0.2f, 0.3f, 0.6f));
            var info = new WorldLoader.LevelInfo { level = level };
            WorldLoader.instance.currentBranch.levelTracker.Add(info);
            game.Run("click Close", "wait 2");
            Assert.Contains("] wk_prop_prop_bench_02 | Prop_Bench_02 | native size (m) (1.200, 0.450, 0.400)\n", game.Log);
            Assert.Contains("] Placeable models: 26; 3D trinkets: 2;", game.Log);
            WorldLoader.instance.currentBranch.levelTracker.Remove(info);
            Object.Destroy(annex);
            game.Run("wait 2");
            Assert.Equal(2, Coverage(game));

            // Placing a discovered row puts a copy of its model in the room.
            game.Run("press B", "click Search items", "type bench", "wait 1", "click Bench 02", "aim 0 0 0", "press MouseLeft");
            Assert.Contains("Safe_Zone_Alpha/Safehouse Studio/Bench 02 | True | (0.00, 0.00, 0.00) | #334C99FF\n", game.Run("objects"));
        }
    }
}
