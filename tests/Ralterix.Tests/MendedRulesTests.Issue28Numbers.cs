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
        Assert.Equal([true, false], flags);
    }
}
