/*
 * Implements a card game in which each player draws against a computer dealer. The outer class
 * supplies fixed metadata, option and key tables, and creates one Session per host. Session reads
 * the options in Start and deals a round, then turns each key press into a hit, a stand, a reading
 * command or a new deal. Replies are buffered by Talk and ToSeat and only leave through Flush.
 * Locally one seat plays and Finish settles it; online a turn pointer walks two to four seats, and
 * once all are done DealerPlay draws and SettleOnline scores every seat separately.
 */
using System;
using System.Collections.Generic;
using Ralterix.Shared;

namespace Ralterix.Games.Blackjack;

/// <summary>
/// Карточная игра 21: набор очков против диллера. Игрок тянет карты
/// одну за другой, пока не скажет «Хватит»; если перебрал за 21 — проиграл,
/// не дожидаясь диллера. Затем диллер добирает до своей границы, и
/// победитель — тот, у кого больше очков без перебора.
///
/// По сети каждый за столом начинает с двух карточек. Когда все сказали
/// «Хватит», диллер разыгрывает сам за себя и считается с каждым игроком
/// по отдельности: победы, ничьи и поражения ведутся отдельно за каждым
/// местом. За столом не больше четырёх игроков.
/// </summary>
public sealed class BlackjackGame : IGameModule
{
    /// <summary>
    /// Serves as this module's Id and is passed to both award calls, so results are booked under
    /// this key.
    /// </summary>
    public const string GameId = "blackjack";

    public string Id => GameId;

    /// <summary>
    /// Each call builds a fresh Session bound to the given host; sessions share only the static
    /// option and action tables.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// MaxPlayers of four matches the clamp in Session.Start, which never seats more than four
    /// hands however many players the host lists.
    /// </summary>
    public GameInfo Info { get; } = new GameInfo
    {
        Id        = "blackjack",
        Title     = "Очко и блэкджек",
        Author    = "Карточный дом",
        Summary   = "Карточная игра против дилера: набрать двадцать одно очко и не перебрать.",
        MinPlayers = 1,
        MaxPlayers = 4,
        Genres    = new[] { "карты", "классика" },
        MinLevel  = 1,
        HasBot    = true,
        HotSeatAllowed = false,
        Online    = true,
        Rules =
            "Играют против дилера. Дилер — это компьютер; по сети за одним столом " +
            "садятся до четырёх живых игроков, и у каждого своя рука против общего дилера. " +
            "Каждому сдают по две карты, у дилера одна карта закрыта. Картинки — валет, дама " +
            "и король — стоят десять очков, туз одиннадцать или один. Вы просите карту, пока " +
            "не наберёте достаточно, и говорите «хватит». " +
            "Перебрали за двадцать один — сразу проиграли, каким бы ни был дилер. " +
            "Когда все сказали «хватит», дилер открывает закрытую карту и добирает, пока у него " +
            "меньше семнадцати. С каждым местом дилер сравнивается отдельно: у кого больше очков, " +
            "тот и выиграл; поровну — ничья. " +
            "В классическом очке побеждает и тот, кто взял пять карт, не перебрав. " +
            "Двадцать одно с первых двух карт называется блэкджек.",

        RulesForSighted =
            "ОЧКО И БЛЭКДЖЕК\n\n" +
            "Цель\nНабрать больше очков, чем дилер, но не больше двадцати одного.\n\n" +
            "Стоимость карт\nДвойка — два очка, тройка — три и так далее до десятки. Валет, дама и король — " +
            "по десять очков. Туз — одиннадцать очков, а если от одиннадцати перебор, то один.\n\n" +
            "Как идёт игра\nСначала по две карты: вам и дилеру. У дилера одна карта лежит закрытой, " +
            "но её очки в сумме не участвуют. Вы говорите «ещё карту» или «хватит». Перебрали за двадцать один — " +
            "проиграли сразу, дилер даже не открывает карты.\n\n" +
            "Игра по сети\nДилер один на всех, а мест за столом до четырёх. Каждый играет свою руку и ходит " +
            "по очереди; своя рука слышна только её хозяину, а карты за столом открываются, когда дилер доигрывает. " +
            "С каждым местом дилер сравнивается отдельно: выиграть или проиграть можно всем сразу.\n\n" +
            "Ход дилера\nКогда все сказали «хватит», дилер открывает закрытую карту и берёт карты, " +
            "пока у него меньше семнадцати. Если дилер перебрал, победа ваша.\n\n" +
            "Сравнение\nУ кого больше очков — тот выиграл. Одинаково — ничья, ставка возвращается.\n\n" +
            "Дополнения\nПять карт — классическое правило очка: кто взял пять карт и не перебрал, " +
            "побеждает сразу. Дилер добирает до шестнадцати — более мягкое правило: дилер останавливается " +
            "на шестнадцати и чаще перебирает.\n\n" +
            "Управление\nЭнтер — взять карту, пробел — хватит. Эф2 — свои карты и сумма, Эф3 — карты дилера, " +
            "Эф4 — счёт партий.",
        Version = "0.6"
    };

