/*
 * Checks the shared rules for spoken Russian numbers, plural forms, player levels and the game
 * list order and price. Each check is a direct call with fixed inputs and expected text or values.
 */
using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Tests;

public class SharedRulesTests
{
    [Theory]
    [InlineData(0, "ноль")]
    [InlineData(21, "двадцать один")]
    [InlineData(115, "сто пятнадцать")]
    [InlineData(2021, "две тысячи двадцать один")]
    [InlineData(5000, "пять тысяч")]
    public void NumbersSpellWords(int n, string word) => Assert.Equal(word, Numbers.Word(n));

    [Fact]
    public void NumbersAgreeInGenderAndCase()
    {
        // feminine: true switches the spelled number to feminine forms, and the noun follows the
        // number's plural form.
        Assert.Equal("двадцать одна монета", Numbers.Items(21, "монета", "монеты", "монет", feminine: true));
        Assert.Equal("одно очко", Numbers.Points(1));
        Assert.Equal("двадцати одной", Numbers.Genitive(21, true));
        Assert.Equal("двух тысяч", Numbers.Genitive(2000));
    }

    [Theory]
    [InlineData(1, "карта")]
    [InlineData(3, "карты")]
    [InlineData(11, "карт")]
    [InlineData(22, "карты")]
    [InlineData(25, "карт")]
    [InlineData(101, "карта")]
    public void CardsPluralFollowsRussianRules(int n, string word) => Assert.Equal(word, Cards.Plural(n, "карта", "карты", "карт"));

    [Fact]
    public void PlayerLevelGrowsWithExperience()
    {
        // The thresholds are 100 XP for level 2 and 240 for level 3. Progress at 170 is (170 -
        // 100) / (240 - 100) = 0.5, and the text gives 240 - 100 = 140 still to go.
        Assert.Equal(1, PlayerLevel.FromXp(99));
        Assert.Equal(2, PlayerLevel.FromXp(100));
        Assert.Equal(3, PlayerLevel.FromXp(240));
        Assert.Equal(0.5, PlayerLevel.Progress(170), 3);
        Assert.Equal("Уровень 2. Опыт 100. До следующего уровня 140.", PlayerLevel.Describe(100));
    }

    [Fact]
    public void GameOrderPutsFavouritesFirstAndKeepsChosenSort()
    {
        var profile = new PlayerProfile();
        profile.ToggleFavorite("durak");
        profile.Plays["chess"] = 5;
        var games = Games.All.Modules;
        // Sort 0 orders by title. With favorites first, the one favorite leads and the rest follow
        // by title under the current culture.
        var byTitle = GameOrder.Arrange(games, 0, profile, favoritesFirst: true);
        Assert.Equal("durak", byTitle[0].Info.Id);
        Assert.True(string.Compare(byTitle[1].Info.Title, byTitle[2].Info.Title, StringComparison.CurrentCulture) <= 0);
        // Sort 1 puts the game with the most plays first: five plays of chess.
        var popular = GameOrder.Arrange(games, 1, profile, favoritesFirst: false);
        Assert.Equal("chess", popular[0].Info.Id);
        Assert.Equal("по новизне", GameOrder.Name(99));
        // A 100-coin game with minimum level 1 and a 10 percent level discount is expected to cost
        // 50 at level 6.
        Assert.Equal(50, GameOrder.PriceFor(new GameInfo { PriceCoins = 100, MinLevel = 1, LevelDiscountPercent = 10 }, 6));
    }
}
