// The host is a stand-in for the game and for BepInEx loading the plug-in: the console start.
using System;

namespace Host
{
    /// <summary>dotnet run --project host -- [--config DIR]: builds the world, loads the plug-in, runs standard input's commands.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = "config";
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--config") config = args[i + 1];
            World.Start(config);
            var commands = new Commands(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && commands.Run(line)) { }
            Console.Out.Flush();
            return 0;
        }
    }
}