    /// <summary>
    /// Start reads every option by key through Setup.Get with a fallback of 0, so the first value
    /// in each list is the default behaviour. The mapping is: ace index 0 soft, 1 always eleven, 2
    /// always one; five index 0 turns the rule on; dealer index 0 gives a limit of 16, any other
    /// index 17.
    /// </summary>
    private static readonly IReadOnlyList<GameOption> OptionList =
        new[]
        {
            new GameOption
            {
                // Only index 1 makes the deck start from two; every other index keeps the deck
                // starting from six, through _deckLow.
                Key     = "deck",
                Title   = "Колода",
                Values  = new[] { "тридцать шесть карт, очко", "пятьдесят две карты, блэкджек" },
                Default = 0,
                Note    = "В очке играют колодой от шестёрки до туза — мелких карт меньше, переборов меньше. " +
                          "В блэкджеке колода полная, от двойки."
            },
            new GameOption
            {
                Key     = "ace",
                Title   = "Туз",
                Values  = new[] { "одиннадцать или один, мягко", "всегда одиннадцать", "всегда один" },
                Default = 0,
                Note    = "Мягкий туз — как в блэкджеке: туз считается одиннадцатью, а если от этого перебор, " +
                          "то одним очком. Всегда одиннадцать — два туза сразу дают перебор. Всегда один — " +
                          "туз равен единице."
            },
            new GameOption
            {
                Key     = "five",
                Title   = "Пять карт",
                Values  = new[] { "пять карт без перебора — победа", "правило не действует" },
                Default = 0,
                Note    = "Классическое правило очка: собрал пять карт и не перебрал — побеждаешь сразу, " +
                          "даже не сравниваясь с дилером."
            },
            new GameOption
            {
                Key     = "dealer",
                Title   = "Ход дилера",
                Values  = new[] { "дилер добирает до шестнадцати", "дилер добирает до семнадцати" },
                Default = 0,
                Note    = "Дилер берёт карту, пока у него меньше этой границы. До шестнадцати — мягче: " +
                          "дилер останавливается раньше и чаще перебирает."
            }
        };

    public IReadOnlyList<GameOption> Options => OptionList;

    /// <summary>
    /// These ids describe the keys to the host; Handle itself dispatches on the key code and the
    /// typed letter, and it accepts the Cyrillic letter as well as 'n' for a new deal.
    /// </summary>
    private static readonly IReadOnlyList<GameAction> actions =
        new[]
        {
            GameAction.Special("hit",   "Взять карту",              KeyCode.Enter, note: ""),
            GameAction.Special("stand", "Хватит, дилер доигрывает", KeyCode.Space, note: ""),
            GameAction.Letter("new",   "Новая раздача",           'n', note: ""),
            GameAction.Special("player","Свои карты и сумма",     KeyCode.F2,    note: ""),
            GameAction.Special("dealer","Карты дилера",           KeyCode.F3,    note: ""),
            GameAction.Special("score", "Счёт партий",            KeyCode.F4,    note: "")
        };

    public IReadOnlyList<GameAction> Actions => actions;

    /// <summary>
    /// Holds one table's state for its whole life: the deck, the hands, per-seat flags and scores,
    /// plus buffers of pending speech. Every public entry point ends by flushing those buffers.
    /// </summary>
    private sealed class Session : IGameSession, IDisposable, ITurnGame
    {
        /// <summary>
        /// Every output goes through this host: speech, per-seat speech, cues, status, log, awards
        /// and the continue prompt.
        /// </summary>
        private readonly IGameHost _host;
        /// <summary>
        /// Shared replies queued by Talk and by ToSeat in the local game; Flush joins them into one
        /// message and empties the list.
        /// </summary>
        private readonly List<string> _said = new();
        // Реплики одному месту: в сети свою руку слышит только её хозяин.
        private readonly List<(int Seat, string Text)> _whisper = new();

        // Рука каждого места.
        private readonly List<List<PlayingCard>> _hands = new();
        /// <summary>
        /// Index 0 is the face-up card. Index 1 is hidden in Status, SayDealer and Render until
        /// _stood becomes true.
        /// </summary>
        private readonly List<PlayingCard> _dealer = new();
        /// <summary>
        /// Take removes from index 0, so the front of the list is the next card. NewRound replaces
        /// and reshuffles it, so no card carries over between deals.
        /// </summary>
        private List<PlayingCard> _deck = new();
        private GameSetup _setup = new();
        /// <summary>
        /// True only when the setup is online and the host lists more than one player; a lone
        /// online player gets the local flow.
        /// </summary>
        private bool _online;
        /// <summary>
        /// Seat count: 1 locally, 2 to 4 online. It sizes _hands and every per-seat array, and
        /// every seat loop runs up to it.
        /// </summary>
        private int _n = 1;
        private bool _five = true;
        /// <summary>
        /// Ace mode read by Total: 0 soft, 1 always eleven, 2 always one.
        /// </summary>
        private int _ace;
        // С какой карты начинается колода: с шестёрки или с двойки.
        private int _deckLow = 6;
        // До какого очка дилер добирает карты: меньше — ещё карту.
        private int _dealerLimit = 16;
        /// <summary>
        /// Set by Finish and SettleOnline and cleared by NewRound. While it is set, hit and stand
        /// are refused and TurnSeat reports -1.
        /// </summary>
        private bool _over;
        private bool _stood;                 // дилер уже открыл карты

        // Счёт и признаки ведутся по местам; в локальной игре место одно.
        private int[] _wins = new int[1];
        /// <summary>
        /// Like _wins, this is sized in Start and never cleared by NewRound, so it counts results
        /// across every deal of the session.
        /// </summary>
        private int[] _losses = new int[1];
        private int[] _draws = new int[1];
        /// <summary>
        /// _done, _bust and _fiveWin are cleared by NewRound for each deal. _done means the seat
        /// takes no more cards; NextSeat skips such seats.
        /// </summary>
        private bool[] _done = new bool[1];
        private bool[] _bust = new bool[1];
        private bool[] _fiveWin = new bool[1];
        /// <summary>
        /// Seat whose turn it is. NewRound sets it to 0 and only NextSeat moves it, and only
        /// online, so locally it stays 0.
        /// </summary>
        private int _toAct;

