/*
 * Describes the Зверинец game to the host: a fixed identifier, the catalogue card with player
 * limits and spoken rules, the named key actions, and a factory that builds a fresh
 * ZverinecSession for each host. Info and Actions are created once per module instance, while
 * per-game state lives in the session.
 */
namespace Ralterix.Games.Zverinec;

using Ralterix.Shared;

/// <summary>Модуль «Зверинца»: свой зверь живёт в профиле, а на арену зовут до восьми мест.</summary>
public sealed class ZverinecGame : IGameModule
{
    public const string GameId = "zverinec";

    /// <summary>
    /// Returns the same constant that Info.Id uses, so the two identifiers cannot drift apart.
    /// </summary>
    public string Id => GameId;

    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Зверинец",
        Author = "Игротека",
        Summary = "Свой зверь: кормить, гулять, ловить диких, брать башни и биться на арене.",
        MinPlayers = 1, MaxPlayers = 8,
        Genres = ["зверь", "уход", "бои"],
        MinLevel = 1, HasBot = false, HotSeatAllowed = false, Online = true, Unique = true,
        Rules = "Зверинец — игра про своего зверя. В первый раз выбираете одного из трёх, и он живёт в вашем профиле: " +
            "сытость, настроение и энергия тают с часами, даже когда игра закрыта. Зверь не умирает, но голодный слабеет, " +
            "а двое суток без корма — болеет. К — покормить (корм из мешка или за 5 монет), Л — лакомство, И — поиграть " +
            "или выбрать забаву на слух, С — уложить спать или разбудить, Эф6 — состояние. П — книга приёмов, В — мешок, " +
            "З — коллекция зверей, Б — бой, Г — прогулка: три поиска в час бесплатны, дальше по 5 монет; на прогулке " +
            "бывают находки, яйца и дикие звери. В бою цифры 1–4 — приёмы, 5 — предмет, 9 — покебол, Num7 — уйти. " +
            "Т — башни: смотрителя побеждают, своя башня раз в сутки платит и даёт крутить колесо. Д — арена: дуэль и турниры. " +
            "Списки листают Num8 и Num2, выбирают Num5, назад — Num7.",
        Version = "0.1"
    };

    /// <summary>
    /// Letter keys are written in lowercase because GameKey.Ch carries printable keys in lowercase;
    /// only the state action uses a non-character key, F6.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Letter("feed", "Покормить", 'к'),
        GameAction.Letter("treat", "Лакомство", 'л'),
        GameAction.Letter("play", "Поиграть", 'и'),
        GameAction.Letter("sleep", "Спать или проснуться", 'с'),
        GameAction.Letter("arena", "Арена", 'д'),
        GameAction.Letter("walk", "Прогулка", 'г'),
        GameAction.Letter("fight", "Бой", 'б'),
        GameAction.Special("state", "Состояние зверя", KeyCode.F6),
    ];

    /// <summary>
    /// Each call hands the host to a new session, so nothing built here is shared between sessions.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new ZverinecSession(host);
}
