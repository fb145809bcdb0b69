/*
 * Plays a two-seat Zverinec duel over loopback. Each store first gets a beast from a short solo
 * game. Outside the duel the guest is told it acts only there, and the duel opens naming the
 * guest's beast. Both seats then press '1' until the duel ends, and the guest's coins must grow.
 */
using System.Text.Json.Nodes;
using Ralterix.Client;
using Ralterix.Client.Network;
using Ralterix.Shared;

namespace Ralterix.Tests;

public partial class NetworkTests
{
    [Fact]
    public void ZverinecOnlineDuelStartsFromTheGuestsBeastAndTheGuestActsOnlyInIt()
    {
        var module = Games.Module("zverinec");
        ClientStore hostStore = Games.Store(), guestStore = Games.Store();
        // A solo game with Num5 on each store leaves beast data in the profile, which the next
        // line reads.
        foreach (var store in new[] { hostStore, guestStore })
        {
            var first = new GameHost(module, new GameSetup(), store);
            first.Begin();
            first.Key(GameKey.Of(KeyCode.Num5));
        }
        // The first beast's name is read from the guest profile's stored JSON, to match the duel's
        // opening line.
        var beast = (string)JsonNode.Parse(guestStore.Profile.DataGet("zverinec"))!["Zveri"]![0]!["Name"]!;
        using var table = new NetTable(module, 2, "", Post, port: 0);
        using var guest = NetGuest.Join("127.0.0.1", table.Port, "zverinec", "Боря", "", guestStore, Post);
        var heard = new List<string>();
        guest.Spoken += (text, _) => heard.Add(text);
        Wait(() => table.Full);
        var host = new GameHost(module, new GameSetup { Mode = "online" }, hostStore);
        var said = new List<string>();
        // Keeps only lines for local seats, so the assertions see what the host itself hears.
        host.Spoken += (seat, text, _) => { if (!host.IsRemote(seat)) said.Add(text); };
        lock (_gate)
        {
            table.Attach(host);
            table.Begin(host);
        }
        int coins = guestStore.Profile.Coins;
        guest.Key(GameKey.Letter('к'));
        Wait(() => heard.Contains("Ты в гостях: ходишь только в дуэли."));

        var session = (ITurnGame)host.Session!;
        lock (_gate)
        {
            host.Key(GameKey.Letter('д'));
            host.Key(GameKey.Of(KeyCode.Num5));
        }
        Assert.Contains(said, t => t.StartsWith("Дуэль:") && t.Contains(beast));
        Assert.Equal(0, session.TurnSeat);
        // Up to 200 rounds: the host moves, then the guest. Wait holds until the guest's move is
        // processed, so the loop ends once the turn leaves seat 0, with -1 meaning the duel is
        // over.
        for (int i = 0; i < 200 && Locked(() => session.TurnSeat == 0); i++)
        {
            lock (_gate) host.Key(GameKey.Letter('1'));
            guest.Key(GameKey.Letter('1'));
            Wait(() => session.TurnSeat != 1);
        }
        Assert.Equal(-1, session.TurnSeat);
        Assert.Contains(said, t => t.StartsWith("Дуэль кончена"));
        Wait(() => guestStore.Profile.Coins > coins);
    }
}
