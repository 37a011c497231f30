// Stand-in for Unity's core engine (UnityEngine): objects, the hierarchy and its messages (Awake, OnEnable, OnDisable,
// OnDestroy, Update, found by reflection), transforms and rect transforms, Instantiate, canvases, sprites and
// materials as holders, and Loop, the host's player loop. Math, time, input and physics are in UnityEngine.Math.cs.
// Plain work only; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        // Every live GameObject and Component, in creation order (Loop.Roots, FindObjectsOfType, the Update order).
        internal static readonly List<Object> Live = new List<Object>();
        static long made;
        internal long id;
        internal bool destroyed;
        internal string nm;

        public string name
        {
            get => this is Component c && c.go != null ? c.go.nm : nm;
            set { if (this is Component c && c.go != null) c.go.nm = value; else nm = value; }
        }

        internal void Register() { id = ++made; Live.Add(this); }
        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y) => Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        // The copy keeps the original's local position: every caller passes instantiateInWorldSpace false.
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => Cloner.Copy(original, parent);

        // Carried out at the end of the frame by Loop.
        public static void Destroy(Object obj) { if (Alive(obj)) Loop.Pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.Kill(); }
        internal virtual void Kill() => destroyed = true;

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => !o.destroyed
            && (o is GameObject g ? g.activeInHierarchy : o is Component c && c.go != null && c.go.activeInHierarchy)).ToArray();
    }

    // Unity's messages: a method of that name with no parameters, any access, on the type or a base.
    static class Msg
    {
        static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (found.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return found[(type, name)] = m;
        }

        // Unity logs an exception thrown by a message and goes on.
        internal static void Send(Object o, string name)
        {
            MethodInfo m = Find(o.GetType(), name);
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[unity] {o.GetType().Name}.{name} threw {e.InnerException}"); }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public Component() => Register();
        public GameObject gameObject => go;
        public Transform transform => go?.tf;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);

        internal override void Kill()
        {
            // A transform goes only with its GameObject.
            if (destroyed || this is Transform) return;
            (this as Behaviour)?.Die();
            go.comps.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool en = true, awoken, live, dying;

        public bool enabled { get => en; set { if (en == value) return; en = value; if (!destroyed) Sync(); } }
        public bool isActiveAndEnabled => live;

        // Brings the messages up to date: Awake the first time the object is active, then OnEnable/OnDisable as
        // enabled-and-active changes.
        internal void Sync()
        {
            if (go == null) return;
            if (!awoken && !dying && go.activeInHierarchy) { awoken = true; Msg.Send(this, "Awake"); }
            bool should = awoken && en && !dying && !destroyed && go.activeInHierarchy;
            if (should == live) return;
            live = should;
            Msg.Send(this, should ? "OnEnable" : "OnDisable");
        }

        internal void Die()
        {
            dying = true;
            Sync();
            if (awoken) Msg.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal Transform tf;
        internal readonly List<Component> comps = new List<Component>();
        internal bool self = true;

        public int layer { get; set; }

        public GameObject(string name, params Type[] components) : this(name, components.Any(t => t == typeof(RectTransform)))
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool rect)
        {
            nm = name;
            Register();
            Attach(tf = rect ? new RectTransform() : new Transform());
        }

        internal void Attach(Component c) { c.go = this; comps.Add(c); }

        public Transform transform => tf;
        public bool activeSelf => self;
        public bool activeInHierarchy => self && (tf.parentT == null || tf.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (self == value) return;
            bool was = activeInHierarchy;
            self = value;
            if (was != activeInHierarchy) tf.SyncTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // The transform comes with the GameObject (a RectTransform when the constructor was asked for one).
            if (typeof(Transform).IsAssignableFrom(type)) return tf;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            (c as Behaviour)?.Sync();
            return c;
        }

        IEnumerable<T> Own<T>() => comps.Where(c => !c.destroyed).OfType<T>();
        public T GetComponent<T>() => Own<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Own<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            tf.Walk(t =>
            {
                if (!includeInactive && !t.go.activeInHierarchy) return false;
                list.AddRange(t.go.Own<T>());
                return true;
            });
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = tf; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                T c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            SetActive(false);
            var all = new List<GameObject>();
            tf.Walk(t => { all.Add(t.go); return true; });
            foreach (GameObject g in all)
                foreach (Component c in g.comps.ToArray())
                {
                    (c as Behaviour)?.Die();
                    c.destroyed = true;
                }
            foreach (GameObject g in all) g.destroyed = true;
            tf.parentT?.kids.Remove(tf);
            tf.parentT = null;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> kids = new List<Transform>();
        internal Vector3 lpos, lscale = Vector3.one;

        public Transform parent => parentT;
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        // The local position and scale are kept: every caller passes worldPositionStays false.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT) || p != null && p.IsChildOf(this)) return;
            bool was = go.activeInHierarchy;
            parentT?.kids.Remove(this);
            parentT = p;
            p?.kids.Add(this);
            if (was != go.activeInHierarchy) SyncTree();
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.kids.FirstOrDefault(k => k.go.nm == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.kids.Remove(this);
            parentT.kids.Insert(Math.Max(0, Math.Min(index, parentT.kids.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public virtual Vector3 localPosition { get => lpos; set => lpos = value; }
        public Vector3 localScale { get => lscale; set => lscale = value; }
        // Kept only: a rotation does not move points here.
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 r = Vector3.Scale(p, lscale) + localPosition;
            return parentT == null ? r : parentT.TransformPoint(r);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            return Div(p - localPosition, lscale);
        }

        static Vector3 Div(Vector3 a, Vector3 b)
            => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        // Pre-order over the subtree; visit returns false to skip a node's children.
        internal void Walk(Func<Transform, bool> visit)
        {
            if (!visit(this)) return;
            foreach (Transform k in kids.ToArray()) k.Walk(visit);
        }

        // After this subtree's activity changed: messages to every behaviour whose state changed (inactive children keep theirs).
        internal void SyncTree() => Walk(t =>
        {
            if (t != this && !t.go.self) return false;
            foreach (Behaviour b in t.go.comps.OfType<Behaviour>().ToArray()) b.Sync();
            return true;
        });
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        // The layout pass's min, preferred and flexible sizes of this rect.
        internal Vector2 lmin, lpref, lflex;

        // A root (or a rect under a plain Transform) has no parent rect: its size is its sizeDelta.
        Rect ParentRect => parentT is RectTransform p ? p.rect : default;

        Vector2 Size
        {
            get
            {
                Vector2 p = ParentRect.size;
                return new Vector2(p.x * (anchorMax.x - anchorMin.x), p.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
            }
        }

        public Rect rect { get { Vector2 s = Size; return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }

        // Where anchoredPosition counts from: the point between the anchors that the pivot picks, in the parent's space.
        Vector2 AnchorRef
        {
            get
            {
                Rect r = ParentRect;
                return new Vector2(r.xMin + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    r.yMin + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorRef + anchoredPosition; return new Vector3(a.x, a.y, lpos.z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorRef; lpos.z = value.z; }
        }

        // The edges relative to the anchors; setting one moves that edge alone.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // The size on one axis (0 = x, 1 = y) under the current anchors.
        internal void SetSize(int axis, float size)
        {
            Vector2 sd = sizeDelta;
            sd[axis] = size - ParentRect.size[axis] * (anchorMax[axis] - anchorMin[axis]);
            sizeDelta = sd;
        }
    }

    // Instantiate: the whole hierarchy with all components, fields copied and references into it remapped.
    static class Cloner
    {
        // Fields of these types are the engine's own bookkeeping and are not copied.
        static readonly Type[] Engine = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        internal static T Copy<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.go;
            if (src == null) throw new ArgumentException("Instantiate needs a live GameObject or Component");
            var map = new Dictionary<Object, Object>();
            GameObject root = Shell(src, map);
            root.nm = src.nm + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) Fill(c, (Component)pair.Value, map);
            root.tf.parentT = parent;
            parent?.kids.Add(root.tf);
            // Awake and OnEnable only now, on the copies that are active, with every field in place.
            root.tf.SyncTree();
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        static GameObject Shell(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.nm, s.tf is RectTransform) { layer = s.layer, self = s.self };
            map[s] = g;
            map[s.tf] = g.tf;
            g.tf.lpos = s.tf.lpos;
            g.tf.lscale = s.tf.lscale;
            g.tf.localRotation = s.tf.localRotation;
            if (s.tf is RectTransform a && g.tf is RectTransform b)
            {
                b.anchorMin = a.anchorMin;
                b.anchorMax = a.anchorMax;
                b.pivot = a.pivot;
                b.anchoredPosition = a.anchoredPosition;
                b.sizeDelta = a.sizeDelta;
            }
            foreach (Component c in s.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform k in s.tf.kids)
            {
                GameObject kg = Shell(k.go, map);
                kg.tf.parentT = g.tf;
                g.tf.kids.Add(kg.tf);
            }
            return g;
        }

        static void Fill(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); !Engine.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, Map(f.GetValue(src), map));
            if (src is Behaviour b) ((Behaviour)dst).en = b.en;
        }

        static object Map(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o:
                    return map.TryGetValue(o, out Object n) ? n : o;
                case UnityEventBase e:
                    return e.Copy(x => (Object)Map(x, map));
                // Other values, arrays and lists too, are shared with the original: no copied component holds an array or
                // a list.
                default:
                    return v;
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;

        // The topmost canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas r = this;
                for (Transform t = transform.parentT; t != null; t = t.parentT)
                    if (t.go.GetComponent<Canvas>() is Canvas c) r = c;
                return r;
            }
        }
    }

    public sealed class CanvasRenderer : Component { }
    public sealed class Camera : Behaviour { }

    public sealed class Sprite : Object
    {
        // Stand-in: Unity makes sprites from textures; here a sprite is its name, border and pixels per unit.
        public Sprite(string name = null, Vector4 border = default, float pixelsPerUnit = 100f)
        {
            nm = name;
            this.border = border;
            this.pixelsPerUnit = pixelsPerUnit;
        }

        public Vector4 border { get; }
        public float pixelsPerUnit { get; }
    }

    public class Material : Object
    {
        // Stand-in: a material is its name (Unity's take a shader).
        public Material(string name) => nm = name;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) => this.order = order;
        public int order { get; }
    }

    // The host's player loop.
    public static class Loop
    {
        internal static readonly List<Object> Pending = new List<Object>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        public static IEnumerable<GameObject> Roots
            => Object.Live.OfType<GameObject>().Where(g => !g.destroyed && g.tf.parentT == null).ToList();

        static int OrderOf(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
            return o;
        }

        // One frame: time and keys, Update of each enabled behaviour (by execution order, then creation), the
        // layout pass over every root rect, the frame's Destroy()s, and the keys let go.
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += 1f / 60f;
            Input.Begin();
            List<MonoBehaviour> due = Object.Live.OfType<MonoBehaviour>().Where(b => b.live)
                .OrderBy(b => OrderOf(b.GetType())).ThenBy(b => b.id).ToList();
            foreach (MonoBehaviour b in due)
                if (b.live) Msg.Send(b, "Update");
            foreach (GameObject g in Roots)
                if (g.tf is RectTransform rt && g.activeInHierarchy) LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            while (Pending.Count > 0)
            {
                Object[] now = Pending.ToArray();
                Pending.Clear();
                foreach (Object o in now) if (!o.destroyed) o.Kill();
            }
            Input.End();
            Object.Live.RemoveAll(o => o.destroyed);
        }

        // Destroys every live object at once, for a fresh session.
        public static void Reset()
        {
            foreach (GameObject g in Roots) g.Kill();
            Pending.Clear();
            Input.Begin();
            Input.End();
            Object.Live.RemoveAll(o => o.destroyed);
        }
    }
}
