// The host is a stand-in for the game and for BepInEx loading the plug-in: this file reads the player's commands.
using System;
using System.Globalization;
using System.IO;
using Safehouse;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// Runs the host's commands, one a line, against the world World.Start built; every command
    /// runs frames of the loop and writes what it prints to the given writer.
    /// </summary>
    public sealed class Commands
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        readonly TextWriter output;
        // The mouse in screen coordinates, top-left origin as IMGUI has them.
        Vector2 mouse;

        public Commands(TextWriter output)
        {
            this.output = output;
            MoveMouse(new Vector2(Screen.width / 2f, Screen.height / 2f));
        }

        /// <summary>Runs one command line; false after quit.</summary>
        public bool Run(string line)
        {
            line = line.TrimEnd('\r');
            var trimmed = line.TrimStart();
            int space = trimmed.IndexOf(' ');
            string verb = space < 0 ? trimmed : trimmed.Substring(0, space);
            string rest = space < 0 ? "" : trimmed.Substring(space + 1);
            var args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "": break;
                case "quit": return false;
                case "frames": Frames(args.Length > 0 ? int.Parse(args[0], Invariant) : 1); break;
                case "wait": Frames((int)Math.Round(float.Parse(args[0], Invariant) * 60)); break;
                case "press": Press(args[0]); break;
                case "hold": Set(args[0], true); Frame(); break;
                case "release": Set(args[0], false); Frame(); break;
                case "wheel": Wheel(float.Parse(args[0], Invariant)); break;
                case "click": Click(rest); break;
                case "clickat": ClickAt(new Vector2(Number(args[0]), Number(args[1]))); break;
                case "drag": Drag(new Vector2(Number(args[0]), Number(args[1])), new Vector2(Number(args[2]), Number(args[3]))); break;
                case "type": Type(rest); break;
                case "aim": Aim(Point(args)); break;
                case "goto": Goto(Point(args)); break;
                case "focus": Application.isFocused = args[0] == "on"; Frame(); break;
                case "button": Button(args[0]); break;
                case "screen": output.Write(GUIHost.Print()); break;
                case "objects": Objects(); break;
                // The game's "quit to the main menu".
                case "menu": SceneManager.LoadScene(World.Menu); Frame(); break;
                default: output.WriteLine("unknown command: " + verb); break;
            }
            return true;
        }

        static float Number(string s) => float.Parse(s, Invariant);
        static Vector3 Point(string[] a) => new Vector3(Number(a[0]), Number(a[1]), Number(a[2]));

        /// <summary>One frame; the game's buttons pressed this frame are over after it.</summary>
        static void Frame()
        {
            Loop.Frame();
            InputManager.hostPressed.Clear();
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Sets a key or mouse button of the Input System; false for an unknown name.</summary>
        bool Set(string name, bool down)
        {
            switch (name)
            {
                case "MouseLeft": InputHost.SetMouseButton(0, down); return true;
                case "MouseRight": InputHost.SetMouseButton(1, down); return true;
                case "MouseMiddle": InputHost.SetMouseButton(2, down); return true;
            }
            if (Enum.TryParse(name, true, out Key key) && key != Key.None) { InputHost.SetKey(key, down); return true; }
            output.WriteLine("unknown key: " + name);
            return false;
        }

        void Press(string name)
        {
            if (!Set(name, true)) return;
            Frame();
            Set(name, false);
            Frame();
        }

        void MoveMouse(Vector2 screen)
        {
            mouse = screen;
            // The Input System counts from the bottom-left corner.
            InputHost.SetMousePosition(new Vector2(screen.x, Screen.height - screen.y));
        }

        static void Queue(EventType type, Vector2 at, Vector2 delta = default)
        {
            GUIHost.Queue(new Event { type = type, mousePosition = at, button = 0, delta = delta });
        }

        void Wheel(float amount)
        {
            InputHost.SetScroll(new Vector2(0, amount));
            // IMGUI reports one notch up as delta y -1.
            Queue(EventType.ScrollWheel, mouse, new Vector2(0, -amount / 120f));
            Frame();
        }

        /// <summary>Clicks the control showing text on the last screen: exact text first, else the first containing it.</summary>
        void Click(string text)
        {
            var found = GUIHost.Find(text);
            if (found == null) { output.WriteLine("not on screen: " + text); return; }
            ClickAt(found.Value.center);
        }

        void ClickAt(Vector2 at)
        {
            MoveMouse(at);
            Queue(EventType.MouseDown, at);
            Queue(EventType.MouseUp, at);
            InputHost.SetMouseButton(0, true);
            Frame();
            InputHost.SetMouseButton(0, false);
            Frame();
        }

        void Drag(Vector2 from, Vector2 to)
        {
            MoveMouse(from);
            Queue(EventType.MouseDown, from);
            InputHost.SetMouseButton(0, true);
            Frame();
            MoveMouse(to);
            Queue(EventType.MouseDrag, to, to - from);
            Frame();
            Queue(EventType.MouseUp, to);
            InputHost.SetMouseButton(0, false);
            Frame();
        }

        /// <summary>Types the text one character a frame; the two characters \b are one backspace.</summary>
        static void Type(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                var key = new Event { type = EventType.KeyDown };
                if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == 'b') { key.keyCode = KeyCode.Backspace; i++; }
                else key.character = text[i];
                GUIHost.Queue(key);
                Frame();
            }
        }

        static void Aim(Vector3 target)
        {
            var player = CL_GameManager.gMan ? CL_GameManager.gMan.localPlayer : null;
            if (player && player.cam)
            {
                // The body turns to the target's heading and the camera pitches the rest.
                var eye = player.cam.transform;
                var look = target - eye.position;
                player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0);
                eye.rotation = Quaternion.LookRotation(look);
            }
            Frame();
        }

        static void Goto(Vector3 feet)
        {
            var player = CL_GameManager.gMan ? CL_GameManager.gMan.localPlayer : null;
            if (player) player.transform.position = feet;
            Frame();
        }

        /// <summary>One frame with the game's button held and pressed, printing what GetButton gave the game.</summary>
        void Button(string name)
        {
            InputManager.hostDown.Add(name);
            InputManager.hostPressed.Add(name);
            World.Probe.button = name; World.Probe.result = null;
            Frame();
            InputManager.hostDown.Remove(name);
            var read = World.Probe.result;
            World.Probe.button = null;
            output.WriteLine(name + " down=" + (read != null && read.Down) + " pressed=" + (read != null && read.Pressed));
        }

        /// <summary>Each object under the current room's decorations, children after their parent: path, active, world position, first material colour.</summary>
        void Objects()
        {
            var room = Rooms.Current;
            var root = room ? room.transform.Find("Safehouse Studio") : null;
            if (!root) { output.WriteLine("no decorations"); return; }
            Objects(root);
        }

        void Objects(Transform parent)
        {
            foreach (Transform piece in parent)
            {
                var renderer = piece.GetComponentInChildren<Renderer>(true);
                var material = renderer ? renderer.sharedMaterial : null;
                var p = piece.position;
                output.WriteLine(string.Format(Invariant, "{0} | {1} | ({2:0.00}, {3:0.00}, {4:0.00}) | {5}",
                    Path(piece), piece.gameObject.activeSelf, Tidy(p.x), Tidy(p.y), Tidy(p.z),
                    material ? "#" + ColorUtility.ToHtmlStringRGBA(material.color) : "-"));
                Objects(piece);
            }
        }

        // Rounded to the printed cents, with no minus on a zero.
        static double Tidy(float v) => Math.Round(v, 2) + 0.0;

        static string Path(Transform t)
        {
            return t.parent ? Path(t.parent) + "/" + t.name : t.name;
        }
    }
}
