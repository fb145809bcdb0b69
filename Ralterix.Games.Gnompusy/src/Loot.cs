using System;
using Ralterix.Shared;

namespace Ralterix.Games.Gnompusy;

/// <summary>Everything that can stand on a square of the mine, with its dice meanings and wording.</summary>
public static class Loot
{
    /// <summary>The mine is a square <see cref="Side"/> squares across and this many cards deep.</summary>
    public const int Side = 5;
    /// <summary>Cards in a stack before the bottom square.</summary>
    public const int Depth = 5;
    /// <summary>Starting lives of a dwarf.</summary>
    public const int StartLives = 3;
    /// <summary>Starting durability of a pick.</summary>
    public const int StartPick = 10;
    /// <summary>Durability a pick found among the gear cards adds.</summary>
    public const int PickFind = 3;
    /// <summary>Durability an emerald is exchanged for.</summary>
    public const int PickEmerald = 5;
    /// <summary>Lives a ruby is exchanged for.</summary>
    public const int LivesRuby = 3;

    /// <summary>The highest durability a pick can reach.</summary>
    public const int MaxPick = 30;

    /// <summary>
    /// Any potion without its own arm, including Vigour, falls to the last arm. A newly added potion
    /// would be named "бодрость" until it gets an arm of its own.
    /// </summary>
    public static string PotionWord(Potion p) => p switch
    {
        Potion.Paralysis => "паралич",
        Potion.Firmness => "стойкость",
        Potion.Healing => "лечение",
        Potion.Weakness => "бессилие",
        Potion.Rust => "ржавчина",
        _ => "бодрость"
    };

    public static string PotionNote(Potion p) => p switch
    {
        Potion.Paralysis => "противник пропускает ход",
        Potion.Firmness => "раз блокирует толчок",
        Potion.Healing => "прибавляет жизнь",
        Potion.Weakness => "противник не может копать",
        Potion.Rust => "у противника слабеет кирка",
        _ => "можно копать ещё раз"
    };

    /// <summary>
    /// These three are the potions aimed at an opponent. The others act on the drinker, as
    /// RulesForSightedText groups them.
    /// </summary>
    public static bool Against(Potion p) =>
        p is Potion.Paralysis or Potion.Weakness or Potion.Rust;

    /// <summary>
    /// Lantern and any gear without its own arm share the last arm.
    /// </summary>
    public static string GearWord(Gear g) => g switch
    {
        Gear.Pick => "кирка",
        Gear.Helmet => "каска",
        Gear.Boots => "сапоги",
        _ => "фонарь"
    };

    public static string GearNote(Gear g) => g switch
    {
        Gear.Pick => $"прибавка к прочности кирки",
        Gear.Helmet => "защита от одного нападения",
        Gear.Boots => "ходьба через ямы и каменные плиты",
        _ => "осмотр карточек вокруг себя"
    };

    /// <summary>
    /// Catapult and any trap without its own arm share the last arm.
    /// </summary>
    public static string TrapWord(Trap t) => t switch
    {
        Trap.Pit => "яма",
        Trap.Snare => "капкан",
        _ => "катапульта"
    };

    public static string TrapNote(Trap t) => t switch
    {
        Trap.Pit => "жизнь, если кубик не один и не шесть",
        Trap.Snare => "пропуск хода, если кубик не один, не три и не пять",
        _ => "бросок на две клетки в сторону"
    };

    /// <summary>
    /// Boss and any find without its own arm share the last arm, so both lists must cover every
    /// Find value before Boss.
    /// </summary>
    public static string FindWord(Find f) => f switch
    {
        Find.Empty => "земля",
        Find.Slab => "каменная плита",
        Find.Ruby => "рубин",
        Find.Emerald => "изумруд",
        Find.Diamond => "алмаз",
        Find.Sapphire => "сапфир",
        Find.Potion => "зелье",
        Find.Gear => "предмет",
        Find.Trap => "ловушка",
        Find.Monster => "монстр",
        _ => "босс"
    };

