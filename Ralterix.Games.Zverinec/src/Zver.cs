namespace Ralterix.Games.Zverinec;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Зверь целиком: стихия, школа, характер, возраст и его следы.
/// </summary>
public sealed class Zver
{
    /// <summary>Стихия зверя.</summary>
    public Element Element { get; set; }

    /// <summary>Школа сил зверя.</summary>
    public School School { get; set; }

    /// <summary>Характер: от него зависит рост сторон.</summary>
    public Bend Bend { get; set; }

    /// <summary>Имя, которое дал хозяин.</summary>
    public string Name { get; set; } = "";

    /// <summary>Сытость сегодня.</summary>
    public double Sytost { get; set; } = 100;

    /// <summary>Настроение сегодня.</summary>
    public double Mood { get; set; } = 100;

    /// <summary>Энергия сегодня.</summary>
    public double Energy { get; set; } = 100;

    /// <summary>Очки опыта — уровень считается из них, без отдельной записи,
    /// которая могла бы разойтись.</summary>
    public int Xp { get; set; }

    public double Friendship { get; set; }

    public bool Sleeping { get; set; }

    /// <summary>Когда сытость дошла до нуля.</summary>
    public DateTime? ZeroSince { get; set; }

    public DateTime? PlayedAt { get; set; }

    public string? Own { get; set; }

    public List<string> Book { get; set; } = new();

    public List<string> Equipped { get; set; } = new();

    public List<string> Worn { get; set; } = new();

    public Dictionary<string, int> Training { get; set; } = new();

    /// <summary>
    /// Base values in Stat order: health, power, armor, will, speed; Growth uses the same order.
    /// </summary>
    private static readonly double[] Base = [30.0, 6.0, 5.0, 5.0, 6.0];

    /// <summary>Уровень — из очков опыта, до пятидесятого.</summary>
    [JsonIgnore]
    public int Level
    {
        get
        {
            // Walks up the levels spending XP; level 1 needs 60, level 2 needs 80, so 140 XP gives
            // level 3.
            var lvl = 1;
            // потолок под порчу: иначе очки на месте заклинят и экран встанет
            for (int need = XpToNext(1), left = Xp; lvl < 50 && left >= need; need = XpToNext(lvl))
            {
                left -= need;
                lvl++;
            }
            return lvl;
        }
    }

    /// <summary>Сколько очков нужно с этого уровня до следующего.</summary>
    public static int XpToNext(int level) => 40 + 20 * level;

    /// <summary>
    /// Total XP needed to reach a level; XpForLevel(3) = 60 + 80 = 140. Level 1 or lower gives 0.
    /// </summary>
    public static int XpForLevel(int level)
    {
        var xp = 0;
        for (var l = 1; l < level; l++) xp += XpToNext(l);
        return xp;
    }

    /// <summary>Очки, набранные внутри текущего уровня.</summary>
    [JsonIgnore]
    public int XpInLevel
    {
        get
        {
            var lvl = 1;
            var need = XpToNext(1);
            var left = Xp;
            // Same walk and the same cap of 50 as Level, so the XP left here always belongs to the
            // level it reports.
            while (lvl < 50 && left >= need)
            {
                left -= need;
                lvl++;
                need = XpToNext(lvl);
            }
            return left;
        }
    }

    /// <summary>
    /// Form depends on level alone, so gaining XP can change the form, and Kind and stat values
    /// change with it.
    /// </summary>
    [JsonIgnore]
    public Form Form => Level switch
    {
        >= 50 => Form.Ancient,
        >= 25 => Form.Adult,
        >= 10 => Form.Young,
        _ => Form.Cub,
    };

    /// <summary>Каждая форма прибавляет к сторонам двенадцать процентов.</summary>
    [JsonIgnore]
    public double FormBonus => Math.Pow(1.12, (int)Form);

    /// <summary>Сторона без снаряжения: база, рост по уровням, форма и
    /// выучка.
    /// </summary>
    public double StatValue(Stat stat)
    {
        // Growth is counted from level 1, so a level-1 creature has its base stats times the form
        // bonus.
        var b = (Base[(int)stat] + Growth()[(int)stat] * (Level - 1)) * FormBonus;
        b += Training.GetValueOrDefault(stat.ToString());
        // Health is rounded to whole numbers; the other stats keep one decimal.
        return stat == Stat.Health ? Math.Round(b) : Math.Round(b, 1);
    }

