namespace Ralterix.Games.Zverinec;
using System;

/// <summary>
/// Числа игры с объяснением — игроку и тому, кто правит.
/// </summary>
public static partial class World
{
    // ---- поиск


    /// <summary>
    /// Как часто можно ходить искать.
    /// </summary>
    public static readonly TimeSpan SearchWindow = TimeSpan.FromHours(1);

    /// <summary>Первые поиски не стоят ничего, чтобы новичок не сидел у кормушек.
    /// </summary>
    public const int FreeSearches = 3;

    /// <summary>Сколько стоит поиск, когда бесплатные кончились.</summary>
    public const int SearchCost = 5;

    /// <summary>Шанс встретить зверя вообще.</summary>
    public const double MeetChance = 0.4;

    /// <summary>Шанс, что вместо зверя — яйцо. Через день вылупится зверь.
    /// </summary>
    public const double EggChance = 0.15;

    /// <summary>Шанс, что встреченный зверь — чей-то выпущенный.</summary>
    public const double ReleasedChance = 0.35;
}