    public static string FindNote(Find f) => f switch
    {
        Find.Empty => "пустая порода",
        Find.Slab => "каменная плита: ниже уже не докопаться",
        Find.Ruby => "обмен на три жизни",
        Find.Emerald => "обмен на пять раскопок",
        Find.Diamond => "главная добыча экзамена",
        Find.Sapphire => "перенос на любую клетку поля",
        Find.Potion => "паралич, стойкость, лечение и прочее",
        Find.Gear => "кирка, каска, сапоги или фонарь",
        Find.Trap => "яма, капкан или катапульта",
        Find.Monster => "зверь, что живёт в земле",
        _ => "хранитель сокровищницы"
    };

    /// <summary>What monster lives at a given depth of a stack: the deeper, the more kinds can turn up.</summary>
    public static (string what, int power) PickMonster(Random rng, int layer)
    {
        // The top layer (0) offers the first two monsters. Each layer deeper adds one kind, until
        // layer 4 reaches all six. For example, layer 2 gives n = 4.
        int n = Math.Clamp(layer + 2, 2, Monsters.Length);
        return Monsters[rng.Next(n)];
    }

    /// <summary>Where a square lies, counting the rows and places from the top-left on from one.</summary>
    public static string Where(int row, int col) =>
        $"ряд {Numbers.Word(row + 1)}, место {Numbers.Word(col + 1)}";

    /// <summary>
    /// A depth of zero or less prints only the row and place.
    /// </summary>
    public static string WhereDeep(int row, int col, int deep) =>
        deep <= 0 ? Where(row, col) : $"{Where(row, col)}, глубина {Numbers.Word(deep)}";

    /// <summary>
    /// 0 is up, 1 is down and 2 is left. Every other value, not just 3, reads as right.
    /// </summary>
    public static string SideWord(int dir) => dir switch { 0 => "вверх", 1 => "вниз", 2 => "влево", _ => "вправо" };

    /// <summary>The monsters that can turn up under a card.</summary>
    public static readonly (string what, int power)[] Monsters =
    [
        ("Кобольд", 1),
        ("Каменный червь", 2),
        ("Рудный дух", 1),
        ("Гном-отступник", 2),
        ("Пещерный паук", 1),
        ("Ржавый голем", 2)
    ];

    /// <summary>The hundred-and-twenty-five cards of the mine, every kind of find listed once with its copies.</summary>
    public static readonly (Find find, int which, int copies)[] Deck =
    [
        (Find.Diamond, 0, 13),
        (Find.Ruby, 0, 5),
        (Find.Emerald, 0, 5),
        (Find.Sapphire, 0, 5),
        (Find.Trap, (int)Trap.Pit, 5),
        (Find.Trap, (int)Trap.Snare, 5),
        (Find.Trap, (int)Trap.Catapult, 5),
        (Find.Gear, (int)Gear.Boots, 5),
        (Find.Gear, (int)Gear.Pick, 5),
        (Find.Gear, (int)Gear.Helmet, 5),
        (Find.Gear, (int)Gear.Lantern, 5),
        (Find.Potion, (int)Potion.Weakness, 5),
        (Find.Potion, (int)Potion.Rust, 5),
        (Find.Potion, (int)Potion.Paralysis, 5),
        (Find.Potion, (int)Potion.Firmness, 5),
        (Find.Potion, (int)Potion.Healing, 5),
        (Find.Potion, (int)Potion.Vigour, 5),
        (Find.Monster, 0, 10),
        (Find.Boss, 0, 5),
        (Find.Empty, 0, 15),
        (Find.Slab, 0, 2)
    ];

    /// <summary>
    /// The copies add up to 125, which equals Side × Side × Depth. Mine.Deal takes exactly that
    /// many cards, so a deck that sums to fewer makes dealing fail.
    /// </summary>
    public static int DeckSize()
    {
        int n = 0;
        foreach (var (_, _, copies) in Deck) n += copies;
        return n;
    }

    /// <summary>A name for a boss.</summary>
    public const string BossName = "Хранитель сокровищницы";

    /// <summary>Lives a boss has at a duel.</summary>
    public const int BossLives = 3;
}
