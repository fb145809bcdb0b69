/*
 * Drives real game modules through the client's GameHost and checks what they speak: Start builds
 * a host with a fresh store, begins the game and only then subscribes to Spoken, so the captured
 * lines are those caused by the test's own keys. Press turns a space-separated key script into key
 * presses or timed ticks. Further tests check KeyMap's translation and bindings, and that awards
 * land in the saved profile.
 */
using Avalonia.Input;
using Ralterix.Client;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Each game module, loaded as the client loads it, makes one real move on the client's own host.</summary>
public class GameModuleTests
{
    /// <summary>
    /// Keys: a KeyCode name or one letter, "tick" lets ten seconds of game time pass (the computer's turn).
    /// Expected: a fragment of what the move says (any case); "a|b" — either outcome of a random move.
    /// </summary>
    [Theory]
    [InlineData("backgammon", "hotseat", "Enter", "Выпало|Куш")]
    [InlineData("bastion", "solo", "Enter", "куплен")]
    [InlineData("battleship", "bot", "Enter", "а 1")]
    [InlineData("bulls", "solo", "1 2 3 4 Enter", "Попытка 1")]
    [InlineData("chess", "bot", "Up Enter Up Up Enter", "пешка е 2 — е 4")]
    [InlineData("corners", "hotseat", "Enter Right Right Down Down Enter", "с бэ 1 на гэ 3")]
    [InlineData("beastduel", "bot", "Enter tick", "Компьютер кладёт")]
    [InlineData("beasthunt", "solo", "Enter", "показался")]
    [InlineData("nursery", "solo", "k", "День один прошёл")]
    [InlineData("dicepoker", "bot", "Enter", "Вы бросаете")]
    [InlineData("domino", "hotseat", "Enter", "Первая костяшка на столе")]
    [InlineData("gnompusy", "bot", "Space", "бросает кубик")]
    [InlineData("golf", "bot", "Enter Enter", "уходит в сброс")]
    [InlineData("loto", "bot", "p", "закрыто 0 из 15")]
    [InlineData("machikoro", "bot", "Enter", "бросаете кубик")]
    [InlineData("magnat", "bot", "Enter", "на клетке «")]
    [InlineData("mahjong", "solo", "m", "Перемешал")]
    [InlineData("memory", "bot", "Enter Right Enter", "пара: ")]
    [InlineData("munchkin", "bot", "t", "Смывка")]
    [InlineData("patnashki", "solo", "F8 Left Enter Right Enter", "Сдвинул")]
    [InlineData("poker", "bot", "f", "Пас")]
    [InlineData("rashiteli", "hotseat", "Down Space", "наход|неудача")]
    [InlineData("reversi", "bot", "Enter tick", "Диск соперника")]
    [InlineData("saper", "solo", "Enter", "Открыто")]
    [InlineData("solitaire", "solo", "k Enter", "Сдал карту")]
    [InlineData("sudoku", "solo", "1", "Поставил один")]
    [InlineData("herosquad", "bot", "Enter", "на клетке «")]
    [InlineData("ringroad", "hotseat", "Enter", "на клетке «")]
    [InlineData("wizardschool", "bot", "Enter", "на клетке «")]
    [InlineData("thousand", "bot", "Enter", "называете сто")]
    [InlineData("tictactoe", "bot", "Enter", "крестик — а 1")]
    [InlineData("uno", "hotseat", "b", "Беру из колоды")]
    public void OneMoveIsSpoken(string id, string mode, string keys, string expected)
    {
        var (host, said) = Start(id, mode);
        // Running the presses on a worker task with a ten-second limit turns a game stuck in a
        // loop into a failed assertion rather than a hung test run.
        Assert.True(Task.Run(() => Press(host, keys)).Wait(TimeSpan.FromSeconds(10)), "игра зависла");
        // Each '|'-separated fragment is tried against every spoken line, ignoring case, and one
        // hit passes; on failure the message lists all that was said.
        Assert.True(expected.Split('|').Any(f => said.Any(line => line.Contains(f, StringComparison.OrdinalIgnoreCase))),
            string.Join("\n", said));
    }

    /// <summary>Who attacks first is random: the player attacks with a card or, defending, takes the card.</summary>
    [Fact]
    public void DurakAttackOrTake()
    {
        var (host, said) = Start("durak", "bot");
        // Who attacks is read from the status line, so each branch checks only the outcome
        // possible for that deal.
        bool attacks = host.Session!.Status.StartsWith("Игрок ходит");
        if (attacks)
        {
            Press(host, "Space");
            Assert.Equal("Стол пуст — сначала сходите картой.", said[^1]);
        }
        Press(host, attacks ? "Enter" : "Space");
        Assert.Contains(said, line => line.Contains(attacks ? "Игрок ходит — " : "Игрок берёт"));
    }

