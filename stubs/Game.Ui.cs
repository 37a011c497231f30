// Stand-in for the game's UI (LazyBearTechnology in the game's assembly): the UI root, the widget pool and its
// pooled widgets (item cells, craft tabs, recipe preview cells, separators), buttons, windows, notifications,
// tooltips and the +/- hold repeat. Plain objects: an item cell remembers the item, count and owned count it was told
// to draw (Shown*), which the host prints; no rendering. LazyUI.GetWindow finds the game's craft windows the host's
// world builds.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LazyBearTechnology
{
    // The game's UI root: the canvas, and the stretched fitter child windows go under.
    public class GUIElements : MonoBehaviour
    {
        public static GUIElements Instance;
        public RectTransform Root;
        private Component uiFitter;

        void Awake()
        {
            Instance = this;
            Root = (RectTransform)transform;
            var fitter = Ui.Rect("UIFitter", Root, 0f, 0f);
            fitter.anchorMin = Vector2.zero;
            fitter.anchorMax = Vector2.one;
            uiFitter = fitter;
        }
    }

    public class UIPrefabPool
    {
        public MonoBehaviour Prefab;
        internal readonly List<MonoBehaviour> free = new();
    }

    public class UIPrefabsPooler : MonoBehaviour
    {
        public static UIPrefabsPooler Instance;
        private Dictionary<Type, UIPrefabPool> poolsCache = new();

        // The game's widget prefabs, kept on an inactive shelf.
        void Awake()
        {
            Instance = this;
            var shelf = Ui.Rect("Prefabs", transform, 0f, 0f);
            shelf.gameObject.SetActive(false);
            foreach (MonoBehaviour prefab in new MonoBehaviour[]
                     {
                         UIItemCell.Make(shelf), UICraftPreviewItemCell.Make(shelf), UICraftsTabWidget.Make(shelf),
                         UICraftsTabSeparatorWidget.Make(shelf), UICraftItemCell.Make(shelf),
                     })
                poolsCache[prefab.GetType()] = new UIPrefabPool { Prefab = prefab };
        }

        public T GetElementFromPool<T>(Transform parent) where T : MonoBehaviour
        {
            if (!poolsCache.TryGetValue(typeof(T), out var pool)) return null;
            pool.free.RemoveAll(e => e == null);
            T element;
            if (pool.free.Count > 0)
            {
                element = (T)pool.free[pool.free.Count - 1];
                pool.free.RemoveAt(pool.free.Count - 1);
                element.transform.SetParent(parent, false);
            }
            else element = Instantiate((T)pool.Prefab, parent, false);
            element.gameObject.SetActive(true);
            return element;
        }

        public void ReleaseElementToPool<T>(T element) where T : MonoBehaviour
        {
            if (element == null || !poolsCache.TryGetValue(element.GetType(), out var pool) || pool.free.Contains(element)) return;
            element.gameObject.SetActive(false);
            element.transform.SetParent(transform, false);
            pool.free.Add(element);
        }
    }

    // Helpers for building the game's prefabs.
    static class Ui
    {
        public static RectTransform Rect(string name, Transform parent, float width, float height)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        public static Image Image(string name, Transform parent, float width, float height, bool active = true)
        {
            var image = Rect(name, parent, width, height).gameObject.AddComponent<Image>();
            image.gameObject.SetActive(active);
            return image;
        }
    }

    public enum ItemRelatedWidgetState { None, NORMAL, ConfirmHighlight }

    public enum CraftStatus { CRAFTABLE_IMMEDIATELY }

    public enum ItemType { UNDEFINED }

    public class UIItemCell : MonoBehaviour
    {
        public Action<UIItemCell> OnItemCellPress, OnItemCellPress2;

        // Stand-in: what the cell was last told to draw (item or icon id, count, owned count or -1). Its state is not
        // kept: nothing here shows it.
        public string ShownItem;
        public int ShownCount, ShownOwned = -1;

        internal static UIItemCell Make(Transform parent) =>
            Ui.Image("UIItemCell", parent, 32f, 32f).gameObject.AddComponent<UIItemCell>();

        void Show(string item, int count, int owned)
        {
            ShownItem = item;
            ShownCount = count;
            ShownOwned = owned;
        }

        // Back to blank, and its presses no longer go to the last user.
        public void Flush(bool informNotifier)
        {
            Show(null, 0, -1);
            OnItemCellPress = OnItemCellPress2 = null;
        }

        public void Draw(Item item, bool showOwned, int ownedCount, bool b, int c, bool d, int e, bool f, bool g, bool h,
            ItemRelatedWidgetState state = ItemRelatedWidgetState.None, bool i = false) =>
            Show(item.id, item.value, showOwned ? ownedCount : -1);

        public void DrawCustom(string iconId, int count, bool a = false, bool b = false) => Show(iconId, count, -1);

        public void DrawEmpty(bool a = false, bool b = false, bool c = false) => Show(null, 0, -1);

        // count -1: the preview's own count, times the multiplier.
        public void DrawCraftOutput(OutputPreview preview, int count, CraftStatus status, ItemType itemType, int multiplier,
            ItemRelatedWidgetState state) =>
            Show(preview.IconId, (count < 0 ? preview.count : count) * multiplier, -1);

        public void SetWidgetState(ItemRelatedWidgetState state)
        {
        }
    }

    public class LazyWidget<TData> : MonoBehaviour
    {
        private TData data;

        public void Draw(TData data)
        {
            this.data = data;
            gameObject.SetActive(true);
            OnDraw(data);
        }

        public void Hide()
        {
            data = default;
            gameObject.SetActive(false);
        }

        protected virtual void OnDraw(TData data)
        {
        }
    }

    public class UICraftsTabSeparatorWidgetData
    {
    }

    public class UICraftsTabSeparatorWidget : LazyWidget<UICraftsTabSeparatorWidgetData>
    {
        internal static UICraftsTabSeparatorWidget Make(Transform parent)
        {
            var image = Ui.Image("UICraftsTabSeparatorWidget", parent, 272f, 6f);
            var layout = image.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = 6f;
            return image.gameObject.AddComponent<UICraftsTabSeparatorWidget>();
        }
    }

    // One workbench's tab: its cells wrap in a grid of seven columns, and the tab grows to fit them.
    public class UICraftsTabWidget : MonoBehaviour
    {
        private Sprite defaultTabBgIcon;
        private Transform craftsParent;

        internal static UICraftsTabWidget Make(Transform parent)
        {
            var image = Ui.Image("UICraftsTabWidget", parent, 272f, 44f);
            var layout = image.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            image.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var cells = Ui.Rect("CraftsParent", image.transform, 264f, 36f);
            var grid = cells.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(36f, 36f);
            grid.spacing = new Vector2(2f, 2f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 7;
            var tab = image.gameObject.AddComponent<UICraftsTabWidget>();
            tab.defaultTabBgIcon = Sprites.Get("ui_tab_back");
            tab.craftsParent = cells;
            return tab;
        }
    }

    public class UICraftPreviewItemCellData
    {
        public string wgoId;
        public Sprite tabBgIcon;

        public UICraftPreviewItemCellData(object craft, object craftDef, object window, object tab, string wgoId, bool flag, Sprite tabBgIcon)
        {
            this.wgoId = wgoId;
            this.tabBgIcon = tabBgIcon;
        }
    }

    // A recipe cell of a craft tab: an item cell, or (the tab's own cell) the workbench icon on the tab back.
    public class UICraftPreviewItemCell : LazyWidget<UICraftPreviewItemCellData>
    {
        public Image customImageBack, customImage;
        public UIItemCell uiItemCell;
        private LazyButton tabButton;
        private GameObject uknownCraftBlocker, canNotStartCraftBlocker, customImageNonInteractableBlocker;

        internal static UICraftPreviewItemCell Make(Transform parent)
        {
            var root = Ui.Rect("UICraftPreviewItemCell", parent, 36f, 36f);
            var cell = root.gameObject.AddComponent<UICraftPreviewItemCell>();
            cell.customImageBack = Ui.Image("CustomImageBack", root, 36f, 36f, false);
            cell.customImage = Ui.Image("CustomImage", root, 32f, 32f, false);
            cell.uiItemCell = UIItemCell.Make(root);
            cell.tabButton = Ui.Image("TabButton", root, 36f, 36f, false).gameObject.AddComponent<LazyButton>();
            cell.uknownCraftBlocker = Ui.Image("UnknownCraftBlocker", root, 36f, 36f, false).gameObject;
            cell.canNotStartCraftBlocker = Ui.Image("CanNotStartCraftBlocker", root, 36f, 36f, false).gameObject;
            cell.customImageNonInteractableBlocker = Ui.Image("NonInteractableBlocker", root, 36f, 36f, false).gameObject;
            return cell;
        }

        protected override void OnDraw(UICraftPreviewItemCellData data)
        {
            bool tab = data?.tabBgIcon != null;
            tabButton.gameObject.SetActive(false);
            uknownCraftBlocker.SetActive(false);
            canNotStartCraftBlocker.SetActive(false);
            customImageNonInteractableBlocker.SetActive(false);
            customImageBack.sprite = tab ? data.tabBgIcon : null;
            customImage.sprite = tab ? LazySingletonSO<EasySpritesCollection>.Instance.GetSprite("i_b_" + data.wgoId, "i_b_null") : null;
            customImageBack.gameObject.SetActive(tab);
            customImage.gameObject.SetActive(tab);
            uiItemCell.gameObject.SetActive(!tab);
        }
    }

    public class UICraftItemCell : MonoBehaviour
    {
        public LazyButton NextItemButton, PrevItemButton;

        internal static UICraftItemCell Make(Transform parent)
        {
            var cell = Ui.Rect("UICraftItemCell", parent, 160f, 48f).gameObject.AddComponent<UICraftItemCell>();
            cell.NextItemButton = Arrow("NextItemButton", cell.transform, 1f);
            cell.PrevItemButton = Arrow("PrevItemButton", cell.transform, -1f);
            return cell;
        }

        // A pager button: a plate that takes the press, a small arrow on it (mirrored for the previous item), and sounds.
        static LazyButton Arrow(string name, Transform parent, float flip)
        {
            var plate = Ui.Image(name, parent, 20f, 20f);
            plate.sprite = Sprites.Get("ui_arrow_plate");
            var arrow = Ui.Image("Arrow", plate.transform, 12f, 8f);
            arrow.sprite = Sprites.Get("ui_arrow");
            arrow.transform.localScale = new Vector3(flip, 1f, 1f);
            var button = plate.gameObject.AddComponent<LazyButton>();
            button.targetGraphic = plate;
            button.onClickSound = "ui_click";
            button.onEnterSound = "ui_hover";
            return button;
        }
    }

    // The game's craft windows, which the host's world builds closed under the UI root. Their private fields are
    // the game's prefab wiring, which the plug-in reads by name.
#pragma warning disable CS0169
    public class UICraftSelectionWindow : MonoBehaviour
    {
        private LazyButton closeButton, startCraftButton, plusCraftButton, minusCraftButton;
        private TextMeshProUGUI startCraftButtonText, headerLabel;
    }

    public class UICraftWindow : MonoBehaviour
    {
        private LazyButton closeButton;
        private UIInfoWidget uiInfoWidget;
        private ScrollRect craftScrollRect;
        private GameObject craftListContent;
    }

    public class UIInfoWidget : MonoBehaviour
    {
        private TextMeshProUGUI description, descriptionTick;
    }

    public class GenericWindowLayout : MonoBehaviour
    {
        private int layoutGroupTopPaddingWithHeader;
        private GameObject header;
    }
#pragma warning restore CS0169

    public class LazyButton : Selectable
    {
        public UnityEvent onClick = new(), onDown = new(), onUp = new(), onEnter = new(), onExit = new(),
            onNotInteractableDown = new(), onNotInteractableUp = new(), onNotInteractableEnter = new(),
            onNotInteractableExit = new(), onNotInteractableClick = new();
        public string LazyUIElementId, onClickSound, onEnterSound;
        public bool isHeld; // stand-in: the pointer holds it down
    }

    public class LazyButtonTipsStr : MonoBehaviour
    {
    }

    public class LocalizedLabel : MonoBehaviour
    {
    }

    public class TextStyleComponent : MonoBehaviour
    {
    }

    // The letterbox bars of the game's cinematics.
    public class UICinematic : MonoBehaviour
    {
    }

    public static class LazyUI
    {
        // The game's UI element of that type, shown or not.
        public static T Get<T>() where T : Component =>
            Loop.Roots.SelectMany(r => r.GetComponentsInChildren<T>(true)).FirstOrDefault();

        public static T GetWindow<T>() where T : Component => Get<T>();
    }

    public static class LazyWindowsStackController
    {
        public static MonoBehaviour ActiveWindow { get; set; }
    }

    // No mouse wheel here, so the step (itemHeight) is not kept.
    public class SmoothMouseWheelScroll : MonoBehaviour
    {
        public static void EnsureForItem(ScrollRect scroll, float itemHeight)
        {
            if (scroll.GetComponent<SmoothMouseWheelScroll>() == null) scroll.gameObject.AddComponent<SmoothMouseWheelScroll>();
        }
    }

    public class UITooltip : MonoBehaviour
    {
        static RectTransform target; // the tooltip's target while one shows; nothing hovers here

        public static bool IsTooltipShowingAtTarget(RectTransform rect) => rect != null && rect == target;

        public static void HideImmediately() => target = null;
    }

    public class LazySingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        static T instance;

        public static T Instance => instance != null ? instance : instance = FindObjectsOfType<T>().FirstOrDefault();
    }

    public class UINotificator : LazySingleton<UINotificator>
    {
        public static bool isSilent;

        public void ShowSimpleTextNotification(string text) => Console.WriteLine("[notification] " + text);
    }

    // The game's hold-to-repeat of a value: a step at once, then after a delay at a steady rate.
    public class HoldRepeatValueChanger
    {
        const float Delay = 0.4f, Rate = 0.08f;
        int direction;
        float next;

        public void Reset() => direction = 0;

        public void Tick(int direction, Action<int> apply)
        {
            float now = Time.unscaledTime;
            if (direction != this.direction)
            {
                this.direction = direction;
                next = now + Delay;
                if (direction != 0) apply(direction);
            }
            else if (direction != 0 && now >= next)
            {
                next = now + Rate;
                apply(direction);
            }
        }

        public static int GetPointerHoldDirection(LazyButton plus, LazyButton minus) =>
            Held(plus) ? 1 : Held(minus) ? -1 : 0;

        static bool Held(LazyButton b) => b != null && b.isHeld && b.interactable && b.gameObject.activeInHierarchy;
    }

    // Stand-in: one sprite object per sprite id.
    static class Sprites
    {
        static readonly Dictionary<string, Sprite> made = new();

        public static Sprite Get(string id)
        {
            if (!made.TryGetValue(id, out var sprite) || sprite == null) made[id] = sprite = new Sprite(id);
            return sprite;
        }
    }
}
