using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Xunit;

namespace Tests;

/// <summary>One test a job, through the host as the player would do it.</summary>
public class JobTests : HostTest
{
    [Fact]
    public void Load_InstallsTheHooksAndTakesThemOutAgain()
    {
        Saved("Todo", "plank", 2);
        var log = Host.Output;
        Assert.Contains("4/4 hooks installed, 24/24 game fields found", log);
        Assert.Contains("all OK", log);
        Assert.Contains("Craft To-Do 0.8.4 loaded", log);
        Assert.DoesNotContain("[Warning", log);

        // The game's own craft method reaches the plug-in through its hook.
        Assert.Contains("To-do 'plank' progress: 1/2", Run("craft plank"));

        Restart();
        var method = AccessTools.DeclaredMethod(typeof(CraftComponent), nameof(CraftComponent.HandleOutput));
        Assert.Empty(Harmony.GetPatchInfo(method)?.Postfixes ?? Enumerable.Empty<Patch>());
    }
}
