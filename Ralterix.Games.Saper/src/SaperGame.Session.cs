/*
 * Runs one minesweeper session, for a single player or for two sharing a keyboard, and speaks
 * every event through the host while drawing the board on a visual surface. Start reads the size,
 * density and hot-seat settings, then NewField resets all per-deal state. Mines are laid only on
 * the first Open, around the cursor cell, so Tick's clock also starts then. Key routes arrows to
 * Move, Enter to Open and function keys to the spoken reports and Hint, while Open leads on to
 * Flood, Win or Lose. Every ending sets _over and asks the host whether to continue; a yes calls
 * NewField again.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Saper;

public sealed partial class SaperGame
{
    // ---------- сеанс ----------

    private sealed class Session : IGameSession
    {
        /// <summary>
        /// Host services for speech, sound cues, the status line, logging, scoring and the continue
        /// prompt; assigned once in the constructor.
        /// </summary>
        private IGameHost _host;

        private int _n;            // сторона поля
        private int _mines;        // сколько всего мин
        private bool[] _mine = [];      // где стоит мина
        /// <summary>
        /// PlaceMines fills this for every cell, mined ones included, but the player only ever
        /// hears it for opened cells.
        /// </summary>
        private int[] _near = [];       // сколько мин вокруг клетки (на пустой клетке)
        private bool[] _open = [];      // открыта ли клетка
        private bool[] _flag = [];      // поставлен ли флажок
        private int _cur;           // курсор: клетка, на которой стоит игрок
        /// <summary>
        /// NewField clears it each deal. In single play only index 0 grows, because _seat stays 0
        /// there.
        /// </summary>
        private int[] _hints;       // подсказок за партию: [0] первый игрок, [1] второй
        private int _deals;         // номер партии
        /// <summary>
        /// In hot-seat mode _wins and _losses are the first and second players' wins. In single
        /// play they count cleared fields and explosions.
        /// </summary>
        private int _wins;          // побед первого игрока
        private int _losses;        // побед второго игрока (подорвался первый)
        private int _draws;         // ничьих
        /// <summary>
        /// Only Tick advances this, and only between mine placement and the end of the deal.
        /// </summary>
        private double _time;       // секунд с начала отсчёта
        /// <summary>
        /// Stays false until the first Open. While it is false, Hint refuses to work and Tick
        /// counts no time.
        /// </summary>
        private bool _placed;       // расставлены ли уже мины
        private bool _over;         // партия кончена
        /// <summary>
        /// Set only on an explosion; Render uses it to paint the cursor cell as the blown mine.
        /// </summary>
        private bool _boom;         // игрок наступил на мину

        // ---- игра вдвоём за одним компьютером ----
        // Оба имеют равные права: курсор и флажки общие, поле тоже. Кто открыл
        // мину — тот проиграл, а если поле разминировано и никто не подорвался
        // — ничья.
        private bool _two;             // «вдвоём за одним компьютером»
        /// <summary>
        /// In hot-seat mode this flips after each successful open; NewField resets it to 0.
        /// </summary>
        private int _seat;              // чей ход: 0 — первый игрок, 1 — второй
        /// <summary>
        /// Start overwrites index 0 with the profile name, but only in hot-seat mode; in single
        /// play Name ignores this array.
        /// </summary>
        private readonly string[] _names; // имена/обращения; первый — из профиля

        /// <summary>Обращение к игроку: вдвоём — его имя, в одиночку — «Вы» или «Компьютер».</summary>
        private string Name(int seat) => _two ? _names[seat] : (seat == 0 ? "Вы" : "Компьютер");

        /// <summary>
        /// The field arrays stay empty here and are only sized when Start calls NewField, so
        /// Status, Key and Render rely on Start having run first.
        /// </summary>
        public Session(IGameHost host)
        {
            _host = host;
            _n = 6;
            _mine = [];
            _near = [];
            _open = [];
            _flag = [];
            _hints = new int[2];
            _names = ["Первый игрок", "Второй игрок"];
        }

        public void Start()
        {
            _two = _host.Setup.HotSeat;
            // The profile name goes to seat 0, so the profile owner moves first in every deal.
            if (_two) _names[0] = _host.PlayerName;
            int size = _host.Setup.Get("size", 0);
            // Option index 0, 1 or 2 gives a side of 6, 8 or 10; any other value falls back to 6.
            _n = size switch { 1 => 8, 2 => 10, _ => 6 };
            int density = _host.Setup.Get("mines", 1);
            int cells = _n * _n;
            // Roughly a ninth, a sixth or a quarter of the cells, each with a floor. For 6 by 6
            // (36 cells), density 1 gives Math.Max(4, 6) = 6 mines and density 0 gives Math.Max(3,
            // 4) = 4. For 10 by 10, density 2 gives 25.
            _mines = density switch
            {
                0 => Math.Max(3, cells / 9),
                2 => Math.Max(6, cells / 4),
                _ => Math.Max(4, cells / 6),
            };
            NewField();
        }

        // ---------- клетки ----------

        /// <summary>Всего клеток на поле.</summary>
        private int Count => _n * _n;

        /// <summary>Номер ряда клетки, считая с нуля сверху.</summary>
        private int Row(int i) => i / _n;

        /// <summary>Номер столбца клетки, считая с нуля слева.</summary>
        private int Col(int i) => i % _n;

        /// <summary>Начать новое поле с пустыми клетками, без открытых.</summary>
        private void NewField()
        {
            // All four arrays are reallocated at the current size, so a new field always matches
            // _n.
            _mine = new bool[Count];
            _near = new int[Count];
            _open = new bool[Count];
            _flag = new bool[Count];
            _cur = 0;
            // Hints are counted per deal, so both seats start each field at zero.
            Array.Clear(_hints);
            _seat = 0;
            _time = 0;
            _placed = false;
            _over = false;
            _boom = false;
            // The constructor leaves _deals at 0, so the first field is deal 1.
            _deals++;

            _host.Cue(GameCue.Welcome);
            // The announcement ends with the cursor cell's description, so the player hears that
            // the cursor starts at the top-left cell.
            _host.Say((_two
                      ? $"Сапёр на двоих. Поле {SizeText}, {Mines(_mines)}. "
                        + "Ходите по очереди: каждый открывает по одной клетке, после удачного открытия ход переходит другому. Кто откроет мину — проиграл. Флажки общие. "
                        + "Стрелки водят курсор, Энтер открывает клетку, клавиша Ф ставит флажок. Мины я расставлю после первого хода и рядом с первой клеткой их не будет. "
                        + _names[0] + ", ваш ход. "
                      : $"Сапёр. Поле {SizeText}, {Mines(_mines)}. "
                        + "Стрелки водят курсор, Энтер открывает клетку, клавиша Ф ставит флажок. Мины я расставлю после первого хода и рядом с первой клеткой их не будет. ")
                  + CellSpeech(),
                true);
            _host.Status(Status);
            _host.Log($"Новое поле в сапёре: {_n} на {_n}, мин {_mines}.");
        }

        /// <summary>Размер поля, как слышит игрок.</summary>
        private string SizeText => Num(_n) + " на " + Num(_n);

        // ---------- мины ----------

        /// <summary>
        /// Расставляет мины на поле. Безопасная клетка — та, на которой стоял
        /// курсор в момент первого хода, и все его соседи: первый ход никогда
        /// не может закончиться проигрышем.
        /// </summary>
        private void PlaceMines(int safe)
        {
            // The start cell and its up to eight neighbours are left out of the candidates. The
            // first opened cell therefore always has a count of zero and floods.
            var candidates = new List<int>();
            for (int i = 0; i < Count; i++)
                if (i != safe && !Neighbours(safe).Contains(i)) candidates.Add(i);
            // Fisher–Yates shuffle run from the end: each position swaps with a random one at or
            // before it, so the first entries form a uniform random choice.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int pick = Random.Shared.Next(i + 1);
                (candidates[i], candidates[pick]) = (candidates[pick], candidates[i]);
            }
            // Capped at the candidate count, so the loop never reads past the end of the list.
            int planted = Math.Min(_mines, candidates.Count);
            for (int k = 0; k < planted; k++) _mine[candidates[k]] = true;
            // Counts are taken only after every mine is down, and for every cell, mined cells
            // included.
            for (int i = 0; i < Count; i++)
                _near[i] = Neighbours(i).Count(j => _mine[j]);
            // Set last, so Open, Hint and Tick only ever see a finished field.
            _placed = true;
        }

        /// <summary>Соседи клетки — все клетки в ряду ниже, выше и с боков.</summary>
        private IEnumerable<int> Neighbours(int i)
        {
            // Offsets run from -1 to 1 in both directions and skip the cell itself. A corner
            // yields 3 cells, an edge cell 5 and an interior cell 8, in row-major order starting
            // top-left.
            int r = Row(i), c = Col(i);
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0) continue;
                    int rr = r + dr, cc = c + dc;
                    // Anything off the board is dropped.
                    if (rr >= 0 && rr < _n && cc >= 0 && cc < _n)
                        yield return rr * _n + cc;
                }
        }

        /// <summary>Соседи клетки в виде списка.</summary>
        private List<int> NeighbourList(int i) => Neighbours(i).ToList();

        /// <summary>Сколько флажков поставлено на поле.</summary>
        private int Flags => _flag.Count(f => f);

        /// <summary>Сколько клеток уже открыто.</summary>
        private int Opened => _open.Count(o => o);

        /// <summary>Сколько клеток на поле без мин: чтобы выиграть, нужно их открыть.</summary>
        private int SafeCells => Count - _mines;

        /// <summary>Партия выиграна, когда открыты все клетки, кроме заминированных.</summary>
        private bool Won
        {
            get
            {
                // Counts open safe cells and compares the total with Count - _mines. On 6 by 6
                // with 6 mines, the 30th safe cell opened wins.
                int safe = 0;
                for (int i = 0; i < Count; i++)
                    if (_open[i] && !_mine[i]) safe++;
                return safe == SafeCells;
            }
        }

        /// <summary>Сдвигает курсор на одну клетку, если это не выводит за поле.</summary>
        private void Move(int dr, int dc)
        {
            int r = Row(_cur) + dr, c = Col(_cur) + dc;
            // There is no wrapping: stepping off an edge only plays the denied cue, and the cursor
            // stays put.
            if (r < 0 || r >= _n || c < 0 || c >= _n) { _host.Cue(GameCue.Denied); return; }
            _cur = r * _n + c;
            _host.Cue(GameCue.Move);
            _host.Say(CellSpeech(), true);
            _host.Status(Status);
        }

        /// <summary>Одна фраза про клетку под курсором: номер, ряд, столбец, что на ней.</summary>
        private string CellSpeech()
        {
            // Place returns a lower-case ordinal, so its first letter is upper-cased to begin the
            // sentence. Rows and columns run 0 to 9 at most, and all of them have ordinals.
            string at = $"{char.ToUpperInvariant(Place(Row(_cur))[0])}{Place(Row(_cur))[1..]} ряд, {Place(Col(_cur))} столбец: ";
            if (_open[_cur])
                return at + (_near[_cur] == 0 ? "пусто, мин рядом нет." : $"{Mines(_near[_cur])} рядом.");
            if (_flag[_cur]) return at + "флажок.";
            return at + "закрыто.";
        }

        /// <summary>Открывает клетку под курсором; пустые клетки раскрываются целой областью.</summary>
        private void Open()
        {
            if (_over) { _host.Say("Партия кончена. Энтер — новое поле, Эскейп — выход.", true); return; }
            // A flagged cell cannot be opened until the flag is removed.
            if (_flag[_cur])
            {
                _host.Cue(GameCue.Denied);
                _host.Say("Здесь флажок. Снимите его клавишей Ф, если хотите открыть клетку.", true);
                return;
            }
            if (_open[_cur])
            {
                _host.Say("Клетка уже открыта. " + CellSpeech(), true);
                return;
            }
            // Mines are placed before the mine check, with the cursor as the safe cell, so the
            // very first open can never explode.
            if (!_placed) PlaceMines(_cur);

            // Lose itself hands a hot-seat explosion over to Boom.
            if (_mine[_cur]) { Lose(); return; }

            int opened = Flood(_cur);
            // The win check comes before the turn change, so a winning open ends the deal without
            // passing the move.
            if (Won) { Win(); return; }

            _host.Cue(GameCue.Found);
            string where = $"{char.ToUpperInvariant(Place(Row(_cur))[0])}{Place(Row(_cur))[1..]} ряд, {Place(Col(_cur))} столбец";
            // A zero cell means Flood opened a whole area. A numbered cell opened only itself, so
            // opened is 1.
            string what = _near[_cur] == 0
                ? $"Пусто, мин рядом нет — открылась целая область, {opened} клеток."
                : "Открыл: " + Mines(_near[_cur]) + " рядом.";
            _host.Say($"{where}. {what} "
                  + $"Открыто {Opened} клеток из {SafeCells}, флажков {Flags}.", true);
            if (_two)
            {
                // The turn passes only after a safe open that does not win. Refused keys, flags
                // and hints leave the same player to move.
                _seat = 1 - _seat;
                _host.Say(Name(_seat) + ", ваш ход.", true);
            }
            _host.Status(Status);
        }

        /// <summary>
        /// Открывает клетку; если вокруг неё мин нет, ещё и всех её соседей,
        /// потому что среди них мин нет. Возвращает
        /// сколько клеток открылось.
        /// </summary>
        private int Flood(int start)
        {
            // Breadth-first flood. A cell may be queued more than once; the open check on dequeue
            // makes the repeats harmless.
            var queue = new Queue<int>();
            queue.Enqueue(start);
            int opened = 0;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                // The flood never opens a mine.
                if (_open[i] || _mine[i]) continue;
                _open[i] = true;
                // Opening clears any flag on the cell, so flags that fall inside an opened area
                // vanish.
                _flag[i] = false;
                opened++;
                // Only zero cells spread. A numbered cell opens as a border and stops the flood:
                // if the start is a zero surrounded by 1s, those 1s open but their own neighbours
                // do not.
                if (_near[i] != 0) continue;
                foreach (int n in NeighbourList(i))
                    if (!_open[n] && !_mine[n]) queue.Enqueue(n);
            }
            return opened;
        }

        /// <summary>Ставит или снимает флажок на клетку под курсором.</summary>
        private void ToggleFlag()
        {
            if (_over) { _host.Say("Партия кончена. Энтер — новое поле, Эскейп — выход.", true); return; }
            if (_open[_cur])
            {
                _host.Cue(GameCue.Denied);
                _host.Say("Клетка уже открыта — флажок ставить не на что.", true);
                return;
            }
            // The number of flags is not capped at the mine count; the check below only warns when
            // flags outnumber mines.
            _flag[_cur] = !_flag[_cur];
            // Placing a flag plays the pick cue, and removing one plays the move cue.
            _host.Cue(_flag[_cur] ? GameCue.Pick : GameCue.Move);
            string how = $"{char.ToUpperInvariant(Place(Row(_cur))[0])}{Place(Row(_cur))[1..]} ряд, {Place(Col(_cur))} столбец: "
                         + (_flag[_cur] ? "флажок поставлен" : "флажок снят")
                         + $". Флажков {Flags} из {_mines}.";
            if (Flags > _mines) how += " Флажков больше, чем мин, — где-то помечено лишнее.";
            _host.Say(how, true);
            _host.Status(Status);
        }

        // ---------- справочные клавиши ----------

        /// <summary>Читает ряд, на котором стоит курсор: что открыто, где флажки, что закрыто.</summary>
        private void SayRow()
        {
            int r = Row(_cur);
            var cells = new List<string>();
            for (int c = 0; c < _n; c++)
            {
                int i = r * _n + c;
                string here = i == _cur ? " (курсор)" : "";
                string what;
                // Open zero cells read as "пусто" and numbered cells as their count in words; the
                // cursor's cell is tagged.
                if (_open[i]) what = _near[i] == 0 ? "пусто" : Num(_near[i]);
                else if (_flag[i]) what = "флажок";
                else what = "закрыто";
                cells.Add(what + here);
            }
            _host.Say($"{char.ToUpperInvariant(Place(r)[0])}{Place(r)[1..]} ряд, {Num(_n)} {Cards.Plural(_n, "клетка", "клетки", "клеток")}: "
                  + $"{string.Join(", ", cells)}.", true);
        }

        /// <summary>
        /// Всё, что уже известно по числам на открытых клетках. Никаких догадок:
        /// только то, что следует прямо из показаний.
        /// </summary>
        private void SayKnown()
        {
            var informed = new List<int>();
            // Only open cells with a count above zero carry information.
            for (int i = 0; i < Count; i++)
                if (_open[i] && _near[i] > 0) informed.Add(i);

            string facts = $"Открыто {Opened} клеток из {SafeCells}, флажков {Flags}, "
                           + $"мин всего {_mines}. Время {ClockText}.";
            if (informed.Count == 0)
            {
                _host.Say(facts + " Клеток с числами пока нет — откройте первую.", true);
                return;
            }
            var list = new List<string>();
            // At most eight cells are read, in row-major order. With 11 such cells, the remaining
            // three are summed up as "и ещё 3".
            for (int k = 0; k < Math.Min(8, informed.Count); k++)
            {
                int i = informed[k];
                list.Add($"{Place(Row(i))} ряд, {Place(Col(i))} столбец — {_near[i]}");
            }
            string more = informed.Count > 8 ? $", и ещё {informed.Count - 8}" : "";
            _host.Say(facts + " Клетки с числами: " + string.Join(", ", list) + more + ".", true);
        }

        /// <summary>Счёт партии и всех партий.</summary>
        private void SayScore()
        {
            // Here _wins and _losses are read as the two players' wins.
            if (_two)
            {
                _host.Say($"Партия {_deals}. Поле {SizeText}, {Mines(_mines)}. Ход: {_names[_seat]}. "
                      + $"Открыто {Opened} клеток, флажков {Flags}, подсказок у первого игрока {_hints[0]}, у второго {_hints[1]}, время {ClockText}. "
                      + $"Побед у первого игрока {_wins}, у второго {_losses}, ничьих {_draws}.", true);
                return;
            }
            _host.Say($"Партия {_deals}. Поле {SizeText}, {Mines(_mines)}. "
                  + $"Открыто {Opened} клеток, флажков {Flags}, подсказок {_hints[0]}, "
                  + $"время {ClockText}. Разминировано полей {_wins}, подорвался {_losses}.",
                  true);
        }

        private string ClockText
        {
            get
            {
                // Rounded to whole seconds, then split into minutes and seconds: 125.4 becomes
                // 125, spoken as "2 мин 5 с". Under a minute, only seconds are said.
                int seconds = (int)Math.Round(_time);
                int mins = seconds / 60;
                seconds %= 60;
                return mins > 0 ? $"{mins} мин {seconds} с" : $"{seconds} с";
            }
        }

        /// <summary>
        /// Подсказывает клетку, о которой что-то известно. Сначала безопасная, та,
        /// где по числам видно, что рядом мин не осталось; если таких нет, то
        /// клетка, на которой по числам видно прямо, где мина: показывает
        /// её словами, чтобы игрок сам поставил флажок. Подсказка снижает
        /// итоговые очки, но делает игру доступной с первых партий.
        /// </summary>
        private void Hint()
        {
            if (_over) { _host.Say("Партия кончена. Энтер — новое поле, Эскейп — выход.", true); return; }
            // Counts on the field exist only once mines are placed.
            if (!_placed)
            {
                _host.Say("Поле ещё не начато: откройте любую клетку — мины расставлю после этого, "
                      + "и рядом с первой клеткой их не будет.", true);
                return;
            }
            int safeCell = -1, mineCell = -1;
            // Scans cells in index order and stops as soon as it has found both a safe cell and a
            // mine cell.
            for (int i = 0; i < Count && (safeCell < 0 || mineCell < 0); i++)
            {
                if (!_open[i] || _near[i] == 0) continue;
                var around = NeighbourList(i).Where(n => !_open[n]).ToList();
                int marked = around.Count(n => _flag[n]);
                // Flags around the cell are taken to be mines, and left is the number of mines
                // still unaccounted for.
                int left = _near[i] - marked;
                var free = around.Where(n => !_flag[n]).ToList();
                // For example, a 1 with one flagged neighbour and two closed unflagged ones gives
                // left 0, so the first of those two is reported as safe.
                if (left == 0 && free.Count > 0 && safeCell < 0) safeCell = free[0];
                // For example, a 2 with no flags and exactly two closed unflagged neighbours gives
                // left 2 = free.Count, so both are mines and the first one is reported.
                if (left == free.Count && free.Count > 0 && mineCell < 0) mineCell = free[0];
            }
            // A safe cell is reported in preference to a mine.
            if (safeCell >= 0)
            {
                // The hint is charged to the player on move; Win and Boom subtract it from the
                // payout.
                _hints[_seat]++;
                _host.Cue(GameCue.Left);
                _host.Say($"Подсказка: {Place(Row(safeCell))} ряд, {Place(Col(safeCell))} столбец — мины там нет, "
                      + $"это следует из чисел. Подсказок за партию {_hints[_seat]}, каждая оставляет меньше очков.", true);
                _host.Status(Status);
                return;
            }
            if (mineCell >= 0)
            {
                _hints[_seat]++;
                _host.Cue(GameCue.Left);
                _host.Say($"Подсказка: {Place(Row(mineCell))} ряд, {Place(Col(mineCell))} столбец — там мина, "
                      + $"ставьте флажок. Подсказок за партию {_hints[_seat]}.", true);
                _host.Status(Status);
                return;
            }
            _host.Cue(GameCue.Denied);
            _host.Say($"Из чисел ничего не следует: сейчас любой ход — угадывание. Открыто {Opened} клеток, флажков {Flags}. "
                  + "Попробуйте открыть клетку подальше от уже открытых или перечитайте числа по Эф3.", true);
        }

        // ---------- конец партии ----------

        /// <summary>Наступили на мину: клетка открывается, партия проиграна.</summary>
        private void Lose()
        {
            // Hot-seat explosions are settled in Boom instead.
            if (_two) { Boom(); return; }
            _over = true;
            _boom = true;
            _losses++;
            // With the mined cell opened and _boom set, Render draws this cell as the blown mine.
            _open[_cur] = true;
            _host.Cue(GameCue.Captured);
            string where = $"{char.ToUpperInvariant(Place(Row(_cur))[0])}{Place(Row(_cur))[1..]} ряд, {Place(Col(_cur))} столбец";
            _host.Say($"Мина! {where} был заминирован. Партия проиграна за {ClockText}. "
                  + $"Разминировано полей {_wins}, подорвался {_losses}. "
                  + "Открылось окно продолжения: Энтер — новое поле, Эскейп — выйти в список игр.", true);
            _host.Status(Status);
            _host.Log($"Сапёр: подорвался на {PlaceIn(Row(_cur))} ряду, {PlaceIn(Col(_cur))} столбце.");
            _host.AwardPoints(GameId, 0, 1, "подорвался на мине", 0, 0, 1);
            // Score totals survive NewField, which resets only the per-deal state; a no exits the
            // game.
            _host.AskContinue("Новое поле?", again =>
            {
                if (again) NewField();
                else { _host.Say("Выходим из сапёра.", true); _host.Exit(); }
            });
        }

        /// <summary>
        /// Игра вдвоём: тот, чей ход, открыл мину и проиграл, партию
        /// выигрывает другой игрок.
        /// </summary>
        private void Boom()
        {
            _over = true;
            _boom = true;
            _open[_cur] = true;
            // The player on move exploded, so the other seat wins: a win for seat 0 goes to _wins
            // and a win for seat 1 to _losses.
            int winner = 1 - _seat;
            if (winner == 0) _wins++; else _losses++;
            // The base payout is 4, 5 or 6 by field side, minus the winner's hints, and never
            // below 1. On 8 by 8 with 2 hints, the winner gets 3.
            int chips = (_n == 6 ? 4 : _n == 8 ? 5 : 6) - _hints[winner];
            if (chips < 1) chips = 1;
            _host.Cue(winner == 0 ? GameCue.Victory : GameCue.Captured);
            string where = $"{char.ToUpperInvariant(Place(Row(_cur))[0])}{Place(Row(_cur))[1..]} ряд, {Place(Col(_cur))} столбец";
            _host.Say($"Мина! {where} был заминирован. {_names[_seat]} подрывается, "
                  + $"партию выигрывает {_names[winner]}. Время {ClockText}, подсказок у первого игрока {_hints[0]}, у второго {_hints[1]}. Побед у первого игрока {_wins}, "
                  + $"у второго {_losses}, ничьих {_draws}. "
                  + "Открылось окно продолжения: Энтер — новое поле, Эскейп — выйти в список игр.", true);
            _host.Status(Status);
            _host.Log($"Сапёр на двоих: {_names[_seat]} подорвался, выиграл {_names[winner]}.");
            // The first player is credited with chips only when seat 0 wins.
            _host.AwardPoints(GameId,
                winner == 0 ? chips : 0,
                winner == 0 ? chips + 2 : 1,
                winner == 0 ? "выигранная партия в сапёра вдвоём" : "проигранная партия в сапёра вдвоём", winner == 0 ? 1 : 0, 0, winner == 0 ? 0 : 1);
            _host.AskContinue("Новое поле?", again =>
            {
                if (again) NewField();
                else { _host.Say("Выходим из сапёра.", true); _host.Exit(); }
            });
        }

        /// <summary>
        /// Оба открыли все клетки без мин и ни один не подорвался: партия
        /// считается ничьей.
        /// </summary>
        private void Draw()
        {
            // Reached only from Win in hot-seat mode. _boom stays false, so no cell is drawn as a
            // mine.
            _over = true;
            _draws++;
            _host.Cue(GameCue.Victory);
            _host.Say($"Поле разминировано! Открыто {Opened} клеток из {SafeCells}, мин было {_mines}, "
                  + $"время {ClockText}. Никто не подорвался — ничья. Подсказок у первого игрока {_hints[0]}, у второго {_hints[1]}. Побед у первого игрока {_wins}, "
                  + $"у второго {_losses}, ничьих {_draws}. "
                  + "Открылось окно продолжения: Энтер — новое поле, Эскейп — выйти в список игр.", true);
            _host.Status(Status);
            _host.Log("Сапёр на двоих: поле разминировано, ничья.");
            _host.AwardPoints(GameId, 2, 2, "разминированное поле вдвоём", 0, 1, 0);
            _host.AskContinue("Новое поле?", again =>
            {
                if (again) NewField();
                else { _host.Say("Выходим из сапёра.", true); _host.Exit(); }
            });
        }

        /// <summary>Все клетки открыты, кроме заминированных: поле разминировано.</summary>
        private void Win()
        {
            if (_two) { Draw(); return; }
            _over = true;
            _wins++;
            // On 10 by 10 with no hints this gives 6 chips and 8 points. With more hints than the
            // base, it still leaves 1 chip and 3 points.
            int chips = (_n == 6 ? 4 : _n == 8 ? 5 : 6) - _hints[0];
            if (chips < 1) chips = 1;
            int points = chips + 2;
            _host.Cue(GameCue.Victory);
            _host.Say($"Поле разминировано! Открыто {Opened} клеток из {SafeCells}, "
                  + $"мин было {_mines}, время {ClockText}, подсказок {_hints[0]}, очков {chips}. "
                  + $"Разминировано полей {_wins}. "
                  + "Открылось окно продолжения: Энтер — новое поле, Эскейп — выйти в список игр.", true);
            _host.Status(Status);
            _host.Log($"Сапёр {_n} на {_n} разминирован за {_time:0} с.");
            _host.AwardPoints(GameId, chips, points, "разминированное поле", 1, 0, 0);
            _host.AskContinue("Новое поле?", again =>
            {
                if (again) NewField();
                else { _host.Say("Выходим из сапёра.", true); _host.Exit(); }
            });
        }

        // ---------- ввод и отрисовка ----------

        public void Key(GameKey k)
        {
            // The function keys only read out information and never change the board; F5 does add
            // a hint to the count.
            switch (k.Code)
            {
                case KeyCode.Up: Move(-1, 0); break;
                case KeyCode.Down: Move(1, 0); break;
                case KeyCode.Left: Move(0, -1); break;
                case KeyCode.Right: Move(0, 1); break;
                case KeyCode.Enter: Open(); break;
                case KeyCode.F2: SayRow(); break;
                case KeyCode.F3: SayKnown(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F1:
                case KeyCode.Help:
                    _host.Say(Help, true);
                    break;
                default:
                    // The F key toggles a flag in either case, on a Latin or Cyrillic layout. All other characters are ignored.
                    if (k.Code == KeyCode.Char && char.ToLowerInvariant(k.Ch) is 'f' or 'ф') ToggleFlag();
                    break;
            }
        }

        public string Status
        {
            get
            {
                // Describes the cursor cell the way the board shows it. The hint count is that of
                // the player on move, which is always seat 0 in single play.
                string cell = _open[_cur] ? (_near[_cur] == 0 ? "пусто" : Num(_near[_cur])) : _flag[_cur] ? "флажок" : "закрыто";
                return (_two ? "Игра на двоих, ход: " + _names[_seat] + ". " : "")
                       + $"Поле {_n} на {_n}, мин {_mines}. Курсор: {Place(Row(_cur))} ряд, "
                       + $"{Place(Col(_cur))} столбец — {cell}. "
                       + $"Открыто {Opened} из {SafeCells}, флажков {Flags}, "
                       + $"подсказок {_hints[_seat]}, время {ClockText}.";
            }
        }

        /// <summary>
        /// In hot-seat mode the text adds the turn rules, and the flag note says flags are shared.
        /// </summary>
        public string Help => "Сапёр. "
            + (_two
                ? "Играете вдвоём за одним компьютером: каждый открывает по одной клетке, после удачного открытия ход переходит другому. "
                  + "Кто откроет мину — проиграл, а если поле разминировано и никто не подорвался — ничья. Говорю, чей сейчас ход. "
                : "")
            + "Открывайте клетки и не открывайте мины. Число на открытой клетке говорит, "
              + "сколько мин стоит вокруг неё — в восьми соседних клетках, по диагонали тоже. "
              + "Клетка без мин рядом открывается целой областью. "
              + "Стрелки водят курсор по клеткам, Энтер открывает клетку под курсором, клавиша Ф ставит или "
              + "снимает флажок " + (_two ? "(пометка общая, её видят оба). " : "(это пометка для себя). ")
              + "Эф2 читает ряд, в котором стоит курсор, Эф3 собирает в кучу всё, что уже известно: сколько "
              + "открыто, сколько флажков и какие числа стоят на открытых клетках. Эф4 — счёт партии, "
              + "Эф5 — подсказка: клетка, которая следует из чисел (подсказки уменьшают очки), Эф1 — эта "
              + "справка. Эскейп — выход с подтверждением. Победа — когда открыты все клетки, кроме заминированных.";

        public void Tick(double dt)
        {
            // Time runs only from the first open until the end of the deal.
            if (!_over && _placed) _time += dt;
        }

        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF131A1F);
            s.Text(s.Width / 2, 10, _two ? $"Сапёр {_n} на {_n} — на двоих" : $"Сапёр {_n} на {_n}", 0xFFE8F0F4, 22, true, true);
            if (_two)
                s.Text(s.Width / 2, 34, "Ход: " + _names[_seat],
                    _seat == 0 ? 0xFFFFD54F : 0xFF7FD79B, 14, true);

            // Поле — квадратом по центру, в клетках одной стороны, как на плане.
            double pad = 30;
            // The board is the largest square that fits inside 30-pixel side margins and leaves
            // 100 pixels of height for the title and status line. It is split into _n equal cells
            // drawn 52 pixels from the top.
            double size = Math.Min(s.Width - pad * 2, s.Height - 100);
            double cell = size / _n;
            double left = (s.Width - size) / 2;
            double top = 52;
            for (int r = 0; r < _n; r++)
            for (int c = 0; c < _n; c++)
            {
                int k = r * _n + c;
                double x = left + c * cell, y = top + r * cell;
                bool at = k == _cur;
                // The cursor outline is yellow; in hot-seat mode it takes the colour of the player
                // on move, matching the turn label.
                uint border = _two ? (_seat == 0 ? 0xFFFFD54F : 0xFF7FD79B) : 0xFFFFD54F;
                uint fill = 0xFF3A4652, mark = 0xFFCBD6DE;
                string glyph = "";
                if (_open[k])
                {
                    if (_near[k] == 0)
                    {
                        fill = 0xFF20262B;
                    }
                    else
                    {
                        fill = 0xFFE9E2D0;
                        mark = 0xFF20262B;
                        glyph = _near[k].ToString();
                    }
                    // On the exploded cell, a red "*" replaces the count display.
                    if (_boom && k == _cur) { fill = 0xFFB23A3A; mark = 0xFFF6E7E7; glyph = "*"; }
                }
                else if (_flag[k])
                {
                    fill = 0xFF6B3A3A;
                    mark = 0xFFF6E7E7;
                    glyph = "Ф";
                }
                // Cells are inset by 2 pixels. The cursor gets a 3-pixel outline in the border
                // colour, and the other cells a 1-pixel dark one.
                s.Rect(x + 2, y + 2, cell - 4, cell - 4, fill, at ? border : 0xFF20262B, at ? 3 : 1);
                if (glyph.Length > 0)
                    s.Text(x + cell / 2, y + cell * 0.28, glyph, mark, cell * 0.42, true, true);
            }
            s.Text(s.Width / 2, s.Height - 18, Status, 0xFFB9C9BB, 13, true);
        }

        public void Dispose() { }
    }
}