        /// <summary>
        /// Incremented by every NewRound, including the first deal in Start, so it counts deals
        /// started, not deals finished.
        /// </summary>
        private int _rounds;
        /// <summary>
        /// Accumulated by Tick.
        /// </summary>
        private double _t;

        public Session(IGameHost host) => _host = host;

        /// <summary>Место того, кто сидит за этим клиентом: в сети — своё, локально — первое.</summary>
        private int AskSeat => _online ? Math.Clamp(_host.Seat, 0, _n - 1) : 0;

        /// <summary>Рука места: за столом у каждого своя, у локального она одна.</summary>
        private List<PlayingCard> Hand(int seat) => _hands[seat];

        /// <summary>
        /// Имя места для реплик: игрок за столом называется по имени, место
        /// без игрока — по номеру.
        /// </summary>
        private string Name(int seat) =>
            _online && seat >= 0 && seat < _host.Players.Count ? _host.Players[seat] : Who(seat);

        /// <summary>Обозначение места, когда имени нет.</summary>
        private string Who(int seat) => _online ? $"№{seat + 1}" : seat == 0 ? "Вы" : "Компьютер";

        /// <summary>Счёт игрока на доске: в сети по месту, у одного — у себя.</summary>
        private string ScoreLine(int seat) => _online
            ? $"Побед {_wins[seat]}, ничьих {_draws[seat]}, поражений {_losses[seat]}."
            : $"Счёт: побед {_wins[0]}, ничьих {_draws[0]}, поражений {_losses[0]}.";

        /// <summary>
        /// Reports -1 once the round is over, otherwise the seat that must act next.
        /// </summary>
        public int TurnSeat => _over ? -1 : _toAct;

        public string Status
        {
            get
            {
                if (_over)
                    return "Партия закончена — открыто окно продолжения";
                // Built from the asking client's seat, so locally the line describes that player's
                // own hand.
                int seat = AskSeat;
                var hand = Hand(seat);
                // Until the dealer has played, only the up card is named, so the hidden card's
                // points never leak through the status line.
                string dealer = _stood
                    ? $"у дилера {Total(_dealer)}"
                    : $"у дилера открыта {_dealer[0]}";
                string mine = $"У вас {Total(hand)} ({hand.Count} " +
                              Cards.Plural(hand.Count, "карта", "карты", "карт") + ")";
                // Online the line goes to every seat, so it names the turn, not a hand.
                return _online ? $"Ход у игрока {Name(_toAct)}, {dealer}" : $"{mine}, {dealer}";
            }
        }

        /// <summary>
        /// Built from the fields that Start sets, so it describes the options actually in force at
        /// this table.
        /// </summary>
        public string Help =>
            $"Очко и блэкджек. Колода {(_deckLow == 2 ? "пятьдесят две карты" : "тридцать шесть карт")}, " +
            $"дилер добирает до {_dealerLimit}. " +
            (_five ? "Пять карт без перебора — победа. " : "") +
            (_online ? $"Играете по сети, за столом {_n} человека, дилер один на всех. " +
                       "Свою руку слышите только вы. " : "") +
            "Энтер — взять ещё карту, пробел — хватит. Эф1 — эта справка. " +
            "Эф2 — свои карты и сумма. Эф3 — карты дилера. Эф4 — счёт партий. " +
            "Буква Н — новая партия. Эскейп — выйти в список игр.";

        /// <summary>
        /// Must run before any key, Status or Render call, because those read _hands and
        /// _dealer[0], which only NewRound fills.
        /// </summary>
        public void Start()
        {
            _setup = _host.Setup;
            // Online the table has two to four seats, so every per-seat array below has at least
            // two entries; a lone player at an online setup plays the local game, so no empty seat
            // has to act before the dealer plays. Locally the size is one and seat 0 is the only
            // index ever used.
            _online = _setup.IsOnline && _host.Players.Count > 1;
            // Example: three names online give three seats; five names would still give four
            // seats, and AskSeat clamps any higher host seat into that range.
            _n = _online ? Math.Clamp(_host.Players.Count, 2, 4) : 1;
            // The option mapping is applied here; Total, Hit and DealerPlay read the resulting
            // fields on every call.
            _deckLow = _setup.Get("deck", 0) == 1 ? 2 : 6;
            _ace = _setup.Get("ace", 0);
            _five = _setup.Get("five", 0) == 0;
            _dealerLimit = _setup.Get("dealer", 0) == 0 ? 16 : 17;
            // The per-seat arrays must be allocated before NewRound, which writes _done, _bust and
            // _fiveWin for each of the _n seats.
            _wins = new int[_n];
            _losses = new int[_n];
            _draws = new int[_n];
            _done = new bool[_n];
            _bust = new bool[_n];
            _fiveWin = new bool[_n];
            NewRound();
            // Online the shared greeting is followed by AnnounceRound, which sends each seat its
            // own cards privately and prompts seat 0.
            if (_online)
            {
                Talk($"Очко по сети. За столом: {string.Join(", ", _host.Players)}. " +
                     $"Колода {(_deckLow == 2 ? "пятьдесят две карты" : "тридцать шесть карт")}. " +
                     "Каждому по две карты, у дилера одна карта закрыта. " +
                     $"Дилер добирает до {_dealerLimit}. " +
                     (_five ? "Пять карт без перебора — победа. " : "") +
                     "Свою руку слышит только её хозяин. Энтер — взять ещё карту, " +
                     "пробел — хватит. Эф2 — свои карты и сумма.");
                AnnounceRound();
            }
            else
            {
                // Locally the opening line itself names the player's two cards and total, because
                // no private channel is used.
                var my = Hand(0);
                Talk($"{_host.PlayerName}, очко. " +
                     $"Колода {(_deckLow == 2 ? "пятьдесят две карты" : "тридцать шесть карт")}. " +
                     $"Вам: {Cards.List(my)}, сумма {Total(my)}. " +
                     $"У дилера открыта {_dealer[0]}, вторая карта закрыта. " +
                     "Энтер — взять ещё карту, пробел — хватит. " +
                     "Эф2 — прочитать свои карты и сумму." +
                     (Total(my) == 21 ? " У вас сразу двадцать одно!" : ""));
            }
            _host.Status(Status);
            _host.Log("Новая партия в очко.");
            // Start is called outside Key, so the buffered greeting would not be sent without this
            // flush.
            Flush();
        }

