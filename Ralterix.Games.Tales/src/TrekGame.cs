/*
 * A board-race game engine: each player in turn rolls two dice, moves along a linear board and
 * triggers the cell they land on, until one reaches the last cell or all but one drop out. A
 * concrete subclass supplies the board, the card deck, the wording and optional tweaks such as the
 * chase and gate spending. The nested Session holds all match state in parallel per-seat arrays
 * and drives the turn loop through StartTurn, Roll, Advance or JumpTo, Land, then EndTurn.
 * Narration is buffered by Talk and sent as one utterance by Flush at the end of each key press,
 * tick or turn start, while the host's Tick clock paces bot moves.
 */
namespace Ralterix.Games.Tales;

using System;
using System.Collections.Generic;
using Ralterix.Shared;

/// <summary>
/// Основа для линейных бродилок: поход по дороге до последней клетки. На ход игрок бросает два
/// кубика, идёт вперёд и попадает на клетку — удачу, неприятность, бой, привал, лавку, преграду
/// или пустую дорогу, где вытягивает карту встречи. Поле, колоду и слова задаёт наследник; здесь
/// порядок ходов, счёт, покупки и отдых, выбывание, соперники-компьютеры, погоня и награды.
/// </summary>
public abstract class TrekGame : IGameModule {
    // === Этапы хода ===
    internal const int PhaseRoll = 0;
    /// <summary>
    /// Entered only from Land on a rest or shop cell; the turn then waits for R, K or Enter, and a
    /// bot resolves it in BotStep.
    /// </summary>
    internal const int PhaseChoice = 1;
    internal const int PhaseEnd = 2;
    internal const int PhaseOver = 3;

    public abstract string Id { get; }
    public abstract GameInfo Info { get; }

    // === Сценарий похода ===

    /// <summary>Клетки дороги: первая и последняя задают крайние точки.</summary>
    internal abstract Cell[] MakeBoard();

    /// <summary>Карты встреч, которые вытягивают на пустой дороге.</summary>
    internal abstract Card[] MakeCards();

    /// <summary>Название главного счёта похода.</summary>
    internal abstract string MainWord { get; }

    /// <summary>Что у персонажа набирается и теряется, «силы» или «здоровье».</summary>
    internal abstract string HpWord { get; }

    /// <summary>Деньги похода, которые тратят на привале и в лавке.</summary>
    internal abstract string GoldWord { get; }

    /// <summary>Вступительная фраза в начале партии; фраза о погоне добавляется сама.</summary>
    internal abstract string OpeningLine { get; }

    /// <summary>Причина победы: звучит при окончании похода и уходит в награду победителю.</summary>
    internal abstract string WinReason { get; }

    /// <summary>Причина поражения для награды проигравшим.</summary>
    internal abstract string LoseReason { get; }

    /// <summary>
    /// Every call builds an independent Session bound to this definition and the given host;
    /// nothing is shared between sessions.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(this, host);

    /// <summary>Что предлагают сделать на привале, по умолчанию «отдохнуть».</summary>
    internal virtual string RestWord {
        get {
            return "отдохнуть";
        }
    }

    /// <summary>Сил при выходе на дорогу.</summary>
    internal virtual int StartHp {
        get {
            return 10;
        }
    }

    /// <summary>Монет при выходе на дорогу.</summary>
    internal virtual int StartGold {
        get {
            return 6;
        }
    }

    /// <summary>Главный счёт при выходе на дорогу.</summary>
    internal virtual int StartMain {
        get {
            return 0;
        }
    }

    /// <summary>Идёт ли позади общая погоня, по умолчанию нет.</summary>
    internal virtual bool HasChaser {
        get {
            return false;
        }
    }

    /// <summary>Как называется погоня, по умолчанию «погоня».</summary>
    internal virtual string ChaserWord {
        get {
            return "погоня";
        }
    }

    /// <summary>Тратит ли преграда то, что требует, по умолчанию нет: пройденная даёт плюс один.</summary>
    internal virtual bool GateSpends {
        get {
            return false;
        }
    }

    /// <summary>Что происходит, когда игрок доходит до последней клетки; по умолчанию — его победа.</summary>
    internal virtual void OnFinish(Session s, int seat) {
        // The default simply ends the match for this seat; an override may instead add score or
        // move the player and let the game continue through the Session helpers.
        s.Win(seat);
    }

    // === Общие форматы ===
    internal enum CellKind {Start, Plain, Bonus, Trap, Fight, Rest, Shop, Gate, Finish}

    /// <summary>
    /// Each card carries one Amount whose meaning depends on the kind: score gained, strength lost,
    /// steps forward or back, a gold change that may be negative, strength restored, or enemy power
    /// for a battle.
    /// </summary>
    internal enum CardKind {Gain, Lose, Move, Back, Gold, Rest, Battle}

    /// <summary>Клетка дороги. «Amount» — то, что привязано к виду клетки: набавка к счёту для удачи, потеря для неприятности, сила соперника для боя, нужный счёт для преграды. Для простой, привала, лавки и концов дороги значение не используется.</summary>
    internal sealed record Cell(string Name, CellKind Kind, int Amount = 0);

    /// <summary>Карта встречи: фраза и одно событие.</summary>
    internal sealed record Card(string Text, CardKind Kind, int Amount);

    // === Параметры партии ===
    public IReadOnlyList<GameOption> Options { get; } = new GameOption[] {
        new() {Key="players", Title="Сколько за столом", Values = new[] {"двое", "трое", "четверо"}, Default = 0, Note="Вы и соперники-компьютеры. Втроём и вчетвером дорога веселее."},
        new() {Key="difficulty", Title="Дорога", Values = new[] {"спокойная", "обычная", "суровая"}, Default = 1, Note="Спокойная дорога даёт больше сил и монет, суровая — меньше, а погоня быстрее."},
    };

