/*
 * Implements reversi as a game module: the outer class publishes the game's description, setup
 * options and key actions, and CreateSession builds a Session that holds all per-game state. The
 * session keeps the board as a flat row-major int array in which 0 is empty and 1 or 2 is a black
 * or white disc, and every rule check goes through Flips, which Legal, DoMove, the speech helpers,
 * the bot and Render all call. Key dispatches presses; most handlers queue sentences with Talk,
 * and Key then speaks them as one utterance with Flush, while cursor moves and row or column
 * readouts go straight to the pressing seat. A bot turn is only scheduled by BotTurn: Tick counts
 * down the delay and then calls BotMove, which picks a random, weighted or searched move. Start
 * has to run before Key, Tick, Status or Render, because the board array stays empty until NewGame
 * allocates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Reversi;

// Игра «Реверси», она же «Отелло». На квадратной доске играют чёрными и белыми
// дисками: поставив диск на пустую клетку, ты обставляешь диски соперника
// с двух сторон, и все они переворачиваются и становятся твоими. Выигрывает
// тот, у кого к концу партии больше дисков. Ходить можно куда угодно, лишь бы
// была перевёрнута хоть одна фишка. Углы перевернуть нельзя, поэтому они дорого
// стоят — кто взял угол, тот и держит край поля.
public sealed class ReversiGame : IGameModule
{
    /// <summary>
    /// A single identifier reused as the module Id, inside GameInfo and as the game key in every
    /// award call.
    /// </summary>
    public const string GameId = "reversi";
    public string Id => GameId;

    /// <summary>
    /// Number words indexed by value for 0 to 19; Num only falls through to Tens from 20 up.
    /// </summary>
    static readonly string[] Ones = new[]
    {
        "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь",
        "девять", "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать",
        "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать"
    };
    /// <summary>
    /// Tens words indexed by the tens digit; slots 0 and 1 stay empty because numbers below 20
    /// never reach this table.
    /// </summary>
    static readonly string[] Tens = new[]
    {
        "", "", "двадцать", "тридцать", "сорок", "пятьдесят",
        "шестьдесят", "семьдесят", "восемьдесят", "девяносто"
    };
    /// <summary>
    /// Ordinal words for 0-based board indices 0 to 9, which covers the largest ten-by-ten board.
    /// </summary>
    static readonly string[] Places = new[]
    {
        "первый", "второй", "третий", "четвёртый", "пятый", "шестой",
        "седьмой", "восьмой", "девятый", "десятый"
    };

    /// <summary>
    /// Returns the words for 0 to 99 and plain digits from 100 up; negatives read as zero. For 34:
    /// tens = 3 and ones = 4, giving Tens[3] + " " + Ones[4]. For 40 the ones word is dropped. For
    /// 100, tens = 10 fails the length check and the result is "100".
    /// </summary>
    public static string Num(int n)
    {
        if (n < 0) return "ноль";
        if (n < Ones.Length) return Ones[n];
        var tens = n / 10;
        var ones = n % 10;
        if (tens < Tens.Length)
            return ones == 0 ? Tens[tens] : Tens[tens] + " " + Ones[ones];
        return n.ToString();
    }

    /// <summary>
    /// Turns a 0-based row or column index into an ordinal word; past the table it falls back to
    /// 1-based digits, so index 10 reads as "11".
    /// </summary>
    static string Ord(int i) => i >= 0 && i < Places.Length ? Places[i] : (i + 1).ToString();

    /// <summary>
    /// Upper-cases only the first character so a cell description can open a sentence; an empty
    /// string is returned unchanged.
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    /// <summary>
    /// Hands the count and the three noun forms for disc to Cards.Plural.
    /// </summary>
    static string Discs(int n) => Cards.Plural(n, "диск", "диска", "дисков");

    static string MovesW(int n) => Cards.Plural(n, "ход", "хода", "ходов");

    /// <summary>
    /// Static description of the game: one or two players, a bot, hot-seat and network play are
    /// declared here, and Rules and RulesForSighted carry the player-facing texts.
    /// </summary>
    public GameInfo Info { get; } = new GameInfo
    {
        Id = GameId,
        Title = "Реверси",
        Author = "Игротека",
        Summary = "Переворачивать диски соперника, обставляя их со своих двух сторон: чьих "
                  + "дисков к концу больше, тот и победил. Можно играть с компьютером, "
                  + "вдвоём за одним компьютером или по сети.",
        MinPlayers = 1,
        MaxPlayers = 2,
        Genres = new[] { "логика", "стратегия" },
        MinLevel = 1,
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Rules = "Реверси (её ещё зовут «Отелло») — игра на переворачивание дисков. Диск ставится на "
                + "пустую клетку, и если между ним и уже стоящим вашим диском оказались диски соперника "
                + "в один ряд, то все они переворачиваются и становятся вашими. Ряд считается в любую "
                + "сторону: по горизонтали, по вертикали и по диагонали. Ходить можно только туда, где "
                + "хоть один диск соперника обставляется с двух сторон, — таких мест обычно несколько. "
                + "Если ходить некуда, ход переходит сопернику; когда некуда обоим, партия кончается и "
                + "считаются диски. Углы перевернуть нельзя, поэтому они держат край поля: забрать "
                + "угол — обычно и значит выиграть партию. Игра читает клетку под курсором вместе с "
                + "тем, можно ли туда походить и сколько дисков перевернётся, а клавиша М переводит "
                + "курсор прямо на допустимые ходы — по полю восемь на восемь стрелками ходить долго. "
                + "По сети один игрок открывает стол у себя, второй подключается к нему по адресу: "
                + "чёрные диски за первым игроком, белые за вторым, ходят по очереди.",
        RulesForSighted = "РЕВЕРСИ (ОТЕЛЛО)\n\nЧто это\nИгра на переворачивание дисков. Играют один против компьютера или двое "
                + "за одним компьютером; есть и одиночная раскладка на шесть на шесть.\n\nПравила\nДиск ставится только на пустую клетку "
                + "и только туда, где он обставляет хотя бы один диск соперника: между новым диском и вашим уже стоящим диском должны оказаться диски "
                + "соперника в один ряд — по горизонтали, вертикали или диагонали. Все диски соперника, оказавшиеся обставленными, переворачиваются и "
                + "становятся вашими. Ход обязателен: если ходов нет, ход переходит сопернику, а если и ему некуда — партия кончается.\n\nПобеда\nКогда "
                + "некуда ходить обоим, считаются диски. У кого их больше — тот и победил. Углы поля перевернуть нельзя: кто держит углы, тот держит и "
                + "края.\n\nУправление\nСтрелки водят курсор, Энтер ставит диск, М переводит курсор на следующий допустимый ход, Z отменяет ход "
                + "(вместе с ответом компьютера; отмена уменьшает очки). Эф2 читает ряд, Эф3 — столбец, Эф4 — обстановку, Эф5 — подсказка (уменьшает "
                + "очки), Эф7 — счёт, Эф1 — справка. Эскейп — выход с подтверждением.",
        Version = "0.1"
    };

    /// <summary>
    /// Option values are read by index in Session.Start: size 0, 1 and 2 become boards of 6, 8 and
    /// 10, and any other value falls back to 8. first = 1 makes the bot take black in single-player
    /// games.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } = new[]
    {
        new GameOption
        {
            Key = "size", Title = "Размер поля",
            Values = new[] { "шесть на шесть", "восемь на восемь", "десять на десять" },
            Default = 1,
            Note = "Классическое поле — восемь на восемь. На шести на шесть партия "
                   + "короче и проще, на десяти на десяти длиннее и просторнее."
        },
        new GameOption
        {
            Key = "first", Title = "Кто ходит первым",
            Values = new[] { "вы первым", "компьютер первым" },
            Default = 0,
            Note = "Чёрные диски ходят первыми, и первый ход даёт небольшое преимущество. "
                   + "Если первым ходит компьютер, вы играете белыми. В игре вдвоём эта "
                   + "настройка не спрашивается."
        }
    };

    /// <summary>
    /// Declared key bindings; Session.Key dispatches on the raw key code and character rather than
    /// on these identifiers, and it also accepts the Cyrillic letter on the M key for the next-move
    /// action.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } = new[]
    {
        GameAction.Special("place", "Поставить диск", KeyCode.Enter),
        GameAction.Letter("next", "Следующий допустимый ход", 'm'),
        GameAction.Letter("undo", "Отменить ход", 'z'),
        GameAction.Special("row", "Прочитать ряд", KeyCode.F2),
        GameAction.Special("col", "Прочитать столбец", KeyCode.F3),
        GameAction.Special("known", "Обстановка", KeyCode.F4),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
        GameAction.Special("score", "Счёт", KeyCode.F7)
    };

    /// <summary>
    /// Each host gets its own Session; apart from the static tables, nothing is shared between
    /// sessions.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    // ------------------------------------------------------------------ сессия

    sealed class Session : IGameSession, ITurnGame
    {
        IGameHost _host;

        /// <summary>
        /// Cell values stored in the board array; 0 marks an empty cell, and Other swaps the two
        /// colours.
        /// </summary>
        const int Black = 1, White = 2;

        /// <summary>
        /// Dr and Dc are read in pairs by index. Together they list the eight neighbour steps
        /// around a cell and leave out (0, 0); index 0 is (-1, -1), up and to the left.
        /// </summary>
        static readonly int[] Dr = { -1, -1, -1, 0, 0, 1, 1, 1 };
        static readonly int[] Dc = { -1, 0, 1, -1, 1, -1, 0, 1 };

        int _n;              // сторона поля
        int[] _cell;         // 0, Black или White
        int _cur;            // клетка под курсором, 0-основанная линейная
        readonly int[] _look = new int[2];   // курсор того, кто по сети ждёт своего хода
        int _turn;           // чей ход: Black или White
        int _human;          // за какой цвет играет человек
        bool _hotseat;       // оба ходят за одним компьютером
        bool _online;        // партия идёт по сети

        /// <summary>
        /// Bot strength from the host setup: 1 plays a random legal move, 3 searches four plies,
        /// and any other value uses the one-move weighting.
        /// </summary>
        int _level;
        /// <summary>
        /// Counted per game and subtracted from the points in GameOver; NewGame resets both.
        /// </summary>
        int _hints, _undos;
        int _passes;         // сколько раз чей-то ход перешёл сопернику

        /// <summary>
        /// Number of games started in this session, used in spoken summaries. It and the win, loss
        /// and draw tallies survive NewGame.
        /// </summary>
        int _deals;
        int _wins, _losses, _draws;
        /// <summary>
        /// Play time in the units Tick receives, which Time() reports as seconds; it stops growing
        /// once the game is over.
        /// </summary>
        double _time;
        bool _over;

        /// <summary>
        /// While true, a bot move is pending and _botAt holds the remaining delay that Tick counts
        /// down.
        /// </summary>
        bool _botThinking;
        double _botAt;

        // Лента клеток до хода человека: туда и возвращает Z, вместе с ответом
        // компьютера.
        readonly List<(int[] cells, int turn)> _history;
        /// <summary>
        /// Sentences queued by Talk until Flush speaks them together.
        /// </summary>
        readonly List<string> _said;

        /// <summary>
        /// Starts with an empty board so nothing can be read before Start; the real size, mode and
        /// level come from the host setup there.
        /// </summary>
        public Session(IGameHost host)
        {
            _host = host;
            _n = 8;
            _cell = Array.Empty<int>();
            _turn = Black;
            _human = Black;
            _level = 2;
            _said = new List<string>();
            _history = new List<(int[], int)>();
        }

        /// <summary>
        /// Seat 0 plays black and seat 1 plays white; -1 after the game ends means no seat is to
        /// move.
        /// </summary>
        public int TurnSeat => _over ? -1 : (_turn == Black ? 0 : 1);

        // Курсор нажавшего: у того, кто ходит, — _cur, у ждущего по сети — свой.
        ref int Cursor => ref _online && _host.Seat != TurnSeat ? ref _look[_host.Seat] : ref _cur;

        /// <summary>
        /// Uses the host's player name for a seat when one exists and is non-empty, otherwise a
        /// generic first or second player label.
        /// </summary>
        string Name(int seat)
        {
            var names = _host.Players;
            return seat < names.Count && names[seat].Length > 0
                ? names[seat]
                : (seat == 0 ? "Первый игрок" : "Второй игрок");
        }

        void Talk(string text) => _said.Add(text);

        /// <summary>
        /// Joins all queued sentences with spaces into one interrupting utterance, so a move, its
        /// consequences and the next prompt are heard together; an empty queue speaks nothing.
        /// </summary>
        void Flush()
        {
            if (_said.Count == 0) return;
            _host.Say(string.Join(" ", _said), interrupt: true);
            _said.Clear();
        }

        int Count => _n * _n;

        /// <summary>
        /// Board cells are numbered row-major: index = row * _n + column, so on an 8x8 board index
        /// 19 is row 2, column 3.
        /// </summary>
        int Row(int i) => i / _n;
        int Col(int i) => i % _n;

        static int Other(int who) => who == Black ? White : Black;

        /// <summary>
        /// Both parts are 0-based indices turned into ordinal words; index 19 on 8x8 reads as third
        /// row, fourth column.
        /// </summary>
        string Where(int i) => Ord(Row(i)) + " ряд, " + Ord(Col(i)) + " столбец";

        // Диски соперника, которые перевернёт ход `who` на клетку `idx`: в каждом
        // из восьми направлений идут подряд диски соперника, а за ними стоит свой.
        List<int> Flips(int[] b, int idx, int who)
        {
            // Works on any board array, not only _cell, so the search can test moves on its own
            // copies.
            var done = new List<int>();
            // An occupied or out-of-range cell yields no flips. That is why a non-empty result
            // alone marks a legal move, and why callers must compute flips before placing the
            // disc.
            if (idx < 0 || idx >= b.Length || b[idx] != 0) return done;
            int r0 = Row(idx), c0 = Col(idx);
            int other = Other(who);
            for (int d = 0; d < 8; d++)
            {
                // Start one step away from the target and walk while the cells hold opponent
                // discs, collecting them as a candidate run.
                int r = r0 + Dr[d], c = c0 + Dc[d];
                var run = new List<int>();
                while (r >= 0 && r < _n && c >= 0 && c < _n && b[r * _n + c] == other)
                {
                    run.Add(r * _n + c);
                    r += Dr[d];
                    c += Dc[d];
                }
                // The run counts only if it is non-empty and ends, still on the board, at a disc
                // of the mover; a run that reaches the edge or an empty cell flips nothing.
                // Example: target (3,2), white at (3,3) and (3,4), black at (3,5). Walking right,
                // the run is two whites ending on black, so both flip; with (3,5) empty, nothing
                // flips in that direction.
                if (run.Count > 0 && r >= 0 && r < _n && c >= 0 && c < _n && b[r * _n + c] == who)
                    done.AddRange(run);
            }
            return done;
        }

        /// <summary>
        /// Collects every empty cell that flips at least one disc for the given side. The scan runs
        /// in index order, so the list is sorted ascending; FirstLegal, Next and the tie-breaking
        /// in the bot's choices rely on this. An empty list means that side must pass.
        /// </summary>
        List<int> Legal(int[] b, int who)
        {
            var moves = new List<int>();
            for (int i = 0; i < b.Length; i++)
                if (b[i] == 0 && Flips(b, i, who).Count > 0) moves.Add(i);
            return moves;
        }

        // Ставит диск и переворачивает все обставленные.
        void ApplyTo(int[] b, int idx, int who)
        {
            // Flips must be taken before the disc is placed, since Flips returns nothing for an
            // occupied cell.
            var done = Flips(b, idx, who);
            b[idx] = who;
            foreach (int f in done) b[f] = who;
        }

        int CountOf(int[] b, int who)
        {
            int n = 0;
            foreach (int v in b) if (v == who) n++;
            return n;
        }

        int Free(int[] b)
        {
            int n = 0;
            foreach (int v in b) if (v == 0) n++;
            return n;
        }

        /// <summary>
        /// True for the four cells where both the row and the column are on an edge.
        /// </summary>
        bool IsCorner(int i)
        {
            int r = Row(i), c = Col(i);
            return (r == 0 || r == _n - 1) && (c == 0 || c == _n - 1);
        }

        // Клетка рядом с углом по диагонали: с неё угол легко отдать сопернику,
        // поэтому её обычно не берут без нужды (так называемые Х-клетки).
        bool IsXSquare(int i)
        {
            // On 8x8 these are (1,1), (1,6), (6,1) and (6,6).
            int r = Row(i), c = Col(i);
            return (r == 1 || r == _n - 2) && (c == 1 || c == _n - 2);
        }

        // Клетка соседствует с углом по горизонтали или вертикали.
        bool IsCSquare(int i)
        {
            // ce and cc mark an edge row or column, and nr and nc mark the row or column next to
            // an edge. A C-square therefore sits on an edge one step from a corner, such as (0,1)
            // or (1,0), eight cells on any of these boards.
            int r = Row(i), c = Col(i);
            bool ce = r == 0 || r == _n - 1;
            bool cc = c == 0 || c == _n - 1;
            bool nr = r == 1 || r == _n - 2;
            bool nc = c == 1 || c == _n - 2;
            return (ce && nc) || (cc && nr);
        }

        string SizeText => Num(_n) + " на " + Num(_n);

        // ---------------------------------------------------------------- ход

        public void Start()
        {
            // Maps the size option index to the board side; unknown values fall back to the
            // classic 8.
            switch (_host.Setup.Get("size", 1))
            {
                case 0: _n = 6; break;
                case 2: _n = 10; break;
                default: _n = 8; break;
            }
            _online = _host.Setup.IsOnline;
            // Network play is treated as hot-seat: both seats are human, HumanTurn is always true
            // and the bot never moves.
            _hotseat = _host.Setup.HotSeat || _online;
            _level = _host.Setup.BotLevel;
            NewGame();
            // NewGame only queues its greeting; this Flush speaks it.
            Flush();
        }

        void NewGame()
        {
            // A fresh array for the chosen size. Clearing the undo history here keeps Z from
            // restoring a board from the previous game.
            _cell = new int[Count];
            _history.Clear();
            _hints = 0; _undos = 0; _passes = 0;
            _time = 0;
            _over = false; _botThinking = false;
            _deals++;

            // Классическая начальная раскладка: две чёрных по одной диагонали
            // и две белых по другой, точно в центре.
            int lo = _n / 2 - 1, hi = _n / 2;
            // For 8x8, lo = 3 and hi = 4, so white takes cells 27 and 36 and black takes 28 and
            // 35; on 6x6 the rows and columns used are 2 and 3.
            _cell[lo * _n + lo] = White;
            _cell[hi * _n + hi] = White;
            _cell[lo * _n + hi] = Black;
            _cell[hi * _n + lo] = Black;

            // The bot can open only in single-player mode. The human then plays white while black
            // still moves first, so the BotTurn call at the end schedules the bot's first move.
            bool botFirst = !_hotseat && _host.Setup.Get("first", 0) == 1;
            _human = botFirst ? White : Black;
            _turn = Black;

            string who = _online
                ? $"Играете по сети: {Name(0)} за чёрные диски, {Name(1)} за белые. "
                : (_hotseat ? "Играете вдвоём за одним компьютером: один за чёрные диски, "
                              + "другой за белые. "
                              : (botFirst ? "Вы играете белыми, первым ходит компьютер. "
                                          : "Вы играете чёрными, они ходят первыми. "));

            // Puts the cursor on black's lowest-index legal move, so pressing Enter right away
            // makes a valid move.
            _cur = FirstLegal(_turn);
            _host.Cue(GameCue.Choice);
            Talk("Реверси. Поле " + SizeText + ". Ваша цель — перевернуть больше дисков: "
                 + "диск ставится на пустую клетку и обставляет диски соперника с двух "
                 + "сторон, все обставленные становятся вашими. Стрелки водят курсор, "
                 + "Энтер ставит диск, клавиша М переводит курсор на следующий допустимый "
                 + "ход, Эф4 рассказывает обстановку, Эф5 подсказывает. "
                 + who + TurnSpeech() + " " + CellSpeech(_cur));
            _host.Status(Status);
            _host.Log($"Новая партия в реверси: поле {_n} на {_n}.");
            // Only schedules the bot; the move itself happens later, in Tick.
            if (!_hotseat && _turn != _human) BotTurn();
        }

        /// <summary>
        /// Lowest-index legal move for the side, or cell 0 when that side has none.
        /// </summary>
        int FirstLegal(int who)
        {
            var moves = Legal(_cell, who);
            return moves.Count > 0 ? moves[0] : 0;
        }

        string TurnSpeech()
        {
            // In hot-seat the side is named by colour; in single-player it is phrased relative to
            // the human.
            if (_hotseat) return _turn == Black ? "Ход чёрных." : "Ход белых.";
            return _turn == _human ? "Ваш ход." : "Ход соперника.";
        }

        string CellSpeech(int at)
        {
            // Describes a cell from the point of view of the side to move: in hot-seat or network
            // play, "your disc" means a disc of the colour whose turn it is. Returns nothing once
            // the game is over.
            if (_over) return "";
            string what;
            if (_cell[at] != 0)
                what = _cell[at] == _turn ? "ваш диск" : "диск соперника";
            else
            {
                // For an empty cell it also says how many discs a move there would flip, for
                // example three for a move that closes runs of one and two discs in two
                // directions.
                int n = Flips(_cell, at, _turn).Count;
                what = n > 0 ? "пусто, сюда можно походить — перевернёт " + Num(n) + " " + Discs(n) : "пусто, ходить сюда нельзя";
            }
            string corner = IsCorner(at) ? " Это угол поля." : "";
            return Cap(Where(at)) + ": " + what + "." + corner;
        }

        /// <summary>
        /// Short cell state for row and column readouts, again relative to the side to move; an
        /// empty cell without flips is simply empty.
        /// </summary>
        string StateOf(int i)
        {
            if (_cell[i] == _turn) return "ваш диск";
            if (_cell[i] != 0) return "диск соперника";
            int n = Flips(_cell, i, _turn).Count;
            return n > 0 ? "можно, перевернёт " + Num(n) + " " + Discs(n) : "пусто";
        }

        /// <summary>
        /// True whenever a human should move now: always in hot-seat and network play, otherwise
        /// only on the human's colour.
        /// </summary>
        bool HumanTurn => _hotseat || _turn == _human;

        // ------------------------------------------------------------ действия

        void Place()
        {
            // Refusals are checked in order: finished game, pending bot move, wrong network seat,
            // occupied cell, then a cell that flips nothing.
            if (_over)
            {
                Talk("Партия кончена. Энтер — новая партия, Эскейп — выход.");
                return;
            }
            if (_botThinking)
            {
                Talk("Компьютер ещё не сходил — подождите.");
                return;
            }
            // A waiting network player hears the refusal alone, through SayTo. Only the seat to
            // move gets past this check, so _cur below is that player's cursor.
            if (_online && _host.Seat != TurnSeat)
            {
                _host.SayTo(_host.Seat, "Сейчас ход " + Name(TurnSeat) + ".", true);
                return;
            }
            if (_cell[_cur] != 0)
            {
                _host.Cue(GameCue.Wrong);
                Talk(Cap(Where(_cur)) + " — клетка занята: там "
                     + (_cell[_cur] == _turn ? "ваш диск" : "диск соперника")
                     + ". Диск ставится только на пустую клетку.");
                return;
            }
            var taken = Flips(_cell, _cur, _turn);
            if (taken.Count == 0)
            {
                _host.Cue(GameCue.Wrong);
                Talk(Cap(Where(_cur)) + ": ходить сюда нельзя — ни один диск соперника не "
                     + "обставляется с двух сторон. Клавиша М переводит курсор на допустимые "
                     + "ходы, Эф4 перечисляет их все.");
                return;
            }
            // Перед ходом человека запоминаем поле, чтобы Z мог к нему вернуться.
            if (HumanTurn)
            {
                // Saves the board and the side to move before the human's disc goes down. Bot
                // moves never pass through Place, so one undo steps back past the bot's reply as
                // well. At most 60 snapshots are kept, and the oldest is dropped first.
                _history.Add(((int[])_cell.Clone(), _turn));
                while (_history.Count > 60) _history.RemoveAt(0);
            }
            DoMove(_cur, _turn);
        }

        void DoMove(int idx, int who)
        {
            // Flips are taken first for the same reason as in ApplyTo, and the list is also needed
            // for the spoken report.
            var flips = Flips(_cell, idx, who);
            ApplyTo(_cell, idx, who);
            // The cursor follows the last move, so after a bot move it rests on the bot's disc.
            _cur = idx;
            _host.Cue(GameCue.Select);
            Talk(MoveSpeech(idx, flips, who));
            // A full board ends the game at once, without checking whose move it would be.
            if (_cell.Count(v => v != 0) == Count)
            {
                GameOver();
                return;
            }
            NextTurn();
        }

        string MoveSpeech(int idx, List<int> flips, int who)
        {
            // Names at most six flipped cells and sums up the rest: nine flips give six cell names
            // followed by "и ещё 3".
            string me = _hotseat ? (who == Black ? "Чёрный диск" : "Белый диск")
                                 : (who == _human ? "Ваш диск" : "Диск соперника");
            if (flips.Count == 0)
                return me + ": " + Where(idx) + ".";
            var names = new List<string>();
            for (int i = 0; i < flips.Count && i < 6; i++) names.Add(Where(flips[i]));
            string list = string.Join("; ", names);
            if (flips.Count > 6) list += $" и ещё {flips.Count - 6}";
            return me + ": " + Where(idx) + ". Перевернул "
                   + Num(flips.Count) + " " + Discs(flips.Count) + ": " + list + ".";
        }

        void NextTurn()
        {
            // Hands the move to the opponent if the opponent has a legal move. Otherwise _turn
            // stays, and the current side moves again, counted as a pass.
            int other = Other(_turn);
            // Ход обязателен: если ходить некуда, он переходит тому, у кого
            // ходы есть. Только когда нельзя обоим, партия кончена.
            if (Legal(_cell, other).Count == 0)
            {
                if (Legal(_cell, _turn).Count == 0)
                {
                    GameOver();
                    return;
                }
                _passes++;
                Talk(PassSpeech(other) + " " + TurnSpeech());
            }
            else
                _turn = other;

            // Reached only when _turn has a legal move, since both branches above guarantee it; a
            // bot side is scheduled, a human side is prompted.
            if (!HumanTurn)
            {
                BotTurn();
                return;
            }
            // Теперь он ходит: ставим курсор на первый допустимый ход.
            var moves = Legal(_cell, _turn);
            // The checks above guarantee moves is not empty here, so moves[0] exists.
            _cur = moves[0];
            int disks = _cell.Count(v => v != 0);
            // Counts are spoken from the point of view of the side to move; disc counts are
            // inserted as digits, and only the move count goes through Num.
            Talk("У вас дисков " + CountOf(_cell, _turn) + ", у соперника "
                 + CountOf(_cell, Other(_turn)) + ", свободных клеток " + (Count - disks) + ". "
                 + "Ходов " + Num(moves.Count) + ". " + CellSpeech(_cur));
            _host.Status(Status);
        }

        string PassSpeech(int who)
        {
            if (_hotseat)
                return who == Black ? "У чёрных нет хода — пропускают." : "У белых нет хода — пропускают.";
            return who == _human ? "У вас нет хода — пропускаете." : "У соперника нет хода — он пропускает.";
        }

        void BotTurn()
        {
            // The 0.6 delay is in Tick's time units. The announcement is only queued and is spoken
            // by whichever caller flushes next.
            _botThinking = true;
            _botAt = 0.6;
            _host.Cue(GameCue.Busy);
            Talk("Ход компьютера.");
        }

        void BotMove()
        {
            // A pending move is dropped if the game has ended or the turn has become human in the
            // meantime.
            if (_over || HumanTurn) return;
            var moves = Legal(_cell, _turn);
            // With no legal move the bot passes through NextTurn, which also detects the end of
            // the game.
            if (moves.Count == 0)
            {
                NextTurn();
                return;
            }
            // The level selects the strategy: 1 random, 3 a four-ply alpha-beta search, anything
            // else the single-move weighting.
            int pick = _level switch
            {
                1 => moves[Random.Shared.Next(moves.Count)],
                3 => BestBySearch(moves, _turn, 4),
                _ => BestByWeight(moves, _turn)
            };
            DoMove(pick, _turn);
        }

        /// <summary>
        /// Positional bonuses added in Weight. A corner outweighs any number of flips possible on
        /// these boards, and the diagonal X-square is penalised twice as hard as the edge C-square.
        /// </summary>
        const double Corner = 1000, Adjacent = -300, C = -150;

        double Weight(int[] b, int idx, int who)
        {
            // Ten points per flipped disc plus one positional bonus, checked in the order corner,
            // X-square, C-square. A corner with two flips scores 1020; an X-square flipping five
            // scores 50 - 300 = -250; a C-square flipping three scores 30 - 150 = -120.
            var flips = Flips(b, idx, who);
            double w = flips.Count * 10.0;
            if (IsCorner(idx)) w += Corner;
            else if (IsXSquare(idx)) w += Adjacent;
            else if (IsCSquare(idx)) w += C;
            return w;
        }

        int BestByWeight(List<int> moves, int who)
        {
            // Picks the highest weight. The strict comparison keeps the earliest, lowest-index
            // move on ties, and the start at negative infinity means the first move is always
            // taken; moves must be non-empty.
            int best = moves[0];
            double bestW = double.NegativeInfinity;
            foreach (int m in moves)
            {
                double w = Weight(_cell, m, who);
                if (w > bestW) { bestW = w; best = m; }
            }
            return best;
        }

        int BestBySearch(List<int> moves, int who, int depth)
        {
            // Root of the negamax search: each legal move is applied to a copy of the board and
            // scored as the negation of the opponent's best reply, searched depth - 1 further
            // plies with a full window each time.
            int best = moves[0];
            double bestScore = double.NegativeInfinity;
            foreach (int m in moves)
            {
                var b = (int[])_cell.Clone();
                ApplyTo(b, m, who);
                double s = -Search(b, Other(who), depth - 1, double.NegativeInfinity,
                    double.PositiveInfinity);
                if (s > bestScore) { bestScore = s; best = m; }
            }
            return best;
        }

        double Search(int[] b, int who, int depth, double alpha, double beta)
        {
            // Negamax with alpha-beta pruning: the result is always from the viewpoint of who, and
            // a child's score is negated, with the window swapped and negated. The loop stops as
            // soon as alpha reaches beta.
            var moves = Legal(b, who);
            if (moves.Count == 0)
            {
                // Хода нет: либо игра кончилась, либо ход переходит сопернику.
                if (Legal(b, Other(who)).Count == 0)
                    return EndScore(b, who);
                // A pass hands the move over at the same depth, so forced passes do not use up
                // search plies.
                return -Search(b, Other(who), depth, -beta, -alpha);
            }
            // Positions at the depth limit are judged by Eval. Finished positions are caught
            // above, before this check, so they always get the exact EndScore.
            if (depth <= 0) return Eval(b, who);
            double best = double.NegativeInfinity;
            foreach (int m in moves)
            {
                var nb = (int[])b.Clone();
                ApplyTo(nb, m, who);
                double s = -Search(nb, Other(who), depth - 1, -beta, -alpha);
                if (s > best) best = s;
                if (best > alpha) alpha = best;
                if (alpha >= beta) break;
            }
            return best;
        }

        double EndScore(int[] b, int who)
        {
            // Finished games score far beyond any Eval value, so a proven win or loss dominates
            // the search. 40 discs to 24 gives 10016, 24 to 40 gives -10016, and an equal count
            // gives 0.
            int diff = CountOf(b, who) - CountOf(b, Other(who));
            return diff > 0 ? 10000 + diff : (diff < 0 ? -10000 + diff : 0);
        }

        double Eval(int[] b, int who)
        {
            // Heuristic from who's side: corners weigh most, then the number of legal moves, then
            // the raw disc count. One corner to none, eight moves to five and 20 discs to 18 give
            // 100 + 18 + 3 = 121.
            int mine = 0, theirs = 0, mineCorner = 0, theirCorner = 0;
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] == who)
                {
                    mine++;
                    if (IsCorner(i)) mineCorner++;
                }
                else if (b[i] != 0)
                {
                    theirs++;
                    if (IsCorner(i)) theirCorner++;
                }
            }
            int myMoves = Legal(b, who).Count;
            int theirMoves = Legal(b, Other(who)).Count;
            return 100.0 * (mineCorner - theirCorner)
                   + 6.0 * (myMoves - theirMoves)
                   + 1.5 * (mine - theirs);
        }

        // ------------------------------------------------------- чтение клеток

        void SayRow()
        {
            // Reads the row under the pressing player's own cursor and answers only that seat
            // through SayTo, not through the Talk queue.
            int r = Row(Cursor);
            var parts = new List<string>();
            for (int c = 0; c < _n; c++)
                parts.Add(Ord(c) + " столбец — " + StateOf(r * _n + c));
            _host.Cue(GameCue.Focus);
            _host.SayTo(_host.Seat, Cap(Ord(r)) + " ряд. " + string.Join(". ", parts) + ".", true);
        }

        void SayCol()
        {
            // Same as SayRow, but for the column under the caller's cursor.
            int c = Col(Cursor);
            var parts = new List<string>();
            for (int r = 0; r < _n; r++)
                parts.Add(Ord(r) + " ряд — " + StateOf(r * _n + c));
            _host.Cue(GameCue.Focus);
            _host.SayTo(_host.Seat, Cap(Ord(c)) + " столбец. " + string.Join(". ", parts) + ".", true);
        }

        void SayKnown()
        {
            // Unlike the row and column readouts, this summary is queued with Talk and spoken by
            // Key's Flush.
            int blackN = CountOf(_cell, Black), whiteN = CountOf(_cell, White);
            var moves = Legal(_cell, _turn);
            string head = _hotseat
                ? $"Обстановка. Партия {_deals}. Чёрных {blackN}, белых {whiteN}, "
                  + $"свободных клеток {Free(_cell)}. Ход {(_turn == Black ? "чёрных" : "белых")}."
                : $"Обстановка. Партия {_deals}. У вас дисков {CountOf(_cell, _human)}, "
                  + $"у соперника {CountOf(_cell, Other(_human))}, свободных клеток {Free(_cell)}. "
                  + (_turn == _human ? "Ваш ход." : "Ход соперника.");
            // At most eight moves are read out in full, each with its flip count.
            string go = moves.Count == 0
                ? "Ходить некуда: придётся пропустить ход."
                : ("Можно походить. Ходов " + Num(moves.Count) + ": " + MoveList(moves, 8) + ".");
            var corners = new List<string>();
            // The four corner indices, for example 0, 7, 56 and 63 on 8x8.
            int[] cs = { 0, _n - 1, (_n - 1) * _n, Count - 1 };
            foreach (int i in cs)
            {
                string v = _cell[i] == 0 ? "пусто" : (_cell[i] == Black ? "чёрный" : "белый");
                corners.Add(Where(i) + " — " + v);
            }
            string corner = "Углы: " + string.Join("; ", corners) + ".";
            _host.Cue(GameCue.Focus);
            Talk(head + " " + go + " " + corner);
        }

        string MoveList(List<int> moves, int cap)
        {
            // Lists up to cap moves with the number of discs each would flip, then the remainder:
            // 11 moves with cap 8 end with "; и ещё 3".
            var parts = new List<string>();
            for (int i = 0; i < moves.Count && i < cap; i++)
                parts.Add(Where(moves[i]) + " — перевернёт "
                          + Num(Flips(_cell, moves[i], _turn).Count) + " "
                          + Discs(Flips(_cell, moves[i], _turn).Count));
            string list = string.Join("; ", parts);
            if (moves.Count > cap) list += $"; и ещё {moves.Count - cap}";
            return list;
        }

        void SayScore()
        {
            _host.Cue(GameCue.Focus);
            // One spoken summary of the current game and the session's results.
            Talk($"Партия {_deals}. Поле {SizeText}. Чёрных {CountOf(_cell, Black)}, "
                 + $"белых {CountOf(_cell, White)}, свободных клеток {Free(_cell)}, "
                 + $"ходов {Num(Legal(_cell, _turn).Count)}, подсказок {_hints}, отмен {_undos}, "
                 + $"пропусков хода {_passes}, время {Time()}. "
                 + $"Побед {_wins}, ничьих {_draws}, поражений {_losses}.");
        }

        string Time()
        {
            // Rounds to whole seconds and splits off minutes: 125.4 becomes "2 мин 5 с"; under a
            // minute only seconds are said.
            int sec = (int)Math.Round(_time);
            int m = sec / 60;
            sec %= 60;
            return m > 0 ? $"{m} мин {sec} с" : $"{sec} с";
        }

        void Hint()
        {
            if (_over) { Talk("Партия кончена. Энтер — новая партия, Эскейп — выход."); return; }
            if (_botThinking) { Talk("Сейчас ходит компьютер — подсказка подождёт."); return; }
            // Suggests a move for the side to move.
            var moves = Legal(_cell, _turn);
            if (moves.Count == 0)
            {
                _host.Cue(GameCue.Wrong);
                Talk("Ходить некуда: ни одна пустая клетка не обставляет диски соперника. "
                     + "Ход перейдёт сопернику.");
                return;
            }
            // The hint always uses the one-move weighting, whatever the bot level.
            int best = BestByWeight(moves, _turn);
            int n = Flips(_cell, best, _turn).Count;
            // The largest flip count among all legal moves, used to tell whether the suggestion is
            // also the greediest move.
            int max = moves.Max(m => Flips(_cell, m, _turn).Count);
            // The explanation follows Weight's priorities: corner, then X-square, then most flips
            // when that is more than one; otherwise a generic line.
            string why = IsCorner(best)
                ? "Это угол поля — его уже никто не перевернёт, и он держит край."
                : (IsXSquare(best)
                    ? "Клетка рядом с углом по диагонали: соперник может ответить "
                      + "углом, но сейчас это самый выгодный ход."
                    : (n == max && n > 1
                        ? $"Этот ход переворачивает больше всех — {Num(n)} {Discs(n)}."
                        : "Зато не отдаёт угол сопернику."));
            // Counted only when a hint is actually given; each one lowers the final points.
            _hints++;
            _host.Cue(GameCue.Hint);
            Talk("Подсказка: " + Where(best) + " — перевернёт " + Num(n) + " " + Discs(n)
                 + ". " + why + " Подсказки уменьшают очки за партию.");
        }

        // Отменяет ход человека вместе с ответом компьютера; каждая отмена
        // уменьшает очки за партию.
        void Undo()
        {
            if (_over) { Talk("Партия кончена. Энтер — новая партия, Эскейп — выход."); return; }
            if (_history.Count == 0)
            {
                _host.Cue(GameCue.Wrong);
                Talk("Отменять нечего: вы ещё не сделали ни одного хода.");
                return;
            }
            // Pops the newest snapshot. The stored array is the clone taken in Place, so it can
            // become the live board directly.
            var snap = _history[_history.Count - 1];
            _history.RemoveAt(_history.Count - 1);
            _cell = snap.cells;
            _turn = snap.turn;
            // Cancels any pending bot move, so the bot does not answer on the restored board
            // before the human moves again.
            _botThinking = false; _botAt = 0;
            _undos++;
            // The cursor goes to the first legal move of the restored position.
            _cur = FirstLegal(_turn);
            _host.Cue(GameCue.Cancel);
            Talk("Ход отменён. " + (_hotseat
                ? $"Чёрных {CountOf(_cell, Black)}, белых {CountOf(_cell, White)}. " + TurnSpeech()
                : $"У вас дисков {CountOf(_cell, _human)}, у соперника "
                  + $"{CountOf(_cell, Other(_human))}. " + TurnSpeech())
                 + " Каждая отмена уменьшает очки. " + CellSpeech(_cur));
            _host.Status(Status);
        }

        void Next()
        {
            if (_over) { Talk("Партия кончена. Энтер — новая партия, Эскейп — выход."); return; }
            if (_botThinking) { Talk("Компьютер ещё не сходил."); return; }
            var moves = Legal(_cell, _turn);
            if (moves.Count == 0)
            {
                _host.Cue(GameCue.Wrong);
                Talk("Допустимых ходов нет.");
                return;
            }
            int at = -1;
            // Legal returns moves in ascending index order, so this finds the next legal move
            // after the cursor in reading order. With moves at 19, 26 and 37, a cursor on 26 goes
            // to 37, and a cursor on 40 wraps to 19.
            foreach (int m in moves)
                if (m > Cursor) { at = m; break; }
            bool wrap = at < 0;
            if (wrap) at = moves[0];
            // Writes through Cursor, so a waiting network player moves their own cursor and not
            // the one used by the player to move.
            Cursor = at;
            _host.Cue(GameCue.Focus);
            _host.SayTo(_host.Seat, (wrap ? "Ходы пошли по кругу. " : "")
                 + "Допустимый ход: " + Cap(Where(at)) + " — перевернёт "
                 + Num(Flips(_cell, at, _turn).Count) + " "
                 + Discs(Flips(_cell, at, _turn).Count) + ". Ходов всего "
                 + Num(moves.Count) + ". " + CellSpeech(at), true);
        }

        void GameOver()
        {
            _over = true;
            int blackN = CountOf(_cell, Black), whiteN = CountOf(_cell, White);
            int delta = 0;
            int wins = 0, draws = 0, losses = 0;
            string line;
            // In hot-seat and network play only the colours are compared, and the local win, draw
            // and loss tallies stay zero.
            if (_hotseat)
                line = blackN == whiteN ? "Ничья."
                       : (blackN > whiteN ? "Победили чёрные."
                                            + (_online ? " Это " + Name(0) + "." : "")
                                          : "Победили белые."
                                            + (_online ? " Это " + Name(1) + "." : ""));
            else
            {
                int mine = _human == Black ? blackN : whiteN;
                int theirs = _human == Black ? whiteN : blackN;
                if (mine == theirs) { line = "Ничья."; draws = 1; }
                else if (mine > theirs) { line = "Вы победили."; wins = 1; }
                else { line = "Вы проиграли."; losses = 1; }
            }
            // Пять очков за победу, два за ничью; подсказки и отмены вычитаются,
            // но меньше одного очка не бывает.
            int score = wins == 1 ? Math.Max(1, 5 - _hints - _undos)
                                  : draws == 1 ? Math.Max(1, 2 - _hints - _undos) : 0;
            // One coin for a loss, otherwise points plus two. A win with two hints and one undo
            // scores max(1, 5 - 3) = 2 points and 4 coins; six hints still leave 1 point and 3
            // coins.
            int coins = losses == 1 ? 1 : score + 2;

            // Session tallies, used by the score readout.
            _wins += wins; _draws += draws; _losses += losses;
            _host.Cue(wins == 1 ? GameCue.Win : (losses == 1 ? GameCue.Lose : GameCue.Draw));
            Talk($"Партия окончена. Чёрных {blackN}, белых {whiteN}. {line} "
                 + $"Время {Time()}, подсказок {_hints}, отмен {_undos}."
                 + (_online ? ""
                   : (wins == 1 || draws == 1)
                     ? $" Очков {score}, монет {coins}."
                     : " Очков за проигранную партию не начисляю."));
            // По сети каждому месту — своя награда: место 0 играет чёрными, место 1 — белыми.
            if (_online)
                for (int seat = 0; seat < 2; seat++)
                {
                    // Each seat is rated by its own colour, with the game's shared hint and undo
                    // counts applied to both; a seat that lost gets 1 coin and no points.
                    int my = seat == 0 ? blackN : whiteN, their = seat == 0 ? whiteN : blackN;
                    int pts = my > their ? Math.Max(1, 5 - _hints - _undos) : my == their ? Math.Max(1, 2 - _hints - _undos) : 0;
                    _host.AwardTo(seat, GameId, pts, my < their ? 1 : pts + 2,
                        my > their ? "выигранная партия в реверси" : my == their ? "ничья в реверси" : "проигранная партия в реверси",
                        my > their ? 1 : 0, my == their ? 1 : 0, my < their ? 1 : 0);
                }
            else _host.AwardPoints(GameId, score, coins,
                wins == 1 ? "выигранная партия в реверси"
                          : (draws == 1 ? "ничья в реверси" : "проигранная партия в реверси"),
                wins, draws, losses);
            _host.Status(Status);

            // The answer arrives through a callback outside Key, so the new game's greeting needs
            // its own Flush.
            _host.AskContinue("Сыграть ещё партию в реверси?", ok =>
            {
                if (ok)
                {
                    NewGame();
                    Flush();
                }
                else
                {
                    _host.Say("Выходим из реверси.", interrupt: true);
                    _host.Exit();
                }
            });
        }

        // --------------------------------------------------------- управление

        public void Key(GameKey k)
        {
            // По сети подсказку и отмену, как и Энтер, берёт только тот, чей ход.
            if (_online && TurnSeat >= 0 && _host.Seat != TurnSeat && (k.Code == KeyCode.F5 || k.Code == KeyCode.Char && k.Ch == 'z'))
            {
                // Only the pressing seat hears the refusal.
                _host.SayTo(_host.Seat, "Сейчас ход " + Name(TurnSeat) + ".", true);
                return;
            }
            switch (k.Code)
            {
                case KeyCode.Left: Move(0, -1); break;
                case KeyCode.Right: Move(0, 1); break;
                case KeyCode.Up: Move(-1, 0); break;
                case KeyCode.Down: Move(1, 0); break;
                case KeyCode.Enter: Place(); break;
                case KeyCode.F2: SayRow(); break;
                case KeyCode.F3: SayCol(); break;
                case KeyCode.F4: SayKnown(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F7: SayScore(); break;
                case KeyCode.F1:
                case KeyCode.Help:
                    Talk(Help);
                    break;
                case KeyCode.Char:
                    // Both the Latin m and the Cyrillic letter on the same key jump to the next
                    // legal move; only lowercase z undoes.
                    if (k.Ch is 'm' or 'м') Next();
                    else if (k.Ch == 'z') Undo();
                    break;
                // Other keys neither act nor flush.
                default: return;
            }
            // Speaks everything the handler queued with Talk as one utterance.
            Flush();
        }

        void Move(int dr, int dc)
        {
            // Moves the caller's own cursor one cell. A step off the board is refused with a cue
            // and the cursor stays where it is, with no wrapping.
            int r = Row(Cursor) + dr, c = Col(Cursor) + dc;
            if (r < 0 || r >= _n || c < 0 || c >= _n)
            {
                _host.Cue(GameCue.Wrong);
                return;
            }
            Cursor = r * _n + c;
            _host.Cue(GameCue.Focus);
            // Speaks the new cell to the pressing seat only; the status line still describes _cur.
            _host.SayTo(_host.Seat, CellSpeech(Cursor), true);
            _host.Status(Status);
        }

        public void Tick(double dt)
        {
            // Time stops once the game is over.
            if (_over) return;
            _time += dt;
            if (!_botThinking) return;
            _botAt -= dt;
            if (_botAt > 0) return;
            // Cleared before BotMove because that move can lead through NextTurn straight into
            // another BotTurn when the human has to pass, which sets the flag again.
            _botThinking = false;
            BotMove();
            Flush();
        }

        // ------------------------------------------------------------ текст

        public string Status
        {
            get
            {
                // Describes the board and _cur, the cursor of the side to move, with cell
                // ownership again relative to that side.
                string at = _over ? "партия кончена"
                    : (_cell[_cur] == 0
                        ? (Flips(_cell, _cur, _turn).Count > 0 ? "можно походить" : "пусто")
                        : (_cell[_cur] == _turn ? "ваш диск" : "диск соперника"));
                return $"Реверси {_n} на {_n}. Чёрных {CountOf(_cell, Black)}, белых {CountOf(_cell, White)}. "
                       + $"Курсор: {Where(_cur)} — {at}. "
                       + (_hotseat ? (_turn == Black ? "Ход чёрных" : "Ход белых")
                                   : (_turn == _human ? "Ваш ход" : "Ход соперника"))
                       + $", ходов {Num(Legal(_cell, _turn).Count)}, подсказок {_hints}, время {Time()}.";
            }
        }

        public string Help
        {
            get
            {
                return "Реверси. Диск ставится на пустую клетку и обставляет диски соперника с двух "
                       + "сторон — все обставленные переворачиваются и становятся вашими: по "
                       + "горизонтали, вертикали и по диагонали. Ходить можно только туда, где хоть "
                       + "один диск соперника обставляется. Если ходить некуда, ход переходит "
                       + "сопернику, а когда некуда обоим — партия кончается и считаются диски; у "
                       + "кого больше, тот и победил. Углы перевернуть нельзя, они дороже всего. "
                       + "Стрелки водят курсор по клеткам, Энтер ставит диск, клавиша М переводит "
                       + "курсор на следующий допустимый ход, клавиша Z отменяет ход вместе с ответом "
                       + "компьютера. Эф2 читает ряд, в котором стоит курсор, Эф3 — столбец, Эф4 рассказывает "
                       + "обстановку: сколько дисков у каждого, какие углы заняты и куда можно "
                       + "походить. Эф5 — подсказка (уменьшает очки), Эф7 — счёт партии, Эф1 — эта "
                       + "справка. Эскейп — выход с подтверждением. По сети один игрок открывает стол "
                       + "у себя, второй подключается к нему по адресу: чёрные диски за первым игроком, "
                       + "белые за вторым, ходят по очереди.";
            }
        }

        // ---------------------------------------------------------------- вид

        public void Dispose()
        {
            // Drops the queued speech and the undo snapshots.
            _said.Clear();
            _history.Clear();
        }

        public void Render(IVisualSurface s, double time)
        {
            // Redraws the whole frame from the current state on each call.
            s.Clear(0xFF12211A);
            s.Text(s.Width / 2.0, 10, $"Реверси {_n} на {_n}", 0xFFE8F4EE, 22, bold: true);

            // Поле: клетки сеткой, в каждой диск или пусто. Курсор — рамкой,
            // допустимые ходы — маленьким кружком на пустой клетке.
            double pad = 30;
            // The board is square and fits the narrower dimension. On an 800 by 600 surface, board
            // = min(740, 480) = 480, so an 8x8 cell is 60 wide and ox = 160 centres the board.
            double board = Math.Min(s.Width - pad * 2, s.Height - 120);
            double cell = board / _n;
            double ox = (s.Width - board) / 2;
            // A fixed top offset leaves room for the title.
            double oy = 56;
            for (int r = 0; r < _n; r++)
            {
                for (int c = 0; c < _n; c++)
                {
                    int i = r * _n + c;
                    double x = ox + c * cell, y = oy + r * cell;
                    s.Rect(x, y, cell, cell, 0xFF1E4234, 0xFF2E5A46);
                    // пустая клетка с допустимым ходом — кружок чуть сильнее фона
                    var flips = Flips(_cell, i, _turn);
                    if (_cell[i] == 0 && flips.Count > 0 && !_over)
                        s.Circle(x + cell / 2, y + cell / 2, cell * 0.1, 0x66C8E6C9);
                    if (_cell[i] != 0)
                    {
                        bool black = _cell[i] == Black;
                        // Discs have a radius of 0.34 of a cell, about two thirds of its width.
                        s.Circle(x + cell / 2, y + cell / 2, cell * 0.34,
                            black ? 0xFF14181A : 0xFFF2F5F1,
                            black ? 0xFF3A4145 : 0xFFC6CEC8);
                    }
                    // The cursor frame sits on the cell of _cur, inset by 2 on each side, with a
                    // transparent fill.
                    if (i == _cur)
                        s.Rect(x + 2, y + 2, cell - 4, cell - 4, 0x00000000, 0xFFFFD54F, 3);
                }
            }

            // The disc count and the turn line are drawn just below the board.
            int blackNb = CountOf(_cell, Black), whiteNb = CountOf(_cell, White);
            s.Text(s.Width / 2.0, oy + board + 10,
                $"Чёрные {blackNb} — Белые {whiteNb}", 0xFFDCE8E0, 18);
            s.Text(s.Width / 2.0, oy + board + 34,
                _over ? "Партия кончена" : TurnSpeech(), 0xFFA9C4B7, 16);
        }
    }
}