        /// <summary>
        /// Deals like a real table: one card to each seat, one to the dealer, then a second round.
        /// Example with two seats: seat 0, seat 1, dealer, seat 0, seat 1, dealer, six cards in
        /// all.
        /// </summary>
        private void NewRound()
        {
            _deck = Cards.Deck(_deckLow);
            Cards.Shuffle(_deck);
            _hands.Clear();
            _dealer.Clear();
            for (int i = 0; i < _n; i++) _hands.Add(new List<PlayingCard>());
            for (int i = 0; i < _n; i++) Hand(i).Add(Take());
            _dealer.Add(Take());
            for (int i = 0; i < _n; i++) Hand(i).Add(Take());
            _dealer.Add(Take());
            // Only the round flags are cleared here; wins, draws and losses carry over.
            for (int i = 0; i < _n; i++) _done[i] = _bust[i] = _fiveWin[i] = false;
            _toAct = 0;
            _over = false;
            _stood = false;
            _rounds++;
        }

        /// <summary>Общее объявление начала раздачи и личный итог каждого места.</summary>
        private void AnnounceRound()
        {
            // The shared line names only the dealer's up card and whose turn it is; hand contents
            // go out privately below.
            Talk($"Раздача. У дилера открыта {_dealer[0]}, вторая карта закрыта. " +
                 $"Ход у игрока {Name(_toAct)}.");
            // Each seat hears its own two cards and total through ToSeat, which online only that
            // seat's client receives.
            for (int i = 0; i < _n; i++)
            {
                var hand = Hand(i);
                ToSeat(i, $"У вас {Cards.List(hand)}, сумма {Total(hand)}." +
                          (Total(hand) == 21 ? " У вас сразу двадцать одно!" : ""));
            }
            // Seat 0 always opens a round, because NewRound has just set _toAct to 0.
            PromptSeat(_toAct);
        }

        /// <summary>Объявление хода места: приглашение и звук у его ключа.</summary>
        private void PromptSeat(int seat)
        {
            // The prompt is private, but the status update right after it goes to everyone and
            // names the acting player.
            var hand = Hand(seat);
            ToSeat(seat, $"{Name(seat)}, ваш ход. У вас {Total(hand)} " +
                         $"({hand.Count} " + Cards.Plural(hand.Count, "карта", "карты", "карт") +
                         $"). У дилера открыта {_dealer[0]}. Энтер — взять карту, пробел — хватит.");
            CueSeat(seat, GameCue.Turn);
            _host.Status(Status);
        }

        /// <summary>
        /// Draws the next card from the front of the shuffled deck and removes it, so each card is
        /// dealt once per deck.
        /// </summary>
        private PlayingCard Take()
        {
            var c = _deck[0];
            _deck.RemoveAt(0);
            return c;
        }

        /// <summary>
        /// The finally clause flushes buffered speech even when Handle returns early from one of
        /// its branches or throws.
        /// </summary>
        public void Key(GameKey k)
        {
            try { Handle(k); } finally { Flush(); }
        }

        /// <summary>
        /// Клавиши справки: их можно нажимать и не в свой ход.
        /// </summary>
        private static bool ReadingKey(KeyCode code) => code is >= KeyCode.F1 and <= KeyCode.F5;

        private void Handle(GameKey k)
        {
            // Online, any key that acts is refused outside your turn. Help keys, Escape and
            // everything after the round ends pass through; after the end, Enter and Space only
            // reply that the game is over.
            if (_online && !ReadingKey(k.Code) && k.Code != KeyCode.Escape && !_over
                && AskSeat != _toAct)
            {
                CueAsk(GameCue.Locked);
                ToAsk($"Сейчас ходит игрок {Name(_toAct)} — дождитесь своего хода.");
                return;
            }
            switch (k.Code)
            {
                case KeyCode.Escape:
                    // Pending replies are sent before the goodbye line, so nothing queued earlier
                    // is spoken after the exit.
                    Flush();
                    _host.Say("Выходим из очка.", true);
                    _host.Exit();
                    return;
                case KeyCode.Enter:
                    // Once the round is over, a new deal comes only from the continue window or
                    // the letter key, so hit and stand just explain this.
                    if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения."); return; }
                    Hit();
                    return;
                case KeyCode.Space:
                    if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения."); return; }
                    Stand();
                    return;
                case KeyCode.F2:
                    SayPlayer();
                    return;
                case KeyCode.F3:
                    SayDealer();
                    return;
                case KeyCode.F4:
                    SayScore();
                    return;
                case KeyCode.F1:
                case KeyCode.Help:
                    ToAsk(Help);
                    return;
                case KeyCode.Char:
                    break;
                default:
                    return;
            }
            // Only character keys get this far; every other unhandled code has already returned.
            switch (k.Ch)
            {
                case 'н' or 'n':
                    // Online only seat 0 may redeal, so one player cannot wipe out the others'
                    // hands partway through a turn.
                    if (_online && AskSeat != 0)
                    {
                        CueAsk(GameCue.Locked);
                        ToAsk("Новую раздачу начинает хозяин стола.");
                        return;
                    }
                    _host.Cue(GameCue.Move);
                    // A redeal resets all hands and flags but keeps the scores, and it can cut
                    // short a round that has not been settled.
                    NewRound();
                    if (_online)
                        AnnounceRound();
                    else
                        Talk($"Новая раздача. Вам: {Cards.List(Hand(0))}, сумма {Total(Hand(0))}. " +
                             $"У дилера открыта {_dealer[0]}.");
                    _host.Status(Status);
                    _host.Log("Новая раздача.");
                    return;
            }
        }

