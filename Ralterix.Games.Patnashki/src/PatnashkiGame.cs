/*
 * Runs one session of the sliding puzzle for a host that feeds it keys and clock ticks and
 * receives speech, sound cues, status lines and drawing calls. The module object describes the
 * game, its size option and its key actions, and CreateSession hands out a Session that holds the
 * whole board state. Start reads the size and builds a board. From then on Key dispatches each key
 * to a handler, Tick advances the clock and beacon, and Render draws from the same fields. A
 * finished board goes through Finish, which awards points and asks the host whether to deal again.
 */
using System;
using System.Collections.Generic;
using Ralterix.Shared;

namespace Ralterix.Games.Patnashki;

/// <summary>
/// Классические пятнашки. Фишки 1..N-1 и одна пустая клетка на квадратном поле, которое можно
/// взять трёх, четырёх или пяти клеток по стороне. Клетка выбирается стрелками, Энтер сдвигает
/// фишку под курсором в пустую клетку, если она стоит рядом по стороне, а не по диагонали. Цель —
/// расставить фишки по порядку слева направо, сверху вниз, с пустой клеткой в правом нижнем углу.
/// Раздача — случайные ходы от собранного, так что несобираемого расклада не бывает.
/// </summary>
public sealed class PatnashkiGame : IGameModule
{
    /// <summary>
    /// The same id is returned by Id and passed to AwardPoints when a board is solved.
    /// </summary>
    public const string GameId = "patnashki";
    public string Id => GameId;

