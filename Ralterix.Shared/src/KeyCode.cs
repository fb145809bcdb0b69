namespace Ralterix.Shared;

/// <summary>
/// Клавиша, которую клиент передаёт игре. Все печатные клавиши — <see cref="Char"/>, сам символ
/// (в нижнем регистре) лежит в <see cref="GameKey.Ch"/>.
/// </summary>
public enum KeyCode
{
    None = 0,
    Char,
    Up, Down, Left, Right,
    Enter, Escape, Space, Tab, Backspace, Delete,
    Home, End, PageUp, PageDown,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
    /// <summary>Вторая клавиша справки, отдельная от F1.</summary>
    Help,
}
