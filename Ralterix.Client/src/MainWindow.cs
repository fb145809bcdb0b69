/*
 * Defines the list model, MenuItem and Menu, and the window that shows either a list screen or the
 * game surface. Keys tunnel through OnKey, OnText and OnKeyUp into Dispatch, which gives each key
 * to one consumer in a fixed order: F12, the line editor, key-binding capture, guest session,
 * game, and otherwise the current menu. Show installs a menu, refreshes it and announces it.
 * StartGame attaches host events, begins the session and runs a 33 ms timer until LeaveGame brings
 * back the games list. Speech is written both to an assertive live region and to standard output.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Пункт списка: текст, Энтер, Влево/Вправо.</summary>
internal sealed class MenuItem(Func<string> text, Action? enter = null, Action<int>? change = null)
{
    /// <summary>
    /// Evaluated on every read, so a text always reflects current state.
    /// </summary>
    public string Text => text();
    public Action? Enter { get; } = enter;
    public Action<int>? Change { get; } = change;
}

/// <summary>Экран-список: стрелки водят, Энтер действует, Эскейп — назад.</summary>
internal sealed class Menu(string title, Func<List<MenuItem>> items, Action? back, string hint = "")
{
    public string Title { get; } = title;
    public string Hint { get; } = hint;
    public Action? Back { get; } = back;
    /// <summary>
    /// items() runs once here and again on each Refresh. Show also calls Refresh before rendering.
    /// </summary>
    public List<MenuItem> Items { get; private set; } = items();
    public int Index { get; set; }
    /// <summary>Свои клавиши экрана (Эф5 в списке игр); true — клавиша взята.</summary>
    public Func<Key, bool>? Extra { get; init; }
    public void Refresh()
    {
        Items = items();
        // Keeps Index inside the rebuilt list. For example, Index 5 with Count 3 becomes 2, and
        // Count 0 gives Math.Max(0, -1) = 0, so Index becomes 0.
        Index = Math.Clamp(Index, 0, Math.Max(0, Items.Count - 1));
    }
}

/// <summary>Окно клиента: списки, экран настройки партии и сама партия.</summary>
public sealed partial class MainWindow : Window
{
    private readonly ClientStore _store;
    private readonly PluginLoader.Loaded _loaded;
    private readonly TextBlock _title = new() { FontSize = 24, Margin = new Thickness(16, 12) };
    private readonly ListBox _list = new() { Margin = new Thickness(16, 0) };
    private readonly TextBlock _problems = new() { Margin = new Thickness(16, 0), Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap, Width = 320 };
    private readonly VisualSurface _surface = new() { IsVisible = false, Focusable = true };
    private readonly TextBlock _status = new() { Margin = new Thickness(16, 4), Foreground = Brushes.LightGray };
    private readonly TextBlock _speech = new() { Margin = new Thickness(16, 4, 16, 12), FontSize = 18, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// A 33 ms interval gives about 30 ticks per second while a game runs.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Assigned by ShowGames in the constructor, before any key can arrive.
    /// </summary>
    private Menu _menu = null!;
    private GameHost? _game;
    /// <summary>
    /// A pending yes/no question from the host. GameKeyDown answers it before handling anything
    /// else.
    /// </summary>
    private (string Question, Action<bool> Answer)? _ask;
    private DateTime _lastTick = DateTime.UtcNow;

    public MainWindow() : this(new ClientStore(), PluginLoader.Load(Start.GamesFolder)) { }

    internal MainWindow(ClientStore store, PluginLoader.Loaded loaded)
    {
        _store = store;
        _loaded = loaded;
        Title = "Игротека";
        Width = 1000;
        Height = 720;
        // The list shows the plain strings that Render produces from the item texts.
        _list.ItemTemplate = new FuncDataTemplate<string>((text, _) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        // The assertive live setting makes screen readers announce each change of the speech text
        // straight away.
        AutomationProperties.SetLiveSetting(_speech, AutomationLiveSetting.Assertive);
        AutomationProperties.SetName(_speech, "Речь");
        var center = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        center.Children.Add(_list);
        Grid.SetColumn(_problems, 1);
        center.Children.Add(_problems);
        center.Children.Add(_surface);
        Grid.SetColumnSpan(_surface, 2);
        var root = new DockPanel();
        // DockPanel docks children in the order added: speech is added first at the bottom, so
        // status sits just above it. The last child, center, fills the remaining space.
        DockPanel.SetDock(_title, Dock.Top);
        DockPanel.SetDock(_speech, Dock.Bottom);
        DockPanel.SetDock(_status, Dock.Bottom);
        DockPanel.SetDock(_field, Dock.Top);
        root.Children.Add(_title);
        root.Children.Add(_speech);
        root.Children.Add(_status);
        root.Children.Add(_field);
        root.Children.Add(center);
        Content = root;
        // Tunnel routing lets the window see keys before the focused list or surface does.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnText, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        _timer.Tick += (_, _) => Tick();
        Opened += (_, _) => Focus();
        // Leaving the game on close also closes the network and disposes the session before the
        // final save.
        Closing += (_, _) => { LeaveGame(); _store.Save(); };
        ShowGames();
    }

    // ---------- речь ----------

    /// <summary>Строка речи: в окне (живая область для экранного диктора) и в стандартный вывод.</summary>
    internal void Speak(string text)
    {
        // Blank text is ignored, so the previous line and LastSpoken stay as they were.
        if (string.IsNullOrWhiteSpace(text)) return;
        _speech.Text = text;
        Console.WriteLine(text);
    }

    /// <summary>Последняя сказанная строка.</summary>
    internal string LastSpoken => _speech.Text ?? "";

    private void SoundLine(string line)
    {
        // Sound cues appear only as bracketed console lines, and only while sounds are on.
        if (_store.Settings.Sounds) Console.WriteLine("[" + line + "]");
    }

    // ---------- списки ----------

    private void Show(Menu menu, bool announce = true)
    {
        _menu = menu;
        menu.Refresh();
        _title.Text = menu.Title;
        Render();
        // For example, title "Игры" and a first item give "Игры. <item text>" plus the hint. A
        // title that already ends with a dot gets only a space. An empty list is announced as
        // "Пусто."
        if (announce)
            Speak(menu.Title + (menu.Title.EndsWith('.') ? " " : ". ") + (menu.Items.Count > 0 ? menu.Items[menu.Index].Text : "Пусто.") + (menu.Hint.Length > 0 ? " " + menu.Hint : ""));
    }

    private void Render()
    {
        _list.ItemsSource = _menu.Items.Select(i => i.Text).ToList();
        _list.SelectedIndex = _menu.Index;
        // Guards the empty list, where Index 0 is not less than Count 0.
        if (_menu.Index < _menu.Items.Count) _list.ScrollIntoView(_menu.Index);
    }

    private void MenuKey(Key key)
    {
        var m = _menu;
        int count = m.Items.Count;
        switch (key)
        {
            // Moving past an end leaves Index unchanged and plays the edge cue. For example, Up at
            // 0 stays at 0. With an empty list these cases do not match, and the key goes to
            // Extra.
            case Key.Up or Key.Down or Key.Home or Key.End when count > 0:
                int was = m.Index;
                m.Index = key switch { Key.Up => Math.Max(0, m.Index - 1), Key.Down => Math.Min(count - 1, m.Index + 1), Key.Home => 0, _ => count - 1 };
                if (m.Index == was) SoundLine("звук край списка");
                Render();
                Speak(m.Items[m.Index].Text);
                break;
            // Right passes +1 and Left passes -1. Refresh then rebuilds the texts so the new value
            // is spoken.
            case Key.Left or Key.Right when count > 0 && m.Items[m.Index].Change is { } change:
                change(key == Key.Right ? 1 : -1);
                m.Refresh();
                Render();
                Speak(m.Items[m.Index].Text);
                break;
            case Key.Enter when count > 0 && m.Items[m.Index].Enter is { } enter:
                enter();
                break;
            case Key.Escape when m.Back is { } back:
                back();
                break;
            default:
                // Keys no case took, including arrows on an empty list, go to the screen's own
                // handler.
                m.Extra?.Invoke(key);
                break;
        }
    }

    // ---------- список игр ----------

    private List<IGameModule> Games() =>
        GameOrder.Arrange(_loaded.Modules.Where(m => _store.Settings.GamesFilter != 1 || _store.Profile.IsFavorite(m.Info.Id)),
            _store.Settings.GamesSort, _store.Profile, _store.Settings.FavoritesFirst);

    internal string GameLine(IGameModule m) =>
        $"{m.Info.Title}, {m.Info.PlayersMark}{(_store.Profile.IsFavorite(m.Info.Id) ? ", в избранном" : "")}. {m.Info.Summary}";

    /// <summary>Названия отбора списка игр по номеру в настройках.</summary>
    internal static readonly string[] Filters = ["все игры", "только избранные"];

    private void ShowGames()
    {
        _problems.Text = string.Join("\n", _loaded.Problems);
        _problems.IsVisible = _loaded.Problems.Count > 0;
        Show(new Menu("Игры", () => Games().Select(m => new MenuItem(() => GameLine(m), () => ShowSetup(m))).ToList(),
            ShowMainMenu, _loaded.Problems.Count > 0 ? "Не загрузились: " + string.Join("; ", _loaded.Problems) : "")
        {
            // F5 toggles the selected game as a favourite. The list is re-arranged afterwards
            // because order and filtering depend on favourites. If the game has left the list, for
            // example under the favourites filter, IndexOf returns -1 and the cursor goes to 0.
            Extra = key =>
            {
                if (key != Key.F5 || _menu.Items.Count == 0) return false;
                // Works only because the menu items were built from the same Games() order.
                var game = Games()[_menu.Index];
                bool on = _store.Profile.ToggleFavorite(game.Info.Id);
                _store.Save();
                Speak(game.Info.Title + (on ? " — в избранном." : " — убрана из избранного."));
                _menu.Refresh();
                _menu.Index = Math.Max(0, Games().IndexOf(game));
                Render();
                return true;
            },
        });
    }

    // ---------- главное меню ----------

    private void ShowMainMenu()
    {
        // Escape from the main menu returns to the games list.
        Show(new Menu("Главное меню", () =>
        [
            new(() => "Игры", ShowGames),
            new(() => "Профиль", ShowProfile),
            new(() => "Настройки", ShowSettings),
            new(() => "Вход и игры по сети", ShowSignIn),
            new(() => "Выход", Close),
        ], ShowGames));
    }

    // ---------- настройка партии ----------

    /// <summary>Режимы, которые разрешает игра.</summary>
    internal static List<string> Modes(GameInfo info)
    {
        // The order here picks the default mode, which is the first entry. For example, a game
        // with a bot that also plays online gets ["bot", "online"] and starts in bot mode.
        var modes = new List<string>();
        if (info.HasBot) modes.Add("bot");
        if (info.HotSeatAllowed) modes.Add("hotseat");
        if (info.MinPlayers <= 1) modes.Add("solo");
        if (info.Online) modes.Add("online");
        return modes;
    }

    private void ShowSetup(IGameModule module, GameSetup? kept = null)
    {
        var info = module.Info;
        var modes = Modes(info);
        // A kept setup keeps the player's choices when returning from the keys screen. A new one
        // starts with every option at its default.
        var setup = kept ?? new GameSetup { Mode = modes.Count > 0 ? modes[0] : "solo" };
        if (kept is null) foreach (var o in module.Options) setup.Set(o.Key, o.Default);
        string gameId = info.Id;
        Show(new Menu(info.Title, () =>
        {
            var items = new List<MenuItem>
            {
                new(() => "Начать игру", () => StartGame(module, setup)),
                new(() => "Режим: " + setup.ModeName, change: modes.Count > 1 ? d => setup.Mode = modes[(modes.IndexOf(setup.Mode) + d + modes.Count) % modes.Count] : null),
            };
            // The difficulty item exists only for a non-solo bot setup. Because items are rebuilt
            // on each refresh, changing mode adds or removes it. The level stays within 1..3.
            if (setup.WithBot && info.HasBot && !setup.IsSolo)
                items.Add(new(() => "Сложность: " + GameSetup.BotLevelName(setup.BotLevel), change: d => setup.BotLevel = Math.Clamp(setup.BotLevel + d, 1, 3)));
            foreach (var o in module.Options)
                items.Add(new(() => o.Title + ": " + OptionValue(o, setup.Get(o.Key, o.Default)), change: d => setup.Set(o.Key, NextOption(o, setup.Get(o.Key, o.Default), d))));
            // Shown only when the module supports saves and accepts the stored data for this
            // setup. Enter toggles the flag, re-shows the menu quietly and speaks the item. Left
            // and Right also toggle it.
            if (module is IGameSaveSupport save && save.CanResumeSavedGame(setup, _store.Profile.DataGet(gameId)))
                items.Add(new(() => "Продолжить сохранённую партию: " + (setup.ResumeSavedGame ? "да" : "нет"), () => { setup.ResumeSavedGame = !setup.ResumeSavedGame; Show(_menu, false); Speak(_menu.Items[_menu.Index].Text); }, _ => setup.ResumeSavedGame = !setup.ResumeSavedGame));
            if (module.Actions.Count > 0)
                items.Add(new(() => "Горячие клавиши", () => ShowKeys(module, setup)));
            // Rules are read only; the item has no Enter action.
            items.Add(new(() => "Правила: " + info.Rules, null));
            return items;
        }, ShowGames, "Вверх и вниз — пункты, влево и вправо — значение, Энтер — начать, Эскейп — назад."));
    }

    /// <summary>
    /// Numeric options map the stored value through NumberAt. Others use it as an index into the
    /// value list.
    /// </summary>
    internal static string OptionValue(GameOption o, int value) =>
        o.Numeric ? o.NumberAt(value).ToString() : o.ValueAt(value);

    /// <summary>
    /// Neither kind wraps. For example, with numeric Step 5, Min 0 and Max 20, Right at 20 tries 25
    /// and stays at 20. A list option is clamped to 0..Length-1, and an empty list gives 0.
    /// </summary>
    internal static int NextOption(GameOption o, int value, int d) =>
        o.Numeric ? Math.Clamp(value + d * o.Step, o.Min, o.Max) : Math.Clamp(value + d, 0, Math.Max(0, o.Values.Length - 1));

    // ---------- горячие клавиши ----------

    private Action<GameKey>? _binding;

    /// <summary>
    /// Shows the player's own binding, marked "(своя)", or the action's default when there is none.
    /// </summary>
    private string KeyText(IGameModule module, GameAction a)
    {
        var own = _store.Profile.Binding(module.Info.Id, a.Id);
        return $"{a.Title}: {(own ?? a.Default.ToString())}" + (own != null ? " (своя)" : "") + (a.Note.Length > 0 ? ". " + a.Note : "");
    }

    private void ShowKeys(IGameModule module, GameSetup setup)
    {
        Show(new Menu("Горячие клавиши", () =>
        {
            var items = module.Actions.Select(a => new MenuItem(() => KeyText(module, a), () =>
            {
                Speak("Нажмите новую клавишу для действия «" + a.Title + "». Эскейп — отмена.");
                // Dispatch gives the next key after the editor check to this callback. It clears
                // itself first so it runs once. Escape cancels, so Escape can never be bound.
                _binding = k =>
                {
                    _binding = null;
                    if (k.Code == KeyCode.Escape) { Speak("Отменено."); return; }
                    _store.Profile.Bind(module.Info.Id, a.Id, KeyMap.Name(k));
                    _store.Save();
                    _menu.Refresh(); Render();
                    Speak(KeyText(module, a));
                };
            }, _ =>
            {
                _store.Profile.Unbind(module.Info.Id, a.Id);
                _store.Save();
            })).ToList();
            items.Add(new(() => "Вернуть все клавиши по умолчанию", () =>
            {
                _store.Profile.UnbindAll(module.Info.Id);
                _store.Save();
                _menu.Refresh(); Render();
                Speak("Все клавиши игры — по умолчанию.");
            }));
            return items;
        }, () => ShowSetup(module, setup), "Энтер и клавиша — назначить; влево или вправо — вернуть клавишу по умолчанию."));
    }

    // ---------- партия ----------

    private void StartGame(IGameModule module, GameSetup setup, GameHost? host = null)
    {
        // Online play without a host goes to the online screen first. A host passed in starts the
        // game directly.
        if (setup.IsOnline && host is null)
        {
            ShowOnline(module, setup);
            return;
        }
        host ??= new GameHost(module, setup, _store);
        // Handlers are attached before Begin, so events raised while starting are already heard.
        Attach(host);
        _list.IsVisible = false;
        _problems.IsVisible = false;
        _surface.IsVisible = true;
        _title.Text = module.Info.Title;
        _surface.ResetTime();
        _history.Clear();
        // -1 means the history view is closed. Dispatch checks _historyAt >= 0 before giving keys
        // to HistoryKey.
        _historyAt = -1;
        try
        {
            // If starting throws, the message is spoken and the window goes straight back to the
            // games list.
            _surface.Session = _table?.Begin(host) ?? host.Begin();
        }
        catch (Exception e)
        {
            Speak($"Игра не запустилась: {e.Message}");
            LeaveGame();
            return;
        }
        // Resetting the clock keeps the first tick from counting time spent before the start.
        _lastTick = DateTime.UtcNow;
        _timer.Start();
        _surface.Focus();
    }

    private void Attach(GameHost host)
    {
        _game = host;
        // Lines for remote seats are not spoken here. Local lines are spoken and, if the setting
        // allows, recorded in history.
        host.Spoken += (seat, text, _) =>
        {
            if (host.IsRemote(seat)) return;
            Speak(text);
            if (_store.Settings.RecordGameNotifications) _history.Record(text);
        };
        host.Awarded += CheckAchievements;
        host.Sounded += (seat, line) => { if (!host.IsRemote(seat)) SoundLine(line); };
        host.StatusChanged += text => _status.Text = text;
        host.Logged += text => GameLog(text);
        host.Asked += (q, a) => { _ask = (q, a); Speak(q + " Энтер — да, Эскейп — нет."); };
        // Posted to the UI dispatcher so LeaveGame runs on the UI thread wherever Exited is
        // raised.
        host.Exited += () => Dispatcher.UIThread.Post(LeaveGame);
    }


    private void LeaveGame()
    {
        // Runs before the null check, so it happens even when no game is attached.
        CloseNet();
        if (_game is null) return;
        _timer.Stop();
        var session = _game.Session;
        _game = null;
        _ask = null;
        _surface.Session = null;
        // The session is detached before disposal, and any exception from Dispose is swallowed so
        // the list is always restored.
        try { session?.Dispose(); } catch (Exception) { }
        _surface.IsVisible = false;
        _list.IsVisible = true;
        _status.Text = "";
        _store.Save();
        ShowGames();
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        // The step is capped at 0.25 s. For example, after a 2-second stall the surface advances
        // only 0.25 s.
        double dt = Math.Min(0.25, (now - _lastTick).TotalSeconds);
        _lastTick = now;
        _surface.Advance(dt);
    }

    /// <summary>Клавиша в партии: вопрос, свои клавиши клиента, иначе — игре.</summary>
    private void GameKeyDown(GameKey key)
    {
        // Precondition: a game is attached. Dispatch calls this only when _game != null.
        var game = _game!;
        if (_ask is { } ask)
        {
            // While a question is pending, only Enter (yes) and Escape (no) answer it. Any other
            // key repeats the question.
            if (key.Code is KeyCode.Enter or KeyCode.Escape)
            {
                _ask = null;
                ask.Answer(key.Code == KeyCode.Enter);
            }
            else Speak(ask.Question + " Энтер — да, Эскейп — нет.");
            return;
        }
        // Confirmation to leave: Enter leaves, and any other key cancels and continues the game.
        if (_leaving)
        {
            _leaving = false;
            if (key.Code == KeyCode.Enter) LeaveGame();
            else Speak("Продолжаем.");
            return;
        }
        game.Seat = 0;
        switch (key.Code)
        {
            case KeyCode.F1:
                Speak(game.Session?.Help ?? "");
                return;
            // F2 lists the key bindings only when KeyMap.Taken reports F2 as free. Otherwise it
            // falls through and is sent to the game.
            case KeyCode.F2 when !KeyMap.Taken(key, game.Module, _store.Profile):
                Speak(string.Join(". ", game.Module.Actions.Select(a => KeyText(game.Module, a))));
                return;
            // Escape asks whether to leave unless the session says it handles Escape itself.
            case KeyCode.Escape when game.Session is not IGameInlineEscape { HandlesEscape: true }:
                _leaving = true;
                Speak("Выйти из игры? Энтер — да, Эскейп — нет.");
                return;
        }
        // Shift+Tab always opens history. Plain Tab opens it only when KeyMap.Taken reports Tab as
        // free.
        if (key.Code == KeyCode.Tab && (key.Shift || !KeyMap.Taken(key, game.Module, _store.Profile)))
        {
            OpenHistory(key.Shift);
            return;
        }
        // The key is mapped through the player's bindings before the game receives it.
        game.Key(KeyMap.Bound(key, game.Module, _store.Profile));
    }

    private bool _leaving;


    // ---------- клавиатура ----------

    /// <summary>Печатная клавиша ждёт набранного знака раскладки (TextInput), а если его нет — отпускания.</summary>
    private (GameKey? Key, Key Raw, KeyModifiers Mods)? _typing;

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // While _fieldDone is set, every key except F12 goes to FieldKey.
        if (_fieldDone != null && e.Key != Key.F12) { FieldKey(e); return; }
        var key = KeyMap.Translate(e.Key, e.KeyModifiers, e.KeySymbol);
        // Printable keys are held back so that the layout's actual character, from TextInput, can
        // be used.
        if (key is { Code: KeyCode.Char } || key is null && e.Key == Key.None)
        {
            _typing = (key, e.Key, e.KeyModifiers);
            return;
        }
        // Untranslated keys stay unhandled and continue to the focused control.
        e.Handled = key != null;
        Dispatch(key, e.Key, e.KeyModifiers, e.KeySymbol);
    }

    private void OnText(object? sender, TextInputEventArgs e)
    {
        // Does nothing while the field is active, or for text that is not exactly one non-control
        // character.
        if (_fieldDone != null || e.Text is not { Length: 1 } text || char.IsControl(text[0])) return;
        var (_, raw, mods) = _typing ?? (null, Key.None, KeyModifiers.None);
        _typing = null;
        e.Handled = true;
        // _typing was cleared above, so OnKeyUp will not send the same key a second time.
        Dispatch(GameKey.Letter(text[0], mods.HasFlag(KeyModifiers.Shift)), raw, mods, text);
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // Sends the held-back key only when no TextInput consumed it and it had a translation.
        if (_typing is not { Key: { } key } typing) return;
        _typing = null;
        Dispatch(key, typing.Raw, typing.Mods, e.KeySymbol);
    }

    private void Dispatch(GameKey? key, Key raw, KeyModifiers mods, string? typed)
    {
        // F12 is checked before every other mode, so it always switches accessibility mode on.
        if (key is { Code: KeyCode.F12 })
        {
            _store.Settings.AccessibilityMode = true;
            Speak("Речь включена.");
            return;
        }
        if (_edit != null)
        {
            EditKey(raw, key, typed);
            return;
        }
        if (_binding is { } bind)
        {
            if (key is { } k) bind(k);
            return;
        }
        if (_guest != null)
        {
            if (key is { } g) GuestKey(g);
            return;
        }
        if (_game != null)
        {
            // An open history view gets the raw key first. If it does not take the key, the game
            // gets it.
            if (_historyAt >= 0 && HistoryKey(raw, mods)) return;
            if (key is { } k) GameKeyDown(k);
            return;
        }
        // Menus work with the raw Avalonia key, not the translated game key.
        MenuKey(raw);
    }
}
