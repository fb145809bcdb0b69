/*
 * Runs a single-player game of Klondike patience. The outer module publishes its description, two
 * table options and key actions, and creates sessions that hold all play state. A session deals
 * seven columns from a shuffled deck and keeps each column as a card list with a parallel list of
 * face-up flags. It then moves cards between stock, waste, columns and four suit homes. Key
 * presses move a cursor across three zones: a first Enter selects a card or run into shared
 * selection fields, and a second Enter on a column or home places it. Most moves end in a check
 * that can declare a win or loss, award points and ask the host whether to deal again, while
 * Render draws the same state the speech describes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralterix.Games.Solitaire;

using Ralterix.Shared;

/// <summary>
/// Module entry point: static description data plus a factory for sessions; it holds no play state
/// itself.
/// </summary>
public sealed class SolitaireGame : IGameModule
{
    /// <summary>
    /// GameId is also passed to AwardPoints when a deal ends, so the module id and the points key
    /// are the same string.
    /// </summary>
    public const string GameId = "solitaire";

    public string Id => GameId;

    /// <summary>
    /// Info.Id is a separate literal with the same value as GameId, so changing one without the
    /// other would make them differ; the 28 and 24 card counts in the rules match what NewDeal lays
    /// out.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = "solitaire",
        Title = "Косынка",
        Author = "Игротека",
        Summary = "Пасьянс на пятьдесят две карты: разложить всё по четырём домам от туза до короля.",
        MinPlayers = 1,
        MaxPlayers = 1,
        Genres = ["карточные", "пасьянс", "логика"],
        MinLevel = 1,
        HasBot = false,
        HotSeatAllowed = false,
        Online = false,
        Version = "0.1",
        Rules =
            "Косынка — пасьянс на пятьдесят две карты. Семь столбцов, колода, сброс и четыре дома, по дому на каждую масть. "
            + "Цель — собрать все карты в домах по мастям от туза до короля. "
            + "В начале партии в столбцы раскладывается двадцать восемь карт: в первый одна, во второй две, и так до седьмого столбца. "
            + "Верхняя карта столбца открыта, остальные лежат закрытыми. Остальные двадцать четыре карты лежат в колоде. "
            + "В столбцах карты кладутся по убыванию и через масть: на чёрную шестёрку идёт красная пятёрка, на красную — чёрная. "
            + "Короля кладут только на пустой столбец. "
            + "В дома карты уходят строго по порядку: сначала туз, за ним двойка, тройка и так до короля, и только самая верхняя карта столбца или сброса. "
            + "Из колоды карты сдаются в сброс по одной или по три — это настройка партии. "
            + "Когда колода кончилась, сброс переворачивают и сдают заново; сколько раз — тоже настройка. "
            + "Пасьянс сложился, когда все четыре дома собраны от туза до короля. "
            + "Если пересдач больше нет и ни одна карта никуда не идёт, расклад не сложился.",
        RulesForSighted =
            "КОСЫНКА\n\n" +
            "Что это\n" +
            "Классический пасьянс на пятьдесят две карты. Играет один человек, соперника нет: нужно разложить всю колоду по четырём домам.\n\n" +
            "Стол\n" +
            "Сверху слева колода и сброс, справа четыре дома — пики, черви, бубны, трефы. Внизу семь столбцов. В начале партии в столбцы ложится двадцать восемь карт: в первый столбец одна, во второй две и так до седьмого; верхняя карта каждого столбца открыта, остальные закрыты. Оставшиеся двадцать четыре карты лежат в колоде.\n\n" +
            "Как класть карты\n" +
            "В столбцах — по убыванию и через масть: на чёрную шестёрку идёт красная пятёрка, на красную — чёрная. На пустой столбец кладут только короля. Со столбца снимают и верхнюю карту, и весь ряд на ней — ряд переносится целиком, если в нём карты идут по убыванию и через масть.\n\n" +
            "Дома\n" +
            "В дом карты уходят по мастям и по порядку: туз, двойка, тройка и так до короля. Из столбца или сброса уходит только самая верхняя карта.\n\n" +
            "Колода\n" +
            "Карты сдаются из колоды в сброс по одной или по три — настройка партии. Когда колода кончилась, сброс переворачивают и сдают заново: без ограничений, три раза или один раз — тоже настройка.\n\n" +
            "Конец\n" +
            "Пасьянс сложился, когда все четыре дома собраны от туза до короля. Если пересдач больше нет и ни одна карта никуда не идёт, расклад не сложился.\n\n" +
            "Управление\n" +
            "Клавиша Эс — столбцы, Ка — колода и сброс, Дэ — дома, Тэб перелистывает области по кругу. Внутри области стрелка влево-вправо выбирает столбец, масть или колоду, а стрелка вверх-вниз в столбцах ходит по открытым картам. Энтер берёт карту и кладёт её — карта уходит вместе со всем, что на ней лежит. Пробел снимает выбор. Клавиша А — автоход: убрать в дома всё, что убирается, а если убирать нечего — сдать карту. Эф2 — весь стол, Эф3 — что можно сделать, Эф4 — счёт, Эф5 — подсказка, Эф1 — справка."
    };

    /// <summary>
    /// Start reads these by key and by value index: for draw, index 1 means three cards and any
    /// other index one card; for redeal, 0 is unlimited, 2 is one redeal and anything else three,
    /// so reordering a Values list changes that mapping.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            Key = "draw",
            Title = "Сдача из колоды",
            Values = ["по одной карте", "по три карты"],
            Default = 0,
            Note = "По одной карте расклад сходится чаще, по три — труднее: из трёх сданных карт играть можно только верхней."
        },
        new GameOption
        {
            Key = "redeal",
            Title = "Пересдача колоды",
            Values = ["без ограничений", "три раза", "один раз"],
            Default = 1,
            Note = "Сколько раз можно перевернуть пустую колоду заново из сброса. Без ограничений расклад всегда можно досмотреть до конца."
        }
    ];

    /// <summary>
    /// The letters and special keys listed here are the ones Key handles directly; Key also accepts
    /// the Cyrillic letters that sound the same, so both keyboard layouts work.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Letter("cols", "Столбцы", 's', "Рабочая область — семь столбцов расклада."),
        GameAction.Letter("deck", "Колода и сброс", 'k', ""),
        GameAction.Letter("homes", "Дома", 'd', "Четыре дома, куда собираются масти."),
        GameAction.Letter("auto", "Автоход", 'a', "Сам раскладывает всё, что можно разложить, и говорит, что получилось."),
        GameAction.Special("zones", "Области по кругу", KeyCode.Tab, ""),
        GameAction.Special("table", "Весь стол", KeyCode.F2, ""),
        GameAction.Special("moves", "Что можно сделать", KeyCode.F3, ""),
        GameAction.Special("score", "Счёт", KeyCode.F4, ""),
        GameAction.Special("hint", "Подсказка", KeyCode.F5, "")
    ];

    /// <summary>
    /// Each call builds a separate Session bound to the given host, with its own table, counters
    /// and win tally.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Holds one player's table, cursor and selection, and reports every change back through the
    /// host as speech, sound cues and status text.
    /// </summary>
    private sealed class Session : IGameSession
    {
        private readonly IGameHost _host;
        /// <summary>
        /// Column indices run 0 to Cols - 1, and FromWaste is the first value past that range, so a
        /// single int can name either a column or the waste.
        /// </summary>
        private const int Cols = 7;
        private const int FromWaste = 7; // идентификатор источника «верхняя карта сброса»

        private readonly List<PlayingCard>[] _col;  // столбцы, внизу — первая положенная карта
        /// <summary>
        /// Kept index-aligned with _col: every add, remove and clear on a column is mirrored here,
        /// and face-up flags always sit at the top of the list, which OpenCount and CardAt rely on.
        /// </summary>
        private readonly List<bool>[] _open;        // открыта ли карта столбца
        private readonly List<PlayingCard> _stock;  // колода, в конце списка — следующая к сдаче
        private readonly List<PlayingCard> _waste;  // сброс, внизу — самый давний, верх — последний сданный
        /// <summary>
        /// Indexed by suit number, the same value PlayingCard.Suit carries, so _home[card.Suit] is
        /// that card's home.
        /// </summary>
        private readonly List<PlayingCard>[] _home; // дома, внизу — туз

        /// <summary>
        /// Overwritten from the host in Start; the initial value only keeps the field non-null
        /// before then.
        /// </summary>
        private GameSetup _setup = new();
        private int _draw = 1;                      // сколько карт сдаётся разом
        private int _redealMax = 3;                 // сколько раз можно перевернуть колоду

        /// <summary>
        /// Waste-to-stock turns made in the current deal, compared against _redealMax and reset by
        /// NewDeal.
        /// </summary>
        private int _redeals;
        /// <summary>
        /// Counts placements, home moves and deals from the stock, but not redeals; reset each
        /// deal.
        /// </summary>
        private int _moves;
        /// <summary>
        /// Incremented by NewDeal, so the first deal of a session is numbered 1 in SayScore.
        /// </summary>
        private int _deals;
        /// <summary>
        /// _wins and _losses last for the whole session and change only in Finish.
        /// </summary>
        private int _wins;
        private int _losses;
        /// <summary>
        /// Blocks Act, AutoPlay and Hint once a deal has ended; NewDeal clears it when the player
        /// accepts a new deal.
        /// </summary>
        private bool _over;

        private int _zone;                          // 0 — столбцы, 1 — колода и сброс, 2 — дома
        private int _colIx;                         // столбец в курсоре
        private int _depth;                         // 0 — верхняя открытая карта, дальше — к закрытым
        private int _pile;                          // 0 — колода, 1 — сброс
        private int _suitIx;                        // дом в курсоре

        private int _selFrom = -1;                  // откуда взята выбранная карта: 0..6 — столбец, FromWaste — сброс
        private int _selDepth;                      // глубина взятой карты от верха выбранного столбца
        private int _takenFrom = -1;                // столбец, с которого только что сняли карту (для переворота)

        /// <summary>
        /// Only allocates empty piles; nothing is dealt until Start calls NewDeal.
        /// </summary>
        public Session(IGameHost host)
        {
            _host = host;
            _col = Enumerable.Range(0, Cols).Select(_ => new List<PlayingCard>()).ToArray();
            _open = Enumerable.Range(0, Cols).Select(_ => new List<bool>()).ToArray();
            _stock = [];
            _waste = [];
            _home = Enumerable.Range(0, 4).Select(_ => new List<PlayingCard>()).ToArray();
        }

        /// <summary>
        /// Maps option indices into _draw and _redealMax. Example: draw index 1 with redeal index 2
        /// gives three cards per deal and one redeal, while redeal index 0 gives int.MaxValue,
        /// which the speech methods treat as unlimited.
        /// </summary>
        public void Start()
        {
            _setup = _host.Setup;
            _draw = _setup.Get("draw", 0) == 1 ? 3 : 1;
            _redealMax = _setup.Get("redeal", 1) switch { 0 => int.MaxValue, 2 => 1, _ => 3 };
            NewDeal();
        }

        /// <summary>
        /// Rebuilds the table from a fresh shuffled deck and resets per-deal state, keeping the
        /// session win and loss counts. Column c receives c + 1 cards, and only the last one (row
        /// == c) is face up: column 0 gets 1 card and column 6 gets 7, 28 in all.
        /// </summary>
        private void NewDeal()
        {
            foreach (var c in _col) c.Clear();
            foreach (var o in _open) o.Clear();
            foreach (var h in _home) h.Clear();
            _stock.Clear();
            _waste.Clear();

            var deck = Cards.Deck(2);
            Cards.Shuffle(deck);
            var p = 0;
            for (var c = 0; c < Cols; c++)
            {
                for (var row = 0; row <= c; row++)
                {
                    _col[c].Add(deck[p++]);
                    _open[c].Add(row == c);
                }
            }
            while (p < deck.Count) _stock.Add(deck[p++]);

            _moves = 0;
            _redeals = 0;
            _over = false;
            _zone = 0;
            _depth = 0;
            _pile = 0;
            _suitIx = 0;
            _selFrom = -1;
            _takenFrom = -1;
            _deals++;
            _colIx = 0;

            // ColSpeech runs after _colIx is reset, so the announcement describes column 1, where
            // the cursor now stands.
            _host.Say(
                $"Косынка. Разложил двадцать восемь карт, в колоде {_stock.Count}. " +
                (_draw == 1 ? "Из колоды сдаём по одной карте. " : "Из колоды сдаём по три карты. ") +
                RedealSpeech() + "Карты читаются снизу вверх. " +
                $"Курсор в столбце 1. {ColSpeech(_colIx)} Эф2 — весь стол, Эф3 — что можно сделать, клавиша А — автоход.", true);
            _host.Status(Status);
            _host.Log("Новый расклад в косынке.");
        }

        /// <summary>
        /// Covers the three values Start can set: int.MaxValue reads as unlimited, 1 as a single
        /// redeal, and anything else is spoken as the number itself.
        /// </summary>
        private string RedealSpeech() =>
            _redealMax == int.MaxValue ? "Пересдач без ограничений. " :
            _redealMax == 1 ? "Пересдать колоду можно один раз. " : $"Пересдать колоду можно {_redealMax} раза. ";

        /// <summary>
        /// Routes keys to cursor, action and information handlers. Tab adds 1 to the zone modulo 3;
        /// with Shift it adds 2, which is one step back, e.g. from zone 0 to zone 2.
        /// </summary>
        public void Key(GameKey k)
        {
            switch (k.Code)
            {
                case KeyCode.Left: Step(-1, k.Shift); break;
                case KeyCode.Right: Step(1, k.Shift); break;
                case KeyCode.Up: Rise(-1); break;
                case KeyCode.Down: Rise(1); break;
                case KeyCode.Enter: Act(); break;
                case KeyCode.Space: Cancel(); break;
                case KeyCode.Tab: Zone((_zone + (k.Shift ? 2 : 1)) % 3); break;
                case KeyCode.F2: SayTable(); break;
                case KeyCode.F3: SayMoves(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F1: case KeyCode.Help: _host.Say(Help, true); break;
                case KeyCode.Char:
                {
                    switch (k.Ch)
                    {
                        case 's' or 'с': Zone(0); break;
                        case 'k' or 'к': Zone(1); break;
                        case 'd' or 'д': Zone(2); break;
                        case 'a' or 'а': AutoPlay(); break;
                    }
                    break;
                }
            }
        }

        // ---------- курсор ----------

        // Стрелка влево-вправо: в столбцах выбирает столбец, в области колоды переключает колоду и сброс, в домах — масть.
        // С Shift столбцы обходятся по кругу.
        private void Step(int d, bool throughEdge)
        {
            if (_zone == 0)
            {
                var c = _colIx + d;
                if (c < 0 || c >= Cols)
                {
                    if (!throughEdge)
                    {
                        _host.Cue(GameCue.Edge);
                        _host.Say($"Край стола. {ColSpeech(_colIx)}", true);
                        return;
                    }
                    // Wraps only when Shift is held: -1 becomes 6 and 7 becomes 0, since (c + 7) %
                    // 7 handles both ends.
                    c = (c + Cols) % Cols;
                }
                _colIx = c;
                // Keeps the card depth across columns but clamps it to the new column's open
                // cards, e.g. depth 3 moving into a column with two open cards becomes 1, and an
                // empty column gives 0.
                _depth = Math.Min(_depth, Math.Max(0, OpenCount(c) - 1));
                _host.Cue(GameCue.Move);
                _host.Say($"{ColSpeech(c)} {CursorCardSpeech()}", true);
                _host.Status(Status);
            }
            else if (_zone == 1)
            {
                // With only two piles, left and right both toggle, so d is ignored here.
                _pile = _pile == 0 ? 1 : 0;
                _host.Cue(GameCue.Move);
                _host.Say(PileSpeech(), true);
            }
            else
            {
                // Adding 4 after % keeps the index non-negative because C# % takes the sign of the
                // left operand: from 0 with d = -1, (-1 % 4 + 4) % 4 = 3.
                _suitIx = ((_suitIx + d) % 4 + 4) % 4;
                _host.Cue(GameCue.Move);
                _host.Say(HomeSpeech(_suitIx), true);
            }
        }

        /// <summary>
        /// Walks the cursor over the face-up cards of the current column, d = -1 moving up toward
        /// the top card at depth 0 and d = 1 moving down toward the closed cards. A column with
        /// fewer than two open cards has nothing to walk, so only an edge cue and a description are
        /// given, and out-of-range steps leave _depth unchanged.
        /// </summary>
        private void Rise(int d)
        {
            if (_zone != 0)
            {
                _host.Say(_zone == 1 ? $"Здесь стрелки вверх и вниз не нужны. {PileSpeech()}" :
                    $"Здесь стрелки вверх и вниз не нужны. {HomeSpeech(_suitIx)}", true);
                return;
            }
            var open = OpenCount(_colIx);
            if (open <= 1)
            {
                _host.Cue(GameCue.Edge);
                _host.Say(open == 0 ? $"Столбец {_colIx + 1} пуст." : $"В столбце {_colIx + 1} открыта одна карта: {CardAt(_colIx, 0)}.", true);
                return;
            }
            // Глубина считается от верха: 0 — верхняя открытая карта столбца, стрелка вниз ведёт к закрытым.
            var next = _depth + d;
            if (next < 0)
            {
                _host.Cue(GameCue.Edge);
                _host.Say($"Выше ничего нет: верхняя карта столбца — {CardAt(_colIx, 0)}.", true);
            }
            else if (next > open - 1)
            {
                _host.Cue(GameCue.Edge);
                var tail = ClosedCount(_colIx) > 0 ? "ниже лежат закрытые карты" : "ниже ничего нет";
                _host.Say($"Ниже открытых карт нет, {tail}. Нижняя открытая — {CardAt(_colIx, open - 1)}.", true);
            }
            else
            {
                _depth = next;
                _host.Cue(GameCue.Move);
                // Depth d is spoken as position d + 1 from the top, so depth 2 is the third card
                // from the top, and for a deeper card the top card lying over it is named too.
                _host.Say($"{CardAt(_colIx, _depth)}, {(_depth == 0 ? "верхняя карта столбца" : $"{_depth + 1}-я сверху")}" +
                      $"{(_depth > 0 ? $". На ней лежит {CardAt(_colIx, 0)}" : "")}.", true);
                _host.Status(Status);
            }
        }

        /// <summary>
        /// Switches zone without touching the selection, so a card taken in one zone can be carried
        /// to another; the cursor position inside each zone is kept as well.
        /// </summary>
        private void Zone(int zone)
        {
            _zone = zone;
            _host.Cue(GameCue.Move);
            var say = zone switch
            {
                0 => $"Столбцы. {ColSpeech(_colIx)} {CursorCardSpeech()}",
                1 => $"Колода и сброс. {PileSpeech()}",
                _ => $"Дома. {HomeSpeech(_suitIx)}"
            };
            _host.Say(say, true);
            _host.Status(Status);
        }

        // ---------- действия ----------

        private void Act()
        {
            // After a finished deal Enter does nothing here; a new deal comes only through the
            // continue prompt that Finish opens.
            if (_over) { _host.Say("Расклад закончен. Новый — в окне продолжения: Энтер, отказ — Эскейп.", true); return; }

            if (_zone == 1)
            {
                if (_pile == 0)
                {
                    Draw();
                    return;
                }
                if (_waste.Count == 0) { _host.Cue(GameCue.Edge); _host.Say("Сброс пуст.", true); return; }
                // Enter on the waste while the waste card is already taken acts as a toggle and
                // drops the selection.
                if (_selFrom == FromWaste) { Cancel(); return; }
                // Верхняя карта сброса становится выбранной — её можно положить в дом или в столбец.
                _selFrom = FromWaste;
                _selDepth = 0;
                // Taking the waste card removes nothing from a column, so no column top should be
                // flipped after it is placed.
                _takenFrom = -1;
                _host.Cue(GameCue.Pick);
                _host.Say($"Беру верхнюю карту сброса: {_waste[^1]}. " +
                      "Вернитесь к столбцам клавишей Эс и выберите столбец, или клавишей Дэ уйдите в дома и положите карту туда.", true);
                _host.Status(Status);
                return;
            }

            if (_zone == 2)
            {
                PutInHome(_suitIx);
                return;
            }

            // Область столбцов.
            if (_selFrom == _colIx) { Cancel(); return; }
            if (_selFrom >= 0)
            {
                TryPlaceOnColumn(_colIx);
                return;
            }
            if (OpenCount(_colIx) == 0)
            {
                _host.Cue(GameCue.Edge);
                _host.Say($"Столбец {_colIx + 1} пуст. Сюда можно положить только короля.", true);
                return;
            }
            _selFrom = _colIx;
            // The selection starts at the cursor card, clamped to the open cards, and includes
            // everything on top of it, so depth 2 takes three cards; TakeSelection sets _takenFrom
            // again when the cards actually leave.
            _selDepth = Math.Min(_depth, OpenCount(_colIx) - 1);
            _takenFrom = _colIx;
            var run = Run(_colIx, _selDepth);
            _host.Cue(GameCue.Pick);
            _host.Say($"Беру: {Cards.List(run)}{(run.Count > 1 ? $" — {run.Count} карты" : "")}. " +
                  $"Из столбца {_colIx + 1}{(_selDepth > 0 ? $", считая {CardAt(_colIx, 0)} на ней" : "")}. " +
                  "Выберите столбец, куда положить, и нажмите Энтер. Пробел — отменить.", true);
            _host.Status(Status);
        }

        /// <summary>
        /// Checks only the run's base card, run[0], against the target top. The rest of the run
        /// needs no check, because cards only become face up in a column as a fitting run or as an
        /// uncovered top, so the open cards already descend with alternating colours. The cards
        /// leave the source before being appended face up to the target, and FlipTopSpeech then
        /// turns up the source column's new top.
        /// </summary>
        private void TryPlaceOnColumn(int c)
        {
            var run = Run(_selFrom, _selDepth);
            var card = run[0];
            if (!CanOnColumn(card, c))
            {
                _host.Cue(GameCue.Edge);
                _host.Say($"Сюда нельзя: {card} не ложится на {ColumnTopSpeech(c)}. {ColumnRule(c)}", true);
                return;
            }
            TakeSelection(out var moved);
            foreach (var m in moved)
            {
                _col[c].Add(m);
                _open[c].Add(true);
            }
            _moves++;
            _selFrom = -1;
            _host.Cue(GameCue.Move);
            _host.Say($"Положил в столбец {c + 1}: {Cards.List(moved)}. {ColSpeech(c)} {FlipTopSpeech()}", true);
            AfterMoveCheck();
        }

        // Снимает выбранную карту или выбранный ряд и кладёт их в moved. Источник запоминается в _takenFrom — чтобы после
        // снятия перевернуть верхнюю карту столбца, если она закрыта.
        private void TakeSelection(out List<PlayingCard> moved)
        {
            // Run returns a list made by GetRange or a new one-element list, so moved keeps its
            // cards after they are removed from the pile below.
            moved = Run(_selFrom, _selDepth);
            if (_selFrom == FromWaste)
            {
                _waste.RemoveAt(_waste.Count - 1);
                _takenFrom = -1;
                return;
            }
            var col = _col[_selFrom];
            // n cards come off the end of the card list and the flag list together, e.g. depth 0
            // removes 1 and depth 2 removes 3, which keeps the two lists aligned.
            var n = _selDepth + 1;
            col.RemoveRange(col.Count - n, n);
            _open[_selFrom].RemoveRange(_open[_selFrom].Count - n, n);
            _takenFrom = _selFrom;
        }

        /// <summary>
        /// Homes take single cards only, so a run of two or more is refused before any rule check.
        /// After that the card must be of the home's suit and next in order; on success the source
        /// column's new top is turned up and the end-of-deal check runs.
        /// </summary>
        private void PutInHome(int suit)
        {
            if (_selFrom < 0)
            {
                _host.Say($"Ничего не выбрано. В доме {Cards.SuitName(suit)} {HomeNeed(suit)}", true);
                return;
            }
            var run = Run(_selFrom, _selDepth);
            if (run.Count > 1)
            {
                _host.Cue(GameCue.Edge);
                _host.Say($"В дом уходит только одна карта, а взято {run.Count}. Возьмите верхнюю карту столбца и повторите.", true);
                return;
            }
            var card = run[0];
            if (!CanOnHome(card, suit, out var why))
            {
                _host.Cue(GameCue.Edge);
                _host.Say($"В дом {Cards.SuitName(suit)} нельзя: {why}", true);
                return;
            }
            TakeSelection(out _);
            _home[suit].Add(card);
            _moves++;
            _selFrom = -1;
            _suitIx = suit;
            _host.Cue(GameCue.Pick);
            _host.Say($"{card} — в дом {Cards.SuitName(suit)}, теперь там {_home[suit].Count} {Cards.Plural(_home[suit].Count, "карта", "карты", "карт")}. {Status} {FlipTopSpeech()}", true);
            AfterMoveCheck();
        }

        // После хода открывает верхнюю карту столбца, с которого сняли карты, если она закрыта.
        private string FlipTopSpeech()
        {
            // _takenFrom is read and cleared at once, so each move flips at most one card and a
            // second call in the same move returns an empty string.
            var from = _takenFrom;
            _takenFrom = -1;
            // A negative value means the waste or no source, and FromWaste is also outside 0 to 6,
            // so waste moves never flip a card.
            if (from < 0 || from >= Cols) return "";
            var open = _open[from];
            // An emptied column or an already open top needs no flip.
            if (open.Count == 0 || open[^1]) return "";
            open[^1] = true;
            _host.Cue(GameCue.Success);
            return $"Открылась {_col[from][^1]}.";
        }

        /// <summary>
        /// A win needs every home to hold 13 cards, 52 in total; otherwise HasMoves decides whether
        /// play is stuck. Status is refreshed first so it reflects the move even when Finish
        /// follows.
        /// </summary>
        private void AfterMoveCheck()
        {
            _host.Status(Status);
            if (_home.All(h => h.Count == 13)) Finish(true);
            else if (!HasMoves()) Finish(false);
        }

        // ---------- колода ----------

        // Сдаёт карты из колоды в сброс; когда колода пуста, сброс переворачивается обратно в колоду, если пересдачи ещё есть.
        private void Draw()
        {
            if (_stock.Count == 0)
            {
                if (_waste.Count == 0)
                {
                    _host.Cue(GameCue.Edge);
                    _host.Say("Колода и сброс пусты.", true);
                    return;
                }
                // With a limit of 1, the first redeal is allowed and the next empty stock is
                // refused; the message then distinguishes that case from larger limits.
                if (_redeals >= _redealMax)
                {
                    _host.Cue(GameCue.Edge);
                    _host.Say(_redealMax == 1 ? "Пересдать колоду больше нельзя: она пересдавалась один раз." :
                        $"Пересдать колоду больше нельзя: пересдач было {_redeals}.", true);
                    return;
                }
                _redeals++;
                // The waste goes back into the stock, so a taken waste card is put down.
                if (_selFrom == FromWaste) _selFrom = -1;
                // Reversing puts the oldest waste card at the end of the stock, so the next pass
                // deals cards in the same order as the last one: waste [A, B, C] with C on top
                // becomes stock [C, B, A], and A is dealt first.
                _stock.AddRange(Enumerable.Reverse(_waste));
                _waste.Clear();
                _host.Cue(GameCue.Move);
                _host.Say($"Пересдача {_redeals}. Сброс перевёрнут в колоду: снова {_stock.Count} {Cards.Plural(_stock.Count, "карта", "карты", "карт")}" +
                      (_redealMax == int.MaxValue ? "." : $". Осталось пересдач: {_redealMax - _redeals}."), true);
                _host.Status(Status);
                // The redeal itself is not counted in _moves and does not run HasMoves.
                return;
            }
            // Deals fewer than _draw cards when the stock is short: with three-card dealing and
            // two cards left, n is 2, which the speech below names as two cards.
            var n = Math.Min(_draw, _stock.Count);
            // A new card covers the waste top, so a taken waste card is put down.
            if (_selFrom == FromWaste) _selFrom = -1;
            var taken = new List<PlayingCard>(n);
            // Each card goes from the stock end to the waste end, so the last one moved becomes
            // the playable waste top.
            for (var j = 0; j < n; j++)
            {
                taken.Add(_stock[^1]);
                _stock.RemoveAt(_stock.Count - 1);
                _waste.Add(taken[^1]);
            }
            _moves++;
            _host.Cue(GameCue.Move);
            _host.Say($"Сдал{(n == 3 ? " три карты" : n == 2 ? " две карты" : " карту")}: {Cards.List(taken)}. " +
                  $"Верхняя — {_waste[^1]}. В колоде осталось {_stock.Count}.", true);
            _host.Status(Status);
            // Only a loss is checked after a deal, since dealing cannot add a card to a home.
            if (!HasMoves()) Finish(false);
        }

        // ---------- автоход ----------

        private void AutoPlay()
        {
            if (_over) { _host.Say("Расклад закончен.", true); return; }
            var count = 0;
            var opened = "";
            // Moves one home-ready card per pass and rescans after each, because a move can expose
            // a new column top or waste card; 52 passes is as many cards as the homes can hold.
            for (; count < 52; count++)
            {
                var step = FirstToHome();
                if (step == null) break;
                // The card leaves its column or the waste the same way a manual move takes it.
                _selFrom = step.Value.From;
                // Depth 0 makes TakeSelection remove only the top card; resetting _selFrom
                // afterwards also drops whatever the player had selected.
                _selDepth = 0;
                TakeSelection(out _);
                _selFrom = -1;
                _home[step.Value.Suit].Add(step.Value.Card);
                _moves++;
                // Flipping right after each move lets the next FirstToHome scan see the newly
                // opened card.
                var flip = FlipTopSpeech();
                if (flip.Length > 0) opened += " " + flip;
            }
            if (_home.All(h => h.Count == 13))
            {
                _host.Cue(GameCue.Success);
                _host.Say(count > 0 ? $"Убрал в дома {count} карт. Все четыре дома собраны!" : "Все четыре дома собраны!", true);
                Finish(true);
                return;
            }
            // When cards went home, no deal is made and no stuck check runs; the report lists each
            // non-empty home with its card count, followed by any cards that were turned up.
            if (count > 0)
            {
                _host.Cue(GameCue.Success);
                _host.Say($"Убрал в дома {count} {Cards.Plural(count, "карту", "карты", "карт")}. " +
                      string.Join(" ", Enumerable.Range(0, 4).Where(s => _home[s].Count > 0).Select(s => $"Дом {Cards.SuitName(s)} — {_home[s].Count}")) + "." + opened, true);
                return;
            }
            // Only when nothing went home, one deal or redeal is attempted. Draw itself decides
            // between the two.
            if (_stock.Count > 0 || (_waste.Count > 0 && _redeals < _redealMax))
            {
                Draw();
                return;
            }
            // Here nothing went home and no deal or redeal is possible, so the reply names
            // remaining column moves or the deal ends as lost.
            if (count == 0)
            {
                _host.Cue(GameCue.Edge);
                _host.Say($"Убирать в дома нечего, и колода пуста. {(HasMoves() ? "Остаются ходы по столбцам — Эф3 их назовёт." : "")}", true);
                if (!HasMoves()) Finish(false);
            }
        }

        /// <summary>
        /// Scans columns 0 to 6 before the waste and returns the first top card that fits its own
        /// suit's home, with its source in From as a column index or FromWaste; null means nothing
        /// can go home.
        /// </summary>
        private (int Suit, PlayingCard Card, int From)? FirstToHome()
        {
            for (var c = 0; c < Cols; c++)
            {
                if (OpenCount(c) == 0) continue;
                var card = _col[c][^1];
                if (CanOnHome(card, card.Suit, out _)) return (card.Suit, card, c);
            }
            if (_waste.Count > 0 && CanOnHome(_waste[^1], _waste[^1].Suit, out _)) return (_waste[^1].Suit, _waste[^1], FromWaste);
            return null;
        }

        // ---------- расклад столбца ----------

        // Карты столбца с позиции depth от верха и до верха, включительно: [card, card, ..., top]. Для сброса — [top].
        private List<PlayingCard> Run(int from, int depth)
        {
            // The waste only ever offers its top card, so depth is ignored for it.
            if (from == FromWaste) return [_waste[^1]];
            var col = _col[from];
            // Example: a column of 5 cards with depth 2 gives start 2 and the cards at 2, 3 and 4,
            // the top card last. Every caller passes a depth below the column's open count, which
            // keeps start non-negative.
            var start = col.Count - 1 - depth;
            return col.GetRange(start, depth + 1);
        }

        // Карта ложится на столбец, если она на одну младше верхней и другого цвета; на пустой столбец — только король.
        private static bool CanOnColumn(PlayingCard card, List<PlayingCard> col)
        {
            // Rank 13 is the king; an empty column accepts no other card.
            if (col.Count == 0) return card.Rank == 13;
            // Example: a red 7 fits on a black 8, but not on a red 8 or a black 9. An ace in hand
            // (rank 14) would need a top of rank 15, so aces never go onto columns.
            var top = col[^1];
            // Colours must differ: one card is red and the other is not. Nothing goes on an ace,
            // though its rank 14 is one above the king's.
            return top.Rank != 14 && card.Rank == top.Rank - 1 && Cards.IsRed(card.Suit) != Cards.IsRed(top.Suit);
        }

        private bool CanOnColumn(PlayingCard card, int c) => CanOnColumn(card, _col[c]);

        // Туз старший по номеру, а в доме за ним идёт двойка.
        private static int NextRank(int rank) => rank == 14 ? 2 : rank + 1;

        /// <summary>
        /// Puts the refusal reason in why, which callers speak after their own prefix, and leaves
        /// why empty on success. The checks run in order: wrong suit, then an empty home that needs
        /// an ace (rank 14), then the next rank from NextRank, e.g. a top 5 needs a 6 and a top ace
        /// needs a 2.
        /// </summary>
        private bool CanOnHome(PlayingCard card, int suit, out string why)
        {
            if (card.Suit != suit)
            {
                why = $"это дом {Cards.SuitName(suit)}, а карта — {card}.";
                return false;
            }
            var home = _home[suit];
            if (home.Count == 0)
            {
                if (card.Rank == 14) { why = ""; return true; }
                why = $"дом пуст, туда идёт только туз {Cards.SuitOf(suit)}, а карта — {card}.";
                return false;
            }
            var top = home[^1];
            if (card.Rank == NextRank(top.Rank)) { why = ""; return true; }
            why = $"сверху лежит {top}, за ней идёт {Cards.RankName(NextRank(top.Rank))}, а карта — {card}.";
            return false;
        }

        /// <summary>
        /// Spoken only after a refused placement, as the second half of the refusal message.
        /// </summary>
        private string ColumnRule(int c) =>
            _col[c].Count == 0 ? "На пустой столбец идёт только король." : "На столбец идёт карта на одну младше и другой масти.";

        /// <summary>
        /// Describes what the home expects next, with NextRank turning the ace-as-14 numbering into
        /// the order ace, two, three.
        /// </summary>
        private string HomeNeed(int suit)
        {
            var home = _home[suit];
            return home.Count == 0 ? $"нужен туз {Cards.SuitOf(suit)}."
                : $"нужна {Cards.RankName(NextRank(home[^1].Rank))} {Cards.SuitOf(suit)}, сверху лежит {home[^1]}.";
        }

        // ---------- есть ли ходы ----------

        // Ход есть, пока можно убрать карту в дом, сдать карту или перевернуть сброс; иначе смотрим,
        // можно ли подвинуть карту или ряд в столбец.
        private bool HasMoves()
        {
            // Cheap checks come first: any home move, a card left to deal or a redeal left counts
            // as a move without scanning the columns.
            if (FirstToHome() != null) return true;
            if (_stock.Count > 0) return true;
            if (_waste.Count > 0 && _redeals < _redealMax) return true;

            // Then every open card of every column is tried as the base of a run against every
            // other column.
            for (var a = 0; a < Cols; a++)
            {
                var open = OpenCount(a);
                for (var d = 0; d < open; d++)
                {
                    var run = Run(a, d);
                    var card = run[0];
                    for (var b = 0; b < Cols; b++)
                    {
                        if (b == a || !CanOnColumn(card, b)) continue;
                        // Перенос ряда из нескольких карт со дна столбца на пустой столбец ходом не считается: под ним ничего не откроется.
                        if (run.Count > 1 && _col[b].Count == 0 && run.Count == _col[a].Count) continue;
                        return true;
                    }
                }
            }
            if (_waste.Count > 0)
            {
                // Last, the waste top is tried on every column, including a king onto an empty
                // one.
                for (var b = 0; b < Cols; b++) if (CanOnColumn(_waste[^1], b)) return true;
            }
            return false;
        }

        private int OpenCount(int c) => _open[c].Count(o => o);
        private int ClosedCount(int c) => _open[c].Count(o => !o);
        /// <summary>
        /// Depth counts down from the top: depth 0 is the last list element, depth 1 the one before
        /// it.
        /// </summary>
        private PlayingCard CardAt(int c, int depth) => _col[c][_col[c].Count - 1 - depth];

        // ---------- речь ----------

        private string ColumnTopSpeech(int c) => _col[c].Count == 0 ? "пустой столбец" : $"{_col[c][^1]}";

        // Один столбец словами: «Столбец 3: 7 пик, 6 червей. Закрыто 2.» — снизу вверх.
        private string ColSpeech(int c)
        {
            if (_col[c].Count == 0) return $"Столбец {c + 1} пуст.";
            var closed = ClosedCount(c);
            var open = OpenCount(c);
            if (open == 0) return $"Столбец {c + 1}: закрыто {closed}.";
            // Range(0, open).Reverse() yields depths open - 1 down to 0, so with three open cards
            // the spoken order is depth 2, 1, 0: lowest open card first and top card last.
            var cards = string.Join(", ", Enumerable.Range(0, open).Reverse().Select(d => CardAt(c, d)));
            return $"Столбец {c + 1}: {cards}." + (closed > 0 ? $" Закрыто {closed}." : " Столбец открыт весь.");
        }

        /// <summary>
        /// Clamps _depth the same way Act does, because _depth can exceed the open count after a
        /// move shrinks the column under the cursor.
        /// </summary>
        private string CursorCardSpeech()
        {
            var open = OpenCount(_colIx);
            if (open == 0) return "В столбце нет открытых карт.";
            var d = Math.Min(_depth, open - 1);
            return $"Курсор на карте {CardAt(_colIx, d)}{(d == 0 ? ", верхняя карта столбца" : $", {d + 1}-я сверху")}.";
        }

        /// <summary>
        /// Describes whichever pile _pile points at; for an empty stock it says whether Enter will
        /// redeal, following the same branches as Draw.
        /// </summary>
        private string PileSpeech()
        {
            if (_pile == 0)
            {
                if (_stock.Count > 0)
                    return $"Колода: {_stock.Count} {Cards.Plural(_stock.Count, "карта", "карты", "карт")}. " +
                           $"Энтер — сдать {(_draw == 1 ? "одну карту." : "три карты.")}";
                if (_waste.Count == 0) return "Колода и сброс пусты.";
                return _redeals >= _redealMax
                    ? $"Колода пуста, пересдавать больше нельзя. В сбросе {_waste.Count}."
                    : $"Колода пуста. Энтер — пересдать сброс, в нём {_waste.Count} {Cards.Plural(_waste.Count, "карта", "карты", "карт")}.";
            }
            return _waste.Count == 0 ? "Сброс пуст."
                : $"Сброс: {_waste.Count} {Cards.Plural(_waste.Count, "карта", "карты", "карт")}, верхняя {_waste[^1]}." +
                  (_waste.Count > 1 ? " Из сброса играет только верхняя карта." : "");
        }

        private string HomeSpeech(int suit) =>
            _home[suit].Count == 0 ? $"Дом {Cards.SuitName(suit)}: пусто, {HomeNeed(suit)}"
                : $"Дом {Cards.SuitName(suit)}: {_home[suit].Count} {Cards.Plural(_home[suit].Count, "карта", "карты", "карт")}, сверху {_home[suit][^1]}. {HomeNeed(suit)}";

        // ---------- информация ----------

        // Эф2: весь стол словами — столбцы по порядку, потом колода и сброс, потом дома.
        private void SayTable()
        {
            var lines = new List<string>();
            for (var c = 0; c < Cols; c++) lines.Add(ColSpeech(c));
            lines.Add(PileSpeech());
            for (var s = 0; s < 4; s++) lines.Add(HomeSpeech(s));
            _host.Say(string.Join(" ", lines), true);
        }

        // Эф3: перечисляет ходы — что можно убрать в дом, что подвинуть в столбец и можно ли сдать или пересдать колоду.
        // Порядок — по приоритету ходов.
        private void SayMoves()
        {
            var moves = Candidates();
            if (moves.Count == 0) { _host.Say("Ходов нет.", true); return; }
            _host.Say("Что можно сделать. " + string.Join(" ", moves.Select(m => Sentence(m.Text))), true);
        }

        /// <summary>
        /// Capitalises the first character and appends a full stop; every candidate text built in
        /// Candidates is non-empty.
        /// </summary>
        private static string Sentence(string text) => char.ToUpperInvariant(text[0]) + text[1..] + ".";

        /// <summary>
        /// Mixes per-deal values (moves, homes, stock, waste, redeals) with session totals (_deals,
        /// _wins, _losses).
        /// </summary>
        private void SayScore()
        {
            var home = _home.Sum(h => h.Count);
            _host.Say($"Расклад {_deals}. Ходов сделано {_moves}. В домах {home} из 52. " +
                  $"В колоде {_stock.Count}, в сбросе {_waste.Count}. " +
                  (_redealMax == int.MaxValue ? $"Пересдач без ограничений, сделано {_redeals}." : $"Пересдач сделано {_redeals} из {_redealMax}.") +
                  $" Сложившихся пасьянсов {_wins}, не сложилось {_losses}.", true);
        }

        // Эф5: один лучший ход — карта в дом, иначе открывающий закрытую карту ход, иначе любой перенос, иначе сдать.
        private void Hint()
        {
            if (_over) { _host.Say("Расклад закончен.", true); return; }
            // Takes the first candidate, which after the descending sort in Candidates has the
            // highest priority.
            var moves = Candidates();
            if (moves.Count == 0) { _host.Say("Подсказать нечего: ходов нет.", true); return; }
            _host.Say($"Подсказка. {Sentence(moves[0].Text)}" + (moves.Count > 1 ? $" Всего ходов: {moves.Count}. Эф3 их перечислит." : ""), true);
        }

        // Кандидаты с приоритетом: 200 и старшинство карты — в дом, 120 — открывает закрытую карту, 100 — перенос на столбец, 10 — сдать.
        private List<(string Text, int Priority)> Candidates()
        {
            var r = new List<(string Text, int Priority)>();
            for (var c = 0; c < Cols; c++)
            {
                if (OpenCount(c) == 0) continue;
                var card = _col[c][^1];
                // Home priority adds the card's rank, so an ace (14) scores 214 and comes before a
                // king at 213 or a two at 202.
                if (CanOnHome(card, card.Suit, out _)) r.Add(($"{card} — верхняя карта столбца {c + 1} — уходит в дом {Cards.SuitName(card.Suit)}", 200 + card.Rank));
                // For a column with closed cards the whole open run is tried, since moving all of
                // it is what uncovers a closed card; only the first fitting non-empty column is
                // listed, and empty columns are skipped.
                if (ClosedCount(c) > 0)
                {
                    var run = Run(c, OpenCount(c) - 1);
                    for (var b = 0; b < Cols; b++)
                    {
                        if (b == c || _col[b].Count == 0 || !CanOnColumn(run[0], b)) continue;
                        var word = run.Count == 1 ? $"{run[0]} из столбца {c + 1}" : $"ряд из {run.Count} карт на {run[0]} в столбце {c + 1}";
                        r.Add(($"{word} может лечь в столбец {b + 1}, где лежит {_col[b][^1]}, и откроется закрытая карта", 120));
                        break;
                    }
                }
                // The top card alone is then tried on every other column, empty ones included, and
                // each fit becomes its own entry at 100.
                for (var b = 0; b < Cols; b++)
                {
                    if (b == c || !CanOnColumn(card, b)) continue;
                    var onto = _col[b].Count == 0 ? "в пустой столбец" : $"в столбец {b + 1}, где лежит {_col[b][^1]}";
                    r.Add(($"{card} — верхняя карта столбца {c + 1} — может лечь {onto}", 100));
                }
            }
            if (_waste.Count > 0)
            {
                var card = _waste[^1];
                if (CanOnHome(card, card.Suit, out _)) r.Add(($"{card} — верхняя карта сброса — уходит в дом {Cards.SuitName(card.Suit)}", 200 + card.Rank));
                for (var b = 0; b < Cols; b++)
                {
                    if (!CanOnColumn(card, b)) continue;
                    var onto = _col[b].Count == 0 ? "в пустой столбец" : $"в столбец {b + 1}, где лежит {_col[b][^1]}";
                    r.Add(($"{card} — верхняя карта сброса — может лечь {onto}", 100));
                }
            }
            // Deal and redeal are exclusive: a redeal is offered only when the stock is empty.
            if (_stock.Count > 0) r.Add(($"в колоде ещё {_stock.Count} {Cards.Plural(_stock.Count, "карта", "карты", "карт")} — можно сдать", 10));
            else if (_waste.Count > 0 && _redeals < _redealMax) r.Add(($"сброс можно перевернуть обратно в колоду — в нём {_waste.Count} {Cards.Plural(_waste.Count, "карта", "карты", "карт")}", 10));
            // List.Sort is not stable, so entries of equal priority may come out in any order;
            // only the descending priority order is guaranteed.
            r.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            return r;
        }

        /// <summary>
        /// Sets _over, drops the selection, updates the session tally, reports the result and
        /// awards points with values chosen by outcome (5 and 6 for a win, 0 and 1 for a loss). The
        /// continue prompt's callback then either deals again through NewDeal or exits.
        /// </summary>
        private void Finish(bool won)
        {
            _over = true;
            _selFrom = -1;
            if (won) _wins++; else _losses++;
            var say = won
                ? "Пасьянс сложился: все четыре дома собраны от туза до короля."
                : "Расклад не сложился: пересдач больше нет и ни одна карта никуда не идёт.";
            var label = won ? "сложившийся пасьянс" : "неудачный расклад";
            var lead = won ? 5 : 0;
            var rate = won ? 6 : 1;
            _host.Cue(won ? GameCue.Win : GameCue.Lose);
            _host.Say($"{say} Ходов сделано {_moves}. Сложившихся пасьянсов {_wins}, не сложилось {_losses}. " +
                  "Открылось окно продолжения: Энтер — новый расклад, Эскейп — выйти в список игр.", true);
            _host.Status(Status);
            _host.Log(say);
            _host.AwardPoints(GameId, lead, rate, label, won ? 1 : 0, 0, won ? 0 : 1);
            _host.AskContinue("Разложить новый пасьянс?", again =>
            {
                if (again) NewDeal();
                else { _host.Say("Выходим из косынки.", true); _host.Exit(); }
            });
        }

        /// <summary>
        /// Only clears the selection fields, because cards leave their pile when placed, not when
        /// selected.
        /// </summary>
        private void Cancel()
        {
            if (_selFrom < 0) { _host.Say("Ничего не выбрано.", true); return; }
            _selFrom = -1;
            _takenFrom = -1;
            _host.Cue(GameCue.Move);
            _host.Say("Выбор снят.", true);
            _host.Status(Status);
        }

        /// <summary>
        /// Built from current state on every read; it is passed to the host after each change and
        /// drawn at the bottom of Render.
        /// </summary>
        public string Status
        {
            get
            {
                var home = _home.Sum(h => h.Count);
                var zone = _zone switch { 0 => "столбцы", 1 => "колода и сброс", _ => "дома" };
                var selected = _selFrom < 0 ? "" : _selFrom == FromWaste ? ", взята карта из сброса" : $", взята карта из столбца {_selFrom + 1}";
                return $"Домов собрано {home} из 52. Колода {_stock.Count}, сброс {_waste.Count}. " +
                       $"Область: {zone}{selected}. Ходов {_moves}.";
            }
        }

        public string Help =>
            "Косынка. Области стола переключаются клавишами: Эс — столбцы, Ка — колода и сброс, Дэ — дома, Тэб — по кругу. " +
            "В области столбцов стрелка влево-вправо выбирает столбец, стрелка вверх-вниз ходит по открытым картам — от верхней вниз. " +
            "Энтер берёт карту вместе со всем, что на ней лежит; потом выберите столбец и нажмите Энтер — карта ляжет. " +
            "Энтер в области домов кладёт взятую карту в дом выбранной масти. " +
            "Энтер в области колоды сдаёт карту, а когда колода пуста — пересдаёт сброс. " +
            "Пробел снимает выбор. Клавиша А — автоход: убирает в дома всё, что убирается, а если убирать нечего — сдаёт карту. " +
            "Эф2 — весь стол, Эф3 — что можно сделать, Эф4 — счёт и ходы, Эф5 — подсказка, Эф1 — эта справка. Эскейп — выход с подтверждением.";

        /// <summary>
        /// The game has no timed behaviour, so per-frame updates do nothing.
        /// </summary>
        public void Tick(double dt) { }

        // ---------- вид для зрячих ----------

        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF12191A);
            // Card width fills the surface minus a 96-unit margin across seven columns, capped at
            // 84, and height keeps a 1.42 ratio. Example: width 800 gives min(704 / 7, 84) = 84
            // and h = 119; seven cards plus six 8-unit gaps take 636, so left is 82.
            var w = Math.Min((s.Width - 96) / Cols, 84);
            var h = Math.Round(w * 1.42);
            const double gap = 8;
            var pitch = w + gap;
            var left = (s.Width - (w * Cols + gap * (Cols - 1))) / 2;
            const double top = 34;
            var bottom = top + h + 24;

            s.Text(s.Width / 2, 10, "Косынка", 0xFFE8F2E9, 20, true, true);
            DrawSlot(s, left, top, w, h);
            if (_stock.Count > 0) DrawBack(s, left, top, w, h, _zone == 1 && _pile == 0);
            s.Text(left + w / 2, top + h + 4, $"колода {_stock.Count}", 0xFF9FB0A2, 12, true, false);
            var wx = left + pitch;
            DrawSlot(s, wx, top, w, h);
            if (_waste.Count > 0) DrawFace(s, wx, top, w, h, _waste[^1], _zone == 1 && _pile == 1);
            s.Text(wx + w / 2, top + h + 4, $"сброс {_waste.Count}", 0xFF9FB0A2, 12, true, false);
            for (var n = 0; n < 4; n++)
            {
                // Homes take slots 3 to 6 of the top row, after the stock in slot 0 and the waste
                // in slot 1, leaving slot 2 empty.
                var x = left + pitch * (3 + n);
                DrawSlot(s, x, top, w, h);
                if (_home[n].Count > 0) DrawFace(s, x, top, w, h, _home[n][^1], _zone == 2 && _suitIx == n);
                s.Text(x + w / 2, top + h + 4, Cards.SuitName(n), 0xFF9FB0A2, 12, true, false);
            }
            // Fan spacing depends on the tallest column, counted as at least 7, so the columns fit
            // the remaining height. With h = 119, bottom = 177 and height 600, (600 - 177 - 119 -
            // 36) / 6 is about 44.7, which is capped at 0.3 * 119 = 35.7.
            var height = Math.Max(Cols, _col.Max(c => c.Count));
            var step = height > 1 ? Math.Min(h * 0.3, Math.Max(8, (s.Height - bottom - h - 36) / (height - 1))) : 0.0;
            for (var c = 0; c < Cols; c++)
            {
                var x = left + pitch * c;
                DrawSlot(s, x, bottom, w, h);
                // Cards are drawn bottom first so each later card overlaps the one below, and
                // depth converts the list index into the cursor's count from the top.
                for (var k = 0; k < _col[c].Count; k++)
                {
                    var y = bottom + step * k;
                    var faceUp = _open[c][k];
                    var depth = _col[c].Count - 1 - k;
                    if (faceUp)
                    {
                        // Highlights the cursor card using the same clamp as CursorCardSpeech; in
                        // the source column, every card from the top down to _selDepth is drawn as
                        // selected.
                        var mark = _zone == 0 && _colIx == c && depth == Math.Min(_depth, OpenCount(c) - 1);
                        var sel = _selFrom == c && depth <= _selDepth;
                        DrawFace(s, x, y, w, h, _col[c][k], mark, sel);
                    }
                    else
                    {
                        DrawBack(s, x, y, w, h, false);
                    }
                }
            }
            s.Text(s.Width / 2, s.Height - 18, Status, 0xFFB9C9BB, 13, true, false);
        }

        /// <summary>
        /// Empty outline showing where a pile or column sits, drawn under any cards.
        /// </summary>
        private static void DrawSlot(IVisualSurface s, double x, double y, double w, double h) =>
            s.Rect(x, y, w, h, 0, 0xFF2E4038, 1);

        /// <summary>
        /// The inner frame is inset 18% on each side (0.18 + 0.64 + 0.18 = 1), so it is centred;
        /// mark thickens and recolours the border when the stock is under the cursor.
        /// </summary>
        private static void DrawBack(IVisualSurface s, double x, double y, double w, double h, bool mark = false)
        {
            s.Rect(x, y, w, h, 0xFF24404A, mark ? 0xFFFFE082 : 0xFF3E6570, mark ? 3 : 1);
            s.Rect(x + w * 0.18, y + h * 0.18, w * 0.64, h * 0.64, 0, 0xFF4E7C88, 1);
        }

        /// <summary>
        /// Selection outranks the cursor mark for the border colour, and both use a 3-unit border.
        /// Rank and suit sign are centred at 30% and 66% of the card height, with font sizes never
        /// below 10.
        /// </summary>
        private static void DrawFace(IVisualSurface s, double x, double y, double w, double h, PlayingCard card, bool mark = false, bool sel = false)
        {
            s.Rect(x, y, w, h, 0xFFF4F2E9, sel ? 0xFF6BD08A : mark ? 0xFFFFE082 : 0xFFBFC7BC, sel || mark ? 3 : 1);
            var ink = Cards.IsRed(card.Suit) ? 0xFFC62828u : 0xFF1F2A33u;
            s.Text(x + w / 2, y + h * 0.3, Cards.Short(card.Rank), ink, Math.Max(10, h * 0.26), true, true);
            s.Text(x + w / 2, y + h * 0.66, Cards.Sign(card.Suit), ink, Math.Max(10, h * 0.3), true, false);
        }

        public void Dispose() { }
    }
}
