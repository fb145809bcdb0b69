/*
 * Network tests for online play. Loopback tests start a real NetTable and NetGuest whose callbacks
 * are marshalled by Post under one gate. Wait and Locked poll shared state under that gate. The
 * Online helper instead builds a single GameHost where every seat but 0 is marked remote. Those
 * tests send keys on behalf of a seat and check which seat each spoken line is meant for.
 */
using System.Collections;
using System.Reflection;
using Ralterix.Client;
using Ralterix.Client.Network;
using Ralterix.Shared;

namespace Ralterix.Tests;

public partial class NetworkTests
{
    /// <summary>
    /// The one lock shared by Post, Wait and Locked; game state touched by network threads is read
    /// and written only under it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Handed to NetTable and NetGuest as their dispatcher, so every callback runs under the gate.
    /// </summary>
    private void Post(Action a) { lock (_gate) a(); }

    /// <summary>
    /// Polls every 10 ms, up to 500 times (about five seconds), then asserts. A condition that
    /// never comes true fails the test instead of hanging it.
    /// </summary>
    private void Wait(Func<bool> done)
    {
        for (int i = 0; i < 500 && !Locked(done); i++) Thread.Sleep(10);
        Assert.True(Locked(done));
    }

    private bool Locked(Func<bool> f) { lock (_gate) return f(); }

    /// <summary>Партия по сети на этом компьютере: место 1 — чужое, слышно только то, что всем или месту 0.</summary>
    private static (GameHost Host, List<(int Seat, string Text)> Said) Online(string id, int players = 2)
    {
        // The slice takes the first two or three names. IsRemote marks every seat above 0 as
        // played elsewhere.
        var host = new GameHost(Games.Module(id), new GameSetup { Mode = "online" }, Games.Store())
        {
            Players = new[] { "Аня", "Боря", "Вера" }[..players],
            IsRemote = seat => seat > 0,
        };
        var said = new List<(int, string)>();
        host.Spoken += (seat, text, _) => said.Add((seat, text));
        host.Begin();
        // Clears the opening lines so tests see only what follows their own keys.
        said.Clear();
        return (host, said);
    }

    [Fact]
    public void GuestJoinsTableOnLoopbackPlaysSeatOneHearsOwnLinesAndKeepsAward()
    {
        var module = Games.Module("tictactoe");
        using var table = new NetTable(module, 2, "тайна", Post, port: 0);
        var guestStore = Games.Store();
        // An empty password at a passworded table fails the join with an IOException carrying the
        // table's message.
        Assert.Equal("Неверный пароль стола.", Assert.Throws<IOException>(() => NetGuest.Join("127.0.0.1", table.Port, "tictactoe", "Боря", "", guestStore, Post)).Message);
        var left = new List<string>();
        // A guest that joins and disposes at once must raise Left with its name and free the seat
        // for the next join.
        table.Left += (_, name) => left.Add(name);
        NetGuest.Join("127.0.0.1", table.Port, "tictactoe", "Боря", "тайна", guestStore, Post).Dispose();
        Wait(() => left.Count == 1 && !table.Full);

        using var guest = NetGuest.Join("127.0.0.1", table.Port, "tictactoe", "Боря", "тайна", guestStore, Post);
        var heard = new List<string>();
        string? closed = null;
        guest.Spoken += (text, _) => heard.Add(text);
        guest.Closed += text => closed = text;
        Wait(() => table.Full);
        var host = new GameHost(module, new GameSetup { Mode = "online" }, Games.Store());
        var local = new List<string>();
        host.Spoken += (seat, text, _) => { if (!host.IsRemote(seat)) local.Add(text); };
        lock (_gate)
        {
            table.Attach(host);
            table.Begin(host);
            // No net.name is set, so seat 0 takes the default name. The host's Enter makes its
            // move and passes the turn to seat 1.
            host.Key(GameKey.Of(KeyCode.Enter));
        }
        Assert.Equal(["Игрок", "Боря"], host.Players);
        var session = (ITurnGame)host.Session!;
        Assert.Equal(1, session.TurnSeat);
        guest.Key(GameKey.Of(KeyCode.Right));
        guest.Key(GameKey.Of(KeyCode.Enter));
        Wait(() => session.TurnSeat == 0);
        Wait(() => heard.Any(t => t.StartsWith("Крестики-нолики по сети.")));

        lock (_gate)
        {
            // SayTo speaks only to seat 1, so the line must reach the guest and stay out of the
            // local list.
            host.SayTo(1, "Только гостю.");
            host.AwardTo(1, "tictactoe", 3, 5, "победу", wins: 1);
        }
        Wait(() => heard.Contains("За победу: три очка и пять монет."));
        Assert.Contains("Только гостю.", heard);
        Assert.DoesNotContain("Только гостю.", local);
        // A fresh ClientStore over the guest's folder shows the award was saved on the guest side,
        // while the host's profile stays at zero.
        Assert.Equal(3, new ClientStore(guestStore.Folder).Profile.Points("tictactoe"));
        Assert.Equal(0, host.Profile.Points("tictactoe"));

        // Disposing the table must close the guest with the table-closed message.
        lock (_gate) table.Dispose();
        Wait(() => closed == "Стол закрыт.");
    }

