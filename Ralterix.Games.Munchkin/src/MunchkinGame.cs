/*
 * Runs a two-to-four-seat Munchkin-style card game for a host that speaks text, plays sound cues,
 * reads keys and draws a simple screen. The nested Session keeps all table state in per-seat
 * arrays sized in Start. Each key press or Tick runs one rule step that queues speech, and Flush
 * then hands it to the host. A turn runs StartTurn, then a door or loot, then an optional fight
 * resolved by winning, running or bad stuff, then EndTurn, which picks the next seat not marked to
 * skip. Offline, seat 0 is the human and the other seats are bots driven from Tick; online, each
 * host seat plays for itself and private speech goes only to that seat. Reaching level ten ends
 * the game, pays awards and asks whether to play again.
 */
using System.Diagnostics.CodeAnalysis;
namespace Ralterix.Games.Munchkin;
using Ralterix.Shared;

// Holds the shared module identity, options, and session factory for the Munchkin turn game.
public sealed class MunchkinGame : IGameModule
{
    /// <summary>
    /// Module identity, reused as Id, as the info card's Id and as the game key passed with awards
    /// in Finish.
    /// </summary>
    public const string GameId = "munchkin";
    public string Id => GameId;
    public GameInfo Info => InfoCard;
    /// <summary>
    /// Each call builds a fresh Session bound to the given host; its Key, Tick and Render do
    /// nothing until Start has sized the per-seat arrays.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Default values are indexes into Values: "set" picks an entry of MunchkinSets.Names, and
    /// "players" index 0, 1 or 2 becomes two, three or four seats in Start. Online play ignores
    /// "players" and counts the host's player list instead.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption { Key = "set", Title = "Набор", Values = MunchkinSets.Names, Default = 0,
            Note = "Набор задаёт мир и карты: классическое подземелье, космос, таверна или зомби-апокалипсис. Правила везде одни и те же." },
        new GameOption { Key = "players", Title = "Сколько играют",
            Values = ["вдвоём", "втроём", "вчетвером"], Default = 0,
            Note = "Свободные места занимают компьютеры. Чем их больше, тем чаще придётся делить добычу и отбиваться от подлянок." }
    ];

    /// <summary>
    /// The letters listed are the Latin keys; Handle also accepts the matching Cyrillic letter for
    /// every one of them except help, and the F-key entries map to the spoken table, hand, score,
    /// hint and battle reports.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Letter("door", "Открыть дверь", 'b', "Начало хода: тянете карту двери. Там может быть монстр, проклятие, класс, раса или вещь."),
        GameAction.Letter("loot", "Смывка: взять сокровище", 't', "Вместо двери тянете карту сокровищ и заканчиваете ход."),
        GameAction.Letter("fight", "В бой", 'g', "Сравнивает вашу силу с силой монстра. Выше — победа и уровень, ниже — придётся звать на помощь или бежать."),
        GameAction.Letter("run", "Бежать", 'r', "Бросок кубика: пять или шесть — ушли. С лёгкими сапогами или классом ловкача хватает четырёх."),
        GameAction.Letter("help", "Позвать на помощь", 'h', "В своём бою — зовёте другого игрока за долю сокровищ. В чужом бою — предлагаете свою силу за долю."),
        GameAction.Letter("item", "Надеть вещь", 'u', "Надевает выбранную карту из руки. Вещь того же места уходит в сброс."),
        GameAction.Letter("potion", "Сыграть одноразовое", 'p', "Одноразовая карта добавляет силу в бою и уходит в сброс."),
        GameAction.Letter("jab", "Подлянка", 'n', "Усилить монстра в чужом бою: монстр становится сильнее на два. За это манчкинов не любят."),
        GameAction.Special("table", "Что на столе", KeyCode.F2, ""),
        GameAction.Special("hand", "Своя рука", KeyCode.F3, ""),
        GameAction.Special("score", "Счёт партии", KeyCode.F4, ""),
        GameAction.Special("hint", "Подсказка", KeyCode.F5, ""),
        GameAction.Special("battle", "Ход боя", KeyCode.F7, ""),
    ];

    /// <summary>
    /// Static and built once, so Info returns the same card every time; MinPlayers and MaxPlayers
    /// match the two-to-four clamp that Start applies to the seat count.
    /// </summary>
    public static readonly GameInfo InfoCard = new()
    {
        Id = GameId, Title = "Манчкин", Author = "Игротека",
        Summary = "Открывать двери, бить монстров, надевать вещи и расти до десятого уровня. " +
            "Можно звать на помощь и подкидывать подлянки — манчкин есть манчкин.",
        MinPlayers = 2, MaxPlayers = 4,
        Genres = ["карты", "приключение", "юмор"],
        HasBot = true, HotSeatAllowed = false, Online = true, Version = "0.2",
        Rules = "Манчкин — игра про подземелье. У каждого игрока уровень, вещи и класс с расой. " +
            "В свой ход игрок открывает дверь: оттуда выходит монстр, проклятие, класс, раса или вещь. " +
            "Монстра можно бить, позвав на помощь другого игрока, или убежать от него. Победил — уровень вверх и сокровища. " +
            "Проиграл или не убежал — теряешь уровень, вещь, карту из руки или пропускаешь ход. " +
            "Кто первым дойдёт до десятого уровня, тот и выиграл. " +
            "Один уровень за монстра, и ещё один — за победу над монстром на десятом уровне. " +
            "По сети за стол садятся от двух до четырёх живых игроков, каждый со своего компьютера: " +
            "своя рука слышна только её хозяину, а ход, бой и добыча объявляются всеми именами.",
        RulesForSighted = "На экране видны уровень каждого игрока, сила, класс и раса, надетые вещи, рука игрока и монстр с его силой. В слуховом режиме то же самое читается голосом. Игра по сети: за столом только живые игроки, компьютеров нет; в свой ход можно открывать дверь и разбирать руку, в чужом бою — подкидывать подлянку и отвечать на зов о помощи."
    };

    /// <summary>
    /// One running table: every per-seat array is sized to _n in Start and reset in NewGame, and
    /// each rule step appends speech to _said or _saidTo, which Flush delivers as one utterance per
    /// listener.
    /// </summary>
    private sealed class Session : IGameSession, IDisposable
    {
        private IGameHost _host;
        private readonly Random _rng;
        /// <summary>
        /// _set is the chosen card set index, _n the seat count from two to four, and _level the
        /// bot difficulty from 1 to 3 that gates BotsJab and whether bots play one-shot cards.
        /// </summary>
        private int _set, _n, _level = 2;
        /// <summary>
        /// _lvl holds each seat's level from 1 to 10; its length stays zero until Start, and the
        /// public entry points use that as the not-started test. _sel is each seat's cursor into
        /// its own hand.
        /// </summary>
        private int[] _lvl = [], _sel = [];
        private string[] _klass = [], _rase = [];
        /// <summary>
        /// Set by Turn bad stuff; EndTurn clears a flag when it passes over that seat, so the mark
        /// costs that seat one turn.
        /// </summary>
        private bool[] _skip = [];
        private List<MCard>[] _hand = [];
        /// <summary>
        /// Equipped items, one each for head, body and feet; hand items live in _hands, a list
        /// because a seat with two hand units can hold two one-handed items.
        /// </summary>
        private MCard?[] _head = [], _body = [], _feet = [];
        private List<MCard>[] _hands = [];
        /// <summary>
        /// Draw piles, taken from index 0; Draw refills an emptied pile with a freshly built and
        /// shuffled full set.
        /// </summary>
        private List<MCard> _door = [], _treasure = [];
        private int _turn;
        private bool _online;
        /// <summary>
        /// Online help request in flight: the seat asked to help, or -1, and the treasure share it
        /// was promised.
        /// </summary>
        private int _helpAsked = -1, _helpShare;
        /// <summary>
        /// Online: the seat that volunteered its power in someone else's fight and is waiting for
        /// the fighter's answer, or -1.
        /// </summary>
        private int _offerFrom = -1;
        /// <summary>
        /// Seats that declined, or were declined, in the current fight; AskHelpOnline skips them
        /// when calling for help, and StartTurn and EndTurn clear the set.
        /// </summary>
        private readonly HashSet<int> _refused = [];
        /// <summary>
        /// _games counts games started and also picks the first seat of the next game; _fights and
        /// _discarded are tallies read aloud in the score and final reports.
        /// </summary>
        private int _games, _fights, _discarded;
        /// <summary>
        /// _time is elapsed game time in seconds, spoken by Time; _botAt is the remaining delay
        /// before the next bot step in offline play.
        /// </summary>
        private double _time, _botAt;
        private bool _over;
        /// <summary>
        /// One flag per seat, recreated in NewGame, marking that a Sage class has already cancelled
        /// its one bad stuff this game.
        /// </summary>
        private bool[] _sageUsed = [];
        /// <summary>
        /// Kick means the seat on turn may open a door, loot or pass; Fight means a monster is out
        /// and the turn ends only through a win, a run or bad stuff.
        /// </summary>
        private Phase _phase = Phase.Kick;
        private MCard? _monster;
        /// <summary>
        /// _boost is extra monster power from jabs, added in MonsterPower; _helper is the helping
        /// seat or -1, _share the number of treasures it takes first from the loot, and
        /// _monsterSeat the seat doing the fighting.
        /// </summary>
        private int _boost, _helper = -1, _share, _monsterSeat = -1;
        private bool _jabbed;
        /// <summary>
        /// One-shot cards played in the current fight; their bonuses count toward the fighter's
        /// force until StartTurn or EndTurn empties the list.
        /// </summary>
        private readonly List<MCard> _spent = [];
        /// <summary>
        /// Speech for the whole table, joined with spaces and sent in one Say call by Flush.
        /// </summary>
        private readonly List<string> _said = [];
        /// <summary>
        /// Per-seat private speech, used only online; offline, Whisper falls back to _said.
        /// </summary>
        private readonly List<(int Seat, string Text)> _saidTo = [];
        public Session(IGameHost host) { _host = host; _rng = new Random(); }

        // ----- речь и окружение
        static readonly string[] Ones = ["ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
            "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать"];
        static readonly string[] Tens = ["", "", "двадцать", "тридцать", "сорок", "пятьдесят"];
        /// <summary>
        /// Spells numbers in Russian words: 0–19 come straight from Ones, 20–59 join a tens word
        /// with a ones word (25 gives Tens[2] plus Ones[5], 40 gives only Tens[4]), negatives are
        /// spoken as zero and 60 or more fall back to digits.
        /// </summary>
        private static string Num(int n) =>
            n < 0 ? "ноль" : n < Ones.Length ? Ones[n] : n < 60 ? Tens[n / 10] + (n % 10 == 0 ? "" : " " + Ones[n % 10]) : n.ToString();
        private static string Lv(int n) => Cards.Plural(n, "уровень", "уровня", "уровней");
        private static string Tr(int n) => Cards.Plural(n, "сокровище", "сокровища", "сокровищ");
        private static string Cd(int n) => Cards.Plural(n, "карта", "карты", "карт");
        private static string It(int n) => Cards.Plural(n, "предмет", "предмета", "предметов");
        /// <summary>
        /// Feminine count of cards for hand sizes: zero, one and two are fixed phrases, and larger
        /// counts combine Numbers.Fem with the plural form from Cd.
        /// </summary>
        private static string CardsOf(int n) => n switch
        {
            0 => "ноль карт",
            1 => "одна карта",
            2 => "две карты",
            _ => Numbers.Fem(n) + " " + Cd(n)
        };
        /// <summary>
        /// Share phrase for help offers: one and two get their own forms, and larger shares use Num
        /// with the genitive plural.
        /// </summary>
        private static string ShareWords(int n) => n == 1 ? "одно сокровище" : n == 2 ? "два сокровища" : Num(n) + " сокровищ";
        private void Talk(string text) => _said.Add(text);
        private void Whisper(int seat, string text)
        {
            // Online, each seat's whispers are kept apart and go to that seat alone.
            if (_online) _saidTo.Add((seat, text)); else _said.Add(text);
        }
        /// <summary>
        /// Sends queued speech: the table line goes first, then each seat's whispers grouped by
        /// seat and joined in queue order. Both queues are emptied, so the next key or tick starts
        /// fresh.
        /// </summary>
        private void Flush()
        {
            if (_said.Count > 0) { _host.Say(string.Join(" ", _said), true); _said.Clear(); }
            foreach (var whisper in _saidTo.GroupBy(w => w.Seat))
                _host.SayTo(whisper.Key, string.Join(" ", whisper.Select(w => w.Text)), true);
            _saidTo.Clear();
        }
        /// <summary>За какого игрока играет этот компьютер: в партии по сети — за своего.</summary>
        private int Me => _online ? Math.Clamp(_host.Seat, 0, _n - 1) : 0;
        /// <summary>
        /// Turn gate for browsing the hand and wearing items. Offline it always passes, so the
        /// human can browse and change gear during a bot's turn; online only the seat on turn
        /// passes, and anyone else is told it is not their turn.
        /// </summary>
        private bool Act()
        {
            if (!_online || _turn == Me) return true;
            Whisper(Me, "Сейчас ходит не вы.");
            return false;
        }

        /// <summary>Имя игрока с точки зрения этого компьютера: своё — по имени аккаунта, чужие — по списку живых игроков.</summary>
        private string Name(int s) => _online && s < _host.Players.Count ? _host.Players[s]
            : s == 0 ? _host.PlayerName : s == 1 ? "компьютер" : s == 2 ? "второй компьютер" : "третий компьютер";
        /// <summary>То же имя с заглавной буквы — для объявлений на столе.</summary>
        private string CapName(int s) => _online && s < _host.Players.Count ? _host.Players[s]
            : s == 0 ? _host.PlayerName : s == 1 ? "Компьютер" : s == 2 ? "Второй компьютер" : "Третий компьютер";
        private string Names()
        {
            var names = new List<string>();
            for (int s = 0; s < _n; s++) names.Add(CapName(s));
            return string.Join(", ", names);
        }
        /// <summary>Звук всему столу или только этому компьютеру: «идёте вы» нужно только тому, чья это очередь.</summary>
        private void CueTo(int seat, GameCue cue) { if (_online) _host.CueTo(seat, cue); else _host.Cue(cue); }
        private void CueMe(GameCue cue) => CueTo(Me, cue);
        /// <summary>
        /// One spoken description per card kind; the default arm speaks a race, so any kind not
        /// listed above is read as a race.
        /// </summary>
        private string Cell(MCard c) => c.Kind switch
        {
            MKind.Monster => $"монстр {c.Name}, сила {Num(c.Power)}, сокровищ за победу: {Num(c.Treasure)}",
            MKind.Item => $"вещь {c.Name}, плюс {Num(c.Bonus)} к силе, {SlotWords(c.Slot)}" + (c.TwoHands ? ", занимает обе руки" : ""),
            MKind.OneShot => $"одноразовая {c.Name}, плюс {Num(c.Bonus)} к силе в бою",
            MKind.Curse => "проклятие " + c.Name,
            MKind.Klass => "класс " + c.Name,
            _ => "раса " + c.Name
        };
        private static string SlotWords(MSlot slot) => slot switch
        { MSlot.Head => "на голову", MSlot.Body => "на тело", MSlot.Feet => "на ноги", _ => "в руки" };

        /// <summary>Всё, что сейчас надето на игроке: голова, тело, ноги и руки.</summary>
        private IEnumerable<MCard> Worn(int s)
        {
            if (_head[s] is MCard c1) yield return c1;
            if (_body[s] is MCard c2) yield return c2;
            if (_feet[s] is MCard c3) yield return c3;
            foreach (var c in _hands[s]) yield return c;
        }

        // ===================== правила =====================

        private int Power(int s) => _lvl[s] + Worn(s).Sum(c => c.Bonus) + (MunchkinSets.Fighter(_klass[s]) ? 1 : 0);
        /// <summary>
        /// Number of hand units: 2 for a race that MunchkinSets.ThriftyHands accepts, otherwise 1,
        /// so without such a race a two-handed item never fits.
        /// </summary>
        private int HandCap(int s) => MunchkinSets.ThriftyHands(_rase[s]) ? 2 : 1;
        /// <summary>
        /// Monster strength including jabs, or 0 when no monster is out; a monster of power 8
        /// jabbed twice reads 12.
        /// </summary>
        private int MonsterPower => (_monster?.Power ?? 0) + _boost;

        /// <summary>
        /// Host status line: the seat on turn and its level outside a fight, the fighter against
        /// the monster during one. The length check keeps it usable before Start.
        /// </summary>
        public string Status => !_over ? _phase != Phase.Fight ? $"Манчкин: ход {Name(_turn)}, уровень {Num(_lvl.Length != 0 ? _lvl[_turn] : 1)}."
            : $"Манчкин: {CapName(_monsterSeat)} против монстра {_monster?.Name}, сила монстра {Num(MonsterPower)}." : "Манчкин: партия кончена.";
        public string Help => "Манчкин. В свой ход откройте дверь — клавиша Бэ. Там монстр, проклятие, класс, раса или вещь. Смывка — клавиша Тэ: вместо двери берёте сокровище и заканчиваете ход. Пробел — закончить ход. В бою: Жэ — в бой, сравнить силы; Аш — позвать на помощь за долю сокровищ; Эр — бежать, бросок кубика; Пэ — сыграть одноразовую карту. Если бьётся не вы, Аш предлагает вашу силу, а Эн подкидывает монстру два очка вреда. Стрелки ходят по руке, Энтер делает с картой то, что она умеет: вещь надевает, одноразовую играет, класс и расу принимает. У — надеть выбранную вещь. Эф2 читает, что на столе, Эф3 — вашу руку, Эф4 — счёт партии, Эф5 подсказывает, Эф7 рассказывает ход боя, Эф1 — эта справка.";

        /// <summary>
        /// Reads the setup and sizes every per-seat array to _n, and only then calls NewGame, which
        /// indexes those arrays; the final Flush sends the opening speech.
        /// </summary>
        public void Start()
        {
            // Clamped into the range of set names, so any stored value picks an existing set.
            _set = Math.Clamp(_host.Setup.Get("set", 0), 0, MunchkinSets.Names.Length - 1);
            _online = _host.Setup.IsOnline;
            // Offline, option index 0–2 maps to two to four seats; online the live player list
            // decides, and _n is still clamped to 2..4 below.
            int players = _online ? _host.Players.Count
                : 2 + Math.Clamp(_host.Setup.Get("players", 0), 0, 2);
            // Bot difficulty from 1 to 3; only offline play reads it, in BotsJab and BotStep.
            _level = Math.Clamp(_host.Setup.BotLevel, 1, 3);
            _n = Math.Clamp(players, 2, 4);
            _sel = new int[_n];
            _lvl = new int[_n];
            _klass = new string[_n]; _rase = new string[_n];
            _skip = new bool[_n];
            _hand = new List<MCard>[_n];
            _head = new MCard?[_n]; _body = new MCard?[_n]; _feet = new MCard?[_n]; _hands = new List<MCard>[_n];
            NewGame();
            Flush();
        }

        /// <summary>
        /// Starts a game on the existing arrays: builds and shuffles both decks, resets every seat
        /// to level 1 with no class, race, gear or hand, clears fight state, announces the table
        /// and opens the first turn.
        /// </summary>
        private void NewGame()
        {
            _door = MunchkinSets.Doors(_set);
            _treasure = MunchkinSets.Treasures(_set);
            Shuffle(_door); Shuffle(_treasure);
            for (int s = 0; s < _n; s++)
            {
                _lvl[s] = 1;
                _klass[s] = ""; _rase[s] = "";
                _skip[s] = false;
                _hand[s] = [];
                _head[s] = _body[s] = _feet[s] = null; _hands[s] = [];
            }
            // Rotates the first player between games because _games is read before it is
            // incremented: with three seats, games one to four start at seats 0, 1, 2 and 0.
            _turn = _games % _n;
            for (int s = 0; s < _n; s++) _sel[s] = 0;
            // Counters and Sage flags are per game; _games now equals this game's serial, which
            // Win compares against to notice that a new game has started.
            _games++; _fights = 0; _discarded = 0; _time = 0; _over = false; _sageUsed = new bool[_n];
            _phase = Phase.Kick; _monster = null; _monsterSeat = -1; _boost = 0; _helper = -1; _jabbed = false;
            _helpAsked = -1; _helpShare = 0; _offerFrom = -1; _refused.Clear(); _spent.Clear();
            CueTo(_turn, GameCue.YourTurn);
            if (_online)
            {
                Talk($"Манчкин. Набор {MunchkinSets.Name(_set)}. Цель — первым дойти до десятого уровня: за победу над монстром даётся уровень, " +
                    $"а сокровища превращаются в вещи и одноразовые карты. Играют {(_n == 2 ? "двое" : _n == 3 ? "трое" : "четверо")}. " +
                    $"За столом: {Names()}. Первым ходит {CapName(_turn)}. " +
                    "Своя рука слышна только её хозяину, а ход и бой объявляются по именам.");
                _host.Status(Status);
                _host.Log($"Новая партия в манчкина по сети: набор {MunchkinSets.Name(_set)}, игроков {_n}.");
                StartTurn();
            }
            else
            {
                Talk($"Манчкин. Набор {MunchkinSets.Name(_set)}. Цель — первым дойти до десятого уровня: за победу над монстром даётся уровень, " +
                    $"а сокровища превращаются в вещи и одноразовые карты. Играют {(_n == 2 ? "двое" : _n == 3 ? "трое" : "четверо")}. " +
                    (_turn == 0 ? "Первым ходите вы. " : $"Первым ходит {Name(_turn)}. "));
                _host.Status(Status);
                _host.Log($"Новая партия в манчкина: набор {MunchkinSets.Name(_set)}, игроков {_n}.");
                // When a bot opens, StartTurn sets _botAt for that bot, and its first action then
                // comes from Tick.
                if (_turn == 0) StartTurn(); else { _botAt = 1.5; StartTurn(); }
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle in place: each position, from the end down, swaps with a random
        /// index at or below it.
        /// </summary>
        private void Shuffle(List<MCard> deck)
        {
            for (int i = deck.Count - 1; i > 0; i--) { int j = _rng.Next(i + 1); (deck[i], deck[j]) = (deck[j], deck[i]); }
        }

        /// <summary>
        /// Opens the turn of _turn. A pending skip is consumed and handed to EndTurn; otherwise all
        /// per-fight state is reset, the seat's cursor returns to its first card and the turn is
        /// announced, privately to that seat when online.
        /// </summary>
        private void StartTurn()
        {
            if (_over) return;
            if (_skip[_turn]) { _skip[_turn] = false; Talk(CapName(_turn) + " пропускает ход."); EndTurn(); return; }
            _phase = Phase.Kick; _monster = null; _monsterSeat = -1; _boost = 0; _helper = -1; _share = 0; _jabbed = false;
            _helpAsked = -1; _helpShare = 0; _offerFrom = -1; _refused.Clear(); _spent.Clear();
            _sel[_turn] = 0;
            if (_online)
            {
                Talk($"Ход {CapName(_turn)}: уровень {Num(_lvl[_turn])}, сила {Num(Power(_turn))}.");
                Whisper(_turn, $"Ваш ход. Уровень {Num(_lvl[_turn])}, сила {Num(Power(_turn))}, " +
                    $"в руке {CardsOf(_hand[_turn].Count)}. " +
                    "Откройте дверь — клавиша Бэ, или сделайте смывку — клавиша Тэ.");
                CueTo(_turn, GameCue.YourTurn);
            }
            else if (_turn == 0)
            {
                Talk($"Ваш ход. Уровень {Num(_lvl[0])}, сила {Num(Power(0))}, в руке {CardsOf(_hand[0].Count)}. " +
                    "Откройте дверь — клавиша Бэ, или сделайте смывку — клавиша Тэ.");
            }
            else { Talk($"Ход {Name(_turn)}: уровень {Num(_lvl[_turn])}, сила {Num(Power(_turn))}."); _botAt = 1.4; }
        }

        /// <summary>
        /// Clears fight state and moves to the next seat, in seat order, that is not marked to
        /// skip, clearing and announcing each skip it passes over.
        /// </summary>
        private void EndTurn()
        {
            if (_over) return;
            _phase = Phase.Kick; _monster = null; _monsterSeat = -1; _boost = 0; _helper = -1; _share = 0;
            _helpAsked = -1; _helpShare = 0; _offerFrom = -1; _refused.Clear(); _spent.Clear();
            // k runs up to _n, so the current seat is the last candidate; with four seats, turn at
            // seat 1 and seat 2 marked, seat 2's mark is cleared and seat 3 plays.
            for (int k = 1; k <= _n; k++)
            {
                int s = (_turn + k) % _n;
                if (_skip[s]) { _skip[s] = false; Talk(CapName(s) + " пропускает ход."); continue; }
                _turn = s;
                StartTurn();
                return;
            }
            // Reached only when every seat, the current one included, was marked to skip; all
            // marks are cleared by then, and the same seat starts again.
            StartTurn();
        }

        /// <summary>
        /// Takes the top card of a pile. An empty pile is first refilled with a new full door or
        /// treasure set and shuffled, and null comes back only if that set is empty too.
        /// </summary>
        private MCard? Draw(List<MCard> deck, bool door)
        {
            if (deck.Count == 0)
            {
                deck.AddRange(door ? MunchkinSets.Doors(_set) : MunchkinSets.Treasures(_set));
                Shuffle(deck);
                Talk("Колода кончилась — сброс перемешан заново.");
            }
            if (deck.Count == 0) return null;
            var card = deck[0];
            deck.RemoveAt(0);
            return card;
        }

        /// <summary>Вытащить дверь: может выйти монстр, проклятие, класс, раса или вещь.</summary>
        private void KickDoor()
        {
            // Door step for the seat on turn: checks the game, the turn and the phase, draws a
            // door and branches on its kind. Only a monster keeps the turn going; an empty deck, a
            // curse or a card for the hand ends it.
            if (_over) return;
            if (!(_turn == Me)) { Whisper(Me, "Сейчас ходит не вы."); return; }
            if (_phase != Phase.Kick) { Whisper(Me, "Дверь уже открыта — идёт бой."); return; }
            var card = Draw(_door, door: true);
            if (card == null) { Talk("Дверь пуста."); EndTurn(); return; }
            switch (card.Kind)
            {
                case MKind.Monster:
                    // The monster belongs to the drawing seat; _fights counts each door monster,
                    // whether it is later beaten or fled from.
                    _monster = card; _monsterSeat = Me; _phase = Phase.Fight; _fights++;
                    CueMe(GameCue.Attack);
                    if (_online)
                    {
                        Talk($"{CapName(Me)} открывает дверь: {Cell(card)}. Сила бойца — {Num(Power(Me))}. " +
                            $"Бьётся {CapName(Me)}.");
                        Whisper(Me, $"Ваша сила {Num(Power(Me))}. " + CombatOptions());
                    }
                    else
                    {
                        Talk($"Из двери выходит {Cell(card)}. Ваша сила {Num(Power(0))}. " + CombatOptions());
                        // Offline only: bots may jab the human's monster the moment it appears,
                        // before any key is pressed.
                        BotsJab();
                    }
                    break;
                // A curse is discarded at once and its bad stuff lands on the drawer, then the
                // turn passes.
                case MKind.Curse:
                    _discarded++;
                    CueMe(GameCue.Attack);
                    if (_online) Talk($"{CapName(Me)} открывает дверь: проклятие {card.Name}. {card.Text}");
                    else Talk("Дверь оказалась проклятием: " + card.Name + ". " + card.Text);
                    ApplyBad(card.Bad, Me, "проклятие");
                    EndTurn();
                    break;
                // Class, race, item and one-shot cards only go to the hand here; adopting or
                // wearing them takes a separate key press.
                default: // класс, раса, вещь — в руку
                    _hand[Me].Add(card);
                    if (_online)
                    {
                        Talk($"{CapName(Me)} открывает дверь: {CapWord(card.Kind).ToLowerInvariant()} — в руку. " +
                            $"У {CapName(Me)} в руке {CardsOf(_hand[Me].Count)}.");
                        Whisper(Me, $"{CapWord(card.Kind)}: {card.Name}. {card.Text} Карта идёт в руку. " + HandLine(Me));
                    }
                    else Talk($"{CapWord(card.Kind)}: {card.Name}. {card.Text} Карта идёт в руку. " + HandLine(0));
                    EndTurn();
                    break;
            }
            Flush();
        }
        private static string CapWord(MKind kind) => kind switch
        { MKind.Item => "Вещь", MKind.OneShot => "Одноразовая карта", MKind.Klass => "Класс", MKind.Rase => "Раса", MKind.Curse => "Проклятие", _ => "Монстр" };
        private string CombatOptions() => "В бой — клавиша Жэ, позвать на помощь — Аш, бежать — Эр, сыграть одноразовое — Пэ.";

        /// <summary>Смывка: вместо открытия двери вытянуть карту сокровищ.</summary>
        private void Loot()
        {
            // Loot takes a treasure instead of a door; it is allowed only in the Kick phase and
            // always ends the turn.
            if (_over) return;
            if (!(_turn == Me)) { Whisper(Me, "Сейчас ходит не вы."); return; }
            if (_phase != Phase.Kick) { Whisper(Me, "В бою смывки нет: сначала разберитесь с монстром."); return; }
            var card = Draw(_treasure, door: false);
            if (card == null) { Talk("Сокровищница пуста."); EndTurn(); return; }
            _hand[Me].Add(card);
            CueMe(GameCue.GetCard);
            if (_online)
            {
                Talk($"{CapName(Me)} делает смывку и берёт карту. " + $"У {CapName(Me)} в руке {CardsOf(_hand[Me].Count)}.");
                Whisper(Me, "Смывка: " + Cell(card) + ". Карта идёт в руку. " + HandLine(Me));
            }
            else Talk("Смывка: " + Cell(card) + ". Карта идёт в руку. " + HandLine(0));
            EndTurn();
            Flush();
        }

        /// <summary>Решить бой: сравнить силы и побить или нет монстра.</summary>
        private void FightNow()
        {
            // Resolves the seat's own fight by comparing force with MonsterPower. A loss only
            // reports the gap and leaves the fight open for one-shots, help or running.
            if (_over) return;
            if (_monster == null) { Whisper(Me, "Сейчас никто не бьётся."); return; }
            if (!(_monsterSeat == Me)) { Whisper(Me, "Это чужой бой — смотрите его, а монстра усилить можно подлянкой."); return; }
            // Power is level plus worn bonuses plus one for a fighter class; spent one-shots and
            // the helper's Power are added on top. Level 3 with +2 and +1 gear, a fighter class, a
            // +2 one-shot and a helper of 4 gives 13.
            int force = Power(Me) + _spent.Sum(c => c.Bonus) + (_helper >= 0 ? Power(_helper) : 0);
            // Ties go to the monster: force must be strictly greater, so 12 against 12 does not
            // win.
            if (force > MonsterPower) Win(Me);
            else
            {
                CueMe(GameCue.Attack);
                Whisper(Me, $"Ваша сила {Num(force)}, у монстра {Num(MonsterPower)} — монстр сильнее. " +
                    "Можно сыграть одноразовое (Пэ), позвать на помощь (Аш) или бежать (Эр).");
            }
            Flush();
        }

        private void Win(int seat)
        {
            // NewGame increments _games, so a mismatch after a LevelUp means the continue prompt
            // has already started a fresh game, and this method must stop without touching it.
            int serial = _games; // партия могла кончиться прямо в бою — тогда после неё решать уже нечего
            // The one-shots in _spent are the fighter's, whoever the fighter is.
            int force = Power(seat) + _spent.Sum(c => c.Bonus) + (_helper >= 0 ? Power(_helper) : 0);
            CueTo(seat, GameCue.Success);
            Talk($"{CapName(seat)} побил монстра: сила {Num(force)}, у монстра {Num(MonsterPower)}.");
            if (_jabbed) Talk("Подлянка не помогла — монстр всё равно побит.");
            // Draws as many treasures as the monster gives and stops early only when Draw returns
            // null.
            int count = _monster!.Treasure;
            var loot = new List<MCard>();
            for (int i = 0; i < count; i++)
            {
                var c = Draw(_treasure, door: false);
                if (c == null) break;
                loot.Add(c);
            }
            // Помощнику — его доля, победителю — остальное.
            if (_helper >= 0)
            {
                // The helper's share is capped by the loot actually drawn and taken from the
                // front; a share of 1 from three cards leaves two for the winner.
                int share = Math.Min(_share, loot.Count);
                if (share > 0)
                {
                    var taken = new List<MCard>();
                    for (int i = 0; i < share; i++) { _hand[_helper].Add(loot[0]); taken.Add(loot[0]); loot.RemoveAt(0); }
                    Talk($"{CapName(_helper)} берёт свою долю: сокровищ {Num(share)}.");
                    if (_online) { Whisper(_helper, "Ваша доля: " + CardList(taken) + ". " + HandLine(_helper)); Flush(); }
                }
                // A helper whose race grows by helping levels up even with a zero share; that
                // level can end the game, hence the same serial check as after the winner's level.
                if (MunchkinSets.GrowsByHelping(_rase[_helper])) { LevelUp(_helper, "раса растёт, когда выручает других"); if (_over || _games != serial) return; }
            }
            _hand[seat].AddRange(loot);
            // The beaten monster is added to the discard tally before the fight state is cleared.
            if (_monster != null) _discarded++;
            _monster = null; _monsterSeat = -1; _boost = 0; _helpAsked = -1;
            if (_online) Whisper(seat, "Ваша добыча: " + CardList(loot) + ". " + HandLine(seat));
            else Talk(seat == 0 ? "Добыча: " + CardList(loot) + "." : $"{CapName(seat)} забирает: " + CardList(loot) + ".");
            // Loot is spoken before the level-up, so the announcements stay in order even if
            // LevelUp ends the game.
            Flush();
            LevelUp(seat, "монстр побит");
            // EndTurn runs only if the game goes on; it also clears _helper, _share and the spent
            // one-shots.
            if (_over || _games != serial) return;
            EndTurn();
        }

        private void LevelUp(int seat, string why)
        {
            // Levels cap at ten: a seat already there gains nothing, and the step that reaches ten
            // ends the game for that seat at once.
            if (_lvl[seat] >= 10) { Talk(CapName(seat) + " уже на десятом уровне."); return; }
            _lvl[seat]++;
            Talk($"{CapName(seat)} растёт: теперь {Num(_lvl[seat])} {Lv(_lvl[seat])} — {why}.");
            if (_lvl[seat] >= 10) { _over = true; Finish(seat); }
        }

        /// <summary>
        /// Cards joined by semicolons with their full descriptions; an empty list is spoken as
        /// nothing.
        /// </summary>
        private string CardList(List<MCard> cards) => cards.Count == 0 ? "ничего" :
            string.Join("; ", cards.Select(Cell));

        /// <summary>Сбежать от монстра: бросок кубика, и если проиграл — достаётся как из двери.</summary>
        private void Run()
        {
            // Running from the seat's own fight: a d6 roll must reach 5, or 4 when the class is
            // nimble or any worn item counts as light feet, so the odds are two or three in six.
            if (_over) return;
            if (_monster == null) { Whisper(Me, "Сейчас никто не бьётся."); return; }
            if (!(_monsterSeat == Me)) { Whisper(Me, "Это чужой бой."); return; }
            int roll = _rng.Next(6) + 1;
            bool nimble = MunchkinSets.Nimble(_klass[Me]) || Worn(Me).Any(c => MunchkinSets.LightFeet(c.Name));
            int need = nimble ? 4 : 5;
            if (_online) Talk($"{CapName(Me)} бежит. Бросок кубика: {Num(roll)}, нужно {Num(need)}."); else Talk($"Бросок кубика: {Num(roll)}. Нужно {Num(need)}.");
            // Every run attempt adds one to the discard tally, whether or not it escapes.
            _discarded++;
            if (roll >= need)
            {
                CueMe(GameCue.MenuMove);
                Talk(_online ? (nimble ? $"{CapName(Me)} уходит — лёгкие ноги помогли. Ход закончен." : $"{CapName(Me)} уходит от монстра. Ход закончен.") : (nimble ? "Ушли — лёгкие ноги помогли. Ход закончен." : "Ушли! Ход закончен."));
                _monster = null; _monsterSeat = -1; _helpAsked = -1;
                EndTurn();
            }
            else
            {
                CueMe(GameCue.Attack);
                Talk(_online ? CapName(Me) + " не уходит от монстра!" : "Не ушли!");
                // The bad stuff is read first, because _monster is cleared before ApplyBad runs.
                var bad = _monster.Bad;
                _monster = null; _monsterSeat = -1; _helpAsked = -1;
                ApplyBad(bad, Me, "монстр догнал");
                EndTurn();
            }
            Flush();
        }

        /// <summary>Неприятность: уровень, вещь, карта из руки или пропуск хода.</summary>
        private void ApplyBad(BadStuffEffect bad, int seat, string why)
        {
            // Мудрый класс отменяет первую неприятность за партию — у каждого игрока своя.
            if (MunchkinSets.Sage(_klass[seat]) && !_sageUsed[seat])
            {
                // The flag survives class changes within a game, so dropping and retaking a Sage
                // class does not grant another cancel.
                _sageUsed[seat] = true;
                CueTo(seat, GameCue.GetCard);
                Talk(CapName(seat) + " — " + _klass[seat] + ": неприятность отменяется. Это можно сделать раз за партию.");
                return;
            }
            // Level lowers the level but never below 1, Item discards the best worn item, Turn
            // marks the next turn to be skipped, and any other kind discards a random card from
            // the hand.
            switch (bad)
            {
                case BadStuffEffect.Level:
                    if (_lvl[seat] > 1) { _lvl[seat]--; Talk($"{CapName(seat)} теряет уровень: теперь {Num(_lvl[seat])} {Lv(_lvl[seat])}."); }
                    else Talk(CapName(seat) + " и так на первом уровне — терять нечего.");
                    break;
                case BadStuffEffect.Item:
                    var lost = TakeBest(seat);
                    Talk(lost == null ? CapName(seat) + " ничего не носит — терять нечего." : CapName(seat) + " теряет вещь: " + lost.Name + ".");
                    break;
                case BadStuffEffect.Turn:
                    _skip[seat] = true;
                    Talk(CapName(seat) + " пропустит следующий ход.");
                    break;
                default: // карта из руки
                    if (_hand[seat].Count == 0)
                    {
                        Talk(CapName(seat) + " сбрасывает карту из руки, но рука пуста.");
                        break;
                    }
                    // A random index over the whole hand, so every card is equally likely to go.
                    int j = _rng.Next(_hand[seat].Count);
                    var dropped = _hand[seat][j];
                    _hand[seat].RemoveAt(j);
                    _discarded++;
                    Talk(CapName(seat) + " сбрасывает карту из руки: " + dropped.Name + ".");
                    break;
            }
            // Keeps the seat's cursor inside a hand that may have shrunk; an empty hand leaves it
            // at 0.
            _sel[seat] = Math.Clamp(_sel[seat], 0, Math.Max(0, _hand[seat].Count - 1));
            Talk($"Неприятность сработала: {MunchkinSets.BadWords(bad)} ({why}).");
        }

        /// <summary>Отобрать у игрока самую ценную надетую вещь.</summary>
        private MCard? TakeBest(int seat)
        {
            // Picks the highest-bonus worn item. Ties keep the first one met in Worn order (head,
            // body, feet, then hands), because only a strictly greater bonus replaces it.
            MCard? best = null;
            string place = "";
            foreach (var c in Worn(seat)) if (best == null || c.Bonus > best.Bonus) best = c;
            if (best == null) return null;
            // The slot is found by card Id, checked in the same order, and that slot is the one
            // emptied.
            if (_head[seat]?.Id == best.Id) place = "head";
            else if (_body[seat]?.Id == best.Id) place = "body";
            else if (_feet[seat]?.Id == best.Id) place = "feet";
            else place = "hands";
            switch (place)
            {
                case "head": _head[seat] = null; break;
                case "body": _body[seat] = null; break;
                case "feet": _feet[seat] = null; break;
                // Removes every hand item that shares that Id.
                default: _hands[seat].RemoveAll(c => c.Id == best.Id); break;
            }
            _discarded++;
            return best;
        }

        // ===================== помощь и бой дальше =====================

        /// <summary>Позвать на помощь. В своём бою — другой игрок соглашается за долю сокровищ и добавляет свою силу.
        /// В чужом — ваша сила предлагается бойцу за одно сокровище.</summary>
        private void AskHelp()
        {
            // Offline help. When the human fights, bots are tried in seat order and the first that
            // passes all three refusal checks joins; when a bot fights, the human's own power is
            // offered and accepted unless the checks below refuse it. Online play goes to
            // AskHelpOnline.
            if (_over || _monster == null) { Whisper(Me, "Сейчас никто не бьётся — помощь ни к чему."); return; }
            if (_online) { AskHelpOnline(); return; }
            if (_monsterSeat == 0)
            {
                if (_helper >= 0) { Talk($"{CapName(_helper)} уже помогает вам в этом бою."); return; }
                // Shortfall plus one point; zero or less means the human already wins outright, as
                // monster 10 against force 11 gives 0.
                int need = MonsterPower - (Power(0) + _spent.Sum(c => c.Bonus)) + 1;
                if (need <= 0) { Talk("Вы и так сильнее монстра — помощь не нужна."); return; }
                for (int s = 1; s < _n; s++)
                {
                    // A bot wants one treasure, and only from monsters that give two or more.
                    int share = _monster.Treasure >= 2 ? 1 : 0;
                    if (share == 0 && !MunchkinSets.GrowsByHelping(_rase[s]))
                    {
                        Talk($"{CapName(s)} отказывается: монстр даёт сокровищ всего {Num(_monster.Treasure)}, делить нечего.");
                        continue;
                    }
                    // Refuses when even the combined power would not strictly exceed the monster.
                    if (Power(s) + Power(0) + _spent.Sum(c => c.Bonus) <= MonsterPower)
                    {
                        Talk($"{CapName(s)} отказывается: его сила {Num(Power(s))} — вместе всё равно меньше.");
                        continue;
                    }
                    // Bots refuse to help a human at level 9 or more.
                    if (_lvl[0] >= 9)
                    {
                        Talk($"{CapName(s)} отказывается: «Ты и так на пороге победы — помогать не стану».");
                        continue;
                    }
                    _helper = s;
                    // A bot that joined only because its race grows by helping still takes one
                    // treasure.
                    _share = Math.Max(1, share);
                    _host.Cue(GameCue.GetCard);
                    Talk($"{CapName(s)} соглашается за {ShareWords(_share)}. " +
                        $"Вместе {Num(Power(0) + _spent.Sum(c => c.Bonus) + Power(s))}, у монстра {Num(MonsterPower)}. Жэ — в бой.");
                    Flush();
                    return;
                }
                Talk("Помогать никто не хочет.");
                Flush();
                return;
            }
            // The human offers help in a bot's fight; the combined power checked here leaves out
            // the bot's spent one-shots.
            if (_helper == 0) { Talk("Вы уже помогаете в этом бою."); return; }
            int seat = _monsterSeat;
            int mine = Power(seat) + Power(0);
            if (mine <= MonsterPower)
            {
                Talk($"Ваша помощь не спасёт: вместе {Num(mine)}, у монстра {Num(MonsterPower)}. " +
                    "А вот подлянка (Эн) им точно не понравится.");
                Flush();
                return;
            }
            // At level 9 or more, the human's offer is withdrawn for monsters that give fewer than
            // two treasures.
            if (_lvl[0] >= 9 && _monster.Treasure < 2)
            {
                Talk("Манчкин своего не упустит: вам предложили слишком мало за помощь на пороге победы.");
                Flush();
                return;
            }
            _helper = 0;
            _share = 1;
            _host.Cue(GameCue.GetCard);
            Talk($"{CapName(seat)} принимает помощь: ваша сила {Num(Power(0))} за одно сокровище. " +
                (MunchkinSets.GrowsByHelping(_rase[0]) ? $"Раса {_rase[0]} за помощь даст вам уровень. " : ""));
            Flush();
        }

        /// <summary>Помощь по сети: боец зовёт по очереди тех, кто ещё не отказал, а остальные игроки
        /// сами предлагают свою силу; отвечают клавишами Аш и Пробел.</summary>
        private void AskHelpOnline()
        {
            // Online help runs on _helpAsked, _offerFrom and _refused: the fighter asks one seat
            // at a time, any other seat may volunteer, and answers come through Handle's Space and
            // h keys into AnswerHelp or AnswerOffer.
            int me = Me; int seat = _monsterSeat;
            int spent = _spent.Sum(c => c.Bonus);
            if (me == seat)
            {
                // A pending volunteer offer is read back to the fighter first, so it can be
                // answered.
                if (_offerFrom >= 0)
                {
                    int h = _offerFrom;
                    Whisper(me, $"{CapName(h)} предлагает помощь: сила {Num(Power(h))}. " +
                        $"Вместе {Num(Power(me) + spent + Power(h))}, у монстра {Num(MonsterPower)}. " +
                        "Аш — принять, Пробел — отказать.");
                    CueMe(GameCue.YourTurn);
                }
                else if (_helper >= 0) Whisper(me, $"{CapName(_helper)} уже помогает вам в этом бою.");
                else if (_helpAsked >= 0) Whisper(me, $"Ждём ответа: {CapName(_helpAsked)}.");
                else if (MonsterPower - (Power(me) + spent) + 1 <= 0) Whisper(me, "Вы и так сильнее монстра — помощь не нужна.");
                else
                {
                    // Asks the lowest-numbered seat that is neither the fighter nor in _refused;
                    // each refusal adds to _refused, so repeated calls move down the table.
                    for (int s = 0; s < _n; s++)
                    {
                        if (s == me || _refused.Contains(s)) continue;
                        // Online, the share is one treasure only for monsters giving two or more;
                        // otherwise the helper joins with no share.
                        int share = _monster!.Treasure >= 2 ? 1 : 0;
                        _helpAsked = s; _helpShare = share;
                        Talk($"{CapName(me)} зовёт на помощь: {CapName(s)}. " +
                            (share > 0 ? $"Доля — {ShareWords(share)}." : "Сокровище у монстра всего одно — доли не будет.") +
                            " Аш — помочь, Пробел — отказать.");
                        CueTo(s, GameCue.YourTurn);
                        return;
                    }
                    Whisper(me, "Звать больше некого: все отказали.");
                }
            }
            else if (_offerFrom == me) Whisper(me, "Хозяин боя ещё думает над вашим предложением.");
            else if (_helper == me) Whisper(me, "Вы уже помогаете в этом бою.");
            else if (_helpAsked == me) Whisper(me, $"{CapName(seat)} ждёт вашего ответа: Аш — помочь, Пробел — отказать.");
            else if (_refused.Contains(me)) Whisper(me, "Вы уже отказали в этом бою.");
            else
            {
                // The volunteer becomes _offerFrom, and Handle then limits the fighter's keys to
                // answering it.
                _offerFrom = me;
                int mine = Power(seat) + spent + Power(me);
                Talk($"{CapName(me)} предлагает помощь: вместе получится {Num(mine)}, у монстра {Num(MonsterPower)}. " +
                    "Хозяин боя решает — Аш принимает, Пробел отказывает.");
                CueTo(seat, GameCue.YourTurn);
            }
        }

        /// <summary>
        /// Answer from the seat that was asked; any other seat is ignored. The pending request is
        /// cleared before either outcome.
        /// </summary>
        private void AnswerHelp(bool agree)
        {
            int me = Me; int seat = _monsterSeat;
            if (_helpAsked != me) return;
            int share = _helpShare;
            _helpAsked = -1; _helpShare = 0;
            if (!agree)
            {
                // A refusal is remembered for this fight, so the fighter's next call skips this
                // seat.
                _refused.Add(me);
                Talk($"{CapName(me)} отказывает в помощи: {CapName(seat)} бьётся сам.");
                CueTo(seat, GameCue.Attack);
                return;
            }
            // Accepting sets helper and share from the request; Win later gives the helper the
            // first cards of the loot.
            _helper = me; _share = share;
            Talk($"{CapName(me)} идёт в помощь {(share > 0 ? "за " + ShareWords(share) : "без доли — сокровище у монстра одно")}. " +
                $"Вместе {Num(Power(seat) + _spent.Sum(c => c.Bonus) + Power(me))}, у монстра {Num(MonsterPower)}. " +
                "Хозяин боя бьётся — клавиша Жэ.");
            if (MunchkinSets.GrowsByHelping(_rase[me])) Talk($"Раса {_rase[me]} за помощь даст {CapName(me)} уровень.");
            CueTo(seat, GameCue.YourTurn);
        }

        /// <summary>
        /// The fighter's answer to a volunteer; it does nothing unless the caller is the fighter
        /// and an offer is pending.
        /// </summary>
        private void AnswerOffer(bool agree)
        {
            int me = Me;
            if (_offerFrom < 0 || me != _monsterSeat) return;
            int from = _offerFrom; _offerFrom = -1;
            if (!agree)
            {
                _refused.Add(from);
                Talk($"{CapName(me)} отказывается от помощи {CapName(from)}.");
                CueTo(from, GameCue.Attack);
                return;
            }
            // The share is decided on acceptance from the monster's treasure: one for two or more,
            // otherwise none.
            int share = _monster != null && _monster.Treasure >= 2 ? 1 : 0;
            _helper = from; _share = share;
            Talk($"{CapName(me)} принимает помощь: {CapName(from)} вступает в бой {(share > 0 ? "за " + ShareWords(share) : "без доли")}. " +
                $"Вместе {Num(Power(me) + _spent.Sum(c => c.Bonus) + Power(from))}, у монстра {Num(MonsterPower)}.");
            if (MunchkinSets.GrowsByHelping(_rase[from])) Talk($"Раса {_rase[from]} за помощь даст {CapName(from)} уровень.");
            CueTo(me, GameCue.YourTurn);
        }

        /// <summary>Подкинуть в чужой бой одноразовую карту: монстр сильнее на два. За это манчкинов не любят.</summary>
        private void Jab()
        {
            // Jab into another seat's fight: it spends the first one-shot in the hand, not the
            // selected card, and raises the monster by two whatever that card's bonus is.
            if (_over || _monster == null) { Whisper(Me, "Подлянка нужна в бою, а боя нет."); return; }
            if (_monsterSeat == Me) { Whisper(Me, "В своём бою подлянку не подкидывают."); return; }
            int idx = _hand[Me].FindIndex(c => c.Kind == MKind.OneShot);
            if (idx < 0) { Whisper(Me, "Подлянки нет: нужна одноразовая карта в руке."); return; }
            var card = _hand[Me][idx];
            _hand[Me].RemoveAt(idx);
            _discarded++;
            // _boost accumulates, so two jabs make the monster four stronger; it is reset when a
            // turn starts or ends.
            _boost += 2;
            _jabbed = true;
            _sel[Me] = Math.Clamp(_sel[Me], 0, Math.Max(0, _hand[Me].Count - 1));
            CueMe(GameCue.PlaceCard);
            Talk(_online ? $"Подлянка! {CapName(Me)} подкидывает {card.Name}: монстр становится сильнее на два — " +
                    $"его сила теперь {Num(MonsterPower)}. Манчкины такое запоминают." : $"Подлянка! {card.Name} летит в бой: монстр становится сильнее на два — " +
                    $"его сила теперь {Num(MonsterPower)}. Манчкины такое запоминают.");
            Flush();
        }

        /// <summary>Бот иногда портит ход человеку подлянкой.</summary>
        private void BotsJab()
        {
            // Offline bots jab the human only from difficulty 2: at difficulty 2 once the human is
            // level 7 or more, at difficulty 3 from level 5.
            if (_level <= 1 || _lvl[0] < (_level == 2 ? 7 : 5)) return;
            // The chance is 4 in 10 at difficulty 2 and 7 in 10 at difficulty 3; a bot jab costs
            // the bots no card.
            if (_rng.Next(10) < (_level == 2 ? 4 : 7))
            {
                _boost += 2;
                _jabbed = true;
                _host.Cue(GameCue.Attack);
                Talk("Компьютер подкидывает монстру два очка: теперь его сила " + Num(MonsterPower) + ".");
            }
        }

        /// <summary>
        /// A one-based numbered list of card names for spoken hand summaries.
        /// </summary>
        private string HandLine(int s)
        {
            var hand = _hand[s];
            if (hand.Count == 0) return "Рука пуста.";
            var parts = new List<string>();
            for (int i = 0; i < hand.Count; i++) parts.Add(Num(i + 1) + " — " + hand[i].Name);
            return "В руке: " + string.Join("; ", parts) + ".";
        }

        /// <summary>
        /// Returns the selected card after clamping the cursor, which can point past a hand that
        /// shrank elsewhere; returns null for an empty hand.
        /// </summary>
        private MCard? Sel()
        {
            var hand = _hand[Me];
            if (hand.Count == 0) return null;
            _sel[Me] = Math.Clamp(_sel[Me], 0, hand.Count - 1);
            return hand[_sel[Me]];
        }

        private void MoveSel(int delta)
        {
            if (!Act()) return;
            var hand = _hand[Me];
            if (hand.Count == 0) { Whisper(Me, "Рука пуста."); return; }
            // Wraps around at both ends: with three cards, moving up from the first lands on the
            // third, since (0 - 1 + 3) % 3 is 2.
            _sel[Me] = (_sel[Me] + delta + hand.Count) % hand.Count;
            CueMe(GameCue.MenuMove);
            Whisper(Me, CardSel(hand[_sel[Me]]) + ". " + HandLine(Me));
            Flush();
        }
        /// <summary>
        /// Spoken line for the selected card, numbered from one and ending with the key that acts
        /// on it; items also say whether they are already worn.
        /// </summary>
        private string CardSel(MCard c) => c.Kind switch
        {
            MKind.Item => $"{Num(_sel[Me] + 1)}: {c.Name}, плюс {Num(c.Bonus)} к силе, {SlotWords(c.Slot)}" + (c.TwoHands ? ", занимает обе руки" : "") +
                (Worn(Me).Any(w => w.Id == c.Id) ? " — уже надето" : ", Энтер или У надевает"),
            MKind.OneShot => $"{Num(_sel[Me] + 1)}: {c.Name}, плюс {Num(c.Bonus)} в бою, Пэ играет",
            MKind.Klass => $"{Num(_sel[Me] + 1)}: класс {c.Name}. {c.Text} Энтер принимает класс",
            MKind.Rase => $"{Num(_sel[Me] + 1)}: раса {c.Name}. {c.Text} Энтер принимает расу",
            _ => Num(_sel[Me] + 1) + ": " + Cell(c)
        };

        /// <summary>Надеть выбранную вещь из руки: оружие в руки, доспех на тело, шлем на голову, сапоги на ноги.
        /// Вещь того же места уходит в сброс.</summary>
        private void Wear()
        {
            // Equips the selected item. Non-items go to Use and already worn items are refused;
            // head, body and feet replace their slot, and hand items may first push out weaker
            // hand items. The worn card then leaves the hand.
            if (!Act()) return;
            var card = Sel();
            if (card == null) { Whisper(Me, "Рука пуста — надевать нечего."); return; }
            if (card.Kind != MKind.Item) { Use(); return; }
            var hand = _hand[Me];
            if (Worn(Me).Any(c => c.Id == card.Id)) { Whisper(Me, card.Name + " уже надето."); return; }
            MCard? replaced = null;
            switch (card.Slot)
            {
                // A replaced slot item only goes to the discard tally; it does not return to the
                // hand.
                case MSlot.Head: replaced = _head[Me]; _head[Me] = card; if (replaced != null) _discarded++; break;
                case MSlot.Body: replaced = _body[Me]; _body[Me] = card; if (replaced != null) _discarded++; break;
                case MSlot.Feet: replaced = _feet[Me]; _feet[Me] = card; if (replaced != null) _discarded++; break;
                default:
                    // Руки: однорукая вещь занимает одну руку, двуручная — две; слабейшие уходят в сброс.
                    var need = card.TwoHands ? 2 : 1;
                    // Lowest-bonus hand items are dropped until the new item fits. Only the first
                    // dropped item is reported as replaced, even if two leave for a two-handed
                    // weapon. Nothing is dropped for an item that can never fit.
                    while (HandCap(Me) >= need && HandCap(Me) - _hands[Me].Sum(c => c.TwoHands ? 2 : 1) < need && _hands[Me].Count > 0)
                    {
                        // Worked case: with capacity 2 holding +1 and +3 one-handers, equipping a
                        // two-handed +4 drops the +1, then the +3, and reports the +1.
                        var dropped = _hands[Me].OrderBy(c => c.Bonus).First();
                        _hands[Me].Remove(dropped);
                        _discarded++;
                        replaced ??= dropped;
                    }
                    // Too little room remains when the item needs more hand units than the race
                    // allows, such as a two-handed item with capacity 1.
                    if (HandCap(Me) - _hands[Me].Sum(c => c.TwoHands ? 2 : 1) < need)
                    {
                        Whisper(Me, "Руки заняты: сначала снимите что-нибудь.");
                        return;
                    }
                    _hands[Me].Add(card);
                    break;
            }
            // Removed by Id only after the item is placed, so a refused hand item stays in the
            // hand.
            hand.RemoveAll(c => c.Id == card.Id);
            _sel[Me] = Math.Clamp(_sel[Me], 0, Math.Max(0, hand.Count - 1));
            CueMe(GameCue.Equip);
            Talk(_online
                ? $"{CapName(Me)} надевает: {card.Name}, плюс {Num(card.Bonus)}. Сила бойца теперь {Num(Power(Me))}." + (replaced != null ? " " + replaced.Name + " уходит в сброс." : "")
                : $"Надел: {card.Name}, плюс {Num(card.Bonus)}. Ваша сила теперь {Num(Power(Me))}." + (replaced != null ? " " + replaced.Name + " уходит в сброс." : ""));
            Flush();
        }

        /// <summary>Сыграть выбранную карту клавишей ввод: одноразовая добавляет силу в бою,
        /// класс и раса принимаются, вещь надевается.</summary>
        private void Use()
        {
            // Acts on the selected card by kind: class and race replace the current one and the
            // card is discarded, items go to Wear, and one-shots work only in the seat's own
            // fight, where they join _spent.
            var card = Sel();
            if (!Act()) return;
            if (card == null) { Whisper(Me, "Рука пуста."); return; }
            switch (card.Kind)
            {
                case MKind.Klass:
                    // Taking a class with the same name is refused, so the card stays in the hand.
                    if (_klass[Me] == card.Name) { Whisper(Me, "Класс " + card.Name + " уже при вас."); return; }
                    _hand[Me].RemoveAll(c => c.Id == card.Id);
                    _discarded++;
                    _klass[Me] = card.Name;
                    CueMe(GameCue.PlaceCard);
                    Talk(_online ? $"{CapName(Me)} надевает класс {card.Name}: {card.Text} Сила бойца теперь {Num(Power(Me))}." : $"Класс {card.Name}: {card.Text} Ваша сила теперь {Num(Power(Me))}.");
                    break;
                case MKind.Rase:
                    if (_rase[Me] == card.Name) { Whisper(Me, "Раса " + card.Name + " уже при вас."); return; }
                    _hand[Me].RemoveAll(c => c.Id == card.Id);
                    _discarded++;
                    _rase[Me] = card.Name;
                    CueMe(GameCue.PlaceCard);
                    Talk(_online ? $"{CapName(Me)} принимает расу {card.Name}: {card.Text} В руках помещается {Num(HandCap(Me))} {It(HandCap(Me))}." : $"Раса {card.Name}: {card.Text} Теперь в руках помещается {Num(HandCap(Me))} {It(HandCap(Me))}.");
                    break;
                case MKind.Item:
                    Wear();
                    return;
                case MKind.OneShot:
                    if (_monster == null || !(_monsterSeat == Me)) { Whisper(Me, "Одноразовые играются в своём бою: сначала найдите монстра."); return; }
                    _hand[Me].RemoveAll(c => c.Id == card.Id);
                    // Spent one-shots count in FightNow, Win, Hint and SayFight until the turn
                    // ends.
                    _spent.Add(card);
                    _discarded++;
                    CueMe(GameCue.PlaceCard);
                    Talk(_online ? $"{CapName(Me)} играет {card.Name}: плюс {Num(card.Bonus)}. Сила в этом бою {Num(Power(Me) + _spent.Sum(c => c.Bonus))} против {Num(MonsterPower)}. Жэ — в бой." : $"{card.Name}: плюс {Num(card.Bonus)}. Ваша сила в этом бою {Num(Power(Me) + _spent.Sum(c => c.Bonus))} против {Num(MonsterPower)}. Жэ — в бой.");
                    break;
                default:
                    Whisper(Me, card.Name + " — это карта монстра, она в руке не играется.");
                    return;
            }
            _sel[Me] = Math.Clamp(_sel[Me], 0, Math.Max(0, _hand[Me].Count - 1));
            Flush();
        }

        // ===================== речь =====================

        private void SayTable()
        {
            // Reports each seat's level, power, class, race, hand size and gear, privately to the
            // asking seat.
            if (_lvl.Length == 0) { Whisper(Me, "Партия ещё не началась."); return; }
            var parts = new List<string>();
            for (int s = 0; s < _n; s++)
            {
                var worn = Worn(s).ToList();
                string gear = worn.Count == 0 ? "ничего не надето" : string.Join(", ", worn.Select(w => w.Name + " плюс " + Num(w.Bonus)));
                parts.Add($"{CapName(s)}: уровень {Num(_lvl[s])}, сила {Num(Power(s))}, {(string.IsNullOrEmpty(_klass[s]) ? "класса нет" : "класс " + _klass[s])}, {(string.IsNullOrEmpty(_rase[s]) ? "расы нет" : "раса " + _rase[s])}, " +
                    $"в руке {CardsOf(_hand[s].Count)}, надето: {gear}");
            }
            CueMe(GameCue.MenuMove);
            Whisper(Me, "Что на столе. " + string.Join(". ", parts) + ".");
            Flush();
        }

        private void SayHand()
        {
            var hand = _hand[Me];
            CueMe(GameCue.MenuMove);
            if (hand.Count == 0) { Whisper(Me, "Ваша рука пуста."); Flush(); return; }
            var parts = new List<string>();
            for (int i = 0; i < hand.Count; i++) parts.Add(Num(i + 1) + " — " + Cell(hand[i]));
            Whisper(Me, $"Ваша рука: {CardsOf(hand.Count)}. " + string.Join("; ", parts) + ". Выбрана карта номер " + Num(_sel[Me] + 1) + ".");
            Flush();
        }

        /// <summary>
        /// Game number, set, every level, the fight and discard tallies and the elapsed time.
        /// </summary>
        private void SayScore()
        {
            var parts = new List<string>();
            for (int s = 0; s < _n; s++) parts.Add(CapName(s) + " — " + Num(_lvl[s]));
            CueMe(GameCue.MenuMove);
            Whisper(Me, $"Партия номер {Num(_games)}. Набор {MunchkinSets.Name(_set)}. Уровни: {string.Join(", ", parts)}. " +
                $"Боёв — {Num(_fights)}, в сбросе {CardsOf(_discarded)}, время {Time()}. " +
                "Кто первым дойдёт до десятого уровня, тот и победил.");
            Flush();
        }

        private void SayFight()
        {
            if (_monster == null) { Whisper(Me, "Боя нет: никто ни с кем не бьётся."); Flush(); return; }
            // Force here leaves out the helper, whose power is spoken separately.
            int force = Power(_monsterSeat) + _spent.Sum(c => c.Bonus);
            string helper = _helper >= 0 ? $", помогает {Name(_helper)} с силой {Num(Power(_helper))}" : ", помощников нет";
            Whisper(Me, $"Бой: {CapName(_monsterSeat)} — сила {Num(force)}, монстр {_monster.Name} — сила {Num(MonsterPower)}{helper}. " +
                (_jabbed ? "В бой подкинуто усиление, монстр сильнее. " : "") + "За победу монстр даёт сокровищ: " + Num(_monster.Treasure) + ", и уровень.");
            Flush();
        }

        private void Hint()
        {
            // Advice by situation: in the seat's own fight it compares force, with and without all
            // one-shots in hand, to the monster; in another's fight it checks whether this seat's
            // help would tip the balance; outside fights it points to the best item in hand.
            if (_lvl.Length == 0) { Whisper(Me, "Партия ещё не началась."); Flush(); return; }
            if (_monster != null && _monsterSeat == Me)
            {
                int force = Power(Me) + _spent.Sum(c => c.Bonus);
                // plays sums every one-shot in the hand; force 8 against 10 with one-shots worth 3
                // suggests playing them, and without them the gap spoken is 10 - 8 + 1 = 3.
                int plays = _hand[Me].Where(c => c.Kind == MKind.OneShot).Sum(c => c.Bonus);
                if (force > MonsterPower) Whisper(Me, "Вы сильнее — бейтесь: Жэ.");
                else if (force + plays > MonsterPower)
                    Whisper(Me, $"Одноразовыми картами вы дотягиваете до победы: у вас их на {Num(plays)}. Сыграйте Пэ и бейтесь.");
                else Whisper(Me, $"Своими силами не вытянуть: не хватает {Num(MonsterPower - force + 1)}. " +
                    "Зовите на помощь (Аш) или бегите (Эр).");
            }
            else if (_monster != null)
            {
                // Help is suggested when the fighter's force plus this seat's power beats the
                // monster.
                int wanted = Power(_monsterSeat) + _spent.Sum(c => c.Bonus) + Power(Me);
                Whisper(Me, wanted > MonsterPower ? $"Монстр сильнее бойца — предложите помощь (Аш) и возьмите долю, либо подкиньте подлянку (Эн)."
                    : "Боец справляется сам — помогать ему невыгодно.");
            }
            else
            {
                // Bonus of the strongest item in hand, or 0 when there is none.
                int weapon = _hand[Me].Where(c => c.Kind == MKind.Item).OrderByDescending(c => c.Bonus).FirstOrDefault()?.Bonus ?? 0;
                Whisper(Me, "Откройте дверь (Бэ) или сделайте смывку (Тэ). " +
                    (weapon > 0 ? $"В руке есть вещь на плюс {Num(weapon)} — наденьте её (У), пока не начался бой." : "Вещей в руке нет — сокровища появятся со смывки.") +
                    $" Ваша сила {Num(Power(Me))}, уровень {Num(_lvl[Me])}.");
            }
            Flush();
        }

        /// <summary>
        /// Rounds elapsed seconds and splits off minutes: 125.4 s is spoken as 2 min 5 s, and under
        /// a minute only seconds are spoken.
        /// </summary>
        private string Time() { int sec = (int)Math.Round(_time), m = sec / 60; sec %= 60; return m > 0 ? $"{m} мин {sec} с" : $"{sec} с"; }

        /// <summary>
        /// Ends the game and pays out: the winner gets 10 points and 12 coins, and each other seat
        /// gets its level as points, at least 1, and 1 coin. Online every seat is paid and told
        /// privately; offline only seat 0 is paid. The host then asks about another game, and yes
        /// starts NewGame.
        /// </summary>
        private void Finish(int winner)
        {
            _over = true;
            if (_online)
            {
                for (int s = 0; s < _n; s++)
                {
                    bool w = s == winner;
                    CueTo(s, w ? GameCue.Success : GameCue.Failure);
                    Whisper(s, w ? $"Партия окончена: {CapName(s)} доходит до десятого уровня и побеждает! Время {Time()}, боёв {Num(_fights)}."
                        : $"Партия окончена: {CapName(winner)} доходит до десятого уровня первым. {CapName(s)} — уровень {Num(_lvl[s])}. Время {Time()}, боёв {Num(_fights)}.");
                    // Flushed per seat, so each seat hears the result before its award is
                    // recorded.
                    Flush();
                    _host.AwardTo(s, GameId, w ? 10 : System.Math.Max(1, _lvl[s]), w ? 12 : 1,
                        w ? "выигранная партия в манчкина" : "проигранная партия в манчкина", w ? 1 : 0, 0, w ? 0 : 1);
                }
                Talk("Победитель — " + CapName(winner) + ".");
                Flush();
                _host.Status(Status);
                _host.AskContinue("Сыграть ещё партию в манчкина?", ok =>
                {
                    if (ok) { NewGame(); Flush(); }
                    else { _host.Say("Выходим из манчкина.", true); _host.Exit(); }
                });
                return;
            }
            bool won = winner == 0;
            int points = won ? 10 : System.Math.Max(1, _lvl[0]);
            int coins = won ? 12 : 1;
            _host.Cue(won ? GameCue.Success : GameCue.Failure);
            Talk(won ? $"Партия окончена: вы дошли до десятого уровня и победили! Время {Time()}, боёв {Num(_fights)}."
                : $"Партия окончена: {CapName(winner)} доходит до десятого уровня первым. Вы на {Num(_lvl[0])} {Lv(_lvl[0])}. " +
                  $"Время {Time()}, боёв {Num(_fights)}.");
            Talk($"Очков {Num(points)}, монет {Num(coins)}.");
            Flush();
            _host.AwardPoints(GameId, points, coins, won ? "выигранная партия в манчкина" : "проигранная партия в манчкина",
                won ? 1 : 0, 0, won ? 0 : 1);
            _host.Status(Status);
            _host.AskContinue("Сыграть ещё партию в манчкина?", ok =>
            {
                if (ok) { NewGame(); Flush(); }
                else { _host.Say("Выходим из манчкина.", true); _host.Exit(); }
            });
        }

        // ===================== ввод =====================

        public void Key(GameKey k)
        {
            // Keys are ignored until Start has sized the arrays; every handled key ends with one
            // Flush.
            if (_lvl.Length == 0) return;
            Handle(k);
            Flush();
        }

        /// <summary>
        /// Routes a key. Online, a pending help question limits the answering seat to Space and h,
        /// so neither the asked seat nor a fighter holding an offer can do anything else until
        /// answering.
        /// </summary>
        private void Handle(GameKey k)
        {
            // Помощь решается между игроками: «Аш» и «Пробел» — ответ за того, кому её предложили.
            if (_online && (_helpAsked == Me || (_offerFrom >= 0 && Me == _monsterSeat)))
            {
                if (k.Code == KeyCode.Space)
                {
                    if (_helpAsked == Me) AnswerHelp(false); else AnswerOffer(false);
                    return;
                }
                if (k.Code == KeyCode.Char && char.ToLowerInvariant(k.Ch) == 'h')
                {
                    if (_helpAsked == Me) AnswerHelp(true); else AnswerOffer(true);
                    return;
                }
                Whisper(Me, "Сейчас решается помощь: Аш — согласиться, Пробел — отказать.");
                Flush();
                return;
            }
            // Arrow keys move the hand cursor, Enter acts on the card, and Space passes the turn
            // (inside the lock above it declines instead).
            if (k.Code == KeyCode.Up) { MoveSel(-1); return; }
            if (k.Code == KeyCode.Down) { MoveSel(1); return; }
            if (k.Code == KeyCode.Enter) { Use(); return; }
            if (k.Code == KeyCode.Space) { Pass(); return; }
            if (k.Code == KeyCode.F2) { SayTable(); return; }
            if (k.Code == KeyCode.F3) { SayHand(); return; }
            if (k.Code == KeyCode.F4) { SayScore(); return; }
            if (k.Code == KeyCode.F5) { Hint(); return; }
            if (k.Code == KeyCode.F7) { SayFight(); return; }
            if (k.Code == KeyCode.Help || k.Code == KeyCode.F1) { Whisper(Me, Help); return; }
            if (k.Code != KeyCode.Char) return;
            // Letters are lower-cased with the invariant culture, so capitals work too; h has no
            // Cyrillic twin here.
            switch (char.ToLowerInvariant(k.Ch))
            {
                case 'b' or 'б': KickDoor(); break;
                case 't' or 'т': Loot(); break;
                case 'g' or 'ж': FightNow(); break;
                case 'r' or 'р': Run(); break;
                case 'h': AskHelp(); break;
                case 'u' or 'у': Wear(); break;
                case 'p' or 'п': Use(); break;
                case 'n' or 'н': Jab(); break;
                // d also reads the table, the same as F2.
                case 'd': SayTable(); break;
            }
        }

        /// <summary>Закончить ход без сокровищ.
        /// В бою так не уйдёшь: надо решить его или сбежать.</summary>
        private void Pass()
        {
            // Ends the turn without treasure; only the seat on turn may do this, and only outside
            // a fight.
            if (_over) return;
            if (_turn != Me) { Whisper(Me, "Сейчас ходит не вы."); return; }
            if (_phase == Phase.Fight) { Whisper(Me, "От боя так просто не уйти: бейте (Жэ) или бегите (Эр)."); return; }
            Talk(_online ? $"{CapName(Me)} пропускает ход без сокровищ." : "Ход закончен без сокровищ.");
            EndTurn();
            Flush();
        }

        // ===================== время и компьютер =====================

        public void Tick(double dt)
        {
            // Time keeps counting after the game ends, until NewGame resets it; bots act only
            // offline and only on a bot's turn.
            _time += dt;
            if (_over || _lvl.Length == 0) return;
            // По сети нет компьютера: чужой ход ведёт игрок за своим столом.
            if (_online) return;
            // Ход человека не торопится: он решает в свой темп.
            if (_turn == 0) return;
            // Countdown of the bot delay: the tick that takes it to zero or below runs BotStep at
            // once, so with 0.1 s left a 0.25 s tick acts this tick.
            if (_botAt > 0) { _botAt -= dt; if (_botAt > 0) return; }
            if (_turn != 0) BotStep();
        }

        /// <summary>
        /// One bot action per call: in Kick it opens a door and resolves it fully; in Fight it
        /// wins, plays one one-shot and waits, or runs. Each action resets _botAt, so the next one
        /// comes after a pause.
        /// </summary>
        private void BotStep()
        {
            int k = _turn;
            // Default pause before the following step; the branches below shorten or lengthen it.
            _botAt = 1.3;
            if (_phase == Phase.Kick)
            {
                var card = Draw(_door, door: true);
                if (card == null) { EndTurn(); Flush(); return; }
                if (card.Kind == MKind.Monster)
                {
                    _monster = card; _monsterSeat = k; _phase = Phase.Fight; _fights++;
                    _botAt = 1.8; // дайте глазами увидеть монстра
                    _host.Cue(GameCue.Alarm);
                    Talk($"{CapName(k)} открывает дверь: {Cell(card)}. Его сила {Num(Power(k))}.");
                }
                else if (card.Kind == MKind.Curse)
                {
                    _discarded++;
                    Talk($"{CapName(k)} открывает дверь: проклятие {card.Name}. {card.Text}");
                    ApplyBad(card.Bad, k, "проклятие");
                    EndTurn();
                }
                else
                {
                    // Bots adopt a drawn class or race at once, replacing the current one, instead
                    // of keeping the card in hand.
                    if (card.Kind is MKind.Klass or MKind.Rase)
                    {
                        if (card.Kind == MKind.Klass) _klass[k] = card.Name; else _rase[k] = card.Name;
                        _discarded++;
                        Talk($"{CapName(k)} открывает дверь: {CapWord(card.Kind).ToLowerInvariant()} {card.Name}. {card.Text}");
                    }
                    else
                    {
                        _hand[k].Add(card);
                        Talk($"{CapName(k)} открывает дверь: {CapWord(card.Kind).ToLowerInvariant()} {card.Name}. Карта идёт в руку.");
                    }
                    // После карты дверь ещё берёт смывку — так игра идёт заметно быстрее.
                    var extra = Draw(_treasure, door: false);
                    if (extra != null) { _hand[k].Add(extra); Talk("Смывка: " + extra.Name + "."); }
                    EndTurn();
                }
                Flush();
                return;
            }
            // Бой: бот побьёт, если вытянет, сыграет своё одноразовое или сбежит.
            int power = Power(k) + _spent.Sum(c => c.Bonus);
            // Nonzero when the best one-shot alone would tip the fight; bots at difficulty 1 never
            // check.
            int neededHelp = 0;
            if (_level >= 2)
            {
                var best = _hand[k].Where(c => c.Kind == MKind.OneShot).OrderByDescending(c => c.Bonus).FirstOrDefault();
                // Worked case: power 7 against 9 with a +3 one-shot gives 10, so the card is
                // played; the next step sees power 10 and wins.
                if (best != null && power + best.Bonus > MonsterPower) neededHelp = best.Bonus;
            }
            // Win also adds any helper's power and gives the helper its share, even when the bot
            // would have won alone.
            if (power > MonsterPower) { Win(k); Flush(); return; }
            if (neededHelp > 0)
            {
                var card = _hand[k].Where(c => c.Kind == MKind.OneShot).OrderByDescending(c => c.Bonus).First();
                _hand[k].RemoveAll(c => c.Id == card.Id);
                _discarded++;
                Talk($"{CapName(k)} играет {card.Name}: плюс {Num(card.Bonus)}.");
                _spent.Add(card);
                // A short pause, so the played card is heard before the bot weighs the fight
                // again.
                _botAt = 0.5;
                Flush();
                return;
            }
            // With a helper the bot wins only while the combined power still beats the monster:
            // a jab may have raised it since the helper agreed.
            if (_helper >= 0 && power + Power(_helper) > MonsterPower) { Win(k); Flush(); return; }
            // Сбежать: бросок кубика.
            int roll = _rng.Next(6) + 1;
            // The same escape roll as Run: 5 or more, or 4 when nimble.
            bool nimble = MunchkinSets.Nimble(_klass[k]) || Worn(k).Any(c => MunchkinSets.LightFeet(c.Name));
            int need = nimble ? 4 : 5;
            Talk($"{CapName(k)} не осилит монстра и бежит. Бросок: {Num(roll)}, нужно {Num(need)}.");
            _discarded++;
            if (roll >= need)
            {
                // On escape the monster stays set until EndTurn clears the fight state.
                Talk($"{CapName(k)} уходит без добычи.");
            }
            else
            {
                var bad = _monster!.Bad;
                _monster = null; _monsterSeat = -1;
                ApplyBad(bad, k, "монстр догнал");
            }
            EndTurn();
            Flush();
        }

        // ===================== рисование =====================

        public void Render(IVisualSurface s, double time)
        {
            // Draws the table only after Start: one row per seat with the seat on turn
            // highlighted, then a monster box or the phase line, then the viewer's hand.
            if (_lvl.Length == 0) return;
            s.Clear(0xFF141A20);
            s.Text(s.Width / 2, 12, "Манчкин — " + MunchkinSets.Name(_set), 0xFFF0E6C8, 20, true, true);
            double y = 46;
            for (int s2 = 0; s2 < _n; s2++)
            {
                bool side = s2 == _turn;
                s.Text(16, y, $"{CapName(s2)}  ур. {_lvl[s2]}  сила {Power(s2)}", side ? 0xFFFFE08A : 0xFFB8C4CE, 15, bold: side);
                s.Text(320, y, string.IsNullOrEmpty(_klass[s2]) ? "—" : _klass[s2], 0xFF9FB4C4, 13);
                s.Text(430, y, string.IsNullOrEmpty(_rase[s2]) ? "—" : _rase[s2], 0xFF9FB4C4, 13);
                s.Text(540, y, $"рука {_hand[s2].Count}", 0xFF8FA8BC, 13);
                if (_skip[s2]) s.Text(650, y, "пропуск", 0xFFCC8888, 13);
                y += 24;
            }
            y += 8;
            // монстр или ход
            if (_monster != null)
            {
                s.Rect(12, y, s.Width - 24, 52, 0xFF4A2020, 0xFF8A4040);
                s.Text(24, y + 8, "Монстр: " + _monster.Name, 0xFFFFB0A0, 16, bold: true);
                s.Text(24, y + 28, $"сила {MonsterPower}   награда {_monster.Treasure}   бьётся: {CapName(_monsterSeat)}", 0xFFD8C8C0, 13);
                y += 64;
            }
            else
            {
                s.Text(16, y, _phase == Phase.Kick ? "Ход: открыть дверь (Бэ) или смывка (Тэ)" : "Бой идёт", 0xFFA8C0B0, 14);
                y += 32;
            }
            // рука выделенного игрока
            s.Rect(12, y, s.Width - 24, 120, 0xFF1C242C, 0xFF3A4652);
            s.Text(24, y + 6, "Рука:", 0xFFE0E8F0, 14, bold: true);
            y += 26;
            // The hand shown belongs to the local seat (Me online, seat 0 offline), so other hands
            // are not drawn.
            int who = _online ? Me : 0;
            // At most the first five cards are drawn; the cursor highlight shows only while it is
            // among them.
            for (int i = 0; i < _hand[who].Count && i < 5; i++)
            {
                var card = _hand[who][i];
                bool side = i == _sel[who];
                string badge = card.Kind switch { MKind.Item => $"+{card.Bonus}", MKind.OneShot => $"+{card.Bonus} раз", MKind.Klass => "класс", MKind.Rase => "раса", _ => "" };
                s.Text(32, y, $"{i + 1}. {card.Name}  {badge}", side ? 0xFFFFE08A : 0xFFC0CCD8, 14, bold: side);
                y += 20;
            }
        }

        // ===================== разное =====================

        public void Dispose() { _said.Clear(); _spent.Clear(); _door.Clear(); _treasure.Clear(); }

        /// <summary>
        /// Only two phases: once a fight ends, StartTurn or EndTurn always sets the phase back to
        /// Kick.
        /// </summary>
        enum Phase { Kick, Fight }
    }
}
