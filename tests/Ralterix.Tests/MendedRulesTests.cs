/*
 * Tests of game rules played through the client's GameHost. Table builds a GameSetup from a mode
 * and options, subscribes to the host's spoken, logged and asked events, and calls Begin, so
 * opening speech is captured too. Tests then reach private session fields by reflection, queue
 * dice in Forced, press keys for a seat and assert on the text. Because Press clears Said, each
 * result holds only the speech caused by that key. Answer keeps the callback of the latest
 * question, and tests use it both to tell that a game has ended and to reply.
 */
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using Ralterix.Client;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>The rules mended in the games from Magnat to Zverinec, and later mends in any game, played through the client's host.</summary>
public partial class MendedRulesTests
{
    /// <summary>
    /// Enter and Space are shared across the partial class.
    /// </summary>
    private static readonly GameKey Enter = GameKey.Of(KeyCode.Enter), Space = GameKey.Of(KeyCode.Space);

    /// <summary>A game on the client's host: what it said, what it logged, its question, and its fields for arranging a case.</summary>
    private sealed class Table
    {
        public readonly GameHost Host;
        /// <summary>
        /// Each spoken line with the seat it went to; the tales test treats seat -1 as speech meant
        /// for everyone.
        /// </summary>
        public readonly List<(int Seat, string Text)> Said = [];
        public readonly List<string> Logged = [];
        /// <summary>
        /// Null until the host asks something; tests reply through it, and several loops stop once
        /// it is set.
        /// </summary>
        public Action<bool>? Answer;

        public Table(string id, string mode = "bot", string[]? players = null, params (string Key, int Value)[] options)
        {
            var setup = new GameSetup { Mode = mode };
            // Options are applied in the given order before the host is built, and the player
            // names are overwritten only when given.
            foreach (var (key, value) in options) setup.Set(key, value);
            Host = new GameHost(Games.Module(id), setup, Games.Store());
            if (players != null) Host.Players = players;
            Host.Spoken += (seat, text, _) => Said.Add((seat, text));
            Host.Logged += Logged.Add;
            Host.Asked += (_, answer) => Answer = answer;
            // Handlers are attached before Begin, so lines spoken at the start, such as the mine
            // count, are already in Said.
            Host.Begin();
        }

        public string All => string.Join(" ", Said.Select(s => s.Text));
        public string To(int seat) => string.Join(" ", Said.Where(s => s.Seat == seat).Select(s => s.Text));

        /// <summary>
        /// Said is cleared before the key, so the result and any To(seat) read afterwards cover
        /// only this key; earlier speech is lost.
        /// </summary>
        public string Press(GameKey key, int seat = 0)
        {
            Said.Clear();
            Host.Key(key, seat);
            return All;
        }

        /// <summary>
        /// Each key goes through the single-key Press, so only the last key's speech is returned.
        /// </summary>
        public string Press(params GameKey[] keys)
        {
            var said = "";
            foreach (var key in keys) said = Press(key);
            return said;
        }

        public T Get<T>(string field) => (T)Field(field).GetValue(Host.Session)!;
        public void Set(string field, object value) => Field(field).SetValue(Host.Session, value);
        /// <summary>
        /// Fields are looked up on the session's runtime type, both public and non-public; Get
        /// casts without conversion, so T must match the field type.
        /// </summary>
        private FieldInfo Field(string name) =>
            Host.Session!.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
    }

    [Fact]
    public void MagnatPlayerBankruptOnDoubleGetsNoSecondRoll()
    {
        var t = new Table("magnat", "hotseat", null, ("players", 1));
        // Seat 0 keeps only 100 and rolls a double of 2 and 2; going bankrupt must win over the
        // extra roll, and the next Enter passes the turn to seat 1.
        t.Get<int[]>("_money")[0] = 100;
        t.Get<List<int[]>>("Forced").Add([2, 2]);
        var said = t.Press(Enter);
        Assert.Contains("разоряется", said);
        Assert.DoesNotContain("бросайте ещё раз", said);
        t.Press(Enter);
        Assert.Equal(1, ((ITurnGame)t.Host.Session!).TurnSeat);
    }

