namespace Ralterix.Shared;

/// <summary>Настройка, которую игрок задаёт до партии: число или выбор из названных значений.</summary>
public sealed class GameOption
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string[] Values { get; set; } = System.Array.Empty<string>();
    public int Default { get; set; }
    public string Note { get; set; } = "";

    public bool Numeric { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
    public int Step { get; set; } = 1;
    /// <summary>
    /// An out-of-range index is clamped to the first or last value; an empty list yields an empty
    /// string.
    /// </summary>
    public string ValueAt(int index) => Values.Length == 0 ? "" : Values[System.Math.Clamp(index, 0, Values.Length - 1)];

    /// <summary>Число в настройке: для числовой — оно само (в границах), иначе позиция.</summary>
    public int NumberAt(int value) => Numeric ? System.Math.Clamp(value, Min, Max) : value;
}

/// <summary>Что игра делает с клавишей: идентификатор, название для перенастройки и
/// клавиша по умолчанию (буква или служебная).</summary>
public sealed class GameAction
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public KeyCode Key { get; set; }

    /// <summary>Буква; ноль — действие на служебной клавише.</summary>
    public char Ch { get; set; }

    public string Note { get; set; } = "";

    /// <summary>
    /// A letter takes priority: Key is used only when Ch is zero.
    /// </summary>
    public GameKey Default => Ch != 0 ? GameKey.Letter(Ch) : GameKey.Of(Key);

    public static GameAction Letter(string id, string title, char ch, string note = "")
        => new() { Id = id, Title = title, Ch = ch, Note = note };
    public static GameAction Special(string id, string title, KeyCode key, string note = "")
        => new() { Id = id, Title = title, Key = key, Note = note };
}
