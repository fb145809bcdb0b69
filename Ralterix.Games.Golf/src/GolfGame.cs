/*
 * Runs a card golf game for two to six seats. GolfGame exposes the module id, setup options, key
 * bindings and info card, and it creates one Session per game; that session holds all table state.
 * Start reads the setup, sizes the arrays and calls NewRound. NewRound deals from a shuffled
 * double deck and enters the turn cycle: BeginTurn, then the Draw, Place and Flip stage keys, then
 * EndTurn. A bot seat plays its whole turn through BotTurn inside that same chain. When a seat
 * opens its last card, every other seat gets one more turn, and then ScoreRound reveals all
 * fields, zeroes matching lines, applies the finisher's penalty, adds to the totals and either
 * deals again or calls Finish. Speech, cues and status go through the host and are routed per seat
 * online so hidden cards reach only their owner, Tick drives the turn and match clocks, and Ru
 * builds the Russian number and noun phrases used in every message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralterix.Shared;

namespace Ralterix.Games.Golf;

/// <summary>
/// Карточный гольф: перед каждым поле закрытых карт, две колоды с джокерами и общая
/// стопка сброса. Свой ход — взять карту и заменить ею карту своего поля: новая ложится
/// открыто, а снятая уходит в сброс, и её видят все. Так игрок не только добирает свои
/// карты, но и рассказывает соперникам, какие были у него.
/// Открыл все свои карты — у остальных по последнему ходу, после чего очки считают.
/// Туз — одно очко, от двойки до дамы — по номиналу, король — ноль, джокер — минус три.
/// Если ряд, столбец или диагональ собраны из карт одного достоинства, все карты этой линии
/// стоят ноль. Кто открыл все карты, отвечает за это: если его очки в раунде не меньше, чем у
/// кого-то из остальных, он получает удвоение или лишние десять — что больше. Партия идёт до
/// предела очков, побеждает меньшая сумма.
/// </summary>
public sealed class GolfGame : IGameModule
{
    /// <summary>
    /// GameId is both the module Id and the game key passed with the awards in Finish.
    /// </summary>
    public const string GameId = "golf";
    public string Id => GameId;
    public GameInfo Info => InfoCard;

    /// <summary>
    /// Ace and joker use ranks above king (14 and 15), so Value must map them explicitly; every
    /// other rank scores its own number.
    /// </summary>
    const int Joker = 15, Ace = 14, King = 13;
    /// <summary>
    /// Match rewards: the winner gets WinPoints and WinCoins, every other rewarded seat gets
    /// LossPoints and LossCoins.
    /// </summary>
    const int WinPoints = 12, LossPoints = 2, WinCoins = 15, LossCoins = 2;

    public IGameSession CreateSession(IGameHost host) => new Session(host);

    // Очки карты в конце раунда.
    public static int Value(PlayingCard c) => c.Rank == Joker ? -3 : c.Rank == Ace ? 1 : c.Rank == King ? 0 : c.Rank;

    /// <summary>
    /// Only the joker needs its own spoken name; any other card uses PlayingCard's own text.
    /// </summary>
    public static string CardName(PlayingCard c) => c.Rank == Joker ? "джокер" : c.ToString();

    /// <summary>
    /// Genitive plural for phrases like "row of ..." in ZeroedLines; the joker again needs its own
    /// word.
    /// </summary>
    public static string RankMany(int rank) => rank == Joker ? "джокеров" : Cards.RankPlural(rank);

    /// <summary>Две колоды и два джокера.</summary>
    public static List<PlayingCard> FullDeck()
    {
        // Two calls to Cards.Deck give the two decks, then two jokers are appended, one with suit
        // 0 and one with suit 1.
        var deck = Cards.Deck(2);
        deck.AddRange(Cards.Deck(2));
        deck.Add(new PlayingCard(Joker, 0));
        deck.Add(new PlayingCard(Joker, 1));
        return deck;
    }

    // Размер поля — настройка партии, игрок выбирает до её начала.
    public IReadOnlyList<GameOption> Options { get; } = new[]
    {
        new GameOption
        {
            // Option keys are read back by Session.Start through setup.Get; the field option is an
            // index 0..2 that Start maps to grid sides 2, 3 and 4.
            Key = "field",
            Title = "Размер поля",
            Values = new[] { "два на два", "три на три", "четыре на четыре" },
            Default = 1,
            Note = "Поле закрытых карт перед каждым игроком: четыре карты, девять или шестнадцать. Чем больше поле, тем длиннее раунд и тем больше очков он приносит: на поле три на три раунд приносит около пятидесяти очков, а партия до сотни набирается за пару раундов.",
        },
        new GameOption
        {
            Key = "limit",
            Title = "До скольки очков",
            Values = new[] { "пятьдесят", "сто", "сто пятьдесят", "двести" },
            Default = 100,
            Numeric = true, Min = 20, Max = 1000, Step = 10,
            Note = "Партия кончается, как только кто-то набрал столько очков в сумме. Обычно играют до пятидесяти, ста, ста пятидесяти или двухсот очков, но можно вписать любое число от двадцати до тысячи: стрелки меняют его на десять, а Энтер открывает окно, где число вписывают руками. Меньше предел — короче партия и злее игра: штраф за неудачное окончание раунда весит больше.",
        },
        new GameOption
        {
            Key = "players",
            Title = "Сколько играют",
            Values = new[] { "вдвоём", "втроём", "вчетвером", "впятером", "вшестером" },
            Default = 0,
            Note = "Свободные места занимают компьютеры: живых игроков за одним компьютером может быть и двое. По сети мест столько, сколько людей за столом, а эта настройка не при чём.",
        },
        new GameOption
        {
            Key = "turnTime",
            Title = "Время на ход, секунд",
            Values = new[] { "без ограничения", "тридцать", "шестьдесят", "сто двадцать" },
            Default = 0,
            Numeric = true, Min = 0, Max = 600, Step = 10,
            Note = "Сколько секунд даётся каждому человеку на один ход. По истечении времени ход пропускается. Ноль — без ограничения. Стрелки меняют время на десять секунд, Энтер позволяет вписать число от нуля до шестисот.",
        },
        new GameOption
        {
            Key = "matchTime",
            Title = "Время матча, минут",
            Values = new[] { "без ограничения", "пять", "десять", "пятнадцать", "тридцать" },
            Default = 0,
            Numeric = true, Min = 0, Max = 180, Step = 5,
            Note = "Общая длительность всей партии. Когда время истечёт, текущий раунд завершится, его очки прибавятся к счёту, и победитель определится по итоговому счёту. Ноль — без ограничения.",
        },
    };

    /// <summary>
    /// These entries describe the bindings for the host; Session.Key itself dispatches on key codes
    /// and characters, not on these ids.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } = new[]
    {
        GameAction.Special("draw", "Взять карту из колоды", KeyCode.Space, "Берёт верхнюю карту колоды. Дальше стрелки выбирают карту поля, а Энтер кладёт на неё взятую."),
        GameAction.Letter("discard", "Стопка сброса", 'd', "Читает верхнюю карту сброса. С Шифтом — берёт её себе: тогда карту обязательно надо положить на поле."),
        GameAction.Letter("own", "Своё поле", 'v', "Открывает ваше поле для навигации стрелками. С Шифтом открывает поле следующего соперника. Home и End переходят к первой и последней клетке, Эскейп возвращает к ходу."),
        GameAction.Letter("dump", "Сбросить взятую карту", 'x', "Сбрасывает карту, взятую из колоды, и просит перевернуть одну закрытую карту поля. Взятую из сброса так сбросить нельзя."),
        GameAction.Letter("score", "Счёт", 's', "Читает счёт партии: сколько очков у каждого набрано в сумме."),
        GameAction.Letter("turn", "Чей ход", 't', "Напоминает, чей сейчас ход и какой это раунд."),
        GameAction.Special("pile", "Сброс", KeyCode.F2, "Повторяет верхнюю карту стопки сброса и считает, сколько карт в ней лежит."),
        GameAction.Special("field", "Моё поле", KeyCode.F3, "Ещё раз читает ваше поле целиком."),
        GameAction.Special("others", "Поля других", KeyCode.F4, "Читает открытые карты других игроков."),
        GameAction.Special("total", "Счёт партии", KeyCode.F5, "Читает счёт партии и то, до скольки очков она идёт."),
        GameAction.Special("hint", "Подсказка", KeyCode.F7, "Советует, что делать на этом шаге хода."),
    };

    /// <summary>
    /// Info returns this same static instance for every module object.
    /// </summary>
    public static readonly GameInfo InfoCard = new()
    {
        Id = GolfGame.GameId,
        Title = "Гольф",
        Author = "Игротека",
        Summary = "Карточный гольф: перед каждым поле закрытых карт, две колоды с джокерами и общая стопка сброса. Меняйте свои карты на меньшие, собирайте ряды из одинаковых карт и открывайте поле: кто в сумме наберёт меньше очков, тот и выиграл.",
        MinPlayers = 2,
        MaxPlayers = 6,
        Genres = new[] { "карты" },
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Version = "0.1",
        Rules =
            "Гольф — игра на самое малое число очков, как в спорте. " +
            "Играют двумя колодами, в каждой пятьдесят две карты и джокер. " +
            "Перед каждым игроком поле закрытых карт: четыре, девять или шестнадцать — это настройка партии. " +
            "В свой ход вы берёте одну карту: из колоды или верхнюю из стопки сброса. " +
            "Взятой картой вы заменяете любую карту своего поля: новая ложится открыто, а снятая уходит в сброс, и её видят все. " +
            "Взятую из колоды карту можно и сбросить, а не класть, но тогда придётся перевернуть одну закрытую карту своего поля — она откроется на своём месте. " +
            "Взятую из сброса карту сбросить нельзя, её обязательно надо положить на поле. " +
            "Закрытые карты не знает никто, даже хозяин: они открываются только тогда, когда до них дойдут. " +
            "Очки считают в конце раунда, когда кто-то открыл все свои карты: туз — одно очко, карты от двойки до десятки — по номиналу, валет — одиннадцать, дама — двенадцать, король — ноль, джокер — минус три. " +
            "Если целый ряд, столбец или диагональ собраны из карт одного достоинства, все карты этой линии стоят ноль. " +
            "Тот, кто открыл все карты, объявляет об этом: остальные делают по одному последнему ходу, и тогда все считают очки. Но если у закончившего окажется не меньше всех очков, он получает штраф — что хуже, то и его: удвоение очков или лишние десять. " +
            "Партия идёт до выбранного предела, и побеждает тот, у кого в сумме меньше всех очков.",
        RulesForSighted =
            "ГОЛЬФ\n" +
            "\n" +
            "Что в игре\n" +
            "Две колоды по пятьдесят две карты, в каждой по джокеру. Перед каждым игроком поле закрытых карт — четыре, девять или шестнадцать, это настройка партии. Закрытые карты не знает никто, даже их хозяин: они открываются только тогда, когда до них дойдут.\n" +
            "\n" +
            "Ход\n" +
            "Игрок берёт одну карту: из колоды или верхнюю карту стопки сброса. Взятой картой он заменяет любую карту своего поля — новая ложится открыто, а снятая уходит в сброс, и её видят все. Взятую из колоды карту можно и сбросить, не кладя в поле, но тогда надо перевернуть одну закрытую карту своего поля. Взятую из сброса карту сбросить нельзя: её обязательно кладут на поле.\n" +
            "\n" +
            "Очки карт\n" +
            "Туз — одно очко, карты от двойки до десятки — по номиналу, валет — одиннадцать, дама — двенадцать, король — ноль, джокер — минус три.\n" +
            "\n" +
            "Линии\n" +
            "Если целый ряд, столбец или диагональ собраны из карт одного достоинства, все карты этой линии стоят ноль. Линия считается только целиком: пара в ряду из четырёх карт ничего не обнуляет.\n" +
            "\n" +
            "Конец раунда\n" +
            "Раунд кончается, когда кто-то открыл все свои карты. Остальные делают по одному последнему ходу, после чего все поля раскрываются и считаются очки. Тот, кто закончил раунд, получает штраф, если у него не меньше всех очков, — что хуже, то и его: удвоение очков или лишние десять. Очки раунда прибавляются к сумме.\n" +
            "\n" +
            "Конец партии\n" +
            "Партия идёт до выбранного предела — пятидесяти, ста, ста пятидесяти или двухсот очков в сумме. Как только кто-то их набрал, партия кончается, и побеждает тот, у кого в сумме меньше всех очков.\n" +
            "\n" +
            "Управление\n" +
            "Пробел или Энтер — взять карту из колоды. Дэ — посмотреть верхнюю карту сброса, Шифт и Дэ — взять её себе. Стрелки выбирают карту поля, Энтер кладёт на неё взятую карту. Икс — сбросить взятую карту и перевернуть скрытую. Вэ открывает ваше поле, Шифт и Вэ — поле следующего соперника; там можно ходить стрелками. Шифт со стрелкой перебрасывает через край, Home и End ведут к первой и последней клетке, Эскейп возвращает к ходу. Координаты звучат цифрами через дробь. Эс — счёт, Тэ — чей ход. Эф2 читает сброс, Эф3 — своё поле, Эф4 — чужие поля, Эф5 — счёт партии, Эф7 — подсказку.",
    };

    /// <summary>
    /// Holds every piece of state for one match, with one instance per CreateSession call. Most
    /// methods assume Start has already filled the arrays, and Key returns early until then.
    /// </summary>
    sealed class Session : IGameSession, ITurnGame, IGameInlineEscape
    {
        /// <summary>
        /// The host is the only channel for speech, sound cues, logs, status, awards and setup
        /// values.
        /// </summary>
        IGameHost host;
        /// <summary>
        /// _field[seat][cell] stores each seat's grid in row-major order (cell = row * _size +
        /// col), and _open runs parallel to it with the face-up flags.
        /// </summary>
        PlayingCard[][] _field;
        bool[][] _open;
        /// <summary>
        /// _totals hold the running match scores; _round counts from 1; _starts feeds the rotating
        /// first seat online; _turn is the acting seat; _cursor is that seat's target cell during
        /// Place and Flip; _level is bot strength 1..3.
        /// </summary>
        int[] _totals;
        int _n, _size, _limit, _level, _round, _starts, _turn, _cursor;
        // У каждого места свой просмотр поля (чьё поле, −1 — закрыт) и свой курсор в нём, отдельный от курсора хода.
        readonly int[] _view = { -1, -1, -1, -1, -1, -1 }, _look = new int[6];
        /// <summary>
        /// Draw waits for a card to be taken, Place for the cell it goes to (or a dump), and Flip
        /// for the hidden card to open after a dump.
        /// </summary>
        enum Stage { Draw, Place, Flip }
        Stage _stage;
        /// <summary>
        /// Once _over is set, TurnSeat reports -1, Key offers only the continue prompt, and Tick
        /// stops counting.
        /// </summary>
        bool _over;
        /// <summary>
        /// All clock values are in seconds, and a limit of zero switches that clock off.
        /// </summary>
        double _turnLimit, _matchLimit, _turnElapsed, _matchElapsed;
        /// <summary>
        /// The last whole match second for which Status was pushed, so Tick refreshes the status at
        /// most once per second.
        /// </summary>
        int _lastClockStatusSecond = -1;
        readonly List<PlayingCard> _stock = new();
        readonly List<PlayingCard> _discard = new();
        /// <summary>
        /// _drawn is valid only while _hasDrawn is set. _fromDiscard forbids dumping the card and
        /// decides which pile a timed-out card returns to.
        /// </summary>
        PlayingCard _drawn;
        bool _hasDrawn, _fromDiscard;
        /// <summary>
        /// _ender is the seat that opened all of its cards (-1 before that), and _left is the
        /// number of final turns still owed; NewRound resets both.
        /// </summary>
        int _left, _ender = -1;
        /// <summary>
        /// These two flags decide which seats count as human and how speech is routed; see Human
        /// and AskSeat.
        /// </summary>
        bool _online, _hot;

        // Сколько в среднем очков приносит неоткрытая карта к концу раунда; бот лишь
        // сравнивает две величины одного порядка.
        const double Average = 5.8;
        /// <summary>
        /// Defaults before Start are a 3x3 field, a limit of 100 and bot level 2. The empty arrays
        /// make Key ignore all input until Start fills them.
        /// </summary>
        public Session(IGameHost host)
        {
            this.host = host;
            _field = Array.Empty<PlayingCard[]>();
            _open = Array.Empty<bool[]>();
            _totals = Array.Empty<int>();
            _size = 3;
            _limit = 100;
            _level = 2;
        }

        /// <summary>
        /// Gives 4, 9 or 16 cells for sides 2, 3 and 4.
        /// </summary>
        int CellCount => _size * _size;

        /// <summary>
        /// Пока открыт просмотр поля, Эскейп закрывает его, а не ведёт к выходу.
        /// </summary>
        public bool HandlesEscape => _view[AskSeat] >= 0;

        /// <summary>
        /// Returns -1 after the match ends, so the host sees nobody to move.
        /// </summary>
        public int TurnSeat => _over ? -1 : _turn;

        /// <summary>
        /// Online and hot-seat games treat every seat as a person; otherwise only seat 0 is human
        /// and the rest are bots.
        /// </summary>
        bool Human(int seat) => _online || _hot || seat == 0;

        /// <summary>
        /// Место того, кто спрашивает. В локальной партии всё говорится всем, а за одним компьютером
        /// спрашивает тот, чей ход; в сетевой каждому слышны только собственные карты и собственный ход.
        /// </summary>
        int AskSeat => _online ? Math.Clamp(host.Seat, 0, Math.Max(0, _n - 1)) : _hot ? _turn : 0;

        /// <summary>
        /// Online, ToTurn speaks only to the mover and ToAsk only to the asker; locally both speak
        /// aloud. CueTurn and CueAsk route sounds the same way.
        /// </summary>
        void ToTurn(string text) { if (_online) host.SayTo(_turn, text, true); else host.Say(text, true); }
        void ToAsk(string text) { if (_online) host.SayTo(AskSeat, text, true); else host.Say(text, true); }
        void CueTurn(GameCue cue) { if (_online) host.CueTo(_turn, cue); else host.Cue(cue); }
        void CueAsk(GameCue cue) { if (_online) host.CueTo(AskSeat, cue); else host.Cue(cue); }

        /// <summary>
        /// A seat uses its host player name only in online or hot-seat games, and only if the host
        /// list has that index; otherwise Name and Gen fall back to fixed words.
        /// </summary>
        bool Named(int seat) => (_online || _hot) && seat >= 0 && seat < host.Players.Count;
        /// <summary>
        /// The fallback words treat seat 0 as the local player and the others as computers, or as
        /// numbered players in hot-seat; seat 5 and any higher index share the last word.
        /// </summary>
        string Name(int seat) => Named(seat) ? host.Players[seat] : seat switch { 0 => "вы", 1 => _hot ? "второй игрок" : "первый компьютер", 2 => _hot ? "третий игрок" : "второй компьютер", 3 => _hot ? "четвёртый игрок" : "третий компьютер", 4 => _hot ? "пятый игрок" : "четвёртый компьютер", _ => _hot ? "шестой игрок" : "пятый компьютер" };

        /// <summary>
        /// Тот же участник с предлогом «у» — для счёта, очков и чужих полей.
        /// </summary>
        string Gen(int seat) => Named(seat) ? "у игрока " + host.Players[seat] : seat switch { 0 => "у вас", 1 => _hot ? "у второго игрока" : "у первого компьютера", 2 => _hot ? "у третьего игрока" : "у второго компьютера", 3 => _hot ? "у четвёртого игрока" : "у третьего компьютера", 4 => _hot ? "у пятого игрока" : "у четвёртого компьютера", _ => _hot ? "у шестого игрока" : "у пятого компьютера" };
        /// <summary>
        /// Capitalizes the first letter so a name or cell word can open a sentence; an empty string
        /// comes back unchanged.
        /// </summary>
        static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

        /// <summary>
        /// Coordinates are spoken one-based as "row/column". For example, cell 5 on a 3x3 grid is
        /// row 1, column 2 counted from zero, so CellOf gives "2/3".
        /// </summary>
        static string CellWord(int row, int col) => $"{row + 1}/{col + 1}";

        string CellOf(int index) => CellWord(index / _size, index % _size);

        /// <summary>
        /// NewGame also calls Start, so Start must reset every match-level field before dealing the
        /// first round.
        /// </summary>
        public void Start()
        {
            var setup = host.Setup;
            // Порядок вариантов настроек — по возрастанию.
            _size = setup.Get("field", 1) switch { 0 => 2, 2 => 4, _ => 3 };
            // Worked values: 2 gives 150, 100 stays 100, 5 is clamped up to 20, and 5000 is
            // clamped down to 1000.
            int limitChoice = setup.Get("limit", 100);
            // Предел приходит числом; короткие выборы из списка тоже понимаются.
            _limit = limitChoice is >= 0 and <= 3
                ? limitChoice switch { 0 => 50, 2 => 150, 3 => 200, _ => 100 }
                : Math.Clamp(limitChoice, 20, 1000);
            // Bot strength is forced into 1..3. BotTurn considers the discard only from level 2
            // and sees lines only at level 3.
            _level = Math.Clamp(setup.BotLevel, 1, 3);
            _online = setup.IsOnline;
            _hot = setup.HotSeat;
            // Turn time stays in seconds (0..600). Match time arrives in minutes (0..180) and is
            // stored in seconds, so 15 becomes 900.
            _turnLimit = Math.Clamp(setup.Get("turnTime", 0), 0, 600);
            _matchLimit = Math.Clamp(setup.Get("matchTime", 0), 0, 180) * 60;
            _turnElapsed = 0;
            _matchElapsed = 0;
            _lastClockStatusSecond = -1;
            Array.Fill(_view, -1);
            // Online, the seat count follows the players at the table, clamped to 2..6. Locally
            // the players option is an index 0..4 added to two, so 0 means two seats and 4 means
            // six.
            _n = _online ? Math.Clamp(host.Players.Count, 2, 6) : 2 + Math.Clamp(setup.Get("players", 0), 0, 4);
            // The outer arrays are rebuilt for each match; NewRound fills each seat's field and
            // flag arrays.
            _field = new PlayingCard[_n][];
            _open = new bool[_n][];
            _totals = new int[_n];
            _round = 0;
            _starts = 0;
            _over = false;
            host.Say($"Гольф. Играют {Ru.Count(_n)}. Поле {Ru.Size(_size)} — у каждого {Ru.Cards(CellCount)}. " +
                     $"Предел партии — {Ru.Num(_limit)} очков, побеждает {"тот, у кого в сумме меньше всех"}. " +
                     "Ход: взять карту и заменить ею карту своего поля.", true);
            if (_online && host.Players.Count > 0)
                host.Say("Партия по сети. За столом: " + string.Join(", ", host.Players) +
                         ". Скрытое — взятая карта и закрытые карты чужих полей — говорится только хозяину.", true);
            NewRound();
        }

        /// <summary>
        /// Resets the round state, builds a fresh full deck, deals every field face down and turns
        /// one card onto the discard before the first turn. Only _totals and the match clocks carry
        /// over from the previous round.
        /// </summary>
        void NewRound()
        {
            _round++;
            // Раунд кончается, когда кто-то открыл все карты: в _ender — номер закончившего,
            // в _left — сколько последних ходов осталось остальным.
            _left = 0;
            _ender = -1;
            _cursor = 0;
            Array.Fill(_view, -1);
            _hasDrawn = false;
            _fromDiscard = false;
            // В сетевой партии раунды начинают по очереди; в локальной первым всегда ходит место ноль.
            _turn = _online && _n > 0 ? _starts++ % _n : 0;

            // Сдаём поля, потом открываем первую карту сброса.
            _stock.Clear();
            // Every round starts from a full new deck, so cards from the previous round's piles
            // never carry over.
            _stock.AddRange(GolfGame.FullDeck());
            Cards.Shuffle(_stock);
            _discard.Clear();

            for (int seat = 0; seat < _n; seat++)
            {
                _field[seat] = new PlayingCard[CellCount];
                _open[seat] = new bool[CellCount];
                // Cards come seat by seat from the top of the shuffled stock, and all of them
                // start face down.
                for (int i = 0; i < CellCount; i++) { _field[seat][i] = Pop(); _open[seat][i] = false; }
            }
            // The discard always opens the round with one card, which DrawHint, the bot and the
            // hint read.
            _discard.Add(Pop());

            host.Log($"Гольф: раунд {_round}.");
            // From the second round on, the announcement also gives seat 0's running total.
            host.Say(_round == 1 ? $"Раунд первый. У каждого {Ru.Cards(CellCount)} закрытыми, " +
                                   $"в сбросе {GolfGame.CardName(_discard[^1])}." :
                                   $"Раунд {Ru.Round(_round)}. У каждого новые {Ru.Cards(CellCount)}, " +
                                   $"в сбросе {GolfGame.CardName(_discard[^1])}. В сумме {Gen(0)} {Ru.Points(_totals[0])}.", true);
            BeginTurn();
        }

        /// <summary>
        /// Takes the top of the stock, which is its last element. When the stock is empty, it keeps
        /// the discard's top card, turns the rest into a reshuffled stock and draws from that. With
        /// at most one card in the discard there is nothing to recycle.
        /// </summary>
        PlayingCard Pop()
        {
            if (_stock.Count == 0)
            {
                if (_discard.Count <= 1)
                {
                    // Кончились и колода, и сброс — выдаём короля, он очков не приносит.
                    host.Log("Гольф: карты кончились — выдаём короля.");
                    return new PlayingCard(King, 0);
                }
                // The visible top card stays behind, so reshuffling never leaves the discard
                // empty.
                var top = _discard[^1];
                _discard.RemoveAt(_discard.Count - 1);
                _stock.AddRange(_discard);
                _discard.Clear();
                _discard.Add(top);
                Cards.Shuffle(_stock);
                host.Say("Колода кончилась — сброс перемешан и снова стал колодой.", true);
            }
            var c = _stock[^1];
            _stock.RemoveAt(_stock.Count - 1);
            return c;
        }

        /// <summary>
        /// Resets the per-turn state and the turn clock, then either lets a bot play the whole turn
        /// or prompts the human. It does nothing once the match is over.
        /// </summary>
        void BeginTurn()
        {
            if (_over) return;
            _stage = Stage.Draw;
            _cursor = 0;
            _hasDrawn = false;
            _fromDiscard = false;
            _turnElapsed = 0;
            if (!Human(_turn))
            {
                // BotTurn ends in Place or Flip, which call EndTurn and so BeginTurn for the next
                // seat; a run of bot seats therefore plays out inside this one call chain.
                BotTurn();
            }
            else
            {
                // Online, the mover gets a private cue and everyone hears whose turn it is, while
                // the spoken prompt goes only to the mover.
                if (_online)
                {
                    host.CueTo(_turn, GameCue.YourTurn);
                    host.Say("Ходит " + Name(_turn) + ".", true);
                }
                else host.Cue(GameCue.YourTurn);
                ToTurn($"Ваш ход. {DrawHint()}{ClockAnnouncement()}");
                host.Status(Status);
            }
        }

        /// <summary>
        /// The discard part is added only when the pile holds a card.
        /// </summary>
        string DrawHint()
        {
            var sb = new StringBuilder();
            sb.Append("Взять карту из колоды — Энтер или Пробел.");
            if (_discard.Count > 0)
                sb.Append($" В сбросе {GolfGame.CardName(_discard[^1])}: посмотреть — Дэ, взять её себе — Шифт и Дэ.");
            return sb.ToString();
        }

        /// <summary>
        /// Handles keys in this order: reading keys allowed at any time, then the field viewer,
        /// then checks that the asker may act, and only then the stage handler.
        /// </summary>
        public void Key(GameKey k)
        {
            // Every key is ignored until Start has dealt the fields.
            if (_field.Length == 0) return;
            if (_over)
            {
                host.Say("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", true); return;
            }

            switch (k.Code)
            {
                // Эти слушают до проверки «мой ход» — читать своё и чужие поля в любой момент законно.
                case KeyCode.F2: SayPile(); return;
                case KeyCode.F3: SayMyField(); return;
                case KeyCode.F4: SayOthers(); return;
                case KeyCode.F5: SayScore(); return;
                case KeyCode.F7: Hint(); return;
            }
            // Буквы сброса, поля, счёта и хода работают в любой момент. С Шифтом Дэ берёт
            // карту из сброса, а Вэ открывает поле следующего соперника.
            if (k.Code == KeyCode.Char && k.Ch is 'd' or 'в') { if (k.Shift) { _view[AskSeat] = -1; TakeDiscardKey(); } else SayPile(); return; }
            // Each letter also matches the character on the same key of a Russian layout, so the
            // keys work in either layout.
            if (k.Code == KeyCode.Char && k.Ch is 'v' or 'м') { OpenFieldView(k.Shift); return; }
            if (k.Code == KeyCode.Char && k.Ch is 's' or 'ы') { SayScore(); return; }
            if (k.Code == KeyCode.Char && k.Ch is 't' or 'е') { SayTurn(); return; }

            // При открытом просмотре Энтер, Пробел и Икс закрывают его и идут в ход;
            // остальные клавиши работают в просмотре.
            if (_view[AskSeat] >= 0 && (k.Code is KeyCode.Enter or KeyCode.Space || (k.Code == KeyCode.Char && k.Ch is 'x' or 'ч'))) _view[AskSeat] = -1;
            else if (_view[AskSeat] >= 0) { BrowseFieldKey(k); return; }

            // Turn keys are refused while the mover is not a human seat.
            if (!Human(_turn))
            {
                host.Say($"Сейчас ходит {Name(_turn)}.", true); return;
            }
            // Online, a player may read the table at any time but cannot act on another seat's
            // turn.
            if (_online && AskSeat != _turn)
            {
                host.SayTo(AskSeat, $"Сейчас ходит {Name(_turn)} — дождитесь своего хода.", true); return;
            }
            // Home goes to cell 0 and End to the last cell.
            if (k.Code is KeyCode.Home or KeyCode.End)
            {
                int last = k.Code == KeyCode.Home ? 0 : CellCount - 1;
                // До взятия карты Home и End открывают своё поле на просмотр; потом двигают курсор хода.
                if (_stage == Stage.Draw) OpenFieldView(false, last);
                else { _cursor = last; CueTurn(GameCue.Move); ToTurn(_stage == Stage.Flip ? HiddenAt() : CardAt()); }
            }
            else switch (_stage)
                {
                    // Arrows and Enter mean different things in each stage, so each stage has its
                    // own handler.
                    case Stage.Draw: DrawKey(k); break;
                    case Stage.Place: PlaceKey(k); break;
                    default: FlipKey(k); break;
                }
        }

        /// <summary>Открыть на просмотр своё поле или, с others, поле следующего соперника.</summary>
        void OpenFieldView(bool others, int cursor = 0)
        {
            // With others set, the view moves to the next seat after the one being viewed, or
            // after the asker when nothing or the own field is open, and the asker is skipped. For
            // example, with three seats, asker 0 viewing seat 2 tries seat 0, skips it, and lands
            // on seat 1.
            if (others)
            {
                // Следующее после просматриваемого чужое поле; своё пропускается.
                int start = _view[AskSeat] >= 0 && _view[AskSeat] != AskSeat ? _view[AskSeat] : AskSeat;
                // With at least two seats the loop always finds another seat, so this starting
                // value is only a fallback.
                int selected = AskSeat;
                for (int step = 1; step <= _n; step++)
                {
                    int candidate = (start + step) % _n;
                    if (candidate == AskSeat) continue;
                    selected = candidate;
                    break;
                }
                _view[AskSeat] = selected;
            }
            else _view[AskSeat] = AskSeat;
            // The browse cursor is separate from _cursor, so looking around never moves the card's
            // target cell.
            _look[AskSeat] = Math.Clamp(cursor, 0, CellCount - 1);
            CueAsk(GameCue.Select);
            string who = _view[AskSeat] == AskSeat ? "Ваше поле" : "Поле " + Name(_view[AskSeat]);
            ToAsk($"{who}. Стрелки перемещают по клеткам, Home — первая, End — последняя, Эскейп — вернуться к ходу. {BrowseCell()}");
        }

        /// <summary>Просмотр поля: стрелки и Home/End по его клеткам, Эскейп возвращает к ходу без единого действия.</summary>
        void BrowseFieldKey(GameKey k)
        {
            switch (k.Code)
            {
                case KeyCode.Left: MoveBrowseCursor(-1, 0, k.Shift); break;
                case KeyCode.Right: MoveBrowseCursor(1, 0, k.Shift); break;
                case KeyCode.Up: MoveBrowseCursor(0, -1, k.Shift); break;
                case KeyCode.Down: MoveBrowseCursor(0, 1, k.Shift); break;
                case KeyCode.Home: _look[AskSeat] = 0; CueAsk(GameCue.Move); ToAsk(BrowseCell()); break;
                case KeyCode.End: _look[AskSeat] = CellCount - 1; CueAsk(GameCue.Move); ToAsk(BrowseCell()); break;
                // Clearing the view turns HandlesEscape back to false, so the next Escape goes to
                // the host.
                case KeyCode.Escape:
                    _view[AskSeat] = -1;
                    CueAsk(GameCue.Select);
                    ToAsk($"Возврат к ходу. {StageHint()}");
                    break;
                default:
                    ToAsk("Просмотр поля. Стрелки перемещают, Home — первая клетка, End — последняя, Эскейп — к ходу.");
                    break;
            }
        }

        /// <summary>Курсор просмотра: у края звучит сигнал края, с Шифтом — переход через край.</summary>
        void MoveBrowseCursor(int dx, int dy, bool wrap)
        {
            // A clamped move at the edge returns the same index, and that is how the edge cue is
            // detected.
            int next = NextCell(_look[AskSeat], dx, dy, wrap);
            if (next == _look[AskSeat]) { CueAsk(GameCue.Edge); return; }
            _look[AskSeat] = next;
            CueAsk(GameCue.Move);
            ToAsk(BrowseCell());
        }

        /// <summary>
        /// Hidden cards are never named in the viewer, even on the viewer's own field.
        /// </summary>
        string BrowseCell()
        {
            // Reads the asking seat's view and cursor; callers open the view first, so seat is a
            // valid index here.
            int seat = _view[AskSeat], i = _look[AskSeat];
            string what = _open[seat][i] ? GolfGame.CardName(_field[seat][i]) : "закрытая карта";
            return $"{CellOf(i)}: {what}.";
        }

        /// <summary>
        /// Only Enter and Space act in the Draw stage; other keys are ignored silently.
        /// </summary>
        void DrawKey(GameKey k)
        {
            // На этом шаге Энтер и Пробел берут карту из колоды.
            switch (k.Code)
            {
                case KeyCode.Enter: case KeyCode.Space: DrawStock(); break;
            }
        }

        // Шифт и Дэ: взять верхнюю карту сброса, пока карта ещё не взята.
        void TakeDiscardKey()
        {
            // Checks in this order: another seat's turn online, a card already in hand, an empty
            // pile. Only when all pass is the top card taken.
            if (_online && AskSeat != _turn) host.SayTo(AskSeat, $"Сейчас ходит {Name(_turn)} — дождитесь своего хода.", true);
            else if (_stage != Stage.Draw) ToTurn(StageHint());
            else if (_discard.Count == 0) { CueTurn(GameCue.Edge); ToTurn("Стопка сброса пуста."); }
            else TakeDiscard();
        }

        /// <summary>
        /// Shift with an arrow wraps within the current row or column, X dumps the card in hand,
        /// and any other key repeats the instructions.
        /// </summary>
        void PlaceKey(GameKey k)
        {
            switch (k.Code)
            {
                case KeyCode.Left: MoveCursor(-1, 0, wrap: k.Shift); break;
                case KeyCode.Right: MoveCursor(1, 0, wrap: k.Shift); break;
                case KeyCode.Up: MoveCursor(0, -1, wrap: k.Shift); break;
                case KeyCode.Down: MoveCursor(0, 1, wrap: k.Shift); break;
                case KeyCode.Enter: case KeyCode.Space: Place(); break;
                default:
                    if (k.Code == KeyCode.Char && k.Ch is 'x' or 'ч') Dump();
                    else ToTurn("Куда положить взятую карту? Стрелки выбирают, Энтер кладёт. " + (_fromDiscard ? "Взятую из сброса сбросить нельзя." : "Икс — сбросить взятую карту и перевернуть скрытую."));
                    break;
            }
        }

        void FlipKey(GameKey k)
        {
            switch (k.Code)
            {
                // Перевернуть можно любую карту, но не открытую.
                case KeyCode.Left: MoveCursor(-1, 0, reveal: true, wrap: k.Shift); break;
                case KeyCode.Right: MoveCursor(1, 0, reveal: true, wrap: k.Shift); break;
                case KeyCode.Up: MoveCursor(0, -1, reveal: true, wrap: k.Shift); break;
                case KeyCode.Down: MoveCursor(0, 1, reveal: true, wrap: k.Shift); break;
                case KeyCode.Enter: case KeyCode.Space:
                    // Enter on a card that is already open is refused, so Flip is reached only
                    // with _cursor on a hidden cell.
                    if (_open[_turn][_cursor]) { CueTurn(GameCue.Edge); ToTurn($"{Cap(CellOf(_cursor))}: карта уже открыта. Выберите закрытую карту."); }
                    else Flip(); break;
                default: ToTurn("Какую скрытую карту перевернуть? Стрелки выбирают, Энтер открывает."); break;
            }
        }

        /// <summary>
        /// Курсор хода по своему полю: у края звучит сигнал края, с Шифтом — переход через
        /// край строки или столбца.
        /// </summary>
        void MoveCursor(int dx, int dy, bool reveal = false, bool wrap = false)
        {
            // The reveal flag selects the Flip wording, which says whether the cell can still be
            // turned.
            int next = NextCell(_cursor, dx, dy, wrap);
            if (next == _cursor) { CueTurn(GameCue.Edge); return; }
            _cursor = next;
            CueTurn(GameCue.Move);
            ToTurn(reveal ? HiddenAt() : CardAt());
        }

        /// <summary>
        /// Splits the index into row and column, applies the step, then wraps or clamps. On a 3x3
        /// grid from cell 5 (row 1, column 2) moving right, clamping keeps 5, which signals the
        /// edge; with wrap the column becomes 0 and the result is 3, still in row 1.
        /// </summary>
        int NextCell(int index, int dx, int dy, bool wrap)
        {
            int row = index / _size + dy, col = index % _size + dx;
            if (wrap)
            {
                // Shift упирается в край своей строки или своего столбца и переносит через
                // него, не трогая соседние ряды и столбцы.
                if (row < 0) row = _size - 1; else if (row >= _size) row = 0;
                if (col < 0) col = _size - 1; else if (col >= _size) col = 0;
            }
            else
            {
                row = Math.Clamp(row, 0, _size - 1);
                col = Math.Clamp(col, 0, _size - 1);
            }
            return row * _size + col;
        }

        /// <summary>
        /// Describes the mover's cell during Place: an open cell gives its card, a hidden one gets
        /// a tip that it can take the card.
        /// </summary>
        string CardAt()
        {
            int i = _cursor;
            bool open = _open[_turn][i];
            string what = open ? GolfGame.CardName(_field[_turn][i]) : "закрытая карта";
            string tip = open ? "" : " Сюда можно положить взятую карту, Энтер.";
            return $"{Cap(CellOf(i))}: {what}.{tip}";
        }

        /// <summary>
        /// The Flip-stage wording, which tells the mover whether the cell can still be turned.
        /// </summary>
        string HiddenAt()
        {
            int i = _cursor;
            return _open[_turn][i]
                ? $"{Cap(CellOf(i))}: открытая {GolfGame.CardName(_field[_turn][i])}."
                : $"{Cap(CellOf(i))}: скрытая карта. Перевернуть — Энтер.";
        }

        /// <summary>
        /// Repeats what the current stage expects; it answers any action attempted at the wrong
        /// stage.
        /// </summary>
        string StageHint() => _stage switch
        {
            Stage.Draw => "Энтер или Пробел берут карту из колоды, Шифт и Дэ — из сброса.",
            Stage.Place => "Стрелки выбирают карту поля, Энтер кладёт взятую, Икс — сбросить взятую и перевернуть скрытую.",
            _ => "Стрелки выбирают скрытую карту, Энтер переворачивает её.",
        };

        // ── Ходы ───────────────────────────────────────────────────────────

        void DrawStock()
        {
            // Drawing is allowed only in the Draw stage; otherwise the stage hint is repeated.
            if (_stage != Stage.Draw) { ToTurn(StageHint()); return; }
            // Pop may reshuffle the discard into the stock, or hand out a king when both piles are
            // exhausted.
            _drawn = Pop(); _hasDrawn = true; _fromDiscard = false;
            _stage = Stage.Place;
            _cursor = 0;
            host.Cue(GameCue.Select);
            // A human mover hears the card's name; other listeners hear only that a card was
            // taken.
            if (Human(_turn))
            {
                ToTurn($"Вы вытянули {GolfGame.CardName(_drawn)}. Стрелки выбирают карту поля, Энтер кладёт взятую, Икс — сбросить её и перевернуть скрытую.");
                // Остальным за сетевым столом — без названия карты.
                if (_online) host.Say(Cap(Name(_turn)) + " берёт карту из колоды.", true);
            }
            else host.Say(Cap(Name(_turn)) + " берёт карту из колоды.", true);
            // Refreshes the status so the status line shows the Place stage.
            host.Status(Status);
        }

        /// <summary>
        /// Assumes a non-empty discard and the Draw stage; TakeDiscardKey and BotTurn check both
        /// before calling.
        /// </summary>
        void TakeDiscard()
        {
            var fromDiscard = _discard[^1];
            _discard.RemoveAt(_discard.Count - 1);
            _drawn = fromDiscard;
            _hasDrawn = true;
            _fromDiscard = true;
            _stage = Stage.Place;
            // The cursor starts at cell 0; a bot overwrites it before calling Place.
            _cursor = 0;
            host.Cue(GameCue.Select);
            // Сброс открыт, поэтому взятую из него карту называют всем.
            host.Say(Cap(Name(_turn)) + " берёт из сброса " + GolfGame.CardName(fromDiscard) + ".", true);
            if (Human(_turn)) ToTurn($"Стрелки выбирают карту поля, Энтер кладёт {GolfGame.CardName(fromDiscard)}. Взятую из сброса сбросить нельзя.");
            host.Status(Status);
        }

        void Place()
        {
            // Без взятой карты класть нечего.
            if (_stage != Stage.Place || !_hasDrawn) { ToTurn(StageHint()); return; }
            // For a bot, _cursor was set by BotTurn or BotLay just before this call.
            int seat = _turn, i = _cursor;
            var old = _field[seat][i];
            bool wasOpen = _open[seat][i];
            _field[seat][i] = _drawn;
            _open[seat][i] = true;
            // The replaced card goes face up onto the discard whether or not it had been hidden,
            // so every seat learns it.
            _discard.Add(old);
            var card = _drawn;
            // The hand is cleared before EndTurn, so Tick and Status never see a card that has
            // already been placed.
            _drawn = default;
            _hasDrawn = false;
            host.Cue(GameCue.Action);
            host.Say($"{Cap(Name(seat))} кладёт {GolfGame.CardName(card)} — {CellOf(i)}. " +
                     (wasOpen ? $"В сброс уходит {GolfGame.CardName(old)}." : $"Там лежала {GolfGame.CardName(old)} — она уходит в сброс."), true);
            EndTurn();
        }

        /// <summary>Сбросить взятую из колоды карту — и тогда обязан перевернуть скрытую на своём поле.</summary>
        void Dump()
        {
            // Refused outside the Place stage or with no card in hand.
            if (_stage != Stage.Place || !_hasDrawn) { ToTurn(StageHint()); return; }
            if (_fromDiscard)
            {
                CueTurn(GameCue.Edge);
                ToTurn($"Взятую из сброса карту сбросить нельзя: {GolfGame.CardName(_drawn)} надо положить на поле.");
                return;
            }
            // With no hidden card left the Flip stage could never finish, so the card has to be
            // placed instead.
            if (HasHidden(_turn) == 0)
            {
                // Без закрытых карт переворачивать нечего.
                CueTurn(GameCue.Edge);
                ToTurn("На вашем поле нет закрытых карт.");
                return;
            }
            var card = _drawn;
            _discard.Add(card);
            host.Cue(GameCue.Select);
            host.Say($"{Cap(Name(_turn))} сбрасывает взятую карту: {GolfGame.CardName(card)}.", true);
            _drawn = default;
            _hasDrawn = false;
            _stage = Stage.Flip;
            // The Flip cursor starts on the first hidden cell, so pressing Enter at once turns
            // that card.
            _cursor = FirstHidden(_turn);
            if (Human(_turn)) ToTurn("Какую скрытую карту перевернуть? Стрелки выбирают, Энтер открывает.");
            host.Status(Status);
        }

        /// <summary>
        /// Opens the cell under _cursor and ends the turn; FlipKey has already refused cells that
        /// are open.
        /// </summary>
        void Flip()
        {
            if (_stage != Stage.Flip) { ToTurn(StageHint()); return; }
            int seat = _turn, i = _cursor;
            _open[seat][i] = true;
            host.Cue(GameCue.Reveal);
            host.Say($"{Cap(Name(seat))} открывает {CellOf(i)}: {GolfGame.CardName(_field[seat][i])}.", true);
            EndTurn();
        }

        /// <summary>
        /// Returns a count of face-down cells; zero means the whole field is open.
        /// </summary>
        int HasHidden(int seat) => _open[seat].Count(o => !o);

        /// <summary>
        /// Returns the first face-down cell in row-major order, or 0 when every cell is open.
        /// </summary>
        int FirstHidden(int seat)
        {
            for (int i = 0; i < CellCount; i++) if (!_open[seat][i]) return i;
            return 0;
        }

        /// <summary>
        /// Runs the end-of-round countdown, then passes the turn to the next seat index, wrapping
        /// to 0.
        /// </summary>
        void EndTurn()
        {
            // Партия окончена — ходов больше нет.
            if (_over) return;
            int seat = _turn;
            // Кто открыл последнюю свою карту, объявляет об этом — дальше у других один ход и счёт.
            if (HasHidden(seat) == 0 && _ender < 0)
            {
                _ender = seat;
                _left = _n - 1;
                host.Cue(GameCue.Reveal);
                host.Say(Cap(Name(seat)) + " открывает все свои карты — раунд заканчивается. У каждого остался один последний ход.", true);
                if (_left <= 0) { ScoreRound(); return; }
            }
            else if (_ender >= 0)
            {
                // Every turn after the finisher's counts down one final turn, including timed-out
                // turns passed in by Tick.
                _left--;
                if (_left <= 0) { host.Say("Последний ход сделан.", true); ScoreRound(); return; }
            }
            _turn = (_turn + 1) % _n;
            BeginTurn();
        }

        // ── Очки ───────────────────────────────────────────────────────────

        /// <summary>Очки поля до прибавления к сумме: линии из одинаковых карт в ноль.</summary>
        int Raw(int seat)
        {
            // zero marks the cells of complete lines. A cell that lies in both a complete row and
            // a complete column is still skipped only once.
            var zero = new bool[CellCount];
            // Rows start at r * _size with step 1; columns start at c with step _size.
            for (int r = 0; r < _size; r++) MarkLine(seat, zero, r * _size, 1);
            for (int c = 0; c < _size; c++) MarkLine(seat, zero, c, _size);
            // Обе диагонали.
            MarkLine(seat, zero, 0, _size + 1);
            // On a 3x3 grid the main diagonal is cells 0, 4, 8 (step 4), and the other is 2, 4, 6
            // (start 2, step 2).
            MarkLine(seat, zero, _size - 1, _size - 1);
            int sum = 0;
            // For example, a 3x3 field whose top row holds three sevens and whose other cards are
            // worth 20 scores 20 instead of 41.
            for (int i = 0; i < CellCount; i++) if (!zero[i]) sum += GolfGame.Value(_field[seat][i]);
            return sum;
        }

        /// <summary>
        /// Compares every card in the line with the first card's rank and marks the cells only when
        /// all match. Suits are ignored, so cards from both decks and any suit count.
        /// </summary>
        void MarkLine(int seat, bool[] zero, int start, int step)
        {
            int rank = _field[seat][start].Rank;
            for (int i = 1; i < _size; i++)
                if (_field[seat][start + i * step].Rank != rank) return;
            for (int i = 0; i < _size; i++) zero[start + i * step] = true;
        }

        /// <summary>
        /// Called by EndTurn after the last final turn, or by Tick with matchTimeExpired when the
        /// match clock runs out.
        /// </summary>
        void ScoreRound(bool matchTimeExpired = false)
        {
            // Конец раунда — раскрыть все поля, иначе счёт посчитали бы не по всем картам.
            for (int s = 0; s < _n; s++) for (int i = 0; i < CellCount; i++) _open[s][i] = true;

            // raw holds the line-zeroed field values; round holds what is actually added to the
            // totals after the finisher's penalty.
            var raw = new int[_n];
            for (int s = 0; s < _n; s++) raw[s] = Raw(s);

            // Закончивший раунд, у кого очков не меньше, чем у кого-то из остальных, получает
            // штраф: удвоение своих очков или плюс десять — что больше.
            var round = new int[_n];
            for (int s = 0; s < _n; s++) round[s] = raw[s];
            // _ender is -1 when the match clock ended the round before anyone cleared a field, and
            // then no penalty is considered.
            int winner = _ender;
            if (winner >= 0)
            {
                bool clear = true;
                // Any other seat with raw points equal to or below the finisher's triggers the
                // penalty, so a tie counts against the finisher.
                for (int s = 0; s < _n; s++) if (s != winner && raw[s] <= raw[winner]) clear = false;
                if (!clear)
                {
                    // Worked values: raw 8 becomes max(16, 18) = 18; raw 15 becomes max(30, 25) =
                    // 30; raw -3 becomes max(-6, 7) = 7.
                    round[winner] = Math.Max(raw[winner] * 2, raw[winner] + 10);
                    host.Say($"{Cap(Name(winner))} закончил раунд, но очков у него не меньше " +
                             $"всех: штраф — {Ru.Points(round[winner])} вместо {Ru.Points(raw[winner])}.", true);
                }
                else host.Say($"{Cap(Name(winner))} закончил раунд с меньшими очками — без штрафа.", true);
            }

            // The field table lists raw values, not penalized ones; the penalty has already been
            // spoken.
            host.Say("Раскрываем поля. " + TableOfFields(raw), true);
            for (int s = 0; s < _n; s++)
            {
                _totals[s] += round[s];
                host.Log($"Гольф: раунд {_round}, {Name(s)} — {round[s]}, всего {_totals[s]}.");
            }
            // Сначала очки полей, потом общий счёт.
            host.Say(TableOfTotals(), true);

            // Партия кончается, когда кто-то набрал предел; побеждает меньшая сумма,
            // при равенстве — меньшее место.
            int vanquished = -1;
            // The loop only needs to know whether some seat reached the limit; which seat it was
            // does not affect the winner.
            for (int s = 0; s < _n; s++) if (_totals[s] >= _limit) vanquished = s;
            if (vanquished >= 0)
            {
                int best = 0;
                // The strict comparison keeps the lowest seat index among equal totals.
                for (int s = 1; s < _n; s++) if (_totals[s] < _totals[best]) best = s;
                Finish(best);
            }
            else if (matchTimeExpired)
            {
                // When the limit is also reached, the limit branch runs first and this match-time
                // message is not spoken.
                host.Say("Время матча истекло. Текущий раунд засчитан, партия завершается.", true);
                int best = 0;
                for (int s = 1; s < _n; s++) if (_totals[s] < _totals[best]) best = s;
                Finish(best);
            }
            else
            {
                host.Say($"Предел — {Ru.Num(_limit)} очков. Продолжаем.", true);
                // Otherwise the next round is dealt at once, and totals carry on.
                NewRound();
            }
        }

        /// <summary>
        /// For each seat, gives the raw round value and names the lines that were zeroed.
        /// </summary>
        string TableOfFields(int[] raw)
        {
            var sb = new StringBuilder();
            for (int s = 0; s < _n; s++)
            {
                sb.Append($"{Cap(Gen(s))} {Ru.Points(raw[s])}. ");
                var zeroed = ZeroedLines(s);
                if (zeroed.Count > 0) sb.Append($"Ноль дают: {string.Join(", ", zeroed)}. ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Repeats MarkLine's test over the same rows, columns and diagonals, but collects words
        /// instead of marking cells. A line is listed only when all its cards share a rank.
        /// </summary>
        List<string> ZeroedLines(int seat)
        {
            var lines = new List<string>();
            for (int r = 0; r < _size; r++) Collect(r * _size, 1, Ru.Row(r) + " ряд");
            for (int c = 0; c < _size; c++) Collect(c, _size, Ru.Row(c) + " столбец");
            Collect(0, _size + 1, "главная диагональ");
            Collect(_size - 1, _size - 1, "другая диагональ");

            void Collect(int start, int step, string what)
            {
                int rank = _field[seat][start].Rank;
                for (int i = 1; i < _size; i++)
                    if (_field[seat][start + i * step].Rank != rank) return;
                lines.Add($"{what} из " + GolfGame.RankMany(rank));
            }

            return lines;
        }

        /// <summary>
        /// Totals in seat order, followed by the limit.
        /// </summary>
        string TableOfTotals()
        {
            var sb = new StringBuilder("Счёт партии: ");
            for (int s = 0; s < _n; s++)
            {
                if (s > 0) sb.Append(", ");
                sb.Append($"{Gen(s)} {Ru.Num(_totals[s])}");
            }
            return sb.Append(". Предел — ").Append(Ru.Num(_limit)).Append('.').ToString();
        }

        /// <summary>
        /// Ends the match, grants rewards and asks whether to play again. Outside online games the
        /// award is made once, for seat 0, and counts as a win only when seat 0 is the winner.
        /// </summary>
        void Finish(int winner)
        {
            _over = true;
            host.Log($"Гольф: партия окончена, победил игрок {winner}.");
            bool first = winner == 0;
            int points = first ? WinPoints : LossPoints;
            int coins = first ? WinCoins : LossCoins;
            // Online, every seat gets its own victory or defeat cue and its own award through
            // AwardTo.
            if (_online)
            {
                // У каждого своя награда.
                host.Say($"Партия окончена: {Gen(winner)} меньше всех очков — {Ru.Points(_totals[winner])}.", true);
                for (int p = 0; p < _n; p++)
                {
                    bool won = p == winner;
                    host.CueTo(p, won ? GameCue.Victory : GameCue.Defeat);
                    host.AwardTo(p, GameId, won ? WinPoints : LossPoints, won ? WinCoins : LossCoins, won ? "выигранная партия в Гольф" : "проигранная партия в Гольф", won ? 1 : 0, 0, won ? 0 : 1);
                }
                host.Say($"Победителю очков {Ru.Num(WinPoints)}, монет {Ru.Num(WinCoins)}.", true);
                host.Status(Status);
                // The callback runs when the player answers: yes restarts through NewGame, and no
                // says goodbye and calls host.Exit.
                host.AskContinue("Сыграть ещё партию в Гольф?", ok =>
                {
                    if (ok) NewGame();
                    else { host.Say("Выходим из Гольфа.", true); host.Exit(); }
                });
                return;
            }
            host.Cue(first ? GameCue.Victory : GameCue.Defeat);
            host.Say(first ? $"Партия окончена: {Gen(0)} меньше всех очков — {Ru.Points(_totals[0])}. Победа." :
                             $"Партия окончена: {Gen(winner)} меньше всех — {Ru.Points(_totals[winner])}, " +
                             $"а {Gen(0)} {Ru.Points(_totals[0])}.", true);
            host.Say($"Очков {Ru.Num(points)}, монет {Ru.Num(coins)}.", true);
            host.AwardPoints(GameId, points, coins, first ? "выигранная партия в Гольф" : "проигранная партия в Гольф", first ? 1 : 0, 0, first ? 0 : 1);
            host.Status(Status);
            host.AskContinue("Сыграть ещё партию в Гольф?", ok =>
            {
                if (ok) NewGame();
                else { host.Say("Выходим из Гольфа.", true); host.Exit(); }
            });
        }

        /// <summary>
        /// Clears _over and reruns Start, which resets the scores, clocks and seats for a fresh
        /// match.
        /// </summary>
        void NewGame()
        {
            _over = false;
            Start();
        }

        // ── Бот ────────────────────────────────────────────────────────────

        /// <summary>
        /// Бот смотрит только на открытые карты: на свои и на верх сброса.
        /// </summary>
        void BotTurn()
        {
            int seat = _turn;
            // Верх сброса бот берёт, если им замыкается линия (на сильном уровне)
            // или если он дешевле худшей открытой карты.
            if (_discard.Count > 0 && _level >= 2)
            {
                var top = _discard[^1];
                // Both the line check and the worst open value are computed before either branch
                // decides.
                bool completes = CompletesLine(seat, top, out int line);
                int worst = WorstOpen(seat);
                // A level-3 bot puts a line-completing discard straight onto the missing hidden
                // cell.
                if (completes && _level >= 3) { TakeDiscard(); _cursor = line; Place(); return; }
                // worst is int.MinValue while the bot has no open card, so this branch takes a
                // discard only once something is face up. For example, with a worst open 9 and a
                // discarded 4, the bot takes the 4.
                if (worst != int.MinValue && GolfGame.Value(top) < worst) { TakeDiscard(); BotLay(seat, top, worst); return; }
            }
            // In every other case, and on every level-1 turn, the bot draws from the stock.
            DrawStock();
            BotLay(seat, _drawn, WorstOpen(seat));
        }

        /// <summary>Куда положить взятую карту: линия важнее всего, дальше — на худшую открытую карту, иначе — в сброс.</summary>
        void BotLay(int seat, PlayingCard card, int worst)
        {
            // go means the card is worth keeping: it is cheaper than the worst open card or, at
            // level 3, it completes a line.
            bool go = worst != int.MinValue && GolfGame.Value(card) < worst;
            // Только сильный бот видит линии.
            if (_level >= 3 && CompletesLine(seat, card, out int cell)) go = true;
            // This variable holds the number of hidden cells.
            int open = HasHidden(seat);
            // A card from the discard cannot be dumped, so at every level it goes to a completing
            // cell if there is one, and otherwise onto the worst open card.
            if (_fromDiscard)
            {
                // Взятую из сброса сбросить нельзя: кладём её в линию или на худшую открытую карту.
                _cursor = CompletesLine(seat, card, out int line) ? line : CellOfWorst(seat, worst);
                Place();
                return;
            }

            // The open cards' total, with no line zeroing.
            double sum = OpenSum(seat);
            // Кладём на худшую открытую, если поле и так обещает много очков;
            // иначе сбрасываем взятую и открываем закрытую.
            if (go && open == 0) { _cursor = CellOfWorst(seat, worst); Place(); return; }
            // Replaces the worst card only when the field looks expensive: the open sum plus
            // Average per hidden card must exceed 4.5 per cell. On 3x3 the bar is 40.5, so an open
            // sum of 20 with four hidden gives 43.2 and the bot replaces; with 15 it gives 38.2
            // and the bot dumps and flips.
            if (go && worst != int.MinValue && sum + Average * open > CellCount * 4.5)
            {
                _cursor = CellOfWorst(seat, worst);
                Place();
            }
            else if (open > 0)
            {
                // Dump switches to the Flip stage, and the bot then opens the first hidden cell at
                // once.
                Dump();
                _cursor = FirstHidden(seat);
                Flip();
            }
            else { _cursor = CellOfWorst(seat, worst); Place(); }
        }

        /// <summary>
        /// Returns the first open cell with the given value; if none matches (for example worst is
        /// int.MinValue), any open cell; with nothing open, the first hidden cell.
        /// </summary>
        int CellOfWorst(int seat, int worst)
        {
            for (int i = 0; i < CellCount; i++) if (_open[seat][i] && GolfGame.Value(_field[seat][i]) == worst) return i;
            for (int i = 0; i < CellCount; i++) if (_open[seat][i]) return i;
            return FirstHidden(seat);
        }

        /// <summary>
        /// int.MinValue means no card is open.
        /// </summary>
        int WorstOpen(int seat)
        {
            int worst = int.MinValue;
            for (int i = 0; i < CellCount; i++) if (_open[seat][i] && GolfGame.Value(_field[seat][i]) > worst) worst = GolfGame.Value(_field[seat][i]);
            return worst;
        }

        /// <summary>
        /// Ignores line zeroing; this is only a rough estimate for BotLay.
        /// </summary>
        int OpenSum(int seat)
        {
            int sum = 0;
            for (int i = 0; i < CellCount; i++) if (_open[seat][i]) sum += GolfGame.Value(_field[seat][i]);
            return sum;
        }

        /// <summary>Карта, от которой линия станет целиком из одинаковых, — та клетка, куда её стоит положить.</summary>
        bool CompletesLine(int seat, PlayingCard card, out int cell)
        {
            // cell stays -1 when no line qualifies.
            cell = -1;
            var lines = new List<int[]>();
            // Lines are built as index arrays in the same order as Raw: rows, columns, main
            // diagonal, other diagonal.
            for (int r = 0; r < _size; r++) lines.Add(Enumerable.Range(r * _size, _size).ToArray());
            for (int c = 0; c < _size; c++) lines.Add(Enumerable.Range(0, _size).Select(k => k * _size + c).ToArray());
            lines.Add(Enumerable.Range(0, _size).Select(k => k * (_size + 1)).ToArray());
            lines.Add(Enumerable.Range(0, _size).Select(k => _size - 1 + k * (_size - 1)).ToArray());
            foreach (var line in lines)
            {
                foreach (int idx in line)
                {
                    // Only a hidden cell can be the target, and every other cell in the line must
                    // be open and share the card's rank. For example, row 0 with open sevens at
                    // cells 0 and 2, a hidden cell 1 and a seven in hand returns cell 1.
                    if (_open[seat][idx]) continue;
                    bool rest = true;
                    foreach (int o in line)
                    {
                        if (o == idx) continue;
                        if (!_open[seat][o] || _field[seat][o].Rank != card.Rank) { rest = false; break; }
                    }
                    // The first qualifying cell in line order is returned.
                    if (rest) { cell = idx; return true; }
                }
            }
            return false;
        }

        // ── Голос: «Спросить» ──────────────────────────────────────────────

        /// <summary>Верх сброса и остаток колоды; взятая карта — только тому, кто ходит.</summary>
        void SayPile()
        {
            // Online, the card in hand is named only to the mover; everyone else hears just the
            // discard top and the stock size.
            if (_stage == Stage.Place && _hasDrawn && (!_online || AskSeat == _turn)) ToAsk("У вас взята " + GolfGame.CardName(_drawn) + "." + (_fromDiscard ? " Она взята из сброса." : ""));
            ToAsk((_discard.Count > 0 ? GolfGame.CardName(_discard[^1]) + "." : "Стопка сброса пуста.") + " В колоде осталось " + Ru.Cards(_stock.Count) + ".");
        }

        /// <summary>
        /// Reads the asker's field row by row, leaving hidden cards unnamed and ending with the
        /// open and hidden counts.
        /// </summary>
        void SayMyField()
        {
            int seat = AskSeat;
            var sb = new StringBuilder();
            // В сетевой партии поле называют по имени.
            sb.Append(!_online ? $"Ваше поле, {Ru.Size(_size)}. " : $"Поле {Name(seat)}, {Ru.Size(_size)}. ");
            for (int r = 0; r < _size; r++)
            {
                sb.Append($"{Cap(Ru.Row(r))} ряд: ");
                for (int c = 0; c < _size; c++)
                {
                    int i = r * _size + c;
                    sb.Append(_open[seat][i] ? GolfGame.CardName(_field[seat][i]) : "закрытая карта");
                    sb.Append(c == _size - 1 ? ". " : ", ");
                }
            }
            int hidden = HasHidden(seat);
            sb.Append($"Открыто {Ru.Cards(CellCount - hidden)}, закрыто {Ru.Num(hidden)}.");
            // The same privacy rule as SayPile applies to the card in hand.
            if (_hasDrawn && (!_online || seat == _turn)) sb.Append($" Взятая карта: {GolfGame.CardName(_drawn)}.");
            ToAsk(sb.ToString());
        }

        void SayOthers()
        {
            // Чужие закрытые карты не называются — только открытые, с координатами клетки.
            var sb = new StringBuilder();
            // any stays false only when no other seat exists.
            bool any = false;
            for (int s = 0; s < _n; s++)
            {
                if (s == AskSeat) continue;
                any = true;
                sb.Append($"{Cap(Gen(s))} открыто: ");
                bool first = true;
                for (int i = 0; i < CellCount; i++)
                {
                    if (!_open[s][i]) continue;
                    if (!first) sb.Append(", ");
                    sb.Append($"{GolfGame.CardName(_field[s][i])} ({CellWord(i / _size, i % _size)})");
                    first = false;
                }
                // first is still true here when that seat has no open card.
                if (first) sb.Append("ничего, все карты закрыты");
                sb.Append($". Закрыто {Ru.Num(HasHidden(s))}. ");
            }
            if (!any) sb.Append("За столом больше никого нет.");
            ToAsk(sb.ToString().TrimEnd());
        }

        void SayScore() => ToAsk(TableOfTotals() + " Раунд " + Ru.Round(_round) + ".");

        /// <summary>
        /// Online the mover is always named; locally seat 0 hears "your turn".
        /// </summary>
        void SayTurn()
        {
            string whose = _online ? "Ходит " + Name(_turn) + "." : _turn == 0 ? "Ваш ход." : "Ходит " + Name(_turn) + ".";
            ToAsk($"{whose} Раунд {Ru.Round(_round)}. {StageHint()}{ClockAnnouncement()}");
        }

        /// <summary>
        /// The turn clock is mentioned only for human movers, since Tick runs it only for them.
        /// Remaining time is rounded up, so 12.3 seconds reads as 13.
        /// </summary>
        string ClockAnnouncement()
        {
            var sb = new StringBuilder();
            if (_turnLimit > 0 && Human(_turn))
            {
                int left = Math.Max(0, (int)Math.Ceiling(_turnLimit - _turnElapsed));
                sb.Append($" На ход осталось {Ru.Num(left)} {Ru.Seconds(left)}.");
            }
            if (_matchLimit > 0)
            {
                int left = Math.Max(0, (int)Math.Ceiling(_matchLimit - _matchElapsed));
                sb.Append($" До конца матча осталось {Ru.Num(left)} {Ru.Seconds(left)}.");
            }
            return sb.ToString();
        }

        /// <summary>Подсказка дана без раскрытия чужих закрытых карт: они скрыты и для игрока.</summary>
        void Hint()
        {
            // The draw advice looks only at the discard's value: 3 or less (joker, king, ace, 2 or
            // 3) is recommended.
            string text = _stage switch
            {
                Stage.Draw => _discard.Count > 0 && GolfGame.Value(_discard[^1]) <= 3 ?
                              $"В сбросе лежит {GolfGame.CardName(_discard[^1])} — карта дешёвая, её стоит взять." :
                              "Берите из колоды: в сбросе карта не лучше худшей карты вашего поля.",
                Stage.Place => $"Взятая карта — {GolfGame.CardName(_drawn)}. Сравните её с открытыми картами поля: " +
                               "лучше худшей открытой — кладите на неё, а не нужна — сбросьте Иксом и откройте скрытую.",
                _ => "Открытая карта остаётся на своём месте и её видят все: открывайте скрытые, чтобы к концу раунда очков было меньше.",
            };
            // Online, only the mover receives the advice.
            ToAsk(_online && AskSeat != _turn ? $"Сейчас ходит {Name(_turn)} — дождитесь своего хода." : text);
        }

        public string Help =>
            "Гольф. Ход: Энтер или Пробел берут верхнюю карту колоды, Дэ читает сброс, Шифт и Дэ берут верхнюю карту сброса. " +
            "Стрелки выбирают карту вашего поля, Энтер кладёт на неё взятую. Икс сбрасывает взятую из колоды карту и просит перевернуть одну скрытую карту поля; взятую из сброса сбросить нельзя. " +
            "Вэ открывает ваше поле, Шифт и Вэ — поле следующего соперника. Стрелки перемещаются по полю; Shift со стрелкой перебрасывает через край. Home — к первой клетке, End — к последней, Эскейп — к ходу. Координаты — цифрами через дробь. " +
            "Эс — счёт, Тэ — чей ход и оставшееся время. Эф2 читает сброс, Эф3 — ваше поле, Эф4 — чужие поля, Эф5 — счёт партии, Эф7 — подсказку. Эф1 — эта справка. Эскейп — выход с подтверждением.";

        /// <summary>
        /// Builds the one-line status: round, whose turn, stage, final turns left and any running
        /// clocks.
        /// </summary>
        public string Status
        {
            get
            {
                if (_over) return "Партия закончена — открыто окно продолжения";
                // The status is shared, so online it names the card in hand only when that card
                // came from the open discard.
                string stage = _stage switch
                {
                    Stage.Draw => "взять карту",
                    Stage.Place => _hasDrawn && (!_online || _fromDiscard) ? "положить " + GolfGame.CardName(_drawn) : "положить карту",
                    _ => "перевернуть скрытую",
                };
                string last = _ender >= 0 ? $", последних ходов {Ru.Num(Math.Max(0, _left))}" : "";
                string whose = _online ? "ходит " + Name(_turn) : _turn == 0 ? "ваш ход" : "ходит " + Name(_turn);
                string clocks = "";
                if (_turnLimit > 0 && Human(_turn)) clocks += " · ход " + ClockDisplay(_turnLimit - _turnElapsed);
                if (_matchLimit > 0) clocks += " · матч " + ClockDisplay(_matchLimit - _matchElapsed);
                return $"Гольф · раунд {Ru.Num(_round)} · {whose} · {stage}{last}{clocks}";
            }
        }

        /// <summary>
        /// Formats as mm:ss, rounding up and never going below zero; for example, 75.2 seconds
        /// shows as 01:16.
        /// </summary>
        static string ClockDisplay(double seconds)
        {
            int left = Math.Max(0, (int)Math.Ceiling(seconds));
            return $"{left / 60:00}:{left % 60:00}";
        }

        /// <summary>
        /// Always advances the match clock, and the turn clock only for human movers. It then
        /// handles, in this priority, the match ending, a turn timeout, or a once-per-second status
        /// refresh.
        /// </summary>
        public void Tick(double dt)
        {
            if (_over || dt <= 0) return;
            // Each call counts at most one second, so a long pause between ticks cannot use up a
            // clock in one step.
            double elapsed = Math.Min(dt, 1);
            _matchElapsed += elapsed;
            if (Human(_turn)) _turnElapsed += elapsed;
            if (_matchLimit > 0 && _matchElapsed >= _matchLimit)
            {
                Array.Fill(_view, -1);
                // All field views are closed before the final scoring.
                ScoreRound(matchTimeExpired: true);
            }
            else if (_turnLimit > 0 && Human(_turn) && _turnElapsed >= _turnLimit)
            {
                // Взятая карта возвращается туда, откуда её взяли, и просмотр закрывается.
                _view[_turn] = -1;
                ToTurn("Время хода истекло — ход пропускается.");
                CueTurn(GameCue.Edge);
                if (_hasDrawn)
                {
                    // A stock card goes back on top of the stock, so the next Pop draws it again.
                    if (_fromDiscard) _discard.Add(_drawn); else _stock.Add(_drawn);
                    _drawn = default;
                    _hasDrawn = false;
                    _fromDiscard = false;
                }
                _stage = Stage.Draw;
                // A timed-out turn still counts as one of the final turns after a finisher.
                EndTurn();
            }
            else if (_turnLimit > 0 || _matchLimit > 0)
            {
                // The status is pushed once per whole match second, and _lastClockStatusSecond
                // skips repeats.
                var second = (int)Math.Floor(_matchElapsed);
                if (second != _lastClockStatusSecond)
                {
                    _lastClockStatusSecond = second;
                    host.Status(Status);
                }
            }
        }

        public void Dispose() { }

        /// <summary>
        /// Draws the stock count, the discard top with its value, the card in hand, and then every
        /// seat's grid. Cards are shown face up when open or once the match is over.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            const uint bg = 0xFF141A16, cardBack = 0xFF22304A, cardFront = 0xFFE6ECF5;
            s.Clear(bg);
            s.Text(s.Width / 2, 12, "Гольф", 0xFFE9EEF6, 20, true, true);
            s.Text(s.Width / 2, 38, Status, 0xFFB6C2D2, 13, true, false);

            const double cw = 46, ch = 62;
            s.Rect(16, 64, cw, ch, 0xFF23304A, 0xFF6E7E9B, 2);
            s.Text(16 + cw / 2, 84, _stock.Count.ToString(), 0xFFE9EEF6, 16, true, true);
            s.Text(16 + cw / 2, 106, "колода", 0xFF9BA8BC, 10, true, false);
            double discardX = 16 + cw + 12;
            s.Rect(discardX, 64, cw, ch, 0xFF3A2A2A, 0xFF9B7E7E, 2);
            if (_discard.Count > 0)
            {
                var top = _discard[^1];
                s.Text(discardX + cw / 2, 76, Face(top), 0xFFE9EEF6, 16, true, true);
                s.Text(discardX + cw / 2, 100, GolfGame.Value(top).ToString(), 0xFFE8B33A, 12, true, false);
            }
            s.Text(discardX + cw / 2, 132, $"сброс {_discard.Count}", 0xFF9BA8BC, 10, true, false);
            if (_hasDrawn)
            {
                double dx = discardX + cw + 16;
                s.Rect(dx, 64, cw, ch, 0xFF2C3A28, 0xFF8FC47E, 2);
                // Online a card taken from the deck is shown only to the seat that took it.
                if (!_online || _fromDiscard || AskSeat == _turn)
                    s.Text(dx + cw / 2, 76, Face(_drawn), 0xFFE9EEF6, 16, true, true);
                s.Text(dx + cw / 2, 106, "взята", 0xFF9BE3B0, 10, true, false);
            }

            // Cell side is capped at 36 and shrinks with surface width and grid size; perRow is
            // how many fields fit across, each taking _size * (cell + 3) + 22 pixels. For example,
            // at width 640 with size 3, cell = min(36, 592 / 7) = 36 and perRow = 624 / 139, which
            // truncates to 4.
            double cell = Math.Min(36, (s.Width - 48) / Math.Max(2, _size * 2 + 1));
            int perRow = Math.Max(1, (int)((s.Width - 16) / (_size * (cell + 3) + 22)));
            double top0 = 152;
            // Поля всех игроков; после конца партии все карты показаны открытыми.
            for (int seat = 0; seat < _n; seat++)
            {
                double px = 16 + (seat % perRow) * (_size * (cell + 3) + 22);
                double py = top0 + (seat / perRow) * (_size * (cell + 3) + 32);
                bool turn = seat == _turn && !_over;
                string who = seat == 0 && !_online ? "Вы" : Name(seat);
                s.Text(px, py, $"{who} · {_totals[seat]}", turn ? 0xFFE8B33A : 0xFF9BA8BC, 12, false, turn);
                for (int r = 0; r < _size; r++)
                    for (int c = 0; c < _size; c++)
                    {
                        int i = r * _size + c;
                        double cx = px + c * (cell + 3);
                        double cy = py + 16 + r * (cell + 3);
                        bool isOpen = _open[seat][i] || _over;
                        var card = _field[seat][i];
                        uint face = !isOpen ? cardBack : (Cards.IsRed(card.Suit) ? 0xFFF3E4E4 : cardFront);
                        // The highlighted cell is the asking seat's browse cursor, not the
                        // placement cursor.
                        bool cursorHere = seat == _view[AskSeat] && i == _look[AskSeat];
                        s.Rect(cx, cy, cell, cell, face, cursorHere ? 0xFFFFD34E : 0xFF7E8AA0, cursorHere ? 3 : 1);
                        if (isOpen)
                        {
                            s.Text(cx + cell / 2, cy + cell / 2 - 8, Face(card), 0xFF20242C, 13, true, true);
                            s.Text(cx + cell / 2, cy + cell - 14, GolfGame.Value(card).ToString(), 0xFF5A6478, 10, true, false);
                        }
                    }
            }
        }

        /// <summary>
        /// The short card face for drawing; the joker gets its own label.
        /// </summary>
        static string Face(PlayingCard c) => c.Rank == Joker ? "ДЖ" : Cards.Short(c.Rank) + Cards.Sign(c.Suit);
    }

    /// <summary>
    /// Russian spelled-out numbers and agreement helpers used by all spoken text.
    /// </summary>
    static class Ru
    {
        static readonly string[] Ones =
        {
            "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
            "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать",
            "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать",
        };
        /// <summary>
        /// Slots 0 and 1 are empty because 0..19 come from Ones.
        /// </summary>
        static readonly string[] Tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
        static readonly string[] Hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };

        /// <summary>
        /// Spells integers recursively: negatives get a minus prefix, 0..19 come from Ones, and
        /// tens and hundreds are joined with spaces. For example, 345 is hundreds 3 plus Num(45),
        /// giving "триста сорок пять".
        /// </summary>
        public static string Num(int n)
        {
            if (n < 0) return "минус " + Num(-n);
            if (n < 100)
                return n < Ones.Length ? Ones[n] : Tens[n / 10] + (n % 10 == 0 ? "" : " " + Ones[n % 10]);
            if (n < 1000)
            {
                int rem = n % 100;
                return Hundreds[n / 100] + (rem == 0 ? "" : " " + Num(rem));
            }

            // Thousands take the feminine one and two through Fem, with the noun form chosen by
            // the shared Plural.
            int thousands = n / 1000;
            int rest = n % 1000;
            var head = Fem(Num(thousands)) + " " + Plural(thousands, "тысяча", "тысячи", "тысяч");
            return rest == 0 ? head : head + " " + Num(rest);
        }

        // Женский род: «одна тысяча», «две карты».
        static string Fem(string s) =>
            s.EndsWith("один") ? s[..^4] + "одна" :
            s.EndsWith("два") ? s[..^3] + "две" : s;

        /// <summary>
        /// Gives the neuter "одно", used with the noun for points.
        /// </summary>
        static string Neut(string s) => s.EndsWith("один") ? s[..^4] + "одно" : s;
        /// <summary>
        /// Delegates the noun-form choice to the shared Cards.Plural.
        /// </summary>
        static string Plural(int n, string one, string few, string many) => Ralterix.Shared.Cards.Plural(n, one, few, many);

        /// <summary>
        /// Plural receives the absolute value mod 100, so negative points pick the same noun form
        /// as positive ones.
        /// </summary>
        public static string Points(int n) => Neut(Num(n)) + " " + Plural(Math.Abs(n) % 100, "очко", "очка", "очков");

        /// <summary>
        /// Uses feminine forms, so 2 cards spell as "две".
        /// </summary>
        public static string Cards(int n) => Fem(Num(n)) + " " + Plural(n, "карта", "карты", "карт");

        public static string Seconds(int n) => Plural(n, "секунда", "секунды", "секунд");

        /// <summary>
        /// Collective numerals for 2..6 seats; any other count falls back to the number followed by
        /// a noun.
        /// </summary>
        public static string Count(int n) => n switch { 2 => "двое", 3 => "трое", 4 => "четверо", 5 => "пятеро", 6 => "шестеро", _ => Num(n) + " игроков" };

        /// <summary>
        /// Only 2 and 4 have their own words; every other value reads as three by three, the
        /// default field.
        /// </summary>
        public static string Size(int n) => n switch { 2 => "два на два", 4 => "четыре на четыре", _ => "три на три" };

        /// <summary>
        /// Ordinals for rows and columns up to the fourth; any higher index also reads as fourth,
        /// and the largest 4x4 grid never goes past it.
        /// </summary>
        public static string Row(int i) => i switch { 0 => "первый", 1 => "второй", 2 => "третий", _ => "четвёртый" };
        public static string Slot(int i) => i switch { 0 => "первое", 1 => "второе", 2 => "третье", _ => "четвёртое" };

        /// <summary>
        /// Ordinals up to the tenth round; later rounds are read as plain numbers.
        /// </summary>
        public static string Round(int n) => n switch
        {
            1 => "первый",
            2 => "второй",
            3 => "третий",
            4 => "четвёртый",
            5 => "пятый",
            6 => "шестой",
            7 => "седьмой",
            8 => "восьмой",
            9 => "девятый",
            10 => "десятый",
            _ => Num(n),
        };
    }
}
