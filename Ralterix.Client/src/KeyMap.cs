using Avalonia.Input;
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Клавиша Avalonia — клавиша игры.</summary>
public static class KeyMap
{
    /// <summary>
    /// Печатные клавиши (буквы любой раскладки, цифры) — <see cref="KeyCode.Char"/> с набранным
    /// знаком в нижнем регистре; служебные — свой код; цифры на цифровом блоке — Num0–Num9.
    /// Null — клавиша игре не нужна.
    /// </summary>
    public static GameKey? Translate(Key key, KeyModifiers mods, string? symbol)
    {
        bool shift = mods.HasFlag(KeyModifiers.Shift);
        if (key is >= Key.NumPad0 and <= Key.NumPad9)
            return GameKey.Of(KeyCode.Num0 + (key - Key.NumPad0), shift);
        if (key is >= Key.F1 and <= Key.F12)
            return GameKey.Of(KeyCode.F1 + (key - Key.F1), shift);
        KeyCode code = key switch
        {
            Key.Up => KeyCode.Up, Key.Down => KeyCode.Down, Key.Left => KeyCode.Left, Key.Right => KeyCode.Right,
            Key.Enter => KeyCode.Enter, Key.Escape => KeyCode.Escape, Key.Space => KeyCode.Space, Key.Tab => KeyCode.Tab,
            Key.Back => KeyCode.Backspace, Key.Delete => KeyCode.Delete, Key.Home => KeyCode.Home, Key.End => KeyCode.End,
            Key.PageUp => KeyCode.PageUp, Key.PageDown => KeyCode.PageDown, Key.Help => KeyCode.Help,
            _ => KeyCode.None,
        };
        if (code != KeyCode.None) return GameKey.Of(code, shift);
        if (mods.HasFlag(KeyModifiers.Control) || mods.HasFlag(KeyModifiers.Alt)) return null;
        if (symbol is { Length: 1 } && !char.IsControl(symbol[0]) && !char.IsWhiteSpace(symbol[0]))
            return GameKey.Letter(symbol[0], shift);
        if (key is >= Key.A and <= Key.Z) return GameKey.Letter((char)('a' + (key - Key.A)), shift);
        if (key is >= Key.D0 and <= Key.D9) return GameKey.Letter((char)('0' + (key - Key.D0)), shift);
        return null;
    }

    /// <summary>Ключ привязки клавиши в профиле: имя кода или сам знак.</summary>
    public static string Name(GameKey key) => key.ToString();

    /// <summary>
    /// Клавиша, которую игрок назначил действию игры, приходит к игре как клавиша действия по
    /// умолчанию (<see cref="GameAction.Default"/>).
    /// </summary>
    public static GameKey Bound(GameKey key, IGameModule module, PlayerProfile profile)
    {
        var name = Name(key);
        foreach (var action in module.Actions)
            if (profile.Binding(module.Info.Id, action.Id) == name)
                return new GameKey(action.Default.Code, action.Default.Ch, key.Shift);
        return key;
    }

    /// <summary>Стоит ли на клавише действие игры с учётом переназначений игрока.</summary>
    public static bool Taken(GameKey key, IGameModule module, PlayerProfile profile) =>
        module.Actions.Any(a => (profile.Binding(module.Info.Id, a.Id) ?? Name(a.Default)) == Name(key));
}
