/*
 * Drives the sign-in screen and the public tic-tac-toe lobby. Name, password and server address
 * are typed into a text box shown in _field and handed back through _fieldDone. SignIn builds a
 * new AccountSession for the chosen server and keeps it in _account only when the server answers
 * OK. The lobby menu then lists matches with free seats and offers create, join, refresh and
 * sign-out. Every server call goes through Call, which speaks connection errors and yields null.
 * Other failing statuses are spoken through Failure, and a 401 from a lobby action drops the
 * session and returns to sign-in.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Ralterix.Client.Accounts;
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Вход и публичные партии.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// One HttpClient is shared by every session this window creates. When the 15-second timeout
    /// runs out, the call throws TaskCanceledException, which Call turns into spoken text.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ContentControl _field = new() { IsVisible = false, Margin = new Thickness(16, 0, 16, 8) };
    private Action<string>? _fieldDone;
    private AccountSession? _account;
    /// <summary>
    /// Name and password are kept between visits to the sign-in menu. The password is cleared again
    /// after a successful sign-in.
    /// </summary>
    private string _userName = "";
    private string _password = "";
    private List<MatchLobbySummary> _lobbies = [];

    private void ShowSignIn()
    {
        // A session with a user id is already signed in, so the form is skipped.
        if (_account?.UserId != null) { ShowLobby(); return; }
        Show(new Menu("Вход", () =>
        [
            new(() => "Имя: " + (_userName.Length > 0 ? _userName : "не введено"), () => Edit("Имя", new TextBox { Text = _userName }, t => _userName = t.Trim())),
            new(() => "Пароль: " + (_password.Length > 0 ? "введён" : "не введён"), () => Edit("Пароль", new PasswordTextBox { PasswordChar = '•' }, t => _password = t)),
            new(() => "Сервер: " + _store.Settings.ServerAddress, () => Edit("Сервер", new TextBox { Text = _store.Settings.ServerAddress }, t =>
            {
                // The address is trimmed and saved at once. The next SignIn reads it from the
                // settings.
                _store.Settings.ServerAddress = t.Trim();
                _store.Save();
            })),
            new(() => "Войти", () => SignIn()),
        ], ShowMainMenu, "Энтер на поле — ввести, ещё раз Энтер — готово, Эскейп — отмена."));
        // A refresh token kept from an earlier run signs back in without the form.
        if (new FileRefreshTokenStore(_store.Folder).RefreshToken != null) SignIn(true);
    }

    // ---------- поле ввода ----------

    private void Edit(string name, TextBox box, Action<string> done)
    {
        // The box stays in _field until FieldKey sees Enter or Escape. _fieldDone holds the
        // callback that gets the text.
        _field.Content = box;
        _field.IsVisible = true;
        _fieldDone = done;
        // The box takes focus once it stands in the window, after layout.
        Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Loaded);
        Speak(name + ": введите и нажмите Энтер. Эскейп — отмена.");
    }

    /// <summary>Клавиши поля ввода: Энтер — готово, Эскейп — отмена, остальные — самому полю.</summary>
    private void FieldKey(KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        e.Handled = true;
        // Edit only ever places a TextBox or a PasswordTextBox here, so the cast holds. Text is
        // null on an untouched box, hence the empty-string fallback.
        string text = ((TextBox)_field.Content!).Text ?? "";
        var done = _fieldDone!;
        // The field state is cleared before done runs, so the window is back in menu mode whatever
        // done does.
        _fieldDone = null;
        _field.IsVisible = false;
        _field.Content = null;
        // Focus returns to the window so the next keys reach menu handling and not the removed
        // box.
        Focus();
        // Only Enter applies the text. Escape discards it and leaves the old value.
        if (e.Key == Key.Enter) done(text);
        _menu.Refresh();
        Render();
        Speak((e.Key == Key.Escape ? "Отменено. " : "") + _menu.Items[_menu.Index].Text);
    }

    // ---------- сервер ----------

    private async void SignIn(bool stored = false)
    {
        // A stored-token resume needs no name or password, so this check is skipped for it.
        if (!stored && (_userName.Length == 0 || _password.Length == 0)) { Speak("Введите имя и пароль."); return; }
        if (!Uri.TryCreate(_store.Settings.ServerAddress, UriKind.Absolute, out var server)) { Speak("Неверный адрес сервера."); return; }
        // Each attempt gets its own session and token store. _account is replaced only on success,
        // so a failed attempt leaves any earlier state as it was.
        var account = new AccountSession(new AccountApiClient(Http, server), new FileRefreshTokenStore(_store.Folder));
        Speak("Вход…");
        // A null result means Call has already spoken the connection error.
        var result = await Call(() => stored ? account.ResumeAsync() : account.LoginAsync(_userName, _password));
        if (result is null) return;
        if (result.StatusCode != HttpStatusCode.OK)
        {
            // A 401 means a wrong name or password only for a form login. For a resume, 401 falls
            // to Failure, which says the sign-in has expired.
            Speak(result.StatusCode == HttpStatusCode.Unauthorized && !stored ? "Вход не выполнен: неверное имя или пароль." : Failure(result.StatusCode));
            return;
        }
        _account = account;
        _password = "";
        ShowLobby("Вы вошли как " + account.UserId + ".");
    }

    /// <summary>Вызов сервера; null, если связи нет (это сказано вслух).</summary>
    private async Task<AccountApiResult<T>?> Call<T>(Func<Task<AccountApiResult<T>>> call)
    {
        // Only HTTP errors, timeouts and cancellations, and bad JSON are turned into speech. Any
        // other exception goes on to the caller.
        try { return await call(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Speak("Нет связи с сервером " + _store.Settings.ServerAddress + ": " + e.Message);
            return null;
        }
    }

    private static string Failure(HttpStatusCode code) => code switch
    {
        HttpStatusCode.Unauthorized => "Вход истёк, войдите снова.",
        HttpStatusCode.NotFound => "Партия не найдена.",
        HttpStatusCode.Conflict => "Свободных мест нет, или вы уже в этой партии.",
        HttpStatusCode.ServiceUnavailable => "Сервер недоступен, попробуйте позже.",
        _ => $"Сервер отказал: код {(int)code}.",
    };

    /// <summary>Ошибка вслух; после отказа во входе — снова экран входа.</summary>
    private void Failed(HttpStatusCode code)
    {
        // On 401 the session is dropped before ShowSignIn runs. ShowSignIn therefore shows the
        // form instead of jumping back to the lobby.
        if (code == HttpStatusCode.Unauthorized) { _account = null; ShowSignIn(); }
        Speak(Failure(code));
    }

    // ---------- публичные партии ----------

    private async void ShowLobby(string said = "")
    {
        var result = await Call(() => _account!.GetPublicMatchLobbiesAsync("tictactoe"));
        if (result is null) return;
        if (result.StatusCode != HttpStatusCode.OK) { Failed(result.StatusCode); return; }
        // A null list counts as empty. Matches whose occupied seats have reached capacity are left
        // out, so every listed match can be joined.
        _lobbies = (result.Value ?? []).Where(l => l.OccupiedSeats < l.Capacity).ToList();
        Show(new Menu($"Крестики-нолики по сети: открытых партий {_lobbies.Count}", () =>
        [
            new(() => "Создать партию", ShowCreate),
            new(() => "Обновить список", () => ShowLobby()),
            .. _lobbies.Select((l, i) => new MenuItem(() => $"Партия {i + 1}: занято мест {l.OccupiedSeats} из {l.Capacity}, создана в {l.CreatedAt.ToLocalTime():HH:mm}. Энтер — присоединиться.", () => Join(l))),
            new(() => "Выйти из учётной записи", () =>
            {
                _account?.SignOut();
                _account = null;
                ShowMainMenu();
                Speak("Вы вышли из учётной записи.");
            }),
        ], ShowMainMenu), said.Length == 0);
        // A message passed in is spoken before the menu title. With no message, said is empty and
        // this line is skipped.
        if (said.Length > 0) Speak(said + " " + _menu.Title + ".");
    }

    private void ShowCreate()
    {
        // These locals are captured by the menu's lambdas. They live as long as that menu and
        // start again at 3, no and no each time ShowCreate opens.
        int size = 3;
        bool misere = false, blocked = false;
        void Flip(Action flip)
        {
            flip();
            _menu.Refresh();
            Render();
            Speak(_menu.Items[_menu.Index].Text);
        }
        Show(new Menu("Новая партия", () =>
        [
            new(() => "Размер поля: " + size, change: d => size = Math.Clamp(size + d, 3, 5)),
            new(() => "Поддавки: " + (misere ? "да" : "нет"), () => Flip(() => misere = !misere), _ => misere = !misere),
            new(() => "Закрытый центр: " + (blocked ? "да" : "нет"), () => Flip(() => blocked = !blocked), _ => blocked = !blocked),
            new(() => "Создать", () => Create(new CreatePublicMatchRequest { BoardSize = size, Misere = misere, BlockedCenter = blocked })),
        ], () => ShowLobby(), "Влево и вправо — значение, Энтер на «Создать» — создать, Эскейп — назад."));
    }

    private async void Create(CreatePublicMatchRequest request)
    {
        var result = await Call(() => _account!.CreatePublicTicTacToeMatchAsync(request));
        if (result is null) return;
        // Both Created and OK count as success. The seat is spoken counting from one, so seat 0 is
        // spoken as place 1.
        if (result is { StatusCode: HttpStatusCode.Created or HttpStatusCode.OK, Value: { } match })
            ShowLobby($"Партия создана, ваше место — {match.Seat + 1}. Ждём соперника.");
        else Failed(result.StatusCode);
    }

    private async void Join(MatchLobbySummary lobby)
    {
        var result = await Call(() => _account!.JoinPublicMatchAsync(lobby.MatchId));
        if (result is null) return;
        // The extra phrase is added only when the join reply's status is "started". Otherwise the
        // player waits in the lobby.
        if (result is { StatusCode: HttpStatusCode.OK, Value: { } joined })
            ShowLobby($"Вы в партии, ваше место — {joined.Seat + 1}" + (joined.Status == "started" ? ", партия началась." : "."));
        else Failed(result.StatusCode);
    }
}
