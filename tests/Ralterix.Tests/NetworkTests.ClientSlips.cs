/*
 * Checks a two-seat poker table over loopback against the guest's keys. Before the game, Escape
 * asks the guest to leave. During play, the raise window takes the first Escape and only the next
 * one asks to leave. The owner's sounds being off does not silence the guest, and an award for
 * seat 1 reaches the guest. Every callback runs through Post under the shared gate, so the test
 * reads state under the same lock.
 */
using Ralterix.Client;
using Ralterix.Client.Network;
using Ralterix.Shared;

namespace Ralterix.Tests;

public partial class NetworkTests
{
    [Fact]
    public void LanGuestEscapeReachesTheGameAwardIsCheckedOwnerNameAndSoundsFollowTheirSeat()
    {
        var module = Games.Module("poker");
        // Port 0 lets the system pick a free port, which is read back through table.Port for the
        // guest.
        using var table = new NetTable(module, 2, "", Post, port: 0);
        using var guest = NetGuest.Join("127.0.0.1", table.Port, "poker", "Боря", "", Games.Store(), Post);
        var heard = new List<string>();
        int leaving = 0, awarded = 0;
        guest.Spoken += (text, _) => heard.Add(text);
        // Sound names go into the same list as speech, so the later check for a line starting with
        // "звук " can find them.
        guest.Sounded += heard.Add;
        guest.Leaving += () => leaving++;
        guest.Awarded += () => awarded++;
        Wait(() => table.Full);
        // Before the game starts Escape asks the guest to leave.
        guest.Key(GameKey.Of(KeyCode.Escape));
        Wait(() => leaving == 1);

        // The name set under net.name becomes the host's seat 0 name, as the Players assertion
        // below shows.
        var setup = new GameSetup { Mode = "online" };
        setup.TextSet("net.name", "Аня");
        var host = new GameHost(module, setup, Games.Store());
        host.Access.Sounds = false;
        ITurnGame session;
        // Attach and Begin run under the gate so network callbacks posted by the table cannot
        // interleave with setup.
        lock (_gate)
        {
            table.Attach(host);
            session = (ITurnGame)table.Begin(host);
            // If the host holds the turn, one Enter passes it so the guest at seat 1 acts next.
            if (session.TurnSeat == 0) host.Key(GameKey.Of(KeyCode.Enter));
        }
        Assert.Equal(["Аня", "Боря"], host.Players);
        lock (_gate) Assert.Equal(1, session.TurnSeat);

        // The raise window takes the guest's Escape; out of it Escape asks to leave.
        guest.Key(GameKey.Letter('r'));
        Wait(() => heard.Any(t => t.Contains("Эскейп отменяет")));
        guest.Key(GameKey.Of(KeyCode.Escape));
        Wait(() => heard.Any(t => t.StartsWith("Ставка отменена")));
        // A count still at 1 proves the window consumed the guest's Escape.
        lock (_gate) Assert.Equal(1, leaving);
        guest.Key(GameKey.Of(KeyCode.Escape));
        Wait(() => leaving == 2);
        lock (_gate) Assert.Equal(0, host.Seat);
        // The owner's sounds are off, the guest still hears its own.
        lock (_gate) Assert.Contains(heard, t => t.StartsWith("звук "));

        // Awards three points and five coins for a win to seat 1; the guest's Awarded event must
        // fire once.
        lock (_gate) host.AwardTo(1, "poker", 3, 5, "победу", wins: 1);
        Wait(() => awarded == 1);
    }
}
