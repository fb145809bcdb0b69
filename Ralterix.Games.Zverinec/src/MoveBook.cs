/*
 * Holds the fixed catalogue of combat moves and decides which of them a creature can know, equip
 * and show. Moves come from one neutral strike plus an element table built through two factory
 * helpers, and All joins them in a fixed order. Known filters by element and level, Equippable
 * adds the style check from CanEquip, and Equipped and Fill turn stored move ids into a loadout of
 * at most four. Words renders a move as a one-line description.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralterix.Games.Zverinec;

/// <summary>All moves in game.</summary>
public static class MoveBook
{
    /// <summary>
    /// Neutral move with no element that costs nothing; Known includes it for every creature
    /// whatever its element.
    /// </summary>
    public static readonly Move Tolkok = new Move
    {
        Id = "толчок",
        Name = "толчок",
        School = MoveSchool.Physical,
        Neutral = true,
        Power = 1.0,
        Cost = 0,
        Cooldown = 0,
        LearnLevel = 1,
        Note = "простой удар, энергии не требует",
    };

    /// <summary>
    /// Each element gets eight entries: three physical and three mental hits at rising power, cost
    /// and cooldown, then two supports. The strongest hit per school has learn level 8, and all
    /// others have learn level 1.
    /// </summary>
    private static readonly Move[] Elemental = new[]
    {
        H("шлепок волной", MoveSchool.Physical, Element.Water, 1.25, 6, 0, 1),
        H("подводный толчок", MoveSchool.Physical, Element.Water, 1.6, 10, 1, 1),
        H("девятый вал", MoveSchool.Physical, Element.Water, 2.0, 16, 2, 8),
        H("шёпот ручья", MoveSchool.Mental, Element.Water, 1.25, 6, 0, 1),
        H("холод глубины", MoveSchool.Mental, Element.Water, 1.6, 10, 1, 1),
        H("зов омута", MoveSchool.Mental, Element.Water, 2.0, 16, 2, 8),
        S("целебный ключ", Element.Water, 5, 2, Effect.Heal, 25, "возвращает четверть здоровья"),
        S("омут", Element.Water, 8, 3, Effect.Shield, 50, "следующий удар по зверю слабее"),

        H("искра", MoveSchool.Physical, Element.Fire, 1.25, 6, 0, 1),
        H("огненный шквал", MoveSchool.Physical, Element.Fire, 1.6, 10, 1, 1),
        H("пожар", MoveSchool.Physical, Element.Fire, 2.0, 16, 2, 8),
        H("устрашение", MoveSchool.Mental, Element.Fire, 1.25, 6, 0, 1),
        H("чад в голове", MoveSchool.Mental, Element.Fire, 1.6, 10, 1, 1),
        H("воля пламени", MoveSchool.Mental, Element.Fire, 2.0, 16, 2, 8),
        S("дымка", Element.Fire, 5, 2, Effect.Shield, 50, "следующий удар по зверю слабее"),
        S("жаркое дыхание", Element.Fire, 8, 3, Effect.Poison, 6, "жжёт несколько ходов"),

        H("хлыст лозы", MoveSchool.Physical, Element.Grass, 1.25, 6, 0, 1),
        H("корневой удар", MoveSchool.Physical, Element.Grass, 1.6, 10, 1, 1),
        H("бурелом", MoveSchool.Physical, Element.Grass, 2.0, 16, 2, 8),
        H("шелест", MoveSchool.Mental, Element.Grass, 1.25, 6, 0, 1),
        H("дурман", MoveSchool.Mental, Element.Grass, 1.6, 10, 1, 1),
        H("зов чащи", MoveSchool.Mental, Element.Grass, 2.0, 16, 2, 8),
        S("соки земли", Element.Grass, 5, 2, Effect.Heal, 25, "возвращает четверть здоровья"),
        S("оплетение", Element.Grass, 12, 3, Effect.Stun, 0, "противник пропускает ход"),

        H("каменюка", MoveSchool.Physical, Element.Stone, 1.25, 6, 0, 1),
        H("камнепад", MoveSchool.Physical, Element.Stone, 1.6, 10, 1, 1),
        H("обвал", MoveSchool.Physical, Element.Stone, 2.0, 16, 2, 8),
        H("гнёт горы", MoveSchool.Mental, Element.Stone, 1.25, 6, 0, 1),
        H("тупая тяжесть", MoveSchool.Mental, Element.Stone, 1.6, 10, 1, 1),
        H("молчание камня", MoveSchool.Mental, Element.Stone, 2.0, 16, 2, 8),
        S("каменная кожа", Element.Stone, 5, 2, Effect.Shield, 50, "следующий удар по зверю слабее"),
        S("трещина", Element.Stone, 8, 3, Effect.Break, 25, "защита противника ниже до конца боя"),

        H("щелчок", MoveSchool.Physical, Element.Spark, 1.25, 6, 0, 1),
        H("разряд", MoveSchool.Physical, Element.Spark, 1.6, 10, 1, 1),
        H("прямая молния", MoveSchool.Physical, Element.Spark, 2.0, 16, 2, 8),
        H("звон в ушах", MoveSchool.Mental, Element.Spark, 1.25, 6, 0, 1),
        H("ослепление", MoveSchool.Mental, Element.Spark, 1.6, 10, 1, 1),
        H("голос грозы", MoveSchool.Mental, Element.Spark, 2.0, 16, 2, 8),
        S("разгон", Element.Spark, 5, 2, Effect.Haste, 30, "скорость выше до конца боя"),
        S("немота", Element.Spark, 12, 3, Effect.Stun, 0, "противник пропускает ход"),

        H("порыв", MoveSchool.Physical, Element.Air, 1.25, 6, 0, 1),
        H("вихрь", MoveSchool.Physical, Element.Air, 1.6, 10, 1, 1),
        H("смерч", MoveSchool.Physical, Element.Air, 2.0, 16, 2, 8),
        H("свист в ушах", MoveSchool.Mental, Element.Air, 1.25, 6, 0, 1),
        H("обманка", MoveSchool.Mental, Element.Air, 1.6, 10, 1, 1),
        H("шёпот ветра", MoveSchool.Mental, Element.Air, 2.0, 16, 2, 8),
        S("попутный ветер", Element.Air, 5, 2, Effect.Haste, 30, "скорость выше до конца боя"),
        S("сквозняк", Element.Air, 8, 3, Effect.Drain, 12, "отнимает у противника энергию"),
    };

    /// <summary>
    /// Builds a damaging move whose id doubles as its display name, so any renamed entry also
    /// changes the id that saved loadouts refer to. The note is derived from the school alone.
    /// </summary>
    private static Move H(string name, MoveSchool school, Element element, double power,
        int cost, int cooldown, int level) => new()
    {
        Id = name,
        Name = name,
        School = school,
        Element = element,
        Power = power,
        Cost = cost,
        Cooldown = cooldown,
        LearnLevel = level,
        Note = school == MoveSchool.Physical ? "бьёт по броне" : "бьёт по воле",
    };

    /// <summary>
    /// Builds a support move at learn level 1. Here the numeric argument goes to EffectPower, not
    /// Power, so its Power stays whatever Move defaults to.
    /// </summary>
    private static Move S(string name, Element element, int cost, int cooldown,
        Effect effect, int power, string note) => new()
    {
        Id = name,
        Name = name,
        School = MoveSchool.Support,
        Element = element,
        Cost = cost,
        Cooldown = cooldown,
        Effect = effect,
        EffectPower = power,
        LearnLevel = 1,
        Note = note,
    };

    /// <summary>
    /// Tolkok comes first, then the table in its written order. ById returns the first match, and
    /// tied sort keys in Known keep this order.
    /// </summary>
    public static IReadOnlyList<Move> All { get; } = [Tolkok, .. Elemental];

    /// <summary>
    /// Linear scan over All; an unknown id or null gives null, which callers filter out.
    /// </summary>
    public static Move? ById(string? id) => All.FirstOrDefault(m => m.Id == id);

    public static bool CanEquip(School school, Move move)
    {
        // Support and neutral moves skip the style check entirely.
        if (move.School == MoveSchool.Support) return true;
        if (move.Neutral) return true;
        // A physical move is barred only for the Mental style, and the next line bars a mental
        // move only for the Fizik style. Any other style can take both kinds.
        if (move.School == MoveSchool.Physical) return school != School.Mental;
        return school != School.Fizik;
    }

    /// <summary>
    /// For a level 1 water creature this yields the neutral strike, two water hits per school and
    /// both water supports; level 8 adds the two 2.0 hits. Results are sorted by learn level, then
    /// school, then power.
    /// </summary>
    public static List<Move> Known(Zver z) => All
        .Where(m => (m.Neutral || m.Element == z.Element) && m.LearnLevel <= z.Level)
        .OrderBy(m => m.LearnLevel)
        .ThenBy(m => m.School)
        .ThenBy(m => m.Power)
        .ToList();

    public static List<Move> Equippable(Zver z)
    {
        return Known(z).Where(m => CanEquip(z.School, m)).ToList();
    }

    public static List<Move> Equipped(Zver z)
    {
        var can = Equippable(z);
        // Saved ids are resolved, dropped if unknown or not equippable now (for example after a
        // style change), deduplicated and cut to four.
        var chosen = z.Equipped
            .Select(ById)
            .Where(m => m != null && can.Contains(m!))
            .Select(m => m!)
            .Distinct()
            .Take(4)
            .ToList();
        // The strongest equippable moves are used only when no saved id survives. A partly valid
        // loadout, such as two survivors, is returned short rather than topped up.
        if (chosen.Count == 0) chosen = can.OrderByDescending(m => m.Power).Take(4).ToList();
        return chosen;
    }

    /// <summary>
    /// Unlike Equipped, this always tops the choice up. Valid chosen moves keep their order first,
    /// and the remaining slots take the strongest equippable moves not already present.
    /// </summary>
    public static List<Move> Fill(Zver z, IEnumerable<string?> chosen)
    {
        var can = Equippable(z);
        var result = chosen
            .Select(ById)
            .Where(m => m != null && can.Contains(m!))
            .Select(m => m!)
            .Distinct()
            .Take(4)
            .ToList();
        foreach (var m in can.OrderByDescending(m => m.Power))
        {
            // The result can still hold fewer than four when the creature has fewer equippable
            // moves.
            if (result.Count >= 4) break;
            if (!result.Contains(m)) result.Add(m);
        }
        return result;
    }

    public static string Words(Move m)
    {
        // Cooldown 0 reads as having no cooldown; any positive value is printed as a number.
        var cd = m.Cooldown > 0 ? $", перезарядка {m.Cooldown}" : ", без перезарядки";
        if (m.School == MoveSchool.Support)
        {
            // Support text uses the move's own note instead of a power figure.
            return $"поддержка, {m.Note}, энергии {m.Cost}{cd}";
        }
        var kind = m.School == MoveSchool.Physical ? "бьёт по броне" : "бьёт по воле";
        var ward = m.Neutral ? "без стихии" : "стихия — " + Species.Word(m.Element);
        // The 0.## format drops trailing zeros, so 2.0 prints as 2 and 1.25 as 1.25.
        return $"{kind}, {ward}, силы {m.Power:0.##}, энергии {m.Cost}{cd}";
    }
}