    /// <summary>Uno at one computer: the turn passing on pulls the selection inside the next player's hand.</summary>
    [Fact]
    public void UnoTurnPassingKeepsTheSelectionInsideTheNextHand()
    {
        var (host, said) = Start("uno", "hotseat");
        var session = host.Session!;
        // Private members are reached by name through reflection: a selection of 20 is forced
        // beyond the seven-card hand, Advance passes the turn, and the last line must name the
        // seventh of seven cards. Renaming _sel or Advance makes these lookups return null and the
        // test throw.
        session.GetType().GetField("_sel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(session, 20);
        session.GetType().GetMethod("Advance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(session, null);
        Assert.Contains("7 из 7:", said[^1]);
    }

    /// <summary>Blackjack: standing ends the round, and its award reaches the profile.</summary>
    [Fact]
    public void BlackjackStandFinishesRoundIntoProfile()
    {
        var (host, said) = Start("blackjack", "bot");
        Press(host, "Space");
        Assert.StartsWith("Хватит. У вас", said[0]);
        // One round counts one play and adds exactly one win, draw or loss to the record.
        Assert.Equal(1, host.Profile.Plays["blackjack"]);
        Assert.Equal(1, host.Profile.Record["blackjack"].Sum());
        Assert.Contains(said, line => line.StartsWith("За "));
    }

    /// <summary>
    /// The symbol is the text the layout produced: it decides letters and punctuation (A with Ф
    /// gives ф, Shift+comma with Б gives б plus Shift), named keys and the digit row work without
    /// it, and a Ctrl control character or a bare modifier gives no key.
    /// </summary>
    [Theory]
    [InlineData(Key.A, KeyModifiers.None, "Ф", "ф")]
    [InlineData(Key.OemComma, KeyModifiers.Shift, "Б", "б+Shift")]
    [InlineData(Key.NumPad5, KeyModifiers.None, null, "Num5")]
    [InlineData(Key.F12, KeyModifiers.None, null, "F12")]
    [InlineData(Key.Enter, KeyModifiers.Shift, "\r", "Enter+Shift")]
    [InlineData(Key.D7, KeyModifiers.None, null, "7")]
    [InlineData(Key.C, KeyModifiers.Control, "\u0003", "null")]
    [InlineData(Key.LeftCtrl, KeyModifiers.Control, null, "null")]
    public void KeyMapTranslatesAvaloniaKeys(Key key, KeyModifiers mods, string? symbol, string expected)
    {
        var k = KeyMap.Translate(key, mods, symbol);
        Assert.Equal(expected, k is { } g ? g + (g.Shift ? "+Shift" : "") : "null");
    }

    [Fact]
    public void BoundKeyReachesGameAsActionDefault()
    {
        var (host, said) = Start("tictactoe", "bot");
        // Binding x to the place action makes Bound replace x with that action's default key,
        // Space, while unbound y stays a plain character.
        host.Profile.Bind("tictactoe", "place", KeyMap.Name(GameKey.Letter('x')));
        var key = KeyMap.Bound(GameKey.Letter('x'), host.Module, host.Profile);
        Assert.Equal(KeyCode.Space, key.Code);
        Assert.Equal(KeyCode.Char, KeyMap.Bound(GameKey.Letter('y'), host.Module, host.Profile).Code);
        host.Key(key);
        Assert.Contains(said, line => line.Contains("крестик — а 1"));
    }

    [Fact]
    public void AwardReachesProfileAndIsSpoken()
    {
        var store = Games.Store();
        var host = new GameHost(Games.Module("bulls"), new GameSetup { Mode = "solo" }, store);
        var said = new List<string>();
        host.Spoken += (_, text, _) => said.Add(text);
        host.AwardPoints("bulls", 7, 3, "победу", wins: 1);
        // A negative coin amount is spending: it is spoken as money spent, and Xp and points stay
        // at 7 and Plays at 1 after it.
        host.AwardPoints("bulls", 0, -5, "подсказку");
        // A new ClientStore over the same folder reads the profile back, so the asserted values
        // must have been stored there.
        var saved = new ClientStore(store.Folder).Profile;
        Assert.Equal((7, 0, 7), (saved.Xp, saved.Coins, saved.Points("bulls")));
        Assert.Equal([1, 0, 0], saved.Record["bulls"]);
        Assert.Equal(1, saved.Plays["bulls"]);
        Assert.Equal(["За победу: семь очков и три монеты.", "Потрачено пять монет: подсказку."], said);
    }

    private static (GameHost Host, List<string> Said) Start(string id, string mode)
    {
        var host = new GameHost(Games.Module(id), new GameSetup { Mode = mode }, Games.Store());
        host.Begin();
        var said = new List<string>();
        host.Spoken += (_, text, _) => said.Add(text);
        return (host, said);
    }

    private static void Press(GameHost host, string keys)
    {
        foreach (var k in keys.Split(' '))
        {
            // A tick entry is forty steps of 0.25 s, ten seconds of game time, so timed turns such
            // as the computer's can play out.
            if (k == "tick") { for (int i = 0; i < 40; i++) host.Session!.Tick(0.25); continue; }
            // A one-character entry becomes a letter key, even a digit; anything longer must be an
            // exact KeyCode name or Enum.Parse throws.
            host.Key(k.Length == 1 ? GameKey.Letter(k[0]) : GameKey.Of(Enum.Parse<KeyCode>(k)));
        }
    }
}