        /// <summary>Ход за место того, кто нажал клавишу.</summary>
        private void Hit() => Hit(_online ? AskSeat : 0);

        /// <summary>
        /// Checks run in a fixed order: bust first, then the five-card rule, then twenty-one.
        /// Example: five cards totalling 21 count as a five-card win, not as a stop on twenty-one.
        /// </summary>
        private void Hit(int seat)
        {
            // A seat that has stood, busted or finished cannot draw again; it only hears a
            // refusal.
            if (_done[seat])
            {
                CueSeat(seat, GameCue.Locked);
                ToSeat(seat, _online ? "Вы уже сказали «хватит»." : "Вы уже сказали «хватит». Дилер доигрывает.");
                return;
            }
            var hand = Hand(seat);
            var card = Take();
            hand.Add(card);
            int total = Total(hand);
            CueSeat(seat, GameCue.Move);
            // Locally a bust ends the game at once through Finish; online the seat is marked and
            // play passes on, and the bust is settled in SettleOnline.
            if (total > 21)
            {
                _bust[seat] = true;
                _done[seat] = true;
                if (!_online)
                {
                    Talk($"{card}. Перебор: {total}. Вы проиграли.");
                    Finish(lost: true, draw: false, reason: "перебор");
                    return;
                }
                // The table only hears that this player busted; the card and the total go to the
                // seat alone.
                Talk($"Игрок {Name(seat)} берёт карту: перебор.");
                ToSeat(seat, $"{card}. Перебор: {total}.");
                CueSeat(seat, GameCue.Defeat);
                NextSeat();
                return;
            }
            if (_online) Talk($"Игрок {Name(seat)} берёт карту.");
            ToSeat(seat, $"{card}. У вас {total}, {hand.Count} {Cards.Plural(hand.Count, "карта", "карты", "карт")}.");
            // Applies only while the rule is on and the hand has not busted, because the bust
            // branch has already returned.
            if (_five && hand.Count >= 5)
            {
                if (_online)
                {
                    _fiveWin[seat] = true;
                    _done[seat] = true;
                    Talk($"У игрока {Name(seat)} пять карт без перебора — победа!");
                    CueSeat(seat, GameCue.Victory);
                    NextSeat();
                    return;
                }
                Talk("Пять карт без перебора — победа!");
                Finish(lost: false, draw: false, reason: "пять карт");
                return;
            }
            // Reaching twenty-one ends the seat's turn without a stand key: online by moving on,
            // locally by letting the dealer play at once.
            if (total == 21)
            {
                if (_online)
                {
                    _done[seat] = true;
                    Talk($"У игрока {Name(seat)} двадцать одно — он останавливается.");
                    NextSeat();
                    return;
                }
                Talk("Двадцать одно. Хватит.");
                DealerPlay();
                return;
            }
            // This point is reached only when the seat can still draw; the turn stays with the
            // same seat.
            ToSeat(seat, "Ещё карту или хватит?");
            _host.Status(Status);
        }

        private void Stand() => Stand(_online ? AskSeat : 0);

        /// <summary>
        /// Standing marks the seat done and then either passes the turn online or, locally, plays
        /// the dealer's hand and settles at once.
        /// </summary>
        private void Stand(int seat)
        {
            if (_done[seat])
            {
                CueSeat(seat, GameCue.Locked);
                ToSeat(seat, "Вы уже сказали «хватит».");
                return;
            }
            CueSeat(seat, GameCue.Click);
            // Marked before anything else, so NextSeat does not offer this seat the turn again.
            _done[seat] = true;
            int total = Total(Hand(seat));
            if (_online)
            {
                Talk($"Хватит. У игрока {Name(seat)} {total}.");
                NextSeat();
                return;
            }
            Talk($"Хватит. У вас {total}.");
            DealerPlay();
        }

        /// <summary>
        /// Ход переходит к следующему месту, которое ещё не закончило. Все
        /// закончили — время дилеру разыгрывать за каждого.
        /// </summary>
        private void NextSeat()
        {
            // Searches clockwise from the seat after _toAct and reaches _toAct itself last.
            // Example: three seats, _toAct 1, with seats 1 and 2 done: seat 2 is skipped and seat
            // 0 gets the turn.
            if (_online)
                for (int step = 1; step <= _n; step++)
                {
                    int seat = (_toAct + step) % _n;
                    if (_done[seat])
                        continue;
                    _toAct = seat;
                    PromptSeat(seat);
                    return;
                }
            // Reached when no seat is left to act, and always in the local game.
            DealerPlay();
        }

