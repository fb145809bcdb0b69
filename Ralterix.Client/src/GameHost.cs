/*
 * Connects a running game session to the client window. The session's speech, sound, status, log,
 * question and exit calls become events the window subscribes to. Awards and saved game data go
 * into the profile held by ClientStore, which is written to disk after each change. Key records
 * the pressing seat in Seat before passing the key on, and AwardPoints later credits that same
 * seat. Seats for which IsRemote returns true get their awards through RemoteAward, and the local
 * profile is left alone.
 */
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>
/// Связь клиента с партией (<see cref="IGameHost"/>): речь, звуки, строка состояния, история,
/// вопросы, награды в профиль и сохранения игры. Окно подписывается на события и показывает их.
/// </summary>
public sealed class GameHost : IGameHost
{
    private readonly ClientStore _store;

    public GameHost(IGameModule module, GameSetup setup, ClientStore store)
    {
        Module = module;
        Setup = setup;
        _store = store;
        // Players starts as a single entry, the local player's name. The public setter lets a
        // caller replace the list.
        Players = [PlayerName];
    }

    public IGameModule Module { get; }
    public GameSetup Setup { get; }
    public IGameSession? Session { get; private set; }
    public PlayerProfile Profile => _store.Profile;
    public AccessibilitySettings Access => _store.Settings;
    public int Coins => Profile.Coins;
    /// <summary>
    /// The profile's display name, or a generic word when it is blank or whitespace, is passed to
    /// Setup.TextGet together with the net.name key.
    /// </summary>
    public string PlayerName => Setup.TextGet("net.name", string.IsNullOrWhiteSpace(Profile.DisplayName) ? "Игрок" : Profile.DisplayName);
    public IReadOnlyList<string> Players { get; set; }
    public int Seat { get; set; }

    /// <summary>Речь: место (−1 — всем), текст, перебить ли прежнее.</summary>
    public event Action<int, string, bool>? Spoken;
    /// <summary>Звук: место (−1 — всем) и строка звука.</summary>
    public event Action<int, string>? Sounded;
    public event Action<string>? StatusChanged;
    public event Action<string>? Logged;
    public event Action<string, Action<bool>>? Asked;
    public event Action? Exited;
    /// <summary>Награда легла в профиль этого компьютера.</summary>
    public event Action? Awarded;
    /// <summary>Награда пришла месту, чей игрок сидит не здесь (игра по сети).</summary>
    public event Action<int, string, int, int, string, int, int, int>? RemoteAward;
    /// <summary>Место, чьи награды и речь уходят по сети; без сети — никто.</summary>
    public Func<int, bool> IsRemote { get; set; } = _ => false;

    /// <summary>Создаёт партию и запускает её.</summary>
    public IGameSession Begin()
    {
        // Keys that arrive before Begin are dropped, because Session is still null and Key
        // forwards through Session?.
        Session = Module.CreateSession(this);
        Session.Start();
        return Session;
    }

    /// <summary>Клавиша от места seat.</summary>
    public void Key(GameKey key, int seat = 0)
    {
        // Seat is set before the key is forwarded. An AwardPoints call the session makes while
        // handling this key therefore goes to the seat that pressed it. Seat keeps this value
        // until the next key.
        Seat = seat;
        Session?.Key(key);
    }

    public void Say(string text, bool interrupt = false) => Spoken?.Invoke(-1, text, interrupt);
    public void SayTo(int seat, string text, bool interrupt = false) => Spoken?.Invoke(seat, text, interrupt);
    /// <summary>
    /// Cues and tones travel as text lines through the one Sounded event. Seat −1 means everyone.
    /// </summary>
    public void Cue(GameCue cue) => Sound(-1, "звук " + cue);
    public void CueTo(int seat, GameCue cue) => Sound(seat, "звук " + cue);
    public void Tone(double frequency, int milliseconds, double pan) =>
        Sound(-1, FormattableString.Invariant($"тон {frequency:0} Гц {milliseconds} мс панорама {pan:0.##}"));

    private void Sound(int seat, string line) => Sounded?.Invoke(seat, line);

    public void Status(string text) => StatusChanged?.Invoke(text);
    public void Log(string text) => Logged?.Invoke(text);

    public void AwardPoints(string gameId, int points, int coins, string reason, int wins = 0, int draws = 0, int losses = 0) =>
        AwardTo(Seat, gameId, points, coins, reason, wins, draws, losses);

    public void AwardTo(int seat, string gameId, int points, int coins, string reason, int wins = 0, int draws = 0, int losses = 0)
    {
        // The remote check comes first, so a remote seat's award never touches this computer's
        // profile and is never saved here.
        if (IsRemote(seat))
        {
            RemoteAward?.Invoke(seat, gameId, points, coins, reason, wins, draws, losses);
            return;
        }
        // The order matters: Award changes the profile and builds the spoken line, Awarded then
        // tells the window, and only then is the store saved.
        SayTo(seat, Award(Profile, gameId, points, coins, reason, wins, draws, losses));
        Awarded?.Invoke();
        _store.Save();
    }

    /// <summary>Кладёт награду в профиль и говорит, что пришло.</summary>
    public static string Award(PlayerProfile p, string gameId, int points, int coins, string reason, int wins, int draws, int losses)
    {
        // XP and coins are clamped at zero. With 10 coins, an award of −25 coins leaves 0, not
        // −15. The per-game points below are not clamped.
        p.Xp = Math.Max(0, p.Xp + points);
        p.Coins = Math.Max(0, p.Coins + coins);
        p.GamePoints[gameId] = p.Points(gameId) + points;
        // The record and play count change only when the result carries at least one win, draw or
        // loss. A plain bonus award therefore does not count as a game played.
        if (wins + draws + losses > 0)
        {
            p.AddRecord(gameId, wins, draws, losses);
            p.AddPlay(gameId);
        }
        p.NoteBest(gameId, points);
        // Negative coins are reported as spending with the positive amount, so coins −3 is spoken
        // as three coins spent.
        if (coins < 0) return $"Потрачено {Numbers.Items(-coins, "монета", "монеты", "монет", feminine: true)}: {reason}.";
        return $"За {reason}: {Numbers.Points(points)} и {Numbers.Items(coins, "монета", "монеты", "монет", feminine: true)}.";
    }

    public void AskContinue(string question, Action<bool> answer) => Asked?.Invoke(question, answer);

    public void Exit() => Exited?.Invoke();

    public string LoadData(string gameId) => Profile.DataGet(gameId);

    public void SaveData(string gameId, string data)
    {
        Profile.DataSet(gameId, data);
        // Each SaveData writes the whole store, including profile and settings, not just this
        // game's data.
        _store.Save();
    }

    public bool TrySaveData(string gameId, string data)
    {
        // Any exception from saving becomes false, so a game can carry on when the disk write
        // fails.
        try { SaveData(gameId, data); return true; }
        catch (Exception) { return false; }
    }
}
