/*
 * Describes the memory game to the shared host: a fixed identity, catalogue metadata, two rule
 * texts, one board-size option and a set of key-bound actions. The host reads these properties to
 * list and configure the game, then calls CreateSession to start a game. Every property is
 * get-only and set once, so one module instance can serve any number of sessions. The game itself
 * is played by Session, which receives the host.
 */
using System.Collections.Generic;
using Ralterix.Shared;

namespace Ralterix.Games.Memory;

/// <summary>
/// «Меморина» — игра на память: закрытые карточки нужно открывать попарно. Каждое имя лежит на поле ровно
/// дважды. За ход открывают две карточки. Если они совпали, карточки остаются у того, кто их открыл, и он ходит
/// ещё раз. Если не совпали, они закрываются, и ход переходит дальше. Побеждает тот, кто собрал больше пар.
///
/// Карточки — не картинки, а имена: кот, лиса, сова, барсук и другие. Так их можно держать в памяти на слух.
/// </summary>
public sealed class MemoryGame : IGameModule
{
    /// <summary>
    /// Kept as a const so both Id and Info.Id come from one value and cannot drift apart; other
    /// code can also use it where a compile-time constant is needed.
    /// </summary>
    public const string GameId = "memory";

    /// <summary>
    /// Returns the same string as Info.Id, so looking the game up by either property gives the same
    /// result.
    /// </summary>
    public string Id => GameId;

