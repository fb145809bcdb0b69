using System.Collections;
using System.Reflection;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Mends in Loto, Dice poker, Machi Koro, Durak, Tales, Uno, Solitaire and Mahjong.</summary>
public partial class MendedRulesTests
{
    [Fact]
    public void LotoHelpToAskerBankStageKeysAndEveryClosedRowPaid()
    {
        var online = new Table("loto", "online", ["Аня", "Боря"]);
        online.Press(GameKey.Of(KeyCode.F1), 1);
        Assert.All(online.Said, s => Assert.Equal(1, s.Seat));

        var t = new Table("loto", "bot", null, ("mode", 1));
        Assert.Contains("Карточки ещё не разобраны", t.Press(GameKey.Of(KeyCode.F3)));
        t.Press(GameKey.Letter('2'));
        var cards = t.Get<Array>("_cards").GetValue(0) as Array;
        bool[,] Marks(int i) => (bool[,])cards!.GetValue(i)!.GetType().GetProperty("Marks")!.GetValue(cards.GetValue(i))!;
        for (int c = 0; c < 9; c++) { Marks(0)[2, c] = true; Marks(1)[0, c] = true; }
        t.Said.Clear();
        t.Host.Session!.GetType().GetMethod("CheckLines", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t.Host.Session, [0]);
        Assert.Contains("Верхняя строка закрыта на второй карточке", t.All);
        Assert.Contains("Нижняя строка закрыта на первой карточке", t.All);
    }

    [Fact]
    public void DicePokerOnlineEndAndReadingKeysPerSeat()
    {
        var t = new Table("dicepoker", "online", ["Аня", "Боря"]);
        t.Set("_round", 5);
        t.Get<int[]>("_cash")[0] = 10;
        for (int i = 0; i < 3; i++) t.Press(Enter, 0);
        t.Press(GameKey.Of(KeyCode.F2), 1);
        Assert.Contains("Ваши кубики: —, —, —, —, —.", t.To(1));
        for (int i = 0; i < 3; i++) t.Press(Enter, 1);
        Assert.Contains("Вы выиграли партию", t.To(0));
        Assert.Contains("Вы проиграли партию", t.To(1));
        Assert.Contains("За проигранный покер на костях", t.To(1));
        t.Press(GameKey.Of(KeyCode.F4), 1);
        Assert.Contains($"у вас {Numbers.Word(t.Get<int[]>("_cash")[1])},", t.To(1));
    }
}
