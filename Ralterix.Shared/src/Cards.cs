/*
 * Models playing cards as rank and suit numbers, with a trick comparison and a point value, and
 * gives Russian names, plural and genitive forms, short labels and signs for ranks and suits.
 * Suits are indices 0–3 and are masked with & 3 before any lookup. It also builds decks, shuffles
 * them, and picks the Russian plural form for a count.
 */
using System;
using System.Collections.Generic;

namespace Ralterix.Shared;

public readonly record struct PlayingCard(int Rank, int Suit)
{
    /// <summary>
    /// A card of the same suit wins only with a higher rank. A card of a different suit wins only
    /// when it is trump and the other card is not, so an off-suit card that is not trump never
    /// wins.
    /// </summary>
    public bool Beats(PlayingCard other, int trump)
    {
        if (Suit == other.Suit) return Rank > other.Rank;
        return Suit == trump && other.Suit != trump;
    }

    /// <summary>
    /// Ranks 2–9 score their face value; ten, jack, queen, king and ace (14) all score 10.
    /// </summary>
    public int Points => Rank < 10 ? Rank : 10;

    public override string ToString() => Cards.RankName(Rank) + " " + Cards.SuitOf(Suit);
}

public static class Cards
{
    /// <summary>Достоинства карт (туз — 14) и масти в порядке пики, черви, бубны, трефы.</summary>
    public const int Nine = 9, Ten = 10, Jack = 11, Queen = 12, King = 13, Ace = 14;
    public const int Hearts = 1, Diamonds = 2, Clubs = 3;

    /// <summary>
    /// Any rank outside 2–13, including 14, falls to the default arm and gets the ace name.
    /// </summary>
    public static string RankName(int rank) => rank switch
    {
        2 => "двойка", 3 => "тройка", 4 => "четвёрка", 5 => "пятёрка", 6 => "шестёрка",
        7 => "семёрка", 8 => "восьмёрка", 9 => "девятка", 10 => "десятка",
        11 => "валет", 12 => "дама", 13 => "король", _ => "туз"
    };

    public static string RankPlural(int rank) => rank switch
    {
        2 => "двоек", 3 => "троек", 4 => "четвёрок", 5 => "пятёрок", 6 => "шестёрок",
        7 => "семёрок", 8 => "восьмёрок", 9 => "девяток", 10 => "десяток",
        11 => "валетов", 12 => "дам", 13 => "королей", _ => "тузов"
    };

    public static string RankTo(int rank) => rank switch
    {
        2 => "двойки", 3 => "тройки", 4 => "четвёрки", 5 => "пятёрки", 6 => "шестёрки",
        7 => "семёрки", 8 => "восьмёрки", 9 => "девятки", 10 => "десятки",
        11 => "валета", 12 => "дамы", 13 => "короля", _ => "туза"
    };

    static readonly string[] Of = { "пик", "червей", "бубён", "треф" };
    static readonly string[] Named = { "пики", "черви", "бубны", "трефы" };

    /// <summary>
    /// Masking with &amp; 3 keeps any int inside the four-entry arrays; for example, suit 5 maps to
    /// index 1.
    /// </summary>
    public static string SuitOf(int suit) => Of[suit & 3];
    public static string SuitName(int suit) => Named[suit & 3];

    public static string Short(int rank) => rank switch
    {
        11 => "В", 12 => "Д", 13 => "К", 14 => "Т", _ => rank.ToString()
    };

    public static string Sign(int suit) => (suit & 3) switch
    {
        0 => "♠", 1 => "♥", 2 => "♦", _ => "♣"
    };

    public static bool IsRed(int suit) => (suit & 3) is 1 or 2;

    /// <summary>
    /// With the default low of 6, each suit gets ranks 6–14, which is 9 cards, so the deck has 36
    /// cards; low 2 gives all 52. Cards are added suit by suit in ascending rank.
    /// </summary>
    public static List<PlayingCard> Deck(int low = 6)
    {
        var deck = new List<PlayingCard>(52);
        for (int suit = 0; suit < 4; suit++)
            for (int rank = low; rank <= Ace; rank++)
                deck.Add(new PlayingCard(rank, suit));
        return deck;
    }

    public static void Shuffle(List<PlayingCard> deck)
    {
        // Fisher–Yates: each position, from the end down, swaps with a random index at or below
        // it, which can be itself.
        for (int i = deck.Count - 1; i > 0; i--)
        {
            int j = Random.Shared.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
    }

    /// <summary>
    /// Russian count agreement: 1 and 21 give one; 2–4 and 22 give few; 11–14, 111–114, 5 and 0
    /// give many. Negative n has negative remainders and always lands on many.
    /// </summary>
    public static string Plural(int n, string one, string few, string many)
    {
        int m = n % 100, m10 = n % 10;
        if (m is >= 11 and <= 14) return many;
        return m10 switch { 1 => one, 2 or 3 or 4 => few, _ => many };
    }

    public static string List(IEnumerable<PlayingCard> cards) => string.Join(", ", cards);
}
