/*
 * Tests drive the «Зверинец» game through GameHost with real key presses, catching every spoken
 * line and reading the saved JSON from the client store's profile. Play starts a game and picks a
 * beast. It can then rewrite a saved beast field and start again, so a test reaches a state such
 * as hunger without waiting. Each test then checks the spoken text, the coin balance and the saved
 * fields.
 */
using System.Text.Json.Nodes;
using Ralterix.Client;
using Ralterix.Shared;

namespace Ralterix.Tests;

public class ZverinecTests
{
    /// <summary>A game of «Зверинец» on the client's host, with the first beast already chosen.</summary>
    private sealed class Play
    {
        public readonly ClientStore Store = Games.Store();
        public readonly List<string> Said = [];
        public GameHost Host = null!;

        public Play(int coins)
        {
            // Coins are set before Begin, so the game starts with this balance.
            Store.Profile.Coins = coins;
            Begin();
            Key(GameKey.Of(KeyCode.Num5));
        }

        public void Begin()
        {
            Host = new GameHost(Games.Module("zverinec"), new GameSetup(), Store);
            // Only the spoken text is kept. Said keeps growing across starts unless cleared, as
            // Restart does.
            Host.Spoken += (_, text, _) => Said.Add(text);
            Host.Begin();
        }

        public void Key(GameKey key) => Host.Key(key);
        public void Letter(char ch) => Host.Key(GameKey.Letter(ch));
        /// <summary>Changes the saved beast, as hours away would, and starts the game again.</summary>
        public void Restart(string field, double value)
        {
            // Only the first entry of Zveri is edited, which is the beast picked in the
            // constructor. The profile must already hold saved game data.
            var data = JsonNode.Parse(Store.Profile.DataGet("zverinec"))!;
            data["Zveri"]![0]![field] = value;
            Store.Profile.DataSet("zverinec", data.ToJsonString());
            Said.Clear();
            // A new GameHost reloads the edited data as a fresh start.
            Begin();
        }

        public JsonNode Beast => JsonNode.Parse(Store.Profile.DataGet("zverinec"))!["Zveri"]![0]!;
    }

    [Fact]
    public void FirstBeastIsChosenFedAndKeptInTheProfile()
    {
        var play = new Play(40);
        Assert.Contains(play.Said, t => t.Contains("надо выбрать одного из трёх"));
        Assert.Contains(play.Said, t => t.Contains("Теперь его надо кормить"));
        var name = (string)play.Beast["Name"]!;

        // A day later the beast is hungry: the next start greets it by name, and feeding pays 5 coins.
        play.Restart("Sytost", 10);
        Assert.Contains(play.Said, t => t.Contains(name + " встречает тебя"));
        // Feeding raises Sytost from 10 to 40 and takes 5 of the 40 coins, leaving 35.
        play.Letter('к');
        Assert.Contains(play.Said, t => t.Contains("Сытость 40"));
        Assert.Equal(35, play.Store.Profile.Coins);
        Assert.Equal(40, (double)play.Beast["Sytost"]!, 0);
    }

    [Fact]
    public void TreatIsRefusedWithoutCoinsAndCheersEvenAFullBeast()
    {
        var play = new Play(3);
        play.Restart("Mood", 50);
        // With 3 coins the 8-coin treat is refused. At 20 coins it costs 8, leaving 12, and lifts
        // mood from 50 to 60.
        play.Letter('л');
        Assert.Contains(play.Said, t => t.Contains("Лакомство стоит 8 монет, а у тебя 3 монеты"));
        play.Store.Profile.Coins = 20;
        play.Letter('л');
        Assert.Equal(12, play.Store.Profile.Coins);
        Assert.Contains(play.Said, t => t.Contains("съел лакомство") && t.Contains("настроение 60"));
    }

    [Fact]
    public void SleepingBeastIsSavedAsleepAndDoesNotWalkUntilWoken()
    {
        var play = new Play(40);
        play.Letter('с');
        Assert.Contains(play.Said, t => t.Contains("бодр и спать не хочет"));
        play.Restart("Energy", 40);
        play.Letter('с');
        Assert.True((bool)play.Beast["Sleeping"]!);
        // While the beast is asleep, the walk is refused.
        play.Letter('г');
        Assert.Contains(play.Said, t => t.Contains("спит. С — разбудить"));
        play.Letter('с');
        Assert.False((bool)play.Beast["Sleeping"]!);
    }

    [Theory]
    [InlineData(150, 7, 50)]
    [InlineData(99, 6, 99)]
    public void CellIsBoughtOnlyForItsPrice(int coins, int cells, int left)
    {
        var play = new Play(coins);
        // З, 8, 5 buys a cell for 100. 150 leaves 50, while 99 buys nothing.
        play.Letter('з');
        play.Key(GameKey.Of(KeyCode.Num8));
        play.Key(GameKey.Of(KeyCode.Num5));
        Assert.Equal(left, play.Store.Profile.Coins);
        // Cells stores only the count beyond six, so 7 cells is saved as 1.
        Assert.Equal(cells - 6, (int)JsonNode.Parse(play.Store.Profile.DataGet("zverinec"))!["Cells"]!);
        if (cells == 6) Assert.Contains(play.Said, t => t.Contains("Ячейка стоит 100 монет, а у тебя 99 монет"));
    }
}
