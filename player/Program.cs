// The start: plays the Unity player's part. Registers the scenes, loads MenuScene and runs frames, reading one device
// command a line from a script file or standard input (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.StandIn;

namespace Player
{
    public static class Program
    {
        public const string FirstScene = "MenuScene";

        /// <summary>
        /// "--development" sets the flag, and any other argument is taken as the script path, so
        /// the last one wins. Without a script, commands come from standard input. The loop ends on
        /// end of input, a quit command or Runtime.QuitRequested, and the exit code is always 0.
        /// </summary>
        public static int Main(string[] args)
        {
            bool development = false;
            string script = null;
            foreach (string arg in args)
            {
                if (arg == "--development") development = true;
                else script = arg;
            }

            Start(development);
            // StreamReader throws if the script path does not exist, before any command runs.
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            string line;
            // QuitRequested is checked before each read, so a quit raised during a frame stops the
            // loop without consuming another line.
            while (!Runtime.QuitRequested && (line = input.ReadLine()) != null)
            {
                if (!Execute(line)) break;
            }
            Application.Quit();
            return 0;
        }

        /// <summary>Boots the player as the game's bootstrap does: services initialised, scenes registered, the first scene
        /// loaded and its first frame run.</summary>
        public static void Start(bool development)
        {
            // The flag is set before the first scene boots, so code in that scene's first frame
            // reads the chosen value.
            Debug.isDebugBuild = development;
            Unity.Services.Core.UnityServices.InitializeAsync();
            Scenes.Register();
            Runtime.Boot(FirstScene, typeof(GameManager).Assembly);
            Runtime.Step();
        }

        /// <summary>Runs one device command; false on quit.</summary>
        public static bool Execute(string line)
        {
            List<string> words = Split(line);
            // Blank lines and lines whose first word starts with # are skipped. They return true,
            // so the run continues.
            if (words.Count == 0 || words[0].StartsWith("#")) return true;
            string command = words[0].ToLowerInvariant();
            // rest rejoins the words with single spaces, which drops quotes and collapses spacing.
            // For example, `click "Save Slots"` gives rest "Save Slots", and `click a   b` gives
            // "a b".
            string rest = words.Count > 1 ? string.Join(" ", words.GetRange(1, words.Count - 1)) : null;
            switch (command)
            {
                case "show":
                    Device.Show();
                    break;
                case "click":
                    // Buttons 0 and 1 are the left and right mouse buttons as Unity numbers them.
                    if (rest != null) Device.Click(rest, 0);
                    break;
                case "rclick":
                    if (rest != null) Device.Click(rest, 1);
                    break;
                case "hover":
                    // Unlike click, hover passes rest even when it is null, so a bare `hover`
                    // reaches Device.Hover with null.
                    Device.Hover(rest);
                    break;
                case "drag":
                    if (words.Count == 3) Device.Drag(words[1], words[2]);
                    else Runtime.Output.WriteLine("drag needs FROM and TO (quote names with spaces)");
                    break;
                case "key":
                    if (rest != null) PressKeys(rest);
                    break;
                case "type":
                    // The text is cut from the raw line rather than from words, so quotes and
                    // inner spacing survive. For example, `type  "a  b"` queues `"a  b"`.
                    Type(line.TrimStart().Substring(4).TrimStart());
                    break;
                case "point":
                    // A malformed number makes the command do nothing. After a successful parse, a
                    // frame runs so the pointer move takes effect.
                    if (words.Count == 3 && TryParse(words[1], out float x) && TryParse(words[2], out float y))
                    {
                        Device.PointAtWorld(new Vector2(x, y));
                        Runtime.Step();
                    }
                    break;
                case "scroll":
                    if (rest != null && TryParse(rest, out float dy))
                    {
                        Device.Scroll(dy);
                        Runtime.Step();
                    }
                    break;
                case "wait":
                    if (rest != null && TryParse(rest, out float seconds)) Runtime.Wait(seconds);
                    break;
                case "quit":
                    return false;
                default:
                    Runtime.Output.WriteLine($"unknown command: {command}");
                    break;
            }
            // Any command can lead to a quit request during its frames, and returning false then
            // stops Main's loop.
            return !Runtime.QuitRequested;
        }

        /// <summary>
        /// Every name is parsed before any key goes down, so one unknown name presses nothing. The
        /// keys are held together for one frame and released in the next; for example,
        /// "leftcontrol+s" parses case-insensitively to LeftControl and S.
        /// </summary>
        private static void PressKeys(string keys)
        {
            var codes = new List<KeyCode>();
            foreach (string name in keys.Split('+'))
            {
                if (Enum.TryParse(name.Trim(), true, out KeyCode code)) codes.Add(code);
                else
                {
                    Runtime.Output.WriteLine($"unknown key: {name}");
                    return;
                }
            }
            foreach (KeyCode code in codes) Device.Press(code);
            Runtime.Step();
            foreach (KeyCode code in codes) Device.Release(code);
            Runtime.Step();
        }

        /// <summary>
        /// Each type command submits its text: the text is queued, then Return is pressed and
        /// released, with a frame after each step.
        /// </summary>
        private static void Type(string text)
        {
            Device.QueueText(text);
            Runtime.Step();
            Device.Press(KeyCode.Return);
            Runtime.Step();
            Device.Release(KeyCode.Return);
            Runtime.Step();
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse on any system locale, while "0,5" fails.
        /// </summary>
        private static bool TryParse(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// A quote toggles quoting and is not copied, so whitespace inside quotes stays in the
        /// word. The any flag lets an empty pair "" make an empty word; for example, `drag "Slot 1"
        /// ""` gives [drag, Slot 1, ""]. An unclosed quote runs to the end of the line.
        /// </summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any) words.Add(current.ToString());
            return words;
        }
    }
}
