/*
 * Runs a single-player Sudoku on a 4×4, 6×6 or 9×9 board, driven by host keys and spoken feedback,
 * with a drawn board as a second view. The static part describes the game to the host and turns
 * numbers and ordinals into Russian words; the nested Session holds one board and all its state.
 * Start reads the size option and calls Generate, which fills a random full grid with Fill, then
 * blanks shuffled cells one at a time while CountSolutions still reports a single solution. Key
 * then dispatches to Move, Put, Erase, the reading methods and Hint, which all share _val, _given,
 * _asked and the cursor _cur. A win is decided by Solved, which checks only the rules, and Win
 * awards points and offers a new deal through the host.
 */
using System.Numerics;
using Ralterix.Shared;

namespace Ralterix.Games.Sudoku;

/// <summary>
/// Судоку. Заполняем поле так, чтобы цифра не повторялась ни в строке,
/// ни в столбце, ни в квадрате. Решено — когда заполнено целиком и
/// повторов нет нигде.
///
/// <para>Главное слово здесь — <b>честность</b>. Поэтому:</para>
/// <list type="bullet">
/// <item>задание генерируется <b>заполнением полного поля</b> и потом
/// <b>проверкой единственности решения</b> — цифры убираются по одной, и
/// если без цифры найдётся второе решение, она возвращается на место.
/// Такое поле гарантированно имеет ровно одно решение, и оно проверяется
/// при составлении;</item>
/// <item>подсказка <b>не подглядывает в ответ</b>, а выводит клетку из
/// правил (последняя подходящая цифра в клетке или последнее место
/// цифры в строке, столбце или квадрате). Если из правил не следует
/// ничего — игра <b>честно говорит об этом</b>, а не подсовывает
/// заготовленное решение: именно так судоку перестаёт быть проверкой
/// вслепую.</item>
/// </list>
/// <para>Клавиатурный синтаксис: стрелки двигают курсор по клеткам,
/// цифра ставится клавишей с этой цифрой, Бэкспейс или клавиша Х
/// стирает, Пробел — проверить повторы, Энтер — прочитать клетку, а
/// после победы — новое судоку.</para>
/// </summary>
public sealed class SudokuGame : IGameModule
{
    /// <summary>
    /// The same identifier is returned by Id, placed in Info and passed to AwardPoints when a
    /// puzzle is solved.
    /// </summary>
    public const string GameId = "sudoku";
    public string Id => GameId;

