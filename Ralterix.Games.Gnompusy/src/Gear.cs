/*
 * Lists four kinds of gear, numbered 0 to 3 in declared order, with Pick as the default value.
 */
namespace Ralterix.Games.Gnompusy;

public enum Gear
{
    Pick,
    Helmet,
    Boots,
    Lantern
}
