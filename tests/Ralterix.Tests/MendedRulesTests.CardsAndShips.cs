using System.Collections;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>The beast duel, Munchkin, Battleship and Blackjack: private lines to their seat, the asker's state, and results by the rules.</summary>
public partial class MendedRulesTests
{
    private static readonly string[] Pair = ["Аня", "Боря"];

    [Fact]
    public void DuelPrivateLinesAskersHandAndNewDuelTable()
    {
        // Online, the arrow, F5 and F4 are said to the asking seat only.
        var t = new Table("beastduel", "online", Pair);
        t.Press(GameKey.Of(KeyCode.Right), 0);
        Assert.All(t.Said, s => Assert.Equal(0, s.Seat));
        t.Press(GameKey.Of(KeyCode.F5), 1);
        Assert.Contains("Самый сильный", t.To(1));
        Assert.All(t.Said, s => Assert.Equal(1, s.Seat));
        t.Press(Enter, 0);
        t.Press(GameKey.Of(KeyCode.F4), 0);
        Assert.Contains("Вы положили", t.To(0));
        Assert.All(t.Said, s => Assert.Equal(0, s.Seat));

        // Against the computer, F2 and F4 read the human while the computer chooses.
        t = new Table("beastduel");
        t.Press(Enter);
        Assert.StartsWith("Вы, ваша рука:", t.Press(GameKey.Of(KeyCode.F2)));
        Assert.StartsWith("Вы положили", t.Press(GameKey.Of(KeyCode.F4)));

        // A new duel starts with an empty table, not the old duel's last round.
        t = new Table("beastduel", "hotseat", null, ("hand", 0));
        for (int i = 0; i < 6; i++) t.Press(Enter);
        t.Answer!(true);
        Assert.StartsWith("Стол пуст", t.Press(GameKey.Of(KeyCode.F4)));
    }

    [Fact]
    public void MunchkinWhispersPerSeatHandsDiscardsAndComputerForce()
    {
        // Online, the looted card goes to its taker, «Ваш ход» to the next seat.
        var t = new Table("munchkin", "online", Pair);
        t.Press(GameKey.Letter('т'), 0);
        Assert.Contains("Смывка:", t.To(0));
        Assert.DoesNotContain("Смывка:", t.To(1));
        Assert.Contains("Ваш ход", t.To(1));

        t = new Table("munchkin");
        var cards = t.Get<IList>("_treasure").Cast<dynamic>().ToList();
        var hand = (IList)t.Get<Array>("_hand").GetValue(0)!;
        // A helmet worn over another sends the old one to the discard.
        var helmets = cards.Where(c => c.Slot.ToString() == "Head").ToList();
        t.Get<Array>("_head").SetValue(helmets[0], 0);
        hand.Add(helmets[1]);
        Assert.Contains("уходит в сброс", t.Press(GameKey.Letter('u')));
        Assert.Contains("в сбросе одна карта", t.Press(GameKey.Of(KeyCode.F4)));
        // A gnome's two-handed item takes both hands: a one-handed one replaces it.
        t.Get<string[]>("_rase")[0] = "Гном";
        var worn = (IList)t.Get<Array>("_hands").GetValue(0)!;
        var one = cards.First(c => c.Slot.ToString() == "Hands" && !c.TwoHands);
        worn.Add(cards.First(c => c.TwoHands));
        hand.Add(one);
        t.Press(GameKey.Letter('u'));
        Assert.Same(one, Assert.Single(worn.Cast<object>()));
        // A monster run from goes to the discard too.
        t.Get<string[]>("_klass")[0] = "Мудрец";
        object monster = t.Get<IList>("_door").Cast<dynamic>().First(c => c.Kind.ToString() == "Monster");
        t.Set("_monster", monster);
        t.Set("_monsterSeat", 0);
        t.Press(GameKey.Letter('r'));
        Assert.Contains("в сбросе три карты", t.Press(GameKey.Of(KeyCode.F4)));

        // The computer with a helper does not claim a win the jab took away.
        var fight = Enum.ToObject(t.Get<object>("_phase").GetType(), 1);
        void ComputerFights(int helper, int boost)
        {
            t.Set("_turn", 1);
            t.Set("_phase", fight);
            t.Set("_monster", monster);
            t.Set("_monsterSeat", 1);
            t.Set("_helper", helper);
            t.Set("_boost", boost);
            t.Set("_botAt", 0.0);
        }
        ComputerFights(0, 20);
        t.Said.Clear();
        t.Host.Session!.Tick(0.1);
        Assert.DoesNotContain("побил монстра", t.All);
        Assert.Contains("бежит", t.All);

        // The computer's one-shot counts in its force for F7 and the win line.
        var water = cards.First(c => c.Name == "Святая вода");
        ComputerFights(-1, 4 - (int)((dynamic)monster).Power);
        t.Get<IList>("_spent").Add(water);
        Assert.Contains("Компьютер — сила пять", t.Press(GameKey.Of(KeyCode.F7)));
        t.Said.Clear();
        t.Host.Session!.Tick(0.1);
        Assert.Contains("побил монстра: сила пять", t.All);
    }

