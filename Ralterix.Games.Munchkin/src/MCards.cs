/*
 * Defines enums for card kinds, body slots and bad-stuff effects.
 */
namespace Ralterix.Games.Munchkin
{
	public enum MKind { Monster, Item, OneShot, Curse, Klass, Rase };

	public enum MSlot { None, Head, Body, Hands, Feet };

	public enum BadStuffEffect { Level, Item, Turn, Hand };
}
