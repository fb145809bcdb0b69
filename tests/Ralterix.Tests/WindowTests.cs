/*
 * Drives the client's main window with keys in one headless Avalonia session started for the
 * class. OnWindow runs each test on that session's dispatcher with a fresh store and window. Tests
 * press keys and check the last spoken line, then reopen the store from its folder to check what
 * was saved. The last tests call achievements and history navigation directly, without a window.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Ralterix.Client;
using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Tests;

/// <summary>The client's window driven by keys in a headless Avalonia session.</summary>
public partial class WindowTests
{
    /// <summary>
    /// The app the headless session builds, with the client's App on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Started once for the class and shared by all its tests.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(WindowTests));

    /// <summary>
    /// Runs the test on the session's UI thread and blocks on the result, so a failed assertion
    /// surfaces in the calling test. Each run gets a fresh store and closes its window afterwards.
    /// </summary>
    private static void OnWindow(Action<MainWindow, ClientStore> test) => Session.Dispatch(() =>
    {
        var store = Games.Store();
        var window = new MainWindow(store, Games.All);
        window.Show();
        test(window, store);
        window.Close();
    }, CancellationToken.None).GetAwaiter().GetResult();

    private static void Press(MainWindow w, params Key[] keys)
    {
        // Each key goes in without modifiers and no physical key.
        foreach (var key in keys) w.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
    }

    [Fact]
    public void F5MakesTheSelectedGameAFavouriteAndMovesItToTheTop()
    {
        OnWindow((w, store) =>
        {
            Press(w, Key.Down, Key.Down);
            // The game's title is the spoken line up to its first comma.
            string title = w.LastSpoken.Split(',')[0];
            Press(w, Key.F5);
            Assert.EndsWith("— в избранном.", w.LastSpoken);
            Press(w, Key.Home);
            Assert.StartsWith(title + ",", w.LastSpoken);
            // A new ClientStore over the same folder shows the favorite was saved, and only one.
            Assert.Single(new ClientStore(store.Folder).Profile.Favorites);
        });
    }

    [Fact]
    public void InAGameF1SpeaksHelpAndEscapeAsksBeforeLeaving()
    {
        OnWindow((w, _) =>
        {
            Press(w, Key.Home);
            Assert.StartsWith("Быки и коровы", w.LastSpoken);
            Press(w, Key.Enter, Key.Enter);
            Press(w, Key.F1);
            Assert.Contains("Быки", w.LastSpoken);
            Press(w, Key.Escape);
            // Escape in a game asks before leaving; a second Escape cancels, and Escape then Enter
            // goes back to the list.
            Assert.Equal("Выйти из игры? Энтер — да, Эскейп — нет.", w.LastSpoken);
            Press(w, Key.Escape);
            Assert.Equal("Продолжаем.", w.LastSpoken);
            Press(w, Key.Escape, Key.Enter);
            Assert.StartsWith("Игры.", w.LastSpoken);
        });
    }

    [Fact]
    public void F2ReachesAGameWithAnF2ActionAndListsTheKeysInOneWithout()
    {
        OnWindow((w, store) =>
        {
            var said = new Dictionary<string, string>();
            foreach (var id in new[] { "zverinec", "tictactoe" })
            {
                store.Profile.Favorites.Clear();
                store.Profile.ToggleFavorite(id);
                // Making the game the only favorite puts it at the top, so this key sequence opens
                // and starts it, then presses F2.
                Press(w, Key.Escape, Key.Home, Key.Enter, Key.Home, Key.Enter, Key.Enter, Key.F2);
                said[id] = w.LastSpoken;
                Press(w, Key.Escape, Key.Enter);
            }
            Assert.Contains("Состояние зверя: F6", said["zverinec"]);
            Assert.StartsWith("Ряд 1: а 1 пусто", said["tictactoe"]);
        });
    }

    [Fact]
    public void SoloIsOfferedAfterTheComputerToAGameForOne()
    {
        var modes = MainWindow.Modes(Games.Module("memory").Info);
        // For a one-player game the computer mode comes first and solo after it.
        Assert.True(modes.IndexOf("solo") > modes.IndexOf("bot"));
        Assert.Equal("bot", modes[0]);
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        OnWindow((w, store) =>
        {
            Press(w, Key.Escape, Key.Down, Key.Down, Key.Enter);
            Assert.StartsWith("Настройки. Звуки: включено", w.LastSpoken);
            // Right turns sounds off, four Downs reach the sort setting, and Right sets it to
            // popularity. Escape saves, and the store is then reread from disk.
            Press(w, Key.Right, Key.Down, Key.Down, Key.Down, Key.Down, Key.Right);
            Assert.Equal("Порядок списка игр: по популярности", w.LastSpoken);
            Press(w, Key.Escape);
            var again = new ClientStore(store.Folder).Settings;
            Assert.False(again.Sounds);
            Assert.Equal(1, again.GamesSort);
        });
    }

    [Fact]
    public void AnAwardEarnsAchievementsOnce()
    {
        var store = Games.Store();
        var host = new GameHost(Games.Module("bulls"), new GameSetup { Mode = "solo" }, store);
        host.AwardPoints("bulls", 3, 5, "победу", wins: 1);
        // Grant returns only newly earned achievements, so a second call is empty.
        Assert.Equal(["first-play", "first-win"], Achievements.Grant(store.Profile, Games.All.Modules).Select(a => a.Id));
        Assert.Empty(Achievements.Grant(store.Profile, Games.All.Modules));
        var veteran = Achievements.All(Games.All.Modules).Single(a => a.Id == "game-veteran:bulls");
        // After one play, 49 games remain for the veteran achievement, counted with the card
        // plural rules.
        Assert.Equal("49 партий", veteran.LeftText(store.Profile, Cards.Plural));
    }

    [Fact]
    public void HistoryOpensAtTheEndMovesByTabAndCopiesSelectionInTimeOrder()
    {
        var history = new GameNotificationHistory();
        var now = DateTimeOffset.Now;
        var late = history.Record("второй ход", now)!;
        // Entries are recorded out of time order, so the check shows selection follows time, not
        // recording order.
        var early = history.Record("первый ход", now.AddSeconds(-5))!;
        history.Record("третий ход", now.AddSeconds(5));
        // With three entries, Tab opens at the last index and Shift+Tab one before it. Tab at the
        // last index stays there.
        Assert.Equal(2, GameHistoryNavigation.OpeningIndex(history.Count, shiftTab: false));
        Assert.Equal(1, GameHistoryNavigation.OpeningIndex(history.Count, shiftTab: true));
        Assert.Equal(2, GameHistoryNavigation.MoveByTab(history.Count, 2, shiftTab: false));
        Assert.Equal(0, GameHistoryNavigation.MoveByTab(history.Count, 1, shiftTab: true));
        Assert.True(history.ToggleSelection(late.Id));
        Assert.True(history.ToggleSelection(early.Id));
        // The later entry is selected first, yet the earlier one comes first in the result.
        Assert.Equal(["первый ход", "второй ход"], history.SelectedEntries.Select(e => e.Text));
    }
}
