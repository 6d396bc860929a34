// The host's part: loads the plug-in as BepInEx does, enters the stand-in world and runs the game's
// frames from typed commands, one a line.
using BepInEx.Unity.IL2CPP;
using StandIn;
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

// Reads commands from standard input until it ends, splitting each line on spaces and choosing the
// command by its first word and its word count. Any line that fits no command, an empty one
// included, prints the usage line. The plug-in assembly is loaded before the world is entered.
const String Usage = "commands: lift <itemId> | drop | frames <n> [seconds] | key <KeyCode> | water on|off | status";

BasePlugin.LoadAll(Assembly.Load("LogCapacity"));
World.Enter();

String line;
while ((line = Console.ReadLine()) != null)
{
    String[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    String command = words.Length > 0 ? words[0] : "";
    if (command == "lift" && words.Length == 2 && Int32.TryParse(words[1], out Int32 itemId))
    {
        Console.WriteLine(World.Lift(itemId) ? "lifted" : "refused");
    }
    else if (command == "drop" && words.Length == 1)
    {
        World.Drop();
    }
    else if (command == "frames" && (words.Length == 2 || words.Length == 3) && Int32.TryParse(words[1], out Int32 count) && count >= 0)
    {
        // Frames last 0.1 seconds unless a third word is given, which is read in the invariant
        // culture, so "0.5" works in any locale; a bad value prints the usage and runs no frames.
        Single seconds = 0.1f;
        if (words.Length == 3 && !Single.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
        {
            Console.WriteLine(Usage);
            continue;
        }
        World.Frames(count, seconds);
    }
    else if (command == "key" && words.Length == 2 && Enum.TryParse(words[1], true, out KeyCode key) && Enum.IsDefined(key))
    {
        // Enum.TryParse ignores case and also accepts numbers, so "key 99" would parse; the
        // IsDefined check turns such undefined values away.
        World.Press(key);
    }
    else if (command == "water" && words.Length == 2 && (words[1] == "on" || words[1] == "off"))
    {
        World.Water(words[1] == "on");
    }
    else if (command == "status" && words.Length == 1)
    {
        Console.WriteLine(World.Status());
    }
    else
    {
        Console.WriteLine(Usage);
    }
}
