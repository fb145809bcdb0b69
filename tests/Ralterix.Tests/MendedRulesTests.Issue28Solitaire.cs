/*
 * Uno's online hint is checked for a seat whose turn it is not. Seat 0 holds the turn, and seat 1
 * presses F5. The hint must be built from seat 1's hand, not from the hand of the seat whose turn
 * it is.
 */
using System.Collections;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Issue 28 mends in Solitaire, Tales and Uno.</summary>
public partial class MendedRulesTests
{
    [Fact]
    public void UnoOnlineWaitingSeatsHintReadsItsOwnHand()
    {
        var t = new Table("uno", "online", ["Аня", "Боря"]);
        var hands = t.Get<Array>("_hands");
        var hand0 = (IList)hands.GetValue(0)!;
        var hand1 = (IList)hands.GetValue(1)!;
        var cardType = hand0.GetType().GetGenericArguments()[0];
        // Cards are built by reflection from the hand list's element type, passing three
        // constructor arguments.
        object Card(int color, int kind, int number) => Activator.CreateInstance(cardType, color, kind, number)!;
        t.Set("_turn", 0);
        t.Set("_top", Card(0, 0, 5));
        t.Set("_color", 0);
        hand0.Clear();
        hand0.Add(Card(0, 0, 3));
        hand1.Clear();
        hand1.Add(Card(2, 0, 7));
        hand1.Add(Card(2, 0, 8));
        hand1.Add(Card(4, 5, 0));
        // Seat 0's single card gives a different hint, so the expected text proves hand1 was read.
        t.Press(GameKey.Of(KeyCode.F5), 1);
        Assert.Contains("Подсказка: сыграйте дикая возьми четыре, объявив цвет зелёный.", t.To(1));
    }
}
