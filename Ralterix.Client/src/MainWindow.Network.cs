/*
 * Runs local-network play in two roles. OpenTable hosts a NetTable here and starts the game with a
 * GameHost once every seat is taken. JoinTable connects as a NetGuest and relays the remote
 * table's speech, sound, status and awards into this window. Seat count, address, port, name and
 * password are kept in the GameSetup and edited through a key-by-key entry that takes over
 * _binding until Enter or Escape. Both roles are handed Post, which queues an action on the
 * Avalonia UI thread. CloseNet disposes whichever one is open.
 */
using Avalonia.Threading;
using Ralterix.Client.Network;
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Игра по сети: открыть стол или подключиться к нему.</summary>
public sealed partial class MainWindow
{
    private NetTable? _table;
    private NetGuest? _guest;
    private IGameModule? _guestModule;

    private static void Post(Action a) => Dispatcher.UIThread.Post(a);

    private void ShowOnline(IGameModule module, GameSetup setup)
    {
        var info = module.Info;
        // A table always has at least two seats, and most never drops below least. With MinPlayers
        // 1 and MaxPlayers 1, both become 2 and the seat-count item is hidden.
        int least = Math.Max(2, info.MinPlayers), most = Math.Max(least, info.MaxPlayers);
        Show(new Menu("Игра по сети: " + info.Title, () =>
        {
            var items = new List<MenuItem> { new(() => "Открыть стол на этом компьютере", () => OpenTable(module, setup, setup.Get("net.seats", least))) };
            if (most > least)
                items.Add(new(() => "Игроков за столом: " + setup.Get("net.seats", least), change: d => setup.Set("net.seats", Math.Clamp(setup.Get("net.seats", least) + d, least, most))));
            items.Add(new(() => "Подключиться к столу", () => JoinTable(module, setup)));
            items.Add(new(() => "Адрес стола: " + setup.TextGet("net.address", "127.0.0.1"), () => Edit("Адрес стола", t => setup.TextSet("net.address", t.Trim()))));
            items.Add(new(() => "Порт стола: " + setup.TextGet("net.port", NetTable.DefaultPort.ToString()), () => Edit("Порт стола", t => setup.TextSet("net.port", t.Trim()))));
            items.Add(new(() => "Ваше имя: " + setup.TextGet("net.name", GuestName), () => Edit("Ваше имя", t => setup.TextSet("net.name", t.Trim()))));
            items.Add(new(() => "Пароль стола: " + (setup.Password.Length > 0 ? setup.Password : "нет"), () => Edit("Пароль стола", t => setup.Password = t)));
            return items;
        }, () => ShowSetup(module, setup), "Открыть стол — партнёр подключится по названному адресу. Подключиться — к столу по адресу и порту. Эскейп — назад."));
    }

    private string GuestName => string.IsNullOrWhiteSpace(_store.Profile.DisplayName) ? "Игрок" : _store.Profile.DisplayName;

    /// <summary>Ввод строки: знаки набираются, Бэкспейс стирает, Энтер — готово, Эскейп — отмена.</summary>
    private void Edit(string title, Action<string> done)
    {
        // The text is built from game keys caught through _binding. The earlier entry field in the
        // accounts screen is not used here.
        var text = "";
        Speak(title + ": наберите и нажмите Энтер. Эскейп — отмена.");
        _binding = k =>
        {
            char? c = k.Code switch
            {
                KeyCode.Char => k.Shift ? char.ToUpperInvariant(k.Ch) : k.Ch,
                >= KeyCode.Num0 and <= KeyCode.Num9 => (char)('0' + (k.Code - KeyCode.Num0)),
                KeyCode.Space => ' ',
                _ => null,
            };
            if (c is { } ch)
            {
                text += ch;
                Speak(ch == ' ' ? "пробел" : ch.ToString());
            }
            else if (k.Code == KeyCode.Backspace && text.Length > 0)
            {
                // Backspace speaks the removed character. On empty text it is ignored.
                Speak("стёрто " + text[^1]);
                text = text[..^1];
            }
            else if (k.Code is KeyCode.Enter or KeyCode.Escape)
            {
                // _binding is released before done runs, so keys go back to the menu even if done
                // throws.
                _binding = null;
                if (k.Code == KeyCode.Enter) done(text);
                _menu.Refresh(); Render();
                Speak(_menu.Items[_menu.Index].Text);
            }
        };
    }

    // ---------- стол ----------

