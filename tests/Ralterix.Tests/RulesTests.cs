/*
 * Rule checks for single games played through GameHost. The Table helper builds a setup from
 * option pairs and collects spoken lines. It keeps the last Asked callback and reaches private
 * fields, methods and nested types by reflection, so a test can put a session into an exact state
 * before one key or tick. Canvas records fills and texts so drawing can be checked by order.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Ralterix.Client;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>Slips mended in the rules of the games from Backgammon to Loto, played through the client's host.</summary>
public class RulesTests
{
    /// <summary>A game on the client's host, with what it said and its private state at hand.</summary>
    private sealed class Table
    {
        public readonly GameHost Host;
        public readonly List<string> Said = [];
        /// <summary>
        /// Holds the callback from the latest Asked event; a test calls it with true or false to
        /// answer the game's question.
        /// </summary>
        public Action<bool>? Answer;

        /// <summary>
        /// Each option pair is set on the setup by key before the host is built, so the game starts
        /// with those choices.
        /// </summary>
        public Table(string id, string mode = "bot", params (string Key, int Value)[] options)
        {
            var setup = new GameSetup { Mode = mode };
            foreach (var (key, value) in options) setup.Set(key, value);
            Host = new GameHost(Games.Module(id), setup, Games.Store());
            Host.Spoken += (_, text, _) => Said.Add(text);
            Host.Asked += (_, answer) => Answer = answer;
        }

        public IGameSession Session => Host.Session!;
        public string All => string.Join("\n", Said);
        public Table Begin() { Host.Begin(); return this; }
        public void Key(KeyCode code, int seat = 0) => Host.Key(GameKey.Of(code), seat);
        public void Letter(char c, int seat = 0) => Host.Key(GameKey.Letter(c), seat);
        /// <summary>
        /// Reads an instance field, public or not, from the session or from the object given. A
        /// wrong name throws, because the field lookup is forced non-null.
        /// </summary>
        public T Get<T>(string name, object? on = null) => (T)Field(on ?? Session, name).GetValue(on ?? Session)!;
        public void Set(string name, object value, object? on = null) => Field(on ?? Session, name).SetValue(on ?? Session, value);
        /// <summary>
        /// Invokes a private parameterless instance method on the session, so a test can drive bot
        /// turns or endings directly.
        /// </summary>
        public void Call(string name) => Session.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Session, null);
        /// <summary>
        /// Creates an instance of the session's nested type by name with its parameterless
        /// constructor.
        /// </summary>
        public object New(string nested) => Activator.CreateInstance(Session.GetType().GetNestedType(nested, BindingFlags.NonPublic | BindingFlags.Public)!)!;

        private static FieldInfo Field(object on, string name) =>
            on.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
    }

    /// <summary>Records the fills of the squares and the texts a game draws.</summary>
    internal sealed class Canvas : IVisualSurface
    {
        /// <summary>
        /// One entry per Rect call in drawing order, which lets a test pick a square by its index.
        /// </summary>
        public readonly List<uint> Fills = [];
        public readonly List<string> Texts = [];
        public double Width => 800;
        public double Height => 600;
        public void Clear(uint argb) { }
        public void Rect(double x, double y, double w, double h, uint fill, uint stroke = 0, double thickness = 1) => Fills.Add(fill);
        public void Line(double x1, double y1, double x2, double y2, uint color, double thickness = 1) { }
        public void Circle(double cx, double cy, double r, uint fill, uint stroke = 0, double thickness = 1) { }
        public void Text(double x, double y, string text, uint color, double size = 14, bool center = false, bool bold = false) => Texts.Add(text);
        public void Picture(string name, double x, double y, double w, double h, bool cover = false) { }
    }

    [Fact]
    public void BackgammonComputerWinIsAnnouncedAndCountedAsALoss()
    {
        // The array's 27 slots hold signed counts; negative counts are black's. _turn -1 gives the
        // move to the computer, and BotTurn is invoked directly.
        var t = new Table("backgammon").Begin();
        var p = new sbyte[27];
        p[13] = 15;          // white far from home
        p[1] = -1;           // black's last checker, borne off by any die
        p[26] = -14;
        t.Set("_p", p);
        t.Set("_turn", -1);
        t.Call("BotTurn");
        Assert.Contains("Марс! Компьютер выиграл.", t.All);
        Assert.DoesNotContain("Вы выиграли", t.All);
        // The player's record is wins, draws, losses, so the computer's win must count as one
        // loss.
        Assert.Equal([0, 0, 1], t.Host.Profile.Record["backgammon"]);
    }

    [Theory]
    [InlineData(0, "С пункта 1 ходить нечем")]
    [InlineData(1, "Пункт 1, ваших 14. Можно:")]
    public void BackgammonHeadOptionDecidesWhetherASecondCheckerLeavesTheHead(int head, string second)
    {
        var t = new Table("backgammon", "bot", ("head", head)).Begin();
        t.Key(KeyCode.Enter);
        // The first digit after "кости: " in the status is taken as the die value.
        var die = int.Parse(Regex.Match(t.Session.Status, @"кости: (\d)").Groups[1].Value);
        t.Key(KeyCode.Enter);
        // Moves the cursor that many points right and back to the head before the last Enter,
        // whose line depends on the head option.
        for (var i = 0; i < die; i++) t.Key(KeyCode.Right);
        t.Key(KeyCode.Enter);
        for (var i = 0; i < die; i++) t.Key(KeyCode.Left);
        t.Key(KeyCode.Enter);
        Assert.StartsWith(second, t.Said[^1]);
    }

    [Fact]
    public void BastionHardModeTakesTenIncomeDownToEight()
    {
        // Income option 2 with hard mode on is expected to give eight coins per wave.
        var t = new Table("bastion", "solo", ("income", 2), ("hard", 1)).Begin();
        Assert.Contains("доход " + Numbers.Items(8, "монета", "монеты", "монет") + " за волну", t.All);
    }

    [Theory]
    [InlineData(true, "Вы пропускаете ход — сработала мина.")]
    [InlineData(false, "Компьютер пропускает ход — сработала мина. Ваш ход.")]
    public void BattleshipMineSkipAgainstTheComputerLeavesTheTurnWithThePlayer(bool playerOnMine, string said)
    {
        var t = new Table("battleship", "bot", ("rule", 1)).Begin();
        // Either marks a mine in cell 0 of the board at index 1, or sets the computer's skip flag.
        // In both cases _p must stay 0 after Enter.
        if (playerOnMine) t.Get<bool[]>("Mine", t.Get<Array>("_boards").GetValue(1))[0] = true;
        else t.Get<bool[]>("_skip")[1] = true;
        t.Key(KeyCode.Enter);
        Assert.Contains(said, t.Said[^1]);
        Assert.Equal(0, t.Get<int>("_p"));
    }

    [Theory]
    [InlineData(0, 6, false)]
    [InlineData(1, 6, true)]
    [InlineData(1, 7, false)]
    public void BlackjackDealerDrawsOnlyBelowTheChosenLimit(int option, int second, bool draws)
    {
        // The dealer's hand is set to 10 with 6 (16) or 7 (17). Option 0 stands on 16, and option
        // 1 draws on 16 but not on 17.
        var t = new Table("blackjack", "bot", ("dealer", option)).Begin();
        var dealer = t.Get<List<PlayingCard>>("_dealer");
        dealer.Clear();
        dealer.AddRange([new PlayingCard(10, 0), new PlayingCard(second, 1)]);
        t.Key(KeyCode.Space);
        Assert.Equal(draws, t.All.Contains("Дилер берёт"));
    }

    [Fact]
    public void BullsSpaceDeclinesTheNewNumberAndOtherwiseClearsThePlace()
    {
        var t = new Table("bulls", "solo").Begin();
        // 'n' offers a new number and Space declines it. Later, Space on a filled place clears
        // that place instead.
        t.Letter('n');
        t.Key(KeyCode.Space);
        Assert.Equal("Хорошо, число прежнее.", t.Said[^1]);
        t.Key(KeyCode.Enter);
        Assert.StartsWith("В попытке не хватает цифр", t.Said[^1]);
        t.Letter('1');
        t.Key(KeyCode.Left);
        t.Key(KeyCode.Space);
        Assert.EndsWith("разряд стёрт.", t.Said[^1]);
        t.Letter('н');
        // 'н' followed by 'n' starts a new number, announced by the opening line.
        t.Letter('n');
        Assert.StartsWith("Быки и коровы. Загадал число", t.Said[^1]);
    }

    [Fact]
    public void ChessDrawsA1DarkAndH1Light()
    {
        var t = new Table("chess").Begin();
        var canvas = new Canvas();
        t.Session.Render(canvas, 0);
        // Index 56 is the first square of the eighth drawn row and 63 the last. The test expects
        // a1 dark and h1 light there.
        Assert.Equal(0xFF6F5844u, canvas.Fills[56]);
        Assert.Equal(0xFFE6DCC6u, canvas.Fills[63]);
    }

    [Fact]
    public void CornersSpeaksFromThePlayersSideWhileTheComputerMoves()
    {
        // With first set to 1 the computer moves at once. Its moves must still be described from
        // the player's side.
        var t = new Table("corners", "bot", ("first", 1)).Begin();
        Assert.Contains("шашка соперника. Это угол напротив", t.All);
        Assert.DoesNotContain("ваша шашка", t.All);
        Assert.DoesNotContain("Это ваш угол", t.All);
    }

    [Fact]
    public void BeastHuntRestartNamesThePlaceInItsOnForm()
    {
        var t = new Table("beasthunt", "solo").Begin();
        // With supplies at zero, Enter brings a question; answering yes restarts the hunt.
        t.Set("_supplies", 0);
        t.Key(KeyCode.Enter);
        t.Answer!(true);
        Assert.EndsWith("На «Опушке» — Энтер ищет зверя.", t.Said[^1]);
    }

    [Fact]
    public void NurseryAdultPetAtTheEndIsAWin()
    {
        var t = new Table("nursery", "solo").Begin();
        // Sets the pet to stage 2 on the last day, so 's' ends the game and one win is recorded.
        t.Set("_stage", 2);
        t.Set("_day", t.Get<int>("_days") - 1);
        t.Letter('s');
        Assert.Contains("вырос до взрослого — славный питомец!", t.All);
        Assert.Equal([1, 0, 0], t.Host.Profile.Record["nursery"]);
    }

    [Fact]
    public void DicePokerHotSeatPlaysBothSeatsAndANewMatchStartsFromRoundOne()
    {
        // Rounds option 1 gives three rounds, as the status expects. Each pass plays both seats'
        // throws and answers yes, so the third pass leaves a new match at round one.
        var t = new Table("dicepoker", "hotseat", ("rounds", 1)).Begin();
        for (var round = 0; round < 3; round++)
        {
            t.Key(KeyCode.Enter);
            t.Letter('s');
            t.Key(KeyCode.Enter);
            t.Letter('s');
            t.Answer!(true);
        }
        Assert.Contains("Первый игрок бросает", t.All);
        Assert.Contains("Второй игрок, ваш бросок", t.All);
        Assert.Contains("Второй игрок бросает", t.All);
        Assert.Contains("Партия окончена", t.All);
        Assert.StartsWith("Покер на костях. Раунд 1 из 3, бросок Первый игрок. Фишки: 0 — 0.", t.Session.Status);
    }

    [Fact]
    public void DicePokerComputerHoldsOneDiePerValueOfARun()
    {
        // With "first" on the computer the player sits at seat 1 and the computer throws at once.
        var t = new Table("dicepoker", "bot", ("first", 1)).Begin();
        // Dice 1,2,2,3,4 are copied into the computer's row, all held, with one roll spent. The
        // tick must keep one die of each value: [1,2,3,4] with the second 2 released.
        int[] dice = [1, 2, 2, 3, 4];
        dice.CopyTo(t.Get<int[][]>("_dice")[0], 0);
        Array.Fill(t.Get<bool[][]>("_held")[0], true);
        t.Get<int[]>("_rolls")[0] = 1;
        t.Session.Tick(1);
        var held = t.Get<bool[][]>("_held")[0];
        Assert.Equal([1, 2, 3, 4], dice.Where((_, i) => held[i]));
    }

    [Fact]
    public void GnompusyRestartKeepsTheChosenLivesAndPick()
    {
        // After Finish, answering yes restarts the game. F4 must still report the lives and pick
        // set by the options.
        var t = new Table("gnompusy", "bot", ("lives", 1), ("pick", 2)).Begin();
        t.Call("Finish");
        t.Answer!(true);
        t.Key(KeyCode.F4);
        Assert.Contains("Ваш гном: пять жизней, кирка двадцать", t.Said[^1]);
    }

    [Fact]
    public void GnompusyMobDuelRollsTheMobsStrength()
    {
        var t = new Table("gnompusy").Begin();
        var mob = t.New("Mob");
        t.Set("Lives", 2, mob);
        t.Set("Name", "Крот", mob);
        var clash = t.New("Clash");
        t.Set("Mob", mob, clash);
        t.Set("_clash", clash);
        // Queued forced rolls fix the duel's outcome; the expected line gives the mob three and
        // the gnome five.
        t.Get<List<int>>("Forced").AddRange([6, 3, 5]);
        t.Set("_mobThinking", true);
        t.Session.Tick(1);
        Assert.Contains("Дуэль: Крот — три, Ваш гном — пять. Крот проигрывает дуэль", t.All);
    }

    [Fact]
    public void GnompusyComputerTeleportsAwayFromANearRival()
    {
        var t = new Table("gnompusy").Begin();
        var bot = t.Get<System.Collections.IList>("_gnomes")[1]!;
        t.Set("Sapphires", 1, bot);
        t.Set("Row", 2, bot);
        t.Set("_turn", 1);
        // A bot timer at zero lets one tick run the computer's turn. With a sapphire and a rival
        // two rows away, it must teleport.
        t.Set("_botAt", 0.0);
        t.Session.Tick(1);
        Assert.Contains("Компьютер исчезает и появляется", t.All);
    }

    [Fact]
    public void GnompusyHintAndAimKeepToTheRightSeat()
    {
        var t = new Table("gnompusy", "online");
        t.Host.Players = ["Аня", "Боря"];
        t.Begin();
        // F5 in an online game must not answer for nobody.
        t.Key(KeyCode.F5);
        Assert.DoesNotContain("Никто", t.All);
        t.Set("Sapphires", 1, t.Get<System.Collections.IList>("_gnomes")[0]!);
        t.Letter('t');
        // Seat 1 presses Enter out of turn and is told to wait, with the name of the seat on turn.
        t.Key(KeyCode.Enter, 1);
        Assert.Equal("Сейчас ходит Аня — дождитесь своего хода.", t.Said[^1]);
    }

    [Fact]
    public void LotoSaysBankTotalsPastOneThousand()
    {
        var t = new Table("loto", "bot", ("mode", 1)).Begin();
        // The pot is set straight to 1234, and the status must spell it in words.
        t.Set("_pot", 1234);
        Assert.Contains("В банке тысяча двести тридцать четыре фишки", t.Session.Status);
    }
}
