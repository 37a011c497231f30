namespace CraftTodo;

/// <summary>
/// Where a recipe comes from. The number is the picker's section order, so crafts come first.
/// </summary>
internal enum RecipeKind
{
    Craft,
    Building,
    TownBuilding,
}
