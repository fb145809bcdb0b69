namespace Ralterix.Games.Bastion;

/// <summary>Отряды: мощь, цена и названия.</summary>
public static class Units
{
    /// <summary>Мощь отряда: живёт в дуэли лишь с отрядом не сильнее себя.</summary>
    public static int Power(Troop t) => t switch
    {
        Troop.Militia => 1,
        Troop.Soldier => 2,
        Troop.Archer => 4,
        Troop.Knight => 8,
        _ => 16,
    };

    /// <summary>Плата за один такой отряд равна его мощи.</summary>
    public static int Price(Troop t) => Power(t);

    /// <summary>
    /// Nominative name of the troop. The default arm gives "маг" to every value past the first
    /// four, just as Power gives 16 and the other word lookups fall back to the mage forms, so any
    /// unlisted value is treated as a mage everywhere.
    /// </summary>
    public static string Word(Troop t) => t switch
    {
        Troop.Militia => "ополченец",
        Troop.Soldier => "солдат",
        Troop.Archer => "стрелок",
        Troop.Knight => "рыцарь",
        _ => "маг",
    };

    /// <summary>То же слово в винительном: «ополченца».</summary>
    public static string WordAcc(Troop t) => t switch
    {
        Troop.Militia => "ополченца",
        Troop.Soldier => "солдата",
        Troop.Archer => "стрелка",
        Troop.Knight => "рыцаря",
        _ => "мага",
    };

    /// <summary>Пояснение к начислению.</summary>
    public static string Note(Troop t) => t switch
    {
        Troop.Militia => "самый слабый: гибнет от всякого, кто сильнее, зато задерживает врага на удар",
        Troop.Soldier => "держится против ополченца и солдата",
        Troop.Archer => "сильнее солдата",
        Troop.Knight => "сильнее стрелка и солдата",
        _ => "сильнее всех: гибнет только в дуэли с равным",
    };

    /// <summary>Название и мощь отряда, как они звучат в речи.</summary>
    public static string Spoken(Troop t) => Word(t) + ", " + Ralterix.Shared.Numbers.Word(Power(t));

    /// <summary>Состав волны: по нарастанию силы, с пятой волны — самый сильный.</summary>
    public static Troop[] WavePool(int wave) => wave switch
    {
        1 => [Troop.Militia, Troop.Militia, Troop.Soldier],
        2 => [Troop.Militia, Troop.Soldier, Troop.Soldier, Troop.Archer],
        3 => [Troop.Soldier, Troop.Soldier, Troop.Archer, Troop.Archer, Troop.Knight],
        4 => [Troop.Soldier, Troop.Archer, Troop.Archer, Troop.Knight, Troop.Knight],
        _ => [Troop.Archer, Troop.Archer, Troop.Knight, Troop.Knight, Troop.Mage],
    };

    /// <summary>
    /// Every kind, weakest first. Power doubles at each step (1, 2, 4, 8, 16), so one troop
    /// outweighs all weaker kinds combined: 1+2+4+8 = 15 &lt; 16. Keep this array in the same order
    /// as the enum if kinds are added.
    /// </summary>
    public static readonly Troop[] All =
        [Troop.Militia, Troop.Soldier, Troop.Archer, Troop.Knight, Troop.Mage];
}
