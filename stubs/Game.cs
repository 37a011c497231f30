// Stand-in for the game's session (LazyBearTechnology in the game's assembly, plus three of its global types):
// MainGame with its save slot, save and start/menu events, the player, inventories and chests, drops on the
// ground, crafts finishing and the global events, and the ground checks the drops use.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

public static class LazyConsts
{
    public static readonly Vector3 BIG_DROP_COLLIDER_SIZE = new Vector3(0.6f, 0.4f, 0.6f);
}

public static class SpecialPhysicsCastUtils
{
    const int GroundLayers = (1 << 11) | (1 << 12);

    // Down from above the point: the first ground hit is the topmost.
    public static bool TrySnapDropPosToTopmostGround(Vector3 pos, ref Vector3 snappedPos)
    {
        if (!Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f, GroundLayers, QueryTriggerInteraction.Ignore))
            return false;
        snappedPos = hit.point;
        return true;
    }

    public static bool IsReachableDropElevation(float fromY, float toY) => Math.Abs(toY - fromY) <= 1.5f;
}

public class WaterComponentTag : MonoBehaviour
{
}

namespace LazyBearTechnology
{
    public class MainGame : MonoBehaviour
    {
        public static MainGame Instance;
        public static PlayerData PlayerData { get; set; }
        public static PlayerController PlayerController { get; set; }
        public static event Action OnGameStarted, OnGoToMainMenu;

        public SaveSlotData SaveSlotData;
        public GameSave GameSave = new();

        // Stand-in: a save slot is loaded (null: none; neverSaved: a new game not saved yet) and the game starts.
        public static void StartGame(string slot, bool neverSaved)
        {
            Instance.SaveSlotData = slot == null ? null : new SaveSlotData
            {
                slotName = slot,
                saveDateTime = neverSaved ? null : DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            };
            OnGameStarted?.Invoke();
        }

        public static void GoToMainMenu() => OnGoToMainMenu?.Invoke();
    }

    public class SaveSlotData
    {
        public string slotName, saveDateTime;
    }

    public class GameSave
    {
        public KnowledgeSystem knowledgeSystem = new();
        public WorldData worldData = new();
    }

    public class WorldData
    {
        public System.Collections.Generic.List<string> objects = new(); // ids of the objects standing in the world

        public object GetWgoData(string wgoId) => objects.Contains(wgoId) ? wgoId : null;
    }

    public class PlayerData
    {
        public PlayerInventory inventory = new();
        public Vector3 position;
        public Vector2 facing;
    }

    public class PlayerInventory
    {
        public InventoryData Data { get; } = new();
    }

    public class InventoryData
    {
        public System.Collections.Generic.Dictionary<string, int> items = new();

        public int GetTotalCountInInventory(string itemId, object filter, bool flag) =>
            itemId != null && items.TryGetValue(itemId, out var n) ? n : 0;

        public void AddItem(string id, int n) => items[id] = GetTotalCountInInventory(id, null, false) + n;

        public int RemoveItem(string id, int n)
        {
            int taken = Math.Min(n, GetTotalCountInInventory(id, null, false));
            if (taken <= 0) return 0;
            if ((items[id] -= taken) == 0) items.Remove(id);
            return taken;
        }
    }

    // The player's own inventory first, then every chest's.
    public class MultiInventory
    {
        public System.Collections.Generic.List<InventoryData> all = new();

        public MultiInventory(PlayerData playerData, bool withStorages)
        {
            all.Add(playerData.inventory.Data);
            if (withStorages) all.AddRange(UnityEngine.Object.FindObjectsOfType<Chest>().Select(c => c.inventory));
        }

        public int GetTotalCount(string itemId) => all.Sum(i => i.GetTotalCountInInventory(itemId, null, false));
    }

    public class Chest : MonoBehaviour
    {
        public InventoryData inventory = new();
    }

    public class Drop : MonoBehaviour
    {
        public Item item;
        public DropData data;

        public static Drop Spawn(Item item, Vector3 position)
        {
            // A drop takes room on the ground: its box is on the layer the footprint check of a later drop looks for.
            var go = new GameObject("Drop " + item.id) { layer = 24 };
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = LazyConsts.BIG_DROP_COLLIDER_SIZE;
            box.center = new Vector3(0f, box.size.y / 2f, 0f);
            var drop = go.AddComponent<Drop>();
            drop.item = item;
            drop.data = new DropData();
            return drop;
        }
    }

    public class DropData
    {
        public bool IsDroppedFromPlayer { get; private set; }
    }

    public enum TakenControlType { PLAYER_CUTSCENE }

    public class PlayerController : MonoBehaviour
    {
        const float Step = 0.1f; // units a frame
        public bool cutscene;

        public bool IsControlEnabledByType(TakenControlType type) => !(type == TakenControlType.PLAYER_CUTSCENE && cutscene);

        // After LazyInput's Update, so a plug-in that took the input has already zeroed the direction.
        void Update()
        {
            var input = LazyInput.Instance;
            var player = MainGame.PlayerData;
            if (input == null || player == null || cutscene) return;
            var d = input.Direction;
            float length = (float)Math.Sqrt(d.x * d.x + d.y * d.y);
            if (length < 0.01f) return;
            player.facing = new Vector2(d.x / length, d.y / length);
            player.position = player.position + new Vector3(player.facing.x, 0f, player.facing.y) * Step;
            transform.position = player.position;
            Console.WriteLine(FormattableString.Invariant($"[game] player walks to ({player.position.x:0.##}, {player.position.z:0.##})"));
        }
    }

    public class CraftElementBase
    {
        public CraftDef Def;
        public string CraftId;
        public int Count; // how many of CraftId it delivers

        // A craft of this def delivers its first output; a star group rolls one of its members.
        public CraftElementBase(CraftDef def)
        {
            Def = def;
            var o = def.outputItems.chanceOutputItems.FirstOrDefault();
            if (o == null) return;
            CraftId = o.id;
            Count = o.count;
            if (o.isStarGroup && GameBalance.Me.starGroupItemsCache.TryGetValue(o.id, out var members) && members.Count > 0)
                CraftId = members[Time.frameCount % members.Count].id;
        }
    }

    public class CraftComponent : MonoBehaviour
    {
        // A craft finished at a workbench: the product goes to the player's inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleOutput(CraftElementBase craftElementBase) =>
            Deliver(craftElementBase, MainGame.PlayerData.inventory.Data, "inventory");

        // A craft finished on a conveyor: the product goes to the storage it feeds, the first chest.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleOutputConveyor(CraftElementBase craftElementBase) =>
            Deliver(craftElementBase, FindObjectsOfType<Chest>().FirstOrDefault()?.inventory ?? MainGame.PlayerData.inventory.Data, "chest");

        static void Deliver(CraftElementBase craft, InventoryData to, string where)
        {
            var def = craft.Def;
            if (def.isOneTimeCraft) MainGame.Instance.GameSave.knowledgeSystem.completedOneTimeCrafts.Add(def.id);
            if (craft.CraftId != null) to.AddItem(craft.CraftId, craft.Count);
            Console.WriteLine($"[game] craft {def.id} done" + (craft.CraftId != null ? $": {craft.Count} {craft.CraftId} into the {where}" : ""));
        }
    }

    public class GlobalEventsSystem : MonoBehaviour
    {
        public class Event
        {
            public enum Type { None, BuildBuilding }
        }

        public static GlobalEventsSystem Instance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireTrigger(Event.Type type, string id) => Console.WriteLine($"[game] event {type} {id}");
    }
}