    // === Действия ===
    public IReadOnlyList<GameAction> Actions { get; } = new GameAction[] {
        GameAction.Special("go", "Бросить кубики и идти", KeyCode.Enter, "Энтер бросает кубики, а когда ход уже сделан — передаёт его дальше."),
        GameAction.Letter("rest", "Отдохнуть на привале", 'r', "Тратит две монеты и возвращает три силы."),
        GameAction.Letter("buy", "Купить снаряжение", 'k', "Покупает снаряжение в лавке: полтора десятка монет — и главный счёт прибывает."),
        GameAction.Special("cell", "Прочитать клетку", KeyCode.F2, "Читает клетку под курсором: что на ней и что будет, если встать."),
        GameAction.Special("mine", "Мой поход", KeyCode.F3, "Читает, где вы сейчас и что у вас за спиной."),
        GameAction.Special("score", "Счёт похода", KeyCode.F4),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
        GameAction.Special("last", "Последнее событие", KeyCode.F7),
    };

    // === Партия ===
    internal sealed class Session : IGameSession, ITurnGame {
        private readonly TrekGame _game;
        private readonly IGameHost _host;
        private readonly List<string> _said = new();
        private readonly Random _rng = new();
        /// <summary>
        /// Per-seat arrays are sized for four, the most the players option allows; only indexes
        /// below _count are ever set up or read.
        /// </summary>
        private readonly int[] _pos = new int[4];
        private readonly int[] _main = new int[4];
        private readonly int[] _hp = new int[4];
        private readonly int[] _gold = new int[4];
        private readonly bool[] _alive = new bool[4];
        /// <summary>
        /// Holds indexes into the array returned by MakeCards, not the cards themselves, so every
        /// MakeCards call must return the same cards in the same order.
        /// </summary>
        private readonly List<int> _deck = new();

        // === Заданные броски ===
        // Пары кубиков берутся по порядку списка; когда он пуст, кубики бросаются как обычно.
        internal readonly List<int[]> Forced = new();

        private Cell[] _board = Array.Empty<Cell>();
        private int _count = 2;
        private int _human;
        private int _turn;
        /// <summary>
        /// Starts as PhaseOver so nothing can be played until Start has run.
        /// </summary>
        private int _phase = PhaseOver;
        /// <summary>
        /// The board cell read by F2 and highlighted in Render; it jumps to the mover's cell after
        /// each move and at each turn start.
        /// </summary>
        private int _cursor;

        // === Погоня ===
        // Клетка, до которой дошла погоня; -1 — ещё не вышла.
        private int _chaser;
        private int _hourglass;
        private int _wins;
        private bool _online;
        private bool _hotseat;
        private bool _over;
        private bool _botThinking;
        private int _pace = 1; // 0 спокойная, 1 обычная, 2 суровая
        /// <summary>
        /// Bumped on every restart so Roll can tell that the game it began was replaced while its
        /// move was being resolved.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Seconds left before a pending bot move; counted down only while _botThinking is set.
        /// </summary>
        private double _botAt;
        private double _time;
        /// <summary>
        /// Only the last sentence of the latest flushed batch, replayed by F7.
        /// </summary>
        private string _last = "";
        /// <summary>
        /// The offer flags are cleared at each turn start and set only by Land, so R and K are
        /// accepted only on the turn a player lands on a rest or shop.
        /// </summary>
        private bool _restOffer;
        private bool _buyOffer;

        public Session(TrekGame game, IGameHost host) {
            _game = game;
            _host = host;
        }

        /// <summary>
        /// Next seat in a circle; with count 3, seat 2 gives 0.
        /// </summary>
        private static int Other(int seat, int count) {
            return (seat + 1) % count;
        }

        private void Talk(string text) => _said.Add(text);

        /// <summary>
        /// Joins every buffered sentence into one interrupting utterance, so a whole roll, landing
        /// and its effects are heard together rather than each cutting off the last.
        /// </summary>
        private void Flush() {
            if (_said.Count == 0) {
                return;
            }

            _host.Say(string.Join(" ", _said), true);
            _last = _said[^1];
            _said.Clear();
        }

        // === Речь по указанному адресу и имена ===
        private void Tell(int seat, string text) {
            // Online, private news such as chase damage goes straight to that seat's player;
            // offline it joins the shared narration buffer.
            if (_online) {
                _host.SayTo(seat, text, true);
            } else {
                Talk(text);
            }
        }

        /// <summary>
        /// Online names come from the host's player list, with a numbered fallback for a missing or
        /// empty entry; hot-seat uses ordinals; solo play names the human "you" and numbers
        /// computers only when there are more than two seats.
        /// </summary>
        private string Name(int seat) {
            if (_online) {
                var names = _host.Players;
                if (seat < names.Count && names[seat].Length > 0) {
                    return names[seat];
                }

                return $"Игрок {seat + 1}";
            }

            if (_hotseat) {
                return seat switch {
                    0 => $"Первый игрок",
                    1 => $"Второй игрок",
                    2 => $"Третий игрок",
                    _ => $"Четвёртый игрок",
                };
            }

            return seat == _human ? "Вы" : (_count == 2 ? "Компьютер" : $"Компьютер {seat}");
        }

        /// <summary>
        /// Bots exist only in solo offline play, where every seat but the human's is a computer.
        /// </summary>
        private bool IsBot(int seat) => !_online && !_hotseat && seat != _human;

        /// <summary>
        /// Online only the host's own seat may act on its turn; hot-seat lets whoever holds the
        /// keyboard act; solo allows only the human's turn.
        /// </summary>
        private bool CanAct => !_over && (_online ? _host.Seat == _turn : (_hotseat || _turn == _human));

        /// <summary>
        /// Reports -1 once the match is over so the host knows no one is to move.
        /// </summary>
        public int TurnSeat => _over ? -1 : _turn;

