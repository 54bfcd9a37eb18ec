using System;
using System.IO;
using Host;

namespace Safehouse.Tests
{
    /// <summary>
    /// Starts the plug-in in the host's world, as `dotnet run --project host` does, and runs the
    /// host's commands; what they print and the plug-in's log are returned together.
    /// </summary>
    internal sealed class Game
    {
        internal readonly string config;
        internal readonly Studio studio;
        readonly StringWriter output = new StringWriter();
        readonly Commands commands;

        internal Game(string config = null)
        {
            this.config = config ?? Directory.CreateTempSubdirectory("studio").FullName;
            Console.SetOut(output);
            studio = World.Start(this.config);
            commands = new Commands(output);
        }

        internal string Run(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (var line in lines) commands.Run(line);
            return output.ToString().Substring(start);
        }

        internal string Log => output.ToString();
    }
}
