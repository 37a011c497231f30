// Stand-in for the game session around the plug-in: BepInEx's loader (a GameObject with the plug-in component),
// Unity's player loop (Loop.Frame) and the player's input, taken as typed commands. Program reads them from standard
// input; the tests run them through the same session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Host;

/// <summary>
/// Drives the plug-in the way the game would. The constructor sends console output into a capture
/// (copied to the real console when echo is set), points the config folder at the given one, resets
/// the frame loop, builds the world and adds each plug-in component to one manager object. Run
/// trims each command, skips blank and # lines, runs the rest and turns a failure into a [host]
/// line. It returns only the text printed since that call began, and most commands advance one
/// frame afterwards. Dispose destroys the manager, resets the loop and gives the console back.
/// </summary>
public sealed class Session : IDisposable
{
    readonly TextWriter console;
    readonly StringWriter captured = new StringWriter();
    GameObject loader;

    /// <summary>Everything printed since the session started.</summary>
    public string Output => captured.ToString();

    public Session(string configDir = null, bool echo = false)
    {
        console = Console.Out;
        Console.SetOut(echo ? new Tee(captured, console) : captured);
        Paths.ConfigPath = configDir ?? Path.Combine("BepInEx", "config");
        Loop.Reset();
        World.Build();
        // As BepInEx does: one manager object, and a component for each plug-in class the assembly declares.
        loader = new GameObject("BepInEx_Manager");
        // BepInEx's chainloader orders plug-ins by their declared dependencies and skips any whose
        // dependencies or process filters fail; this loop adds every type marked with BepInPlugin,
        // in GetTypes order, with no such checks.
        foreach (var type in typeof(CraftTodo.Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
            loader.AddComponent(type);
    }

    /// <summary>Runs the commands, one a line, and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        var from = captured.GetStringBuilder().Length;
        foreach (var line in lines)
        {
            var text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#")) continue;
            try { Command(text); }
            catch (Exception e) { Console.WriteLine($"[host] {text}: {e.Message}"); }
        }
        return captured.ToString().Substring(from);
    }

    public void Dispose()
    {
        // Destroying the manager unloads the plug-in: OnDestroy takes its hooks out again.
        UnityEngine.Object.DestroyImmediate(loader);
        Loop.Reset();
        Console.SetOut(console);
    }

    void Command(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = text.Substring(words[0].Length).Trim();
        bool On() => rest == "on";
        switch (words[0])
        {
            case "frames": Frames(words.Length > 1 ? int.Parse(words[1]) : 1); return;
            case "wait": Frames((int)Math.Ceiling(float.Parse(words[1], CultureInfo.InvariantCulture) * 60f)); return;
            case "key": Input.Press(Key(rest)); break;
            case "pad":
                foreach (var b in rest.Split('+')) LazyInput.PressPad(Button(b));
                break;
            case "padhold": LazyInput.HoldPad(Button(rest)); break;
            case "padrelease": LazyInput.ReleasePad(Button(rest)); break;
            case "click": Click(rest, false); break;
            case "cover": Click(rest, true); break;
            case "press": Find<LazyButton>(rest).isHeld = true; break;
            case "release": Find<LazyButton>(rest).isHeld = false; break;
            case "type": Type(rest); return;
            case "drag": Drag(string.Join(" ", words.Take(words.Length - 2).Skip(1)), Num(words[^2]), Num(words[^1])); break;
            case "craft": World.Craft(words[1], words.Length > 2 && words[2] == "conveyor"); break;
            case "build": World.Place(words[1]); break;
            case "give": World.Give(words[1], int.Parse(words[2]), false); break;
            case "store": World.Give(words[1], int.Parse(words[2]), true); break;
            case "cutscene": World.Cutscene(On()); break;
            case "letterbox": World.Letterbox(On()); break;
            case "window": World.Window(On()); break;
            case "silent": UINotificator.isSilent = On(); break;
            case "lang": LLBase.CurrentLang = rest; break;
            case "start": World.Start(words.Length > 1 && words[1] != "new" ? words[1] : null, words.Contains("new")); break;
            case "menu": World.Menu(); break;
            case "canvas": World.NewCanvas(); break;
            case "show": Show(); return;
            case "world": Console.Write(World.Describe()); return;
            default: throw new ArgumentException("unknown command");
        }
        Frames(1);
    }

    static void Frames(int n)
    {
        for (var i = 0; i < n; i++) Loop.Frame();
    }

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    static GamepadButton Button(string name) =>
        typeof(GamepadButton).GetField(name.Trim())?.GetValue(null) as GamepadButton ?? throw new ArgumentException("no button " + name);

    // Typing goes one character a frame, into the focused field and, as keys, to the game too.
    static void Type(string text)
    {
        var field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.isFocused)
                    ?? throw new InvalidOperationException("no input field has the focus");
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c) && Enum.TryParse(c.ToString(), true, out KeyCode key)) Input.Press(key);
            field.text += c;
            Loop.Frame();
        }
    }

    // The pointer goes down on the handle's centre and moves by (dx, dy) screen pixels, y up.
    static void Drag(string what, float dx, float dy)
    {
        // As Unity's event system does: the drag goes to whatever takes drags on the object pressed.
        var handle = Find<MonoBehaviour>(what, c => c is IDragHandler);
        // Unity's event system sends OnBeginDrag only once the pointer passes its drag threshold,
        // and it calls OnDrag on each move; here the three calls come back to back with a single
        // move.
        var corners = new Vector3[4];
        ((RectTransform)handle.transform).GetWorldCorners(corners);
        var start = new Vector2((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f);
        ((IBeginDragHandler)handle).OnBeginDrag(new PointerEventData { position = start });
        ((IDragHandler)handle).OnDrag(new PointerEventData { position = start + new Vector2(dx, dy) });
        ((IEndDragHandler)handle).OnEndDrag(new PointerEventData { position = start + new Vector2(dx, dy) });
    }

    static void Click(string what, bool second)
    {
        var target = Find<MonoBehaviour>(what, t => t is LazyButton || t is UIItemCell);
        if (target is UIItemCell cell) (second ? cell.OnItemCellPress2 : cell.OnItemCellPress)?.Invoke(cell);
        else if (((LazyButton)target).interactable) ((LazyButton)target).onClick.Invoke();
        else Console.WriteLine("[host] " + target.name + " can't be pressed now");
    }

    // The shown component whose label, name, path or item is the text; failing that, those that hold it. "TEXT@N"
    // takes the Nth of them, in the order they are shown.
    static T Find<T>(string what, Func<MonoBehaviour, bool> wanted = null) where T : MonoBehaviour
    {
        var nth = 1;
        var at = what.LastIndexOf('@');
        if (at > 0 && int.TryParse(what.Substring(at + 1), out var n)) (nth, what) = (n, what.Substring(0, at));
        var all = Shown().SelectMany(go => go.GetComponents<T>()).Where(c => c.enabled && (wanted == null || wanted(c))).ToList();
        var exact = all.Where(c => Names(c).Any(name => string.Equals(name, what, StringComparison.OrdinalIgnoreCase))).ToList();
        var found = exact.Count > 0 ? exact : all.Where(c => Names(c).Any(name => name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        return found.Skip(nth - 1).FirstOrDefault() ?? throw new ArgumentException("nothing shown matches '" + what + "'");
    }

    static IEnumerable<string> Names(MonoBehaviour c)
    {
        yield return c.gameObject.name;
        var path = c.gameObject.name;
        for (var t = c.transform.parent; t != null && !t.name.StartsWith("CraftTodo_", StringComparison.Ordinal); t = t.parent) path = t.name + "/" + path;
        yield return path;
        if (c is UIItemCell cell && cell.ShownItem != null)
        {
            yield return cell.ShownItem;
            if (LLBase.HasL(cell.ShownItem)) yield return LLBase.L(cell.ShownItem);
        }
        foreach (var label in c.GetComponentsInChildren<TMP_Text>(false)) yield return label.text;
    }

    // The plug-in's objects: everything active under the game's UI root whose host the plug-in made, the topmost
    // canvas first, as a click would find them.
    static IEnumerable<GameObject> Shown() =>
        Hosts().SelectMany(h => h.GetComponentsInChildren<Transform>(false)).Select(t => t.gameObject);

    static IEnumerable<GameObject> Hosts() =>
        Loop.Roots.SelectMany(r => r.GetComponentsInChildren<Transform>(false))
            .Where(t => t.name.StartsWith("CraftTodo_", StringComparison.Ordinal)).Select(t => t.gameObject)
            .OrderByDescending(h => h.GetComponent<Canvas>()?.sortingOrder ?? 0);

    static void Show()
    {
        var sb = new StringBuilder();
        foreach (var host in Hosts()) Show(host.transform, 0, sb);
        Console.Write(sb.ToString());
    }

    static void Show(Transform t, int depth, StringBuilder sb)
    {
        if (!t.gameObject.activeSelf) return;
        var corners = new Vector3[4];
        var line = new StringBuilder(new string(' ', depth * 2)).Append(t.name);
        if (t is RectTransform rt)
        {
            rt.GetWorldCorners(corners);
            line.Append($" @({corners[1].x:0},{1080 - corners[1].y:0} {corners[2].x - corners[1].x:0}x{corners[1].y - corners[0].y:0})");
        }
        var text = t.GetComponent<TMP_Text>();
        if (text != null && text.text.Length > 0) line.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
        var cell = t.GetComponent<UIItemCell>();
        if (cell != null && cell.ShownItem != null)
            line.Append($" [cell {cell.ShownItem} x{cell.ShownCount}{(cell.ShownOwned >= 0 ? " owned " + cell.ShownOwned : "")}]");
        var button = t.GetComponent<LazyButton>();
        if (button != null) line.Append(button.interactable ? " [button]" : " [button, off]");
        sb.AppendLine(line.ToString());
        foreach (Transform child in t) Show(child, depth + 1, sb);
    }

    sealed class Tee : TextWriter
    {
        readonly TextWriter a, b;
        public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { a.Write(value); b.Write(value); }
        public override void Write(string value) { a.Write(value); b.Write(value); }
    }
}
