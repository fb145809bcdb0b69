namespace Ralterix.Games.Zverinec;
using System;
using System.Linq;

/// <summary>
/// Мир зверинца: где ищут, во что вслушиваются и кто стал хозяином башни.
/// </summary>
public static partial class World
{
    // ---- покебол


    /// <summary>Качество покебола — множитель к шансу поимки; не покебол —
    /// ноль.</summary>
    public static double BallQuality(string id) => id switch
    {
        "отличный покебол" => 1.5,
        "хороший покебол"  => 1.25,
        "покебол"          => 1.0,
        _ => 0,
    };

    /// <summary>Доводка.</summary>
    public const double BallReach = 0.3;


    /// <summary>Шанс поимки: чем меньше у зверя здоровья, тем выше, но не
    /// больше CatchCap.</summary>
    public static double CatchChance(double hp, double max, double quality)
    {
        // Zero max or a quality of zero (anything that is not a ball) gives no chance; the early
        // return also avoids dividing by zero.
        if (max <= 0 || quality <= 0) return 0;
        // The health ratio is clamped before use, so overhealed or negative hp stays within 0..1.
        // Example: hp 20 of 100 with a good ball is (1 - 0.2) * 1.25 = 1.0, capped to 0.9.
        return Math.Clamp((1 - Math.Clamp(hp / max, 0, 1)) * quality, 0, CatchCap);
    }

    /// <summary>Потолок шанса поимки.</summary>
    public const double CatchCap = 0.9;


    // ---- башня


    /// <summary>Башня приносит раз в сутки, а не за каждый заход.</summary>
    public static readonly TimeSpan TowerIncome = TimeSpan.FromDays(1);

    /// <summary>Башни в мире.</summary>
    public static readonly Tower[] Towers =
    [
        new("ветряная", "Ветряная", "Флюгер на крыше ходит сам: у кого Ветряная, у того и попутный ветер."),
        new("соляная",  "Соляная",  "Соляной двор: соль сушит и оттого зверь отдыхает быстрее."),
        new("заводь",   "Тихая заводь", "Тихая заводь у реки: тут и кормятся, и спят — место спокойное."),
    ];

    /// <summary>Доводка.</summary>
    public const int TowerCoins = 15;

    /// <summary>Доводка.</summary>
    public const double TowerItemChance = 0.25;

    /// <summary>Доводка.</summary>
    public const double TowerEase = 0.5;


    /// <summary>
    /// Returns null for an unknown id, so callers must check before use.
    /// </summary>
    public static Tower? TowerById(string id) => Towers.FirstOrDefault(t => t.Id == id);

    /// <summary>Множитель по числу башен: единица и TowerEase за каждую.</summary>
    public static double Ease(int towers) => 1 + TowerEase * Math.Max(0, towers);

    // ---- рулётка


    /// <summary>Монеты за сектор «монета».</summary>
    public const int WheelCoins = 15;


    /// <summary>Восемь секторов рулётки: имя, подпись, высота звука и
    /// панорама.</summary>
    public static readonly SectorInfo[] Sectors =
    [
        new(Sector.Coin,   "монета",      "пятнадцать монет",  400, 1.00),
        new(Sector.Feed,   "корм",        "корм для зверя",    470, 0.71),
        new(Sector.Ball,   "покебол",     "покебол",           540, 0.00),
        new(Sector.Treat,  "лакомство",   "лакомство",         610, -0.71),
        new(Sector.Healer, "лекарь",      "лекарь",            680, -1.00),
        new(Sector.Gear,   "снаряжение",  "редкое снаряжение", 750, -0.71),
        new(Sector.Egg,    "яйцо",        "яйцо",              820, 0.00),
        new(Sector.Wind,   "ветер",       "пусто — ветер",     890, 0.71),
    ];


