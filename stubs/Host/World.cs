// Stand-in for the game's world the host plays in: a small balance (items named in English and German, crafts,
// buildings, a town building), a save with its knowledge and placed objects, the player with an inventory, two
// chests, ground around the player with water to the east and a rock to the west, the UI root with the game's craft
// windows, the widget pool, and gamepad bindings. It holds one case for each rule the plug-in's jobs rest on, and the host's verbs.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host;

public static class World
{
    // id|English|German
    const string Names = @"log|Log|Baumstamm
plank|Plank|Brett
iron|Iron ore|Eisenerz
iron_nails|Iron nails|Eisennägel
table|Table|Tisch
chair|Chair|Stuhl
golden_table|Golden table|Goldener Tisch
stone|Stone|Stein
fiber|Fibre|Faser
fiber_flax|Flax fibre|Flachsfaser
fiber_hemp|Hemp fibre|Hanffaser
rope|Rope|Seil
gem_ruby|Ruby|Rubin
gem_topaz|Topaz|Topas
amulet|Amulet|Amulett
cut_gem|Cut a gem|Edelstein schleifen
repair_bridge|Repair the bridge|Brücke reparieren
repair_well|Repair the well|Brunnen reparieren
fence|Fence|Zaun
statue|Statue|Statue
town_well|Town well|Dorfbrunnen
workbench|Workbench|Werkbank
sawmill|Sawmill|Sägewerk
anvil|Anvil|Amboss
spinning_wheel|Spinning wheel|Spinnrad
gem_table|Gem table|Edelsteintisch
builder_desk|Builder's desk|Bautisch
storage_box|Storage box|Lagerkiste
broken_bridge|Broken bridge|Kaputte Brücke
broken_well|Broken well|Kaputter Brunnen
town_site|Building site|Baustelle";

    // Items; ":group" puts one in an item group, "!" can't lie on the ground.
    static readonly string[] Items =
    {
        "log", "plank", "iron", "iron_nails", "table", "chair", "golden_table", "stone", "fiber_flax:fiber",
        "fiber_hemp:fiber", "rope", "gem_ruby!", "gem_topaz", "amulet",
    };

    // Objects standing in the world: the work sites, a storage box and a statue (so the statue is at its limit).
    // The broken well is gone, so its repair is done already.
    static readonly string[] Placed =
    {
        "workbench", "sawmill", "anvil", "spinning_wheel", "gem_table", "builder_desk", "storage_box", "broken_bridge",
        "town_site", "statue",
    };

    static CraftComponent crafts;
    static GlobalEventsSystem events;
    static GameObject window;

    public static PlayerData Player => MainGame.PlayerData;
    public static Chest[] Chests => Object.FindObjectsOfType<Chest>();
    static GameSave Save => MainGame.Instance.GameSave;

