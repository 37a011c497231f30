// Stand-in for the game's data (LazyBearTechnology in the game's assembly): balance defs (crafts, buildings,
// town buildings, items, objects, star groups), needs and outputs, the player's knowledge, localised texts and
// the sprite list. Plain holders the host's world fills; the few computed members work from that data.
using System.Collections.Generic;
using System.Linq;

namespace LazyBearTechnology
{
    // The id the defs share, so GetDataOrNull<T> can look any of them up.
    public abstract class BalanceDef
    {
        public string id;
    }

    public class GameBalance
    {
        public static GameBalance Me;
        public List<CraftDef> craftDefs = new();
        public List<BuildingDef> buildingDefs = new();
        public List<TownBuildingDef> townBuildingDefs = new();
        public List<ItemDef> itemDefs = new();
        public List<WGODef> objDefs = new();
        public Dictionary<string, List<ItemDef>> starGroupItemsCache = new();

        public T GetDataOrNull<T>(string id) where T : class =>
            craftDefs.Concat<BalanceDef>(itemDefs).Concat(objDefs).FirstOrDefault(d => d is T && d.id == id) as T;
    }

    public class CraftDef : BalanceDef
    {
        public bool isHidden, isNeedsUnlock, isAutopsyCraft, isPocketExtractCraft, isObjDestroyCraft, isFuelCraft;
        public bool isOneTimeCraft; // made once; the knowledge then records it
        public List<string> craftsIn = new();
        public CraftOutputItems outputItems = new();
        public string replaceWgoId;
        public List<NeedItemData> needItems = new();

        // The item of the first plain output; a star group is no single item.
        public ItemDef TryGetResultingItemDef(bool flag) =>
            GameBalance.Me.GetDataOrNull<ItemDef>(outputItems?.chanceOutputItems.FirstOrDefault(c => !c.isStarGroup)?.id);

        public OutputPreview GetOutputPreview(object context)
        {
            var c = outputItems?.chanceOutputItems.FirstOrDefault();
            return c == null ? null : new OutputPreview { itemId = c.id, IconId = c.id, count = c.count };
        }
    }

    public class CraftOutputItems
    {
        public List<ChanceOutputItem> chanceOutputItems = new();
        public List<GroupChanceOutputItem> groupChanceOutputItems = new();
        public bool HasOutputItems => chanceOutputItems.Count > 0 || groupChanceOutputItems.Any(g => g.chanceItems.Count > 0);
    }

    public class GroupChanceOutputItem
    {
        public List<ChanceOutputItem> chanceItems = new();
    }

    public class ChanceOutputItem
    {
        public string id;
        public bool isStarGroup;
        public int count = 1;
    }

    public class OutputPreview
    {
        public string IconId, itemId;
        public int count, quality;
    }

    public enum ItemGroup { BASIC }

    public class NeedItemData
    {
        public string id;
        public int value;
        public ItemGroup groupType;

        public NeedItemData(string id, int value)
        {
            this.id = id;
            this.value = value;
        }

        // A need names a group when items belong to a group of that id.
        public bool IsGroup => GameBalance.Me.itemDefs.Exists(d => d.group == id);

        public int GetCount(object context) => value;

        public bool TryGetGroupItemDefs(ref List<ItemDef> defs)
        {
            defs = GameBalance.Me.itemDefs.FindAll(d => d.group == id);
            return defs.Count > 0;
        }
    }

    public class ItemDef : BalanceDef
    {
        public string group;
        public bool isDroppable = true;

        public string GetHeader() => LLBase.L(id);
    }

    public class Item
    {
        public string id;
        public int value;

        public Item(string id, int value)
        {
            this.id = id;
            this.value = value;
        }
    }

    public class BuildingDef
    {
        public enum BuildingMode { None, Build, Destroy, PreFightBld, PrepareFight }

        public string id, wgoId;
        public BuildingMode buildingMode = BuildingMode.Build;
        public bool isNeedsUnlock;
        public int limitMax;
        public LimitExpression currentLimitExpression;
        public List<NeedItemData> needItems = new();
        public List<string> buildsIn = new();

        public bool HasLimits => limitMax > 0;
        public string BuildResultIcon => "i_b_" + wgoId;
        public string GetLimitsString() => currentLimitExpression.EvaluateInt() + "/" + limitMax;
    }

    // How many objects of an id stand in the world now.
    public class LimitExpression
    {
        public string wgoId;

        public int EvaluateInt() => MainGame.Instance.GameSave.worldData.objects.Count(o => o == wgoId);
    }

    public class TownBuildingDef
    {
        public string id, iconId;
        public bool isNeedsUnlock;
        public List<NeedItemData> needItems = new();
        public List<string> craftsIn = new();
    }

    public class WGODef : BalanceDef
    {
        public enum InteractionType { None, StorageArea }

        public InteractionType interactionType;
    }

    public class KnowledgeSystem
    {
        public List<string> blackListCrafts = new(), unlockedCrafts = new(), lockedBuildings = new(),
            unlockedBuildings = new(), lockedTownBuildings = new(), unlockedTownBuildings = new(), completedOneTimeCrafts = new();

        public bool IsOneTimeCraftCompleted(CraftDef def) => def.isOneTimeCraft && completedOneTimeCrafts.Contains(def.id);
    }

    public class LLBase
    {
        public static string CurrentLang { get; set; } = "en";
        // language -> id -> text; an id a language lacks is looked up in English.
        public static Dictionary<string, Dictionary<string, string>> texts = new();

        static string Find(string id)
        {
            foreach (var lang in new[] { CurrentLang, "en" })
                if (id != null && texts.TryGetValue(lang, out var t) && t.TryGetValue(id, out var s)) return s;
            return null;
        }

        public static bool HasL(string id) => Find(id) != null;
        public static string L(string id) => Find(id) ?? id;
    }

    public class LazySingletonSO<T> where T : class, new()
    {
        static T instance;

        public static T Instance
        {
            get => instance ??= new T();
            set => instance = value;
        }
    }

    public class EasySpritesCollection : LazySingletonSO<EasySpritesCollection>
    {
        public HashSet<string> spriteIds = new();

        public bool HasSprite(string id) => id != null && spriteIds.Contains(id);

        public UnityEngine.Sprite GetSprite(string id, string fallbackId) =>
            HasSprite(id) ? Sprites.Get(id) : HasSprite(fallbackId) ? Sprites.Get(fallbackId) : null;
    }
}