        /// <summary>
        /// Shared by both flows: it reveals and completes the dealer's hand, then hands off to
        /// SettleOnline or to the local comparison.
        /// </summary>
        private void DealerPlay()
        {
            // Set first so that Status, SayDealer and Render show the hidden card and the dealer's
            // total from now on.
            _stood = true;
            Talk($"Дилер открывает карты: {Cards.List(_dealer)}, у него {Total(_dealer)}.");
            // The dealer draws while the total is below the limit: with 16 it stops on 16, with 17
            // on 17. The six-card cap also stops the loop even if the total is still low.
            while (Total(_dealer) < _dealerLimit && _dealer.Count < 6)
            {
                var card = Take();
                _dealer.Add(card);
                Talk($"Дилер берёт: {card}. У дилера {Total(_dealer)}.");
            }
            if (_online)
            {
                SettleOnline();
                return;
            }
            // Locally a five-card win or a bust has already ended the game in Hit, so only stand
            // and twenty-one lead here.
            int me = Total(Hand(0));
            int d = Total(_dealer);
            // The local comparison ignores five-card status, because a local five-card hand has
            // already finished in Hit. A hand over twenty-one (two aces always worth eleven) loses
            // whatever the dealer has.
            if (me > 21)
                Finish(lost: true, draw: false, reason: "перебор");
            else if (d > 21)
            {
                Talk($"Перебор у дилера: {d}.");
                Finish(lost: false, draw: false, reason: "перебор дилера");
            }
            else if (me > d)
                Finish(lost: false, draw: false, reason: $"{me} против {d}");
            else if (me == d)
                Finish(lost: false, draw: true, reason: $"поровну — {me}");
            else
                Finish(lost: true, draw: false, reason: $"{d} против {me}");
        }

        /// <summary>
        /// Итог по сети: каждое место против общего дилера по отдельности —
        /// у одного перебор, у другого меньше, у третьего «хватит» выиграл.
        /// </summary>
        private void SettleOnline()
        {
            // Marked over first, so the status update and any key pressed during the continue
            // window treat the round as finished.
            _over = true;
            int d = Total(_dealer);
            bool dBust = d > 21;
            if (dBust)
                Talk($"Перебор у дилера: {d}.");
            for (int i = 0; i < _n; i++)
            {
                var hand = Hand(i);
                int me = Total(hand);
                bool draw = false;
                bool lost;
                string reason;
                // Priority per seat: own bust, then five-card win, then dealer bust, then
                // comparison. Example: the dealer busts at 23, but a seat that busted at 24 still
                // loses.
                if (_bust[i] || me > 21)
                {
                    lost = true;
                    reason = "перебор";
                }
                else if (_fiveWin[i])
                {
                    lost = false;
                    reason = "пять карт";
                }
                else if (dBust)
                {
                    lost = false;
                    reason = $"перебор дилера — {d}";
                }
                else if (me > d)
                {
                    lost = false;
                    reason = $"{me} против {d}";
                }
                else if (me == d)
                {
                    draw = true;
                    lost = false;
                    reason = $"поровну — {me}";
                }
                else
                {
                    lost = true;
                    reason = $"{d} против {me}";
                }
                // Every seat gets exactly one of draw, loss or win, with a matching cue to that
                // seat alone.
                string verdict;
                if (draw)
                {
                    _draws[i]++;
                    CueSeat(i, GameCue.Online);
                    verdict = $"У игрока {Name(i)} ничья: у обоих {me}.";
                }
                else if (lost)
                {
                    _losses[i]++;
                    CueSeat(i, GameCue.Defeat);
                    verdict = $"Игрок {Name(i)} проигрывает.";
                }
                else
                {
                    _wins[i]++;
                    CueSeat(i, GameCue.Victory);
                    verdict = $"Игрок {Name(i)} выигрывает!";
                }
                Talk($"{verdict} У игрока {Name(i)} {Cards.List(hand)} — {me}. Итог: {reason}.");
                ToSeat(i, $"У вас {Cards.List(hand)}, сумма {me}. " + ScoreLine(i));
                // Awards mirror Finish: a win gives 3 points and 5 experience, a draw 1 and 2, a
                // loss 0 and 1, followed by one win, draw or loss count.
                _host.AwardTo(i, GameId,
                    draw ? 1 : lost ? 0 : 3, draw ? 2 : lost ? 1 : 5,
                    draw ? "ничью" : lost ? "поражение" : "победу",
                    draw || lost ? 0 : 1, draw ? 1 : 0, !draw && lost ? 1 : 0);
            }
            Talk("Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.");
            // Results are flushed before the continue window opens, so every seat hears its
            // verdict first.
            Flush();
            _host.Status(Status);
            _host.Log($"Раздача {_rounds}: у дилера {d}.");
            // The callback runs outside Key, so it flushes its own new-deal announcement; only the
            // again choice deals, anything else leaves the game.
            _host.AskContinue("Сыграть ещё раз?", again =>
            {
                if (again)
                {
                    _host.Cue(GameCue.Move);
                    NewRound();
                    AnnounceRound();
                    Flush();
                    return;
                }
                _host.Say("Выходим из очка.", true);
                _host.Exit();
            });
        }