    public static void Build()
    {
        LLBase.CurrentLang = "en";
        LLBase.texts = new() { ["en"] = new(), ["de"] = new() };
        foreach (var line in Names.Split('\n'))
        {
            var f = line.Trim().Split('|');
            LLBase.texts["en"][f[0]] = f[1];
            LLBase.texts["de"][f[0]] = f[2];
        }
        UINotificator.isSilent = false;
        LazyWindowsStackController.ActiveWindow = null;

        var gb = GameBalance.Me = new GameBalance();
        foreach (var s in Items)
        {
            var id = s.TrimEnd('!').Split(':');
            gb.itemDefs.Add(new ItemDef { id = id[0], group = id.Length > 1 ? id[1] : null, isDroppable = !s.EndsWith("!") });
        }
        gb.objDefs.Add(new WGODef { id = "storage_box", interactionType = WGODef.InteractionType.StorageArea });
        gb.starGroupItemsCache["gem"] = gb.itemDefs.Where(d => d.id.StartsWith("gem_")).ToList();

        // A chain (table <- plank + nails, plank <- log, nails <- iron), planks by two recipes, identical nails.
        Craft("plank", "workbench", "plank", 2, "log", 1);
        Craft("plank_saw", "sawmill", "plank", 4, "log", 2);
        Craft("iron_nails", "anvil", "iron_nails", 5, "iron", 1);
        Craft("iron_nails_2", "anvil", "iron_nails", 5, "iron", 1);
        Craft("table", "workbench", "table", 1, "plank", 4, "iron_nails", 2);
        Craft("rope", "spinning_wheel", "rope", 1, "fiber", 3); // a group need: flax or hemp
        Craft("cut_gem", "gem_table", "*gem", 1, "stone", 5); // a star group: ruby or topaz
        Craft("amulet", "gem_table", "amulet", 1, "gem_ruby", 1, "rope", 1);
        Craft("repair_bridge", "broken_bridge", null, 0, "plank", 10, "iron_nails", 5); // makes nothing
        Craft("repair_well", "broken_well", null, 0, "stone", 8);
        Craft("secret_table", "workbench", "table", 1, "plank", 9).isHidden = true;
        Craft("old_table", "workbench", "table", 1, "log", 6);
        Craft("golden_table", "workbench", "golden_table", 1, "plank", 4, "gem_topaz", 2).isNeedsUnlock = true;
        Craft("chair", "workbench", "chair", 1, "plank", 3).isOneTimeCraft = true;
        Craft("rem_workbench", "workbench", null, 0, "plank", 1);

        gb.buildingDefs.Add(new BuildingDef
        {
            id = "fence", wgoId = "fence", buildsIn = { "storage_box", "builder_desk" }, needItems = Needs("plank", 2, "iron_nails", 4),
        });
        gb.buildingDefs.Add(new BuildingDef
        {
            id = "statue", wgoId = "statue", buildsIn = { "builder_desk" }, needItems = Needs("stone", 20),
            limitMax = 1, currentLimitExpression = new LimitExpression { wgoId = "statue" },
        });
        gb.townBuildingDefs.Add(new TownBuildingDef
        {
            id = "town_well", iconId = "i_b_town_well", craftsIn = { "town_site" }, needItems = Needs("stone", 10, "plank", 4),
        });

        EasySpritesCollection.Instance = new EasySpritesCollection();
        EasySpritesCollection.Instance.spriteIds.UnionWith(gb.itemDefs.Select(d => d.id).Where(id => id != "rope")
            .Concat(Placed.Where(id => id != "broken_bridge").Concat(new[] { "fence", "null", "blueprint_placeholder", "goc_tent" })
                .Select(id => "i_b_" + id)));

        // The game: its save, the crafts and events, the player on the ground.
        var game = new GameObject("MainGame");
        MainGame.Instance = game.AddComponent<MainGame>();
        var k = Save.knowledgeSystem;
        k.blackListCrafts.Add("old_table");
        k.completedOneTimeCrafts.Add("chair");
        Save.worldData.objects.AddRange(Placed);
        crafts = game.AddComponent<CraftComponent>();
        events = GlobalEventsSystem.Instance = game.AddComponent<GlobalEventsSystem>();

        var player = new GameObject("Player");
        MainGame.PlayerController = player.AddComponent<PlayerController>();
        MainGame.PlayerData = new PlayerData { position = Vector3.zero, facing = new Vector2(0f, 1f) };
        Fill(Player.inventory.Data, "log", 3, "plank", 2, "iron", 1, "iron_nails", 1, "stone", 4, "fiber_flax", 2);
        Fill(NewChest("Chest by the house", new Vector3(-1.5f, 0f, -2f)), "log", 10, "plank", 6, "stone", 20, "fiber_hemp", 5, "gem_ruby", 1);
        Fill(NewChest("Chest by the anvil", new Vector3(1.5f, 0f, -2f)), "iron", 4, "iron_nails", 6, "gem_topaz", 2);

        Box("Ground", 11, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        Box("Pond", 8, new Vector3(4f, -0.2f, 0f), new Vector3(4f, 0.5f, 10f)).gameObject.AddComponent<WaterComponentTag>();
        Box("Rock", 16, new Vector3(-2.5f, 0.5f, 0f), new Vector3(1f, 1f, 10f));

        // One game key per pad button; the stick's directions walk.
        var input = new GameObject("LazyInput");
        LazyInput.Instance = input.AddComponent<LazyInput>();
        LazyInput.ResetPad();
        GameKey[] keys =
        {
            GameKey.Select, GameKey.Back, GameKey.Action, GameKey.Inventory, GameKey.PrevTab, GameKey.NextTab,
            GameKey.LeftTrigger, GameKey.RightTrigger, GameKey.Map, GameKey.Pause, GameKey.DpadUp, GameKey.DpadDown,
            GameKey.DpadLeft, GameKey.DpadRight, GameKey.Run, GameKey.Camera, GameKey.Up, GameKey.Down, GameKey.Left, GameKey.Right,
        };
        GamepadButton[] buttons =
        {
            GamepadButton.A, GamepadButton.B, GamepadButton.X, GamepadButton.Y, GamepadButton.LB, GamepadButton.RB,
            GamepadButton.LT, GamepadButton.RT, GamepadButton.Back, GamepadButton.Start, GamepadButton.DUp, GamepadButton.DDown,
            GamepadButton.DLeft, GamepadButton.DRight, GamepadButton.LStick, GamepadButton.RStick, GamepadButton.LStickUp,
            GamepadButton.LStickDown, GamepadButton.LStickLeft, GamepadButton.LStickRight,
        };
        LazyInput.GameBindings = new GameBindingsData();
        LazyInput.GameBindings.gamepadBindings.AddRange(keys.Select((key, i) => new GamepadBindingData { gameKey = key, gamepadButton = buttons[i] }));

        var pooler = new GameObject("UIPrefabsPooler", typeof(RectTransform)) { layer = 5 };
        pooler.AddComponent<UIPrefabsPooler>();
        BuildCanvas();
    }

    // The game's UI canvas: 1920 x 1080 at scale 1, so world space is screen pixels.
    static void BuildCanvas()
    {
        var root = new GameObject("UI Root", typeof(RectTransform)) { layer = 5 };
        var rt = (RectTransform)root.transform;
        rt.sizeDelta = new Vector2(1920f, 1080f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.position = new Vector3(960f, 540f, 0f);
        root.AddComponent<Canvas>();
        root.AddComponent<GUIElements>();
        root.AddComponent<UINotificator>();
        Child("Cinematic bars", rt).AddComponent<UICinematic>();
        window = Child("Inventory window", rt);
        window.AddComponent<InventoryWindow>();
        CraftWindows(rt);
    }

    // The game's two craft windows, closed, with the parts the plug-in copies its own look from.
    static void CraftWindows(Transform root)
    {
        // The craft selection window: a sliced frame whose window layout leaves room for the header, which holds
        // the title, the close button and two decors; the craft buttons below it.
        var sel = Child("UICraftSelectionWindow", root).AddComponent<UICraftSelectionWindow>();
        ((RectTransform)sel.transform).sizeDelta = new Vector2(560f, 620f);
        var frame = Paint(Rect("Frame", sel.transform, 0f, 0f, 1f, 1f, 0f, 0f), "ui_window_frame", new Vector4(24f, 24f, 24f, 24f));
        frame.gameObject.AddComponent<VerticalLayoutGroup>().padding = new RectOffset(20, 20, 30, 20);
        var header = Paint(Rect("Header", frame.transform, 0f, 1f, 1f, 1f, 0f, 44f), "ui_window_header", new Vector4(40f, 0f, 40f, 0f));
        header.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        var layout = frame.gameObject.AddComponent<GenericWindowLayout>();
        Set(layout, "layoutGroupTopPaddingWithHeader", 52);
        Set(layout, "header", header.gameObject);
        Set(sel, "headerLabel", Label("Title", header.transform, "Crafting", "ui_title_font", 18f));
        Paint(Rect("DecorLeft", header.transform, 0f, 0.5f, 0f, 0.5f, 36f, 44f), "ui_header_decor");
        Paint(Rect("DecorRight", header.transform, 1f, 0.5f, 1f, 0.5f, 36f, 44f), "ui_header_decor");
        var close = Button(Rect("CloseButton", header.transform, 1f, 0.5f, 1f, 0.5f, 24f, 24f), "ui_close");
        ((RectTransform)close.transform).anchoredPosition = new Vector2(-40f, 0f);
        close.onClick.AddPersistentListener(sel, () =>
        {
            Console.WriteLine("[game] the craft selection window closes");
            sel.gameObject.SetActive(false);
        });
        Set(sel, "closeButton", close);
        Rect("ButtonTips", frame.transform, 0f, 0f, 1f, 0f, 0f, 20f).gameObject.AddComponent<LazyButtonTipsStr>();
        var start = Button(Rect("StartCraftButton", sel.transform, 0.5f, 0f, 0.5f, 0f, 120f, 30f), "ui_button", "Craft");
        Set(sel, "startCraftButton", start);
        Set(sel, "startCraftButtonText", start.GetComponentInChildren<TextMeshProUGUI>());
        Set(sel, "plusCraftButton", Button(Rect("PlusButton", sel.transform, 1f, 0f, 1f, 0f, 24f, 24f), "ui_button_small", "+"));
        Set(sel, "minusCraftButton", Button(Rect("MinusButton", sel.transform, 0f, 0f, 0f, 0f, 24f, 24f), "ui_button_small", "-"));

        // The craft window: its close button, the info widget's two text styles, and the recipe list with its
        // scrollbar and bottom fade.
        var craft = Child("UICraftWindow", root).AddComponent<UICraftWindow>();
        ((RectTransform)craft.transform).sizeDelta = new Vector2(720f, 620f);
        Set(craft, "closeButton", Button(Rect("CloseButton", craft.transform, 1f, 1f, 1f, 1f, 24f, 24f), "ui_close"));
        var info = Rect("InfoWidget", craft.transform, 1f, 0f, 1f, 1f, 380f, 0f).gameObject.AddComponent<UIInfoWidget>();
        Set(info, "description", Label("Description", info.transform, "", "ui_body_font", 14f));
        Set(info, "descriptionTick", Label("DescriptionTick", info.transform, "", "ui_small_font", 12f));
        Set(craft, "uiInfoWidget", info);
        var list = Rect("CraftScrollRect", craft.transform, 0f, 0f, 0f, 1f, 290f, 0f).gameObject.AddComponent<ScrollRect>();
        list.viewport = Rect("Viewport", list.transform, 0f, 0f, 0f, 1f, 272f, 0f);
        list.content = Rect("CraftListContent", list.viewport, 0f, 1f, 1f, 1f, 0f, 0f);
        var column = list.content.gameObject.AddComponent<VerticalLayoutGroup>();
        column.spacing = 2f;
        column.padding = new RectOffset(0, 0, 4, 4);
        list.content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        Set(craft, "craftListContent", list.content.gameObject);
        var bar = Paint(Rect("Scrollbar", list.transform, 1f, 0f, 1f, 1f, 8f, 0f), "ui_scrollbar_track").gameObject.AddComponent<Scrollbar>();
        bar.handleRect = Rect("Handle", bar.transform, 0f, 0f, 1f, 1f, 0f, 0f);
        bar.targetGraphic = Paint(bar.handleRect, "ui_scrollbar_handle");
        list.verticalScrollbar = bar;
        Set(craft, "craftScrollRect", list);
        Paint(Rect("FadeDown", list.transform, 0f, 0f, 1f, 0f, 0f, 16f), "ui_list_fade");
    }

    // An active rect between two anchors, its pivot midway, grown by size.
    static RectTransform Rect(string name, Transform parent, float minX, float minY, float maxX, float maxY, float width, float height)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = 5 }.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(minX, minY);
        rt.anchorMax = new Vector2(maxX, maxY);
        rt.pivot = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
        rt.sizeDelta = new Vector2(width, height);
        return rt;
    }

