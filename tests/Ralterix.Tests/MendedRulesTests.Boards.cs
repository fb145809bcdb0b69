/*
 * Board games online keep one cursor per seat, so the waiting seat's arrows move only its own view
 * and the mover's Enter acts where the mover left it. The waiting seat's state-changing keys are
 * refused. Each test builds a Table, presses keys as a seat, and checks what each seat heard or
 * game fields read by name. Some tests edit those fields to reach an end position.
 */
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Board games: one cursor per seat online, the waiting seat's keys refused, and the slips of issues 23 and 24.</summary>
public partial class MendedRulesTests
{
    [Fact]
    public void TicTacToeSeatsKeepOwnCursorsAndForbiddenRowBlamesThePlayer()
    {
        var t = new Table("tictactoe", "online", ["Аня", "Боря"]);
        t.Press(GameKey.Of(KeyCode.Right), 0);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        // Each seat stepped right once on its own cursor, so seat 1 hears its own square and seat
        // 0's cross lands where seat 0 stepped.
        Assert.Equal("бэ 1, пусто", t.To(1));
        Assert.Contains("крестик — бэ 1", t.Press(Enter, 0));

        // With twist at 1 the asserts expect a completed row to lose: x on cells 0 and 1, cursor
        // on 2, so Enter completes the player's row and the computer never moves.
        t = new Table("tictactoe", "bot", null, ("twist", 1));
        var b = t.Get<char[]>("_b");
        (b[0], b[1], b[3], b[4]) = ('x', 'x', 'o', 'o');
        t.Get<int[]>("_cur")[0] = 2;
        var said = t.Press(Enter);
        Assert.Contains("Вы собрали ряд. Вы проиграли.", said);
        Assert.DoesNotContain("Компьютер собрал", said);
    }

    [Fact]
    public void MemoryWaitingSeatArrowsLeaveTheMoversCursor()
    {
        var t = new Table("memory", "online", ["Аня", "Боря"]);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        // Seat 1's arrow left seat 0 at the start, so Enter opens а 1.
        Assert.StartsWith("а 1 — ", t.Press(Enter, 0));
    }

    [Fact]
    public void ChessWaitingSeatArrowsLeaveTheMoversCursorAndF3ReadsTheAskersSide()
    {
        var t = new Table("chess", "online", ["Аня", "Боря"]);
        t.Press(GameKey.Of(KeyCode.Right), 0);
        t.Press(GameKey.Of(KeyCode.Right), 0);
        t.Press(Enter, 0);
        t.Press(GameKey.Of(KeyCode.Up), 0);
        t.Press(GameKey.Of(KeyCode.Up), 0);
        t.Press(GameKey.Of(KeyCode.Left), 0);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        // Two rights reach the knight on жэ 1, and up two and left one reach эф 3; a shared cursor
        // would have taken seat 1's two rights too.
        Assert.Contains("конь жэ 1 — эф 3", t.Press(Enter, 0));

        // F3 answers only the asker, reading its own side, black for seat 1.
        t.Press(GameKey.Of(KeyCode.F3), 1);
        Assert.StartsWith("У чёрных 16 фигур", t.To(1));
        Assert.Empty(t.To(0));
    }

    [Fact]
    public void BackgammonWaitingSeatArrowsLeaveTheMoversCursorF3ReadsTheAskersSideAndMarsCountsTwo()
    {
        var t = new Table("backgammon", "online", ["Аня", "Боря"]);
        t.Set("_dice", new List<int> { 3, 5 });
        t.Set("_rolled", true);
        t.Press(Enter, 0);
        for (int i = 0; i < 3; i++) t.Press(GameKey.Of(KeyCode.Right), 0);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        // Three rights leave the mover on point 4; seat 1's two more would have made it point 6.
        var said = t.Press(Enter, 0);
        Assert.Contains("пункт 4", said);
        Assert.DoesNotContain("пункт 6", said);

        t.Press(GameKey.Of(KeyCode.F3), 1);
        Assert.StartsWith("У чёрных на доске 15 шашек", t.To(1));
        Assert.Empty(t.To(0));

        // Марс: the last white checker leaves, black has borne off none.
        t = new Table("backgammon");
        var p = t.Get<sbyte[]>("_p");
        Array.Clear(p);
        (p[0], p[24], p[13]) = (14, 1, -15);
        t.Set("_dice", new List<int> { 1, 2 });
        t.Set("_rolled", true);
        var cur = t.Get<int[]>("_cur");
        cur[0] = 24;
        t.Press(Enter);
        // Index 25 is the target after selecting 24, bearing the last checker off with a win worth
        // two.
        cur[0] = 25;
        Assert.Contains("Счёт: побед 2, поражений 0.", t.Press(Enter));
        Assert.Equal([2, 0, 0], t.Host.Profile.Record["backgammon"]);
    }

