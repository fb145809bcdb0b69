/*
 * Lists three traps, numbered 0 to 2 in declared order, with Pit as the default value.
 */
namespace Ralterix.Games.Gnompusy;

public enum Trap
{
    Pit,
    Snare,
    Catapult
}