    [Fact]
    public void MagnatNearestStationCardGoesToTheStationAhead()
    {
        var t = new Table("magnat", "hotseat");
        // Card 9 is put on top of the chance pile, and a roll of 3 and 4 draws it; the player must
        // end on cell 15.
        t.Get<List<int>>("_chance").Insert(0, 9);
        t.Get<List<int[]>>("Forced").Add([3, 4]);
        Assert.Contains("Поезжайте на ближайший вокзал.", t.Press(Enter));
        Assert.Equal(15, t.Get<int[]>("_pos")[0]);
    }

    [Fact]
    public void MachiKoroParkDoubleBuildsFirstThenPlaysAgain()
    {
        var t = new Table("machikoro");
        var built = t.Get<HashSet<string>[]>("_built")[0];
        built.Add("park");
        built.Add("station");
        // A forced double of 3 and 3: 't' must open building first, and 'p' after it must give the
        // same player another turn.
        t.Set("_forced", new[] { 3, 3 });
        Assert.Contains("Строительство", t.Press(GameKey.Letter('t')));
        Assert.Contains("Ваш ход", t.Press(GameKey.Letter('p')));
    }

    [Fact]
    public void MahjongSecondNConfirmsNewDealAndOtherLetterCancels()
    {
        var t = new Table("mahjong");
        Assert.StartsWith("Начать новую раздачу?", t.Press(GameKey.Letter('n')));
        Assert.StartsWith("Маджонг. Разложил", t.Press(GameKey.Letter('n')));
        // 's' between the two presses of 'n' cancels the pending question, so the second 'n' asks
        // again instead of dealing.
        Assert.StartsWith("Начать новую раздачу?", t.Press(GameKey.Letter('n'), GameKey.Letter('s'), GameKey.Letter('n')));
    }

    [Fact]
    public void MunchkinSpaceInComputerTurnDoesNotEndIt()
    {
        var t = new Table("munchkin");
        // The first Space hands the turn to the computer at seat 1; a second Space must be
        // refused, and the turn must stay there.
        t.Press(Space);
        Assert.Equal(1, t.Get<int>("_turn"));
        Assert.Contains("Сейчас ходит не вы.", t.Press(Space));
        Assert.Equal(1, t.Get<int>("_turn"));
    }

    [Fact]
    public void MunchkinSageCancelIsPerSeatAndHandCountAgrees()
    {
        var t = new Table("munchkin", "online");
        var klass = t.Get<string[]>("_klass");
        klass[0] = klass[1] = "Мудрец";
        var door = t.Get<IList>("_door");
        void CurseOnTop()
        {
            // The first Curse card in the door deck is moved to the top before each seat's 'b', so
            // both seats meet a curse of their own.
            var curse = door.Cast<object>().First(c => c.GetType().GetProperty("Kind")!.GetValue(c)!.ToString() == "Curse");
            door.Remove(curse);
            door.Insert(0, curse);
        }
        CurseOnTop();
        Assert.Contains("неприятность отменяется", t.Press(GameKey.Letter('b'), 0));
        CurseOnTop();
        Assert.Contains("неприятность отменяется", t.Press(GameKey.Letter('b'), 1));

        var hand = (IList)t.Get<Array>("_hand").GetValue(0)!;
        hand.Clear();
        // 21 and 22 cards check that the count word agrees with the noun ("одна карта", "две
        // карты").
        for (int i = 0; i < 21; i++) hand.Add(door[0]);
        t.Press(GameKey.Of(KeyCode.F3), 0);
        Assert.Contains("Ваша рука: двадцать одна карта.", t.To(0));
        hand.Add(door[0]);
        t.Press(GameKey.Of(KeyCode.F3), 0);
        Assert.Contains("Ваша рука: двадцать две карты.", t.To(0));
    }

    [Fact]
    public void PatnashkiShuffleMidGameKeepsOneGap()
    {
        var t = new Table("patnashki", "solo", null, ("size", 0));
        for (int i = 0; i < 10; i++)
        {
            // Two presses of 'm' shuffle mid-game; F2 must then read exactly one empty cell, ten
            // times over.
            t.Press(GameKey.Letter('m'), GameKey.Letter('m'));
            Assert.Single(Regex.Matches(t.Press(GameKey.Of(KeyCode.F2)), "пусто"));
        }
    }