        // === Методы наследника ===
        internal int Main(int seat) => _main[seat];

        internal int Hp(int seat) => _hp[seat];

        internal int Gold(int seat) => _gold[seat];

        internal int At(int seat) => _pos[seat];

        internal string NameOf(int seat) => Name(seat);

        internal void Say(string text) => Talk(text);

        /// <summary>
        /// These wrappers let a subclass's OnFinish and other overrides move, hurt or crown a seat
        /// through the same paths the engine uses, so landings and finishes are still applied.
        /// </summary>
        internal void Back(int seat, int cell) => JumpTo(seat, cell, true);

        internal void Forward(int seat, int steps) => JumpTo(seat, _pos[seat] + steps, false);

        internal void HurtSeat(int seat, int amount) => Hurt(seat, amount);

        internal void WinSeat(int seat) => Win(seat);

        /// <summary>
        /// Sums a queued pair when one exists, otherwise two independent 1–6 dice, giving 2 to 12.
        /// </summary>
        internal int Dice() {
            if (Forced.Count > 0) {
                var set = Forced[0];
                Forced.RemoveAt(0);
                return set[0] + set[1];
            }
            return _rng.Next(1, 7) + _rng.Next(1, 7);
        }

        // === Начало похода ===
        public void Start() {
            // Setup reads options each start: online games are always two seats, otherwise the
            // players option index 0–2 gives two to four seats.
            _board = _game.MakeBoard();
            var setup = _host.Setup;
            _online = setup.IsOnline;
            _hotseat = setup.HotSeat;
            _count = _online ? 2 : 2 + Math.Clamp(setup.Get("players"), 0, 2);
            _pace = Math.Clamp(setup.Get("difficulty", 1), 0, 2);
            _human = 0;
            // Difficulty shifts starting values: with StartHp 10 and StartGold 6, easy gives 14
            // and 9, normal 10 and 6, hard 8 and 4; gold is floored at one coin.
            int hp0 = _game.StartHp + (_pace == 0 ? 4 : _pace == 2 ? -2 : 0);
            int gold0 = Math.Max(1, _game.StartGold + (_pace == 0 ? 3 : _pace == 2 ? -2 : 0));
            for (int i = 0; i < _count; i++) {
                _alive[i] = true;
                _pos[i] = 0;
                _hp[i] = hp0;
                _gold[i] = gold0;
                _main[i] = _game.StartMain;
            }

            // -1 means the chase has not appeared yet; the first ChaserStep only places it on cell
            // 0.
            _chaser = -1;
            ShuffleDeck();
            _host.Cue(GameCue.Begin);
            Talk(_game.Info.Title + ". " + _game.OpeningLine + " За столом " + Numbers.Items(_count, "игрок", "игрока", "игроков") + ": у каждого " + Plural(_game.HpWord, hp0) + " и " + Plural(_game.GoldWord, gold0) + ". " + (_online ? $"Первым идёт {Name(0)}. " : "Первым идёте вы. "));
            if (_game.HasChaser) {
                Talk($"Следом идёт {_game.ChaserWord}: задержитесь — настигнет.");
            }

            // The opening text is still buffered here and goes out with StartTurn's flush.
            StartTurn(0);
        }

        // === Подписи счётов и множественное число ===
        private string Label(string word) => word switch {
            "силы" => "сил",
            "здоровье" => "здоровья",
            "монеты" => "монет",
            "припасы" => "припасов",
            _ => word,
        };

        /// <summary>
        /// Unknown words are used unchanged for all three number forms, so custom words are not
        /// declined.
        /// </summary>
        private string Plural(string word, int n) => word switch {
            "силы" => Numbers.Items(n, "сила", "силы", "сил", true),
            "здоровье" => Numbers.Items(n, "здоровье", "здоровья", "здоровья", false, true),
            "монеты" => Numbers.Items(n, "монета", "монеты", "монет", true),
            "припасы" => Numbers.Items(n, "припас", "припаса", "припасов"),
            _ => Numbers.Items(n, word, word, word),
        };

        // === Колода карт ===
        private void ShuffleDeck() {
            // Builds the index list and then shuffles it with a Fisher–Yates pass from the end,
            // swapping each slot with a random earlier or equal one.
            var cards = _game.MakeCards();
            _deck.Clear();
            for (int i = 0; i < cards.Length; i++) {
                _deck.Add(i);
            }

            for (int i = _deck.Count - 1; i > 0; i--) {
                int j = _rng.Next(i + 1);
                (_deck[i], _deck[j]) = (_deck[j], _deck[i]);
            }
        }

        // === Ход ===
        private void StartTurn(int seat) {
            // StartTurn can be reached again through EndTurn while a finish is resolving, so the
            // over flag is checked first.
            if (_over) {
                return;
            }

            // A seat that has dropped out is skipped by passing straight on; EndTurn looks for the
            // next seat still in play.
            if (!_alive[seat]) {
                EndTurn();
                return;
            }

            // The turn has come round when it goes back to a seat at or before the last one.
            bool round = seat <= _turn;
            _turn = seat;
            _phase = PhaseRoll;
            _cursor = _pos[seat];
            _restOffer = false;
            _buyOffer = false;
            // The chase may knock out the player whose turn is starting or even end the match,
            // which is why both are checked again right after.
            if (_game.HasChaser) {
                ChaserStep(round);
            }

            if (_over) {
                return;
            }

            if (!_alive[seat]) {
                EndTurn();
                return;
            }

            if (IsBot(seat)) {
                Talk($"Теперь ходит {Name(seat)}.");
                // The bot only announces itself here; its actual move waits for Tick after the
                // delay set by BotLater.
                BotLater();
            } else if (_online) {
                // The roll's narration still waiting in _said goes first; the prompt follows it.
                Flush();
                _host.SayTo(seat, "Ваш ход: энтер бросает кубики.", false);
                _host.CueTo(seat, GameCue.Begin);
            } else {
                _host.Cue(GameCue.Begin);
                Talk(_hotseat ? $"Теперь ходит {Name(seat)}: энтер бросает кубики." : "Ваш ход: энтер бросает кубики.");
            }

            _host.Status(Status);
            Flush();
        }

