// Stand-in for the game and its plug-in loader (host program): the console start. Reads the player's input as lines
// from a file (--script) or stdin and prints the plug-in's log and the stand-ins' [hud], [fx], [sound], [world] lines.
using System;
using System.IO;
using StandIn.Host;

HostSettings settings = HostSettings.From(args);
int at = Array.IndexOf(args, "--script");
using TextReader input = at >= 0 && at + 1 < args.Length ? File.OpenText(args[at + 1]) : Console.In;
GameHost host = new(settings);
host.Start();
for (string? line = input.ReadLine(); line != null; line = input.ReadLine())
{
    Console.WriteLine("> " + line);
    host.Run(line);
}
