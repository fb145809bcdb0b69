/*
 * A two-seat poker game with betting, played as Texas hold'em or five-card draw against the
 * computer or one networked opponent. PokerGame publishes the game's description, options and key
 * actions and creates one Session per host. Session keeps all table state (deck, both hands,
 * community cards, stacks, round bets, pot) and runs each hand: keys enter through Key and Handle,
 * betting commands go through Pay and AfterAction, and NextStage deals cards, runs the exchange or
 * calls Showdown. WinPot and AfterHand settle the pot and then start the next hand or end the
 * game. Speech is queued and sent by Flush when each key press ends; the nested Hand class scores
 * five-card subsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Poker;

/// <summary>Покер на двоих с торговлей: техасский холдем или дро-покер с обменом.
/// Соперник — компьютер или живой игрок по сети. Игра идёт, пока у одного не
/// кончатся жетоны.</summary>
public sealed class PokerGame : IGameModule
{
    /// <summary>
    /// Shared by Id, Info and the award calls in AfterHand, so all of them report under one
    /// identifier.
    /// </summary>
    public const string GameId = "poker";

    public string Id => GameId;
    /// <summary>
    /// Every call gives a fresh Session bound to the given host. Only the static Hand evaluator is
    /// shared between sessions.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Catalogue metadata for the host. Rules holds the rules as one running paragraph.
    /// RulesForSighted gives the same rules in headed sections separated by newlines.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Покер",
        Author = "Игротека",
        Summary = "Техасский холдем или дро-покер с обменом: торговля, банк и вскрытие карт.",
        MinPlayers = 1, MaxPlayers = 2,
        Genres = new[] { "карты", "покер" },
        MinLevel = 1, HasBot = true, HotSeatAllowed = false, Online = true,
        Version = "0.6",
        Rules = "Покер на двоих: против компьютера или по сети с живым соперником. "
            + "Играют колодой в пятьдесят две карты. Из пяти карт складывается комбинация: "
            + "старшая карта, пара, две пары, сет, стрит, флеш, фулл-хаус, каре, стрит-флеш "
            + "и флеш-рояль — от слабой к сильной. Перед раздачей первый игрок платит малый "
            + "блайнд, второй — большой. Дальше идёт торговля: можно пропустить (когда ставок "
            + "нет), уравнять, поднять или сказать «пас» и выйти из раздачи; можно идти в банк "
            + "— поставить все свои жетоны. Поднятие не меньше большого блайнда сверх ставки, "
            + "а сумма выбирается за столом: называешь её сам. Кто поднял, тот ход делает "
            + "заново. Круг торговли кончается, когда оба сказали своё и ставки сравнялись. "
            + "Если у одного кончились жетоны, ставок больше нет, а лишняя ставка возвращается "
            + "тому, кто поставил больше. В техасском холдеме на руках две карты и пять общих "
            + "кладутся на стол: три сразу, потом по одной, и после каждой раздачи карт — круг "
            + "торговли. В дро-покере на руках пять карт, между кругами торговли можно "
            + "обменять до трёх ненужных. В конце — вскрытие: у кого комбинация старше, тот "
            + "забирает весь банк. Игра идёт, пока у одного из игроков не кончатся жетоны.",
        RulesForSighted = "ПОКЕР\n\n"
            + "Варианты\n"
            + "Техасский холдем — на руках две закрытые карты и пять общих карт на столе. "
            + "Комбинацию собирают из любых пяти: своих и общих. Дро-покер — на руках пять карт, "
            + "и между кругами торговли часть из них можно обменять.\n\n"
            + "Комбинации от слабой к сильной\n"
            + "Старшая карта, пара, две пары, сет (три карты одного достоинства), стрит "
            + "(пять подряд), флеш (пять одной масти), фулл-хаус (сет и пара), каре (четыре "
            + "одного достоинства), стрит-флеш, флеш-рояль. Туз может быть старшим в стрите "
            + "или младшим — в стрите до пятёрки.\n\n"
            + "Торговля\n"
            + "Банк собирается из ставок. Перед раздачей первый игрок платит малый блайнд, "
            + "второй — большой. В круге торговли можно пропустить (если ставок нет), уравнять "
            + "ставку противника, поднять её или сказать «пас» и выйти из раздачи; можно пойти "
            + "в банк — поставить все свои жетоны. Поднятие не меньше большого блайнда сверх "
            + "ставки, сумму игрок называет сам. После поднятия противник ходит заново. Круг "
            + "кончается, когда оба сказали и ставки сравнялись. Если у одного кончились "
            + "жетоны, ставок больше нет, а лишняя ставка возвращается тому, кто поставил больше.\n\n"
            + "Раздача\n"
            + "В холдеме после первого круга торговли на стол кладут три общие карты — это флоп, "
            + "потом одну — тёрн, потом ещё одну — ривер. После каждой раздачи новый круг "
            + "торговли. В дро-покере между двумя кругами торговли обменивают до трёх карт.\n\n"
            + "Вскрытие\n"
            + "Если никто не сказал «пас», карты открываются и старшая комбинация забирает "
            + "банк. Поровну банк делится пополам.\n\n"
            + "Управление\n"
            + "Стрелки влево-вправо листают карты, вверх-вниз переключают руку и стол. Энтер "
            + "— пропустить или уравнять. Команды зовутся буквами: "
            + "П — пропустить, У — уравнять, Р — поднять (откроется окно ставки), Б — идти в "
            + "банк, Ф — пас; буквы работают в любой раскладке. В окне ставки стрелки меняют "
            + "сумму, Энтер поднимает, Эскейп отменяет. В обмене Энтер отмечает карту на обмен, "
            + "пробел обменивает отмеченные. "
            + "Эф2 — свои карты и комбинация, Эф3 — стол, Эф4 — банк и жетоны, Эф5 — команды "
            + "торговли.",
    };

    /// <summary>
    /// Session.Start and the new-game paths read these options by the index of the chosen value,
    /// not by its text. Reordering Values therefore changes behaviour: variant 1 means draw poker,
    /// stake 0/1/2 gives blinds 5/10, 10/20 and 20/40, stack 0/1/2 gives 100/300/500 chips, and
    /// read7 0 means the digit keys are enabled.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } = new[]
    {
        new GameOption
        {
            // Index 1 of Values selects draw poker in Start. Every other index plays hold'em.
            Key = "variant", Title = "Какой покер",
            Values = new[] { "техасский холдем", "дро-покер, с обменом карт" },
            Default = 0,
            Note = "Холдем — две карты на руках и пять общих на столе, после каждой раздачи "
                + "круг торговли. Дро-покер — пять карт на руках и обмен до трёх карт между "
                + "кругами торговли. Правила торговли и комбинации в обоих вариантах одинаковые.",
        },
        new GameOption
        {
            Key = "stake", Title = "Ставки",
            Values = new[] { "малые, пять и десять", "средние, десять и двадцать", "большие, двадцать и сорок" },
            Default = 0,
            Note = "Малый и большой блайнд — обязательные ставки первой руки. Поднятие всегда "
                + "идёт на большой блайнд. От этих чисел зависит, насколько быстро кончатся жетоны.",
        },
        new GameOption
        {
            Key = "stack", Title = "Жетоны на игру",
            Values = new[] { "сто жетонов", "триста жетонов", "пятьсот жетонов" },
            Default = 1,
            Note = "Сколько жетонов у каждого в начале игры. Игра идёт, пока у кого-то не "
                + "кончатся жетоны.",
        },
        new GameOption
        {
            Key = "read7", Title = "Читать карты клавишами 1–7",
            Values = new[] { "включено", "выключено" },
            Default = 0,
            Note = "Включено — каждая карта на руках называется вслух по нажатию своей цифры: "
                + "единица — первая карта, семёрка — седьмая. Выключено — карты читаются "
                + "только стрелками влево и вправо.",
        },
    };

    /// <summary>
    /// Handle matches the F2–F5 keys by key code and new game by the characters 'n' and 'н', so
    /// this list describes those bindings rather than dispatching them.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } = new[]
    {
        GameAction.Letter("new", "Новая игра", 'n'),
        GameAction.Special("hand", "Свои карты и комбинация", KeyCode.F2),
        GameAction.Special("table", "Стол", KeyCode.F3),
        GameAction.Special("stacks", "Банк и жетоны", KeyCode.F4),
        GameAction.Special("commands", "Команды торговли", KeyCode.F5,
            "Повторяет, что сейчас можно сделать и какой буквой зовётся каждая команда. "
            + "Пропустить — П, уравнять — У, поднять — Р, идти в банк — Б, пас — Ф."),
    };


    /// <summary>Комбинация из пяти карт, с которой сравнивают другие.</summary>
    private static class Hand
    {
        /// <summary>
        /// Cat is the hand category, from 0 (high card) to 9 (royal flush), or -1 when fewer than
        /// five cards exist. Tie lists the ranks that break ties, most important first. Ace counts
        /// as 14.
        /// </summary>
        public readonly record struct Value(int Cat, int[] Tie) : IComparable<Value>
        {
            /// <summary>
            /// Orders by category first, then compares tie ranks one by one, like a dictionary.
            /// Example: two pairs of kings, (1, [13, 14, 9, 5]) against (1, [13, 12, 11, 4]), are
            /// equal at index 0, and the ace kicker at index 1 decides for the first hand.
            /// </summary>
            public int CompareTo(Value other)
            {
                if (Cat != other.Cat) return Cat.CompareTo(other.Cat);
                var n = Math.Min(Tie.Length, other.Tie.Length);
                for (var i = 0; i < n; i++)
                    if (Tie[i] != other.Tie[i]) return Tie[i].CompareTo(other.Tie[i]);
                // Reached only when the shared prefix is equal. Two -1 values, both with empty
                // Tie, compare as equal here.
                return Tie.Length.CompareTo(other.Tie.Length);
            }

            /// <summary>
            /// Reads only Tie[0], plus Tie[1] for two pair and full house, matching the order in
            /// which Score builds Tie. A straight high of 5 is the ace-to-five straight, which
            /// Score records as high 5.
            /// </summary>
            public string Describe() => Cat switch
            {
                -1 => "комбинация ещё не сложилась",
                0 => "старшая карта — " + Cards.RankName(Tie[0]),
                1 => "пара — " + Cards.RankPlural(Tie[0]),
                2 => "две пары — " + Cards.RankPlural(Tie[0]) + " и " + Cards.RankPlural(Tie[1]),
                3 => "сет — " + Cards.RankPlural(Tie[0]),
                4 => Tie[0] == 5 ? "стрит до пятёрки" : "стрит до " + Cards.RankTo(Tie[0]),
                5 => "флеш, старшая карта " + Cards.RankName(Tie[0]),
                6 => "фулл-хаус — " + Cards.RankPlural(Tie[0]) + " и " + Cards.RankPlural(Tie[1]),
                7 => "каре — " + Cards.RankPlural(Tie[0]),
                8 => Tie[0] == 5 ? "стрит-флеш до пятёрки" : "стрит-флеш до " + Cards.RankTo(Tie[0]),
                _ => "флеш-рояль",
            };
        }

        /// <summary>
        /// Category names in the same index order as Value.Cat, from 0 to 9.
        /// </summary>
        public static readonly string[] Names =
        {
            "старшая карта", "пара", "две пары", "сет", "стрит", "флеш",
            "фулл-хаус", "каре", "стрит-флеш", "флеш-рояль",
        };

        /// <summary>Оценка ровно пяти карт.</summary>
        public static Value Score(IReadOnlyList<PlayingCard> five)
        {
            // All five ranks sorted from high to low with duplicates kept. This array serves as
            // the full tie list for flush and high card.
            var ranks = five.Select(c => c.Rank).OrderByDescending(r => r).ToArray();
            // A flush means every card shares the suit of the first card.
            var flush = five.All(c => c.Suit == five[0].Suit);
            var distinct = ranks.Distinct().OrderByDescending(r => r).ToArray();
            var straight = false;
            var high = 0;
            // A straight needs five distinct ranks. Any pair rules it out, so the group checks
            // below handle those hands.
            if (distinct.Length == 5)
            {
                // Five distinct ranks spanning exactly 4 form a run. For example, 9, 8, 7, 6, 5
                // gives 9 − 5 = 4, a straight to 9.
                if (distinct[0] - distinct[4] == 4) { straight = true; high = distinct[0]; }
                else if (distinct[0] == 14 && distinct[1] == 5) { straight = true; high = 5; }
            }
            // Groups are sorted by size, then by rank. groups[0] is always the largest set and
            // ties go to the higher rank. Example: K K 9 9 4 gives [K×2, 9×2, 4×1], so two pair
            // reads kings, nines, then the kicker 4.
            var groups = ranks.GroupBy(r => r).OrderByDescending(g => g.Count())
                              .ThenByDescending(g => g.Key).ToArray();

            // Checked first because a straight flush outranks every group. An ace-high straight
            // flush becomes category 9, the royal flush.
            if (flush && straight) return new Value(high == 14 ? 9 : 8, new[] { high });
            // Four of a kind ties on the quad rank, then on the single kicker in groups[1].
            if (groups[0].Count() == 4) return new Value(7, new[] { groups[0].Key, groups[1].Key });
            // Full house ties on the trips rank, then on the pair rank.
            if (groups[0].Count() == 3 && groups[1].Count() == 2)
                return new Value(6, new[] { groups[0].Key, groups[1].Key });
            // Flush ties compare all five ranks from the top down.
            if (flush) return new Value(5, ranks);
            if (straight) return new Value(4, new[] { high });
            // Trips plus two unpaired kickers, already in descending order from the group sort.
            if (groups[0].Count() == 3) return new Value(3, new[] { groups[0].Key, groups[1].Key, groups[2].Key });
            // Two pair: higher pair, lower pair, kicker. The group sort guarantees the pair order.
            if (groups[0].Count() == 2 && groups[1].Count() == 2)
                return new Value(2, new[] { groups[0].Key, groups[1].Key, groups[2].Key });
            // A single pair has exactly four groups: the pair rank and three kickers.
            if (groups[0].Count() == 2) return new Value(1, new[] { groups[0].Key, groups[1].Key, groups[2].Key, groups[3].Key });
            // Precondition for Score: exactly five cards, which Best always passes in.
            return new Value(0, ranks);
        }

        /// <summary>Лучшая из пятёрок в наборе (при пяти картах — эта пятёрка).</summary>
        public static Value Best(IReadOnlyList<PlayingCard> cards)
        {
            // Fewer than five cards, for example a hold'em hand before the flop, gives the -1
            // value that Describe reads as "hand not formed yet".
            if (cards.Count < 5) return new Value(-1, Array.Empty<int>());
            var best = new Value(-1, Array.Empty<int>());
            // Five nested loops visit every 5-card combination in index order, each once. Seven
            // cards give 21 subsets, six give 6, and five give only the hand itself.
            for (var a = 0; a < cards.Count - 4; a++)
                for (var b = a + 1; b < cards.Count - 3; b++)
                    for (var c = b + 1; c < cards.Count - 2; c++)
                        for (var d = c + 1; d < cards.Count - 1; d++)
                            for (var e = d + 1; e < cards.Count; e++)
                            {
                                var set = new[] { cards[a], cards[b], cards[c], cards[d], cards[e] };
                                var v = Score(set);
                                // Only a strictly better subset replaces the current best. Subsets
                                // that score equal are interchangeable for every caller.
                                if (v.CompareTo(best) > 0) best = v;
                            }
            return best;
        }
    }

    /// <summary>
    /// One game in progress for one host. It exposes whose turn it is (TurnSeat), whether Escape is
    /// handled inside the game (HandlesEscape), and the key, render and tick entry points.
    /// </summary>
    private sealed class Session : IGameSession, IDisposable, ITurnGame, IGameInlineEscape
    {
        /// <summary>
        /// The host the session speaks, cues, logs and awards through. Every message leaves through
        /// it.
        /// </summary>
        private IGameHost _host;
        /// <summary>
        /// Messages for everyone, queued until Flush joins them into one utterance.
        /// </summary>
        private readonly List<string> _said = new();
        /// <summary>
        /// Per-seat private messages. Only used online; offline, ToSeat sends everything to _said
        /// because there is only one listener.
        /// </summary>
        private readonly List<(int Seat, string Text)> _whisper = new();
        /// <summary>
        /// Seat 0's cards (HandOf(0)). Online this is the first player's hand, not necessarily the
        /// viewer's.
        /// </summary>
        private readonly List<PlayingCard> _mine = new();
        /// <summary>
        /// Seat 1's cards: the computer offline, or the second player online.
        /// </summary>
        private readonly List<PlayingCard> _his = new();
        /// <summary>
        /// Community cards. Always empty in draw poker.
        /// </summary>
        private readonly List<PlayingCard> _table = new();
        /// <summary>
        /// Positions in the exchanging seat's hand marked for replacement. ToggleMark limits them
        /// to three.
        /// </summary>
        private readonly List<int> _marked = new();
        /// <summary>
        /// The command menu for the seat in _toAct. BuildActions rebuilds it, and DoActionAt and
        /// ConfirmRaise clear it before the command runs.
        /// </summary>
        private readonly List<Cmd> _actions = new();

        /// <summary>
        /// Cards are drawn from the front by Take. NewHand replaces the deck every hand.
        /// </summary>
        private List<PlayingCard> _deck = new();
        private GameSetup _setup = new();
        private bool _online, _drawVariant;

        /// <summary>
        /// Placeholder blinds. Start always overwrites them from the stake option.
        /// </summary>
        private int _sb = 5, _bb = 10;
        /// <summary>Жетоны: по одни на каждого; индекс — место.</summary>
        private readonly int[] _stack = new int[2];
        /// <summary>Сколько каждый поставил в текущем круге торговли.</summary>
        private readonly int[] _bet = new int[2];
        /// <summary>Говорил ли ход этого игрока в текущем круге торговли.</summary>
        private readonly bool[] _acted = new bool[2];
        /// <summary>
        /// _pot is every chip bet this hand. _level is the highest total bet in the current round,
        /// the amount each seat must match.
        /// </summary>
        private int _pot, _level;
        /// <summary>
        /// The seat expected to bet. During the exchange ActingSeat uses _exchangeSeat instead.
        /// </summary>
        private int _toAct;
        /// <summary>
        /// Separate cursors for the hand and for the table, so switching focus keeps each position.
        /// </summary>
        private int _handAt, _tableAt;
        /// <summary>
        /// Seat currently exchanging. Always 0 first, then 1.
        /// </summary>
        private int _exchangeSeat;
        /// <summary>
        /// Counted from seat 0's point of view: _wins means seat 0 took the pot, _losses means seat
        /// 1 did. _hands counts deals since the last new game.
        /// </summary>
        private int _wins, _losses, _draws, _hands;
        /// <summary>
        /// _showdown also marks "hand settled". It stays true from Showdown or WinPot until the
        /// next NewHand, which keeps the opponent's cards face up in Render.
        /// </summary>
        private bool _over, _showdown, _exchanging, _exchanged;
        private bool _readByNumber;

        /// <summary>
        /// Holds only "hand" or "table". Browse, CardLine and Render compare against these
        /// literals.
        /// </summary>
        private string _focus = "hand";             // "hand" — свои карты, "table" — общие
        /// <summary>
        /// True while the raise window is open. Handle then sends arrows, Enter and Escape to the
        /// amount instead of navigation.
        /// </summary>
        private bool _editing;
        /// <summary>Эскейп в окне ставки отменяет ставку, а не выходит из игры, — у того, кто её открыл.</summary>
        public bool HandlesEscape => _editing && AskingTurn;
        /// <summary>
        /// Total bet the raise window will make. Always kept between the minimum raise and
        /// everything the seat owns.
        /// </summary>
        private int _raiseTo;                       // на какое число поднимаются ставки
        private double _t;

        public Session(IGameHost host) => _host = host;

        /// <summary>
        /// The seat of whoever is pressing keys. Offline it is always 0. Online it is the host's
        /// seat clamped to 0 or 1, so an out-of-range value is treated as seat 0 or seat 1.
        /// </summary>
        private int AskSeat => _online ? Math.Clamp(_host.Seat, 0, 1) : 0;

        /// <summary>
        /// During the draw exchange the exchanging seat acts. Otherwise the betting seat does.
        /// </summary>
        private int ActingSeat => _exchanging ? _exchangeSeat : _toAct;

        private bool AskingTurn => AskSeat == ActingSeat;

        /// <summary>Ход какого места сейчас у сервера.</summary>
        public int TurnSeat => _over ? -1 : ActingSeat;

        private List<PlayingCard> HandOf(int seat) => seat == 0 ? _mine : _his;
        private List<PlayingCard> OppOf(int seat) => seat == 0 ? _his : _mine;

        /// <summary>У места есть кому нажимать клавиши: по сети — оба места, против
        /// компьютера — только первое.</summary>
        private bool Human(int seat) => _online || seat == 0;

        /// <summary>Имя игрока на этом месте, как за столом показано тем, кто спрашивает.</summary>
        private string Name(int seat) => _online && seat >= 0 && seat < _host.Players.Count
            ? _host.Players[seat] : Who(seat);

        /// <summary>Как называется место без сети: «Вы» или «Компьютер».</summary>
        private string Who(int seat) => _online ? Name(seat) : seat == 0 ? "Вы" : "Компьютер";

        /// <summary>Действие места без имени в начале, чтобы одна формула годилась и про
        /// компьютера, и про игрока за столом.</summary>
        private string Actor(int seat, string you, string other) => _online
            ? Name(seat) + " " + other : seat == 0 ? "Вы " + you : "Компьютер " + other;

        /// <summary>Предлог для числа места: в покере без имени говорят «у вас» и «у компьютера».</summary>
        private string Whose(int seat) => _online ? "у игрока " + Name(seat)
            : seat == 0 ? "у вас" : "у компьютера";

        /// <summary>Счёт раздач: победы, ничьи и поражения.</summary>
        private string ScoreLine(int seat) => _online
            ? $"У вас побед {(seat == 0 ? _wins : _losses)}, ничьих {_draws}, "
              + $"поражений {(seat == 0 ? _losses : _wins)}."
            : $"Счёт: побед {_wins}, ничьих {_draws}, поражений {_losses}.";

        /// <summary>
        /// Status line from the viewer's side: stage, the viewer's own stack, the pot and who is
        /// deciding. It never shows the opponent's cards.
        /// </summary>
        public string Status
        {
            get
            {
                if (_over) return "Игра закончена — открыто окно продолжения";
                var stage = StageName;
                var move = _online ? "решает игрок " + Name(ActingSeat)
                                   : AskingTurn ? "ваш ход" : "ход компьютера";
                return $"{stage}. У вас {_stack[AskSeat]} жетонов, банк {_pot}. Торговля: {move}";
            }
        }

        /// <summary>
        /// Adds the exchange keys only in draw poker and the opponent's name only online.
        /// </summary>
        public string Help => $"Покер, {(_drawVariant ? "дро-покер с обменом" : "техасский холдем")}. "
            + $"Малый блайнд {_sb}, большой {_bb}. "
            + (_online ? "Играете по сети, соперник — " + Name(1 - AskSeat) + ". "
                + "Свою руку слышите только вы. " : "")
            + "Стрелки влево и вправо листают карты, вверх и вниз переключают руку и стол. "
            + "Энтер — пропустить или уравнять. Остальные команды зовутся буквами: П — пропустить, "
            + "У — уравнять, Р — поднять, Б — идти в банк, Ф — пас. Буквы работают в любой раскладке. "
            + "Поднятие открывает окно ставки: стрелки меняют сумму, Энтер поднимает, Эскейп отменяет. "
            + (_drawVariant ? "В обмене Энтер отмечает карту на обмен, пробел обменивает отмеченные. " : "")
            + "Эф5 — повторить команды. Эф1 — эта справка. Эф2 — свои карты и комбинация. "
            + "Эф3 — стол. Эф4 — банк и жетоны. Буква Н — новая игра. Эскейп — выйти в список игр.";

        /// <summary>
        /// Hold'em stages follow the number of community cards: 0 preflop, 3 flop, 4 turn, 5 river.
        /// Draw poker uses the exchange and showdown flags instead.
        /// </summary>
        private string StageName => _drawVariant
            ? _showdown ? "вскрытие" : _exchanging ? "обмен карт" : _hands == 0 ? "раздача" : "торговля"
            : _showdown ? "вскрытие"
            : _table.Count switch { 0 => "торговля до флопа", 3 => "флоп", 4 => "тёрн", _ => "ривер" };

        /// <summary>
        /// Must be called once before any key. It applies the options, announces the table, deals
        /// the first hand through NewHand (which posts the blinds, so blinds and stacks are set
        /// first) and flushes the queued speech.
        /// </summary>
        public void Start()
        {
            _setup = _host.Setup;
            _online = _setup.IsOnline;
            _drawVariant = _setup.Get("variant", 0) == 1;
            (_sb, _bb) = _setup.Get("stake", 0) switch
            {
                1 => (10, 20),
                2 => (20, 40),
                _ => (5, 10),
            };
            // Same stack mapping as the new-game paths: option 0 gives 100, 2 gives 500, and any
            // other value 300.
            var start = _setup.Get("stack", 1) switch { 0 => 100, 2 => 500, _ => 300 };
            _stack[0] = _stack[1] = start;
            // Option value 0 is "enabled", so digit reading is on only for index 0.
            _readByNumber = _setup.Get("read7", 0) == 0;
            _focus = "hand";
            _editing = false;
            _tableAt = _handAt = 0;

            var holdem = _drawVariant
                ? "На руках по пять карт, между кругами торговли можно обменять до трёх."
                : "На руках по две карты, на стол лягут пять общих.";
            if (_online)
                Talk($"Покер по сети. За столом: {string.Join(", ", _host.Players)}. "
                    + $"{VariantName}. "
                    + $"Малый блайнд {_sb}, большой {_bb}, у каждого по {start} жетонов. "
                    + holdem
                    + " Свою руку слышит только её хозяин. Стрелки влево и вправо листают карты, "
                    + "вверх и вниз переключают руку и стол. "
                    + "Энтер — пропустить или уравнять, остальные команды названы буквами "
                    + "и перечисляются Эф5.");
            else
                Talk(_host.PlayerName + ", покер. " + VariantName + ". "
                + $"Малый блайнд {_sb}, большой {_bb}, у каждого по {start} жетонов. "
                + holdem + " "
                + "Стрелки влево и вправо листают карты, вверх и вниз переключают руку и стол. "
                + "Энтер — пропустить или уравнять, остальные команды названы буквами "
                + "и перечисляются Эф5.");
            // Posts an initial status; Prompt inside NewHand refreshes it once the first turn is
            // known.
            _host.Status(Status);
            _host.Log("Новая игра в покер.");
            NewHand();
            Flush();
        }

        private string VariantName => _drawVariant
            ? "Дро-покер с обменом" : "Техасский холдем";

        /// <summary>
        /// Starts one hand: fresh shuffled deck, empty cards and marks, zero pot and bets, deal,
        /// blinds, then seat 0's turn. Game-wide counters and stacks are kept, apart from the
        /// blinds taken from them.
        /// </summary>
        private void NewHand()
        {
            _deck = Cards.Deck(2);
            Cards.Shuffle(_deck);
            _mine.Clear();
            _his.Clear();
            _table.Clear();
            _marked.Clear();
            _pot = _level = 0;
            _showdown = _exchanging = _exchanged = false;
            _acted[0] = _acted[1] = false;
            _bet[0] = _bet[1] = 0;
            // Counts every deal, including the first, so the log and the game-over line report the
            // number of hands played.
            _hands++;

            // Cards alternate between the seats, five each in draw poker and two in hold'em.
            var n = _drawVariant ? 5 : 2;
            for (var i = 0; i < n; i++)
            {
                _mine.Add(Take());
                _his.Add(Take());
            }

            // Pay clamps to the stack, so a seat shorter than the blind posts only what it has.
            Pay(0, _sb);
            Pay(1, _bb);
            // The round level starts at the big blind, so seat 0 owes the difference. With blinds
            // 5/10, calling costs 10 − 5 = 5. _acted stays false for both, so the big blind still
            // gets to act after a call.
            _level = _bb;
            _toAct = 0;

            if (_online)
            {
                Talk($"Раздача. Игрок {Name(0)} ставит малый блайнд {_sb}, "
                    + $"игрок {Name(1)} — большой {_bb}. Банк {_pot}.");
                // Online, each seat privately hears only its own cards. Everyone hears the blinds
                // and pot.
                for (var seat = 0; seat < 2; seat++)
                    ToSeat(seat, "У вас " + Cards.List(HandOf(seat)) + "."
                        + (Total(seat) >= 5 ? " Комбинация: " + Combo(seat).Describe() + "." : "")
                        + " Ход у игрока " + Name(_toAct) + ".");
            }
            else
                Talk("Раздача. Вам: " + Cards.List(_mine) + ". "
                    + (Total(0) >= 5 ? "У вас " + Combo(0).Describe() + ". " : "")
                    + $"Банк {_pot}. Компьютер поставил большой блайнд {_bb}.");
            // Seat 0 is human in both modes, so the first turn is always a prompt and never a bot
            // move.
            Prompt();
        }

        /// <summary>
        /// Removes and returns the top card. A hand draws at most 16 of the 52 cards (10 dealt plus
        /// up to 6 exchanged in draw poker, or 4 plus 5 in hold'em).
        /// </summary>
        private PlayingCard Take()
        {
            var card = _deck[0];
            _deck.RemoveAt(0);
            return card;
        }

        /// <summary>
        /// The finally block sends queued speech even when the handler returns early or throws, so
        /// every key press produces its messages at once.
        /// </summary>
        public void Key(GameKey k)
        {
            try { Handle(k); }
            finally { Flush(); }
        }

        /// <summary>Чтение карт, справки, осмотр стола и банка голосом — места касается
        /// каждого, на чужом ходу они безопасны.</summary>
        private static bool ReadingKey(KeyCode code) => code is KeyCode.F1 or KeyCode.Help
            or KeyCode.F2 or KeyCode.F3 or KeyCode.F4 or KeyCode.F5;

        /// <summary>
        /// Order matters: the online turn gate first, then the raise window, which swallows all
        /// other keys, then navigation and commands by key code, and last the character keys.
        /// </summary>
        private void Handle(GameKey k)
        {
            // Online, anyone may use the reading keys at any time, and Escape outside the raise
            // window. Every other key is refused unless it is the asker's turn.
            if (_online && !ReadingKey(k.Code) && (k.Code != KeyCode.Escape || _editing) && !_over && !AskingTurn)
            {
                var whose = _exchanging ? "Сейчас карты меняет игрок " + Name(ActingSeat)
                                        : "Сейчас ходит игрок " + Name(ActingSeat);
                ToAsk(whose + " — дождитесь своего хода.");
                return;
            }
            // Inside the raise window, keys not listed below do nothing, and the return stops them
            // from reaching the normal handlers.
            if (_editing) // окно ставки: стрелки меняют сумму, Энтер — поднимает, Эскейп — нет
            {
                switch (k.Code)
                {
                    case KeyCode.Left: StepRaise(-1, k.Shift); break;
                    case KeyCode.Right: StepRaise(1, k.Shift); break;
                    // Up lowers the amount by five big blinds and Down raises it, the reverse of
                    // Left and Right, which change it by one. Shift doubles each step.
                    case KeyCode.Up: StepRaise(-5, k.Shift); break;
                    case KeyCode.Down: StepRaise(5, k.Shift); break;
                    case KeyCode.Enter: ConfirmRaise(); break;
                    // DoActionAt cleared the menu before opening the window, so cancelling must
                    // rebuild it; otherwise Enter and the letters would find no commands.
                    case KeyCode.Escape:
                        _editing = false;
                        BuildActions();
                        CueAsk(GameCue.Move);
                        ToAsk("Ставка отменена, торговля продолжается. " + Commands());
                        break;
                    case KeyCode.F1:
                    case KeyCode.Help:
                        ToAsk(Help); break;
                }
                return;
            }
            switch (k.Code)
            {
                // Flushes pending speech before the farewell so the last messages are not lost
                // when the host leaves the game.
                case KeyCode.Escape:
                    Flush();
                    _host.Say("Выходим из покера.", true);
                    _host.Exit();
                    return;
                case KeyCode.Left: Browse(-1, k.Shift); return;
                case KeyCode.Right: Browse(1, k.Shift); return;
                case KeyCode.Up: Focus(-1); return;
                case KeyCode.Down: Focus(1); return;
                case KeyCode.Home: JumpCard(first: true); return;
                case KeyCode.End: JumpCard(first: false); return;
                // Enter means mark or unmark during the exchange, and otherwise the first menu
                // command (check or call).
                case KeyCode.Enter:
                    if (_exchanging) ToggleMark();
                    else if (_over) ToAsk("Игра закончена. Продолжение — в окне продолжения.");
                    else DefaultMove();
                    return;
                case KeyCode.Space:
                    if (_exchanging) DoExchange();
                    return;
                case KeyCode.F2: SayHand(); return;
                case KeyCode.F3: SayTable(); return;
                case KeyCode.F4: SayStacks(); return;
                case KeyCode.F5:
                    ToAsk(WhereAmI() + " " + Commands());
                    return;
                case KeyCode.F1:
                case KeyCode.Help:
                    ToAsk(Help);
                    return;
                // Character keys fall through to the digit and letter handling below. Any other
                // key is ignored.
                case KeyCode.Char:
                    break;
                default:
                    return;
            }
            // Digit keys 1–7 read hand cards at positions 0–6.
            if (k.Ch is >= '1' and <= '7') { PickCard(k.Ch - '1'); return; }
            switch (k.Ch)
            {
                // Both the Latin and the Cyrillic letter start a new game. Online only seat 0 may
                // do it, because it resets both players' stacks.
                case 'n' or 'н':
                    if (_online && AskSeat != 0)
                    {
                        CueAsk(GameCue.Error);
                        ToAsk("Новую игру начинает хозяин стола.");
                        return;
                    }
                    _host.Cue(GameCue.Select);
                    // Same stack mapping as Start. Stacks and counters are reset before NewHand
                    // posts fresh blinds.
                    _stack[0] = _stack[1] = _setup.Get("stack", 1) switch { 0 => 100, 2 => 500, _ => 300 };
                    _hands = _wins = _losses = _draws = 0;
                    _over = false;
                    NewHand();
                    _host.Status(Status);
                    _host.Log("Новая игра.");
                    break;
                default:
                    // Anything else is looked up in the current command menu.
                    DoLetter(k.Ch);
                    break;
            }
        }

        /// <summary>Есть ли среди текущих команд та, что зовётся этой буквой.</summary>
        private bool WasLetter(char ch)
        {
            // Lowercasing first matters because every Keys string in BuildActions holds lowercase
            // letters only.
            var low = char.ToLowerInvariant(ch);
            return _actions.Any(a => a.Keys.Contains(low));
        }

        /// <summary>Выполняет команду, названную буквой. После конца игры и на чужом
        /// ходу буква ничего не делает.</summary>
        private void DoLetter(char ch)
        {
            // Letters do nothing once the game ends and while another seat is to act, so commands
            // cannot run out of turn.
            if (_over)
            {
                CueAsk(GameCue.Error);
                ToAsk("Игра закончена. Продолжение — в окне продолжения.");
                return;
            }
            if (!AskingTurn)
            {
                CueAsk(GameCue.Error);
                ToAsk($"Сейчас ходит игрок {Name(_toAct)}. {StageName}.");
                return;
            }
            // The first menu entry whose Keys string contains the letter wins. Each command lists
            // two letters so either keyboard layout works.
            var low = char.ToLowerInvariant(ch);
            var at = _actions.FindIndex(a => a.Keys.Contains(low));
            if (at < 0) { CueAsk(GameCue.Error); ToAsk("Такой команды сейчас нет. " + Commands()); return; }
            DoActionAt(at);
        }

        /// <summary>
        /// Runs one menu command by position after checking the turn and the range. The menu is
        /// cleared before the command runs, so a repeated press cannot replay a stale command; the
        /// next Prompt builds a fresh one.
        /// </summary>
        private void DoActionAt(int at)
        {
            if (!AskingTurn)
            {
                CueAsk(GameCue.Error);
                ToAsk($"Сейчас ходит игрок {Name(_toAct)}. {StageName}.");
                return;
            }
            if (at < 0 || at >= _actions.Count) { ToAsk("Сейчас нечего делать."); return; }
            var a = _actions[at];
            CueAsk(GameCue.Select);
            ToAsk(a.Label + ".");
            _actions.Clear();
            a.Do();
        }

        /// <summary>Энтер: основное действие — первое в меню.</summary>
        private void DefaultMove()
        {
            if (!AskingTurn)
            {
                CueAsk(GameCue.Error);
                ToAsk($"Сейчас ходит игрок {Name(_toAct)}. {StageName}.");
                return;
            }
            if (_actions.Count == 0) { ToAsk("Сейчас нечего делать."); return; }
            DoActionAt(0);
        }

        /// <summary>Сводка команд хода с их буквами.</summary>
        private string Commands(bool prompt = false)
        {
            if (_over) return "Игра закончена.";
            if (!prompt && !AskingTurn) return "Сейчас ходит игрок " + Name(_toAct) + ".";
            if (_actions.Count == 0) return "Сейчас нечего делать.";
            return "Команды: "
                + string.Join(", ", _actions.Select(a => a.Label + " — " + Letters(a.Keys)))
                + ". Энтер — первая из них.";
        }

        /// <summary>Буквы команды через «или».</summary>
        private static string Letters(string keys) => string.Join(" или ", keys.Select(c => c.ToString()));

        /// <summary>Заполняет меню действиями хода того, у кого он.</summary>
        private void BuildActions()
        {
            var seat = _toAct;
            _actions.Clear();
            var toCall = _level - _bet[seat];
            if (toCall <= 0)
                _actions.Add(new Cmd("Пропустить", "пp", () => Check(seat)));
            else _actions.Add(new Cmd($"Уравнять {Math.Min(toCall, _stack[seat])}", "уc", () => Call(seat)));
            var top = _bet[seat] + _stack[seat];
            // A raise is offered only if the seat can reach a full big-blind raise. Example: level
            // 20, big blind 10, bet 10, stack 25 gives top 35 < 30 + 10... so no raise, but all-in
            // is offered below because 35 exceeds the level of 20.
            if (top >= _level + _bb)
                _actions.Add(new Cmd($"Поднять до {_level + _bb}", "рr", () => OpenRaise()));
            // All-in is offered only when it would put in more than the current level, so it
            // always raises the level when chosen.
            if (_stack[seat] > 0 && top > Math.Max(_level, _bet[seat]))
                _actions.Add(new Cmd($"Идти в банк, все {top}", "бb", () => Bank(seat)));
            _actions.Add(new Cmd("Пас", "фf", () => Fold(seat)));
        }

        /// <summary>
        /// Resets per-turn view state (raise window off, cursor on the first hand card), tells the
        /// acting seat what is owed and which commands exist, and cues that seat online.
        /// </summary>
        private void Prompt()
        {
            var seat = _toAct;
            BuildActions();
            _editing = false;
            _focus = "hand";
            _handAt = 0;
            ToSeat(seat, (_online ? Name(seat) + ", ваш ход. " : "Ваш ход. ")
                + $"Банк {_pot}. "
                + (_bet[seat] < _level ? $"Надо уравнять {_level - _bet[seat]}. "
                    : "Ставок нет, можно пропустить. ")
                + Commands(prompt: true));
            if (_online)
                _host.CueTo(seat, GameCue.YourTurn);
            _host.Status(Status);
        }

        /// <summary>Окно ставки: открыть, чтобы сменить размер поднятия.</summary>
        private void OpenRaise()
        {
            var seat = _toAct;
            var top = _bet[seat] + _stack[seat];
            var wanted = _level + _bb;              // меньше большого блайнда поднимать нельзя
            _raiseTo = Math.Clamp(wanted, 0, top);
            _editing = true;
            CueAsk(GameCue.Move);
            ToAsk($"Ставка. Поднять до {_raiseTo}. "
                + "Стрелки влево и вправо меняют на большой блайнд, вверх и вниз — на пять блайндов. "
                + $"Можно до {top}. Энтер поднимает, Эскейп отменяет.");
        }

        /// <summary>
        /// Moves the amount by mult big blinds, doubled with Shift, and keeps it between the
        /// minimum raise and everything the seat owns. Example: big blind 10, amount 30, top 100,
        /// Shift+Down: 30 + 100 = 130 is clamped to 100.
        /// </summary>
        private void StepRaise(int mult, bool fast)
        {
            var seat = _toAct;
            var top = _bet[seat] + _stack[seat];
            var floor = Math.Min(_level + _bb, top);
            var step = _bb * mult * (fast ? 2 : 1);
            var next = Math.Clamp(_raiseTo + step, floor, top);
            // No movement means a bound was hit. The message names the bound that stopped it.
            if (next == _raiseTo)
            {
                CueAsk(GameCue.Error);
                ToAsk(next >= top ? $"Больше нечем: всё, что есть, — {top}."
                    : $"Меньше большого блайнда поднимать нельзя: хотя бы {floor}.");
                return;
            }
            _raiseTo = next;
            CueAsk(GameCue.Move);
            ToAsk($"Поднять до {_raiseTo}.");
        }

        /// <summary>
        /// Closes the window and empties the menu before Raise, so the next Prompt starts clean
        /// whether the round continues or ends.
        /// </summary>
        private void ConfirmRaise()
        {
            var seat = _toAct;
            _editing = false;
            _actions.Clear();
            Raise(seat, _raiseTo);
        }

        private void Check(int seat)
        {
            // Marks the seat as having spoken. RoundOver needs both flags before a round can end.
            _acted[seat] = true;
            AfterAction(seat, Actor(seat, "пропускаете", "пропускает"));
        }

        private void Call(int seat)
        {
            // Pays the difference or the whole stack, whichever is smaller. Example: level 40, bet
            // 10, stack 20 pays 20 and leaves the seat all-in, 10 short.
            var amount = Math.Min(_level - _bet[seat], _stack[seat]);
            Pay(seat, amount);
            _acted[seat] = true;
            AfterAction(seat, Actor(seat, $"уравниваете {amount}", $"уравнивает {amount}"));
        }

        /// <summary>
        /// Sets the seat's total bet to target, clamped to what it owns; the level only ever rises.
        /// Clearing the opponent's flag reopens the round, so it cannot end until the opponent
        /// answers the raise.
        /// </summary>
        private void Raise(int seat, int target)
        {
            target = Math.Clamp(target, 0, _bet[seat] + _stack[seat]);
            _level = Math.Max(_level, target);
            Pay(seat, target - _bet[seat]);
            _acted[seat] = true;
            _acted[1 - seat] = false;
            AfterAction(seat, Actor(seat, $"поднимаете до {target}", $"поднимает до {target}"));
        }

        /// <summary>
        /// Moves the whole stack into the bet. The menu offers this only when it exceeds the level,
        /// so the level rises and the opponent must act again.
        /// </summary>
        private void Bank(int seat)
        {
            var target = _bet[seat] + _stack[seat];
            _level = Math.Max(_level, target);
            Pay(seat, _stack[seat]);
            _acted[seat] = true;
            _acted[1 - seat] = false;
            AfterAction(seat, Actor(seat, $"идёте в банк: {target}", $"идёт в банк: {target}"));
        }

        /// <summary>
        /// The unmatched part of this round's bets goes back first, then the opponent takes the
        /// rest of the pot. Example: seat 0 raised to 50, seat 1 folds with 10 in, so 40 returns to
        /// seat 0 and the pot goes to seat 0 anyway.
        /// </summary>
        private void Fold(int seat)
        {
            Talk(Actor(seat, "говорите «пас».", "говорит «пас»."));
            ReturnExcess();
            WinPot(1 - seat, "противник спасовал");
        }

        /// <summary>Лишняя ставка у того, кто поставил больше, возвращается.</summary>
        private void ReturnExcess()
        {
            var extra = _bet[0] - _bet[1];
            if (extra == 0) return;
            var seat = extra > 0 ? 0 : 1;
            var back = Math.Abs(extra);
            _bet[seat] -= back;
            _stack[seat] += back;
            _pot -= back;
            Talk(_online
                ? $"Игроку {Name(seat)} возвращается {back}: больше этой ставки уравнять нечем."
                : seat == 0
                    ? $"Вам возвращается {back}: больше этой ставки уравнять нечем."
                    : $"Компьютеру возвращается {back}: больше этой ставки уравнять нечем.");
        }

        /// <summary>
        /// Never takes more than the stack, so stacks never go negative. Every chip moved here is
        /// added to both the seat's round bet and the pot.
        /// </summary>
        private void Pay(int seat, int amount)
        {
            amount = Math.Clamp(amount, 0, _stack[seat]);
            _stack[seat] -= amount;
            _bet[seat] += amount;
            _pot += amount;
        }

        /// <summary>
        /// Speaks the action, then either ends the round (NextStage) or passes the turn to the
        /// other seat. It never gives the same seat two turns in a row.
        /// </summary>
        private void AfterAction(int seat, string text)
        {
            Talk(text + ".");
            if (RoundOver())
            {
                NextStage();
                return;
            }
            _toAct = 1 - seat;
            NextTurn();
        }

        /// <summary>Круг торговли кончается, когда оба сказали своё и ставки сравнялись.
        /// Если у одного кончились жетоны, ставок больше нет — круг кончается сразу.</summary>
        private bool RoundOver()
        {
            if (!_acted[0] || !_acted[1]) return false;
            if (_stack[0] == 0 || _stack[1] == 0) return true;
            return _bet[0] == _bet[1];
        }

        /// <summary>Передаёт ход: человеку — приглашение к ходу, компьютер ходит сразу.</summary>
        private void NextTurn()
        {
            if (Human(_toAct))
                Prompt();
            else
                BotAct();
        }

        /// <summary>Дальше по стадиям: флоп, тёрн, ривер, обмен — или вскрытие.</summary>
        private void NextStage()
        {
            ReturnExcess();
            _bet[0] = _bet[1] = 0;
            _acted[0] = _acted[1] = false;
            _level = 0;

            if (_drawVariant)
            {
                if (!_exchanged && !AllIn()) StartExchange();
                else Showdown();
                return;
            }

            if (_table.Count == 0) { DealTable(3); Talk("Флоп: " + Cards.List(_table) + "."); }
            else if (_table.Count == 3) { DealTable(1); Talk("Тёрн: " + _table[^1] + "."); }
            else if (_table.Count == 4) { DealTable(1); Talk("Ривер: " + _table[^1] + "."); }
            else { Showdown(); return; }

            // With a seat out of chips no more betting is possible, so the remaining board cards
            // are dealt at once and the hand goes straight to showdown.
            if (AllIn())
            {
                while (_table.Count < 5) DealTable(1);
                var who = _stack[0] == 0
                    ? _online ? "Игрок " + Name(0) + " идёт ва-банк" : "Вы идёте ва-банк"
                    : _online ? "Игрок " + Name(1) + " идёт ва-банк"
                    : "Компьютер идёт ва-банк";
                Talk(who + ", ставок больше нет. На столе " + Cards.List(_table) + ".");
                Showdown();
                return;
            }
            // After the first round, seat 1 always acts first.
            _toAct = 1;
            NextTurn();
        }

        /// <summary>
        /// True when either stack is empty; chips committed this hand are in the pot, not the
        /// stack.
        /// </summary>
        private bool AllIn() => _stack[0] == 0 || _stack[1] == 0;

        private void DealTable(int count)
        {
            for (var i = 0; i < count; i++) _table.Add(Take());
        }

        // --- дро-покер: обмен карт ---

        private void StartExchange()
        {
            _exchanging = true;
            _exchanged = false;
            _exchangeSeat = 0;
            AskExchange();
        }

        /// <summary>
        /// The computer seat exchanges immediately. A human seat gets a private prompt with marks
        /// cleared and the cursor on its first card.
        /// </summary>
        private void AskExchange()
        {
            var seat = _exchangeSeat;
            if (!Human(seat)) { BotExchange(seat); return; }
            _handAt = 0;
            _focus = "hand";
            _editing = false;
            _marked.Clear();
            ToSeat(seat, (_online ? Name(seat) + ", обмен карт. " : "Обмен карт. ")
                + "На руках " + Cards.List(HandOf(seat)) + ". "
                + "Влево и вправо листают карты, Энтер отмечает ненужные, пробел обменивает отмеченные. "
                + "Менять можно до трёх карт.");
            if (_online)
                _host.CueTo(seat, GameCue.YourTurn);
            _host.Status(Status);
        }

        /// <summary>
        /// After seat 0, seat 1 exchanges. After seat 1, the second betting round opens with seat 1
        /// acting first.
        /// </summary>
        private void AdvanceExchange()
        {
            if (_exchangeSeat == 0) { _exchangeSeat = 1; AskExchange(); return; }
            _exchanging = false;
            _toAct = 1;
            NextTurn();
        }

        /// <summary>
        /// Replaces chosen cards in place, so hand size and the other positions stay the same.
        /// </summary>
        private void BotExchange(int seat)
        {
            var hand = HandOf(seat);
            var bad = BotDiscards(seat);
            for (var i = 0; i < bad.Count; i++) hand[bad[i]] = Take();
            Talk(bad.Count > 0
                ? $"Компьютер поменял {bad.Count} {Cards.Plural(bad.Count, "карту", "карты", "карт")}."
                : "Компьютер оставил свои карты.");
            AdvanceExchange();
        }

        // --- разбор набора ---

        private List<PlayingCard> Browsed() => _focus == "table"
            ? _table : HandOf(AskSeat);

        private int BrowseAt
        {
            get => _focus == "table" ? _tableAt : _handAt;
        }

        private void SetBrowseAt(int at)
        {
            if (_focus == "table") _tableAt = at; else _handAt = at;
        }

        private string SetName => _focus == "table" ? "Стол" : _exchanging ? "Обмен" : "Рука";

        /// <summary>
        /// Up always selects the hand and Down always the table. The direction picks the set
        /// directly; it does not toggle.
        /// </summary>
        private void Focus(int delta)
        {
            if (_over) { CueAsk(GameCue.Error); ToAsk("Игра закончена. Продолжение — в окне продолжения."); return; }
            _focus = delta < 0 ? "hand" : "table";
            CueAsk(GameCue.Move);
            ToAsk(WhereAmI());
        }

        /// <summary>
        /// Moves the cursor of the focused set. Without Shift, an edge stops and repeats the
        /// current card. With Shift, the position wraps: five cards at 4 plus 1 goes to (5 % 5 + 5)
        /// % 5 = 0, and at 0 minus 1 goes to 4.
        /// </summary>
        private void Browse(int delta, bool throughEdge)
        {
            if (_over) { CueAsk(GameCue.Error); ToAsk("Игра закончена. Продолжение — в окне продолжения."); return; }
            var set = Browsed();
            if (set.Count == 0)
            {
                CueAsk(GameCue.Error);
                ToAsk(SetName + " пуст. "
                    + (_drawVariant && _focus == "table" ? "В дро-покере общих карт нет, играют свои пять." : "Карт здесь пока нет."));
                return;
            }
            var at = BrowseAt + delta;
            if (at < 0 || at >= set.Count)
            {
                if (!throughEdge)
                {
                    CueAsk(GameCue.Error);
                    ToAsk((delta < 0 ? "Это первая карта. " : "Это последняя карта. ") + CardLine(BrowseAt));
                    return;
                }
                at = (at % set.Count + set.Count) % set.Count;
            }
            SetBrowseAt(at);
            CueAsk(GameCue.Move);
            ToAsk(CardLine(at));
        }

        /// <summary>
        /// Home and End go to the first and last card of the focused set, with an error if it is
        /// empty.
        /// </summary>
        private void JumpCard(bool first)
        {
            var set = Browsed();
            if (set.Count == 0) { CueAsk(GameCue.Error); ToAsk(SetName + " пуст."); return; }
            SetBrowseAt(first ? 0 : set.Count - 1);
            CueAsk(GameCue.Move);
            ToAsk(CardLine(BrowseAt));
        }

        /// <summary>
        /// Always switches focus to the hand. Digits beyond the hand size report the card count,
        /// for example 3 to 7 in hold'em with two cards.
        /// </summary>
        private void PickCard(int index)
        {
            if (!_readByNumber)
            {
                CueAsk(GameCue.Error);
                ToAsk("Чтение карт клавишами 1–7 выключено в настройках партии.");
                return;
            }
            _focus = "hand";
            var hand = HandOf(AskSeat);
            if (hand.Count == 0) { CueAsk(GameCue.Error); ToAsk("Карт на руках нет."); return; }
            if (index >= hand.Count)
            {
                CueAsk(GameCue.Error);
                ToAsk($"На руках {hand.Count} {Cards.Plural(hand.Count, "карта", "карты", "карт")}.");
                return;
            }
            _handAt = index;
            CueAsk(GameCue.Move);
            ToAsk(CardLine(index));
        }

        /// <summary>
        /// Returns an empty string for a position outside the set. Mark status is added only during
        /// the exchange and only for the seat whose turn it is.
        /// </summary>
        private string CardLine(int at)
        {
            var set = Browsed();
            if (at < 0 || at >= set.Count) return "";
            var mark = !_exchanging || !AskingTurn ? "" : _marked.Contains(at) ? " Отмечена на обмен." : " Не отмечена.";
            return $"{SetName}, карта {at + 1} из {set.Count}: {set[at]}." + mark;
        }

        /// <summary>
        /// The combination is added only while the hand is focused. A table-only view gets the -1
        /// value, which is not spoken.
        /// </summary>
        private string WhereAmI()
        {
            if (_over) return "Игра закончена. Продолжение — в окне продолжения.";
            var set = Browsed();
            if (set.Count == 0) return SetName + " пуст.";
            var combo = _focus == "hand" ? Combo(AskSeat) : new Hand.Value(-1, Array.Empty<int>());
            return CardLine(BrowseAt) + (combo.Cat >= 0 ? " Комбинация: " + combo.Describe() + "." : "");
        }

        /// <summary>Отмечает карту на обмен или снимает отметку.</summary>
        private void ToggleMark()
        {
            var seat = _exchangeSeat;
            var hand = HandOf(seat);
            _focus = "hand";
            if (_marked.Contains(_handAt))
            {
                _marked.Remove(_handAt);
                CueAsk(GameCue.Move);
                ToAsk(hand[_handAt] + " — отметка снята. Отмечено " + _marked.Count + ".");
                return;
            }
            if (_marked.Count >= 3)
            {
                CueAsk(GameCue.Error);
                ToAsk("Менять можно не больше трёх карт.");
                return;
            }
            _marked.Add(_handAt);
            CueAsk(GameCue.Select);
            ToAsk(hand[_handAt] + " — на обмен. Отмечено " + _marked.Count + ".");
        }

        /// <summary>Заменяет отмеченные карты на новые из той же раздачи.</summary>
        private void DoExchange()
        {
            var seat = _exchangeSeat;
            var hand = HandOf(seat);
            _exchanged = true;
            var n = _marked.Count;
            foreach (var i in _marked) hand[i] = Take();
            _marked.Clear();
            Talk(n == 0 ? _online ? Name(seat) + " оставляет все карты." : "Вы оставляете все карты."
                : _online ? $"{Name(seat)} меняет {n} {Cards.Plural(n, "карту", "карты", "карт")}."
                : $"Вы меняете {n} {Cards.Plural(n, "карту", "карты", "карт")}.");
            ToSeat(seat, $"Теперь у вас {Cards.List(hand)} — {Combo(seat).Describe()}.");
            AdvanceExchange();
        }

        /// <summary>Карты, которые менять выгодно: всё сверх пары, плюс четвёртая масть
        /// (флеш) или разрыв (стрит), если их можно добрать двумя-тремя.</summary>
        private List<int> BotDiscards(int seat)
        {
            var hand = HandOf(seat);
            var byRank = hand.Select((c, i) => (c, i)).GroupBy(x => x.c.Rank)
                             .OrderByDescending(g => g.Count()).ToList();
            var keep = new HashSet<int>();
            // Only an exact four of one suit counts. A complete five-card flush is not matched
            // here, so it falls to the pair check.
            var flush = hand.GroupBy(c => c.Suit).FirstOrDefault(g => g.Count() == 4);
            if (flush is not null)
                foreach (var c in flush) keep.Add(hand.IndexOf(c));
            else
                foreach (var g in byRank.Where(g => g.Count() >= 2))
                    foreach (var x in g) keep.Add(x.i);
            // No pair and no flush draw: for example A Q 9 6 3 keeps A and Q and discards the
            // other three.
            if (keep.Count == 0)
                foreach (var x in hand.Select((c, i) => (c, i)).OrderByDescending(x => x.c.Rank).Take(2))
                    keep.Add(x.i);

            var discards = new List<int>();
            for (var i = 0; i < hand.Count && discards.Count < 3; i++)
                if (!keep.Contains(i)) discards.Add(i);
            return discards;
        }

        // --- вскрытие ---

        private void Showdown()
        {
            _showdown = true;
            _over = false;
            var mine = Combo(0);
            var his = Combo(1);
            var order = mine.CompareTo(his);
            if (_online)
            {
                var on = _table.Count > 0 ? " и на столе " + Cards.List(_table) : "";
                Talk($"Вскрытие. У игрока {Name(0)} {Cards.List(_mine)}{on} — {mine.Describe()}. "
                    + $"У игрока {Name(1)} {Cards.List(_his)}{on} — {his.Describe()}.");
            }
            else
                Talk($"Вскрытие. У вас {Cards.List(_mine)} — {mine.Describe()}. "
                    + $"У компьютера {Cards.List(_his)}"
                    + (_table.Count > 0 ? " и на столе " + Cards.List(_table) : "")
                    + " — " + his.Describe() + ".");
            if (order > 0) WinPot(0, _online ? "комбинация старше" : "ваша комбинация старше");
            else if (order < 0) WinPot(1, _online ? "комбинация старше" : "комбинация компьютера старше");
            else
            {
                // An odd pot goes one chip more to seat 1. Example: pot 25 gives 12 to seat 0 and
                // 13 to seat 1.
                var half = _pot / 2;
                _stack[0] += half;
                _stack[1] += _pot - half;
                _pot = 0;
                _draws++;
                if (_online) { _host.CueTo(0, GameCue.Draw); _host.CueTo(1, GameCue.Draw); }
                else _host.Cue(GameCue.Draw);
                Talk("Ничья: комбинации равны, банк делится пополам.");
                AfterHand();
            }
        }

        /// <summary>
        /// Gives the whole pot to the seat, counts the result from seat 0's side, announces it with
        /// cues and both stacks, then hands control to AfterHand.
        /// </summary>
        private void WinPot(int seat, string why)
        {
            var pot = _pot;
            _stack[seat] += _pot;
            _pot = 0;
            if (seat == 0) _wins++; else _losses++;
            if (_online)
            {
                _host.CueTo(seat, GameCue.Victory);
                _host.CueTo(1 - seat, GameCue.Defeat);
                Talk($"Банк {pot} забирает {Name(seat)}: {why}. "
                    + $"У игрока {Name(0)} {_stack[0]} жетонов, у игрока {Name(1)} {_stack[1]}.");
            }
            else if (seat == 0)
            {
                _host.Cue(GameCue.Win);
                Talk($"Банк {pot} ваш: {why}. У вас {_stack[0]} жетонов, у компьютера {_stack[1]}.");
            }
            else
            {
                _host.Cue(GameCue.Lose);
                Talk($"Банк {pot} забирает компьютер: {why}. "
                    + $"У вас {_stack[0]} жетонов, у компьютера {_stack[1]}.");
            }
            AfterHand();
        }

        /// <summary>
        /// Logs the hand. If both seats still have chips, the queued result is flushed so it is
        /// spoken before the next deal. Otherwise the game ends: winner announced, points awarded
        /// and the continue dialog opened.
        /// </summary>
        private void AfterHand()
        {
            _showdown = true;
            _host.Status(Status);
            _host.Log(_online
                ? $"Раздача {_hands}: у игрока {Name(0)} {_stack[0]}, у игрока {Name(1)} {_stack[1]}"
                : $"Раздача {_hands}: у вас {_stack[0]}, у компьютера {_stack[1]}");
            if (_stack[0] > 0 && _stack[1] > 0) { Flush(); NewHand(); return; }

            _over = true;
            // AfterHand is reached only when one stack is empty, so an empty seat 1 means seat 0
            // won.
            var winner = _stack[1] <= 0 ? 0 : 1;
            var loser = 1 - winner;
            if (_online)
            {
                var done = $"У игрока {Name(loser)} кончились жетоны — игра окончена. "
                    + $"Победу забирает игрок {Name(winner)}. Раздач сыграно: {_hands}.";
                _host.CueTo(winner, GameCue.Victory);
                _host.CueTo(loser, GameCue.Defeat);
                Talk(done);
                ToSeat(winner, ScoreLine(winner) + " Открылось окно продолжения: Энтер — начать "
                    + "заново, Эскейп — выйти в список игр.");
                ToSeat(loser, ScoreLine(loser) + " Открылось окно продолжения: Энтер — начать "
                    + "заново, Эскейп — выйти в список игр.");
                _host.Log(done);
                _host.AwardTo(winner, GameId, 5, 10, "победу", wins: 1);
                _host.AwardTo(loser, GameId, 0, 1, "поражение", losses: 1);
            }
            else
            {
                var youWon = _stack[1] <= 0;
                var done = youWon ? "У компьютера кончились жетоны. Вы обыграли его!"
                    : "У вас кончились жетоны. Игра окончена.";
                _host.Cue(youWon ? GameCue.Win : GameCue.Lose);
                Talk(done + $" Раздач сыграно: {_hands}. "
                    + ScoreLine(0) + " Открылось окно продолжения: Энтер — начать заново, "
                    + "Эскейп — выйти в список игр.");
                _host.Log(done);
                _host.AwardPoints(GameId, youWon ? 5 : 0, youWon ? 10 : 1,
                    youWon ? "победу" : "поражение", wins: youWon ? 1 : 0, losses: youWon ? 0 : 1);
            }
            Flush();
            // The callback runs after the dialog. Choosing again resets stacks and counters
            // exactly like the new-game key and deals; otherwise the game exits.
            _host.AskContinue("Сыграть ещё?", again =>
            {
                if (again)
                {
                    _host.Cue(GameCue.Select);
                    _stack[0] = _stack[1] = _setup.Get("stack", 1) switch { 0 => 100, 2 => 500, _ => 300 };
                    _hands = _wins = _losses = _draws = 0;
                    _over = false;
                    NewHand();
                    _host.Status(Status);
                    Flush();
                }
                else
                {
                    _host.Say("Выходим из покера.", true);
                    _host.Exit();
                }
            });
        }

        // --- компьютерный соперник ---

        private void BotAct()
        {
            var seat = _toAct;
            var toCall = _level - _bet[seat];
            var strength = Strength(seat);
            var pot = (double)toCall / Math.Max(1, _pot + toCall);
            if (toCall <= 0)
            {
                if (strength > 0.6 && _stack[seat] > _bb) BotRaise(seat, strength);
                else Check(seat);
                return;
            }
            if (strength > 0.82 && _stack[seat] > _bb + toCall)
                BotRaise(seat, strength);
            else if (strength > pot + 0.12 || _stack[seat] == 0)
                Call(seat);
            else
                Fold(seat);
        }

        /// <summary>
        /// Raises by one big blind over the level, or two above strength 0.9, never beyond the
        /// seat's total.
        /// </summary>
        private void BotRaise(int seat, double strength)
        {
            var top = _bet[seat] + _stack[seat];
            var jump = strength > 0.9 ? 2 : 1;
            Raise(seat, Math.Min(top, _level + _bb * jump));
        }

        /// <summary>Оцениваемая сила руки, 0–1, по тому, что уже открыто.</summary>
        private double Strength(int seat)
        {
            var mine = HandOf(seat);
            var all = new List<PlayingCard>(mine);
            all.AddRange(_table);
            if (all.Count >= 5)
            {
                var best = Hand.Best(all);
                var tie = best.Tie.Length > 0 ? best.Tie[0] / 100.0 : 0;
                return Math.Clamp(best.Cat / 9.0 + tie * 0.05, 0, 1);
            }
            var ranks = mine.OrderByDescending(c => c.Rank).ToArray();
            var high = ranks[0].Rank;
            var low = ranks[^1].Rank;
            // Pre-flop score. For A-K: (12/12) × 0.45 + (11/12) × 0.15 ≈ 0.59, plus 0.05 for
            // adjacent ranks ≈ 0.64. A pair of eights gets 0.225 + 0.075 + 0.25 + 0.1 = 0.65 from
            // the pair bonus below.
            var score = (high - 2) / 12.0 * 0.45 + (low - 2) / 12.0 * 0.15;
            var pair = mine.GroupBy(c => c.Rank).FirstOrDefault(g => g.Count() >= 2);
            if (pair is not null) score += 0.25 + (pair.Key - 2) / 12.0 * 0.2;
            if (mine.GroupBy(c => c.Suit).Any(g => g.Count() >= 2)) score += 0.05;
            if (high - low == 1) score += 0.05;
            return Math.Clamp(score, 0, 1);
        }

        /// <summary>
        /// The seat's hand plus the community cards, scored by trying every five-card subset.
        /// </summary>
        private Hand.Value Combo(int seat)
        {
            var all = new List<PlayingCard>(HandOf(seat));
            all.AddRange(_table);
            return Hand.Best(all);
        }

        private int Total(int seat) => HandOf(seat).Count + _table.Count;

        // --- сказать про себя, исход и табло ---

        private void SayHand()
        {
            var seat = AskSeat;
            var hand = HandOf(seat);
            if (hand.Count == 0) { ToAsk("Карт на руках нет."); return; }
            var combo = Combo(seat);
            ToAsk("У вас " + Cards.List(hand) + "."
                + (combo.Cat >= 0 ? " Комбинация: " + combo.Describe() + "." : " Комбинация ещё не сложилась.")
                + (_exchangeSeat == seat && _marked.Count > 0 ? " Отмечено на обмен " + _marked.Count + "." : "")
                + (_readByNumber ? " Каждую карту можно назвать клавишей по её номеру." : ""));
        }

        private void SayTable()
        {
            if (_table.Count == 0)
                ToAsk(_drawVariant ? "В дро-покере общих карт нет, играют только свои пять."
                    : "Общие карты ещё не открыты. Играют только карты на руках.");
            else ToAsk("На столе " + Cards.List(_table) + ".");
        }

        /// <summary>Банк и жетоны обоих, ставки на этот круг: про это за столом и спрашивают.</summary>
        private void SayStacks()
        {
            var seat = AskSeat;
            var theirs = 1 - seat;
            ToAsk($"Банк {_pot}. У вас {_stack[seat]} жетонов, {Whose(theirs)} {_stack[theirs]}. "
                + $"В этом круге вы поставили {_bet[seat]}, {Whose(theirs)} {_bet[theirs]}. "
                + $"Раздач сыграно {_hands}. " + ScoreLine(seat));
        }

        // --- озвучка и отрисовка ---

        private void Talk(string text) => _said.Add(text);

        /// <summary>
        /// Online, the text is queued privately for that seat. Offline it goes to the shared queue
        /// because only one person listens.
        /// </summary>
        private void ToSeat(int seat, string text)
        {
            if (_online) _whisper.Add((seat, text)); else _said.Add(text);
        }

        /// <summary>
        /// The reply to whoever pressed the key: their seat online, seat 0 offline.
        /// </summary>
        private void ToAsk(string text) => ToSeat(_online ? AskSeat : 0, text);

        /// <summary>Сигнал конкретному месту: по сети — только ему, без сети — общий сигнал.</summary>
        private void CueSeat(int seat, GameCue cue)
        {
            if (_online) _host.CueTo(seat, cue); else _host.Cue(cue);
        }

        private void CueAsk(GameCue cue) => CueSeat(_online ? AskSeat : 0, cue);

        /// <summary>
        /// Sends all shared messages as one utterance, then each private message in the order it
        /// was queued, and empties both queues.
        /// </summary>
        private void Flush()
        {
            if (_said.Count > 0)
            {
                _host.Say(string.Join(" ", _said), true);
                _said.Clear();
            }
            foreach (var (seat, text) in _whisper) _host.SayTo(seat, text, true);
            _whisper.Clear();
        }

        public void Tick(double dt) => _t += dt;

        /// <summary>Табло: вторую руку и банк не видно, карты сложены рубашками.</summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF0B1220);
            var seat = AskSeat;
            var mine = HandOf(seat);
            var theirs = OppOf(seat);
            var theirName = _online ? Name(1 - seat) : "компьютер";
            // True only while this viewer is the one exchanging. It is separate from _editing,
            // which means the raise window.
            var editing = _exchanging && _exchangeSeat == seat;
            const double w = 62, h = 92;

            s.Text(s.Width / 2, 24, "Покер — " + (_drawVariant ? "дро-покер" : "техасский холдем"), 0xFFE6ECFF, 20, true, true);
            s.Text(s.Width / 2, 50, $"Банк {_pot} · жетоны: ваши {_stack[seat]}, {theirName} {_stack[1 - seat]}", 0xFF8FA0C4, 15, true, false);

            s.Text(s.Width / 2, 82, _online ? Name(1 - seat) : "Компьютер", 0xFFB8C6E6, 14, true, false);
            var midY = 100.0;
            var x0 = s.Width / 2 - theirs.Count * (w + 6) / 2;
            for (var i = 0; i < theirs.Count; i++)
                DrawCard(s, x0 + i * (w + 6), midY, w, h, theirs[i], faceDown: !_showdown);

            var cy = s.Height / 2;
            var tx0 = s.Width / 2 - _table.Count * (w + 6) / 2;
            for (var i = 0; i < _table.Count; i++)
            {
                var x = tx0 + i * (w + 6);
                var y = cy - h / 2;
                DrawCard(s, x, y, w, h, _table[i]);
                if (_focus == "table" && i == _tableAt)
                    s.Rect(x - 3, y - 3, w + 6, h + 6, 0x0, 0xFFFFD166, 3);
            }

            var bottomY = s.Height - h - 48;
            s.Text(s.Width / 2, s.Height - h - 70, "Ваши карты", 0xFFB8C6E6, 14, true, false);
            var ax0 = s.Width / 2 - mine.Count * (w + 6) / 2;
            for (var i = 0; i < mine.Count; i++)
            {
                var x = ax0 + i * (w + 6);
                var marked = editing && _marked.Contains(i);
                DrawCard(s, x, bottomY, w, h, mine[i]);
                if (_focus == "hand" && i == _handAt)
                    s.Rect(x - 3, bottomY - 3, w + 6, h + 6, 0x0, 0xFFFFD166, 3);
                if (marked)   // отмечена на обмен
                    s.Rect(x + 2, bottomY + 2, w - 4, h - 4, 0x22FF6B6B, 0xFFFF6B6B, 2);
            }
            var combo = Combo(seat);
            if (combo.Cat >= 0)
                s.Text(s.Width / 2, s.Height - 40, combo.Describe(), 0xFFDCE6FF, 16, true, false);
            // The legend follows a fixed priority: game over, raise window, exchange, the command
            // menu (first letter of each), then whose turn it is.
            var legend = _over ? "Игра закончена"
                : _editing ? $"Ставка: поднять до {_raiseTo} — стрелки меняют, "
                    + "Энтер поднимает, Эскейп отменяет"
                : editing ? "Обмен: влево-вправо — карта, Энтер — отметить, пробел — обменять"
                : AskingTurn && _actions.Count > 0
                    ? string.Join("   ", _actions.Select(a => $"{a.Label} — {a.Keys[0]}"))
                : AskingTurn ? "Ваш ход"
                : _online ? "Ходит " + Name(ActingSeat)
                : "Ход компьютера";
            s.Text(s.Width / 2, s.Height - 18, legend, 0xFF9BB4E8, 14, true, false);
        }

        /// <summary>
        /// A face-down card shows only its back with a question mark. A face-up card shows the
        /// short rank and the suit sign in red or light colour by suit.
        /// </summary>
        private static void DrawCard(IVisualSurface s, double x, double y, double w, double h,
                                     PlayingCard c, bool faceDown = false)
        {
            if (faceDown)
            {
                s.Rect(x, y, w, h, 0xFF1E3350, 0xFF3E5C82, 1);
                s.Text(x + w / 2, y + h / 2 - 10, "?", 0xFF7F9CC0, 22, true, false);
                return;
            }
            var col = Cards.IsRed(c.Suit) ? 0xFFD05A4A : 0xFFE8EEF6;
            s.Rect(x, y, w, h, 0xFF16233A, 0xFF33456B, 1);
            s.Text(x + w / 2, y + 8, Cards.Short(c.Rank), col, 18, true, true);
            s.Text(x + w / 2, y + 34, Cards.Sign(c.Suit), col, 22, true, false);
        }

        /// <summary>
        /// The session holds nothing that needs releasing.
        /// </summary>
        public void Dispose() { }

        /// <summary>Действие на своём ходу: подпись для табло и буквенная команда.</summary>
        private readonly record struct Cmd(string Label, string Keys, Action Do);
    }
}
