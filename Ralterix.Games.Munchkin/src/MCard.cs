namespace Ralterix.Games.Munchkin;

/// <summary>
/// One card of either deck. Which fields matter depends on Kind, and the rest keep their defaults.
/// </summary>
public sealed class MCard
{
    public int    Id       { get; init; }
    public string Name { get; init; } = "";
    public string Text { get; init; } = "";
    public MKind  Kind     { get; init; }
    public int    Power    { get; init; } // сила монстра
    public int    Treasure { get; init; } // сокровища за победу
    /// <summary>
    /// Set for monsters and curses alike, so BadWords can describe either.
    /// </summary>
    public BadStuffEffect Bad { get; init; } // расплата
    /// <summary>
    /// Shared by Item and OneShot cards.
    /// </summary>
    public int    Bonus    { get; init; } // прибавка к силе надетой вещи или разовой находки
    public MSlot  Slot     { get; init; } // куда одевается
    public bool   TwoHands { get; init; } // занимает обе руки
}
