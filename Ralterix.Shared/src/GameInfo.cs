using System;

namespace Ralterix.Shared;

/// <summary>
/// Что знает каталог об игре: название, авторство, правила и число игроков —
/// то, что выводится в списке игр и в окне запуска.
/// </summary>
public sealed class GameInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>Автор; пусто — стандартная игра.</summary>
    public string Author { get; set; } = "";

    /// <summary>Одной строкой «о игре».</summary>
    public string Summary { get; set; } = "";

    public int MinPlayers { get; set; } = 1;
    public int MaxPlayers { get; set; } = 1;

    /// <summary>Жанры игры.</summary>
    public string[] Genres { get; set; } = Array.Empty<string>();

    /// <summary>Начиная с какого уровня открыта игра.</summary>
    public int MinLevel { get; set; } = 1;

    /// <summary>Скидка в процентах за уровень игрока.</summary>
    public int LevelDiscountPercent { get; set; }

    /// <summary>Цена игры в монетах.</summary>
    public int PriceCoins { get; set; }

    /// <summary>Можно ли играть против компьютера.</summary>
    public bool HasBot { get; set; } = true;

    /// <summary>Можно ли играть вдвоём за одним компьютером.</summary>
    public bool HotSeatAllowed { get; set; } = true;

    /// <summary>
    /// A game counts as solo only when neither bound allows a second player.
    /// </summary>
    public bool Solo => MinPlayers <= 1 && MaxPlayers <= 1;

    /// <summary>Можно ли играть по сети.</summary>
    public bool Online { get; set; }

    public bool Unique { get; set; }

    /// <summary>Сколько человек нужно: выходит в подсказку и в справку.</summary>
    public string PlayersMark => Solo
        ? "одиночная"
        : MinPlayers == MaxPlayers
            ? MaxPlayers switch { 2 => "на двоих", 3 => "на троих", 4 => "на четверых", 5 => "на пятерых", 6 => "на шестерых", _ => $"на {MaxPlayers} игроков" }
            : MinPlayers == 1 ? "на одного или " + Few(MaxPlayers) : $"на {MinPlayers}–{MaxPlayers} игроков";

    /// <summary>
    /// Counts above six fall back to a number with "игроков".
    /// </summary>
    static string Few(int n) => n switch { 2 => "двоих", 3 => "троих", 4 => "четверых", 5 => "пятерых", 6 => "шестерых", _ => $"{n} игроков" };

    /// <summary>Правила обычным голосом — в справку.</summary>
    public string Rules { get; set; } = "";

    /// <summary>Правила в развёрнутом виде — для тех, кто видит доску.</summary>
    public string RulesForSighted { get; set; } = "";

    /// <summary>Версия игры.</summary>
    public string Version { get; set; } = "0.1";
}