        /// <summary>
        /// Local settlement for seat 0 only. It counts the result, speaks the verdict, awards
        /// points and opens the continue window.
        /// </summary>
        private void Finish(bool lost, bool draw, string reason)
        {
            _over = true;
            // The scale matches the online awards: win 3 and 5, draw 1 and 2, loss 0 and 1.
            int points, xp;
            string reason2;
            string verdict;
            if (draw)
            {
                _draws[0]++;
                points = 1; xp = 2; reason2 = "ничью";
                verdict = $"Ничья: у обоих {Total(Hand(0))}.";
                _host.Cue(GameCue.Online);
            }
            else if (lost)
            {
                _losses[0]++;
                points = 0; xp = 1; reason2 = "поражение";
                verdict = "Вы проиграли.";
                _host.Cue(GameCue.Lose);
            }
            else
            {
                _wins[0]++;
                points = 3; xp = 5; reason2 = "победу";
                verdict = "Вы выиграли!";
                _host.Cue(GameCue.Win);
            }
            Talk($"{verdict} Итог: {reason}. " +
                 $"Счёт: побед {_wins[0]}, ничьих {_draws[0]}, поражений {_losses[0]}. " +
                 "Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.");
            // Flushed here because Finish is also reached through the Key call and needs its
            // verdict out before the continue window.
            Flush();
            _host.Status(Status);
            _host.Log(verdict);
            _host.AwardPoints(GameId, points, xp, reason2,
                lost || draw ? 0 : 1, draw ? 1 : 0, !draw && lost ? 1 : 0);
            // The local restart deals again and announces the hand directly, without
            // AnnounceRound, since no private channel is needed.
            _host.AskContinue("Сыграть ещё раз?", again =>
            {
                if (again)
                {
                    _host.Cue(GameCue.Move);
                    NewRound();
                    Talk($"Новая раздача. Вам: {Cards.List(Hand(0))}, сумма {Total(Hand(0))}. " +
                         $"У дилера открыта {_dealer[0]}.");
                    _host.Status(Status);
                    Flush();
                    return;
                }
                _host.Say("Выходим из очка.", true);
                _host.Exit();
            });
        }

        /// <summary>
        /// Сумма на руке: тузы считаются 1 или 11, по правилу.
        /// </summary>
        private int Total(List<PlayingCard> hand)
        {
            // Non-ace cards add their Points, and cards of rank 14 are counted apart as aces so
            // that the ace mode can price them.
            int sum = 0;
            int aces = 0;
            foreach (var c in hand)
            {
                if (c.Rank == 14) aces++;
                else sum += c.Points;
            }
            // Always-one mode: example with ace, ace and 9: 9 plus 2 gives 11.
            if (_ace == 2)
                return sum + aces;
            // Always-eleven mode: two aces alone give 22, a bust before any card is drawn.
            if (_ace == 1)
                return sum + aces * 11;
            // Soft mode starts with every ace at one and upgrades an ace to eleven only while that
            // stays at or under 21. Example: ace, ace, 9 starts at 11, the first upgrade gives 21,
            // and the second would give 31, so it is skipped.
            int total = sum + aces;
            // Мягкий туз — 11, если не даёт перебора больше 21.
            for (int i = 0; i < aces; i++)
                if (total + 10 <= 21)
                    total += 10;
            return total;
        }

        // --- справка -------------------------------------------------------

        private void SayPlayer()
        {
            // Reads the asker's own hand, so online each client hears only its own cards.
            var hand = Hand(AskSeat);
            // Guards the reading key should a seat have no cards.
            if (hand.Count == 0)
            {
                ToAsk("Карт на руках нет.");
                return;
            }
            ToAsk($"У вас {Cards.List(hand)}. Сумма {Total(hand)}. " +
                  (Total(hand) > 21 ? "Это перебор." : ""));
        }

        private void SayDealer()
        {
            // Guards the reading key should the dealer hold no cards.
            if (_dealer.Count == 0)
            {
                ToAsk("Дилер ещё не раздавал.");
                return;
            }
            // Before the dealer plays, only the up card and the number of cards are told, matching
            // what Status and Render show.
            ToAsk(_stood
                ? $"Дилер открыл карты: {Cards.List(_dealer)}, у него {Total(_dealer)}. " +
                  (Total(_dealer) > 21 ? "У дилера перебор." : "")
                : $"У дилера открыта {_dealer[0]}, вторая карта закрыта. " +
                  $"Всего у дилера {_dealer.Count} " + Cards.Plural(_dealer.Count, "карта", "карты", "карт") + ".");
        }

        private void SayScore()
        {
            // Combines deck size, deals started and the asker's own score line.
            ToAsk($"В колоде осталось карт: {_deck.Count}. Раздач сыграно: {_rounds}. " +
                  ScoreLine(AskSeat));
        }

        // --- общение -------------------------------------------------------

        private void Talk(string text) => _said.Add(text);

        /// <summary>
        /// Реплика, доступная одному месту: в сети у каждого свои карты, и
        /// слышит её только хозяин места.
        /// </summary>
        private void ToSeat(int seat, string text)
        {
            // Online a personal line is queued for its seat only; locally it joins the shared
            // buffer, since the only listener is the player.
            if (_online)
                _whisper.Add((seat, text));
            else
                _said.Add(text);
        }

        /// <summary>Реплика тому, кто нажал клавишу.</summary>
        private void ToAsk(string text) => ToSeat(_online ? AskSeat : 0, text);

        /// <summary>Звук месту в сети, у одного игрока — просто звук.</summary>
        private void CueSeat(int seat, GameCue cue)
        {
            // Online a cue is sent only to that seat's client; locally it plays through the
            // ordinary cue.
            if (_online)
                _host.CueTo(seat, cue);
            else
                _host.Cue(cue);
        }

