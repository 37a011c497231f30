// The host stand-in's start: builds the world, loads the plug-in as BepInEx would, then runs the commands typed on
// standard input, one a line, printing the plug-in's log and what the game shows.
using System;
using Host;

string configDir = null;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--config") configDir = args[i + 1];
}

using var session = new Session(configDir, echo: true);
string line;
while ((line = Console.In.ReadLine()) != null)
{
    session.Run(line);
}
