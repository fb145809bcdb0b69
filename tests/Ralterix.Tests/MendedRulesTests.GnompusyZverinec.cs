using System.Collections;
using System.Reflection;
using System.Text.Json.Nodes;
using Ralterix.Shared;

namespace Ralterix.Tests;

public partial class MendedRulesTests
{
    [Fact]
    public void GnompusyAimAndPotionArePerSeatAndTheFifthCardEndsWhatItShould()
    {
        // The first gnome of a table, its fields, and the card it digs next (find number, which).
        object Gnome(Table t) => t.Get<IList>("_gnomes")[0]!;
        void G(Table t, string field, object value) => Gnome(t).GetType().GetField(field)!.SetValue(Gnome(t), value);
        object GetG(Table t, string field) => Gnome(t).GetType().GetField(field)!.GetValue(Gnome(t))!;
        void Under(Table t, int dug, int find, int which)
        {
            var mine = t.Get<object>("_mine");
            var cell = mine.GetType().GetMethod("At")!.Invoke(mine, [0, 2])!;
            cell.GetType().GetProperty("Dug")!.SetValue(cell, dug);
            var card = ((IList)cell.GetType().GetProperty("Cards")!.GetValue(cell)!)[dug]!;
            card.GetType().GetProperty("Find")!.SetValue(card, Enum.ToObject(card.GetType().GetProperty("Find")!.PropertyType, find));
            card.GetType().GetProperty("Which")!.SetValue(card, which);
            G(t, "Boots", true);
        }

        // Online: the waiting seat's arrow does not move the mover's aim, and its potion choice is its own.
        var t = new Table("gnompusy", "online", ["Аня", "Боря"]);
        G(t, "Sapphires", 1);
        Assert.Contains("Прицел на ряд один, место три", t.Press(GameKey.Letter('т'), 0));
        Assert.Equal("Сейчас ходит Аня — дождитесь своего хода.", t.Press(GameKey.Of(KeyCode.Down), 1));
        Assert.Equal(0, t.Get<int>("_aimRow"));
        t.Press(GameKey.Letter('т'), 0);
        var potions = (IList)Gnome(t).GetType().GetProperty("Potions")!.GetValue(Gnome(t))!;
        potions.Add(Enum.ToObject(potions.GetType().GetGenericArguments()[0], 2));
        potions.Add(Enum.ToObject(potions.GetType().GetGenericArguments()[0], 4));
        ((IList)t.Get<IList>("_gnomes")[1]!.GetType().GetProperty("Potions")!.GetValue(t.Get<IList>("_gnomes")[1])!).Add(potions[0]);
        t.Press(GameKey.Letter('2'), 0);
        t.Press(GameKey.Letter('1'), 1);
        Assert.DoesNotContain("Лечение", t.Press(GameKey.Letter('z'), 0));

        // A monster on the fifth card: the sink ends the fight, and the turn with it.
        t = new Table("gnompusy");
        Under(t, 4, 9, 0);
        t.Get<List<int>>("Forced").Add(2);
        Assert.Contains("остаётся у провала", t.Press(Space));
        Assert.Equal(1, ((ITurnGame)t.Host.Session!).TurnSeat);

        // A catapult on the fifth card: the gnome stays where it landed.
        t = new Table("gnompusy");
        Under(t, 4, 8, 2);
        t.Get<List<int>>("Forced").AddRange([2, 2]);
        Assert.Contains("Катапульта бросает вниз на две клетки", t.Press(Space));
        Assert.Equal((2, 2), ((int)GetG(t, "Row"), (int)GetG(t, "Col")));

        // Firmness holds against the monster's push and is spent.
        t = new Table("gnompusy");
        Under(t, 0, 9, 0);
        t.Get<List<int>>("Forced").AddRange([2, 2]);
        Assert.Contains("Бой.", t.Press(Space));
        G(t, "Firm", true);
        t.Set("_mobThinking", true);
        t.Said.Clear();
        t.Host.Session!.Tick(1);
        Assert.Contains("стоит как вкопанный", t.All);
        Assert.False((bool)GetG(t, "Firm"));

        // A teleport out of the monster fight ends it: the monster does not roll again.
        G(t, "Sapphires", 1);
        t.Press(GameKey.Letter('т'), GameKey.Of(KeyCode.Down), GameKey.Of(KeyCode.Down), GameKey.Of(KeyCode.Left), GameKey.Of(KeyCode.Left));
        Assert.Contains("исчезает и появляется", t.Press(Enter));
        Assert.Null(t.Get<object?>("_clash"));
        Assert.False(t.Get<bool>("_mobThinking"));
    }

