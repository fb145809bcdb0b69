/*
 * Runs a two-to-four-seat Uno table that reports every event as speech, serving one local player
 * against computer opponents, players taking turns at one keyboard, or networked players. UnoGame
 * supplies the game card, option list and key actions, and creates a Session that owns all table
 * state: four hands, a deck and discard pile, the top card, the active colour, the seat on turn
 * and the direction of play. Start reads the setup, and NewRound builds and deals a fresh deck.
 * Host keys then flow through Key to Move, Act, DrawCard or PassTurn. A card leaves a hand through
 * Play, AfterPlay applies its effect, and Advance either prompts a human seat or runs BotTurn,
 * which plays and loops back through Advance. RoundOver scores the hands and asks the host whether
 * to continue, which starts NewRound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Uno;

/// <summary>Уно: скоростная карточная игра на четыре цвета с тремя видами специальных карт.</summary>
public sealed class UnoGame : IGameModule
{
    /// <summary>
    /// Serves as the module Id and is passed to the host's award calls in RoundOver.
    /// </summary>
    public const string GameId = "uno";

    /// <summary>
    /// The Rules text is also spoken in full by SayScore, so edits here change what F4 reads aloud.
    /// </summary>
    public static readonly GameInfo InfoCard = new()
    {
        Id = GameId,
        Title = "Уно",
        Author = "Игротека",
        Summary = "Карточная игра на скорость: кладите карту того же цвета или значения, мешайте соперникам " +
                  "пропусками и дикими картами.",
        MinPlayers = 2,
        MaxPlayers = 4,
        Genres = new[] { "карточные", "настольные" },
        MinLevel = 1,
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Rules = "Обычная колода для уно — сто восемь карт. Четыре цвета: красный, жёлтый, зелёный и синий. " +
                "В каждом цвете ноль — один раз, а единица и дальше до девятки — по две, две карты «пропуск», " +
                "две «реверс» и две «возьми две». Сверх этого четыре «дикая» и четыре «дикая возьми четыре». " +
                "Каждому сдают по семь карт, верхняя карта колоды открывается и кладётся на стол. В свой ход " +
                "кладут карту того же цвета, что верхняя, или с тем же значением — например, на красную семёрку " +
                "ложится красная четвёрка или синяя семёрка. Дикая карта кладётся на что угодно, и тот, кто её " +
                "положил, объявляет цвет; дальше ходят объявленным цветом. Карта «пропуск» лишает соперника хода, " +
                "«реверс» разворачивает очередь, а на двоих просто пропускает соперника. «возьми две» заставляет " +
                "следующего взять две карты и пропустить ход, «дикая возьми четыре» — четыре карты. Дикая возьми " +
                "четыре кладётся, только когда карты объявленного цвета на руках нет. Ходить нечем — берут карту " +
                "из колоды; если она годится, ею можно сходить сразу, иначе ход переходит дальше. Когда колода " +
                "кончается, сброшенные карты тасуются и становятся новой колодой. Кто выложил последнюю карту, " +
                "тот заканчивает партию и получает очки за карты, оставшиеся на руках у остальных: цифра стоит " +
                "столько, сколько на ней точек, пропуск, реверс и возьми две — двадцать очков, дикая — пятьдесят. " +
                "Осталась одна карта — говорят «уно» и предупреждают остальных. Партия одна или до пятисот очков — " +
                "это настройка партии.",
        RulesForSighted = "УНО" + "\n\n" +
                "Что в колоде" + "\n" +
                "Сто восемь карт четырёх цветов: красный, жёлтый, зелёный, синий. В каждом цвете ноль — один раз, " +
                "единица и дальше до девятки — по две карты, две «пропуск», две «реверс» и две «возьми две». " +
                "Сверх этого четыре «дикая» и четыре «дикая возьми четыре»." + "\n\n" +
                "Раздача" + "\n" +
                "Каждому по семь карт, верхняя карта колоды открывается и ложится на стол — она задаёт цвет и " +
                "значение для первого хода. Если первой открылась дикая карта, она уходит под низ колоды и " +
                "открывается следующая." + "\n\n" +
                "Как ходить" + "\n" +
                "В свой ход кладут карту того же цвета, что верхняя карта стола, или с тем же значением. Дикая " +
                "карта ложится на что угодно, и положивший объявляет цвет. «Пропуск» лишает следующего игрока " +
                "хода, «реверс» разворачивает очередь, «возьми две» заставляет следующего взять две карты и " +
                "пропустить ход, «дикая возьми четыре» — четыре карты. Дикая возьми четыре кладётся только тогда, " +
                "когда карты объявленного цвета на руках нет — это строгое правило, его можно отключить в " +
                "настройках партии." + "\n\n" +
                "Колода и конец партии" + "\n" +
                "Ходить нечем — берут одну карту из колоды. Если она подходит, ею можно сходить сразу; иначе ход " +
                "переходит дальше. Когда колода кончается, сброшенные карты тасуются и становятся новой колодой. " +
                "Кто выложил последнюю карту, заканчивает партию и получает очки за карты остальных: цифра — по " +
                "своему значению, «пропуск», «реверс» и «возьми две» — двадцать, «дикая» — пятьдесят. Партия " +
                "идёт до пятисот очков или заканчивается первой победой — выбирается в настройках партии." + "\n\n" +
                "Управление" + "\n" +
                "Стрелка влево и вправо перебирает карты в руке, каждая называется словами вместе с номером: " +
                "«третья из семи: красная семёрка». Энтер кладёт выбранную карту. Дикая карта спрашивает цвет: " +
                "стрелки перебирают цвета, Энтер подтверждает, пробел отменяет. Клавиша Бэ берёт карту из колоды, " +
                "клавиша Пэ пропускает ход. Эф2 — что на столе, Эф3 — свои карты, Эф4 — счёт и правила партии, " +
                "Эф5 — подсказка.",
        Version = "0.1"
    };

    public string Id => GameId;
    public GameInfo Info => InfoCard;
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Start reads these options by Key through cfg.Get, using the selected index. The "players"
    /// index is added to two, so index 0 gives two seats. "rules" index 0 turns on strict
    /// wild-draw-four checks. "match" index 1 switches to the 500-point match.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption
        {
            Key = "players", Title = "Сколько играют",
            Values = new[] { "двое", "трое", "четверо" }, Default = 0,
            Note = "За столом может быть от двух до четырёх игроков. Против компьютера играет один человек, " +
                   "остальные места занимает программа; вдвоём за одним компьютером ходят по очереди."
        },
        new GameOption
        {
            Key = "rules", Title = "Правила",
            Values = new[] { "строгие", "вольные" }, Default = 0,
            Note = "Строгие: дикую возьми четыре можно класть, только когда карты объявленного цвета на руках " +
                   "нет. Вольные: её можно класть в любой момент."
        },
        new GameOption
        {
            Key = "match", Title = "Партия",
            Values = new[] { "одна партия", "до пятисот очков" }, Default = 0,
            Note = "Одна партия — кто первым выложил все карты, тот и победил. До пятисот очков — партии " +
                   "складываются: победитель записывает себе очки за карты остальных, и игра идёт, пока кто-то " +
                   "не наберёт пятьсот."
        },
    ];

    /// <summary>
    /// Key also accepts the Cyrillic letters б and п alongside the Latin b and p listed here. The
    /// F-keys map to SayTable, SayHand, SayScore and Hint.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Letter("draw", "Взять карту из колоды", 'b', "Если играть нечем или хочется взять карту — этой клавишей."),
        GameAction.Letter("pass", "Пропустить ход", 'p', "Ход переходит дальше, вы ничего не кладёте."),
        GameAction.Special("table", "Что на столе", KeyCode.F2),
        GameAction.Special("hand", "Свои карты", KeyCode.F3),
        GameAction.Special("score", "Счёт и правила партии", KeyCode.F4),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
    ];

    /// <summary>
    /// Holds every piece of mutable state for one table. As ITurnGame it exposes TurnSeat so the
    /// host can tell whose turn it is.
    /// </summary>
    private sealed class Session : IGameSession, ITurnGame
    {
        /// <summary>
        /// A single static generator shared by all sessions. It drives both Shuffle and the easy
        /// bot's random choice.
        /// </summary>
        private static readonly Random Rng = new();
        private IGameHost _host;

        // Карты: цвет (0..3, у диких 4), вид (0 — число, 1 — пропуск, 2 — реверс, 3 — возьми две,
        // 4 — дикая, 5 — дикая возьми четыре), число 0..9 для числовой карты.
        private readonly struct Card
        {
            public Card(int color, int kind, int number)
            {
                Color = color;
                Kind = kind;
                Number = number;
            }

            public int Color { get; }
            public int Kind { get; }
            public int Number { get; }

            /// <summary>
            /// Kinds 4 and 5 are built with Color 4. Because of that, a wild never matches a real
            /// colour index 0..3 in Playable, CommonColor or the strict-rule check.
            /// </summary>
            public bool Wild => Kind >= 4;
            /// <summary>
            /// Number cards score their face value and both wild kinds score 50. Every other kind
            /// scores 20, so a hand of red seven, a skip and a wild scores 7 + 20 + 50 = 77.
            /// </summary>
            public int Score => Kind switch
            {
                0 => Number,
                4 or 5 => 50,
                _ => 20,
            };
        }

        /// <summary>
        /// ColorF holds feminine forms for cards named by feminine nouns (numbers, draw two) and
        /// ColorM holds masculine forms for skip and reverse. ColorName is used for the declared
        /// colour. All three are indexed 0..3, so CardSpeech never indexes them for a wild.
        /// </summary>
        private static readonly string[] ColorF = { "красная", "жёлтая", "зелёная", "синяя" };
        private static readonly string[] ColorM = { "красный", "жёлтый", "зелёный", "синий" };
        private static readonly string[] ColorName = { "красный", "жёлтый", "зелёный", "синий" };
        private static readonly string[] NumF = { "ноль", "единица", "двойка", "тройка", "четвёрка",
            "пятёрка", "шестёрка", "семёрка", "восьмёрка", "девятка" };
        /// <summary>
        /// Indexed by _n - 2, so two players read the first entry.
        /// </summary>
        private static readonly string[] HowMany = { "двое", "трое", "четверо" };
        /// <summary>
        /// These three ordinal tables are indexed by seat 0..3. Whose and Who use them to name
        /// hot-seat players, and BotGen uses them to name computers.
        /// </summary>
        private static readonly string[] OrdWho = { "первый", "второй", "третий", "четвёртый" };
        private static readonly string[] OrdGen = { "первого", "второго", "третьего", "четвёртого" };
        private static readonly string[] OrdDat = { "первому", "второму", "третьему", "четвёртому" };

        /// <summary>
        /// Capitalises the first character only and expects a non-empty string.
        /// </summary>
        private static string Upper(string s) => char.ToUpperInvariant(s[0]) + s[1..];

        // Руки, колода и сброс.
        private readonly List<Card>[] _hands = { new(), new(), new(), new() };
        /// <summary>
        /// The top of the deck is the last element, because Take removes from the end. Index 0 is
        /// the bottom, where NewRound tucks a flipped wild.
        /// </summary>
        private readonly List<Card> _deck = new();
        /// <summary>
        /// The last element is always the card currently face up. Reshuffle keeps that one and
        /// recycles the rest.
        /// </summary>
        private readonly List<Card> _discard = new();

        /// <summary>
        /// Mirrors the last element of _discard. Playable compares against it for value matches,
        /// while colour matches use _color.
        /// </summary>
        private Card _top;
        private int _color;        // действующий цвет: цвет верхней карты, для дикой — объявленный
        private int _n = 2;        // игроков за столом: два, три или четыре
        /// <summary>
        /// Seat index in 0.._n-1. Each seat change uses (seat + _dir + _n) % _n so that a direction
        /// of −1 never goes negative.
        /// </summary>
        private int _turn;
        private int _dir = 1;      // +1 — по ходу очереди по порядку мест, −1 — наоборот
        /// <summary>
        /// Cursor of whichever seat is on turn. A single value serves every seat, so Advance, Play
        /// and Give clamp it into the current hand after every change.
        /// </summary>
        private int _sel;
        private bool _over;
        private bool _hotseat;
        private bool _online;
        /// <summary>
        /// Per-seat browsing cursors, used by a seat that is looking at its hand while someone else
        /// is on turn.
        /// </summary>
        private readonly int[] _look = new int[4];
        private bool _drawn;       // в этот ход уже брали карту из колоды
        private bool _strict = true;
        private bool _match500;
        /// <summary>
        /// Level 1 makes Choose pick a random playable card, and levels 2 and 3 use its scoring.
        /// </summary>
        private int _botLevel = 2;
        private int _askWild = -1; // −1 — не выбираем цвет, иначе — номер дикой карты в руке, для которой спрашивают цвет
        /// <summary>
        /// Colour index 0..3 currently offered while a wild waits for its declared colour.
        /// </summary>
        private int _pick;
        /// <summary>
        /// _points accumulates round scores and _rounds counts wins. Both survive between rounds
        /// until NewGame or a finished 500-point match clears them.
        /// </summary>
        private readonly int[] _points = new int[4];
        private readonly int[] _rounds = new int[4];
        /// <summary>
        /// Rounds started so far, never reset during a session. It rotates which seat leads each
        /// new round.
        /// </summary>
        private int _games;
        private double _t;

        public Session(IGameHost host) => _host = host;

        /// <summary>
        /// Online, this is the hand of whoever owns the keyboard; offline, it is the hand of the
        /// seat on turn.
        /// </summary>
        private List<Card> Hand => _online ? _hands[AskSeat] : _hands[_turn];
        /// <summary>
        /// True for every seat in online and hot-seat play, and in solo play only while seat 0 is
        /// on turn. Online turn ownership is enforced in Key instead.
        /// </summary>
        private bool Mine => !(!_online && !_hotseat) || _turn == 0;

        /// <summary>Место того, кто нажимает клавиши: в сетевой игре — своё место, иначе — тот, кто ходит.</summary>
        private int AskSeat => _online ? Math.Clamp(_host.Seat, 0, Math.Max(0, _n - 1)) : _turn;
        private bool AskingTurn => AskSeat == _turn;

        /// <summary>Указатель в руке: у того, кто сейчас ходит, — его выбор, у остальных — только просмотр рук.</summary>
        private int Cursor { get => AskingTurn ? _sel : _look[AskSeat]; set { if (AskingTurn) _sel = value; else _look[AskSeat] = value; } }

        /// <summary>
        /// Uses the host's player list only online and only for an index inside it; otherwise it
        /// defers to Who.
        /// </summary>
        private string Name(int seat) =>
            _online && seat >= 0 && seat < _host.Players.Count ? _host.Players[seat] : Who(seat);

        /// <summary>«Вы» в одиночной игре, имя соперника в сетевой, «Первый игрок» и дальше — за одним компьютером.</summary>
        private string Who(int seat) => _online ? Name(seat)
            : _hotseat ? Upper(OrdWho[seat]) + " игрок" : seat == 0 ? "Вы" : BotName(seat);

        /// <summary>
        /// Seats 1 to 3 are the computer opponents in solo play; seat 0 is the human.
        /// </summary>
        private static string BotName(int seat) => seat switch { 1 => "Компьютер", 2 => "Второй компьютер", _ => "Третий компьютер" };

        /// <summary>«у вас» — о себе, «у первого игрока» или «у компьютера» — о других.</summary>
        private string Whose(int seat) => _online ? "у игрока " + Name(seat)
            : _hotseat ? "у " + OrdGen[seat] + " игрока" : seat == 0 ? "у вас" : "у " + BotGen(seat);

        /// <summary>
        /// Seat 1 is just "компьютера", while seat 2 reads OrdGen[1] and gives "второго
        /// компьютера", matching BotName's "Второй компьютер".
        /// </summary>
        private static string BotGen(int seat) => seat == 1 ? "компьютера" : OrdGen[seat - 1] + " компьютера";

        /// <summary>Кто выложил последнюю карту; «Вы» — только в одиночной игре.</summary>
        private string OutWords(int seat) => _online ? Name(seat) + " выкладывает последнюю карту"
            : seat == 0 && !_hotseat ? "Вы выложили последнюю карту" : Who(seat) + " выложил последнюю карту";

        /// <summary>Речь для того, кто выбирает карту в руке: за ним, в сетевой игре — только ему.</summary>
        private void ToAsk(string text, bool interrupt = true)
        {
            // Online speech goes only to the keyboard owner, so one player's browsing is not
            // announced to the others.
            if (_online) _host.SayTo(AskSeat, text, interrupt); else _host.Say(text, interrupt);
        }

        /// <summary>
        /// Sound cues follow the same routing as ToAsk.
        /// </summary>
        private void CueAsk(GameCue cue)
        {
            if (_online) _host.CueTo(AskSeat, cue); else _host.Cue(cue);
        }

        /// <summary>Клавиши, которые в сетевой игре работают и не в свой ход: они только читают стол и руку.</summary>
        private static bool ReadingKey(KeyCode code) => code is KeyCode.F1 or KeyCode.Help or KeyCode.F2 or KeyCode.F3
            or KeyCode.F4 or KeyCode.F5 or KeyCode.Up or KeyCode.Down or KeyCode.Left or KeyCode.Right or KeyCode.Space;

        /// <summary>
        /// Delegates to the shared Cards helper with the three Russian noun forms for one, few and
        /// many.
        /// </summary>
        private static string Plural(int n) => Cards.Plural(n, "карта", "карты", "карт");

        /// <summary>
        /// Reads colour and face aloud. The wild kinds skip colour, because their Color 4 has no
        /// entry in the colour tables.
        /// </summary>
        private static string CardSpeech(Card c) => c.Kind switch
        {
            0 => $"{ColorF[c.Color]} {NumF[c.Number]}",
            1 => $"{ColorM[c.Color]} пропуск",
            2 => $"{ColorM[c.Color]} реверс",
            3 => $"{ColorF[c.Color]} возьми две",
            4 => "дикая",
            _ => "дикая возьми четыре",
        };

        /// <summary>
        /// Short face label that Render's DrawCard prints in the middle of each card.
        /// </summary>
        private static string CardLabel(Card c) => c.Kind switch
        {
            0 => c.Number.ToString(),
            1 => "П",
            2 => "Р",
            3 => "+2",
            4 => "Д",
            _ => "+4",
        };

        /// <summary>
        /// Sort order is colour first, so wilds (colour 4) land at the end of a hand, then kind,
        /// then number. A red skip therefore sorts after every red number.
        /// </summary>
        private static int Compare(Card a, Card b)
        {
            var c = a.Color.CompareTo(b.Color);
            if (c != 0) return c;
            c = a.Kind.CompareTo(b.Kind);
            return c != 0 ? c : a.Number.CompareTo(b.Number);
        }

        /// <summary>
        /// Sums Card.Score over a loser's hand. RoundOver credits the total to the winner.
        /// </summary>
        private static int Score(List<Card> hand)
        {
            var s = 0;
            foreach (var c in hand) s += c.Score;
            return s;
        }

        /// <summary>
        /// Reports whose turn it is, the top card, the active colour, hand and deck sizes, and each
        /// seat's points. The host shows it after most actions, and Render draws it as the second
        /// line.
        /// </summary>
        public string Status
        {
            get
            {
                if (_over) return "Партия закончена — открыто окно продолжения";
                var whose = _online ? "Ходит " + Name(_turn)
                    : _hotseat ? Who(_turn).ToLowerInvariant() + " ходит" : _turn == 0 ? "Ваш ход" : "Ход компьютера";
                var scores = new List<string>();
                for (var p = 0; p < _n; p++) scores.Add(_points[p].ToString());
                return $"{whose}. На столе {CardSpeech(_top)}, цвет {ColorName[_color]}. " +
                       $"В руке {Hand.Count}, в колоде {_deck.Count}. Очки: {string.Join(" и ", scores)}.";
            }
        }

        public string Help => "Уно. Стрелка влево и вправо перебирает карты в руке, каждая называется вслух. " +
                              "Энтер кладёт выбранную карту на стол. Дикая карта спросит, какой цвет объявить: стрелки " +
                              "перебирают цвета, Энтер подтверждает, пробел отменяет. Бэ — взять карту из колоды, " +
                              "когда ходить нечем. Пэ — пропустить ход. Эф2 — что на столе. Эф3 — свои карты и что " +
                              "подходит. Эф4 — счёт и правила партии. Эф5 — подсказка. Эф1 — эта справка. " +
                              "Эскейп — выход с подтверждением.";

        /// <summary>Чей ход; −1, когда партия закончена.</summary>
        public int TurnSeat => _over ? -1 : _turn;

        /// <summary>
        /// Runs once per session. It copies setup flags, then starts a fresh match via NewGame.
        /// </summary>
        public void Start()
        {
            var cfg = _host.Setup;
            _hotseat = cfg.HotSeat;
            _online = cfg.IsOnline;
            _botLevel = Math.Clamp(cfg.BotLevel, 1, 3);
            // Online, the seat count follows the connected players, clamped to 2..4. Offline it is
            // 2 plus the players option index, so option index 1 gives three seats.
            _n = _online ? Math.Clamp(_host.Players.Count, 2, 4) : 2 + Math.Clamp(cfg.Get("players", 0), 0, 2);
            _strict = cfg.Get("rules", 0) == 0;
            _match500 = cfg.Get("match", 0) == 1;
            NewGame();
        }

        /// <summary>
        /// Clears match scores before the first round. Later rounds go through NewRound directly,
        /// so totals carry across them.
        /// </summary>
        private void NewGame()
        {
            Array.Clear(_points);
            Array.Clear(_rounds);
            NewRound();
        }

        /// <summary>
        /// Resets per-round state and deals. _points, _rounds and _games are deliberately left
        /// alone here.
        /// </summary>
        private void NewRound()
        {
            for (var p = 0; p < 4; p++) _hands[p].Clear();
            _deck.Clear();
            _discard.Clear();
            _over = false;
            _askWild = -1;
            _sel = 0;
            Array.Clear(_look);
            _dir = 1;

            // The leading seat rotates each round. With three players, rounds 0, 1, 2 and 3 start
            // at seats 0, 1, 2 and 0.
            var first = _games % _n;
            _games++;
            BuildDeck();
            // Раздают по одной карте по кругу.
            for (var i = 0; i < 7; i++)
            {
                // Seven passes, each giving one card to every seat in seat order. Four players
                // take 28 cards, leaving 80.
                for (var p = 0; p < _n; p++) _hands[p].Add(Take(_deck));
            }
            // Верхнюю карту открывают; дикую убирают под низ колоды.
            var top = Take(_deck);
            var guard = 0;
            // A flipped wild goes to index 0, the bottom, and the next card is flipped. The guard
            // and deck-count checks stop the loop from running forever.
            while (top.Wild && _deck.Count > 0 && guard++ < 100) { _deck.Insert(0, top); top = Take(_deck); }
            _top = top;
            _color = top.Color;
            _discard.Add(top);
            // Hands are sorted once here and re-sorted by Give and drawing, so cursor positions
            // stay meaningful.
            for (var p = 0; p < _n; p++) _hands[p].Sort(Compare);

            var extra = "";
            // Computed with the direction still +1, so it names the seat after the leader for the
            // skip and draw-two openings.
            var next = (first + _dir + _n) % _n;
            switch (top.Kind)
            {
                case 1: extra = " Первая карта — пропуск: " + Who(first) + " пропускает ход."; first = next; break;
                // Reverse flips the direction and moves the lead one seat backwards. With three
                // players and leader 0, play starts at seat 2, since (0 - 1 + 3) % 3 = 2.
                case 2: _dir = -1; first = (first + _dir + _n) % _n;
                    extra = " Первая карта — реверс: ход идёт в другую сторону."; break;
                // The leader takes two cards and loses the opening turn to the next seat.
                case 3: Give(first, 2); extra = " Первая карта — возьми две: " + Takes(first, 2); first = next; break;
            }
            _turn = first;
            var whoStarts = Who(first);
            _host.Say($"{(_online ? "Уно по сети. За столом: " + string.Join(", ", _host.Players) + ". " : $"Уно. Играют {HowMany[_n - 2]}. ")}" +
                  $"Каждому по семь карт, в колоде {_deck.Count}. " +
                  $"На столе {CardSpeech(_top)}, цвет {ColorName[_color]}. {whoStarts} начинает." + extra);
            _host.Status(Status);
            _host.Log("Новая партия в уно.");
            // Hands control to the first seat, which may immediately run bot turns.
            Advance();
        }

        /// <summary>
        /// Each colour gets one zero, two each of 1..9 and two each of the three action kinds, 25
        /// cards in all. Four colours give 100, and the eight wilds bring the total to 108.
        /// </summary>
        private void BuildDeck()
        {
            for (var c = 0; c < 4; c++)
            {
                _deck.Add(new Card(c, 0, 0));
                for (var n = 1; n <= 9; n++) { _deck.Add(new Card(c, 0, n)); _deck.Add(new Card(c, 0, n)); }
                for (var k = 1; k <= 3; k++) { _deck.Add(new Card(c, k, 0)); _deck.Add(new Card(c, k, 0)); }
            }
            for (var k = 0; k < 4; k++) { _deck.Add(new Card(4, 4, 0)); _deck.Add(new Card(4, 5, 0)); }
            Shuffle(_deck);
        }

        /// <summary>
        /// Fisher–Yates shuffle: each position from the end swaps with a random index at or before
        /// it, giving every order equal chance.
        /// </summary>
        private static void Shuffle(List<Card> cards)
        {
            for (var i = cards.Count - 1; i > 0; i--)
            {
                var j = Rng.Next(i + 1);
                (cards[i], cards[j]) = (cards[j], cards[i]);
            }
        }

        /// <summary>
        /// Removes and returns the last element. The list must be non-empty, because indexing an
        /// empty List throws.
        /// </summary>
        private static Card Take(List<Card> from)
        {
            var c = from[^1];
            from.RemoveAt(from.Count - 1);
            return c;
        }

        /// <summary>
        /// Another card can be produced if the deck has one, or the discard holds more than the
        /// face-up card for Reshuffle to recycle.
        /// </summary>
        private bool DeckHas() => _deck.Count > 0 || _discard.Count > 1;

        /// <summary>
        /// Refills from the discard when the deck is empty. If that still yields nothing, it
        /// returns the value of _top.
        /// </summary>
        private Card TakeDeck()
        {
            if (_deck.Count == 0) Reshuffle();
            return _deck.Count == 0 ? _top : Take(_deck);
        }

        /// <summary>Колода кончилась — сброшенные карты кроме верхней перетасовываются в новую колоду.</summary>
        private void Reshuffle()
        {
            // A discard holding only the face-up card has nothing to recycle. The face-up card
            // stays on the pile so _top and _discard stay in step.
            if (_discard.Count <= 1) return;
            var top = _discard[^1];
            for (var i = 0; i < _discard.Count - 1; i++) _deck.Add(_discard[i]);
            _discard.Clear();
            _discard.Add(top);
            Shuffle(_deck);
            _host.Log("Колода кончилась — сброс перетасован в новую колоду.");
        }

        /// <summary>
        /// Entry point for every key from the host. Reading keys and F1 work at any time; changing
        /// keys are gated online.
        /// </summary>
        public void Key(GameKey k)
        {
            // Online, a player who is not on turn may only use reading keys, unless the round is
            // over.
            if (_online && !ReadingKey(k.Code) && !_over && !AskingTurn)
            {
                _host.SayTo(AskSeat, "Сейчас ходит " + Name(_turn) + " — дождитесь своего хода.");
                return;
            }
            switch (k.Code)
            {
                // These keys are swallowed without speech, so Tab does not fall through to the
                // help line below.
                case KeyCode.Up: case KeyCode.Down: case KeyCode.Tab: return;
                case KeyCode.Left: Move(-1, k.Shift); return;
                case KeyCode.Right: Move(1, k.Shift); return;
                case KeyCode.Enter: Act(); return;
                case KeyCode.Space: Cancel(); return;
                case KeyCode.Char when k.Ch is 'b' or 'б': DrawCard(); return;
                case KeyCode.Char when k.Ch is 'p' or 'п': PassTurn(); return;
                case KeyCode.F2: SayTable(); return;
                case KeyCode.F3: SayHand(); return;
                case KeyCode.F4: SayScore(); return;
                case KeyCode.F5: Hint(); return;
            }
            // Reached only for keys the switch did not handle, which gives F1 and Help the spoken
            // help text.
            if (k.Code is KeyCode.F1 or KeyCode.Help) _host.Say(Help);
        }

        /// <summary>
        /// Shift turns hand browsing into wrap-around. Without it, stepping past either end gives a
        /// blocked cue and re-reads the current card.
        /// </summary>
        private void Move(int delta, bool throughEdge)
        {
            // While a wild waits for its colour, the arrows cycle colours instead of moving the
            // hand cursor, but only for the seat on turn.
            if (_askWild >= 0 && AskingTurn) { PickColor(delta, throughEdge); return; }
            if (Hand.Count == 0) { ToAsk("В руке пусто."); return; }
            var next = Cursor + delta;
            if (next < 0 || next >= Hand.Count)
            {
                if (!throughEdge)
                {
                    CueAsk(GameCue.Blocked);
                    ToAsk(delta > 0 ? "Конец руки. " + HandSpeech() : "Начало руки. " + HandSpeech());
                    return;
                }
                // Wraps both ways. With 5 cards, stepping left from 0 gives ((-1 % 5) + 5) % 5 =
                // 4.
                next = (next % Hand.Count + Hand.Count) % Hand.Count;
            }
            Cursor = next;
            CueAsk(GameCue.Move);
            ToAsk(HandSpeech());
            _host.Status(Status);
        }

        private void PickColor(int delta, bool throughEdge)
        {
            // Cycles 0..3 with wrap. Stepping left from 0 gives ((−1 % 4) + 4) % 4 = 3.
            _pick = ((_pick + delta) % 4 + 4) % 4;
            CueAsk(GameCue.Move);
            // Shift-stepping drops the confirm/cancel reminder to keep repeated presses short.
            ToAsk("Цвет " + ColorName[_pick] + "." + (throughEdge ? "" : " Энтер — подтвердить, пробел — отменить."));
        }

        /// <summary>
        /// Reads the cursor card as "i of n", plus whether it fits under the rules for that seat.
        /// </summary>
        private string HandSpeech(int seat)
        {
            var hand = _hands[seat];
            if (hand.Count == 0) return "В руке пусто.";
            // Picks _sel for the seat on turn and that seat's browsing cursor for anyone else,
            // matching the Cursor property.
            var i = seat == _turn ? _sel : _look[seat];
            var c = hand[i];
            var fit = Playable(c, seat) ? " Подходит." : " Не подходит.";
            return $"{i + 1} из {hand.Count}: {CardSpeech(c)}.{fit}";
        }

        private string HandSpeech() => HandSpeech(_online ? AskSeat : _turn);

        /// <summary>
        /// Lists the other seats' hand sizes, leaving out the seat on turn, for the turn prompt.
        /// </summary>
        private string TableLine()
        {
            var rest = new List<string>();
            for (var p = 0; p < _n; p++)
            {
                if (p == _turn) continue;
                rest.Add($"{Whose(p)} {_hands[p].Count}");
            }
            return $"На столе {CardSpeech(_top)}, цвет {ColorName[_color]}. " +
                   $"У остальных: {string.Join(", ", rest)}. В колоде {_deck.Count}.";
        }

        /// <summary>
        /// Enter does one of three things: it confirms a pending wild colour, starts a wild colour
        /// prompt, or plays the selected card.
        /// </summary>
        private void Act()
        {
            if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп."); return; }
            if (!Mine) { ToAsk(_hotseat ? "Сейчас ход другого игрока." : "Сейчас ход компьютера."); return; }
            // _askWild is cleared before Play so no prompt state outlives the card. Play then
            // applies the chosen colour.
            if (_askWild >= 0)
            {
                var i = _askWild;
                _askWild = -1;
                Play(i, _pick);
                return;
            }
            if (Hand.Count == 0) { ToAsk("В руке пусто."); return; }
            var c = Hand[Cursor];
            if (!Playable(c, AskSeat))
            {
                // The strict wild-draw-four refusal gets its own explanation, because Playable
                // rejects that card only when the hand still holds the active colour.
                CueAsk(GameCue.Blocked);
                // Дикую возьми четыре при строгих правилах держат до последнего: карт своего цвета быть не должно.
                if (c.Kind == 5 && _strict && Hand.Any(x => x.Color == _color))
                {
                    ToAsk("Дикую возьми четыре можно класть, только когда на руках нет карты объявленного цвета. " +
                          "У вас такая есть — сыграйте её или возьмите карту из колоды, клавиша Бэ.");
                    return;
                }
                ToAsk($"{CardSpeech(c)} не подходит: на столе {CardSpeech(_top)}, " +
                      $"цвет {ColorName[_color]}. " +
                      (Hand.Any(x => Playable(x, AskSeat)) ? HandSpeech() : "Ходить нечем — возьмите карту из колоды, клавиша Бэ."));
                return;
            }
            // A wild is not played yet. Its hand index is stored and the prompt opens on the
            // colour the seat holds most.
            if (c.Wild)
            {
                _askWild = Cursor;
                _pick = CommonColor(AskSeat);
                CueAsk(GameCue.Setting);
                ToAsk($"{CardSpeech(c)}. Какой цвет объявляем? {ColorName[_pick]}. " +
                      "Стрелка влево-вправо перебирает цвета, Энтер подтверждает, пробел отменяет.");
                return;
            }
            // Non-wild cards ignore the colour argument; Play takes their own colour.
            Play(Cursor, 0);
        }

        /// <summary>
        /// Space closes a pending wild prompt without playing. Otherwise it just re-reads the
        /// current card.
        /// </summary>
        private void Cancel()
        {
            if (_askWild >= 0 && AskingTurn) { _askWild = -1; CueAsk(GameCue.Move); ToAsk("Понял, цвет не объявляем. " + HandSpeech()); }
            else ToAsk(HandSpeech());
        }

        /// <summary>Карта ложится на стол согласно правилам. <paramref name="seat"/> — тот, чью руку проверяют.</summary>
        private bool Playable(Card c, int seat)
        {
            // A plain wild always fits. A wild draw four fits under free rules, or under strict
            // rules only when the seat holds no card of the active colour.
            if (c.Wild) return c.Kind == 4 || !_strict || !_hands[seat].Any(x => x.Color == _color);
            // When a wild is on top, only this colour test can succeed. Its Kind 4 or 5 never
            // equals a non-wild card's kind.
            if (c.Color == _color) return true;
            // A value match is the same number on two number cards or the same action on two
            // specials, which store 0 in Number.
            return c.Kind == _top.Kind && c.Number == _top.Number;
        }

        /// <summary>
        /// Checks against the hand of the seat on turn, used where the actor is known to be _turn.
        /// </summary>
        private bool Playable(Card c) => Playable(c, _turn);
        /// <summary>
        /// BotTurn uses this to decide whether to draw.
        /// </summary>
        private bool HasPlayable(int seat) => _hands[seat].Any(c => Playable(c, seat));

        /// <summary>
        /// Always plays from the hand of the seat on turn, whatever AskSeat is, and applies the
        /// result of the play.
        /// </summary>
        private void Play(int index, int color)
        {
            var hand = _hands[_turn];
            // Out-of-range indexes, such as -1 from IndexOf, are ignored silently.
            if (index < 0 || index >= hand.Count) return;
            var c = hand[index];
            hand.RemoveAt(index);
            // Both cursors are pulled back inside the shrunken hand. Removing the last of five
            // cards at index 4 leaves the cursor at 3.
            if (_sel >= hand.Count) _sel = Math.Max(0, hand.Count - 1);
            if (_look[_turn] >= hand.Count) _look[_turn] = Math.Max(0, hand.Count - 1);
            _top = c;
            _discard.Add(c);
            // A wild's colour is clamped to 0..3, so _color always indexes the colour tables.
            _color = c.Wild ? Math.Clamp(color, 0, 3) : c.Color;

            var line = Who(_turn) + ": " + CardSpeech(c) + (c.Wild ? ", цвет " + ColorName[_color] : "") + ".";
            // The "uno" warning is added when exactly one card remains after this play.
            if (hand.Count == 1) line += " Уно — осталась одна карта!";
            _host.Cue(GameCue.Good);
            _host.Log(line);
            // The round ends before AfterPlay, so a final skip or draw card applies no effect to
            // the next seat.
            if (hand.Count == 0) { RoundOver(_turn); return; }
            // Queued without interrupting, so the follow-up effect note and the next turn prompt
            // play after it.
            _host.Say(line, false);
            AfterPlay();
        }

        /// <summary>Последствия выложенной карты: пропуск, реверс, возьми две и возьми четыре.</summary>
        private void AfterPlay()
        {
            // Works out who moves next from the card just played, and may give cards to the
            // following seat.
            var from = _turn;
            var next = (from + _dir + _n) % _n;
            var note = "";
            switch (_top.Kind)
            {
                // Skip jumps one seat. With four players, seat 1 playing forward skips seat 2 and
                // passes the turn to seat 3.
                case 1: note = " " + Skips(next); next = (next + _dir + _n) % _n; break;
                case 2: _dir = -_dir;
                    // На двоих реверс — то же, что пропуск: после себя снова сам.
                    next = _n == 2 ? from : (from + _dir + _n) % _n;
                    // With two seats, 1 - from is the other player. A solo human hears "play
                    // again", and every other case names the skipped player.
                    note = _n == 2 ? " Направление меняется — на двоих это пропуск: " + (Mine && !_online ? "ходите ещё раз." : Skips(1 - from)) : " Направление меняется.";
                    break;
                // Draw two and draw four load the next seat, then pass over it. The draws
                // themselves may trigger Reshuffle.
                case 3: Give(next, 2); note = " " + Takes(next, 2); next = (next + _dir + _n) % _n; break;
                case 5: Give(next, 4); note = " " + Takes(next, 4); next = (next + _dir + _n) % _n; break;
            }
            // Commits the turn before Advance, because Advance decides between prompting a human
            // and running a bot from _turn.
            _turn = next;
            if (note.Length > 0) _host.Say(note.Trim(), false);
            Advance();
        }

        private void Advance()
        {
            // Does nothing after the round ends, so nothing runs after RoundOver.
            if (_over) return;
            // Each new turn must draw again before PassTurn allows a pass with cards left in the
            // deck.
            _drawn = false;
            // The turn has moved on: the selection is pulled inside the new seat's hand.
            _sel = Math.Clamp(_sel, 0, Math.Max(0, _hands[_turn].Count - 1));
            // Human seats get a turn prompt with the table and their cursor card. Online it goes
            // only to that seat.
            if (Mine)
            {
                if (_online)
                {
                    _host.CueTo(_turn, GameCue.Yours);
                    _host.SayTo(_turn, Name(_turn) + ", ваш ход. " + TableLine() + " " + HandSpeech(_turn), false);
                }
                else
                {
                    _host.Cue(GameCue.Yours);
                    _host.Say((_hotseat ? Who(_turn) + ", ваш ход. " : "Ваш ход. ") + TableLine() + " " + HandSpeech(), false);
                }
                _host.Status(Status);
                return;
            }
            // Plays for a computer seat. BotTurn calls back into Play or Advance, so consecutive
            // bot seats are handled in one chain until a human seat or the end of the round.
            BotTurn();
        }

        /// <summary>
        /// Adds cards one at a time through TakeDeck, so a draw can trigger Reshuffle partway
        /// through. It then re-sorts and clamps both cursors for that seat.
        /// </summary>
        private void Give(int seat, int count)
        {
            for (var i = 0; i < count; i++) _hands[seat].Add(TakeDeck());
            _hands[seat].Sort(Compare);
            if (seat == _turn && _sel >= _hands[seat].Count) _sel = Math.Max(0, _hands[seat].Count - 1);
            if (_look[seat] >= _hands[seat].Count) _look[seat] = Math.Max(0, _hands[seat].Count - 1);
        }

        /// <summary>
        /// Seat 0 in solo play is addressed as "you"; every other case uses the seat's name.
        /// </summary>
        private string Skips(int seat) => _online ? Name(seat) + " пропускает ход."
            : seat == 0 && !_hotseat ? "Вы пропускаете ход." : Who(seat) + " пропускает ход.";

        /// <summary>
        /// The phrase always includes losing the turn, matching AfterPlay, which moves past the
        /// loaded seat.
        /// </summary>
        private string Takes(int seat, int count)
        {
            var what = count == 2 ? "две карты" : "четыре карты";
            return _online ? Name(seat) + " берёт " + what + " и пропускает ход."
                : seat == 0 && !_hotseat ? "Вы берёте " + what + " и пропускаете ход." : Who(seat) + " берёт " + what + " и пропускает ход.";
        }

        /// <summary>
        /// A human may draw any number of times in one turn. Each draw sets _drawn, which unlocks
        /// PassTurn.
        /// </summary>
        private void DrawCard()
        {
            if (_over) { ToAsk("Партия закончена."); return; }
            if (!Mine) { ToAsk(_hotseat ? "Сейчас ход другого игрока." : "Сейчас ход компьютера."); return; }
            if (_askWild >= 0)
            { ToAsk("Сначала решите, какой цвет объявляет " + CardSpeech(_hands[_turn][_askWild]) + ": стрелки перебирают цвета, Энтер подтверждает."); return; }
            // Tries a reshuffle first. If the deck is still empty, drawing is refused and the
            // player is sent to pass.
            if (_deck.Count == 0) Reshuffle();
            if (_deck.Count == 0) { ToAsk("Колода пуста и сброс перетасовать не из чего — брать нечего. Пропустите ход клавишей Пэ."); return; }
            var hand = _hands[_turn];
            var card = TakeDeck();
            hand.Add(card);
            hand.Sort(Compare);
            _drawn = true;
            // Card is a struct compared by value, so IndexOf finds the first identical card, which
            // reads the same as the drawn one.
            Cursor = hand.IndexOf(card);
            if (Cursor < 0) Cursor = Math.Max(0, hand.Count - 1);
            CueAsk(GameCue.Draw);
            var msg = $"Беру из колоды: {CardSpeech(card)}. В колоде осталось {_deck.Count}.";
            // A fitting draw does not end the turn; the player may play it, draw again or pass.
            ToAsk(Playable(card) ? msg + " Она подходит — можете ходить ею или взять ещё. " + HandSpeech()
                : msg + " Не подходит. Нажмите Бэ — взять ещё, или Пэ — пропустить ход.");
            _host.Status(Status);
        }

        /// <summary>
        /// Ends a human turn without a card. It is refused while any card fits, or before drawing
        /// when a card can still be produced.
        /// </summary>
        private void PassTurn()
        {
            if (_over) { ToAsk("Партия закончена."); return; }
            if (!Mine) { ToAsk(_hotseat ? "Сейчас ход другого игрока." : "Сейчас ход компьютера."); return; }
            if (_askWild >= 0) { ToAsk("Сначала решите, какой цвет объявляется: стрелки перебирают цвета, Энтер подтверждает, пробел отменяет."); return; }
            // Passing is allowed only when nothing fits and a card was taken from the deck this
            // turn, or the deck is empty.
            if (Hand.Any(x => Playable(x, AskSeat))) { ToAsk("Ходить есть чем — пропускать незачем. " + HandSpeech()); return; }
            // Drawing is required first unless both the deck and the recyclable discard are
            // exhausted, per DeckHas.
            if (!_drawn && DeckHas()) { ToAsk("Ходить нечем — сначала возьмите карту из колоды, клавиша Бэ."); return; }
            var say = Skips(_turn);
            CueAsk(GameCue.Blocked);
            _host.Log(say);
            _host.Say(say + " Ход переходит дальше.");
            // A pass does not reset the direction; it just moves one seat along the current one.
            _turn = (_turn + _dir + _n) % _n;
            Advance();
        }

        /// <summary>
        /// A bot with nothing playable draws exactly one card. If that card fits it plays it at
        /// once, choosing its most common colour for a wild; otherwise it passes.
        /// </summary>
        private void BotTurn()
        {
            var hand = _hands[_turn];
            if (!HasPlayable(_turn))
            {
                if (!DeckHas())
                {
                    _host.Say($"{Skips(_turn)} Колода пуста.", false);
                    _turn = (_turn + _dir + _n) % _n;
                    Advance();
                    return;
                }
                // DeckHas was just checked, so TakeDeck can produce a real card here.
                var drawn = TakeDeck();
                hand.Add(drawn);
                hand.Sort(Compare);
                var said = Who(_turn) + " берёт карту из колоды.";
                if (Playable(drawn))
                {
                    _host.Say(said, false);
                    // The card is found again after sorting, because Sort moved it from the end of
                    // the hand.
                    Play(hand.IndexOf(drawn), CommonColor(_turn));
                    return;
                }
                _host.Say(said + " " + Skips(_turn), false);
                _turn = (_turn + _dir + _n) % _n;
                Advance();
                return;
            }
            // Choose needs at least one playable card, which the HasPlayable check above
            // guarantees.
            var pick = Choose(out var color);
            Play(pick, color);
        }

        /// <summary>Выбор карты для компьютера и подсказки: на лёгком уровне — случайная подходящая, иначе — по очкам.</summary>
        private int Choose(out int color)
        {
            // Collects the indexes of playable cards in the hand of the seat asking, the bot or
            // the human taking a hint. Both callers ensure the list is non-empty.
            var ok = new List<int>();
            for (var i = 0; i < Hand.Count; i++) if (Playable(Hand[i], AskSeat)) ok.Add(i);
            var next = (_turn + _dir + _n) % _n;
            var nextCards = _hands[next].Count;
            color = CommonColor(AskSeat);
            // The easy level returns a random playable card with no scoring. The colour is still
            // the seat's most common one.
            if (_botLevel <= 1) { return ok[Rng.Next(ok.Count)]; }
            var best = ok[0];
            // Example: a lone red five scores 10 + 2 + 0.5 (it matches itself) = 12.5. A skip
            // while the next seat holds two cards scores 10 + 8 + 0.5 = 18.5. A wild scores −6 +
            // 0.5 = −5.5, so it is chosen only when nothing else fits.
            var bestScore = double.MinValue;
            foreach (var i in ok)
            {
                var c = Hand[i];
                var s = 0.0;
                // Диких бережём до последнего.
                s += c.Wild ? -6 : 10;
                // Пропуск и возьми две задерживают следующего, когда у него мало карт.
                if (nextCards <= 2 && c.Kind is 1 or 3) s += 8;
                if (nextCards <= 2 && c.Kind == 5 && !c.Wild) s += 4;
                // Числа тратить выгоднее всего: скорее сойти.
                if (c.Kind == 0) s += 2;
                // За каждую такую же карту в руке — небольшая прибавка.
                foreach (var other in Hand)
                    if (other.Color == c.Color && other.Kind == c.Kind && other.Number == c.Number) s += 0.5;
                // The strict comparison keeps the earliest card on ties, which in sorted order
                // means the lower colour, kind or number.
                if (s > bestScore) { bestScore = s; best = i; }
            }
            return best;
        }

        /// <summary>Цвет, карт которого на руках у игрока больше всего (для дикой), — иначе первый с картой.</summary>
        private int CommonColor(int seat)
        {
            // Counts only coloured cards, so wilds do not pull the choice toward colour index 4.
            var counts = new int[4];
            foreach (var c in _hands[seat]) if (!c.Wild) counts[c.Color]++;
            var best = 0;
            // Ties go to the lowest colour index. A hand of only wilds, or an empty hand, yields
            // 0.
            for (var k = 1; k < 4; k++) if (counts[k] > counts[best]) best = k;
            return best;
        }

        /// <summary>
        /// Announces the whole table to everyone, including each seat's hand size and the discard
        /// count.
        /// </summary>
        private void SayTable()
        {
            var seats = new List<string>();
            for (var p = 0; p < _n; p++) seats.Add($"{Whose(p)} {_hands[p].Count} {Plural(_hands[p].Count)}");
            _host.Say($"На столе {CardSpeech(_top)}, объявленный цвет {ColorName[_color]}. В колоде {_deck.Count} {Plural(_deck.Count)}, " +
                  $"сброшено {_discard.Count}. {string.Join(", ", seats)}.");
        }

        /// <summary>
        /// The list and the fitting cards are two messages. The second is queued without
        /// interrupting the first.
        /// </summary>
        private void SayHand()
        {
            if (Hand.Count == 0) { ToAsk("Карт в руке не осталось."); return; }
            var lines = new List<string>();
            for (var i = 0; i < Hand.Count; i++) lines.Add($"{i + 1} — {CardSpeech(Hand[i])}");
            ToAsk($"В руке {Hand.Count} {Plural(Hand.Count)}: " + string.Join(". ", lines) + ".");
            var ok = new List<string>();
            foreach (var c in Hand) if (Playable(c, AskSeat)) ok.Add(CardSpeech(c));
            // Fitness is checked for the seat asking, so a player browsing out of turn online
            // hears what would fit on the current top card.
            ToAsk(ok.Count == 0 ? "Ходить нечем: подходящей карты нет." : "Подходят: " + string.Join("; ", ok) + ".", false);
        }

        /// <summary>
        /// After the scores, the full rules text from the game card is read aloud.
        /// </summary>
        private void SayScore()
        {
            var lines = new List<string>();
            var wins = new List<string>();
            for (var p = 0; p < _n; p++) { lines.Add($"{Who(p)} — {_points[p]}"); wins.Add($"{_rounds[p]}"); }
            _host.Say($"Партий сыграно: {_games}. Очки: {string.Join(", ", lines)}. " +
                  $"Побед: {string.Join(" и ", wins)}. " + (_match500 ? "Партия идёт до пятисот очков. " : "Играем одну партию. "));
            _host.Say(InfoCard.Rules);
        }

        /// <summary>
        /// Refuses after the round, on an opponent's turn, or while a colour is pending. With
        /// nothing playable it explains drawing; otherwise it reuses the bot's choice logic.
        /// </summary>
        private void Hint()
        {
            if (_over) { ToAsk("Партия закончена."); return; }
            if (!Mine) { ToAsk("Сейчас ход соперника — подсказывать нечего."); return; }
            if (_askWild >= 0) { ToAsk("Осталось выбрать цвет: сейчас " + ColorName[_pick] + ". Стрелки перебирают цвета, Энтер подтверждает."); return; }
            if (!Hand.Any(x => Playable(x, AskSeat))) { ToAsk("Подходящей карты нет — возьмите карту из колоды, клавиша Бэ. Если она не подойдёт, ход можно пропустить клавишей Пэ."); return; }
            // Uses the current bot level, so at the easy level the hint is a random playable card.
            var i = Choose(out var color);
            var c = Hand[i];
            ToAsk("Подсказка: сыграйте " + CardSpeech(c) + (c.Wild ? ", объявив цвет " + ColorName[color] : "") + ". " + HandSpeech());
        }

        /// <summary>
        /// Marks the round over, clears any pending wild, scores every other hand to the winner and
        /// reports the result. It then asks the host whether to play on.
        /// </summary>
        private void RoundOver(int winner)
        {
            _over = true;
            _askWild = -1;
            var parts = new List<string>();
            var total = 0;
            for (var p = 0; p < _n; p++)
            {
                if (p == winner) continue;
                // Each loser's remaining cards are scored separately for the spoken summary and
                // summed into one total for the winner.
                var s = Score(_hands[p]);
                total += s;
                parts.Add($"{Whose(p)} осталось {s} {Cards.Plural(s, "очко", "очка", "очков")}");
            }
            _points[winner] += total;
            _rounds[winner]++;
            var summary = _online
                ? $"{OutWords(winner)} — партия выиграна! " +
                  $"{string.Join(", ", parts)}. Игрок {Name(winner)} получает {total} " +
                  Cards.Plural(total, "очко", "очка", "очков") + "."
                : $"{OutWords(winner)} — партия за ним! " +
                  $"{string.Join(", ", parts)}. Записано {total} {Cards.Plural(total, "очко", "очка", "очков")}.";
            var you = winner == 0;
            if (_online)
            {
                for (var p = 0; p < _n; p++)
                {
                    var won = p == winner;
                    _host.CueTo(p, won ? GameCue.Won : GameCue.Lost);
                    // Online, every seat gets its own cue and award call, with the win and loss
                    // values picked per seat.
                    _host.AwardTo(p, GameId, won ? 4 : 0, won ? 6 : 1, won ? "победу" : "поражение", won ? 1 : 0, 0, won ? 0 : 1);
                }
            }
            else
            {
                _host.Cue(you ? GameCue.Won : GameCue.Lost);
            }
            _host.Status(Status);
            _host.Log(summary);
            // В игре до пятисот очков счёт копится между партиями.
            var finished = _match500 && _points[winner] >= 500;
            // A match ends only in 500-point mode once the winner's running total reaches 500. In
            // single-round mode no match line is added.
            var match = finished ? $" Партия кончена: {_points[winner]} очков."
                : _match500 ? " Счёт в партии: " + string.Join(" и ", Enumerable.Range(0, _n).Select(p => _points[p])) + "." : "";
            _host.Say($"{summary}{match} Открылось окно продолжения: Энтер — {(finished ? "новая партия" : "ещё партия")}, Эскейп — выйти в список игр.");
            if (!_online) _host.AwardPoints(GameId, you ? 4 : 0, you ? 6 : 1, you ? "победу" : "поражение", you ? 1 : 0, 0, you ? 0 : 1);
            // Totals are cleared only after the summary has been spoken, so the finishing score is
            // still reported.
            if (finished) { Array.Clear(_points); Array.Clear(_rounds); }
            // Either answer is handled in the callback. Continuing goes to NewRound, so running
            // totals carry over unless they were just cleared.
            _host.AskContinue(finished ? "Сыграть ещё партию?" : "Сыграть ещё раз?", again =>
            {
                if (again) NewRound();
                else { _host.Say("Выходим из уно."); _host.Exit(); }
            });
        }

        /// <summary>
        /// Accumulates elapsed time from the host.
        /// </summary>
        public void Tick(double dt) => _t += dt;

        /// <summary>
        /// Maps colour indexes 0..3 to card fills. Anything else, including a wild's 4, gets the
        /// fallback colour.
        /// </summary>
        private static uint ColorOf(int color) => color switch { 0 => 0xFFD64545, 1 => 0xFFE8B33A, 2 => 0xFF3FA45B, 3 => 0xFF3F74C8, _ => 0xFF2A2F3A };

        /// <summary>
        /// Draws the top card with a swatch for the active colour, a row of card backs for each
        /// opponent and the viewer's own hand. The card under the cursor gets a thicker highlighted
        /// border.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF161A22);
            s.Text(s.Width / 2.0, 14, "Уно", 0xFFE9EEF6, 20, bold: true);
            s.Text(s.Width / 2.0, 40, Status, 0xFFB6C2D2, 14);

            // Стол: верхняя карта и объявленный цвет.
            const double cw = 74, ch = 104;
            var cx = s.Width / 2.0 - cw / 2;
            var cy = 76;
            s.Text(cx + cw / 2, cy - 4, "Стол", 0xFF9BA8BC, 13);
            DrawCard(s, cx, cy, cw, ch, _top, 0xFFFFFFFF, 2);
            s.Rect(cx + cw + 16, cy, 22, ch, ColorOf(_color), 0xFFE9EEF6, 1);
            s.Text(cx + cw + 52, cy + ch / 2 - 8, "цвет\n" + ColorName[_color], 0xFFD8E2F0, 14, false);

            // Соперники сверху: число карт веером.
            var y = 210.0;
            var sx = 20.0;
            // The viewer is the keyboard owner online and the seat on turn offline, and that
            // seat's hand is not shown as an opponent row.
            var ask = _online ? AskSeat : _turn;
            for (var p = 0; p < _n; p++)
            {
                if (p == ask) continue;
                s.Text(sx, y - 18, $"{Who(p)} — {_hands[p].Count}", 0xFF9BA8BC, 13, false);
                for (var i = 0; i < _hands[p].Count; i++) s.Rect(sx + i * 16, y, 12, 20, 0xFF3A4459, 0xFF7E8AA0, 1);
                y += 56;
            }

            // Своя рука — крупно, выбранная карта обведена ярче.
            var handY = Math.Max(y + 24, s.Height - 120);
            // The hand sits 120 pixels above the bottom edge, unless the opponent rows push it
            // further down.
            s.Text(20, handY - 20, "Ваша рука", 0xFF9BA8BC, 13, false);
            const double gap = 58;
            // Cards narrow to fit the width. On a 640-wide surface, 12 cards get (640 − 40) / 12 =
            // 50 instead of 58.
            var span = Math.Min(gap, (s.Width - 40) / Math.Max(1, Hand.Count));
            for (var i = 0; i < Hand.Count; i++)
            {
                // Each card is 86% of its slot wide and 1.5 slots tall, leaving a small gap
                // between neighbours.
                DrawCard(s, 20 + i * span, handY, span * 0.86, span * 1.5, Hand[i],
                    i == Cursor ? 0xFFFFE082 : 0xFF7E8AA0, i == Cursor ? 3 : 1);
            }
            var hint = _askWild >= 0 ? "Какой цвет объявляем? " + ColorName[_pick] + " — стрелки перебирают, Энтер подтверждает"
                : "Энтер — играть, Бэ — взять карту из колоды, Пэ — пропустить ход, Эф1 — справка";
            s.Text(s.Width / 2.0, s.Height - 24, hint, 0xFFD8E2F0, 14);
        }

        /// <summary>
        /// Static drawing helper, separate from the instance DrawCard that takes a card from the
        /// deck. Overload resolution picks by arguments.
        /// </summary>
        private static void DrawCard(IVisualSurface s, double x, double y, double w, double h, Card c, uint stroke, double thickness)
        {
            var fill = ColorOf(c.Color);
            s.Rect(x, y, w, h, fill, stroke, thickness);
            // Wild cards, whose fill is the fallback colour, get a softer ink for the label.
            var ink = c.Color == 4 ? 0xFFE9EEF6 : 0xFFFFFFFF;
            s.Text(x + w / 2, y + h / 2 - 12, CardLabel(c), ink, Math.Min(28, h * 0.34), bold: true);
            if (c.Wild) s.Text(x + w / 2, y + h - 22, "любой", 0xFFB6C2D2, 12);
        }

        /// <summary>
        /// The session owns no unmanaged resources, so disposal has nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
