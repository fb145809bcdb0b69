using System.Reflection;
using Avalonia.Headless;
using Avalonia.Input;
using Ralterix.Client;

namespace Ralterix.Tests;

public partial class WindowTests
{
    [Fact]
    public void HistoryClosesForANewGameTabReachesSolitaireSetupSurvivesKeysAndF12WorksInAField()
    {
        OnWindow((w, store) =>
        {
            void Open(string id)
            {
                store.Profile.Favorites.Clear();
                store.Profile.ToggleFavorite(id);
                Press(w, Key.Escape, Key.Home, Key.Enter, Key.Home, Key.Enter);
            }
            // A history left open when the game ends (as when a guest leaves the table) is closed in the next game.
            Open("bulls");
            Press(w, Key.Enter, Key.Tab);
            Assert.StartsWith("История партии.", w.LastSpoken);
            typeof(MainWindow).GetMethod("LeaveGame", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(w, null);
            Open("bulls");
            Press(w, Key.Enter, Key.Enter);
            Assert.NotEqual("История закрыта.", w.LastSpoken);
            Press(w, Key.Escape, Key.Enter);

            // Solitaire lists Tab: Tab goes to the game, Shift+Tab opens the history.
            Open("solitaire");
            Press(w, Key.Enter, Key.Tab);
            Assert.StartsWith("Колода и сброс.", w.LastSpoken);
            w.KeyPress(Key.Tab, RawInputModifiers.Shift, PhysicalKey.None, null);
            Assert.StartsWith("История партии.", w.LastSpoken);
            Press(w, Key.Escape, Key.Escape, Key.Enter);

            // Back from the hot keys keeps the mode chosen.
            Open("tictactoe");
            Press(w, Key.Down, Key.Right);
            Assert.Equal("Режим: вдвоём за одним компьютером", w.LastSpoken);
            Press(w, Key.End, Key.Up, Key.Enter, Key.Escape, Key.Down);
            Assert.Equal("Режим: вдвоём за одним компьютером", w.LastSpoken);

            // F12 speaks while the sign-in name is being typed.
            Press(w, Key.Escape, Key.Escape, Key.Down, Key.Down, Key.Down, Key.Enter, Key.Enter);
            Assert.StartsWith("Имя: введите", w.LastSpoken);
            store.Settings.AccessibilityMode = false;
            Press(w, Key.F12);
            Assert.Equal("Речь включена.", w.LastSpoken);
            Assert.True(store.Settings.AccessibilityMode);
        });
    }
}