    /// <summary>
    /// Static description handed to the host; its Id is taken from GameId, so the two cannot drift
    /// apart.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = GameId, Title = "Судоку", Author = "Игротека",
        Summary = "Заполнить поле цифрами так, чтобы ни одна не повторялась в строке, столбце и квадрате.",
        MinPlayers = 1, MaxPlayers = 1,
        Genres = new[] { "логика", "головоломка" },
        MinLevel = 1, HasBot = false, HotSeatAllowed = false, Online = false,
        Rules = "Судоку — задача на заполнение поля цифрами. Поле разбито "
              + "на строки, столбцы и квадраты. В каждой строке, каждом "
              + "столбце и каждом квадрате каждая цифра должна встретиться "
              + "ровно один раз. Часть цифр уже стоит в начале — это подсказки "
              + "от самой задачи, их не меняют. Пустые клетки заполняет "
              + "играющий: ставит цифру и проверяет, не повторилась ли она в "
              + "строке, столбце или квадрате. Игра называется решённой, когда "
              + "поле заполнено целиком и ни одна цифра нигде не повторяется. "
              + "Игра читает поле по клеткам и сразу называет цифры, которые по "
              + "правилам подходят в пустую клетку, а Эф5 подсказывает клетку, "
              + "которую можно вывести из правил, не перебором.",
        Version = "0.1",
        RulesForSighted =
            "СУДОКУ\n\n"
            + "Что это\n"
            + "Классическая задача на заполнение поля цифрами. Играет один "
            + "человек, соперника нет. Поле четыре на четыре с квадратами два "
            + "на два, шесть на шесть с квадратами два на три или девять на "
            + "девять с квадратами три на три — выбирается в настройках партии.\n\n"
            + "Правила\n"
            + "Каждая строка, каждый столбец и каждый квадрат должны содержать "
            + "каждую цифру ровно один раз. Часть цифр стоит с самого начала — "
            + "это условие задачи, их менять нельзя.\n\n"
            + "Победа\n"
            + "Поле заполнено целиком и повторов нет. Время идёт на очки: чем "
            + "быстрее и чем меньше подсказок, тем больше.\n\n"
            + "Честность\n"
            + "У каждого задания ровно одно решение — оно проверяется при "
            + "составлении. Победа засчитывается по правилам (нет повторов), а "
            + "не сверкой с заготовленным ответом. Подсказка тоже не подглядывает в "
            + "ответ: она находит клетку, которую можно вывести из правил. "
            + "Если из правил ничего не следует, игра об этом честно говорит.\n\n"
            + "Управление\n"
            + "Стрелки водят курсор по клеткам, цифры ставятся клавишами от одного"
            + " до девяти, Бэкспейс или клавиша X стирают цифру. Эф2 читает строку,"
            + " Эф3 — столбец, Эф4 — квадрат, Эф5 — подсказка (уменьшает очки),"
            + " Эф7 — счёт, клавиша Пробел проверяет повторы, Эф1 — справка.",
    };

    /// <summary>
    /// Option values are read by index: Start maps size 0, 1 and 2 to boards of 4, 6 and 9, falling
    /// back to 4 for any other index, and Generate and Win read level 0, 1 and 2.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } = new[]
    {
        new GameOption
        {
            // Default 0 means a session starts on the 4×4 board unless the host setup holds
            // another size.
            Key = "size", Title = "Размер поля",
            Values = new[] { "четыре на четыре", "шесть на шесть", "девять на девять" },
            Default = 0,
            Note = "Четыре на четыре — короткая разминка на 16 клеток. Шесть на шесть — "
                 + "середина, квадраты два на три. Девять на девять — классическое "
                 + "судоку, и партия самая длинная.",
        },
        new GameOption
        {
            Key = "level", Title = "Сложность",
            Values = new[] { "простой", "средний", "сложный" },
            Default = 0,
            Note = "Сколько клеток пусто в начале. Чем больше пустых, тем дольше думать — "
                 + "и тем больше очков за решение.",
        },
    };

    /// <summary>
    /// These descriptors list the controls for the host; Key below switches on key codes and
    /// characters directly rather than on these action ids.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } = new[]
    {
        GameAction.Letter("put", "Поставить цифру", '1', "цифры от 1 до 9"),
        GameAction.Letter("erase", "Стереть цифру", 'x', "Бэкспейс стирает тоже"),
        GameAction.Special("check", "Проверить повторы", KeyCode.Space),
        GameAction.Special("row", "Прочитать строку", KeyCode.F2),
        GameAction.Special("col", "Прочитать столбец", KeyCode.F3),
        GameAction.Special("box", "Прочитать квадрат", KeyCode.F4),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
        GameAction.Special("score", "Счёт", KeyCode.F7),
        GameAction.Letter("new", "Новое судоку", 'n'),
    };

    /// <summary>
    /// Each call builds an independent Session; the module object itself keeps no per-game state.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Indexed by digit value, so entry 0 is a placeholder that Word never returns.
    /// </summary>
    private static readonly string[] DigitWords =
    {
        "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять"
    };

    /// <summary>
    /// Digits 1 to 9 become words; anything else, including 0, falls back to its decimal text.
    /// </summary>
    public static string Word(int d) => d >= 1 && d < DigitWords.Length ? DigitWords[d] : d.ToString();

    /// <summary>
    /// Covers 0 to 19 directly; Num combines Tens with this table for larger values.
    /// </summary>
    private static readonly string[] Ones =
    {
        "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
        "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать",
        "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать",
    };
    /// <summary>
    /// Indexed by the tens digit; the two empty leading entries keep the index equal to that digit,
    /// and the table stops at eighty, so Num speaks values up to 89 in words.
    /// </summary>
    private static readonly string[] Tens =
        { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят" };

    /// <summary>
    /// Spells a count in words. Example: 47 gives t = 4 and o = 7, so Tens[4] plus Ones[7]; 30
    /// gives only Tens[3]; 95 has t = 9, past the table, and comes back as digits. Negative input
    /// is spoken as zero. The largest count spoken here, 81 cells, stays inside the tables.
    /// </summary>
    public static string Num(int n)
    {
        if (n < 0) return "ноль";
        if (n < Ones.Length) return Ones[n];
        var t = n / 10; var o = n % 10;
        if (t >= Tens.Length) return n.ToString();
        return o == 0 ? Tens[t] : Tens[t] + " " + Ones[o];
    }

    // --- порядковые ---

    private static readonly string[] Places =
        { "первый", "второй", "третий", "четвёртый", "пятый", "шестой", "седьмой", "восьмой", "девятый", "десятый" };
    /// <summary>
    /// The tables hold 0-based ordinals in different Russian cases: masculine forms for columns and
    /// boxes, feminine forms for rows, each in the nominative and the prepositional.
    /// </summary>
    private static readonly string[] PlacesIn =
        { "первом", "втором", "третьем", "четвёртом", "пятом", "шестом", "седьмом", "восьмом", "девятом", "десятом" };
    private static readonly string[] PlacesRows =
        { "первая", "вторая", "третья", "четвёртая", "пятая", "шестая", "седьмая", "восьмая", "девятая", "десятая" };
    private static readonly string[] PlacesRowsIn =
        { "первой", "второй", "третьей", "четвёртой", "пятой", "шестой", "седьмой", "восьмой", "девятой", "десятой" };

    /// <summary>
    /// These take a 0-based index and return the ordinal; past the tenth entry they fall back to
    /// the 1-based number, so index 10 gives "11".
    /// </summary>
    private static string Place(int i) => i >= 0 && i < Places.Length ? Places[i] : (i + 1).ToString();
    private static string PlaceIn(int i) => i >= 0 && i < PlacesIn.Length ? PlacesIn[i] : (i + 1).ToString();
    private static string RowWord(int i) => i >= 0 && i < PlacesRows.Length ? PlacesRows[i] : (i + 1).ToString();
    private static string RowIn(int i) => i >= 0 && i < PlacesRowsIn.Length ? PlacesRowsIn[i] : (i + 1).ToString();
    /// <summary>
    /// Adds the preposition and switches it to "во" before the ordinal for "second", as Russian
    /// grammar requires; VRowIn does the same for the feminine row form.
    /// </summary>
    private static string VIn(int i) { var s = PlaceIn(i); return (s.StartsWith("втор", StringComparison.Ordinal) ? "во " : "в ") + s; }
    private static string VRowIn(int i) { var s = RowIn(i); return (s == "второй" ? "во " : "в ") + s; }

    /// <summary>
    /// Genitive of the board size, used in phrases of the form "from one up to N"; sizes other than
    /// 4, 6 and 9 fall back to digits.
    /// </summary>
    private static string WordOf(int n) => n switch { 4 => "четырёх", 6 => "шести", 9 => "девяти", _ => n.ToString() };
    /// <summary>
    /// Upper-cases only the first character and keeps the rest, so a sentence can open with a
    /// generated ordinal.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Builds a Russian list: one item stands alone, two are joined by "и", and three or more get
    /// commas with "и" before the last, so a, b, c becomes "a, b и c". An empty list gives an empty
    /// string.
    /// </summary>
    private static string Join(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "", 1 => items[0], 2 => items[0] + " и " + items[1],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " и " + items[^1],
    };

    /// <summary>
    /// One game bound to a host. The board is a flat array of _n × _n cells in row-major order, and
    /// every reader, hint and render step indexes it the same way.
    /// </summary>
    private sealed class Session : IGameSession, IDisposable
    {
        private readonly IGameHost _host;
        private int _n, _bh, _bw;            // размер, высота и ширина квадрата
        /// <summary>
        /// Cell values, 0 for empty and 1.._n otherwise; this live array is written by the player,
        /// by hints and temporarily by the solver.
        /// </summary>
        private int[] _val = Array.Empty<int>();
        /// <summary>
        /// True for cells filled by the puzzle itself; Put and Erase refuse to touch them, and the
        /// flags are fixed once per deal in Generate.
        /// </summary>
        private bool[] _given = Array.Empty<bool>();
        /// <summary>
        /// Set by Reveal and cleared whenever the player writes or erases the cell, so a hinted
        /// digit the player overwrites counts as the player's.
        /// </summary>
        private bool[] _asked = Array.Empty<bool>();   // подсказанные — отдельной меткой
        /// <summary>
        /// Index into _val of the cell under the cursor; changed by Move and reset by Generate.
        /// </summary>
        private int _cur;
        private int _hints;
        private int _checks;
        private int _deals;
        private int _wins;
        /// <summary>
        /// Seconds added by Tick while the game is not over; reset for each deal.
        /// </summary>
        private double _time;
        /// <summary>
        /// Set by Win; it blocks Put, Erase and Hint and stops the clock until Generate clears it.
        /// Moving the cursor still works.
        /// </summary>
        private bool _over;
        /// <summary>
        /// Set while a new deal is on offer, either after a win or after the new-game letter was
        /// pressed mid-game; Key reads it to decide whether Enter or that letter starts a deal.
        /// </summary>
        private bool _askNew;

        /// <summary>
        /// The defaults give a valid 4×4 geometry, but the arrays stay empty until Start runs
        /// Generate, so Start has to run before any key, status or render call reads the board.
        /// </summary>
        public Session(IGameHost host)
        {
            _host = host;
            _n = 4;
            _bh = 2;
            _bw = 2;
        }

        public void Start()
        {
            // The size index is mapped to a board side and the matching box shape: 6×6 uses boxes
            // two rows high and three columns wide, 9×9 uses 3×3, and everything else uses 2×2.
            _n = _host.Setup.Get("size", 0) switch { 1 => 6, 2 => 9, _ => 4 };
            (_bh, _bw) = _n switch { 6 => (2, 3), 9 => (3, 3), _ => (2, 2) };
            // Only Start reads the size option; later deals started from Win or Key call Generate
            // directly and keep the current _n.
            Generate(_host.Setup.Get("level", 0));
        }

        // --- геометрия ---

        private int Count => _n * _n;
        /// <summary>
        /// Row and column of a flat index; on 9×9, for example, index 40 is row 4, column 4.
        /// </summary>
        private int R(int i) => i / _n;
        private int C(int i) => i % _n;
        /// <summary>
        /// Box number in row-major order of boxes, with _n / _bw boxes per band. Example on 6×6:
        /// index 20 is row 3, column 2, so 3 / 2 × 2 + 2 / 3 = 2, the left box of the second band.
        /// </summary>
        private int B(int i) => R(i) / _bh * (_n / _bw) + C(i) / _bw;
        /// <summary>
        /// Bit 0 is unused, so digit d maps to bit d. On 4×4: (1 &lt;&lt; 5) − 2 = 30, binary
        /// 11110.
        /// </summary>
        private int Full => (1 << (_n + 1)) - 2;   // биты 1.._n

        private string SizeText => Num(_n) + " на " + Num(_n);

        /// <summary>Сколько клеток ещё пусто.</summary>
        private int Empties => _val.Count(v => v == 0);

        // -------------------- генерация --------------------

        private void Generate(int level)
        {
            // Решение: поле заполненное, по масками строк, столбцов и квадратов.
            var full = new int[Count];
            // Row, column and box masks record which digits each unit already holds, in the same
            // bit layout as Full.
            var rm = new int[_n]; var cm = new int[_n]; var bm = new int[_n];
            // Fill returns false only when its search found no completion; the arrays are cleared
            // before a retry so the next attempt starts from an empty grid.
            while (!Fill(full, rm, cm, bm))
            {
                Array.Clear(full); Array.Clear(rm); Array.Clear(cm); Array.Clear(bm);
            }

            // The puzzle starts as a copy of the full solution; full is not stored in any field,
            // so nothing later can compare the board against the answer.
            _val = (int[])full.Clone();
            _given = new bool[Count];
            _asked = new bool[Count];

            // Оставляем столько пустых, сколько задано, так, чтобы решение
            // ОСТАЛОСЬ единственным.
            var keep = (level, _n) switch
            {
                (0, 4) => 4, (1, 4) => 7, (2, 4) => 9,
                (0, 6) => 10, (1, 6) => 14, (2, 6) => 18,
                (0, _) => 28, (1, _) => 38,
                _ => 46,
            };
            // keep is the number of cells to blank: level 1 on 6×6, for instance, aims for 14
            // empty cells out of 36, and a board of any other size uses the 9×9 targets of 28, 38
            // or 46.
            var cells = Enumerable.Range(0, Count).ToArray();
            // Fisher–Yates shuffle: each position t swaps with a random index in 0..t, which gives
            // a uniform random order of cells to try.
            for (var t = cells.Length - 1; t > 0; t--)
            {
                var j = Random.Shared.Next(t + 1);
                (cells[t], cells[j]) = (cells[j], cells[t]);
            }

            // Each cell is tried once; a cell whose removal allows a second solution gets its
            // digit back, so the final number of blanks can fall short of keep when too few
            // removals leave the answer unique.
            var removed = 0;
            foreach (var i in cells)
            {
                if (removed >= keep) break;
                var keepVal = _val[i];
                _val[i] = 0;
                // CountSolutions works on _val in place and restores it before returning. A limit
                // of 2 is enough because only "exactly one" matters, and the count is at least 1
                // since the full grid still fits.
                if (CountSolutions(_val, limit: 2) == 1)
                    removed++;
                else
                    _val[i] = keepVal;
            }

            // Every digit that survived removal becomes a given, so the clues are exactly the
            // surviving cells.
            for (var i = 0; i < Count; i++) _given[i] = _val[i] != 0;

            // Курсор — на первую пустую клетку.
            _cur = Array.IndexOf(_val, 0);
            // IndexOf gives −1 only when no cell was blanked, and the cursor then starts at the
            // top-left cell.
            if (_cur < 0) _cur = 0;

            // Hints, checks and time restart for each deal, while _deals and _wins accumulate
            // across the session.
            _hints = 0;
            _checks = 0;
            _time = 0;
            _over = false;
            _askNew = false;
            _deals++;

            // The opening announcement interrupts earlier speech and ends with a reading of the
            // cursor cell.
            _host.Cue(GameCue.MenuOpen);
            _host.Say($"Судоку. Поле {SizeText}, пустых клеток {Num(Empties)}. "
                + $"Цифры ставятся клавишами от одного до {WordOf(_n)}, Бэкспейс стирает. "
                + "Эф2 читает строку, Эф3 — столбец, Эф4 — квадрат, Эф5 — подсказка, Эф1 — справка. "
                + CellSpeech(), interrupt: true);
            _host.Status(Status);
            _host.Log($"Новое судоку {_n} на {_n}, пустых {Empties}.");
        }

        /// <summary>
        /// Решает поле заполнением. Выбирает цифры в случайном порядке,
        /// поэтому каждый вызов даёт разное поле.
        /// </summary>
        private bool Fill(int[] v, int[] rm, int[] cm, int[] bm)
        {
            // Клетка с наименьшим числом подходящих цифр — эвристика.
            var best = -1;
            // bestCount starts above any possible candidate count, which is at most 9, so the
            // first empty cell always becomes the first choice.
            var bestMask = 0;
            var bestCount = 99;
            for (var i = 0; i < Count; i++)
            {
                if (v[i] != 0) continue;
                // The candidates of cell i are the bits of Full not used in its row, column or
                // box.
                var m = Full & ~(rm[R(i)] | cm[C(i)] | bm[B(i)]);
                var k = BitOperations.PopCount((uint)m);
                // An empty cell with no candidates means this partial grid cannot be completed, so
                // the branch fails at once.
                if (k == 0) return false;
                if (k < bestCount)
                {
                    bestCount = k; best = i; bestMask = m;
                    // A single candidate cannot be beaten, so the scan stops early.
                    if (k == 1) break;
                }
            }

            // No empty cell was found, so the grid is complete, and it is valid because every
            // placement went through the masks.
            if (best < 0) return true; // всё заполнено

            // The candidate digits of the chosen cell are listed and then shuffled, which is what
            // makes each generated grid random.
            var digits = new List<int>();
            for (var d = 1; d <= _n; d++) if ((bestMask & (1 << d)) != 0) digits.Add(d);
            for (var t = digits.Count - 1; t > 0; t--)
            {
                var j = Random.Shared.Next(t + 1);
                (digits[t], digits[j]) = (digits[j], digits[t]);
            }

            var r = R(best);
            var c = C(best);
            var b = B(best);
            foreach (var d in digits)
            {
                // Placing a digit updates the value and all three masks together; the line after
                // the recursive call undoes exactly those four writes, so a failed branch leaves
                // the arrays as they were.
                v[best] = d; rm[r] |= 1 << d; cm[c] |= 1 << d; bm[b] |= 1 << d;
                if (Fill(v, rm, cm, bm)) return true;
                v[best] = 0; rm[r] &= ~(1 << d); cm[c] &= ~(1 << d); bm[b] &= ~(1 << d);
            }
            // Every candidate failed, so the caller moves on to its next digit.
            return false;
        }

        /// <summary>Считает решения, но не более <paramref name="limit"/> — дальше нам незачем.</summary>
        private int CountSolutions(int[] v, int limit)
        {
            var found = 0;
            // The masks are rebuilt from the board passed in, so the search sees the current clues
            // whatever earlier calls did.
            var rm = new int[_n]; var cm = new int[_n]; var bm = new int[_n];
            for (var i = 0; i < Count; i++)
            {
                var d = v[i];
                if (d == 0) continue;
                rm[R(i)] |= 1 << d; cm[C(i)] |= 1 << d; bm[B(i)] |= 1 << d;
            }
            // Search counts into found through the reference and stops once it reaches limit.
            Search(v, rm, cm, bm, ref found, limit);
            return found;
        }

        private void Search(int[] v, int[] rm, int[] cm, int[] bm, ref int found, int limit)
        {
            // Once limit solutions are known, the rest of the tree is skipped.
            if (found >= limit) return;
            var best = -1; var bestMask = 0; var bestCount = 99;
            for (var i = 0; i < Count; i++)
            {
                if (v[i] != 0) continue;
                var m = Full & ~(rm[R(i)] | cm[C(i)] | bm[B(i)]);
                var k = BitOperations.PopCount((uint)m);
                // A dead cell ends this branch without counting anything.
                if (k == 0) return;
                if (k < bestCount) { bestCount = k; best = i; bestMask = m; if (k == 1) break; }
            }
            // A full grid reached through legal placements counts as one solution.
            if (best < 0) { found++; return; }

            var r = R(best); var c = C(best); var b = B(best);
            // Unlike Fill, digits are tried in fixed ascending order, since only the count matters
            // here.
            for (var d = 1; d <= _n; d++)
            {
                if ((bestMask & (1 << d)) == 0) continue;
                v[best] = d; rm[r] |= 1 << d; cm[c] |= 1 << d; bm[b] |= 1 << d;
                Search(v, rm, cm, bm, ref found, limit);
                // The cell and masks are restored before the early return below, so the caller's
                // board is unchanged whatever the outcome.
                v[best] = 0; rm[r] &= ~(1 << d); cm[c] &= ~(1 << d); bm[b] &= ~(1 << d);
                if (found >= limit) return;
            }
        }

        /// <summary>Какие цифры могут стоять в клетке не нарушая правил.</summary>
        private int Candidates(int i)
        {
            // Starts from all digits and removes each value seen in a peer, meaning any other cell
            // that shares the row, column or box.
            var m = Full;
            for (var j = 0; j < Count; j++)
            {
                if (j == i) continue;
                // The cell's own value is skipped, so a filled cell still lists its digit when no
                // peer repeats it. Example on 4×4: peers holding 1 and 3 leave 30 & ~(2 | 8) = 20,
                // which is digits 2 and 4.
                if (R(j) != R(i) && C(j) != C(i) && B(j) != B(i)) continue;
                if (_val[j] != 0) m &= ~(1 << _val[j]);
            }
            return m & Full;
        }

        private static string DigitList(int mask)
        {
            var items = new List<string>();
            // Checking up to 9 on every board is harmless because Candidates never sets bits above
            // _n.
            for (var d = 1; d <= 9; d++) if ((mask & (1 << d)) != 0) items.Add(Word(d));
            return Join(items);
        }

        private string CellSpeech()
        {
            // The row ordinal is capitalised because it opens the sentence; the column ordinal
            // stays in the nominative.
            var head = $"{char.ToUpperInvariant(RowWord(R(_cur))[0])}{RowWord(R(_cur))[1..]} строка, "
                     + $"{Place(C(_cur))} столбец";
            if (_val[_cur] != 0)
            {
                // A given is reported first, then a hinted digit; anything else counts as the
                // player's.
                var note = _given[_cur] ? "дана с самого начала" : _asked[_cur] ? "поставлена подсказкой" : "поставлена вами";
                return $"{head}: цифра {Word(_val[_cur])}, {note}.";
            }

            var m = Candidates(_cur);
            var k = BitOperations.PopCount((uint)m);
            // Zero candidates for an empty cell means its peers already hold every digit, which
            // points to a repeat somewhere, so the text sends the player to the Space check.
            return k switch
            {
                0 => $"{head}: пусто, но ни одна цифра сюда не подходит — где-то в строке, столбце или квадрате повтор. Проверьте Пробелом.",
                1 => $"{head}: пусто. Подходит только одна цифра — {DigitList(m)}.",
                _ => $"{head}: пусто. Подходят {Num(k)} {Cards.Plural(k, "цифра", "цифры", "цифр")} — {DigitList(m)}.",
            };
        }

        // -------------------- ход курсора --------------------

        private void Move(int dr, int dc)
        {
            var r = R(_cur) + dr;
            var c = C(_cur) + dc;
            // Moves do not wrap: stepping off an edge plays the error cue and leaves the cursor
            // where it was.
            if (r < 0 || r >= _n || c < 0 || c >= _n) { _host.Cue(GameCue.Error); return; }
            _cur = r * _n + c;
            _host.Cue(GameCue.Move);
            _host.Say(CellSpeech(), interrupt: true);
            _host.Status(Status);
        }

        /// <summary>Ставит цифру. Фиксированные и не сработавшие правилами не стираются.</summary>
        private void Put(int d)
        {
            // After a win the board is frozen until a new deal starts.
            if (_over) { _host.Say("Судоку решено. Энтер — новое, Эскейп — выход.", interrupt: true); return; }
            // Keys go up to 9 on every board, so digits larger than the side, such as 7 on 6×6,
            // are refused here.
            if (d > _n)
            {
                _host.Cue(GameCue.Error);
                _host.Say($"На поле {SizeText} есть только цифры от одного до {WordOf(_n)}.", interrupt: true);
                return;
            }
            if (_given[_cur])
            {
                _host.Cue(GameCue.Error);
                _host.Say("Здесь цифра " + Word(_val[_cur]) + " дана с самого начала — это условие задачи, её не меняют. "
                    + "Перейдите стрелками на пустую клетку.", interrupt: true);
                return;
            }

            // The digit replaces whatever the player or a hint put here, and the hint mark is
            // cleared, so the cell now counts as the player's.
            _val[_cur] = d;
            _asked[_cur] = false;

            // Only the first conflict note is spoken, and the digit stays on the board anyway.
            var clash = Clashes(_cur);
            if (clash.Count > 0)
            {
                // Цифра встала, но по правилам она не подходит — озвучиваем,
                // а поле и счёт не трогаем: повтор проверяется Пробелом.
                _host.Cue(GameCue.Error);
                _host.Say($"Поставил {Word(d)}. {char.ToUpperInvariant(clash[0][0])}{clash[0][1..]} "
                    + "Проверьте Пробелом.", interrupt: true);
            }
            else
            {
                _host.Cue(GameCue.Good);
                _host.Say($"Поставил {Word(d)}: {RowWord(R(_cur))} строка, {Place(C(_cur))} столбец. "
                    + $"Пустых осталось {Num(Empties)}. {CellSpeech()}", interrupt: true);
            }

            // Solved fails while any clash exists, so a win can only come from a conflict-free
            // fill.
            if (Solved()) Win();
            else _host.Status(Status);
        }

        private void Erase()
        {
            if (_over) { _host.Say("Судоку решено. Энтер — новое, Эскейп — выход.", interrupt: true); return; }
            // Givens are protected here just as in Put.
            if (_given[_cur]) { _host.Cue(GameCue.Error); _host.Say("Это цифра из условия задачи — её стереть нельзя.", interrupt: true); return; }
            if (_val[_cur] == 0) { _host.Say("Клетка и так пуста. " + CellSpeech(), interrupt: true); return; }
            // Clearing also drops the hint mark, so erasing a hinted digit hands the cell back to
            // the player.
            _val[_cur] = 0;
            _asked[_cur] = false;
            _host.Cue(GameCue.Select);
            _host.Say($"Стёр: {RowWord(R(_cur))} строка, {Place(C(_cur))} столбец. {CellSpeech()}", interrupt: true);
        }

        /// <summary>Что конфликтует в указанной клетке — по строке, столбцу и квадрату.</summary>
        private List<string> Clashes(int i)
        {
            var notes = new List<string>();
            var d = _val[i];
            // An empty cell cannot clash, so the list stays empty.
            if (d == 0) return notes;

            var row = new List<string>();
            var col = new List<string>();
            for (var j = 0; j < Count; j++)
            {
                // Only cells holding the same digit matter; row and column matches are collected
                // together in one pass.
                if (j == i || _val[j] != d) continue;
                if (R(j) == R(i)) row.Add(VIn(C(j)));
                if (C(j) == C(i)) col.Add(VRowIn(R(j)));
            }
            // The noun ending switches between singular and plural according to how many matches
            // were found.
            if (row.Count > 0)
                notes.Add($"{Cap(VRowIn(R(i)))} строке цифра {Word(d)} уже стоит {Join(row)} столбц{(row.Count == 1 ? "е" : "ах")}.");
            if (col.Count > 0)
                notes.Add($"{Cap(VIn(C(i)))} столбце цифра {Word(d)} уже стоит {Join(col)} строк{(col.Count == 1 ? "е" : "ах")}.");

            // The box pass is separate and names cells by row and column, so a repeat that shares
            // both row and box with this cell appears in two notes.
            var box = new List<string>();
            for (var j = 0; j < Count; j++)
            {
                if (j == i || _val[j] != d) continue;
                if (B(j) != B(i)) continue;
                box.Add(RowWord(R(j)) + " строка, " + Place(C(j)) + " столбец");
            }
            if (box.Count > 0)
                notes.Add($"В квадрате цифра {Word(d)} уже стоит там же: {Join(box)}.");
            return notes;
        }

        private bool Solved()
        {
            // Any blank means the board is unsolved, so the pairwise check below only runs on a
            // full board.
            if (_val.Any(v => v == 0)) return false;
            // Every pair of peers is compared directly, at most 81 × 81 pairs on 9×9; one equal
            // pair is enough to fail.
            for (var i = 0; i < Count; i++)
                for (var j = 0; j < Count; j++)
                {
                    if (j == i) continue;
                    if (R(j) != R(i) && C(j) != C(i) && B(j) != B(i)) continue;
                    if (_val[j] == _val[i]) return false;
                }
            return true;
        }

        /// <summary>Читает строку целиком. <paramref name="row"/> — строка, иначе столбец.</summary>
        private void SayLine(bool row, int fixedIndex)
        {
            var names = new List<string>();
            var empty = new List<string>();
            for (var k = 0; k < _n; k++)
            {
                // Index of the k-th cell: along a row it is fixedIndex × _n + k, down a column k ×
                // _n + fixedIndex, so column 1 on 4×4 visits 1, 5, 9 and 13.
                var i = row ? fixedIndex * _n + k : k * _n + fixedIndex;
                var where = row ? Place(C(i)) : RowWord(R(i));
                if (_val[i] == 0) empty.Add(where);
                else names.Add($"{where} — {Word(_val[i])}");
            }
            var head = row
                ? $"{char.ToUpperInvariant(RowWord(fixedIndex)[0])}{RowWord(fixedIndex)[1..]} строка"
                : $"{char.ToUpperInvariant(Place(fixedIndex)[0])}{Place(fixedIndex)[1..]} столбец";
            // When every cell is empty, the list of empty places is not read out as well.
            var text = names.Count > 0
                ? head + ": " + Join(names) + "."
                : head + ": все клетки пустые.";
            if (empty.Count > 0 && names.Count > 0)
                text += $" Пусто: {Join(empty)} {(row ? (empty.Count == 1 ? "столбец" : "столбцы") : (empty.Count == 1 ? "строка" : "строки"))}.";

            // Only the first repeat is appended to keep the line short; Space reads all of them.
            var dup = Repeats(row, fixedIndex);
            if (dup.Count > 0) text += " " + dup[0];
            _host.Say(text, interrupt: true);
        }

        private List<string> Repeats(bool row, int fixedIndex)
        {
            var notes = new List<string>();
            // Places are grouped by digit, and each digit met more than once in the line yields
            // one note listing all its places.
            var seen = new Dictionary<int, List<string>>();
            for (var k = 0; k < _n; k++)
            {
                var i = row ? fixedIndex * _n + k : k * _n + fixedIndex;
                if (_val[i] == 0) continue;
                // Places are built already in the prepositional case, so Join can list them
                // straight into the sentence.
                var where = row ? VIn(C(i)) + " столбце" : VRowIn(R(i)) + " строке";
                if (!seen.TryGetValue(_val[i], out var list)) seen[_val[i]] = list = new List<string>();
                list.Add(where);
            }
            foreach (var (d, places) in seen)
                if (places.Count > 1)
                    notes.Add($"Цифра {Word(d)} стоит дважды: {Join(places)}.");
            return notes;
        }

        /// <summary>Читает квадрат под курсором.</summary>
        private void SayBox()
        {
            var b = B(_cur);
            // Top-left corner of the box: box divided by the boxes per band gives the band, and
            // times _bh its first row; the remainder times _bw gives the first column. BoxCells
            // uses the same arithmetic.
            var r0 = b / (_n / _bw) * _bh;
            var c0 = b % (_n / _bw) * _bw;
            var rows = new List<string>();
            for (var r = r0; r < r0 + _bh; r++)
            {
                var line = new List<string>();
                for (var c = c0; c < c0 + _bw; c++)
                {
                    var i = r * _n + c;
                    line.Add(_val[i] == 0 ? "пусто" : Word(_val[i]));
                }
                rows.Add(RowWord(r) + " строка — " + string.Join(", ", line));
            }
            // The box is named by its 0-based number turned into an ordinal.
            _host.Say("Квадрат " + Place(b) + ": " + string.Join("; ", rows) + ".", interrupt: true);
        }

        private void SayCheck()
        {
            // Each press counts as a check for the score readout, whatever the result.
            _checks++;
            var notes = new List<string>();
            // Row and column notes come from Repeats; Lower turns each capitalised note into a
            // clause after the prefix.
            for (var i = 0; i < _n; i++)
                foreach (var n in Repeats(row: true, fixedIndex: i))
                    notes.Add(Cap(VRowIn(i)) + " строке: " + Lower(n));
            for (var i = 0; i < _n; i++)
                foreach (var n in Repeats(row: false, fixedIndex: i))
                    notes.Add(Cap(VIn(i)) + " столбце: " + Lower(n));
            // Box repeats are found by grouping cells on the pair of box number and digit, so any
            // group of two or more cells is a repeat.
            var inBox = new Dictionary<(int, int), List<string>>();
            for (var i = 0; i < Count; i++)
            {
                if (_val[i] == 0) continue;
                var key = (B(i), _val[i]);
                if (!inBox.TryGetValue(key, out var list)) inBox[key] = list = new List<string>();
                list.Add(RowWord(R(i)) + " строка, " + Place(C(i)) + " столбец");
            }
            foreach (var ((b, d), places) in inBox)
                if (places.Count > 1)
                    notes.Add($"{Cap(VIn(b))} квадрате цифра {Word(d)} "
                        + $"стоит дважды: {Join(places)}.");

            // With no repeats the reply still warns that a wrong digit causing no repeat goes
            // unnoticed.
            if (notes.Count == 0)
            {
                _host.Cue(GameCue.Good);
                _host.Say($"Повторов нет: ни в строках, ни в столбцах, ни в квадратах одна и та же цифра "
                    + $"дважды не стоит. Заполнено {Count - Empties} клеток из {Count}, "
                    + $"пустых {Num(Empties)}. Напоминаю: повтор ловится, а вот одиночная цифра "
                    + "может стоять не на своём месте — повторов при этом не будет.", interrupt: true);
            }
            else
            {
                _host.Cue(GameCue.Error);
                // At most four notes are read; the rest are only counted.
                _host.Say("Есть повторы, " + Num(notes.Count) + ". "
                    + string.Join(" ", notes.Take(4))
                    + (notes.Count > 4 ? " И ещё " + Num(notes.Count - 4) + "." : "")
                    + " Эф2, Эф3 и Эф4 читают строку, столбец и квадрат целиком.", interrupt: true);
            }
        }

        private static string Lower(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

        private void SayScore()
        {
            _host.Say($"Партия {_deals}. Поле {SizeText}. Заполнено {Count - Empties} клеток из {Count}, "
                + $"пустых {Empties}, подсказок {_hints}, проверок повторов {_checks}, "
                + $"время {Time()}. Решено судоку {_wins}.", interrupt: true);
        }

        private string Time()
        {
            // _time is treated as seconds and rounded; 125.4, for example, becomes 2 minutes 5
            // seconds.
            var s = (int)Math.Round(_time);
            var m = s / 60;
            s %= 60;
            return m > 0 ? $"{m} мин {s} с" : $"{s} с";
        }

        // -------------------- подсказка на основе правил --------------------

        /// <summary>
        /// Подсказка выводит <b>клетку, которую можно вывести из правил</b>,
        /// иначе честно говорит, что из правил ничего не следует, — вместо
        /// того, чтобы подсовывать заготовленное решение.
        ///
        /// Порядок вывода проверяется от очевидного к более сложному:
        /// клетка с единственной подходящей цифрой -> цифра с
        /// единственным местом в строке, столбце или квадрате.
        /// </summary>
        private void Hint()
        {
            if (_over) { _host.Say("Судоку решено. Энтер — новое, Эскейп — выход.", interrupt: true); return; }

            // 1. Клетка, в которой подходит только одна цифра.
            for (var i = 0; i < Count; i++)
            {
                // First pass: a blank cell whose candidates shrink to a single digit.
                if (_val[i] != 0) continue;
                var m = Candidates(i);
                if (BitOperations.PopCount((uint)m) != 1) continue;
                // The trailing zero count of a one-bit mask equals its digit; mask 8, for example,
                // gives 3.
                var d = BitOperations.TrailingZeroCount((uint)m);
                Reveal(i, d, ", и она единственная, которая туда подходит: все остальные заняты в строке, столбце или квадрате");
                return;
            }

            // 2. Цифра, которая в строке, столбце или квадрате может стоять
            // только в одной клетке (оставшейся без цифры).
            for (var r = 0; r < _n; r++)
            {
                // Second pass: a digit with only one possible place, checked across rows, then
                // columns, then boxes, and the first hit is revealed.
                var hit = HiddenIn(Enumerable.Range(r * _n, _n));
                if (hit.cell >= 0) { Reveal(hit.cell, hit.digit, ", и " + VRowIn(r) + " строке эта цифра больше нигде стоять не может"); return; }
            }
            for (var c = 0; c < _n; c++)
            {
                var hit = HiddenIn(Enumerable.Range(0, _n).Select(t => t * _n + c));
                if (hit.cell >= 0) { Reveal(hit.cell, hit.digit, ", и " + VIn(c) + " столбце эта цифра больше нигде стоять не может"); return; }
            }
            for (var b = 0; b < _n; b++)
            {
                var hit = HiddenIn(BoxCells(b));
                if (hit.cell >= 0) { Reveal(hit.cell, hit.digit, ", и " + VIn(b) + " квадрате эта цифра больше нигде стоять не может"); return; }
            }

            // Nothing was revealed, so _hints stays the same and this press costs no points.
            _host.Cue(GameCue.Error);
            _host.Say("Из правил сейчас ничего не следует: ни одной клетки с единственной подходящей цифрой "
                + "и ни одной цифры с единственным местом. Такой расклад требует перебора — откройте "
                + "клетку, где подходит меньше всего цифр, и попробуйте одну из них. "
                + $"Пустых клеток {Empties}, подсказок потрачено {_hints}.", interrupt: true);
        }

        /// <summary>
        /// Lazily yields the box's cell indices row by row; on 6×6, box 2 gives rows 2 and 3,
        /// columns 0 to 2.
        /// </summary>
        private IEnumerable<int> BoxCells(int box)
        {
            var r0 = box / (_n / _bw) * _bh;
            var c0 = box % (_n / _bw) * _bw;
            for (var r = r0; r < r0 + _bh; r++)
                for (var c = c0; c < c0 + _bw; c++)
                    yield return r * _n + c;
        }

        /// <summary>
        /// В группе клеток ищет цифру, которая одна может встать в одну пустую
        /// клетку. Только «куда-то обязательно впишется» — перебор не нужен.
        /// </summary>
        private (int cell, int digit) HiddenIn(IEnumerable<int> cells)
        {
            // The cells are materialised once because they are walked once for every digit.
            var list = cells.ToList();
            for (var d = 1; d <= _n; d++)
            {
                var found = -1;
                var count = 0;
                foreach (var i in list)
                {
                    // Filled cells are skipped; if the digit already stands in the group, no blank
                    // there lists it, because every cell of the group is a peer of that filled
                    // cell.
                    if (_val[i] != 0) continue;
                    if ((Candidates(i) & (1 << d)) == 0) continue;
                    count++;
                    found = i;
                    // A second possible place is enough to reject the digit.
                    if (count > 1) break;
                }
                // Exactly one place yields the hint; a digit with no place at all is passed over.
                if (count == 1) return (found, d);
            }
            // (-1, 0) means nothing was found; callers test cell >= 0.
            return (-1, 0);
        }

        private void Reveal(int i, int d, string why)
        {
            // Each reveal lowers the award in Win by one point.
            _hints++;
            _val[i] = d;
            _asked[i] = true;
            _host.Cue(GameCue.Save);
            _host.Say($"Подсказка: {RowWord(R(i))} строка, {Place(C(i))} столбец — цифра {Word(d)}{why}. "
                + $"Подсказок за партию {_hints}, каждая оставляет меньше очков.", interrupt: true);
            _host.Status(Status);
            // A hint can fill the last blank, and then it wins the game.
            if (Solved()) Win();
        }

        // -------------------- победа --------------------

        private void Win()
        {
            // Setting _over stops Tick and blocks input that changes the board.
            _over = true;
            _wins++;

            // Очки: чем больше клеток и выше сложность, тем дороже партия;
            // подсказки — штраф.
            int award;
            {
                // The base is 4, 5 or 6 by board size, plus 1 on the hardest level, minus the
                // hints, but never below 1. Example: 9×9 on level 2 with 2 hints gives 6 + 1 − 2 =
                // 5 points and 7 experience.
                var baseCells = _n == 9 ? 6 : (_n == 6 ? 5 : 4);
                if (_host.Setup.Get("level", 0) == 2) baseCells += 1;
                award = Math.Max(1, baseCells - _hints);
            }
            var exp = award + 2;

            _host.Cue(GameCue.Win);
            _host.Say($"Судоку решено! Поле {SizeText}, время {Time()}, подсказок {Num(_hints)}, очков {award}. "
                + $"Решено судоку {Num(_wins)}. "
                + "Открылось окно продолжения: Энтер — новое, Эскейп — выйти в список игр.", interrupt: true);
            _host.Status(Status);
            _host.Log($"Судоку {_n} на {_n} решено за {_time:0} с, подсказок {_hints}.");
            // The points are recorded under GameId together with the experience computed above.
            _host.AwardPoints(GameId, award, exp, "решённое судоку", 1, 0, 0);
            // _askNew stays set while the dialog is open, so Enter or the new-game letter in Key
            // can also start the next deal.
            _askNew = true;
            _host.AskContinue("Новое судоку?", again =>
            {
                // Either answer clears the offer; a yes regenerates with the level read again but
                // the same board size.
                _askNew = false;
                if (again) Generate(_host.Setup.Get("level", 0));
                else { _host.Say("Выходим из судоку.", interrupt: true); _host.Exit(); }
            });
        }

        // -------------------- ввод --------------------

        public void Key(GameKey k)
        {
            // The flag is captured before the switch, because Generate clears _askNew during the
            // same key press. Mid-game any key answers a pending question: N or Enter confirms it,
            // any other key drops it.
            var awaiting = _askNew;
            // While a game is running, any key drops a pending offer; after a win the offer is
            // kept.
            if (!_over) _askNew = false;
            switch (k.Code)
            {
                case KeyCode.Up: Move(-1, 0); break;
                case KeyCode.Down: Move(1, 0); break;
                case KeyCode.Left: Move(0, -1); break;
                case KeyCode.Right: Move(0, 1); break;
                case KeyCode.Enter:
                    // Enter starts a deal only while one is on offer; otherwise it rereads the
                    // cursor cell.
                    if (awaiting) { _askNew = false; Generate(_host.Setup.Get("level", 0)); break; }
                    _host.Say(CellSpeech(), interrupt: true);
                    break;
                case KeyCode.Backspace:
                case KeyCode.Delete: Erase(); break;
                case KeyCode.Space:
                    SayCheck();
                    break;
                case KeyCode.F2:
                    SayLine(row: true, fixedIndex: R(_cur));
                    break;
                case KeyCode.F3:
                    SayLine(row: false, fixedIndex: C(_cur));
                    break;
                case KeyCode.F4: SayBox(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F7: SayScore(); break;
                case KeyCode.Help:
                case KeyCode.F1: _host.Say(Help, interrupt: true); break;
                case KeyCode.Char:
                    // Latin n and the Cyrillic т and д all mean "new". They start a deal only
                    // while a new deal is being offered; otherwise they warn and ask below.
                    if (awaiting && k.Ch is 'n' or 'т' or 'д') { _askNew = false; Generate(_host.Setup.Get("level", 0)); break; }
                    if (k.Ch == 'x') { Erase(); break; }
                    // The character is turned into its digit value; 0 and other characters fall
                    // through and do nothing.
                    if (k.Ch is >= '1' and <= '9') { Put(k.Ch - '0'); break; }
                    // Pressed mid-game with no offer pending, these letters only set the offer and
                    // warn; the next key decides.
                    if (k.Ch is 'n' or 'т' or 'д') { _askNew = true; _host.Say("Клавиша Н — новое судоку. Текущее поле будет потеряно. Энтер или Н — начать, другая клавиша — отказ.", interrupt: true); break; }
                    break;
            }
        }

        public string Status
        {
            get
            {
                // The cursor cell is read as its digit word, or as empty.
                var cell = _val[_cur] != 0 ? Word(_val[_cur]) : "пусто";
                return $"Судоку {_n} на {_n}. Курсор: {RowWord(R(_cur))} строка, {Place(C(_cur))} столбец — {cell}. "
                    + $"Заполнено {Count - Empties} из {Count}, подсказок {_hints}, время {Time()}.";
            }
        }

        public string Help =>
            "Судоку. Заполните поле цифрами так, чтобы ни в одной строке, ни в одном столбце и ни в одном квадрате цифра не повторялась. "
            + "Часть цифр стоит с самого начала — это условие задачи. "
            + "Стрелки водят курсор по клеткам. Цифра ставится клавишей с этой цифрой — от одного до девяти; Бэкспейс или клавиша X стирают. "
            + "Игра сама называет цифры, которые подходят в пустую клетку под курсором. "
            + "Эф2 читает строку, в которой стоит курсор, Эф3 — столбец, Эф4 — квадрат. "
            + "Пробел проверяет, нет ли повторов цифр в строках, столбцах и квадратах. "
            + "Эф5 — подсказка: игра находит клетку, которую можно вывести из правил, и ставит цифру (подсказки уменьшают очки). "
            + "Эф7 — счёт партии, Эф1 — эта справка. "
            + "Особенность: повтор находится сразу, а вот одиночная цифра может стоять не на своём месте и повторов не даст — за этим следите сами. "
            + "Судоку решено, когда поле заполнено и повторов нет.";

        public void Tick(double dt)
        {
            // dt is only added while the game is running, so the time spoken after a win is the
            // solving time.
            if (!_over) _time += dt;
        }

        // -------------------- отрисовка --------------------

        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF131A1Fu);
            s.Text(s.Width / 2, 10, $"Судоку {_n} на {_n}", 0xFFE8F0F4u, 22, bold: true);

            // The board is a square whose side is the smaller of the width minus both margins and
            // the height minus room for the title and the status line.
            const double margin = 34;
            var side = Math.Min(s.Width - margin * 2, s.Height - 110);
            // Cell size follows from the side; x0 centres the board horizontally, and the top sits
            // at a fixed offset below the title.
            var cell = side / _n;
            var x0 = (s.Width - side) / 2;
            var y0 = 52.0;
            s.Rect(x0, y0, side, side, 0xFFF0F3F6u, 0xFF5A6672u, 2);

            // Rectangles inset by 2 mark the cursor, the givens and the hinted cells in different
            // colours; blank cells and cells the player filled get no rectangle unless the cursor
            // is on them.
            for (var r = 0; r < _n; r++)
                for (var c = 0; c < _n; c++)
                {
                    var i = r * _n + c;
                    var cx = x0 + c * cell;
                    var cy = y0 + r * cell;
                    var selected = i == _cur;
                    if (selected)
                        s.Rect(cx + 2, cy + 2, cell - 4, cell - 4, 0x33FFD54Fu, 0xFFFFD54Fu, 3);
                    else if (_given[i])
                        s.Rect(cx + 2, cy + 2, cell - 4, cell - 4, 0xFFE7ECF1u, 0xFFC7D0D8u, 1);
                    else if (_asked[i])
                        s.Rect(cx + 2, cy + 2, cell - 4, cell - 4, 0xFFFDEFD0u, 0xFFE0C48Au, 1);

                    if (_val[i] != 0)
                    {
                        // The digit colour shows its origin: given, hinted or placed by the
                        // player.
                        var color = _given[i] ? 0xFF20262Bu : (_asked[i] ? 0xFF9A6B12u : 0xFF1E6B3Au);
                        s.Text(cx + cell / 2, cy + cell * 0.26, _val[i].ToString(), color, cell * 0.46, center: true, bold: true);
                    }
                }

            // Only box borders are drawn as lines, at every _bh-th row boundary and every _bw-th
            // column boundary, the outer edges included.
            for (var r = 0; r <= _n; r++)
            {
                var heavy = r % _bh == 0;
                var ly = y0 + r * cell;
                if (heavy) s.Line(x0, ly, x0 + side, ly, 0xFF5A6672u, 2.5);
            }
            for (var c = 0; c <= _n; c++)
            {
                var heavy = c % _bw == 0;
                var lx = x0 + c * cell;
                if (heavy) s.Line(lx, y0, lx, y0 + side, 0xFF5A6672u, 2.5);
            }

            // The footer shows the same status text that is handed to the host.
            s.Text(s.Width / 2, s.Height - 18, Status, 0xFFB9C9BBu, 13);
        }

        public void Dispose()
        {
        }
    }
}
