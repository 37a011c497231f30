/*
 * Drives the craft to-do plug-in end to end through the host: Run feeds it the text commands a
 * player's actions turn into (start, frames, click, key, pad, drag, craft), and each test matches
 * the returned text against log lines, dumps of the UI tree and the config file. Saved puts a
 * to-do in place before a run. Restart splits a test into phases, after which the placing and
 * save-slot tests find their earlier state again and the load test finds the hooks gone. Nearly
 * every run starts with "start" then "frames 2", because the lifecycle test shows the UI is only
 * built on those frames after a start.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Host;
using LazyBearTechnology;
using Xunit;

namespace Tests;

/// <summary>One test a job, through the host as the player would do it.</summary>
public class JobTests : HostTest
{
    /// <summary>
    /// Escape makes the part match literally, so dots and brackets in log text count as themselves;
    /// matches don't overlap, so Count("aaa", "aa") is 1.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void Load_InstallsTheHooksAndTakesThemOutAgain()
    {
        Saved("Todo", "plank", 2);
        var log = Host.Output;
        // Both counts must match exactly, so a single hook or game field that could not be found
        // changes this line and fails the test.
        Assert.Contains("4/4 hooks installed, 24/24 game fields found", log);
        Assert.Contains("all OK", log);
        Assert.Contains("Craft To-Do 0.8.4 loaded", log);
        Assert.DoesNotContain("[Warning", log);

        // The game's own craft method reaches the plug-in through its hook.
        Assert.Contains("To-do 'plank' progress: 1/2", Run("craft plank"));

        // The hook must be gone after Restart; GetPatchInfo gives null for a method that was never
        // patched, which the ?? turns into an empty list so both cases pass.
        Restart();
        var method = AccessTools.DeclaredMethod(typeof(CraftComponent), nameof(CraftComponent.HandleOutput));
        Assert.Empty(Harmony.GetPatchInfo(method)?.Postfixes ?? Enumerable.Empty<Patch>());
    }

    [Fact]
    public void Lifecycle_BuildsOnStartDropsOnMenuAndRebuilds()
    {
        // Frames alone build nothing; the templates only appear once "start" has run.
        Assert.DoesNotContain("UI templates", Run("frames 3"));
        Assert.Contains("UI templates", Run("start", "frames 2"));
        Assert.Contains("CraftTodo_Panel", Run("show"));
        // Going to the menu removes the panel, and a new start has to build it again.
        Assert.DoesNotContain("CraftTodo_Panel", Run("menu", "show"));
        Run("start", "frames 2");
        // A replaced canvas makes the UI build again without a new start.
        Assert.Contains("UI templates", Run("canvas", "frames 2"));
        Assert.Contains("CraftTodo_Panel", Run("show"));
        Assert.Contains("Language changed to en, rebuilding the UI", Run("lang de", "frames 2"));

        // A build that fails is logged once and not tried again until the next start.
        var crafts = GameBalance.Me.craftDefs;
        // With the craft list set to null, building the UI fails on every frame it is tried, so
        // ten frames show whether the failure is reported once or again each frame.
        GameBalance.Me.craftDefs = null;
        var failed = Run("start", "frames 10");
        Assert.Equal(1, Count(failed, "Building the craft to-do UI failed"));
        Assert.DoesNotContain("CraftTodo_Panel", Run("show"));
        // Putting the list back lets the next start build as usual, which the last check proves: a
        // failure blocks building only until the next start.
        GameBalance.Me.craftDefs = crafts;
        Assert.Contains("UI templates", Run("start", "frames 2"));
    }

    [Fact]
    public void Hotkey_TogglesThePanelButNotWhileThePickerIsOpen()
    {
        Run("start", "frames 2");
        // F8 is the toggle key by default; the config written below sets it to None.
        Assert.Contains("Panel hidden", Run("key F8"));
        Assert.DoesNotContain("CraftTodo_Panel", Run("show"));
        // Hidden, it stays hidden when the UI is built again.
        Assert.DoesNotContain("CraftTodo_Panel", Run("canvas", "frames 2", "show"));
        Assert.Contains("Panel shown", Run("key F8"));
        // With the picker open from clicking Add, F8 leaves the panel as it is.
        Assert.DoesNotContain("Panel hidden", Run("click Add", "key F8"));

        Restart();
        // The file is written after Restart and before start, so the run reads TogglePanel = None
        // and F8 does nothing.
        File.WriteAllText(ConfigFile, "[Hotkeys]\nTogglePanel = None\n");
        Assert.DoesNotContain("Panel hidden", Run("start", "frames 2", "key F8"));
    }

    [Fact]
    public void Cutscenes_HideThePanelAndCloseThePicker()
    {
        Run("start", "frames 2", "click Add");
        Assert.Contains("Cutscene started (letterbox), hiding the panel", Run("letterbox on"));
        // An empty result means the tree dump shows nothing at all during the cutscene, not even a
        // collapsed button.
        Assert.Equal("", Run("show"));
        Assert.Contains("Cutscene over", Run("letterbox off"));
        // The picker opened before the cutscene is closed, not only hidden: it stays gone after
        // the cutscene ends.
        Assert.DoesNotContain("CraftTodo_Picker", Run("show"));
        Assert.Contains("Cutscene started (cinematics scene)", Run("cutscene on"));
        Assert.Contains("Cutscene over", Run("cutscene off"));
    }

    [Fact]
    public void Catalogue_ListsWhatCanBeMadeAndSaysWhyTheRestIsNot()
    {
        // The diagnostics come once a process, so the host runs as a program of its own here, as the game does.
        var host = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Session).Assembly.Location}\" --config \"{ConfigDir}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true });
        host.StandardInput.Write("start\nframes 2\nclick Add\nshow\n");
        host.StandardInput.Close();
        var log = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // The seven excluded recipes are the seven reasons checked below, one each, and the single
        // collapsed duplicate is iron_nails_2, listed under iron_nails.
        Assert.Contains("10 recipes in 8 sections (1 buildings, 1 town buildings, 1 repairs/constructions), 1 identical duplicates collapsed, 7 excluded", log);
        foreach (var reason in new[] { "[hidden] x1: secret_table", "[blacklisted] x1: old_table", "[not unlocked yet] x1: golden_table",
                     "[one-time craft already done] x1: chair", "[utility craft (rem_*)] x1: rem_workbench",
                     "[building: limit reached (built already)] x1: building:statue", "[construction: its object is gone (done already)] x1: repair_well" })
            Assert.Contains("excluded " + reason, log);
        Assert.Contains("identical recipes collapsed 'Iron nails' @ Anvil: iron_nails [anvil], iron_nails_2 [anvil]", log);

        // Sections: crafts by bench name, then buildings, then town buildings; the diagnostics only once.
        Assert.Equal(1, Count(log, "diagnostics"));
        // Section headers are the Label lines indented by exactly 14 spaces in the tree dump; the
        // group takes the last quoted text on that line.
        var sections = Regex.Matches(log, "^ {14}Label .*\"(.*)\"$", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
        // The six craft sections come in alphabetical order by bench name, ahead of the buildings
        // and town buildings sections.
        Assert.Equal(new[] { "Anvil", "Broken bridge", "Gem table", "Sawmill", "Spinning wheel", "Workbench", "Buildings: Builder's desk", "Town buildings" }, sections);
    }

    [Fact]
    public void Picker_FiltersSelectsCountsAndTracks()
    {
        Run("start", "frames 2");
        // Ten recipes, the same number the catalogue log reports.
        Assert.Contains("Recipe picker opened with 10 recipes", Run("click Add", "frames 2"));
        // The filter waits for 0.2 s after the last key.
        Assert.Contains("cell iron_nails", Run("type rope", "show"));
        var filtered = Run("wait 0.3", "show");
        Assert.DoesNotContain("cell iron_nails", filtered);
        Assert.Contains("cell amulet", filtered);

        var details = Run("click amulet", "show");
        Assert.Contains("\"Amulet\"", details);
        Assert.Matches("cell gem_ruby x1 owned 1", details);
        // The count stays between 1 and 999; a held + repeats.
        Assert.Contains("\"1\"", Run("press -", "release -", "show"));
        // Holding + for 90 s of host time repeats until the count stops at 999, its upper bound.
        Assert.Contains("\"999\"", Run("press +", "wait 90", "release +", "show"));
        Assert.Contains("Tracking craft 'amulet' (Amulet @ Gem table) x999", Run("click Add"));
        Assert.DoesNotContain("CraftTodo_Picker", Run("show"));

        // Enter takes the top result and tracks it; a double click tracks too; Escape closes.
        Assert.Contains("Tracking craft 'plank_saw'", Run("click CloseButton", "click Add", "frames 2", "type sawmill", "key Return", "key Return"));
        // Two clicks on the same cell count as a double click and track the recipe straight away.
        Assert.Contains("Tracking craft 'table'", Run("click CloseButton", "click Add", "click table", "click table", "frames 2"));
        Assert.DoesNotContain("CraftTodo_Picker", Run("click CloseButton", "click Add", "key Escape", "show"));
    }

    [Fact]
    public void PanelTree_ShowsNeedsStockAndRecipes()
    {
        Saved("Todo.s1", "table", 4);
        var tree = Run("start s1", "frames 2", "show");
        Assert.Contains("\"Made 0 of 4\"", tree);
        // Four tables need 16 planks, 4 each; 8 are owned.
        Assert.Contains("[cell plank x16 owned 8]", tree);
        Assert.Contains("\"Craft 4x at Workbench (1/2)\"", tree);
        Assert.Contains("\"2 of 8 carried\"", tree);
        Assert.Contains("Row /plank/log", tree);
        Assert.Contains("\"Craft 1x at Anvil\"", tree);

        // The choice turns to the sawmill's recipe, four planks a craft.
        var turned = Run("click Row /plank/Arrow@3", "show");
        // With 8 of the 16 planks owned, 8 are missing; at four a craft, the sawmill needs 2
        // crafts, and the choice now shows as 2 of 2.
        Assert.Contains("\"Craft 2x at Sawmill (2/2)\"", turned);
        // Covered, the need asks for nothing more; rolled up, its own needs go too.
        var covered = Run("cover plank", "show");
        Assert.Contains("\"Covered\"", covered);
        Assert.DoesNotContain("Row /plank/log", covered);
        // The plank row is rolled up with its own arrow here; the log row beneath it must still
        // not appear.
        Assert.DoesNotContain("Row /plank/log", Run("cover plank", "click Row /plank/Arrow", "show"));

        Restart();
        Saved("Todo.s2", "rope", 2);
        var group = Run("start s2", "frames 2", "show");
        Assert.Contains("\"Fibre\"", group);
        // For two ropes the fibre group needs 6, so 3 a rope; the hemp entry stands for the group
        // with the 5 owned.
        Assert.Contains("[cell fiber_hemp x6 owned 5]", group);
    }

    [Fact]
    public void TakeFromChests_DropsWhatIsMissingOnFreeGround()
    {
        Saved("Todo.s1", "table", 4);
        Run("start s1", "frames 2");
        // With the ground around the player full, a note says so and nothing leaves the chests.
        var stones = new List<Drop>();
        // Stones 0.3 apart on both axes from -2.7 to 2.7, 19 positions each, 361 in all; the bound
        // of 2.8 keeps the last step even if adding 0.3 each time drifts a little above 2.7.
        for (var x = -2.7f; x < 2.8f; x += 0.3f)
            for (var z = -2.7f; z < 2.8f; z += 0.3f)
                stones.Add(Drop.Spawn(new Item("stone", 1), new UnityEngine.Vector3(x, 0f, z)));
        var full = Run("click Take from chests");
        Assert.Contains("Dropped 0 of 13 items from storage on the ground for 'Table' (no free ground left around the player)", full);
        Assert.Contains("[notification] No free ground left around you", full);
        // DestroyImmediate takes the stones out at once, so the next take in this same test finds
        // free ground.
        foreach (var stone in stones) UnityEngine.Object.DestroyImmediate(stone.gameObject);

        var log = Run("click Take from chests", "world", "show");
        Assert.Contains("Dropped 13 of 13 items from storage on the ground for 'Table'", log);
        Assert.Contains("Chest by the house at (-1.5, 0, -2): log x9, stone", log);
        // One drop per chest and item, carrying all that chest gives.
        Assert.Contains("drop plank x6 at", log);
        Assert.Contains("drop iron_nails x6 at", log);
        Assert.Contains("\"6 on the ground\"", log);
        // What was dropped is at hand: the crafts stay as they were and nothing is left to take.
        Assert.Contains("\"Craft 4x at Workbench (1/2)\"", log);
        Assert.Contains("\"Craft 1x at Anvil\"", log);
        // With everything dropped within reach, there is nothing left to take, so the button goes
        // away.
        Assert.DoesNotContain("\"Take from chests\"", log);
    }

    [Fact]
    public void Counting_CraftsConveyorsAndBuildingsCountUntilDone()
    {
        Saved("Todo.s1", "table", 2);
        Saved("Todo.s2", "building:fence", 1);
        // Other crafts and buildings do not count.
        Assert.DoesNotContain("progress", Run("start s1", "frames 2", "craft plank", "craft chair", "build statue"));
        // A craft made by a conveyor counts like one by hand: the two crafts reach 1/2 and then
        // done.
        var crafts = Run("craft table", "craft table conveyor");
        Assert.Contains("To-do 'table' progress: 1/2", crafts);
        Assert.Contains("To-do 'table' complete", crafts);
        Assert.Contains("[notification] Craft to-do done: Table x2", crafts);
        Assert.Matches(@"\[Todo\.s1\][^\[]*CraftId = \n", File.ReadAllText(ConfigFile));

        // In slot s2 the to-do is the fence building, so a craft of the same name or another
        // building does not count.
        Assert.DoesNotContain("progress", Run("start s2", "frames 2", "build statue", "craft table"));
        Assert.Contains("[notification] Craft to-do done: Fence x1", Run("build fence"));
    }

    [Fact]
    public void Clear_TheCloseButtonEmptiesTheToDo()
    {
        Saved("Todo.s1", "table", 4);
        var cleared = Run("start s1", "frames 2", "click CloseButton");
        Assert.Contains("Craft to-do 'table' cleared", cleared);
        // The button is the game's own, copied; the game's window it came from is not touched.
        Assert.DoesNotContain("[game]", cleared);
        var panel = Run("frames 2", "show");
        Assert.DoesNotContain("Row /", panel);
        Assert.Contains("\"Add\"", panel);
    }

    [Fact]
    public void Placing_DragsDocksCollapsesAndIsKept()
    {
        // The default place: top right, 20% down.
        Assert.Contains("Panel @(1668,216 240x", Run("start", "frames 2", "show"));
        // The drag moves x by -500 to 1168 and y from 216 to 516, so a negative drag moves the
        // panel down in the dump's coordinates.
        Assert.Contains("Panel @(1168,516 240x", Run("drag Header -500 -300", "frames 2", "show"));
        // Near the right edge it docks there.
        Assert.Contains("Panel @(1680,516 240x", Run("drag Header 505 0", "frames 2", "show"));
        var rolled = Run("click Arrow", "frames 2", "show");
        Assert.DoesNotContain("  Panel", rolled);
        Assert.Matches(@"Collapsed @\(1753,516", rolled);
        // A drag of 900 would put y at 1416; the collapsed button stops at 1036, which keeps it on
        // the screen.
        Assert.Matches(@"Collapsed @\(1753,1036", Run("drag Collapsed 0 -900", "frames 2", "show"));
        Assert.Contains("Y = -100000", File.ReadAllText(ConfigFile));

        Restart();
        Assert.Matches(@"Collapsed @\(1753,1036", Run("start", "frames 2", "show"));
        var unrolled = Run("click Arrow", "frames 2", "show");
        // Unrolled at the bottom, the panel is moved up so that its 106 height ends at 1080: 974 +
        // 106.
        Assert.Matches(@"Panel @\(1680,974 240x106\)", unrolled);
    }

    [Fact]
    public void GamepadOnThePanel_MovesPressesCoversAndLeaves()
    {
        Saved("Todo.s1", "table", 4);
        Run("start s1", "frames 2");
        // While a game window is open, the panel refuses the gamepad focus.
        Assert.Contains("the panel can't take the focus, a game window is open", Run("window on", "pad LB+RB"));
        Assert.Contains("Gamepad: focus on the panel", Run("window off", "pad LB+RB", "frames 2"));
        var first = Run("show");
        Assert.Contains("PadFocus @(1687,315 202x48)", first);
        Assert.Contains("Collapse", first);

        // DDown moves the focus one row down, 47 units lower (315 to 362).
        Assert.Contains("PadFocus @(1687,362 202x48)", Run("pad DDown", "show"));
        Assert.Contains("\"Covered\"", Run("pad RB", "show"));
        // Right on a need with a choice turns its recipe.
        Assert.Contains("(2/2)", Run("pad DUp", "pad DRight", "show"));
        Assert.Contains("Dropped", Run("pad X"));
        Assert.Contains("Recipe picker opened", Run("pad Y"));
        Assert.Contains("focus left the panel", Run("pad B", "pad B"));
    }

    [Fact]
    public void GamepadInThePicker_MovesJumpsCountsAndAdds()
    {
        Run("start", "frames 2", "pad A", "click Add", "frames 3");
        var opened = Run("show");
        Assert.Contains("\"Iron nails\"", opened);
        Assert.Contains("PadFocus @(760,209 38x38)", opened);
        Assert.Contains("Section", opened);
        // Right at a row's end wraps to the next section's first result; RB jumps a section, LB back.
        Assert.Contains("\"Repair the bridge\"", Run("pad DRight", "show"));
        Assert.Contains("\"Cut a gem\"", Run("pad RB", "show"));
        Assert.Contains("\"Repair the bridge\"", Run("pad LB", "show"));
        // How many repeats land in 0.6 s of holding RT depends on timing, so any count from 4 to 9
        // passes.
        Assert.Matches("Label @.* \"[4-9]\"", Run("padhold RT", "wait 0.6", "padrelease RT", "show"));
        // A tracks the focused recipe with the count just raised.
        Assert.Matches(@"Tracking craft 'repair_bridge' \(Repair the bridge @ Broken bridge\) x[4-9]", Run("pad A"));
        Assert.DoesNotContain("CraftTodo_Picker", Run("click Add", "frames 2", "pad B", "show"));
    }

    [Fact]
    public void InputKept_NothingReachesTheGameWhileTheModHoldsIt()
    {
        Run("start", "frames 2");
        Assert.Contains("[game] player walks", Run("key W"));
        // While the picker is open, neither a key nor typed letters reach the game.
        Assert.DoesNotContain("[game] player walks", Run("click Add", "frames 3", "key W", "type wasd"));
        // Escape closes the picker, and gamepad focus on the panel keeps the game from getting
        // input too.
        Assert.DoesNotContain("[game] player walks", Run("key Escape", "pad LB+RB", "pad DDown", "pad DUp"));
        // B gives the focus back, and the game gets keys again.
        Assert.Contains("[game] player walks", Run("pad B", "frames 2", "key W"));
    }

    [Fact]
    public void SaveSlots_KeepTheirOwnToDo()
    {
        Run("start s1", "frames 2", "click Add", "click table", "click Add");
        Run("start s2", "frames 2", "click Add", "click amulet", "click Add");
        Assert.Contains("\"Table\"", Run("start s1", "frames 2", "show"));
        Assert.Contains("\"Amulet\"", Run("start s2", "frames 2", "show"));
        // A start without a slot sees neither slot's to-do.
        Assert.DoesNotContain("Row /", Run("start", "frames 2", "show"));
        // A new, never saved game in a used slot starts empty.
        Assert.DoesNotContain("Row /", Run("start s1 new", "frames 2", "show"));
        Restart();
        // After Restart, slot s2's to-do comes back from the config file.
        Assert.Contains("\"Amulet\"", Run("start s2", "frames 2", "show"));
    }

    [Fact]
    public void Texts_ComeFromTheTableAndRespectTheSilence()
    {
        Saved("Todo", "plank", 1);
        Assert.Contains("\"Craft to-do\"", Run("lang de", "start", "frames 2", "show"));
        // Silence keeps notifications from showing, yet the log line below is still written.
        Assert.DoesNotContain("[notification]", Run("silent on", "craft plank"));
        Assert.Contains("To-do 'plank' complete", Host.Output);
    }
}
