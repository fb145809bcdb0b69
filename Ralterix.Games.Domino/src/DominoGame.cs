/*
 * Runs a two-seat domino round, or a match to 101 points, on top of the host's speech, cue, status
 * and award calls. DominoGame only describes the game and creates one Session per host. The
 * Session holds the round state: both hands, the bazaar, the table chain and its two open ends,
 * whose turn it is, the pass counter and the pending end question. Start reads the setup and
 * deals. Key presses go to guarded actions (Act, PlayEnd, DrawFromBazaar) that call Place. Place
 * puts a tile down and hands over through AfterMove to Advance, which deals with a seat that
 * cannot play, drives the computer seat through BotTurn, and ends the round in RoundOver, whose
 * continue callback deals again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Domino
{
    // Domino for two: tiles with pips, the bazaar and the two open ends of the table.
    public sealed class DominoGame : IGameModule
    {
        /// <summary>
        /// Serves both as the module Id and as the game key passed with every award in RoundOver.
        /// </summary>
        public const string GameId = "domino";

        public string Id => GameId;

        public GameInfo Info => InfoCard;

        /// <summary>
        /// Each call builds an independent Session bound to the given host; sessions share only the
        /// static random generator and word table.
        /// </summary>
        public IGameSession CreateSession(IGameHost host) => new Session(host);

        /// <summary>
        /// Start reads these by key with Get and default 0, and only index 1 switches anything on:
        /// set=1 gives the nine set and match=1 the match to 101. Any other stored value falls back
        /// to the classic single-round game.
        /// </summary>
        public IReadOnlyList<GameOption> Options { get; } =
        [
            new GameOption
            {
                Key = "set",
                Title = "Набор",
                Values = new[] { "до шести, двадцать восемь костяшек", "до девяти, пятьдесят пять костяшек" },
                Default = 0,
                Note = "Классический набор — до шести, двадцать восемь костяшек. Большой набор до девяти идёт дольше и оставляет больше простора для расчёта.",
            },
            new GameOption
            {
                Key = "match",
                Title = "Партия",
                Values = new[] { "одна раздача", "до ста одного очка" },
                Default = 0,
                Note = "Одна раздача — сыграли и посчитали. Партия до ста одного очка складывается из раздач: очки записываются, пока кто-то не наберёт сто один.",
            },
        ];

        /// <summary>
        /// This list is descriptive only. The real keys are dispatched in Session.Key, which also
        /// accepts the Cyrillic л, п and б beside l, p and b.
        /// </summary>
        public IReadOnlyList<GameAction> Actions { get; } =
        [
            GameAction.Letter("left", "Положить слева", 'l', "Костяшка приставляется к левому концу стола."),
            GameAction.Letter("right", "Положить справа", 'p', "Костяшка приставляется к правому концу стола."),
            GameAction.Letter("draw", "Взять из базара", 'b', "Когда подходящей костяшки нет, берёте из базара."),
            GameAction.Special("table", "Что на столе", KeyCode.F2, ""),
            GameAction.Special("hand", "Свои костяшки", KeyCode.F3, "Читает руку и говорит, какие костяшки куда подходят."),
            GameAction.Special("score", "Счёт и правила партии", KeyCode.F4, ""),
            GameAction.Special("hint", "Подсказка", KeyCode.F5, ""),
        ];

        /// <summary>
        /// Static so that SayScore can speak its Rules text from inside a session; Info returns
        /// this same object.
        /// </summary>
        public static readonly GameInfo InfoCard = new GameInfo
        {
            Id = GameId,
            Title = "Домино",
            Author = "Клуб настольных игр",
            Summary = "Классическое домино на двоих: костяшки с точками, базар и два открытых конца стола.",
            MinPlayers = 2,
            MaxPlayers = 2,
            Genres = new[] { "настольные", "классика" },
            MinLevel = 1,
            HasBot = true,
            HotSeatAllowed = true,
            Online = true,
            Rules = "Играют двое. Костяшки — это пластинки с двумя числами от пусто до шесть: пусто-пусто, пусто-один и так дальше до шесть-шесть, всего двадцать восемь штук. В большой игре набор идёт до девять-девять. Каждому сдают по семь костяшек, остальные лежат в базаре. Первым ходит тот, у кого старший дубль, — дубль это костяшка с двумя одинаковыми числами; если дублей ни у кого нет, ходит тот, у кого легче рука. Первой на стол ложится любая костяшка по выбору ходящего. Дальше костяшку приставляют к одному из двух открытых концов стола: число на конце должно совпасть с числом на костяшке. За ход ставят одну костяшку. Отвечает всегда второе число приставленной костяшки — оно и становится новым концом. Если подходящей костяшки нет, берут из базара — по одной, пока не появится чем ходить. Когда базар пуст и ходить нечем, ход переходит к сопернику. Два пропуска подряд — рыба, раздача кончается. Кто выложил все свои костяшки, тот сказал «домино» и записывает себе очки, оставшиеся на руках у соперника. При рыбе выигрывает тот, у кого легче рука, и тоже записывает себе очки соперника. Очки считают по точкам: пусто — ноль, дальше по числу точек на костяшке. Игра идёт до ста одного очка или одну раздачу — это настройка партии.",
            RulesForSighted = RuleCard.Body,
            Version = "0.1",
        };

        /// <summary>
        /// Per-host game state plus the input, turn, computer and drawing logic. It works with
        /// exactly two seats, 0 and 1, so every turn change is written as 1 - _turn.
        /// </summary>
        private sealed class Session : IGameSession, IDisposable, ITurnGame
        {
            private readonly IGameHost _host;
            /// <summary>
            /// Highest pip number in the set, 6 or 9. It is fixed in Start and used by NewRound to
            /// build the tiles.
            /// </summary>
            private int _max = 6;
            private bool _matchTo101;
            private bool _hotseat;
            private int _botLevel = 2;

            // One hand per seat; seat 0 is the device's own player offline.
            private readonly List<Tile>[] _hands = { new List<Tile>(), new List<Tile>() };
            /// <summary>
            /// Undealt tiles, shuffled once per round; tiles always leave from the end through
            /// Take.
            /// </summary>
            private readonly List<Tile> _bazaar = new List<Tile>();
            /// <summary>
            /// The chain on the table from left to right. Each tile is stored turned so that its
            /// inner number meets its neighbour's, so _table[0].A is the left end and the last
            /// tile's B is the right end.
            /// </summary>
            private readonly List<Tile> _table = new List<Tile>();
            /// <summary>
            /// Both ends are -1 while the table is empty; callers check _table.Count before reading
            /// them, and Fits ignores them then.
            /// </summary>
            private int _leftEnd = -1;
            private int _rightEnd = -1;
            private int _turn;
            /// <summary>
            /// Selected index in the hand of the seat on turn. It is reset to 0 each round and
            /// clamped wherever it is read, since it can lag behind the hand.
            /// </summary>
            private int _sel;
            private bool _over;
            /// <summary>
            /// Counts consecutive passes. AfterMove resets it after every placement, and two in a
            /// row end the round as fish in Advance or Pass.
            /// </summary>
            private int _passes;
            // A tile that fits both ends waits here until the player names the end.
            private bool _askEnd;
            /// <summary>
            /// Index into Hand of the tile waiting for an end; it means something only while
            /// _askEnd is true.
            /// </summary>
            private int _askTile = -1;
            /// <summary>
            /// Running points per seat. Only a finished match to 101 clears them, so in
            /// single-round mode they keep adding up across replayed rounds.
            /// </summary>
            private readonly int[] _points = new int[2];
            /// <summary>
            /// Rounds won per seat; only RoundOver touches it, by incrementing.
            /// </summary>
            private readonly int[] _rounds = new int[2];
            private int _games;
            private double _t;
            private bool _online;
            // Cursor of a seat that browses its hand out of turn.
            private readonly int[] _look = new int[2];

            public Session(IGameHost host) => _host = host;

            /// <summary>
            /// Always the hand of the seat on turn, whoever pressed the key.
            /// </summary>
            private List<Tile> Hand => _hands[_turn];

            /// <summary>
            /// True when a person controls the seat on turn: any seat online or in hot seat, but
            /// only seat 0 against the computer.
            /// </summary>
            private bool Mine => _online || _hotseat || _turn == 0;

            /// <summary>
            /// The seat a key press speaks for. Online it is the host's seat clamped to 0 or 1;
            /// offline it is the seat on turn, so AskingTurn is always true offline.
            /// </summary>
            private int AskSeat => _online ? Math.Clamp(_host.Seat, 0, 1) : _turn;

            private List<Tile> AskHand => _hands[AskSeat];

            private bool AskingTurn => AskSeat == _turn;

            /// <summary>
            /// Online, a seat browsing out of turn uses its own _look entry, so it never moves the
            /// selection of the player who is moving.
            /// </summary>
            private int Cursor
            {
                get => AskingTurn ? _sel : _look[AskSeat];
                set
                {
                    if (AskingTurn) _sel = value; else _look[AskSeat] = value;
                }
            }

            /// <summary>
            /// Player names come from the host only online and only for a seat inside the player
            /// list; otherwise the generic seat names are used.
            /// </summary>
            private string Name(int seat) => _online && seat >= 0 && seat < _host.Players.Count ? _host.Players[seat]
                : seat == 0 ? "Первый игрок" : "Второй игрок";
            /// <summary>
            /// Who, Whose, ToWhom and PlacedWords give the same seat in the grammatical form each
            /// sentence needs. Each one chooses between online names, hot-seat seat names and
            /// you-versus-computer wording.
            /// </summary>
            private string Who(int seat) => _online ? Name(seat)
                : _hotseat ? seat == 0 ? "Первый игрок" : "Второй игрок"
                : seat == 0 ? "Вы" : "Компьютер";
            private string Whose(int seat) => _online ? "у игрока " + Name(seat)
                : _hotseat ? seat == 0 ? "у первого игрока" : "у второго игрока"
                : seat == 0 ? "у вас" : "у компьютера";
            // The dative, for "count goes to" — who a verdict is recorded on.
            private string ToWhom(int seat) => _online ? Name(seat)
                : _hotseat ? seat == 0 ? "первому игроку" : "второму игроку"
                : seat == 0 ? "вам" : "компьютеру";
            private string PlacedWords(int seat) => _online ? Name(seat) + " ставит костяшку"
                : _hotseat ? seat == 0 ? "Первый игрок выложил" : "Второй игрок выложил"
                : seat == 0 ? "Вы выложили" : "Компьютер выложил";

            /// <summary>
            /// Clamping keeps the index in range, so -1 or a value above nine reads as the nearest
            /// word instead of throwing.
            /// </summary>
            private static string NumName(int n) => NumWords[Math.Clamp(n, 0, NumWords.Length - 1)];

            private static string Pair(Tile t) => NumName(t.A) + "-" + NumName(t.B);

            private static string TileSpeech(Tile t) => (t.Double ? "дубль " : "костяшка ") + Pair(t);

            private static string List(List<Tile> tiles) => string.Join(", ", tiles.Select(Pair));

            private static int Sum(List<Tile> t) => t.Sum(x => x.Sum);

            private string EndsLine() => _table.Count == 0 ? "Стол пуст."
                : $"Открытые концы: слева {NumName(_leftEnd)}, справа {NumName(_rightEnd)}.";

            /// <summary>
            /// Built fresh from current state on every read; the hand count given is that of the
            /// seat on turn.
            /// </summary>
            public string Status
            {
                get
                {
                    if (_over) return "Раздача закончена — открыто окно продолжения";
                    string who = _online ? "Ходит " + Name(_turn)
                        : _hotseat ? Who(_turn).ToLowerInvariant() + " ходит"
                        : _turn == 0 ? "Ваш ход" : "Ход компьютера";
                    string ends = _table.Count == 0 ? "стол пуст"
                        : "концы: слева " + NumName(_leftEnd) + ", справа " + NumName(_rightEnd);
                    return $"{who}. {ends}. На столе {_table.Count}, в руке {Hand.Count}, "
                        + $"в базаре {_bazaar.Count}. Очки: {_points[0]} и {_points[1]}.";
                }
            }

            public string Help =>
                "Домино. Стрелка влево и вправо перебирает костяшки в руке, каждая называется словами. Энтер ставит выбранную костяшку. "
                + "Если она подходит к обоим концам, игра спросит, куда ставить: Эл — на левый конец, Пэ — на правый. "
                + "Бэ — взять костяшку из базара, когда ходить нечем. Пробел снимает вопрос о конце. Эф2 — что на столе. "
                + "Эф3 — свои костяшки и куда они подходят. Эф4 — счёт и правила партии. Эф5 — подсказка. Эф1 — эта справка. "
                + "Эскейп — выход с подтверждением.";

            /// <summary>
            /// Returns -1 once the round is over, so no seat is reported as on turn while the
            /// continue prompt is open.
            /// </summary>
            public int TurnSeat => _over ? -1 : _turn;

            /// <summary>
            /// Reads the setup once: the hot-seat and online flags, the bot level clamped to 1..3,
            /// and the set and match option indices. Then it deals the first round.
            /// </summary>
            public void Start()
            {
                GameSetup setup = _host.Setup;
                _hotseat = setup.HotSeat;
                _online = setup.IsOnline;
                _botLevel = Math.Clamp(setup.BotLevel, 1, 3);
                _max = setup.Get("set", 0) == 1 ? 9 : 6;
                _matchTo101 = setup.Get("match", 0) == 1;
                NewRound();
            }

            /// <summary>
            /// Deals and opens a round; it is called from Start and from the continue callback in
            /// RoundOver. Hands, table, ends, passes, selection and the pending question are reset,
            /// while points and won rounds carry over.
            /// </summary>
            private void NewRound()
            {
                _hands[0].Clear();
                _hands[1].Clear();
                _bazaar.Clear();
                _table.Clear();
                _leftEnd = _rightEnd = -1;
                _over = false;
                _askEnd = false;
                _askTile = -1;
                _passes = 0;
                _sel = 0;

                // 0 0..0 6, 1 1..1 6, ... : 28 tiles for the classic game, 55 for
                // the nine.
                for (int a = 0; a <= _max; a++)
                    for (int b = a; b <= _max; b++) _bazaar.Add(new Tile(a, b));
                // The bazaar is shuffled once; every later deal and draw takes from its end, so
                // the draw order is the shuffled order.
                Shuffle(_bazaar);
                // Seven passes of one tile per seat, alternating between seats. With 28 tiles this
                // leaves 14 in the bazaar, and with 55 it leaves 41.
                for (int i = 0; i < 7; i++)
                    for (int p = 0; p < 2; p++) _hands[p].Add(Take(_bazaar));
                _games++;

                // First down is the highest double; with no double, the lighter hand leads.
                int lead = -1, best = -1;
                // The strict comparison keeps the first double found, but each double exists only
                // once, so at most one seat holds the highest. Example: seat 0 holds 2-2 and seat
                // 1 holds 5-5 and 1-1; best ends at 5 and seat 1 leads.
                for (int p = 0; p < 2; p++)
                    foreach (var t in _hands[p])
                        if (t.Double && t.A > best) { best = t.A; lead = p; }

                string opening;
                if (lead >= 0)
                {
                    _turn = lead;
                    opening = _online
                        ? $"Старший дубль — {NumName(best)}-{NumName(best)}. {Name(lead)} начинает."
                        : $"{Whose(lead)} старший дубль — {NumName(best)}-{NumName(best)}. {Who(lead)} начинает.";
                }
                else
                {
                    // Equal pip totals give the lead to seat 0.
                    _turn = Sum(_hands[0]) <= Sum(_hands[1]) ? 0 : 1;
                    opening = "Дублей ни у кого нет: начинает тот, у кого легче рука. " + Who(_turn) + " начинает.";
                }

                _host.Say("Домино. Набор до " + NumName(_max) + ", "
                    + (_matchTo101 ? "партия до ста одного очка. " : "одна раздача. ")
                    + $"Каждому по семь костяшек, в базаре {_bazaar.Count}. {opening} "
                    + "Первая костяшка ложится любая по выбору — её и называйте.", true);
                if (_online)
                    _host.Say("Партия по сети. За столом: " + string.Join(", ", _host.Players)
                        + ". Костяшки в руке слышите только вы, ход переходит сам.", true);
                _host.Status(Status);
                _host.Log("Новая раздача в домино.");
                // Online, only the seat on turn hears the opening hand. Offline, the computer
                // moves at once if it leads; otherwise the person on turn hears their hand.
                if (_online) _host.SayTo(_turn, HandLine() + " " + EndsLine(), false);
                else if (!Mine) BotTurn("");
                else _host.Say(HandLine() + " " + EndsLine(), false);
            }

            /// <summary>
            /// Fisher–Yates shuffle: each position from the back swaps with a random index in 0..i,
            /// giving every order an equal chance under the shared Rng.
            /// </summary>
            private static void Shuffle(List<Tile> tiles)
            {
                for (int i = tiles.Count - 1; i > 0; i--)
                {
                    int j = Rng.Next(i + 1);
                    (tiles[i], tiles[j]) = (tiles[j], tiles[i]);
                }
            }

            /// <summary>
            /// Removes from the end so no elements shift. On an empty list the indexer throws, so
            /// every caller checks Count first.
            /// </summary>
            private static Tile Take(List<Tile> from)
            {
                Tile t = from[from.Count - 1];
                from.RemoveAt(from.Count - 1);
                return t;
            }

            // ---------------- input ----------------

            public void Key(GameKey k)
            {
                // Keys are only routed here; each target method checks the turn, the round state
                // and any pending question itself.
                switch (k.Code)
                {
                    case KeyCode.Left:
                        Move(-1, k.Shift);
                        break;
                    case KeyCode.Right:
                        Move(1, k.Shift);
                        break;
                    case KeyCode.Enter:
                        Act();
                        break;
                    case KeyCode.Space:
                        Cancel();
                        break;
                    case KeyCode.Char:
                        switch (k.Ch)
                        {
                            // Latin and Cyrillic letters map to the same action, so either
                            // keyboard layout works.
                            case 'l':
                            case 'л':
                                PlayEnd(0);
                                break;
                            case 'p':
                            case 'п':
                                PlayEnd(1);
                                break;
                            case 'b':
                            case 'б':
                                DrawFromBazaar();
                                break;
                        }
                        break;
                    case KeyCode.F2:
                        SayTable();
                        break;
                    case KeyCode.F3:
                        SayHand();
                        break;
                    case KeyCode.F4:
                        SayScore();
                        break;
                    case KeyCode.F5:
                        Hint();
                        break;
                    case KeyCode.Help:
                    case KeyCode.F1:
                        _host.Say(Help, true);
                        break;
                }
            }

            /// <summary>
            /// Moves the asking seat's cursor; Shift lets it wrap around. Without Shift, stepping
            /// past an edge plays an error cue and rereads the hand without moving.
            /// </summary>
            private void Move(int delta, bool throughEdge)
            {
                int seat = AskSeat;
                List<Tile> hand = AskHand;
                if (hand.Count == 0)
                {
                    _host.SayTo(seat, "В руке пусто.", true);
                    return;
                }

                // The stored cursor may be stale after the hand changed, so it is clamped before
                // the step is added.
                int next = Math.Clamp(Cursor, 0, hand.Count - 1) + delta;
                if (next < 0 || next >= hand.Count)
                {
                    if (!throughEdge)
                    {
                        _host.Cue(GameCue.Error);
                        _host.SayTo(seat, (delta > 0 ? "Конец руки. " : "Начало руки. ") + HandSpeech(), true);
                        return;
                    }
                    // Wraps in both directions: with 5 tiles, -1 becomes (-1 % 5 + 5) % 5 = 4, and
                    // 5 becomes 0.
                    next = (next % hand.Count + hand.Count) % hand.Count;
                }

                Cursor = next;
                // Moving off the tile that raised the end question drops the question, so L and P
                // act on the new selection again.
                if (AskingTurn) _askEnd = false;
                _host.Cue(GameCue.Move);
                _host.SayTo(seat, HandSpeech(), true);
                _host.Status(Status);
            }

            /// <summary>The asking seat's hand at its cursor; with turn, the hand of the seat on turn at the shared selection.</summary>
            private string HandSpeech(bool turn = false)
            {
                // With turn set, Advance can read the mover's hand at _sel online, whichever
                // seat's key led there.
                List<Tile> hand = turn ? Hand : AskHand;
                if (hand.Count == 0) return "В руке пусто.";
                int index = Math.Clamp(turn ? _sel : Cursor, 0, hand.Count - 1);
                Tile t = hand[index];
                string fit = _table.Count == 0 ? " Стол пуст — её можно ставить сразу." : FitSpeech(t);
                return $"{index + 1} из {hand.Count}: {TileSpeech(t)}.{fit}";
            }

            /// <summary>
            /// Meaningful only with a non-empty table, and callers test _table.Count first.
            /// </summary>
            private string FitSpeech(Tile t)
            {
                bool l = t.Has(_leftEnd);
                bool r = t.Has(_rightEnd);
                if (l && r) return $" Подходит к обоим концам: слева {NumName(_leftEnd)}, справа {NumName(_rightEnd)}.";
                if (l) return " Подходит к левому концу: там " + NumName(_leftEnd) + ".";
                if (r) return " Подходит к правому концу: там " + NumName(_rightEnd) + ".";
                return $" Не подходит: слева {NumName(_leftEnd)}, справа {NumName(_rightEnd)}.";
            }

            /// <summary>
            /// The order of checks matters: finished round, someone else's turn, pending end
            /// question, empty hand, nothing to play, then placement. Place gets end -1, so a tile
            /// that fits both ends raises the question instead of being put down.
            /// </summary>
            private void Act()
            {
                if (_over)
                    _host.Say("Раздача закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", true);
                else if (!Mine)
                    _host.Say("Сейчас ход " + (_hotseat ? "другого игрока" : "компьютера") + ".", true);
                else if (_online && !AskingTurn)
                    _host.SayTo(AskSeat, "Сейчас ходит " + Name(_turn) + " — дождитесь своего хода.", true);
                else if (_askEnd)
                    _host.SayTo(AskSeat, "Куда поставить " + Pair(Hand[_askTile]) + "? Эл — на левый конец, Пэ — на правый. Пробел — отменить.", true);
                else if (Hand.Count == 0)
                    _host.SayTo(AskSeat, "В руке пусто.", true);
                else if (!CanMoveNow())
                    PromptDraw();
                else
                    Place(Math.Min(_sel, Hand.Count - 1), -1);
            }

            /// <summary>
            /// Space clears a pending end question; otherwise it just rereads the current tile.
            /// </summary>
            private void Cancel()
            {
                if (_askEnd)
                {
                    _askEnd = false;
                    _askTile = -1;
                    _host.Cue(GameCue.Move);
                    _host.SayTo(AskSeat, "Понял, никуда не ставим. " + HandSpeech(), true);
                }
                else _host.SayTo(AskSeat, HandSpeech(), true);
            }

            // ---------------- the turn ----------------

            private bool Fits(Tile t) => _table.Count == 0 || t.Has(_leftEnd) || t.Has(_rightEnd);

            /// <summary>
            /// CanPlay tests any given seat. CanMoveNow tests the seat on turn and is true on an
            /// empty table even when the hand is empty.
            /// </summary>
            private bool CanPlay(int seat) => _hands[seat].Any(Fits);

            private bool CanMoveNow() => _table.Count == 0 || Hand.Any(Fits);

            /// <summary>
            /// end is -1 when no end was chosen, 0 for left and 1 for right. Every refusal, and the
            /// end question, returns before the table or hand changes.
            /// </summary>
            private void Place(int index, int end)
            {
                if (index < 0 || index >= Hand.Count) return;
                Tile t = Hand[index];

                if (_table.Count > 0)
                {
                    bool l = t.Has(_leftEnd);
                    bool r = t.Has(_rightEnd);
                    if (!l && !r)
                    {
                        _host.Cue(GameCue.Error);
                        _host.SayTo(_turn, $"{TileSpeech(t)} не подходит: слева {NumName(_leftEnd)}, "
                            + $"справа {NumName(_rightEnd)}.", true);
                        return;
                    }
                    // Only an unchosen end with both ends matching asks. The index is kept in
                    // _askTile, and a later L or P calls back here with that index and a real end.
                    if (l && r && end < 0)
                    {
                        _askEnd = true;
                        _askTile = index;
                        _host.Cue(GameCue.Question);
                        _host.SayTo(_turn, $"{TileSpeech(t)} подходит к обоим концам: слева {NumName(_leftEnd)}, "
                            + $"справа {NumName(_rightEnd)}. Куда ставить? Эл — на левый, Пэ — на правый.", true);
                        return;
                    }
                    // With only one matching end the choice is automatic; an explicit end is still
                    // checked below.
                    if (end < 0) end = l ? 0 : 1;
                    if (end == 0 && !l)
                    {
                        _host.Cue(GameCue.Error);
                        _host.SayTo(_turn, $"К левому концу {TileSpeech(t)} не подходит: там {NumName(_leftEnd)}.", true);
                        return;
                    }
                    if (end == 1 && !r)
                    {
                        _host.Cue(GameCue.Error);
                        _host.SayTo(_turn, $"К правому концу {TileSpeech(t)} не подходит: там {NumName(_rightEnd)}.", true);
                        return;
                    }
                    // TurnRight makes the tile's B equal the left end so it can sit in front of
                    // it. Example: left end 3, tile 3-5 becomes 5-3, goes to index 0, and the new
                    // left end is 5.
                    if (end == 0)
                    {
                        Tile turned = t.TurnRight(_leftEnd);
                        _table.Insert(0, turned);
                        _leftEnd = turned.A;
                    }
                    else
                    {
                        // TurnLeft makes the tile's A equal the right end. Example: right end 4,
                        // tile 2-4 becomes 4-2, is appended, and the new right end is 2.
                        Tile turned = t.TurnLeft(_rightEnd);
                        _table.Add(turned);
                        _rightEnd = turned.B;
                    }
                }
                else
                {
                    // The first tile keeps its order and opens both ends. The table then holds one
                    // tile, so the announced tile index below comes out 0 whatever end is.
                    _table.Add(t);
                    _leftEnd = t.A;
                    _rightEnd = t.B;
                }

                Hand.RemoveAt(index);
                // Keeps the selection inside the shrunken hand, or at 0 when the hand is empty.
                if (_sel >= Hand.Count) _sel = Math.Max(0, Hand.Count - 1);
                _askEnd = false;
                _askTile = -1;
                string where = _table.Count == 1 ? "Первая костяшка на столе" : end == 0 ? "На левый конец" : "На правый конец";
                // Reads back the tile just placed, already turned: the first tile after a left
                // placement, the last one otherwise.
                string line = $"{Who(_turn)}: {where} — {Pair(_table[end == 0 ? 0 : _table.Count - 1])}. " + EndsLine();
                _host.Cue(GameCue.Place);
                _host.Log(line);
                // An empty hand ends the round at once as domino for the mover; otherwise the turn
                // passes on.
                if (Hand.Count == 0) RoundOver(_turn, "домино");
                else AfterMove(line);
            }

            /// <summary>
            /// Handles L or P. With a pending question it places the remembered tile, otherwise the
            /// selected one at the named end. An empty hand yields index -1, which Place ignores.
            /// </summary>
            private void PlayEnd(int end)
            {
                if (_over)
                    _host.SayTo(AskSeat, "Раздача закончена.", true);
                else if (!Mine)
                    _host.Say("Сейчас не ваш ход.", true);
                else if (_online && !AskingTurn)
                    _host.SayTo(AskSeat, "Сейчас ходит " + Name(_turn) + " — дождитесь своего хода.", true);
                else if (!CanMoveNow())
                    PromptDraw();
                else
                    Place(_askEnd ? _askTile : Math.Min(_sel, Hand.Count - 1), end);
            }

            /// <summary>
            /// Handles the Б key. Drawing is refused while the mover has a fitting tile. Each press
            /// draws one tile, and a press on an empty bazaar becomes a pass.
            /// </summary>
            private void DrawFromBazaar()
            {
                if (_over)
                    _host.SayTo(AskSeat, "Раздача закончена.", true);
                else if (!Mine)
                    _host.Say("Сейчас не ваш ход.", true);
                else if (_online && !AskingTurn)
                    _host.SayTo(AskSeat, "Сейчас ходит " + Name(_turn) + " — дождитесь своего хода.", true);
                else if (_askEnd)
                    _host.SayTo(AskSeat, "Сначала решите, куда ставить " + Pair(Hand[_askTile]) + ": Эл — на левый конец, Пэ — на правый.", true);
                else if (CanPlay(_turn))
                    _host.SayTo(AskSeat, "Ходить есть чем — из базара берут, только когда ходить нечем. " + HandSpeech(), true);
                else if (_bazaar.Count == 0)
                {
                    _host.SayTo(_turn, "Базар пуст. Ходить нечем — ход переходит к сопернику.", true);
                    Pass("");
                }
                else
                {
                    Tile t = Take(_bazaar);
                    Hand.Add(t);
                    _host.Cue(GameCue.Take);
                    if (_online) _host.Say($"{Name(_turn)} берёт из базара. В базаре осталось {_bazaar.Count}.", true);
                    string took = "Взяли " + TileSpeech(t) + ".";
                    // If the drawn tile still does not fit and it was the last one, the pass
                    // follows at once; with tiles left, the player must press again.
                    if (!CanPlay(_turn))
                    {
                        _host.SayTo(_turn, (_online ? took : $"Беру из базара: {TileSpeech(t)}. " + $"В базаре осталось {_bazaar.Count}.")
                            + " Ходить всё ещё нечем."
                            + (_bazaar.Count > 0 ? " Нажмите Бэ — взять ещё." : " Базар пуст."), true);
                        _host.Status(Status);
                        if (_bazaar.Count == 0) Pass("");
                    }
                    else
                    {
                        // The drawn tile is last in the hand, so the selection jumps to it.
                        _sel = Hand.Count - 1;
                        _host.SayTo(_turn, took + " Теперь есть чем ходить. " + HandSpeech(), true);
                        _host.Status(Status);
                    }
                }
            }

            /// <summary>
            /// Only a placement leads here, which is why the pass counter resets.
            /// </summary>
            private void AfterMove(string speech)
            {
                _passes = 0;
                _turn = 1 - _turn;
                Advance(speech);
            }

            /// <summary>
            /// Hands the turn on and deals with a seat that cannot play. A person facing a
            /// non-empty bazaar is asked to draw, and the method stops there. The computer draws
            /// until something fits. A seat with nothing to play and an empty bazaar passes, and
            /// the loop checks the other seat.
            /// </summary>
            private void Advance(string speech)
            {
                // With an empty table the loop does not run, since any tile may open it.
                while (_table.Count > 0 && !CanPlay(_turn))
                {
                    if (_bazaar.Count > 0)
                    {
                        if (Mine)
                        {
                            _host.Cue(GameCue.Error);
                            if (_online)
                            {
                                if (speech.Length > 0) _host.Say(speech, true);
                                _host.SayTo(_turn, HandLine() + " Ходить нечем. Нажмите Бэ — взять костяшку из базара.", true);
                            }
                            else
                            {
                                _host.Say((speech.Length > 0 ? speech + " " : "") + HandLine() + " Ходить нечем. Нажмите Бэ — взять костяшку из базара.", true);
                            }
                            _host.Status(Status);
                            return;
                        }

                        // The computer draws in one go rather than one tile per key, stopping at
                        // the first tile that fits or when the bazaar runs out.
                        var drawn = new List<Tile>();
                        while (!CanPlay(_turn) && _bazaar.Count > 0)
                        {
                            Tile t = Take(_bazaar);
                            drawn.Add(t);
                            Hand.Add(t);
                        }
                        speech += $" {Who(_turn)} берёт из базара: {List(drawn)}.";
                        // If the bazaar ran out without a fit, the code falls through to counting
                        // a pass.
                        if (CanPlay(_turn)) break;
                    }

                    // Example: seat 1 passes (count 1) and the turn goes to seat 0. If seat 0 also
                    // cannot play with an empty bazaar, the count reaches 2, which is fish and
                    // ends the round.
                    _passes++;
                    if (_passes >= 2)
                    {
                        _host.Say(speech + " Оба пропустили — рыба.", true);
                        RoundOver(-1, "рыба");
                        return;
                    }
                    speech = speech + " " + Who(_turn) + " пропускает: ходить нечем, базар пуст.";
                    _turn = 1 - _turn;
                }

                // After the loop the seat on turn can play, or the table is empty. A person hears
                // it is their turn; the computer moves straight away through BotTurn, which comes
                // back here via Place.
                if (Mine)
                {
                    _host.Cue(GameCue.YourTurn);
                    if (_online)
                    {
                        if (speech.Length > 0) _host.Say(speech + " Теперь ходит " + Name(_turn) + ".", true);
                        _host.SayTo(_turn, "Ваш ход. " + HandSpeech(turn: true) + " " + EndsLine(), true);
                        _host.Status(Status);
                    }
                    else
                    {
                        string line = speech;
                        if (line.Length > 0) line += " ";
                        line += (_hotseat ? Who(_turn) + ", ваш ход. " : "Ваш ход. ") + HandSpeech() + " " + EndsLine();
                        _host.Say(line, true);
                        _host.Status(Status);
                    }
                }
                else
                {
                    _host.Say(speech, true);
                    BotTurn(speech);
                }
            }

            /// <summary>
            /// Called from DrawFromBazaar when the bazaar is empty. It shares the pass counter with
            /// Advance, so a pass here followed by one there still makes fish.
            /// </summary>
            private void Pass(string speech)
            {
                _passes++;
                if (_passes >= 2) RoundOver(-1, "рыба");
                else
                {
                    _turn = 1 - _turn;
                    Advance(speech);
                }
            }

            /// <summary>
            /// Used by Act and PlayEnd when the mover has nothing that fits; unlike Advance it only
            /// speaks and draws nothing.
            /// </summary>
            private void PromptDraw()
            {
                _host.SayTo(AskSeat, "Ходить нечем — нажмите Бэ, чтобы взять костяшку из базара. " + HandSpeech() + " " + EndsLine(), true);
            }

            /// <summary>
            /// With no argument it reads the hand of the seat on turn.
            /// </summary>
            private string HandLine(List<Tile> hand = null)
            {
                hand ??= Hand;
                return hand.Count == 0 ? "В руке пусто." : $"В руке {hand.Count}: {List(hand)}.";
            }

            // ---------------- the computer ----------------

            private void BotTurn(string speech)
            {
                // Advance hands over only once a tile fits, and NewRound calls this on an empty
                // table, so -1 would mean nothing fits at all; the round then ends as fish.
                int index = Choose();
                if (index < 0)
                {
                    RoundOver(-1, "рыба");
                    return;
                }
                // The computer prefers the right end: it chooses left only when the table is
                // non-empty and the tile lacks the right end's number. Because it always passes an
                // explicit end, it never triggers the end question.
                int end = _table.Count != 0 && !Hand[index].Has(_rightEnd) ? 0 : 1;
                Place(index, end);
            }

            // Heavy tiles and doubles first; weight counts for more late in the round.
            private int Choose()
            {
                // Works on the hand of the seat on turn, so Hint can reuse it for a person.
                var fitting = new List<int>();
                for (int i = 0; i < Hand.Count; i++)
                    if (Fits(Hand[i])) fitting.Add(i);
                if (fitting.Count == 0) return -1;
                // Level 1 picks any fitting tile at random; levels 2 and 3 share the scoring
                // below.
                if (_botLevel <= 1) return fitting[Rng.Next(fitting.Count)];

                int best = fitting[0];
                double bestScore = double.MinValue;
                foreach (int i in fitting)
                {
                    Tile t = Hand[i];
                    // Example: 5-6 scores 11 and 4-4 scores 8 + 4 = 12, so the double wins. With
                    // three tiles or fewer in hand, 5-6 gets 11 + 6.6 = 17.6 against 12 + 4.8 =
                    // 16.8, and the heavier tile wins.
                    double score = t.Sum + (t.Double ? 4 : 0);
                    if (Hand.Count <= 3) score += t.Sum * 0.6;
                    if (_bazaar.Count == 0) score += t.Sum * 0.4;
                    // The strict comparison keeps the earliest tile when scores are equal.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = i;
                    }
                }
                return best;
            }

            // ---------------- reads ----------------

            private void SayTable()
            {
                // Spoken to everyone, so it reads the table tiles but only the counts of the
                // hands.
                if (_table.Count == 0)
                {
                    _host.Say("Стол пуст, ни одной костяшки. Первую кладёт тот, чей ход.", true);
                    return;
                }
                _host.Say($"На столе {_table.Count} "
                    + Cards.Plural(_table.Count, "костяшка", "костяшки", "костяшек")
                    + $": {List(_table)}. {EndsLine()} "
                    + $"{(_online ? Whose(_turn) : "В руке")} {Hand.Count}, {(_hotseat || _online ? Whose(1 - _turn) : "у компьютера")} {_hands[1 - _turn].Count}, "
                    + $"в базаре {_bazaar.Count}.", true);
            }

            private void SayHand()
            {
                // Reads the asking seat's hand with positions, then sends a second message saying
                // where each fitting tile goes.
                List<Tile> hand = AskHand;
                if (hand.Count == 0)
                {
                    _host.SayTo(AskSeat, "Костяшек в руке не осталось.", true);
                    return;
                }

                var parts = new List<string>();
                for (int i = 0; i < hand.Count; i++) parts.Add($"{i + 1} — {TileSpeech(hand[i])}");
                _host.SayTo(AskSeat, HandLine(hand) + " " + string.Join(". ", parts) + ". " + EndsLine(), true);

                var fits = new List<string>();
                foreach (var t in hand)
                    if (_table.Count > 0 && Fits(t))
                    {
                        bool l = t.Has(_leftEnd), r = t.Has(_rightEnd);
                        fits.Add(Pair(t) + " — " + (l && r ? "на любой конец" : l ? "на левый конец" : "на правый конец"));
                    }

                _host.SayTo(AskSeat, fits.Count == 0 ? "Ходить нечем." : "Подходят: " + string.Join("; ", fits) + ".", false);
            }

            private void SayScore()
            {
                int sum0 = Sum(_hands[0]);
                int sum1 = Sum(_hands[1]);
                string score = $"Раздач сыграно: {_games}. Очки за партию: {Who(0)} — {_points[0]}, {Who(1)} — {_points[1]}. "
                    + $"Раздач выиграно: {_rounds[0]} и {_rounds[1]}. ";
                string common = _matchTo101 ? "Партия идёт до ста одного очка. " : "Играем одну раздачу. ";
                // Online, the match totals are public, but each seat's pip sum and the rules go
                // only to the asking seat. Offline, both hands' pip sums are read aloud.
                if (_online)
                {
                    _host.Say(score + $"Костяшек в руке: {Whose(0)} {_hands[0].Count}, " + $"{Whose(1)} {_hands[1].Count}. " + common, true);
                    _host.SayTo(AskSeat, $"Точек в вашей руке: {Sum(AskHand)}.", true);
                    _host.SayTo(AskSeat, InfoCard.Rules, true);
                }
                else
                {
                    _host.Say(score + $"Точек в руке: {Whose(0)} {sum0}, {Whose(1)} {sum1}. " + common, true);
                    _host.Say(InfoCard.Rules, true);
                }
            }

            /// <summary>
            /// Uses the same guard order as Act. With something to play, it names the tile Choose
            /// would take, so at bot level 1 the hint is a random fitting tile.
            /// </summary>
            private void Hint()
            {
                if (_over)
                    _host.SayTo(AskSeat, "Раздача закончена.", true);
                else if (!Mine)
                    _host.Say("Сейчас ход соперника — подсказывать нечего.", true);
                else if (_online && !AskingTurn)
                    _host.SayTo(AskSeat, "Подсказка — в свой ход. Сейчас ходит " + Name(_turn) + ".", true);
                else if (_askEnd)
                    _host.SayTo(AskSeat, "Осталось решить, куда ставить " + Pair(Hand[_askTile]) + ": Эл — на левый конец, Пэ — на правый.", true);
                else if (!CanPlay(_turn))
                    _host.SayTo(AskSeat, _bazaar.Count > 0
                        ? "Ходить нечем — берите из базара, клавиша Бэ."
                        : "Ходить нечем и базар пуст — ход перейдёт к сопернику.", true);
                else
                {
                    // Choose cannot return -1 here, because the CanPlay check above has already
                    // passed.
                    Tile t = Hand[Choose()];
                    if (_table.Count == 0)
                    {
                        _host.SayTo(AskSeat, "Подсказка: первая костяшка ложится любая. Лучше всего " + TileSpeech(t) + " — тяжёлое лучше сбросить первым.", true);
                    }
                    else
                    {
                        bool l = t.Has(_leftEnd);
                        bool r = t.Has(_rightEnd);
                        string where = l && r ? "на любой конец" : l ? "на левый конец" : "на правый конец";
                        _host.SayTo(AskSeat, $"Подсказка: поставьте {TileSpeech(t)} {where}. " + FitSpeech(t), true);
                    }
                }
            }

            // ---------------- end of round ----------------

            private void RoundOver(int winner, string kind)
            {
                // winner is -1 for fish. The winner scores the loser's remaining pips, and the
                // winner's own pips are not subtracted.
                _over = true;
                _askEnd = false;
                int sum0 = Sum(_hands[0]);
                int sum1 = Sum(_hands[1]);
                // Fish goes to the lighter hand, and to seat 0 on a tie. Example: 12 pips against
                // 20 gives seat 0 the round and 20 points.
                if (winner < 0) winner = sum0 <= sum1 ? 0 : 1;
                int loser = 1 - winner;
                // After domino the winner's hand is empty, so gain is simply the opponent's pip
                // total.
                int gain = loser == 0 ? sum0 : sum1;
                _points[winner] += gain;
                _rounds[winner]++;
                string gainWords = gain + " " + Cards.Plural(gain, "очко", "очка", "очков");
                bool fish = kind == "рыба";

                string verdict;
                if (_online)
                    verdict = fish
                        ? $"Рыба: ходить нечем обоим. Очки в руках: {Whose(0)} {sum0}, {Whose(1)} {sum1}. "
                          + $"Меньше очков {Whose(winner)} — {gainWords} получит {Name(winner)}."
                        : $"{Name(winner)} ставит последнюю костяшку — домино! У соперника осталось {gainWords} — "
                          + $"столько же получит {Name(winner)}.";
                else
                    verdict = fish
                        ? $"Рыба: ходить нечем обоим. {Whose(0)} {sum0} очков, {Whose(1)} {sum1}. "
                          + $"Меньше очков {Whose(winner)} — {gainWords} записаны {ToWhom(winner)}."
                        : $"{PlacedWords(winner)} все костяшки — домино! {Whose(loser)} осталось {gainWords}, "
                          + $"они записаны {ToWhom(winner)}.";

                // Offline, the win or loss cue and the award are judged from seat 0's side.
                bool won = winner == 0;
                if (_online)
                {
                    _host.CueTo(winner, GameCue.Win);
                    _host.CueTo(loser, GameCue.Lose);
                }
                else _host.Cue(won ? GameCue.Win : GameCue.Lose);
                _host.Status(Status);
                _host.Log(verdict);

                // Only the winner's total changed this round, so only it is tested against 101.
                bool matchOver = _matchTo101 && _points[winner] >= 101;
                string matchLine;
                if (matchOver)
                    matchLine = _online ? $" Партия кончена: {Whose(winner)} {_points[winner]} очков." : $" Партия кончена: {_points[winner]} очков.";
                else if (!_matchTo101)
                    matchLine = "";
                else
                    matchLine = _online ? $" Счёт в партии: {Whose(0)} {_points[0]}, {Whose(1)} {_points[1]}." : $" Счёт в партии: {_points[0]} и {_points[1]}.";
                string rounds = _online
                    ? $"Раздач выиграно: {Name(0)} — {_rounds[0]}, {Name(1)} — {_rounds[1]}. "
                    : $"Счёт раздач: побед {_rounds[0]}, поражений {_rounds[1]}. ";

                _host.Say($"{verdict}{matchLine} {rounds}Открылось окно продолжения: Энтер — {(matchOver ? "новая партия" : "ещё раздача")}, "
                    + "Эскейп — выйти в список игр.", true);

                // Online, each seat gets its own award; offline, one award goes to the local
                // player.
                if (_online)
                {
                    _host.AwardTo(winner, GameId, 3, 5, "победу", 1, 0, 0);
                    _host.AwardTo(loser, GameId, 1, 1, "поражение", 0, 0, 1);
                }
                else _host.AwardPoints(GameId, won ? 3 : 0, won ? 5 : 1, won ? "победу" : "поражение", won ? 1 : 0, 0, won ? 0 : 1);

                // Points are cleared after the verdict was spoken, so the next NewRound starts the
                // new match from zero.
                if (matchOver)
                {
                    _points[0] = 0;
                    _points[1] = 0;
                }

                // The callback either deals again through NewRound or exits. Until it runs, the
                // session stays with _over set, and the guarded actions refuse.
                _host.AskContinue(matchOver ? "Сыграть ещё партию?" : "Сыграть ещё раздачу?", again =>
                {
                    if (again) NewRound();
                    else
                    {
                        _host.Say("Выходим из домино.", true);
                        _host.Exit();
                    }
                });
            }

            // ---------------- drawing ----------------

            public void Tick(double dt) => _t += dt;

            /// <summary>
            /// Draws from current state on each call. The table row is centred, the opponent's
            /// tiles appear as backs, and the shown hand sits near the bottom with the cursor tile
            /// outlined more thickly.
            /// </summary>
            public void Render(IVisualSurface s, double time)
            {
                s.Clear(4279638562u);
                s.Text(s.Width / 2d, 14d, "Домино", 4293521142u, 20d, true, true);
                s.Text(s.Width / 2d, 40d, Status, 4290167506u, 14d, true, false);

                if (_table.Count > 0)
                {
                    // Tiles shrink to fit: at most 56 wide, otherwise the width minus margins is
                    // shared out. Example: 760 available over 20 tiles gives tiles 38 wide and
                    // 68.4 tall.
                    double w = Math.Min(56d, (s.Width - 40d) / _table.Count);
                    double h = w * 1.8;
                    double x0 = (s.Width - w * _table.Count) / 2d;
                    double y = 74d;
                    for (int i = 0; i < _table.Count; i++) DrawTile(s, x0 + i * w, y, w, h, _table[i], 4286483104u, 1d);
                    s.Text(s.Width / 2d, y + h + 8d, EndsLine(), 4292403952u, 14d, true, false);
                }
                else
                {
                    s.Text(s.Width / 2d, 96d, "Стол пуст", 4287404204u, 15d, true, false);
                }

                // Online the hidden row is the other seat's; offline against the computer it is
                // always seat 1. The shown hand is the remaining seat's.
                int other = _online ? 1 - AskSeat : _hotseat ? 1 - _turn : 1;
                // The shown hand is the seat opposite the hidden one: online the viewer's own, in
                // hot seat the mover's, and against the computer seat 0.
                List<Tile> own = _hands[1 - other];
                double step = 24d;
                double backH = 44d;
                double rowY = 150d;
                s.Text(20d, rowY - 20d, Who(other), 4288391356u, 13d, false, false);
                for (int i = 0; i < _hands[other].Count; i++)
                    s.Rect(20d + i * step, rowY, step * 0.7, backH, 4282008665u, 4286483104u, 1d);

                // The hand row sits 130 above the bottom edge, but never closer than 40 below the
                // backs row, which ends at 194.
                double handY = Math.Max(rowY + backH + 40d, s.Height - 130d);
                s.Text(20d, handY - 20d, "Ваша рука", 4288391356u, 13d, false, false);
                double tileW = Math.Min(64d, (s.Width - 40d) / Math.Max(1, own.Count));
                for (int i = 0; i < own.Count; i++)
                {
                    // Cursor follows the asking seat, so online the highlight is the viewer's own
                    // selection.
                    bool selected = i == Cursor;
                    DrawTile(s, 20d + i * tileW, handY, tileW * 0.9, tileW * 1.8, own[i],
                        selected ? 4294959234u : 4286483104u, selected ? 3d : 1d);
                }

                s.Text(s.Width / 2d, s.Height - 24d, FooterHint(), 4292403952u, 14d, true, false);
            }

            /// <summary>
            /// Each tile is a box split by a vertical line, with A written in the left half and B
            /// in the right.
            /// </summary>
            private static void DrawTile(IVisualSurface s, double x, double y, double w, double h, Tile t, uint edge, double thickness)
            {
                s.Rect(x, y, w, h, 4294111206u, edge, thickness);
                s.Line(x + w / 2d, y + 4d, x + w / 2d, y + h - 4d, 4290359972u, 1d);
                s.Text(x + w * 0.25, y + h / 2d - 9d, t.A.ToString(), 4280428076u, 14d, true, false);
                s.Text(x + w * 0.75, y + h / 2d - 9d, t.B.ToString(), 4280428076u, 14d, true, false);
            }

            /// <summary>
            /// Priority order: finished round, pending end question, other side's turn, then the
            /// general key help.
            /// </summary>
            private string FooterHint() => _over ? "Раздача закончена"
                : _askEnd ? "Куда ставить " + Pair(Hand[_askTile]) + ": Эл — влево, Пэ — вправо"
                : !Mine ? "Ход соперника"
                : "Влево-вправо — костяшки, Энтер — поставить, Бэ — базар, Эф5 — подсказка";

            public void Dispose()
            {
            }

            /// <summary>
            /// One generator serves all sessions, for shuffling and for level 1 choices.
            /// </summary>
            private static readonly Random Rng = new Random();

            /// <summary>
            /// Indexed by pip count 0..9, which covers the nine set.
            /// </summary>
            private static readonly string[] NumWords = { "пусто", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };

            /// <summary>
            /// Immutable tile; A and B are its two numbers in the order the table shows them, so
            /// turning a tile makes a new value.
            /// </summary>
            private readonly struct Tile
            {
                public Tile(int a, int b) { A = a; B = b; }
                public int A { get; }
                public int B { get; }
                public bool Double => A == B;
                public int Sum => A + B;
                public bool Has(int n) => A == n || B == n;
                /// <summary>
                /// TurnRight and TurnLeft orient the tile for a given end number: TurnRight leaves
                /// n as B, and TurnLeft leaves n as A. They rely on the tile holding n; if it does
                /// not, they return it unchanged.
                /// </summary>
                public Tile TurnRight(int n) => A == n ? new Tile(B, A) : this;
                public Tile TurnLeft(int n) => B == n ? new Tile(B, A) : this;
            }
        }
    }
}
