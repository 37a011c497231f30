using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LazyBearTechnology;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace CraftTodo;

/// <summary>
/// Builds the panel and picker once the game's singletons exist and drops them again on the main
/// menu, on a new game start, on canvas loss or on a language change.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.sydelio.gk2.crafttodo";
    public const string Name = "Craft To-Do";
    public const string Version = "0.8.4";

    internal static ManualLogSource Log;
    internal static Plugin Instance;

    TodoState todo;

    ConfigEntry<KeyboardShortcut> toggleKey;
    ConfigEntry<bool> padEnabled;

    Harmony harmony;
    bool inGame;
    bool buildFailed;
    bool panelHidden;
    bool inCutscene;
    UICinematic cinematicBars;   // the game's letterbox bars, null until first resolved
    string builtLang;

    GameUi ui;
    TodoPanel panel;
    RecipePicker picker;
    RecipeCatalog catalog;

    // When true the keyboard is in the mod's hands: nothing it took pressed is
    // given to the game.
    internal static bool BlocksKeyboard =>
        Instance != null && ((Instance.picker != null && Instance.picker.BlocksInput)
                             || Instance.panel != null && Instance.panel.PadBlocks);

    // A crash in a callback is logged, not left to take the game down.
    internal static void Safe(Action action)
    {
        // Every per-frame step runs through this, so one failing step is logged and the others
        // still run on that frame.
        try { action(); }
        catch (Exception e) { Log?.LogError(e); }
    }

    void Awake()
    {
        Log = Logger;
        Instance = this;
        Safe(() => Loc.Validate(Log.LogWarning));

        todo = new TodoState(Config);

        toggleKey = Config.Bind("Hotkeys", "TogglePanel",
            new KeyboardShortcut(KeyCode.F8),
            "Shows or hides the to-do panel. Tracking carries on while it is hidden. "
            + "Set it to None to turn the hotkey off.");
        padEnabled = Config.Bind("Controller", "Enabled", true,
            "Use the panel and the recipe picker with a gamepad (LB+RB puts it on the panel). "
            + "Off, the mod ignores the gamepad.");
        // Read only at load, so a change to this setting takes effect on the next start.
        PadInput.Enabled = padEnabled.Value;

        MainGame.OnGameStarted += OnGameStarted;
        MainGame.OnGoToMainMenu += OnGoToMainMenu;

        harmony = new Harmony(Guid);
        Compat.Run(harmony);
        Log.LogInfo(Name + " " + Version + " loaded");
    }

    void OnDestroy()
    {
        MainGame.OnGameStarted -= OnGameStarted;
        MainGame.OnGoToMainMenu -= OnGoToMainMenu;
        TearDown();
        // Teardown runs before unpatching, so nothing is left for a patch to call into.
        harmony?.UnpatchSelf();
    }

    void OnGameStarted()
    {
        // A game can start without a main-menu visit in between, so the previous load's UI is
        // dropped here.
        TearDown();
        inGame = true;
        // A build that failed on the last load gets one more try on this one.
        buildFailed = false;
        SelectSaveSlot();
        Log.LogInfo("Game started, building craft to-do panel");
    }

    // The save slot the to-do belongs to; slots without a save date are flagged.
    void SelectSaveSlot()
    {
        try
        {
            var slot = MainGame.Instance?.SaveSlotData;
            // The second argument is true only when a slot exists and has no save date.
            todo.SelectSlot(slot?.slotName, slot != null && string.IsNullOrEmpty(slot.saveDateTime));
        }
        catch (Exception e)
        {
            Log.LogError("Finding the save slot failed, using the shared to-do: " + e);
            todo.SelectSlot(null, false);
        }
    }

    void OnGoToMainMenu()
    {
        inGame = false;
        TearDown();
    }

    void Update()
    {
        // Polled before the in-game check, so the pad state stays current in menus too.
        PadInput.Poll();

        if (!inGame)
        {
            return;
        }
        // The panel's canvas is gone (scene change, save reload).
        if (ui != null && !ui.Alive)
        {
            TearDown();
        }
        // Built for another language: rebuild so names and search text match.
        if (ui != null && builtLang != LLBase.CurrentLang)
        {
            Log.LogInfo("Language changed to " + Loc.CurrentLang + ", rebuilding the UI");
            TearDown();
        }

        if (ui == null)
        {
            // After a failed build, nothing is retried until the next game start, rather than
            // every frame.
            if (buildFailed || !Ready())
            {
                return;
            }
            Build();
            // A failed Build tears itself down and leaves ui null.
            if (ui == null)
            {
                return;
            }
        }

        // While the mod holds the keyboard, the hotkey is ignored, so a key pressed in the picker
        // does not toggle the panel.
        if (!BlocksKeyboard && toggleKey.Value.IsDown())
        {
            Safe(TogglePanel);
        }
        Safe(SyncCutscene);
        // The panel first: its pad pass lends the gamepad to the picker when it
        // is open.
        Safe(() => panel.PadTick(picker.IsOpen));
        Safe(picker.Tick);
        Safe(panel.Tick);
    }

    void TogglePanel()
    {
        panelHidden = !panelHidden;
        // A toggle during a cutscene only records the choice; the panel stays hidden until the
        // cutscene ends.
        panel.SetHidden(panelHidden || inCutscene);
        Log.LogInfo(panelHidden ? "Panel hidden" : (inCutscene ? "Panel will show when the cutscene is over" : "Panel shown"));
    }

    // A cutscene is either the game's letterbox bars being shown or the player's
    // control being taken for a cutscene. The panel hides during either, and an
    // open picker is closed when one starts.
    void SyncCutscene()
    {
        var bars = cinematicBars != null && cinematicBars.gameObject.activeSelf;

        var player = MainGame.PlayerController;
        // Control taken for any other reason does not count as a cutscene.
        var cs = player != null && !player.IsControlEnabledByType(
                     TakenControlType.PLAYER_CUTSCENE);
        var now = bars || cs;
        if (now != inCutscene)
        {
            inCutscene = now;
            Log.LogInfo(now
                ? "Cutscene started (" + (bars ? "letterbox" : "cinematics scene") + "), hiding the panel"
                : "Cutscene over, showing the panel");
            if (now && picker.IsOpen)
            {
                picker.Close();
            }
        }
        // Applied on every frame, not only when the state flips, so the panel's visibility always
        // follows both flags.
        panel.SetHidden(panelHidden || inCutscene);
    }

    // Looked up once per build; null when the lookup fails.
    static UICinematic FindCinematicBars()
    {
        try { return LazyUI.Get<UICinematic>(); }
        catch (Exception e)
        {
            Log.LogWarning("Can't find the game's cinematic bars, the panel still "
                           + "hides for cinematics scenes but not for letterboxed ones: " + e.Message);
            return null;
        }
    }

    static bool Ready()
    {
        return GameBalance.Me != null
               && MainGame.PlayerData != null
               && GUIElements.Instance != null
               && UIPrefabsPooler.Instance != null;
    }

    void Build()
    {
        try
        {
            catalog = RecipeCatalog.Build();
            ui = GameUi.Create();

            picker = new RecipePicker(ui, OnPicked);
            picker.Build();

            panel = new TodoPanel(ui, todo, OpenPicker);
            panel.SetCatalog(catalog);
            panel.Build();
            panel.SetHidden(panelHidden || inCutscene);
            // A null result leaves the control check as the only cutscene signal.
            cinematicBars = FindCinematicBars();
            builtLang = LLBase.CurrentLang;
        }
        catch (Exception e)
        {
            Log.LogError("Building the craft to-do UI failed, it stays off until the next load: " + e);
            buildFailed = true;
            TearDown();
        }
    }

    void TearDown()
    {
        if (picker != null)
        {
            // The picker is closed before it is disposed.
            Safe(picker.Close);
        }
        if (picker != null)
        {
            Safe(picker.Dispose);
        }
        if (panel != null)
        {
            Safe(panel.Dispose);
        }
        if (ui != null)
        {
            Safe(ui.Destroy);
        }
        picker = null;
        panel = null;
        ui = null;
        catalog = null;
        cinematicBars = null;
        // inCutscene is re-detected after the next build, while panelHidden carries over to it.
        inCutscene = false;
    }

    void OpenPicker()
    {
        // Rebuilt each open: the game may have unlocked or mastered recipes since.
        catalog = RecipeCatalog.Build();
        panel.SetCatalog(catalog);
        picker.Open(catalog);
    }

    void OnPicked(Recipe recipe, int count)
    {
        todo.Set(recipe.Id, count);
        Log.LogInfo($"Tracking craft '{recipe.Id}' ({recipe.Name} @ {recipe.WorkbenchName}) x{count}");
    }

    // A player craft finished. Counts toward the to-do if it is the one being
    // tracked, either by the delivered item (CraftId) or by the recipe (Def.id).
    internal void OnCraftFinished(CraftElementBase craft)
    {
        // An empty id means nothing is tracked.
        var target = todo.CraftId.Value;
        if (craft == null || string.IsNullOrEmpty(target))
        {
            return;
        }
        if (craft.CraftId != target && craft.Def?.id != target)
        {
            return;
        }
        CountDone(target);
    }

    // A player building placed. Counts when it is the building the tracked
    // recipe spawns.
    internal void OnBuildingPlaced(string wgoId)
    {
        var target = todo.CraftId.Value;
        if (string.IsNullOrEmpty(wgoId) || string.IsNullOrEmpty(target))
        {
            return;
        }
        if (RecipeCatalog.BuildingWgoId(target) != wgoId)
        {
            return;
        }
        CountDone(target);
    }

    void CountDone(string target)
    {
        todo.AddDone();
        Log.LogInfo($"To-do '{target}' progress: {todo.Done.Value}/{todo.Target.Value}");

        // >= also completes a target that a craft overshot.
        if (todo.Done.Value >= todo.Target.Value)
        {
            Log.LogInfo($"To-do '{target}' complete");
            // Safe runs this at once, so Target is read before Clear.
            Safe(() => NotifyComplete(target, todo.Target.Value));
            todo.Clear();
        }
    }

    void NotifyComplete(string target, int count)
    {
        // catalog is null after teardown; the raw id is shown then.
        var name = catalog?.GetOrCreate(target)?.Name ?? target;
        Notify(Loc.T(Str.TodoComplete, name, count));
    }

    internal void Notify(string text)
    {
        // Nothing is shown while the game's notifications are silenced.
        Safe(() =>
        {
            if (UINotificator.isSilent)
            {
                return;
            }
            LazySingleton<UINotificator>.Instance?.ShowSimpleTextNotification(text);
        });
    }
}

