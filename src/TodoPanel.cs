using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftTodo {
  // The panel of the craft to-do: the finished product, the tree of what it needs and where every
  // piece is, and a button that drops what is missing out of storage. Collapsed it is a thin ribbon
  // with the add button and a single arrow.
  //
  // The rows are built once per tree shape. The text in them is rewritten roughly once a second, or
  // when the to-do changes.
  internal sealed class TodoPanel {
    const int MaxDepth = 6;
    const float IndentStep = 12f;
    const float ArrowSize = 14f;
    const float MinTextWidth = 60f;

    const float DockDistance = 8f;                    // within this of a screen edge it docks to it
    const float ScreenMargin = 8f;

    const ItemRelatedWidgetState RowCellState = (ItemRelatedWidgetState)4;

    readonly GameUi ui;
    readonly TodoState todo;
    readonly Action openPicker;
    readonly List<Row> rows = new();

    RecipeCatalog catalog;
    RectTransform host;
    RectTransform panel;
    LazyButton closeButton;                           // the only thing that clears the whole to-do
    LazyButton collapseButton;
    GameObject headerDecorRight;
    RectTransform ribbon;
    LazyButton expandButton;
    LazyButton addButton;
    LazyButton takeButton;
    LazyButton ribbonPlus;
    DragHandle panelDrag;
    DragHandle ribbonDrag;
    GameObject emptyView;
    GameObject takeRow;
    GameObject trackedView;
    RectTransform outputSlot;
    UIItemCell outputCell;
    TextMeshProUGUI nameLabel;
    TextMeshProUGUI benchLabel;
    TextMeshProUGUI progressLabel;
    ScrollRect treeScroll;
    RectTransform treeContent;
    LayoutElement treeLayout;

    bool hidden;
    int seenVersion = -1;
    string variantRoot;                               // the recipe whose variant picks are remembered
    // Which variant each need with several of them last showed, by the need's path.
    readonly Dictionary<string, string> variantShown = new();
    // How many of each item id are lying on the ground near the player.
    Dictionary<string, int> ground = new();
    // Set while a take from storage is under way.
    bool taking;

    string shapeKey;                                  // which expander and choice rows exist right now
    float nextRefresh;
    bool positioned;                                  // so the saved place is only read once, when the host has a size
    float width;
    Vector2 home;                                     // the panel's top left; a huge value means docked to that edge
    bool rightSide;                                   // which half of the screen it is being held on
    Vector2 headerTopLeft;                            // top left of the header bar, inside the panel: the ribbon grows out of it
    float headerWidth;

    PadNav nav;
    PadHintBar hints;
    bool padActive;
    string padRefused;           // remembered when a refusal is logged, to log it once
    string hintKey;              // what is currently written on the bar, to write it just once
    int padExitFrame = -10;      // the frame the pad left us on

    // While the panel holds the pad, and for the frame after it let go.
    public bool PadBlocks => padActive || Time.frameCount - padExitFrame <= 1;

    public RectTransform Root => host;

    public TodoPanel(GameUi ui, TodoState todo, Action openPicker) {
      this.ui = ui;
      this.todo = todo;
      this.openPicker = openPicker;
    }

    public void SetCatalog(RecipeCatalog value) {
      catalog = value;
      MarkDirty();
    }

    // The inventory, and where it stands, is what these rows are about.
    public void MarkDirty() => nextRefresh = 0f;

    public void Build() {
      // 7.5 item cells, kept between 200 and 320: cells of 40 give 300, cells of 48 give 360 and
      // so 320.
      width = Mathf.Round(Mathf.Clamp(ui.ItemCellSize.x * 7.5f, 200f, 320f));

      host = ui.MakeHost("CraftTodo_Panel", GameUi.PanelSorting);

      panel = ui.NewRect("Panel", host);
      // A top-left pivot and anchor make anchoredPosition the panel's top left, the same frame
      // home uses.
      panel.pivot = panel.anchorMax = panel.anchorMin = new Vector2(0f, 1f);
      panel.sizeDelta = new Vector2(width, 100f);   // then fits to its contents

      var content = ui.AddWindowChrome(panel, Loc.T(Str.PanelTitle),
        () => { Plugin.Log.LogInfo($"Craft to-do '{todo.CraftId.Value}' cleared"); todo.Clear(); },
        out var bar, out closeButton);
      GameUi.VLayout(panel, 3f, TextAnchor.UpperLeft, content);
      panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      panelDrag = bar.gameObject.AddComponent<DragHandle>();
      panelDrag.Target = panel;
      panelDrag.OnDragEnd = () => Dropped(panel);

      headerDecorRight = ui.HeaderDecorRight(bar);
      var decorWidth = headerDecorRight != null ? ((RectTransform)headerDecorRight.transform).rect.width : 4f;
      collapseButton = ui.MakeArrowButton(bar, 0f, Collapse, ArrowSize);
      PinToEnd(collapseButton, right: true, decorWidth + 2f);
      var corners = new Vector3[4];
      // Unity's corner order is bottom left, top left, top right, bottom right, so [1] and [2] are
      // the bar's top corners.
      bar.GetWorldCorners(corners);
      headerTopLeft = panel.InverseTransformPoint(corners[1]);
      headerWidth = panel.InverseTransformPoint(corners[2]).x - headerTopLeft.x;

      // Empty: just the button, which opens the catalogue.
      var empty = ui.NewRect("Empty", panel);
      GameUi.HLayout(empty, 0f, TextAnchor.MiddleCenter, new RectOffset(0, 0, 2, 2));
      addButton = ui.MakeButton(empty, ButtonKind.Primary, Loc.T(Str.Add), openPicker, growToText: false);
      emptyView = empty.gameObject;

      // Tracked: the product with its count, then the tree of what it needs.
      var tracked = ui.NewRect("Tracked", panel);
      GameUi.VLayout(tracked, 3f, TextAnchor.UpperLeft, null);
      trackedView = tracked.gameObject;

      var recipe = ui.NewRect("Recipe", tracked);
      GameUi.HLayout(recipe, 4f, TextAnchor.MiddleLeft, null);
      outputSlot = ui.MakeSlot(recipe, ui.ItemCellSize, "Output");
      outputCell = ui.GetItemCell(outputSlot);
      var text = ui.NewRect("Text", recipe);
      GameUi.VLayout(text, 0f, TextAnchor.MiddleLeft, null);
      GameUi.Layout(text, 0f, -1f, 1f, -1f, 0f, -1f);
      nameLabel = ui.MakeLabel(text, "", TextKind.Body, TextAlignmentOptions.Left, wrap: false);
      benchLabel = ui.MakeLabel(text, "", TextKind.Small, TextAlignmentOptions.Left, wrap: false);
      progressLabel = ui.MakeLabel(text, "", TextKind.Small, TextAlignmentOptions.Left, wrap: false);

      // The tree is the part that can be long: it scrolls inside its own height and grows no
      // further than that, so a deep tree does not run off the screen.
      treeScroll = ui.MakeScroll(tracked, out treeContent);
      treeLayout = GameUi.Layout(treeScroll, -1f, 0f, 1f, 0f, 0f, 0f);
      GameUi.VLayout(treeContent, 1f);
      treeContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      var take = ui.NewRect("Take", tracked);
      GameUi.HLayout(take, 0f, TextAnchor.MiddleCenter, new RectOffset(0, 0, 2, 2));
      takeButton = ui.MakeButton(take, ButtonKind.Primary, Loc.T(Str.TakeFromChests), TakeFromStorage);
      takeRow = take.gameObject;

      BuildRibbon();
      BuildPad();
      Refresh(true);
    }

    // The collapsed form: a bar with the title, the add button and an arrow that unrolls the panel.
    void BuildRibbon() {
      ribbon = ui.NewRect("Collapsed", host);
      ribbon.pivot = ribbon.anchorMax = ribbon.anchorMin = new Vector2(0f, 1f);

      var parts = ui.AddRibbon(ribbon, Loc.T(Str.RibbonTitle));
      ribbonDrag = ribbon.gameObject.AddComponent<DragHandle>();
      ribbonDrag.Target = ribbon;
      ribbonDrag.OnDragEnd = () => Dropped(ribbon);
      ribbonPlus = ui.MakeButton(ribbon, ButtonKind.Plus, null, openPicker, growToText: false);
      PinToEnd(ribbonPlus, right: false, parts.LeftEnd + 2f);
      expandButton = ui.MakeArrowButton(ribbon, 180f, () => todo.SetPanelCollapsed(false), ArrowSize);
      PinToEnd(expandButton, right: true, parts.RightEnd + 2f);

      // Sized for the title between the buttons rather than for the title alone, so the label
      // does not run into one of them.
      var titleFrom = parts.LeftEnd + 2f + ui.ButtonSize(ButtonKind.Plus).x + 4f;
      var titleTo = parts.RightEnd + 2f + ArrowSize + 4f;
      var titleWidth = 40f;
      if (parts.Title != null) {
        titleWidth = parts.Title.GetPreferredValues(parts.Title.text).x;
        parts.Title.rectTransform.offsetMin = new Vector2(titleFrom, parts.Title.rectTransform.offsetMin.y);
        parts.Title.rectTransform.offsetMax = new Vector2(-titleTo, parts.Title.rectTransform.offsetMax.y);
      }
      // At least the title's own span, and otherwise no wider than the panel's header.
      var ribbonWidth = Mathf.Max(titleFrom + titleWidth + titleTo,
        Mathf.Min(parts.MinWidth, headerWidth));
      ribbon.sizeDelta = new Vector2(Mathf.Ceil(ribbonWidth), ribbon.sizeDelta.y);
    }

    static void PinToEnd(LazyButton button, bool right, float inset) {
      var rt = (RectTransform)button.transform;
      rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(right ? 1f : 0f, 0.5f);
      rt.anchoredPosition = new Vector2(right ? -inset : inset, 0f);
    }

    public void Dispose() {
      ClearRows();
      if (outputCell != null) ui.ReleaseItemCell(outputCell);
      outputCell = null;
    }

    public void SetHidden(bool value) {
      if (hidden == value) return;
      hidden = value;
      host.gameObject.SetActive(!hidden);
      // Shown again, it refreshes at once rather than up to a second later.
      if (!hidden) MarkDirty();
    }

    public void Tick() {
      if (panel == null || hidden) return;
      if (todo.Version != seenVersion || Time.unscaledTime >= nextRefresh) {
        // Force is true only when the to-do itself changed, not on the once-a-second timer.
        Refresh(todo.Version != seenVersion);
        return;
      }
      // Between refreshes the collapse arrow still follows a drag, since which edge is near can
      // change mid-drag.
      if (panelDrag.Dragging) PointCollapseArrow();
    }

    void Refresh(bool force) {
      seenVersion = todo.Version;
      nextRefresh = Time.unscaledTime + 1f;
      var active = todo.Active;
      // Only an empty to-do can be collapsed; with a craft tracked the full panel shows whatever
      // the saved flag says.
      var collapsed = !active && todo.PanelCollapsed.Value;
      panel.gameObject.SetActive(!collapsed);
      ribbon.gameObject.SetActive(collapsed);
      // Clear shows only with a craft tracked, and the collapse arrow and header decor only
      // without one.
      if (closeButton != null) closeButton.gameObject.SetActive(active);
      if (headerDecorRight != null) headerDecorRight.SetActive(!active);
      collapseButton.gameObject.SetActive(!active);
      emptyView.SetActive(!active);
      trackedView.SetActive(active);
      if (!active) {
        ClearRows();
        shapeKey = null;
        FinishLayout();
        return;
      }

      // Built here when SetCatalog was never called.
      if (catalog == null) catalog = RecipeCatalog.Build();
      catalog.RefreshInventory(force);
      var recipe = catalog.GetOrCreate(todo.CraftId.Value);
      // Clamped at 0 when more has been done than was targeted.
      var left = Mathf.Max(0, todo.Target.Value - todo.Done.Value);
      if (recipe == null) {
        if (outputCell != null) outputCell.DrawEmpty(false, true, false);
        nameLabel.text = todo.CraftId.Value;
        benchLabel.text = Loc.T(Str.UnknownRecipe);
        progressLabel.text = "";
        takeRow.SetActive(false);
        ClearRows();
        shapeKey = null;
        FinishLayout();
        return;
      }

      if (outputCell != null) {
        outputCell.Flush(true);
        // At least 1, so a finished craft still draws its product.
        recipe.DrawOutput(outputCell, Mathf.Max(1, left));
      }
      nameLabel.text = recipe.Name;
      benchLabel.text = recipe.WorkbenchName;
      progressLabel.text = Loc.T(recipe.MakesItem ? Str.ProgressMade : Str.ProgressDone,
        todo.Done.Value, todo.Target.Value);

      var flat = FlatTree(recipe);
      var key = ShapeKey(flat);
      // Rows are matched to nodes by index, so they are rebuilt whenever the shape or the count
      // differs; otherwise only their text is rewritten.
      if (key != shapeKey || rows.Count != flat.Count) {
        ClearRows();
        foreach (var node in flat) rows.Add(CreateRow(node));
        shapeKey = key;
      }
      for (var i = 0; i < flat.Count; i++) UpdateRow(rows[i], flat[i]);
      // The take button shows only when there is something to take.
      takeRow.SetActive(TakePlan(flat).Count > 0);
      FinishLayout();
    }

    // --- data ------------------------------------------------------------------

    // The needs of one recipe made a number of times, each expanded into the recipe chosen for it
    // unless that recipe is already used further up this branch.
    List<TodoNode> BuildNeeds(Recipe recipe, int crafts, string parentPath, int depth, HashSet<string> onPath) {
      var nodes = new List<TodoNode>();
      foreach (var spec in recipe.Needs) {
        var node = new TodoNode {
          Path = parentPath + "/" + spec.Key, Depth = depth, Spec = spec,
          Need = spec.PerCraft * crafts, Name = spec.Name,
        };
        // The variant shown last time is passed back in as a preference, and a change of variant
        // is logged.
        variantShown.TryGetValue(node.Path, out var shown);
        node.Item = catalog.BestVariant(spec, out node.Have, shown, node.Need);
        if (node.Item is not null && spec.Variants.Count > 1) {
          if (shown != null && shown != node.Item.id)
            Plugin.Log.LogInfo($"Tree: '{node.Path}' now shows {node.Item.id} ({node.Have}) instead of {shown}, needs {node.Need}");
          variantShown[node.Path] = node.Item.id;
        }
        node.Covered = todo.IsCovered(spec.Data.id);
        node.InInventory = node.Item is not null ? catalog.InInventory(node.Item.id) : 0;
        node.OnGround = node.Item is not null && ground.TryGetValue(node.Item.id, out var onGround) ? onGround : 0;
        if (!spec.Data.IsGroup && node.Item is not null) node.Name = RecipeCatalog.Clean(node.Item.GetHeader());

        // Recipes already used further up this branch are left out, so a recipe whose needs lead
        // back to itself cannot expand forever.
        node.Options = catalog.RecipesFor(spec).Where(r => !onPath.Contains(r.Id)).ToList();
        if (node.Options.Count > 0) {
          var chosenId = todo.GetChoice(node.Path);
          // FindIndex gives -1 when nothing was chosen or the saved recipe is no longer an option;
          // the clamp then falls back to the first option.
          node.ChoiceIndex = Mathf.Max(0, node.Options.FindIndex(r => r.Id == chosenId));
          node.Chosen = node.Options[node.ChoiceIndex];
          // Number of crafts rounds up: a deficit of 7 with 3 made per craft is 3 crafts. An
          // OutCount of 0 is treated as 1.
          node.Crafts = Mathf.CeilToInt((float)node.Deficit / Mathf.Max(1, node.Chosen.OutCount));
        }
        // A need with nothing left to craft does not expand, and nothing deeper than MaxDepth
        // levels (depths 0 to 5) is built.
        node.CanExpand = node.Chosen != null && node.Crafts > 0 && depth + 1 < MaxDepth && node.Chosen.Needs.Count > 0;
        node.Expanded = node.CanExpand && !todo.IsCollapsed(node.Path);
        if (node.Expanded) {
          // Added only around the recursion, so onPath holds ancestors only and sibling needs may
          // still use the same recipe.
          onPath.Add(node.Chosen.Id);
          node.Children = BuildNeeds(node.Chosen, node.Crafts, node.Path, depth + 1, onPath);
          onPath.Remove(node.Chosen.Id);
        }
        nodes.Add(node);
      }
      return nodes;
    }

    static void Flatten(List<TodoNode> nodes, List<TodoNode> into) {
      foreach (var node in nodes) {
        into.Add(node);
        Flatten(node.Children, into);
      }
    }

    /// <summary>
    /// The key holds only what decides which widgets a row has (its path, expander and choice
    /// arrows). Counts and names are left out, because UpdateRow rewrites those in place.
    /// </summary>
    static string ShapeKey(List<TodoNode> flat) {
      var sb = new StringBuilder();
      foreach (var node in flat)
        sb.Append(node.Path).Append('|').Append(node.CanExpand ? 1 : 0).Append(node.Expanded ? 1 : 0)
          .Append(HasChoice(node) ? 1 : 0).Append('\n');
      return sb.ToString();
    }

    Row CreateRow(TodoNode n) {
      var row = new Row {
        Path = n.Path, CoverId = n.Spec.Data.id, Covered = n.Covered,
        CanExpand = n.CanExpand, Expanded = n.Expanded, HasChoice = HasChoice(n),
      };
      var rect = ui.NewRect("Row " + n.Path, treeContent);
      GameUi.HLayout(rect, 3f, TextAnchor.MiddleLeft, null);
      row.Root = rect.gameObject;

      if (n.Depth > 0) {
        var indent = n.Depth * IndentStep;
        GameUi.Layout(ui.NewRect("Indent", rect), indent, 1f, 0f, 0f, indent, 1f);
      }
      if (n.CanExpand) {
        var path = n.Path;
        row.Expander = ui.MakeArrowButton(rect, ExpanderAngle(n.Expanded), () => todo.ToggleCollapsed(path), ArrowSize);
      } else {
        ui.MakeSlot(rect, new Vector2(ArrowSize, ArrowSize), "NoExpander");
      }

      var slot = ui.MakeSlot(rect, ui.ItemCellSize, "Cell");
      row.Cell = ui.GetItemCell(slot);
      // Clicking the cell marks the need covered, only for needs that have an id.
      if (row.Cell != null && row.CoverId != null) {
        var coverId = row.CoverId;
        row.Cell.OnItemCellPress2 = _ => todo.ToggleCovered(coverId);
      }

      var text = ui.NewRect("Text", rect);
      GameUi.VLayout(text, 0f, TextAnchor.MiddleLeft, null);
      GameUi.Layout(text, 0f, -1f, 1f, -1f, MinTextWidth, -1f);
      row.Name = ui.MakeLabel(text, "", TextKind.Body, TextAlignmentOptions.Left, wrap: false);
      row.Sub = ui.MakeLabel(text, "", TextKind.Small, TextAlignmentOptions.Left, wrap: false);
      row.Stock = ui.MakeLabel(text, "", TextKind.Small, TextAlignmentOptions.Left, wrap: false);
      row.Ground = ui.MakeLabel(text, "", TextKind.Small, TextAlignmentOptions.Left, wrap: false);

      if (HasChoice(n)) {
        var path = n.Path;
        ui.MakeArrowButton(rect, 90f, () => CycleChoice(path, -1), ArrowSize);
        ui.MakeArrowButton(rect, -90f, () => CycleChoice(path, 1), ArrowSize);
      }
      return row;
    }

    void UpdateRow(Row row, TodoNode n) {
      row.Covered = n.Covered;
      if (row.Cell != null) {
        // A covered need shows at least its full need, so the cell reads as complete: have 2 of 5
        // shows 5.
        var shown = n.Covered ? Mathf.Max(n.Have, n.Need) : n.Have;
        if (n.Item is not null)
          row.Cell.Draw(new Item(n.Item.id, Mathf.Max(1, n.Need)), true, shown, false, 1, false, 0, true, true, false, RowCellState, false);
        else
          row.Cell.DrawCustom("i_placeholder", n.Need, true, false);
      }
      row.Name.text = n.Name;
      row.Sub.text = SubText(n);

      // The stock line shows only when part of what is had lies outside the inventory, meaning
      // some of it is in storage.
      var showStock = !n.Covered && n.Item is not null && n.Have > 0 && n.InInventory < n.Have;
      row.Stock.gameObject.SetActive(showStock);
      if (showStock) row.Stock.text = Loc.T(Str.InInventory, n.InInventory, n.Have);

      row.Ground.gameObject.SetActive(n.OnGround > 0);
      if (n.OnGround > 0) row.Ground.text = Loc.T(Str.OnGround, n.OnGround);

      GameUi.SetArrowAngle(row.Expander, ExpanderAngle(n.Expanded));
    }

    static float ExpanderAngle(bool expanded) => expanded ? 180f : -90f;

    /// <summary>
    /// Choice arrows appear only with more than one recipe and something left to craft.
    /// </summary>
    static bool HasChoice(TodoNode n) => n.Options.Count > 1 && n.Crafts > 0;

    static string SubText(TodoNode n) {
      if (n.Covered) return Loc.T(Str.Covered);
      if (n.Deficit == 0) return Loc.T(Str.Enough);
      if (n.Chosen == null) return Loc.T(Str.Missing, n.Deficit);
      var text = Loc.T(Str.CraftAt, n.Crafts, n.Chosen.WorkbenchName);
      if (HasChoice(n)) text += $" ({n.ChoiceIndex + 1}/{n.Options.Count})";
      return text;
    }

    List<TodoNode> FlatTree(Recipe root) {
      // Remembered variants belong to one root recipe and are dropped when the tracked recipe
      // changes.
      if (variantRoot != root.Id) {
        variantShown.Clear();
        variantRoot = root.Id;
      }
      // Ground counts are read again on every tree build.
      ground = Storage.GroundNearPlayer();
      var flat = new List<TodoNode>();
      Flatten(BuildNeeds(root, Mathf.Max(0, todo.Target.Value - todo.Done.Value), "", 0,
        new HashSet<string> { root.Id }), flat);
      return flat;
    }

    // How many of each item still have to come out of storage: what the tree needs of it, less
    // what is carried or on the ground, and no more than storage holds.
    static List<KeyValuePair<ItemDef, int>> TakePlan(List<TodoNode> flat) {
      var items = new Dictionary<string, ItemDef>();
      var need = new Dictionary<string, int>();
      var have = new Dictionary<string, int>();
      var carried = new Dictionary<string, int>();
      var onGround = new Dictionary<string, int>();
      foreach (var n in flat) {
        if (n.Item is null || n.Covered || !Storage.CanDrop(n.Item)) continue;
        var id = n.Item.id;
        items[id] = n.Item;
        need[id] = (need.TryGetValue(id, out var sum) ? sum : 0) + n.Need;
        have[id] = n.Have;
        carried[id] = n.InInventory;
        onGround[id] = n.OnGround;
      }

      var plan = new List<KeyValuePair<ItemDef, int>>();
      foreach (var pair in items) {
        var id = pair.Key;
        var atHand = carried[id] + onGround[id];
        var stored = have[id] - carried[id];
        var count = Mathf.Min(need[id] - atHand, stored);
        if (count > 0) plan.Add(new KeyValuePair<ItemDef, int>(pair.Value, count));
      }
      return plan;
    }

    void TakeFromStorage() {
      // Guards against a second take starting while one is under way; the finally block below
      // clears it even if dropping throws.
      if (taking) return;
      var recipe = catalog?.GetOrCreate(todo.CraftId.Value);
      if (recipe == null) return;
      if (MainGame.PlayerData is null) return;

      // Counts are refreshed before the plan is made, so it is not based on what was carried a
      // second ago.
      catalog.RefreshInventory(true);
      taking = true;
      var wanted = 0;
      var dropped = 0;
      // Once the budget is used up, every later item gets a count of 0 and is skipped.
      var budget = 100;                               // items per click
      var ranOut = false;
      try {
        var spots = Storage.FindSpots(MainGame.PlayerData);
        foreach (var pair in TakePlan(FlatTree(recipe))) {
          wanted += pair.Value;
          // Never more than the budget left, so one click drops at most 100 items in all.
          var count = Mathf.Min(pair.Value, budget);
          if (count > 0) {
            var done = Storage.DropOut(pair.Key, count, spots);
            dropped += done;
            budget -= done;
          }
        }
        ranOut = spots.RanOut;
      } finally {
        taking = false;
      }

      Plugin.Log.LogInfo($"Dropped {dropped} of {wanted} items from storage on the ground for '{recipe.Name}'"
        + (ranOut ? " (no free ground left around the player)"
          : wanted > dropped && budget <= 0 ? " (limit per click reached)" : ""));
      if (ranOut) Plugin.Instance?.Notify(Loc.T(Str.NoRoomToDrop));
      catalog.RefreshInventory(true);
      Refresh(true);
    }

    void CycleChoice(string path, int delta) {
      var recipe = catalog?.GetOrCreate(todo.CraftId.Value);
      if (recipe == null) return;
      // Rows keep only their path, so the tree is rebuilt to find the options the need has right
      // now.
      var node = FlatTree(recipe).FirstOrDefault(x => x.Path == path);
      if (node == null || node.Options.Count < 2) return;
      var count = node.Options.Count;
      // Wraps both ways: index 0 with delta -1 among 3 options gives ((-1 % 3) + 3) % 3 = 2.
      var index = ((node.ChoiceIndex + delta) % count + count) % count;
      todo.SetChoice(path, node.Options[index].Id);
    }

    void ClearRows() {
      foreach (var row in rows) {
        if (row.Cell != null) ui.ReleaseItemCell(row.Cell);
        // Destroy only takes effect at the end of the frame. Deactivating first takes the row out
        // of the layout that is rebuilt in the same frame.
        if (row.Root != null) { row.Root.SetActive(false); UnityEngine.Object.Destroy(row.Root); }
      }
      rows.Clear();
    }

    // --- layout ----------------------------------------------------------------

    void FinishLayout() {
      // The saved place is read only once, here, because the default needs the host's size. With
      // no saved place the panel goes top right, 20% down: on 1920 by 1080 with width 300 that is
      // (1608, -216).
      if (!positioned) {
        positioned = true;
        home = new Vector2(todo.PanelX.Value, todo.PanelY.Value);
        if (home.x < 0f || home.y > 0f)
          home = new Vector2(host.rect.width - width - IndentStep, -Mathf.Round(host.rect.height * 0.2f));
        rightSide = OnRightHalf(home.x, width);
      }

      if (ribbon.gameObject.activeSelf) {
        GameUi.SetArrowAngle(expandButton, DockedBottom ? 0f : 180f);
        // A ribbon being dragged is left where the hand holds it.
        if (!ribbonDrag.Dragging) ribbon.anchoredPosition = DragHandle.Clamp(ribbon, RibbonPosition());
        return;
      }

      if (trackedView.activeSelf) FitTree();
      else LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
      // A panel being dragged is left where the hand holds it.
      if (!panelDrag.Dragging) panel.anchoredPosition = DragHandle.Clamp(panel, home);
      PointCollapseArrow();
    }

    // The tree gets the height it wants, unless that makes the panel taller than it may be: then
    // it is cut down to fit, but never below two rows.
    void FitTree() {
      treeScroll.gameObject.SetActive(rows.Count > 0);
      LayoutRebuilder.ForceRebuildLayoutImmediate(treeContent);
      var wanted = LayoutUtility.GetPreferredHeight(treeContent);
      SetTreeHeight(wanted);
      LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
      var over = panel.rect.height - MaxPanelHeight();
      if (over <= 0f) return;
      // Cut by the overflow, but never below two item cells high.
      SetTreeHeight(Mathf.Max(ui.ItemCellSize.y * 2f, Mathf.Floor(wanted - over)));
      LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
    }

    void SetTreeHeight(float h) {
      treeLayout.preferredHeight = h;
      treeLayout.minHeight = h;
    }

    float MaxPanelHeight() {
      var screen = host.rect.height;
      var full = screen - ScreenMargin;
      if (DockedBottom) return full;
      // The panel may reach from its top to near the screen bottom, but never less than half the
      // screen. On a 1080 high screen, top at -600 gives 472, raised to 540.
      return Mathf.Clamp(screen + home.y - ScreenMargin, Mathf.Round(screen * 0.5f), full);
    }

    void PointCollapseArrow() {
      // A y of -1 means the panel is near the bottom edge, and the arrow turns over.
      GameUi.SetArrowAngle(collapseButton, EdgesNear(panel).y < 0 ? 180f : 0f);
    }

    bool OnRightHalf(float x, float w) => x + w * 0.5f >= host.rect.width * 0.5f;

    /// <summary>
    /// Home x at or below 0 means docked left and at or above 50000 means docked right; DockTo
    /// writes 100000 as the right and bottom marker, and these thresholds read it back.
    /// </summary>
    bool DockedLeft => home.x <= 0f;
    bool DockedRight => home.x >= 50000f;
    bool DockedTop => home.y >= 0f;
    bool DockedBottom => home.y <= -50000f;

    // The ribbon sits where the panel's header would be, on the side of the screen it is held on.
    Vector2 RibbonPosition() {
      var x = DockedLeft ? 0f
        : DockedRight ? 100000f
        : home.x + headerTopLeft.x + (rightSide ? headerWidth - ribbon.rect.width : 0f);
      var y = DockedTop ? 0f : DockedBottom ? -100000f : home.y + headerTopLeft.y;
      return new Vector2(x, y);
    }

    // Which screen edges the shown rect is within docking distance of: -1 left or bottom,
    // 1 right or top, 0 none.
    Vector2Int EdgesNear(RectTransform shown) {
      var pos = shown.anchoredPosition;
      var size = shown.rect.size;
      var screen = host.rect.size;
      var x = pos.x <= DockDistance ? -1 : screen.x - (pos.x + size.x) <= DockDistance ? 1 : 0;
      // The top-left pivot makes y 0 at the top of the screen and negative going down, so -pos.y
      // is the gap above and size.y - pos.y is where the bottom edge sits. On a 1080 high screen,
      // a 300 high rect at y -776 ends at 1076, 4 from the bottom, so it counts as bottom.
      var y = -pos.y <= DockDistance ? 1 : screen.y - (size.y - pos.y) <= DockDistance ? -1 : 0;
      return new Vector2Int(x, y);
    }

    void DockTo(RectTransform shown) {
      var edges = EdgesNear(shown);
      if (edges.x != 0) {
        home.x = edges.x < 0 ? 0f : 100000f;
        rightSide = edges.x > 0;
      }
      if (edges.y != 0) home.y = edges.y > 0 ? 0f : -100000f;
      // Keeps x at or above 0 and y at or below 0, so a saved place never looks like the "no saved
      // place" case that FinishLayout tests for (x below 0 or y above 0).
      home.x = Mathf.Max(0f, home.x);
      home.y = Mathf.Min(0f, home.y);
    }

    void Dropped(RectTransform shown) {
      var pos = shown.anchoredPosition;
      if (shown == ribbon) {
        rightSide = OnRightHalf(pos.x, ribbon.rect.width);
        // This is the reverse of RibbonPosition: the header offset is taken back out, so home
        // stays the panel's top left.
        home = pos - headerTopLeft - new Vector2(rightSide ? headerWidth - ribbon.rect.width : 0f, 0f);
      } else {
        home = pos;
        rightSide = OnRightHalf(pos.x, width);
      }
      DockTo(shown);
      SavePosition();
      // The next Tick relays the panel out from the new home.
      MarkDirty();
    }

    void Collapse() {
      // Docks before collapsing, so the ribbon lands on the edge the panel was near.
      DockTo(panel);
      SavePosition();
      todo.SetPanelCollapsed(true);
    }

    void SavePosition() {
      todo.PanelX.Value = home.x;
      todo.PanelY.Value = home.y;
    }

    // --- gamepad ---------------------------------------------------------------

    void BuildPad() {
      nav = new PadNav(ui, host);
      hints = new PadHintBar(ui, host);
    }

    // What there is to do from the gamepad about the panel, called once a frame.
    // Nothing before the panel has been built.
    public void PadTick(bool pickerOpen) {
      if (nav == null) return;

      if (!padActive) {
        if (hidden || pickerOpen || !PadInput.ChordDown()) return;
        // With a window of the game's own open, the pad belongs to it.
        if (PadInput.GameWindowOpen) { LogRefused("a game window is open"); return; }
        Enter();
        return;
      }

      // A window of the game's own can open over the panel: the pad is theirs then.
      if (hidden || !PadInput.Active || PadInput.GameWindowOpen) { Leave(); return; }

      // A window on top of this one owns the pad: what is behind it does not move until it is closed.
      if (pickerOpen) {
        nav.Hide();
        hints.Hide();
        hintKey = null;
        return;
      }

      // B, or the chord again, hands the pad back.
      if (PadInput.Down(Pad.B) || PadInput.ChordDown()) { Leave(); return; }

      var targets = PadTargets();
      nav.Sync(targets);
      // With nothing focused, the first target gets the focus.
      if (nav.Current == null && targets.Count > 0) nav.Focus(targets[0]);

      // Left and right on a target that can be adjusted turn it by one instead of moving.
      foreach (var step in PadInput.Steps) {
        var current = nav.Current;
        if (current != null && step.x != 0 && current.Adjust != null) current.Adjust(step.x);
        else nav.Move(targets, step);
      }
      if (PadInput.Down(Pad.A)) { nav.Current?.Press?.Invoke(); return; }
      if (PadInput.Down(Pad.RB) && nav.Current?.Alt != null) { nav.Current.Alt(); return; }
      if (PadInput.Down(Pad.X) && takeRow.activeInHierarchy) { TakeFromStorage(); return; }
      if (PadInput.Down(Pad.Y)) { openPicker(); return; }
      ShowHints(nav.Current);
    }

    void Enter() {
      padActive = true;
      padRefused = null;
      hintKey = null;            // and therefore written again, rather than left blank
      PadInput.Flush();
      // Clear leads the list on a tracked craft, so the focus starts past it.
      var targets = PadTargets();
      nav.Focus(targets.Find(t => t.Key != "clear") ?? (targets.Count > 0 ? targets[0] : null));
      Plugin.Log.LogInfo("Gamepad: focus on the panel");
    }

    // The frame the pad is let go on is stamped, so PadBlocks still covers the game's own update
    // reading the same press.
    void Leave() {
      if (!padActive) return;
      padActive = false;
      padExitFrame = Time.frameCount;
      nav.Clear();
      hints.Hide();
      PadInput.ReleaseHeld();
      Plugin.Log.LogInfo("Gamepad: focus left the panel");
    }

    // Saying why it was refused, once.
    void LogRefused(string why) {
      if (padRefused == why) return;
      padRefused = why;
      Plugin.Log.LogInfo("Gamepad: the panel can't take the focus, " + why
        + (LazyWindowsStackController.ActiveWindow != null
          ? " (" + LazyWindowsStackController.ActiveWindow.GetType().Name + ")" : ""));
    }

    // Rewritten only when what would show on it actually changes.
    void ShowHints(PadTarget current) {
      var takes = takeRow.activeInHierarchy;
      // The key holds everything the bar shows, so an unchanged selection does not rewrite it
      // every frame.
      string key = current?.Key + "|" + takes + "|" + current?.PressLabel + "|" + current?.AdjustLabel + "|" + current?.AltLabel;
      if (key == hintKey) return;
      hintKey = key;

      hints.Show(PadHintBar.Line(
        current?.PressLabel != null ? PadHintBar.Tip(current.PressLabel.Value, Pad.A) : null,
        current?.AdjustLabel != null ? PadHintBar.Tip(current.AdjustLabel.Value, Pad.DLeft, Pad.DRight) : null,
        current?.AltLabel != null ? PadHintBar.Tip(current.AltLabel.Value, Pad.RB) : null,
        takes ? PadHintBar.Tip(Str.PadTake, Pad.X) : null,
        PadHintBar.Tip(Str.Add, Pad.Y),
        PadHintBar.Tip(Str.PadBack, Pad.B)));
    }

    // What there is to point at right now, in reading order.
    List<PadTarget> PadTargets() {
      // The same list is cleared and refilled on every call, so a result is good only until the
      // next call.
      padTargets.Clear();
      if (ribbon.gameObject.activeSelf) {
        PadButton("plus", ribbonPlus, Str.Add);
        PadButton("unroll", expandButton, Str.PadSelect);
      } else if (todo.Active) {
        PadButton("clear", closeButton, Str.PadClear);
        foreach (var row in rows) {
          if (row.Root == null) continue;
          var path = row.Path;
          var coverId = row.CoverId;
          padTargets.Add(new PadTarget {
            Key = "row:" + path,
            Rect = (RectTransform)row.Root.transform,
            Scroll = treeScroll,
            Press = row.CanExpand ? (() => todo.ToggleCollapsed(path)) : null,
            PressLabel = row.CanExpand ? (row.Expanded ? Str.PadCollapse : Str.PadExpand) : null,
            // A need with several recipes turns through them with left and right.
            Adjust = row.HasChoice ? (d => CycleChoice(path, d)) : null,
            AdjustLabel = row.HasChoice ? Str.PadRecipe : null,
            // RB marks the need as covered, or not.
            Alt = row.CoverId != null ? (() => todo.ToggleCovered(coverId)) : null,
            AltLabel = row.CoverId != null ? (row.Covered ? Str.Uncover : Str.Cover) : null,
          });
        }
        PadButton("take", takeButton, Str.PadTake);
      } else {
        PadButton("add", addButton, Str.Add);
        PadButton("roll", collapseButton, Str.PadSelect);
      }
      return padTargets;
    }
    readonly List<PadTarget> padTargets = new();

    void PadButton(string key, LazyButton button, Str label) {
      // Only buttons that are shown and can be pressed become targets.
      if (button == null || !button.gameObject.activeInHierarchy || !button.interactable) return;
      padTargets.Add(new PadTarget {
        Key = key, Rect = (RectTransform)button.transform,
        Press = () => button.onClick.Invoke(), PressLabel = label,
      });
    }

    // One drawn line of the tree.
    sealed class Row {
      public string Path;
      public string CoverId;         // the need's id, used to mark it covered
      public bool Covered;
      public bool CanExpand;
      public bool Expanded;
      public bool HasChoice;
      public GameObject Root;
      public LazyButton Expander;
      public UIItemCell Cell;
      public TextMeshProUGUI Name;
      public TextMeshProUGUI Sub;
      public TextMeshProUGUI Stock;
      public TextMeshProUGUI Ground;
    }
  }
}
