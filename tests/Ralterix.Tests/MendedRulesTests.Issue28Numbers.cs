/*
 * Two key fixes are checked through a test Table. In Loto, F4 must speak the bank total first and
 * then continue without cutting it off. In Dice poker, F2 asked while the next round is pending
 * must read the round state to the asking seat alone and name no thrower.
 */
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Mends in Loto's score key and Dice poker's round key.</summary>
public partial class MendedRulesTests
{
    [Fact]
    public void LotoScoreKeyRulesFollowTheScoreWithoutCuttingItOff()
    {
        var t = new Table("loto", "bot", null, ("mode", 1));
        var flags = new List<bool>();
        t.Host.Spoken += (_, _, interrupt) => flags.Add(interrupt);
        t.Press(GameKey.Of(KeyCode.F4));
        Assert.Contains("В банке", t.Said[0].Text);
        // Exactly two lines are spoken: the first interrupts and the second does not, so it queues
        // behind the bank total.
        Assert.Equal([true, false], flags);
    }

    [Fact]
    public void DicePokerRoundKeyWhileNextRoundIsAskedNamesNoThrower()
    {
        var online = new Table("dicepoker", "online", ["Аня", "Боря"]);
        // Three Enters per seat finish round one, which leaves an Answer pending.
        for (int i = 0; i < 3; i++) online.Press(Enter, 0);
        for (int i = 0; i < 3; i++) online.Press(Enter, 1);
        Assert.NotNull(online.Answer);
        Assert.StartsWith("Раунд один из пяти. Раунд сыгран. Ваши кубики:", online.Press(GameKey.Of(KeyCode.F2), 1));
        // Every spoken line goes to seat 1 only.
        Assert.All(online.Said, s => Assert.Equal(1, s.Seat));

        var hot = new Table("dicepoker", "hotseat");
        for (int i = 0; i < 6; i++) hot.Press(Enter);
        Assert.DoesNotContain("Бросает", hot.Press(GameKey.Of(KeyCode.F2)));
    }
}