    [Fact]
    public void RashiteliF7RepeatsLastEventKeeperWalksOnlyWingRoomsAndF1AfterEnd()
    {
        var t = new Table("rashiteli", "solo", null, ("house", 1), ("keeper", 1), ("moves", 0));
        var walked = t.Press(GameKey.Of(KeyCode.Right));
        // F7 must repeat the last event word for word.
        Assert.Equal(walked, t.Press(GameKey.Of(KeyCode.F7)));

        t.Set("_keeperAt", 0);
        t.Set("_keeperStay", 0);
        var all = new List<string>();
        // Shift+Down and Shift+Up alternate for up to 60 presses, or until the end question
        // appears, so the keeper has time to move around.
        for (int i = 0; i < 60 && t.Answer == null; i++)
            all.Add(t.Press(GameKey.Of(i % 2 == 0 ? KeyCode.Down : KeyCode.Up, shift: true)));
        // The room after "Смотритель в/на" is captured from every press; the keeper's stops must
        // be exactly these four rooms.
        var stops = Regex.Matches(string.Join(" ", all), @"Смотритель ((в|на) [^.]*)\.").Select(m => m.Groups[1].Value).ToHashSet();
        Assert.Equal(["в гостином зале", "в комнате слуг", "в парке вокруг особняка", "на кухне"], stops.Order());
        Assert.NotNull(t.Answer);
        Assert.StartsWith("Расхитители: проклятый старый дом.", t.Press(GameKey.Of(KeyCode.F1)));
    }

    [Fact]
    public void RashiteliItemOnTheDoorCellIsPickedUp()
    {
        var t = new Table("rashiteli", "solo");
        // Cur is a private property holding the current spot; an item dropped on its Floor must be
        // picked up by Enter.
        var spot = t.Host.Session!.GetType().GetProperty("Cur", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(t.Host.Session)!;
        ((List<string>)spot.GetType().GetField("Floor")!.GetValue(spot)!).Add("фонарик");
        Assert.Contains("Подобрали с полу: фонарик.", t.Press(Enter));
    }

    [Fact]
    public void RashiteliHotSeatF2ReadsRoomOfSeatWhoseTurnItIs()
    {
        var t = new Table("rashiteli", "hotseat", null, ("players", 0), ("keeper", 0));
        // Right and Shift+Down end seat 0's turn, so F2 must read the room of seat 1, whose turn
        // it now is.
        t.Press(GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.Down, shift: true));
        Assert.Equal(1, t.Get<int>("_turn"));
        Assert.StartsWith("парк вокруг особняка.", t.Press(GameKey.Of(KeyCode.F2)));
    }

    [Fact]
    public void SaperFlagKeyIsTheNamedLetterInEitherCase()
    {
        var t = new Table("saper", "solo");
        Assert.Contains("флажок поставлен", t.Press(GameKey.Letter('ф')));
        // A capital Latin F built directly must unset the flag the Cyrillic letter set.
        Assert.Contains("флажок снят", t.Press(new GameKey(KeyCode.Char, 'F', true)));
    }

    [Theory]
    [InlineData(1, 2)]
    [InlineData(2, 1)]
    public void SaperSpeaksSixteenMinesAndLogsLossInPrepositional(int size, int mines)
    {
        var t = new Table("saper", "bot", null, ("size", size), ("mines", mines));
        Assert.Contains("шестнадцать мин", t.All);
        // Size 1 gives an 8 by 8 field, otherwise 10 by 10; the walk opens cells in a snake, going
        // right on even rows and left on odd ones, until a question appears.
        int n = size == 1 ? 8 : 10;
        for (int r = 0; r < n && t.Answer == null; r++)
        {
            for (int c = 0; c < n && t.Answer == null; c++)
            {
                t.Press(Enter);
                if (c < n - 1) t.Press(GameKey.Of(r % 2 == 0 ? KeyCode.Right : KeyCode.Left));
            }
            t.Press(GameKey.Of(KeyCode.Down));
        }
        // The last log line must name the row and column in the prepositional case, with the
        // endings "ом" or "ем".
        Assert.Matches(@"подорвался на \S+(ом|ем) ряду, \S+(ом|ем) столбце\.", t.Logged.Last());
    }