    private void OpenTable(IGameModule module, GameSetup setup, int seats)
    {
        // Any exception from creating the table is spoken. _table is then not assigned, and no
        // handlers are attached.
        try { _table = new NetTable(module, seats, setup.Password, Post); }
        catch (Exception e)
        {
            Speak("Стол не открылся: " + e.Message);
            return;
        }
        // The local copy keeps these handlers tied to this table even after CloseNet sets _table
        // to null.
        var table = _table;
        string where = $"адрес {NetTable.LocalAddress()}, порт {table.Port}";
        table.Joined += (_, name) =>
        {
            // When the last seat fills, a GameHost is attached to the table and the game starts.
            // From then on, a departing player ends the whole game.
            if (table.Full)
            {
                var host = new GameHost(module, setup, _store);
                table.Attach(host);
                table.Left += (_, gone) => { LeaveGame(); Speak($"Из игры вышел игрок {gone}. Игра окончена."); };
                StartGame(module, setup, host);
                return;
            }
            Show(_menu, false);
            Speak($"{name} за столом. Ждём ещё {table.Free}.");
        };
        table.Left += (_, name) =>
        {
            // Once a host is attached, the handler added when the game started deals with
            // departures. This one only covers the waiting phase.
            if (table.Host != null) return;
            Show(_menu, false);
            Speak($"Из-за стола ушёл игрок {name}.");
        };
        Show(new Menu("Стол открыт", () =>
        [
            new(() => $"Стол: {where}; на этом же компьютере — адрес 127.0.0.1" + (setup.Password.Length > 0 ? ", пароль задан" : ""), null),
            new(() => "За столом: " + string.Join(", ", [setup.TextGet("net.name", GuestName), .. table.Guests]) + $". Ждём ещё {table.Free}.", null),
        ], () => { CloseNet(); ShowOnline(module, setup); }, "Партия начнётся, когда все сядут. Эскейп — закрыть стол."));
    }

    // ---------- гость ----------

    private void JoinTable(IGameModule module, GameSetup setup)
    {
        string address = setup.TextGet("net.address", "127.0.0.1");
        // The port must parse as a number from 1 to 65535. For example, "70000" or "abc" is
        // refused before any connection is tried.
        if (!int.TryParse(setup.TextGet("net.port", NetTable.DefaultPort.ToString()), out int port) || port is < 1 or > 65535)
        {
            Speak("Порт — число от 1 до 65535.");
            return;
        }
        Speak($"Подключаемся к {address}, порт {port}.");
        // Only an IOException from Join is spoken here.
        try { _guest = NetGuest.Join(address, port, module.Info.Id, setup.TextGet("net.name", GuestName), setup.Password, _store, Post); }
        catch (IOException e)
        {
            Speak(e.Message);
            return;
        }
        _guestModule = module;
        var guest = _guest;
        guest.Spoken += (text, _) => Speak(text);
        guest.Sounded += line => SoundLine(line);
        guest.StatusChanged += text => _status.Text = text;
        guest.Awarded += CheckAchievements;
        // _leaving makes the next key an answer to the leave question, which GuestKey handles.
        guest.Leaving += () => { _leaving = true; Speak("Выйти из-за стола? Энтер — да, Эскейп — нет."); };
        guest.Closed += text => { LeaveGuest(); Speak(text + " Игра окончена."); };
        _list.IsVisible = false;
        _problems.IsVisible = false;
        _title.Text = $"{guest.Title}: вы за столом";
        Speak($"Вы за столом «{guest.Title}». Ждём начала игры. Эскейп — выйти из-за стола.");
    }

    /// <summary>Клавиша гостя: Эф2 здесь, остальное — на стол; Эскейп, что игре не нужен, стол вернёт вопросом о выходе.</summary>
    private void GuestKey(GameKey key)
    {
        var module = _guestModule!;
        // While the question is pending, Enter leaves the table and any other key cancels. The key
        // is not sent on to the table.
        if (_leaving)
        {
            _leaving = false;
            if (key.Code == KeyCode.Enter) LeaveGuest();
            else Speak("Продолжаем.");
            return;
        }
        switch (key.Code)
        {
            // F2 lists the game's actions only when no action uses F2, including after the
            // player's rebinds. Otherwise it goes to the table like any key.
            case KeyCode.F2 when !KeyMap.Taken(key, module, _store.Profile):
                Speak(string.Join(". ", module.Actions.Select(a => KeyText(module, a))));
                return;
        }
        // A key the player rebound is turned into the action's default key before sending, so the
        // table sees the key the game expects.
        _guest!.Key(KeyMap.Bound(key, module, _store.Profile));
    }

    private void LeaveGuest()
    {
        CloseNet();
        _list.IsVisible = true;
        _status.Text = "";
        ShowGames();
    }

    /// <summary>Закрывает свой стол или уходит из-за чужого.</summary>
    private void CloseNet()
    {
        // Both roles are closed, whichever is open, and a pending leave question is dropped with
        // them.
        _table?.Dispose();
        _table = null;
        _guest?.Dispose();
        _guest = null;
        _leaving = false;
    }
}