    /// <summary>
    /// Built once when the module is created. MinPlayers 1 and MaxPlayers 2 cover the modes the
    /// summary lists: solo, against the bot, hot seat and online. Rules and RulesForSighted point
    /// at the two constants below.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Меморина",
        Author = "Студия Берёзка",
        Summary = "Игра на память: открывайте закрытые карточки и находите пары. Одиночная партия, против компьютера, вдвоём за одним компьютером или по сети.",
        MinPlayers = 1,
        MaxPlayers = 2,
        Genres = new[] { "память", "логика", "классика" },
        HasBot = true,
        HotSeatAllowed = true,
        Rules = RulesText,
        RulesForSighted = RulesForSightedText,
        Version = "1.0",
        Online = true,
    };

    /// <summary>
    /// A single-paragraph version meant to be read aloud, with keys spelled as spoken words. As the
    /// text puts it, eight pairs found in ten attempts means two extra attempts and scores sixteen;
    /// the same pairs in eleven attempts score eight.
    /// </summary>
    public const string RulesText =
        "Меморина. На поле разложены закрытые карточки, и каждая картинка лежит ровно два раза. Карточки " +
        "называются настоящими именами — кот, лиса, сова, барсук, — чтобы их можно было держать в памяти на слух. " +
        "За попытку открывают две карточки. Открыли первую — слышите, кто на ней. Открыли вторую: имя то же — пара " +
        "нашлась, обе карточки остаются открытыми тому, кто их нашёл, и он открывает ещё раз; имя другое — не пара, " +
        "обе карточки закрываются и ход переходит другому. Цель — открыть все пары. Вдвоём и по сети побеждает тот, " +
        "кто собрал больше пар, а поровну — ничья. В одиночной партии играют до последней пары, а очки считаются по " +
        "попыткам: очко за каждую пару и вдвое больше, если на всю партию ушло не больше двух лишних попыток. Против " +
        "компьютера он запоминает открытые карточки не хуже и не лучше человека: на «легко» часто забывает, на " +
        "«трудно» помнит почти всё. Поле открытое: что открыл один, слышат все, — по сети это честно, как за общим " +
        "столом. Стрелки выбирают карточку, Энтер или пробел открывают её. Эф2 — прочитать поле, Эф3 — собранные " +
        "пары, Эф4 — счёт, Эф5 — подсказка, Эф7 — последнее событие. Эф1 — эта справка, буква Н — новая партия, " +
        "Эскейп — выход.";

    /// <summary>
    /// The same rules split into titled sections by blank lines for on-screen reading. It adds
    /// details the spoken text leaves out: Shift with an arrow wraps across the edge, and an open
    /// or collected card cannot be flipped again.
    /// </summary>
    public const string RulesForSightedText =
        "МЕМОРИНА\n\n" +
        "Что это\n" +
        "Игра на память. На поле лежат закрытые карточки, каждая картинка — ровно два раза. Карточки названы " +
        "настоящими именами (кот, лиса, сова, барсук), потому что играть в неё будут на слух: имя карточки должно " +
        "звучать, а не показываться.\n\n" +
        "Ход\n" +
        "За попытку открывают две карточки. Первая говорит, кто на ней; вторая ищет ей пару. Совпали имена — пара " +
        "найдена: обе карточки остаются открытыми тому, кто их нашёл, и он открывает ещё раз. Не совпали — обе " +
        "карточки закрываются, а ход переходит другому. Карточку, которая уже открыта или собрана, второй раз не " +
        "открыть.\n\n" +
        "Как выиграть\n" +
        "Цель — открыть все пары. Вдвоём и по сети побеждает тот, у кого пар больше; поровну — ничья. В одиночной " +
        "партии играют до последней пары, а результат считается по попыткам: очко за пару и вдвое больше, если на всю " +
        "партию ушло не больше двух лишних попыток.\n\n" +
        "Против компьютера\n" +
        "Компьютер запоминает открытые карточки: на «легко» он часто их забывает и ходит наугад, на «обычно» помнит " +
        "большую часть, на «трудно» — почти всё и ошибается редко.\n\n" +
        "По сети\n" +
        "Поле открытое: что открыл один игрок, слышат все — как за общим столом. Ход чужого игрока партия не " +
        "пропустит: ждёт того, чей ход.\n\n" +
        "Управление\n" +
        "Стрелки влево-вправо и вверх-вниз — выбор карточки, шифт со стрелкой переходит через край, Энтер или пробел — " +
        "открыть карточку. Эф2 — поле, Эф3 — собранные пары, Эф4 — счёт, Эф5 — подсказка, Эф7 — последнее событие, " +
        "Эф1 — справка. Буква Н — новая партия, Эскейп — выход.";

    /// <summary>
    /// Holds a single option, so the setup screen asks only about board size.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            // The values at indexes 0 to 3 give 6, 8, 12 and 18 pairs, and Default 1 selects eight
            // pairs. Eighteen pairs is exactly the length of Deck.Names. Deal reads Names[0]
            // through Names[pairs - 1], so any pair count above 18 would throw.
            Key = "size",
            Title = "Сколько карточек на поле",
            Values = new[] { "три на четыре — шесть пар", "четыре на четыре — восемь пар", "четыре на шесть — двенадцать пар", "шесть на шесть — восемнадцать пар" },
            Default = 1,
            Note = "Чем больше поле, тем длиннее партия и тем больше надо помнить. На четырёх на четыре — восемь пар, это середина: партия идёт минут пять и прощает две-три ошибки.",
        },
    ];

    /// <summary>
    /// Only flip, board, pairs and score carry help text; hint, last and new have empty
    /// descriptions. Every action except new is bound to a special key; new uses the letter n.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("flip", "Открыть карточку", KeyCode.Enter, "Открывает выбранную карточку. Первая карточка в попытке говорит, кто на ней; вторая — ищет ей пару."),
        GameAction.Special("board", "Прочитать поле", KeyCode.F2, "Что открыто сейчас, сколько пар собрано и какие карточки ещё закрыты."),
        GameAction.Special("pairs", "Собранные пары", KeyCode.F3, "Перечисляет уже собранные пары: кто на карточке и где она лежала."),
        GameAction.Special("score", "Счёт", KeyCode.F4, "Сколько пар у каждого, сколько попыток сделано и чей ход."),
        GameAction.Special("hint", "Подсказка", KeyCode.F5, ""),
        GameAction.Special("last", "Последнее событие", KeyCode.F7, ""),
        GameAction.Letter("new", "Новая партия", 'n', ""),
    ];

    /// <summary>
    /// Each call returns a new Session tied to the given host, so game state lives in the session
    /// and not in this module.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);
}