        /// <summary>Звук тому, кто зовёт, в сети — его ключу.</summary>
        private void CueAsk(GameCue cue) => CueSeat(_online ? AskSeat : 0, cue);

        /// <summary>Реплики вышли тому, кому предназначены: общие — всем, личные —
        /// своему ключу.</summary>
        private void Flush()
        {
            if (_said.Count > 0)
            {
                // All shared replies are spoken as one combined message, and personal replies go
                // out after it, one message per seat.
                _host.Say(string.Join(" ", _said), true);
                _said.Clear();
            }
            // Personal lines are grouped by seat in the order each seat first appears, and each
            // seat gets its lines joined into one message.
            foreach (var lines in _whisper.GroupBy(w => w.Seat))
                _host.SayTo(lines.Key, string.Join(" ", lines.Select(w => w.Text)), true);
            _whisper.Clear();
        }

        /// <summary>
        /// Adds each frame's elapsed time to _t.
        /// </summary>
        public void Tick(double dt) => _t += dt;

        /// <summary>
        /// Redraws the whole table from session state each call: the header and score, the dealer's
        /// cards, other seats online, your own hand, and a hint line.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF0B1A12);
            // Card width and height in surface units; both layout rows and the vertical offsets
            // below depend on them.
            double cw = 76, ch = 110;
            s.Text(s.Width / 2, 26, _online ? "Очко по сети" : "Очко и блэкджек", 0xFFE6F5E9, 20, center: true, bold: true);
            s.Text(s.Width / 2, 54, ScoreLine(AskSeat), 0xFF8FB49A, 15, center: true);

            // Дилер: карты; одна закрыта, пока он не доиграл.
            s.Text(s.Width / 2, 96, _stood ? $"Дилер — {Total(_dealer)}" : "Дилер", 0xFFCFE8D6, 16, center: true);
            // Centres the row: each card takes its width plus an 8-unit gap. Example: a surface
            // 800 wide with two cards starts at 400 minus 84, so at 316, and the second card is at
            // 400.
            double dx = s.Width / 2 - _dealer.Count * (cw + 8) / 2;
            for (int i = 0; i < _dealer.Count; i++)
                DrawCard(s, dx + i * (cw + 8), 118, cw, ch, _dealer[i], faceDown: !_stood && i == 1);

            // Остальные за столом: число карт, а сумма — когда место закончило.
            if (_online)
            {
                // The viewer's own seat is left out of this list because its cards are drawn face
                // up at the bottom.
                int mine = AskSeat;
                double y = 150 + ch;
                // Other seats show only their card count, plus the total once the seat is done, so
                // hands in progress stay private.
                for (int seat = 0; seat < _n; seat++)
                {
                    if (seat == mine) continue;
                    var h = Hand(seat);
                    s.Text(s.Width / 2, y, $"{Name(seat)} — {h.Count} " +
                           Cards.Plural(h.Count, "карта", "карты", "карт") +
                           (_done[seat] ? $", {Total(h)}" : ""),
                           0xFF9FC4DC, 15, center: true);
                    y += 22;
                }
            }

            // Свои: карты и сумма.
            var my = Hand(AskSeat);
            // Your own row is anchored to the bottom edge, so it moves with the surface height
            // while the dealer row stays fixed.
            s.Text(s.Width / 2, s.Height - ch - 76, $"У вас — {Total(my)}", 0xFFCFE8D6, 16, center: true);
            double mx = s.Width / 2 - my.Count * (cw + 8) / 2;
            for (int i = 0; i < my.Count; i++)
                DrawCard(s, mx + i * (cw + 8), s.Height - ch - 52, cw, ch, my[i], faceDown: false);

            // Hint priority: over, then the dealer playing, then whose turn it is online, then the
            // plain key hint locally.
            string note = _over ? "Партия закончена"
                         : _stood ? "Дилер доигрывает"
                         : _online ? $"Ходит {Name(_toAct)}" +
                                     " — Энтер — взять карту, пробел — хватит"
                         : "Энтер — взять карту, пробел — хватит";
            s.Text(s.Width / 2, s.Height - 26, note, 0xFFDCE6FF, 16, center: true);
        }

        /// <summary>
        /// Draws one card at the given box: a back with a question mark when hidden, otherwise the
        /// rank in two corners and the suit sign in the middle.
        /// </summary>
        private static void DrawCard(IVisualSurface s, double x, double y, double w, double h,
                                     PlayingCard c, bool faceDown)
        {
            if (faceDown)
            {
                s.Rect(x, y, w, h, 0xFF24405A, 0xFF4E7FA0, 2);
                s.Text(x + w / 2, y + h / 2 - 12, "?", 0xFF9FC4DC, 28, center: true, bold: true);
                return;
            }
            // Ink colour depends only on the suit, red for suits Cards.IsRed reports and dark for
            // the rest.
            bool red = Cards.IsRed(c.Suit);
            uint ink = red ? 0xFFC0392B : 0xFF1B2433;
            s.Rect(x, y, w, h, 0xFFF7FAF8, 0xFF3C5A48, 1);
            s.Text(x + 10, y + 8, Cards.Short(c.Rank), ink, 20, bold: true);
            s.Text(x + w / 2, y + 42, Cards.Sign(c.Suit), ink, 26, center: true);
            s.Text(x + w - 10, y + h - 30, Cards.Short(c.Rank), ink, 20, bold: true);
        }

        /// <summary>
        /// Has nothing to release; the session keeps only managed collections, plain fields and the
        /// host reference.
        /// </summary>
        public void Dispose() { }
    }
}
