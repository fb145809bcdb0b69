using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Mends in Thousand, Golf and Poker: per-seat cursors and lines, the asker's reads, the marriage line and the hint cost.</summary>
public partial class MendedRulesTests
{
    [Fact]
    public void ThousandSeatsKeepOwnCursorAndLinesMarriageLineAndHintsLowerTheAward()
    {
        // Online: Борис's arrow out of turn moves only his cursor and is said to him; Анна plays her «король пик»; Борис's F5 is his.
        var t = new Table("thousand", "online", ["Анна", "Борис"]);
        var hands = t.Get<List<PlayingCard>[]>("_hand");
        hands[0].Clear();
        hands[0].AddRange([new PlayingCard(Cards.King, 0), new PlayingCard(Cards.Nine, 0)]);
        hands[1].Clear();
        hands[1].AddRange([new PlayingCard(Cards.Ace, 0), new PlayingCard(Cards.Ten, Cards.Hearts)]);
        t.Set("_phase", 1);
        t.Set("_turn", 0);
        t.Set("_declarer", 0);
        t.Set("_contract", 10);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        Assert.All(t.Said, s => Assert.Equal(1, s.Seat));
        t.Press(GameKey.Of(KeyCode.F5), 1);
        Assert.All(t.Said, s => Assert.Equal(1, s.Seat));
        t.Press(Enter, 0);
        Assert.Equal(new PlayingCard(Cards.King, 0), t.Get<List<(int, PlayingCard)>>("_trick")[0].Item2);
        t.Press(GameKey.Of(KeyCode.F5), 1);
        Assert.All(t.Said, s => Assert.Equal(1, s.Seat));

        // A declared marriage led off-suit and won is not «взятка ушла сопернику».
        hands[0].Clear();
        hands[0].Add(new PlayingCard(Cards.Ace, Cards.Clubs));
        hands[1].Clear();
        hands[1].Add(new PlayingCard(Cards.Nine, Cards.Hearts));
        t.Get<List<(int, PlayingCard)>>("_trick").Clear();
        t.Set("_turn", 0);
        t.Set("_pendingSeat", 0);
        t.Set("_pendingSuit", Cards.Hearts);
        t.Press(Enter, 0);
        var said = t.Press(Enter, 1);
        Assert.Contains("Брак не сыграл", said);
        Assert.DoesNotContain("ушла сопернику", said);

        // Against the computer five hints take five points off a won game's eight; a new game counts anew.
        t = new Table("thousand");
        hands = t.Get<List<PlayingCard>[]>("_hand");
        hands[0].Clear();
        hands[0].Add(new PlayingCard(Cards.Ten, 0));
        hands[1].Clear();
        hands[1].Add(new PlayingCard(Cards.King, 0));
        t.Set("_phase", 1);
        t.Set("_turn", 0);
        t.Set("_declarer", 0);
        t.Set("_contract", 10);
        t.Get<int[]>("_scores")[0] = 995;
        for (int i = 0; i < 5; i++) t.Press(GameKey.Of(KeyCode.F5));
        t.Press(Enter);
        t.Host.Session!.Tick(1);
        Assert.Contains("Очков 3, монет 6.", t.All);
        t.Answer!(true);
        Assert.Equal([0, 0], t.Get<int[]>("_hints"));
    }

    [Fact]
    public void GolfBrowsingKeepsItsOwnCursorPerSeatAndFKeysReadTheAsker()
    {
        // Online: Анна on «2/2»; Борис opens and walks his own view; Анна's Enter still lays on «2/2».
        var t = new Table("golf", "online", ["Анна", "Борис"]);
        t.Press(Enter, 0);
        t.Press(GameKey.Of(KeyCode.Down), 0);
        t.Press(GameKey.Of(KeyCode.Right), 0);
        var drawn = t.Get<PlayingCard>("_drawn");
        t.Press(GameKey.Letter('v'), 1);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        t.Press(GameKey.Of(KeyCode.Right), 0);
        Assert.False(((IGameInlineEscape)t.Host.Session!).HandlesEscape);
        t.Press(GameKey.Of(KeyCode.Left), 0);
        t.Press(Enter, 0);
        Assert.Equal(drawn, t.Get<PlayingCard[][]>("_field")[0][4]);
        // Анна's F7 on Борис's turn answers Анна, and Борис hears nothing.
        t.Press(GameKey.Of(KeyCode.F7), 0);
        Assert.NotEmpty(t.Said);
        Assert.All(t.Said, s => Assert.Equal(0, s.Seat));

        // Offline: browsing another field and Escape leave the turn cursor on «2/1».
        t = new Table("golf");
        t.Press(Enter);
        t.Press(GameKey.Of(KeyCode.Down));
        drawn = t.Get<PlayingCard>("_drawn");
        t.Press(GameKey.Letter('v', true), GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.Right));
        Assert.StartsWith("Возврат к ходу", t.Press(GameKey.Of(KeyCode.Escape)));
        t.Press(Enter);
        Assert.Equal(drawn, t.Get<PlayingCard[][]>("_field")[0][3]);

        // Hot seat: on the second player's turn F3 reads his field and F4 the first player's open card.
        t = new Table("golf", "hotseat");
        t.Press(Enter, Enter);
        Assert.Equal(1, t.Get<int>("_turn"));
        Assert.Contains("Открыто ноль карт", t.Press(GameKey.Of(KeyCode.F3)));
        Assert.Contains("(1/1)", t.Press(GameKey.Of(KeyCode.F4)));
    }

    [Fact]
    public void PokerPromptListsCommandsEscapeCancelsOnlyOwnRaiseAndDrawF5ReadsOwnHand()
    {
        var t = new Table("poker", "online", ["Аня", "Боря"], ("variant", 1));
        t.Press(Enter, 0);
        Assert.Contains("Команды:", t.To(1));
        t.Press(GameKey.Letter('r'), 1);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        t.Press(GameKey.Of(KeyCode.Escape), 0);
        Assert.False(((IGameInlineEscape)t.Host.Session!).HandlesEscape);
        Assert.Contains("поднимает до 30", t.Press(Enter, 1));

        // Draw variant: while Аня exchanges, Боря's F5 reads his own card.
        t = new Table("poker", "online", ["Аня", "Боря"], ("variant", 1));
        t.Press(Enter, 0);
        t.Press(Enter, 1);
        Assert.True(t.Get<bool>("_exchanging"));
        t.Press(GameKey.Of(KeyCode.F5), 1);
        Assert.Contains($"карта 1 из 5: {t.Get<List<PlayingCard>>("_his")[0]}.", t.To(1));
    }
}