    [JsonIgnore]
    public Gearset Gear => Items.Worn(this);

    /// <summary>Сторона вместе с надетым снаряжением.</summary>
    public double Full(Stat stat)
    {
        var g = Gear;
        var snap = stat switch
        {
            Stat.Health => g.Health,
            Stat.Power => g.Power,
            Stat.Armor => g.Armor,
            Stat.Will => g.Will,
            _ => g.Speed,
        };
        return StatValue(stat) + snap;
    }

    /// <summary>Рост сторон за уровень по характеру; школа сдвигает рост
    /// между бронёй и волей.</summary>
    private double[] Growth()
    {
        double[] g = Bend switch
        {
            Bend.Fighter => [6.0, 2.2, 1.2, 0.8, 1.0],
            Bend.Tank    => [9.0, 1.4, 2.2, 1.4, 0.6],
            Bend.Swift   => [4.5, 1.6, 0.8, 0.8, 2.2],
            _            => [6.0, 1.5, 1.4, 1.4, 1.2],
        };

        // School shifts growth between armor (index 2) and will (index 3); the total is unchanged.
        var d = School switch { School.Fizik  => 0.4, School.Mental => -0.4, _ => 0.0 };
        g[2] += d;
        g[3] -= d;

        return g;
    }

    [JsonIgnore]
    public double SchoolBonus => School == School.Mixed ? 1.0 : 1.10;

    /// <summary>
    /// Ill only after two days at zero fullness, counted from ZeroSince rather than from the last
    /// recount.
    /// </summary>
    [JsonIgnore]
    public bool Ill => Sytost <= 0.01 && ZeroSince is { } since && DateTime.UtcNow - since >= TimeSpan.FromDays(2);

    [JsonIgnore]
    public bool Wild => Mood <= 0.5;

    [JsonIgnore]
    public bool Hungry => Sytost < 20;

    /// <summary>Пересчёт по часам с обычной скоростью.</summary>
    public TimeSpan Catch() => Catch(1.0);

    /// <summary>Часы считаются не от полуночи, а от прошлого пересчёта.
    /// </summary>
    public TimeSpan Catch(double ease)
    {
        // Zero or negative ease falls back to normal speed instead of dividing by zero.
        if (ease <= 0) ease = 1;
        var now = DateTime.UtcNow;
        // перемотанные назад часы не должны сушить зверя задним числом
        var dt = now - At;
        if (dt < TimeSpan.Zero) dt = TimeSpan.Zero;

        var hours = dt.TotalHours;
        var sytost0 = Sytost;
        // Fullness points lost per hour: 1 asleep, 2 awake, divided by ease.
        var in24 = (Sleeping ? 1 : 2) / ease;
        var zeroH = sytost0 / in24;
        if (!Sleeping)
        {
            Sytost = Clamp(Sytost - hours * 2 / ease);
            Mood = Clamp(Mood - hours * 1.5 / ease);
            Energy = Clamp(Energy - hours * 3 / ease);
        }
        else
        {
            var gain = 15 * ease;
            // Hours needed to refill energy; sleep gains 15 per hour times ease, so from 40 energy
            // at ease 1 it takes 4 h.
            var tosleep = Math.Max(0, (100 - Energy) / gain);
            var slept = Math.Min(hours, tosleep);
            if (sytost0 > slept / ease) zeroH = slept + (sytost0 - slept / ease) * ease / 2;
            Sytost = Clamp(Sytost - slept * 1 / ease - (hours - slept) * 2 / ease);
            Mood = Clamp(Mood - slept * 0.5 / ease - (hours - slept) * 1.5 / ease);
            Energy = Clamp(Energy + slept * gain);
            // Near 100 counts as full and wakes the creature, so float rounding cannot keep it
            // asleep.
            if (Energy >= 99.9) { Energy = 100; Sleeping = false; }
            // выспался раньше, чем прошли часы, — остаток тратит бодрствуя
            if (hours > slept) Energy = Clamp(Energy - (hours - slept) * 3 / ease);
        }

        if (Sytost <= 0.01)
        {
            // Черта — когда сытость дошла до нуля; раньше отмеченную не сдвигаем.
            var at = At + TimeSpan.FromHours(zeroH);
            if (ZeroSince is not { } since || at < since) ZeroSince = at;
        }
        else ZeroSince = null;

        // Moving At forward means repeated calls never charge the same hours twice.
        At = now;
        return dt;
    }

