/*
 * Runs a tic-tac-toe game on a 3×3, 4×4 or 5×5 board, with optional misère and blocked-centre
 * rules, against a bot, two players at one keyboard, or two online seats. The outer class holds
 * the module's metadata, options and key actions, and checks JSON saves. Each game runs in a
 * Session that keeps the board as a flat char array indexed row * size + col. Keys and pointer
 * clicks lead to Place, which checks the move, writes the mark, then either ends the game through
 * Finished and Finish or passes the turn. In bot games the bot replies within the same call. Saves
 * go out through SaveLocalGame and come back through TryReadSave and TryRestore, so both must
 * agree on the SavedGameState fields.
 */
using System.Text.Json;
using Ralterix.Shared;

namespace Ralterix.Games.TicTacToe;

/// <summary>
///     Крестики-нолики: классическое поле три на три с игрой против компьютера, вдвоём за одним компьютером и по сети.
///     На уровне «трудно» компьютер играет в полную силу, на «легко» он часто ходит наугад.
///     Игроки могут поменять размер поля и условия партии: запретный ряд, закрытые клетки центра.
/// </summary>
public sealed class TicTacToeGame : IGameModule, IGameSaveSupport
{
    public const string GameId = "tictactoe";
    private const char Cross = 'x';
    private const char Nought = 'o';
    /// <summary>
    /// Cell alphabet shared by the board array, the save string and the win checks: x, o, space for
    /// a free cell and # for a blocked cell.
    /// </summary>
    private const char Empty = ' ';
    private const char Blocked = '#';

    public string Id => GameId;
    /// <summary>
    /// Each call builds a fresh Session bound to the host, so all game state lives in the session
    /// and none is shared between games.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// A save can be resumed only for an offline setup whose mode ("bot" or "hotseat") matches the
    /// saved mode and whose JSON passes every check in TryReadSave.
    /// </summary>
    public bool CanResumeSavedGame(GameSetup setup, string savedState) =>
        !setup.IsOnline && TryReadSave(savedState, out var state) && state.Mode == setup.Mode;

    /// <summary>
    /// Deserializes a save and accepts it only if it describes an unfinished, legal position: known
    /// version, size 3 to 5, matching board length, cursor inside the board, non-negative scores, a
    /// consistent blocked-centre layout, a turn that fits the mark counts, at least one free cell
    /// and no three in a row.
    /// </summary>
    private static bool TryReadSave(string json, out SavedGameState? state)
    {
        state = null;
        // Empty, whitespace-only or overlong input (over 4096 characters) is rejected before JSON
        // parsing starts.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096) return false;
        try
        {
            var save = JsonSerializer.Deserialize<SavedGameState>(json);
            // A null Board fails here, before any Board indexing below, so the loop never touches
            // a null string.
            if (save is null || save.Board is null || save.Version != 1 ||
                save.Size is < 3 or > 5 || save.Mode is not ("bot" or "hotseat") || save.Board.Length != save.Size * save.Size ||
                save.Turn is not ('x' or 'o') || save.Cursor < 0 || save.Cursor >= save.Board.Length ||
                save.Wins < 0 || save.Draws < 0 || save.Losses < 0) return false;
            var x = 0;
            var o = 0;
            // Half-index of the middle. A cell counts as centre when both its row and column lie
            // less than 1 from this value. For size 3 (0.5 ± 1 is not used; here 1.0) only cell
            // (1,1) qualifies. For size 4 (1.5) rows and columns 1 and 2 qualify, giving four
            // cells. For size 5 (2.0) only (2,2) qualifies. The same test appears in
            // Session.Reset.
            var blocked = (save.Size - 1) / 2.0;
            for (var i = 0; i < save.Board.Length; i++)
            {
                var mark = save.Board[i];
                if (mark == Cross) x++;
                else if (mark == Nought) o++;
                else if (mark is not (Empty or Blocked)) return false;
                var row = i / save.Size;
                var col = i % save.Size;
                // Every '#' must sit exactly on the centre cells, and the centre cells must all be
                // '#' when BlockedCenter is set. Any mismatch in either direction rejects the
                // save.
                var isBlocked = save.BlockedCenter && Math.Abs(row - blocked) < 1 && Math.Abs(col - blocked) < 1;
                if ((mark == Blocked) != isBlocked) return false;
            }
            // In bot games the bot answers in the same call as the player's move, so a saved bot
            // game always has x to move with equal counts. Hot-seat saves may also have o to move
            // with one extra x.
            var validTurn = save.Mode == "bot"
                ? save.Turn == Cross && x == o
                : (save.Turn == Cross && x == o) || (save.Turn == Nought && x == o + 1);
            // A full board or a completed line means the game was over. Such states are rejected,
            // which matches SaveLocalGame refusing to save a finished game.
            if (!validTurn || !save.Board.Contains(Empty) || ContainsWinningLine(save.Board, save.Size)) return false;
            state = save;
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Looks for three equal x or o marks in a row. It starts from every cell and steps right,
    /// down, down-right and down-left. This covers every three-cell segment once per direction on
    /// any size.
    /// </summary>
    private static bool ContainsWinningLine(string board, int size)
    {
        var lines = new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 1, 1 }, new[] { 1, -1 } };
        for (var row = 0; row < size; row++)
            for (var col = 0; col < size; col++)
                foreach (var line in lines)
                {
                    // Only the far end of the segment needs a bounds check, because the middle
                    // cell lies between the start and the end. For example, the down-left
                    // direction (1,-1) from column 1 reaches column -1 and is skipped.
                    if (row + line[0] * 2 < 0 || row + line[0] * 2 >= size || col + line[1] * 2 < 0 || col + line[1] * 2 >= size) continue;
                    var mark = board[row * size + col];
                    if ((mark == Cross || mark == Nought) && board[(row + line[0]) * size + col + line[1]] == mark &&
                        board[(row + line[0] * 2) * size + col + line[1] * 2] == mark) return true;
                }
        return false;
    }