    [Fact]
    public void SolitaireAutoMoveTakesCardOffItsColumnAndTurnsTheNextOne()
    {
        var t = new Table("solitaire");
        var cols = t.Get<List<PlayingCard>[]>("_col");
        var stock = t.Get<List<PlayingCard>>("_stock");
        var ace = new PlayingCard(Cards.Ace, 0);
        var pile = cols.Append(stock).First(p => p.Contains(ace));
        int at = pile.IndexOf(ace);
        (pile[at], cols[1][^1]) = (cols[1][^1], ace);
        var said = t.Press(GameKey.Letter('a'));
        Assert.Contains("Открылась", said);
        var open = t.Get<List<bool>[]>("_open");
        // Every non-empty column must end with an open card, and all 52 cards must still be
        // counted across the columns, stock, waste and home.
        Assert.All(Enumerable.Range(0, 7), c => Assert.True(open[c].Count == 0 || open[c][^1]));
        Assert.Equal(52, cols.Sum(c => c.Count) + stock.Count + t.Get<List<PlayingCard>>("_waste").Count
            + t.Get<List<PlayingCard>[]>("_home").Sum(h => h.Count));
    }

    [Fact]
    public void SolitaireNothingGoesOnAceAndTwoDealtCardsAreNamedTwo()
    {
        var t = new Table("solitaire", "bot", null, ("draw", 1));
        t.Get<List<PlayingCard>[]>("_col")[0].Add(new PlayingCard(Cards.Ace, Cards.Hearts));
        t.Get<List<bool>[]>("_open")[0].Add(true);
        t.Get<List<PlayingCard>>("_waste").Add(new PlayingCard(Cards.King, 0));
        // A King on the waste and an open Ace on column 0: the F3 hint must not suggest placing it
        // on the ace.
        Assert.DoesNotContain("где лежит туз", t.Press(GameKey.Of(KeyCode.F3)));

        t.Get<List<PlayingCard>>("_waste").Clear();
        t.Get<List<PlayingCard>>("_stock").RemoveAt(0);
        t.Press(GameKey.Letter('k'));
        // With one card removed from the stock, the assertions expect seven deals of three cards
        // and then one of two.
        for (int i = 0; i < 7; i++) Assert.StartsWith("Сдал три карты", t.Press(Enter));
        Assert.StartsWith("Сдал две карты", t.Press(Enter));
    }

    [Fact]
    public void SudokuNMidGameAsksAndSecondNOrEnterConfirms()
    {
        var t = new Table("sudoku", "solo");
        var n = GameKey.Letter('n');
        Assert.Contains("Энтер или Н — начать", t.Press(n));
        Assert.StartsWith("Судоку. Поле", t.Press(n));
        // Right cancels the pending question, so the Enter after it must not deal; 'n' then Enter
        // confirms.
        Assert.DoesNotContain("Судоку. Поле", t.Press(n, GameKey.Of(KeyCode.Right), Enter));
        Assert.StartsWith("Судоку. Поле", t.Press(n, Enter));
        // The count of deals is 3: the first deal plus the two confirmed ones.
        Assert.Equal(3, t.Get<int>("_deals"));
    }

    [Fact]
    public void HeroSquadGateSpendsStrengthAndLostBossFightGoesSixCellsBack()
    {
        var t = new Table("herosquad");
        var forced = t.Get<List<int[]>>("Forced");
        t.Get<int[]>("_main")[0] = 7;
        forced.Add([2, 3]);
        // Strength 7 and a roll of 2 and 3: the gate spends five, leaving 2.
        Assert.Contains("потрачено пять", t.Press(Enter));
        Assert.Equal(2, t.Get<int[]>("_main")[0]);

        t = new Table("herosquad");
        t.Get<int[]>("_pos")[0] = 31;
        t.Get<List<int[]>>("Forced").AddRange([[1, 2], [1, 2]]);
        var said = t.Press(Enter);
        Assert.Contains("Отряд отступает на шесть клеток.", said);
        // From cell 31 the forced rolls bring the squad to 33, and the lost boss fight sends it
        // back six cells, to 27.
        Assert.Equal(33 - 6, t.Get<int[]>("_pos")[0]);
    }

