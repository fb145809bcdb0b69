/*
 * Tests that start a game session through the client's host with the Table helper, rearrange
 * private session fields by reflection, press keys for given seats and check what was spoken and
 * to whom. Dice are fixed by queuing rolls in a session's Forced list before the key that rolls.
 * Private methods such as CheckLines, AfterPlay, Finish and HasMoves are invoked directly to reach
 * states that key presses alone would take long to build. Because each Press clears Said, every
 * assertion reads only the speech of the last key pressed.
 */
using System.Collections;
using System.Reflection;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Mends in Loto, Dice poker, Machi Koro, Durak, Tales, Uno, Solitaire and Mahjong.</summary>
public partial class MendedRulesTests
{
    [Fact]
    public void LotoHelpToAskerBankStageKeysAndEveryClosedRowPaid()
    {
        // Press clears Said first, so every line checked here came from seat 1's F1, and each must
        // be addressed to seat 1.
        var online = new Table("loto", "online", ["Аня", "Боря"]);
        online.Press(GameKey.Of(KeyCode.F1), 1);
        Assert.All(online.Said, s => Assert.Equal(1, s.Seat));

        var t = new Table("loto", "hotseat", null, ("mode", 1));
        t.Press(GameKey.Letter('1'));
        // The cards are still not taken after the '1' press, so F7 must answer with the
        // not-yet-taken message instead of reading a card.
        Assert.Contains("Карточки ещё не разобраны", t.Press(GameKey.Of(KeyCode.F7)));
        t = new Table("loto", "bot", null, ("mode", 1));
        Assert.Contains("Карточки ещё не разобраны", t.Press(GameKey.Of(KeyCode.F3)));
        t.Press(GameKey.Letter('2'));
        // _cards is read as an array whose element 0 is itself an array of cards; each card
        // exposes a two-dimensional bool grid through its Marks property.
        var cards = t.Get<Array>("_cards").GetValue(0) as Array;
        bool[,] Marks(int i) => (bool[,])cards!.GetValue(i)!.GetType().GetProperty("Marks")!.GetValue(cards.GetValue(i))!;
        // Nine columns per row: all of row 2 on card 0 and all of row 0 on card 1 are marked, so
        // one CheckLines call meets two closed rows at once, and both must be announced.
        for (int c = 0; c < 9; c++) { Marks(0)[2, c] = true; Marks(1)[0, c] = true; }
        // The reflected call below bypasses Press, so Said is cleared by hand to keep only
        // CheckLines' own lines.
        t.Said.Clear();
        t.Host.Session!.GetType().GetMethod("CheckLines", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t.Host.Session, [0]);
        Assert.Contains("Верхняя строка закрыта на второй карточке", t.All);
        Assert.Contains("Нижняя строка закрыта на первой карточке", t.All);
    }

    [Fact]
    public void DicePokerOnlineEndAndReadingKeysPerSeat()
    {
        var t = new Table("dicepoker", "online", ["Аня", "Боря"]);
        // Round 5 with ten chips for seat 0 lets three Enter presses from each seat end the match,
        // as the win and loss lines below confirm.
        t.Set("_round", 5);
        t.Get<int[]>("_cash")[0] = 10;
        for (int i = 0; i < 3; i++) t.Press(Enter, 0);
        t.Press(GameKey.Of(KeyCode.F2), 1);
        // Seat 1 has not rolled yet, so its F2 reads five dashes instead of dice.
        Assert.Contains("Ваши кубики: —, —, —, —, —.", t.To(1));
        var status = t.Host.Session!.Status;
        t.Host.Seat = 0;
        // Status must not depend on which seat the host is set to view.
        Assert.Equal(t.Host.Session.Status, status);
        for (int i = 0; i < 3; i++) t.Press(Enter, 1);
        Assert.Contains("Фишки: Аня —", t.All);
        Assert.Contains("Вы выиграли партию", t.To(0));
        Assert.Contains("Вы проиграли партию", t.To(1));
        Assert.Contains("За проигранный покер на костях", t.To(1));
        t.Press(GameKey.Of(KeyCode.F4), 1);
        // The expected text is built from seat 1's cash after the loss, via Numbers.Word, so the
        // check holds for whatever amount is left.
        Assert.Contains($"у вас {Numbers.Word(t.Get<int[]>("_cash")[1])},", t.To(1));
    }

