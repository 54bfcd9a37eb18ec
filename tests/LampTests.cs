/*
 * Checks lights on placed decorations: candles and a switch lens, toggled from the Placed items
 * tab or by clicking them in the room, and a Solid piece that becomes a handhold once the player
 * stands clear. Each test drives a fresh Game with scripted commands and compares the returned
 * screen and object listings. It also reads the room's saved layout JSON and inspects live Unity
 * objects: the lamp registration, the touch wave mesh and the player's grip.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Safehouse.Tests
{
    public class LampTests
    {
        // The room's saved layout file.
        static string Saved(Game game) =>
            File.ReadAllText(Directory.GetFiles(Path.Combine(game.config, "SafehouseStudio", "local"), "*.json").Single());

        /// <summary>
        /// Multiline lets ^ and $ in a pattern match at every listed line, not just at the ends of
        /// the text.
        /// </summary>
        static int Count(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.Multiline).Count;

        // Starts a game and places Wax candles on the floor 2 m ahead, leaving the tool and the panel.
        static Game WithCandles()
        {
            var game = new Game();
            game.Run("wait 2", "press B", "click Winter", "click Wax candles", "aim 0 0 -1", "press MouseLeft", "press MouseRight");
            return game;
        }

        [Fact]
        public void CandlesLightWithAFlamePerWickAndGoOut()
        {
            var game = WithCandles();
            var lit = game.Run("press B", "click Placed items", "click Light", "screen", "objects");
            Assert.Contains("| Candle lit\n", lit);
            Assert.Contains("| Extinguish\n", lit);
            Assert.Contains("\"lightOn\": true", Saved(game));
            Assert.Matches(@"Wax candles/Safehouse candle wick \| True \|", lit);
            // Three active wick flames sit under the one wick object, so the pattern must match
            // exactly three lines.
            Assert.Equal(3, Count(lit, @"/Safehouse candle wick/Wick flame \| True \|"));
            // The wick is the only CL_Lamp found, and it must be in the FX manager's lamp list for
            // the light to count.
            var lamp = UnityEngine.Object.FindObjectsOfTypeAll<CL_Lamp>().Single();
            Assert.Equal("Safehouse candle wick", lamp.name);
            Assert.Contains(lamp, FXManager.fxMan.lamps);

            var dark = game.Run("click Extinguish", "screen", "objects");
            Assert.Contains("| Candle out\n", dark);
            Assert.Contains("| Light\n", dark);
            Assert.Contains("\"lightOn\": false", Saved(game));
            Assert.Matches(@"Wax candles/Safehouse candle wick \| False \|", dark);
        }

        [Fact]
        public void SwitchLensTurnsGreenAndBackToRed()
        {
            var game = new Game();
            var placed = game.Run("wait 2", "press B", "click Electronics", "click Left arrow button", "aim 0 1.5 5",
                "press MouseLeft", "press MouseRight", "objects");
            // A freshly placed lens shows #FF291FFF; Set green switches it to #33F55CFF and saves
            // lightOn true, and Set red brings both back, so the saved flag follows the green
            // state.
            Assert.Matches(@"Left arrow button/Switch indicator \| True \| .* \| #FF291FFF", placed);

            var green = game.Run("press B", "click Placed items", "click Set green", "screen", "objects");
            Assert.Contains("| Green\n", green);
            Assert.Contains("| Set red\n", green);
            Assert.Matches(@"Switch indicator \| True \| .* \| #33F55CFF", green);
            Assert.Contains("\"lightOn\": true", Saved(game));

            var red = game.Run("click Set red", "screen", "objects");
            Assert.Contains("| Red\n", red);
            Assert.Matches(@"Switch indicator \| True \| .* \| #FF291FFF", red);
            Assert.Contains("\"lightOn\": false", Saved(game));
        }

        [Fact]
        public void AimedClickInTheRoomTogglesWithOutlineWaveAndMaskedHand()
        {
            var game = WithCandles();
            // Aiming 0.1 m up the candle from close by shows its switch outline.
            Assert.Contains("Wax candles/Model/Switch outline | True", game.Run("aim 0 0.1 -1", "objects"));

            // hold keeps the left button down, so the Fire1 and Throw1 queries report their state
            // during the click.
            var clicked = game.Run("hold MouseLeft", "objects", "button Fire1", "button Throw1");
            Assert.Matches(@"Wax candles/Safehouse candle wick \| True \|", clicked);
            Assert.Contains("\"lightOn\": true", Saved(game));
            // The wave lies on the candle's front face (z -1.03), where the aim ray struck it.
            var wave = UnityEngine.Object.FindObjectsOfTypeAll<TouchWave>().Single();
            var mesh = wave.GetComponent<MeshFilter>().sharedMesh;
            Assert.NotEmpty(mesh.triangles);
            // Every vertex used by the wave's triangles must lie within the narrow z band around
            // the face, so the whole wave is flat on the candle.
            foreach (int i in mesh.triangles) Assert.InRange(wave.transform.TransformPoint(mesh.vertices[i]).z, -1.035f, -1.029f);
            // Fire1 went down with the click and stays masked until the button is up; Throw1 did not.
            Assert.Contains("Fire1 down=False pressed=False", clicked);
            Assert.Contains("Throw1 down=True pressed=True", clicked);
            Assert.Contains("Fire1 down=True pressed=True", game.Run("release MouseLeft", "button Fire1"));

            // From 3.8 m away nothing is outlined and a click changes nothing.
            var far = game.Run("goto 0 0 -4.5", "aim 0 0.1 -1", "press MouseLeft", "objects");
            Assert.DoesNotContain("Switch outline", far);
            Assert.Matches(@"Wax candles/Safehouse candle wick \| True \|", far);
            Assert.Contains("\"lightOn\": true", Saved(game));
        }

        [Fact]
        public void SolidPieceBecomesGrippableOnceThePlayerStepsClear()
        {
            var game = new Game();
            game.Run("wait 2", "press B", "click Furniture", "click Station desk", "aim 0 0 -2.8", "press MouseLeft", "press MouseRight");
            // The desk stands where the player does, so switching it to Solid waits.
            var inside = game.Run("press B", "click Placed items", "click Pass-through", "screen", "objects");
            Assert.Contains("| Saved · Step clear to enable collision and grip\n", inside);
            Assert.Contains("Station desk/Decoration surfaces | False", inside);
            Assert.Contains("\"solid\": true", Saved(game));

            // Stepping to z -1 clears the desk, and its surfaces switch on with no further input.
            Assert.Contains("Station desk/Decoration surfaces | True", game.Run("press B", "goto 0 0 -1", "objects"));
            var hold = UnityEngine.Object.FindObjectsOfTypeAll<CL_Handhold>().Single();
            var player = ENT_Player.playerObject;
            Assert.Contains("Handhold", hold.GetComponent<ObjectTagger>().tags);
            Assert.True(hold.GetComponent<Collider>().enabled);
            // The bit for the handhold's layer must be set in the player's interact mask, or the
            // hand could not target it.
            Assert.NotEqual(0, player.interactMask.value & (1 << hold.gameObject.layer));

            // The hand grips the desk; undoing the Solid switch takes the copy away and the hand lets go.
            game.Run("aim 0 0.75 -2.6", "hold MouseLeft");
            Assert.True(hold.held);
            Assert.Same(hold, player.hands[0].holding);
            // Z undoes the Solid switch: the surfaces go off, the grip is released and solid false
            // is saved.
            var undone = game.Run("press Z", "screen", "objects");
            Assert.Contains("Station desk/Decoration surfaces | False", undone);
            Assert.False(hold.held);
            Assert.Null(player.hands[0].holding);
            Assert.Contains("\"solid\": false", Saved(game));
        }
    }
}
