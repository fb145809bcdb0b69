namespace Ralterix.Shared;

/// <summary>
/// Связь игры с менеджером: речь, звуки, строка состояния, награды и сохранения.
/// Клиент отдаёт её сессии в <see cref="IGameModule.CreateSession"/>.
/// </summary>
public interface IGameHost
{
    /// <summary>Что игрок выбрал перед партией.</summary>
    GameSetup Setup { get; }
    string PlayerName { get; }
    /// <summary>Имена игроков по местам.</summary>
    IReadOnlyList<string> Players { get; }
    /// <summary>Место, чья клавиша сейчас обрабатывается.</summary>
    int Seat { get; }
    /// <summary>Монеты игрока; платят отрицательными монетами в <see cref="AwardPoints"/>.</summary>
    int Coins { get; }
    /// <summary>Настройки игрока: звуки, речь.</summary>
    AccessibilitySettings Access { get; }

    void Say(string text, bool interrupt = false);
    void SayTo(int seat, string text, bool interrupt = false);
    void Cue(GameCue cue);
    void CueTo(int seat, GameCue cue);
    /// <summary>Тон частоты frequency, длительностью milliseconds; pan от −1 (слева) до 1 (справа).</summary>
    void Tone(double frequency, int milliseconds, double pan);
    void Status(string text);
    /// <summary>Строка в историю партии.</summary>
    void Log(string text);

    void AwardPoints(string gameId, int points, int coins, string reason, int wins = 0, int draws = 0, int losses = 0);
    void AwardTo(int seat, string gameId, int points, int coins, string reason, int wins = 0, int draws = 0, int losses = 0);

    /// <summary>Вопрос «да или нет» поверх игры.</summary>
    void AskContinue(string question, Action<bool> answer);
    void Exit();

    /// <summary>Сохранённые данные игры; пусто, если их нет.</summary>
    string LoadData(string gameId);
    void SaveData(string gameId, string data);
    bool TrySaveData(string gameId, string data);
}