// Both output paths of a craft. Def.id is the recipe, CraftId the delivered item.
[HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.HandleOutput))]
internal static class HandleOutputPatch
{
    /// <summary>
    /// Both patches run after the game's method, and a throw here never reaches the game's craft
    /// code.
    /// </summary>
    static void Postfix(CraftElementBase craftElementBase)
    {
        try { Plugin.Instance?.OnCraftFinished(craftElementBase); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }
}

[HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.HandleOutputConveyor))]
internal static class HandleOutputConveyorPatch
{
    static void Postfix(CraftElementBase craftElementBase)
    {
        try { Plugin.Instance?.OnCraftFinished(craftElementBase); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }
}

// id is the WorkbenchGameObject id, not the CraftDef id;
// the mapping lives in RecipeCatalog.BuildingWgoId.
[HarmonyPatch(typeof(GlobalEventsSystem), "FireTrigger")]
internal static class BuildBuildingPatch
{
    /// <summary>
    /// Harmony binds these parameters to FireTrigger's arguments by name.
    /// </summary>
    static void Postfix(GlobalEventsSystem.Event.Type type, string id)
    {
        if (type != GlobalEventsSystem.Event.Type.BuildBuilding)
        {
            return;
        }
        try { Plugin.Instance?.OnBuildingPlaced(id); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }
}

// After the game has read its input for the frame.
[HarmonyPatch(typeof(LazyInput), "Update")]
internal static class LazyInputUpdatePatch
{
    /// <summary>
    /// The ___ parameters are LazyInput's private fields, injected by Harmony; ref lets the Vector2
    /// fields be written back.
    /// </summary>
    static void Postfix(List<GameKey> ___holdedKeys, List<GameKey> ___pressedKeys,
                        ref Vector2 ___direction, ref Vector2 ___direction2)
    {
        try
        {
            PadInput.Capture(___pressedKeys, ___holdedKeys);
        }
        catch (Exception e)
        {
            // Turned off so a broken read is not repeated and logged on every frame.
            PadInput.Enabled = false;
            Plugin.Log.LogError($"Reading the gamepad failed, gamepad support is off until the next start: {e}");
        }

        // The gamepad is read before this check, so it still works while the keyboard is blocked.
        if (!Plugin.BlocksKeyboard)
        {
            return;
        }

        // The keyboard was taken from the game this frame, so nothing of it goes
        // through. The lists are emptied rather than replaced.
        ___holdedKeys.Clear();
        // The parameters are the game's own list objects, so clearing them changes what the game
        // sees; assigning new lists would not.
        ___pressedKeys.Clear();
        // Left as they are, the axes would keep the movement going.
        ___direction = Vector2.zero;
        ___direction2 = Vector2.zero;
    }
}
