using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Thousand: a marriage is declared only on the declarer's own lead.</summary>
public partial class MendedRulesTests
{
    [Fact]
    public void ThousandMarriageRefusedWhileTheDefenderLeads()
    {
        // Online: Анна holds the contract and «король и дама червей», but Борис won the last trick and leads.
        var t = new Table("thousand", "online", ["Анна", "Борис"]);
        var hands = t.Get<List<PlayingCard>[]>("_hand");
        hands[0].Clear();
        hands[0].AddRange([new PlayingCard(Cards.King, Cards.Hearts), new PlayingCard(Cards.Queen, Cards.Hearts)]);
        t.Set("_phase", 1);
        t.Set("_declarer", 0);
        t.Set("_contract", 100);
        t.Set("_turn", 1);
        Assert.Contains("Сейчас не ваш ход.", t.Press(GameKey.Letter('b'), 0));
        Assert.Equal(-1, t.Get<int>("_pendingSeat"));
    }
}
