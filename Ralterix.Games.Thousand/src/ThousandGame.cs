/*
 * Runs a two-player game of Тысяча. The outer class supplies static metadata, options and key
 * actions, and creates one Session per game; the Session runs the whole match. Each deal passes
 * through an auction (Bid and Pass, with the offline computer answering through BotBid), then
 * tricks (PlayCard adds cards to the trick and EndTrick scores it and gives the lead to the
 * winner), then EndHand, which settles the contract and either ends the match or asks for another
 * deal. Text passed to Talk is buffered and spoken by Flush at the end of Key and Tick, while Tell
 * speaks at once. The offline opponent acts only from Tick, after a countdown armed by BotAuction
 * or BotPlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Thousand;

/// <summary>
/// «Тысяча» — карточная игра на двоих: колода из двадцати четырёх карт
/// (9, В, Д, К, 10, Т), по двенадцать карт каждому. Торгуются о «заказе» —
/// обязательстве взять определённое число очков. Стоимость карт во взятках:
/// туз 11, десятка 10, король 4, дама 3, валет 2, девятка 0 — всего 120.
/// Побеждает тот, кто первым наберёт заданную сумму; игра без бочки.
///
/// Ход игры. 1) Торг: каждый называет, сколько очков он берётся взять, ставка
/// растёт по пять. Спасовавший становится защитником, последний назвавший —
/// заказывающим. 2) Игра: козырей нет — взятку берёт старшая карта той масти,
/// с которой пошли; заказывающий ходит первым, остальным обязательно ходить
/// в масть. 3) Браки: заказывающий перед своим ходом может объявить «браком»
/// пару король + дама одной масти — это приносит сверх взяток 100 очков за
/// червы, 80 за бубны, 60 за трефы, 40 за пики; считается только если взятку
/// берёт заказывающий. 4) Счёт: взял заказ — получает взятки (вместе с
/// браком), не взял — очки заказа идут защитнику, а заказывающий получает 0.
/// </summary>
public sealed class ThousandGame : IGameModule
{
    /// <summary>
    /// Returns the same constant that GameOver passes to the award calls, so the module id and the
    /// award key cannot drift apart.
    /// </summary>
    public string Id => GameId;
    private const string GameId = "thousand";

    /// <summary>
    /// Static description shown to players; MinPlayers and MaxPlayers are both 2, matching the
    /// two-seat arrays the Session is built on.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = "thousand", Title = "Тысяча", Author = "Игротека",
        Summary = "Карточная игра до тысячи очков: торг за заказ, взятки без козыря и браки.",
        MinPlayers = 2, MaxPlayers = 2, Genres = ["карточные", "взятки", "классика"],
        HasBot = true, HotSeatAllowed = false, Online = true,
        Rules = "Играют двое колодой из двадцати четырёх карт: девятки, валеты, дамы, короли, десятки и тузы. " +
                "Каждому сдаётся по двенадцать карт. Козырей нет — взятку берёт старшая карта той масти, с которой пошли. " +
                "Стоимость карт: туз одиннадцать очков, десятка десять, король четыре, дама три, валет два, девятка ноль. Во взятках всего сто двадцать очков. " +
                "Сначала торг: каждый называет, сколько очков он возьмёт, ставка растёт по пять. Кто назвал больше, тот заказывает — ему и первому ходить. " +
                "Ещё заказ можно поднять браком: король с дамой одной масти, объявленные на своём ходу, приносят сверх взяток сто очков за черви, восемьдесят за бубны, шестьдесят за трефы и сорок за пики. " +
                "Брак считается только у заказывавшего и только если он возьмёт ту взятку. " +
                "Взятки складываются с браком; набрал заказанное — очки твои, не набрал — очки заказа забирает соперник. " +
                "Партия идёт до тысячи очков, и побеждает тот, кто первым её наберёт. Играем без бочки: подошёл к тысяче — выиграл.",
        RulesForSighted = """
            ## Тысяча

            Карточная игра на двоих, цель — первым набрать 1000 очков.

            ### Колода и сдача

            24 карты: 9, В, Д, К, 10, Т всех четырёх мастей. По 12 карт каждому.

            ### Стоимость карт

            Т — 11, 10 — 10, К — 4, Д — 3, В — 2, 9 — 0. Всего во взятках 120 очков.

            ### Ход игры

            1. Торг: играющие по очереди называют сумму от 100 очков с шагом 5. Отказавшийся от дальнейшего торга становится защитником, последний назвавший — заказывающим.
            2. Заказывающий ходит первым. Ходить надо в масть; нет масти — любой картой.
            3. Взятку берёт старшая карта масти хода. Козырей нет.
            4. Брак (К и Д одной масти) объявляется заказывающим на своём ходу и приносит сверх взяток: черви 100, бубны 80, трефы 60, пики 40 — но только если эту взятку он и возьмёт.

            ### Счёт

            Набрал заказанное — плюс себе взятки с браком; не набрал — очки заказа получает защитник, заказывающий не получает ничего. Играем без бочки.
            """,
        Version = "0.1",
    };

    /// <summary>
    /// Session.Start and DealHand read the chosen value index through Setup.Get with default 0:
    /// index 1 of "start" puts the person in seat 1, and index 1 of "target" sets the goal to 500.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } = new GameOption[]
    {
        new() { Key = "start", Title = "Кто начинает торг", Values = new[]{ "вы", "компьютер" }, Default = 0,
                Note = "Первым торгуется тот, кто не сдаёт; дальше очередь переходит по кругу." },
        new() { Key = "target", Title = "Партия идёт до", Values = new[]{ "тысячи очков", "пятисот очков" }, Default = 0,
                Note = "Кто первым наберёт эту сумму — выиграл партию." },
    };

    /// <summary>
    /// Advertised bindings only; Key also treats Space like Enter and answers F1 or Help with the
    /// Help text.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } = new GameAction[]
    {
        GameAction.Special("play", "Назвать сумму или пойти картой", KeyCode.Enter,
            "В торге называет выбранную сумму, в игре кладёт карту под курсором."),
        GameAction.Letter("pass", "Пас в торге", 'p', "Отказывается от дальнейшего торга."),
        GameAction.Letter("marriage", "Объявить брак", 'b',
            "Король с дамой под курсором: объявить брак масти, тогда взятка принесёт сверх очков."),
        GameAction.Special("hand", "Прочитать руку", KeyCode.F3),
        GameAction.Special("table", "Прочитать стол и взятки", KeyCode.F2),
        GameAction.Special("score", "Прочитать счёт", KeyCode.F4),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
        GameAction.Special("last", "Последние ходы", KeyCode.F7),
    };

    /// <summary>
    /// Every call builds an independent Session bound to the given host; sessions share only the
    /// static helpers.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>Стоимость карты во <see cref="ThousandGame"/>: туз 11, десятка 10, король 4, дама 3, валет 2, девятка 0.</summary>
    internal static int Value(PlayingCard c) => c.Rank switch
    {
        Cards.Ace => 11,
        Cards.Ten => 10,
        Cards.King => 4,
        Cards.Queen => 3,
        Cards.Jack => 2,
        _ => 0,
    };

    /// <summary>Добавка к взятке за объявленный брак: за червы 100, бубны 80, трефы 60, пики 40.</summary>
    internal static int MarriageValue(int suit) => suit switch { Cards.Hearts => 100, Cards.Diamonds => 80, Cards.Clubs => 60, _ => 40 };

    /// <summary>Уровни компьютера — те же числа, что <see cref="GameSetup.BotLevel"/>.</summary>
    private static class Levels
    {
        /// <summary>
        /// Compared against _level: One makes the bot's bids and plays random, and Three or more
        /// keeps the bot's estimate from falling below the current bid.
        /// </summary>
        public const int One = 1, Two = 2, Three = 3;
    }

    /// <summary>Сессия одной партии: торг за заказ (фаза 0), взятки без козыря в масть (фаза 1), браки, подсказки через F5 и счёт без бочки до выбранной суммы. Без сети за соперника играет компьютер.</summary>
    private sealed class Session : IGameSession, ITurnGame
    {
        /// <summary>
        /// Every piece of speech, sound cue, status line, award and exit goes through this host.
        /// </summary>
        private IGameHost _host;
        /// <summary>
        /// PhaseOver covers both the time before the first deal and the pause between deals; _over
        /// separately marks a finished match.
        /// </summary>
        private const int PhaseAuction = 0, PhasePlay = 1, PhaseOver = 2;
        /// <summary>
        /// Upper limit for any bid; a bid that reaches it ends the auction at once.
        /// </summary>
        private const int MaxBid = 300;
        /// <summary>
        /// Indexed by seat 0 or 1 and sorted at deal time; positions in _sel and _legal are indices
        /// into these lists.
        /// </summary>
        private readonly List<PlayingCard>[] _hand;
        /// <summary>
        /// Cards in play order; entry 0 fixes the led suit, and the list never holds more than two
        /// cards because the second card triggers EndTrick.
        /// </summary>
        private readonly List<(int Seat, PlayingCard Card)> _trick;
        private readonly List<PlayingCard> _played; // карты, сыгранные за раздачу, — чтобы знать, вышел ли туз масти
        /// <summary>
        /// Buffer filled by Talk and spoken as one utterance by Flush.
        /// </summary>
        private readonly List<string> _said;
        /// <summary>
        /// Keeps the last ten plays for F7; older entries are dropped from the front.
        /// </summary>
        private readonly List<string> _last;
        /// <summary>
        /// _scores are match totals; _taken are this deal's trick points plus any marriage bonus,
        /// and they are cleared at each deal.
        /// </summary>
        private readonly int[] _scores, _taken;
        private readonly bool[][] _marriageUsed; // брак уже объявлен — повторно нельзя
        /// <summary>
        /// _bid is the highest amount called, 0 before any bid, with _bidder being its seat or -1;
        /// _draft is the amount the person is preparing; _contract is frozen from _bid when play
        /// starts; _declarer stays -1 through the auction.
        /// </summary>
        private int _phase, _deal, _dealer, _turn, _human, _bid, _bidder, _draft, _contract, _declarer;
        /// <summary>
        /// A declared marriage waits in _pendingSeat and _pendingSuit until the next trick ends; -1
        /// means none is pending.
        /// </summary>
        private int _pendingSeat = -1, _pendingSuit = -1, _target = 1000, _trickNo;
        private readonly int[] _sel = new int[2], _hints = new int[2]; // у каждого места свой курсор по руке и свои подсказки
        /// <summary>
        /// While _botThinking is set, Choose refuses input so the person cannot act during the
        /// opponent's countdown.
        /// </summary>
        private bool _online, _over, _botThinking;
        /// <summary>
        /// _botAt is the remaining countdown, decreased by Tick's dt; _time adds up all elapsed dt.
        /// </summary>
        private double _botAt, _time;
        /// <summary>
        /// Indices of playable cards for the seat in _turn, rebuilt by RefreshLegal before each
        /// use.
        /// </summary>
        private readonly List<int> _legal = [];
        /// <summary>
        /// _level holds Two until Start reads the host's BotLevel.
        /// </summary>
        private int _lastWinner = -1, _level = Levels.Two;

        /// <summary>
        /// Only allocates containers; no cards exist until Start runs DealHand.
        /// </summary>
        public Session(IGameHost host)
        {
            _host = host;
            _hand = [[], []];
            _trick = [];
            _played = [];
            _said = [];
            _last = [];
            _scores = new int[2];
            _taken = new int[2];
            _marriageUsed = [new bool[4], new bool[4]];
            // With the phase set to PhaseOver, InAuction and InPlay are both false, so arrow keys
            // before Start fall through to MoveSel and report an empty hand.
            _phase = PhaseOver;
            _bidder = -1;
            _declarer = -1;
        }

        /// <summary>
        /// Maps 0 to 1 and every other value to 0.
        /// </summary>
        private static int Other(int seat) => seat == 0 ? 1 : 0;
        private void Talk(string text) => _said.Add(text);
        /// <summary>
        /// Joins all buffered sentences with spaces and speaks them with interrupt; an empty buffer
        /// produces no speech.
        /// </summary>
        private void Flush()
        {
            if (_said.Count == 0) return;
            _host.Say(string.Join(" ", _said), interrupt: true);
            _said.Clear();
        }
        /// <summary>
        /// Speaks immediately instead of buffering: online only the given seat hears it, offline
        /// the single listener does.
        /// </summary>
        private void Tell(int seat, string text)
        {
            if (_online) _host.SayTo(seat, text, interrupt: true);
            else _host.Say(text, interrupt: true);
        }
        // Имя игрока: в сети — из списка игроков, иначе «Вы» или «Соперник».
        private string Name(int seat)
        {
            // Online names come from the host's player list by seat; a missing or empty entry
            // falls back to a generic first or second player.
            if (_online)
            {
                var roster = _host.Players;
                if (seat < roster.Count && roster[seat].Length > 0) return roster[seat];
                return seat == 0 ? "Первый игрок" : "Второй игрок";
            }
            return seat == _human ? "Вы" : "Соперник";
        }
        /// <summary>
        /// Offline this gives the same words as Name; online it returns the roster name unchanged.
        /// </summary>
        private string NameCap(int seat) => _online ? Name(seat) : (seat == _human ? "Вы" : "Соперник");
        /// <summary>
        /// The seat whose hand this client reads and draws: online the host's seat clamped to 0 or
        /// 1 (a seat of 5 becomes 1), offline the person's seat.
        /// </summary>
        private int Reader => _online ? Math.Clamp(_host.Seat, 0, 1) : _human;
        /// <summary>
        /// Reports -1 once the match is over, so no seat is shown as having the move.
        /// </summary>
        public int TurnSeat => _over ? -1 : _turn;
        /// <summary>Очки обоих: без сети — «у вас … у соперника», по сети — по именам.</summary>
        private string Both(int[] v) => _online ? $"у игрока {Name(0)} {Numbers.Points(v[0])}, у игрока {Name(1)} {Numbers.Points(v[1])}"
            : $"у вас {Numbers.Points(v[_human])}, у соперника {Numbers.Points(v[Other(_human)])}";

        /// <summary>
        /// Reads the setup, clears match scores and runs the first deal; the spoken introduction is
        /// buffered together with the deal announcement and leaves in the single Flush at the end.
        /// </summary>
        public void Start()
        {
            _online = _host.Setup.IsOnline;
            _human = _host.Setup.Get("start", 0) == 1 ? 1 : 0;
            _level = _host.Setup.BotLevel;
            _target = _host.Setup.Get("target", 0) == 1 ? 500 : 1000;
            _scores[0] = _scores[1] = 0;
            _deal = 0;
            // DealHand flips the dealer before dealing, so the first deal is dealt by seat 0.
            _dealer = 1; // сдающий меняется по кругу с каждой раздачей
            _host.Cue(GameCue.Select);
            Talk("Тысяча. Играют двое колодой из двадцати четырёх карт, у каждого по двенадцать. " +
                $"Козырей нет: взятку берёт старшая карта той масти, с которой пошли. " +
                $"Стоимость карт: туз одиннадцать очков, десятка десять, король четыре, дама три, валет два, девятка ноль — всего во взятках сто двадцать. " +
                $"Сначала торг: кто назовёт большую сумму, тот заказывает и ходит первым, и к взяткам ему идут браки — король с дамой одной масти. " +
                $"Не выполнил заказ — очки заказа забирает соперник. Партия идёт до {TargetSpeech}. " +
                (_host.Setup.Get("start", 0) == 1 ? "Первым торгуется компьютер. " : "Первым торгуетесь вы. ") +
                "В торге стрелки меняют сумму, Энтер называет её, П — пас. В игре стрелки водят курсор по руке, Энтер кладёт карту, Б объявляет брак.");
            _host.Log($"Новая партия в тысячу до {_target} очков.");
            DealHand();
            Flush();
        }

        /// <summary>
        /// Resets all per-deal state, shuffles and deals, chooses who opens the auction and
        /// announces the deal; a call while _over is set also begins a fresh match.
        /// </summary>
        private void DealHand()
        {
            // A deal after game over starts a new match from zero.
            if (_over) _scores[0] = _scores[1] = _hints[0] = _hints[1] = 0;
            // The deal counter starts at 1 on the first deal and drives both the announcements and
            // which seat opens the bidding.
            _deal++;
            _dealer = Other(_dealer);
            _hand[0].Clear();
            _hand[1].Clear();
            _trick.Clear();
            _played.Clear();
            _taken[0] = _taken[1] = 0;
            // Fresh arrays let each marriage be declared once per deal.
            _marriageUsed[0] = new bool[4];
            _marriageUsed[1] = new bool[4];
            _pendingSeat = -1;
            _pendingSuit = -1;
            _declarer = -1;
            _bid = 0;
            _bidder = -1;
            _contract = 0;
            _trickNo = 0;
            _over = false;
            _phase = PhaseAuction;
            var deck = Cards.Deck(Cards.Nine);
            Cards.Shuffle(deck);
            // Cards go alternately: deck[0] to seat 0, deck[1] to seat 1, deck[2] to seat 0, and
            // so on, so both hands end up the same size.
            for (int i = 0; i < deck.Count; i++) _hand[i % 2].Add(deck[i]);
            SortHand(_hand[0]);
            SortHand(_hand[1]);
            // With start 0, _human is 0 and first is 0; with start 1, _human is 1 and first is
            // Other(1) = 0. Either way seat 0 opens the first deal, which offline is the computer
            // when start is 1.
            int first = _host.Setup.Get("start", 0) == 1 ? Other(_human) : _human;
            // Deals 1, 3, 5 are opened by first and deals 2, 4, 6 by the other seat.
            _turn = (_deal - 1) % 2 == 0 ? first : Other(first);
            _sel[0] = _sel[1] = 0;
            // The draft starts at 100, the lowest amount that can open the auction.
            _draft = 100;
            _botThinking = false;
            if (_online)
            {
                // Online, each seat privately hears its own hand; the shared announcement names
                // only the opening bidder.
                for (int s = 0; s < 2; s++) Tell(s, $"Раздача {_deal}. Сдаёт {Name(_dealer)}. {HandSpeech(s)}");
                Talk($"Раздача {_deal}. Торг открывает {Name(_turn)}.");
            }
            else
            {
                Talk($"Раздача {_deal}. {HandSpeech(_human)} {(_turn == _human ? "Первым торгуетесь вы." : "Первым торгуется соперник.")}");
            }
            // Если первым торгуется компьютер — он сразу смотрит на карты.
            if (!_online && _turn != _human) { AuctionTurnSpeech(); BotAuction(); }
            else AuctionTurnSpeech();
            _host.Status(Status);
        }

        private string TargetSpeech => _target == 500 ? "пятисот очков" : "тысячи очков";

        /// <summary>
        /// Groups cards by ascending suit and within a suit puts the higher rank first; MoveSuit
        /// depends on each suit forming one contiguous run.
        /// </summary>
        private static void SortHand(List<PlayingCard> h)
            => h.Sort((a, b) => a.Suit != b.Suit ? a.Suit.CompareTo(b.Suit) : b.Rank.CompareTo(a.Rank));

        private string HandSpeech(int seat)
        {
            var h = _hand[seat];
            var parts = new List<string>();
            foreach (var c in h) parts.Add(c.ToString());
            return "Карты: " + string.Join(", ", parts) + ".";
        }

        private bool InAuction => _phase == PhaseAuction;
        private bool InPlay => _phase == PhasePlay;

        /// <summary>
        /// Online, only the seat to bid gets the prompt; offline the person hears the draft through
        /// OnDraftChanged, and the computer's turn is only announced.
        /// </summary>
        private void AuctionTurnSpeech()
        {
            if (_online)
            {
                Tell(_turn, $"Ваша ставка. Торг. Текущая ставка {Numbers.Word(_bid)}. " +
                    "Стрелки меняют сумму на пять, Энтер называет её" + (_bidder >= 0 ? ", П — пас." : ". Пасовать пока нельзя: назовите хотя бы сто."));
            }
            else if (_turn == _human) { _host.Cue(GameCue.Select); OnDraftChanged(); }
            else Talk($"Торгуется соперник. Текущая ставка {Numbers.Word(_bid)}.");
        }

        private void OnDraftChanged()
        {
            // Pulls the draft into the allowed range: with _bid 115 the floor is 120, so a draft
            // of 100 becomes 120.
            _draft = Math.Clamp(_draft, Math.Max(100, _bid + 5), MaxBid);
            Talk($"Торг. Ваша ставка {Numbers.Word(_draft)}. " +
                (_bid > 0 ? $"Соперник назвал {Numbers.Word(_bid)}. " : "") +
                $"Стрелки меняют на пять, шифт со стрелкой — на двадцать, Энтер называет" +
                (_bidder >= 0 ? ", П — пас." : ". Пасовать нельзя: назовите хотя бы сто."));
        }

        // Ставка от игрока seat на сумму sum — выше прежней, по пять.
        private void Bid(int seat, int sum)
        {
            _bid = sum;
            _bidder = seat;
            _host.Cue(GameCue.Move);
            if (_online) Talk($"{NameCap(seat)} называет {Numbers.Word(sum)}.");
            else if (seat == _human) Talk($"Вы называете {Numbers.Word(sum)}.");
            else Talk($"Соперник называет {Numbers.Word(sum)}.");
            // Reaching MaxBid makes this bidder the declarer at once, and the opponent gets no
            // further turn.
            if (sum >= MaxBid) { StartPlay(_bidder); return; }
            // Otherwise the auction goes back and forth, one call per turn, until a pass or the
            // cap.
            _turn = Other(seat);
            AuctionOrBot();
        }

        // Пас — уход в защитники; заказывающим становится последний назвавший.
        private void Pass(int seat)
        {
            // No bid yet means nobody could become declarer, so opening with a pass is refused.
            if (_bidder < 0)
            {
                _host.Cue(GameCue.Deny);
                Talk("Пасовать пока нельзя: торг открывает ставка не меньше ста.");
                return;
            }
            _host.Cue(GameCue.Move);
            Talk(_online ? $"{NameCap(seat)} говорит пас." : (seat == _human ? "Вы говорите пас." : "Соперник говорит пас."));
            StartPlay(_bidder);
        }

        /// <summary>
        /// Offline, when the computer is to bid, its turn is announced and its countdown armed;
        /// otherwise the seat to move is prompted.
        /// </summary>
        private void AuctionOrBot()
        {
            if (!_online && _turn != _human) { AuctionTurnSpeech(); BotAuction(); }
            else AuctionTurnSpeech();
            _host.Status(Status);
        }

        // Оценка силы руки для ставки: очки карт на руке плюс браки.
        private int Strength(int seat)
        {
            int s = 0;
            foreach (var h in _hand[seat]) s += Value(h);
            // Брак на руке идёт со скидкой: засчитываются семь десятых его стоимости.
            for (int suit = 0; suit < 4; suit++)
            {
                bool k = _hand[seat].Any(c => c.Suit == suit && c.Rank == Cards.King);
                bool q = _hand[seat].Any(c => c.Suit == suit && c.Rank == Cards.Queen);
                // Multiplying before the integer division keeps precision: spades give 40 * 7 / 10
                // = 28.
                if (k && q) s += MarriageValue(suit) * 7 / 10;
            }
            return s;
        }

        /// <summary>
        /// Only arms the countdown; Tick calls BotBid once the 0.7 has run out.
        /// </summary>
        private void BotAuction()
        {
            _botThinking = true;
            _botAt = 0.7;
            _host.Cue(GameCue.Wait);
        }

        /// <summary>
        /// Turns the hand's strength into a bid or a pass on the computer's turn.
        /// </summary>
        private void BotBid()
        {
            _botThinking = false;
            // Rounds down to a multiple of five, so 98 becomes 95.
            int s = Strength(_turn) / 5 * 5;
            // Next(-2, 3) returns -2 to 2, shifting the estimate by -10 to +10.
            if (_level == Levels.One) s += Random.Shared.Next(-2, 3) * 5;
            if (_level >= Levels.Three) s = Math.Max(s, _bid);
            if (_bidder < 0) // первая ставка — торг открывается хотя бы сотней
            {
                // The opening bid is the estimate raised to at least 100 and capped at MaxBid: an
                // estimate of 95 opens at 100, one of 140 opens at 140.
                Bid(_turn, Math.Clamp(Math.Max(s, 100), 100, MaxBid));
                return;
            }
            // Raises straight to its estimate when that is at least five above the current bid and
            // within MaxBid: against 100, an estimate of 120 bids 120 and one of 95 passes.
            if (s >= _bid + 5 && s <= MaxBid) Bid(_turn, Math.Clamp(s, _bid + 5, MaxBid));
            else Pass(_turn);
        }

        /// <summary>
        /// Freezes the contract from the winning bid and gives the declarer the first lead; cursors
        /// and any pending marriage start clean.
        /// </summary>
        private void StartPlay(int declarer)
        {
            _phase = PhasePlay;
            _declarer = declarer;
            _contract = _bid;
            _turn = declarer;
            _sel[0] = _sel[1] = 0;
            _pendingSeat = -1;
            _pendingSuit = -1;
            _host.Cue(GameCue.Click);
            if (_online) Talk($"{NameCap(declarer)} заказывает {Numbers.Word(_bid)} и ходит первым.");
            else Talk(declarer == _human
                ? $"Заказ ваш: {Numbers.Word(_bid)}. Вы ходите первым."
                : $"Заказ соперника: {Numbers.Word(_bid)}. Соперник ходит первым.");
            PlayTurnSpeech();
            // Offline, a computer declarer leads only after its countdown; the turn was already
            // announced, so the bot stays silent.
            if (!_online && _turn != _human) BotPlay(speak: false);
        }

        /// <summary>
        /// Online, only the seat to move is told the table; offline the person also hears the card
        /// under the cursor.
        /// </summary>
        private void PlayTurnSpeech()
        {
            if (_online)
            {
                Tell(_turn, $"Ваш ход. {TableSpeech()}");
            }
            else if (_turn == _human)
            {
                _host.Cue(GameCue.Select);
                Talk($"Ваш ход. {TableSpeech()} {CardSpeech(_sel[Reader])}");
            }
            else Talk($"Ход соперника. {TableSpeech()}");
        }

        // Карты, которые можно сыграть: если на столе уже есть масть — только в неё (или любой,
        // если в ней нет); без масти на столе — любая карта. Козырей в тысяче нет.
        private List<int> Legal()
        {
            var left = new List<int>();
            var hand = _hand[_turn];
            // A suit of -1 means the trick is empty, so the follow-suit filter is skipped.
            int led = _trick.Count > 0 ? _trick[0].Card.Suit : -1;
            if (led >= 0)
            {
                for (int i = 0; i < hand.Count; i++) if (hand[i].Suit == led) left.Add(i);
            }
            // This fallback covers both leading and having none of the led suit.
            if (left.Count == 0) { for (int i = 0; i < hand.Count; i++) left.Add(i); }
            return left;
        }

        /// <summary>
        /// Outside play the list is left empty.
        /// </summary>
        private void RefreshLegal()
        {
            _legal.Clear();
            if (!InPlay) return;
            _legal.AddRange(Legal());
        }

        /// <summary>
        /// Online the empty-table text omits the lead prompt; otherwise each card on the table is
        /// listed with its player's name.
        /// </summary>
        private string TableSpeech()
        {
            if (_trick.Count == 0) return _online
                ? $"Стол пуст. У вас {Numbers.Items(_hand[_turn].Count, "карта", "карты", "карт")}."
                : $"Стол пуст, ход с руки. У вас {Numbers.Items(_hand[_turn].Count, "карта", "карты", "карт")}.";
            var parts = new List<string>();
            foreach (var (seat, card) in _trick)
                parts.Add(_online ? $"{NameCap(seat)} — {card}" : $"{NameCap(seat).ToLowerInvariant()} — {card}");
            return "На столе " + string.Join(", ", parts) + ". ";
        }

        private string CardSpeech(int i)
        {
            if (_hand[Reader].Count == 0) return "Карт нет.";
            // Clamps the cursor so a stale index after a play still names a real card.
            int idx = Math.Clamp(i, 0, _hand[Reader].Count - 1);
            var c = _hand[Reader][idx];
            // The follow-suit note only appears for the seat to move while a card is on the table.
            bool mine = InPlay && Reader == _turn;
            int led = _trick.Count > 0 ? _trick[0].Card.Suit : -1;
            string hint = "";
            if (mine && led >= 0)
                hint = c.Suit == led ? " Масть хода — можно." : $" Не в масть: сначала нужно ходить в {Cards.SuitName(led)}.";
            bool marrySel = InPlay && IsMarriageCard(Reader, idx);
            return $"{c}, {Numbers.Fem(idx + 1)} из {Numbers.Fem(_hand[Reader].Count)}. " +
                $"Очки {Numbers.Word(Value(c))}.{hint}" + (marrySel ? " Король с дамой этой масти на руке: Б объявляет брак." : "");
        }

        /// <summary>
        /// Wraps around both ends: on 12 cards, index 0 with delta -1 gives ((-1 % 12) + 12) % 12 =
        /// 11.
        /// </summary>
        private void MoveSel(int delta)
        {
            var hand = _hand[Reader];
            if (hand.Count == 0) { Tell(Reader, "Карт на руке нет."); return; }
            int n = hand.Count;
            int idx = ((_sel[Reader] + delta) % n + n) % n;
            _sel[Reader] = idx;
            _host.Cue(GameCue.Move);
            Tell(Reader, CardSpeech(idx));
        }

        /// <summary>
        /// Forward moves to the first card of the next suit; backward stops on the last card of the
        /// previous suit run. In a hand sorted as four spades then three hearts, moving forward
        /// from index 1 lands on index 4.
        /// </summary>
        private void MoveSuit(int dir)
        {
            var hand = _hand[Reader];
            if (hand.Count == 0) { Tell(Reader, "Карт на руке нет."); return; }
            int cur = hand[Math.Clamp(_sel[Reader], 0, hand.Count - 1)].Suit;
            int i = Math.Clamp(_sel[Reader], 0, hand.Count - 1);
            if (dir > 0)
            {
                while (i < hand.Count && hand[i].Suit == cur) i++;
                if (i >= hand.Count) { Tell(Reader, "Дальше мастей нет — стрелка вправо идёт по одной карте."); return; }
            }
            else
            {
                while (i > 0 && hand[i].Suit == cur) i--;
                // Reaching index 0 still in the current suit means no earlier suit exists, so the
                // cursor stays where it is.
                if (i == 0 && hand[0].Suit == cur) { Tell(Reader, "Это первая масть. Дальше стрелка влево идёт по одной карте."); return; }
            }
            _sel[Reader] = i;
            _host.Cue(GameCue.Move);
            Tell(Reader, CardSpeech(i));
        }

        // Король или дама, к которой на руке есть пара той же масти, — карта брака.
        private bool IsMarriageCard(int seat, int idx)
        {
            var h = _hand[seat];
            if (idx < 0 || idx >= h.Count) return false;
            int suit = h[idx].Suit;
            if (h[idx].Rank != Cards.King && h[idx].Rank != Cards.Queen) return false;
            return h.Any(c => c.Suit == suit && c.Rank == (h[idx].Rank == Cards.King ? Cards.Queen : Cards.King));
        }

        /// <summary>
        /// Checks in order: match over, not in play, not this seat's turn, trick already started,
        /// not the declarer, no pair under the cursor, marriage already used. Only then does it
        /// mark the pending bonus.
        /// </summary>
        private void DeclareMarriage()
        {
            if (_over) { Talk("Партия кончена."); return; }
            if (!InPlay) { Talk("Брак объявляют в игре, а не в торге."); return; }
            int me = _online ? _host.Seat : _human;
            if (me != _turn) { _host.Cue(GameCue.Deny); Talk("Сейчас не ваш ход."); return; }
            // Declaring on an empty table means the bonus is decided by the very trick this seat
            // is about to lead.
            if (_trick.Count > 0) { Talk("Брак объявляют перед ходом, пока стол пуст."); return; }
            if (_declarer != me) { _host.Cue(GameCue.Deny); Talk("Брак считается только у заказывающего."); return; }
            int idx = Math.Clamp(_sel[me], 0, _hand[me].Count - 1);
            if (!IsMarriageCard(me, idx)) { _host.Cue(GameCue.Deny); Talk("Брак — это король с дамой одной масти; под курсором такой пары нет."); return; }
            int suit = _hand[me][idx].Suit;
            if (_marriageUsed[me][suit]) { Talk($"Брак {Cards.SuitOf(suit)} уже был."); return; }
            // The marriage is spent as soon as it is declared, so it cannot be declared again this
            // deal even if the trick is lost.
            _marriageUsed[me][suit] = true;
            _pendingSeat = me;
            _pendingSuit = suit;
            _host.Cue(GameCue.Special);
            Talk($"Брак {Cards.SuitOf(suit)} объявлен: {Numbers.Points(MarriageValue(suit))}, " +
                "если взятка ваша. Ходите этой мастью.");
        }

        // Энтер: в торге — выбранная ставка, в игре — карта под курсором.
        private void Choose()
        {
            if (_over) { Talk("Партия кончена. Энтер — новая раздача, Эскейп — выход."); return; }
            if (_botThinking) { Talk("Соперник думает — подождите."); return; }
            if (InAuction)
            {
                if (_online && _turn != _host.Seat) { Talk("Сейчас не ваш торг."); return; }
                if (!_online && _turn != _human) { Talk("Сейчас торгуется соперник."); return; }
                // The draft is clamped again here, so it is legal even if the current bid changed
                // after the last arrow key.
                Bid(_online ? _host.Seat : _human, Math.Clamp(_draft, Math.Max(100, _bid + 5), MaxBid));
                return;
            }
            if (!InPlay) return;
            int me = _online ? _host.Seat : _human;
            if (me != _turn) { _host.Cue(GameCue.Deny); Talk("Сейчас не ваш ход."); return; }
            RefreshLegal();
            // The card under the cursor must be one of the indices Legal allows for the seat to
            // move.
            if (!_legal.Contains(_sel[me]))
            {
                _host.Cue(GameCue.Deny);
                Talk($"Нельзя: нужно ходить в масть — {Cards.SuitName(_trick[0].Card.Suit)}. " +
                    $"Стрелки водят по руке, свободных карт {Numbers.Word(_legal.Count)}.");
                return;
            }
            PlayCard(_turn, _sel[me]);
        }

        /// <summary>
        /// Moves the card from hand to trick and records it; after the first card the turn passes,
        /// after the second EndTrick scores the trick.
        /// </summary>
        private void PlayCard(int seat, int idx)
        {
            var card = _hand[seat][idx];
            _hand[seat].RemoveAt(idx);
            _trick.Add((seat, card));
            _played.Add(card);
            // Only the reading seat's cursor is clamped; with no cards left it becomes 0.
            if (seat == Reader) _sel[seat] = Math.Clamp(_sel[seat], 0, Math.Max(0, _hand[seat].Count - 1));
            _host.Cue(GameCue.Click);
            _last.Add($"{NameCap(seat)} — {card}");
            // Keeps the history at ten entries.
            if (_last.Count > 10) _last.RemoveAt(0);
            // Без сети сыгранная карта называется сразу.
            if (!_online) Talk($"{(seat == _human ? "Вы кладёте" : "Соперник кладёт")} {card}.");
            // One card on the table means the other seat must answer.
            if (_trick.Count < 2)
            {
                _turn = Other(seat);
                RefreshLegal();
                PlayTurnSpeech();
                if (!_online && _turn != _human) BotPlay(speak: false);
                _host.Status(Status);
                return;
            }
            EndTrick();
        }

        /// <summary>
        /// Picks the winner, credits the trick and any marriage bonus, announces the result, and
        /// then either starts the next trick or ends the deal.
        /// </summary>
        private void EndTrick()
        {
            int led = _trick[0].Card.Suit;
            // Only cards of the led suit can win the trick; an off-suit card never beats the lead,
            // whatever its rank. Within the suit the card value gives the order 9, В, Д, К, 10, Т.
            var (bestSeat, bestCard) = _trick[0];
            foreach (var (seat, card) in _trick)
            {
                if (card.Suit != led) continue;
                if (Value(card) > Value(bestCard)) { bestSeat = seat; bestCard = card; }
            }
            // Both cards count toward the winner's points, including an off-suit discard.
            int value = 0;
            var sb = new List<string>();
            foreach (var (seat, card) in _trick)
            {
                value += Value(card);
                sb.Add($"{NameCap(seat).ToLowerInvariant()} {card}");
            }
            _taken[bestSeat] += value;
            _trickNo++;
            string marriageLine = "";
            // The bonus needs both conditions: with hearts pending, a hearts lead won by the
            // declarer adds 100 to _taken.
            if (_pendingSeat == bestSeat && _pendingSuit == led)
            {
                int bonus = MarriageValue(_pendingSuit);
                _taken[bestSeat] += bonus;
                marriageLine = $" Брак {Cards.SuitOf(_pendingSuit)} сыграл: плюс {Numbers.Points(bonus)}.";
            }
            else if (_pendingSeat >= 0) marriageLine = _pendingSeat == bestSeat ? " Брак не сыграл: ходили не в масть брака." : " Брак не сыграл: взятка ушла сопернику.";
            // A pending marriage lasts for one trick only.
            _pendingSeat = -1;
            _pendingSuit = -1;
            string who = _online ? $"Взятка {Name(bestSeat)}." : (bestSeat == _human ? "Взятка ваша." : "Взятка соперника.");
            Talk($"Взятка {_trickNo}: {string.Join(", ", sb)}. {who} " +
                $"За взятку {Numbers.Points(value)}.{marriageLine} " +
                $"В раздаче {Both(_taken)}.");
            _trick.Clear();
            // The winner leads the next trick.
            _turn = bestSeat;
            _lastWinner = bestSeat;
            _sel[0] = _sel[1] = 0;
            // Each trick takes one card from each hand, so both hands run out together.
            if (_hand[0].Count == 0) { EndHand(); return; }
            RefreshLegal();
            PlayTurnSpeech();
            if (!_online && _turn != _human) BotPlay(speak: false);
            _host.Status(Status);
        }

        /// <summary>
        /// Settles the deal: with contract 100, a declarer taking 110 against 10 scores +110 and
        /// the defender +10; with contract 120, a declarer taking 95 scores 0 and the defender
        /// +120.
        /// </summary>
        private void EndHand()
        {
            _phase = PhaseOver;
            int declarer = _declarer, def = Other(declarer);
            int taken = _taken[declarer];
            bool ok = taken >= _contract;
            if (ok)
            {
                _scores[declarer] += taken;
                _scores[def] += _taken[def];
            }
            else _scores[def] += _contract;
            Talk($"Раздача окончена. Заказ был {Numbers.Points(_contract)}, " +
                $"заказывал {(_online ? NameCap(declarer) : declarer == _human ? "вы" : "соперник")}. " +
                (ok ? $"Заказ выполнен: набрано {Numbers.Points(taken)} — они {(_online ? Name(declarer) : declarer == _human ? "вам" : "сопернику")}, защитнику {Numbers.Points(_taken[def])}."
                    : $"Заказ не выполнен: набрано {Numbers.Points(taken)}, и {Numbers.Points(_contract)} достаются {(_online ? Name(def) : def == _human ? "вам" : "сопернику")}.") +
                $" Счёт партии: {Both(_scores)}.");
            _host.Status(Status);
            // Either seat reaching the target ends the match; otherwise the next deal is offered.
            if (_scores[_human] >= _target || _scores[Other(_human)] >= _target) { GameOver(); }
            else AskNextHand();
        }

        private void AskNextHand()
        {
            // The host calls back with the answer: yes deals and speaks the new deal, no says
            // goodbye and exits.
            _host.AskContinue("Сыграть ещё одну раздачу?", ok =>
            {
                if (ok) { DealHand(); Flush(); }
                else { _host.Say("Выходим из тысячи.", interrupt: true); _host.Exit(); }
            });
        }

        /// <summary>
        /// Works out win, draw or loss from the person's seat, plays the matching cue, announces
        /// the result and gives the rewards.
        /// </summary>
        private void GameOver()
        {
            _over = true;
            _phase = PhaseOver;
            int me = _scores[_human], bot = _scores[Other(_human)];
            int win = me > bot ? 1 : 0;
            int draw = me == bot ? 1 : 0;
            int loss = me < bot ? 1 : 0;
            // The award is 8 points and 6 coins for a win, 4 points and 3 coins for a draw, and 1
            // point with no coins for a loss; each hint of the game takes a point off, never below 1.
            int points = Math.Max(1, (draw == 1 ? 4 : win == 1 ? 8 : 1) - _hints[_human]);
            int coins = win == 1 ? 6 : draw == 1 ? 3 : 0;
            _host.Cue(win == 1 ? GameCue.Win : draw == 1 ? GameCue.Draw : GameCue.Lose);
            Talk(_online ? $"Партия окончена. Счёт: {Both(_scores)}. " + (draw == 1 ? "Ничья." : $"Победил {Name(win == 1 ? _human : Other(_human))}.") :
                $"Партия окончена. Счёт {Numbers.Points(me)} против {Numbers.Points(bot)}. " +
                (draw == 1 ? "Ничья." : win == 1 ? $"Вы выиграли партию в тысячу." : $"Вы проиграли партию.") +
                (win == 1 || draw == 1 ? $" Очков {points}, монет {coins}." : " Очков за проигранную партию не начисляю."));
            // По сети каждому месту — своя награда.
            if (_online)
                for (int seat = 0; seat < 2; seat++)
                {
                    // Each seat is judged on its own scores, and d is 1 only when the scores are
                    // level.
                    int w = _scores[seat] > _scores[Other(seat)] ? 1 : 0, l = _scores[seat] < _scores[Other(seat)] ? 1 : 0, d = 1 - w - l;
                    _host.AwardTo(seat, GameId, Math.Max(1, (d == 1 ? 4 : w == 1 ? 8 : 1) - _hints[seat]), w == 1 ? 6 : d == 1 ? 3 : 0,
                        w == 1 ? "выигранная партия в тысячу" : d == 1 ? "ничья в тысячу" : "проигранная партия в тысячу", w, d, l);
                }
            else _host.AwardPoints(GameId, points, coins,
                win == 1 ? "выигранная партия в тысячу" : draw == 1 ? "ничья в тысячу" : "проигранная партия в тысячу",
                win, draw, loss);
            Flush();
            // Accepting a new deal after the match ends goes through DealHand with _over set,
            // which clears the scores and hints and starts a new match.
            AskNextHand();
        }

        // Ход соперника без сети: пауза, затем ход в Tick.
        private void BotPlay(bool speak = true)
        {
            _botThinking = true;
            _botAt = 0.6;
            _host.Cue(GameCue.Wait);
            if (speak) Talk("Ход соперника.");
        }

        private void BotMove()
        {
            _botThinking = false;
            // If the countdown fires when it is no longer the computer's turn, nothing is played.
            if (!InPlay || _turn == _human) return;
            RefreshLegal();
            if (_legal.Count == 0) return;
            int idx;
            // Level One plays a random legal card.
            if (_level == Levels.One) idx = _legal[Random.Shared.Next(_legal.Count)];
            else
            {
                var hand = _hand[_turn];
                int led = _trick.Count > 0 ? _trick[0].Card.Suit : -1;
                if (_pendingSeat < 0 && led < 0) TryBotMarriage(); // объявить брак перед первой картой — приносит сверх очков
                led = _trick.Count > 0 ? _trick[0].Card.Suit : -1;
                if (led < 0)
                {
                    // Ход первым: самая ценная карта, при равных очках — старшая.
                    idx = _legal.OrderByDescending(i => Value(hand[i]) * 2 + hand[i].Rank / 10.0).First();
                }
                else
                {
                    // To win, a card of the led suit must have a higher value than the lead.
                    int beat = Value(_trick[0].Card);
                    var better = _legal.Where(i => hand[i].Suit == led && Value(hand[i]) > beat).ToList();
                    if (better.Count > 0 && (_level >= Levels.Three || Value(hand[better[0]]) >= 2))
                        idx = better.OrderBy(i => Value(hand[i])).ThenBy(i => hand[i].Rank).First(); // самая дешёвая из бьющих
                    else
                        idx = _legal.OrderBy(i => Value(hand[i]) + (hand[i].Suit == led ? 0 : 5)).First(); // отдать самую дешёвую
                }
            }
            PlayCard(_turn, idx);
        }

        /// <summary>
        /// As declarer, before leading, the bot declares at most one marriage: the first suit in
        /// index order with both cards, not yet used, and an ace either in hand or already played.
        /// </summary>
        private void TryBotMarriage()
        {
            if (_declarer != _turn) return;
            var hand = _hand[_turn];
            for (int suit = 0; suit < 4; suit++)
            {
                if (_marriageUsed[_turn][suit]) continue;
                bool k = hand.Any(c => c.Suit == suit && c.Rank == Cards.King);
                bool q = hand.Any(c => c.Suit == suit && c.Rank == Cards.Queen);
                if (!k || !q) continue;
                // An ace in hand or already played cannot be played by the opponent to take the
                // marriage lead.
                bool aceOut = hand.Any(c => c.Suit == suit && c.Rank == Cards.Ace)
                           || _played.Any(c => c.Suit == suit && c.Rank == Cards.Ace);
                if (!aceOut) continue; // брак объявляется, только если туз масти на руке или уже вышел
                _marriageUsed[_turn][suit] = true;
                _pendingSeat = _turn;
                _pendingSuit = suit;
                Talk($"Соперник объявляет брак {Cards.SuitOf(suit)}.");
                return;
            }
        }

        /// <summary>
        /// Sends each key to its handler by phase, then speaks anything the handler buffered.
        /// </summary>
        public void Key(GameKey k)
        {
            switch (k.Code)
            {
                // In the auction, left and right move the draft by 5, or by 20 with Shift; up and
                // down move it by 20. In play they move the cursor by card and by suit.
                case KeyCode.Left: if (InAuction) DraftBy(k.Shift ? -20 : -5); else MoveSel(-1); break;
                case KeyCode.Right: if (InAuction) DraftBy(k.Shift ? 20 : 5); else MoveSel(1); break;
                case KeyCode.Up: if (InAuction) DraftBy(20); else MoveSuit(-1); break;
                case KeyCode.Down: if (InAuction) DraftBy(-20); else MoveSuit(1); break;
                case KeyCode.Enter: case KeyCode.Space: Choose(); break;
                case KeyCode.Char:
                    switch (k.Ch)
                    {
                        // Latin and Cyrillic letters do the same thing, so the key works in either
                        // keyboard layout.
                        case 'p' or 'п': PassNow(); break;
                        case 'b' or 'б': DeclareMarriage(); break;
                    }
                    break;
                case KeyCode.F2: SayTable(); break;
                case KeyCode.F3: SayHand(); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: DoHint(); break;
                case KeyCode.F7: Talk(_last.Count == 0 ? "Ходов ещё не было." : $"Последние ходы. {string.Join(". ", _last)}."); break;
                case KeyCode.F1: case KeyCode.Help: Talk(Help); break;
            }
            Flush();
        }

        /// <summary>
        /// Changes the draft only on this seat's own bidding turn, keeping it within the legal
        /// range: with _bid 150, pressing down from 160 gives max(140, 155) = 155.
        /// </summary>
        private void DraftBy(int delta)
        {
            if (!InAuction) return;
            if (_online && _turn != _host.Seat) { Talk("Сейчас не ваш торг."); return; }
            if (!_online && _turn != _human) { Talk("Сейчас торгуется соперник."); return; }
            _draft = Math.Clamp(_draft + delta, Math.Max(100, _bid + 5), MaxBid);
            _host.Cue(GameCue.Move);
            // The lower-limit warning only sounds when a decrease has pushed the draft onto the
            // floor.
            if (_draft == Math.Max(100, _bid + 5) && delta < 0) Talk($"Ставку ниже не назвать. Ваша ставка {Numbers.Word(_draft)}.");
            else Talk($"Ваша ставка {Numbers.Word(_draft)}.");
        }

        /// <summary>
        /// Outside the auction or off-turn it only explains why; otherwise it passes for the
        /// pressing seat.
        /// </summary>
        private void PassNow()
        {
            if (!InAuction) { Talk("Пас бывает только в торге."); return; }
            int me = _online ? _host.Seat : _human;
            if (_online && _turn != me) { Talk("Сейчас не ваш торг."); return; }
            if (!_online && _turn != _human) { Talk("Сейчас торгуется соперник."); return; }
            Pass(me);
        }

        // F3 — своя рука с отметкой карты под курсором.
        private void SayHand()
        {
            // Reads the hand of the reading seat and marks the card under its cursor.
            int seat = Reader;
            _host.Cue(GameCue.Move);
            var h = _hand[seat];
            if (h.Count == 0) { Tell(seat, "Карт на руке нет."); return; }
            var parts = new List<string>();
            for (int i = 0; i < h.Count; i++)
            {
                string e = i == _sel[seat] ? " (под курсором)" : "";
                parts.Add($"{h[i]}{e}");
            }
            Tell(seat, $"Рука, {Numbers.Items(h.Count, "карта", "карты", "карт")}: " + string.Join(", ", parts) + ".");
        }

        /// <summary>
        /// Before any contract exists it says the auction is still going instead of naming a
        /// declarer.
        /// </summary>
        private void SayTable()
        {
            _host.Cue(GameCue.Move);
            Talk($"{TableSpeech()} Взятки: {Both(_taken)}." +
                (_declarer >= 0 ? $" Заказ {Numbers.Word(_contract)} у {(_online ? Name(_declarer) : _declarer == _human ? "вас" : "соперника")}." : " Торг ещё идёт."));
        }

        /// <summary>
        /// Always speaks from the person's seat, with their deal points first.
        /// </summary>
        private void SayScore()
        {
            _host.Cue(GameCue.Move);
            Talk($"Счёт партии до {TargetSpeech}: {Both(_scores)}. " +
                $"Взятки в этой раздаче: {Numbers.Points(_taken[_human])} против {Numbers.Points(_taken[Other(_human)])}. " +
                (_bidder >= 0 ? $"Текущая ставка {Numbers.Word(_bid)}." : "Торг не открыт."));
        }

        // F5 — подсказка: самая дешёвая из бьющих карт, иначе самая дешёвая из допустимых.
        private void DoHint()
        {
            if (!InPlay) { Tell(Reader, "Подсказка бывает в игре, а не в торге."); return; }
            int me = _online ? _host.Seat : _human;
            if (me != _turn) { Tell(me, "Сейчас не ваш ход."); return; }
            RefreshLegal();
            if (_legal.Count == 0) { Tell(me, "Ходить нечем."); return; }
            // The hint is counted before the card is chosen, and each one lowers the reward in
            // GameOver.
            _hints[me]++;
            var hand = _hand[me];
            int pick = _legal.OrderBy(i => Value(hand[i])).First();
            if (_trick.Count > 0)
            {
                int led = _trick[0].Card.Suit, beat = Value(_trick[0].Card);
                var better = _legal.Where(i => hand[i].Suit == led && Value(hand[i]) > beat).ToList();
                // Following a king lead with nine, ten and ace of that suit, the cheapest winning
                // card, the ten, replaces the cheapest legal card.
                if (better.Count > 0) pick = better.OrderBy(i => Value(hand[i])).First();
            }
            _sel[me] = pick;
            _host.Cue(GameCue.Move);
            Tell(me, $"Подсказка: {hand[pick]}. " +
                (_legal.Count == 1 ? "Других карт в масть нет." : $"В масть можно ещё {Numbers.Word(_legal.Count - 1)}.") +
                " Каждая подсказка уменьшает очки.");
        }

        /// <summary>
        /// Drives the bot: _botAt counts down by dt, and at zero or below it bids or plays
        /// depending on the phase and then speaks the result.
        /// </summary>
        public void Tick(double dt)
        {
            _time += dt;
            // After the match ends, or with no countdown armed, time is only added up.
            if (_over || !_botThinking) return;
            _botAt -= dt;
            if (_botAt > 0) return;
            if (InAuction) BotBid(); else BotMove();
            Flush();
        }

        public string Help
            => "Тысяча. Торг: стрелки меняют сумму на пять, шифт со стрелкой — на двадцать, Энтер называет, П — пас. " +
               "Игра: стрелка влево-вправо ведёт по картам, вверх-вниз — по мастям, Энтер кладёт карту, " +
               "Б объявляет брак, когда стол пуст. Эф2 — стол и взятки, Эф3 — рука, Эф4 — счёт, Эф5 — подсказка, Эф7 — последние ходы.";

        /// <summary>
        /// One-line summary for the host: the phase, then deal and match points with the person's
        /// seat first, then any cards on the table.
        /// </summary>
        public string Status
        {
            get
            {
                string ph = _phase switch
                {
                    PhaseAuction => _bidder >= 0 ? $"торг, ставка {_bid}" : "торг",
                    PhasePlay => $"игра, взяток {_trickNo}",
                    _ => _over ? "партия кончена" : "раздача",
                };
                string tb = _trick.Count == 0 ? "" : $" на столе {string.Join(", ", _trick.Select(t => t.Card.ToString()))}";
                return $"Тысяча. {ph}. Взятки: {_taken[_human]} — {_taken[Other(_human)]}. Счёт: {_scores[_human]} — {_scores[Other(_human)]}.{tb}";
            }
        }

        /// <summary>
        /// Draws from the reading seat's point of view: scores, the contract or current bid, the
        /// table, and a row of card boxes for its hand.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF102018);
            s.Text(s.Width / 2, 12, "Тысяча", 0xFFEAF6EE, 22, true, bold: true);
            s.Text(20, 44, $"Счёт: вы {_scores[Reader]} — соперник {_scores[Other(Reader)]}", 0xFFB9D8C4);
            s.Text(20, 66, $"Взятки: {_taken[Reader]} — {_taken[Other(Reader)]}   " +
                (_declarer >= 0 ? $"заказ {_contract} у {(_declarer == Reader ? "вас" : "соперника")}" : $"торг, ставка {_bid}"), 0xFFB9D8C4);

            double y = 110;
            s.Text(20, y, "Стол", 0xFF8FC7A6, bold: true); y += 24;
            string table = _trick.Count == 0 ? "пусто" : string.Join(", ", _trick.Select(t => t.Card.ToString()));
            s.Text(20, y, table, 0xFFEAF6EE, 16);
            y += 44;

            s.Text(20, y, "Ваша рука", 0xFF8FC7A6, bold: true); y += 22;
            var hand = _hand[Reader];
            // Card width shrinks to fit: at width 800 with 12 cards, (740 / 12) - 6 ≈ 55.7 wide
            // and about 77.9 tall; it is never more than 74 wide.
            double w = Math.Min(74, (s.Width - 60) / Math.Max(1, hand.Count) - 6), h = w * 1.4;
            for (int i = 0; i < hand.Count; i++)
            {
                double x = 24 + i * (w + 6);
                // The card under the cursor gets a lighter fill and a two-pixel frame, and red
                // suits get red ink.
                bool sel = i == _sel[Reader];
                uint fill = sel ? 0xFF3B6B4Eu : 0xFF1E3428u;
                uint frame = sel ? 0xFFEAF6EEu : 0xFF40604Eu;
                s.Rect(x, y, w, h, fill, frame, sel ? 2 : 1);
                uint ink = Cards.IsRed(hand[i].Suit) ? 0xFFE06A6Au : 0xFFEAF6EEu;
                s.Text(x + w / 2, y + 8, Cards.Short(hand[i].Rank), ink, 18, true, bold: true);
                s.Text(x + w / 2, y + 34, Cards.Sign(hand[i].Suit), ink, 18, true);
            }
        }
        /// <summary>
        /// Clears the hands, trick and speech buffers; scores and other fields are left as they
        /// are.
        /// </summary>
        public void Dispose() { _hand[0].Clear(); _hand[1].Clear(); _trick.Clear(); _said.Clear(); _last.Clear(); }
    }
}