    [Fact]
    public void ZverinecBagKeepsTheReplacedGearAndFoodCooldownWaitsAndTowersEaseEveryRecount()
    {
        var t = new Table("zverinec");
        t.Press(GameKey.Of(KeyCode.Num5));
        var data = JsonNode.Parse(t.Host.Profile.DataGet("zverinec"))!;
        var beast = data["Zveri"]![0]!;
        beast["Worn"] = new JsonArray("простое ожерелье");
        beast["Equipped"] = new JsonArray("подводный толчок");
        var other = beast.DeepClone();
        other["Name"] = "Тень";
        data["Zveri"]!.AsArray().Add(other);
        data["Bag"] = new JsonObject { ["крепкое ожерелье"] = 1, ["корм"] = 1 };
        data["Towers"] = new JsonArray("ветряная", "соляная");
        t.Host.Profile.DataSet("zverinec", data.ToJsonString());
        t.Host.Begin();
        var bag = (Dictionary<string, int>)t.Get<object>("_save").GetType().GetProperty("Bag")!.GetValue(t.Get<object>("_save"))!;

        // The necklace taken off goes back to the bag; a full beast turns from the bag's food and it stays there.
        t.Press(GameKey.Letter('в'));
        Assert.Contains("надел крепкое ожерелье", t.Press(GameKey.Of(KeyCode.Num5)));
        Assert.Equal(1, bag.GetValueOrDefault("простое ожерелье"));
        t.Press(GameKey.Letter('в'));
        Assert.Contains("сыт и от корма отворачивается", t.Press(GameKey.Of(KeyCode.Num5)));
        Assert.Equal(1, bag.GetValueOrDefault("корм"));
        bag.Clear();
        bag["лакомство"] = 1;
        t.Press(GameKey.Letter('в'));
        Assert.Contains("съел лакомство", t.Press(GameKey.Of(KeyCode.Num5)));

        // Ten hours with two towers: F6 counts them at the towers' ease, as К does.
        var zver = t.Get<object>("_zver");
        zver.GetType().GetProperty("At")!.SetValue(zver, DateTime.UtcNow.AddHours(-10));
        Assert.Contains("Сытость 90", t.Press(GameKey.Of(KeyCode.F6)));

        // A move with «перезарядка 1» waits out the next round.
        t.Press(GameKey.Letter('д'), GameKey.Of(KeyCode.Num5), GameKey.Letter('1'));
        Assert.Contains("подводный толчок", t.Press(GameKey.Letter('1')));
        t.Press(GameKey.Letter('1'));
        Assert.Contains("подводный толчок ещё не готов: осталось ходов — 1", t.Press(GameKey.Letter('1')));

        // Online the first guest's collection is kept; a guest without a beast is named when the duel is called.
        t = new Table("zverinec", "online", ["Аня", "Боря", "Вера"]);
        t.Press(GameKey.Of(KeyCode.Num5));
        ((IPocketGame)t.Host.Session!).Pocket(1, "");
        ((IPocketGame)t.Host.Session!).Pocket(2, t.Host.Profile.DataGet("zverinec"));
        Assert.Contains("У игрока Боря нет зверя", t.Press(GameKey.Letter('д'), GameKey.Of(KeyCode.Num5)));
    }
}
