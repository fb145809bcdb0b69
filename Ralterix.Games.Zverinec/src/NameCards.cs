/*
 * Holds the two fixed nickname lists, returns one of them by rarity or a random common name, and
 * checks a name's length.
 */
namespace Ralterix.Games.Zverinec;

// Два списка кличек: обычный и редкий.
public static class NameCards
{
    public static readonly string[] Common =
    [
        "Зефир", "Гром", "Иней", "Бархат", "Уголёк", "Ветерок", "Плюш", "Кремень", "Роса",
        "Смола", "Тень", "Кувшинка", "Ржавый", "Пушинка", "Дымок", "Латунь", "Клевер",
        "Галька", "Тучка", "Огонёк", "Снежок", "Юла", "Барон", "Пепел"
    ];

    public static readonly string[] Rare =
    [
        "Аметист", "Полынь", "Вьюга", "Янтарь", "Обсидиан", "Сирень", "Морозко", "Гранат",
        "Тайфун", "Ковыль", "Нефрит", "Затмение"
    ];

    public static IReadOnlyList<string> List(bool rare) => rare ? Rare : Common;

    /// <summary>
    /// Draws only from Common, never from Rare.
    /// </summary>
    public static string Any(Random rng) => Common[rng.Next(Common.Length)];

    public static bool Fits(string name)
    {
        // Accepts 1 to 24 characters; an empty name fails.
        return name.Length is > 0 and <= 24;
    }
}
