using System.Collections;
using Ralterix.Shared;

namespace Ralterix.Tests;

public partial class MendedRulesTests
{
    [Fact]
    public void GnompusyBoxedInGnomeGivesUpItsStepAndWaitsForTheMonstersReply()
    {
        // The top gnome stands at row one, place three: pits below, left and right, the mine's edge above.
        object Cell(Table t, int row, int col) { var mine = t.Get<object>("_mine"); return mine.GetType().GetMethod("At")!.Invoke(mine, [row, col])!; }
        void Pits(Table t) { foreach (var (r, c) in new[] { (1, 2), (0, 1), (0, 3) }) Cell(t, r, c).GetType().GetProperty("Dug")!.SetValue(Cell(t, r, c), 5); }

        // An odd roll with nowhere to step: Enter gives up the step, and the turn passes.
        var t = new Table("gnompusy");
        Pits(t);
        t.Get<List<int>>("Forced").Add(3);
        t.Press(Space);
        Assert.Contains("топчется: идти некуда", t.Press(Enter));
        Assert.Equal(1, ((ITurnGame)t.Host.Session!).TurnSeat);

        // A monster dug up, then flight with nowhere to go: the monster gets its reply, and Space waits for it.
        t = new Table("gnompusy");
        Pits(t);
        var card = ((IList)Cell(t, 0, 2).GetType().GetProperty("Cards")!.GetValue(Cell(t, 0, 2))!)[0]!;
        card.GetType().GetProperty("Find")!.SetValue(card, Enum.ToObject(card.GetType().GetProperty("Find")!.PropertyType, 9));
        t.Get<List<int>>("Forced").AddRange([2, 1, 4]);
        Assert.Contains("Бой.", t.Press(Space));
        Assert.Contains("Побег", t.Press(Space));
        Assert.Contains("топчется: идти некуда", t.Press(Enter));
        Assert.DoesNotContain("бросает кубик", t.Press(Space));
        t.Host.Session!.Tick(1);
        Assert.Contains("швыряет", t.All);
    }
}
