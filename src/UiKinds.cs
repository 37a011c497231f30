using TMPro;

namespace CraftTodo;

/// <summary>
/// Label styles copied from the game's windows. A missing one falls back in this order.
/// </summary>
internal enum TextKind
{
    Title,
    Body,
    Small,
}

/// <summary>
/// Button templates copied from the game's windows; the name also goes into the copies' object names.
/// </summary>
internal enum ButtonKind
{
    Close,
    Primary,
    Plus,
    Minus,
    Next,
    Prev,
}

/// <summary>
/// What GameUi.AddRibbon hands back: the widths of the bar's two ends, its height, the least width
/// its art can be drawn at, and its title label (null where none came through).
/// </summary>
internal sealed class RibbonParts
{
    public float LeftEnd;
    public float RightEnd;
    public float Height;
    public float MinWidth;
    public TMP_Text Title;
}
