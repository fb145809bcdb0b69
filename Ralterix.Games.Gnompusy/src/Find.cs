/*
 * Lists the kinds of find, numbered from zero in declared order.
 */
namespace Ralterix.Games.Gnompusy;

public enum Find
{
    /// <summary>
    /// Empty is zero, so a default or unset Find reads as Empty.
    /// </summary>
    Empty,
    Slab,
    Ruby,
    Emerald,
    Diamond,
    Sapphire,
    Potion,
    Gear,
    Trap,
    Monster,
    Boss
}