        // === Шаг погони ===
        // Погоня выходит на первом ходу, а дальше на каждом новом круге ходов продвигается на одну-две
        // клетки (на суровой дороге на одну больше) и отнимает по силе у каждого, кого настигла.
        private void ChaserStep(bool round) {
            // The first call only puts the chase on cell 0 and does no damage. From then on it
            // moves only when the turn has come round, so it advances once per full round.
            if (_chaser < 0) {
                _chaser = 0;
                return;
            }

            if (!round) {
                return;
            }

            // Advances one or two cells, plus one on the hard road, so from cell 0 it may reach
            // 1–2 normally or 2–3 on hard after the first full round.
            _chaser += 1 + _rng.Next(2) + (_pace == 2 ? 1 : 0);
            Talk($"{_game.ChaserWord} подходит: позади {Numbers.Items(_chaser, "клетка", "клетки", "клеток", true)}.");

            for (int i = 0; i < _count; i++) {
                // Everyone standing on or behind the chase's cell loses one strength; a seat
                // already ahead is untouched.
                if (!_alive[i] || _pos[i] > _chaser) {
                    continue;
                }

                _hp[i]--;
                Tell(i, $"{_game.ChaserWord} настигла: минус одна сила.");
                if (_hp[i] <= 0) {
                    // Out may end the match through CheckEnd; the loop still finishes, and Win
                    // ignores any later call.
                    Out(i);
                }
            }
        }

        // === Бросок кубиков и движение ===
        private void Roll() {
            int seat = _turn;
            int gen = _generation;
            int[] pair;
            // Uses the same queue as Dice, so both faces are known for the doubles check.
            if (Forced.Count > 0) {
                pair = Forced[0];
                Forced.RemoveAt(0);
            } else {
                pair = new[] {_rng.Next(1, 7), _rng.Next(1, 7)};
            }

            int one = pair[0];
            int two = pair[1];
            int roll = one + two;
            Talk($"{Name(seat)} бросает: {Numbers.Word(one)} и {Numbers.Word(two)} — {Numbers.Word(roll)}.");
            // Doubles add two to the main score before the move, for example 3 and 3 gives plus
            // two and then six steps.
            if (one == two) {
                _main[seat] += 2;
                Talk($"Дубль — удача: плюс два к счёту ({_game.MainWord}).");
            }

            Advance(seat, roll);
            // The turn ends automatically only if the move left nothing pending: no win or
            // restart, no dropout that moved the turn, and no rest or shop choice that switched
            // the phase to PhaseChoice.
            if (!_over && _generation == gen && _turn == seat && _phase == PhaseRoll) {
                _phase = PhaseEnd;
                EndTurn();
            }
        }

        private void Advance(int seat, int steps) {
            int last = _board.Length - 1;
            int to = _pos[seat] + steps;
            // Overshooting is allowed: on a 30-cell board the last index is 29, so a player on 25
            // rolling 7 stops at 29 and finishes.
            if (to >= last) {
                _pos[seat] = last;
                _cursor = last;
                Talk($"{Name(seat)} доходит до клетки «{_board[last].Name}».");
                _game.OnFinish(this, seat);
                return;
            }

            _pos[seat] = to;
            _cursor = to;
            var cell = _board[to];
            Talk($"{Name(seat)} на клетке «{cell.Name}».");
            Land(seat);
        }

        /// <summary>
        /// Targets are clamped to the board, so a card sending a player on cell 2 back five steps
        /// leaves them on cell 0; reaching the last cell counts as a finish.
        /// </summary>
        private void JumpTo(int seat, int to, bool back) {
            int last = _board.Length - 1;
            if (to < 0) {
                to = 0;
            }

            if (to > last) {
                to = last;
            }

            _pos[seat] = to;
            _cursor = to;
            Talk($"{Name(seat)} {(back ? "отступает" : "переходит")} на клетку «{_board[to].Name}».");
            if (to == last) {
                _game.OnFinish(this, seat);
                return;
            }

            // The new cell is applied in full, so a card move or a gate bounce can chain into
            // another card, fight or bounce.
            Land(seat);
        }