    // An image of the sprite; a sprite with a border is drawn sliced.
    static Image Paint(RectTransform rt, string sprite, Vector4 border = default)
    {
        var image = rt.gameObject.AddComponent<Image>();
        image.sprite = new Sprite(sprite, border);
        image.type = border == Vector4.zero ? Image.Type.Simple : Image.Type.Sliced;
        return image;
    }

    static LazyButton Button(RectTransform rt, string sprite, string text = null)
    {
        var button = rt.gameObject.AddComponent<LazyButton>();
        button.targetGraphic = Paint(rt, sprite);
        if (text != null) Label("Text", rt, text, "ui_body_font", 14f);
        return button;
    }

    // A label in the game's font, filling its parent; the game localises it.
    static TextMeshProUGUI Label(string name, Transform parent, string text, string font, float size)
    {
        var label = Rect(name, parent, 0f, 0f, 1f, 1f, 0f, 0f).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.font = new TMP_FontAsset(font);
        label.fontSize = size;
        label.gameObject.AddComponent<LocalizedLabel>();
        return label;
    }

    // The windows' wiring is private, as the game's prefabs set it.
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    // A UI part that starts hidden (a closed window, the letterbox bars): a rect at Unity's defaults, switched off.
    static GameObject Child(string name, Transform parent)
    {
        var go = Rect(name, parent, 0.5f, 0.5f, 0.5f, 0.5f, 100f, 100f).gameObject;
        go.SetActive(false);
        return go;
    }

