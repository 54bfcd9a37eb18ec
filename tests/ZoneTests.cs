/*
 * Plays a whole game through text commands and checks the player's position and heading, the
 * current level, the gamemode, the saved run file and the log. The screen dump shows each text
 * after "| ", and ClickRow expects the line right after a label to give its button's rectangle.
 * Two tests add temporary Harmony patches, one recording teleports and one keeping the game
 * loading, and remove them in finally so later tests, run one at a time, meet an unpatched game. A
 * new Game is created for each scenario.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Safehouse.Tests
{
    // The Safe zones tab: teleport to a loaded zone, visit a catalog zone as a workshop, resume the run.
    public class ZoneTests
    {
        static ENT_Player Player => CL_GameManager.gMan.localPlayer;
        static M_Level CurrentLevel => WorldLoader.instance.currentBranch.currentLevel.GetLevel();

        /// <summary>
        /// Allows 0.01 in total distance.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);

        /// <summary>The screen's texts in drawing order, joined by ';'.</summary>
        static string Texts(string screen) =>
            string.Join(";", screen.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Substring(l.IndexOf("| ") + 2)));

        /// <summary>Clicks the button of the Safe zones row whose label is given (drawn right after it).</summary>
        static void ClickRow(Game game, string label)
        {
            var lines = game.Run("screen").Split('\n');
            // If the line after the label reads "100 200 80 20", the click lands at 140, 210, the
            // centre of that rectangle. The label must be on screen.
            var f = lines[Array.FindIndex(lines, l => l.EndsWith("| " + label)) + 1].Split(' ').Select(float.Parse).Take(4).ToArray();
            game.Run($"clickat {f[0] + f[2] / 2} {f[1] + f[3] / 2}");
        }

        static void OpenZones(Game game) => game.Run("press B", "click Safe zones");

        /// <summary>From (2,0,1) in Alpha facing -X, Save and visit on Gamma.</summary>
        static void VisitGamma(Game game)
        {
            // Aiming at x −10 on the same z makes the player face −X.
            game.Run("wait 2", "goto 2 0 1", "aim -10 1.6 1");
            OpenZones(game);
            ClickRow(game, "Safe Zone Gamma");
        }

        static readonly List<Vector3> teleports = new List<Vector3>();
        /// <summary>
        /// Harmony fills a postfix parameter by its name, so pos must match the name of Teleport's
        /// parameter.
        /// </summary>
        static void Teleported(Vector3 pos) => teleports.Add(pos);
        /// <summary>
        /// As a postfix on InitializeGlobals it sets loading again every time the game resets it.
        /// </summary>
        static void StillLoading() => CL_GameManager.loading = true;

        [Fact]
        public void TeleportLandsOnBetasFloorFacingAlongItsSpawn()
        {
            var game = new Game();
            game.Run("wait 2", "aim -10 1.6 -3");
            OpenZones(game);
            // Each zone is followed by its action: the loaded zones offer Teleport, and Gamma
            // offers Save and visit.
            Assert.Contains("Safe Zone Alpha;Teleport;Safe Zone Beta;Teleport;Safe Zone Gamma;Save and visit", Texts(game.Run("screen")));
            ClickRow(game, "Safe Zone Beta");
            var shown = game.Run("screen");
            Near(new Vector3(0, 0.08f, 57), Player.transform.position);
            // The player started facing −X and now faces along Beta's spawn, +Z.
            Assert.True(Player.transform.forward.z > 0.999f);
            Assert.Contains("Safehouse landing | Safe_Zone_Beta | floor landing (0.00, 0.08, 57.00) | yaw 0", game.Log);
            Assert.Contains("| Teleported to safe zone\n", shown);
            // The catalog closes after the teleport.
            Assert.DoesNotContain("| Safe zones\n", shown);
            Assert.Equal("Safe_Zone_Beta", CurrentLevel.name);
            Assert.Contains("| Safe Zone Beta   /   0 placed\n", game.Run("press B", "screen"));
        }

        [Fact]
        public void TeleportWithoutClearFloorKeepsThePlayerAndASpawnWithoutHeadingKeepsHis()
        {
            var game = new Game();
            game.Run("wait 2", "aim -10 1.6 -3");
            var beta = WorldLoader.instance.currentBranch.levelTracker[1].GetLevel();
            var floor = beta.transform.Find("Floor").gameObject;
            floor.SetActive(false);
            OpenZones(game);
            ClickRow(game, "Safe Zone Beta");
            Assert.Contains("| Could not find a clear, supported floor\n", game.Run("screen"));
            Assert.Contains("Safehouse arrival refused | Safe_Zone_Beta | no clear supported floor", game.Log);
            // A refused arrival leaves the player where he stood.
            Near(new Vector3(0, 0, -3), Player.transform.position);
            Assert.Equal("Safe_Zone_Alpha", CurrentLevel.name);

            // A spawn looking straight down gives no heading: the player keeps his own (-X).
            floor.SetActive(true);
            beta.spawnPosition.rotation = Quaternion.Euler(90, 0, 0);
            // The catalog stays open after a refusal, so the row is clicked again without
            // reopening it.
            ClickRow(game, "Safe Zone Beta");
            Near(new Vector3(0, 0.08f, 57), Player.transform.position);
            Assert.True(Player.transform.forward.x < -0.999f);
        }

        [Fact]
        public void SaveAndVisitOpensTheCatalogInGammaAsACalmWorkshop()
        {
            var game = new Game();
            var spy = new Harmony("zone-tests-spy");
            spy.Patch(AccessTools.Method(typeof(ENT_Player), "Teleport"), postfix: new HarmonyMethod(typeof(ZoneTests), nameof(Teleported)));
            var before = SceneManager.GetActiveScene().handle;
            // The patch is removed even if the visit fails.
            try { teleports.Clear(); VisitGamma(game); } finally { spy.UnpatchAll("zone-tests-spy"); }

            var session = JObject.Parse(File.ReadAllText(Path.Combine(game.config, "Saves", "gm_standard.json")));
            Assert.Equal("Safe_Zone_Alpha", (string)session["level"]);
            // The run file keeps the level and the spot where Save and visit was clicked.
            Assert.Equal(new[] { 2f, 0f, 1f }, session["position"].ToObject<float[]>());
            var mode = CL_GameManager.gamemode;
            Assert.Equal("GM_Level_Tester", mode.name);
            // The workshop mode is a copy, not the shared asset, so the asset itself is left
            // unchanged.
            Assert.NotSame(CL_AssetManager.GetGamemodeAsset("GM_Level_Tester", ""), mode);
            Assert.Equal(M_Gamemode.GameType.CALM, mode.modeType);
            Assert.Equal(new[] { "safe_zone_gamma", "MX_Level_Null" }, mode.playlistLevelAssets.Select(a => a.id));
            Assert.Equal("Game-Main", SceneManager.GetActiveScene().name);
            // A new scene handle shows that the scene was reloaded, not kept.
            Assert.NotEqual(before, SceneManager.GetActiveScene().handle);
            // The game's spawn teleport (to the spawn's own point, y 0) became a floor landing.
            Near(new Vector3(0, 0.08f, -3), teleports[0]);
            Assert.Equal("Safe_Zone_Gamma", CurrentLevel.name);
            Near(new Vector3(0, 0.08f, -3), Player.transform.position);
            Assert.Contains("| Safe Zone Gamma   /   0 placed\n", game.Run("screen"));

            game.Run("click Milk carton", "aim 0 0 -1", "press MouseLeft");
            // Layouts are keyed by the lowercase asset id, not by the level's object name.
            var stored = new LayoutStore(Path.Combine(game.config, "SafehouseStudio", "local")).Load("safe_zone_gamma");
            Assert.Equal("milk", Assert.Single(stored.pieces).item);
        }

        [Fact]
        public void ResumeReturnsToTheSavedRunInItsMode()
        {
            var game = new Game();
            var standard = CL_GameManager.gamemode;
            VisitGamma(game);
            // The current mode's slot now differs: the return still reads the suspended run's file.
            CL_GameManager.hardmode = true;
            game.Run("click Safe zones");
            // The hardmode change must not hide the suspended run, which still appears as Current
            // run.
            Assert.Contains("Workshop safe zones;Current run;Resume;Safe Zone Gamma;Teleport;", Texts(game.Run("screen")));
            ClickRow(game, "Current run");
            // Resuming reloads the run, which takes a frame to finish.
            game.Run("wait 1");
            // The original mode object comes back, not a copy.
            Assert.Same(standard, CL_GameManager.gamemode);
            Assert.Equal("Safe_Zone_Alpha", CurrentLevel.name);
            Near(new Vector3(2, 0, 1), Player.transform.position);
            Assert.True(Player.transform.forward.x < -0.999f);
            Assert.Contains("| Safe Zone Alpha   /   0 placed\n", game.Run("press B", "screen"));
        }

        [Fact]
        public void TheMainMenuVisitsAWorkshopAndQuittingToItEndsTheWorkshop()
        {
            // From the menu: no run to save, Beta's workshop opens on its catalog.
            var game = new Game();
            game.Run("wait 2", "menu", "press B");
            Assert.Contains("Workshop safe zones;Safe Zone Alpha;Visit workshop;Safe Zone Beta;Visit workshop;Safe Zone Gamma;Visit workshop;", Texts(game.Run("screen")));
            ClickRow(game, "Safe Zone Beta");
            game.Run("wait 2");
            // No run was open, so no save folder is made.
            Assert.False(Directory.Exists(Path.Combine(game.config, "Saves")));
            Assert.Equal(M_Gamemode.GameType.CALM, CL_GameManager.gamemode.modeType);
            Assert.Equal("Safe_Zone_Beta", CurrentLevel.name);
            Assert.Contains("| Safe Zone Beta   /   0 placed\n", game.Run("screen"));
            game.Run("click Milk carton", "aim 0 0 -1", "press MouseLeft");
            var stored = new LayoutStore(Path.Combine(game.config, "SafehouseStudio", "local")).Load("safe_zone_beta");
            Assert.Equal("milk", Assert.Single(stored.pieces).item);

            // Quitting a run's workshop to the menu gives the run's mode back and drops the run.
            game = new Game();
            var standard = CL_GameManager.gamemode;
            VisitGamma(game);
            // Closing the open catalog on the way out drains the next frame.
            game.Run("wait 2", "menu", "wait 1", "press B");
            Assert.Same(standard, CL_GameManager.gamemode);
            var zones = Texts(game.Run("screen"));
            Assert.Contains("Workshop safe zones;Safe Zone Alpha;Visit workshop;", zones);
            // The dropped run is no longer offered.
            Assert.DoesNotContain("Current run", zones);
        }

        [Fact]
        public void AnArrivalWithoutLandingIsAbandonedAndTheRunResumed()
        {
            // No floor in Gamma: four failed landings.
            var game = new Game();
            var standard = CL_GameManager.gamemode;
            // Disabling the floor in the level asset means every load of Gamma lacks it.
            CL_AssetManager.GetLevelAsset("safe_zone_gamma", "").level.transform.Find("Floor").gameObject.SetActive(false);
            VisitGamma(game);
            game.Run("wait 2");
            // Splitting on the message gives one more piece than it has occurrences, so this
            // counts four refusals.
            Assert.Equal(4, game.Log.Split("Safehouse arrival refused | Safe_Zone_Gamma | no clear supported floor").Length - 1);
            Assert.Contains("No safe workshop arrival | safe_zone_gamma", game.Log);
            Assert.Same(standard, CL_GameManager.gamemode);
            Near(new Vector3(2, 0, 1), Player.transform.position);

            // A visit from the main menu returns to the menu instead.
            game.Run("menu", "press B");
            ClickRow(game, "Safe Zone Gamma");
            game.Run("wait 3");
            // Three pieces mean two abandonments: one from the run and one from the menu.
            Assert.Equal(3, game.Log.Split("No safe workshop arrival | safe_zone_gamma").Length);
            Assert.Equal(Host.World.Menu, SceneManager.GetActiveScene().name);
            Assert.Same(standard, CL_GameManager.gamemode);

            // No landing probed at all, as the workshop scene keeps loading: abandoned after 40 s.
            game = new Game();
            var hold = new Harmony("zone-tests-loading");
            hold.Patch(AccessTools.Method(typeof(CL_GameManager), "InitializeGlobals"), postfix: new HarmonyMethod(typeof(ZoneTests), nameof(StillLoading)));
            try
            {
                VisitGamma(game);
                // After 39 seconds the visit is still waiting.
                game.Run("wait 39");
                Assert.DoesNotContain("No safe workshop arrival", game.Log);
                // The extra 1.5 seconds pass the 40-second limit.
                game.Run("wait 1.5");
            }
            finally { hold.UnpatchAll("zone-tests-loading"); CL_GameManager.loading = false; }
            Assert.Contains("No safe workshop arrival | safe_zone_gamma", game.Log);
            Assert.DoesNotContain("Safehouse landing", game.Log);
            // This is a fresh Game, so the mode is checked by name rather than by object.
            Assert.Equal("GM_Standard", CL_GameManager.gamemode.name);
            Near(new Vector3(2, 0, 1), Player.transform.position);
        }
    }
}