        private void Land(int seat) {
            // A finish or dropout earlier in the same move ends the chain here.
            if (_over) {
                return;
            }

            var cell = _board[_pos[seat]];
            switch (cell.Kind) {
                // Each branch reads Amount according to the cell kind, so the same field is a
                // bonus, a loss, an enemy power or a required score.
                case CellKind.Bonus:
                    _main[seat] += cell.Amount;
                    Talk($"Удача: плюс {Numbers.Word(cell.Amount)} к счёту ({_game.MainWord}).");
                    _host.CueTo(seat, GameCue.Score);
                    break;
                case CellKind.Trap:
                    Hurt(seat, cell.Amount);
                    break;
                case CellKind.Fight:
                    Battle(seat, cell.Amount);
                    break;
                case CellKind.Rest:
                    // A rest or shop does not end the turn; the phase switch makes Roll stop short
                    // and wait for R, K or Enter.
                    _phase = PhaseChoice;
                    _restOffer = true;
                    Talk(ChoicePrompt());
                    break;
                case CellKind.Shop:
                    _phase = PhaseChoice;
                    _buyOffer = true;
                    Talk(ChoicePrompt());
                    break;
                case CellKind.Gate:
                    // With GateSpends the requirement is paid out of the main score, otherwise it
                    // is only checked and passing adds one; falling short sends the player three
                    // cells back, and the cell reached there is triggered again.
                    if (_main[seat] >= cell.Amount && _game.GateSpends) {
                        _main[seat] -= cell.Amount;
                        Talk($"Преграда «{cell.Name}» позади: потрачено {Numbers.Word(cell.Amount)} ({_game.MainWord}), осталось {Numbers.Word(_main[seat])}.");
                    } else if (_main[seat] >= cell.Amount) {
                        _main[seat]++;
                        Talk($"Преграда «{cell.Name}» позади: счёт {Numbers.Word(cell.Amount)} набран, плюс один сверху.");
                    } else {
                        // For example, a score of 3 at a gate needing 5 on cell 12 moves the
                        // player back to cell 9.
                        Talk($"«{cell.Name}»: нужно {Numbers.Word(cell.Amount)}, а у вас {Numbers.Word(_main[seat])}. Придётся вернуться.");
                        JumpTo(seat, _pos[seat] - 3, true);
                    }

                    break;
                case CellKind.Plain:
                    DrawCard(seat);
                    break;
                case CellKind.Start:
                    Talk("Начало дороги: тут всегда спокойно.");
                    break;
                // Moves to the last cell call OnFinish before Land is reached, so this branch
                // fires only for a finish cell placed elsewhere on the board.
                case CellKind.Finish:
                    _game.OnFinish(this, seat);
                    break;
            }
        }

        // === Привал и лавка: предложение приобрести, ход идёт дальше ===
        private string ChoicePrompt() => _restOffer
            ? $"Привал: Р — {_game.RestWord} за две {_game.GoldWord}, энтер — идти дальше."
            : $"Лавка: К — снаряжение за {Plural(_game.GoldWord, 15)}, энтер — идти дальше.";

        /// <summary>
        /// Costs two coins for three strength, and taking the rest ends the turn at once.
        /// </summary>
        private void Rest(int seat) {
            if (!_restOffer) {
                Talk("Отдыхать тут негде.");
                _host.Cue(GameCue.Refuse);
                return;
            }

            if (_gold[seat] < 2) {
                Talk($"На привал нужно две {_game.GoldWord}, а у вас {Numbers.Word(_gold[seat])}.");
                _host.Cue(GameCue.Refuse);
                return;
            }

            _gold[seat] -= 2;
            _hp[seat] += 3;
            Talk($"{Name(seat)} отдыхает: минус две {_game.GoldWord}, плюс три {_game.HpWord}. Теперь {Plural(_game.HpWord, _hp[seat])}.");
            _host.CueTo(seat, GameCue.Score);
            EndTurn();
        }

        /// <summary>
        /// Costs fifteen coins for four main score and ends the turn at once.
        /// </summary>
        private void Buy(int seat) {
            if (!_buyOffer) {
                Talk("Лавки тут нет.");
                _host.Cue(GameCue.Refuse);
                return;
            }

            if (_gold[seat] < 15) {
                Talk($"Снаряжение стоит {Plural(_game.GoldWord, 15)}, а у вас {Plural(_game.GoldWord, _gold[seat])}.");
                _host.Cue(GameCue.Refuse);
                return;
            }

            _gold[seat] -= 15;
            _main[seat] += 4;
            Talk($"{Name(seat)} покупает снаряжение: плюс четыре к счёту ({_game.MainWord}).");
            _host.CueTo(seat, GameCue.Score);
            EndTurn();
        }

        private void Hurt(int seat, int amount) {
            _hp[seat] -= amount;
            // The spoken remainder is floored at zero even when strength has gone negative.
            Talk($"Неприятность: минус {Plural(_game.HpWord, amount)}. Осталось {Numbers.Word(Math.Max(_hp[seat], 0))}.");
            _host.CueTo(seat, GameCue.Lose);
            if (_hp[seat] <= 0) {
                // Zero or below drops the seat out, which may end the match when only one player
                // is left.
                Out(seat);
            }
        }

        // === Бой на клетке ===
        // Победа приносит два к счёту и две монеты, поражение отнимает две силы.
        private void Battle(int seat, int power) {
            // The player's roll of two dice must reach the enemy power: against 7, a roll of 7 or
            // more wins.
            int roll = _rng.Next(1, 7) + _rng.Next(1, 7);
            Talk($"{Name(seat)} вступает в бой. Бросок {Numbers.Word(roll)} против {Numbers.Word(power)}.");
            if (roll >= power) {
                _main[seat] += 2;
                _gold[seat] += 2;
                Talk($"Победа: плюс два к счёту и две {_game.GoldWord}.");
                _host.CueTo(seat, GameCue.Win);
                return;
            }

            Talk("Противник сильнее.");
            Hurt(seat, 2);
        }

        private void DrawCard(int seat) {
            var cards = _game.MakeCards();
            // Drawn indexes go back on the bottom, so the deck keeps cycling in the same shuffled
            // order; a fresh shuffle happens only if the list is found empty.
            if (_deck.Count == 0) {
                ShuffleDeck();
            }

            int idx = _deck[0];
            _deck.RemoveAt(0);
            var card = cards[idx];
            Talk(card.Text);
            switch (card.Kind) {
                case CardKind.Gain:
                    _main[seat] += card.Amount;
                    Talk($"Плюс {Numbers.Word(card.Amount)} к счёту ({_game.MainWord}).");
                    break;
                case CardKind.Lose:
                    Hurt(seat, card.Amount);
                    break;
                case CardKind.Move:
                    // Move and Back go through JumpTo, so the target cell is applied too,
                    // including a finish.
                    JumpTo(seat, _pos[seat] + card.Amount, false);
                    break;
                case CardKind.Back:
                    JumpTo(seat, _pos[seat] - card.Amount, true);
                    break;
                case CardKind.Gold:
                    // Coins never go below zero: with 3 coins, an Amount of -5 leaves 0.
                    _gold[seat] = Math.Max(0, _gold[seat] + card.Amount);
                    Talk(card.Amount >= 0 ? $"Плюс {Plural(_game.GoldWord, card.Amount)}." : $"Минус {Plural(_game.GoldWord, -card.Amount)}.");
                    break;
                case CardKind.Rest:
                    _hp[seat] += card.Amount;
                    Talk($"Отдых: плюс {Plural(_game.HpWord, card.Amount)}.");
                    break;
                case CardKind.Battle:
                    Battle(seat, card.Amount);
                    break;
            }

            _deck.Add(idx);
        }

