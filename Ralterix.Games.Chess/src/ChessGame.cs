/*
 * Runs one chess table for a host that speaks text, plays sound cues and draws a board. ChessGame
 * supplies the metadata, one option and the key list, and CreateSession builds a Session that owns
 * all play state. Keys go through Key into Act, which selects a piece and then a destination. Play
 * applies the move with Apply, records its speech and hands over to AfterMove, which checks for
 * mate, stalemate and the draw rules before it passes the turn or calls BotPlay. The bot uses
 * iterative-deepening negamax with alpha-beta in Choose and Search over cloned boards, scored by
 * Eval; legal moves come from Pseudo filtered by Legal. Start must run before any key, since it
 * reads the setup and lays out the pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Chess;

/// <summary>Шахматы на доске восемь на восемь: рокировка, превращение пешки, взятие на
/// проходе, шах, мат и пат. Можно играть с компьютером, вдвоём за одним компьютером
/// или по сети. Выбор хода — два шага: энтер на своей фигуре, энтер на ячейке
/// назначения.</summary>
public sealed class ChessGame : IGameModule
{
    /// <summary>
    /// Shared by Id, Info.Id and the award calls in Finish, so the module is reported under one
    /// key.
    /// </summary>
    public const string GameId = "chess";

    public string Id => GameId;

    /// <summary>
    /// Descriptive metadata for the host; Session never reads it, so changing these texts does not
    /// change play. HasBot, HotSeatAllowed and Online advertise the three modes that Start later
    /// tells apart from the setup.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Шахматы",
        Author = "Игротека",
        Summary = "Шахматы на доске восемь на восемь: рокировка, превращение пешки, взятие на проходе, шах, мат и пат. Можно играть с компьютером, вдвоём за одним компьютером или по сети.",
        MinPlayers = 2,
        MaxPlayers = 2,
        Genres = ["настольные", "классика", "логические"],
        Rules =
            "Играют двое: белые внизу и ходят первыми, чёрные сверху. Пешка идёт на клетку вперёд, "
            + "а со своего первого ряда — сразу на две; бьёт пешка вперёд по диагонали. Конь ходит "
            + "буквой Г и перескакивает через фигуры. Слон ходит по диагонали, ладья — по прямой, "
            + "ферзь — и по прямой, и по диагонали, на любое число клеток. Король ходит на одну клетку "
            + "в любую сторону. Короля нельзя оставить под боем: свой ход, после которого король под "
            + "ударом, запрещён. Шах — король под ударом, от шаха надо уйти. Мат — от шаха уйти нечем, "
            + "это проигрыш. Пат — ходов нет, а шаха нет, это ничья. Рокировка — один раз за партию "
            + "король и ладья меняются местами: король идёт на две клетки в сторону, ладья встаёт "
            + "рядом. Её нельзя делать из-под шаха и через битое поле. Пешка, дошедшая до последнего "
            + "ряда, превращается в ферзя, ладью, слона или коня. Взятие на проходе: если пешка прошла "
            + "сразу две клетки и встала рядом с чужой пешкой, та может побить её, как будто та прошла "
            + "одну клетку. Ничья бывает при пате, при недостатке фигур для мата и если пятьдесят ходов "
            + "подряд никто не бил и не двигал пешку. Повтор одной и той же позиции три раза — тоже "
            + "ничья. По сети один игрок открывает стол у себя, второй подключается к нему по адресу: "
            + "белые за первым игроком, чёрные за вторым, ходят по очереди.",
        RulesForSighted =
            "ШАХМАТЫ\n\n"
            + "Поле и игроки\n"
            + "Доска восемь на восемь, белые внизу и ходят первыми, чёрные сверху. У каждой стороны "
            + "восемь пешек, по два коня, слона и ладьи, ферзь и король.\n\n"
            + "Как ходят фигуры\n"
            + "Пешка — на клетку вперёд, со своего первого ряда — сразу на две; бьёт по диагонали "
            + "вперёд, назад не ходит. Конь — буквой Г: две клетки прямо и одна вбок, перескакивает "
            + "через фигуры. Слон — по диагонали на любое число клеток. Ладья — по прямой. Ферзь — "
            + "по прямой и по диагонали. Король — на одну клетку в любую сторону.\n\n"
            + "Шах, мат и пат\n"
            + "Короля нельзя оставить под ударом: ход, после которого король под боем, запрещён. "
            + "Шах — король под ударом, от него уходят или закрываются. Мат — уйти нечем, проигрыш. "
            + "Пат — ходов нет, а шаха нет, ничья.\n\n"
            + "Рокировка\n"
            + "Один раз за партию король и ладья меняются местами: король идёт на две клетки в "
            + "сторону, ладья встаёт рядом с ним. Рокировка запрещена, если король или ладья уже "
            + "ходили, если между ними есть фигуры, если король под шахом или если он проходит "
            + "битое поле.\n\n"
            + "Превращение и взятие на проходе\n"
            + "Пешка, дошедшая до последнего ряда, превращается в ферзя, ладью, слона или коня. "
            + "Если пешка прошла сразу две клетки и встала рядом с чужой пешкой, та может побить её "
            + "на проходе — как будто та прошла одну клетку. Брать на проходе можно только сразу "
            + "в ответ.\n\n"
            + "Ничья\n"
            + "Ничья — при пате, при недостатке фигур для мата, после пятидесяти ходов без взятий "
            + "и ходов пешкой, и при троекратном повторе одной позиции.\n\n"
            + "Управление\n"
            + "Стрелки водят курсор по доске, клетка называется по-шахматному: «бэ три». Энтер "
            + "выбирает свою фигуру и перечисляет, куда она может пойти; Энтер на клетке из списка "
            + "делает ход. Пробел снимает выбор. Эф2 — вся доска, Эф3 — свои фигуры и их ходы, "
            + "Эф4 — счёт и что взято, Эф5 — подсказка, Эф7 — последние ходы.",
        MinLevel = 1,
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Version = "0.1",
    };

    /// <summary>
    /// The only option. Start reads it through the setup: value 0 keeps the promotion prompt on,
    /// value 1 makes Act take the queen directly.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            // Must match the key string that Start passes to _setup.Get.
            Key = "promo",
            Title = "Превращение пешки",
            Values = ["спрашивать, в кого превратить", "всегда в ферзя"],
            Default = 0,
            Note = "Пешка, дошедшая до последнего ряда, превращается в выбранную фигуру. Если не "
                + "хочется лишнего вопроса, игра будет сама делать ферзя.",
        },
    ];

    /// <summary>
    /// Key list offered to the host. The handling itself is in Session.Key, which switches on the
    /// same key codes, so a new entry here needs a matching case there.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("act", "Выбрать фигуру и пойти", KeyCode.Enter,
            "Выбирает фигуру под курсором и делает ход в выбранную клетку."),
        GameAction.Special("cancel", "Снять выбор", KeyCode.Space, string.Empty),
        GameAction.Special("board", "Вся доска", KeyCode.F2, string.Empty),
        GameAction.Special("mine", "Свои фигуры и их ходы", KeyCode.F3, string.Empty),
        GameAction.Special("score", "Счёт и что взято", KeyCode.F4, string.Empty),
        GameAction.Special("hint", "Подсказка", KeyCode.F5, string.Empty),
        GameAction.Special("last", "Последние ходы", KeyCode.F7, string.Empty),
    ];

    /// <summary>
    /// Each call returns a fresh Session with its own board, cursors and tallies.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Holds the play state of one table: board, castling and en-passant data, counters, cursors,
    /// and tallies that survive from game to game within this session.
    /// </summary>
    private sealed class Session : IGameSession, ITurnGame
    {
        /// <summary>Один ход: откуда, куда, что это за ход и во что превращается пешка.</summary>
        private readonly record struct Move(int From, int To, int Flag, sbyte Promo)
        {
            /// <summary>
            /// Quiet is a plain move, Capture takes the piece on To, Ep captures en passant, Short
            /// and Long castle, and Double is a two-square pawn push that sets the en-passant
            /// square. Promo is 0 for no promotion, otherwise the piece code 2 to 5 that replaces
            /// the pawn.
            /// </summary>
            public const int Quiet = 0, Capture = 1, Ep = 2, Short = 3, Long = 4, Double = 5;
        }

        /// <summary>
        /// Host services for speech, cues, status, logging, awards and seat info; the constructor
        /// assigns it once.
        /// </summary>
        private IGameHost _host;
        /// <summary>
        /// Maps the side to move to a seat: white (_turn 1) is seat 0 and black is seat 1. Once the
        /// game is over it is -1; Key's seat guard is then skipped, and Act answers with the
        /// game-over text.
        /// </summary>
        public int TurnSeat => _over ? -1 : (_turn > 0 ? 0 : 1);
        /// <summary>
        /// Index row*8+col, with row 0 being rank 8 at the top. For example, a8 is index 0 and
        /// starts with -4 (black rook), and d1 is 59 and starts with 5 (white queen).
        /// </summary>
        private readonly sbyte[] _b = new sbyte[64];
        /// <summary>
        /// The square a pawn just skipped with a double push, or -1. Apply resets it on every move,
        /// so it is available for one reply only.
        /// </summary>
        private int _ep = -1;
        /// <summary>
        /// Castling rights as bits; 15 means all four rights remain. Apply only clears bits,
        /// NewGame restores 15.
        /// </summary>
        private int _castle = 15;
        /// <summary>
        /// Counts half-moves since the last pawn move or capture. AfterMove declares the fifty-move
        /// draw when it reaches 100.
        /// </summary>
        private int _half;
        /// <summary>
        /// Counts each PositionKey seen this game, including the start position; a count of 3 ends
        /// the game as a draw.
        /// </summary>
        private readonly Dictionary<string, int> _seen = [];

        private GameSetup _setup = new();
        /// <summary>
        /// Set in Start. _hotseat is also true online, so online play uses colour wording and never
        /// triggers the bot.
        /// </summary>
        private bool _hotseat, _online, _askPromo = true;
        /// <summary>
        /// Bot strength 1 to 3, clamped in Start; Choose uses it for both the search depth and the
        /// time budget.
        /// </summary>
        private int _botLevel = 2;
        /// <summary>
        /// _cur holds one cursor per seat (online each seat browses on its own); it starts at 60,
        /// which is e1 (row 7, col 4). _sel is -1 when no piece is selected.
        /// </summary>
        private readonly int[] _cur = [60, 60];
        /// <summary>
        /// Board index of the chosen piece while the second Enter on a destination is awaited.
        /// </summary>
        private int _sel = -1;
        /// <summary>
        /// Non-empty only while a promotion prompt is open, holding the four promotion moves for
        /// one From/To pair. Key routes every key to the prompt until it is emptied.
        /// </summary>
        private List<Move> _promo = [];
        /// <summary>
        /// Online, each seat reads and moves its own slot by _host.Seat; offline both sides share
        /// slot 0.
        /// </summary>
        private int Cur { get => _cur[_online ? _host.Seat : 0]; set => _cur[_online ? _host.Seat : 0] = value; }

        /// <summary>
        /// Side to move: 1 white, -1 black. Status, TurnSeat, Act and AfterMove all take whose turn
        /// it is from this sign.
        /// </summary>
        private int _turn = 1;
        private bool _over;
        /// <summary>
        /// Full-move number as in chess notation; it grows after each black move, in Play or
        /// BotPlay.
        /// </summary>
        private int _full = 1;
        /// <summary>
        /// These tallies outlive NewGame: _games counts every started game, and Finish bumps the
        /// other three.
        /// </summary>
        private int _wins, _losses, _draws, _games;
        /// <summary>
        /// Restarted at the top of each Choose call; OutOfTime compares it with _msBudget.
        /// </summary>
        private readonly Stopwatch _watch = new();
        private int _msBudget = 900;
        /// <summary>
        /// Spoken text of every move in order, read back by SayLast.
        /// </summary>
        private readonly List<string> _moves = [];
        /// <summary>
        /// Elapsed frame time accumulated by Tick.
        /// </summary>
        private double _t;

        /// <summary>
        /// Mate score base. Search returns -Win minus the remaining depth for a mated side, so any
        /// mate lies far above the 100000 threshold that Choose treats as decisive, while Eval sums
        /// stay far below it.
        /// </summary>
        private const int Win = 1_000_000;

        public Session(IGameHost host) => _host = host;

        /// <summary>
        /// Offline, the colour name. Online, the host's player name for that seat, with a generic
        /// label when the list is too short or the entry is empty.
        /// </summary>
        private string Name(int seat)
        {
            if (!_online)
            {
                return seat == 0 ? "белые" : "чёрные";
            }

            var players = _host.Players;
            return seat < players.Count && players[seat].Length > 0 ? players[seat]
                : seat == 0 ? "Первый игрок" : "Второй игрок";
        }

        /// <summary>
        /// Either the game-over text, or whose turn it is plus a check note, the move number and
        /// the cursor cell. Hot-seat and online modes name colours; against the bot it speaks from
        /// the human's side as white.
        /// </summary>
        public string Status => _over
            ? "Партия закончена — открыто окно продолжения"
            : (_hotseat ? (_turn > 0 ? "Ход белых" : "Ход чёрных") : (_turn > 0 ? "Ваш ход" : "Ход компьютера"))
              + (InCheck(_b, _turn) ? ", шах" : "") + $". Ход {_full}, курсор {CellName(Cur)}.";

        /// <summary>
        /// Spoken on F1 or the Help key; keep it in step with the cases in Key.
        /// </summary>
        public string Help =>
            "Шахматы. Стрелки водят курсор по доске, клетка называется по-шахматному. Энтер — выбрать "
            + "свою фигуру, энтер на названной клетке — пойти. Пробел — снять выбор. Эф2 — вся доска. "
            + "Эф3 — свои фигуры и их ходы. Эф4 — счёт и что взято. Эф5 — подсказка. Эф7 — последние "
            + "ходы. Эф1 — эта справка. Эскейп — выход с подтверждением.";

        /// <summary>
        /// Reads the setup once per session. Online forces hot-seat handling, the promo option
        /// chooses between prompt and auto-queen, and the bot level is clamped to 1 to 3 before the
        /// first game starts.
        /// </summary>
        public void Start()
        {
            _setup = _host.Setup;
            _online = _setup.IsOnline;
            _hotseat = _setup.HotSeat || _online;
            _askPromo = _setup.Get("promo", 0) == 0;
            _botLevel = Math.Clamp(_setup.BotLevel, 1, 3);
            NewGame();
        }

        /// <summary>
        /// Resets everything a game needs and lays out the standard start, with white on rows 7 and
        /// 6 and black mirrored on rows 0 and 1. The session tallies are kept, and _games goes up.
        /// </summary>
        private void NewGame()
        {
            // Clearing first ensures no piece from the previous game survives.
            Array.Clear(_b);
            // Back rank from a to h is rook, knight, bishop, queen, king, bishop, knight, rook.
            // The king on column 4 and the rooks on the corners are the squares that Pseudo and
            // Apply expect for castling.
            _b[Sq(0, 7)] = 4; _b[Sq(1, 7)] = 2; _b[Sq(2, 7)] = 3; _b[Sq(3, 7)] = 5;
            _b[Sq(4, 7)] = 6; _b[Sq(5, 7)] = 3; _b[Sq(6, 7)] = 2; _b[Sq(7, 7)] = 4;
            for (var c = 0; c < 8; c++)
            {
                _b[Sq(c, 6)] = 1;
            }

            _b[Sq(0, 0)] = -4; _b[Sq(1, 0)] = -2; _b[Sq(2, 0)] = -3; _b[Sq(3, 0)] = -5;
            _b[Sq(4, 0)] = -6; _b[Sq(5, 0)] = -3; _b[Sq(6, 0)] = -2; _b[Sq(7, 0)] = -4;
            for (var c = 0; c < 8; c++)
            {
                _b[Sq(c, 1)] = -1;
            }

            _ep = -1;
            _castle = 15;
            _half = 0;
            _full = 1;
            _turn = 1;
            _over = false;
            _sel = -1;
            _promo = [];
            Array.Fill(_cur, Sq(4, 7));
            _moves.Clear();
            _seen.Clear();
            // The start position is stored before any move, so returning to it counts toward the
            // threefold draw.
            _seen[PositionKey(_b, 1, _castle, _ep)] = 1;
            _games++;

            // The intro differs by mode: online it names both players, hot-seat names the colours,
            // and against the bot the human is always white.
            var about = _online
                ? $"Играете по сети: {Name(0)} белыми, {Name(1)} чёрными. Первыми ходят белые."
                : _hotseat
                    ? "Играют белые и чёрные. Первыми ходят белые."
                    : $"Ваши фигуры белые, внизу. Соперник — компьютер, {GameSetup.BotLevelName(_botLevel)}.";
            _host.Say($"Шахматы. {about} Курсор на {CellSpeech(Cur)}. "
                      + "Энтер — выбрать фигуру, Эф3 — прочитать свои фигуры.", interrupt: true);
            _host.Status(Status);
            _host.Log("Новая партия в шахматы.");
        }

        /// <summary>
        /// Handles one key. An open promotion prompt takes every key first. Otherwise the arrows
        /// move the cursor (Shift wraps at the edge), Enter and Space drive the selection, and the
        /// F keys read information.
        /// </summary>
        public void Key(GameKey k)
        {
            // Online only the seat on turn moves; the reading keys stay open to both.
            if (_online && TurnSeat >= 0 && _host.Seat != TurnSeat && (_promo.Count > 0 || k.Code is KeyCode.Enter or KeyCode.Space))
            {
                _host.SayTo(_host.Seat, $"Сейчас ход {Name(TurnSeat)}.", true);
                return;
            }
            // Promotion prompt: Enter or 1 picks a queen, 2 a knight, 3 a bishop and 4 a rook.
            // Space or Escape drops the prompt, and the board is untouched because Play was never
            // called.
            if (_promo.Count > 0)
            {
                switch (k.Code)
                {
                    case KeyCode.Enter:
                        TakePromo(5);
                        return;
                    case KeyCode.Char when k.Ch is >= '1' and <= '4':
                        // Maps the digit to a piece code; '4' falls to the default arm and gives
                        // 4, the rook.
                        TakePromo(k.Ch switch { '1' => (sbyte)5, '2' => 2, '3' => 3, _ => 4 });
                        return;
                    case KeyCode.Space or KeyCode.Escape:
                        // Clearing _sel as well makes the next Enter start a fresh selection.
                        _promo = [];
                        _sel = -1;
                        _host.Say("Превращение отменено, пешка осталась на месте.", interrupt: true);
                        return;
                    default:
                        _host.Say("Пешка дошла до последнего ряда. Один — ферзь, два — конь, три — слон, "
                                  + "четыре — ладья. Энтер — ферзь.", interrupt: true);
                        return;
                }
            }

            switch (k.Code)
            {
                // Up lowers the row index, which moves toward rank 8 because row 0 is at the top.
                case KeyCode.Up: MoveCursor(-1, 0, k.Shift); break;
                case KeyCode.Down: MoveCursor(1, 0, k.Shift); break;
                case KeyCode.Left: MoveCursor(0, -1, k.Shift); break;
                case KeyCode.Right: MoveCursor(0, 1, k.Shift); break;
                case KeyCode.Enter: Act(); break;
                case KeyCode.Space: Cancel(); break;
                case KeyCode.F2: SayBoard(); break;
                case KeyCode.F3: SayMine(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F7: SayLast(); break;
                case KeyCode.Help:
                case KeyCode.F1:
                    _host.Say(Help, interrupt: true);
                    break;
            }
        }

        /// <summary>
        /// Moves the current seat's cursor one step. Off the board it bumps, unless throughEdge is
        /// set, in which case the row and column wrap. Example: column 7 plus 1 gives 8, and
        /// (8+8)%8 = 0, so Shift+Right from h lands on a on the same rank.
        /// </summary>
        private void MoveCursor(int dRow, int dCol, bool throughEdge)
        {
            var row = Cur / 8 + dRow;
            var col = Cur % 8 + dCol;
            if (row is < 0 or > 7 || col is < 0 or > 7)
            {
                if (!throughEdge)
                {
                    _host.Cue(GameCue.Bump);
                    return;
                }

                row = (row + 8) % 8;
                col = (col + 8) % 8;
            }

            Cur = row * 8 + col;
            _host.Cue(GameCue.Move);
            // Speech goes only to the seat that moved the cursor, so online the other player does
            // not hear cursor travel.
            _host.SayTo(_host.Seat, CellSpeech(Cur), interrupt: true);
            _host.Status(Status);
        }

        /// <summary>
        /// Enter is a two-step choice. With no selection, it accepts only a piece of the side to
        /// move that has at least one legal move. With a selection, Enter on the same square clears
        /// it, Enter on a listed destination plays the move, and Enter anywhere else repeats the
        /// list.
        /// </summary>
        private void Act()
        {
            if (_over)
            {
                _host.Say("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", interrupt: true);
                return;
            }

            var cell = Cur;
            if (_sel < 0)
            {
                // Math.Sign is 0 for an empty cell and the opposite sign for the other side's
                // piece, so both fail this test, each with its own message.
                if (Math.Sign(_b[cell]) != _turn)
                {
                    _host.Cue(GameCue.Bump);
                    _host.Say(_b[cell] == 0
                        ? $"{CellName(cell)} — пусто. Встаньте на свою фигуру и нажмите Энтер."
                        : $"{CellName(cell)} — {Mine(_b[cell])}. {(_hotseat ? $"Сейчас ходят {(_turn > 0 ? "белые" : "чёрные")}." : "Это фигура компьютера.")}", interrupt: true);
                    return;
                }

                // Legal moves are recomputed from the live board here and again on the second
                // Enter; nothing is cached between presses.
                var mine = TurnMoves().Where(m => m.From == cell).ToList();
                if (mine.Count == 0)
                {
                    _host.Cue(GameCue.Bump);
                    _host.Say($"{CellName(cell)}, {Mine(_b[cell])}. Эта фигура сейчас ходить не может.", interrupt: true);
                    return;
                }

                _sel = cell;
                _host.Cue(GameCue.Action);
                _host.Say($"{CellName(cell)}, {Mine(_b[cell])}. Можно: {Dests(mine)}. Энтер на этой клетке — пойти.", interrupt: true);
                _host.Status(Status);
                return;
            }

            if (cell == _sel)
            {
                _sel = -1;
                _host.Cue(GameCue.Move);
                _host.Say("Выбор снят.", interrupt: true);
                return;
            }

            // Several entries appear only for a promotion, one per piece choice; every other
            // From/To pair yields a single move.
            var options = TurnMoves().Where(m => m.From == _sel && m.To == cell).ToList();
            if (options.Count == 0)
            {
                _host.Cue(GameCue.Bump);
                _host.Say($"{CellName(cell)} — сюда с выбранной фигуры не ходят. "
                          + $"Можно: {Dests(TurnMoves().Where(m => m.From == _sel).ToList())}.", interrupt: true);
                return;
            }

            // When a pawn reaches the last row all four entries carry Promo, so the prompt opens;
            // with the option set to always-queen the code falls through to Play.
            if (options.All(m => m.Promo > 0) && _askPromo)
            {
                _promo = options;
                _host.Cue(GameCue.Action);
                _host.Say($"{CellName(_sel)} на {CellName(cell)}: пешка доходит до последнего ряда. "
                          + "Один — ферзь, два — конь, три — слон, четыре — ладья. Энтер — ферзь.", interrupt: true);
                return;
            }

            // Prefers the queen entry when present, which is how auto-promotion chooses; for an
            // ordinary move the single entry is options[0].
            Play(options.FirstOrDefault(m => m.Promo == 5, options[0]));
        }

        /// <summary>
        /// Plays the stored promotion move whose Promo equals the chosen piece code. _promo is
        /// emptied before Play, so the prompt is closed whatever Play leads to.
        /// </summary>
        private void TakePromo(sbyte piece)
        {
            var pick = _promo.FirstOrDefault(m => m.Promo == piece);
            _promo = [];
            if (pick.From < 0)
            {
                _sel = -1;
                _host.Say("Не понял, в кого превращать. Попробуйте снова.", interrupt: true);
                return;
            }

            Play(pick);
        }

        /// <summary>
        /// Space clears a selection, or, when there is none, reads the cursor cell.
        /// </summary>
        private void Cancel()
        {
            if (_over)
            {
                _host.Say("Партия закончена.", interrupt: true);
                return;
            }

            if (_sel < 0)
            {
                _host.Say("Ничего не выбрано. " + CellSpeech(Cur), interrupt: true);
                return;
            }

            _sel = -1;
            _host.Cue(GameCue.Move);
            _host.Say("Выбор снят.", interrupt: true);
        }

        /// <summary>
        /// The human move path. The speech is built before Apply because MoveSpeech reads the
        /// captured piece off the board, and after Apply that square already holds the mover.
        /// </summary>
        private void Play(Move m)
        {
            var who = _hotseat ? (_turn > 0 ? "Белые" : "Чёрные") : "Вы";
            var said = MoveSpeech(_b, m, who);
            Apply(_b, ref _castle, ref _ep, ref _half, m);
            _sel = -1;
            _promo = [];
            // Checking before _turn flips tests the side that just moved: a black move completes a
            // full move.
            if (_turn < 0)
            {
                _full++;
            }

            _turn = -_turn;
            _moves.Add(said);
            _host.Log(said);
            _host.Cue(GameCue.Step);
            AfterMove(said);
        }

        /// <summary>После хода: мат, пат, ничья по пятидесяти ходам, троекратный повтор,
        /// недостаток фигур, и либо ход компьютера, либо отдать ход.</summary>
        private void AfterMove(string speech)
        {
            // The key uses the side now to move, already flipped by Play or BotPlay, so the same
            // board with a different side to move counts separately.
            var key = PositionKey(_b, _turn, _castle, _ep);
            _seen[key] = _seen.TryGetValue(key, out var count) ? count + 1 : 1;

            // The order of checks matters. Mate and stalemate come first, so a mating move that
            // also reaches the hundredth half-move or a repeat still counts as mate. Then come
            // fifty moves, threefold repetition and bare material.
            var moves = Legal(_b, _turn, _castle, _ep);
            var inCheck = InCheck(_b, _turn);
            var check = inCheck ? " Шах!" : string.Empty;

            // With no legal moves, a side in check is mated and the other side wins; otherwise it
            // is stalemate.
            if (moves.Count == 0)
            {
                if (inCheck)
                {
                    _host.Say($"{speech} Мат! {(_turn > 0 ? "Чёрные" : "Белые")} победили.", interrupt: true);
                    // -_turn is the side that just moved, which is the winner.
                    Finish(-_turn);
                }
                else
                {
                    _host.Say($"{speech} Пат: ходов нет, а шаха нет. Ничья.", interrupt: true);
                    Finish(0);
                }

                return;
            }

            // _half counts half-moves, so 100 means fifty moves by each side.
            if (_half >= 100)
            {
                _host.Say($"{speech} Пятьдесят ходов без взятий и без ходов пешкой — ничья.", interrupt: true);
                Finish(0);
                return;
            }

            // _seen[key] was just incremented, so the third arrival at a position ends the game
            // here.
            if (_seen[key] >= 3)
            {
                _host.Say($"{speech} Позиция повторилась трижды — ничья.", interrupt: true);
                Finish(0);
                return;
            }

            if (Insufficient(_b))
            {
                _host.Say($"{speech} Фигур для мата не осталось — ничья.", interrupt: true);
                Finish(0);
                return;
            }

            // Applies only offline against the bot. After white moves, the bot answers at once in
            // the same call chain, and its own AfterMove hands the turn back to the human.
            if (!_hotseat && _turn < 0)
            {
                _host.Say(speech + check, interrupt: true);
                _host.Status(Status);
                BotPlay();
                return;
            }

            _host.Cue(GameCue.Turn);
            // Online, it names the player due to move; hot-seat names the colour; against the bot
            // it is always the human's turn at this point.
            _host.Say(speech + check
                      + (_online ? $" Ход {(_turn > 0 ? "белых" : "чёрных")}, {Name(_turn > 0 ? 0 : 1)}."
                        : (_hotseat ? $" Ход {(_turn > 0 ? "белых" : "чёрных")}." : " Ваш ход."))
                      + (inCheck ? " Король под шахом — от шаха надо уйти." : ""), interrupt: true);
            _host.Status(Status);
        }

        /// <summary>
        /// The bot's reply as black. Choose returns From -1 only when black has no legal move, and
        /// that case is scored as a white win.
        /// </summary>
        private void BotPlay()
        {
            var pick = Choose(_b, _castle, _ep, -1);
            if (pick.From < 0)
            {
                Finish(1);
                return;
            }

            var said = MoveSpeech(_b, pick, "Компьютер");
            Apply(_b, ref _castle, ref _ep, ref _half, pick);
            // The bot always plays black, so each bot move completes a full move and hands the
            // turn to white.
            _full++;
            _turn = 1;
            _moves.Add(said);
            _host.Log(said);
            _host.Cue(GameCue.Opponent);
            AfterMove(said);
        }

        /// <summary>Выбор хода: поиск в глубину с обрезкой по времени, на самом глубоком
        /// из тех, что успели закончиться.</summary>
        private Move Choose(sbyte[] b, int castle, int ep, int side)
        {
            // Iterative deepening from depth 1 up to 2, 3 or 4 by bot level, under a 300, 900 or
            // 1800 ms budget. Each pass scores every root move on a cloned board, so the live
            // board is never touched. A finished pass replaces the kept list; an interrupted pass
            // is used only if no earlier pass finished. The move is then drawn at random among
            // those within the window of the top score.
            var moves = Legal(b, side, castle, ep);
            if (moves.Count == 0)
            {
                // From -1 marks that there is no move; BotPlay and Hint test for it.
                return new Move(-1, -1, 0, 0);
            }

            var depth = _botLevel switch { 1 => 2, 2 => 3, _ => 4 };
            _msBudget = _botLevel switch { 1 => 300, 2 => 900, _ => 1800 };
            _watch.Restart();

            var scored = new List<(Move Move, int Score)>();
            for (var d = 1; d <= depth; d++)
            {
                var pass = new List<(Move, int)>();
                var gave = false;
                // -int.MaxValue is used rather than int.MinValue because scores are negated at
                // every ply, and negating int.MinValue overflows back to itself.
                var alpha = -int.MaxValue;
                var beta = int.MaxValue;
                // At the root only alpha rises and beta stays at the maximum, so each later move
                // is searched against the best score found so far.
                foreach (var m in Order(b, moves))
                {
                    var after = (sbyte[])b.Clone();
                    var c = castle;
                    // The half-move counter has no effect on search scores, so a throwaway 0 is
                    // passed to Apply.
                    var e = 0;
                    var x = ep;
                    Apply(after, ref c, ref x, ref e, m);
                    // Negamax: the child scores from the opponent's view, so its result is negated
                    // and its window flipped.
                    var score = -Search(after, -side, c, x, d - 1, -beta, -alpha);
                    // A score computed after the budget ran out is not used: this move is dropped
                    // and the pass is marked unfinished.
                    if (OutOfTime)
                    {
                        gave = true;
                        break;
                    }

                    pass.Add((m, score));
                    if (score > alpha)
                    {
                        alpha = score;
                    }
                }

                if (gave)
                {
                    if (scored.Count == 0)
                    {
                        scored = pass;
                    }

                    break;
                }

                if (pass.Count == 0)
                {
                    break;
                }

                scored = pass;
                // Example: a root move that mates at once makes Search at depth d-1 return
                // -Win-(d-1), which negates to Win+d-1, far over 100000.
                if (Math.Abs(scored.Max(x => x.Score)) > 100000)
                {
                    break; // мат найден, дальше смотреть нечего
                }
            }

            if (scored.Count == 0)
            {
                // Reached when even depth 1 ran out of time before its first move finished; a
                // random legal move is returned.
                return moves[Random.Shared.Next(moves.Count)];
            }

            var top = scored.Max(x => x.Score);
            var window = _botLevel == 1 ? 90 : 0; // новичок играет чуть неровно
            // At level 1, any move within 90 points of the top score is eligible, just under a
            // pawn's 100. Higher levels choose only among moves tied with the top score.
            var best = scored.Where(x => Math.Abs(x.Score - top) <= window).ToList();
            return best[Random.Shared.Next(best.Count)].Move;
        }

        /// <summary>
        /// True once the stopwatch passes the level's budget; Search checks it on entry and after
        /// every child.
        /// </summary>
        private bool OutOfTime => _watch.ElapsedMilliseconds > _msBudget;

        /// <summary>Побитые и шахи — вперёд: так обрезка работает намного сильнее.</summary>
        private static IEnumerable<Move> Order(sbyte[] b, List<Move> moves) =>
            moves.OrderByDescending(m => (m.Flag is Move.Capture or Move.Ep ? 100 : 0)
                                         + (m.Promo > 0 ? 80 : 0)
                                         + (b[m.To] != 0 ? Value(b[m.To]) : 0));

        /// <summary>
        /// Negamax with alpha-beta. It returns the best score for side from its own point of view,
        /// which may lie outside the window. At depth 0 it scores with Eval; with no legal move it
        /// returns a mate or stalemate score.
        /// </summary>
        private int Search(sbyte[] b, int side, int castle, int ep, int depth, int alpha, int beta)
        {
            if (OutOfTime)
            {
                return 0; // если поиск оборван по времени, ход всё равно отменят
            }

            if (depth <= 0)
            {
                // Eval is from white's view, and multiplying by side gives the side-to-move view
                // that negamax needs. Example: Eval 150 with black to move gives -150.
                return Eval(b) * side;
            }

            var moves = Legal(b, side, castle, ep);
            if (moves.Count == 0)
            {
                // The mated side scores -Win minus the remaining depth. More depth left means the
                // mate came sooner, so the score is lower and the winning side prefers the faster
                // mate. Stalemate scores 0.
                return InCheck(b, side) ? -Win - depth : 0;
            }

            var best = -int.MaxValue;
            foreach (var m in Order(b, moves))
            {
                var after = (sbyte[])b.Clone();
                var c = castle;
                var e = 0;
                var x = ep;
                Apply(after, ref c, ref x, ref e, m);
                var score = -Search(after, -side, c, x, depth - 1, -beta, -alpha);
                if (OutOfTime)
                {
                    return 0;
                }

                if (score > best)
                {
                    best = score;
                }

                if (best > alpha)
                {
                    alpha = best;
                }

                // Cutoff: the opponent already has a better option elsewhere, so the remaining
                // moves here cannot change the result.
                if (alpha >= beta)
                {
                    break;
                }
            }

            return best;
        }

        /// <summary>Оценка позиции с позиции белых: вес фигуры плюс хороший вес за клетку —
        /// конь в центре стоит дороже коня в углу, пешку толкают вперёд. Без этого бот
        /// зажимает фигуры в своём ряду и пешки не двигает вовсе.</summary>
        private static int Eval(sbyte[] b)
        {
            // Each piece adds its Value, plus a centre bonus times 2 for pawns or 4 for other
            // pieces, plus 6 per row a pawn has advanced. The king's Value is 0, but it still gets
            // the centre bonus.
            var score = 0;
            for (var i = 0; i < 64; i++)
            {
                var v = b[i];
                if (v == 0)
                {
                    continue;
                }

                var kind = Math.Abs(v);
                var row = i / 8;
                var col = i % 8;
                var weight = Value(v);
                // This is a distance from the board centre. |2row-7| and |2col-7| are both odd, so
                // their sum is even and halving is exact. d5 (row 3, col 3) gives 1+1, halved to
                // 1, so centre 5; a8 (row 0, col 0) gives 7+7, halved to 7, so centre -1.
                var center = 6 - (Math.Abs((2 * row) - 7) + Math.Abs((2 * col) - 7)) / 2;
                weight += center * (kind == 1 ? 2 : 4);
                if (kind == 1)
                {
                    // White pawns start on row 6 and move to lower rows, black pawns start on row
                    // 1 and move to higher rows. A white pawn on row 4 gets (6-4)*6 = 12.
                    weight += (v > 0 ? 6 - row : row - 1) * 6;
                }

                score += v > 0 ? weight : -weight;
            }

            return score;
        }

        /// <summary>
        /// Material in centipawns. The king's 0 keeps it out of material sums, and Order adds the
        /// victim's value so that bigger captures sort first.
        /// </summary>
        private static int Value(int v) => Math.Abs(v) switch
        {
            1 => 100,
            2 => 320,
            3 => 330,
            4 => 500,
            5 => 900,
            _ => 0,
        };

        // === правила ===

        private static readonly (int Dr, int Dc)[] Straight4 = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        /// <summary>
        /// Step and ray tables as (row, col) deltas, shared by Attacked and Pseudo; All8 serves
        /// both for king steps and for queen rays.
        /// </summary>
        private static readonly (int Dr, int Dc)[] Diagonal4 = [(1, 1), (1, -1), (-1, 1), (-1, -1)];
        private static readonly (int Dr, int Dc)[] All8 = [(1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)];
        private static readonly (int Dr, int Dc)[] Knight8 = [(1, 2), (2, 1), (2, -1), (1, -2), (-1, -2), (-2, -1), (-2, 1), (-1, 2)];

        /// <summary>
        /// The argument order is column first, then row: Sq(4, 7) is 7*8+4 = 60.
        /// </summary>
        private static int Sq(int col, int row) => row * 8 + col;

        private static bool In(int r, int c) => r is >= 0 and < 8 && c is >= 0 and < 8;

        /// <summary>
        /// Linear scan for side's king. It returns -1 if there is none, which InCheck treats as not
        /// in check.
        /// </summary>
        private static int KingOf(sbyte[] b, int side)
        {
            var wanted = (sbyte)(side > 0 ? 6 : -6);
            for (var i = 0; i < 64; i++)
            {
                if (b[i] == wanted)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Бьёт ли сторона by клетку sq.</summary>
        private static bool Attacked(sbyte[] b, int sq, int by)
        {
            // Looks outward from sq for each kind of attacker belonging to side by: knight and
            // king by a single step, pawns from one row away, then rook or queen along ranks and
            // files and bishop or queen along diagonals, stopping each ray at the first piece.
            // Pieces match by signed code; for example, 2 * by is a knight of that side.
            var row = sq / 8;
            var col = sq % 8;

            foreach (var (dr, dc) in Knight8)
            {
                var r = row + dr;
                var c = col + dc;
                if (In(r, c) && b[(r * 8) + c] == 2 * by)
                {
                    return true;
                }
            }

            foreach (var (dr, dc) in All8)
            {
                var r = row + dr;
                var c = col + dc;
                if (In(r, c) && b[(r * 8) + c] == 6 * by)
                {
                    return true;
                }
            }

            // White pawns capture toward lower rows, so a white attacker of sq stands at row + 1,
            // and a black one at row - 1.
            var from = row + (by > 0 ? 1 : -1);
            foreach (var dc in new[] { -1, 1 })
            {
                var c = col + dc;
                if (In(from, c) && b[(from * 8) + c] == by)
                {
                    return true;
                }
            }

            foreach (var (dr, dc) in Straight4)
            {
                var r = row + dr;
                var c = col + dc;
                while (In(r, c))
                {
                    var v = b[(r * 8) + c];
                    if (v != 0)
                    {
                        if (Math.Sign(v) == by && Math.Abs(v) is 4 or 5)
                        {
                            return true;
                        }

                        break;
                    }

                    r += dr;
                    c += dc;
                }
            }

            foreach (var (dr, dc) in Diagonal4)
            {
                var r = row + dr;
                var c = col + dc;
                while (In(r, c))
                {
                    var v = b[(r * 8) + c];
                    if (v != 0)
                    {
                        if (Math.Sign(v) == by && Math.Abs(v) is 3 or 5)
                        {
                            return true;
                        }

                        break;
                    }

                    r += dr;
                    c += dc;
                }
            }

            return false;
        }

        private static bool InCheck(sbyte[] b, int side)
        {
            var king = KingOf(b, side);
            return king >= 0 && Attacked(b, king, -side);
        }

        /// <summary>
        /// Builds moves by piece rules without checking the mover's king safety; Legal filters them
        /// afterwards. Castling is the exception: the in-check and passing-square tests happen
        /// here, because Legal only tests the king's final square.
        /// </summary>
        private static List<Move> Pseudo(sbyte[] b, int side, int castle, int ep)
        {
            var res = new List<Move>();
            for (var from = 0; from < 64; from++)
            {
                var piece = b[from];
                if (Math.Sign(piece) != side)
                {
                    continue;
                }

                var row = from / 8;
                var col = from % 8;
                var type = Math.Abs(piece);

                if (type == 1)
                {
                    // White pushes toward row 0 and promotes there; black pushes toward row 7.
                    var push = side > 0 ? -1 : 1;
                    var lastRow = side > 0 ? 0 : 7;
                    var start = side > 0 ? 6 : 1;
                    var one = row + push;
                    if (In(one, col) && b[(one * 8) + col] == 0)
                    {
                        AddPawn(res, from, (one * 8) + col, 0, lastRow);
                        var two = row + (2 * push);
                        // The double push is offered only after the single-step square was found
                        // empty, and from the start row the two-step square is always on the
                        // board.
                        if (row == start && b[(two * 8) + col] == 0)
                        {
                            res.Add(new Move(from, (two * 8) + col, Move.Double, 0));
                        }
                    }

                    foreach (var dc in new[] { -1, 1 })
                    {
                        var c = col + dc;
                        if (!In(one, c))
                        {
                            continue;
                        }

                        var sq = (one * 8) + c;
                        if (b[sq] != 0 && Math.Sign(b[sq]) == -side)
                        {
                            AddPawn(res, from, sq, Move.Capture, lastRow);
                        }
                        else if (b[sq] == 0 && sq == ep)
                        {
                            res.Add(new Move(from, sq, Move.Ep, 0));
                        }
                    }

                    continue;
                }

                if (type == 2)
                {
                    foreach (var (dr, dc) in Knight8)
                    {
                        var r = row + dr;
                        var c = col + dc;
                        if (!In(r, c))
                        {
                            continue;
                        }

                        var sq = r * 8 + c;
                        if (Math.Sign(b[sq]) == side)
                        {
                            continue;
                        }

                        res.Add(new Move(from, sq, b[sq] == 0 ? Move.Quiet : Move.Capture, 0));
                    }

                    continue;
                }

                if (type == 6)
                {
                    foreach (var (dr, dc) in All8)
                    {
                        var r = row + dr;
                        var c = col + dc;
                        if (!In(r, c))
                        {
                            continue;
                        }

                        var sq = r * 8 + c;
                        if (Math.Sign(b[sq]) == side)
                        {
                            continue;
                        }

                        res.Add(new Move(from, sq, b[sq] == 0 ? Move.Quiet : Move.Capture, 0));
                    }

                    // Castling starts only from the king's home square while the king is not
                    // attacked. The passing and arrival squares must be empty and unattacked; on
                    // the long side the b-file square must also be empty, but it may be attacked.
                    var own = side > 0 ? 60 : 4;
                    if (from == own && !Attacked(b, own, -side))
                    {
                        // Only the rights bits are consulted, not whether the rook is present.
                        // Apply clears a bit once the king moves or anything moves from or onto
                        // that rook's home square.
                        var cs = side > 0 ? (castle & CastleWhiteK) != 0 : (castle & CastleBlackK) != 0;
                        var cl = side > 0 ? (castle & CastleWhiteQ) != 0 : (castle & CastleBlackQ) != 0;
                        if (cs && b[own + 1] == 0 && b[own + 2] == 0
                            && !Attacked(b, own + 1, -side) && !Attacked(b, own + 2, -side))
                        {
                            res.Add(new Move(from, own + 2, Move.Short, 0));
                        }

                        if (cl && b[own - 1] == 0 && b[own - 2] == 0 && b[own - 3] == 0
                            && !Attacked(b, own - 1, -side) && !Attacked(b, own - 2, -side))
                        {
                            res.Add(new Move(from, own - 2, Move.Long, 0));
                        }
                    }

                    continue;
                }

                // The remaining types 3, 4 and 5 slide: bishop on diagonals, rook on straights,
                // queen in all eight directions. Each ray stops before a friendly piece and ends
                // after a capture.
                var dirs = type == 3 ? Diagonal4 : type == 4 ? Straight4 : All8;
                foreach (var (dr, dc) in dirs)
                {
                    var r = row + dr;
                    var c = col + dc;
                    while (In(r, c))
                    {
                        var sq = r * 8 + c;
                        if (Math.Sign(b[sq]) == side)
                        {
                            break;
                        }

                        res.Add(new Move(from, sq, b[sq] == 0 ? Move.Quiet : Move.Capture, 0));
                        if (b[sq] != 0)
                        {
                            break;
                        }

                        r += dr;
                        c += dc;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// A pawn arriving on its last row yields four moves with the same flag, one per piece in
        /// the order queen, rook, bishop, knight. Anywhere else it yields one move with Promo 0.
        /// </summary>
        private static void AddPawn(List<Move> res, int from, int to, int flag, int lastRow)
        {
            if (to / 8 == lastRow)
            {
                foreach (var piece in new sbyte[] { 5, 4, 3, 2 })
                {
                    res.Add(new Move(from, to, flag, piece));
                }
            }
            else
            {
                res.Add(new Move(from, to, flag, 0));
            }
        }

        /// <summary>Только те ходы, после которых свой король цел.</summary>
        private static List<Move> Legal(sbyte[] b, int side, int castle, int ep)
        {
            // Plays each pseudo-move on a clone and keeps it if the mover's king is then not
            // attacked. Because Apply also removes the pawn taken en passant, this catches such
            // captures that expose the king along a rank.
            var res = new List<Move>();
            foreach (var m in Pseudo(b, side, castle, ep))
            {
                var after = (sbyte[])b.Clone();
                var c = castle;
                var x = ep;
                var half = 0;
                Apply(after, ref c, ref x, ref half, m);
                if (!InCheck(after, side))
                {
                    res.Add(m);
                }
            }

            return res;
        }

        /// <summary>
        /// Bits of _castle. Rights are cleared by AND with the inverse, so a lost right stays lost.
        /// </summary>
        private const int CastleWhiteK = 1, CastleWhiteQ = 2, CastleBlackK = 4, CastleBlackQ = 8;

        private static void Apply(sbyte[] b, ref int castle, ref int ep, ref int half, Move m)
        {
            // Applies m in place. It moves the piece, removes an en-passant victim, moves the rook
            // when castling, puts the promotion piece on To, and updates ep, the half-move counter
            // and the castling rights through the ref parameters. Callers clone the board first
            // when the real position must stay unchanged.
            var piece = b[m.From];
            var side = Math.Sign(piece);
            var type = Math.Abs(piece);
            ep = -1;
            half = type == 1 || m.Flag is Move.Capture or Move.Ep ? 0 : half + 1;
            b[m.From] = 0;

            if (m.Flag == Move.Ep)
            {
                // The victim stands one row behind To from the mover's view: +8 for white.
                // Example: a white pawn on e5 (28) takes on d6 (19), so the victim on d5 is 19+8 =
                // 27.
                var victim = m.To + (side > 0 ? 8 : -8);
                b[victim] = 0;
            }

            // Short castle puts the king on g (To) and moves the rook from h (To+1) to f (To-1).
            // Long castle puts the king on c and moves the rook from a (To-2) to d (To+1). For
            // white short, To is 62 and the rook goes from 63 to 61.
            if (m.Flag == Move.Short)
            {
                b[m.To + 1] = 0;
                b[m.To - 1] = (sbyte)(side * 4);
            }
            else if (m.Flag == Move.Long)
            {
                b[m.To - 2] = 0;
                b[m.To + 1] = (sbyte)(side * 4);
            }

            b[m.To] = (sbyte)(side * (m.Promo > 0 ? m.Promo : type));

            // The skipped square is the midpoint: e2 (52) to e4 (36) gives (52+36)/2 = 44, which
            // is e3.
            if (m.Flag == Move.Double)
            {
                ep = (m.From + m.To) / 2;
            }

            if (type == 6)
            {
                castle &= side > 0 ? ~(CastleWhiteK | CastleWhiteQ) : ~(CastleBlackK | CastleBlackQ);
            }

            // A move from or onto a rook's home square removes that side's right, whether a rook
            // moves away or a piece captures on the corner; king moves were handled just above.
            foreach (var sq in new[] { m.From, m.To })
            {
                castle &= sq switch
                {
                    60 or 63 => ~CastleWhiteK,
                    56 => ~CastleWhiteQ,
                    4 or 7 => ~CastleBlackK,
                    0 => ~CastleBlackQ,
                    _ => ~0,
                };
            }
        }

        /// <summary>Ключ позиции для повтора: клетки буквами, затем сторона, рокировки и поле
        /// взятия на проходе.</summary>
        private static string PositionKey(sbyte[] b, int side, int castle, int ep) =>
            new string(b.Select(x => (char)('a' + x + 6)).ToArray()) + "|" + side + "|" + castle + "|" + ep;

        /// <summary>Мата не поставить: пешек, ладей и ферзей нет, а у каждой стороны кроме
        /// короля не больше одного коня или слона.</summary>
        private static bool Insufficient(sbyte[] b)
        {
            // Returns false at the first pawn, rook or queen; otherwise it counts knights and
            // bishops per side. Example: king and bishop against king and knight gives counts of 1
            // and 1, which is a draw.
            var white = 0;
            var black = 0;
            foreach (var v in b)
            {
                switch (Math.Abs(v))
                {
                    case 0 or 6:
                        break;
                    case 1 or 4 or 5:
                        return false;
                    default:
                        if (v > 0)
                        {
                            white++;
                        }
                        else
                        {
                            black++;
                        }

                        break;
                }
            }

            return white <= 1 && black <= 1;
        }

        // === слова ===

        private static readonly string[] Files = ["а", "бэ", "цэ", "дэ", "е", "эф", "жэ", "аш"];

        /// <summary>
        /// Legal moves for the side to move on the live board, recomputed on every call.
        /// </summary>
        private List<Move> TurnMoves() => Legal(_b, _turn, _castle, _ep);

        /// <summary>
        /// The file word comes from Files by column, and the rank is 8 minus the row. Index 0 is
        /// column 0, row 0, so it is named as file а, rank 8.
        /// </summary>
        private static string CellName(int i) => $"{Files[i % 8]} {8 - i / 8}";

        private static string TypeName(int t) => t switch
        {
            1 => "пешка",
            2 => "конь",
            3 => "слон",
            4 => "ладья",
            5 => "ферзь",
            _ => "король",
        };

        private static bool Feminine(int t) => t is 1 or 4; // «пешка», «ладья» — женский род

        /// <summary>
        /// With hot-seat on (online included), a colour adjective agreeing in gender with the piece
        /// name; against the bot, a possessive for white and the computer's for black.
        /// </summary>
        private string Mine(int v)
        {
            var type = Math.Abs(v);
            if (_hotseat)
            {
                var colour = v > 0 ? "белая" : "чёрная";
                if (!Feminine(type))
                {
                    colour = v > 0 ? "белый" : "чёрный";
                }

                return colour + " " + TypeName(type);
            }

            return v > 0 ? (Feminine(type) ? "ваша " : "ваш ") + TypeName(type) : TypeName(type) + " компьютера";
        }

        /// <summary>
        /// On an empty cell with a piece selected, it says whether that piece may go there. An
        /// occupied cell just names its piece and marks it if selected.
        /// </summary>
        private string CellSpeech(int i)
        {
            var name = CellName(i);
            if (_b[i] == 0)
            {
                var can = _sel >= 0 && TurnMoves().Any(m => m.From == _sel && m.To == i);
                return $"{name}, пусто" + (_sel >= 0 ? (can ? ", можно пойти" : ", нельзя") : string.Empty);
            }

            var mark = i == _sel ? ", выбрана" : string.Empty;
            return $"{name}, {Mine(_b[i])}{mark}";
        }

        /// <summary>
        /// Lists destinations in move order. The four promotion entries for one cell merge into a
        /// single phrase by checking for an existing entry with that cell's prefix.
        /// </summary>
        private static string Dests(List<Move> moves)
        {
            if (moves.Count == 0)
            {
                return "некуда";
            }

            var parts = new List<string>();
            foreach (var m in moves)
            {
                if (m.Promo > 0)
                {
                    var cell = CellName(m.To);
                    if (!parts.Any(p => p.StartsWith(cell + " — превращение")))
                    {
                        parts.Add(cell + " — превращение: ферзь, конь, слон или ладья");
                    }

                    continue;
                }

                var note = m.Flag switch
                {
                    Move.Capture => " с боем",
                    Move.Ep => " со взятием на проходе",
                    Move.Short => " — рокировка в короткую сторону",
                    Move.Long => " — рокировка в длинную сторону",
                    _ => string.Empty,
                };
                parts.Add(CellName(m.To) + note);
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Must be called before Apply, because the moving and captured pieces are read from b.
        /// Castling speech names only the king's destination.
        /// </summary>
        private static string MoveSpeech(sbyte[] b, Move m, string who)
        {
            var piece = b[m.From];
            var type = Math.Abs(piece);
            var from = CellName(m.From);
            var to = CellName(m.To);

            if (m.Flag is Move.Short or Move.Long)
            {
                var side = m.Flag == Move.Short ? "в короткую сторону" : "в длинную сторону";
                return $"{who}: рокировка {side}, король на {to}.";
            }

            var to2 = m.Flag == Move.Capture && b[m.To] != 0 ? $", бьёт {TypeName(Math.Abs(b[m.To]))}" : string.Empty;
            var what = m.Flag == Move.Ep ? ", бьёт пешку на проходе" : string.Empty;
            var change = m.Promo > 0 ? $", пешка превращается в {TypeName(m.Promo)}" : string.Empty;
            return $"{who}: {TypeName(type)} {from} — {to}{what}{to2}{change}.";
        }

        /// <summary>
        /// Reads occupied cells rank by rank, from rank 1 (row 7) up to rank 8, skipping empty
        /// ranks.
        /// </summary>
        private void SayBoard()
        {
            var rows = new List<string>();
            for (var r = 7; r >= 0; r--)
            {
                var line = new List<string>();
                for (var c = 0; c < 8; c++)
                {
                    var sq = r * 8 + c;
                    if (_b[sq] != 0)
                    {
                        line.Add(CellName(sq) + " " + Mine(_b[sq]));
                    }
                }

                if (line.Count > 0)
                {
                    rows.Add($"Ряд {8 - r}: {string.Join(", ", line)}.");
                }
            }

            if (rows.Count == 0)
            {
                _host.Say("Доска пустая.", interrupt: true);
                return;
            }

            _host.Say(string.Join(" ", rows) + (_sel >= 0 ? $" Выбрана {CellName(_sel)}." : string.Empty), interrupt: true);
        }

        private void SayMine()
        {
            // Online the asker's own side (seat 0 white), offline the side to move.
            var side = _online ? (_host.Seat == 0 ? 1 : -1) : _turn;
            // The en-passant square belongs only to the side to move, so -1 is passed for the
            // other side.
            var moves = Legal(_b, side, _castle, side == _turn ? _ep : -1);
            var parts = new List<string>();
            for (var i = 0; i < 64; i++)
            {
                // Only the pieces of that side are listed.
                if (Math.Sign(_b[i]) != side)
                {
                    continue;
                }

                var mine = moves.Where(m => m.From == i).ToList();
                var head = CellName(i) + " " + TypeName(Math.Abs(_b[i]));
                parts.Add(mine.Count == 0 ? head + ", ходить некуда" : head + ", можно: " + Dests(mine));
            }

            if (parts.Count == 0)
            {
                _host.SayTo(_host.Seat, _hotseat ? "У этой стороны фигур не осталось." : "У вас фигур не осталось.", interrupt: true);
                return;
            }

            var who = _hotseat ? (side > 0 ? "У белых" : "У чёрных") : "У вас";
            _host.SayTo(_host.Seat, $"{who} {parts.Count} {Cards.Plural(parts.Count, "фигура", "фигуры", "фигур")}. "
                      + string.Join(". ", parts) + ".", interrupt: true);
        }

        /// <summary>
        /// White's captures are the pieces black is missing, so Taken's black list is spoken as
        /// taken by white, and the other way round.
        /// </summary>
        private void SayScore()
        {
            var whose = _hotseat ? (_turn > 0 ? "ходят белые" : "ходят чёрные") : (_turn > 0 ? "ваш ход" : "ход компьютера");
            var (white, black) = Taken();
            var score = _online ? string.Empty
                : $" Счёт: побед {_wins}, ничьих {_draws}, поражений {_losses}.";
            _host.Say($"Партий сыграно: {_games}, ход {_full}, сейчас {whose}. "
                      + (InCheck(_b, _turn) ? "Король под шахом. " : "Шаха нет. ")
                      + $"Взято белыми: {black}. Взято чёрными: {white}. "
                      + $"Ходов без взятий и без ходов пешкой: {_half} из ста.{score}", interrupt: true);
        }

        /// <summary>
        /// Counts each piece type 1 to 5 per colour and lists the shortfall against the starting
        /// counts in full. When promotion pushes a count above the start, the loop bound is
        /// negative and nothing is listed for that type.
        /// </summary>
        private (string White, string Black) Taken()
        {
            var full = new[] { 8, 2, 2, 2, 1 }; // пешка, конь, слон, ладья, ферзь на сторону
            var white = new List<string>();
            var black = new List<string>();
            for (var t = 1; t <= 5; t++)
            {
                var has = 0;
                var opp = 0;
                foreach (var v in _b)
                {
                    if (v == t)
                    {
                        has++;
                    }
                    else if (v == -t)
                    {
                        opp++;
                    }
                }

                for (var i = 0; i < full[t - 1] - has; i++)
                {
                    white.Add(TypeName(t));
                }

                for (var i = 0; i < full[t - 1] - opp; i++)
                {
                    black.Add(TypeName(t));
                }
            }

            return (white.Count == 0 ? "ничего" : string.Join(", ", white),
                black.Count == 0 ? "ничего" : string.Join(", ", black));
        }

        /// <summary>
        /// Runs the bot's search for the side to move, using the current bot level's depth and time
        /// budget, then speaks the move with the speaker prefix cut off.
        /// </summary>
        private void Hint()
        {
            if (_over)
            {
                _host.Say("Партия закончена.", interrupt: true);
                return;
            }

            if (!_hotseat && _turn < 0)
            {
                _host.Say("Сейчас ход компьютера.", interrupt: true);
                return;
            }

            var pick = Choose(_b, _castle, _ep, _turn);
            _host.Say(pick.From < 0 ? "Ходов нет."
                : "Подсказка. " + MoveSpeech(_b, pick, "Стоит пойти").Replace("Стоит пойти: ", string.Empty), interrupt: true);
        }

        /// <summary>
        /// Reads back at most the last four spoken moves, together with the total count.
        /// </summary>
        private void SayLast()
        {
            if (_moves.Count == 0)
            {
                _host.Say("Ходов ещё не было.", interrupt: true);
                return;
            }

            var take = Math.Min(4, _moves.Count);
            _host.Say($"Последние ходы, всего ходов {_moves.Count}. "
                      + string.Join(" ", _moves.Skip(_moves.Count - take)), interrupt: true);
        }

        // === конец ===

        private void Finish(int winner)
        {
            // winner is 1 for white, -1 for black and 0 for a draw. Offline the result counts from
            // white's side, so a hot-seat black win goes into the losses. Online each seat gets
            // its own cue, speech and award. Finally it asks whether to continue: yes calls
            // NewGame, no exits.
            _over = true;
            var draw = winner == 0;
            var human = !draw && winner > 0;

            // Offline award values: a draw gives 1 and 2, a win 3 and 5, a loss 0 and 1, each with
            // its unit word. The online loop passes the same numbers per seat.
            var (delta, count, unit) = draw ? (1, 2, "ничью")
                : human ? (3, 5, "победу") : (0, 1, "поражение");
            var said = draw ? "Ничья." : human ? (_hotseat ? "Победили белые." : "Вы выиграли!") : _hotseat ? "Победили чёрные." : "Вы проиграли.";
            var cue = draw ? GameCue.Draw : human ? GameCue.Win : GameCue.Lose;

            if (draw)
            {
                _draws++;
            }
            else if (human)
            {
                _wins++;
            }
            else
            {
                _losses++;
            }

            _host.Cue(cue);
            _host.Say(said + (_online ? string.Empty
                      : $" Счёт: побед {_wins}, ничьих {_draws}, поражений {_losses}.")
                      + " Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.", interrupt: true);
            _host.Status(Status);
            _host.Log(said);

            if (_online)
            {
                for (var s = 0; s < 2; s++)
                {
                    // > binds before ==, so this reads (winner > 0) == (s == 0): seat 0 wins with
                    // white and seat 1 with black.
                    var won = !draw && winner > 0 == (s == 0);
                    _host.CueTo(s, draw ? GameCue.Draw : won ? GameCue.Victory : GameCue.Defeat);
                    _host.SayTo(s, draw ? "Ничья." : won ? "Вы выиграли!" : "Вы проиграли.", interrupt: true);
                    _host.AwardTo(s, GameId, draw ? 1 : won ? 3 : 0, draw ? 2 : won ? 5 : 1,
                        draw ? "ничью" : won ? "победу" : "поражение", won ? 1 : 0, draw ? 1 : 0, !won && !draw ? 1 : 0);
                }
            }
            else
            {
                _host.AwardPoints(GameId, delta, count, unit,
                    winner > 0 && !draw ? 1 : 0, draw ? 1 : 0, winner <= 0 && !draw ? 1 : 0);
            }

            _host.AskContinue("Сыграть ещё партию?", again =>
            {
                if (again)
                {
                    NewGame();
                    return;
                }

                _host.Say("Выходим из шахмат.", interrupt: true);
                _host.Exit();
            });
        }

        /// <summary>
        /// Adds each frame's elapsed time to _t.
        /// </summary>
        public void Tick(double dt) => _t += dt;

        /// <summary>
        /// Row 0 is drawn at the top, so black appears above white as the rules describe. The cell
        /// size is the smaller of the width share and the height share after fixed margins, which
        /// keeps the squares square.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF1A1A20u);
            // Example: an 800 by 600 surface gives min(752/8, 468/8) = min(94, 58.5), so the cells
            // are 58.5 pixels.
            var cell = Math.Min((s.Width - 48) / 8.0, (s.Height - 132) / 8.0);
            var left = (s.Width - cell * 8) / 2;
            var top = 44.0;
            s.Text(s.Width / 2.0, 16, "Шахматы", 0xFFF2EFE6u, 20, true, bold: true);
            s.Text(s.Width / 2.0, top + cell * 8 + 42, Status, 0xFFC9C6BCu, 15, true);

            for (var r = 0; r < 8; r++)
            {
                for (var c = 0; c < 8; c++)
                {
                    var x = left + c * cell;
                    var y = top + r * cell;
                    // A cell is light when r + c is even, so a8 (row 0, column 0) and h1 (row 7,
                    // column 7) are light.
                    var light = (r + c) % 2 == 0;
                    s.Rect(x, y, cell, cell, light ? 0xFFE6DCC6u : 0xFF6F5844u, 0xFF2A2118u, 1);
                }
            }

            for (var i = 0; i < 64; i++)
            {
                var v = _b[i];
                if (v == 0)
                {
                    continue;
                }

                var type = Math.Abs(v);
                var x = left + (i % 8) * cell + cell / 2;
                var y = top + (i / 8) * cell + cell / 2;
                var white = v > 0;
                // Labels are the initial letters of the Russian piece names; the king's two-letter
                // label gets the smaller font below.
                var label = type switch { 1 => "П", 2 => "К", 3 => "С", 4 => "Л", 5 => "Ф", _ => "Кр" };
                s.Circle(x, y, cell * 0.38, white ? 0xFFF7F4EAu : 0xFF2A2A30u, white ? 0xFF6B6350u : 0xFF9FB0C4u, 2);
                s.Text(x, y - cell * 0.18, label, white ? 0xFF3A3226u : 0xFFE8E4D8u, cell * (type == 6 ? 0.24 : 0.34), true, bold: true);
            }

            // The cursor frame is drawn first and the selection frame over it, so a selected cell
            // under the cursor shows the selection colour.
            s.Rect(left + (Cur % 8) * cell, top + (Cur / 8) * cell, cell, cell, 0u, 0xFFFFE082u, 3);
            if (_sel >= 0)
            {
                s.Rect(left + (_sel % 8) * cell, top + (_sel / 8) * cell, cell, cell, 0u, 0xFF6BD08Au, 3);
            }

            s.Text(s.Width / 2.0, top + cell * 8 + 14, FooterHint(), 0xFFDDD8CCu, 15, true);
        }

        /// <summary>
        /// Footer priority: finished game first, then an open promotion prompt, then a selection,
        /// and otherwise the default keys.
        /// </summary>
        private string FooterHint() => _over ? "Партия закончена"
            : _promo.Count > 0 ? "Превращение: 1 — ферзь, 2 — конь, 3 — слон, 4 — ладья"
            : _sel >= 0 ? $"Выбрана {CellName(_sel)} — энтер на клетке из списка"
            : "Энтер — выбрать фигуру, Эф3 — свои фигуры, Эф5 — подсказка";

        public void Dispose() { }
    }
}
