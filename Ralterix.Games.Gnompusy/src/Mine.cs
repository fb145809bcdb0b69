using System;
using System.Collections.Generic;

namespace Ralterix.Games.Gnompusy;

/// <summary>One card of a stack: what hides under it and where it stands deep down.</summary>
public sealed class Card
{
    public Find Find { get; init; }

    /// <summary>A small kind of find: which potion, which gear, which trap.</summary>
    public int Which { get; init; }

    /// <summary>The depth of the card: one for the top, <see cref="Mine.Depth"/> for the bottom.</summary>
    public int Deep { get; init; }

    /// <summary>
    /// DiamondsLeft counts by this flag, not by Cell.Dug, so a dug diamond still counts until it is
    /// marked taken.
    /// </summary>
    public bool Taken { get; set; }
}

/// <summary>One square of the mine: a stack of cards and how far it has been dug.</summary>
public sealed class Cell
{
    /// <summary>
    /// Index 0 is the top card. Dug counts how many cards have been lifted from that end.
    /// </summary>
    public List<Card> Cards { get; } = [];

    /// <summary>Cards already lifted off, counting from the top.</summary>
    public int Dug { get; set; }

    /// <summary>The card a dwarf standing here digs through next, if any.</summary>
    public Card? Top => Dug < Cards.Count ? Cards[Dug] : null;

    /// <summary>A stone slab on top stops any further digging.</summary>
    public bool Blocked => Top is { Find: Find.Slab };

    /// <summary>
    /// Digging needs both an undug card and no slab on top. A slab therefore stops digging here for
    /// good.
    /// </summary>
    public bool CanDig => Top is not null && !Blocked;
}

/// <summary>
/// The square mine of the exam: <see cref="Side"/> squares by <see cref="Side"/> squares, and every square a
/// stack of <see cref="Depth"/> cards deep. The whole pack of cards is one deck, shuffled together and
/// dealt, so a dug card leaves a hole that is never refilled.
/// </summary>
public sealed class Mine
{
    /// <summary>The side of the square mine.</summary>
    public const int Side = 5;

    /// <summary>How many cards lie in a stack before the bottom square.</summary>
    public const int Depth = 5;

    /// <summary>
    /// Mine.Side and Mine.Depth repeat Loot.Side and Loot.Depth, and the deal relies on them
    /// matching the deck.
    /// </summary>
    private readonly Cell[,] _cells = new Cell[Side, Side];

    public Mine()
    {
        for (int r = 0; r < Side; r++)
            for (int c = 0; c < Side; c++)
                _cells[r, c] = new Cell();
    }

    /// <summary>
    /// At does no bounds check. Callers test Inside first, or an out-of-range square throws.
    /// </summary>
    public Cell At(int row, int col) => _cells[row, col];

    public static bool Inside(int row, int col) => row >= 0 && row < Side && col >= 0 && col < Side;

    /// <summary>Shuffles the whole pack and deals it into the stacks, one card at a time.</summary>
    public static Mine Deal(Random rng)
    {
        // The capacity is set from the deck size so the pack is built without regrowing.
        var pack = new List<Card>(Loot.DeckSize());
        foreach (var (find, which, copies) in Loot.Deck)
            for (int i = 0; i < copies; i++)
                pack.Add(new Card { Find = find, Which = which });

        // This is a Fisher–Yates shuffle. j runs from 0 to i inclusive, which gives every order
        // the same chance. The loop stops at 1 because the last swap would have nothing left to
        // swap with.
        for (int i = pack.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (pack[i], pack[j]) = (pack[j], pack[i]);
        }

        var mine = new Mine();
        // at walks the shuffled pack row by row, then column by column, then top to bottom within
        // each stack.
        int at = 0;
        for (int row = 0; row < Side; row++)
            for (int col = 0; col < Side; col++)
                for (int deep = 0; deep < Depth; deep++)
                {
                    // This throws if the pack holds fewer than 125 cards.
                    var card = pack[at++];
                    // The deal makes a new card so Deep can be set from 1 to Depth, and Taken
                    // starts false.
                    mine._cells[row, col].Cards.Add(new Card { Find = card.Find, Which = card.Which, Deep = deep + 1 });
                }
        return mine;
    }

    /// <summary>Any square a dwarf can still dig into.</summary>
    public bool AnyDig()
    {
        // Ends the scan at the first diggable square. False means every stack is either dug out or
        // capped by a slab.
        for (int r = 0; r < Side; r++)
            for (int c = 0; c < Side; c++)
                if (_cells[r, c].CanDig) return true;
        return false;
    }

    /// <summary>Diamonds still in the ground.</summary>
    public int DiamondsLeft()
    {
        int n = 0;
        for (int r = 0; r < Side; r++)
            for (int c = 0; c < Side; c++)
                foreach (var card in _cells[r, c].Cards)
                    if (!card.Taken && card.Find == Find.Diamond) n++;
        return n;
    }
}
