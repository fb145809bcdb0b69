/*
 * Keeps the game's log lines in a GameNotificationHistory and lets the player browse them by
 * keyboard. OpenHistory sets _historyAt to a starting entry. HistoryKey then handles keys while
 * the history is open: it moves, selects, copies or closes, and speaks the resulting line. A key
 * it does not handle closes the history and is reported as unhandled, so it can go to the game.
 */
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Ralterix.Client;

/// <summary>История партии: Таб в игре открывает, стрелки читают, Энтер и Эскейп закрывают.</summary>
public sealed partial class MainWindow
{
    private readonly GameNotificationHistory _history = new();
    /// <summary>Открытая запись истории; −1 — история закрыта.</summary>
    private int _historyAt = -1;

    private void GameLog(string text) => _history.Record(text);

    private void OpenHistory(bool shiftTab)
    {
        // An empty history stays closed at −1, so HistoryLine never indexes an empty list.
        if (_history.Count == 0)
        {
            Speak("История партии пуста.");
            return;
        }
        // The starting entry comes from GameHistoryNavigation and depends on whether Shift+Tab
        // opened the history.
        _historyAt = GameHistoryNavigation.OpeningIndex(_history.Count, shiftTab);
        Speak("История партии. " + HistoryLine());
    }

    private string HistoryLine()
    {
        var entry = _history.Entries[_historyAt];
        return (_history.IsSelected(entry.Id) ? "выбрано: " : "") + entry.Text;
    }

    /// <summary>Клавиша, пока открыта история; false — история закрылась и клавиша уходит игре.</summary>
    private bool HistoryKey(Key raw, KeyModifiers mods)
    {
        int count = _history.Count;
        bool ctrl = mods.HasFlag(KeyModifiers.Control);
        switch (raw)
        {
            case Key.Tab:
                _historyAt = GameHistoryNavigation.MoveByTab(count, _historyAt, mods.HasFlag(KeyModifiers.Shift));
                break;
            case Key.Up or Key.Left:
                // Moves clamp at the ends. Up on the first entry stays at 0, and Down on the last
                // stays at count − 1.
                _historyAt = Math.Max(0, _historyAt - 1);
                break;
            case Key.Down or Key.Right:
                _historyAt = Math.Min(count - 1, _historyAt + 1);
                break;
            case Key.Home:
                _historyAt = 0;
                break;
            case Key.End:
                _historyAt = count - 1;
                break;
            case Key.Space:
                // Space only toggles the current entry and speaks the new selected count. It
                // returns before the line is re-read.
                Speak((_history.ToggleSelection(_history.Entries[_historyAt].Id) ? "Выбрано. " : "Выбор снят. ") + $"Выбрано записей: {_history.SelectedCount}.");
                return true;
            case Key.A when ctrl:
                _history.SelectAll();
                Speak($"Выбраны все записи: {_history.SelectedCount}.");
                return true;
            case Key.C when ctrl:
                // The selected entries are joined one per line, using the system's newline.
                var text = string.Join(Environment.NewLine, _history.SelectedEntries.Select(x => x.Text));
                Clipboard?.SetTextAsync(text);
                Speak($"Скопировано записей: {_history.SelectedEntries.Count}.");
                return true;
            case Key.Enter or Key.Escape:
                _historyAt = -1;
                Speak("История закрыта.");
                return true;
            // A bare Shift or Ctrl press is swallowed. Otherwise, reaching for Shift+Tab, Ctrl+A
            // or Ctrl+C would close the history through the default branch.
            case Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl:
                return true;
            default:
                // Any other key closes the history and returns false, so the caller can pass that
                // key to the game.
                _historyAt = -1;
                return false;
        }
        Speak(HistoryLine());
        return true;
    }
}
