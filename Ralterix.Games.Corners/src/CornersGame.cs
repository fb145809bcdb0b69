/*
 * Runs a two-player Corners match for the host. CornersGame describes the game, its options and
 * key bindings, and builds one Session per match, which holds all match state. The board is an
 * array of 64 cells, each zero or the owning seat plus one. Start reads the setup once and builds
 * both corners, and NewGame lays out the pieces. Key and Tick queue most speech through Talk and
 * end with Flush. A move runs Choose or BotMove, then DoMove, then GameOver or NextTurn, and
 * Targets/Walk supply every legal move.
 */
namespace Ralterix.Games.Corners;

using Ralterix.Shared;

/// <summary>
/// Уголки: восемь на восемь, пары противоположных углов и цепочки прыжков.
/// Кто первым переведёт все свои шашки в угол напротив, тот победил.
/// </summary>
public sealed class CornersGame : IGameModule
{
    /// <summary>
    /// Shared by Id, Info.Id and both award calls in GameOver, so the module and its results are
    /// filed under one key.
    /// </summary>
    public const string GameId = "corners";

    public string Id => GameId;

    /// <summary>
    /// HasBot, HotSeatAllowed and Online declare the three modes that Start tells apart through
    /// host.Setup. MinPlayers and MaxPlayers both being 2 matches the two seats the session
    /// indexes.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Уголки",
        Author = "Игротека",
        Summary = "Перевести все свои шашки в противоположный угол доски: шагом на соседнюю " +
                  "клетку и прыжком через шашку, цепочкой прыжков за один ход. " +
                  "Можно играть с компьютером, вдвоём за одним компьютером или по сети.",
        MinPlayers = 2,
        MaxPlayers = 2,
        Genres = ["настольные", "логика", "классика"],
        MinLevel = 1,
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Rules = "Уголки — старинная игра на доске восемь на восемь. Белые стоят в левом верхнем " +
                "углу, чёрные в правом нижнем, и каждый хочет перевести все свои шашки в угол " +
                "напротив. Выигрывает тот, кто сделает это первым. Шашка ходит двумя способами. " +
                "Шаг — на любую соседнюю клетку по прямой или по диагонали, если она пуста. " +
                "Прыжок — через соседнюю клетку, своя там шашка или чужая, всё равно: " +
                "шашка перескакивает её и встаёт на пустую клетку сразу за ней. Прыжки можно " +
                "ставить цепочкой — за один ход шашка перескочит через несколько шашек и уедет " +
                "далеко. Из угла не выпрыгнуть: прыжок возможен, только если за шашкой есть пустая " +
                "клетка. Шашки не бьют и не снимаются с доски — они только мешают и помогают " +
                "прыгать. Ход обязателен; если ходов нет вовсе, ход переходит сопернику. " +
                "По сети один игрок открывает стол у себя, второй подключается к нему по адресу: " +
                "белые за первым игроком, чёрные за вторым, ходят по очереди.",
        RulesForSighted = "УГОЛКИ\n\n" +
            "Поле и начало\n" +
            "Доска восемь на восемь. Белые шашки стоят в левом верхнем углу, чёрные — в правом " +
            "нижнем. Угол занимают шашки треугольником: пять в первом ряду, четыре во втором и три " +
            "в третьем. Цель — перевести все свои шашки в угол напротив.\n\n" +
            "Как ходят шашки\n" +
            "Шаг — на любую из восьми соседних клеток, если она пуста. Прыжок — через соседнюю " +
            "клетку (свою или чужую, это неважно) на пустую клетку прямо за ней. Прыжки ставятся " +
            "цепочкой: за один ход шашка может перескочить несколько шашек подряд. " +
            "Шашки не бьют: с доски ничего не снимается.\n\n" +
            "Победа\n" +
            "Побеждает тот, кто первым займёт своими шашками весь угол напротив. Ход обязателен: " +
            "если ходов нет, ход переходит сопернику.\n\n" +
            "Управление\n" +
            "Стрелки водят курсор по клеткам, курсор называет клетку по-шахматному («бэ три») и " +
            "рассказывает, что на ней стоит. Энтер на своей шашке выбирает её и перечисляет, куда " +
            "ею можно пойти; Энтер на названной клетке делает ход. Пробел снимает выбор, клавиша М " +
            "переводит курсор на следующую шашку, у которой есть ходы. Эф2 читает всю доску по " +
            "рядам, Эф3 — свои шашки и их ходы, Эф4 — счёт, Эф5 — подсказка, Эф7 — последние ходы. " +
            "Эф1 — эта справка, Эскейп — выход с подтверждением.",
        Version = "0.1",
    };

    /// <summary>
    /// Option values are read by position. Start treats index 1 of "corner" as the ten-piece corner
    /// and any other value as twelve. NewGame treats index 0 of "first" as the human taking White.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            // These keys must match the strings passed to host.Setup.Get in Start and NewGame.
            Key = "corner",
            Title = "Угол",
            Values = ["двенадцать шашек", "десять шашек"],
            Default = 0,
            Note = "Классический угол — двенадцать шашек: пять, четыре и три в трёх рядах. " +
                   "Малый угол из десяти шашек (четыре, три, две и одна) делает партию короче.",
        },
        new GameOption
        {
            Key = "first",
            Title = "Кто ходит первым",
            Values = ["вы первым", "компьютер первым"],
            Default = 0,
            Note = "Белые шашки стоят в верхнем углу и ходят первыми. Если первым ходит компьютер, " +
                   "вы играете чёрными. В игре вдвоём эта настройка не спрашивается.",
        },
    ];

    /// <summary>
    /// Key dispatches on KeyCode and the typed character directly, so a binding changed here also
    /// needs the matching case in Key.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("go", "Выбрать шашку и пойти", KeyCode.Enter, ""),
        GameAction.Letter("next", "Следующая шашка с ходами", 'm', ""),
        GameAction.Special("board", "Вся доска", KeyCode.F2, ""),
        GameAction.Special("mine", "Свои шашки и ходы", KeyCode.F3, ""),
        GameAction.Special("score", "Счёт", KeyCode.F4, ""),
        GameAction.Special("hint", "Подсказка", KeyCode.F5, ""),
        GameAction.Special("last", "Последние ходы", KeyCode.F7, ""),
    ];

    /// <summary>
    /// Each call builds an independent Session with its own board, lists and counters. Only the
    /// static direction tables are shared.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>Сессия одной партии в уголки.</summary>
    private sealed class Session(IGameHost host) : IGameSession, IDisposable, ITurnGame
    {
        // Доска восемь на восемь, клетка — число от нуля до шестидесяти трёх:
        // ряд = i / 8, столбец = i % 8. Ряд нуль — верхний, ряд семь — нижний,
        // столбец нуль — левый. Нулевая клетка — левый верхний угол.
        private const int N = 8;

        // Шашки сторон: ноль — свободная клетка, единица — белая, двойка — чёрная.
        private const int White = 0;
        /// <summary>
        /// Seat numbers index _look and host.Players and take part in arithmetic. A seat's piece is
        /// stored on the board as seat + 1, and Other flips between the two values.
        /// </summary>
        private const int Black = 1;

        /// <summary>
        /// Holds 64 cells, each 0 or the owner's seat + 1. NewGame replaces it with a fresh array,
        /// so it stays empty until Start runs.
        /// </summary>
        private int[] _b = [];
        /// <summary>
        /// Cell index 0..63 of the cursor for local play and for the seat on turn online. Choose,
        /// Status, NextPiece and NewGame read or set this field directly rather than through
        /// Cursor.
        /// </summary>
        private int _cur;       // курсор
        /// <summary>
        /// Indexed by host.Seat, 0 or 1. Only Cursor reaches it, and NewGame leaves it as it was.
        /// </summary>
        private readonly int[] _look = new int[2];  // курсор того, кто по сети ждёт своего хода
        /// <summary>
        /// DoMove, NextTurn, NewGame, GameOver and NextPiece all reset it to -1.
        /// </summary>
        private int _sel = -1;  // выбранная шашка или -1
        private int _turn;      // чей ход: 0 белые, 1 чёрные
        /// <summary>
        /// Always White in hot seat and online, where Me and SideWord go by _turn or colour
        /// instead.
        /// </summary>
        private int _human;     // кем играет человек при игре с компьютером
        private bool _hotseat;  // вдвоём за одним компьютером
        /// <summary>
        /// Start also sets _hotseat whenever this is set, so every hot-seat branch applies online
        /// too.
        /// </summary>
        private bool _online;   // по сети: белые за первым, чёрные за вторым
        /// <summary>
        /// Taken from setup. Level 1 picks random moves, 3 or more also weighs the opponent's best
        /// reply, and any other value plays the greedy move.
        /// </summary>
        private int _level = 2;

        private readonly List<string> _said = [];

        /// <summary>
        /// The F7 log. DoMove keeps at most eight lines.
        /// </summary>
        private readonly List<string> _last = [];   // записи последних ходов

        /// <summary>
        /// Both corners are tied to colours, not to whoever is speaking. _home is White's start and
        /// Black's target, and _goal the reverse.
        /// </summary>
        private List<int> _home = [];  // угол владельца
        private List<int> _goal = [];  // противоположный угол по диагонали
        /// <summary>
        /// Pieces per side, and also the size of each corner list. A side therefore wins when
        /// InGoal reaches this number.
        /// </summary>
        private int _big = 12;         // сколько шашек в классическом углу

        /// <summary>
        /// Counts hints from either seat over the match. GameOver subtracts it from the points of
        /// the side or sides being scored.
        /// </summary>
        private int _hints;
        /// <summary>
        /// Accumulated by Tick and only reported at the end of the match.
        /// </summary>
        private double _time;     // секунд в партии
        /// <summary>
        /// Once set, Tick stops, TurnSeat returns -1, and Choose, NextPiece and DoHint refuse to
        /// act until NewGame.
        /// </summary>
        private bool _over;
        private bool _botThinking;
        /// <summary>
        /// Seconds left before Tick runs BotMove. BotTurn sets it to 0.7 and Tick counts it down
        /// while _botThinking is true.
        /// </summary>
        private double _botAt;

        // ---- раскладка углов ----

        // Позиция i-й шашки сидящего в углу считается наружу: для левого
        // верхнего угла наружу — вниз, для правого нижнего — вверх, и так же
        // столбцами. Тогда угол у каждого свой, но состав задаётся его размерами.

        private static int Row(int i) => i / N;
        /// <summary>
        /// Row and Col undo the index layout. For example, cell 19 is row 2, column 3.
        /// </summary>
        private static int Col(int i) => i % N;

        /// <summary>
        /// Moves are bounds-checked on row and column before converting back to an index, so a move
        /// off the right edge never wraps into the next row.
        /// </summary>
        private static bool Inside(int r, int c) => r is >= 0 and < N && c is >= 0 and < N;

        /// <summary>Шашки одного угла в лицо сторонам, начиная с левого верхнего.</summary>
        private static List<int> Corner(int seat, int[] sizes)
        {
            // Builds a corner row by row, inward from the seat's own board corner. White starts at
            // row 0, column 0 and goes down and right, Black at row 7, column 7 going up and left.
            // Row k of the corner holds sizes[k] cells. For sizes [5, 4, 3], White gets cells 0–4,
            // 8–11 and 16–18, and Black gets 63 down to 59, 55 down to 52, and 47 down to 45:
            // twelve each.
            var cells = new List<int>();
            int r0 = seat == White ? 0 : N - 1;
            int c0 = seat == White ? 0 : N - 1;
            int dr = seat == White ? 1 : -1;
            int dc = seat == White ? 1 : -1;
            for (int row = 0; row < sizes.Length; row++)
                for (int k = 0; k < sizes[row]; k++)
                    cells.Add((r0 + row * dr) * N + (c0 + k * dc));
            return cells;
        }

        /// <summary>Свой угол и противоположный — перевести туда все шашки.</summary>
        private List<int> MyHome(int seat) => seat == White ? _home : _goal;

        /// <summary>Расстояние клетки до заветного угла владельца (манхэттенское).</summary>
        private int Dist(int i, int seat) => seat == White
            ? (N - 1 - Row(i)) + (N - 1 - Col(i))
            : Row(i) + Col(i);

        /// <summary>Шахматное имя клетки.</summary>
        private string Where(int i) => Coords.Cell(Row(i), Col(i));

        /// <summary>
        /// Capitalises only the first character and returns an empty string unchanged.
        /// </summary>
        private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

        private static string Pieces(int n) => Cards.Plural(n, "шашка", "шашки", "шашек");
        private static string Steps(int n) => Cards.Plural(n, "шаг", "шага", "шагов");
        private static string PieceCount(int n) => Numbers.Items(n, "шашка", "шашки", "шашек", true, false);

        /// <summary>«Три в углу» — сколько своих шашек доехало до угла соперника.</summary>
        private string InGoalSpeech(int seat) => PieceCount(InGoal(_b, seat)) + " — нужно " + Numbers.Word(_big);

        /// <summary>Сколько своих шашек уже стоит в заветном углу.</summary>
        private int InGoal(int[] b, int seat)
        {
            // Counts the seat's pieces standing in the other side's starting corner, which is
            // MyHome of the other seat. It takes any board array, so the bot and hint search can
            // score trial boards without touching _b.
            int n = 0;
            foreach (int cell in MyHome(Other(seat)))
                if (b[cell] == seat + 1) n++;
            return n;
        }

        /// <summary>
        /// Maps Black to White and every other value to Black, so it flips the two seat values.
        /// </summary>
        private static int Other(int seat) => seat == White ? Black : White;

        // ---- голос ----

        private void Talk(string text) => _said.Add(text);

        /// <summary>
        /// Joins all queued phrases with spaces into one host.Say call, so a key press or tick
        /// produces a single utterance. An empty queue sends nothing.
        /// </summary>
        private void Flush()
        {
            if (_said.Count == 0) return;
            host.Say(string.Join(" ", _said), true);
            _said.Clear();
        }

        private string Name(int seat)
        {
            // Falls back to a generic label when the host lists fewer players than the seat index
            // or the name is empty.
            var list = host.Players;
            return seat < list.Count && list[seat].Length > 0
                ? list[seat]
                : seat == White ? "Первый игрок" : "Второй игрок";
        }

        private string SideName(int seat) => seat == White ? "Белые" : "Чёрные";

        /// <summary>
        /// Gives the owner word for a piece. In hot seat and online it is a colour, against the bot
        /// it is relative to the human: yours or the other side's.
        /// </summary>
        private string SideWord(int seat) => _hotseat ? seat == White ? "Белая" : "Чёрная"
                                         : seat == _human ? "Ваша" : "Чужая";

        // ---- чей ход ----

        public int TurnSeat => _over ? -1 : _turn;

        /// <summary>Курсор нажавшего: у того, кто ходит, — _cur, у ждущего по сети — свой.</summary>
        private ref int Cursor => ref _online && host.Seat != TurnSeat ? ref _look[host.Seat] : ref _cur;

        // ---- начало и новая партия ----

        public void Start()
        {
            // Setup is read only here. NewGame reads only the "first" option, so later games in
            // the same session keep the corner size, mode and bot level.
            _big = host.Setup.Get("corner", 0) == 1 ? 10 : 12;
            _online = host.Setup.IsOnline;
            // An online table is handled as hot seat: no bot is ever started and both seats act
            // through this session; Key lets only the seat on turn move.
            _hotseat = host.Setup.HotSeat || _online;
            _level = host.Setup.BotLevel;
            // Corner rows for the chosen size: 5+4+3 = 12 and 4+3+2+1 = 10, matching _big.
            int[] sizes = _big == 12 ? [5, 4, 3] : [4, 3, 2, 1];
            // Both corners are built once and reused by every NewGame, CellSpeech, InGoal and
            // Render.
            _home = Corner(White, sizes);
            _goal = Corner(Black, sizes);
            // NewGame only queues its announcement, so this Flush sends it.
            NewGame();
            Flush();
        }

        private void NewGame()
        {
            // A fresh board. White pieces fill _home and Black pieces fill _goal, so each side
            // starts with exactly _big pieces.
            _b = new int[N * N];
            foreach (int i in _home) _b[i] = White + 1;
            foreach (int i in _goal) _b[i] = Black + 1;

            // Hot seat and online always count as the human moving first. The option matters only
            // against the bot: choosing the computer puts the human on Black, while White still
            // moves first.
            bool humanFirst = _hotseat || host.Setup.Get("first", 0) == 0;
            _human = humanFirst ? White : Black;
            _turn = White;
            _over = false;
            _botThinking = false;
            _hints = 0;
            _time = 0;
            _last.Clear();
            _sel = -1;
            // The cursor starts on the lowest-index movable White piece, because MyPieces scans
            // cells in ascending order. _home[0] is only the fallback when nothing can move.
            var mine = Movable(_b, _turn);
            _cur = mine.Count > 0 ? mine[0] : _home[0];

            // The mode sentence is checked with online first, because online play also sets
            // _hotseat.
            string who =
                 _online ? $"Играете по сети: {Name(White)} белыми, {Name(Black)} чёрными. "
               : _hotseat ? "Играете вдвоём за одним компьютером: один белыми, другой чёрными. "
               : humanFirst ? "Вы играете белыми, они ходят первыми. "
               : "Вы играете чёрными, первым ходит компьютер. ";

            host.Cue(GameCue.YourTurn);
            Talk("Уголки. Доска восемь на восемь, в каждом углу по " +
                Numbers.Items(_big, "шашка", "шашки", "шашек") + ". Шашка идёт шагом на соседнюю " +
                "клетку или прыжком через шашку, прыжки ставятся цепочкой — за один ход можно " +
                "уехать далеко. Побеждает тот, кто первым переведёт все свои шашки в угол " +
                "напротив. " + who + "Стрелки водят курсор, Энтер выбирает шашку и перечисляет " +
                "ходы, Пробел снимает выбор, клавиша М ищет следующую шашку с ходами. " +
                TurnSpeech() + " " + CellSpeech(_cur));
            host.Status(Status);
            host.Log($"Новая партия в уголки, угол из {_big} шашек.");

            // When the human plays Black, the bot's opening move is only scheduled here. Tick runs
            // it after the delay.
            if (!_hotseat && _turn != _human) BotTurn();
        }

        private string TurnSpeech()
        {
            // Names the colour to move in hot seat. Against the bot it is relative to _human.
            if (_hotseat) return _turn == White ? "Ход белых." : "Ход чёрных.";
            return _turn == _human ? "Ваш ход." : "Ход соперника.";
        }

        /// <summary>Чьими глазами говорится: вдвоём — того, чей ход, с компьютером — человека.</summary>
        private int Me => _hotseat ? _turn : _human;

        /// <summary>Что на курсорной клетке.</summary>
        private string CellSpeech(int at)
        {
            // Speaks from the viewpoint of Me. In hot seat "your piece" means the side to move,
            // against the bot it means the human's pieces. The selection mark appears only on the
            // selected cell.
            int v = _b[at];
            string what = v == 0 ? "пусто"
                : _b[at] == Me + 1 ? _sel == at ? "ваша шашка, выбрана" : "ваша шашка"
                : "шашка соперника";
            string extra = "";
            // _home and _goal are fixed to White and Black, so the viewer's own corner is picked
            // by the viewer's colour.
            if ((Me == White ? _home : _goal).Contains(at)) extra = " Это ваш угол.";
            else if ((Me == White ? _goal : _home).Contains(at)) extra = " Это угол напротив — сюда шашки и идут.";
            return $"{Cap(Where(at))}: {what}.{extra}";
        }

        /// <summary>Все клетки, куда шашка стоящая на from ходит шагом или цепочкой прыжков.</summary>
        private List<int> Targets(int[] b, int from)
        {
            // The start cell is marked seen before the search, and one set is shared by the whole
            // search. Each destination is therefore listed once and the recursion ends. The board
            // is only read. The result order follows Dr/Dc and the depth-first jump chains.
            var result = new List<int>();
            var seen = new HashSet<int> { from };
            Walk(b, from, seen, result, chained: false);
            return result;
        }

        /// <summary>Прыжок идёт по дороге, если за шашкой есть пустая клетка.</summary>
        private void Walk(int[] b, int from, HashSet<int> seen, List<int> acc, bool chained)
        {
            // Depth-first over eight directions. An empty neighbour is a step, allowed only while
            // chained is false. An occupied neighbour of either colour can be jumped if the cell
            // beyond is on the board, empty and unseen. The landing is recorded and searched again
            // with chained true, so only more jumps follow. Example: from cell 0, with 9 occupied
            // and 18 empty, it jumps to 18. From 18, with 27 occupied and 36 empty, it continues
            // to 36.
            int r = Row(from), c = Col(from);
            for (int d = 0; d < 8; d++)
            {
                int r1 = r + Dr[d], c1 = c + Dc[d];
                if (!Inside(r1, c1)) continue;
                int near = r1 * N + c1;
                // Steps and jumps share one seen set. Step targets are adjacent to the start,
                // while jump landings are always an even number of rows and columns away, so the
                // two never collide.
                if (b[near] == 0)
                {
                    // шаг в пустую клетку возможен только с начальной клетки, не посреди цепочки прыжков
                    if (!chained && seen.Add(near)) acc.Add(near);
                    continue;
                }
                // через шашку — на клетку за ней, какой бы она ни была, если она пуста
                int r2 = r1 + Dr[d], c2 = c1 + Dc[d];
                // A jump needs two cells of room in its direction, and this check is what stops a
                // jump past an edge.
                if (!Inside(r2, c2)) continue;
                int far = r2 * N + c2;
                // seen.Add both tests and marks the landing. A cell reachable by two chains is
                // kept once, and no chain can loop back.
                if (b[far] != 0 || !seen.Add(far)) continue;
                acc.Add(far);
                Walk(b, far, seen, acc, chained: true);
            }
        }

        /// <summary>Свои шашки данной стороны.</summary>
        private List<int> MyPieces(int[] b, int seat)
        {
            // Pieces are listed in ascending cell order, matched by the stored value seat + 1.
            var list = new List<int>();
            for (int i = 0; i < b.Length; i++)
                if (b[i] == seat + 1) list.Add(i);
            return list;
        }

        /// <summary>Шашки, которым есть куда ходить.</summary>
        private List<int> Movable(int[] b, int seat)
        {
            // A piece counts as movable when Targets finds any step or jump. NextTurn uses an
            // empty result to pass the turn, and to end the game as a draw when both sides are
            // stuck.
            var list = new List<int>();
            foreach (int from in MyPieces(b, seat))
                if (Targets(b, from).Count > 0) list.Add(from);
            return list;
        }

        /// <summary>Из какой клетки в какую и как.</summary>
        private string TargetsSpeech(int from, int to)
        {
            // Every jump landing differs from the start by an even, nonzero distance in rows or
            // columns. So a target more than one row or column away is always a jump, and anything
            // else is a single step. For example, 0 → 18 is a jump and 0 → 9 a step.
            bool jump = Math.Abs(Row(to) - Row(from)) > 1 || Math.Abs(Col(to) - Col(from)) > 1;
            return $"{(jump ? "прыжком" : "шагом")} с {Where(from)} на {Where(to)}";
        }

        // ---- ход человека ----

        private bool HumanTurn => _hotseat || _turn == _human;

        /// <summary>Энтер: выбрать свою шашку или пойти выбранной на указанную клетку.</summary>
        private void Choose()
        {
            // Checks run in this order so a finished game answers first. While the bot is pending,
            // the bot check gives a more specific message than the HumanTurn check, which would
            // also fail.
            if (_over) { Talk("Партия кончена. Энтер — новая партия, Эскейп — выход."); return; }
            if (_botThinking) { Talk("Компьютер ещё не сходил — подождите."); return; }
            if (!HumanTurn) { host.Cue(GameCue.Invalid); Talk("Сейчас ход соперника."); return; }

            if (_sel < 0)
            {
                // With nothing selected, Enter must land on a piece of the side to move. In hot
                // seat that is whichever colour is on turn.
                if (_b[_cur] != _turn + 1)
                {
                    host.Cue(GameCue.Invalid);
                    Talk(_b[_cur] == 0 ? Cap(Where(_cur)) + ": пусто. Выберите свою шашку — " +
                                         "Энтер на ней."
                        : Cap(Where(_cur)) + ": тут " + SideWord(Other(_turn)).ToLowerInvariant() +
                          " шашка. Выберите свою.");
                    return;
                }
                Select();
                return;
            }

            // Enter on the selected cell itself turns the selection off.
            if (_sel == _cur)
            {
                _sel = -1;
                host.Cue(GameCue.Cursor);
                Talk("Выбор снят. " + CellSpeech(_cur));
                return;
            }

            // A move is made only to a cell Targets lists, and those are always empty. DoMove
            // therefore never overwrites a piece.
            var targets = Targets(_b, _sel);
            if (!targets.Contains(_cur))
            {
                // на своей другой шашке выбор переносят на неё
                if (_b[_cur] == _turn + 1) { Select(); return; }
                host.Cue(GameCue.Invalid);
                // The message reports that the piece is stuck or lists its legal targets,
                // recomputed from Targets.
                Talk(Targets(_b, _sel).Count == 0
                    ? "С " + Where(_sel) + " ходить некуда: все соседние клетки заняты и " +
                      "прыгать не через что."
                    : Cap(Where(_cur)) + " не годится: с " + Where(_sel) + " можно пойти на " +
                      TargetList(_sel) + ".");
                return;
            }
            DoMove(_sel, _cur, _turn);
        }

        /// <summary>Куда ходит выбранная шашка.</summary>
        private void Select()
        {
            // The selection is kept even when the piece cannot move. Enter on another own piece
            // then reselects, and Enter on the same cell clears it.
            _sel = _cur;
            var targets = Targets(_b, _sel);
            host.Cue(GameCue.Selected);
            if (targets.Count == 0)
            {
                Talk(Cap(Where(_sel)) + ": " + SideWord(_turn).ToLowerInvariant() +
                     " шашка. Ходить ею некуда — попробуйте другую: клавиша М ищет шашку с ходами.");
                return;
            }
            Talk($"{Cap(Where(_sel))}: {SideWord(_turn).ToLowerInvariant()} шашка. " +
                $"Можно: {TargetList(_sel)}. " +
                "Энтер на названной клетке — ход, Пробел — снять выбор.");
        }

        private string TargetList(int from)
        {
            var list = new List<string>();
            foreach (int t in Targets(_b, from))
            {
                // Uses the same step-or-jump test as TargetsSpeech, so every jump target is marked
                // in the list.
                bool jump = Math.Abs(Row(t) - Row(from)) > 1 || Math.Abs(Col(t) - Col(from)) > 1;
                list.Add(jump ? Where(t) + " прыжком" : Where(t));
            }
            return string.Join(", ", list);
        }

        /// <summary>Делает ход. Выигрывает тот, кто завоёвывает весь угол напротив.</summary>
        private void DoMove(int from, int to, int seat)
        {
            // The source is cleared and the target filled. Since the target is empty, each side
            // keeps exactly _big pieces.
            _b[from] = 0;
            _b[to] = seat + 1;
            _sel = -1;
            // The cursor follows the moved piece, so the next speech starts from where it landed.
            _cur = to;

            string line = $"{SideWord(seat)} шашка {TargetsSpeech(from, to)}. " +
                        $"В углу {InGoalSpeech(seat)}.";
            _last.Add(line);
            // The oldest entry is dropped once the log holds more than eight lines.
            if (_last.Count > 8) _last.RemoveAt(0);

            host.Cue(GameCue.Move);
            Talk(line);

            // Each corner has exactly _big cells and each side _big pieces, so InGoal equal to
            // _big means the opposite corner is full. Only the side that just moved is checked.
            int winner = InGoal(_b, seat) == _big ? seat : -1;
            if (winner >= 0) GameOver(winner);
            else NextTurn();
        }

        private void NextTurn()
        {
            _turn = Other(_turn);
            _sel = -1;
            // ходить должен тот, у кого есть шашка с ходом; иначе ход переходит
            if (Movable(_b, _turn).Count == 0)
            {
                // When the side to move is stuck, the turn goes back to the side that just moved.
                // If that side is stuck too, the game ends as a draw. In this branch the cursor is
                // not moved to a movable piece.
                Talk(SideName(_turn) + ": ходов нет — ход переходит сопернику.");
                int other = Other(_turn);
                if (Movable(_b, other).Count == 0) { GameOver(winner: -1); return; }
                _turn = other;
                if (!HumanTurn) BotTurn();
                else { Talk(TurnSpeech()); host.Status(Status); }
                return;
            }
            // The bot's turn is only scheduled here. Tick makes the move later.
            if (!HumanTurn) { BotTurn(); return; }

            var movers = Movable(_b, _turn);
            // Jumps the cursor to the lowest-index piece that can move.
            _cur = movers[0];
            host.Cue(GameCue.YourTurn);
            Talk($"{TurnSpeech()} В углу {InGoalSpeech(_turn)}, ходить могут {PieceCount(movers.Count)}. " +
                CellSpeech(_cur));
            host.Status(Status);
        }

        // ---- ход машины ----

        private void BotTurn()
        {
            // Only schedules the move. Tick counts _botAt down from 0.7 seconds and then calls
            // BotMove. Choose refuses input while the flag is up.
            _botThinking = true;
            _botAt = 0.7;
            host.Cue(GameCue.OpponentTurn);
            Talk("Ход компьютера.");
        }

        private void BotMove()
        {
            var moves = AllMoves(_b, _turn);
            // With no legal move, NextTurn passes the turn on.
            if (moves.Count == 0) { NextTurn(); return; }

            var pick = moves[0];
            if (_level == 1)
            {
                // Level 1 picks uniformly among all legal moves.
                pick = moves[Random.Shared.Next(moves.Count)];
            }
            else
            {
                // шашка спешит к углу напротив, а на трудном уровне ещё смотрит на лучший ответ соперника
                double best = double.NegativeInfinity;
                foreach (var m in moves)
                {
                    // Each candidate is tried on a copy, so _b changes only in DoMove.
                    var after = (int[])_b.Clone();
                    after[m.from] = 0;
                    after[m.to] = _turn + 1;
                    // The score is Eval after the move. At level 3 and above, 1.1 times the best
                    // Eval the opponent can then reach in one reply, from BestGain, is subtracted.
                    double value = Eval(after, _turn);
                    if (_level >= 3)
                        value -= BestGain(after, Other(_turn)) * 1.1; // не даёт сопернику прибавить
                    // The strict comparison keeps the first of equally scored moves. Ties go to
                    // the piece on the lowest cell, then to its earliest target in Walk's order.
                    if (value > best) { best = value; pick = m; }
                }
            }
            DoMove(pick.from, pick.to, _turn);
        }

        private List<(int from, int to)> AllMoves(int[] b, int seat)
        {
            // Builds every (from, to) pair for the seat: pieces in ascending cell order, targets
            // in Targets order. This order decides ties for both the bot and Hint.
            var list = new List<(int, int)>();
            foreach (int from in MyPieces(b, seat))
                foreach (int to in Targets(b, from))
                    list.Add((from, to));
            return list;
        }

        /// <summary>Оценка доски для seat: минус суммарный путь его шашек до угла напротив,
        /// с поправкой за шашки, уже стоящие в углу. Чем больше — тем лучше.</summary>
        private double Eval(int[] b, int seat)
        {
            // Sums Dist over the seat's pieces and subtracts 2 per piece already in the target
            // corner, then negates the total. Dist is the Manhattan distance to the far corner
            // cell: (7 − row) + (7 − column) for White, row + column for Black. At the start of a
            // twelve-piece game, White's distances are 60 + 46 + 33 = 139, so Eval is −139. A step
            // down or right raises White's score by one, a diagonal step down-right by two.
            double dist = 0;
            foreach (int i in MyPieces(b, seat)) dist += Dist(i, seat);
            dist -= 2.0 * InGoal(b, seat);
            return -dist;
        }

        /// <summary>Лучшая оценка, которой seat добьётся одним ходом.</summary>
        private double BestGain(int[] b, int seat)
        {
            // Returns the highest Eval the seat can reach in one move. It starts from the current
            // Eval, so a side with no moves, or only worse ones, keeps its present score. The
            // value is an absolute score, not a difference.
            double now = Eval(b, seat), best = now;
            foreach (var m in AllMoves(b, seat))
            {
                var after = (int[])b.Clone();
                after[m.from] = 0;
                after[m.to] = seat + 1;
                double v = Eval(after, seat);
                if (v > best) best = v;
            }
            return best;
        }

        private (int from, int to)? Hint()
        {
            // Makes the same greedy one-move choice as the bot at level 2, with no lookahead and
            // ties resolved the same way. It returns null when the side to move has no move.
            var moves = AllMoves(_b, _turn);
            if (moves.Count == 0) return null;
            // лучший по оценке ход
            var best = moves[0];
            double top = double.NegativeInfinity;
            foreach (var m in moves)
            {
                var after = (int[])_b.Clone();
                after[m.from] = 0;
                after[m.to] = _turn + 1;
                double v = Eval(after, _turn);
                if (v > top) { top = v; best = m; }
            }
            return best;
        }

        // ---- просмотр ----

        private void SayBoard()
        {
            // Reads rows top to bottom, numbered by array row + 1. Only occupied cells are named,
            // with colour and Coords name, and an empty row is said to be empty.
            var rows = new List<string>();
            for (int r = 0; r < N; r++)
            {
                var row = new List<string>();
                for (int c = 0; c < N; c++)
                    if (_b[r * N + c] != 0)
                        row.Add(SideName(_b[r * N + c] - 1).ToLowerInvariant() + " " +
                            Coords.Cell(r, c));
                rows.Add(row.Count == 0
                    ? $"Ряд {r + 1}: пусто"
                    : $"Ряд {r + 1}: " + string.Join(", ", row));
            }
            host.Cue(GameCue.Cursor);
            Talk("Вся доска. " + string.Join(". ", rows) + ".");
        }

        private void SayMine()
        {
            // Splits the pieces of the side to move into those with targets and those without.
            // Movable pieces are read with their targets, and the rest are only named at the end.
            var pieces = MyPieces(_b, _turn);
            var movable = new List<int>();
            var locked = new List<int>();
            foreach (int i in pieces) (Targets(_b, i).Count > 0 ? movable : locked).Add(i);
            var parts = new List<string>();
            foreach (int i in movable) parts.Add(Where(i) + " — " + TargetList(i));
            host.Cue(GameCue.Cursor);
            string head = _hotseat ? SideName(_turn) + ": " + PieceCount(pieces.Count)
                                  : "У вас " + PieceCount(pieces.Count);
            string tail = locked.Count == 0 ? ""
                : $" Ещё {Numbers.Word(locked.Count)} " +
                  $"{(locked.Count == 1 ? "шашка ходов не имеет" : "шашки ходов не имеют")}: " +
                  string.Join(", ", locked.Select(Where)) + ".";
            // When no piece can move, only the head is spoken and the locked list is not read.
            Talk(parts.Count == 0 ? head + ", и ни одна не может ходить."
                : head + ". " + string.Join(". ", parts) + "." + tail);
        }

        private void SayScore()
        {
            host.Cue(GameCue.Cursor);
            // Reads White's line first, then Black's, then whose turn it is or that the match is
            // over.
            Talk(Line(0) + ". " + Line(1) + ". " + (_over ? "Партия кончена." : TurnSpeech()));
        }

        /// <summary>Что записано о сторонах на данный момент.</summary>
        private string Line(int seat)
        {
            // The remaining steps are the sum of Dist, the Manhattan distance of each piece to the
            // far corner cell, not an exact count of moves left.
            int home = InGoal(_b, seat);
            int steps = 0;
            foreach (int i in MyPieces(_b, seat)) steps += Dist(i, seat);
            string who = _hotseat ? SideName(seat) : seat == _human ? "У вас" : "У соперника";
            return $"{who} в углу {PieceCount(home)} — нужно {Numbers.Word(_big)}, " +
                   $"осталось пройти {Numbers.Items(steps, "шаг", "шага", "шагов")}";
        }

        private void SayLast()
        {
            host.Cue(GameCue.Cursor);
            Talk(_last.Count == 0 ? "Ходов ещё не было." :
                 "Последние ходы. " + string.Join(". ", _last) + ".");
        }

        /// <summary>
        /// Picks the first movable piece with a higher index than the cursor, otherwise wraps to
        /// the lowest. With movers on 3, 10 and 17 and the cursor on 10, it goes to 17. From 17 it
        /// wraps to 3 and says so.
        /// </summary>
        private void NextPiece()
        {
            if (_over) { Talk("Партия кончена."); return; }
            var movers = Movable(_b, _turn);
            if (movers.Count == 0)
            {
                host.Cue(GameCue.Invalid);
                Talk("У " + (_hotseat ? SideName(_turn).ToLowerInvariant() : "вас") +
                     " нет шашек с ходами.");
                return;
            }
            // с курсора дальше по доске, а за краем — сначала с верха
            int pick = -1;
            foreach (int i in movers)
                if (i > _cur) { pick = i; break; }
            bool wrapped = pick < 0;
            if (wrapped) pick = movers[0];
            _cur = pick;
            _sel = -1;
            host.Cue(GameCue.Cursor);
            Talk((wrapped ? "Пошли по кругу. " : "") + CellSpeech(_cur) + " Ходить могут " +
                PieceCount(movers.Count) + ". Энтер выбирает.");
        }

        /// <summary>
        /// The hint counter grows only when a move is actually suggested, so asking with no moves
        /// available costs nothing.
        /// </summary>
        private void DoHint()
        {
            if (_over) { Talk("Партия кончена."); return; }
            if (!HumanTurn) { Talk("Сейчас ход соперника."); return; }
            var hint = Hint();
            if (hint is null) { host.Cue(GameCue.Invalid); Talk("Ходов нет ни у одной шашки — ход перейдёт сопернику."); return; }
            _hints++;
            // Puts both the cursor and the selection on the suggested piece. The target cell is
            // only spoken.
            _cur = hint.Value.from;
            _sel = hint.Value.from;
            host.Cue(GameCue.Cursor);
            Talk("Подсказка: " + TargetsSpeech(hint.Value.from, hint.Value.to) +
                ". Энтер на этой клетке сделает ход. Каждая подсказка уменьшает очки.");
        }

        // ---- конец партии ----

        private void GameOver(int winner)
        {
            // Three flags describe the result for the local human: points for a win, coins for a
            // draw, lost for a loss. A decided hot-seat or online game leaves all three at zero.
            _over = true;
            _sel = -1;
            int points = 0, coins = 0, lost = 0;
            string line;
            if (winner < 0)
            {
                line = "Ничья: ходов нет ни у кого.";
            }
            else if (_hotseat)
            {
                line = _online ? $"Победили {SideName(winner).ToLowerInvariant()}. Это {Name(winner)}."
                              : "Победили " + SideName(winner).ToLowerInvariant() + ".";
            }
            else if (winner == _human) { line = "Вы победили."; points = 1; }
            else { line = "Вы проиграли."; lost = 1; }
            if (winner < 0) coins = 1;

            // Worked values: a win with 2 hints gives max(1, 5 − 2) = 3 points and 5 gold. Six
            // hints still give 1 point and 3 gold. A draw without hints gives 2 points and 4 gold.
            // A loss gives 0 points and 1 gold.
            int pts = points == 1 ? Math.Max(1, 5 - _hints)
                : coins == 1 ? Math.Max(1, 2 - _hints) : 0;
            int gold = lost == 1 ? 1 : pts + 2;

            string res = _hotseat && winner >= 0 ? "партия в уголки вдвоём"
                : points == 1 ? "выигранная партия в уголки"
                : coins == 1 ? "ничья в уголки" : "проигранная партия в уголки";
            // In hot seat and online play nothing is said about points or gold.
            string award = _hotseat ? ""
                : points == 1 || coins == 1 ? $" Очков {pts}, монет {gold}."
                : " Очков за проигранную партию не начисляю.";

            host.Cue(points == 1 ? GameCue.Win : lost == 1 ? GameCue.Lose : GameCue.Draw);
            Talk($"Партия окончена. У белых в углу {PieceCount(InGoal(_b, White))}, " +
                $"у чёрных {PieceCount(InGoal(_b, Black))}. {line} " +
                $"Время {Time()}, подсказок {_hints}.{award}");
            // По сети каждому месту — своя награда: место 0 играет белыми, место 1 — чёрными.
            if (_online)
                for (int seat = 0; seat < 2; seat++)
                {
                    // Online, each seat is scored with the same formulas as above, using the
                    // shared hint count. The last three arguments are the win, draw and loss
                    // flags, and exactly one of them is 1.
                    int w = winner == seat ? 1 : 0, d = winner < 0 ? 1 : 0, p = w == 1 ? Math.Max(1, 5 - _hints) : d == 1 ? Math.Max(1, 2 - _hints) : 0;
                    host.AwardTo(seat, GameId, p, w + d == 0 ? 1 : p + 2,
                        w == 1 ? "выигранная партия в уголки" : d == 1 ? "ничья в уголки" : "проигранная партия в уголки", w, d, 1 - w - d);
                }
            else host.AwardPoints(GameId, pts, gold, res, points, coins, lost);
            host.Status(Status);
            // The answer callback runs outside Key and Tick, so it calls Flush itself after
            // NewGame to send the opening speech.
            host.AskContinue("Сыграть ещё партию в уголки?", ok =>
            {
                if (ok) { NewGame(); Flush(); }
                else { host.Say("Выходим из уголков.", true); host.Exit(); }
            });
        }

        /// <summary>
        /// Whole seconds only. The fraction of _time is dropped.
        /// </summary>
        private string Time() => Numbers.Time((int)_time);

        // ---- ввод ----

        private void Move(int dr, int dc, bool shift)
        {
            // Cursor resolves to _cur in local play and for the seat on turn. For an online seat
            // that is waiting, or for both seats once TurnSeat is -1 after the game, it resolves
            // to that seat's slot in _look. Assigning Cursor writes through the reference.
            int r = Row(Cursor) + dr, c = Col(Cursor) + dc;
            if (!Inside(r, c))
            {
                // без Шифта курсор за край не уходит, с Шифтом переходит на другую сторону доски
                if (!shift)
                {
                    host.Cue(GameCue.Invalid);
                    // This speech goes only to the seat that pressed, through SayTo rather than
                    // the shared queue.
                    host.SayTo(host.Seat, (dr < 0 ? "Это первый ряд — выше доски нет. " :
                          dr > 0 ? "Это восьмой ряд — ниже доски нет. " :
                          dc < 0 ? "Это столбец а — левее доски нет. " :
                                   "Это последний столбец — правее доски нет.") + CellSpeech(Cursor), true);
                    return;
                }
                // The double modulo maps out-of-range values back onto the board: -1 becomes 7 and
                // 8 becomes 0. C#'s % keeps the sign of the left operand, so a single modulo would
                // leave -1.
                r = ((r % N) + N) % N;
                c = ((c % N) + N) % N;
            }
            Cursor = r * N + c;
            host.Cue(GameCue.Cursor);
            host.SayTo(host.Seat, CellSpeech(Cursor), true);
            // Status describes _cur, so when a waiting online seat moves its own cursor the status
            // still shows _cur.
            host.Status(Status);
        }

        public void Key(GameKey k)
        {
            // Online only the seat on turn moves, selects or asks a hint; the reading keys stay open to both.
            if (_online && TurnSeat >= 0 && host.Seat != TurnSeat && (k.Code is KeyCode.Enter or KeyCode.Space or KeyCode.F5 || k.Code == KeyCode.Char && k.Ch is 'm' or 'м'))
            {
                // Blocked keys answer only the seat that pressed, naming the player on turn.
                host.SayTo(host.Seat, $"Сейчас ход {Name(TurnSeat)}.", true);
                return;
            }
            switch (k.Code)
            {
                case KeyCode.Left: Move(0, -1, k.Shift); break;
                case KeyCode.Right: Move(0, 1, k.Shift); break;
                case KeyCode.Up: Move(-1, 0, k.Shift); break;
                case KeyCode.Down: Move(1, 0, k.Shift); break;
                case KeyCode.Enter: Choose(); break;
                // Space clears an existing selection. With nothing selected it falls through to
                // Choose and acts like Enter.
                case KeyCode.Space when _sel >= 0:
                    _sel = -1;
                    host.Cue(GameCue.Cursor);
                    Talk("Выбор снят. " + CellSpeech(_cur));
                    break;
                case KeyCode.Space: Choose(); break;
                case KeyCode.F2: SayBoard(); break;
                case KeyCode.F3: SayMine(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: DoHint(); break;
                case KeyCode.F7: SayLast(); break;
                case KeyCode.Help:
                case KeyCode.F1: Talk(Help); break;
                // Either the Latin or the Cyrillic letter triggers the search.
                case KeyCode.Char when k.Ch is 'm' or 'м': NextPiece(); break;
                case KeyCode.Char when k.Ch == 'p':
                    Talk("Партию можно оставить только через Эскейп.");
                    break;
                // Unhandled keys return before Flush.
                default: return;
            }
            // Everything queued while handling this key goes out as one utterance.
            Flush();
        }

        // ---- время ----

        public void Tick(double dt)
        {
            // The match clock takes only steps between 0 and 1 second, so a long stall or a bad
            // value adds nothing. The bot countdown uses dt unfiltered.
            if (_over) return;
            _time += dt is > 0 and < 1 ? dt : 0;
            if (!_botThinking) return;
            _botAt -= dt;
            if (_botAt > 0) return;
            _botThinking = false;
            // The flag is cleared before BotMove. This lets DoMove, then NextTurn, then BotTurn
            // raise it again when the human is stuck and the bot must move once more.
            BotMove();
            Flush();
        }

        // ---- строка состояния и помощь ----

        public string Status
        {
            get
            {
                // Built from _cur and the Me viewpoint, as CellSpeech is. The turn wording follows
                // TurnSpeech without its final period.
                int v = _b[_cur];
                string th = v == 0 ? "пусто"
                    : _b[_cur] == Me + 1 ? "ваша шашка"
                    : "шашка соперника";
                return $"Уголки. В углу у белых {Numbers.Word(InGoal(_b, White))}, " +
                       $"у чёрных {Numbers.Word(InGoal(_b, Black))}, нужно {Numbers.Word(_big)}. " +
                       $"Курсор: {Where(_cur)} — {th}. " +
                       (_hotseat ? _turn == White ? "Ход белых" : "Ход чёрных"
                                 : _turn == _human ? "Ваш ход" : "Ход соперника") +
                       (_sel >= 0 ? ", выбрана " + Where(_sel) : "") +
                       $", подсказок {_hints}.";
            }
        }

        /// <summary>
        /// Spoken for F1 or the Help key. Unlike the rule texts in Info, it also mentions Shift
        /// with an arrow.
        /// </summary>
        public string Help => "Уголки. Белые шашки стоят в левом верхнем углу, чёрные в правом " +
            "нижнем, и каждый переводит свои шашки в угол напротив. Шашка ходит шагом на любую " +
            "соседнюю клетку, если она пуста, или прыжком через соседнюю клетку — своя там шашка " +
            "или чужая, всё равно, — на пустую клетку прямо за ней. Прыжки ставятся цепочкой, и " +
            "за один ход шашка уезжает далеко. Шашки не бьют, с доски ничего не снимается. " +
            "Побеждает тот, кто первым займёт весь угол напротив. " +
            "Стрелки водят курсор по клеткам, курсор называет клетку по-шахматному, Энтер на " +
            "своей шашке выбирает её и перечисляет, куда можно пойти, Энтер на названной клетке " +
            "делает ход. Пробел снимает выбор, клавиша М переводит курсор на следующую шашку с " +
            "ходами. Шифт со стрелкой переносит курсор через край доски. Эф2 читает всю доску, Эф3 — свои шашки " +
            "и их ходы, Эф4 — счёт, Эф5 — подсказка (уменьшает очки), Эф7 — последние ходы, " +
            "Эф1 — эта справка. Эскейп — выход с подтверждением. По сети один игрок открывает стол " +
            "у себя, второй подключается к нему по адресу: белые за первым игроком, чёрные за " +
            "вторым, ходят по очереди.";

        /// <summary>
        /// Clears only the speech queue and the move log. The board and corners are left as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            _said.Clear();
            _last.Clear();
        }

        // ---- визуал ----

        public void Render(IVisualSurface s, double time)
        {
            // The board side is the smaller of the width minus 30 on each side and the height
            // minus 120. It is split into eight square cells, centred horizontally, and starts 56
            // from the top, below the title.
            s.Clear(0xFF1A1420);
            s.Text(s.Width / 2, 10, "Уголки", 0xFFF2EAF6, 22, true, true);

            double board = 30;
            double size = Math.Min(s.Width - board * 2, s.Height - 120);
            double cell = size / N;
            double left = (s.Width - size) / 2;
            double top = 56;

            for (int r = 0; r < N; r++)
                for (int c = 0; c < N; c++)
                {
                    int i = r * N + c;
                    double x = left + c * cell, y = top + r * cell;
                    // The two starting corners get fills of their own, different from each other,
                    // so both stay visible as pieces leave them.
                    uint fill = _home.Contains(i) ? 0xFF3A2C46
                              : _goal.Contains(i) ? 0xFF2C3A46
                              : 0xFF241E2C;
                    s.Rect(x, y, cell, cell, fill, 0xFF3A3346, 1);
                    if (_b[i] != 0)
                    {
                        bool chosen = i == _sel;
                        // Stored value 1 (White) and value 2 get different fills. The selected
                        // piece gets a width-3 outline against the usual 1.
                        s.Circle(x + cell / 2, y + cell / 2, cell * 0.33,
                            _b[i] == 1 ? 0xFFF4F1F7 : 0xFF2B2B33,
                            chosen ? 0xFFFFD54F : 0xFF6A6A78,
                            chosen ? 3 : 1);
                    }
                    // The cursor frame is inset 2 units inside the cell and drawn 3 wide.
                    if (i == _cur)
                        s.Rect(x + 2, y + 2, cell - 4, cell - 4, 0, 0xFF7FE0C8, 3);
                }
            // The score line and the turn line sit below the board at fixed offsets from its
            // bottom edge.
            s.Text(s.Width / 2, top + size + 10,
                $"Белые {InGoal(_b, White)} из {_big} — Чёрные {InGoal(_b, Black)} из {_big}",
                0xFFE6DEEE, 18, true, false);
            s.Text(s.Width / 2, top + size + 34,
                _over ? "Партия кончена" : TurnSpeech(),
                0xFFB8AEC4, 16, true, false);
        }

        /// <summary>Восемь направлений: по прямой и по диагонали.</summary>
        private static readonly int[] Dr = [-1, -1, -1, 0, 0, 1, 1, 1];
        /// <summary>
        /// Dr and Dc are read in pairs by the same index, from up-left to down-right. That order
        /// fixes the order of Targets, and through it which move the bot and Hint pick among equal
        /// scores.
        /// </summary>
        private static readonly int[] Dc = [-1, 0, 1, -1, 1, -1, 0, 1];
    }
}
