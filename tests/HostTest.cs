using System;
using System.IO;
using Host;
using Xunit;

// The plug-in and the stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A host session on a config folder of its own, started on first use.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string ConfigDir = Directory.CreateTempSubdirectory("crafttodo").FullName;
    Session session;

    protected Session Host => session ??= new Session(ConfigDir);

    protected string ConfigFile => Path.Combine(ConfigDir, CraftTodo.Plugin.Guid + ".cfg");

    protected string Run(params string[] lines) => Host.Run(lines);

    /// <summary>Leaves the game; the next use starts the host again on the same config folder.</summary>
    protected void Restart()
    {
        session?.Dispose();
        session = null;
    }

    /// <summary>A to-do left in the config file, as an earlier run of the plug-in saves it.</summary>
    protected void Saved(string section, string craftId, int target, int done = 0) =>
        File.AppendAllText(ConfigFile, $"[{section}]\nCraftId = {craftId}\nTarget = {target}\nDone = {done}\n");

    public void Dispose()
    {
        Restart();
        Directory.Delete(ConfigDir, true);
    }
}
