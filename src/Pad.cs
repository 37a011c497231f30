namespace CraftTodo;

/// <summary>
/// The gamepad's buttons as the mod names them. PadInput maps each to the game's own button, and a
/// name with no icon is shown as text ("[LB]").
/// </summary>
internal enum Pad
{
    A,
    B,
    X,
    Y,
    LB,
    RB,
    LT,
    RT,
    Back,
    Start,
    DUp,
    DDown,
    DLeft,
    DRight,
    LStick,
    RStick,
}