        // === Выбывший игрок ===
        private void Out(int seat) {
            // Repeated knockouts in one chain count only once.
            if (!_alive[seat]) {
                return;
            }

            _alive[seat] = false;
            // Strength is pinned to zero so score readouts never show a negative value for a
            // dropped-out seat.
            _hp[seat] = 0;
            Talk($"{Name(seat)} выбывает из похода.");
            _host.CueTo(seat, GameCue.Lose);
            CheckEnd();
        }

        private void CheckEnd() {
            if (_over) {
                return;
            }

            int alive = 0;
            int last = 0;
            for (int i = 0; i < _count; i++) {
                if (_alive[i]) {
                    alive++;
                    last = i;
                }
            }

            // When only one seat is left, that seat wins; if none is left, seat 0 is named, since
            // last keeps its initial value.
            if (alive <= 1) {
                Win(last);
            }
        }

        private void EndTurn() {
            if (_over) {
                return;
            }

            // Leaving the choice phase stops a later key press from treating the old rest or shop
            // offer as pending.
            if (_phase == PhaseChoice) {
                _phase = PhaseEnd;
            }

            int next = _turn;
            // Scans the seats after the current one in circle order and takes the first still in
            // play; with three seats on seat 2 and seat 0 out, seat 1 moves next. If no other seat
            // is alive, the loop lands back on the current seat.
            for (int i = 1; i <= _count; i++) {
                int cand = (_turn + i) % _count;
                if (_alive[cand]) {
                    next = cand;
                    break;
                }
            }

            StartTurn(next);
        }

        // === Компьютер ===
        private void BotLater() {
            if (!IsBot(_turn) || _over) {
                return;
            }

            _botThinking = true;
            // The bot acts after 0.8 seconds of host time, counted down in Tick.
            _botAt = 0.8;
        }

        private void BotStep() {
            _botThinking = false;
            if (_over) {
                return;
            }

            int me = _turn;
            if (!IsBot(me)) {
                return;
            }

            switch (_phase) {
                case PhaseRoll:
                    Roll();
                    break;
                case PhaseChoice:
                    // The bot rests only with at least ten coins and strength below the starting
                    // value, and shops only with twenty or more, so it keeps a reserve after
                    // paying.
                    if (_restOffer && _gold[me] >= 10 && _hp[me] < _game.StartHp) {
                        Rest(me);
                    } else if (_buyOffer && _gold[me] >= 20) {
                        Buy(me);
                    } else {
                        _phase = PhaseEnd;
                        EndTurn();
                    }

                    break;
                case PhaseEnd:
                    EndTurn();
                    break;
            }

            // A bot that stopped at a choice, or whose move passed the turn to another bot, needs
            // another step; this schedules it.
            if (!_over && IsBot(_turn)) {
                BotLater();
            }
        }

        internal void Win(int winner) {
            if (_over) {
                return;
            }

            _over = true;
            _phase = PhaseOver;
            // Counts every finished match in this session, whoever won; the count is read out on
            // exit.
            _wins++;
            Talk($"Поход окончен. Победил {Name(winner)}: {_game.WinReason}.");
            if (_online) {
                for (int seat = 0; seat < _count; seat++) {
                    bool mine = seat == winner;
                    // Online, every seat receives an award: the winner's call passes 12, 10, the
                    // win reason, 1, 0, 0, and every other seat's passes 2, 0, the lose reason, 0,
                    // 0, 1.
                    _host.AwardTo(seat, _game.Id, mine ? 12 : 2, mine ? 10 : 0, mine ? _game.WinReason : _game.LoseReason, mine ? 1 : 0, 0, mine ? 0 : 1);
                    _host.CueTo(seat, mine ? GameCue.Win : GameCue.Lose);
                }
            } else {
                bool win = winner == _human;
                _host.Cue(win ? GameCue.Win : GameCue.Lose);
                // Offline only one award is made, and it is judged from the human's seat even when
                // a bot or another hot-seat player won.
                _host.AwardPoints(_game.Id, win ? 12 : 2, win ? 10 : 0, win ? _game.WinReason : _game.LoseReason, win ? 1 : 0, 0, win ? 0 : 1);
            }

            Flush();
            // Narration is flushed before the question so the result is heard first; the answer
            // either starts a new match in this session or leaves the game.
            _host.AskContinue("Пойти в новый поход?", ok => {
                if (ok) {
                    Restart();
                    Flush();
                } else {
                    _host.Say($"Выходим из «{_game.Info.Title}». Походов пройдено: {Numbers.Word(_wins)}.", true);
                    _host.Exit();
                }
            });
        }

        private void Restart() {
            _over = false;
            // Rebuilds the starting state with the seat count, difficulty and mode from the last
            // Start; the options are not read again.
            int hp0 = _game.StartHp + (_pace == 0 ? 4 : _pace == 2 ? -2 : 0);
            int gold0 = Math.Max(1, _game.StartGold + (_pace == 0 ? 3 : _pace == 2 ? -2 : 0));
            for (int i = 0; i < _count; i++) {
                _alive[i] = true;
                _pos[i] = 0;
                _hp[i] = hp0;
                _gold[i] = gold0;
                _main[i] = _game.StartMain;
            }

            _chaser = -1;
            // Invalidates any Roll still unwinding from the previous match so it will not end a
            // turn in the new one.
            _generation++;
            ShuffleDeck();
            Talk("Новый поход. Все на первой клетке.");
            StartTurn(0);
        }

