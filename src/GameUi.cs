using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using System.Reflection;
using System.Text;

using HarmonyLib;

using LazyBearTechnology;

using TMPro;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CraftTodo
{
    /// <summary>The slice of the game's own interface we copy. All of it comes from objects the game
    /// builds, so the mod never guesses at a font size or an icon of its own. What cannot be copied
    /// from a live template is drawn as close to that style as we can manage.</summary>
    internal sealed class GameUi
    {
        /// <summary>
        /// Sorting order for a host built with MakeHost; a canvas with the higher PickerSorting
        /// draws above one given this value.
        /// </summary>
        public const int PanelSorting = 55;

        public const int PickerSorting = 390;

        /// <summary>
        /// Padding added on each side of a caption when a button grows to fit its text; also the
        /// fallback height of a drawn button and the width of its small kinds.
        /// </summary>
        private const float ButtonTextMargin = 14f;
        /// <summary>
        /// Width of the fallback scrollbar, and the floor applied to the width measured on the
        /// copied one.
        /// </summary>
        private const float PlainScrollbarWidth = 4f;

        /// <summary>
        /// The parent of the template holder and of every host MakeHost builds; NewRect also copies
        /// its layer.
        /// </summary>
        public RectTransform Root { get; private set; }

        /// <summary>The selection window's own frame: its largest bordered sliced or tiled image.</summary>
        public Image FrameSource { get; private set; }

        /// <summary>
        /// The craft window's list content object as read in Init, or null when that field or
        /// window is missing.
        /// </summary>
        public GameObject ListContentSource { get; private set; }

        /// <summary>
        /// Background sprite of the craft tab prefab; when set, GetTabPreviewCell draws tab icons
        /// through the cell's own Draw instead of setting the image by hand.
        /// </summary>
        public Sprite TabBackSprite { get; private set; }

        /// <summary>Whether the game's item-cell pool holds a prefab. Without one the panel draws plainly.</summary>
        public bool HasItemCellPool { get; private set; }

        /// <summary>True only when every piece of the craft tab widget was found, so nothing
        /// half-compatible is ever drawn.</summary>
        public bool UseCraftTabs { get; private set; }

        /// <summary>The width of the game's recipe list, or a fallback wide enough for a recipe row.</summary>
        public float ListWidth { get; private set; }

        /// <summary>
        /// Objects that Destroy removes: the template holder and each host returned by MakeHost.
        /// </summary>
        private readonly List<GameObject> owned = new List<GameObject>();
        /// <summary>
        /// Cleaned button clones parked under the holder, one per kind, which MakeButton
        /// instantiates; a later AddButtonTemplate of the same kind replaces the entry.
        /// </summary>
        private readonly Dictionary<ButtonKind, GameObject> buttons = new Dictionary<ButtonKind, GameObject>();
        /// <summary>
        /// Size of each button template, measured on the live source it was copied from, because
        /// MakeButton re-anchors every copy and needs that on-screen size rather than the parked
        /// clone's rect.
        /// </summary>
        private readonly Dictionary<GameObject, Vector2> templateSizes = new Dictionary<GameObject, Vector2>();
        /// <summary>
        /// Stripped text clones keyed by kind; after Init, Body and Small may point at the same
        /// object as Title when their own sources were missing.
        /// </summary>
        private readonly Dictionary<TextKind, TextMeshProUGUI> labels = new Dictionary<TextKind, TextMeshProUGUI>();
        /// <summary>
        /// Inactive parent of every template, so parked clones stay hidden and their components
        /// stay idle until copied out; set to null by Destroy.
        /// </summary>
        private Transform holder;
        /// <summary>
        /// The top canvas above Root, or null; hosts copy its shader channels and AddRibbon reads
        /// its reference pixels per unit.
        /// </summary>
        private Canvas rootCanvas;
        /// <summary>
        /// Path from the start button to its caption, so MakeButton writes a Primary caption into
        /// that text rather than the first text it finds.
        /// </summary>
        private string primaryLabelPath;
        /// <summary>
        /// Cleaned copy of the craft window's vertical scrollbar, and the width measured on the
        /// original.
        /// </summary>
        private GameObject scrollbarTemplate;
        private float scrollbarWidth;
        /// <summary>
        /// Sprite and image type of the craft list's FadeDown image, used for the fades
        /// AddScrollFades draws; with no sprite, no fades are drawn.
        /// </summary>
        private Sprite fadeSprite;
        private Image.Type fadeType;
        /// <summary>
        /// Height of each fade; stays 10 when no FadeDown image was found or its size could not be
        /// read.
        /// </summary>
        private float fadeHeight = 10f;

        // The window's own chrome: a copy of its frame and the paths within it to the header, the
        // title, the close button and the header's two decors. Stored as paths so they can be
        // found again in every copy.
        private GameObject chromeTemplate;
        /// <summary>
        /// Paths relative to the frame's root, resolved with Transform.Find in each copy of
        /// chromeTemplate.
        /// </summary>
        private string chromeHeaderPath, chromeTitlePath, chromeClosePath;
        /// <summary>
        /// Names of direct children of the header, not full paths, so they are looked up on the
        /// header transform.
        /// </summary>
        private string chromeDecorLeft, chromeDecorRight;
        /// <summary>
        /// Left, right, top and bottom padding for contents inside the copied chrome; replaced in
        /// HarvestChrome by the live layout group's sides and the header top padding.
        /// </summary>
        private RectOffset windowPadding = new RectOffset(24, 24, 47, 23);

        /// <summary>
        /// Size of the game's item cell; also the wheel step in MakeScroll and the unit of the
        /// fallback list width.
        /// </summary>
        public Vector2 ItemCellSize { get; private set; } = new Vector2(32f, 32f);

        // The item cell's arrow: its sprite, material, size, flip and sounds, from which our own
        // arrows are built.
        private Sprite arrowSprite;
        /// <summary>
        /// Set only when the harvested arrow image uses a material other than its default one.
        /// </summary>
        private Material arrowMaterial;
        /// <summary>
        /// Size of the arrow icon; keeps 14 by 8 when the harvested image could not be measured.
        /// </summary>
        private Vector2 arrowSize = new Vector2(14f, 8f);
        /// <summary>
        /// Product of the scale signs from the arrow image up to its button; for example an image
        /// at scale (1,1) under a parent at (-1,1) gives (-1,1), a mirrored arrow.
        /// </summary>
        private Vector2 arrowFlip = Vector2.one;
        /// <summary>
        /// The hover and click sound names read from the item cell's next button, or null when no
        /// arrow was harvested.
        /// </summary>
        private string arrowClickSound, arrowEnterSound;
        /// <summary>
        /// The preview cell's inherited data field, written directly to blank a recycled cell
        /// before it is handed out.
        /// </summary>
        private FieldInfo previewDataField;
        /// <summary>
        /// All-empty preview data used for that blanking.
        /// </summary>
        private UICraftPreviewItemCellData emptyPreviewData;
        /// <summary>
        /// The pooler's private map from component type to pool, read once so PoolPrefab can look
        /// at prefabs without taking an element out of a pool.
        /// </summary>
        private IDictionary poolsCache;

        /// <summary>
        /// False after Destroy clears holder, and also once Root is destroyed, since Unity's
        /// equality treats a destroyed object as null.
        /// </summary>
        public bool Alive => Root != null && holder != null;

        // ---------- discovery ----------

        public static GameUi Create()
        {
            // The only way to get an instance; Init throws when the game's GUIElements is not yet
            // available.
            GameUi ui = new GameUi();
            ui.Init();
            return ui;
        }

        private void Init()
        {
            // Discovery needs the game's GUI to exist, so calling Create too early throws instead
            // of building empty templates.
            GUIElements gui = GUIElements.Instance;
            if (gui == null) throw new InvalidOperationException("GUIElements not ready");

            // The UI fitter's rect is preferred; the outer root is the fallback.
            Component uiFitter = Field<Component>(gui, "uiFitter");
            // Field returns null for a missing or destroyed fitter, which sends the code to
            // gui.Root.
            Root = uiFitter != null ? uiFitter.transform as RectTransform : null;
            if (Root == null) Root = gui.Root;
            // Null when Root sits under no canvas; host canvases then keep their default shader
            // channels.
            rootCanvas = Root.GetComponentInParent<Canvas>()?.rootCanvas;

            // The holder is made inactive before anything is parented to it, so no clone ever runs
            // under it.
            GameObject holderObj = new GameObject("CraftTodo_Templates", typeof(RectTransform));
            holderObj.SetActive(false);
            holderObj.layer = Root.gameObject.layer;
            holderObj.transform.SetParent(Root, false);
            holder = holderObj.transform;
            owned.Add(holderObj);

            // Collects everything found into one log line written at the end of Init.
            StringBuilder found = new StringBuilder("UI templates:");

            // Null when the pooler or its field is missing, which makes every PoolPrefab call
            // return null.
            poolsCache = Field<IDictionary>(UIPrefabsPooler.Instance, "poolsCache");

            // Either window may come back null; later Field calls on a null window return null, so
            // the steps below degrade instead of failing.
            UICraftSelectionWindow sel = Try(() => LazyUI.GetWindow<UICraftSelectionWindow>(), "UICraftSelectionWindow");
            UICraftWindow craft = Try(() => LazyUI.GetWindow<UICraftWindow>(), "UICraftWindow");

            Try(() =>
            {
                // The close button from the selection window, or the craft window's when the first
                // has none.
                AddButtonTemplate(ButtonKind.Close, Field<LazyButton>(sel, "closeButton")
                    ?? Field<LazyButton>(craft, "closeButton"));

                LazyButton start = Field<LazyButton>(sel, "startCraftButton");
                AddButtonTemplate(ButtonKind.Primary, start);
                TextMeshProUGUI startText = Field<TextMeshProUGUI>(sel, "startCraftButtonText");
                // The path is kept only when the caption sits under the button, because only then
                // can it be found again in each copy.
                if (start != null && startText != null && startText.transform.IsChildOf(start.transform))
                    primaryLabelPath = PathFrom(start.transform, startText.transform);

                AddButtonTemplate(ButtonKind.Plus, Field<LazyButton>(sel, "plusCraftButton"));
                AddButtonTemplate(ButtonKind.Minus, Field<LazyButton>(sel, "minusCraftButton"));
            }, "buttons");

            Try(() =>
            {
                // The item cell's own arrows, which carry the game's hover and click sounds.
                UICraftItemCell detail = PoolPrefab(typeof(UICraftItemCell)) as UICraftItemCell;
                if (detail != null)
                {
                    AddButtonTemplate(ButtonKind.Next, detail.NextItemButton);
                    AddButtonTemplate(ButtonKind.Prev, detail.PrevItemButton);
                    // Arrow art is read only from the next button; other directions come from the
                    // angle passed to MakeArrowButton.
                    HarvestArrow(detail.NextItemButton);
                }
            }, "arrow buttons");

            Try(() =>
            {
                // Title style from the selection window's header; Body and Small from the craft
                // window's info widget.
                AddLabelTemplate(TextKind.Title, Field<TextMeshProUGUI>(sel, "headerLabel"));

                object widget = Field<object>(craft, "uiInfoWidget");
                AddLabelTemplate(TextKind.Body, Field<TextMeshProUGUI>(widget, "description"));
                AddLabelTemplate(TextKind.Small, Field<TextMeshProUGUI>(widget, "descriptionTick")
                    ?? Field<TextMeshProUGUI>(widget, "description"));

                // Missing styles borrow the nearest one: Body falls back to Title, and because
                // Body is filled first, Small can reach Title through it when both are missing.
                if (!labels.ContainsKey(TextKind.Body) && labels.TryGetValue(TextKind.Title, out TextMeshProUGUI title))
                    labels[TextKind.Body] = title;
                if (!labels.ContainsKey(TextKind.Small) && labels.TryGetValue(TextKind.Body, out TextMeshProUGUI body))
                    labels[TextKind.Small] = body;
            }, "labels");

            Try(() => { HarvestChrome(sel); }, "window chrome");

            Try(() =>
            {
                // The craft window's ingredient list supplies both the scrollbar and the list
                // width.
                ScrollRect ingredients = Field<ScrollRect>(craft, "craftScrollRect");
                if (ingredients != null && ingredients.verticalScrollbar != null)
                {
                    GameObject bar = ingredients.verticalScrollbar.gameObject;
                    // The scrollbar is never narrower than the plain one.
                    scrollbarWidth = Mathf.Max(PlainScrollbarWidth, (bar.transform as RectTransform).rect.width);
                    scrollbarTemplate = CleanClone(bar, "Scrollbar");
                }

                ListContentSource = Field<GameObject>(craft, "craftListContent");

                // The list's bottom fade, reused on our own lists.
                Image surface = craft != null ? craft.GetComponentsInChildren<Image>(true)
                    .FirstOrDefault(i => i.sprite != null && i.name == "FadeDown") : null;
                if (surface != null)
                {
                    fadeSprite = surface.sprite;
                    fadeType = surface.type;
                    // SizeOf falls back to the current fadeHeight when the image has no readable
                    // height.
                    fadeHeight = SizeOf(surface.rectTransform, new Vector2(0f, fadeHeight)).y;
                }

                // Zero when there is no viewport; the tab prefab's width or the cell count below
                // then supplies a width.
                ListWidth = ingredients != null && ingredients.viewport != null ? ingredients.viewport.rect.width : 0f;
            }, "scroll");

            Try(() =>
            {
                // True whenever the item cell pool has a prefab, even if its size cannot be
                // measured.
                HasItemCellPool = PoolPrefab(typeof(UIItemCell)) != null;

                UIItemCell sample = PoolPrefab(typeof(UIItemCell)) as UIItemCell;
                // The prefab's size replaces the 32 by 32 default only when both sides are at
                // least 1.
                if (sample != null) ItemCellSize = SizeOf(sample.transform as RectTransform, ItemCellSize);

                previewDataField = AccessTools.Field(typeof(LazyWidget<UICraftPreviewItemCellData>), "data");
                // Built once and reused for every blanked preview cell.
                emptyPreviewData = new UICraftPreviewItemCellData(null, null, null, null, "", false, null);

                UICraftsTabWidget tab = PoolPrefab(typeof(UICraftsTabWidget)) as UICraftsTabWidget;
                UICraftPreviewItemCell preview = PoolPrefab(typeof(UICraftPreviewItemCell)) as UICraftPreviewItemCell;
                if (tab != null)
                {
                    TabBackSprite = Field<Sprite>(tab, "defaultTabBgIcon");
                    float live = (tab.transform as RectTransform).rect.width;
                    // The tab prefab's width is used only when the viewport gave less than 50 and
                    // the tab is wider than 50.
                    if (ListWidth < 50f && live > 50f) ListWidth = live;
                }

                // All of the new widget or none of it.
                UseCraftTabs = tab != null && preview != null && previewDataField != null
                    && Field<Transform>(tab, "craftsParent") != null
                    && PoolPrefab(typeof(UICraftsTabSeparatorWidget)) != null;
            }, "pools");

            // Seven item cells wide when no list width could be read.
            if (ListWidth < 50f) ListWidth = (ItemCellSize.x + 2f) * 7f;

            // The summary records what was found and what fell back, so a game update that moves a
            // field shows up in the log.
            found.Append($" root={Root.name} scale={rootCanvas?.scaleFactor} size={Root.rect.width:0}x{Root.rect.height:0}");
            found.Append(" buttons=[" + string.Join(",", buttons.Keys) + "]");
            found.Append(" labels=[" + string.Join(",", labels.Select(kv =>
                $"{kv.Key}:{kv.Value.font?.name}/{kv.Value.fontSize}")) + "]");
            found.Append($" frame={FrameSource?.sprite?.name} chrome={chromeTemplate != null} header={chromeHeaderPath} title={chromeTitlePath} close={chromeClosePath} decor={chromeDecorLeft}/{chromeDecorRight} padding={windowPadding}");
            found.Append($" arrow={arrowSprite?.name} {arrowSize} flip={arrowFlip}");
            found.Append($" scrollbar={scrollbarTemplate != null} fade={fadeSprite?.name} cell={ItemCellSize} listWidth={ListWidth:0} craftTabs={UseCraftTabs} tabBack={TabBackSprite?.name}");
            Plugin.Log.LogInfo(found.ToString());
        }

        /// <summary>
        /// A null source returns quietly, leaving that kind without a template, so MakeButton draws
        /// a plain button for it.
        /// </summary>
        private void AddButtonTemplate(ButtonKind kind, Component source)
        {
            if (source == null) return;

            // CleanClone activates the copy and cuts off its listeners that point outside it.
            GameObject clone = CleanClone(source.gameObject, "Tpl_" + kind);

            // The gamepad hint child is an overlay for controller navigation, not part of the button.
            foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
            {
                // The clone's own root is skipped, so a button whose own name contains the word
                // stays active.
                if (child != clone.transform && child.name
                        .IndexOf("gamepad", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    child.gameObject.SetActive(false);
                }
            }

            // Measured on the live source, falling back to 24 by 24 when it has no usable size.
            templateSizes[clone] = SizeOf(source.transform as RectTransform, new Vector2(24f, 24f));
            buttons[kind] = clone;
        }

        /// <summary>
        /// Copies a text style as a bare text object: it keeps the look and drops children and
        /// behaviour.
        /// </summary>
        private void AddLabelTemplate(TextKind kind, TextMeshProUGUI source)
        {
            if (source == null) return;

            // LocalizedLabel in the copy would swap our text for a localisation key on its first
            // update, so every component that is not the text renderer itself is released.
            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, holder, false);
            clone.name = "Tpl_Label_" + kind;
            // Children are listed first, since destroying them while enumerating the transform
            // would change what is being walked.
            foreach (Transform child in clone.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            var allowed = new HashSet<Type>
            {
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(TextStyleComponent),
            };
            // Components are removed from last to first, so ones added later, which may require
            // earlier ones, go before what they depend on.
            foreach (Component component in clone.GetComponents<Component>().Reverse())
                if (component != null && !allowed.Contains(component.GetType())
                                      && !(component is TextMeshProUGUI))
                    UnityEngine.Object.DestroyImmediate(component);

            TextMeshProUGUI text = clone.GetComponent<TextMeshProUGUI>();
            // The template is emptied and made non-interactive with no margin, so each copy starts
            // from a blank box.
            text.text = "";
            text.raycastTarget = false;
            text.margin = Vector4.zero;
            clone.SetActive(true);
            labels[kind] = text;
        }

        /// <summary>
        /// Reads the selection window's frame and header layout, records paths into it, and parks a
        /// cleaned copy as chromeTemplate.
        /// </summary>
        private void HarvestChrome(UICraftSelectionWindow sel)
        {
            // The frame is searched under the window's layout, or under the whole window when
            // there is none.
            GenericWindowLayout layout = sel != null ? sel.GetComponentInChildren<GenericWindowLayout>(true) : null;
            FrameSource = FindFrame(layout != null ? layout.transform : sel != null ? sel.transform : null);
            // Without a layout or a frame, no chrome template is made and AddWindowChrome draws
            // its plain version.
            if (layout == null || FrameSource == null) return;

            VerticalLayoutGroup layoutGroup = layout.GetComponent<VerticalLayoutGroup>();
            // The header top padding is read from a private field of the layout; 47 is used when
            // the field is missing or not an int.
            int header = AccessTools.Field(typeof(GenericWindowLayout), "layoutGroupTopPaddingWithHeader")?.GetValue(layout) as int? ?? 47;
            if (layoutGroup != null)
                windowPadding = new RectOffset(layoutGroup.padding.left, layoutGroup.padding.right, header, layoutGroup.padding.bottom);

            Transform frame = FrameSource.transform;
            GameObject headerBar = Field<GameObject>(layout, "header");
            LazyButton close = Field<LazyButton>(sel, "closeButton");
            // Paths are recorded only for objects under the frame, since only those can be found
            // in a copy of it.
            if (headerBar != null && headerBar.transform.IsChildOf(frame))
            {
                chromeHeaderPath = PathFrom(frame, headerBar.transform);

                // The first text in the header that is not inside the close button is taken as the
                // title well.
                TextMeshProUGUI name = headerBar.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(l => close == null || !l.transform.IsChildOf(close.transform));
                if (name != null) chromeTitlePath = PathFrom(frame, name.transform);

                // The header's two decors, found by name.
                foreach (Transform child in headerBar.transform)
                {
                    // Children without "decor" in their name are skipped; with several matches,
                    // the first left and the first right win because of ??=.
                    if (child.name.IndexOf("decor", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (child.name.IndexOf("left", StringComparison.OrdinalIgnoreCase) >= 0) chromeDecorLeft ??= child.name;
                    else if (child.name.IndexOf("right", StringComparison.OrdinalIgnoreCase) >= 0) chromeDecorRight ??= child.name;
                }
            }
            if (close != null && close.transform.IsChildOf(frame))
                chromeClosePath = PathFrom(frame, close.transform);

            // The copy is taken after the paths are known; they are relative to the frame root and
            // so resolve in every copy.
            chromeTemplate = CleanClone(frame.gameObject, "Tpl_Chrome");
            // Whole tip objects are removed from the template, not just their components.
            foreach (LazyButtonTipsStr tip in chromeTemplate.GetComponentsInChildren<LazyButtonTipsStr>(true))
                UnityEngine.Object.DestroyImmediate(tip.gameObject);
        }

        /// <summary>
        /// Reads the arrow sprite, material, size, flip and sounds from the game's item-cell
        /// button; any step that finds nothing leaves the defaults in place.
        /// </summary>
        private void HarvestArrow(LazyButton source)
        {
            if (source == null) return;

            // The arrow is the smallest image that is not the button's own target graphic.
            Image plate = source.GetComponentsInChildren<Image>(true)
                .Where(i => i.sprite != null && i != source.targetGraphic)
                .OrderBy(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                .FirstOrDefault();
            if (plate == null) return;

            arrowSprite = plate.sprite;
            if (plate.material != plate.defaultMaterial) arrowMaterial = plate.material;
            arrowSize = SizeOf(plate.rectTransform, arrowSize);

            float flipX = 1f, flipY = 1f;
            // Walks up from the image, multiplying scale signs, and stops after including the
            // button itself; Mathf.Sign returns 1 for a zero scale, so only negative scales flip.
            for (Transform t = plate.transform; t != null; t = t.parent)
            {
                flipX *= Mathf.Sign(t.localScale.x);
                flipY *= Mathf.Sign(t.localScale.y);
                if (t == source.transform) break;
            }
            arrowFlip = new Vector2(flipX, flipY);
            arrowClickSound = source.onClickSound;
            arrowEnterSound = source.onEnterSound;
        }

        /// <summary>Copies a game UI object for reuse: activated, with baked listeners that point
        /// anywhere but the copy cut off and its localised labels removed.</summary>
        private GameObject CleanClone(GameObject source, string name)
        {
            GameObject clone = UnityEngine.Object.Instantiate(source, holder, false);
            clone.name = name;
            // Activated on the copy itself; it stays hidden while the holder is inactive, and
            // instances made from it start active.
            clone.SetActive(true);

            foreach (LazyButton b in clone.GetComponentsInChildren<LazyButton>(true))
            {
                // An id kept on the copy would be wired by the universal UI navigation's registry
                // while the copy is parked inside our holder.
                b.LazyUIElementId = null;
                // Every event a LazyButton exposes is checked, including the not-interactable
                // ones.
                foreach (UnityEventBase e in new UnityEventBase[]
                {
                    b.onClick, b.onDown, b.onUp, b.onEnter, b.onExit,
                    b.onNotInteractableDown, b.onNotInteractableUp,
                    b.onNotInteractableEnter, b.onNotInteractableExit, b.onNotInteractableClick,
                })
                {
                    DisableForeignListeners(e, clone.transform);
                }
            }
            // Plain Unity buttons in the copy get the same treatment for their click event.
            foreach (Button b in clone.GetComponentsInChildren<Button>(true))
                DisableForeignListeners(b.onClick, clone.transform);

            // LocalizedLabel would repaint our own captions from the game's localisation keys.
            foreach (LocalizedLabel l in clone.GetComponentsInChildren<LocalizedLabel>(true))
                UnityEngine.Object.DestroyImmediate(l);

            return clone;
        }

        /// <summary>Switches off persistent listeners whose target is outside the cloned hierarchy.</summary>
        private static void DisableForeignListeners(UnityEventBase e, Transform root)
        {
            if (e == null) return;
            for (int i = 0; i < e.GetPersistentEventCount(); i++)
            {
                // A target may be a component or a GameObject; both are reduced to a transform for
                // the containment test.
                Component target = e.GetPersistentTarget(i) as Component;
                Transform t = target != null ? target.transform : (e.GetPersistentTarget(i) as GameObject)?.transform;
                // A listener with no resolvable target is switched off as well, as is one whose
                // target lies outside root.
                if (t == null || !t.IsChildOf(root))
                    e.SetPersistentListenerState(i, UnityEventCallState.Off);
            }
        }

        /// <summary>The window's frame: the largest sliced or tiled image whose sprite has a border.</summary>
        private static Image FindFrame(Transform window)
        {
            if (window == null) return null;

            Image best = null;
            float bestArea = 0f;
            foreach (Image image in window.GetComponentsInChildren<Image>(true))
            {
                // Images without a sprite border cannot be nine-slice frames and are skipped.
                if (image.sprite == null || image.sprite.border == Vector4.zero) continue;
                if (image.type != Image.Type.Sliced && image.type != Image.Type.Tiled) continue;

                Rect rect = image.rectTransform.rect;
                float area = rect.width * rect.height;
                // The comparison is strict, so a tie keeps the first image found and a zero-area
                // image is never picked.
                if (area > bestArea)
                {
                    bestArea = area;
                    best = image;
                }
            }
            return best;
        }

        // ---------- lifetime ----------

        public void Destroy()
        {
            // Destroys the template holder and every host made here.
            foreach (GameObject go in owned)
                if (go != null) UnityEngine.Object.Destroy(go);
            // After this holder is null, so Alive reports false.
            owned.Clear();
            holder = null;
        }

        /// <summary>
        /// Creates an empty rect child on Root's layer with local values kept, since SetParent is
        /// called with worldPositionStays false.
        /// </summary>
        public RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = Root.gameObject.layer };
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>A full-size host with its own canvas, sorting order and raycaster, so its
        /// children can be pressed.</summary>
        public RectTransform MakeHost(string name, int sortingOrder)
        {
            // The host covers all of Root.
            RectTransform host = NewRect(name, Root);
            Stretch(host, 0f, 0f, 0f, 0f);

            Canvas canvas = host.gameObject.AddComponent<Canvas>();
            // The root canvas's extra shader channels are copied so copied text and images render
            // on this canvas as they do on the game's.
            if (rootCanvas != null) canvas.additionalShaderChannels = rootCanvas.additionalShaderChannels;
            // The sorting order goes through the game's CanvasSorting component and is applied at
            // once.
            CanvasSorting sorting = host.gameObject.AddComponent<CanvasSorting>();
            sorting.Order = sortingOrder;
            sorting.Apply();
            // The raycaster lets pointer events reach graphics under this canvas.
            host.gameObject.AddComponent<GraphicRaycaster>();

            host.SetAsLastSibling();
            // Recorded so Destroy removes the host with everything under it.
            owned.Add(host.gameObject);
            return host;
        }

        /// <summary>
        /// Fills the parent, with each argument an inset from that edge; for example Stretch(rt, 4,
        /// 0, 24, 0) leaves 4 units on the left and 24 on the right.
        /// </summary>
        public static void Stretch(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>Anchors the rect at its parent's centre, keeping its size and its own pivot.</summary>
        public static void CenterIn(RectTransform rt)
        {
            // The size is read before the anchors change, because changing them alters rect.size.
            Vector2 size = rt.rect.size;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            // Offsets by the pivot, so the rect's centre lands on the parent's centre; for pivot
            // (0,1) and size 32 by 32 this gives (-16, 16).
            rt.anchoredPosition = new Vector2((rt.pivot.x - 0.5f) * size.x, (rt.pivot.y - 0.5f) * size.y);
        }

        /// <summary>
        /// Every call writes all six values, with -1 meaning unset, so settings left by an earlier
        /// call on the same element are overwritten.
        /// </summary>
        public static LayoutElement Layout(Component c, float prefW = -1, float prefH = -1,
            float flexW = -1, float flexH = -1, float minW = -1, float minH = -1)
        {
            LayoutElement le = c.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = prefW;
            le.preferredHeight = prefH;
            le.flexibleWidth = flexW;
            le.flexibleHeight = flexH;
            le.minWidth = minW;
            le.minHeight = minH;
            return le;
        }

        /// <summary>A row that gives every cell its natural width and keeps wide rows at their
        /// natural size, which forceExpand = false does and forceExpand = true does not.</summary>
        public static HorizontalLayoutGroup HLayout(Component c, float spacing,
            TextAnchor align = TextAnchor.MiddleLeft, RectOffset padding = null)
        {
            HorizontalLayoutGroup group = c.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = align;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            group.padding = padding ?? new RectOffset();
            return group;
        }

        /// <summary>One flexible column. Heights are not force-expanded, so a wrapping label keeps
        /// its natural height.</summary>
        public static VerticalLayoutGroup VLayout(Component c, float spacing,
            TextAnchor align = TextAnchor.UpperLeft, RectOffset padding = null)
        {
            VerticalLayoutGroup group = c.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = align;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.padding = padding ?? new RectOffset();
            return group;
        }

        // ---------- window chrome ----------

        /// <summary>The window's own chrome, from the live window: its frame and header, whose
        /// text well is handed out for the name, or a plain copy where nothing came through.</summary>
        public RectOffset AddWindowChrome(RectTransform window, string title, Action onClose,
            out RectTransform dragArea, out LazyButton closeButton)
        {
            closeButton = null;

            if (chromeTemplate != null)
            {
                // The frame is drawn first, behind the contents, and ignoreLayout keeps the
                // window's own layout group from placing it.
                GameObject clone = UnityEngine.Object.Instantiate(chromeTemplate, window, false);
                clone.name = "Chrome";
                RectTransform frame = (RectTransform)clone.transform;
                Stretch(frame);
                frame.SetAsFirstSibling();
                (clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>()).ignoreLayout = true;

                if (chromeTitlePath != null)
                {
                    // A missing title path or object leaves the copied header text as it was.
                    TMP_Text name = frame.Find(chromeTitlePath)?.GetComponent<TMP_Text>();
                    if (name != null) name.text = title;
                }

                RectTransform header = (chromeHeaderPath != null ? frame.Find(chromeHeaderPath) : null) as RectTransform;
                // With no header found in the copy, the whole frame becomes the drag area.
                dragArea = header ?? frame;

                // The copied close button runs the caller's close, or is hidden without one;
                // where no button was copied, one is made.
                if (chromeClosePath != null)
                    closeButton = frame.Find(chromeClosePath)?.GetComponent<LazyButton>();
                if (closeButton != null)
                {
                    // A close button with no callback is hidden rather than left as a button that
                    // does nothing.
                    if (onClose != null) closeButton.onClick.AddListener(() => Plugin.Safe(onClose));
                    else closeButton.gameObject.SetActive(false);
                }
                else if (onClose != null)
                {
                    // A made close button sits in the drag area's top-right corner.
                    closeButton = MakeButton(dragArea, ButtonKind.Close, null, onClose);
                    PinTopRight((RectTransform)closeButton.transform);
                }

                // A new RectOffset is returned each time, so a caller changing it does not alter
                // windowPadding.
                return new RectOffset(windowPadding.left, windowPadding.right, windowPadding.top, windowPadding.bottom);
            }

            // No chrome came through: a plain plate and header bar, the window then carrying
            // title and close itself.
            Image plate = window.gameObject.GetComponent<Image>() ?? window.gameObject.AddComponent<Image>();
            plate.color = new Color(0.16f, 0.13f, 0.11f, 0.94f);

            RectTransform plainHeader = NewRect("Header", window);
            plainHeader.anchorMin = new Vector2(0f, 1f);
            plainHeader.anchorMax = new Vector2(1f, 1f);
            plainHeader.pivot = new Vector2(0.5f, 1f);
            // A 20 unit bar along the top edge, kept out of the window's layout.
            plainHeader.sizeDelta = new Vector2(0f, 20f);
            plainHeader.anchoredPosition = Vector2.zero;
            plainHeader.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Image headerPlate = plainHeader.gameObject.AddComponent<Image>();
            headerPlate.color = new Color(0f, 0f, 0f, 0.25f);

            TextMeshProUGUI label = MakeLabel(plainHeader, title, TextKind.Title, TextAlignmentOptions.Center);
            // The right inset of 24 leaves room for the close button pinned at the top right.
            Stretch(label.rectTransform, 4f, 0f, 24f, 0f);
            if (onClose != null)
            {
                closeButton = MakeButton(plainHeader, ButtonKind.Close, null, onClose);
                PinTopRight((RectTransform)closeButton.transform);
            }

            dragArea = plainHeader;
            // The top of 26 clears the 20 unit header plus 6 units of space.
            return new RectOffset(8, 8, 26, 8);
        }

        /// <summary>The right decor of a copied header, or null where the header is our own plain bar.</summary>
        public GameObject HeaderDecorRight(Transform header)
        {
            // Looks up the decor as a direct child of header by its recorded name.
            return chromeDecorRight != null && header != null ? header.Find(chromeDecorRight)?.gameObject : null;
        }

        /// <summary>The detail panel's ribbon: the game's own header bar with its two ends, the
        /// title handed out for the sheet name and the bar's height read off the art. Drops back
        /// to a borrowed label and a plain plate where nothing came through.</summary>
        public RibbonParts AddRibbon(RectTransform bar, string title)
        {
            // End widths default to 4 units when no decor can be measured.
            var parts = new RibbonParts { LeftEnd = 4f, RightEnd = 4f };

            if (chromeTemplate != null && chromeHeaderPath != null)
            {
                // The whole chrome is copied because the header paths are relative to the frame
                // root.
                GameObject clone = UnityEngine.Object.Instantiate(chromeTemplate, bar, false);
                clone.name = "Ribbon";
                RectTransform frame = (RectTransform)clone.transform;
                RectTransform ribbon = frame.Find(chromeHeaderPath) as RectTransform;
                if (ribbon != null)
                {
                    Stretch(frame);
                    frame.SetAsFirstSibling();
                    parts.Height = ribbon.rect.height;

                    // Only the ribbon's own chain is kept: its siblings and the images of its
                    // parents are switched off.
                    for (Transform t = ribbon; t != frame; t = t.parent)
                    {
                        foreach (Transform sibling in t.parent)
                            if (sibling != t) sibling.gameObject.SetActive(false);
                        foreach (Image i in t.parent.GetComponents<Image>()) i.enabled = false;
                        Stretch((RectTransform)t);
                    }

                    // The ribbon never shows the window's close button.
                    if (chromeClosePath != null) frame.Find(chromeClosePath)?.gameObject.SetActive(false);

                    if (chromeDecorLeft != null)
                    {
                        RectTransform left = ribbon.Find(chromeDecorLeft) as RectTransform;
                        // The left end is measured only when that decor is already active in the
                        // copy.
                        if (left != null && left.gameObject.activeSelf) parts.LeftEnd = left.rect.width;
                    }
                    if (chromeDecorRight != null)
                    {
                        RectTransform right = ribbon.Find(chromeDecorRight) as RectTransform;
                        if (right != null)
                        {
                            // The right decor is switched on before it is measured, since hiding
                            // siblings above may have switched it off.
                            right.gameObject.SetActive(true);
                            parts.RightEnd = right.rect.width;
                        }
                    }

                    // The bar's minimum width: the borders of its widest sliced image, in canvas units.
                    Image body = ribbon.GetComponentsInChildren<Image>(true)
                        .Where(i => i.type == Image.Type.Sliced && i.sprite != null && i.sprite.border != Vector4.zero)
                        .OrderByDescending(i => i.rectTransform.rect.width).FirstOrDefault();
                    if (body != null)
                    {
                        float unit = rootCanvas != null ? rootCanvas.referencePixelsPerUnit : 100f;
                        // The scale is sprite pixels per canvas unit; for example a 100 ppu sprite
                        // with a reference of 100 and multiplier 1 gives 1, so borders of 20 and
                        // 20 need 40 units, while a 200 ppu sprite would need 20.
                        float scale = body.sprite.pixelsPerUnit / unit * body.pixelsPerUnitMultiplier;
                        if (scale > 0f) parts.MinWidth = (body.sprite.border.x + body.sprite.border.z) / scale;
                    }

                    if (chromeTitlePath != null)
                        parts.Title = frame.Find(chromeTitlePath)?.GetComponent<TMP_Text>();
                    if (parts.Title != null) parts.Title.text = title;

                    // The bar takes the ribbon's own height, keeping its width.
                    bar.sizeDelta = new Vector2(bar.sizeDelta.x, parts.Height);
                    return parts;
                }
                // A copy without the header is discarded and the plain bar below is drawn instead.
                UnityEngine.Object.Destroy(clone);
            }

            Image plain = bar.gameObject.GetComponent<Image>() ?? bar.gameObject.AddComponent<Image>();
            plain.color = new Color(0.16f, 0.13f, 0.11f, 0.94f);
            TextMeshProUGUI label = MakeLabel(bar, title, TextKind.Title, TextAlignmentOptions.Center);
            Stretch(label.rectTransform, 0f, 0f, 0f, 0f);
            parts.Title = label;
            // The plain bar has a fixed 20 unit height and no end widths beyond the 4 unit
            // defaults.
            parts.Height = 20f;
            bar.sizeDelta = new Vector2(bar.sizeDelta.x, parts.Height);
            return parts;
        }

        /// <summary>
        /// Puts the rect's top-right corner 2 units in from its parent's top-right corner.
        /// </summary>
        private static void PinTopRight(RectTransform rt)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-2f, -2f);
        }

        /// <summary>A pager arrow: the game's own arrow sprite at its own size and flip, turned by
        /// the given angle, with the game's hover and click sounds; a caret where no sprite was found.</summary>
        public LazyButton MakeArrowButton(Transform parent, float angle, Action onClick, float size = 14f)
        {
            // The outer square is the button's hit area, with a transparent image so it still
            // catches the pointer.
            RectTransform rt = NewRect("Arrow", parent);
            rt.sizeDelta = new Vector2(size, size);
            Layout(rt, size, size, 0f, 0f, size, size);
            Image frame = rt.gameObject.AddComponent<Image>();
            frame.color = new Color(0f, 0f, 0f, 0f);

            RectTransform icon = NewRect("Icon", rt);
            icon.anchorMin = icon.anchorMax = icon.pivot = new Vector2(0.5f, 0.5f);
            icon.anchoredPosition = Vector2.zero;
            Graphic graphic;
            if (arrowSprite != null)
            {
                // The sprite is drawn at the harvested size and mirror, and the angle is applied
                // on top of that flip.
                icon.sizeDelta = arrowSize;
                icon.localScale = new Vector3(arrowFlip.x, arrowFlip.y, 1f);
                Image arrow = icon.gameObject.AddComponent<Image>();
                arrow.sprite = arrowSprite;
                if (arrowMaterial != null) arrow.material = arrowMaterial;
                graphic = arrow;
            }
            else
            {
                icon.sizeDelta = new Vector2(size, size);
                // Without harvested art a caret is drawn, which an angle of 0 points up.
                TextMeshProUGUI label = MakeLabel(icon, "^", TextKind.Body, TextAlignmentOptions.Center);
                Stretch(label.rectTransform);
                graphic = label;
            }
            // The icon does not take pointer events, so only the transparent square does.
            graphic.raycastTarget = false;
            icon.localEulerAngles = new Vector3(0f, 0f, angle);

            LazyButton button = rt.gameObject.AddComponent<LazyButton>();
            // The tint applies to the icon, not to the invisible square around it.
            button.targetGraphic = graphic;
            button.transition = Selectable.Transition.ColorTint;
            // Highlighted in amber rather than white.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.85f, 0.55f);
            colors.selectedColor = Color.white;
            colors.pressedColor = new Color(0.75f, 0.60f, 0.45f);
            colors.colorMultiplier = 1f;
            // Zero fade time makes the tint change as soon as the state does.
            colors.fadeDuration = 0f;
            button.colors = colors;
            // Kept out of controller navigation.
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            // Null when no arrow was harvested, so the button then plays no sounds.
            button.onClickSound = arrowClickSound;
            button.onEnterSound = arrowEnterSound;
            if (onClick != null) button.onClick.AddListener(() => Plugin.Safe(onClick));
            return button;
        }

        /// <summary>
        /// Rotates the Icon child made by MakeArrowButton; anything without one is left unchanged.
        /// </summary>
        public static void SetArrowAngle(LazyButton button, float angle)
        {
            Transform icon = button != null ? button.transform.Find("Icon") : null;
            if (icon != null) icon.localEulerAngles = new Vector3(0f, 0f, angle);
        }

        public TextMeshProUGUI MakeLabel(Transform parent, string text, TextKind kind,
            TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool wrap = false)
        {
            TextMeshProUGUI label;
            // A template destroyed by Destroy compares equal to null in Unity, so it is skipped
            // and a plain label is made.
            if (labels.TryGetValue(kind, out TextMeshProUGUI template) && template != null)
            {
                // The clone keeps font, size, colour, outline and shadow; only the box and the text change.
                label = UnityEngine.Object.Instantiate(template, parent, false);
                label.name = "Label";
            }
            else
            {
                label = NewRect("Label", parent).gameObject.AddComponent<TextMeshProUGUI>();
                // Plain fallback sizes are 14 for Title, 12 for Body and 10 for Small.
                label.fontSize = kind == TextKind.Title ? 14f : kind == TextKind.Body ? 12f : 10f;
                label.color = new Color(0.93f, 0.88f, 0.78f);
            }

            RectTransform rt = label.rectTransform;
            // Anchored and pivoted at the parent's top-left; callers that want another box stretch
            // or size it afterwards.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            label.text = text ?? "";
            label.alignment = align;
            // Unwrapped labels cut long text with an ellipsis, while wrapped ones let it overflow
            // downward.
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            label.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            // Labels never catch the pointer.
            label.raycastTarget = false;
            // The game's text carries colour markup.
            label.richText = true;
            return label;
        }

        /// <summary>
        /// Copies the template of that kind when there is one, otherwise draws a flat brown button
        /// with a short caption.
        /// </summary>
        public LazyButton MakeButton(Transform parent, ButtonKind kind, string text, Action onClick,
            bool growToText = false)
        {
            LazyButton button;
            if (buttons.TryGetValue(kind, out GameObject template) && template != null)
            {
                GameObject go = UnityEngine.Object.Instantiate(template, parent, false);
                go.name = kind + "Button";
                button = go.GetComponent<LazyButton>();
                RectTransform rt = (RectTransform)go.transform;

                // The size measured on the live source is preferred over the copy's own rect.
                Vector2 size = templateSizes.TryGetValue(template, out Vector2 measured) ? measured : rt.rect.size;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = size;
                rt.anchoredPosition = Vector2.zero;
                rt.localRotation = Quaternion.identity;
                // Minimum and preferred sizes are fixed to that size with no flex, so a layout
                // group neither shrinks nor stretches the button.
                Layout(button, size.x, size.y, 0f, 0f, size.x, size.y);

                if (text != null)
                {
                    TMP_Text label = null;
                    if (kind == ButtonKind.Primary && primaryLabelPath != null)
                        label = go.transform.Find(primaryLabelPath)?.GetComponent<TMP_Text>();
                    if (label == null) label = go.GetComponentInChildren<TMP_Text>(true);
                    if (label != null) label.text = text;

                    // Widened to fit a longer caption, up to twice the template's width.
                    if (label != null && growToText)
                    {
                        // The preferred text width plus 14 on each side, capped at twice the
                        // template's width; for example text 100 wide in an 80 wide template gives
                        // 128, while text 200 wide is capped at 160.
                        float width = Mathf.Min(Mathf.Ceil(label.GetPreferredValues(text).x + ButtonTextMargin * 2), size.x * 2f);
                        if (width > size.x)
                        {
                            size.x = width;
                            rt.sizeDelta = size;
                            Layout(button, size.x, size.y, 0f, 0f, size.x, size.y);
                        }
                    }
                }
            }
            else
            {
                RectTransform rt = NewRect(kind + "Button", parent);
                Image frame = rt.gameObject.AddComponent<Image>();
                frame.color = new Color(0.35f, 0.27f, 0.2f, 1f);
                button = rt.gameObject.AddComponent<LazyButton>();
                button.targetGraphic = frame;

                // The fallback caption is the caller's text, or a single sign for each kind, and
                // "OK" for Primary.
                string caption = text ?? (kind == ButtonKind.Prev ? "<" : kind == ButtonKind.Next ? ">"
                    : kind == ButtonKind.Minus ? "-" : kind == ButtonKind.Plus ? "+"
                    : kind == ButtonKind.Close ? "X" : "OK");
                TextMeshProUGUI label = MakeLabel(rt, caption, TextKind.Body, TextAlignmentOptions.Center);
                Stretch(label.rectTransform, 0f, 0f, 0f, 0f);
                // A fallback Primary button is 64 by 14; every other kind is 14 by 14.
                float width = kind == ButtonKind.Primary ? 64f : ButtonTextMargin;
                Layout(button, width, ButtonTextMargin, 0f, 0f, width, ButtonTextMargin);
            }

            // Added alongside any listeners inside the copy; those pointing outside it were
            // switched off by CleanClone.
            if (onClick != null) button.onClick.AddListener(() => Plugin.Safe(onClick));
            return button;
        }

        /// <summary>The size the game's own selector and close buttons keep, for callers that
        /// place a row of buttons sized to tile a panel and so cannot leave sizing to the copy.</summary>
        public Vector2 ButtonSize(ButtonKind kind)
        {
            // Returns the same sizes MakeButton would give: the measured template size, or its
            // fallback of 64 by 14 for Primary and 14 by 14 otherwise.
            return buttons.TryGetValue(kind, out GameObject template) && template != null
                && templateSizes.TryGetValue(template, out Vector2 measured)
                ? measured
                : kind == ButtonKind.Primary ? new Vector2(64f, ButtonTextMargin) : new Vector2(ButtonTextMargin, ButtonTextMargin);
        }

        /// <summary>
        /// Builds a vertical scroll view and returns it with the content rect the caller fills.
        /// </summary>
        public ScrollRect MakeScroll(Transform parent, out RectTransform content, bool indicators = false)
        {
            RectTransform rt = NewRect("Scroll", parent);
            ScrollRect scroll = rt.gameObject.AddComponent<ScrollRect>();

            RectTransform viewport = NewRect("Viewport", rt);
            Stretch(viewport);
            viewport.pivot = new Vector2(0f, 1f);
            viewport.gameObject.AddComponent<RectMask2D>();
            // The transparent image lets the whole viewport catch drags and the wheel, while
            // RectMask2D clips the content to it.
            Image vp = viewport.gameObject.AddComponent<Image>();
            vp.color = new Color(0f, 0f, 0f, 0f);

            content = NewRect("Content", viewport);
            // Content is pinned to the top and spans the width, starting at zero height, so the
            // caller or a fitter sets its height.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            content.anchoredPosition = Vector2.zero;

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            // One wheel step moves one item cell height.
            scroll.scrollSensitivity = ItemCellSize.y;

            // The game's scrollbar, copied and pinned to the right edge; a plain one where there
            // is none and indicators are wanted.
            Scrollbar bar = null;
            // The copied game scrollbar is added whenever it exists; the plain one only when
            // indicators are asked for.
            if (scrollbarTemplate != null)
            {
                GameObject clone = UnityEngine.Object.Instantiate(scrollbarTemplate, rt, false);
                clone.name = "Scrollbar";
                PinRightEdge((RectTransform)clone.transform, scrollbarWidth);
                bar = clone.GetComponent<Scrollbar>();
            }
            else if (indicators)
            {
                bar = MakePlainScrollbar(rt, PlainScrollbarWidth);
            }
            if (bar != null)
            {
                bar.direction = Scrollbar.Direction.BottomToTop;
                scroll.verticalScrollbar = bar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
                // The 2 units of spacing match the extra width ScrollbarWidth reports.
                scroll.verticalScrollbarSpacing = 2f;
            }

            // Fades at either end, drawn with the game's own fade sprite.
            if (indicators) AddScrollFades(scroll);

            // Smooth wheel scrolling, one item cell per step.
            try { SmoothMouseWheelScroll.EnsureForItem(scroll, ItemCellSize.y); }
            catch (Exception e) { Plugin.Log.LogDebug("Smooth scroll unavailable: " + e.Message); }

            return scroll;
        }

        /// <summary>
        /// A full-height strip on the parent's right edge, width wide, with no horizontal offset.
        /// </summary>
        private static void PinRightEdge(RectTransform rt, float width)
        {
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(width, 0f);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>Fallback where the game's scrollbar could not be copied: a plain track and handle.</summary>
        private Scrollbar MakePlainScrollbar(RectTransform parent, float width)
        {
            RectTransform bar = NewRect("Scrollbar", parent);
            PinRightEdge(bar, width);
            Image track = bar.gameObject.AddComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.3f);

            RectTransform area = NewRect("SlidingArea", bar);
            Stretch(area);
            RectTransform handle = NewRect("Handle", area);
            Stretch(handle);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            // The handle fills the sliding area, so its Scrollbar sets its size from the scroll
            // position.
            handleImage.color = new Color(0.851f, 0.702f, 0.475f, 1f);

            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            // Kept out of controller navigation, like the arrow buttons.
            scrollbar.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            ColorBlock colors = scrollbar.colors;
            colors.normalColor = new Color(0.8f, 0.8f, 0.8f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = Color.white;
            colors.selectedColor = colors.normalColor;
            colors.fadeDuration = 0f;
            scrollbar.colors = colors;
            return scrollbar;
        }

        /// <summary>
        /// Adds top and bottom fades to the viewport and keeps them in step with the scroll
        /// position.
        /// </summary>
        private void AddScrollFades(ScrollRect scroll)
        {
            if (fadeSprite == null) return;

            GameObject top = MakeFade(scroll.viewport, true), bottom = MakeFade(scroll.viewport, false);
            // Run on every scroll change and once now for the starting position.
            scroll.onValueChanged.AddListener(_ => Plugin.Safe(Update));
            Update();

            void Update()
            {
                // hidden is how far the content overflows the viewport; with the content pivot at
                // the top, position is 0 at the top and hidden at the bottom.
                float hidden = scroll.content.rect.height - scroll.viewport.rect.height;
                float position = scroll.content.anchoredPosition.y;
                // For example content 300 and viewport 200 give hidden 100: at 0 only the bottom
                // fade shows, at 100 only the top, at 50 both; the 0.5 margin absorbs rounding.
                top.SetActive(hidden > 0.5f && position > 0.5f);
                bottom.SetActive(hidden > 0.5f && position < hidden - 0.5f);
            }
        }

        /// <summary>
        /// A strip on the given edge of the viewport, fadeHeight tall, that draws the fade sprite
        /// without taking pointer events.
        /// </summary>
        private GameObject MakeFade(RectTransform viewport, bool atTop)
        {
            RectTransform rt = NewRect(atTop ? "FadeUp" : "FadeDown", viewport);
            float edge = atTop ? 1f : 0f;
            rt.anchorMin = new Vector2(0f, edge);
            rt.anchorMax = new Vector2(1f, edge);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(0f, fadeHeight);
            // The pivot is centred, so half the height is shifted inward to keep the strip inside
            // the viewport.
            rt.anchoredPosition = new Vector2(0f, atTop ? -fadeHeight / 2f : fadeHeight / 2f);
            // The top fade is the bottom one flipped.
            if (atTop) rt.localScale = new Vector3(1f, -1f, 1f);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = fadeSprite;
            image.type = fadeType;
            image.raycastTarget = false;
            return rt.gameObject;
        }

        /// <summary>The width the copied scrollbar takes beside a list, with its spacing, or zero
        /// where there is no copy.</summary>
        public float ScrollbarWidth => scrollbarTemplate != null ? scrollbarWidth + 2f : 0f;

        /// <summary>Copies a vertical layout group and the vertical fit of a content size fitter
        /// from a game list onto one built here.</summary>
        public static void CopyLayout(GameObject source, GameObject target)
        {
            if (source == null) return;
            VerticalLayoutGroup from = source.GetComponent<VerticalLayoutGroup>();
            if (from != null)
            {
                VerticalLayoutGroup group = target.GetComponent<VerticalLayoutGroup>() ?? target.AddComponent<VerticalLayoutGroup>();
                // The padding is copied into a new RectOffset, so the two groups do not share one
                // instance.
                group.padding = new RectOffset(from.padding.left, from.padding.right, from.padding.top, from.padding.bottom);
                group.spacing = from.spacing;
                group.childAlignment = from.childAlignment;
                group.childControlWidth = from.childControlWidth;
                group.childControlHeight = from.childControlHeight;
                group.childForceExpandWidth = from.childForceExpandWidth;
                group.childForceExpandHeight = from.childForceExpandHeight;
                group.childScaleWidth = from.childScaleWidth;
                group.childScaleHeight = from.childScaleHeight;
            }
            ContentSizeFitter fit = source.GetComponent<ContentSizeFitter>();
            if (fit != null)
            {
                ContentSizeFitter fitter = target.GetComponent<ContentSizeFitter>() ?? target.AddComponent<ContentSizeFitter>();
                // Only the vertical fit is copied; the width is always left to the parent.
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                fitter.verticalFit = fit.verticalFit;
            }
        }

        /// <summary>A single-line search box over a dark plate, with its caret and selection drawn in
        /// the panel's own colours. Built inactive and activated once the input field is wired.</summary>
        public TMP_InputField MakeInputField(Transform parent, string placeholder, float height)
        {
            RectTransform field = NewRect("Search", parent);
            field.gameObject.SetActive(false);
            Image plate = field.gameObject.AddComponent<Image>();
            plate.color = new Color(0f, 0f, 0f, 0.3f);
            // Fixed height with flexible width and no minimum width, so the field fills whatever
            // row it is placed in.
            Layout(plate, -1f, height, 1f, 0f, 0f, height);

            RectTransform area = NewRect("TextArea", field);
            // An inset of 4 units on each side and 1 at the top and bottom; the mask clips text
            // that runs past the area.
            Stretch(area, 4f, 1f, 4f, 1f);
            area.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI hint = MakeLabel(area, placeholder, TextKind.Body, TextAlignmentOptions.MidlineLeft);
            Stretch(hint.rectTransform);
            // The placeholder uses the Body style at half its alpha.
            hint.color = new Color(hint.color.r, hint.color.g, hint.color.b, hint.color.a * 0.5f);

            TextMeshProUGUI entered = MakeLabel(area, "", TextKind.Body, TextAlignmentOptions.MidlineLeft);
            Stretch(entered.rectTransform);
            // Typed text is shown literally, so markup characters in a search are not drawn as
            // formatting.
            entered.richText = false;
            entered.overflowMode = TextOverflowModes.Overflow;

            TMP_InputField input = field.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area;
            input.textComponent = entered;
            input.placeholder = hint;
            input.targetGraphic = plate;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // At most 40 characters on a single line.
            input.characterLimit = 40;
            input.richText = false;
            input.caretWidth = 1;
            input.customCaretColor = true;
            // The caret takes the entered text's colour.
            input.caretColor = entered.color;
            input.selectionColor = new Color(1f, 1f, 1f, 0.25f);
            input.restoreOriginalTextOnEscape = false;
            field.gameObject.SetActive(true);
            return input;
        }

        /// <summary>A sized cell centred in its parent, for placing a game-sized tile.</summary>
        public RectTransform MakeSlot(Transform parent, Vector2 size, string name = "Slot")
        {
            RectTransform rt = NewRect(name, parent);
            rt.sizeDelta = size;
            Layout(rt, size.x, size.y, 0f, 0f, size.x, size.y);
            return rt;
        }

        // ---------- stock object pools ----------

        private static UIPrefabsPooler Pooler => UIPrefabsPooler.Instance;

        /// <summary>
        /// Resets scale, rotation and depth that a pooled element may carry over from where it was
        /// last used.
        /// </summary>
        private static void Normalize(Transform t)
        {
            t.localScale = Vector3.one;
            t.localRotation = Quaternion.identity;
            Vector3 p = t.localPosition;
            t.localPosition = new Vector3(p.x, p.y, 0f);
        }

        /// <summary>A pooled item cell at the game's own scale, or null where the pool is unavailable.</summary>
        public UIItemCell GetItemCell(Transform parent, bool center = true)
        {
            UIItemCell cell = Pooler?.GetElementFromPool<UIItemCell>(parent);
            if (cell == null) return null;
            // Reparented only when the pool did not already put the cell under parent.
            if (cell.transform.parent != parent) cell.transform.SetParent(parent, false);
            Normalize(cell.transform);
            if (center) CenterIn(cell.transform as RectTransform);
            // The cell is cleared before it is handed out.
            cell.Flush(informNotifier: true);
            return cell;
        }

        /// <summary>Put a cell back, removing any stock hover tooltip its pointer left behind.</summary>
        public void ReleaseItemCell(UIItemCell cell)
        {
            if (cell == null) return;
            HideTooltipAt(cell.transform);
            cell.Flush(informNotifier: true);
            Pooler?.ReleaseElementToPool(cell);
        }

        /// <summary>The game's recipe preview cell carrying its item cell, or null where the pool
        /// is unavailable.</summary>
        public UICraftPreviewItemCell GetRecipePreviewCell(Transform parent)
        {
            var cell = Pooler.GetElementFromPool<UICraftPreviewItemCell>(parent);
            if (cell == null) return null;
            Normalize(cell.transform);

            // A recycled cell still holds the data it was last drawn with; blanked here, the
            // caller's draw is the first one the cell gets.
            previewDataField.SetValue(cell, emptyPreviewData);
            // The cell's button and blockers are never shown on our cells.
            SetActive(Field<LazyButton>(cell, "tabButton"), false);
            SetActive(Field<GameObject>(cell, "uknownCraftBlocker"), false);
            SetActive(Field<GameObject>(cell, "canNotStartCraftBlocker"), false);
            SetActive(Field<GameObject>(cell, "customImageNonInteractableBlocker"), false);

            // The custom back image is hidden and the inner item cell is shown and cleared for the
            // caller to fill.
            if (cell.customImageBack != null) cell.customImageBack.gameObject.SetActive(false);
            cell.uiItemCell.gameObject.SetActive(true);
            cell.uiItemCell.Flush(informNotifier: true);
            return cell;
        }

        /// <summary>The game's preview cell showing an object's icon, or null where the pool is
        /// unavailable.</summary>
        public UICraftPreviewItemCell GetTabPreviewCell(Transform parent, string wgoId)
        {
            var cell = Pooler.GetElementFromPool<UICraftPreviewItemCell>(parent);
            if (cell == null) return null;
            Normalize(cell.transform);
            cell.uiItemCell.Flush(informNotifier: true);

            if (TabBackSprite != null)
            {
                // With the tab background, the cell's own Draw shows the object's icon over it and
                // the cell is returned as drawn.
                cell.Draw(new UICraftPreviewItemCellData(null, null, null, null, wgoId, false, TabBackSprite));
                return cell;
            }

            // Without it the cell is blanked like a recipe cell, and its custom image is set by
            // hand instead.
            previewDataField.SetValue(cell, emptyPreviewData);
            SetActive(Field<LazyButton>(cell, "tabButton"), false);
            SetActive(Field<GameObject>(cell, "uknownCraftBlocker"), false);
            SetActive(Field<GameObject>(cell, "canNotStartCraftBlocker"), false);
            SetActive(Field<GameObject>(cell, "customImageNonInteractableBlocker"), false);

            // The sprite is looked up by the object's id with a fixed prefix, and a fixed fallback
            // name is used when that id has none; the inner item cell is hidden so only this image
            // shows.
            cell.customImage.sprite = LazySingletonSO<EasySpritesCollection>.Instance.GetSprite("i_b_" + wgoId, "i_b_null");
            cell.uiItemCell.gameObject.SetActive(false);
            return cell;
        }

        /// <summary>
        /// Checks the tooltip at the inner item cell when there is one, then clears and hides the
        /// cell before returning it to the pool.
        /// </summary>
        public void ReleasePreviewCell(UICraftPreviewItemCell cell)
        {
            if (cell == null) return;
            HideTooltipAt(cell.uiItemCell != null ? cell.uiItemCell.transform : cell.transform);
            cell.uiItemCell?.Flush(informNotifier: true);
            cell.Hide();
            Pooler?.ReleaseElementToPool(cell);
        }

        /// <summary>The game's craft tab widget and the transform its cells go under.</summary>
        public UICraftsTabWidget GetTabWidget(Transform parent, out Transform cellsParent)
        {
            UICraftsTabWidget tab = Pooler.GetElementFromPool<UICraftsTabWidget>(parent);
            Normalize(tab.transform);
            tab.gameObject.SetActive(true);
            cellsParent = Field<Transform>(tab, "craftsParent") ?? tab.transform;
            return tab;
        }

        /// <summary>
        /// Returned to the pool without further reset, since GetTabWidget normalizes and activates
        /// each widget it hands out.
        /// </summary>
        public void ReleaseTabWidget(UICraftsTabWidget tab)
        {
            if (tab == null) return;
            Pooler?.ReleaseElementToPool(tab);
        }

        /// <summary>The game's separator between craft tabs.</summary>
        public UICraftsTabSeparatorWidget GetSeparator(Transform parent)
        {
            UICraftsTabSeparatorWidget sep = Pooler.GetElementFromPool<UICraftsTabSeparatorWidget>(parent);
            Normalize(sep.transform);
            sep.Draw(new UICraftsTabSeparatorWidgetData());
            return sep;
        }

        /// <summary>
        /// Hidden before release, matching how preview cells are returned.
        /// </summary>
        public void ReleaseSeparator(UICraftsTabSeparatorWidget sep)
        {
            if (sep == null) return;
            sep.Hide();
            Pooler?.ReleaseElementToPool(sep);
        }

        /// <summary>Hides the stock tooltip if it is showing at transform t. When a pooled cell is
        /// recycled without the pointer leaving, the tooltip would keep showing it.</summary>
        private static void HideTooltipAt(Transform t)
        {
            try { if (t is RectTransform rt && UITooltip.IsTooltipShowingAtTarget(rt)) UITooltip.HideImmediately(); }
            catch { }
        }

        /// <summary>
        /// Both overloads do nothing for a null or destroyed target, which lets callers pass Field
        /// results straight in.
        /// </summary>
        private static void SetActive(Component c, bool active)
        {
            if (c != null) c.gameObject.SetActive(active);
        }

        private static void SetActive(GameObject go, bool active)
        {
            if (go != null) go.SetActive(active);
        }

        /// <summary>Reads a field by name. A field that does not exist is reported to Compat; a
        /// destroyed object reads as null.</summary>
        public static T Field<T>(object obj, string name) where T : class
        {
            if (obj == null || (obj is UnityEngine.Object o && o == null)) return null;
            // AccessTools.Field also searches base types, so inherited private fields are found.
            FieldInfo field = AccessTools.Field(obj.GetType(), name);
            if (field == null)
            {
                Compat.MissingField(obj.GetType(), name);
                return null;
            }
            object value = field.GetValue(obj);
            return value is UnityEngine.Object uo && uo == null ? null : value as T;
        }

        /// <summary>
        /// Logs only the message and returns null, so one missing window does not stop the rest of
        /// Init.
        /// </summary>
        private static T Try<T>(Func<T> f, string what) where T : class
        {
            try { return f(); }
            catch (Exception e) { Plugin.Log.LogWarning($"UI template '{what}' unavailable: {e.Message}"); return null; }
        }

        /// <summary>
        /// Logs the whole exception, including its stack, for a failed discovery step.
        /// </summary>
        private static void Try(Action a, string what)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log.LogWarning($"UI templates '{what}' failed: {e}"); }
        }

        /// <summary>
        /// For example a rect of 0 by 0 with a sizeDelta of 40 by 20 gives 40 by 20, while a
        /// sizeDelta of 0 by 20 gives the fallback.
        /// </summary>
        private static Vector2 SizeOf(RectTransform rt, Vector2 fallback)
        {
            if (rt == null) return fallback;
            Vector2 size = rt.rect.size;
            if (size.x < 1f || size.y < 1f) size = rt.sizeDelta;
            return size.x >= 1f && size.y >= 1f ? size : fallback;
        }

        // Returns null when the pool is absent.
        private MonoBehaviour PoolPrefab(Type type)
        {
            // No lookup happens without the pool cache, or when the type has no pool.
            if (poolsCache == null || !poolsCache.Contains(type)) return null;
            return (poolsCache[type] as UIPrefabPool)?.Prefab;
        }

        /// <summary>
        /// Builds a slash-joined path of names from below root down to t, for Transform.Find; for
        /// example frame, then Header, then Title gives "Header/Title", and t equal to root gives
        /// an empty string.
        /// </summary>
        private static string PathFrom(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (Transform p = t; p != null && p != root; p = p.parent) parts.Insert(0, p.name);
            return string.Join("/", parts);
        }
    }
}
