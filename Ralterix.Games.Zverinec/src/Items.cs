/*
 * Describes items as immutable records and keeps the fixed catalogue in Items. Drops are rolled in
 * two stages: Roll draws a rank by weight, then Pick takes an item of that rank from All with
 * equal odds. Note builds a one-line description by checking item flags in a fixed priority. Worn
 * sums the gear bonuses of a beast's equipped item ids, at most one per slot.
 */
namespace Ralterix.Games.Zverinec;

/// <summary>
/// Order matters: Roll casts the weight index to Rank, so these members must line up with the
/// entries of Weight.
/// </summary>
public enum Rank
{
    Food,
    Working,
    Common,
    Valuable,
    Special,
    Rare,
}

public enum Slot
{
    None,
    Necklace,
    Shell,
    Ring
}

// Прибавки от снаряжения к статам зверя.
public readonly record struct Gearset(int Health = 0, int Power = 0, int Armor = 0, int Will = 0, int Speed = 0)
{
    /// <summary>
    /// Adds field by field, which lets Worn accumulate several items into one total.
    /// </summary>
    public static Gearset operator +(Gearset a, Gearset b) =>
        new(a.Health + b.Health, a.Power + b.Power, a.Armor + b.Armor, a.Will + b.Will, a.Speed + b.Speed);

    public bool Any => Health != 0 || Power != 0 || Armor != 0 || Will != 0 || Speed != 0;

    /// <summary>
    /// Lists only the non-zero bonuses, joined by commas; for new(0, 0, 2, 1) it gives "броня +2,
    /// воля +1", and with no bonuses it returns an empty string.
    /// </summary>
    public string Text()
    {
        var parts = new List<string>();
        if (Health != 0) parts.Add($"здоровье +{Health}");
        if (Power != 0) parts.Add($"сила +{Power}");
        if (Armor != 0) parts.Add($"броня +{Armor}");
        if (Will != 0) parts.Add($"воля +{Will}");
        if (Speed != 0) parts.Add($"скорость +{Speed}");
        return string.Join(", ", parts);
    }
}

public sealed class Item
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required Rank Rank { get; init; }
    public Slot Slot { get; init; } = Slot.None;
    public Gearset Gear { get; init; }
    public double Food { get; init; }
    public double Joy { get; init; }
    public double Heal { get; init; }
    public double Energy { get; init; }
    public bool Cure { get; init; }

    public Stat? Train { get; init; }
    public Stat? Train2 { get; init; }
    /// <summary>
    /// The same amount is added to Train and, if set, to Train2.
    /// </summary>
    public int TrainBy { get; init; } = 1;

    // Яйцо: из него выводится новый зверь.
    public bool Egg { get; init; }

    // Карточка имени: открывает список кличек, редкая — список редких кличек.
    public bool Card { get; init; }
    public bool RareCard { get; init; }
    /// <summary>
    /// True only for pure energy items such as бодрость, so Note shows their energy instead of
    /// falling through to the food or gear text.
    /// </summary>
    private bool Sleepy => Energy > 0 && Food <= 0 && Joy <= 0 && Heal <= 0;

    public string SlotWord
    {
        get => Slot switch
        {
            Slot.Necklace => "ожерелье",
            Slot.Shell => "панцирь",
            Slot.Ring => "кольцо",
            _ => ""
        };
    }

    public string Note
    {
        // The checks are ordered and the first match wins: лекарь has both Cure and Heal, so it is
        // described only as a cure; items with no flags, food or gear, such as покебол, get
        // "пригодится позже".
        get
        {
            if (Egg) return "из него выводится новый зверь";
            if (RareCard) return "открывает список редких кличек";
            if (Card) return "открывает список кличек";
            if (Cure) return "лечит болезнь";
            if (Train is { } s)
            {
                var extra = Train2 is { } s2 ? $", {Species.Word(s2)} +{TrainBy}" : "";
                return $"навсегда прибавляет к статам: {Species.Word(s)} +{TrainBy}{extra}";
            }

            if (Sleepy) return $"даёт {Energy:0} энергии";
            if (Food > 0) return $"сытость +{Food:0}{(Joy > 0 ? $", настроение +{Joy:0}" : "")}";
            return Gear.Any ? $"снаряжение, {Gear.Text()}" : "пригодится позже";
        }
    }
}

public static class Items
{
    /// <summary>
    /// Linear search by id; an unknown id yields null, which Worn skips.
    /// </summary>
    public static Item? ById(string id) => All.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Draws r in [0, total) with total 100.5, then subtracts the weights in rank order until r
    /// reaches zero or below; r = 50 gives 50 − 46 = 4, then 4 − 27 &lt; 0, so Working. The
    /// trailing Pick(Food) runs only if rounding leaves r above zero after the last weight.
    /// </summary>
    public static Item Roll(Random rng)
    {
        var total = Weight.Sum();
        var r = rng.NextDouble() * total;
        for (var i = 0; i < Weight.Length; i++)
        {
            r -= Weight[i];
            if (r <= 0) return Pick((Rank) i, rng);
        }

        return Pick(Rank.Food, rng);
    }