    [Fact]
    public void MagnatCursorPerSeatHotSeatFKeysDeclineJailCardAndWonCount()
    {
        // Online: the other seat's arrows leave the mover's cursor on «Слободка».
        var t = new Table("magnat", "online", ["Аня", "Боря"]);
        var owners = t.Get<int[]>("_owners");
        owners[1] = owners[3] = 0;
        t.Press(GameKey.Of(KeyCode.Right), 0);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        // Owning indices 1 and 3 lets seat 0 mortgage the field its single step reached.
        Assert.Contains("«Слободка» заложена", t.Press(GameKey.Letter('з'), 0));

        // Hot seat: F3, F4 and F5 read the seat on turn.
        t = new Table("magnat", "hotseat");
        owners = t.Get<int[]>("_owners");
        owners[1] = owners[3] = 1;
        t.Set("_turn", 1);
        // _turn 1 makes the F keys read the second player.
        Assert.Contains("Владения Второй игрок", t.Press(GameKey.Of(KeyCode.F3)));
        Assert.Contains("Собраны кварталы", t.Press(GameKey.Of(KeyCode.F4)));
        Assert.Contains("можно строить дом", t.Press(GameKey.Of(KeyCode.F5)));

        // О with nothing on offer neither ends the turn nor skips the roll.
        t = new Table("magnat", "hotseat");
        Assert.DoesNotContain("Энтер завершает ход", t.Press(GameKey.Letter('о')));
        // A kept jail card stays out of the deck until it is used.
        var chance = t.Get<List<int>>("_chance");
        chance.Remove(14);
        // Card 14 goes on top so the Enter move draws it.
        chance.Insert(0, 14);
        t.Get<List<int[]>>("Forced").Add([3, 4]);
        Assert.Contains("лежит у вас до случая", t.Press(Enter));
        Assert.DoesNotContain(14, chance);
        t.Get<bool[]>("_jail")[0] = true;
        Assert.Contains("Карта выхода пущена в дело", t.Press(GameKey.Letter('б')));
        Assert.Contains(14, chance);

        // A lost game is not counted as won on the exit line.
        t = new Table("magnat");
        t.Get<int[]>("_money")[0] = 100;
        t.Get<List<int[]>>("Forced").Add([1, 3]);
        Assert.Contains("Победил Компьютер", t.Press(Enter));
        t.Answer!(false);
        Assert.Contains("Партий выиграно: 0.", t.All);
    }

    [Fact]
    public void ReversiWaitingSeatBrowsesItsOwnCursorAndCannotUndoOrHint()
    {
        var t = new Table("reversi", "online", ["Аня", "Боря"]);
        int first = t.Get<int>("_cur");
        t.Press(GameKey.Letter('m'), 1);
        t.Press(GameKey.Of(KeyCode.Right), 1);
        t.Press(Enter, 0);
        // Seat 1's keys moved only its cursor, so seat 0's disc lands at the index read first.
        Assert.Equal(1, t.Get<int[]>("_cell")[first]);

        Assert.Equal("Сейчас ход Боря.", t.Press(GameKey.Letter('z'), 0));
        Assert.Equal("Сейчас ход Боря.", t.Press(GameKey.Of(KeyCode.F5), 0));
        Assert.Equal(0, t.Get<int>("_undos"));
        Assert.Equal(0, t.Get<int>("_hints"));
    }

    [Fact]
    public void CornersWaitingSeatCannotHintOrDropTheSelectionAndBrowsesItsOwnCursor()
    {
        var t = new Table("corners", "online", ["Аня", "Боря"]);
        Assert.Equal("Сейчас ход Аня.", t.Press(GameKey.Of(KeyCode.F5), 1));
        Assert.Equal(0, t.Get<int>("_hints"));
        t.Press(Enter, 0);
        int sel = t.Get<int>("_sel"), cur = t.Get<int>("_cur");
        Assert.Equal("Сейчас ход Аня.", t.Press(GameKey.Letter('м'), 1));
        t.Press(GameKey.Of(KeyCode.Right), 1);
        Assert.Equal(sel, t.Get<int>("_sel"));
        // Seat 1's refused м and arrow leave seat 0's selection and cursor unchanged.
        Assert.Equal(cur, t.Get<int>("_cur"));
    }
}