    /// <summary>
    /// JSON shape shared by SaveLocalGame and TryReadSave. Version must be 1 and Turn holds the
    /// mark to move.
    /// </summary>
    private sealed record SavedGameState
    {
        public int Version { get; init; }
        public int Size { get; init; }
        public bool Misere { get; init; }
        public bool BlockedCenter { get; init; }
        public string Mode { get; init; } = "bot";
        public string Board { get; init; } = "";
        public char Turn { get; init; }
        public int Cursor { get; init; }
        public int Wins { get; init; }
        public int Draws { get; init; }
        public int Losses { get; init; }
    }

    /// <summary>
    /// Static catalogue entry for the module. Rules is the spoken rule text and RulesForSighted is
    /// a sectioned text version of the same rules.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Крестики-нолики",
        Author = "Игротека",
        Summary = "Классическое поле три на три. Можно играть против компьютера, вдвоём за одним компьютером или по сети.",
        MinPlayers = 1,
        MaxPlayers = 2,
        Genres = ["логика", "классика"],
        MinLevel = 1,
        HasBot = true,
        Online = true,
        Rules = "Поле, разлинованное на клетки. Игроки по очереди ставят свой знак: один играет крестиками, другой ноликами. " +
                "Побеждает тот, кто первым соберёт три своих знака подряд — по горизонтали, по вертикали или по диагонали. " +
                "Если свободных клеток не осталось, а ряда нет — ничья. Клетки называются по-шахматному: столбец буквой, ряд цифрой — " +
                "«а один» верхняя левая клетка, «бэ два» — второй столбец, второй ряд. " +
                "Компьютер можно поставить полегче или посложнее: на «легко» он часто ходит наугад, на «трудно» играет намного сильнее. " +
                "Играть можно и по сети: один игрок открывает стол на своём компьютере, другой подключается по адресу. " +
                "Ход чужого игрока партия не пропустит — ждёт того, чей ход.",
        RulesForSighted =
            "КРЕСТИКИ-НОЛИКИ\n\n" +
            "Цель\n" +
            "Собрать три своих знака подряд — по горизонтали, вертикали или диагонали. " +
            "Правило трёх знаков действует на поле любого размера.\n\n" +
            "Ход игры\n" +
            "Игроки ходят по очереди. Крестики ходят первыми. Каждый ход — один знак в свободную клетку. Занятую клетку взять нельзя.\n\n" +
            "Победа и ничья\n" +
            "Побеждает тот, кто первым соберёт три знака подряд. Если все клетки заняты, а ряда ни у кого нет — ничья.\n\n" +
            "Усложнения\n" +
            "Их можно включать по желанию, поодиночке или вместе. Запретный ряд переворачивает игру: кто собрал три подряд, тот проиграл. " +
            "Закрытые клетки — центральные клетки поля, занятые с самого начала, в них ходить нельзя.\n\n" +
            "Как играть за компьютером\n" +
            "Стрелки двигают рамку по клеткам, Энтер ставит знак. В настройках партии можно взять поле побольше " +
            "(четыре на четыре или пять на пять); для победы на любом поле нужно три подряд. " +
            "Клетки называются вслух по-шахматному: столбец буквой, ряд цифрой. «А один» — верхняя левая клетка, «бэ два» — второй столбец, второй ряд. " +
            "У края поля курсор останавливается, шифт со стрелкой переходит на другую сторону. " +
            "Эф3 читает состояние партии, Эф4 перечисляет участников и роли, Эф5 называет свободные клетки.",
        Version = "0.4",
    };

    /// <summary>
    /// Option values are read by index in ReadOptions. Reordering or inserting entries changes the
    /// meaning of saved setups.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            // Index 0, 1, 2 maps to a board side of 3, 4, 5 in ReadOptions. Any other index falls
            // back to 3.
            Key = "size",
            Title = "Размер поля",
            Values = ["три на три, классика", "четыре на четыре", "пять на пять"],
            Default = 0,
            Note = "Классика — поле три на три. На большом поле партия длиннее и ничьих меньше.",
        },
        new GameOption
        {
            Key = "twist",
            Title = "Усложнение",
            Values =
            [
                "нет, классические правила",
                "запретный ряд: кто собрал ряд, тот проиграл",
                "центральные клетки закрыты",
                "запретный ряд и закрытые клетки",
            ],
            Default = 0,
            Note = "Запретный ряд переворачивает игру: собрать ряд нельзя, а кто всё-таки собрал — проигрывает. " +
                   "Победа в нём всегда три подряд, даже на большом поле. " +
                   "Закрытые клетки — центральные клетки поля, занятые с самого начала.",
        },
    ];

    /// <summary>
    /// Declared actions for the host. Session.Key also handles Enter, arrows, Home/End, F1, F3, F4,
    /// F6 and Escape directly.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("place", "Поставить знак", KeyCode.Space, "Ставит ваш знак в выбранную клетку."),
        GameAction.Letter("new", "Новая партия", 'n'),
        GameAction.Special("board", "Прочитать поле", KeyCode.F2),
        GameAction.Special("free", "Свободные клетки", KeyCode.F5),
    ];

    /// <summary>
    /// One game instance. It owns the board, the turn, the cursor per seat, the rule flags and a
    /// running win/draw/loss tally that survives NewGame within the session.
    /// </summary>
    private sealed class Session : IGameSession, ITurnGame, IPointerGameSession, IGameManualSave
    {
        private const string X = "крестик";
        private const string O = "нолик";
        private const char Blocked = '#';
        private readonly IGameHost host;
        /// <summary>
        /// Board cells in row-major order, length _n * _n. ReadOptions and TryRestore replace the
        /// array, so other code must not keep a reference to it across those calls.
        /// </summary>
        private char[] _b;
        private GameSetup _setup = new();
        private string _p1 = "Первый игрок", _p2 = "Компьютер";
        /// <summary>
        /// In bot games this stays Cross the whole game. Only hot-seat and online play switch it in
        /// Place.
        /// </summary>
        private char _turn = Cross;
        /// <summary>
        /// _n is the board side and _k the line length used by BuildLines. Every path that sets _k
        /// sets it to 3.
        /// </summary>
        private int _n = 3, _k = 3;
        /// <summary>One cursor per seat online, so the waiting seat's arrows never move the mover's frame.</summary>
        private readonly int[] _cur = new int[2];
        private bool _mise, _blocked;
        /// <summary>
        /// Precomputed winning segments, rebuilt whenever _n or _k changes. Finished, Reach and the
        /// minimax all depend on it matching the current board size.
        /// </summary>
        private int[][] _lines = [];
        private bool _over;
        /// <summary>
        /// Set by TryRestore. The first successful move afterwards overwrites the stored save with
        /// an empty string, so the same position cannot be resumed twice.
        /// </summary>
        private bool _resumedFromSave;
        private int _wins, _draws, _losses;
        private double _t;

        public Session(IGameHost host)
        {
            this.host = host;
            _b = new char[BoardCells];
        }

        /// <summary>
        /// Online games count as hot-seat, so they use the two-player flow and never reach the bot
        /// code in Place.
        /// </summary>
        private bool HotSeat => _setup.HotSeat || Online;
        private bool Online => _setup.IsOnline;
        /// <summary>Черёд в сетевой партии определяется знаком текущего хода: за крестики отвечает хост, за нолики — гость.</summary>
        public int TurnSeat => _over ? -1 : _turn == Cross ? 0 : 1;

        private int BoardCells => _n * _n;
        /// <summary>
        /// Offline, both seats share slot 0. Online, each seat reads and writes its own slot by
        /// host.Seat.
        /// </summary>
        private int Cur { get => _cur[Online ? host.Seat : 0]; set => _cur[Online ? host.Seat : 0] = value; }

        public string Status => _over ? "Партия закончена — ждём окно продолжения"
            : HotSeat ? $"Ход: {NameOf(_turn)}. Курсор: {Coords.Short(Row(Cur), Col(Cur))}"
            : $"Ваш ход. Курсор: {Coords.Short(Row(Cur), Col(Cur))}";

        public string Help
        {
            get
            {
                return $"Крестики-нолики, поле {_n} на {_n}, для победы три в ряд. " +
                   (_mise ? "Запретный ряд: собравший ряд проигрывает. " : "") +
                   (_blocked ? "Центральные клетки закрыты. " : "") +
                   "Клетки называются по-шахматному: буква столбца и цифра ряда, «бэ два». А один — верхняя левая клетка. " +
                   "Стрелки — двигать курсор по полю; у края курсор останавливается, шифт со стрелкой переходит через край. " +
                   "Энтер или пробел — поставить знак в выбранную клетку; одиночный щелчок мышью выбирает клетку, двойной щелчок ставит знак. " +
                   "Эф1 — эта справка. Эф2 — прочитать поле. Эф3 — состояние партии. Эф4 — участники и роли. Эф5 — свободные клетки. " +
                   "Буква Н — новая партия. Эскейп — выйти в список игр.";
            }
        }

        public void Start()
        {
            _setup = host.Setup;
            // ReadOptions must come first: it sets the size and rules and allocates _b, and Reset
            // only fills the array it already finds. A successful TryRestore then overrides all of
            // these from the save.
            ReadOptions();
            _p1 = host.PlayerName;
            // The second name comes from the host's player list when there are at least two
            // players, otherwise a default label. Bot games always label the opponent as the
            // computer.
            _p2 = HotSeat ? (host.Players.Count > 1 ? host.Players[1] : "Второй игрок") : "Компьютер";
            // Restoring is tried only when the setup asks for it. Any failure falls back to a
            // fresh board, so the player always starts in a valid state.
            var resumed = _setup.ResumeSavedGame && TryRestore(host.LoadData(GameId));
            if (!resumed) Reset();
            host.Say(resumed
                ? $"Сохранённая партия восстановлена. {BoardLine} {(HotSeat ? $"Ход {NameOf(_turn)}. " : "Ваш ход. ")}{BoardSpeech()}"
                : HotSeat
                ? $"{(Online ? "Крестики-нолики по сети." : $"{_p1}, крестики-нолики вдвоём за одним компьютером.")} " +
                  $"{_p1} играет крестиками, {_p2} — ноликами. Первым ходит {_p1}. {BoardLine} " +
                  "Стрелки — выбор клетки, Энтер — поставить знак; одиночный щелчок выбирает клетку, двойной ставит знак. " +
                  "Эф1 — справка. Эф3 — состояние, Эф4 — участники, Эф5 — свободные клетки."
                : $"{_p1}, крестики-нолики. Вы играете крестиками, компьютер — ноликами. " +
                  $"Сложность: {GameSetup.BotLevelName(_setup.BotLevel)}. {BoardLine} " +
                  "Стрелки — выбор клетки, Энтер — поставить; одиночный щелчок выбирает клетку, двойной ставит знак. " +
                  "Эф1 — справка. Эф3 — состояние, Эф4 — участники, Эф5 — свободные клетки. Ваш ход.");
            host.Status(Status);
            host.Log(HotSeat ? "Новая партия вдвоём." : "Новая партия с компьютером.");
        }

        private void ReadOptions()
        {
            // Side 3, 4 or 5 from the "size" option. For example, a value of 2 gives a 5×5 board
            // with 25 cells.
            _n = _setup.Get("size", 0) switch
            {
                1 => 4,
                2 => 5,
                _ => 3,
            };
            _k = 3;
            var twist = _setup.Get("twist", 0);
            // The twist index works as two bits: 1 turns on misère, 2 turns on blocked centre, and
            // 3 turns on both.
            _mise = twist is 1 or 3;
            _blocked = twist is 2 or 3;
            if (_mise) _k = 3;
            // The lines are rebuilt before the board is reallocated, so both reflect the new _n
            // before Reset runs.
            _lines = BuildLines();
            _b = new char[BoardCells];
        }

        /// <summary>
        ///     Линии победы на любом размере поля: все отрезки по три клетки
        ///     по горизонтали, по вертикали и по обеим диагоналям.
        /// </summary>
        private int[][] BuildLines()
        {
            var list = new List<int[]>();
            var directions = new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 1, 1 }, new[] { 1, -1 } };
            for (var r = 0; r < _n; r++)
                for (var c = 0; c < _n; c++)
                    foreach (var d in directions)
                    {
                        var cells = new List<int>();
                        for (var s = 0; s < _k; s++)
                        {
                            var rr = r + d[0] * s;
                            var cc = c + d[1] * s;
                            // A segment that leaves the board is dropped whole. Clearing the list
                            // makes the Count check below fail for it.
                            if (rr < 0 || rr >= _n || cc < 0 || cc >= _n) { cells.Clear(); break; }
                            cells.Add(rr * _n + cc);
                        }
                        // Only complete _k-cell segments are kept. For _k = 3 this gives 8 lines
                        // on 3×3, 24 on 4×4 and 48 on 5×5.
                        if (cells.Count == _k) list.Add([.. cells]);
                    }
            return [.. list];
        }

        private string BoardLine
        {
            get
            {
                var rule = $"Поле {_n} на {_n}, для победы три в ряд.";
                if (_mise && _blocked) return $"{rule} Запретный ряд, центральные клетки закрыты.";
                if (_mise) return $"{rule} Запретный ряд: кто собрал ряд, тот проигрывает.";
                if (_blocked) return $"{rule} Центральные клетки закрыты.";
                return $"{rule} Поле пустое.";
            }
        }

        /// <summary>
        /// Clears every cell, then marks the centre cells as blocked using the same rule as
        /// TryReadSave. It does not touch the cursors or the score.
        /// </summary>
        private void Reset()
        {
            for (var i = 0; i < BoardCells; i++) _b[i] = Empty;
            if (_blocked)
            {
                // For _n = 4, half is 1.5, so cells (1,1), (1,2), (2,1) and (2,2) become blocked.
                // For _n = 3 or 5 only the single middle cell does.
                var half = (_n - 1) / 2.0;
                for (var r = 0; r < _n; r++)
                    for (var c = 0; c < _n; c++)
                        if (Math.Abs(r - half) < 1 && Math.Abs(c - half) < 1) _b[r * _n + c] = Blocked;
            }
            _over = false;
            _turn = Cross;
        }

        /// <summary>
        /// Rebuilds the session from a validated save. The online and mode checks repeat the ones
        /// in CanResumeSavedGame, so an inconsistent setup still falls back to a new game.
        /// </summary>
        private bool TryRestore(string serialized)
        {
            if (!TicTacToeGame.TryReadSave(serialized, out var state) || _setup.IsOnline || state!.Mode != _setup.Mode) return false;
            _n = state.Size;
            _k = 3;
            _mise = state.Misere;
            _blocked = state.BlockedCenter;
            _lines = BuildLines();
            // The board string has already been checked for length Size * Size, so the array
            // matches the rebuilt lines and BoardCells.
            _b = state.Board.ToCharArray();
            _turn = state.Turn;
            Cur = state.Cursor;
            _wins = state.Wins;
            _draws = state.Draws;
            _losses = state.Losses;
            _over = false;
            // _over stays false because TryReadSave rejects finished positions.
            _resumedFromSave = true;
            return true;
        }

        /// <summary>
        /// Writes the current position as JSON through the host. Online and finished games are
        /// refused with a spoken message, and nothing is written in those cases.
        /// </summary>
        private void SaveLocalGame()
        {
            if (_setup.IsOnline)
            {
                host.Say("Сохранение сетевой партии требует согласия всех игроков; серверное согласование ещё не подключено.", true);
                return;
            }
            if (_over)
            {
                host.Say("Законченная партия не сохраняется. Выберите продолжить или выйти.", true);
                return;
            }
            // The fields here must stay in step with the checks in TryReadSave. In bot games _turn
            // is Cross and the bot has already answered, so the x and o counts are equal, as the
            // reader requires.
            var state = new SavedGameState
            {
                Version = 1,
                Size = _n,
                Misere = _mise,
                BlockedCenter = _blocked,
                Mode = _setup.Mode,
                Board = new string(_b),
                Turn = _turn,
                Cursor = Cur,
                Wins = _wins,
                Draws = _draws,
                Losses = _losses,
            };
            // The outcome is spoken either way. A failed write leaves the session unchanged.
            if (!host.TrySaveData(GameId, JsonSerializer.Serialize(state)))
                host.Say("Не удалось сохранить партию на этом компьютере. Проверьте доступность места для сохранений и повторите.", true);
            else
                host.Say("Партия сохранена на этом компьютере. Продолжить её можно из настроек крестиков-ноликов.", true);
        }

        public void Save() => SaveLocalGame();

        /// <summary>
        ///     Поле по рядам: клетки ряда через запятую, ряды через точку. Клетка названа
        ///     шахматным адресом (<see cref="CoordSpeech" />), а её содержимое — словом: «пусто»,
        ///     «закрыта», «крестик» или «нолик».
        /// </summary>
        private string BoardSpeech()
        {
            var rows = new List<string>();
            for (var r = 0; r < _n; r++)
            {
                var row = new List<string>();
                for (var c = 0; c < _n; c++)
                {
                    var i = r * _n + c;
                    row.Add($"{CoordSpeech(i)} {_b[i] switch { Empty => "пусто", Cross => X, Nought => O, _ => "закрыта" }}");
                }
                rows.Add(string.Join(", ", row));
            }
            return string.Join(". ", rows);
        }

        /// <summary>
        /// Clears the board and resets both cursors to cell 0. The score tally is kept.
        /// </summary>
        private void NewGame()
        {
            Reset();
            Array.Clear(_cur);
            host.Cue(GameCue.UiConfirm);
            host.Say(HotSeat ? $"Новая партия. {BoardLine} Первым ходит {_p1}." : $"Новая партия. {BoardLine} Ваш ход.", true);
            host.Status(Status);
            host.Log("Новая партия.");
        }

        public void Key(GameKey k)
        {
            switch (k.Code)
            {
                case KeyCode.Escape:
                    host.Say("Выходим из крестиков-ноликов.", true);
                    host.Exit();
                    break;
                case KeyCode.Home:
                    SetCursor(0);
                    break;
                case KeyCode.End:
                    SetCursor(BoardCells - 1);
                    break;
                case KeyCode.Left:
                    Move(0, -1, k.Shift);
                    break;
                case KeyCode.Right:
                    Move(0, 1, k.Shift);
                    break;
                case KeyCode.Up:
                    Move(-1, 0, k.Shift);
                    break;
                case KeyCode.Down:
                    Move(1, 0, k.Shift);
                    break;
                case KeyCode.Space:
                case KeyCode.Enter:
                    // After the game ends, placing is blocked. A new game comes only through the
                    // host's continue prompt or the N key.
                    if (_over) host.Say("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", true);
                    else Place(Cur);
                    break;
                case KeyCode.F6:
                    SaveLocalGame();
                    break;
                case KeyCode.F2:
                    SayBoard();
                    break;
                case KeyCode.F3:
                    host.Say(Status, true);
                    break;
                case KeyCode.F4:
                    SayPlayers();
                    break;
                case KeyCode.F5:
                    SayFree();
                    break;
                case KeyCode.Help:
                case KeyCode.F1:
                    host.Say(Help, true);
                    break;
                // Matches both the Latin n and the Cyrillic н, so the same physical key works in
                // either keyboard layout.
                case KeyCode.Char when k.Ch is 'n' or 'н':
                    NewGame();
                    break;
            }
        }

        /// <summary>
        ///     Курсор у края поля останавливается со звуком ошибки;
        ///     шифт со стрелкой переносит его на другую сторону поля.
        /// </summary>
        private void Move(int dRow, int dCol, bool throughEdge)
        {
            var row = Row(Cur) + dRow;
            var col = Col(Cur) + dCol;
            // Without Shift, a step off the edge only plays the error cue and leaves the cursor in
            // place.
            if (row < 0 || row >= _n || col < 0 || col >= _n)
            {
                if (!throughEdge)
                {
                    host.Cue(GameCue.Error);
                    return;
                }
                // Adding _n before the modulo wraps negative steps. For example, on a 3×3 board,
                // Left from column 0 gives (-1 + 3) % 3 = 2.
                row = (row + _n) % _n;
                col = (col + _n) % _n;
            }
            SetCursor(row * _n + col);
        }

        private void SetCursor(int i)
        {
            // Double modulo keeps any index in range, including negatives. For example, with 9
            // cells, i = -1 becomes 8.
            Cur = (i % BoardCells + BoardCells) % BoardCells;
            host.Cue(GameCue.UiMove);
            // The cell name is spoken only to the seat that moved its cursor, because each seat
            // has its own cursor online.
            host.SayTo(host.Seat, CellSpeech(Cur), true);
            host.Status(Status);
        }

        /// <summary>Клетка по-русски: шахматный адрес — «а один», «бэ два» — и её содержимое.</summary>
        private string CellSpeech(int i)
        {
            var name = _b[i] switch { Empty => "пусто", Cross => X, Nought => O, _ => "закрыта" };
            return $"{CoordSpeech(i)}, {name}";
        }

        /// <summary>Клетка названа по-шахматному — «а один», «бэ два» — общим вокабуляром <see cref="Coords" />.</summary>
        private string CoordSpeech(int i) => Coords.Cell(Row(i), Col(i));

        /// <summary>
        /// Validates and plays one move at cell i. The order of checks matters: seat, then blocked
        /// cell, then occupied cell, then clearing the save. Each rejection returns before the
        /// board changes.
        /// </summary>
        private void Place(int i)
        {
            // Online, only the seat whose mark is to move may place. The error goes only to the
            // seat that pressed.
            if (Online && host.Seat != TurnSeat)
            {
                host.CueTo(host.Seat, GameCue.Error);
                host.SayTo(host.Seat, $"Сейчас ходит {NameOf(_turn)}.", true);
                return;
            }
            if (_b[i] == Blocked)
            {
                host.Cue(GameCue.Error);
                host.Say($"{CoordSpeech(i)} — клетка закрыта, в неё ходить нельзя.", true);
                return;
            }
            if (_b[i] != Empty)
            {
                host.Cue(GameCue.Error);
                host.Say($"Там уже {(_b[i] == Cross ? X : O)}. Выберите другую клетку.", true);
                return;
            }
            // If clearing the resumed save fails, the move is refused. This prevents the board
            // from moving on while the old save still holds the earlier position.
            if (_resumedFromSave)
            {
                if (!host.TrySaveData(GameId, ""))
                {
                    host.Say("Ход не выполнен: не удалось обновить сохранённую партию. Проверьте доступность места для сохранений.", true);
                    return;
                }
                _resumedFromSave = false;
            }
            var mark = _turn;
            _b[i] = mark;
            host.Cue(GameCue.UiConfirm);
            var moveText = $"Раунд {RoundNumber}, ход {NameOf(mark)}: {(mark == Cross ? X : O)} — {CoordSpeech(i)}.";
            host.Log(moveText);
            if (Finished(out var line)) Finish(line, moveText);
            else if (HotSeat)
            {
                _turn = Other(mark);
                host.Cue(GameCue.UiOpen);
                host.Say($"{moveText} Теперь ходит {NameOf(_turn)}.", true);
                host.Status(Status);
            }
            else
            {
                // The bot moves only when the player's move did not end the game. A result of -1
                // means no free cell, which is reported as a draw.
                var o = BotMove();
                if (o < 0) { Finish('\0', moveText); return; }
                _b[o] = Nought;
                host.Cue(GameCue.Toggle);
                var botText = $"Раунд {RoundNumber}, ход Компьютер: {O} — {CoordSpeech(o)}.";
                host.Log(botText);
                var text = $"{moveText}\n{botText}";
                if (Finished(out line)) Finish(line, text);
                else
                {
                    host.Say($"{text} Ваш ход.", true);
                    host.Status(Status);
                }
            }
        }

        /// <summary>
        /// Counts only x and o marks. Blocked cells do not count as moves.
        /// </summary>
        private int MoveCount => _b.Count(cell => cell is Nought or Cross);

        /// <summary>
        /// Pairs moves into rounds. After move 1, (1 + 1) / 2 = 1. After move 2, (2 + 1) / 2 = 1.
        /// After move 3, (3 + 1) / 2 = 2.
        /// </summary>
        private int RoundNumber => Math.Max(1, (MoveCount + 1) / 2);

        private static char Other(char mark) => mark == Cross ? Nought : Cross;
        private string NameOf(char mark) => mark == Cross ? _p1 : _p2;

        /// <summary>
        ///     Партия окончена: счёт, отчёт, окно продолжения и очки за исход партии.
        /// </summary>
        private void Finish(char line, string? movesText = null)
        {
            // line is the mark that completed a row, or '\0' for a full board. In misère the
            // winner is the opponent of the mark that made the row.
            var winner = _mise && line != '\0' ? Other(line) : line;
            _over = true;
            var draw = winner == '\0';
            var myWin = winner == Cross;
            // Offline results use Cross as the home side: in bot games that is the player, in
            // hot-seat games the first player. Points and fake are 1 and 2 for a draw, 3 and 5 for
            // a win, 0 and 1 for a loss.
            int points, fake;
            string title;
            if (draw)
            {
                _draws++;
                points = 1;
                fake = 2;
                title = "ничью";
                host.Cue(GameCue.Info);
            }
            else if (myWin)
            {
                _wins++;
                points = 3;
                fake = 5;
                title = HotSeat ? "победу в партии вдвоём" : "победу";
                host.Cue(GameCue.Success);
            }
            else
            {
                _losses++;
                points = 0;
                fake = 1;
                title = HotSeat ? "поражение в партии вдвоём" : "поражение";
                host.Cue(GameCue.Failure);
            }
            var score = $"Счёт: побед {_wins}, ничьих {_draws}, поражений {_losses}.";
            var tail = FinishSpeech(winner) + " " + score +
                      " Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.";
            // The move text, if given, is spoken before the result so the last move is heard
            // first.
            host.Say(string.IsNullOrEmpty(movesText) ? tail : $"{movesText}\n{tail}", true);
            host.Status(Status);
            host.Log(FinishSpeech(winner));
            // По сети каждому месту — своя награда: место 0 играет крестиками, место 1 — ноликами.
            if (Online)
                foreach (var (seat, mark) in new[] { (0, Cross), (1, Nought) })
                    host.AwardTo(seat, GameId, draw ? 1 : winner == mark ? 3 : 0, draw ? 2 : winner == mark ? 5 : 1,
                        draw ? "ничью" : winner == mark ? "победу в партии по сети" : "поражение в партии по сети",
                        wins: winner == mark ? 1 : 0, draws: draw ? 1 : 0, losses: !draw && winner != mark ? 1 : 0);
            else host.AwardPoints(GameId, points, fake, title, wins: myWin ? 1 : 0, draws: draw ? 1 : 0, losses: !draw && !myWin ? 1 : 0);
            // The continue prompt is the only way forward after Finish, apart from N and Escape.
            // Answering yes starts a new game with the same size and rules.
            host.AskContinue("Сыграть ещё партию?", again =>
            {
                if (again) NewGame();
                else
                {
                    host.Say("Выходим из крестиков-ноликов.", true);
                    host.Exit();
                }
            });
        }

        /// <summary>
        /// For a bot game lost under misère, the player made the row. Otherwise the computer did.
        /// </summary>
        private string FinishSpeech(char winner) => winner switch
        {
            '\0' => "Свободных клеток не осталось. Ничья.",
            Cross => HotSeat ? $"{WinnerLine} Победил {_p1}." : $"{WinnerLine} {_p1}, вы выиграли.",
            _ => HotSeat ? $"{WinnerLine} Победил {_p2}." : $"{WinnerLine} {(_mise ? "Вы собрали" : "Компьютер собрал")} ряд. Вы проиграли.",
        };

        /// <summary>Победная строка партии с учётом условий.</summary>
        private string WinnerLine => _mise ? "Ряд собран, а в запретном ряду собравший проигрывает." : $"{_k} в ряд!";

        /// <summary>
        /// Returns true with the mark of the first complete line found. Otherwise it returns true
        /// with '\0' only when no empty cell is left. Blocked cells count as filled, so they never
        /// hold a draw open.
        /// </summary>
        private bool Finished(out char line)
        {
            foreach (var l in _lines)
            {
                var c = _b[l[0]];
                // Lines starting on a free or blocked cell cannot be complete, so they are skipped
                // before the inner check.
                if (c is not Cross and not Nought) continue;
                var ok = true;
                for (var i = 1; i < l.Length; i++)
                    if (_b[l[i]] != c)
                    {
                        ok = false;
                        break;
                    }
                if (ok)
                {
                    line = c;
                    return true;
                }
            }
            line = '\0';
            foreach (var cell in _b)
                if (cell == Empty) return false;
            return true;
        }

        private void SayBoard()
        {
            // Boards up to 3×3 are read cell by cell and row by row. Larger boards list only the
            // occupied and blocked cells, plus a free-cell count, to keep the speech short.
            if (_n <= 3)
            {
                var parts = new List<string>();
                for (var r = 0; r < _n; r++)
                {
                    var row = new List<string>();
                    for (var c = 0; c < _n; c++)
                    {
                        var i = r * _n + c;
                        var name = _b[i] switch { Empty => "пусто", Cross => X, Nought => O, _ => "закрыта" };
                        row.Add(i == Cur ? $"{CoordSpeech(i)} {name} (курсор)" : $"{CoordSpeech(i)} {name}");
                    }
                    parts.Add($"Ряд {r + 1}: {string.Join(", ", row)}.");
                }
                host.SayTo(host.Seat, string.Join(" ", parts), true);
                return;
            }
            // Blocked cells are non-empty, so they appear in this list as closed.
            var filled = new List<string>();
            for (var i = 0; i < BoardCells; i++)
                if (_b[i] != Empty) filled.Add($"{CoordSpeech(i)} {_b[i] switch { Cross => X, Nought => O, _ => "закрыта" }}{(i == Cur ? " (курсор)" : "")}");
            var free = FreeCells().Count;
            host.SayTo(host.Seat, filled.Count == 0 ? $"Поле {_n} на {_n} пустое. Свободно {free}."
                : $"Занято: {string.Join(", ", filled)}. Свободно {free}.", true);
        }

        private void SayPlayers()
        {
            // Three wordings: bot game, online game, and two players on one computer.
            var who = !HotSeat
                ? $"{_p1} — крестики, игрок; Компьютер — нолики, компьютер."
                : Online
                ? $"{_p1} — крестики; {_p2} — нолики."
                : $"{_p1} — крестики, первый игрок; {_p2} — нолики, второй игрок. Оба играют за этим компьютером.";
            host.Say($"Участники партии: {who}", true);
        }

        private void SayFree()
        {
            var free = FreeCells();
            host.Say(free.Count == 0 ? "Свободных клеток нет." : $"Свободно {free.Count}: {string.Join(", ", free.Select(CoordSpeech))}.", true);
        }

        private List<int> FreeCells()
        {
            var list = new List<int>();
            for (var i = 0; i < BoardCells; i++)
                if (_b[i] == Empty) list.Add(i);
            return list;
        }

        private int Row(int i) => i / _n;
        private int Col(int i) => i % _n;

        // ---------- компьютер ----------

        private int BotMove()
        {
            var free = FreeCells();
            if (free.Count == 0) return -1;
            // Уровень задаёт, насколько часто компьютер играет наилучший ход; иначе ходит наобум.
            var smart = _setup.BotLevel switch
            {
                1 => 30,
                2 => 75,
                _ => 100,
            };
            // Next(100) returns 0 to 99. A result at or above the threshold gives a random free
            // cell. For example, level 1 has a threshold of 30, so 70 of the 100 outcomes play at
            // random.
            if (Random.Shared.Next(100) >= smart) return free[Random.Shared.Next(free.Count)];
            // Full minimax is used only on the 3×3 board. Larger boards use the line heuristic
            // instead.
            return _n == 3 && _k == 3 ? BestMove() : HeuristicMove(free);
        }

        /// <summary>
        ///     Полный перебор на классическом поле: компьютер оценивает дерево партии целиком
        ///     и выбирает ход с наилучшей оценкой.
        /// </summary>
        private int BestMove()
        {
            // Tries each empty cell as the bot's move and scores the result with Score, starting
            // with the human to reply. Ties keep the lowest cell index because the comparison is
            // strict.
            var best = -1;
            var bestValue = int.MinValue;
            for (var i = 0; i < BoardCells; i++)
            {
                if (_b[i] != Empty) continue;
                // The board is changed in place and restored right after scoring. Score relies on
                // the same pattern at every depth, so the board is back to its original state when
                // this returns.
                _b[i] = Nought;
                var value = Score(0, false);
                _b[i] = Empty;
                if (value > bestValue)
                {
                    bestValue = value;
                    best = i;
                }
            }
            // If no cell was scored, this falls back to the first empty cell, or -1 when there is
            // none.
            if (best < 0)
            {
                for (var i = 0; i < BoardCells; i++)
                    if (_b[i] == Empty) return i;
                return -1;
            }
            return best;
        }

        /// <summary>
        ///     Оценка дерева партии минимаксом: быстрая победа компьютера ценится выше,
        ///     а поражение — чем позже, тем лучше. В запретном ряду победителем считается
        ///     соперник того, кто собрал ряд.
        /// </summary>
        private int Score(int depth, bool myTurn)
        {
            // myTurn means the bot (Nought) moves next. Depth counts the plies played after the
            // move being scored.
            if (Finished(out var line))
            {
                var winner = _mise && line != '\0' ? Other(line) : line;
                // For example, a bot row at depth 0 scores 10, and at depth 2 it scores 8. A human
                // row at depth 1 scores -9, and at depth 3 it scores -7, so later losses rank
                // higher.
                if (winner == Nought) return 10 - depth;
                if (winner == Cross) return depth - 10;
                return 0;
            }
            // The starting extremes are always replaced, because an unfinished position has at
            // least one empty cell to try.
            var best = myTurn ? int.MinValue : int.MaxValue;
            for (var i = 0; i < BoardCells; i++)
            {
                if (_b[i] != Empty) continue;
                _b[i] = myTurn ? Nought : Cross;
                var value = Score(depth + 1, !myTurn);
                _b[i] = Empty;
                best = myTurn ? Math.Max(best, value) : Math.Min(best, value);
            }
            return best;
        }

        /// <summary>
        ///     Эвристика для большого поля: считает, какие линии ещё доступны каждому знаку,
        ///     и выбирает клетку по взвешенной сумме: ход должен собирать свои
        ///     и отнимать чужие линии. В запретном ряду собранные линии ведут к потере.
        /// </summary>
        private int HeuristicMove(List<int> free)
        {
            // Scores each free cell by placing a nought there for a moment. An immediate row
            // decides the score outright. Otherwise the score mixes Reach for both marks with the
            // distance from the centre. The first cell with the highest score wins.
            var best = free[0];
            var bestScore = double.MinValue;
            foreach (var cell in free)
            {
                _b[cell] = Nought;
                double score;
                // Completing a row is worth ±10000, far above any line score. It is strongly
                // preferred in normal play and strongly avoided in misère.
                if (Finished(out var w) && w == Nought) score = _mise ? -10000 : 10000;
                else
                {
                    var mine = Reach(cell, Nought);
                    var theirs = Reach(cell, Cross);
                    // Normal weights are mine × 3 plus theirs × 2. Misère weights are theirs × 1.5
                    // minus mine × 4, which pushes the bot away from its own lines.
                    score = _mise ? theirs * 1.5 - mine * 4 : mine * 3 + theirs * 2;
                    // Centre closeness only breaks ties between otherwise similar cells, because
                    // it is weighted by half.
                    score += Center(cell) * 0.5;
                }
                _b[cell] = Empty;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = cell;
                }
            }
            return best;
        }

        /// <summary>
        ///     Насколько выгодна клетка знаку: десять в степени числа его знаков
        ///     на лучшей из линий через клетку, ещё не занятых соперником.
        /// </summary>
        private double Reach(int cell, char mark)
        {
            double best = 0;
            foreach (var line in _lines)
            {
                // Only segments that pass through the cell are considered.
                if (!line.Contains(cell)) continue;
                var count = 0;
                var blocked = false;
                foreach (var l in line)
                {
                    // Any other mark, including a blocked cell, rules out the segment for this
                    // mark.
                    if (_b[l] == mark) count++;
                    else if (_b[l] != Empty)
                    {
                        blocked = true;
                        break;
                    }
                }
                if (blocked) continue;
                // For example, an open segment holding two of this mark's symbols is worth 10² =
                // 100. Segments with none are worth 1. With no open segment at all, the result is
                // 0.
                best = Math.Max(best, Math.Pow(10, count));
            }
            return best;
        }

        /// <summary>Близость к центру: минус квадрат расстояния от клетки до центра поля.</summary>
        private double Center(int i)
        {
            // For _n = 4 the centre is at 1.5. Cell 0 gives dr = dc = -1.5, so the score is -4.5.
            // Cell 5 gives dr = dc = -0.5, so the score is -0.5.
            var dr = i / _n - (_n - 1) / 2.0;
            var dc = i % _n - (_n - 1) / 2.0;
            return -(dr * dr + dc * dc);
        }

        // ---------- подача поля игры ----------

        public void Tick(double dt) => _t += dt;

        /// <summary>Щелчок по полю двигает курсор на клетку; двойной щелчок выполняет главное действие — ставит знак.</summary>
        public bool PointerPressed(double x, double y, double width, double height, bool activate)
        {
            // Returning false tells the host the click was not on the board.
            if (width <= 0 || height <= 0) return false;
            // Same geometry as Render: a square 72% of the shorter side, centred. For example,
            // 1000×500 gives side 360, left 320 and top 70.
            var side = Math.Min(width, height) * 0.72;
            var left = (width - side) / 2;
            var top = (height - side) / 2;
            if (x < left || x >= left + side || y < top || y >= top + side) return false;
            if (_over)
            {
                host.Say("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", true);
                return true;
            }
            // Continuing that example on 3×3 with cells of 120, a click at x 440, y 190 gives
            // column 1 and row 1, which is index 4.
            var c = (int)((x - left) / (side / _n));
            var r = (int)((y - top) / (side / _n));
            var i = r * _n + c;
            // A double click moves the cursor silently and places at once. A single click only
            // moves the cursor and speaks the cell.
            if (activate)
            {
                Cur = i;
                Place(Cur);
            }
            else SetCursor(i);
            return true;
        }

        public void Render(IVisualSurface s, double time)
        {
            // This layout must match PointerPressed so that clicks land on the cells drawn here.
            var side = Math.Min(s.Width, s.Height) * 0.72;
            var left = (s.Width - side) / 2;
            var top = (s.Height - side) / 2;
            var cell = side / _n;
            s.Clear(0xFF0E1220U);
            s.Rect(left, top, side, side, 0xFF151B2B, 0xFF3A4667, 3);
            // Inner grid lines only. The outer border comes from the frame rectangle drawn above.
            for (var c = 1; c < _n; c++) s.Line(left + cell * c, top, left + cell * c, top + side, 0xFF3A4667, 2);
            for (var r = 1; r < _n; r++) s.Line(left, top + cell * r, left + side, top + cell * r, 0xFF3A4667, 2);
            // Колонки и ряды подписаны буквами и цифрами — по тем же адресам, что и в чтении клеток.
            for (var c = 0; c < _n; c++)
                s.Text(left + cell * (c + 0.5), top - 22, Coords.ColumnLetter(c).ToString(), 0xFF8FA0C4, 15, center: true);
            for (var r = 0; r < _n; r++)
                s.Text(left - 20, top + cell * r + cell / 2, (r + 1).ToString(), 0xFF8FA0C4, 15, center: true);
            // Crosses are two diagonals and noughts are circles, both sized by pad = 30% of a
            // cell. Blocked cells are drawn as an inset filled square.
            for (var i = 0; i < BoardCells; i++)
            {
                var cx = left + cell * (i % _n) + cell / 2;
                var cy = top + cell * (i / _n) + cell / 2;
                var pad = cell * 0.30;
                if (_b[i] == Cross)
                {
                    s.Line(cx - pad, cy - pad, cx + pad, cy + pad, 0xFF4FC3F7, 6);
                    s.Line(cx + pad, cy - pad, cx - pad, cy + pad, 0xFF4FC3F7, 6);
                }
                else if (_b[i] == Nought) s.Circle(cx, cy, pad, 0x00000000, 0xFFFF8A65, 6);
                else if (_b[i] == Blocked) s.Rect(left + cell * (i % _n) + 4, top + cell * (i / _n) + 4, cell - 8, cell - 8, 0xFF2A3350, 0xFF3A4667, 1);
            }
            if (!_over)
            {
                var x = left + cell * (Cur % _n);
                var y = top + cell * (Cur / _n);
                // Frame thickness follows 3 + 2·sin(4t), so it pulses between 1 and 5.
                var pulse = 3 + 2 * Math.Sin(time * 4);
                s.Rect(x + 4, y + 4, cell - 8, cell - 8, 0x14FFD166, 0xFFFFD166, pulse);
            }
            // The caption follows the same three states as Status: game over, whose turn it is in
            // two-player games, or the player's turn against the bot.
            var line = _over ? "Партия закончена — Энтер для новой"
                   : HotSeat ? $"Ход: {NameOf(_turn)} ({(_turn == Cross ? X : O)})"
                   : $"{_p1}: ваш ход (крестики)";
            s.Text(s.Width / 2, top + side + 22, line, 0xFFE6ECFF, 18, center: true);
            s.Text(s.Width / 2, top + side + 48, $"Счёт: побед {_wins}, ничьих {_draws}, поражений {_losses}", 0xFF8FA0C4, 15, center: true);
            s.Text(s.Width / 2, top - 26, $"Крестики-нолики {_n} на {_n}", 0xFF9BB4E8, 20, center: true, bold: true);
        }

        public void Dispose()
        {
        }
    }
}
