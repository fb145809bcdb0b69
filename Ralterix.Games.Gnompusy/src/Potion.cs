/*
 * Lists six potions, numbered 0 to 5 in declared order, with Paralysis as the default value.
 */
namespace Ralterix.Games.Gnompusy;

public enum Potion
{
    Paralysis,
    Firmness,
    Healing,
    Weakness,
    Rust,
    Vigour
}
