/*
 * Defines moves as immutable data: school, element, power, cost, cooldown and an optional effect
 * with its strength, plus the level at which the move is learned.
 */
namespace Ralterix.Games.Zverinec;

public enum Effect
{
    None,
    Heal,
    Shield,
    Poison,
    Stun,
    Break,
    Haste,
    Drain
}

public enum MoveSchool
{
    Physical,
    Mental,
    Support
}

public sealed class Move
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required MoveSchool School { get; init; }
    public Element Element { get; init; }
    public bool Neutral { get; init; }
    public double Power { get; init; }
    public int Cost { get; init; }

    public int Cooldown { get; init; }
    /// <summary>
    /// Cd returns Cooldown unchanged.
    /// </summary>
    public int Cd => Cooldown;
    public Effect Effect { get; init; } = Effect.None;

    public int EffectPower { get; init; }

    public int LearnLevel { get; init; } = 1;

    public string Note { get; init; } = "";
    /// <summary>
    /// A move formats as its display name wherever it is turned into a string.
    /// </summary>
    public override string ToString() => Name;
}