    [Fact]
    public void BattleshipPlacementPrivateScreenScoreAndLastShotBeforeLoss()
    {
        // Online manual placement: the waiting seat hears only who places; F1 reads the placing help.
        var t = new Table("battleship", "online", Pair, ("place", 1));
        t.Press(Enter, 0);
        Assert.StartsWith("Расстановка флота.", t.Host.Session!.Help);
        t.Press(Enter, 0);
        t.Press(GameKey.Of(KeyCode.F2), 1);
        Assert.Contains("Сейчас свои корабли ставит Аня", t.To(1));
        Assert.DoesNotContain("Поставлено", t.All);
        t.Press(GameKey.Of(KeyCode.F5), 1);
        Assert.DoesNotContain("Идёт расстановка", t.All);
        Assert.DoesNotContain("курсор", t.Host.Session!.Status);

        // Online, the table's screen shows the table seat's own score.
        t = new Table("battleship", "online", Pair);
        t.Get<int[]>("_seatWins")[0] = 1;
        var screen = new RulesTests.Canvas();
        t.Host.Session!.Render(screen, 0);
        Assert.Contains("Счёт: побед 1, поражений 0", screen.Texts);

        // Against the computer, the player's last shot is spoken when the computer's reply wins.
        t = new Table("battleship");
        var boards = t.Get<Array>("_boards");
        object mine = boards.GetValue(0)!, foe = boards.GetValue(1)!;
        var ships = (Array)mine.GetType().GetField("Ships")!.GetValue(mine)!;
        var last = ships.Cast<object>().First(s => (int)s.GetType().GetField("Size")!.GetValue(s)! == 1);
        var fleet = Array.CreateInstance(ships.GetType().GetElementType()!, 1);
        fleet.SetValue(last, 0);
        mine.GetType().GetField("Ships")!.SetValue(mine, fleet);
        var mark = (byte[])mine.GetType().GetField("Mark")!.GetValue(mine)!;
        Array.Fill(mark, (byte)1);
        mark[((List<int>)last.GetType().GetField("Cells")!.GetValue(last)!)[0]] = 0;
        var shipAt = foe.GetType().GetMethod("ShipAt")!;
        t.Get<int[]>("_aim")[0] = Enumerable.Range(0, mark.Length).First(i => shipAt.Invoke(foe, [i]) == null);
        var said = t.Press(Enter);
        Assert.Contains("Вы: мимо", said);
        Assert.Contains("Ваш флот потоплен", said);
    }

    [Fact]
    public void BlackjackOwnHandPerSeatAndTwoAcesAlwaysElevenBust()
    {
        var aces = new[] { new PlayingCard(Cards.Ace, Cards.Hearts), new PlayingCard(Cards.Ace, Cards.Clubs) };
        void Deal(Table table, int seat, params PlayingCard[] cards)
        {
            var hand = table.Get<List<List<PlayingCard>>>("_hands")[seat];
            hand.Clear();
            hand.AddRange(cards);
        }

        // Online, a drawn card and total are the drawer's; the table hears a card was taken.
        var t = new Table("blackjack", "online", Pair, ("ace", 1));
        Deal(t, 0, new PlayingCard(2, Cards.Hearts), new PlayingCard(3, Cards.Hearts));
        Deal(t, 1, new PlayingCard(Cards.King, Cards.Hearts), new PlayingCard(Cards.Queen, Cards.Hearts));
        var dealer = t.Get<List<PlayingCard>>("_dealer");
        dealer.Clear();
        dealer.AddRange([new PlayingCard(Cards.Ten, Cards.Clubs), new PlayingCard(8, Cards.Clubs)]);
        t.Get<List<PlayingCard>>("_deck").InsertRange(0, [new PlayingCard(4, Cards.Diamonds), new PlayingCard(5, Cards.Diamonds)]);
        t.Press(Enter, 0);
        Assert.Single(t.Said, s => s.Seat == 0);
        Assert.Contains("Игрок Аня берёт карту.", t.To(-1));
        Assert.DoesNotContain("9", t.To(-1));
        Assert.Contains("У вас 9, 3 карты.", t.To(0));
        Assert.DoesNotContain("У вас", t.Host.Session!.Status);
        // Two aces always worth eleven are a bust on stand, online and against the dealer alone.
        Deal(t, 0, aces);
        t.Press(Space, 0);
        t.Press(Enter, 1);
        Assert.DoesNotContain("перебор: 25", t.To(-1));
        Assert.Contains("Перебор: 25.", t.To(1));
        Assert.Contains("Игрок Аня проигрывает.", t.To(-1));

        t = new Table("blackjack", "bot", null, ("ace", 1));
        Deal(t, 0, aces);
        dealer = t.Get<List<PlayingCard>>("_dealer");
        dealer.Clear();
        dealer.AddRange([new PlayingCard(Cards.Ten, Cards.Clubs), new PlayingCard(8, Cards.Clubs)]);
        Assert.Contains("Вы проиграли", t.Press(Space));
    }
}
