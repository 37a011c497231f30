using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using CraftTodo;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules and error paths the jobs rest on, a group a part.</summary>
public class RuleTests : HostTest
{
    /// <summary>
    /// Builds a recipe made at one bench that yields one of the output from the given needs. It
    /// registers the recipe in GameBalance.Me.craftDefs, so a catalogue built or a to-do started
    /// afterwards includes it.
    /// </summary>
    static CraftDef Craft(string id, string bench, string output, params (string id, int n)[] needs)
    {
        // Each (id, n) pair becomes a NeedItemData with that count, and the collection initializer
        // adds the bench to craftsIn.
        var def = new CraftDef { id = id, craftsIn = { bench }, needItems = needs.Select(n => new NeedItemData(n.id, n.n)).ToList() };
        def.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = output, count = 1 });
        GameBalance.Me.craftDefs.Add(def);
        return def;
    }

    [Fact]
    public void VariantChoice_KeepsThePreferredWhileItLastsElseTakesTheMost()
    {
        // With no variants there is nothing to pick, so the result is -1 whatever the preferred
        // index and threshold.
        Assert.Equal(-1, VariantChoice.Pick(new int[0], -1, 5));
        // Preferred index 0 has 3, which meets the threshold of 3, so it stays chosen although
        // index 1 has 9.
        Assert.Equal(0, VariantChoice.Pick(new[] { 3, 9 }, 0, 3));
        // Preferred index 0 has only 2, under 3, so the pick falls to the largest count: index 1
        // with 9.
        Assert.Equal(1, VariantChoice.Pick(new[] { 2, 9 }, 0, 3));
        // Ties go to the preferred one, then to the earlier one.
        Assert.Equal(2, VariantChoice.Pick(new[] { 4, 1, 4 }, 2, 0));
        // With no preferred index (-1), the tie between the two 4s goes to the earlier one, index
        // 0.
        Assert.Equal(0, VariantChoice.Pick(new[] { 4, 1, 4 }, -1, 0));
    }

    [Fact]
    public void TodoState_KeepsEachSlotsToDoAndReadsItBack()
    {
        var file = Path.Combine(ConfigDir, "state.cfg");
        var todo = new TodoState(new ConfigFile(file, false));
        // Slot "one" gets a craft and target; AddDone then raises Done to 1, as the read-back
        // below shows.
        todo.SelectSlot("one", false);
        todo.Set("building:fence", 3);
        todo.AddDone();
        todo.ToggleCovered("iron_nails");
        todo.SetChoice("/plank#2", "plank_saw");
        todo.ToggleCollapsed("/plank/log");
        todo.SelectSlot("two", false);
        // A slot that has never had Set called holds no to-do.
        Assert.False(todo.Active);
        todo.Set("table", 2);

        // A new start reads both slots back from the file.
        todo = new TodoState(new ConfigFile(file, false));
        todo.SelectSlot("one", false);
        // The slot keeps its own craft, target and done count, untouched by slot "two".
        Assert.Equal(("building:fence", 3, 1), (todo.CraftId.Value, todo.Target.Value, todo.Done.Value));
        Assert.True(todo.IsCovered("iron_nails"));
        Assert.Equal("plank_saw", todo.GetChoice("/plank#2"));
        Assert.True(todo.IsCollapsed("/plank/log"));

        // A new to-do drops the old one's progress and marks.
        var version = todo.Version;
        todo.Set("table", 5);
        Assert.NotEqual(version, todo.Version);
        Assert.Equal(0, todo.Done.Value);
        Assert.False(todo.IsCovered("iron_nails"));
        Assert.Null(todo.GetChoice("/plank#2"));
        Assert.False(todo.IsCollapsed("/plank/log"));
    }

    [Fact]
    public void Catalogue_FindsRecipesForGroupsAndStarGroups()
    {
        // The game is started first; the flax recipe is then added before RecipeCatalog.Build, so
        // the catalogue includes it.
        Run("start", "frames 2");
        Craft("flax", "spinning_wheel", "fiber_flax", ("log", 1));
        var catalog = RecipeCatalog.Build();
        // The inventory is refreshed before any query, as the host's commands do.
        catalog.RefreshInventory(true);

        var amulet = catalog.Get("amulet");
        // amulet's first need is met only by the cut_gem recipe.
        Assert.Equal(new[] { "cut_gem" }, catalog.RecipesFor(amulet.Needs[0]).Select(r => r.Id));
        var fibre = catalog.Get("rope").Needs[0];
        // rope's first need is met only by the flax recipe, whose output is fiber_flax.
        Assert.Equal(new[] { "flax" }, catalog.RecipesFor(fibre).Select(r => r.Id));
    }

    [Fact]
    public void Tree_StopsAtRecipesOnTheBranchAndAtItsDepthAndTurnsChoicesBothWays()
    {
        // Two saved slots: s1 tracks 30 tables to show branch cutting, and s2 tracks one part1 to
        // show the depth limit.
        Saved("Todo.s1", "table", 30);
        Saved("Todo.s2", "part1", 1);
        // One frame lets the game load its definitions before the test adds more.
        Run("frames 1");
        // Logs from planks lead back to planks; a chain seven deep.
        Craft("log_from_plank", "sawmill", "log", ("plank", 1));
        // A third recipe for planks, so turning left and turning right end apart.
        Craft("plank_axe", "workbench", "plank", ("log", 3));
        // part1 to part7 each need the next part; part8 gets neither an ItemDef nor a recipe.
        for (var i = 1; i < 8; i++)
        {
            GameBalance.Me.itemDefs.Add(new ItemDef { id = "part" + i });
            Craft("part" + i, "anvil", "part" + i, ("part" + (i + 1), 1));
        }
        var tree = Run("start s1", "frames 2", "show");
        // The inner planks come from the sawmill; its logs have no recipe left that is not on the branch.
        Assert.Contains("\"Craft 9x at Sawmill (1/2)\"", tree);
        Assert.Contains("\"Missing 5\"", tree);
        // Below a log that came from planks, the log_from_plank recipe is already on the branch,
        // so the tree does not expand it again.
        Assert.DoesNotContain("Row /plank/log/plank/log/", tree);

        // Left from the first recipe wraps to the last, right from the last back to the first.
        Assert.Contains("(3/3)\"", Run("click Row /plank/Arrow@2", "show"));
        Assert.Contains("(1/3)\"", Run("click Row /plank/Arrow@3", "show"));

        var deep = Run("start s2", "frames 2", "show");
        // With part1 as the root, rows run from /part2 down to /part7, and part7's own need is
        // left out.
        Assert.Contains("Row /part2/part3/part4/part5/part6/part7 ", deep);
        Assert.DoesNotContain("/part8", deep);
    }

    [Fact]
    public void Tree_IsCutToFitTheScreenButNotBelowHalfOfIt()
    {
        // Restarts, writes a config with an optional [Panel] section, then gives the table 30
        // extra stone needs so its tree is taller than the screen.
        string Long(string place)
        {
            Restart();
            // The config is written before the first frame so that it is read at load.
            File.WriteAllText(ConfigFile, place + "[Todo]\nCraftId = table\nTarget = 1\n");
            Run("frames 1");
            var table = GameBalance.Me.GetDataOrNull<CraftDef>("table");
            for (var i = 0; i < 30; i++) table.needItems.Add(new NeedItemData("stone", 1));
            return Run("start", "frames 2", "show");
        }
        // From 216 down it may reach near the bottom: 1080 - 216 - 8.
        var height = int.Parse(System.Text.RegularExpressions.Regex.Match(Long(""), @"  Panel @\(\d+,216 240x(\d+)\)").Groups[1].Value);
        // The lower bound of 800 leaves room for the panel not to fill exactly up to the 856
        // limit.
        Assert.InRange(height, 800, 856);
        // Placed 700 down, it may still take half the screen, and moves up to fit.
        Assert.Matches(@"  Panel @\(100,54\d 240x5[34]\d\)", Long("[Panel]\nX = 100\nY = -700\n"));
    }

    [Fact]
    public void GameUi_BuildsFromPlainWidgetsWithoutTheGamesWindows()
    {
        Run("frames 1");
        // With the game's windows and item cell destroyed, GameUi finds no buttons, labels or
        // frame to copy, and must still build a working panel.
        UnityEngine.Object.DestroyImmediate(LazyUI.GetWindow<UICraftSelectionWindow>().gameObject);
        UnityEngine.Object.DestroyImmediate(LazyUI.GetWindow<UICraftWindow>().gameObject);
        UnityEngine.Object.DestroyImmediate(LazyUI.Get<UICraftItemCell>().gameObject);
        Assert.Contains("buttons=[] labels=[] frame= chrome=False", Run("start", "frames 2"));
        // The first Add opens the picker, amulet is chosen, and the second Add confirms it.
        Assert.Contains("Tracking craft 'amulet'", Run("click Add", "click amulet", "click Add"));
        var panel = Run("frames 2", "show");
        Assert.Contains("CloseButton", panel);
        Assert.Contains("Row /gem_ruby", panel);
    }

    [Fact]
    public void PadNav_MovesWithinTheRowToTheNearestColumnAndWraps()
    {
        Run("start", "frames 2");
        var ui = GameUi.Create();
        var host = ui.MakeHost("Nav", 1);
        // Places a 30x30 rect by its top-left corner, so a negative y means lower on the screen.
        PadTarget At(string key, float x, float y)
        {
            var rt = ui.NewRect(key, host);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(30f, 30f);
            rt.anchoredPosition = new Vector2(x, y);
            return new PadTarget { Key = key, Rect = rt };
        }
        // Two rows: a b c, then d below between a and b, e below c.
        var targets = new List<PadTarget> { At("a", 0, 0), At("b", 40, 0), At("c", 80, 0), At("d", 25, -40), At("e", 85, -40) };
        var nav = new PadNav(ui, host);
        nav.Focus(targets[0]);
        Assert.True(nav.Move(targets, Vector2Int.right));
        Assert.Equal("b", nav.Current.Key);
        // Going down from b at x 40, d at 25 lies nearer than e at 85.
        Assert.True(nav.Move(targets, Vector2Int.down));
        Assert.Equal("d", nav.Current.Key);
        // d and e share a row, so right from d reaches e.
        Assert.True(nav.Move(targets, Vector2Int.right));
        Assert.Equal("e", nav.Current.Key);
        // At a row's end: nothing further without wrapping; with it, the next in the list order.
        nav.Focus(targets[2]);
        // c ends its row, so without wrapping the move fails and focus stays on c.
        Assert.False(nav.Move(targets, Vector2Int.right));
        nav.WrapHorizontal = true;
        Assert.True(nav.Move(targets, Vector2Int.right));
        Assert.Equal("d", nav.Current.Key);
        // d is in the bottom row, so there is nothing below it.
        Assert.False(nav.Move(targets, Vector2Int.down));
    }

    [Fact]
    public void DragHandle_ClampKeepsTheRectOnItsParentInWholePixels()
    {
        Run("start", "frames 2");
        var ui = GameUi.Create();
        var host = ui.MakeHost("Drag", 1);
        var rt = ui.NewRect("r", host);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(300f, 200f);
        // Here the parent is 1920x1080: the x limit is 1920 - 300 = 1620 and the y limit is -(1080
        // - 200) = -880.
        Assert.Equal(new Vector2(1620f, -880f), DragHandle.Clamp(rt, new Vector2(5000f, -5000f)));
        // Positions above or left of the parent are pulled back to the top-left corner.
        Assert.Equal(new Vector2(0f, 0f), DragHandle.Clamp(rt, new Vector2(-20f, 30f)));
        // Results are rounded to whole pixels: 10.6 becomes 11 and -400.2 becomes -400.
        Assert.Equal(new Vector2(11f, -400f), DragHandle.Clamp(rt, new Vector2(10.6f, -400.2f)));
        rt.sizeDelta = new Vector2(3000f, 200f);
        // A rect wider than its parent is pinned to x 0.
        Assert.Equal(0f, DragHandle.Clamp(rt, new Vector2(50f, 0f)).x);
    }

    [Fact]
    public void DropSpots_AvoidWaterAndObstaclesKeepTheirSpacingAndRunOut()
    {
        Run("start", "frames 2");
        // Facing east, toward the pond; the rock lies west.
        var spots = new DropSpots(Vector3.zero, new Vector2(1f, 0f));
        var taken = new List<Vector3>();
        while (spots.TryTake(out var spot)) taken.Add(spot);
        Assert.True(spots.RanOut);
        // Once RanOut is set, later calls keep failing.
        Assert.False(spots.TryTake(out _));
        Assert.InRange(taken.Count, 10, 143);
        // Taking each spot as 0.45 wide on either side, every spot stays within x from -2 to 2.
        Assert.DoesNotContain(taken, s => s.x + 0.45f > 2f);
        Assert.DoesNotContain(taken, s => s.x - 0.45f < -2f);
        foreach (var a in taken)
            Assert.DoesNotContain(taken, b => a != b && Math.Abs(a.x - b.x) < 0.9f && Math.Abs(a.z - b.z) < 0.5f);
    }

    [Fact]
    public void Take_DropsAtMost100ItemsAClickAndTheRestOnTheNext()
    {
        Saved("Todo.s1", "table", 29);
        // A target of 29 tables needs 124 items in all; the first click stops at 100, all of them
        // planks.
        var first = Run("start s1", "frames 2", "store plank 200", "click Take from chests", "world");
        Assert.Contains("Dropped 100 of 124 items from storage on the ground for 'Table' (limit per click reached)", first);
        Assert.Contains("drop plank x100 at", first);
        var second = Run("click Take from chests", "world");
        Assert.Contains("Dropped 24 of 24 items from storage on the ground for 'Table'", second);
        // The second click takes the remaining 24: 14 more planks, 6 nails and others, but no
        // logs.
        Assert.Contains("drop plank x14 at", second);
        Assert.Contains("drop iron_nails x6 at", second);
        Assert.DoesNotContain("drop log", second);
    }

    [Fact]
    public void PadInput_MapsOnlyUnambiguousKeysFiresTheChordOnceAndDropsIdlePresses()
    {
        // PadInput caches its button mapping behind the private static flag "resolved". Clearing
        // it makes the next use map again from the current bindings. The finally block clears it
        // again so later tests start fresh.
        var resolved = AccessTools.Field(typeof(PadInput), "resolved");
        resolved.SetValue(null, false);
        try
        {
            Run("frames 1");
            // Select on both A and X: A is then no key's only button.
            LazyInput.GameBindings.gamepadBindings.Add(new GamepadBindingData { gameKey = GameKey.Select, gamepadButton = GamepadButton.X });
            // With Select also on X, A no longer maps to a single key, so it is left out and 15 of
            // 16 buttons are found.
            Assert.Contains("identify 15/16 buttons (not found: A)", Run("pad B"));
            LazyInput.GameBindings.gamepadBindings.RemoveAt(LazyInput.GameBindings.gamepadBindings.Count - 1);
            resolved.SetValue(null, false);

            // Held together, LB and RB fire once.
            var chord = Run("start", "frames 2", "padhold LB", "padhold RB", "frames 5");
            // Splitting on the message and subtracting one counts how often it appears.
            Assert.Equal(1, chord.Split("focus on the panel").Length - 1);
            Assert.DoesNotContain("focus left", chord);

            // A press captured, then a round while inactive: it never fires.
            PadInput.Capture(new List<GameKey> { GameKey.Select }, new List<GameKey>());
            PadInput.Enabled = false;
            // An empty round captured while disabled drops the pending Select press, so Poll finds
            // no A press.
            PadInput.Capture(new List<GameKey>(), new List<GameKey>());
            PadInput.Enabled = true;
            PadInput.Poll();
            Assert.False(PadInput.Down(Pad.A));

            // Up bound only to the d-pad's up, as DpadUp is: one press steps once.
            var up = LazyInput.GameBindings.gamepadBindings.Single(b => b.gameKey == GameKey.Up);
            up.gamepadButton = GamepadButton.DUp;
            resolved.SetValue(null, false);
            PadInput.Capture(new List<GameKey> { GameKey.DpadUp, GameKey.Up }, new List<GameKey>());
            up.gamepadButton = GamepadButton.LStickUp;
            PadInput.Poll();
            Assert.Equal(Vector2Int.up, PadInput.Steps.Single());
        }
        finally
        {
            PadInput.Enabled = true;
            resolved.SetValue(null, false);
        }
    }

    /// <summary>
    /// These dummy hook classes are never patched; Compat.InspectHook reads their attributes and
    /// members. Each one is out of step with the game in a single way: a missing method, a missing
    /// field for ___heldKeys, a parameter name that does not exist, and a transpiler.
    /// </summary>
    [HarmonyPatch(typeof(CraftComponent), "HandleOutputGone")]
    static class GoneTarget { static void Postfix() { } }

    [HarmonyPatch(typeof(LazyInput), "Update")]
    static class GoneField { static void Postfix(List<GameKey> ___heldKeys) { } }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.HandleOutput))]
    static class GoneParameter { static void Postfix(CraftElementBase element, object __instance) { } }

    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.HandleOutput))]
    static class Transpiled { static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) => instructions; }

    [Fact]
    public void Compat_ReportsWhatNoLongerFitsAndWarnsOfAMissingFieldOnce()
    {
        Run("frames 1");
        Assert.Equal("CraftComponent.HandleOutputGone: target method not found", Compat.InspectHook(typeof(GoneTarget)).Single());
        Assert.Equal("LazyInput.Update: field 'heldKeys' (injected as ___heldKeys) not found", Compat.InspectHook(typeof(GoneField)).Single());
        Assert.Equal("CraftComponent.HandleOutput: parameter 'element' no longer exists on the target", Compat.InspectHook(typeof(GoneParameter)).Single());
        // The real HandleOutputPatch still fits its target, and a transpiler injects no names that
        // could be missing, so neither gets a report.
        Assert.Empty(Compat.InspectHook(typeof(HandleOutputPatch)));
        Assert.Empty(Compat.InspectHook(typeof(Transpiled)));

        Compat.MissingField(typeof(CraftDef), "gone");
        // A second call for the same field adds no second warning, as the count below shows.
        Compat.MissingField(typeof(CraftDef), "gone");
        Assert.Equal(1, Host.Output.Split("Game field CraftDef.gone not found").Length - 1);
    }

    [Fact]
    public void Hooks_CompleteAnOvershoot()
    {
        // The saved to-do already has 2 of 2 done, so one more craft overshoots and completes it.
        Saved("Todo", "table", 2, done: 2);
        Assert.Contains("To-do 'table' complete", Run("craft table"));
        // Once complete, a further craft logs no progress.
        Assert.DoesNotContain("progress", Run("craft table"));
    }
}
