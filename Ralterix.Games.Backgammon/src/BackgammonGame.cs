/*
 * Implements long backgammon as a game module. BackgammonGame describes the game, its two rule
 * options and its key actions, and it creates a Session for each table; the Session holds all play
 * state. The board is one signed sbyte array, with white counts positive and black counts
 * negative, and every rule check, the bot search and all spoken output read that array. Key input
 * goes either to cursor movement or to Act. Act and Roll ask Legal for the moves that play the
 * most dice, Play applies one move, and EndTurn flips the side, running BotTurn synchronously when
 * the computer is to move. Finish records the result, pays awards through the host and asks
 * whether to start another game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Backgammon;

/// <summary>
/// Длинные нарды. Доска — двадцать четыре пункта по пятнадцать шашек. Белые стоят на первом
/// пункте, чёрные на двадцать четвёртом: это голова. Белые идут от первого пункта к
/// двадцать четвёртому, чёрные — в обратную сторону. Дом у белых — пункты с девятнадцатого по
/// двадцать четвёртый, у чёрных — с первого по шестой.
///
/// Ходят двумя костями: сколько выпало — на столько пунктов идёт шашка. Куш — две одинаковые
/// кости — даёт четыре хода. Бросок играется целиком, где только возможно: если сыграть можно
/// обе, обе и надо; играется только старшая — играют её.
///
/// Соперника не бьют. Пункт, на котором хоть одна чужая шашка, для нас закрыт — вставать на
/// него нельзя. Шашки на пункте стоят стопкой, и чем их больше, тем прочнее закрыт пункт.
/// С головы за один ход снимается только одна шашка. Нельзя построить забор — шесть своих
/// пунктов подряд, — если за ним остались непрошедшие шашки соперника. Выводить начинают,
/// только когда все пятнадцать пришли в дом; выводится самая дальняя шашка или любая ближняя
/// с пункта, до края которого кость досчитала. Выигрывает тот, кто первым выведет все.
///
/// Курсор водит по двадцати четырём пунктам и выбросу. Энтер бросает кости, на своём пункте
/// выбирает шашку и говорит, куда ею можно пойти, на названном пункте ходит. Если проигравший
/// не вывел ни одной шашки, это марс.
/// </summary>
public sealed class BackgammonGame : IGameModule
{
    /// <summary>
    /// Also passed as the game key to the host's award calls in Finish.
    /// </summary>
    public const string GameId = "backgammon";

    public string Id => GameId;

    /// <summary>
    /// Each call returns an independent Session; the module object itself holds only static
    /// description data.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Metadata shown by the host. MinPlayers and MaxPlayers are both 2, and HasBot, HotSeatAllowed
    /// and Online are all set, so three seating modes are offered.
    /// </summary>
    public GameInfo Info { get; } =
        new GameInfo
        {
            Id = GameId,
            Title = "Нарды",
            Author = "Игротека",
            Summary =
                "Длинные нарды: по пятнадцать шашек, соперника не бьют — чужой пункт просто закрыт. "
                + "Кости играются по очереди, с головы за ход снимается одна шашка, побеждает "
                + "тот, кто первым выведет все шашки. Можно с компьютером, вдвоём или по сети.",
            MinPlayers = 2,
            MaxPlayers = 2,
            Genres = new[] { "настольные", "классика" },
            MinLevel = 1,
            HasBot = true,
            HotSeatAllowed = true,
            Online = true,
            Rules =
                "Длинные нарды. Доска — двадцать четыре пункта, у каждого пятнадцать шашек. Белые "
                + "стоят на первом пункте, чёрные на двадцать четвёртом: это голова. Белые идут "
                + "от первого пункта к двадцать четвёртому, чёрные — наоборот. Ходят двумя "
                + "костями: сколько выпало, на столько пунктов идёт шашка. Куш — две одинаковые "
                + "кости — даёт четыре хода. Обе кости надо сыграть, если это возможно; если "
                + "играется только одна, играют старшую. Вставать на пункт, где стоит хоть одна "
                + "чужая шашка, нельзя — соперника в длинных нардах не бьют. Свои шашки на пункте "
                + "стоят стопкой, и чем их больше, тем крепче закрыт пункт. С головы за один ход "
                + "снимается только одна шашка. Нельзя построить забор — шесть своих пунктов "
                + "подряд, — если соперник ещё не прошёл мимо него. Когда все пятнадцать шашек "
                + "пришли в свой дом (у белых это пункты с девятнадцатого по двадцать четвёртый, "
                + "у чёрных с первого по шестой), шашки начинают выводить. Выводить можно точным "
                + "числом; если выпало больше, чем осталось идти, выводят самую дальнюю шашку. "
                + "Побеждает тот, кто первым выведет все пятнадцать. Если соперник не вывел ни "
                + "одной, это марс — он считается за две партии. Если ходов нет, кости пропадают "
                + "и ход переходит. По сети один игрок открывает стол у себя, второй подключается "
                + "по адресу: белые за первым, чёрные за вторым.",
            RulesForSighted = "НАРДЫ (ДЛИННЫЕ)\n\n"
                + "Поле и начало\n"
                + "Двадцать четыре пункта, по пятнадцать шашек. Белые стоят стопкой на первом "
                + "пункте (их голова), чёрные — на двадцать четвёртом. Белые идут от первого "
                + "пункта к двадцать четвёртому, чёрные — встречным ходом, от двадцать четвёртого "
                + "к первому. Дом белых — пункты 19–24, дом чёрных — пункты 1–6.\n\n"
                + "Кости и ходы\n"
                + "Бросок даёт две кости от одного до шести, каждая кость — отдельный ход ровно "
                + "на столько пунктов. Куш (две одинаковые) даёт четыре хода. Обе кости "
                + "обязательны, если они играются; если играется только одна, играют старшую. "
                + "Пропустить ход нельзя, но если ходов нет вовсе — кости пропадают.\n\n"
                + "Бой и закрытые пункты\n"
                + "В длинных нардах не бьют. Пункт, на котором стоит хотя бы одна чужая шашка, "
                + "для вас закрыт. Свои шашки на пункте стоят стопкой; пункт со стопкой так же "
                + "непроходим для соперника.\n\n"
                + "Правило головы\n"
                + "За один ход с головы снимается только одна шашка: если первая кость сыграна с "
                + "головы, вторая играется другой шашкой или той же, но уже не с головы.\n\n"
                + "Забор\n"
                + "Нельзя занять шесть пунктов подряд (забор), если за забором ещё остались шашки "
                + "соперника, не прошедшие мимо: иначе он оказался бы заперт навсегда.\n\n"
                + "Вывод шашек\n"
                + "Выводить можно, только когда все пятнадцать шашек в доме. Кость выводит шашку "
                + "с пункта, отстоящего от края ровно на столько пунктов. Если выпало больше, "
                + "чем осталось идти, выводится самая дальняя шашка — но только она.\n\n"
                + "Конец и счёт\n"
                + "Партия выиграна, когда все пятнадцать шашек выведены. Если соперник не вывел "
                + "ни одной, это марс: он считается за две партии и приносит больше очков.\n\n"
                + "Управление\n"
                + "Стрелки водят курсор по пунктам (вверх-вниз — через шесть пунктов), курсор "
                + "называет пункт и кто на нём стоит. Энтер бросает кости, энтер на своём пункте "
                + "выбирает шашку и говорит, куда ею можно пойти, энтер на названном пункте "
                + "ходит; вместо пункта может быть выброс. Пробел снимает выбор. Эф2 — вся "
                + "доска, Эф3 — свои шашки и ходы, Эф4 — счёт, Эф5 — подсказка, Эф7 — последние "
                + "ходы.",
            Version = "0.1"
        };

    /// <summary>
    /// Both options store 0 for the restrictive variant. Start turns a stored 0 into _headRule or
    /// _blockRule being true, so any other stored value switches the rule off.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
        new[]
        {
            new GameOption
            {
                Key = "head",
                Title = "Правило головы",
                Values = new[] { "с головы одна шашка за ход", "без ограничения" },
                Default = 0,
                Note = "С головы за один ход снимается только одна шашка. Если в вашей компании "
                    + "играют без этого правила, выберите второй вариант."
            },
            new GameOption
            {
                Key = "block",
                Title = "Забор",
                Values = new[] { "забор запрещён", "забор разрешён" },
                Default = 0,
                Note = "Забор — шесть своих пунктов подряд. Его нельзя строить, если за ним "
                    + "остались шашки соперника, которые не смогут пройти. Второй вариант разрешает "
                    + "забор."
            }
        };

    /// <summary>
    /// Keys announced to the host. Key below dispatches on the same key codes, plus the arrows and
    /// F1/Help, which are not listed here.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
        new[]
        {
            GameAction.Special("act", "Бросить кости и пойти", KeyCode.Enter, "Первый раз — бросок, потом выбор шашки и ход."),
            GameAction.Special("cancel", "Снять выбор", KeyCode.Space, ""),
            GameAction.Special("board", "Вся доска", KeyCode.F2, ""),
            GameAction.Special("mine", "Свои шашки и ходы", KeyCode.F3, ""),
            GameAction.Special("score", "Счёт партии", KeyCode.F4, ""),
            GameAction.Special("hint", "Подсказка", KeyCode.F5, ""),
            GameAction.Special("last", "Последние ходы", KeyCode.F7, "")
        };

    /// <summary>
    /// Holds one table's entire state; Start, Key, Tick and Render all work on the same fields.
    /// Start loads the setup and lays out the first game through NewGame; until then every board
    /// slot is zero.
    /// </summary>
    private sealed class Session : IGameSession, ITurnGame
    {
        /// <summary>
        /// One step of one checker. From is a point from 1 to 24, and To is a point or Tray (25)
        /// for bearing off. Die is the die value used up. A default Move has From 0, which Act uses
        /// to detect that no legal move matched.
        /// </summary>
        private readonly record struct Move(int From, int To, int Die);

        private readonly IGameHost host;

        /// <summary>
        /// Signed board. Indices 1–24 are points, with positive counts for white and negative
        /// counts for black. Index 0 holds white's borne-off count (positive) and index 26 black's
        /// (negative), which makes 27 slots. A point never holds both colours, because Target
        /// refuses to land on an opposing checker.
        /// </summary>
        private readonly sbyte[] _p;

        /// <summary>
        /// One cursor per seat: online each seat browses on its own, offline only index 0 is used.
        /// </summary>
        private readonly int[] _cur;
        /// <summary>
        /// Point of the selected checker, from 1 to 24, or 0 when nothing is selected. Act uses 0
        /// to decide between selecting and moving.
        /// </summary>
        private int _sel;

        /// <summary>
        /// Dice still to play this turn. A double holds four copies, and each played move removes
        /// one entry.
        /// </summary>
        private List<int> _dice;
        /// <summary>
        /// Separates "not yet rolled" from "rolled and all dice used", which Status and HintText
        /// report differently.
        /// </summary>
        private bool _rolled;
        /// <summary>
        /// Set once a checker has left the head this turn; with the head rule on, Single then skips
        /// the head point. Each roll and each EndTurn reset it.
        /// </summary>
        private bool _headUsed;
        /// <summary>
        /// +1 while white moves and -1 while black moves. Multiplying a board count by it gives a
        /// positive number only for the mover's checkers.
        /// </summary>
        private int _turn;
        /// <summary>
        /// Once true, Act, Cancel and Hint refuse play until NewGame clears it from the continue
        /// dialog.
        /// </summary>
        private bool _over;

        /// <summary>
        /// Session totals across games. _games counts NewGame calls and _wins and _losses count
        /// results. _rolls covers the current game only, because NewGame resets it.
        /// </summary>
        private int _games;
        private int _wins;
        private int _losses;
        private int _rolls;
        /// <summary>
        /// Spoken text of every move in this game, read back by SayLast and cleared by NewGame.
        /// </summary>
        private readonly List<string> _moves;
        /// <summary>
        /// Running time, increased by Tick.
        /// </summary>
        private double _t;

        private GameSetup _setup;
        /// <summary>
        /// Start also sets this flag online, so every hot-seat branch (colour names, no bot) covers
        /// network play too.
        /// </summary>
        private bool _hotseat;
        private bool _online;
        private bool _headRule;
        private bool _blockRule;
        /// <summary>
        /// Bot strength from 1 to 3 after clamping in Start. It chooses the thinking budget, the
        /// scoring depth and the tolerance window in Best.
        /// </summary>
        private int _botLevel;

        /// <summary>
        /// Together with _msBudget, bounds the bot's evaluation in Best and Reply through
        /// OutOfTime.
        /// </summary>
        private readonly Stopwatch _watch;
        private int _msBudget;

        /// <summary>
        /// Defaults that keep the session consistent before Start; Start replaces the setup, rules
        /// and bot level with the host's values.
        /// </summary>
        public Session(IGameHost host)
        {
            this.host = host;
            _p = new sbyte[27];
            // Both seats start with the cursor on point 1.
            _cur = new[] { 1, 1 };
            _dice = new List<int>();
            _turn = 1;
            _moves = new List<string>();
            _setup = new GameSetup();
            _headRule = true;
            _blockRule = true;
            _botLevel = 2;
            _watch = new Stopwatch();
            _msBudget = 900;
        }

        /// <summary>
        /// Seat on turn: 0 for white, 1 for black, and -1 once the game is over, so no seat is on
        /// turn.
        /// </summary>
        public int TurnSeat => _over ? -1 : (_turn > 0 ? 0 : 1);

        /// <summary>
        /// Reads and writes the local seat's cursor online; offline it always uses slot 0.
        /// </summary>
        private int Cur { get => _cur[_online ? host.Seat : 0]; set => _cur[_online ? host.Seat : 0] = value; }

        /// <summary>
        /// Offline a seat is named by its colour. Online the host's player name is used when it
        /// exists and is non-empty; otherwise a generic label is used.
        /// </summary>
        private string Name(int seat)
        {
            if (!_online)
            {
                return seat == 0 ? "белые" : "чёрные";
            }

            var names = host.Players;
            return seat < names.Count && names[seat].Length > 0 ? names[seat] : (seat == 0 ? "Первый игрок" : "Второй игрок");
        }
        /// <summary>
        /// Position 25 stands for the bear-off tray, both as a cursor position and as Move.To; it
        /// is one past the last point.
        /// </summary>
        private const int Tray = 25;

        /// <summary>
        /// White's head is point 1 and black's is point 24.
        /// </summary>
        private static int Head(int side) => side > 0 ? 1 : 24;

        /// <summary>Сколько пунктов шашке осталось пройти до выброса.</summary>
        private static int Dist(int side, int p) =>
            side > 0 ? Tray - p : p;

        /// <summary>
        /// Home is points 19–24 for white and 1–6 for black, so Dist there is 1–6 for either side.
        /// For example, white on 19 has 25 - 19 = 6 to go.
        /// </summary>
        private static bool AtHome(int side, int p) =>
            side > 0 ? p >= 19 : p <= 6;

        /// <summary>
        /// Borne-off counters live outside the points, in slot 0 for white and slot 26 for black.
        /// Off takes the absolute value because black's counter is stored negative.
        /// </summary>
        private static int TrayOf(int side) => side > 0 ? 0 : 26;
        private static int Off(sbyte[] p, int side) => Math.Abs(p[TrayOf(side)]);

        /// <summary>
        /// Status line. It gives a game-over notice, or else whose turn it is (by colour in hot
        /// seat and online, as player or computer otherwise), the dice state and both bear-off
        /// counts.
        /// </summary>
        public string Status
        {
            get
            {
                if (_over)
                {
                    return "Партия закончена — открыто окно продолжения";
                }

                var you = _hotseat ? (_turn > 0 ? "Ход белых" : "Ход чёрных")
                    : (_turn > 0 ? "Ваш ход" : "Ход компьютера");

                var dice = !_rolled ? "кости не брошены"
                    : _dice.Count == 0 ? "кости сыграны"
                    : "кости: " + string.Join(", ", _dice);

                return $"{you}, {dice}. Выброшено: белых {Off(_p, 1)}, чёрных {Off(_p, -1)}.";
            }
        }

        public string Help =>
            "Нарды, длинные. Стрелки водят курсор по пунктам: влево-вправо — на пункт, "
            + "вверх-вниз — через шесть, с шифтом — на другой конец доски. Энтер бросает кости, "
            + "энтер на своём пункте выбирает шашку и перечисляет ходы, энтер на названном пункте "
            + "ходит, курсор на выбросе выводит шашку. Пробел — снять выбор. Эф2 — вся доска. "
            + "Эф3 — свои шашки и ходы. Эф4 — счёт. Эф5 — подсказка. Эф7 — последние ходы. Эф1 — "
            + "эта справка. Эскейп — выход с подтверждением.";

        /// <summary>
        /// Reads the host's setup once per session, then starts the first game; later games reuse
        /// these settings through NewGame.
        /// </summary>
        public void Start()
        {
            _setup = host.Setup;
            _online = _setup.IsOnline;
            _hotseat = _setup.HotSeat || _online;
            _headRule = _setup.Get("head", 0) == 0;
            _blockRule = _setup.Get("block", 0) == 0;
            // Out-of-range levels are clamped, so level 0 plays as 1 and level 5 plays as 3.
            _botLevel = Math.Clamp(_setup.BotLevel, 1, 3);
            NewGame();
        }

        /// <summary>
        /// Resets the board to the opening position, 15 white on point 1 and 15 black on point 24,
        /// and clears the per-game state. _games rises here, so it counts started games, including
        /// the one in progress.
        /// </summary>
        private void NewGame()
        {
            Array.Clear(_p);
            _p[1] = 15;
            _p[24] = -15;
            // Both seats' cursors return to point 1.
            Array.Fill(_cur, 1);
            _sel = 0;
            _dice = new List<int>();
            _rolled = false;
            _headUsed = false;
            _turn = 1;
            _over = false;
            _rolls = 0;
            _moves.Clear();
            _games++;

            // The greeting depends on the mode: player names online, colours in hot seat, and the
            // player's colour plus the bot level against the computer.
            var who = _online
                ? $"Играете по сети: {Name(0)} белыми, {Name(1)} чёрными. Первыми ходят белые."
                : _hotseat
                    ? "Играют белые и чёрные. Первыми ходят белые."
                    : "Ваши шашки белые: они стоят на первом пункте и идут к двадцать четвёртому. Соперник — компьютер, " + GameSetup.BotLevelName(_botLevel) + ".";

            host.Say($"Нарды, длинные. {who} Энтер — бросить кости. Курсор на первом пункте: {PointSpeech(Cur)}.", true);
            host.Status(Status);
            host.Log("Новая партия в нарды.");
        }

        /// <summary>
        /// Dispatches one key. Arrows move the cursor, Enter and Space change the game, and the
        /// F-keys only read information aloud; unlisted keys are ignored.
        /// </summary>
        public void Key(GameKey k)
        {
            // Online only the seat on turn rolls and moves; the reading keys stay open to both.
            if (_online && TurnSeat >= 0 && host.Seat != TurnSeat && k.Code is KeyCode.Enter or KeyCode.Space)
            {
                // The notice goes only to the seat that pressed the key, and the key is dropped.
                host.SayTo(host.Seat, $"Сейчас ход {Name(TurnSeat)}.", true);
                return;
            }
            switch (k.Code)
            {
                // Up and Down jump six points, a quarter of the board; with Shift, running past
                // the edge wraps to the far end.
                case KeyCode.Up:
                    MoveCursor(6, k.Shift);
                    break;
                case KeyCode.Down:
                    MoveCursor(-6, k.Shift);
                    break;
                case KeyCode.Right:
                    MoveCursor(1, k.Shift);
                    break;
                case KeyCode.Left:
                    MoveCursor(-1, k.Shift);
                    break;
                case KeyCode.Enter:
                    Act();
                    break;
                case KeyCode.Space:
                    Cancel();
                    break;
                case KeyCode.F2:
                    SayBoard();
                    break;
                case KeyCode.F3:
                    SayMine();
                    break;
                case KeyCode.F4:
                    SayScore();
                    break;
                case KeyCode.F5:
                    Hint();
                    break;
                case KeyCode.F7:
                    SayLast();
                    break;
                case KeyCode.F1:
                case KeyCode.Help:
                    host.Say(Help, true);
                    break;
            }
        }

        /// <summary>
        /// Cursor positions run from 1 to 25, where 25 is the tray. Example: from 22, Up gives 28.
        /// Without Shift the cursor stays on 22 and the edge is announced; with Shift it goes to
        /// point 1. From 3, Down gives -3, and with Shift the cursor lands on 25, the tray.
        /// </summary>
        private void MoveCursor(int step, bool throughEdge)
        {
            var p = Cur + step;
            if (p < 1 || p > Tray)
            {
                // Без шифта курсор за край не уходит и остаётся на месте.
                if (!throughEdge)
                {
                    host.Cue(GameCue.Bound);
                    host.SayTo(host.Seat, "Край. " + PointSpeech(Cur), true);
                    return;
                }

                // С шифтом — на другой конец доски.
                p = step > 0 ? 1 : Tray;
            }

            // Cursor speech goes only to the seat that moved it, so online the other player does
            // not hear this browsing.
            Cur = p;
            host.Cue(GameCue.Move);
            host.SayTo(host.Seat, PointSpeech(Cur), true);
            host.Status(Status);
        }

        /// <summary>
        /// Enter handler, working as a small state machine. If the dice are not rolled, it rolls.
        /// If nothing is selected, it selects the cursor's point when that point has a playable
        /// checker. If the cursor is on the selected point, it deselects. Otherwise it tries the
        /// move from the selection to the cursor.
        /// </summary>
        private void Act()
        {
            if (_over)
            {
                host.Say("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", true);
                return;
            }

            if (!_rolled)
            {
                // Against the bot, black's roll is made inside BotTurn, so Enter is refused while
                // black is to move.
                if (_hotseat || _turn > 0)
                {
                    Roll();
                }
                else
                {
                    host.Say("Сейчас бросает компьютер.", true);
                }
                return;
            }

            // Энтер на своём пункте — выбрать его шашку, на названном — ходить. На выбросе шашку
            // выбрать нельзя: выброс — не пункт, а место назначения.
            if (Cur == Tray && _sel == 0)
            {
                host.Say($"Выброшено: белых {Off(_p, 1)}, чёрных {Off(_p, -1)}. "
                    + "Сначала выберите шашку, потом встаньте на выброс.", true);
                return;
            }

            if (_sel == 0)
            {
                // The product is positive only when the point holds checkers of the side to move;
                // empty points and opposing stacks are rejected here.
                if (_p[Cur] * _turn <= 0)
                {
                    host.Cue(GameCue.Bound);
                    host.Say(PointSpeech(Cur) + ". Встаньте на свой пункт и нажмите Энтер.", true);
                    return;
                }

                // Only first moves from the best whole-turn play are offered. A checker whose move
                // would leave a playable die unused is therefore not selectable.
                var options = Legal(_p, _turn, _dice, _headUsed, _blockRule, out _).Where(m => m.From == Cur).ToList();

                if (options.Count == 0)
                {
                    host.Cue(GameCue.Bound);
                    host.Say($"С пункта {Cur} ходить нечем. Эф3 расскажет, какие ходы есть.", true);
                    return;
                }

                _sel = Cur;
                host.Cue(GameCue.Select);
                host.Say($"Пункт {Cur}, ваших {Math.Abs(_p[Cur])}. Можно: {Dests(options)}.", true);
                host.Status(Status);
            }
            else if (Cur == _sel)
            {
                // Enter on the selected point itself deselects, just like Space.
                _sel = 0;
                host.Cue(GameCue.Move);
                host.Say("Выбор снят.", true);
            }
            else
            {
                // The move must be in the legal list. FirstOrDefault returns a default Move with
                // From 0 when nothing matches, which the next check catches. If two dice reach the
                // same target, the die listed first is played.
                var mv = Legal(_p, _turn, _dice, _headUsed, _blockRule, out _)
                    .FirstOrDefault(m => m.From == _sel && m.To == Cur);

                if (mv.From == 0)
                {
                    host.Cue(GameCue.Bound);
                    host.Say($"{(Cur == Tray ? "Выброс" : $"Пункт {Cur}")} не подходит. "
                        + $"С пункта {_sel} можно: " + Dests(Legal(_p, _turn, _dice, _headUsed, _blockRule, out _)
                            .Where(m => m.From == _sel).ToList()) + ".", true);
                    return;
                }

                // Play applies the move, then either continues the turn or ends it.
                Play(mv);
            }
        }

        /// <summary>
        /// Space handler: clears a selection if there is one; otherwise it only reports the state.
        /// </summary>
        private void Cancel()
        {
            if (_over)
            {
                host.Say("Партия закончена.", true);
            }
            else if (_sel != 0)
            {
                _sel = 0;
                host.Cue(GameCue.Move);
                host.Say("Выбор снят.", true);
            }
            else
            {
                host.Say("Ничего не выбрано. " + PointSpeech(Cur) + ".", true);
            }
        }

        /// <summary>
        /// Rolls for the human side; Random.Shared.Next(1, 7) returns 1 to 6. A double gives four
        /// dice, for example 3 and 3 become [3, 3, 3, 3].
        /// </summary>
        private void Roll()
        {
            var a = Random.Shared.Next(1, 7);
            var b = Random.Shared.Next(1, 7);

            _dice = a == b ? new List<int> { a, a, a, a } : new List<int> { a, b };
            _rolled = true;
            _rolls++;
            _headUsed = false;

            var said = a == b ? $"Куш: {a} и {a} — четыре хода по {a}." : $"Выпало {a} и {b}.";

            // Legal reports through used how many dice the best play can use. If there are no
            // moves, the roll is forfeited at once and the turn passes.
            var moves = Legal(_p, _turn, _dice, _headUsed, _blockRule, out var used);
            if (moves.Count == 0)
            {
                host.Say(said + " Ходов нет, кости пропадают.", true);
                host.Log(said + " Ходов нет.");
                EndTurn();
                return;
            }

            // Кость, которую сыграть нельзя ни одной шашкой, брошена впустую: ход идёт старшей.
            var dies = new List<int>();
            // The distinct die values that start at least one legal play.
            dies.AddRange(moves.Select(m => m.Die).Distinct());
            var dropped = "";
            // The player is told when fewer dice than rolled can be played and only one die value
            // starts any play. Example: with a double 4 where only two moves fit, used is 2 and
            // the "only 2 moves of 4" wording is spoken. With 6 and 2 where only the 6 fits, the
            // player hears that only the 6 plays.
            if (used < _dice.Count && dies.Count == 1)
            {
                dropped = dies[0] == _dice[0] && _dice.All(d => d == dies[0])
                    ? $" Ходов только {used} {Cards.Plural(used, "ход", "хода", "ходов")} по {dies[0]}."
                    : $" Играется только одна кость — {dies[0]}.";
            }

            host.Cue(GameCue.Good);
            host.Say(said + dropped + $" Ходов {moves.Count}. "
                + "Выберите шашку Энтером, эф3 перечислит всё.", true);
            host.Status(Status);
        }

        /// <summary>
        /// Applies one human move. The head flag is set before Apply and the die is removed by
        /// value. The game ends if the fifteenth checker came off; otherwise the turn ends when the
        /// dice run out or nothing else is legal.
        /// </summary>
        private void Play(Move m)
        {
            // The text is built before Apply, so it names the point the checker left and the head
            // as it was.
            var text = MoveSpeech(_p, _turn, m);
            if (m.From == Head(_turn))
            {
                _headUsed = true;
            }

            Apply(_p, _turn, m);
            // List.Remove drops only the first matching copy, so a double keeps its other copies.
            _dice.Remove(m.Die);
            _sel = 0;
            _moves.Add(text);
            host.Log(text);
            host.Cue(GameCue.Good);

            // A borne-off count of 15 means every checker is off; Finish runs before any turn
            // switch.
            if (Off(_p, _turn) == 15)
            {
                host.Say(text, true);
                Finish(_turn);
                return;
            }

            var left = Legal(_p, _turn, _dice, _headUsed, _blockRule, out _);
            if (_dice.Count == 0 || left.Count == 0)
            {
                host.Say(text + (_dice.Count == 0 ? " Кости сыграны." : " Больше ходить нечем, кости пропадают."), true);
                EndTurn();
                return;
            }

            host.Say(text + " Осталось " + DiceNames() + ".", true);
            host.Status(Status);
        }

        /// <summary>
        /// Clears turn state and hands the move to the other side. The side is flipped even when
        /// the game is over, after which nothing else happens.
        /// </summary>
        private void EndTurn()
        {
            _sel = 0;
            _dice = new List<int>();
            _rolled = false;
            _headUsed = false;
            _turn = -_turn;

            if (_over)
            {
                return;
            }

            // Against the bot, black's whole turn runs synchronously inside this call. BotTurn
            // ends with EndTurn, which hands control back to white.
            if (!_hotseat && _turn < 0)
            {
                host.Cue(GameCue.Miss);
                host.Say("Ход компьютера.", true);
                host.Status(Status);
                BotTurn();
            }
            else
            {
                host.Cue(GameCue.Turn);
                host.Say(!_online ? (!_hotseat ? "Ваш ход. Энтер — бросить кости."
                    : "Ход " + (_turn > 0 ? "белых" : "чёрных") + ". Энтер — бросить кости.")
                    : $"Ход {(_turn > 0 ? "белых" : "чёрных")}, {Name(_turn > 0 ? 0 : 1)}. Энтер — бросить кости.", true);
                host.Status(Status);
            }
        }

        /// <summary>
        /// Plays black's whole turn without input. It rolls the same way Roll does, then repeatedly
        /// asks Legal and Best for candidates and applies one of the best at random, until the dice
        /// or the moves run out.
        /// </summary>
        private void BotTurn()
        {
            var a = Random.Shared.Next(1, 7);
            var b = Random.Shared.Next(1, 7);

            _dice = a == b ? new List<int> { a, a, a, a } : new List<int> { a, b };
            _rolled = true;
            _rolls++;
            _headUsed = false;

            host.Say(a == b ? $"Компьютер бросает: куш, {a} и {a}." : $"Компьютер бросает: {a} и {b}.", true);

            // The loop is capped at eight passes. A turn has at most four dice and each pass uses
            // one, so the loop ends through the break well before the cap.
            var guard = 0;
            while (guard++ < 8)
            {
                var moves = Legal(_p, _turn, _dice, _headUsed, _blockRule, out _);
                if (_dice.Count == 0 || moves.Count == 0)
                {
                    break;
                }

                var best = Best(moves, _p, _turn, _dice, _headUsed);

                // На равных ходах играем разные: компьютер не один и тот же каждый бросок.
                var mv = best[Random.Shared.Next(best.Count)];
                var text = MoveSpeech(_p, _turn, mv);
                if (mv.From == Head(_turn))
                {
                    _headUsed = true;
                }

                Apply(_p, _turn, mv);
                _dice.Remove(mv.Die);
                _moves.Add(text);
                host.Log(text);
                host.Say(text, true);

                if (Off(_p, _turn) == 15)
                {
                    Finish(_turn);
                    return;
                }
            }

            if (Off(_p, _turn) == 15)
            {
                Finish(_turn);
                return;
            }

            // Hands the turn back to white and prompts the player to roll.
            EndTurn();
        }

        /// <summary>
        /// Ход получше. На самом сильном уровне учитывается ещё ответ соперника, и компьютер
        /// думает дольше. Время не бесконечное: партия не должна виснуть.
        /// </summary>
        private List<Move> Best(List<Move> moves, sbyte[] p, int side, List<int> dice, bool headUsed)
        {
            // Budgets are 250 ms at level 1, 600 ms at level 2 and 1200 ms at level 3. The
            // stopwatch restarts on each Best call, so the Reply calls inside it share one budget.
            _msBudget = _botLevel switch { 1 => 250, 2 => 600, _ => 1200 };
            _watch.Restart();

            // Одинаковые ходы оцениваем один раз.
            var scored = new List<(Move Mv, int Score)>();
            // Move is a record struct, so Distinct compares From, To and Die; the copies produced
            // by a double's repeated dice collapse here.
            foreach (var mv in moves.Distinct())
            {
                if (OutOfTime)
                {
                    break;
                }

                // Each candidate is scored on a cloned board, so the live board is untouched.
                var q = (sbyte[])p.Clone();
                Apply(q, side, mv);
                // Only the single move is scored, not the rest of the turn, from the mover's point
                // of view.
                var s = Score(q, side);

                // На самом сильном уровне из оценки вычитается средний лучший ответ соперника.
                if (_botLevel >= 3 && !OutOfTime)
                {
                    s -= Reply(q, -side);
                }

                scored.Add((mv, s));
            }

            // If the budget ran out before the first candidate, every distinct legal move comes
            // back unscored. Callers therefore always get a non-empty list when moves exists.
            if (scored.Count == 0)
            {
                return moves.Distinct().ToList();
            }

            var top = scored.Max(x => x.Score);

            // На простом уровне в кандидаты попадают и чуть худшие ходы — компьютер играет не
            // всегда лучший ход.
            var window = _botLevel == 1 ? 60 : 0;

            // Example: at level 1 with a top score of 500, moves scoring 440 or more stay. At
            // levels 2 and 3 only moves equal to the top remain.
            return scored.Where(x => top - x.Score <= window).Select(x => x.Mv).ToList();
        }

        /// <summary>
        /// Средний лучший балл по всем ответам соперника на бросок. Перебирает уникальные
        /// пары костей; на сильном уровне — только один уровень глубины.
        /// </summary>
        private int Reply(sbyte[] p, int side)
        {
            // Loops over the 21 dice pairs with a ≤ b, each counted once. For each pair, the
            // opponent's best single move is scored from the opponent's side, and the integer
            // average of those bests is returned. Pairs with no legal move are skipped rather than
            // counted as zero.
            var total = 0;
            var count = 0;

            for (var a = 1; a <= 6; a++)
            {
                for (var b = a; b <= 6; b++)
                {
                    // When time runs out mid-loop, this returns the average of the pairs finished
                    // so far, or 0 if none finished.
                    if (OutOfTime)
                    {
                        return count == 0 ? 0 : total / count;
                    }

                    var dice = a == b
                        ? new List<int> { a, a, a, a }
                        : new List<int> { a, b };

                    // The head flag starts false, as at the start of a fresh turn.
                    var moves = Legal(p, side, dice, false, _blockRule, out _);
                    if (moves.Count == 0)
                    {
                        continue;
                    }

                    var best = int.MinValue;
                    foreach (var mv in moves)
                    {
                        var q = (sbyte[])p.Clone();
                        Apply(q, side, mv);
                        var s = Score(q, side);
                        if (s > best)
                        {
                            best = s;
                        }
                    }

                    total += best;
                    count++;
                }
            }

            return count == 0 ? 0 : total / count;
        }

        /// <summary>
        /// True once the stopwatch passes the budget; Best sets both the budget and the stopwatch
        /// before any check.
        /// </summary>
        private bool OutOfTime => _watch.ElapsedMilliseconds > _msBudget;

        /// <summary>
        /// Оценка позиции для стороны side: выведенные шашки — с плюсом, шашки на доске —
        /// с минусом по оставшемуся пути; стопки немного в плюс, путь соперника — в плюс.
        /// </summary>
        private static int Score(sbyte[] p, int side)
        {
            // Each borne-off checker is worth 120 to its side. At the opening position, the own 15
            // checkers at distance 24 cost 15 × 24 × 2 = 720, the stack on the head adds 3, and
            // the opponent's 15 at distance 24 add 720, so either side scores 3.
            var score = (Off(p, side) - Off(p, -side)) * 120;

            for (var i = 1; i <= 24; i++)
            {
                if (p[i] * side > 0)
                {
                    score -= Dist(side, i) * 2;
                    // Adds +3 once for each own point holding two or more checkers, not once per
                    // checker.
                    if (Math.Abs(p[i]) > 1)
                    {
                        score += 3;
                    }
                }
                else if (p[i] * side < 0)
                {
                    // Чем дальше шашке соперника до выброса, тем лучше для нас.
                    score += Dist(-side, i) * 2;
                }
            }

            return score;
        }

        /// <summary>
        /// Copies the dice and drops one copy of die, so the caller's list is never changed.
        /// </summary>
        private static List<int> Remove(List<int> dice, int die)
        {
            var copy = new List<int>(dice);
            copy.Remove(die);
            return copy;
        }

        /// <summary>
        /// Returns where a checker from point from lands with die: a point, Tray when it bears off,
        /// or 0 when the move is not allowed. Example: white from 20 with die 3 lands on 23. With
        /// die 6, 20 + 6 = 26 lies past 24, so the move becomes a bear-off attempt.
        /// </summary>
        private static int Target(sbyte[] p, int side, int from, int die, bool blockRule)
        {
            var to = from + die * side;

            if (to >= 1 && to <= 24)
            {
                // На пункт с чужой шашкой вставать нельзя.
                if (p[to] * side < 0)
                {
                    return 0;
                }

                // Ход, который строит запрещённый забор, не делается.
                if (blockRule && MakesBlock(p, side, from, to))
                {
                    return 0;
                }

                return to;
            }

            // За доску можно выйти выводом, только когда все шашки уже в доме.
            if (!AllHome(p, side))
            {
                return 0;
            }

            // Кость считается от пункта шашки до выброса: старшая кость выводит и по неполной.
            var d = Dist(side, from);
            if (die < d)
            {
                return 0;
            }

            // An oversized die bears off only the farthest checker. Example: white has checkers on
            // 20 and 22 and rolls 6. From 20 the distance is 5 and no white checker is farther, so
            // 20 comes off. From 22 the distance is 3, but a checker on 20 is farther, so 0 is
            // returned.
            if (die > d)
            {
                for (var i = 1; i <= 24; i++)
                {
                    if (p[i] * side > 0 && Dist(side, i) > d)
                    {
                        return 0;
                    }
                }
            }

            return Tray;
        }

        /// <summary>
        /// Забор — шесть своих пунктов подряд. Если после хода за таким забором осталась шашка
        /// соперника, не прошедшая его, ход строит запрещённый забор.
        /// </summary>
        private static bool MakesBlock(sbyte[] p, int side, int from, int to)
        {
            // Works on a copy with the move applied, so the caller's board is unchanged.
            var q = (sbyte[])p.Clone();
            q[from] -= (sbyte)side;
            q[to] += (sbyte)side;

            // Перебираем все шестёрки пунктов, в которые входит пункт to.
            for (var start = to - 5; start <= to; start++)
            {
                // Windows cut off by the board edge are skipped. For to = 3, start runs from -2 to
                // 3, and only the windows 1–6, 2–7 and 3–8 are checked.
                if (start < 1 || start + 5 > 24)
                {
                    continue;
                }

                var fence = true;
                for (var i = start; i <= start + 5; i++)
                {
                    // Any point in the window not held by this side ends the check of that window.
                    if (q[i] * side <= 0)
                    {
                        fence = false;
                        break;
                    }
                }

                if (!fence)
                {
                    continue;
                }

                // Забор занимает пункты с start по start+5; чужая шашка, которая его ещё не
                // прошла, заперта.
                for (var i = 1; i <= 24; i++)
                {
                    // Only opposing checkers are examined.
                    if (q[i] * side >= 0)
                    {
                        continue;
                    }

                    // Black moves toward point 1, so for a white fence every black checker above
                    // the fence has yet to pass it. For a black fence, every white checker below
                    // it has yet to pass. Example: white holds 10–15 while a black checker stands
                    // on 18, so the move builds a forbidden fence.
                    if (side > 0 ? i > start + 5 : i < start)
                    {
                        // Шашка уже за забором: ей некуда идти.
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when no checker of side stands outside its home. Borne-off checkers are not on
        /// points 1–24, so they never count against it.
        /// </summary>
        private static bool AllHome(sbyte[] p, int side)
        {
            for (var i = 1; i <= 24; i++)
            {
                if (p[i] * side > 0 && !AtHome(side, i))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Yields every single move for one die value, scanning points 1–24 in order. It is an
        /// instance method because it reads _headRule from the session.
        /// </summary>
        private IEnumerable<Move> Single(sbyte[] p, int side, int die, bool headUsed, bool blockRule)
        {
            var head = Head(side);

            for (var from = 1; from <= 24; from++)
            {
                if (p[from] * side <= 0)
                {
                    continue;
                }

                // С головы за один ход снимается только одна шашка.
                if (from == head && headUsed && _headRule)
                {
                    continue;
                }

                var to = Target(p, side, from, die, blockRule);
                if (to != 0)
                {
                    yield return new Move { From = from, To = to, Die = die };
                }
            }
        }

        /// <summary>
        /// Moves one checker on p in place. Since side is +1 or -1, subtracting it removes a
        /// checker of that colour and adding it places one, for black as well. A bear-off adds to
        /// the side's tray slot instead of to a point.
        /// </summary>
        private static void Apply(sbyte[] p, int side, Move m)
        {
            p[m.From] -= (sbyte)side;
            if (m.To == Tray)
            {
                p[TrayOf(side)] += (sbyte)side;
            }
            else
            {
                p[m.To] += (sbyte)side;
            }
        }

        /// <summary>
        /// Ходы, с которыми сыграется больше всего костей. Если сыграть можно обе кости, обе и
        /// сыграются; если только одну — ту, что старше.
        /// </summary>
        private List<Move> Legal(sbyte[] p, int side, List<int> dice, bool headUsed, bool blockRule,
            out int usedDice)
        {
            usedDice = 0;

            // With no dice there are no moves, and usedDice stays 0.
            if (dice.Count == 0)
            {
                return new List<Move>();
            }

            var results = new List<(Move Mv, int Used)>();
            // memo caches the most dice playable from a given position and remaining dice. It is
            // created per call, so the side and the fence rule, which are fixed for the call, need
            // not be part of its key.
            var memo = new Dictionary<string, int>();
            // Counts positions searched across the whole call. Past 400000 the search stops
            // expanding, and later branches count only their first die.
            var nodes = 0;

            // For doubles every index yields the same moves; Distinct merges the duplicates at the
            // end.
            for (var i = 0; i < dice.Count; i++)
            {
                foreach (var mv in Single(p, side, dice[i], headUsed, blockRule))
                {
                    var q = (sbyte[])p.Clone();
                    var hu = headUsed;
                    if (mv.From == Head(side))
                    {
                        hu = true;
                    }

                    Apply(q, side, mv);

                    // Each first move is rated by how many dice the whole turn can use after it,
                    // for example 1 + 1 = 2 when the other die can still be played.
                    var used = 1 + MaxUsed(q, side, Remove(dice, dice[i]), hu, blockRule, memo, ref nodes);
                    results.Add((mv, used));

                    if (nodes > 400000)
                    {
                        break;
                    }
                }
            }

            if (results.Count == 0)
            {
                return new List<Move>();
            }

            var best = results.Max(r => r.Used);
            usedDice = best;

            // Only first moves reaching the maximum are kept. When both dice can be played, a move
            // after which the second die has no legal play is dropped.
            var moves = results.Where(r => r.Used == best).Select(r => r.Mv);

            // Кости разные, а сыграть можно только одну: играют старшую.
            if (best == 1 && dice.Count > 1 && dice[0] != dice[1])
            {
                // Example: the roll is 5 and 2 and every play uses only one die. Moves using the 5
                // are kept and moves using the 2 are discarded, unless no 5 move exists, in which
                // case the 2 moves remain.
                var big = dice.Max();
                var bigMoves = moves.Where(m => m.Die == big).ToList();
                if (bigMoves.Count > 0)
                {
                    moves = bigMoves;
                }
            }

            return moves.Distinct().ToList();
        }

        /// <summary>
        /// Depth-first count of the most dice still playable from position p with the given dice,
        /// using the same move generation as Legal. Results are memoised by PosKey.
        /// </summary>
        private int MaxUsed(sbyte[] p, int side, List<int> dice, bool headUsed, bool blockRule,
            Dictionary<string, int> memo, ref int nodes)
        {
            if (dice.Count == 0)
            {
                return 0;
            }

            nodes++;
            if (nodes > 400000)
            {
                return 0;
            }

            // The key combines the board, the remaining dice in ascending order and an "h" when
            // the head was already used, so the order of the dice does not create separate
            // entries.
            var key = PosKey(p) + "|" + string.Join("", dice.OrderBy(x => x)) + (headUsed ? "h" : "");

            if (memo.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var best = 0;

            for (var i = 0; i < dice.Count; i++)
            {
                foreach (var mv in Single(p, side, dice[i], headUsed, blockRule))
                {
                    var q = (sbyte[])p.Clone();
                    var hu = headUsed;
                    if (mv.From == Head(side))
                    {
                        hu = true;
                    }

                    Apply(q, side, mv);

                    var used = 1 + MaxUsed(q, side, Remove(dice, dice[i]), hu, blockRule, memo, ref nodes);
                    if (used > best)
                    {
                        best = used;
                    }

                    // Past the cap, the partial best is cached and returned at once.
                    if (nodes > 400000)
                    {
                        memo[key] = best;
                        return best;
                    }
                }
            }

            memo[key] = best;
            return best;
        }

        /// <summary>
        /// Encodes the 27 slots as one character each. Counts stay within -15 to 15, so 256 + count
        /// + 20 gives each count its own character, from 261 to 291.
        /// </summary>
        private static string PosKey(sbyte[] p)
        {
            var chars = new char[27];
            for (var i = 0; i < 27; i++)
            {
                chars[i] = (char)(256 + p[i] + 20);
            }

            return new string(chars);
        }

        /// <summary>
        /// Spoken description of a cursor position. The tray reads both bear-off counts, and a
        /// point reads its owner and count. The "head" mark refers to the head of the side to move,
        /// whatever colour stands there.
        /// </summary>
        private string PointSpeech(int p)
        {
            if (p == Tray)
            {
                return $"выброс: белых {Off(_p, 1)}, чёрных {Off(_p, -1)}";
            }

            var white = 0;
            var black = 0;
            if (_p[p] > 0)
            {
                white = _p[p];
            }
            else if (_p[p] < 0)
            {
                black = -_p[p];
            }
            var head = p == Head(_turn) ? ", голова" : "";

            if (white == 0 && black == 0)
            {
                return $"пункт {p}, пусто{head}";
            }

            return white > 0 ? $"пункт {p}: белых {white}{head}" : $"пункт {p}: чёрных {black}{head}";
        }

        /// <summary>
        /// One remaining die is read as "кость 5"; several are joined with "и", for example three
        /// left of a double.
        /// </summary>
        private string DiceNames() => _dice.Count == 1 ? $"кость {_dice[0]}" : "кости " + string.Join(" и ", _dice);

        /// <summary>
        /// Lists destinations with the die used, dropping repeated entries such as the same target
        /// listed once for each copy of a double.
        /// </summary>
        private string Dests(List<Move> moves)
        {
            if (moves.Count == 0)
            {
                return "некуда";
            }

            var names = new List<string>();
            foreach (var m in moves)
            {
                var where = m.To == Tray ? "выброс" : $"пункт {m.To}";
                if (!names.Contains($"{where} по {m.Die}"))
                {
                    names.Add($"{where} по {m.Die}");
                }
            }

            return string.Join(", ", names);
        }

        /// <summary>
        /// Static, so both Play and BotTurn build the spoken and logged text from the side and the
        /// move before the move is applied.
        /// </summary>
        private static string MoveSpeech(sbyte[] p, int side, Move m)
        {
            var who = side > 0 ? "Белые" : "Чёрные";
            var from = m.From == Head(side) ? $"голова, пункт {m.From}" : $"пункт {m.From}";
            var to = m.To == Tray ? "выброс" : $"пункт {m.To}";
            return $"{who}: {from} — {to}, кость {m.Die}.";
        }

        /// <summary>
        /// Short line drawn under the board by Render. The tests run in order, so game over takes
        /// precedence over every other state.
        /// </summary>
        private string HintText()
        {
            return _over ? "Партия закончена"
                : !_rolled ? "Энтер — бросить кости"
                : _sel != 0 ? $"Выбран пункт {_sel}: энтер на названном пункте — ход"
                : _dice.Count == 0 ? "Кости сыграны"
                : "Осталось: " + DiceNames() + ". Энтер на своём пункте — выбрать шашку";
        }

        /// <summary>
        /// Reads the whole board from point 1 upward, merging runs of empty points. Example: with
        /// checkers only on 1 and 24, it reads point 1, then "пункты 2–23 пусты", then point 24,
        /// then the tray counts.
        /// </summary>
        private void SayBoard()
        {
            var parts = new List<string>();
            var start = 0;

            for (var i = 1; i <= Tray; i++)
            {
                var empty = i <= 24 && _p[i] == 0;

                if (empty && start == 0)
                {
                    start = i;
                    continue;
                }

                if (empty)
                {
                    continue;
                }

                if (start != 0)
                {
                    parts.Add(start == i - 1 ? $"пункт {start} пуст" : $"пункты {start}–{i - 1} пусты");
                    start = 0;
                }

                // Position 25 never counts as empty, so any open run is closed before the tray
                // summary and the loop stops there.
                if (i == Tray)
                {
                    parts.Add($"выброшено белых {Off(_p, 1)}, чёрных {Off(_p, -1)}");
                    break;
                }

                parts.Add(_p[i] > 0 ? $"пункт {i}: белых {_p[i]}" : $"пункт {i}: чёрных {-_p[i]}");
            }

            if (start != 0)
            {
                parts.Add(start == 24 ? $"пункт {start} пуст" : $"пункты {start}–24 пусты");
            }

            host.Say("Доска. " + string.Join(". ", parts) + ".", true);
        }

        /// <summary>
        /// Lists the asker's stacks and, when that side is to move with dice left, its legal moves
        /// grouped by starting point. The reply is spoken to the asking seat only.
        /// </summary>
        private void SayMine()
        {
            var stacks = new List<string>();
            var total = 0;
            // Online the asker's own side (seat 0 white), offline the side to move.
            var side = _online ? (host.Seat == 0 ? 1 : -1) : _turn;

            for (var i = 1; i <= 24; i++)
            {
                if (_p[i] * side > 0)
                {
                    var where = i == Head(side) ? $"голова, пункт {i}" : $"пункт {i}";
                    stacks.Add($"{where} — {Math.Abs(_p[i])}");
                    total += Math.Abs(_p[i]);
                }
            }

            if (stacks.Count == 0)
            {
                host.SayTo(host.Seat, "Ваших шашек на доске не осталось.", true);
                return;
            }

            var who = _hotseat ? (side > 0 ? "У белых" : "У чёрных") : "У вас";
            var dice = _rolled && _dice.Count > 0 ? " Брошено: " + DiceNames() + "." : "";

            string moves;
            // Online, a player asking during the other side's turn hears only whose turn it is;
            // offline the side is always the one to move.
            if (side != _turn)
            {
                moves = $" Сейчас ход {Name(TurnSeat)}.";
            }
            else if (!_rolled)
            {
                moves = " Кости не брошены: Энтер — бросок.";
            }
            else if (_dice.Count == 0)
            {
                moves = " Кости сыграны.";
            }
            else
            {
                var legal = Legal(_p, _turn, _dice, _headUsed, _blockRule, out _);
                var by = legal.GroupBy(m => m.From).ToList();
                moves = legal.Count == 0
                    ? " Ходов нет."
                    : " Можно: " + string.Join("; ", by.Select(g => "с "
                        + (g.Key == Head(_turn) ? "головы" : $"{g.Key}")
                        + " — " + Dests(g.ToList()))) + ".";
            }

            host.SayTo(host.Seat, $"{who} на доске {total} {Cards.Plural(total, "шашка", "шашки", "шашек")}, "
                + $"стоят на {stacks.Count} {Cards.Plural(stacks.Count, "пункте", "пунктах", "пунктах")}: "
                + string.Join(", ", stacks) + "." + dice + moves, true);
        }

        /// <summary>
        /// Reads the game and roll counters and the bear-off and home counts; online the win/loss
        /// score is left out.
        /// </summary>
        private void SayScore()
        {
            var turn = _hotseat ? (_turn > 0 ? "ходят белые" : "ходят чёрные")
                : (_turn > 0 ? "ваш ход" : "ход компьютера");

            var score = _online ? "" : $" Счёт: побед {_wins}, поражений {_losses}.";

            host.Say(
                $"Партий сыграно: {_games}, бросков {_rolls}, сейчас {turn}. "
                + $"Выброшено: белых {Off(_p, 1)}, чёрных {Off(_p, -1)}. "
                + $"В доме белых {InHome(1)}, в доме чёрных {InHome(-1)}."
                + score, true);
        }

        /// <summary>
        /// Counts checkers of side standing on its home points; borne-off checkers are not
        /// included.
        /// </summary>
        private int InHome(int side)
        {
            var n = 0;
            for (var i = 1; i <= 24; i++)
            {
                if (Owns(i, side) && AtHome(side, i))
                {
                    n += Math.Abs(_p[i]);
                }
            }

            return n;
        }

        private bool Owns(int point, int side) => _p[point] * side > 0;

        /// <summary>
        /// Suggests the move the bot would pick: Best over the current legal list, random among
        /// equals, at the session's bot level and within its time budget.
        /// </summary>
        private void Hint()
        {
            if (_over)
            {
                host.Say("Партия закончена.", true);
                return;
            }

            if (!_hotseat && _turn < 0)
            {
                host.Say("Сейчас ход компьютера.", true);
                return;
            }

            if (!_rolled)
            {
                host.Say("Сначала бросок: Энтер.", true);
                return;
            }

            var moves = Legal(_p, _turn, _dice, _headUsed, _blockRule, out _);
            if (moves.Count == 0)
            {
                host.Say("Ходов нет.", true);
                return;
            }

            var best = Best(moves, _p, _turn, _dice, _headUsed);
            var mv = best[Random.Shared.Next(best.Count)];

            host.Say("Подсказка. " + (mv.To == Tray
                ? $"Выбросить шашку с пункта {mv.From} костью {mv.Die}."
                : $"Пойти с пункта {mv.From} на пункт {mv.To} костью {mv.Die}."), true);
        }

        /// <summary>
        /// Reads at most the last six moves, in the order they were played.
        /// </summary>
        private void SayLast()
        {
            if (_moves.Count == 0)
            {
                host.Say("Ходов ещё не было.", true);
                return;
            }

            var n = Math.Min(6, _moves.Count);
            host.Say($"Последние ходы, всего ходов {_moves.Count}. "
                + string.Join(" ", _moves.Skip(_moves.Count - n)), true);
        }

        /// <summary>
        /// Ends the game for winner (+1 white, -1 black). It sets _over, decides whether the win is
        /// a gammon, updates the session score, speaks the result, pays awards and opens the
        /// continue dialog.
        /// </summary>
        private void Finish(int winner)
        {
            _over = true;

            // Марс: соперник не вывел ни одной шашки. Такая победа приносит больше очков.
            var side = -winner;
            var gammon = Off(_p, side) == 0;

            // Against the computer only white's win is the player's; in hot seat a side always wins.
            var win = _hotseat || winner > 0;

            // A gammon raises the winner's award from 3 to 5 chips and from 5 to 8 experience; the
            // losing side receives 0 chips and 1 experience.
            var chips = gammon ? 5 : 3;
            var xp = gammon ? 8 : 5;
            var howLost = gammon ? "победу с марсом" : "победу";

            // A gammon counts as two won games.
            var games = gammon ? 2 : 1;
            // A gammon win adds 2 to _wins; a loss adds 1 to _losses either way.
            if (win) _wins += games; else _losses++;

            var result = _online
                ? (gammon ? (winner > 0 ? "Белые выиграли марс." : "Чёрные выиграли марс.")
                    : (winner > 0 ? "Белые выиграли." : "Чёрные выиграли."))
                : (_hotseat ? (gammon ? "Марс! Победили " + (winner > 0 ? "белые" : "чёрные") + "."
                    : "Победили " + (winner > 0 ? "белые" : "чёрные") + ".")
                    : !win ? (gammon ? "Марс! Компьютер выиграл." : "Компьютер выиграл.")
                    : (gammon ? "Марс! Вы выиграли!" : "Вы выиграли!"));

            host.Cue(win ? GameCue.Win : GameCue.Lose);
            host.Say($"{result} Выброшено: белых {Off(_p, 1)}, чёрных {Off(_p, -1)}."
                + (_online ? "" : $" Счёт: побед {_wins}, поражений {_losses}.")
                + " Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.", true);
            host.Status(Status);
            host.Log(result);

            // Online, each seat gets its own cue, message and award; seat 0 won when white (+1)
            // won.
            if (_online)
            {
                for (var s = 0; s < 2; s++)
                {
                    var won = (winner > 0) == (s == 0);
                    host.CueTo(s, won ? GameCue.Victory : GameCue.Defeat);
                    host.SayTo(s, won ? (gammon ? "Марс! Вы выиграли!" : "Вы выиграли!") : "Вы проиграли.", true);
                    host.AwardTo(s, GameId, won ? chips : 0, won ? xp : 1, won ? howLost : "поражение",
                        won ? games : 0, 0, won ? 0 : 1);
                }
            }
            else
            {
                host.AwardPoints(GameId, win ? chips : 0, win ? xp : 1, win ? howLost : "поражение", win ? games : 0, 0, win ? 0 : 1);
            }

            // The game stays over until the dialog answers: yes resets the table through NewGame,
            // and no leaves the game.
            host.AskContinue("Сыграть ещё партию?", again =>
            {
                if (again)
                {
                    NewGame();
                }
                else
                {
                    // Окно закрыли не Энтером, а Эскейпом: партия окончена, выходим в список игр.
                    host.Say("Выходим из нард.", true);
                    host.Exit();
                }
            });
        }

        /// <summary>
        /// Adds the elapsed dt to the running time.
        /// </summary>
        public void Tick(double dt) => _t += dt;

        /// <summary>
        /// Draws the board each frame from the same state the speech reads; nothing here changes
        /// game state.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            const uint bg = 0xFF1A1A20;
            const uint panel = 0xFF4A3B2C;
            const uint lit = 0xFFFFE082;

            const uint white = 0xFFF7F4EA;
            const uint black = 0xFF9FB0C4;

            s.Clear(bg);

            // Squares are sized so that twelve fit the width and the layout, about 2.4 squares
            // high, fits below the title. The smaller of the two limits wins, and left centres the
            // row.
            var colW = (s.Width - 64) / 12.0;
            var colH = Math.Min(colW, (s.Height - 190) / 2.4);
            var left = (s.Width - colH * 12) / 2.0;
            var top = 52.0;

            s.Text(s.Width / 2.0, 16, "Нарды", 0xFFF2EFE6, 20, true, true);
            s.Text(s.Width / 2.0, 34, Status, 0xFFC9C6BC, 14, true, false);

            // Двадцать четыре пункта: 1–12 в верхнем ряду, 13–24 в нижнем.
            for (var i = 1; i <= 24; i++)
            {
                // Point 1 is at the top left and points 1–12 run left to right. Points 13–24 run
                // right to left below them, so point 13 sits under 12 and point 24 under point 1.
                var row = i <= 12 ? 0 : 1;
                var c = i <= 12 ? i - 1 : 24 - i;
                var x = left + c * colH;
                var y = top + row * colH * 1.1;
                s.Rect(x, y, colH - 3, colH, panel, 0xFF2A2118, 1);
                s.Text(x + (colH - 3) / 2, y + 4, i.ToString(), 0xFFB9AE9C, 11, true, false);

                if (_p[i] != 0)
                {
                    // The label is "Б" or "Ч" followed by the count. The bright colour marks the
                    // side to move and the blue-grey colour the other side, whichever colour the
                    // checkers are.
                    s.Text(x + (colH - 3) / 2, y + colH * 0.55, (Owns(i, 1) ? "Б " : "Ч ") + Math.Abs(_p[i]),
                        _p[i] * _turn > 0 ? white : black, 13, true, true);
                }
            }

            // Выброс под доской, в полную ширину.
            var bearH = colH * 0.9;
            s.Rect(left, top + colH * 2.3, colH * 12 - 3, bearH, 0xFF3A3226, 0xFF6F5844, 1);
            s.Text(left + (colH * 12 - 3) / 2, top + colH * 2.3 + bearH * 0.3,
                $"Выброшено: белых {Off(_p, 1)}, чёрных {Off(_p, -1)}", 0xFFF7F4EA, 15, true, false);

            // Курсор — жёлтая рамка, выбор — зелёная.
            var cr = Cur <= 12 ? 0 : 1;
            var cc = Cur <= 12 ? Cur - 1 : 24 - Cur;
            // A cursor on 25 highlights the whole tray strip.
            if (Cur == Tray)
            {
                s.Rect(left, top + colH * 2.3, colH * 12 - 3, bearH, 0, lit, 3);
            }
            else
            {
                s.Rect(left + cc * colH, top + cr * colH * 1.1, colH - 3, colH, 0, lit, 3);
            }

            // The selection is always a point from 1 to 24, never the tray.
            if (_sel > 0 && _sel <= 24)
            {
                var sr = _sel <= 12 ? 0 : 1;
                var sc = _sel <= 12 ? _sel - 1 : 24 - _sel;
                s.Rect(left + sc * colH, top + sr * colH * 1.1, colH - 3, colH, 0, 0xFF6BD08A, 3);
            }

            s.Text(s.Width / 2.0, top + colH * 2.3 + bearH + 16, HintText(), 0xFFDDD8CC, 14, true, false);
        }

        /// <summary>
        /// The session holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
