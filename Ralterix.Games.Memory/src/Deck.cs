namespace Ralterix.Games.Memory;

/// <summary>
/// Колода: имена, которые лягут на поле. Восемнадцать имён хватает на самое большое поле. Меньшие поля берут
/// начало списка, так что игроку не надо заучивать новый состав, когда он выбрал маленькое поле.
/// </summary>
internal static class Deck
{
    /// <summary>
    /// Имена карточек. Каждое ложится на поле дважды и читается одним словом, когда карточку открывают.
    /// </summary>
    public static readonly string[] Names =
    {
        "кот", "пёс", "лиса", "заяц", "волк", "медведь", "ёж", "сова", "ворон", "мышь", "барсук", "бобр", "олень",
        "лось", "рысь", "выдра", "белка", "крот",
    };

    /// <summary>
    /// Отдаёт колоду на <paramref name="pairs"/> пар. Берёт первые <paramref name="pairs"/> имён, каждое дважды,
    /// и тасует их по Фишеру–Йейтсу генератором <paramref name="rng"/>.
    /// </summary>
    public static string[] Deal(int pairs, System.Random rng)
    {
        // A pairs value above Names.Length (18) makes Names[i] throw. Zero or a negative value
        // gives an empty deck.
        var deck = new System.Collections.Generic.List<string>();
        for (var i = 0; i < pairs; i++)
        {
            deck.Add(Names[i]);
            deck.Add(Names[i]);
        }

        // Next's bound is exclusive, so j spans 0..i inclusive. Letting a card stay put keeps
        // every order equally likely.
        for (var i = deck.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }

        // The result always holds twice pairs cards; eight pairs give sixteen.
        return deck.ToArray();
    }
}
