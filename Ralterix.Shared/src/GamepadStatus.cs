namespace Ralterix.Shared;

/// <summary>Состояние связи с геймпадом для окна меню.</summary>
public sealed class GamepadStatus
{
    public bool Available { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Minus one means no gamepad index has been assigned.
    /// </summary>
    public int Index { get; set; } = -1;
}
