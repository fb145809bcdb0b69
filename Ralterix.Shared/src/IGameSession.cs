namespace Ralterix.Shared;

/// <summary>Одна партия: получает клавиши и время, рисует себя.</summary>
public interface IGameSession : IDisposable
{
    void Start();
    void Key(GameKey key);
    void Tick(double dt);
    void Render(IVisualSurface surface, double time);
    string Status { get; }
    string Help { get; }
}

/// <summary>Партия, которая принимает щелчки по полю.</summary>
public interface IPointerGameSession
{
    /// <returns>true, если щелчок пошёл в дело.</returns>
    bool PointerPressed(double x, double y, double width, double height, bool activate);
}

/// <summary>Партия, в которой ходят по очереди.</summary>
public interface ITurnGame
{
    /// <summary>Чьё место ходит; −1 — никто.</summary>
    int TurnSeat { get; }
}

/// <summary>Партия, которая сохраняется по клавише игрока.</summary>
public interface IGameManualSave
{
    void Save();
}

/// <summary>Партия, которая сама отвечает на Escape, пока HandlesEscape.</summary>
public interface IGameInlineEscape
{
    bool HandlesEscape { get; }
}

/// <summary>Партия, которой передают сохранённые данные гостя.</summary>
public interface IPocketGame
{
    void Pocket(int seat, string data);
}

/// <summary>Модуль, который умеет продолжить сохранённую партию.</summary>
public interface IGameSaveSupport
{
    bool CanResumeSavedGame(GameSetup setup, string savedState);
}
