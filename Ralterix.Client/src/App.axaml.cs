/*
 * Starts the Avalonia desktop app with a main window and keeps a capped, selectable log of game
 * notification text. The history holds trimmed entries in arrival order and discards the oldest
 * once it passes 500. Discarded entries also lose their selection, so selected ids always match
 * stored entries. A static helper turns an entry count and a Tab or Shift+Tab press into a clamped
 * list index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Ralterix.Client;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Only the classic desktop lifetime gets a window here; other lifetimes start without
            // one.
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}

internal sealed record GameNotification(Guid Id, DateTimeOffset RecordedAt, string Text);

internal sealed class GameNotificationHistory
{
    private readonly List<GameNotification> _entries = new();
    private readonly HashSet<Guid> _selected = new();

    public const int Capacity = 500;
    public IReadOnlyList<GameNotification> Entries => _entries;
    public int Count => _entries.Count;
    public int SelectedCount => _selected.Count;

    public GameNotification? Record(string text, DateTimeOffset? recordedAt = null)
    {
        // Blank or whitespace-only text is not stored, and the caller gets null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var entry = new GameNotification(
            Guid.NewGuid(),
            recordedAt ?? DateTimeOffset.Now,
            text.Trim());
        _entries.Add(entry);
        // For example, the 501st Record call removes entry 0 and its selection, keeping
        // SelectedCount consistent with Entries.
        while (_entries.Count > Capacity)
        {
            var removed = _entries[0];
            _entries.RemoveAt(0);
            _selected.Remove(removed.Id);
        }

        return entry;
    }

    public bool IsSelected(Guid id) => _selected.Contains(id);

    public bool ToggleSelection(Guid id)
    {
        // Unknown ids are never selected; the result is true only when the entry has just become
        // selected.
        if (_entries.FindIndex(entry => entry.Id == id) < 0) return false;
        if (_selected.Remove(id)) return false;
        _selected.Add(id);
        return true;
    }

    public void SelectAll()
    {
        foreach (var entry in _entries) _selected.Add(entry.Id);
    }

    /// <summary>
    /// Sorting by RecordedAt can differ from insertion order when callers pass their own
    /// timestamps.
    /// </summary>
    public IReadOnlyList<GameNotification> SelectedEntries =>
        _entries.Where(entry => _selected.Contains(entry.Id))
            .OrderBy(entry => entry.RecordedAt)
            .ToArray();

    public void ClearSelection() => _selected.Clear();

    public void Clear()
    {
        _entries.Clear();
        _selected.Clear();
    }
}

internal static class GameHistoryNavigation
{
    /// <summary>
    /// With 5 entries, Tab opens at 4 and Shift+Tab at 3; with 1 entry, Shift+Tab clamps to 0.
    /// </summary>
    public static int OpeningIndex(int entryCount, bool shiftTab) =>
        entryCount <= 0 ? 0 : Math.Max(0, entryCount - 1 - (shiftTab ? 1 : 0));

    public static int MoveByTab(int entryCount, int currentIndex, bool shiftTab)
    {
        if (entryCount <= 0) return 0;

        // The stale index is clamped first, and movement stops at either end without wrapping.
        // With 3 entries at index 2, Tab stays at 2.
        var clampedIndex = Math.Clamp(currentIndex, 0, entryCount - 1);
        return Math.Clamp(clampedIndex + (shiftTab ? -1 : 1), 0, entryCount - 1);
    }
}