        // === Команды ===
        public void Key(GameKey k) {
            // After the end only F1 still works; every other key repeats the prompt to answer the
            // continue question.
            if (_over) {
                if (k.Code == KeyCode.F1) {
                    Talk(Help);
                } else {
                    Talk("Поход кончен. Ответьте на окно: пойти ещё?");
                }

                Flush();
                return;
            }

            if (k.Code == KeyCode.Char) {
                char letter = char.ToLowerInvariant(k.Ch);
                switch (letter) {
                    // Both Latin and Cyrillic letters are accepted after lowercasing; whether the
                    // rest or purchase is actually possible is checked inside Rest and Buy.
                    case 'r' or 'р':
                        if (Act()) {
                            Rest(_turn);
                        } else {
                            Refused();
                        }

                        break;
                    case 'k' or 'к':
                        if (Act()) {
                            Buy(_turn);
                        } else {
                            Refused();
                        }

                        break;
                }

                Flush();
                return;
            }

            switch (k.Code) {
                case KeyCode.Enter:
                // One key drives the whole turn: it rolls, skips a rest or shop offer, or passes
                // an already finished turn.
                case KeyCode.Space:
                    if (!Act()) {
                        Refused();
                    } else if (_phase == PhaseRoll) {
                        Roll();
                    } else if (_phase == PhaseChoice) {
                        Talk("Идём дальше.");
                        EndTurn();
                    } else if (_phase == PhaseEnd) {
                        EndTurn();
                    }

                    break;
                case KeyCode.Left:
                    MoveCursor(-1);
                    break;
                case KeyCode.Right:
                    MoveCursor(1);
                    break;
                case KeyCode.Up:
                    MoveCursor(-5);
                    break;
                case KeyCode.Down:
                    MoveCursor(5);
                    break;
                case KeyCode.F1:
                    Talk(Help);
                    break;
                case KeyCode.F2:
                    SayCell();
                    break;
                case KeyCode.F3:
                    // F3 describes the player at this keyboard: the host's seat online, whoever is
                    // moving in hot-seat, otherwise the human.
                    SayMine(_online ? _host.Seat : _hotseat ? _turn : _human);
                    break;
                case KeyCode.F4:
                    SayScore();
                    break;
                case KeyCode.F5:
                    DoHint();
                    break;
                case KeyCode.F7:
                    Talk(_last.Length > 0 ? "Последнее: " + _last : "Пока ничего не было.");
                    break;
            }

            Flush();
        }

        // === Время ===
        public void Tick(double dt) {
            // Time keeps accumulating even after the match is over.
            _time += dt;
            if (_over || !_botThinking) {
                return;
            }

            // Bot moves happen here rather than inside key handling, so human and bot turns are
            // paced by the host clock.
            _botAt -= dt;
            if (_botAt > 0) {
                return;
            }

            BotStep();
            Flush();
        }

        private bool Act() => CanAct && _phase != PhaseOver;

        private void Refused() {
            Talk(_over ? "Поход кончен." : (_online ? "Сейчас ход не ваш." : "Не ваш ход."));
            _host.Cue(GameCue.Refuse);
        }

        // === Курсор по клеткам ===
        private void MoveCursor(int delta) {
            int n = _board.Length;
            // The cursor wraps around both ends; C# remainder keeps the sign, so adding n again
            // makes it non-negative: on 30 cells, 0 minus 5 gives 25.
            _cursor = ((_cursor + delta) % n + n) % n;
            Talk("«" + _board[_cursor].Name + "»");
            _host.Cue(GameCue.Cursor);
        }

        // === F2: что на клетке под курсором и что будет, если встать ===
        private void SayCell() {
            var cell = _board[_cursor];
            string what = cell.Kind switch {
                CellKind.Bonus => "удача: плюс " + Numbers.Word(cell.Amount) + " к счёту",
                CellKind.Trap => "неприятность: минус " + Numbers.Word(cell.Amount),
                CellKind.Fight => "бой с противником силы " + Numbers.Word(cell.Amount),
                CellKind.Rest => "привал: можно отдохнуть",
                CellKind.Shop => "лавка: можно купить снаряжение",
                CellKind.Gate => "преграда: нужно " + Numbers.Word(cell.Amount),
                CellKind.Finish => "конец дороги",
                CellKind.Start => "начало дороги",
                _ => "пустая дорога: случайная встреча",
            };
            var parts = new List<string> {
                "«" + cell.Name + "», " + what,
            };
            // Lists every seat still in play that stands on the cursor's cell after the cell
            // description.
            for (int i = 0; i < _count; i++) {
                if (_alive[i] && _pos[i] == _cursor) {
                    parts.Add("тут " + Name(i));
                }
            }

            Talk(string.Join(", ", parts) + ".");
        }

        // === F3: где вы и что за спиной ===
        private void SayMine(int seat) {
            Talk($"{Name(seat)} на клетке «{_board[_pos[seat]].Name}», {Numbers.Word(_pos[seat])} от начала. "
                 + $"Счёт: {Numbers.Word(_main[seat])} ({_game.MainWord}). {Label(_game.HpWord)}: {Numbers.Word(_hp[seat])}. {Label(_game.GoldWord)}: {Numbers.Word(_gold[seat])}.");
            if (_game.HasChaser) {
                // The gap is the player's cell minus the chase's cell, floored at zero when
                // caught; before the chase appears (-1) this reads one more than the player's
                // index.
                Talk($"{_game.ChaserWord} позади на {Numbers.Items(Math.Max(_pos[seat] - _chaser, 0), "клетка", "клетки", "клеток", true)}.");
            }
        }