    /// <summary>
    /// Double modulo wraps negative indexes too: -1 gives the last sector, 9 gives the second.
    /// </summary>
    public static SectorInfo SectorAt(int i)
        => Sectors[((i % Sectors.Length) + Sectors.Length) % Sectors.Length];

    /// <summary>Редкое снаряжение, что выпадает на секторе «снаряжение».
    /// </summary>
    private static readonly string[] Valuables =
        ["крепкое ожерелье", "крепкий панцирь", "крепкое кольцо"];

    /// <summary>Когда крутить снова.
    /// </summary>
    public static readonly TimeSpan WheelEvery = TimeSpan.FromHours(3);

    /// <summary>Доводка.</summary>
    public const int DuelWin = 12;

    /// <summary>Доводка.</summary>
    public const int DuelLose = 4;

    /// <summary>Доводка.</summary>
    public const int DuelCoins = 5;

    /// <summary>Доводка.</summary>
    public const int DuelLoseCoins = 1;

    /// <summary>Доводка.</summary>
    public const int TourneyWin = 15;

    /// <summary>Доводка.</summary>
    public const int TourneyOut = 12;

    /// <summary>Доводка.</summary>
    public const int TourneyCoins = 10;

    /// <summary>Доводка.</summary>
    public const int TourneyOutCoins = 3;

    /// <summary>Доводка.</summary>
    public const int TourneyChamp = 60;

    /// <summary>Доводка.</summary>
    public const int ChampCoins = 40;

    /// <summary>Доводка.</summary>
    public const int WeeklyCells = 2;

    /// <summary>Как часто подводят недельные итоги.</summary>
    public static readonly TimeSpan Weekly = TimeSpan.FromDays(7);

    /// <summary>Малая турнирная сетка.</summary>
    public const int SmallBracket = 4;

    /// <summary>Большая турнирная сетка.</summary>
    public const int BigBracket = 8;

    // ---- уровни


    /// <summary>Доводка.</summary>
    public const int EggLevel = 5;

    /// <summary>Доводка.</summary>
    public const int KeeperLevels = 2;


    // ---- клетки


    /// <summary>Сколько клеток у каждого с самого начала.</summary>
    public const int CellBase = 6;

    /// <summary>Всего клеток: база, купленные и выигранные.</summary>
    public static int Cells(int bought, int won) => CellBase + Math.Max(0, bought) + Math.Max(0, won);

    /// <summary>Что сектор даёт предметом; монета и ветер — ничего.</summary>
    public static Item? Prize(Sector sector, System.Random rng) => sector switch
    {
        Sector.Feed   => Items.ById("корм"),
        Sector.Ball   => Items.ById("покебол"),
        Sector.Treat  => Items.ById("лакомство"),
        Sector.Healer => Items.ById("лекарь"),
        Sector.Egg    => Items.ById("яйцо"),
        Sector.Gear   => Gear(rng),
        _ => null,
    };

    /// <summary>Сколько яйцо лежит до вылупления.</summary>
    public static readonly TimeSpan HatchAfter = TimeSpan.FromDays(1);

    /// <summary>Случайная вещь из редкого снаряжения.
    /// </summary>
    public static Item Gear(System.Random rng) => Items.ById(Valuables[rng.Next(Valuables.Length)])!;

    /// <summary>Зверь из центра: дикий, но с именем породы без «дикий».
    /// </summary>
    public static Zver FromCentre(System.Random rng, int level)
    {
        // The wild creature is named "дикий …" here; the name is replaced with the bare species
        // name for that element and form.
        var zver = Zver.WildAt(rng, level);
        zver.Name = Species.Of(zver.Element, zver.Form);
        return zver;
    }
}

/// <summary>Сектор рулётки: что выпадает, подпись, высота звука и панорама.
/// </summary>
public sealed record SectorInfo(Sector Sector, string Name, string Note, int Hz, double Pan);

/// <summary>Башня: id, имя и описание.</summary>
public sealed record Tower(string Id, string Name, string Note);
