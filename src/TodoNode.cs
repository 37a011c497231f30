using System;
using System.Collections.Generic;
using LazyBearTechnology;

namespace CraftTodo;

/// <summary>
/// One need in the panel's tree: how many of it the to-do takes, what of it is at hand, and the
/// recipe chosen to craft the rest. Fields, since TodoPanel passes Have as out.
/// </summary>
internal sealed class TodoNode
{
    public string Path;
    public int Depth;
    public NeedSpec Spec;
    public int Need;
    public string Name;
    public ItemDef Item;
    public int Have;
    public bool Covered;
    public int InInventory;
    public int OnGround;
    public List<Recipe> Options = new();
    public int ChoiceIndex;
    public Recipe Chosen;
    public int Crafts;
    public bool CanExpand;
    public bool Expanded;
    // Empty unless the node is expanded; Flatten walks it on every node.
    public List<TodoNode> Children = new();

    /// <summary>
    /// How many are still missing: what is carried, in the chests or on the ground near the player
    /// is at hand, and a need marked covered misses nothing.
    /// </summary>
    public int Deficit => Covered ? 0 : Math.Max(0, Need - Have - OnGround);
}