    [Fact]
    public void MachiKoroAskerReadsOwnPricesAndHintAndStartingSeatRotates()
    {
        var t = new Table("machikoro", "online", ["Аня", "Боря"], ("set", 2));
        var built = t.Get<HashSet<string>[]>("_built");
        // Only seat 0 owns the exchange, so only seat 0's F4 may mention its discount; seat 1's F4
        // must read its own prices.
        built[0].Add("exchange");
        built[1].Add("station");
        t.Press(GameKey.Of(KeyCode.F4), 1);
        Assert.DoesNotContain("биржа скинула", t.To(1));
        t.Press(GameKey.Of(KeyCode.F4), 0);
        Assert.Contains("биржа скинула", t.To(0));
        t.Press(GameKey.Of(KeyCode.F7), 1);
        Assert.Contains("Тэ — два", t.To(1));
        var stage = t.Host.Session!.GetType().GetField("_stage", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The _stage enum type is reached only through the field, so the value is parsed by name
        // against the field's type.
        stage.SetValue(t.Host.Session, Enum.Parse(stage.FieldType, "Build"));
        t.Press(GameKey.Of(KeyCode.F7), 1);
        Assert.Contains("Денег на достопримечательность не хватает", t.To(1));
        t.Host.Session!.GetType().GetMethod("Finish", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t.Host.Session, [0]);
        // Finishing and answering yes to the replay question starts a new match; its first turn
        // must belong to seat 1.
        t.Answer!(true);
        Assert.Equal(1, ((ITurnGame)t.Host.Session).TurnSeat);
    }

    [Fact]
    public void DurakWaitingSeatTakerSkipsAndTableLimit()
    {
        var online = new Table("durak", "online", ["Аня", "Боря"]);
        // With two seats the waiting seat is the one that is not attacking, so 1 minus the
        // attacker's index.
        int waiting = 1 - online.Get<int>("_attacker");
        online.Press(GameKey.Of(KeyCode.Right), waiting);
        Assert.Contains("сейчас ей не сходить", online.To(waiting));

        var t = new Table("durak", "bot", null, ("players", 1));
        var hands = t.Get<List<PlayingCard>[]>("_hands");
        var table = t.Get<List<(PlayingCard Card, bool Beaten)>>("_table");
        // With the deck and covers empty, seat 2's only card lies unbeaten on the table and its
        // hand is empty; Space from the defender at seat 0 must pass the attack to seat 1.
        t.Get<List<PlayingCard>>("_deck").Clear();
        t.Get<List<PlayingCard>>("_covers").Clear();
        table.Clear();
        table.Add((hands[2][0], false));
        hands[2].Clear();
        t.Set("_attacker", 2);
        t.Set("_defender", 0);
        t.Press(Space);
        Assert.Equal(1, t.Get<int>("_attacker"));

        var card = hands[1][0];
        table.Clear();
        table.Add((card, true));
        hands[0].Clear();
        // A card of the same rank in the next suit (wrapping modulo 4) is offered against one
        // beaten pair, with _handStart at 1; Enter must refuse it with the table-limit message.
        hands[0].Add(new PlayingCard(card.Rank, (card.Suit + 1) % 4));
        t.Set("_attacker", 0);
        t.Set("_defender", 1);
        t.Set("_handStart", 1);
        Assert.Contains("столько карт, сколько было у защищающегося", t.Press(Enter));
    }

    [Fact]
    public void TalesNarrationBeforeOnlinePromptAndHotSeatKeysReadTheTurn()
    {
        var online = new Table("ringroad", "online", ["Аня", "Боря"]);
        // A forced roll of 1 and 1 fixes the dice for the next Enter.
        online.Get<List<int[]>>("Forced").Add([1, 1]);
        online.Press(Enter, 0);
        int prompt = online.Said.FindIndex(s => s.Seat == 1 && s.Text.StartsWith("Ваш ход"));
        // The narration spoken to all (seat -1) must come before seat 1's prompt; InRange also
        // fails if either line is missing.
        Assert.InRange(online.Said.FindIndex(s => s.Seat == -1), 0, prompt - 1);

        var t = new Table("herosquad", "hotseat");
        t.Get<List<int[]>>("Forced").Add([1, 1]);
        t.Press(Enter);
        // After Enter the turn is on the second player, so F5 and F3 must read that player's score
        // (set to 7) and cell.
        t.Get<int[]>("_main")[1] = 7;
        Assert.Contains("Счёт семь", t.Press(GameKey.Of(KeyCode.F5)));
        Assert.StartsWith("Второй игрок на клетке", t.Press(GameKey.Of(KeyCode.F3)));
    }

    [Fact]
    public void UnoPassTakesFirstTwoPlayerReverseAndLookClamped()
    {
        var t = new Table("uno");
        var hand = (IList)t.Get<Array>("_hands").GetValue(0)!;
        var cardType = hand.GetType().GetGenericArguments()[0];
        // The card type is taken from the hand list's generic argument, and cards are built by its
        // (color, kind, number) constructor.
        object Card(int color, int kind, int number) => Activator.CreateInstance(cardType, color, kind, number)!;
        t.Set("_top", Card(0, 0, 5));
        t.Set("_color", 0);
        hand.Clear();
        // The only card in hand matches neither the colour nor the number of the top card, so
        // passing must first demand a draw.
        hand.Add(Card(1, 0, 7));
        var said = t.Press(GameKey.Letter('п'));
        Assert.Contains("сначала возьмите карту", said);
        Assert.DoesNotContain("пропускаете ход", said);
        ((IList)t.Get<object>("_deck")).Add(Card(1, 0, 8));
        t.Press(GameKey.Letter('б'));
        Assert.Contains("Вы пропускаете ход", t.Press(GameKey.Letter('п')));
        // The same position is rebuilt after the pass, and passing again must demand a fresh draw.
        t.Set("_top", Card(0, 0, 5));
        t.Set("_color", 0);
        hand.Clear();
        hand.Add(Card(1, 0, 7));
        Assert.Contains("сначала возьмите карту", t.Press(GameKey.Letter('п')));

        t.Set("_top", Card(1, 2, 0));
        t.Set("_turn", 1);
        t.Said.Clear();
        // AfterPlay is invoked directly with a kind-2 card on top on seat 1's turn; it must not
        // offer another turn.
        t.Host.Session!.GetType().GetMethod("AfterPlay", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t.Host.Session, null);
        Assert.DoesNotContain("ходите ещё раз", t.All);

        var online = new Table("uno", "online", ["Аня", "Боря"]);
        var hand1 = (IList)online.Get<Array>("_hands").GetValue(1)!;
        online.Set("_turn", 1);
        online.Set("_sel", 0);
        online.Set("_color", 2);
        online.Set("_top", Card(2, 0, 9));
        hand1[0] = Card(2, 0, 3);
        // Seat 1 looks at its last card; after Enter plays card 0 and the hand shrinks, Right must
        // report the end of the hand instead of reading past it.
        online.Get<int[]>("_look")[1] = hand1.Count - 1;
        online.Press(Enter, 1);
        online.Press(GameKey.Of(KeyCode.Right), 1);
        Assert.Contains("Конец руки", online.To(1));
    }

    [Fact]
    public void SolitaireDealPutsDownTakenWasteCardAndKingRunToEmptyColumnIsAMove()
    {
        var t = new Table("solitaire");
        t.Set("_zone", 1);
        t.Press(Enter);
        t.Set("_pile", 1);
        t.Press(Enter);
        // Selecting pile 1 in zone 1 records 7 as the source; pressing Enter on pile 0 must clear
        // it back to -1, both here and after the stock is emptied.
        Assert.Equal(7, t.Get<int>("_selFrom"));
        t.Set("_pile", 0);
        t.Press(Enter);
        Assert.Equal(-1, t.Get<int>("_selFrom"));
        t.Set("_pile", 1);
        t.Press(Enter);
        t.Get<List<PlayingCard>>("_stock").Clear();
        t.Set("_pile", 0);
        t.Press(Enter);
        Assert.Equal(-1, t.Get<int>("_selFrom"));

        var cols = t.Get<List<PlayingCard>[]>("_col");
        var open = t.Get<List<bool>[]>("_open");
        foreach (var c in cols) c.Clear();
        foreach (var o in open) o.Clear();
        t.Get<List<PlayingCard>>("_stock").Clear();
        t.Get<List<PlayingCard>>("_waste").Clear();
        // Column 0 holds a hidden five over an open King and Queen, and every other pile is empty;
        // moving the King run to an empty column must count as a move.
        cols[0].AddRange([new PlayingCard(5, Cards.Clubs), new PlayingCard(Cards.King, 0), new PlayingCard(Cards.Queen, Cards.Hearts)]);
        open[0].AddRange([false, true, true]);
        Assert.True((bool)t.Host.Session!.GetType().GetMethod("HasMoves", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t.Host.Session, null)!);
    }

    [Fact]
    public void MahjongArrowOrFKeyCancelsPendingNewDeal()
    {
        var t = new Table("mahjong");
        foreach (var key in new[] { GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.F4) })
        {
            // For each key, 'n' asks for a new deal and the key must cancel it, so the following
            // Enter must not deal; Space then leaves the question state before the next key is
            // tried.
            t.Press(GameKey.Letter('n'));
            t.Press(key);
            Assert.DoesNotContain("Разложил", t.Press(Enter));
            t.Press(Space);
        }
    }
}