    [Theory]
    [InlineData("tictactoe")]
    [InlineData("memory")]
    [InlineData("reversi")]
    [InlineData("chess")]
    [InlineData("backgammon")]
    [InlineData("corners")]
    public void OnlineMoveFromSeatNotOnTurnIsRefusedToThatSeatOnly(string id)
    {
        var (host, said) = Online(id);
        var session = (ITurnGame)host.Session!;
        Assert.Equal(0, session.TurnSeat);
        // Seat 1 presses Enter out of turn. The turn must not move, and the refusal must go to
        // seat 1 only.
        host.Key(GameKey.Of(KeyCode.Enter), 1);
        Assert.Equal(0, session.TurnSeat);
        Assert.NotEmpty(said);
        Assert.All(said, s => Assert.Equal(1, s.Seat));
    }

    /// <summary>Каждое место по сети получает свою награду: одно победу, другое поражение, или обе ничью.</summary>
    [Theory]
    [InlineData("tictactoe", "ERELDERELDE")]
    [InlineData("reversi", "mE")]
    public void OnlineGameEndAwardsEachSeatItsOwnResult(string id, string keys)
    {
        var (host, _) = Online(id);
        var remote = new List<int[]>();
        // Collects each remote award as seat, wins, draws, losses.
        host.RemoteAward += (seat, _, _, _, _, w, d, l) => remote.Add([seat, w, d, l]);
        var session = (ITurnGame)host.Session!;
        // E, R, L and D stand for Enter and arrows; any other character is sent as a letter. Each
        // key is sent as the seat on turn, up to 400 keys, until the turn goes to -1.
        for (int i = 0; session.TurnSeat >= 0 && i < 400; i++)
        {
            char c = keys[i % keys.Length];
            host.Key(c switch { 'E' => GameKey.Of(KeyCode.Enter), 'R' => GameKey.Of(KeyCode.Right), 'L' => GameKey.Of(KeyCode.Left), 'D' => GameKey.Of(KeyCode.Down), _ => GameKey.Letter(c) }, session.TurnSeat);
        }
        Assert.Equal(-1, session.TurnSeat);
        var own = host.Profile.Record[id];
        var other = Assert.Single(remote);
        // The local record is wins, draws, losses, and the remote seat gets the mirror: a local
        // win [1,0,0] must give remote [1,0,0,1].
        Assert.Equal([1, own[2], own[1], own[0]], other);
        Assert.Equal(1, own.Sum());
    }

    [Fact]
    public void OnlineRashiteliHandsGoOnlyToTheSeatThatAsks()
    {
        var (host, said) = Online("rashiteli");
        host.Key(GameKey.Of(KeyCode.F3), 1);
        host.Key(GameKey.Letter('d'), 1);
        host.Key(GameKey.Of(KeyCode.F4), 1);
        // Each of the three keys from seat 1 yields exactly one line, all addressed to seat 1.
        Assert.Equal(3, said.Count);
        Assert.All(said, s => Assert.Equal(1, s.Seat));
    }

    [Fact]
    public void OnlineDominoTableLineNamesBothPlayers()
    {
        var (host, said) = Online("domino");
        int seat = ((ITurnGame)host.Session!).TurnSeat;
        host.Key(GameKey.Letter('l'), seat);
        said.Clear();
        // The seat off turn asks for the table line, which must name both players and not the
        // computer.
        host.Key(GameKey.Of(KeyCode.F2), 1 - seat);
        var line = Assert.Single(said).Text;
        Assert.DoesNotContain("компьютер", line);
        Assert.Contains("у игрока Аня", line);
        Assert.Contains("у игрока Боря", line);
    }

    [Fact]
    public void OnlineDominoTurnLineReadsTheHandOfTheSeatOnTurn()
    {
        var (host, said) = Online("domino");
        int seat = ((ITurnGame)host.Session!).TurnSeat;
        // Reads the private _hands array through reflection, indexed by seat.
        var hands = (Array)host.Session!.GetType().GetField("_hands", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(host.Session)!;
        var next = (IList)hands.GetValue(1 - seat)!;
        // The next seat gets a copy of the first tile, so it can always answer it.
        next.Add(((IList)hands.GetValue(seat)!)[0]);
        host.Key(GameKey.Letter('l'), seat);
        // Exactly one turn line is expected; it goes to the other seat and counts that seat's
        // grown hand.
        var turn = Assert.Single(said, s => s.Text.StartsWith("Ваш ход"));
        Assert.Equal(1 - seat, turn.Seat);
        Assert.Contains($"из {next.Count}:", turn.Text);
    }

    [Fact]
    public void OnlineThousandScoreNamesBothPlayers()
    {
        var (host, said) = Online("thousand");
        host.Key(GameKey.Of(KeyCode.F4), 1);
        var line = Assert.Single(said).Text;
        // The score line names both players instead of speaking as "you".
        Assert.Contains("у игрока Аня ноль очков, у игрока Боря ноль очков", line);
        Assert.DoesNotContain("у вас", line);
    }

    [Theory]
    [InlineData("durak")]
    [InlineData("blackjack")]
    public void LoneOnlinePlayerPlaysTheLocalGame(string id)
    {
        // Online mode without Players set leaves a single player, who must get the local game with
        // no online opening.
        var host = new GameHost(Games.Module(id), new GameSetup { Mode = "online" }, Games.Store());
        var said = new List<string>();
        host.Spoken += (_, text, _) => said.Add(text);
        host.Begin();
        Assert.DoesNotContain(said, t => t.Contains("по сети"));
    }
}
