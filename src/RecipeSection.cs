/*
 * Named recipe group; RecipeCatalog fills it and sorts sections by Order, then Name.
 */
using LazyBearTechnology;
using System.Collections.Generic;

namespace CraftTodo;

internal sealed class RecipeSection
{
    public string Name;
    public string IconWgoId;
    public int Order;
    public List<Recipe> Recipes = new();
}