    private static double Clamp(double v) => v < 0 ? 0 : v > 100 ? 100 : v;

    /// <summary>Когда зверя пересчитывали в последний раз.</summary>
    public System.DateTime At { get; set; } = System.DateTime.UtcNow;

    public bool Feed(double gain)
    {
        // Recounts first so the gain applies to current fullness and the full check sees real
        // hunger.
        Catch();
        // At 99.5 or above the creature refuses food and returns false, so the caller can keep the
        // item.
        if (Sytost >= 99.5) return false;
        Sytost = Clamp(Sytost + gain);
        // Any feeding clears the zero mark, so the two-day illness clock restarts.
        ZeroSince = null;
        return true;
    }

    /// <summary>Лечит: снимает черту и поднимает сытость и настроение до
    /// двадцати.</summary>
    public void Cure()
    {
        Catch();
        ZeroSince = null;
        if (Sytost < 20) Sytost = 20;
        if (Mood < 20) Mood = 20;
    }

    /// <summary>
    /// Mood rises even when Feed refuses because the creature is full.
    /// </summary>
    public void Treat(double food, double joy)
    {
        Feed(food);
        Mood = Clamp(Mood + joy);
    }


    /// <summary>Меньше двух часов после прошлой — отказ.</summary>
    public bool Play(DateTime now, out int xp) => Play(now, -5, out xp);

    /// <summary>Игра с заданной тратой энергии.</summary>
    public bool Play(DateTime now, double energy, out int xp)
    {
        Catch();
        xp = 0;
        // Refusal leaves PlayedAt unchanged, so repeated tries do not extend the cooldown.
        if (PlayedAt is { } last && now - last < TimeSpan.FromHours(2)) return false;
        PlayedAt = now;
        Mood = Clamp(Mood + 15);
        Energy = Clamp(Energy + energy);
        xp = 8;
        return true;
    }

    /// <summary>
    /// Recounts under the old state first, so the past hours are charged at the right rate.
    /// </summary>
    public bool ToggleSleep()
    {
        Catch();
        Sleeping = !Sleeping;
        return Sleeping;
    }

    /// <summary>Прибавляет опыт; возвращает новую форму, если зверь вырос.
    /// </summary>
    public Form? AddXp(int xp)
    {
        var was = Form;
        // Negative XP is ignored; XP never decreases here.
        Xp += Math.Max(0, xp);
        return Form == was ? null : Form;
    }

    [JsonIgnore]
    public string Kind => Species.Of(Element, Form);

    public string Report()
    {
        Catch();
        var head = $"{Name}, {Kind.ToLowerInvariant()}, {Level} уровня. ";
        head += $"Сытость {Math.Round(Sytost)}, настроение {Math.Round(Mood)}, энергия {Math.Round(Energy)}, дружба {Math.Round(Friendship)}.";
        if (Sleeping) head += " Спит.";
        if (Ill) head += " Болен: бой ему сейчас не по силам.";
        else if (Wild) head += " Одичал: в бою не слушается, пока не откормите.";
        else if (Hungry) head += " Голоден: силы на четверть меньше.";
        return head;
    }

    // ---------- создание ----------

    public static Zver New(Element element, School school, Bend bend, string name, int level = 1)
        => new()
        {
            Name = name,
            Element = element,
            School = school,
            Bend = bend,
            Xp = XpForLevel(Math.Clamp(level, 1, 50)),
        };

    /// <summary>Дикий зверь: случайные стихия, школа и характер.
    /// </summary>
    public static Zver WildAt(System.Random rng, int level)
    {
        // Six elements, three schools and four bends are drawn; these counts must match the enums.
        var element = (Element)rng.Next(6);
        var z = New(element, (School)rng.Next(3), (Bend)rng.Next(4), "", level);
        // Species comes from the form after the level is set, so high-level wild creatures get the
        // grown name.
        z.Name = "дикий " + Species.Of(element, z.Form);
        return z;
    }
}