    private static Item Pick(Rank rank, Random rng)
    {
        // Every rank has at least one entry in All, so the pool is never empty here.
        var pool = All.Where(i => i.Rank == rank).ToList();
        return pool[rng.Next(pool.Count)];
    }

    // С боя: победителю добычи больше.
    public static List<Item> Drop(Random rng, bool won, int difficulty)
    {
        var got = new List<Item>();
        if (!won)
        {
            // A loser gets at most one item, with even odds.
            if (rng.NextDouble() < .5) got.Add(Roll(rng));
            return got;
        }

        // The upper bound of Next is exclusive: below difficulty 2 this gives 1 or 2, at 2 it
        // gives 2 or 3, and at 3 and above 1..3 plus 1 gives 2..4, which the clamp turns into 2 or
        // 3, with 3 twice as likely.
        var n = rng.Next(1, 3 + (difficulty >= 3 ? 1 : 0)) + (difficulty >= 2 ? 1 : 0);
        for (var i = 0; i < Math.Clamp(n, 1, 3); i++)
            got.Add(Roll(rng));
        return got;
    }

    // Снаряжение зверя: по одному предмету на место, лишнее не считается.
    public static Gearset Worn(Zver z)
    {
        var total = new Gearset();
        var done = new HashSet<Slot>();
        foreach (var id in z.Worn)
        {
            var item = ById(id);
            // Skips unknown ids and slotless items; HashSet.Add returns false for a slot already
            // taken, so only the first item per slot in z.Worn counts.
            if (item == null || item.Slot == Slot.None || !done.Add(item.Slot)) continue;
            total += item.Gear;
        }

        return total;
    }

    public static IReadOnlyList<Item> All { get; } = new Item[]
    {
        new()
        {
            Id = "корм", Name = "корм", Rank = Rank.Food, Food = 30
        },
        new()
        {
            Id = "лакомство", Name = "лакомство", Rank = Rank.Food, Food = 20, Joy = 10
        },
        new()
        {
            Id = "сочный плод", Name = "сочный плод", Rank = Rank.Food, Food = 45, Joy = 5
        },
        new()
        {
            Id = "покебол", Name = "покебол", Rank = Rank.Working
        },
        new()
        {
            Id = "хороший покебол", Name = "хороший покебол", Rank = Rank.Working
        },
        new()
        {
            Id = "отличный покебол", Name = "отличный покебол", Rank = Rank.Working
        },
        new()
        {
            Id = "бодрость", Name = "бодрость", Rank = Rank.Working, Energy = 40
        },
        new()
        {
            Id = "лекарь", Name = "лекарь", Rank = Rank.Common, Cure = true, Heal = 40
        },
        new()
        {
            Id = "яйцо", Name = "яйцо", Rank = Rank.Common, Egg = true
        },
        new()
        {
            Id = "простое ожерелье", Name = "простое ожерелье", Rank = Rank.Common, Slot = Slot.Necklace, Gear = new(0, 2)
        },
        new()
        {
            Id = "простой панцирь", Name = "простой панцирь", Rank = Rank.Common, Slot = Slot.Shell, Gear = new(0, 0, 2, 1)
        },
        new()
        {
            Id = "простое кольцо", Name = "простое кольцо", Rank = Rank.Common, Slot = Slot.Ring, Gear = new(0, 0, 0, 0, 2)
        },
        new()
        {
            Id = "карточка клички", Name = "карточка клички", Rank = Rank.Valuable, Card = true
        },
        new()
        {
            Id = "зелье силы", Name = "зелье силы", Rank = Rank.Valuable, Train = Stat.Power
        },
        new()
        {
            Id = "зелье стойкости", Name = "зелье стойкости", Rank = Rank.Valuable, Train = Stat.Armor, Train2 = Stat.Will
        },
        new()
        {
            Id = "крепкое ожерелье", Name = "крепкое ожерелье", Rank = Rank.Valuable, Slot = Slot.Necklace, Gear = new(4, 4)
        },
        new()
        {
            Id = "крепкий панцирь", Name = "крепкий панцирь", Rank = Rank.Valuable, Slot = Slot.Shell, Gear = new(0, 0, 4, 3)
        },
        new()
        {
            Id = "крепкое кольцо", Name = "крепкое кольцо", Rank = Rank.Valuable, Slot = Slot.Ring, Gear = new(3, 0, 0, 0, 3)
        },
        new()
        {
            Id = "чудо-конфета", Name = "чудо-конфета", Rank = Rank.Special
        },
        new()
        {
            Id = "карточка редкого имени", Name = "карточка редкого имени", Rank = Rank.Rare, RareCard = true
        },
    };

    // Веса выпадения по рангам, в порядке Rank.
    private static readonly double[] Weight = [46, 27, 17, 8, 2, 0.5];
}
