// Stand-in for the Unity player (the host): loads the game's assemblies, boots the engine
// stand-in on the first scene, steps frames at 60 per second and feeds the game input from text
// commands, one per line, read from the file named as the argument or else from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        /// <summary>
        /// Each step advances time by exactly 1/60 s, so game time follows the number of commands,
        /// not the wall clock. The Unity player instead measures each real frame's duration.
        /// </summary>
        const float Frame = 1f / 60f;
        const string FirstScene = "MainMenu";

        public static int Main(string[] args)
        {
            // The game's assemblies are those built against the engine, beside the player.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                if (AppDomain.CurrentDomain.GetAssemblies().All(a => a.GetName().Name != name.Name))
                    Assembly.Load(name);
            }
            EngineHost.PersistentDataPath = Path.Combine(Environment.CurrentDirectory, "playerdata");
            EngineHost.Boot(FirstScene);
            Step(1);

            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while (!EngineHost.QuitRequested && (line = input.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                    continue;
                if (words[0] == "quit")
                    break;
                try
                {
                    Console.WriteLine(Run(words));
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("skipped '" + line.Trim() + "': " + e.Message);
                }
            }
            if (EngineHost.QuitRequested)
                Console.WriteLine("the game quit");
            return 0;
        }

        static string Run(string[] words)
        {
            switch (words[0])
            {
                case "frames":
                    int count = int.Parse(words[1], CultureInfo.InvariantCulture);
                    if (count < 0) throw new FormatException("The frame count cannot be negative.");
                    Step(count);
                    return "frame " + Time.frameCount;
                case "click":
                    EngineHost.Click(Rest(words));
                    Step(1);
                    return "clicked " + Rest(words);
                case "type":
                case "set":
                    EngineHost.SetValue(words[1], words.Length > 2 ? words[2] : "");
                    Step(1);
                    return words[1] + " = " + (words.Length > 2 ? words[2] : "");
                case "key":
                    EngineHost.SetKey(words[1], true);
                    Step(1);
                    EngineHost.SetKey(words[1], false);
                    Step(1);
                    return "key " + words[1];
                case "hold":
                case "release" when words[1] != "left" && words[1] != "right":
                    EngineHost.SetKey(words[1], words[0] == "hold");
                    Step(1);
                    return words[0] + " " + words[1];
                case "press":
                case "release":
                    EngineHost.SetMouseButton(words[1], words[0] == "press");
                    Step(1);
                    return words[0] + " " + words[1];
                case "mouse":
                    float x = float.Parse(words[1], CultureInfo.InvariantCulture);
                    float y = float.Parse(words[2], CultureInfo.InvariantCulture);
                    EngineHost.SetPointer(new Vector2(x, y));
                    Step(1);
                    return "mouse at " + x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture);
                case "scroll":
                    EngineHost.Scroll(float.Parse(words[1], CultureInfo.InvariantCulture));
                    Step(1);
                    return "scrolled " + words[1];
                case "show":
                    return string.Join(Environment.NewLine, EngineHost.Shown().Select(e => (e.name.Length > 0 ? e.name : "-") + ": " + e.text));
                case "objects":
                    string prefix = words.Length > 1 ? Rest(words) : "";
                    return string.Join(Environment.NewLine, UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                        .Where(t => t.name.StartsWith(prefix, StringComparison.Ordinal))
                        .Select(t => t.name + " " + t.position));
                case "camera":
                    Camera main = Camera.main;
                    return main == null ? "no main camera" : "camera at " + main.transform.position + " looking " + main.transform.forward;
                default:
                    throw new FormatException("Unknown command '" + words[0] + "'.");
            }
        }

        static string Rest(string[] words) => string.Join(" ", words.Skip(1));

        static void Step(int frames)
        {
            for (int i = 0; i < frames && !EngineHost.QuitRequested; i++)
                EngineHost.Step(Frame);
        }
    }
}
