/*
 * Runs a single-player, keyboard-driven pair-matching solitaire. The outer class supplies
 * metadata, options and key bindings, and CreateSession builds a Session bound to an IGameHost.
 * The session keeps a grid of tile kinds, with -1 marking an emptied cell, plus a row-major list
 * of free tiles that RefreshFree rebuilds after every change to the grid. Keys enter through Key
 * and lead to navigation, picking, auto-play, shuffling or spoken reports, which usually end with
 * host speech and a status update. Start must run before keys or rendering, because it reads the
 * options and lays the first deal; Finish ends a game and asks the host whether to deal again.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Mahjong;

/// <summary>
/// Маджонг — пасьянс на пары: кости лежат рядами, а свободна только та,
/// у которой слева или справа пусто. Снимать можно только свободные кости
/// и только парой, и цель — очистить поле. Перемешать оставшиеся кости
/// можно не больше трёх раз за партию.
/// </summary>
public sealed class MahjongGame : IGameModule
{
    public const string GameId = "mahjong";
    public string Id => GameId;

    /// <summary>
    /// Number words for one to nine; Num falls back to digits for anything outside 1..9.
    /// </summary>
    private static readonly string[] Numbers =
        ["один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять"];

    /// <summary>
    /// Ordinal words for ten rows; Row falls back to digits from the eleventh row on.
    /// </summary>
    private static readonly string[] Ordinals =
        ["первый", "второй", "третий", "четвёртый", "пятый", "шестой", "седьмой", "восьмой", "девятый", "десятый"];

    /// <summary>Названия видов костей по порядковому номеру 0…33.</summary>
    private static readonly string[] Kinds = BuildKinds();

    /// <summary>
    /// The order fixes each kind index: suited tiles take 0..26 as suit*9 + (value-1), so the third
    /// suit's five is 2*9+4 = 22. Winds take 27..30 and dragons 31..33. NewDeal uses only the first
    /// 27, 31 or 34 entries, and Short and Suit rely on the same boundaries.
    /// </summary>
    private static string[] BuildKinds()
    {
        List<string> list = [];
        string[] suits = ["бамбук", "круг", "иероглиф"];
        foreach (string suit in suits)
            foreach (string n in Numbers)
                list.Add($"{suit} {n}");
        list.AddRange(["восток", "юг", "запад", "север", "красный дракон", "зелёный дракон", "белый дракон"]);
        return list.ToArray();
    }

    /// <summary>
    /// Maps 1..9 to words, so 3 reads "три"; 0, negatives and 10 or more are spoken as digits.
    /// </summary>
    private static string Num(int n) => n >= 1 && n <= Numbers.Length ? Numbers[n - 1] : n.ToString();

    /// <summary>
    /// Takes a zero-based row: 0 gives "первый", and 10 gives the digits "11".
    /// </summary>
    private static string Row(int r) => r >= 0 && r < Ordinals.Length ? Ordinals[r] : (r + 1).ToString();

    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Маджонг",
        Author = "Игротека",
        Summary = "Пасьянс на пары: снять с поля все кости, а снимать можно только свободные и только парой.",
        MinPlayers = 1,
        MaxPlayers = 1,
        Genres = ["настольные", "пасьянс", "логика"],
        MinLevel = 1,
        HasBot = false,
        HotSeatAllowed = false,
        Online = false,
        Rules = "Маджонг — пасьянс на пары. Кости разложены рядами в один слой. Свободна та кость, "
          + "у которой слева или справа пусто: то есть кость на самом краю ряда или кость рядом с дыркой "
          + "от уже снятой пары. С поля снимают только свободные кости и только парами — у каждой кости "
          + "есть ровно одна такая же. Сняли пару, и соседние кости освободились. Цель — снять с поля все "
          + "кости до одной. Если свободных пар больше нет, оставшиеся кости можно перемешать: три "
          + "перемешивания за партию. Когда пары кончились и перемешивать больше нечем, пасьянс не сложился.",
        RulesForSighted = "МАДЖОНГ (ПАСЬЯНС)\n\n"
          + "Что это\n"
          + "Пасьянс на парах костей маджонга. Играет один человек, соперника нет: нужно снять с поля все кости до одной.\n\n"
          + "Поле\n"
          + "Кости лежат рядами в один слой, настройкой выбирается размер поля — от шести на четыре до десяти на четыре. "
          + "Каждого вида костей на поле ровно две: три масти по одному-девять плюс, если набор это позволяет, ветра и драконы.\n\n"
          + "Свободная кость\n"
          + "Свободна кость, у которой слева или справа пусто. На целом ряду свободны только две крайние кости. "
          + "Сняли пару — соседние кости освободились.\n\n"
          + "Как играть\n"
          + "Снимают только свободные кости и только парами: берут одну кость, затем вторую такого же вида — обе уходят "
          + "с поля. Если вторая кость не такая же, она остаётся, а первая по-прежнему выбрана.\n\n"
          + "Перемешивание\n"
          + "Когда свободных пар больше нет, оставшиеся кости можно перемешать. Перемешиваний три за партию. "
          + "Если пары кончились и перемешивать больше нечем, пасьянс не сложился.\n\n"
          + "Победа\n"
          + "Пустое поле: все кости сняты парами.\n\n"
          + "Управление\n"
          + "Стрелка влево-вправо перебирает свободные кости, стрелка вверх-вниз переходит к первому свободному месту соседнего ряда. "
          + "Энтер берёт кость и снимает пару, Пробел снимает выбор. Клавиша Эс читает список свободных костей, А снимает одну пару "
          + "сама, Эм перемешивает оставшиеся кости, Н начинает новую раздачу. Эф2 — поле по рядам, Эф3 — какие есть пары, Эф4 — счёт, "
          + "Эф5 — подсказка, Эф1 — справка.",
        Version = "0.1",
    };

    /// <summary>
    /// Start reads these keys through the setup, and the stored value is the index into Values;
    /// Default = 1 selects the middle entry of each option.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            Key = "size",
            Title = "Размер поля",
            Values = ["шесть на четыре", "восемь на четыре", "десять на четыре"],
            Default = 1,
            Note = "Сколько костей лежит на поле. На поле шесть на четыре костей двадцать четыре, "
                 + "на поле восемь на четыре тридцать две, на поле десять на четыре сорок.",
        },
        new GameOption
        {
            Key = "set",
            Title = "Набор костей",
            Values = ["только масти", "масти и ветра", "полный набор с драконами"],
            Default = 1,
            Note = "Какие виды костей попадут на поле. Масти — бамбук, круги и иероглифы от одного до девяти; "
                 + "ветра — восток, юг, запад и север; драконы — красный, зелёный и белый. Чем больше набор, "
                 + "тем разнообразнее поле.",
        },
    ];

    /// <summary>
    /// Key dispatches on the key codes directly, accepting both the Latin and the Cyrillic letter
    /// for s, a, m and n.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("take", "Взять кость", KeyCode.Enter,
            "Берёт свободную кость; вторая такая же кость снимает пару."),
        GameAction.Special("cancel", "Снять выбор", KeyCode.Space),
        GameAction.Letter("list", "Список свободных костей", 's', "Читает подряд все кости, которые сейчас можно снять."),
        GameAction.Letter("auto", "Автоход", 'a', "Снимает одну пару сама."),
        GameAction.Letter("shuffle", "Перемешать кости", 'm',
            "Раскладывает оставшиеся кости заново. Перемешиваний три за партию."),
        GameAction.Letter("new", "Новая раздача", 'n'),
        GameAction.Special("field", "Поле по рядам", KeyCode.F2),
        GameAction.Special("moves", "Какие есть пары", KeyCode.F3),
        GameAction.Special("score", "Счёт", KeyCode.F4),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
    ];

    /// <summary>
    /// Each call builds a fresh session with its own grid and counters; nothing is shared between
    /// sessions.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    private sealed class Session : IGameSession, IDisposable
    {
        private IGameHost host;

        /// <summary>
        /// Holds a kind index 0..33 for each cell, or -1 where a tile was removed; it stays 0×0
        /// until Start calls NewDeal.
        /// </summary>
        private int[,] _kind = new int[0, 0];
        private int _rows;
        private int _cols;
        private GameSetup _setup = new();
        private int _set = 1;

        /// <summary>
        /// The free tiles in row-major order, rebuilt by RefreshFree; _cursor indexes into this
        /// list, not into the grid.
        /// </summary>
        private readonly List<(int R, int C)> _free = [];
        private int _cursor;
        /// <summary>
        /// The first tile of a pending pair, or null; it is cleared by a removal, a shuffle, a
        /// cancel and Finish.
        /// </summary>
        private (int R, int C)? _picked;

        private int _moves;
        /// <summary>
        /// Counts removed tiles, so SayScore reports pairs as _removed / 2.
        /// </summary>
        private int _removed;
        private int _deals;
        private int _wins;
        private int _losses;
        /// <summary>
        /// Limit of shuffles per deal; DoShuffle, Take, AutoPlay and the speech helpers all compare
        /// _shuffles against it.
        /// </summary>
        private int _shufflesMax = 3;
        private int _shuffles;
        /// <summary>
        /// Set by Finish; Act, AutoPlay, DoShuffle and Hint refuse to work while it is set, and
        /// only NewDeal clears it.
        /// </summary>
        private bool _over;
        /// <summary>
        /// Set by a first N press; a second N or Enter starts a new deal, Space cancels it, and Key
        /// clears it on any other key.
        /// </summary>
        private bool _askNew;

        public Session(IGameHost host) { this.host = host; }

        public void Start()
        {
            // Options are read once per session, so a later change to the setup affects nothing
            // until a new session starts.
            _setup = host.Setup;
            // An out-of-range set value is pulled into 0..2; the size has no clamp, but any value
            // other than 0 or 2 gives the 4×8 field.
            _set = Math.Clamp(_setup.Get("set", 1), 0, 2);
            (_rows, _cols) = _setup.Get("size", 1) switch
            {
                0 => (4, 6),
                2 => (4, 10),
                _ => (4, 8),
            };
            NewDeal();
        }

        private void NewDeal()
        {
            // Kind counts follow the BuildKinds order: 27 suited only, 31 adding winds, 34 adding
            // dragons.
            int kinds = _set switch { 0 => 27, 1 => 31, _ => 34 };
            int cells = _rows * _cols;
            // Even with 40 cells this gives 20 pairs, which fits inside even the 27-kind set, so
            // every cell of the sizes Start picks receives a tile.
            int pairs = cells / 2;

            // Shuffling the kind pool first means each deal uses a random subset of kinds, each
            // placed exactly twice.
            List<int> pool = [.. Enumerable.Range(0, kinds)];
            Shuffle(pool);
            // Если вариантов меньше, чем пар, берём столько видов, сколько получается,
            // чтобы каждый всё равно был парой.
            if (pairs > pool.Count) pairs = pool.Count;

            List<int> cards = [];
            for (int i = 0; i < pairs; i++)
            {
                cards.Add(pool[i]);
                cards.Add(pool[i]);
            }
            // A second shuffle scatters the paired tiles over the cells; the grid then fills row
            // by row from this list.
            Shuffle(cards);

            _kind = new int[_rows, _cols];
            // k walks the card list; any cells beyond it would get -1 and count as empty.
            int k = 0;
            for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                    _kind[r, c] = k < cards.Count ? cards[k++] : -1;

            // Per-deal counters reset here, while _deals, _wins and _losses keep running across
            // deals within the session.
            _moves = 0;
            _removed = 0;
            _shuffles = 0;
            _over = false;
            _askNew = false;
            _picked = null;
            _cursor = 0;
            _deals++;

            // Must run before the speech below, which reads _free; on a full grid only the two
            // ends of each row are free, so a 4×8 deal starts with 8 free tiles.
            RefreshFree();
            host.Cue(GameCue.Open);
            host.Say($"Маджонг. Разложил {Names(cells)} в {Num(_rows)} ряда по {Num(_cols)}. "
                   + $"Свободных костей {_free.Count} — это края рядов. "
                   + "Стрелка влево-вправо перебирает свободные кости, Энтер берёт кость, вторая такая же снимает пару. "
                   + "Эф3 перечислит все пары, клавиша А снимет пару сама. " + CursorSpeech());
            host.Status(Status);
            host.Log("Новая раздача в маджонге.");
        }

        /// <summary>
        /// Joins the number word with the Russian noun form for that count, e.g. "два кости"-style
        /// agreement chosen by Cards.Plural.
        /// </summary>
        private static string Names(int n) => $"{Num(n)} {Cards.Plural(n, "кость", "кости", "костей")}";

        /// <summary>
        /// Fisher–Yates shuffle in place: each position i, from the end down, swaps with a random
        /// index in 0..i.
        /// </summary>
        private static void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Random.Shared.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Positions outside the grid count as empty, which is what makes the first and last tiles
        /// of a row free.
        /// </summary>
        private bool Empty(int r, int c) => r < 0 || r >= _rows || c < 0 || c >= _cols || _kind[r, c] < 0;

        /// <summary>Слева или справа пусто — значит кость можно снять. Кость без соседей тоже свободна.</summary>
        private bool IsFree(int r, int c) => !Empty(r, c) && (Empty(r, c - 1) || Empty(r, c + 1));

        /// <summary>Пересобирает список свободных костей и чинит курсор.</summary>
        private void RefreshFree()
        {
            _free.Clear();
            for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                    if (IsFree(r, c)) _free.Add((r, c));

            if (_cursor >= _free.Count) _cursor = Math.Max(0, _free.Count - 1);
        }

        /// <summary>
        /// Counts the tiles still on the board by scanning every cell, so it stays correct after
        /// shuffles without a separate counter.
        /// </summary>
        private int Left() => _kind.Cast<int>().Count(k => k >= 0);

        private string At(int r, int c) => Kinds[_kind[r, c]];

        private static string Place(int r, int c) => $"ряд {Row(r)}, столбец {Num(c + 1)}";

        /// <summary>
        /// Reads as the kind name, a dash, then the row and column; columns are spoken one-based.
        /// </summary>
        private string Tile(int r, int c) => $"{At(r, c)} — {Place(r, c)}";

        /// <summary>Что под курсором и подходит ли оно к выбранной кости.</summary>
        private string CursorSpeech()
        {
            // The reply gives a one-based position among the free tiles, e.g. "3 из 8", and adds a
            // match note only when a different tile is already picked.
            if (_free.Count == 0) return "Свободных костей нет.";
            var (r, c) = _free[_cursor];
            string note = "";
            if (_picked is (int pr, int pc) && (pr != r || pc != c))
                note = Same(pr, pc, r, c) ? ". Подходит к выбранной" : ". Не пара выбранной";
            return $"{_cursor + 1} из {_free.Count}: {Tile(r, c)}{note}.";
        }

        private bool Same(int r1, int c1, int r2, int c2) => _kind[r1, c1] == _kind[r2, c2];

        /// <summary>
        /// Moves the cursor by d through the free list; with throughEdge it wraps, otherwise it
        /// stops at either end with a wall cue and repeats the current tile.
        /// </summary>
        private void Step(int d, bool throughEdge)
        {
            if (_free.Count == 0) { host.Cue(GameCue.Wall); host.Say("Свободных костей нет."); return; }
            int next = _cursor + d;
            if (next < 0 || next >= _free.Count)
            {
                if (!throughEdge)
                {
                    host.Cue(GameCue.Wall);
                    host.Say(d < 0 ? "Это первая свободная кость. " + CursorSpeech()
                                   : "Это последняя свободная кость. " + CursorSpeech());
                    return;
                }
                // Wraps in both directions: with 5 free tiles, 4+1 = 5 becomes (5+5)%5 = 0, and
                // 0-1 = -1 becomes (-1+5)%5 = 4.
                next = (next + _free.Count) % _free.Count;
            }
            _cursor = next;
            host.Cue(GameCue.Select);
            host.Say(CursorSpeech());
            host.Status(Status);
        }

        /// <summary>Вверх-вниз: к первой свободной кости, лежащей на соседнем ряду.</summary>
        private void Rise(int d)
        {
            if (_free.Count == 0) { host.Cue(GameCue.Wall); host.Say("Свободных костей нет."); return; }
            // Starts one row away in direction d and keeps stepping past rows that have no free
            // tile, until it leaves the grid.
            int row = _free[_cursor].R + d;
            while (row >= 0 && row < _rows)
            {
                // Because _free is row-major, this finds the leftmost free tile of that row.
                int i = _free.FindIndex(t => t.R == row);
                if (i >= 0)
                {
                    _cursor = i;
                    host.Cue(GameCue.Select);
                    host.Say(CursorSpeech());
                    host.Status(Status);
                    return;
                }
                row += d;
            }
            host.Cue(GameCue.Wall);
            host.Say(d < 0 ? "Выше костей нет. " + CursorSpeech() : "Ниже костей нет. " + CursorSpeech());
        }

        /// <summary>Энтер: первое нажатие берёт кость, второе — пытается снять пару.</summary>
        private void Act()
        {
            // The checks run in order: a finished game blocks everything, then a pending new-deal
            // request is confirmed before any tile is touched.
            if (_over) { host.Say("Пасьянс закончен."); return; }
            if (_askNew) { NewDeal(); return; }
            if (_free.Count == 0) { host.Say("Свободных костей нет."); return; }

            var (r, c) = _free[_cursor];

            // With nothing picked, the tile under the cursor becomes the pick and nothing is
            // removed yet.
            if (_picked is not (int pr, int pc))
            {
                _picked = (r, c);
                host.Cue(GameCue.Turn);
                host.Say($"Взял: {Tile(r, c)}. Теперь найдите такую же кость и нажмите Энтер. "
                       + "Клавиша А снимет пару сама, Пробел снимет выбор.");
                host.Status(Status);
                return;
            }

            // Enter on the picked tile itself works as a toggle and drops the pick.
            if (pr == r && pc == c)
            {
                _picked = null;
                host.Cue(GameCue.Select);
                host.Say($"Выбор снят: {Tile(r, c)} остаётся на поле.");
                host.Status(Status);
                return;
            }

            // Kinds are compared by index; on a mismatch the pick is kept and no counters change.
            if (_kind[pr, pc] != _kind[r, c])
            {
                // Неверная пара выбор не сбрасывает: игрок может взять другую кость
                // или переставить курсор.
                host.Cue(GameCue.Wall);
                host.Say($"Не пара: выбран {At(pr, pc)}, а под курсором {At(r, c)}. "
                       + $"Первая кость остаётся выбранной — {Place(pr, pc)}.");
                return;
            }

            Take((pr, pc), (r, c));
        }

        /// <summary>
        /// Removes a matching pair, reports which tiles became free and then checks for a win or a
        /// dead end; Act and AutoPlay both end here.
        /// </summary>
        private void Take((int R, int C) a, (int R, int C) b)
        {
            // The name is read before the cells are cleared, because At would fail on the -1 left
            // behind.
            string name = At(a.R, a.C);

            _kind[a.R, a.C] = -1;
            _kind[b.R, b.C] = -1;
            _picked = null;
            _moves++;
            _removed += 2;

            // Snapshots the old free set, so that tiles present only after RefreshFree are
            // announced as newly freed.
            HashSet<(int R, int C)> before = [.. _free];
            RefreshFree();
            List<(int R, int C)> opened = _free.Where(t => !before.Contains(t)).ToList();

            host.Cue(GameCue.Combo);
            string open = opened.Count == 0 ? ""
                : $" Освободились: {string.Join(", ", opened.Select(t => Tile(t.R, t.C)))}.";
            host.Say($"Снял пару: {name} — {Place(a.R, a.C)} и {Place(b.R, b.C)}.{open} "
                   + $"Осталось {Names(Left())}.");
            host.Status(Status);

            // Left() reaching 0 is the win; Finish(true) also drops the trailing cursor line
            // below.
            if (Left() == 0)
            {
                Finish(true);
                return;
            }
            // Свободных пар могло не остаться — тогда снова спасает перемешивание.
            if (Available().Count == 0)
            {
                // With shuffles left, the game stays open and only advises M; with none left the
                // deal is lost right away.
                if (_shuffles < _shufflesMax)
                    host.Say("Свободных пар нет. Клавиша Эм перемешает оставшиеся кости.");
                else
                    Finish(false);
                return;
            }
            // Reached only when pairs remain; the cursor may now point at a different tile, since
            // RefreshFree only clamps the index.
            host.Say(" " + CursorSpeech(), false);
        }

        /// <summary>
        /// Space first answers a pending new-deal question, and only otherwise drops the picked
        /// tile.
        /// </summary>
        private void Cancel()
        {
            if (_askNew)
            {
                _askNew = false;
                host.Say("Новая раздача отменена.");
                return;
            }
            if (_picked is not (int r, int c))
            {
                host.Say("Ничего не выбрано.");
                return;
            }
            _picked = null;
            host.Cue(GameCue.Select);
            host.Say($"Выбор снят: {Tile(r, c)} остаётся на поле.");
            host.Status(Status);
        }

        /// <summary>Все пары из свободных костей — одна пара на вид.</summary>
        private List<((int R, int C) A, (int R, int C) B, string Name)> Available()
        {
            // Groups the free tiles by kind and pairs them in list order; each kind has exactly
            // two tiles on the board, so a kind yields at most one pair, and only when both of its
            // tiles are free.
            List<((int R, int C) A, (int R, int C) B, string Name)> result = [];
            Dictionary<int, List<(int R, int C)>> byKind = [];
            foreach (var t in _free)
            {
                int k = _kind[t.R, t.C];
                if (!byKind.TryGetValue(k, out List<(int R, int C)>? list)) byKind[k] = list = [];
                list.Add(t);
            }
            foreach (var (k, list) in byKind)
            {
                if (list.Count < 2) continue;
                // Pairs up consecutive entries, so a group of 2 gives one pair and a lone free
                // tile gives none.
                for (int i = 0; i + 1 < list.Count; i += 2)
                    result.Add((list[i], list[i + 1], Kinds[k]));
            }
            return result;
        }

        /// <summary>Снять одну пару сама: берём первую доступную.</summary>
        private void AutoPlay()
        {
            // Uses the first entry of Available; for a maintainer, which pair comes first depends
            // on the dictionary enumeration order in Available.
            if (_over) { host.Say("Пасьянс закончен."); return; }
            List<((int R, int C) A, (int R, int C) B, string Name)> pairs = Available();
            if (pairs.Count == 0)
            {
                host.Cue(GameCue.Wall);
                host.Say(_shuffles < _shufflesMax
                    ? "Свободных пар нет. Клавиша Эм перемешает оставшиеся кости."
                    : "Свободных пар нет, и перемешивать больше нечем.");
                return;
            }
            var (a, b, _) = pairs[0];
            // Puts the cursor on the first tile of the pair, falling back to 0 if not found, so
            // the clamp in RefreshFree keeps it near the removed tiles.
            _cursor = Math.Max(0, _free.FindIndex(t => t.R == a.R && t.C == a.C));
            Take(a, b);
        }

        /// <summary>
        /// Перемешивает оставшиеся на поле кости заново, не трогая пустые места.
        /// Перемешать можно не больше <see cref="_shufflesMax"/> раз за партию.
        /// </summary>
        private void DoShuffle()
        {
            // Shuffles are refused once the limit is reached, and the reply repeats any current
            // pick so the player keeps their place.
            if (_over) { host.Say("Пасьянс закончен."); return; }
            if (_shuffles >= _shufflesMax)
            {
                host.Cue(GameCue.Wall);
                host.Say($"Перемешиваний больше нет: за партию их {Num(_shufflesMax)}. "
                       + (_picked is (int pr, int pc) ? $"Выбрана {Tile(pr, pc)}." : ""));
                return;
            }

            // Only the kinds move: the values are collected and written back into the same
            // non-empty cells, so the shape of the field and its free positions stay the same.
            List<int> all = [];
            for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                    if (_kind[r, c] >= 0) all.Add(_kind[r, c]);
            Shuffle(all);

            int i = 0;
            for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                    if (_kind[r, c] >= 0) _kind[r, c] = all[i++];

            // A shuffle invalidates the pick and the cursor, because the tiles under them may have
            // changed kind.
            _shuffles++;
            _picked = null;
            _cursor = 0;
            RefreshFree();

            int pairsLeft = Available().Count;
            host.Cue(GameCue.Open);
            host.Say($"Перемешал оставшиеся кости. Осталось {Names(Left())}, "
                   + $"перемешиваний {Num(_shufflesMax - _shuffles)}. "
                   + (pairsLeft == 0 ? "Свободных пар всё ещё нет — перемешайте ещё раз."
                                     : $"Свободных пар {Num(pairsLeft)}. " + CursorSpeech()));
            host.Status(Status);
            // Loss is declared only after the last allowed shuffle also leaves no free pair;
            // earlier empty results just prompt another shuffle.
            if (pairsLeft == 0 && _shuffles >= _shufflesMax)
                Finish(false);
        }

        /// <summary>
        /// Lists free tiles in cursor order, numbered from one, so a spoken number matches the
        /// position Step would report.
        /// </summary>
        private void SayList()
        {
            if (_free.Count == 0) { host.Say("Свободных костей нет."); return; }
            List<string> items = [];
            for (int i = 0; i < _free.Count; i++)
                items.Add($"{Num(i + 1)}: {Tile(_free[i].R, _free[i].C)}");
            host.Say($"Свободных костей {Num(_free.Count)}. {string.Join(". ", items)}.");
        }

        /// <summary>
        /// Reads every cell of every row, including "пусто" for removed tiles, in contrast to
        /// SayList, which reads only free tiles.
        /// </summary>
        private void SayField()
        {
            List<string> rows = [];
            for (int r = 0; r < _rows; r++)
            {
                List<string> cells = [];
                for (int c = 0; c < _cols; c++)
                    cells.Add(_kind[r, c] < 0 ? "пусто" : At(r, c));
                rows.Add($"Ряд {Row(r)}: {string.Join(", ", cells)}");
            }
            host.Say($"Поле. {string.Join(". ", rows)}.");
        }

        private void SayMoves()
        {
            List<((int R, int C) A, (int R, int C) B, string Name)> pairs = Available();
            if (pairs.Count == 0)
            {
                host.Say("Свободных пар нет." + (_shuffles < _shufflesMax ? " Клавиша Эм перемешает кости." : ""));
                return;
            }
            List<string> items = [];
            // Reads at most 10 pairs; e.g. with 13 pairs it names 10 and says three more remain,
            // with the noun form from Cards.Plural.
            for (int i = 0; i < Math.Min(10, pairs.Count); i++)
            {
                var (a, b, name) = pairs[i];
                items.Add($"{name}: {Place(a.R, a.C)} и {Place(b.R, b.C)}");
            }
            string more = pairs.Count > 10 ? $" И ещё {Num(pairs.Count - 10)} {Cards.Plural(pairs.Count - 10, "пара", "пары", "пар")}." : "";
            host.Say($"Свободных пар {Num(pairs.Count)}. {string.Join(". ", items)}.{more}");
        }

        /// <summary>
        /// Names the same pair that AutoPlay would take, without removing it or moving the cursor.
        /// </summary>
        private void Hint()
        {
            if (_over) { host.Say("Пасьянс закончен."); return; }
            var pairs = Available();
            if (pairs.Count == 0)
            {
                host.Say("Подсказать нечего: свободных пар нет."
                       + (_shuffles < _shufflesMax ? " Клавиша Эм перемешает кости." : ""));
                return;
            }
            var (a, b, name) = pairs[0];
            host.Say($"Подсказка: {name} — {Place(a.R, a.C)} и {Place(b.R, b.C)}."
                   + (pairs.Count > 1 ? $" Всего пар {Num(pairs.Count)}, их перечислит Эф3." : ""));
        }

        /// <summary>
        /// Reports pairs as _removed / 2, and shuffles left as the limit minus the shuffles used in
        /// this deal.
        /// </summary>
        private void SayScore() =>
            host.Say($"Раздача {Num(_deals)}. Ходов сделано {Num(_moves)}, снято пар {Num(_removed / 2)}. "
                   + $"На поле {Names(Left())}, свободных {Num(_free.Count)}. "
                   + $"Перемешиваний осталось {Num(_shufflesMax - _shuffles)} из {Num(_shufflesMax)}. "
                   + $"Сложившихся пасьянсов {Num(_wins)}, не сложилось {Num(_losses)}.");

        /// <summary>
        /// Closes the deal: sets _over, updates the session tallies, reports, awards points and
        /// hands control to the host's continue dialog.
        /// </summary>
        private void Finish(bool won)
        {
            _over = true;
            _picked = null;
            if (won) _wins++; else _losses++;

            string result = won ? "Поле пустое: все кости сняты парами."
                                : "Пасьянс не сложился: свободных пар нет и перемешивать больше нечем.";
            string note = won ? "сложившийся маджонг" : "неудачный расклад";
            // A win gives pay 5 and experience 6; a loss gives no pay and 1 experience.
            int pay = won ? 5 : 0;
            int xp = won ? 6 : 1;

            host.Cue(won ? GameCue.Victory : GameCue.Lose);
            host.Say($"{result} Ходов сделано {Num(_moves)}, перемешиваний {Num(_shuffles)}. "
                   + $"Сложившихся пасьянсов {Num(_wins)}, не сложилось {Num(_losses)}. "
                   + "Открылось окно продолжения: Энтер — новая раздача, Эскейп — выйти в список игр.");
            host.Status(Status);
            host.Log(result);
            // The flags after the note are 1/0/0 for a win and 0/0/1 for a loss.
            host.AwardPoints(GameId, pay, xp, note, won ? 1 : 0, 0, won ? 0 : 1);

            // A yes answer calls NewDeal, which clears _over; a no answer exits the game.
            host.AskContinue("Разложить новый пасьянс?", again =>
            {
                if (again) NewDeal();
                else { host.Say("Выходим из маджонга."); host.Exit(); }
            });
        }

        public void Key(GameKey k)
        {
            // Any other key cancels a pending new-deal request. Only a second N in a row, Enter or
            // Space answers it, because AskNew sees _askNew still set only when nothing else
            // intervened.
            if (k.Code is not (KeyCode.Enter or KeyCode.Space) && !(k.Code == KeyCode.Char && k.Ch is 'n' or 'н')) _askNew = false;
            switch (k.Code)
            {
                // Holding Shift lets left and right wrap around the free list instead of stopping
                // at its ends.
                case KeyCode.Left: Step(-1, k.Shift); break;
                case KeyCode.Right: Step(1, k.Shift); break;
                case KeyCode.Up: Rise(-1); break;
                case KeyCode.Down: Rise(1); break;
                case KeyCode.Enter: Act(); break;
                case KeyCode.Space: Cancel(); break;
                case KeyCode.F2: SayField(); break;
                case KeyCode.F3: SayMoves(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F1:
                case KeyCode.Help: host.Say(Help); break;
                case KeyCode.Char:
                    switch (k.Ch)
                    {
                        case 's' or 'с': SayList(); break;
                        case 'a' or 'а': AutoPlay(); break;
                        case 'm' or 'м': DoShuffle(); break;
                        case 'n' or 'н': AskNew(); break;
                    }
                    break;
            }
        }

        /// <summary>
        /// The first N only arms the request and asks; the second N in a row starts the deal, since
        /// Key would have cleared the flag after any other key.
        /// </summary>
        private void AskNew()
        {
            if (_askNew) { NewDeal(); return; }
            _askNew = true;
            host.Cue(GameCue.Turn);
            host.Say("Начать новую раздачу? Энтер — да, Пробел — нет.");
        }

        /// <summary>
        /// Built fresh on each read; host.Status gets the text as it stands at that moment, so
        /// callers pass it after changing state.
        /// </summary>
        public string Status =>
            $"На поле {Left()} из {_rows * _cols}, свободных {_free.Count}. "
          + $"Перемешиваний {_shufflesMax - _shuffles}. Ходов {_moves}"
          + (_picked is (int pr, int pc) ? $", выбрана {At(pr, pc)} — {Place(pr, pc)}" : "") + ".";

        public string Help =>
            "Маджонг, пасьянс на пары. Свободна кость, у которой слева или справа пусто, и снимать можно "
            + "только свободные кости и только парой. Стрелка влево-вправо перебирает свободные кости, "
            + "стрелка вверх-вниз переходит к первому свободному месту соседнего ряда. Энтер берёт кость, "
            + "а вторая такая же снимает пару; Энтер на уже взятой кости снимает выбор, Пробел тоже снимает выбор. "
            + "Клавиша Эс читает список свободных костей, А снимает одну пару сама, Эм перемешивает оставшиеся "
            + "кости — три раза за партию, Н начинает новую раздачу. Эф2 — поле по рядам, Эф3 — какие есть "
            + "пары, Эф4 — счёт, Эф5 — подсказка, Эф1 — эта справка. Эскейп — выход с подтверждением.";

        /// <summary>
        /// The game is purely turn-based, so there is nothing to advance between frames.
        /// </summary>
        public void Tick(double dt) { }

        /// <summary>
        /// Draws the grid centred under a title, with the status line at the bottom; the colours
        /// are fixed ARGB constants.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF141A16u);
            s.Text(s.Width / 2.0, 10, "Маджонг", 0xFFE8F2E9u, 20, center: true, bold: true);

            // Tile width is capped at 62 and height is 1.3 times the width; e.g. Width 800 with 8
            // columns gives min(710/8, 62) = 62, height 81, and a left edge of (800-538)/2 = 131.
            // Math.Max(1, _cols) avoids division by zero if rendering runs before Start.
            double tile = Math.Min((s.Width - 90.0) / Math.Max(1, _cols), 62d);
            double w = Math.Round(tile * 1.3);
            double gap = 6.0;
            double stepX = tile + gap;
            double left = (s.Width - (tile * _cols + gap * (_cols - 1))) / 2.0;
            double top = 46.0;
            double stepY = w + gap;

            for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                {
                    double x = left + stepX * c;
                    double y = top + stepY * r;
                    int kind = _kind[r, c];
                    if (kind < 0)
                    {
                        s.Rect(x, y, tile, w, 0u, 0xFF22302Au, 1);
                        continue;
                    }
                    // Checks the range before indexing, so an empty or shrunken free list cannot
                    // throw here.
                    bool cur = _free.Count > 0 && _cursor < _free.Count && _free[_cursor].R == r && _free[_cursor].C == c;
                    bool picked = _picked is (int pr, int pc) && pr == r && pc == c;
                    // The pick's border takes precedence when the cursor sits on the picked tile;
                    // both use the thick width 3.
                    uint border = picked ? 0xFF6BD08Au : cur ? 0xFFFFE082u : 0xFF39493Fu;
                    s.Rect(x, y, tile, w, 0xFFF2EDE0u, border, picked || cur ? 3 : 1);
                    // Две строки: число/слово сверху и вид снизу.
                    s.Text(x + tile / 2.0, y + w * 0.30, Short(kind), 0xFF1F2A33u, Math.Max(10, w * 0.26), center: true, bold: true);
                    s.Text(x + tile / 2.0, y + w * 0.66, Suit(kind), 0xFF1F2A33u, Math.Max(9, w * 0.22), center: true);
                }

            s.Text(s.Width / 2.0, s.Height - 18, Status, 0xFFB9C9BBu, 13, center: true);
        }

        /// <summary>
        /// Suited kinds get a letter chosen by kind / 9 plus a value of 1..9; every wind and dragon
        /// shares one fixed label.
        /// </summary>
        private static string Short(int kind) => kind switch
        {
            < 27 => $"{"БКИ"[kind / 9]}{kind % 9 + 1}",
            _ => "ВД",
        };

        /// <summary>
        /// Uses the same ranges as BuildKinds: below 27 suited, 27..30 wind, 31 and above dragon.
        /// </summary>
        private static string Suit(int kind) => kind switch
        {
            < 27 => new[] { "бамбук", "круг", "иероглиф" }[kind / 9],
            < 31 => "ветер",
            _ => "дракон",
        };

        /// <summary>
        /// The session holds no unmanaged resources, so disposing it does nothing.
        /// </summary>
        public void Dispose() { }
    }
}