        // === F4: счёт всех и где кто стоит ===
        private void SayScore() {
            var parts = new List<string>();
            for (int i = 0; i < _count; i++) {
                // Cell numbers are 1-based here, unlike the distance from the start given by F3.
                parts.Add($"{Name(i)}: счёт {Numbers.Word(_main[i])}, {Label(_game.HpWord)} {Numbers.Word(_hp[i])}, {Label(_game.GoldWord)} {Numbers.Word(_gold[i])}, " + $"клетка {Numbers.Word(_pos[i] + 1)}");
            }

            Talk("Поход — " + string.Join("; ", parts) + ".");
        }

        private void DoHint() {
            int me = _online ? _host.Seat : _hotseat ? _turn : _human;
            // Hint text depends only on which offer is open, not on the actual strength or coins.
            if (_phase == PhaseChoice && (_turn == me || _hotseat)) {
                Talk(_restOffer
                    ? $"Подсказка: {_game.HpWord} на исходе — отдохните, Р."
                    : "Подсказка: скопилось на снаряжение — покупайте, К.");
            } else if (_over) {
                Talk("Поход кончен.");
            } else if (_turn == me || _hotseat) {
                Talk($"Подсказка: бросайте кубики, энтер. Счёт {Numbers.Word(_main[me])}, {Label(_game.HpWord)} {Numbers.Word(_hp[me])}.");
            } else {
                Talk($"Подсказка: сейчас ход {Name(_turn)}.");
            }
        }

        public string Help => _game.Info.Title + ". "
            + "Энтер — бросить кубики и передать ход. Стрелки водят курсор по клеткам: вправо и влево на одну, вверх и вниз на пять. "
            + "Эф1 — справка, Эф2 — клетка под курсором, Эф3 — где вы и что у вас, Эф4 — счёт всего похода, Эф5 — подсказка, Эф7 — последнее событие. "
            + "На привале Р — отдохнуть, в лавке К — купить снаряжение. "
            + $"Главный счёт похода — {_game.MainWord}, ещё важны {_game.HpWord} и {_game.GoldWord}.";

        public string Status {
            get {
                if (_over) {
                    return "Поход окончен";
                }

                var parts = new List<string>();
                for (int i = 0; i < _count; i++) {
                    // Dropped-out seats keep their score but show an out marker instead of a cell.
                    parts.Add($"{Name(i)} {_main[i]}" + (_alive[i] ? $" (клетка {_pos[i] + 1})" : " (выбыл)"));
                }

                return "Ход: " + Name(_turn) + ". " + string.Join(", ", parts);
            }
        }

        // === Рисунок: клетки дороги сеткой ===
        public void Render(IVisualSurface s, double time) {
            s.Clear(0xFF14202B);
            int cols = 10;
            double margin = 20;
            // Ten columns with rows rounded up: 30 cells fill 3 rows and 31 fill 4; the square
            // size is the smaller fit for width and height.
            int rows = (_board.Length + cols - 1) / cols;
            double cell = Math.Min((s.Width - margin * 2) / cols, (s.Height - margin * 2) / Math.Max(rows, 1));
            for (int i = 0; i < _board.Length; i++) {
                int row = i / cols;
                int col = i % cols;
                double x = margin + col * cell;
                double y = margin + row * cell;
                // Each cell kind gets its own fill colour, and the cursor cell gets a thicker,
                // brighter border.
                uint fill = _board[i].Kind switch {
                    CellKind.Bonus => 0xFF2E5D3A,
                    CellKind.Trap => 0xFF5D2E2E,
                    CellKind.Fight => 0xFF5D3A2E,
                    CellKind.Rest => 0xFF2E4A5D,
                    CellKind.Shop => 0xFF4A3A5D,
                    CellKind.Gate => 0xFF5D5A2E,
                    CellKind.Finish => 0xFF7A5D1E,
                    CellKind.Start => 0xFF3A4A3A,
                    _ => 0xFF243040,
                };
                s.Rect(x + 2, y + 2, cell - 4, cell - 4, fill, i == _cursor ? 0xFFFFFFFF : 0xFF101820, i == _cursor ? 3 : 1);
                s.Text(x + cell / 2, y + cell / 2, (i + 1).ToString(), 0xFFB0C4D8, cell * 0.3);
                for (int j = 0; j < _count; j++) {
                    if (!_alive[j] || _pos[j] != i) {
                        continue;
                    }

                    // Up to four tokens share a cell in quadrants: even seats sit left and odd
                    // seats right, seats 0 and 1 on the upper half and seats 2 and 3 on the lower.
                    double px = x + cell * (0.25 + 0.25 * (j % 2));
                    double py = y + cell * (j < 2 ? 0.28 : 0.72);
                    s.Circle(px, py, cell * 0.13, PlayerColor(j), 0xFF000000, 0);
                }
            }

            if (_game.HasChaser && _chaser >= 0) {
                // The chase can run past the board, so its mark is drawn on the last cell at most.
                int cindex = Math.Min(_chaser, _board.Length - 1);
                double cx = margin + (cindex % cols) * cell + cell / 2;
                double cy = margin + (cindex / cols) * cell + cell * 0.85;
                s.Text(cx, cy, "!", 0xFFFF7043, cell * 0.4, true, true);
            }

            s.Text(s.Width / 2, s.Height - 10, _game.Info.Title, 0xFF90A4B8, 14);
        }

        private static uint PlayerColor(int seat) => seat switch {
            0 => 0xFF4FC3F7,
            1 => 0xFFFF8A65,
            2 => 0xFF81C784,
            _ => 0xFFBA68C8,
        };

        public void Dispose() {
        }
    }
}
