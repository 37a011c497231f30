/*
 * Shows a dialog over the game with a search box and a list of recipe results grouped by section,
 * plus a details pane with the selected recipe's output, its ingredients and a quantity. Build
 * must run once before Open, which takes a RecipeCatalog and rebuilds the list from its sections;
 * Close hands every cell back through the ui release calls. Tick runs each frame while open and
 * handles, in order, the delayed search focus, a pending double-click confirm, gamepad input,
 * Escape and Enter, the delayed filter and held count changes. Mouse clicks, Enter and pad A all
 * go through Select and Confirm, and Confirm closes the picker before passing the recipe and count
 * to the onConfirm callback. Rebuilding or filtering the list marks the cached pad targets stale,
 * so the next pad tick gathers them again from what is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftTodo {
    /// <summary>Searchable grid of the recipes the player can already make.</summary>
    internal sealed class RecipePicker {
        /// <summary>
        /// One recipe in the list. Tab mode sets Preview and leaves Slot null, grid mode does the
        /// reverse, and Cell is the cell that is drawn and clicked in both modes.
        /// </summary>
        private sealed class Entry {
            public Recipe Recipe;
            public UIItemCell Cell;
            public UICraftPreviewItemCell Preview;
            public GameObject Slot;
            /// <summary>
            /// The object that filtering shows or hides: the preview cell in tab mode, the slot in
            /// grid mode.
            /// </summary>
            public GameObject Root => Preview != null ? Preview.gameObject : Slot;
        }

        /// <summary>One recipe sheet - a browse tab plus its grid of result icons.</summary>
        private sealed class SectionView {
            /// <summary>
            /// Tab mode fills Separator, Tab and TabCell, grid mode fills Grid, and both fill
            /// Header; the SetActive helpers and ClearList skip any field left null.
            /// </summary>
            public RecipeSection Section;
            public UICraftsTabSeparatorWidget Separator;
            public TextMeshProUGUI Header;
            public UICraftsTabWidget Tab;
            public UICraftPreviewItemCell TabCell;
            public GameObject Grid;
            public readonly List<Entry> Entries = new();
            /// <summary>
            /// Goes false when the filter leaves no entry of this section showing; Enter's
            /// top-result pick, UpdateSeparators, JumpSection and PadTargets all skip such
            /// sections.
            /// </summary>
            public bool Visible = true;
        }

        /// <summary>
        /// One details-pane row per ingredient (row object, item cell, label); RedrawDetails grows
        /// or shrinks this to the selected recipe's need count and reuses rows by index.
        /// </summary>
        private readonly List<(GameObject, UIItemCell, TextMeshProUGUI)> needRows = new();
        private readonly List<SectionView> sections = new();

        /// <summary>
        /// Seconds after the last keystroke before the filter runs, measured on Time.unscaledTime
        /// so timeScale does not stretch it.
        /// </summary>
        private const float FilterDelay = 0.2f;
        /// <summary>
        /// Longest gap, in unscaled seconds, between two presses on the same recipe that still
        /// counts as a double-click.
        /// </summary>
        private const float DoubleClickTime = 0.35f;
        /// <summary>
        /// Upper bound SetCount clamps the quantity to; the lower bound is 1.
        /// </summary>
        private const int MaxCount = 999;

        private readonly GameUi ui;
        private readonly Action<Recipe, int> onConfirm;
        /// <summary>
        /// Turns a held direction into repeated count steps; Open and every Select reset it so a
        /// hold does not carry over to another recipe.
        /// </summary>
        private readonly HoldRepeatValueChanger hold = new();

        private RecipeCatalog catalog;
        private RectTransform host;
        private RectTransform window;
        private TMP_InputField search;
        private ScrollRect listScroll;
        private RectTransform listContent;
        private TextMeshProUGUI emptyLabel;
        private UIItemCell detailOutput;
        private TextMeshProUGUI detailName;
        private TextMeshProUGUI detailBench;
        private RectTransform needsRoot;
        private TextMeshProUGUI countLabel;
        private LazyButton plusButton;
        private LazyButton minusButton;
        private LazyButton addButton;
        private GameObject countRow;
        /// <summary>
        /// The chosen recipe and the cell that carries its highlight; null means nothing is chosen,
        /// which hides the count row and disables the add button.
        /// </summary>
        private Recipe selected;
        private UIItemCell selectedCell;
        /// <summary>
        /// Double-click tracking; ClearList nulls lastPressed so a press after a rebuild never
        /// pairs with one from before it.
        /// </summary>
        private Recipe lastPressed;
        private float lastPressTime;
        private int count = 1;
        /// <summary>
        /// Unscaled time when the pending filter is due, or -1 when none is pending; appliedFilter
        /// holds the last trimmed query so an unchanged query is skipped.
        /// </summary>
        private float filterAt = -1f;
        private string appliedFilter = "";
        /// <summary>
        /// Ticks left before the search field takes focus; Open sets it to 2.
        /// </summary>
        private int focusFrames;
        /// <summary>
        /// Set by a double-click and consumed on the next Tick.
        /// </summary>
        private bool confirmNextTick;
        /// <summary>
        /// Starts at -10 so BlocksInput is false before the first close: any frame count minus -10
        /// is at least 10, well past the one-frame window.
        /// </summary>
        private int closedFrame = -10;
        private PadNav nav;
        private PadHintBar hints;
        /// <summary>
        /// padOn is whether pad mode is engaged; hintShown and hintHasCount record what the hint
        /// bar last showed, so it is only sent again when the selection state changes.
        /// </summary>
        private bool padOn;
        private int openedFrame;
        private bool hintHasCount;
        private bool hintShown;
        /// <summary>
        /// Cached pad targets, and the entries behind them keyed by recipe Id, gathered again by
        /// PadTargets when stale.
        /// </summary>
        private readonly List<PadTarget> padTargets = new();
        private readonly Dictionary<string, Entry> padEntries = new();
        private bool padTargetsStale = true;
        /// <summary>
        /// Frame up to which PadTargets gathers again on every call even when not stale, so
        /// positions read just after a rebuild are read again a couple of frames later.
        /// </summary>
        private int padTargetsSettleUntil;

        /// <summary>True while the picker is up.</summary>
        public bool IsOpen => host != null && host.gameObject.activeSelf;

        /// <summary>True for a couple of frames after it closed, so the same input that
        /// cancelled it cannot also close the window behind it.</summary>
        public bool BlocksInput => IsOpen || Time.frameCount - closedFrame <= 1;

        /// <summary>
        /// The dialog window rect, null until Build has run.
        /// </summary>
        public RectTransform Root => window;

        public RecipePicker(GameUi ui, Action<Recipe, int> onConfirm) {
            this.ui = ui;
            this.onConfirm = onConfirm;
        }

        /// <summary>
        /// Creates the whole dialog once under a new host and leaves it hidden; Open, Tick and
        /// Close all assume the fields set here exist. The details pane is six cells wide, clamped
        /// to 140..200: a 30-unit cell gives 180, a 40-unit cell gives 240, clamped to 200.
        /// </summary>
        public void Build() {
            host = ui.MakeHost("CraftTodo_Picker", GameUi.PickerSorting);

            // dim the game behind us so the grid reads as a dialog
            RectTransform blocker = ui.NewRect("Blocker", host);
            GameUi.Stretch(blocker, 0, 0, 0, 0);
            blocker.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.30f);

            float cell = ui.ItemCellSize.x;
            // the list is as wide as the game's own grid column plus its scrollbar
            float listWidth = Mathf.Round(ui.ListWidth + ui.ScrollbarWidth);
            float detailsWidth = Mathf.Round(Mathf.Clamp(cell * 6f, 140f, 200f));

            window = ui.NewRect("Window", host);
            RectOffset inset = ui.AddWindowChrome(window, Loc.T(Str.PickerTitle), Close, out _,
                out _);
            // Width is list plus details plus the 8-unit gap and the chrome inset, capped at host
            // width minus 16. Height is 80% of the host, at least 260, but never above host height
            // minus 24: a 1000-high host gives 800; a 300-high host gives max(260, 240) = 260,
            // under the 276 cap.
            float width = Mathf.Min(host.rect.width - 16f,
                listWidth + detailsWidth + 8f + inset.horizontal);
            float height = Mathf.Min(host.rect.height - 24f,
                Mathf.Max(260f, Mathf.Round(host.rect.height * 0.80f)));
            window.anchorMin = window.anchorMax = window.pivot = new Vector2(0.5f, 0.5f);
            window.sizeDelta = new Vector2(Mathf.Round(width), Mathf.Round(height));
            window.anchoredPosition = Vector2.zero;
            GameUi.VLayout(window, 4, TextAnchor.UpperLeft, inset).childForceExpandHeight = false;

            RectTransform body = ui.NewRect("Body", window);
            GameUi.HLayout(body, 8, TextAnchor.UpperLeft).childForceExpandHeight = true;
            GameUi.Layout(body, -1, 0, 1, 1, 0, 0);

            // left: search box over the tabbed, searchable recipe list
            RectTransform left = ui.NewRect("List", body);
            GameUi.VLayout(left, 4, TextAnchor.UpperLeft).childForceExpandHeight = false;
            GameUi.Layout(left, listWidth, -1, 0, 1, listWidth, 0);
            search = ui.MakeInputField(left, Loc.T(Str.SearchHint),
                Mathf.Round(Mathf.Max(14f, cell * 0.7f)));
            // Each edit pushes the deadline forward, so the filter runs once, FilterDelay after
            // the last keystroke, not on every character.
            search.onValueChanged.AddListener(_ => filterAt = Time.unscaledTime + FilterDelay);
            listScroll = ui.MakeScroll(left, out listContent, false);
            GameUi.Layout(listScroll, -1, 0, 1, 1, 0, 0);
            emptyLabel = ui.MakeLabel(left, Loc.T(Str.NoRecipes), TextKind.Small);
            // Hidden until Open or ApplyFilter finds nothing to show.
            emptyLabel.gameObject.SetActive(false);

            // right: selected recipe, its ingredients, the quantity and the add button
            RectTransform right = ui.NewRect("Details", body);
            GameUi.VLayout(right, 4, TextAnchor.UpperLeft).childForceExpandHeight = false;
            GameUi.Layout(right, detailsWidth, -1, 1, 1, 0, 0);

            RectTransform head = ui.NewRect("Recipe", right);
            GameUi.HLayout(head, 4, TextAnchor.MiddleLeft);
            RectTransform outputSlot = ui.MakeSlot(head, ui.ItemCellSize, "Output");
            detailOutput = ui.GetItemCell(outputSlot);
            RectTransform text = ui.NewRect("Text", head);
            GameUi.VLayout(text, 0, TextAnchor.MiddleLeft);
            GameUi.Layout(text, 0, -1, 1, -1, 0, -1);
            detailName = ui.MakeLabel(text, "", TextKind.Body, TextAlignmentOptions.MidlineLeft);
            detailBench = ui.MakeLabel(text, "", TextKind.Small, TextAlignmentOptions.MidlineLeft);

            needsRoot = ui.NewRect("Needs", right);
            GameUi.VLayout(needsRoot, 2, TextAnchor.UpperLeft);
            RectTransform spacer = ui.NewRect("Spacer", right);
            GameUi.Layout(spacer, -1, 0, 1, 1, 0, 0);

            RectTransform countRect = ui.NewRect("Count", right);
            GameUi.HLayout(countRect, 4, TextAnchor.MiddleCenter);
            // The minus and plus buttons get no click handler; Tick reads whether the pointer
            // holds them and steps the count through the hold changer.
            minusButton = ui.MakeButton(countRect, ButtonKind.Minus, null, null,
                false);
            countLabel = ui.MakeLabel(countRect, "1", TextKind.Body, TextAlignmentOptions.Center);
            GameUi.Layout(countLabel, 28, -1, 0, -1, 28, -1);
            plusButton = ui.MakeButton(countRect, ButtonKind.Plus, null, null,
                false);
            countRow = countRect.gameObject;

            RectTransform buttons = ui.NewRect("AddRow", right);
            GameUi.HLayout(buttons, 0, TextAnchor.MiddleCenter);
            addButton = ui.MakeButton(buttons, ButtonKind.Primary, Loc.T(Str.Add), Confirm,
                false);

            // Creates the pad navigator and hint bar under the same host, so they show and hide
            // with it.
            BuildPad();

            // Starts hidden, so IsOpen stays false until Open.
            host.gameObject.SetActive(false);
        }

        /// <summary>
        /// Releases the list cells, the need rows and the details output cell; it does not hide or
        /// destroy the host.
        /// </summary>
        public void Dispose() {
            ClearList();
            ClearNeeds();
            if (detailOutput != null) ui.ReleaseItemCell(detailOutput);
            detailOutput = null;
        }

        /// <summary>
        /// Refreshes the catalog's inventory, resets the search, count and hold state, rebuilds the
        /// list and clears the selection. Calling it again while open rebuilds from scratch, since
        /// BuildList clears the old list first.
        /// </summary>
        public void Open(RecipeCatalog value) {
            catalog = value;
            host.gameObject.SetActive(true);
            // draw above any machine page that was already up
            host.SetAsLastSibling();
            catalog.RefreshInventory(true);

            // SetTextWithoutNotify keeps the clear from firing onValueChanged and scheduling a
            // filter; filterAt is reset just below for the same reason.
            search.SetTextWithoutNotify("");
            appliedFilter = "";
            filterAt = -1f;
            count = 1;
            hold.Reset();

            BuildList();
            // The rebuilt list shows every recipe, so the note shows only when there are none.
            emptyLabel.gameObject.SetActive(catalog.Recipes.Count == 0);
            // Drops any selection and draws the placeholder details.
            Select(null, null);

            // start at the top of the list
            listScroll.verticalNormalizedPosition = 1f;
            // The search field takes focus two ticks from now, once the window has drawn.
            focusFrames = 2;
            // Runs after BuildList so FocusFirst has targets to pick from.
            PadOpened();
            Plugin.Log.LogInfo($"Recipe picker opened with {catalog.Recipes.Count} recipes");
        }

        /// <summary>
        /// Does nothing when already hidden. Pad state goes first, then the list and need cells are
        /// released, and closedFrame is stored for BlocksInput.
        /// </summary>
        public void Close() {
            if (!IsOpen) return;
            PadClosed();
            // give the keyboard back before the field goes away
            if (search.isFocused) search.DeactivateInputField();
            ClearList();
            ClearNeeds();
            selected = null;
            selectedCell = null;
            // Drops a double-click still pending at close so it cannot fire after a later Open.
            confirmNextTick = false;
            closedFrame = Time.frameCount;
            host.gameObject.SetActive(false);
        }

        /// <summary>
        /// Copies the recipe and count before Close, which nulls selected.
        /// </summary>
        private void Confirm() {
            if (selected == null) return;
            Recipe recipe = selected;
            int quantity = count;
            // close first, so the handler runs with the picker already gone
            Close();
            onConfirm(recipe, quantity);
        }

        /// <summary>
        /// Must run each frame while open. IsOpen is checked again after PadTick because pad B or A
        /// can close the picker there.
        /// </summary>
        public void Tick() {
            if (!IsOpen) return;

            // claim the search field once the window has drawn, unless the pad is in use
            if (focusFrames > 0 && --focusFrames == 0 && !padOn) {
                search.Select();
                search.ActivateInputField();
            }
            if (confirmNextTick) {
                // applied one frame late, so the first click of a double-click has
                // had a chance to draw and reveal the details before confirming
                confirmNextTick = false;
                Confirm();
                return;
            }

            PadTick();
            if (!IsOpen) return;

            if (Input.GetKeyDown(KeyCode.Escape)) {
                Close();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
                // apply a pending filter now, so Enter acts on what was typed
                if (filterAt >= 0f) ApplyFilter();
                // With no selection, the first Enter picks the top visible result and a second
                // Enter confirms it.
                if (selected == null) {
                    // nothing selected yet, so Enter means the top result
                    Entry first = sections.Where(s => s.Visible).SelectMany(s => s.Entries)
                        .FirstOrDefault(e => e.Root.activeSelf);
                    if (first != null) Select(first.Recipe, first.Cell);
                } else {
                    Confirm();
                }
                return;
            }

            // Runs the filter once its delay has passed.
            if (filterAt >= 0f && Time.unscaledTime >= filterAt) ApplyFilter();

            // Count changes only apply with a recipe selected; a pointer held on plus or minus
            // takes priority over the triggers, and SetCount keeps the result within 1..999.
            if (selected != null) {
                int direction = HoldRepeatValueChanger.GetPointerHoldDirection(plusButton, minusButton);
                hold.Tick(direction != 0 ? direction : PadCountDirection(), d => SetCount(count + d));
            }
        }

        // ---- list ----

        private void BuildList() {
            // Releases any earlier sections and cells before building new ones.
            ClearList();

            bool useTabs = ui.UseCraftTabs;
            if (useTabs) {
                // the vanilla content inset, which puts the rows at the same x
                // they have in a workbench
                GameUi.CopyLayout(ui.ListContentSource, listContent.gameObject);
            }
            // Added only if absent, so repeated opens, or a layout copied from the game list, do
            // not stack a second component.
            if (listContent.GetComponent<VerticalLayoutGroup>() == null) {
                GameUi.VLayout(listContent, 2, TextAnchor.UpperLeft);
            }
            if (listContent.GetComponent<ContentSizeFitter>() == null) {
                listContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                    ContentSizeFitter.FitMode.PreferredSize;
            }

            // One view per catalog section. A section that throws is logged and its view stays in
            // the list with whatever was built, so ClearList still releases those parts.
            foreach (RecipeSection section in catalog.Sections) {
                SectionView view = new() { Section = section };
                sections.Add(view);
                try {
                    if (useTabs) BuildTabSection(view);
                    else BuildGridSection(view);
                } catch (Exception ex) {
                    Plugin.Log.LogWarning(
                        $"Picker section '{section.Name}' failed: {ex}");
                }
            }
            UpdateSeparators();
            RebuildListLayout();
        }

        /// <summary>One game browse tab for the sheet, with a flat grid of this
        /// sheet's results under it - the same tab + items structure a workbench
        /// uses, so the icon alignment comes from the game rather than the mod.</summary>
        private void BuildTabSection(SectionView view) {
            // Adds a separator, caption, tab widget and tab icon, then one preview cell per recipe
            // inside the tab's container; a recipe whose preview cell comes back null is left out.
            view.Separator = ui.GetSeparator(listContent);
            view.Header = SectionHeader(view.Section.Name);

            view.Tab = ui.GetTabWidget(listContent, out Transform tabs);
            view.TabCell = ui.GetTabPreviewCell(tabs, view.Section.IconWgoId);

            foreach (Recipe recipe in view.Section.Recipes) {
                UICraftPreviewItemCell preview = ui.GetRecipePreviewCell(tabs);
                if (preview == null) continue;
                Entry entry = new() { Recipe = recipe, Preview = preview,
                    Cell = preview.uiItemCell };
                DrawEntry(entry);
                view.Entries.Add(entry);
            }
        }

        /// <summary>Fallback for when the game's widgets are not reachable: a plain
        /// grid of the same item cells.</summary>
        private void BuildGridSection(SectionView view) {
            view.Header = SectionHeader(view.Section.Name);

            RectTransform grid = ui.NewRect("Grid " + view.Section.Name, listContent);
            GridLayoutGroup layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = ui.ItemCellSize;
            layout.spacing = new Vector2(2, 2);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Columns = floor((ListWidth + 2) / (cell + 2)), at least 1; the +2 allows for one
            // fewer gap than cells. For example, width 250 and cell 30 gives 252 / 32 = 7 columns,
            // which take 7×30 + 6×2 = 222 units.
            layout.constraintCount = Mathf.Max(1,
                Mathf.FloorToInt((ui.ListWidth + 2) / (ui.ItemCellSize.x + 2)));
            view.Grid = grid.gameObject;

            foreach (Recipe recipe in view.Section.Recipes) {
                RectTransform slot = ui.MakeSlot(grid, ui.ItemCellSize, recipe.Id);
                UIItemCell cell = ui.GetItemCell(slot);
                // With no cell to draw into, the empty slot is destroyed and the recipe is left
                // out.
                if (cell == null) {
                    UnityEngine.Object.Destroy(slot.gameObject);
                    continue;
                }
                Entry entry = new() { Recipe = recipe, Cell = cell, Slot = slot.gameObject };
                DrawEntry(entry);
                view.Entries.Add(entry);
            }
        }

        /// <summary>
        /// Caption height is font size + 2, at least 10: a 12-point font gives 14.
        /// </summary>
        private TextMeshProUGUI SectionHeader(string name) {
            TextMeshProUGUI header = ui.MakeLabel(listContent, name, TextKind.Small,
                TextAlignmentOptions.MidlineLeft);
            // a fresh caption has no measured height yet, so reserve one up front
            // rather than let it collapse to zero
            float height = Mathf.Max(10, header.fontSize + 2);
            header.rectTransform.sizeDelta = new Vector2(ui.ListWidth, height);
            GameUi.Layout(header, ui.ListWidth, height, 0, 0, 0, height);
            return header;
        }

        private void DrawEntry(Entry entry) {
            // flush first, like the game's own widgets do - without it a reused
            // cell shows its previous (or empty) state until the next hover
            UIItemCell cell = entry.Cell;
            Recipe recipe = entry.Recipe;
            cell.Flush(true);
            recipe.DrawOutput(cell, 1);
            // Each cell's press handler captures its own recipe and runs through Plugin.Safe.
            cell.OnItemCellPress = c => Plugin.Safe(() => OnRecipePressed(recipe, c));
        }

        /// <summary>
        /// A second press on the same recipe within DoubleClickTime, while that recipe is selected,
        /// queues a confirm; any other press selects. A press at 10.00 selects, and one at 10.30
        /// queues the confirm for the next Tick.
        /// </summary>
        private void OnRecipePressed(Recipe recipe, UIItemCell cell) {
            float now = Time.unscaledTime;
            // a second click on the recipe already selected adds it straight to the todo
            bool doubleClick = ReferenceEquals(lastPressed, recipe)
                && now - lastPressTime <= DoubleClickTime;
            lastPressed = recipe;
            lastPressTime = now;

            if (doubleClick && ReferenceEquals(selected, recipe)) {
                confirmNextTick = true;
                return;
            }
            Select(recipe, cell);
        }

        // ---- filtering ----

        private void ApplyFilter() {
            filterAt = -1f;
            string query = (search.text ?? "").Trim();
            if (query == appliedFilter) return;
            appliedFilter = query;

            int visible = 0;
            foreach (SectionView view in sections) {
                int found = 0;
                foreach (Entry entry in view.Entries) {
                    bool show = query.Length == 0
                        || entry.Recipe.SearchText.IndexOf(query,
                            StringComparison.CurrentCultureIgnoreCase) >= 0;
                    if (entry.Root.activeSelf != show) entry.Root.SetActive(show);
                    if (show) found++;
                }
                // A section shows only when at least one of its entries matched.
                view.Visible = found > 0;
                SetActive(view.Header, view.Visible);
                SetActive(view.Tab, view.Visible);
                SetActive(view.Grid, view.Visible);
                visible += found;
            }
            UpdateSeparators();
            emptyLabel.gameObject.SetActive(visible == 0);
            RebuildListLayout();

            // back to the top rather than wherever the old list left off
            listScroll.verticalNormalizedPosition = 1f;
            // Visibility changed, so the cached pad targets no longer match what is on screen.
            PadTargetsChanged();

            // a selection that no longer shows is misleading - drop it
            if (selected != null && !sections.SelectMany(s => s.Entries)
                    .Any(e => ReferenceEquals(e.Recipe, selected) && e.Root.activeSelf)) {
                Select(null, null);
            }
        }

        /// <summary>Forces height measurement now, before the scroll rect is handed
        /// its normalized position.</summary>
        private void RebuildListLayout() {
            // Inner tab and grid layouts are rebuilt before listContent, so the content height
            // includes their new sizes.
            foreach (SectionView view in sections) {
                if (view.Tab != null && view.Tab.gameObject.activeSelf)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(
                        (RectTransform)view.Tab.transform);
                if (view.Grid != null && view.Grid.activeSelf)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(
                        (RectTransform)view.Grid.transform);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(listContent);
        }

        /// <summary>A divider above every visible section but the first, so the
        /// sheets read as groups the way the game's crafting menu does.</summary>
        private void UpdateSeparators() {
            // The first visible section gets no divider; grid mode has no separators, and
            // SetActive skips the null.
            bool first = true;
            foreach (SectionView view in sections) {
                SetActive(view.Separator, view.Visible && !first);
                if (view.Visible) first = false;
            }
        }

        /// <summary>
        /// Tab-mode entries go back through ReleasePreviewCell; grid-mode entries release their
        /// cell and destroy their slot. Tab widgets and separators are released, while captions and
        /// grids are destroyed outright.
        /// </summary>
        private void ClearList() {
            foreach (SectionView view in sections) {
                foreach (Entry entry in view.Entries) {
                    if (entry.Preview != null) ui.ReleasePreviewCell(entry.Preview);
                    else {
                        ui.ReleaseItemCell(entry.Cell);
                        if (entry.Slot != null) UnityEngine.Object.Destroy(entry.Slot);
                    }
                }
                if (view.TabCell != null) ui.ReleasePreviewCell(view.TabCell);
                if (view.Tab != null) ui.ReleaseTabWidget(view.Tab);
                if (view.Separator != null) ui.ReleaseSeparator(view.Separator);
                if (view.Header != null) UnityEngine.Object.Destroy(view.Header.gameObject);
                if (view.Grid != null) UnityEngine.Object.Destroy(view.Grid);
            }
            sections.Clear();
            lastPressed = null;
            PadTargetsChanged();
        }

        // ---- details ----

        private static void SetActive(Component c, bool active) {
            if (c != null && c.gameObject.activeSelf != active) c.gameObject.SetActive(active);
        }

        private static void SetActive(GameObject go, bool active) {
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }

        /// <summary>
        /// Removes the highlight from the old cell unless it is the same cell, highlights the new
        /// one and always resets the count to 1, even when the same recipe is picked again. Passing
        /// nulls clears the selection.
        /// </summary>
        private void Select(Recipe r, UIItemCell cell) {
            if (selectedCell != null && !ReferenceEquals(selectedCell, cell)) {
                selectedCell.SetWidgetState(ItemRelatedWidgetState.None);
            }
            selected = r;
            selectedCell = cell;
            if (cell != null) cell.SetWidgetState(ItemRelatedWidgetState.ConfirmHighlight);

            hold.Reset();
            count = 1;
            RedrawDetails();
        }

        private void SetCount(int value) {
            // Keeps the count within 1..MaxCount, then redraws the details with it.
            count = Mathf.Clamp(value, 1, MaxCount);
            RedrawDetails();
        }

        /// <summary>
        /// Draws the output at the chosen count, then updates the need rows. With nothing selected
        /// it shows the prompt text and releases the need rows.
        /// </summary>
        private void RedrawDetails() {
            bool has = selected != null;
            countRow.SetActive(has);
            addButton.interactable = has;
            if (detailOutput != null) {
                detailOutput.Flush(true);
                if (has) selected.DrawOutput(detailOutput, count);
                else detailOutput.DrawEmpty();
            }

            if (!has) {
                detailName.text = Loc.T(Str.PickRecipe);
                detailBench.text = Loc.T(Str.PickHint);
                ClearNeeds();
                return;
            }

            detailName.text = selected.Name;
            detailBench.text = selected.WorkbenchName;
            countLabel.text = count.ToString();

            int i;
            // Removes surplus rows from the end, then adds rows until there is one per need, then
            // fills each row by index.
            for (i = needRows.Count; i > selected.Needs.Count; i--) {
                (GameObject go, UIItemCell cell, _) = needRows[i - 1];
                ui.ReleaseItemCell(cell);
                UnityEngine.Object.Destroy(go);
                needRows.RemoveAt(i - 1);
            }
            while (needRows.Count < selected.Needs.Count) {
                RectTransform row = ui.NewRect("Need", needsRoot);
                GameUi.HLayout(row, 4, TextAnchor.MiddleLeft);
                RectTransform slot = ui.MakeSlot(row, ui.ItemCellSize, "Cell");
                UIItemCell cell = ui.GetItemCell(slot);
                TextMeshProUGUI label = ui.MakeLabel(row, "", TextKind.Small,
                    TextAlignmentOptions.MidlineLeft);
                GameUi.Layout(label, 0, -1, 1, -1, 0, -1);
                needRows.Add((row.gameObject, cell, label));
            }

            for (i = 0; i < selected.Needs.Count; i++) {
                NeedSpec need = selected.Needs[i];
                // BestVariant gives the item to show and how many the player owns; the amount
                // needed scales with the count, so 3 per craft at count 4 needs 12.
                ItemDef best = catalog.BestVariant(need, out int owned, null, 0);
                int amount = need.PerCraft * count;
                (_, UIItemCell cell, TextMeshProUGUI label) = needRows[i];
                if (cell != null) {
                    cell.Flush(true);
                    // Shows the needed amount alongside the owned count; with no matching variant
                    // a placeholder icon carries the amount instead.
                    if (best != null) cell.Draw(new Item(best.id, amount), true, owned, false, 1,
                        false, 0, true, true, false);
                    else cell.DrawCustom("i_placeholder", amount, false);
                }
                // Group needs, and needs with no variant, use the need's own name; otherwise the
                // best item's cleaned header is used.
                string header = need.Data.IsGroup || best == null
                    ? need.Name : RecipeCatalog.Clean(best.GetHeader());
                // Marks the ingredient as craftable when the catalog has at least one recipe that
                // makes it.
                label.text = catalog.RecipesFor(need).Count > 0
                    ? header + " <color=#9fd18b>(" + Loc.T(Str.Craftable) + ")</color>"
                    : header;
            }
        }

        private void ClearNeeds() {
            foreach ((GameObject go, UIItemCell cell, _) in needRows) {
                ui.ReleaseItemCell(cell);
                UnityEngine.Object.Destroy(go);
            }
            needRows.Clear();
        }

        // ---- pad ----

        private void BuildPad() {
            // Horizontal moves wrap around the row edges.
            nav = new PadNav(ui, host) { WrapHorizontal = true };
            hints = new PadHintBar(ui, host);
        }

        /// <summary>Remembers the frame the picker opened on; the pad ignores that
        /// frame so the press that opened the picker is not read again.</summary>
        private void PadOpened() {
            // Pad mode starts on at open only if the pad is already active, and then focuses the
            // first result.
            openedFrame = Time.frameCount;
            padOn = PadInput.Active;
            hintShown = false;
            nav.Clear();
            hints.Hide();
            if (padOn) FocusFirst();
        }

        private void PadClosed() {
            // Held pad buttons are released only when pad mode was on.
            if (padOn) PadInput.ReleaseHeld();
            padOn = false;
            nav.Clear();
            hints.Hide();
        }

        /// <summary>Right trigger to add another, left to take one back.</summary>
        private int PadCountDirection() {
            if (!padOn) return 0;
            // Right trigger gives +1, left gives -1, and both or neither give 0.
            return (PadInput.Held(Pad.RT) ? 1 : 0) - (PadInput.Held(Pad.LT) ? 1 : 0);
        }

        /// <summary>
        /// Leaves pad mode when the pad goes inactive. B closes even before pad mode engages; after
        /// that, the first pad input only turns pad mode on and focuses the first result.
        /// </summary>
        private void PadTick() {
            if (!PadInput.Active) {
                if (padOn) {
                    padOn = false;
                    nav.Clear();
                    hints.Hide();
                    hintShown = false;
                }
                return;
            }
            if (Time.frameCount == openedFrame) return;

            if (PadInput.Down(Pad.B)) {
                Close();
                return;
            }

            if (!padOn) {
                if (!PadInput.Any) return;
                padOn = true;
                FocusFirst();
                return;
            }

            // Keeps focus in step with the current targets, falling back to the first one when
            // focus was lost.
            List<PadTarget> targets = PadTargets();
            nav.Sync(targets);
            if (nav.Current == null && targets.Count > 0) {
                nav.Focus(targets[0]);
                SelectFocused();
            }

            // Each step queued this frame moves focus once, selecting the recipe it lands on.
            foreach (Vector2Int step in PadInput.Steps) {
                if (nav.Move(targets, step)) SelectFocused();
            }
            // left and right shoulder jump between sheets
            if (PadInput.Down(Pad.LB)) JumpSection(targets, -1);
            if (PadInput.Down(Pad.RB)) JumpSection(targets, 1);

            // add the selected recipe with the chosen count
            if (PadInput.Down(Pad.A) && selected != null) {
                Confirm();
                return;
            }

            bool hasCount = selected != null;
            // Sent only on the first tick in pad mode or when having a selection changes, since
            // the add and count tips depend on it.
            if (!hintShown || hasCount != hintHasCount) {
                hintShown = true;
                hintHasCount = hasCount;
                hints.Show(PadHintBar.Line(
                    hasCount ? PadHintBar.Tip(Str.Add, Pad.A) : null,
                    PadHintBar.Tip(Str.PadBack, Pad.B),
                    PadHintBar.Tip(Str.PadSection, Pad.LB, Pad.RB),
                    hasCount ? PadHintBar.Tip(Str.PadCount, Pad.LT, Pad.RT) : null));
            }
        }

        private void FocusFirst() {
            List<PadTarget> targets = PadTargets();
            if (targets.Count == 0) return;
            nav.Focus(targets[0]);
            SelectFocused();
        }

        /// <summary>Walking the results shows each one's needs, the way the mouse
        /// does - only a selection, never an add on its own.</summary>
        private void SelectFocused() {
            // Selects only when the recipe differs, because Select resets the count and browsing
            // back onto the same recipe should keep it.
            if (nav.Current == null || !padEntries.TryGetValue(nav.Current.Key, out Entry entry)) return;
            if (!ReferenceEquals(selected, entry.Recipe)) Select(entry.Recipe, entry.Cell);
        }

        private void JumpSection(List<PadTarget> targets, int delta) {
            if (nav.Current == null) return;
            string current = nav.Current.Key;
            // Finds the focused recipe's section by Id, then walks in the given direction to the
            // first visible section whose first showing entry is also a current target. It stops
            // at either end without wrapping.
            int start = sections.FindIndex(v => v.Entries.Any(e => e.Recipe.Id == current));
            if (start < 0) return;
            for (int i = start + delta; i >= 0 && i < sections.Count; i += delta) {
                Entry first = sections[i].Visible
                    ? sections[i].Entries.FirstOrDefault(e => e.Root != null && e.Root.activeInHierarchy)
                    : null;
                PadTarget target = first == null ? null :
                    targets.Find(t => t.Key == first.Recipe.Id);
                if (target != null) {
                    nav.Focus(target);
                    SelectFocused();
                    return;
                }
            }
        }

        private void PadTargetsChanged() {
            padTargetsStale = true;
            // Gather again on every call for the next two frames as well, while the layout
            // settles.
            padTargetsSettleUntil = Time.frameCount + 2;
            padTargets.Clear();
            padEntries.Clear();
        }

        /// <summary>Every result still showing; entries on a section's first row
        /// also reveal that section's caption when focused.</summary>
        private List<PadTarget> PadTargets() {
            // The cache is returned only when not stale and past the settle frame.
            if (!padTargetsStale && Time.frameCount > padTargetsSettleUntil) return padTargets;
            padTargetsStale = false;
            padTargets.Clear();
            padEntries.Clear();
            foreach (SectionView view in sections) {
                if (!view.Visible) continue;
                // The first showing entry sets the row's y; entries within 0.5 units of it are on
                // the first row and reveal the section caption when focused.
                float rowY = float.NaN;
                foreach (Entry entry in view.Entries) {
                    if (entry.Root == null || !entry.Root.activeInHierarchy) continue;
                    RectTransform rt = (RectTransform)entry.Root.transform;
                    if (float.IsNaN(rowY)) rowY = rt.position.y;
                    bool sameRow = Mathf.Abs(rt.position.y - rowY) < 0.5f;
                    // Keyed by recipe Id, so if an Id appears twice, the later entry replaces the
                    // earlier one in this map.
                    padEntries[entry.Recipe.Id] = entry;
                    padTargets.Add(new PadTarget {
                        Key = entry.Recipe.Id,
                        Rect = rt,
                        Scroll = listScroll,
                        // the section's caption, but only on its first row
                        Reveal = sameRow && view.Header != null
                            ? view.Header.rectTransform : null,
                        PressLabel = Str.Add
                    });
                }
            }
            return padTargets;
        }
    }
}
