// Stand-in for Unity's player: boots the game, runs its frames, feeds the keyboard and gamepads from typed commands and prints what the screen shows.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityPlayer
{
    static class Program
    {
        /// <summary>
        /// Unlike Unity's player, which runs its frame loop by itself, this one calls Engine.Frame
        /// once after boot and after that only when a typed command calls it; an end of input or
        /// "quit" stops the loop.
        /// </summary>
        static void Main()
        {
            PlaceholderScenes.Register();
            Engine.Boot("MainMenu", typeof(MIBENIX.Core.QuickRaceConfig).Assembly);
            Engine.Frame();

            string line;
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "quit") break;
                try { Run(words, line.Substring(words[0].Length).Trim()); }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("error: " + line + ": " + (e is IndexOutOfRangeException ? "missing argument" : e.Message));
                }
            }
        }

        static void Run(string[] w, string rest)
        {
            switch (w[0])
            {
                case "press": Keys(w, true); Engine.Frame(); Keys(w, false); Engine.Frame(); break;
                case "hold": Keys(w, true); break;
                case "release": Keys(w, false); break;
                case "wait": Engine.Run(Number(w[1])); break;
                case "screen":
                    Console.WriteLine("--- screen ---");
                    foreach (var s in ScreenReader.Lines()) Console.WriteLine(s);
                    break;
                case "world":
                    Console.WriteLine("--- world ---");
                    foreach (var body in UnityEngine.Object.FindObjectsByType<Rigidbody>())
                    {
                        var p = body.position;
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}  ({1:0.0}, {2:0.0}, {3:0.0})  {4:0} km/h",
                            body.name, p.x, p.y, p.z, body.linearVelocity.magnitude * 3.6f));
                    }
                    break;
                case "click":
                case "hover": Pointer(w[0], rest); break;
                case "pad": Pad(w); break;
                default: Console.WriteLine("error: unknown command '" + w[0] + "'"); break;
            }
        }

        /// <summary>
        /// Key state here comes only from typed commands, where Unity's player reads the physical
        /// keyboard; each key named after the verb is set.
        /// </summary>
        static void Keys(string[] w, bool down)
        {
            if (w.Length < 2) throw new ArgumentException("name a key");
            foreach (var key in w.Skip(1)) Keyboard.current.Set(key, down);
        }

        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static void Pointer(string verb, string name)
        {
            var target = UnityEngine.Object.FindObjectsByType<RectTransform>().FirstOrDefault(t => t.name == name);
            if (target == null) { Console.WriteLine(verb + ": no active UI object named '" + name + "'"); return; }
            bool handled = verb == "click" ? EventSystem.Click(target.gameObject) : EventSystem.Hover(target.gameObject);
            if (!handled) Console.WriteLine(verb + ": nothing on '" + name + "' took it");
            Engine.Frame();
        }

        // pad add | pad N press|hold|release CONTROL | pad N stick STICK X Y   (N from 1, in the order added)
        static void Pad(string[] w)
        {
            if (w.Length >= 2 && w[1] == "add")
            {
                Gamepad.Add();
                Console.WriteLine("pad " + Gamepad.all.Count + " added");
                return;
            }
            int n = int.Parse(w[1], CultureInfo.InvariantCulture);
            if (n < 1 || n > Gamepad.all.Count) throw new ArgumentException("no pad " + n);
            var pad = Gamepad.all[n - 1];
            switch (w[2])
            {
                case "press": pad.Set(w[3], 1f); Engine.Frame(); pad.Set(w[3], 0f); Engine.Frame(); break;
                case "hold": pad.Set(w[3], 1f); break;
                case "release": pad.Set(w[3], 0f); break;
                case "stick": pad.SetStick(w[3], new Vector2(Number(w[4]), Number(w[5]))); break;
                default: throw new ArgumentException("unknown pad action '" + w[2] + "'");
            }
        }
    }
}
