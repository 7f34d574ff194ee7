// Starts the stand-in game with BetterSandbox and reads one action a line, from standard input
// or a file. Usage: dotnet run --project example -- [--cards A,B] [--maps X,Y] [--mods rwf,simulpicks,fancycardbar] [file]
using System;
using System.IO;
using System.Linq;

public static class Program
{
    public static int Main(string[] args)
    {
        string[] cards = { "Fireball", "Big Bullet", "Shield Charge", "Quick Reload", "Bouncy" };
        string[] maps = { "Forest_01", "Castle_Yard", "Sky_Bridge" };
        string[] mods = new string[0];
        TextReader input = Console.In;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--cards") cards = args[++i].Split(',').Select(s => s.Trim()).ToArray();
            else if (args[i] == "--maps") maps = args[++i].Split(',').Select(s => s.Trim()).ToArray();
            else if (args[i] == "--mods") mods = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries);
            else input = File.OpenText(args[i]);
        }
        Host.Boot(cards, maps, mods);
        string line;
        while ((line = input.ReadLine()) != null)
        {
            if (input != Console.In) Console.WriteLine("> " + line);
            string output = Host.Do(line);
            if (output.Length > 0) Console.WriteLine(output);
        }
        return 0;
    }
}