    [Fact]
    public void RingRoadChaseKnocksOutTheFirstSeatAndGoesOnWithoutIt()
    {
        var t = new Table("ringroad", "hotseat", null, ("players", 1));
        t.Get<List<int[]>>("Forced").AddRange([[1, 2], [1, 2], [1, 2]]);
        t.Press(Enter, Enter);
        // Seat 0 is put on cell 0 with 1 health; the chase must knock it out once and pass the
        // turn to seat 1, and within six more presses the chase must come again.
        t.Get<int[]>("_pos")[0] = 0;
        t.Get<int[]>("_hp")[0] = 1;
        var said = t.Press(Enter);
        Assert.Contains("Первый игрок выбывает из похода.", said);
        Assert.Single(Regex.Matches(said, "погоня подходит"));
        Assert.Equal(1, ((ITurnGame)t.Host.Session!).TurnSeat);
        var later = "";
        for (int i = 0; i < 6 && !later.Contains("погоня подходит"); i++) later += t.Press(Enter);
        Assert.Contains("погоня подходит", later);
    }

    [Fact]
    public void ThousandNamesDealerTenBeatsKingAndNewMatchStartsFromZero()
    {
        var t = new Table("thousand", "online", ["Анна", "Борис"]);
        Assert.Contains("Сдаёт Анна.", t.To(0));
        Assert.Contains("Сдаёт Анна.", t.To(1));

        var hands = t.Get<List<PlayingCard>[]>("_hand");
        hands[0].Clear();
        hands[0].Add(new PlayingCard(Cards.Ten, 0));
        hands[1].Clear();
        hands[1].Add(new PlayingCard(Cards.King, 0));
        t.Set("_phase", 1);
        t.Set("_turn", 0);
        t.Set("_declarer", 0);
        // Seat 0 is declarer with 995 points; its Ten takes seat 1's King, and the total becomes
        // 1009, which is 995 plus 14.
        t.Set("_contract", 10);
        var scores = t.Get<int[]>("_scores");
        scores[0] = 995;
        t.Press(Enter, 0);
        Assert.Contains("Взятка Анна.", t.Press(Enter, 1));
        Assert.Equal(1009, scores[0]);
        Assert.NotNull(t.Answer);
        // Answering yes to the new-match question must reset both scores to zero.
        t.Answer!(true);
        Assert.Equal([0, 0], scores);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void TicTacToeThreeInRowInsideBigBoardWins(int size)
    {
        var t = new Table("tictactoe", "hotseat", null, ("size", size));
        var said = "";
        // Moves alternate between the two players, so (0,1), (0,2) and (0,3) are one player's;
        // Home puts the cursor back before each move, and the fifth move must win on both board
        // sizes.
        foreach (var (r, c) in new[] { (0, 1), (1, 0), (0, 2), (3, 0), (0, 3) })
        {
            t.Press(GameKey.Of(KeyCode.Home));
            for (int i = 0; i < r; i++) t.Press(GameKey.Of(KeyCode.Down));
            for (int i = 0; i < c; i++) t.Press(GameKey.Of(KeyCode.Right));
            said = t.Press(Enter);
        }
        Assert.Contains("Победил", said);
    }

    /// <summary>Seven slips in Bastion, Battleship, Chess, Memory, Munchkin, Solitaire and Uno.</summary>
    [Fact]
    public void SlipsInSevenGames()
    {
        // Bastion: «Сыграть ещё раз?» starts with the chosen treasury.
        var t = new Table("bastion", "solo", null, ("coins", 2));
        // One wave with no money: Space is pressed until the question appears, and replaying must
        // start again with 60 coins from option 2.
        t.Set("_totalWaves", 1);
        t.Set("_money", 0);
        for (int i = 0; i < 50 && t.Answer == null; i++) t.Press(Space);
        t.Answer!(true);
        Assert.Equal(60, t.Get<int>("_money"));

        // Battleship: every deck of a sunk ship is sunk.
        t = new Table("battleship");
        // Board 1 is the one fired at from seat 0's aim; every cell of its three-cell ship is hit
        // in turn.
        var board = t.Get<Array>("_boards").GetValue(1)!;
        var ship = ((Array)board.GetType().GetField("Ships")!.GetValue(board)!).Cast<object>()
            .First(s => (int)s.GetType().GetField("Size")!.GetValue(s)! == 3);
        var cells = (List<int>)ship.GetType().GetField("Cells")!.GetValue(ship)!;
        foreach (var cell in cells)
        {
            t.Get<int[]>("_aim")[0] = cell;
            t.Press(Enter);
        }
        Assert.DoesNotContain("Раненые", t.Press(GameKey.Of(KeyCode.F3)));
        // Only the ring next to the sunk ship is marked «мимо», not cells two past its ends.
        var mark = (byte[])board.GetType().GetField("Mark")!.GetValue(board)!;
        int n = (int)board.GetType().GetField("N")!.GetValue(board)!;
        // Each cell marked 1 must lie within one row and one column of a ship cell; i / n gives
        // the row and i % n the column.
        Assert.All(Enumerable.Range(0, mark.Length).Where(i => mark[i] == 1),
            i => Assert.Contains(cells, c => Math.Abs(c / n - i / n) <= 1 && Math.Abs(c % n - i % n) <= 1));

        // Chess: a black knight off the board was taken by white.
        t = new Table("chess");
        var b = t.Get<sbyte[]>("_b");
        // The first square holding -2 is emptied, and F4 must report a knight taken by white.
        b[Array.IndexOf(b, (sbyte)-2)] = 0;
        Assert.Contains("Взято белыми: конь. Взято чёрными: ничего.", t.Press(GameKey.Of(KeyCode.F4)));

        // Memory: against the computer the score names both sides.
        Assert.Contains("Пар у", new Table("memory").Press(GameKey.Of(KeyCode.F4)));

        // Munchkin: a refused two-handed item leaves the worn one.
        t = new Table("munchkin");
        // The candidates come from the treasure deck and every hand: a one-handed Hands item is
        // worn, and a two-handed one is in hand.
        var cards = t.Get<IList>("_treasure").Cast<dynamic>()
            .Concat(t.Get<Array>("_hand").Cast<IList>().SelectMany(h => h.Cast<dynamic>())).ToList();
        var worn = (IList)t.Get<Array>("_hands").GetValue(0)!;
        var hand = (IList)t.Get<Array>("_hand").GetValue(0)!;
        var one = cards.First(c => c.Slot.ToString() == "Hands" && !c.TwoHands);
        var two = cards.First(c => c.TwoHands);
        worn.Clear();
        worn.Add(one);
        hand.Clear();
        hand.Add(two);
        Assert.Contains("Руки заняты", t.Press(Enter));
        // After the refusal, the worn list must still hold exactly the original item.
        Assert.Same(one, Assert.Single(worn.Cast<object>()));

        // Solitaire: А deals only when nothing went home.
        t = new Table("solitaire");
        t.Get<List<PlayingCard>[]>("_col")[0].Add(new PlayingCard(Cards.Ace, Cards.Hearts));
        t.Get<List<bool>[]>("_open")[0].Add(true);
        var stock = t.Get<List<PlayingCard>>("_stock");
        int left = stock.Count;
        // An open Ace of hearts on column 0 goes home on 'a', so nothing may be dealt and the
        // stock count stays the same.
        Assert.DoesNotContain("Сдал", t.Press(GameKey.Letter('a')));
        Assert.Equal(left, stock.Count);

        // Uno: a skip goes on a skip of another colour.
        t = new Table("uno", "hotseat");
        var card = t.Get<object>("_top").GetType();
        t.Set("_top", Activator.CreateInstance(card, 0, 1, 0)!);
        t.Set("_color", 0);
        t.Set("_sel", 0);
        var skip = Activator.CreateInstance(card, 1, 1, 0)!;
        ((IList)t.Get<Array>("_hands").GetValue(t.Get<int>("_turn"))!).Insert(0, skip);
        t.Press(Enter);
        Assert.Equal(skip, t.Get<object>("_top"));
    }
}
