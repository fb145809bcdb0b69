namespace Ralterix.Games.Zverinec;
using System;

/// <summary>
/// Яйцо: лежит сутки, и только потом вылупится зверь.
/// </summary>
public sealed class Egg
{
    public DateTime At { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Exactly one day after At counts as ready.
    /// </summary>
    public bool Ready(DateTime now) => now - At >= World.HatchAfter;
}
