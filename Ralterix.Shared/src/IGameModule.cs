namespace Ralterix.Shared;

/// <summary>
/// Игровая библиотека — то, что менеджер открывает через «рефлексию» как плагин (LoadFromAssemblyPath + GetTypes + Activator).
/// Обязательно должна иметь parameterless конструктор, через который создаётся экземпляр.
/// </summary>
public interface IGameModule
{
    /// <summary>
    /// Module identifier. The loader does not check whether it is unique across modules.
    /// </summary>
    string Id { get; }
    GameInfo Info { get; }

    /// <summary>
    /// Called for each new game. The host gives the session its link back to the manager.
    /// </summary>
    IGameSession CreateSession(IGameHost host);

    /// <summary>Выбор перед началом: кто соперник, на сколько очков. По умолчанию пуст.</summary>
    IReadOnlyList<GameOption> Options => [];

    /// <summary>
    /// Что можно делать прямо сейчас, не меняя позиции. По умолчанию пуст —
    /// менеджер кнопку не рисует, и игра как была, так и осталась.
    /// </summary>
    IReadOnlyList<GameAction> Actions => [];
}