    // Числа для устной речи. Поле бывает трёх, четырёх и пяти клеток по стороне, так что нужны и
    // двузначные числа: три на три уже даёт восемь фишек, четыре на четыре — пятнадцать, пять
    // на пять — двадцать четыре. Сотен поле не достигнет, поэтому их в таблицу не берём.
    static readonly string[] Ones = { "ноль", "один", "два", "три", "четыре", "пять", "шесть",
        "семь", "восемь", "девять", "десять", "одиннадцать", "двенадцать", "тринадцать",
        "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
    static readonly string[] Tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят",
        "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };

    /// <summary>
    /// Builds spoken Russian numerals: 0..19 come straight from Ones, and larger values join a tens
    /// word with a ones word, so 24 gives "двадцать четыре" and 20 gives only "двадцать".
    /// </summary>
    public static string Num(int n)
    {
        // Negative input is spoken as an empty cell rather than indexing the table.
        if (n < 0) return "пусто";
        if (n < 20) return Ones[n];
        int tens = n / 10, ones = n % 10;
        // From 100 up the tens index runs past the table, so the digits are returned instead.
        if (tens >= Tens.Length) return n.ToString();
        return ones == 0 ? Tens[tens] : Tens[tens] + " " + Ones[ones];
    }

    // Порядковые места и предложные формы, чтобы читать ряды и координаты фразой.
    static readonly string[] Places = { "первый", "второй", "третий", "четвёртый", "пятый" };
    static readonly string[] PlacesIn = { "первом", "втором", "третьем", "четвёртом", "пятом" };
    /// <summary>
    /// Indexes 0..4 map to ordinal words; any other index falls back to its 1-based digits.
    /// </summary>
    static string Place(int i) => i >= 0 && i < Places.Length ? Places[i] : (i + 1).ToString();
    static string PlaceIn(int i) => i >= 0 && i < PlacesIn.Length ? PlacesIn[i] : (i + 1).ToString();

    /// <summary>Куда сдвигаем по строке и столбцу в одну сторону: вверх, вниз, влево или вправо.</summary>
    static string Side(int dr, int dc)
    {
        if (dr == -1 && dc == 0) return "вверх";
        if (dr == 1 && dc == 0) return "вниз";
        if (dr == 0 && dc == -1) return "влево";
        // Any pair that is not one of the other three unit steps falls through to "right"; Slide
        // only calls this after checking that the step has length one.
        return "вправо";
    }

    /// <summary>
    /// Picks the word form for a move count through the shared Cards helper.
    /// </summary>
    static string Moves(int n) => Cards.Plural(n, "ход", "хода", "ходов");

    public GameInfo Info { get; } = new()
    {
        Id = "patnashki", Title = "Пятнашки", Author = "Студия Пример", Version = "0.1",
        Summary = "Собрать пронумерованные костяшки по порядку, двигая их в пустую клетку.",
        Genres = new[] { "логика", "головоломка" },
        MinLevel = 1,
        Rules = "Пятнашки — головоломка с пронумерованными костяшками. На поле одна клетка пустая, "
            + "остальные заняты костяшками с числами: в классических пятнашках их пятнадцать на поле "
            + "четыре на четыре. Костяшку можно сдвинуть только в пустую клетку, и только если она "
            + "стоит с ней рядом — по стороне, не по диагонали. После сдвига пустой становится та "
            + "клетка, где костяшка была. Цель — расставить все костяшки по порядку: слева направо и "
            + "сверху вниз, от единицы, а пустая клетка должна остаться в правом нижнем углу. В игре "
            + "поле читается голосом: вы водите курсор по клеткам, слушаете, что в клетке, и "
            + "сдвигаете костяшку в пустую. Раздача всегда разрешима — несобираемых раскладов игра "
            + "не выдаёт. Подсказка называет костяшку, которая станет ближе к своему месту, но за "
            + "каждую подсказку очков дают меньше.",
        HasBot = false, HotSeatAllowed = false, Online = false,
        MinPlayers = 1, MaxPlayers = 1,
        RulesForSighted = "ПЯТНАШКИ\n\n"
            + "Что это\n"
            + "Классическая головоломка на перемещение костяшек. Играет один человек, соперника нет. "
            + "Поле три на три (восемь костяшек), четыре на четыре (пятнадцать, классика) или пять на "
            + "пять (двадцать четыре) — выбирается в настройках партии.\n\n"
            + "Правила\n"
            + "На поле одна клетка пустая, остальные заняты костяшками с числами. Костяшку можно "
            + "сдвинуть в пустую клетку, только если она стоит рядом с ней по стороне — диагональные "
            + "соседки не ходят. После сдвига пустой становится клетка, где костяшка стояла.\n\n"
            + "Цель\n"
            + "Расставить костяшки по порядку: слева направо, сверху вниз, от единицы. Пустая клетка "
            + "должна остаться в правом нижнем углу. Чем меньше ходов, тем больше очков; каждая "
            + "подсказка очков оставляет меньше.\n\n"
            + "Раздача\n"
            + "Поле тасуется случайными ходами от собранного, поэтому любой расклад разрешим: "
            + "несобираемых комбинаций, которые в классических пятнашках приходится проверять "
            + "вручную, здесь не бывает.\n\n"
            + "Управление\n"
            + "Стрелки водят курсор по клеткам, Энтер сдвигает костяшку под курсором в пустую клетку. "
            + "М перемешивает поле заново. Эф2 — прочитать поле целиком, Эф3 — что уже стоит на своих "
            + "местах, Эф4 — счёт, Эф5 — подсказка, Эф1 — справка.",
    };

    /// <summary>
    /// The chosen value index is mapped in Start: 0 gives side 3, 2 gives side 5, and anything
    /// else, including the default 1, gives side 4.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } = new[]
    {
        new GameOption
        {
            Key = "size", Title = @"Размер поля",
            Values = new[] { "три на три", "четыре на четыре", "пять на пять" },
            Default = 1,
            Note = "Три на три — восемь костяшек, разминка. Четыре на четыре — пятнадцать костяшек, "
                + "классические пятнашки. Пять на пять — двадцать четыре костяшки, для тех, кому мало.",
        },
    };

    /// <summary>
    /// Key switches on key codes itself, and the shuffle letter is accepted both as Latin 'm' and
    /// Cyrillic 'м'.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } = new[]
    {
        GameAction.Special("slide", "Сдвинуть костяшку", KeyCode.Enter, ""),
        GameAction.Letter("shuffle", "Перемешать заново", 'm', ""),
        GameAction.Special("field", "Прочитать поле", KeyCode.F2, ""),
        GameAction.Special("order", "Что на своих местах", KeyCode.F3, ""),
        GameAction.Special("score", "Счёт", KeyCode.F4, ""),
        GameAction.Special("hint", "Подсказка", KeyCode.F5, ""),
        GameAction.Special("empty", "Перейти к пустой клетке", KeyCode.F8, ""),
        GameAction.Special("beacon", "Где пустая клетка и звуковой маяк", KeyCode.F7, ""),
    };

    /// <summary>
    /// Each call makes an independent session; nothing is shared between sessions except the static
    /// word tables.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    sealed class Session : IGameSession, IDisposable
    {
        /// <summary>
        /// The order of these offsets matters: Hint keeps the first best neighbour it meets, so up,
        /// down, left, right is also the tie-break order.
        /// </summary>
        static readonly (int dr, int dc)[] Dirs = { (-1, 0), (1, 0), (0, -1), (0, 1) };

        readonly IGameHost _host;
        /// <summary>
        /// Only 3, 4 or 5 are ever set, from Start; the board arrays and all row and column
        /// arithmetic depend on it.
        /// </summary>
        int _n = 4;               // сторона поля в клетках
        /// <summary>
        /// Cell index is row * _n + column, and exactly one cell holds 0, which Empty, Solved and
        /// Home rely on.
        /// </summary>
        int[] _cell = Array.Empty<int>();   // клетка -> фишка, 0 — пусто
        /// <summary>
        /// Cell index of the cursor, kept in 0..Count-1 by Move, Slide, MoveToEmpty and
        /// ScrambleOnce.
        /// </summary>
        int _cur;                 // курсор
        int _moves;
        int _hints;
        int _deals;
        int _wins;
        int _shuffles;
        double _time;
        /// <summary>
        /// Zero means no board solved yet in this session; Finish replaces it with the first result
        /// or any smaller move count.
        /// </summary>
        double _best;             // лучший результат в ходах, памяти между запусками нет
        /// <summary>
        /// Counts down in Tick; while it is above zero Render outlines the empty cell.
        /// </summary>
        double _beaconTime;       // до какого момента играет звуковой маяк пустой клетки
        bool _over;               // поле собрано, ждём ответ на окно продолжения
        bool _askShuffle;         // ждём подтверждения перемешивания

        public Session(IGameHost host) => _host = host;

        public void Start()
        {
            // The setup stores an option index, not a side length, so it is translated here before
            // NewBoard sizes the array.
            _n = _host.Setup.Get("size", 1) switch { 0 => 3, 2 => 5, _ => 4 };
            NewBoard();
        }

        /// <summary>
        /// Number of cells including the gap, so the tile count is always Count - 1 (8, 15 or 24).
        /// </summary>
        int Count => _n * _n;
        int Row(int i) => i / _n;
        int Col(int i) => i % _n;

        string SizeText => Num(_n) + " на " + Num(_n);

        /// <summary>
        /// Новая раздача: собранное поле перемешивается случайными разрешёнными ходами, поэтому
        /// любой расклад лежит на пути к собранному.
        /// </summary>
        void NewBoard()
        {
            // The board is rebuilt solved: tiles 1..Count-1 in order, 0 for the gap in the last
            // cell.
            _cell = new int[Count];
            for (int i = 0; i < Count - 1; i++) _cell[i] = i + 1;
            _cell[Count - 1] = 0;
            // Scrambling starts from the solved layout just built, so the deal stays reachable
            // from solved.
            Scramble();
            // Counters are reset after scrambling so the shuffle moves are not charged to the
            // player.
            _moves = 0; _time = 0; _hints = 0;
            _over = false;
            _askShuffle = false;
            _beaconTime = 0;
            _deals++;

            _host.Cue(GameCue.Flourish);
            _host.Say($"Пятнашки. Поле {SizeText}. Костяшек {Num(Count - 1)}, и одна клетка пустая. "
                + "Стрелки водят курсор, Энтер сдвигает костяшку под курсором в пустую клетку. Цель — "
                + "числа по порядку, а пустая клетка в правом нижнем углу. " + CellSpeech(), true);
            _host.Status(Status);
            _host.Log($"Новая раздача в пятнашках, поле {_n} на {_n}.");
        }

        void Scramble()
        {
            // A random walk can return to the solved layout, so up to eight passes are made,
            // stopping at the first unsolved result.
            for (int pass = 0; pass < 8; pass++)
            {
                ScrambleOnce();
                if (!Solved()) return;
            }
        }

        /// <summary>
        /// One scramble pass: a random walk of the empty cell from the current layout, Count*24
        /// steps (384 on a 4x4 board). Every step is a legal slide, so any result can be slid back
        /// to solved.
        /// </summary>
        void ScrambleOnce()
        {
            int steps = Count * 24;
            // The walk starts from wherever the gap is: NewBoard leaves it in the last cell, while
            // DoShuffle scrambles the current board, where the gap may be elsewhere.
            int empty = Empty();
            // The cell the gap just came from; excluding it stops a step from undoing the previous
            // one.
            int hold = -1;
            for (int i = 0; i < steps; i++)
            {
                List<int> moves = new();
                foreach ((int dr, int dc) in Dirs)
                {
                    int r = Row(empty) + dr, c = Col(empty) + dc;
                    if (r < 0 || r >= _n || c < 0 || c >= _n) continue;
                    int cell = r * _n + c;
                    if (cell == hold) continue;
                    moves.Add(cell);
                }
                // The list is never empty: with at least three cells per side even a corner gap
                // has two neighbours, and only one can be excluded.
                int pick = moves[Random.Shared.Next(moves.Count)];
                // The neighbour's tile moves into the gap and its cell becomes the new gap, which
                // is the same swap a player's slide makes.
                _cell[empty] = _cell[pick];
                _cell[pick] = 0;
                hold = empty;
                empty = pick;
            }
            // After a scramble the cursor is always put back on the bottom-right cell.
            _cur = Count - 1;
        }

        int Cur() => _cell[_cur];
        /// <summary>
        /// Linear scan for the single 0; callers assume it is found.
        /// </summary>
        int Empty() => Array.IndexOf(_cell, 0);

        /// <summary>
        /// Tiles 1..Count-1 must fill cells 0..Count-2 in order and the last cell must hold the
        /// gap.
        /// </summary>
        bool Solved()
        {
            for (int i = 0; i < Count - 1; i++)
                if (_cell[i] != i + 1) return false;
            return _cell[Count - 1] == 0;
        }

        /// <summary>
        /// Cell i is home for tile i + 1; the gap never counts as home.
        /// </summary>
        bool Home(int i) => _cell[i] != 0 && _cell[i] == i + 1;

        void Move(int dr, int dc)
        {
            int r = Row(_cur) + dr, c = Col(_cur) + dc;
            // Moving off the edge only plays a bump and leaves the cursor and speech unchanged.
            if (r < 0 || r >= _n || c < 0 || c >= _n)
            {
                _host.Cue(GameCue.Bump);
                return;
            }
            _cur = r * _n + c;
            _host.Cue(GameCue.Move);
            _host.Say(CellSpeech(), true);
            _host.Status(Status);
        }

        string CellSpeech()
        {
            string row = Place(Row(_cur));
            // Capitalises the first letter of the row ordinal so the phrase can open a sentence.
            string head = $"{char.ToUpperInvariant(row[0])}{row.Substring(1)} ряд, {Place(Col(_cur))} столбец: ";
            return Cur() == 0
                ? head + "пусто."
                : head + "костяшка " + Num(Cur()) + (Home(_cur) ? ", на своём месте." : ".");
        }

        void Slide()
        {
            // A solved board refuses slides even if a shuffle question is pending, since Finish's
            // continuation window is then in charge.
            if (_over)
            {
                _host.Say("Поле уже собрано. Клавиша М перемешает заново.", true);
                return;
            }
            // While a shuffle question is open, Enter means yes: it shuffles instead of sliding.
            if (_askShuffle)
            {
                _askShuffle = false;
                DoShuffle();
                return;
            }
            if (Cur() == 0)
            {
                _host.Cue(GameCue.Bump);
                _host.Say("Под курсором пустая клетка — сдвигать нечего.", true);
                return;
            }
            int hole = Empty();
            // Step from the tile to the gap, which is also the direction the tile travels and what
            // Side names.
            int dr = Row(hole) - Row(_cur), dc = Col(hole) - Col(_cur);
            // Orthogonal neighbours give a sum of 1; a diagonal neighbour gives 2 and is rejected,
            // as is any distant tile.
            if (Math.Abs(dr) + Math.Abs(dc) != 1)
            {
                _host.Cue(GameCue.Bump);
                _host.Say($"Костяшка {Num(Cur())} не рядом с пустой клеткой. Пустая — {Place(Row(hole))} ряд, "
                    + $"{Place(Col(hole))} столбец. Сдвинуть можно только соседку по стороне.", true);
                return;
            }
            int tile = Cur();
            int from = _cur;
            _cell[hole] = tile;
            _cell[from] = 0;
            // The cursor follows the tile into its new cell, so the next Enter on the same spot
            // would try to slide it again.
            _cur = hole;
            _moves++;
            // The move is counted before the solved check, so Finish always sees at least one
            // move.
            if (Solved())
            {
                Finish();
                return;
            }
            // The cursor now stands on the moved tile, so comparing its cell with the tile number
            // tells whether that tile just reached home.
            string home = _cell[_cur] == _cur + 1 ? " Костяшка " + Num(tile) + " встала на своё место." : "";
            _host.Cue(GameCue.Place);
            _host.Say($"Сдвинул {Num(tile)} {Side(dr, dc)}, в {Place(Row(_cur))} ряд, {Place(Col(_cur))} столбец." + home, true);
            _host.Status(Status);
        }

        void Shuffle()
        {
            // A second press while asking, or any press after the board is solved, shuffles at
            // once without a question.
            if (_over || _askShuffle)
            {
                DoShuffle();
                return;
            }
            // Only the flag is set here; Key clears it on any key other than Enter or the shuffle
            // letter, which counts as refusing.
            _askShuffle = true;
            _host.Cue(GameCue.Place);
            _host.Say("Перемешать поле заново? Собранное потеряется. Энтер или М — да, Пробел — нет. "
                + $"Сделано {_moves} {Moves(_moves)}.", true);
        }

        void DoShuffle()
        {
            _askShuffle = false;
            _shuffles++;
            Scramble();
            // Unlike NewBoard, the deal counter is not touched here; a reshuffle is counted in
            // _shuffles instead.
            _moves = 0; _time = 0; _hints = 0;
            _over = false;
            _beaconTime = 0;
            _host.Cue(GameCue.Move);
            _host.Say("Перемешал, ходы и время считаю заново. " + CellSpeech(), true);
            _host.Status(Status);
        }

        void Hint()
        {
            if (_over)
            {
                _host.Say("Поле уже собрано. Клавиша М перемешает заново.", true);
                return;
            }
            int hole = Empty();
            int hr = Row(hole), hc = Col(hole);
            // gain starts at 0, so only a neighbour that strictly gets closer to home can be
            // chosen.
            int bestTile = 0, gain = 0;
            foreach ((int dr, int dc) in Dirs)
            {
                int r = hr + dr, c = hc + dc;
                if (r < 0 || r >= _n || c < 0 || c >= _n) continue;
                int cell = r * _n + c;
                int tile = _cell[cell];
                if (tile == 0) continue;
                // Sliding a tile into the gap changes its distance by exactly one, so d is +1 or
                // -1; for example on a 4x4 board with the gap at cell 14 and tile 15 at cell 10,
                // Dist(10,15)=1 and Dist(14,15)=0, so d=1 and 15 is suggested.
                int d = Dist(cell, tile) - Dist(hole, tile);
                if (d > gain) { gain = d; bestTile = tile; }
            }
            // When every neighbour would move away from home, no hint is counted and the player is
            // told progress needs undoing part of the board.
            if (gain <= 0)
            {
                _host.Cue(GameCue.Bump);
                _host.Say("Ни одна костяшка рядом с пустой клеткой не станет ближе к своему месту. Значит, "
                    + "придётся разобрать уже собранный угол и собрать его заново. Подсказок за партию: "
                    + _hints + ".", true);
                return;
            }
            _hints++;
            _host.Cue(GameCue.Hint);
            _host.Say($"Подсказка: сдвиньте костяшку {Num(bestTile)} — она станет ближе к своему месту. "
                + $"Подсказок за партию {_hints}, каждая оставляет меньше очков.", true);
            _host.Status(Status);
        }

        /// <summary>
        /// Manhattan distance from a cell to the tile's home cell tile - 1; tile must not be 0.
        /// </summary>
        int Dist(int cell, int tile)
        {
            int home = tile - 1;
            return Math.Abs(Row(cell) - Row(home)) + Math.Abs(Col(cell) - Col(home));
        }

        void SayField()
        {
            List<string> rows = new();
            for (int r = 0; r < _n; r++)
            {
                List<string> line = new();
                for (int c = 0; c < _n; c++)
                {
                    int tile = _cell[r * _n + c];
                    // The cursor is marked inline so the whole board can be read without losing
                    // track of position.
                    string mark = r * _n + c == _cur ? " (курсор)" : "";
                    line.Add(tile == 0 ? "пусто" + mark : Num(tile) + mark);
                }
                string place = Place(r);
                rows.Add($"{char.ToUpperInvariant(place[0])}{place.Substring(1)} ряд: {string.Join(", ", line)}");
            }
            _host.Say("Поле " + SizeText + ". " + string.Join(". ", rows) + ". "
                + $"Ходов сделано {_moves}, на своих местах {OnPlace()}.", true);
        }

        void SayOrder()
        {
            List<int> home = new();
            List<int> away = new();
            for (int i = 0; i < Count; i++)
            {
                // The gap is skipped, so home plus away always totals Count - 1.
                if (_cell[i] == 0) continue;
                (Home(i) ? home : away).Add(_cell[i]);
            }
            string line = $"На своих местах {home.Count} костяшек, всего их {Count - 1}. ";
            if (away.Count == 0)
            {
                line += "Всё собрано, кроме пустой клетки — она уже на месте.";
            }
            else
            {
                List<string> names = new();
                // Only the first six misplaced tiles in cell order are named; with nine misplaced,
                // six are read and "и ещё три" follows.
                for (int i = 0; i < Math.Min(6, away.Count); i++) names.Add(Num(away[i]));
                line += "Не на своих местах: " + string.Join(", ", names);
                if (away.Count > 6) line += " и ещё " + Num(away.Count - 6);
                line += ". ";
                int hole = Empty();
                line += $"Пустая клетка в {PlaceIn(Row(hole))} ряду, {PlaceIn(Col(hole))} столбце.";
            }
            _host.Say(line, true);
        }

        int OnPlace()
        {
            int n = 0;
            for (int i = 0; i < Count; i++) if (Home(i)) n++;
            return n;
        }

        void SayScore()
        {
            // Nothing is said about a best result until a board has been solved this session.
            string best = _best > 0 ? ", лучший результат — " + Num((int)_best) + " " + Moves((int)_best) : "";
            _host.Say($"Партия {_deals}. Ходов сделано {_moves}, подсказок {_hints}, "
                + $"перемешиваний {_shuffles}. Время {Time()}. "
                + $"Собрано полей {_wins}{best}.", true);
        }

        void MoveToEmpty()
        {
            _cur = Empty();
            _host.Cue(GameCue.Move);
            _host.Say(CellSpeech(), true);
            _host.Status(Status);
        }

        void LocateEmpty()
        {
            int hole = Empty();
            // Three of the same units Tick subtracts dt from, and that Time reads as seconds.
            _beaconTime = 3;
            _host.Cue(GameCue.Hint);
            _host.Say($"Пустая клетка: {Place(Row(hole))} ряд, {Place(Col(hole))} столбец. Звуковой маяк.", true);
            _host.Status(Status);
        }

        string Time()
        {
            // Rounds to whole seconds first, so 125.4 becomes 125 and is spoken as two minutes
            // five seconds.
            int sec = (int)Math.Round(_time);
            int min = sec / 60;
            sec %= 60;
            return min > 0 ? Num(min) + " мин " + Num(sec) + " с" : Num(sec) + " с";
        }

        void Finish()
        {
            _over = true;
            _wins++;
            // Fewer moves replace the stored best; _best <= 0 covers the first win.
            if (_best <= 0 || _moves < _best) _best = _moves;
            // Par is four moves per cell: 36 on 3x3, 64 on 4x4, 100 on 5x5.
            int par = Count * 4;
            // Up to par gives 6 points, up to twice par 4, beyond that 2; on 4x4, 70 moves gives
            // 4.
            int points = _moves <= par ? 6 : _moves <= par * 2 ? 4 : 2;
            points -= _hints;
            // Each hint costs a point, but a solved board never scores below 1; 70 moves with 5
            // hints still gives 1.
            if (points < 1) points = 1;
            // The maximum passed to the host is one above the points awarded.
            int max = points + 1;
            _host.Cue(GameCue.Win);
            _host.Say($"Поле собрано! Ходов {_moves}, время {Time()}, подсказок {_hints}, очков {points}. "
                + $"Собрано полей {_wins}. "
                + "Открылось окно продолжения: Энтер — новое поле, Эскейп — выйти в список игр.", true);
            _host.Status(Status);
            _host.Log($"Пятнашки {_n} на {_n} собраны за {_moves} " + Moves(_moves) + ".");
            _host.AwardPoints(GameId, points, max, "собранное поле", 1, 0, 0);
            // The callback runs only when the host gets an answer; until then _over stays true and
            // Slide and Hint refuse to act.
            _host.AskContinue("Перемешать и собрать новое поле?", again =>
            {
                if (again)
                {
                    // A new board here increments the deal count, unlike a shuffle.
                    NewBoard();
                }
                else
                {
                    _host.Say("Выходим из пятнашек.", true);
                    _host.Exit();
                }
            });
        }

        public void Key(GameKey k)
        {
            // The pending question is remembered before it may be cleared, so Space can still
            // confirm that it was refused.
            bool asked = _askShuffle;
            // Every key except Enter and the shuffle letter cancels a pending shuffle question,
            // including arrows and function keys.
            if (k.Code != KeyCode.Enter && (k.Code != KeyCode.Char || k.Ch is not ('m' or 'м'))) _askShuffle = false;
            switch (k.Code)
            {
                case KeyCode.Up: Move(-1, 0); break;
                case KeyCode.Down: Move(1, 0); break;
                case KeyCode.Left: Move(0, -1); break;
                case KeyCode.Right: Move(0, 1); break;
                case KeyCode.Enter: Slide(); break;
                case KeyCode.Space:
                    // Space does nothing unless it is answering the shuffle question.
                    if (asked)
                    {
                        _host.Say("Оставляю поле как есть.", true);
                        _host.Status(Status);
                    }
                    break;
                case KeyCode.F2: SayField(); break;
                case KeyCode.F3: SayOrder(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F8: MoveToEmpty(); break;
                case KeyCode.F7: LocateEmpty(); break;
                case KeyCode.Help:
                case KeyCode.F1:
                    _host.Say(Help, true);
                    break;
                case KeyCode.Char:
                    if (k.Ch is 'm' or 'м') Shuffle();
                    break;
            }
        }

        public string Status =>
            $"Поле {_n} на {_n}. Курсор: {Place(Row(_cur))} ряд, {Place(Col(_cur))} столбец — "
            + (Cur() == 0 ? "пусто" : Num(Cur())) + ". "
            + $"На своих местах {OnPlace()} из {Count - 1}. Ходов {_moves}, подсказок {_hints}, время {Time()}.";

        public string Help =>
            "Пятнашки. Соберите костяшки по порядку, а пустая клетка пусть останется в правом нижнем углу. "
            + "Стрелки водят курсор по клеткам, Энтер сдвигает костяшку под курсором в пустую клетку — "
            + "сдвинуть можно только соседку по стороне, не по диагонали. Костяшка, вставая на своё место, "
            + "об этом сообщает. М перемешивает поле заново (спросит подтверждение), при этом раздача всегда "
            + "разрешима. Эф2 — прочитать поле целиком по рядам, Эф3 — сколько костяшек уже на своих местах, "
            + "Эф4 — счёт и время, Эф5 — подсказка: какая костяшка станет ближе к своему месту (подсказки "
            + "уменьшают очки), Эф8 — перейти к пустой клетке, Эф7 — назвать её место и включить звуковой "
            + "маяк, Эф1 — эта справка. Эскейп — выход с подтверждением.";

        public void Tick(double dt)
        {
            // The beacon never goes below zero, so a long frame cannot leave it negative.
            _beaconTime = Math.Max(0, _beaconTime - dt);
            // The clock stops while the board is solved, which keeps the time read out after
            // winning fixed.
            if (!_over) _time += dt;
        }

        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF161A14u);
            s.Text(s.Width / 2, 10, $"Пятнашки {_n} на {_n}", 0xFFEAF2E9u, 22, true, true);
            double pad = 24;
            // The board is a square sized to the smaller of the padded width and the height minus
            // room for the title and status line.
            double size = Math.Min(s.Width - pad * 2, s.Height - 100);
            double cellSize = size / _n;
            double left = (s.Width - size) / 2;
            double top = 54;
            for (int r = 0; r < _n; r++)
            {
                for (int c = 0; c < _n; c++)
                {
                    int cell = r * _n + c;
                    int tile = _cell[cell];
                    double x = left + c * cellSize;
                    double y = top + r * cellSize;
                    bool cursor = cell == _cur;
                    // Only the gap cell can show the beacon, and only while the countdown is
                    // running.
                    bool beacon = _beaconTime > 0 && cell == Empty();
                    bool home = tile != 0 && tile == cell + 1;
                    // Fill and text colour depend on three cases: the gap, a tile on its home
                    // cell, and any other tile.
                    uint fill = tile == 0 ? 0xFF20261Du : home ? 0xFF2E4A38u : 0xFFF2EDE0u;
                    uint ink = tile == 0 ? 0xFF20261Du : home ? 0xFFE6F5EAu : 0xFF1F2A33u;
                    // When the cursor is on the gap during the beacon, the cursor border wins,
                    // though the thicker line is kept either way.
                    uint border = cursor ? 0xFFFFE082u : beacon ? 0xFF45D9F5u : 0xFF39493Fu;
                    s.Rect(x + 3, y + 3, cellSize - 6, cellSize - 6, fill, border, cursor || beacon ? 3 : 1);
                    if (tile != 0)
                        s.Text(x + cellSize / 2, y + cellSize * 0.28, tile.ToString(), ink, cellSize * 0.42, true, true);
                }
            }
            s.Text(s.Width / 2, s.Height - 18, Status, 0xFFB9C9BBu, 13, true, false);
        }

        public void Dispose()
        {
        }
    }
}
