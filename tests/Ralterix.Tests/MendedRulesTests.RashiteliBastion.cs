using System.Collections;
using System.Reflection;
using Ralterix.Client;
using Ralterix.Shared;

namespace Ralterix.Tests;

public partial class MendedRulesTests
{
    /// <summary>Rashiteli: the waiting seat leaves the mover's strike alone, F-keys read the asker, hot seat credits seat 0's own result, and five rule slips.</summary>
    [Fact]
    public void RashiteliPickAskerHouseSecretRopeHelmetAndExits()
    {
        object F(object o, string name) => o.GetType().GetField(name)!.GetValue(o)!;
        Table t = null!;
        object P(int seat) => t.Get<Array>("_p").GetValue(seat)!;
        List<string> Hands(int seat) => (List<string>)F(P(seat), "Hands");
        object Spot(int room, int cell) => ((Array)t.Get<Array>("_spots").GetValue(room)!).GetValue(cell)!;
        var house = Games.Module("rashiteli").GetType().Assembly.GetType("Ralterix.Games.Rashiteli.House")!;
        var exits = ((IEnumerable<(int, KeyCode, int)>)house.GetField("Exits")!.GetValue(null)!).ToList();
        dynamic park = ((object[])house.GetField("Rooms")!.GetValue(null)!)[0];

        // Online: the waiting seat's F3 and Escape leave the mover's strike pending; the helmet's hit gives no points.
        t = new Table("rashiteli", "online", ["Аня", "Боря"], ("keeper", 0));
        Hands(0).Add("дубинка");
        Hands(1).Add("каска");
        Assert.Contains("Бьёте дубинкой", t.Press(GameKey.Letter('б'), 0));
        t.Press(GameKey.Of(KeyCode.F3), 1);
        t.Press(GameKey.Of(KeyCode.Escape), 1);
        Assert.False(((IGameInlineEscape)t.Host.Session!).HandlesEscape);
        t.Get<List<int[]>>("Forced").AddRange([[6], [1]]);
        Assert.Contains("Каска приняла удар", t.Press(Enter, 0));
        Assert.Equal(0, (int)F(P(0), "Points"));

        // Against the computer, during its turn F3 and F2 read the human.
        t = new Table("rashiteli", "bot", null, ("players", 0), ("keeper", 0));
        t.Set("_turn", 1);
        Hands(1).Add("дубинка");
        P(1).GetType().GetField("Cell")!.SetValue(P(1), 5);
        Assert.DoesNotContain("дубинка", t.Press(GameKey.Of(KeyCode.F3)));
        Assert.Matches(@"^[^.]*\. один — [^)]*тут вы", t.Press(GameKey.Of(KeyCode.F2)));
        Assert.True(KeyMap.Taken(GameKey.Of(KeyCode.F2), Games.Module("rashiteli"), new PlayerProfile()));

        // The computer walking onto a rope trips.
        t.Set("_botThinking", true);
        for (int i = 0; i < 10; i++) Spot(0, i).GetType().GetField("RopeBy")!.SetValue(Spot(0, i), "Вы");
        P(1).GetType().GetField("Cell")!.SetValue(P(1), 0);
        t.Get<List<int[]>>("Forced").Add([6]);
        t.Said.Clear();
        t.Host.Session!.Tick(1);
        Assert.Contains("Компьютер спотыкается о верёвку", t.All);

        // Hot seat: seat 1 wins, the profile gets seat 0's loss.
        t = new Table("rashiteli", "hotseat", null, ("players", 0), ("keeper", 0));
        P(1).GetType().GetField("Points")!.SetValue(P(1), 200);
        t.Host.Session!.GetType().GetMethod("Finish", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t.Host.Session, ["Ходы кончились."]);
        Assert.Contains("За проигранные «Расхитители»", t.All);

        // Entering a room by Shift+arrow onto a roped cell trips.
        t = new Table("rashiteli", "hotseat", null, ("players", 0), ("keeper", 0));
        t.Press(GameKey.Of(KeyCode.Right));
        for (int i = 0; i < 10; i++) Spot(1, i).GetType().GetField("RopeBy")!.SetValue(Spot(1, i), "Второй игрок");
        t.Get<List<int[]>>("Forced").Add([6]);
        Assert.Contains("спотыкается о верёвку", t.Press(GameKey.Of(KeyCode.Down, shift: true)));

        // Opening a secret keeps what was dropped on its cell.
        t = new Table("rashiteli", "solo", null, ("keeper", 0));
        int secret = ((object[])park.Cells).ToList().FindIndex(c => ((dynamic)c).Kind.ToString() == "Secret");
        dynamic cell = ((object[])park.Cells)[secret];
        P(0).GetType().GetField("Cell")!.SetValue(P(0), secret);
        Hands(0).Add((string)cell.ActNeed);
        ((List<string>)F(P(0), "Know")).Add((string)cell.LetterNeed);
        ((List<string>)F(Spot(0, secret), "Floor")).Add("фонарик");
        t.Get<List<int[]>>("Forced").Add([1]);
        Assert.Contains("вскрывает", t.Press(Enter));
        Assert.Contains("фонарик", (List<string>)F(Spot(0, secret), "Floor"));

        // The wing's Hall counts only the exits the house has.
        t = new Table("rashiteli", "solo", null, ("house", 1), ("keeper", 0));
        t.Press(GameKey.Of(KeyCode.Right));
        Assert.Contains("Отсюда три выхода", t.Press(GameKey.Of(KeyCode.Down, shift: true)));

        // The random house draws each extra room next to those already chosen.
        for (int n = 0; n < 20; n++)
        {
            var rooms = new Table("rashiteli", "solo", null, ("house", 2)).Get<List<int>>("_rooms");
            for (int i = 4; i < rooms.Count; i++)
                Assert.Contains(exits, e => e.Item3 == rooms[i] && rooms.Take(i).Contains(e.Item1));
        }
    }

