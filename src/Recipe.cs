using LazyBearTechnology;
using System.Collections.Generic;
using System.Linq;

namespace CraftTodo;

// One craft def the player can select.
internal sealed class Recipe
{
    public RecipeKind Kind;
    public CraftDef Def;            // the recipe itself
    public string Id;               // the id the to-do stores
    public string Name;
    public string WorkbenchId;
    public string WorkbenchName;
    public string SectionName;
    public string IconId;           // icon used when the preview has no sprite
    public string BuildWgoId;       // id of the building a building-product spawns; other kinds leave this null
    public bool MakesItem;
    /// <summary>
    /// DrawCustom shows OutCount times the multiplier, e.g. 3 per craft at x4 shows 12.
    /// </summary>
    public int OutCount = 1;
    public string Where;
    /// <summary>
    /// Amounts for one craft.
    /// </summary>
    public List<NeedSpec> Needs = new();

    // Text the recipe list is filtered on as the player types.
    public string SearchText;

    // Set by ResolveIcon: the output preview has a sprite of its own.
    bool drawPreview;

    // null when there is no def or the preview can't be made.
    public OutputPreview Preview()
    {
        if (Def == null) return null;
        try
        {
            // Any exception from the game's preview is treated as having no preview.
            return Def.GetOutputPreview(null);
        }
        catch
        {
            return null;
        }
    }

    // multiplier scales the output count shown.
    public void DrawOutput(UIItemCell cell, int multiplier = 1)
    {
        if (cell == null)
        {
            return;
        }
        if (drawPreview)
        {
            // The preview is given -1 for the count.
            cell.DrawCraftOutput(Preview(), -1, CraftStatus.CRAFTABLE_IMMEDIATELY,
                                 ItemType.UNDEFINED, multiplier,
                                 ItemRelatedWidgetState.NORMAL);
            return;
        }
        cell.DrawCustom(IconId, OutCount * multiplier);
    }

    // The preview's own sprite when it has one, else the first fallback with a sprite.
    public void ResolveIcon(params string[] fallbacks)
    {
        var preview = Preview();
        drawPreview = preview != null && RecipeCatalog.HasSprite(preview.IconId);
        if (drawPreview)
        {
            return;
        }
        // drawPreview stays false until ResolveIcon sets it, so DrawOutput uses IconId, which is
        // "i_b_null" when no fallback has a sprite.
        IconId = fallbacks.FirstOrDefault(RecipeCatalog.HasSprite) ?? "i_b_null";
    }
}

// One required item and how many one craft consumes.
internal sealed class NeedSpec
{
    public NeedItemData Data;
    public string Key;
    public int PerCraft;
    public string Name;             // display name, frozen at build time (language change rebuilds)

    // Every item this need accepts.
    public List<ItemDef> Variants = new();
}
