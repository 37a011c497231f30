using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace CraftTodo;

/// <summary>
/// What lies on the ground around the player, and dropping items out of the chests next to them.
/// </summary>
internal static class Storage
{
    // A little past DropSpots' outer ring, so what a take just dropped counts as at hand.
    const float Reach = 3f;
    const string DroppedByPlayerField = "<IsDroppedFromPlayer>k__BackingField";

    // IsDroppedFromPlayer has no public setter, so its backing field is written.
    static readonly FieldInfo DroppedByPlayer = AccessTools.Field(typeof(DropData), DroppedByPlayerField);

    public static DropSpots FindSpots(PlayerData player) => new DropSpots(player.position, player.facing);

    public static bool CanDrop(ItemDef item) => item != null && item.isDroppable;

    /// <summary>
    /// Drops up to count of the item out of the chests, one drop a chest carrying what that chest
    /// gives; never out of what the player carries. Stops when the spots or the chests run out, and
    /// returns how many items it dropped.
    /// </summary>
    public static int DropOut(ItemDef item, int count, DropSpots spots)
    {
        var player = MainGame.PlayerData;
        var chests = new MultiInventory(player, true).all.Where(inv => inv != player.inventory.Data).ToList();
        var dropped = 0;
        foreach (var chest in chests)
        {
            var wanted = Mathf.Min(count - dropped, chest.GetTotalCountInInventory(item.id, null, false));
            if (wanted <= 0) continue;
            // A spot is found first, so nothing leaves the chest that has nowhere to go.
            if (!spots.TryTake(out var spot)) return dropped;
            var taken = chest.RemoveItem(item.id, wanted);
            if (taken == 0) continue;
            var drop = Drop.Spawn(new Item(item.id, taken), spot);
            // Marked as the player's own drop, so the game leaves it where it was put.
            if (DroppedByPlayer != null) DroppedByPlayer.SetValue(drop.data, true);
            else Compat.MissingField(typeof(DropData), DroppedByPlayerField);
            dropped += taken;
        }
        return dropped;
    }

    /// <summary>
    /// Item id to how many of it lie within reach of the player.
    /// </summary>
    public static Dictionary<string, int> GroundNearPlayer()
    {
        var found = new Dictionary<string, int>();
        var player = MainGame.PlayerData;
        if (player == null) return found;
        foreach (var drop in Object.FindObjectsOfType<Drop>())
        {
            var offset = drop.transform.position - player.position;
            if (drop.item == null || new Vector2(offset.x, offset.z).sqrMagnitude > Reach * Reach) continue;
            found[drop.item.id] = (found.TryGetValue(drop.item.id, out var n) ? n : 0) + drop.item.value;
        }
        return found;
    }
}