    /// <summary>Bastion: no enemy stays on a ruin, a repaired ruin takes its extra card off the wave, and the trick's −1 ends with the wave.</summary>
    [Fact]
    public void BastionRuinedWallRepairAndTrick()
    {
        Table t = null!;
        var asm = Games.Module("bastion").GetType().Assembly;
        object Of(string type, int value) => Enum.ToObject(asm.GetType("Ralterix.Games.Bastion." + type)!, value);
        void Card(int side, int troop)
        {
            var cards = t.Get<IList>("_cards");
            var card = Activator.CreateInstance(cards[0]!.GetType(), Of("Side", side), Of("Troop", troop), false);
            cards.Clear();
            cards.Add(card);
        }
        bool Extra(object card) => (bool)card.GetType().GetProperty("Extra")!.GetValue(card)!;

        // A knight breaks the north wall on its last durability: the wall collapses and the knight marches on, not sitting on the ruin.
        t = new Table("bastion", "solo");
        t.Get<IDictionary>("_durability")[Of("Place", 0)] = 1;
        Card(0, 3);
        t.Get<List<int>>("Forced").AddRange([6, 1, 6, 1]);
        t.Press(Space);
        Assert.Contains("Северная стена обрушена", t.Press(Space));
        Assert.False(t.Get<IDictionary>("_enemy").Contains(Of("Place", 0)));
        // Raising it from the ruin takes the north's extra card off the next wave.
        Assert.Contains(t.Get<IList>("_cards").Cast<object>(), Extra);
        t.Set("_money", 100);
        Assert.Contains("Северная стена поднята из руин", t.Press(GameKey.Of(KeyCode.F7)));
        Assert.DoesNotContain(t.Get<IList>("_cards").Cast<object>(), Extra);

        // A knight under the trick stays behind: after the wave it is back to its full eight.
        t = new Table("bastion", "solo");
        t.Press(GameKey.Of(KeyCode.F9));
        Card(0, 3);
        t.Get<List<int>>("Forced").AddRange([6, 1]);
        t.Press(Space);
        t.Press(Space);
        var enemy = Assert.Single(t.Get<IDictionary>("_enemy").Values.Cast<object>());
        Assert.Equal(0, (int)enemy.GetType().GetProperty("Bonus")!.GetValue(enemy)!);
    }
}
