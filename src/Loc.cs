using System;
using System.Collections.Generic;
using LazyBearTechnology;

namespace CraftTodo;

/// <summary>
/// The mod's own strings, by key.
/// </summary>
internal enum Str
{
    TodoComplete,
    BuilderFallback,
    BuildingsOf,
    TownSiteFallback,
    TownBuildings,
    PickerTitle,
    SearchHint,
    NoRecipes,
    Add,
    PickRecipe,
    PickHint,
    Craftable,
    PadBack,
    PadSection,
    PadCount,
    PanelTitle,
    TakeFromChests,
    RibbonTitle,
    UnknownRecipe,
    ProgressMade,
    ProgressDone,
    InInventory,
    OnGround,
    Covered,
    Enough,
    Missing,
    CraftAt,
    NoRoomToDrop,
    PadTake,
    PadSelect,
    PadClear,
    PadCollapse,
    PadExpand,
    PadRecipe,
    Uncover,
    Cover,
}

/// <summary>
/// Text for the mod's strings in the game's language. English also serves every language that has
/// no table of its own.
/// </summary>
internal static class Loc
{
    const string Fallback = "en";

    static readonly Dictionary<Str, string> English = new()
    {
        [Str.TodoComplete] = "Craft to-do done: {0} x{1}",
        [Str.BuilderFallback] = "Builder's desk",
        [Str.BuildingsOf] = "Buildings: {0}",
        [Str.TownSiteFallback] = "Town site",
        [Str.TownBuildings] = "Town buildings",
        [Str.PickerTitle] = "Add to the craft to-do",
        [Str.SearchHint] = "Search recipes and ingredients",
        [Str.NoRecipes] = "No recipe matches",
        [Str.Add] = "Add",
        [Str.PickRecipe] = "Pick a recipe",
        [Str.PickHint] = "Its needs show here",
        [Str.Craftable] = "craftable",
        [Str.PadBack] = "Back",
        [Str.PadSection] = "Section",
        [Str.PadCount] = "Count",
        [Str.PanelTitle] = "Craft to-do",
        [Str.TakeFromChests] = "Take from chests",
        [Str.RibbonTitle] = "To-do",
        [Str.UnknownRecipe] = "Unknown recipe",
        [Str.ProgressMade] = "Made {0} of {1}",
        [Str.ProgressDone] = "Done {0} of {1}",
        [Str.InInventory] = "{0} of {1} carried",
        [Str.OnGround] = "{0} on the ground",
        [Str.Covered] = "Covered",
        [Str.Enough] = "Enough",
        [Str.Missing] = "Missing {0}",
        [Str.CraftAt] = "Craft {0}x at {1}",
        [Str.NoRoomToDrop] = "No free ground left around you",
        [Str.PadTake] = "Take",
        [Str.PadSelect] = "Select",
        [Str.PadClear] = "Clear",
        [Str.PadCollapse] = "Collapse",
        [Str.PadExpand] = "Expand",
        [Str.PadRecipe] = "Recipe",
        [Str.Uncover] = "Uncover",
        [Str.Cover] = "Cover",
    };

    static readonly Dictionary<string, Dictionary<Str, string>> Tables = new() { [Fallback] = English };

    /// <summary>
    /// The game's language when the mod has a table for it, else English.
    /// </summary>
    public static string CurrentLang => LLBase.CurrentLang != null && Tables.ContainsKey(LLBase.CurrentLang)
        ? LLBase.CurrentLang : Fallback;

    public static string T(Str key, params object[] args)
    {
        if (!Tables[CurrentLang].TryGetValue(key, out var text) && !English.TryGetValue(key, out text))
        {
            // A string with no text at all shows its key rather than nothing.
            text = key.ToString();
        }
        return args == null || args.Length == 0 ? text : string.Format(text, args);
    }

    /// <summary>
    /// Warns once for each string a table has no text for.
    /// </summary>
    public static void Validate(Action<string> warn)
    {
        foreach (var table in Tables)
        {
            foreach (Str key in Enum.GetValues(typeof(Str)))
            {
                if (!table.Value.ContainsKey(key)) warn($"No '{table.Key}' text for {key}");
            }
        }
    }
}
