// The start's console: standard input is the game's input. A KeyCode name presses that key for one frame;
// "lobby", "level [enemies]", "map", "leave", "kill", "click <text>", "wait <frames>" move the stand-in game; "quit" ends.
using System;
using System.Linq;
using UnityEngine;

namespace QualeTra.Host
{
    public static class Program
    {
        public static int Main()
        {
            HostGame game = HostGame.Start();
            Console.WriteLine("Host ready. Type: lobby | level [enemies] | map | leave | kill | click <text> | wait <frames> | <KeyCode> | quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!Type(game, line))
                {
                    return 0;
                }
            }

            return 0;
        }

        /// <summary>One line typed at the start; false when it is "quit".</summary>
        public static bool Type(HostGame game, string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                game.Frames(30);
                return true;
            }

            string command = words[0].ToLowerInvariant();
            string rest = words.Length > 1 ? words[1] : string.Empty;
            switch (command)
            {
                case "quit":
                    return false;
                case "lobby":
                    game.EnterLobby();
                    break;
                case "level":
                    game.EnterLevel(int.TryParse(rest, out int enemies) ? enemies : 3);
                    break;
                case "map":
                    game.ToggleMap();
                    break;
                case "leave":
                    game.LeaveLevel();
                    break;
                case "kill":
                    var enemy = game.Enemies.FirstOrDefault(e => e != null && e.Alive);
                    if (enemy == null)
                    {
                        Console.WriteLine("No living enemy.");
                    }
                    else
                    {
                        game.Kill(enemy);
                    }

                    break;
                case "click":
                    Console.WriteLine(game.Click(rest) ? $"Clicked '{rest}'." : $"No visible button shows '{rest}'.");
                    break;
                case "wait":
                    game.Frames(int.TryParse(rest, out int frames) ? frames : 60);
                    break;
                default:
                    if (Enum.TryParse(words[0], true, out KeyCode key))
                    {
                        game.Press(key);
                        game.Frames(5);
                    }
                    else
                    {
                        Console.WriteLine($"Unknown input '{line}'.");
                    }

                    break;
            }

            return true;
        }
    }
}
