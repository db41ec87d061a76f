// Stand-in for a person at the game: reads one command a line from standard input and plays it through Player.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ConsolePlayer
{
    public static class CommandLine
    {
        public const string Help =
            "commands: show [path] | type <path> <text> | click <path> [right|double] | key <KeyName> [seconds] | mouse <button> | " +
            "drag <path> <path|x,y> | scroll <path> <delta> | hover <path> | look <path> | goto <path> | wait <seconds> | quit";

        /// <summary>Spielt Befehle, bis quit, das Ende der Eingabe oder Application.Quit.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            output.WriteLine(Help);
            string line;
            while (!Engine.Quitting && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                try { output.Write(Execute(line)); }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    output.WriteLine("? " + e.Message);
                }
            }
            if (Engine.Quitting) output.WriteLine("(the game quit)");
        }

        private static string Arg(string[] parts, int index, string name) =>
            index < parts.Length ? parts[index] : throw new ArgumentException($"missing {name}; {Help}");

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Ein Befehl; gibt zurück, was der Spieler dazu sieht.</summary>
        public static string Execute(string line)
        {
            string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "show":
                    return Player.Show(parts.Length > 1 ? line.Substring(5).Trim() : null);
                case "type":
                    Player.Type(Arg(parts, 1, "path"), parts.Length > 2 ? parts[2] : string.Empty);
                    return string.Empty;
                case "click":
                    {
                        // "click <path> right" klickt mit der rechten Maustaste, "click <path> double" doppelt
                        string target = line.Substring(6).Trim();
                        var button = UnityEngine.EventSystems.PointerEventData.InputButton.Left;
                        int count = 1;
                        if (target.EndsWith(" right") && Player.Find(target) == null) { target = target[..^6]; button = UnityEngine.EventSystems.PointerEventData.InputButton.Right; }
                        else if (target.EndsWith(" double") && Player.Find(target) == null) { target = target[..^7]; count = 2; }
                        GameObject hit = Player.Click(target, button, count);
                        return hit is null ? "(nothing there to click)\n" : $"(clicked {Player.PathOf(hit)})\n";
                    }
                case "key":
                    {
                        string name = Arg(parts, 1, "key name");
                        name = name.Equals("Enter", StringComparison.OrdinalIgnoreCase) ? "Return" : name.Equals("Esc", StringComparison.OrdinalIgnoreCase) ? "Escape" : name;
                        if (!Enum.TryParse(name, true, out KeyCode key)) throw new ArgumentException($"unknown key '{name}'");
                        Player.Key(key, parts.Length > 2 ? Number(parts[2]) : 0f);
                        return string.Empty;
                    }
                case "mouse":
                    {
                        GameObject hit = Player.Mouse(parts.Length > 1 ? int.Parse(parts[1]) : 0);
                        return hit is null ? string.Empty : $"(clicked {Player.PathOf(hit)})\n";
                    }
                case "drag":
                    Player.Drag(Arg(parts, 1, "path"), Arg(parts, 2, "target path"));
                    return string.Empty;
                case "scroll":
                    Player.Scroll(Arg(parts, 1, "path"), Number(Arg(parts, 2, "delta")));
                    return string.Empty;
                case "hover":
                    Player.Hover(line.Substring(6).Trim());
                    return string.Empty;
                case "look":
                    return Player.Look(line.Substring(5).Trim()) ? string.Empty : "(could not turn the view there)\n";
                case "goto":
                    return Player.Goto(line.Substring(5).Trim()) ? string.Empty : "(stopped before reaching it)\n";
                case "wait":
                    Player.Wait(Number(Arg(parts, 1, "seconds")));
                    Player.Settle();
                    return string.Empty;
                default:
                    throw new ArgumentException($"unknown command '{parts[0]}'; {Help}");
            }
        }
    }
}
