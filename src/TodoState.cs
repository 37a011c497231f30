using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace CraftTodo;

/// <summary>
/// The to-do itself, kept in the plug-in's config file so it outlives the game. The panel's place is
/// shared by all save slots; the to-do has a section of its own per slot.
/// </summary>
internal sealed class TodoState
{
    // Paths hold '/' and '#' and recipe ids ':', so neither separator can occur inside them.
    const char ListSeparator = ';';
    const char PairSeparator = '=';

    readonly ConfigFile config;
    readonly HashSet<string> covered = new();
    readonly Dictionary<string, string> choices = new();
    readonly HashSet<string> collapsed = new();
    ConfigEntry<string> coveredEntry;
    ConfigEntry<string> choicesEntry;
    ConfigEntry<string> collapsedEntry;

    public ConfigEntry<float> PanelX { get; }
    public ConfigEntry<float> PanelY { get; }
    public ConfigEntry<bool> PanelCollapsed { get; }

    public ConfigEntry<string> CraftId { get; private set; }
    public ConfigEntry<int> Target { get; private set; }
    public ConfigEntry<int> Done { get; private set; }

    /// <summary>
    /// Changes with every change of the to-do, so the panel knows to redraw.
    /// </summary>
    public int Version { get; private set; }

    public bool Active => !string.IsNullOrEmpty(CraftId.Value) && Target.Value > 0;

    public TodoState(ConfigFile config)
    {
        this.config = config;
        // -1 reads as "no saved place", so the panel goes to its default place on the first start.
        PanelX = config.Bind("Panel", "X", -1f, "Left edge of the panel; 0 is docked left, 100000 docked right.");
        PanelY = config.Bind("Panel", "Y", -1f, "Top edge of the panel, downward from the top; -100000 is docked bottom.");
        PanelCollapsed = config.Bind("Panel", "Collapsed", false, "The empty panel is rolled up to its ribbon.");
        SelectSlot(null, false);
    }

    /// <summary>
    /// Switches to a save slot's to-do (null: the one shared by games without a slot). A slot that
    /// was never saved is a new game, so what an earlier game left there is dropped.
    /// </summary>
    public void SelectSlot(string slotName, bool unsaved)
    {
        var section = string.IsNullOrEmpty(slotName) ? "Todo" : "Todo." + slotName;
        CraftId = config.Bind(section, "CraftId", "", "The tracked recipe; empty when nothing is tracked.");
        Target = config.Bind(section, "Target", 0, "How many to make.");
        Done = config.Bind(section, "Done", 0, "How many are made so far.");
        coveredEntry = config.Bind(section, "Covered", "", "Needs marked covered, by item id.");
        choicesEntry = config.Bind(section, "Choices", "", "The recipe chosen for a need, by tree path.");
        collapsedEntry = config.Bind(section, "Collapsed", "", "Tree paths rolled up.");
        Load(coveredEntry, covered);
        Load(collapsedEntry, collapsed);
        choices.Clear();
        foreach (var pair in Split(choicesEntry))
        {
            var at = pair.IndexOf(PairSeparator);
            if (at > 0) choices[pair.Substring(0, at)] = pair.Substring(at + 1);
        }
        if (unsaved) Clear();
        Version++;
    }

    /// <summary>
    /// Starts a new to-do: nothing of the last one's progress or marks carries over.
    /// </summary>
    public void Set(string craftId, int target)
    {
        CraftId.Value = craftId ?? "";
        Target.Value = target;
        Done.Value = 0;
        covered.Clear();
        choices.Clear();
        collapsed.Clear();
        coveredEntry.Value = choicesEntry.Value = collapsedEntry.Value = "";
        Version++;
    }

    public void Clear() => Set("", 0);

    public void AddDone()
    {
        Done.Value++;
        Version++;
    }

    public bool IsCovered(string itemId) => itemId != null && covered.Contains(itemId);

    public void ToggleCovered(string itemId)
    {
        if (!covered.Remove(itemId)) covered.Add(itemId);
        Save(coveredEntry, covered);
    }

    public string GetChoice(string path) => path != null && choices.TryGetValue(path, out var id) ? id : null;

    public void SetChoice(string path, string recipeId)
    {
        choices[path] = recipeId;
        choicesEntry.Value = string.Join(ListSeparator.ToString(), choices.Select(p => p.Key + PairSeparator + p.Value));
        Version++;
    }

    // Every path starts expanded, so only the rolled-up ones are kept.
    public bool IsCollapsed(string path) => path != null && collapsed.Contains(path);

    public void ToggleCollapsed(string path)
    {
        if (!collapsed.Remove(path)) collapsed.Add(path);
        Save(collapsedEntry, collapsed);
    }

    public void SetPanelCollapsed(bool value)
    {
        PanelCollapsed.Value = value;
        Version++;
    }

    void Save(ConfigEntry<string> entry, HashSet<string> set)
    {
        entry.Value = string.Join(ListSeparator.ToString(), set);
        Version++;
    }

    static void Load(ConfigEntry<string> entry, HashSet<string> into)
    {
        into.Clear();
        into.UnionWith(Split(entry));
    }

    static IEnumerable<string> Split(ConfigEntry<string> entry) =>
        (entry.Value ?? "").Split(ListSeparator).Where(s => s.Length > 0);
}