    static CraftDef Craft(string id, string bench, string output, int count, params object[] needs)
    {
        var def = new CraftDef { id = id, craftsIn = { bench }, needItems = Needs(needs) };
        if (output != null)
            def.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = output.TrimStart('*'), isStarGroup = output[0] == '*', count = count });
        GameBalance.Me.craftDefs.Add(def);
        return def;
    }

    // Pairs of id and count.
    static System.Collections.Generic.List<NeedItemData> Needs(params object[] pairs) =>
        Enumerable.Range(0, pairs.Length / 2).Select(i => new NeedItemData((string)pairs[2 * i], (int)pairs[2 * i + 1])).ToList();

    static void Fill(InventoryData inventory, params object[] pairs)
    {
        foreach (var n in Needs(pairs)) inventory.AddItem(n.id, n.value);
    }

    static InventoryData NewChest(string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        return go.AddComponent<Chest>().inventory;
    }

    static BoxCollider Box(string name, int layer, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = at;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    // ---- the host's verbs ----

    public static void Craft(string id, bool conveyor)
    {
        var craft = new CraftElementBase(GameBalance.Me.GetDataOrNull<CraftDef>(id) ?? throw new ArgumentException("no craft " + id));
        if (conveyor) crafts.HandleOutputConveyor(craft);
        else crafts.HandleOutput(craft);
    }

    // The player places a building: it stands in the world, and the game fires the event.
    public static void Place(string wgoId)
    {
        Save.worldData.objects.Add(wgoId);
        events.FireTrigger(GlobalEventsSystem.Event.Type.BuildBuilding, wgoId);
    }

    // N of an item into (negative: out of) the player's inventory, or the first chest.
    public static void Give(string item, int n, bool toChest)
    {
        if (GameBalance.Me.GetDataOrNull<ItemDef>(item) == null) throw new ArgumentException("no item " + item);
        var inventory = toChest ? Chests[0].inventory : Player.inventory.Data;
        if (n >= 0) inventory.AddItem(item, n);
        else inventory.RemoveItem(item, -n);
    }

    public static void Cutscene(bool on) => MainGame.PlayerController.cutscene = on;

    public static void Letterbox(bool on) => LazyUI.Get<UICinematic>().gameObject.SetActive(on);

    public static void Window(bool on)
    {
        window.SetActive(on);
        LazyWindowsStackController.ActiveWindow = on ? window.GetComponent<InventoryWindow>() : null;
    }

    public static void Start(string slot, bool neverSaved) => MainGame.StartGame(slot, neverSaved);

    public static void Menu() => MainGame.GoToMainMenu();

    // The canvas is lost (at the end of this frame) and the game makes a new one.
    public static void NewCanvas()
    {
        Object.Destroy(GUIElements.Instance.gameObject);
        BuildCanvas();
    }

    public static string Describe()
    {
        string At(Vector3 p) => FormattableString.Invariant($"({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");
        string List(InventoryData i) => i.items.Count == 0 ? "nothing" : string.Join(", ", i.items.Select(kv => kv.Key + " x" + kv.Value));
        var sb = new StringBuilder();
        sb.AppendLine(FormattableString.Invariant($"player at {At(Player.position)} facing ({Player.facing.x:0.##}, {Player.facing.y:0.##}): {List(Player.inventory.Data)}"));
        foreach (var chest in Chests) sb.AppendLine($"{chest.name} at {At(chest.transform.position)}: {List(chest.inventory)}");
        foreach (var drop in Object.FindObjectsOfType<Drop>()) sb.AppendLine($"drop {drop.item.id} x{drop.item.value} at {At(drop.transform.position)}");
        return sb.ToString();
    }

    // A game window the player has open (the host's "window on").
    sealed class InventoryWindow : MonoBehaviour
    {
    }
}
