/*
 * Runs a game of Durak for the host. It has a fixed description (rules text, options and key
 * actions) and a nested Session that holds one match. Every key press goes through Key and Handle.
 * A key either reads the hand, table or opponents aloud for the seat that pressed it, or makes a
 * move through Play, CardAction or Pass. Moves go through Apply, and a finished trick ends in
 * TakeCards or Bito and then EndRound, which refills hands, checks for the end and rotates the
 * attacker and defender. Advance then plays the computer's moves offline or announces the turn
 * online, and all queued speech reaches the host only in Flush.
 */
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Durak;

/// <summary>
/// "Дурак": классическая карточная игра, подкидной и переводной, от двух до четырёх
/// игроков — против компьютера или по сети. По сети каждый слышит только свою руку,
/// а стол и колода общие; ходовые клавиши принимаются только в свой ход.
/// </summary>
public sealed class DurakGame : IGameModule
{
    /// <summary>
    /// AwardPoints and AwardTo receive this key when results are reported, and Id returns the same
    /// value.
    /// </summary>
    public const string GameId = "durak";

    public string Id => GameId;

    /// <summary>
    /// Fixed description that the host lists and reads. Rules is the spoken summary and
    /// RulesForSighted is a longer version split into headed sections with line breaks. HasBot and
    /// Online are both set while HotSeatAllowed is off, which matches Start turning a hot-seat
    /// setup into a game against the computer.
    /// </summary>
    public GameInfo Info { get; } = new GameInfo
    {
        Id = "durak",
        Title = "Дурак",
        Author = "Студия Пример",
        Summary = "Карточная игра на тридцать шесть карт: подкидной или переводной, от двух до четырёх игроков.",
        MinPlayers = 1,
        MaxPlayers = 4,
        Genres = new[] { "карты", "классика" },
        MinLevel = 1,
        HasBot = true,
        HotSeatAllowed = false,
        Online = true,
        Rules =
            "Играют колодой из тридцати шести карт. Одна масть козырная — она бьёт любую "
            + "другую. Каждому сдают по шесть карт. Один игрок атакует, другой защищается: "
            + "атакующий кладёт карту, защищающийся обязан побить её старшей картой той же "
            + "масти или козырем. Козырь бьёт любую некозырную карту, а козырь бьётся только "
            + "старшим козырем. Пока не отбито, атакующий может подкинуть ещё карту того же "
            + "достоинства, что уже лежит на столе. Если защищающийся отбил всё, атакующий "
            + "говорит «бито», и карты уходят в отбой, а защищающийся становится атакующим. "
            + "Если защищающийся не может или не хочет бить, он говорит «беру» и забирает "
            + "все карты со стола. После розыгрыша игроки добирают карты до шести из колоды: "
            + "первым атакующий. Побеждает тот, кто первым остался без карт; кто остался с "
            + "картами — тот дурак. По сети за одним столом садятся живые игроки, до четырёх: "
            + "каждый слышит только свою руку, а стол и колода общие.",
        RulesForSighted =
            "ДУРАК\n\n" +
            "Колода и козырь\nТридцать шесть карт, от шестёрки до туза. Одна масть "
            + "объявляется козырной, её карта открывается снизу колоды. Козырь бьёт любую "
            + "некозырную карту; козырь бьётся только старшим козырем.\n\n" +
            "Раздача\nКаждому по шесть карт. Первым атакует игрок слева от сдающего — в "
            + "программе атакующий выбирается по жребию в начале партии.\n\n" +
            "Ход\nАтакующий кладёт карту. Защищающийся бьёт её старшей картой той же масти "
            + "или козырем. Пока карта не отбита, атакующий может подкинуть ещё карты того же "
            + "достоинства, что уже лежат на столе, — но не больше, чем карт у защищающегося, "
            + "и не больше шести за ход. Козыри подкидывать не принято, но правилами не "
            + "запрещено.\n\n" +
            "Конец хода\nЕсли защищающийся отбил все карты, атакующий говорит «бито» — карты "
            + "уходят в отбой, а защищающийся становится атакующим. Если защищающийся не может "
            + "или не хочет бить, он говорит «беру» и забирает все карты со стола в руку, а "
            + "атакующий ходит снова. После хода все добирают карты до шести из колоды, первым "
            + "атакующий.\n\n" +
            "Переводной дурак\nДополнительное правило: пока защищающийся не начал бить, он "
            + "может перевести ход, положив карту того же достоинства, что и карта атакующего. "
            + "Тогда атаковать начинает следующий игрок. Вдвоём переводить некому, поэтому это "
            + "правило работает втроём и вчетвером.\n\n" +
            "Победа\nПобеждает тот, кто первым остался без карт. Кто остался с картами, когда "
            + "все остальные вышли, — дурак.\n\n" +
            "Игра по сети\nОдин из игроков открывает стол на своём компьютере, остальные "
            + "подключаются по адресу — до четырёх человек. Игра идёт на компьютере хозяина "
            + "стола, все слышат одно и то же поле, но руку каждый слышит только свою: читать "
            + "чужие карты игра не даёт, называет лишь их число. Ход объявляется по имени, и "
            + "нажать ходовую клавишу может только тот, чей сейчас ход.\n\n" +
            "Управление\nСтрелка вправо и влево читают карты в руке по одной: игра называет "
            + "карту и её номер — «валет пик, первая из шести». Шифт со стрелкой перескакивает "
            + "с конца в начало и обратно. Стрелка вверх переводит чтение с руки на стол, а со "
            + "стола — на закрытые карты противников; стрелка вниз возвращает обратно. Внутри "
            + "каждой области работают те же стрелки влево-вправо.\n" +
            "Энтер играет выбранной картой: ходит, подкидывает или бьёт. Буква Эс — действие "
            + "карты: в переводном дураке карта сама либо бьёт противника, либо переводит ход; "
            + "если она умеет и то и другое, игра спросит — Энтер бьёт, Эс переводит. Пробел — "
            + "закончить ход: атакующий говорит «бито», защищающийся берёт карты со стола.\n" +
            "Буква Д читает козырь и сколько карт осталось в колоде. Буква А — сколько карт в "
            + "бите. Буква Ф раскладывает карты в руке по масти или по значению. Эф2 — стол, "
            + "Эф3 — рука, Эф4 — козырь, колода, отбой и счёт партий. Эскейп спросит "
            + "подтверждение, прежде чем выйти из партии.",
        Version = "0.7",
    };

    /// <summary>
    /// ReadOptions reads each option's value index through _setup.Get. Deck index 1 selects the
    /// long deck. Players index 0, 1 or 2 maps to two, three or four seats offline. Rules index 1
    /// asks for the transfer variant, which ReadOptions enables only with three or more seats.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new GameOption { Key = "deck", Title = "Колода", Values = new[] { "тридцать шесть карт, классика", "пятьдесят две карты" }, Default = 0, Note = "Классическая колода идёт от шестёрки до туза. В большой колоде есть двойки, тройки, четвёрки и пятёрки — партия длиннее, а козырей больше." },
        new GameOption
        {
            Key = "players", Title = "Сколько играют",
            Values = new[] { "вдвоём", "втроём", "вчетвером" }, Default = 0,
            Note = "Против компьютера свободные места занимают компьютеры. Втроём и вчетвером "
                 + "работает переводной дурак — есть кому перевести ход. По сети число мест решает стол: "
                 + "сколько игроков подключилось, столько и играет.",
        },
        new GameOption { Key = "rules", Title = "Правила", Values = new[] { "подкидной, классика", "переводной" }, Default = 0, Note = "Подкидной — классика: атакующий подкидывает карты того достоинства, что уже на столе. Переводной разрешает защищающемуся перевести ход на следующего игрока. Вдвоём переводить некому, поэтому правило заработает только втроём и вчетвером." },
    ];

    /// <summary>
    /// These are the key bindings shown to the host. Handle dispatches the same letters itself,
    /// accepting both the Latin and the Cyrillic character for each, and it matches the function
    /// keys by KeyCode.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Letter("trump", "Козырь", 'd', "Называет козырь и сколько карт осталось в колоде."),
        GameAction.Letter("discard", "Отбой", 'a', "Что уже ушло в отбой — битые карты этой партии."),
        GameAction.Letter("action", "Взять или положить карту", 's', "Защищающийся берёт карты, атакующий кладёт их на стол."),
        GameAction.Letter("sort", "Разложить руку", 'f', "Меняет порядок карт в руке: по достоинству, по мастям или как пришло."),
        GameAction.Letter("new", "Новая партия", 'n', ""),
        // Эф-клавиши читают стол, руку и счёт.
        GameAction.Special("table", "Что на столе", KeyCode.F2, ""),
        GameAction.Special("hand", "Свои карты", KeyCode.F3, ""),
        GameAction.Special("score", "Счёт партии", KeyCode.F4, ""),
    ];

    /// <summary>
    /// Each call builds a new Session bound to the given host, and the session keeps all match
    /// state in its own fields.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    // ------------------------------------------------------------------
    // Партия
    // ------------------------------------------------------------------
    private sealed class Session : IGameSession
    {
        /// <summary>
        /// The up arrow walks these reading areas in this order. MoveZone does arithmetic on their
        /// integer values 0, 1 and 2, so the member order matters.
        /// </summary>
        private enum Zone { Hand, Table, Opponents }

        /// <summary>
        /// The number of cards dealt to each seat, and the number Refill tops every hand up to
        /// while the deck lasts.
        /// </summary>
        private const int HandSize = 6;
        // За столом нельзя разложить больше карт, чем у защищающегося: шесть.
        private const int MaxTable = 6;

        private readonly IGameHost _host;
        /// <summary>
        /// Default seat names. Start overwrites every entry: seat 0 gets the host player's name and
        /// seats 1 to 3 get computer names. NameOf falls back to this array whenever it does not
        /// read the online player list.
        /// </summary>
        private readonly string[] _names = { "Первый игрок", "Второй игрок", "Третий игрок", "Четвёртый игрок" };
        /// <summary>
        /// Public speech collected during one key press or one run of computer moves. Flush joins
        /// it into a single utterance and empties it.
        /// </summary>
        private readonly List<string> _said = new();
        // Личные подсказки: слышит один тот, кому они адресованы (чужие руки).
        private readonly List<(int Seat, string Text)> _whisper = new();

        /// <summary>
        /// The draw pile. Take removes cards from index 0, so the last element, whose suit NewGame
        /// makes the trump, is the final card anyone draws.
        /// </summary>
        private List<PlayingCard> _deck = new();
        /// <summary>
        /// There are always four hands, whatever _players is. Dealing, refilling and end checks
        /// stop at _players, so unused seats keep empty lists.
        /// </summary>
        private readonly List<PlayingCard>[] _hands = { new(), new(), new(), new() };
        // Карты на столе: карта и отбита ли она.
        private readonly List<(PlayingCard Card, bool Beaten)> _table = new();
        // Карты, которыми защищающийся покрыл атакующие, — тоже лежат на столе.
        private readonly List<PlayingCard> _covers = new();
        /// <summary>
        /// Marks seats that emptied their hand after the deck ran out. Only CheckOver sets it and
        /// NewGame clears it. Next, OpponentsOf and EndRound's repairs skip these seats.
        /// </summary>
        private readonly bool[] _out = new bool[4];
        /// <summary>
        /// Host setup, copied in Start. A hot-seat setup has its Mode switched to "bot" there
        /// before the options are read.
        /// </summary>
        private GameSetup _setup = new();
        /// <summary>
        /// True only when the host reports an online setup with more than one connected player. It
        /// decides Me, whether messages are private or public, and whether turns are announced or
        /// played by the computer.
        /// </summary>
        private bool _online;
        /// <summary>
        /// Transfer rule flag. ReadOptions sets it only with three or more seats, and CanTransfer
        /// and TurnPrompt check it.
        /// </summary>
        private bool _transfer;
        /// <summary>
        /// Lowest rank passed to Cards.Deck: 6 builds the short deck and 2 the long one. DeckCount
        /// derives 36 or 52 from this value for the announcements.
        /// </summary>
        private int _deckLow = 6;
        private int _players = 2;
        /// <summary>
        /// Suit index of the trump, taken from the bottom card of the freshly shuffled deck.
        /// </summary>
        private int _trump;
        /// <summary>
        /// Seat indexes of the current attacker and defender. Acting chooses between them depending
        /// on whether an open card lies on the table, and EndRound and Apply rotate them.
        /// </summary>
        private int _attacker;
        private int _defender;
        /// <summary>Сколько карт было у защищающегося в начале хода: больше подкинуть нельзя.</summary>
        private int _handStart = HandSize;
        /// <summary>
        /// Cards taken into hands over the match, counting both attack cards and covers. SayScore
        /// reports it.
        /// </summary>
        private int _taken;
        /// <summary>
        /// Cards sent to the discard pile during this match. SayDiscard and SayScore read it, and
        /// NewGame resets it.
        /// </summary>
        private int _discarded;
        /// <summary>
        /// Tricks finished this match, counted in EndRound whether the trick ended in a take or in
        /// bito.
        /// </summary>
        private int _rounds;
        /// <summary>
        /// Offline win and loss totals for the local player. NewGame does not reset them, so they
        /// accumulate across matches in one session.
        /// </summary>
        private int _wins;
        private int _losses;
        // Счёт по местам — каждый игрок за столом слышит свой.
        private readonly int[] _seatWins = new int[4];
        /// <summary>
        /// Online tallies per seat, indexed like the host player list. Only OnlineOver increments
        /// them, and like the offline totals they survive NewGame.
        /// </summary>
        private readonly int[] _seatDraws = new int[4];
        private readonly int[] _seatLosses = new int[4];
        /// <summary>
        /// Set once CheckOver finds at most one seat still holding cards. It blocks the play keys,
        /// the bot loop and turn announcements until NewGame clears it.
        /// </summary>
        private bool _over;

        /// <summary>
        /// The host is the only dependency. Start must run before keys arrive, because it reads the
        /// setup, names the seats and deals.
        /// </summary>
        public Session(IGameHost host) => _host = host;

        // Чтение у каждого места своё: область и выбранная карта.
        private Zone CurZone { get => _zone[Me]; set => _zone[Me] = value; }
        /// <summary>
        /// Like CurZone above, these accessors read and write the per-seat arrays at index Me.
        /// Every cursor therefore belongs to whoever pressed the key, and offline that is always
        /// seat 0.
        /// </summary>
        private int HandAt { get => _handAt[Me]; set => _handAt[Me] = value; }
        private int TableAt { get => _tableAt[Me]; set => _tableAt[Me] = value; }
        private int OppAt { get => _oppAt[Me]; set => _oppAt[Me] = value; }
        /// <summary>
        /// Карта, о которой уже спросили, побить ею или перевести: второе Эс на ней
        /// переводит ход.
        /// </summary>
        private PlayingCard? Asked { get => _asked[Me]; set => _asked[Me] = value; }

        // Чтение по картам: стрелки читают их по одной, у каждого места своя позиция.
        private readonly Zone[] _zone = new Zone[4];
        private readonly int[] _handAt = new int[4];
        private readonly int[] _tableAt = new int[4];
        private readonly int[] _oppAt = new int[4];
        /// <summary>
        /// Remembers the card a defender was asked about in CardAction, so that a second S on the
        /// same card transfers. It is cleared when the hand cursor moves, when the sort order
        /// changes and when the seat plays a card in Apply.
        /// </summary>
        private readonly PlayingCard?[] _asked = new PlayingCard?[4];
        // Порядок руки у каждого места свой: по масти или по значению.
        private readonly bool[] _sortByRank = new bool[4];

        /// <summary>
        /// The seat this session acts for. Offline it is always 0. Online it is the host's seat
        /// clamped into 0.._players-1, so with three players a reported seat of 5 maps to seat 2.
        /// </summary>
        private int Me => _online ? Math.Clamp(_host.Seat, 0, _players - 1) : 0;
        /// <summary>
        /// True only while the match runs and the seat to act is Me. HandEntry uses it to mark
        /// playable cards, and Play, CardAction and Pass refuse moves without it.
        /// </summary>
        private bool MyTurn => !_over && Acting() == Me;

        /// <summary>
        /// Text for the host's status area. The role follows Acting, so it says the seat defends
        /// whenever an open card waits. Online it gives the shared deck size, and offline it gives
        /// the local hand size.
        /// </summary>
        public string Status
        {
            get
            {
                if (_over) return "Партия закончена — открыто окно продолжения";
                string role = Acting() == _defender ? "защищается" : "ходит";
                return _online
                    ? $"{NameOf(Acting())} {role}. Козырь {SuitName(_trump)}. В колоде карт: {_deck.Count}"
                    : $"{NameOf(Acting())} {role}. Козырь {SuitName(_trump)}. У вас карт: {_hands[Me].Count}";
            }
        }

        /// <summary>
        /// Built on every read, so the player count, deck size, trump and the transfer sentence
        /// always match the current options and deal.
        /// </summary>
        public string Help =>
            $"Дурак. Играют {PlayersWord}, колода {DeckCount} карт, козырь {SuitName(_trump)}. "
            + (_online ? "Игра идёт по сети: своя рука слышна только своему хозяину, стол и колода общие, "
               + "ход объявляется по имени и ходовые клавиши принимаются только в свой ход; "
               + "читать руку и стол можно и пока ходит другой. " : "")
            + (_transfer ? "Правила переводные: защищающийся может перевести ход. " : "")
            + "Стрелки влево и вправо читают карты по одной, вместе с номером в руке. "
            + "Стрелка вверх переводит чтение с руки на стол, а потом на закрытые карты противников, "
            + "стрелка вниз возвращает обратно. Энтер играет выбранной картой. Буква Эс — действие "
            + "карты: бьёт или переводит, а если карта умеет и то и другое, игра спросит, и повторное Эс переведёт. Пробел — закончить ход: «бито», когда вы атакуете и всё "
            + "отбито, или «беру», когда защищаетесь. Буква Д — козырь и сколько карт в колоде. "
            + "Буква А — сколько карт в бите. Буква Ф — разложить карты по масти или по значению. "
            + "Эф1 — эта справка. Эф2 — что на столе. Эф3 — ваши карты. Эф4 — козырь, колода и счёт. "
            + "Буква Н — новая партия. Эскейп спросит подтверждение, прежде чем выйти в список игр.";

        /// <summary>
        /// Order matters here. The setup and _online come first, then the options, then the names
        /// that depend on the seat count, and only then the deal, whose trump and roles the
        /// greeting names.
        /// </summary>
        public void Start()
        {
            _setup = _host.Setup;
            // Один за сетевым столом играет с компьютером, а не ждёт пустое место.
            _online = _setup.IsOnline && _host.Players.Count > 1;
            // Игра за одним компьютером вдвоём не поддерживается — вместо неё играют с компьютером.
            if (_setup.HotSeat) _setup.Mode = "bot";
            // ReadOptions needs _online already decided, because online it counts the connected
            // players instead of reading the players option.
            ReadOptions();
            // Seat 0 takes the host player's name. The loop below names seats 1 to 3 from
            // _players: with three players, seat 1 becomes "Компьютер 2" and seat 2 becomes
            // "Компьютер 3".
            _names[0] = _host.PlayerName;
            // Имя компьютера от числа игроков: «Компьютер» вдвоём, «Компьютер 2» дальше.
            for (int i = 1; i < 4; i++) _names[i] = _players == 2 ? "Компьютер" : "Компьютер " + (i + 1);
            // Deals the cards and picks the first attacker, so the greeting below can name the
            // trump, the attacker and the defender.
            NewGame();
            // The online greeting goes to everyone and lists every connected player. The offline
            // greeting addresses the local player by name.
            if (_online)
            {
                Talk($"Дурак по сети. За столом: {string.Join(", ", _host.Players)}. "
                    + $"Свою руку слышит только её хозяин. "
                    + $"Играем {PlayersWord}, колода {DeckCount} карт, козырь {SuitName(_trump)}. {RulesLine} "
                    + $"Каждому по шесть карт. Атакует {NameOf(_attacker)}, защищается {NameOf(_defender)}.");
                Talk("Стрелки влево и вправо читают карты с их номером, стрелка вверх уводит чтение "
                    + "на стол и к противникам. Энтер — сыграть картой, Эс — действие карты, "
                    + "пробел — закончить ход. Буква Д — козырь и колода, А — бито, Ф — разложить карты. "
                    + "Эф3 — прочитать свою руку. Эскейп спросит подтверждение перед выходом.");
            }
            else
                Talk($"{_names[0]}, дурак. Играем {PlayersWord}, колода {DeckCount} карт, козырь {SuitName(_trump)}. "
                    + $"{RulesLine} Каждому по шесть карт. Ходит {NameOf(_attacker)}, защищается {NameOf(_defender)}. "
                    + "Стрелки влево и вправо читают карты с их номером, стрелка вверх уводит чтение "
                    + "на стол и к противникам. Энтер — сыграть картой, Эс — действие карты, "
                    + "пробел — закончить ход. Буква Д — козырь и колода, А — бито, Ф — разложить карты. "
                    + "Эф3 — прочитать свою руку. Эскейп спросит подтверждение перед выходом.");
            _host.Status(Status);
            _host.Log("Новая партия в дурака.");
            // If a computer seat attacks first, Advance plays its moves now. Flush then voices the
            // greeting and those moves together.
            Advance();
            Flush();
        }

        /// <summary>
        /// Maps the lowest rank back to a card count: 2 gives 52 and any other value gives 36.
        /// </summary>
        private int DeckCount => _deckLow == 2 ? 52 : 36;

        /// <summary>
        /// Any count other than three or four is spoken as two players.
        /// </summary>
        private string PlayersWord => _players switch { 3 => "втроём", 4 => "вчетвером", _ => "вдвоём" } ;

        // ------------------------------------------------------------------
        // Параметры и раздача
        // ------------------------------------------------------------------

        private void ReadOptions()
        {
            // По сети число игроков задаёт стол: нельзя и позвать больше, чем подключилось.
            _players = _online ? Math.Clamp(_host.Players.Count, 2, 4)
                : _setup.Get("players", 0) switch { 1 => 3, 2 => 4, _ => 2 };
            // Deck option 1 starts the deck at rank 2; every other value keeps the 6-to-ace deck.
            _deckLow = _setup.Get("deck", 0) == 1 ? 2 : 6;
            // The transfer rule needs rules option 1 and at least three seats. With two seats the
            // option is kept but has no effect on play.
            _transfer = _setup.Get("rules", 0) == 1 && _players >= 3;
        }

        /// <summary>
        /// Reads the raw rules option rather than _transfer. A transfer choice with two players is
        /// therefore announced as falling back to the classic game.
        /// </summary>
        private string RulesLine => _setup.Get("rules", 0) == 1
            ? _players >= 3 ? "Правила переводные: защищающийся может перевести ход на следующего игрока."
                            : "Переводной дурак вдвоём не работает — переводить некому, играем подкидного."
            : "Правила подкидные: атакующий подкидывает карты того достоинства, что уже на столе.";

        /// <summary>
        /// Rebuilds the deck, hands, table and per-match counters. It keeps the win tallies, the
        /// reading zones and the sort choices, but moves every hand cursor back to the first card.
        /// </summary>
        private void NewGame()
        {
            _deck = Cards.Deck(_deckLow);
            Cards.Shuffle(_deck);
            // Козырь — масть карты, открытой снизу колоды.
            _trump = _deck[^1].Suit;
            // Clears all four seats, not only _players, so a smaller seat count leaves no stale
            // cards or out flags behind.
            for (int i = 0; i < 4; i++) { _hands[i].Clear(); _out[i] = false; }
            // Раздача по одной, как за столом.
            for (int r = 0; r < HandSize; r++)
                for (int p = 0; p < _players; p++)
                    _hands[p].Add(Take());
            // The table and its covers start empty, so Acting names the attacker until the first
            // card is laid.
            _table.Clear();
            _covers.Clear();
            // These three counters describe only the current match, unlike _wins and the seat
            // tallies.
            _rounds = _taken = _discarded = 0;
            for (int p = 0; p < 4; p++) _handAt[p] = 0;
            _over = false;
            // The first attacker is chosen at random among the active seats, and the defender is
            // the next seat clockwise.
            _attacker = System.Random.Shared.Next(_players);
            _defender = Next(_attacker);
            // CanAdd limits attack cards to this value. Every seat starts with six cards, and
            // Apply re-reads it when the first card of a trick is laid.
            _handStart = HandSize;
            // Each seat's hand is sorted by its own sort choice right after the deal.
            SortHands();
        }

        /// <summary>
        /// Draws the top card from index 0. Callers make sure the deck is not empty: Refill checks
        /// Count, and NewGame deals at most 24 cards from a deck of at least 36.
        /// </summary>
        private PlayingCard Take()
        {
            var card = _deck[0];
            _deck.RemoveAt(0);
            return card;
        }

        /// <summary>Следующий живой игрок по часовой стрелке — атакующий и защищающийся ходят по кругу.</summary>
        private int Next(int seat)
        {
            // Tries up to four following seats modulo _players and returns the first one not out.
            // Example: with three seats, from seat 2 with seat 0 out, candidate 0 is skipped and
            // seat 1 is returned.
            for (int i = 1; i <= 4; i++)
            {
                int candidate = (seat + i) % _players;
                if (!_out[candidate]) return candidate;
            }

            // Reached only when every tried seat is out. EndRound's repairs then see the defender
            // equal to the attacker.
            return seat;
        }

        // ------------------------------------------------------------------
        // Ввод
        // ------------------------------------------------------------------

        public void Key(GameKey k)
        {
            // Flush runs in finally, so speech queued during a partial move still reaches the
            // players when Handle returns early or throws.
            try { Handle(k); }
            finally { Flush(); }
        }

        /// <summary>
        /// Ходовые клавиши: по сети их принимают только в свой ход. Чтение, Эф-клавиши
        /// и Эскейп доступны всем в любой момент.
        /// </summary>
        private static bool ActionKey(GameKey k) => k.Code is KeyCode.Enter or KeyCode.Space
            || k.Code == KeyCode.Char && k.Ch is 's' or 'с';

        /// <summary>
        /// Routes one key for the seat Me. Navigation and reading keys work at any time. Play keys
        /// first pass the online turn gate and then their own checks for the end of the match and
        /// for MyTurn.
        /// </summary>
        private void Handle(GameKey k)
        {
            // По сети за столом несколько рук, и играть можно только в свой ход:
            // озвучка объявляет по имени, чей сейчас ход.
            if (_online && !_over && Acting() != Me && ActionKey(k))
            {
                // Online, Enter, Space and S from a seat that is not acting are refused here,
                // before any dispatch. Arrow and function keys fall through, so waiting players
                // can still browse.
                CueAsk(GameCue.Denied);
                ToAsk($"Сейчас ходит игрок {NameOf(Acting())} — дождитесь своего хода.");
                return;
            }

            switch (k.Code)
            {
                // These keys are swallowed without any cue or speech.
                case KeyCode.Tab: case KeyCode.Home: case KeyCode.End:
                case KeyCode.PageUp: case KeyCode.PageDown:
                case KeyCode.Backspace: case KeyCode.Delete:
                    return;

                case KeyCode.Escape:
                    // Queued speech is sent first, so it goes out before the exit line and the
                    // host's Exit call.
                    Flush();
                    _host.Say("Выходим из дурака.", true);
                    _host.Exit();
                    return;

                // Стрелки влево и вправо — по одной картам в руке; стрелка вверх переводит
                // чтение со своей руки на стол и дальше на чужие закрытые карты, стрелка
                // вниз обратно. Энтер — играть выбранной картой, Эс — действие карты (бить
                // или переводить), пробел — закончить ход.
                case KeyCode.Left: MoveReading(-1, k.Shift); return;
                case KeyCode.Right: MoveReading(1, k.Shift); return;
                // Up moves toward the opponents (+1) and down toward the hand (-1), matching the
                // Zone numbering. Shift allows wrapping past an edge.
                case KeyCode.Up: MoveZone(1, k.Shift); return;
                case KeyCode.Down: MoveZone(-1, k.Shift); return;
                case KeyCode.Enter:
                    // After the match, Enter and Space only point to the continue window and do
                    // not change state.
                    if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения."); return; }
                    Play();
                    return;
                case KeyCode.Space:
                    if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения."); return; }
                    Pass();
                    return;

                // Эф — что где на столе.
                case KeyCode.F2: SayTable(); return;
                case KeyCode.F3: SayHand(); return;
                case KeyCode.F4: SayScore(); return;

                // Ф1 — справка, общая клавиша всех игр.
                case KeyCode.F1: case KeyCode.Help: ToAsk(Help); return;

                // Character keys fall through to the letter switch below; any other key code is
                // ignored.
                case KeyCode.Char: break;
                default: return;
            }

            // Each letter is matched in both its Latin and its Cyrillic form.
            switch (k.Ch)
            {
                case 'd': case 'д': SayTrumpDeck(); return;
                case 'a': case 'а': SayDiscard(); return;
                case 's': case 'с': CardAction(); return;
                case 'f': case 'ф': SortToggle(); return;
                case 'n': case 'н':
                    // По сети новую партию начинает только хозяин стола.
                    if (_online && Me != 0)
                    {
                        CueAsk(GameCue.Denied);
                        ToAsk("Новую партию начинает хозяин стола.");
                        return;
                    }
                    _host.Cue(GameCue.Open);
                    // Unlike the continue window, this restarts even in the middle of a match. The
                    // tallies are kept, while the table, hands and counters are dealt afresh.
                    NewGame();
                    Talk($"Новая партия. Козырь {SuitName(_trump)}. " + $"Ходит {NameOf(_attacker)}, защищается {NameOf(_defender)}.");
                    _host.Status(Status);
                    _host.Log("Новая партия.");
                    // Advance lets computer seats move if one of them attacks first. Key's finally
                    // block then flushes the announcement and those moves together.
                    Advance();
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Чтение по картам: своя рука, стол и противники
        // ------------------------------------------------------------------

        /// <summary>Стрелка вправо и влево — по одной картам в области, где ты сейчас.</summary>
        private void MoveReading(int delta, bool throughEdge)
        {
            // Dispatches on the pressing seat's current zone; each zone keeps its own cursor.
            if (CurZone == Zone.Hand) MoveHand(delta, throughEdge);
            else if (CurZone == Zone.Table) MoveTable(delta, throughEdge);
            else MoveOpponent(delta, throughEdge);
        }

        /// <summary>
        /// Стрелка вверх и вниз переводит чтение из зоны в зону: с руки на стол, со стола
        /// на руки противников. У края без Шифта звучит отказ.
        /// </summary>
        private void MoveZone(int delta, bool throughEdge)
        {
            // Does arithmetic on the Zone value: 0 is the hand, 1 the table and 2 the opponents.
            // With Shift past an edge it wraps: -1 gives ((-1 % 3) + 3) % 3 = 2, the opponents,
            // and 3 gives 0, the hand.
            int to = (int)CurZone + delta;
            if (to < 0 || to > 2)
            {
                if (!throughEdge)
                {
                    CueAsk(GameCue.Denied);
                    ToAsk((to < 0 ? "Ниже руки ничего нет. " : "Выше противников ничего нет. ") + ZoneSpeech());
                    return;
                }

                to = ((to % 3) + 3) % 3;
            }

            // The new zone speaks its current entry right away, through ZoneSpeech, instead of
            // waiting for the first arrow press inside it.
            CurZone = (Zone)to;
            CueAsk(GameCue.Move);
            ToAsk(ZoneSpeech());
            _host.Status(Status);
        }

        /// <summary>Что прозвучит, когда переключишься на область: её текущая карта.</summary>
        private string ZoneSpeech() => CurZone switch
        {
            Zone.Hand => _hands[Me].Count == 0 ? "В руке нет карт." : "Рука. " + HandEntry(),
            Zone.Table => _table.Count == 0 ? "Стол пуст." : "Стол. " + TableEntry(),
            _ => OpponentSpeech(),
        };

        /// <summary>
        /// Reads seat 0's zone, not Me's. Only Render uses it, and Render draws seat 0's view.
        /// </summary>
        private string ZoneName => _zone[0] switch
        {
            Zone.Hand => "рука", Zone.Table => "стол", _ => "противники",
        };

        /// <summary>Стрелка вправо и влево — по одной картам в руке; у края без Шифта чтение останавливается.</summary>
        private void MoveHand(int delta, bool throughEdge)
        {
            // Moves the cursor one card. At an edge without Shift it stays put, plays the refusal
            // cue and repeats the current card.
            var hand = _hands[Me];
            if (hand.Count == 0) { ToAsk("В руке нет карт."); return; }
            int at = HandAt + delta;
            if (at < 0 || at >= hand.Count)
            {
                // Шифт перескакивает через край, без него звучит край руки.
                if (!throughEdge)
                {
                    CueAsk(GameCue.Denied);
                    ToAsk("Край руки. " + HandEntry());
                    return;
                }
                // The wrap keeps the index non-negative. With six cards, -1 gives (-1 % 6 + 6) % 6
                // = 5, the last card, and 6 gives 0.
                at = (at % hand.Count + hand.Count) % hand.Count;
            }

            HandAt = at;
            // Вопрос «побить или перевести» относился к прежней карте.
            Asked = null;
            CueAsk(GameCue.Move);
            ToAsk(HandEntry());
            _host.Status(Status);
        }

        /// <summary>
        /// Same edge and wrap rules as MoveHand, but over attack cards only. Covering cards kept in
        /// _covers are not listed.
        /// </summary>
        private void MoveTable(int delta, bool throughEdge)
        {
            if (_table.Count == 0) { ToAsk("Стол пуст."); return; }
            int at = TableAt + delta;
            if (at < 0 || at >= _table.Count)
            {
                if (!throughEdge)
                {
                    CueAsk(GameCue.Denied);
                    ToAsk("Край стола. " + TableEntry());
                    return;
                }
                // Same wrap formula, over the number of attack cards.
                at = (at % _table.Count + _table.Count) % _table.Count;
            }

            TableAt = at;
            CueAsk(GameCue.Move);
            ToAsk(TableEntry());
        }

        /// <summary>Стрелки вправо и влево — по противникам; с Шифтом через край.</summary>
        private void MoveOpponent(int delta, bool throughEdge)
        {
            // Opponents is rebuilt on every press, so the cursor counts positions among the seats
            // still in play, not seat numbers.
            var op = Opponents();
            if (op.Count == 0) { ToAsk("Противников нет."); return; }
            int at = OppAt + delta;
            if (at < 0 || at >= op.Count)
            {
                if (!throughEdge)
                {
                    CueAsk(GameCue.Denied);
                    ToAsk("Край. " + OpponentSpeech());
                    return;
                }
                // Wraps over the current opponent count, using the same formula as the hand.
                at = (at % op.Count + op.Count) % op.Count;
            }

            OppAt = at;
            CueAsk(GameCue.Move);
            ToAsk(OpponentEntry(op[at], at, op.Count));
        }

        /// <summary>
        /// Clamps the stored cursor as a side effect, because the hand can shrink after a play or
        /// grow after a take between presses.
        /// </summary>
        private string HandEntry()
        {
            var hand = _hands[Me];
            if (hand.Count == 0) return "В руке нет карт.";
            HandAt = Math.Clamp(HandAt, 0, hand.Count - 1);
            var card = hand[HandAt];
            // The warning is added whenever it is not Me's turn or the card fails IsLegal, so the
            // same card reads differently on one's own turn.
            return Numbered(card, HandAt, hand.Count) + (MyTurn && IsLegal(card) ? "" : " — сейчас ей не сходить");
        }

        private string TableEntry()
        {
            if (_table.Count == 0) return "Стол пуст.";
            // The table empties after every trick, so the saved position is clamped before use.
            TableAt = Math.Clamp(TableAt, 0, _table.Count - 1);
            var (card, beaten) = _table[TableAt];
            return Numbered(card, TableAt, _table.Count) + ", " + (beaten ? "отбита" : "не отбита");
        }

        /// <summary>Зашёл в области — читать сразу, а не ждать первого шага стрелкой.</summary>
        private string OpponentSpeech() => Opponents().Count == 0 ? "Противников нет." : "Противники. " + OpponentEntry();

        /// <summary>
        /// Clamps the opponent cursor because seats can drop out between presses, then reads the
        /// opponent at that position.
        /// </summary>
        private string OpponentEntry()
        {
            var op = Opponents();
            if (op.Count == 0) return "Противников нет.";
            OppAt = Math.Clamp(OppAt, 0, op.Count - 1);
            return OpponentEntry(op[OppAt], OppAt, op.Count);
        }

        /// <summary>Соперник и у него только число карт — сами они закрыты, пока он не сыграл.</summary>
        private string OpponentEntry(int seat, int at, int count) =>
            $"{NameOf(seat)}: карт {_hands[seat].Count}, карты закрыты, {at + 1} из {count}.";

        /// <summary>Карта и её номер: «дама пик, 2 из 6».</summary>
        private static string Numbered(PlayingCard c, int at, int count) =>
            $"{CardSpeech(c)}, {at + 1} из {count}";

        /// <summary>
        /// The opponent list is always taken from Me's point of view.
        /// </summary>
        private List<int> Opponents() => OpponentsOf(Me);

        /// <summary>Все, кроме этого места и вышедших.</summary>
        private List<int> OpponentsOf(int seat)
        {
            // Keeps seat order, skipping the given seat and every seat marked out.
            var result = new List<int>();
            for (int i = 0; i < _players; i++)
                if (i != seat && !_out[i]) result.Add(i);
            return result;
        }

        /// <summary>Кто сейчас ходит: атакующий — пока на столе нет непобитой карты, защищающийся — пока есть.</summary>
        private int Acting()
        {
            // The defender acts while any attack card is uncovered; otherwise the attacker acts,
            // including on an empty table.
            if (_table.Count > 0 && Unbeaten() != null) return _defender;
            return _attacker;
        }

        /// <summary>
        /// CanTransfer and TurnPrompt use this count to allow a transfer only before the first card
        /// has been covered.
        /// </summary>
        private int BeatenCount()
        {
            int count = 0;
            foreach (var (_, beaten) in _table) if (beaten) count++;
            return count;
        }

        /// <summary>
        /// Returns the first open attack card in table order. Defence always targets this one, so
        /// several open attacks are covered oldest first.
        /// </summary>
        private PlayingCard? Unbeaten()
        {
            foreach (var (card, beaten) in _table) if (!beaten) return card;
            return null;
        }

        /// <summary>
        /// Можно ли сейчас положить карту: защищающемуся — побить или перевести,
        /// атакующему — сходить или подкинуть.
        /// </summary>
        private bool IsLegal(PlayingCard c)
        {
            // Legality follows the seat that acts, not the seat asking. That is why HandEntry
            // combines it with MyTurn.
            if (Acting() == _defender) return CanBeat(c) || CanTransfer(c);
            return CanAdd(c);
        }

        /// <summary>
        /// Relies on PlayingCard.Beats with the trump suit, tested against the first open card
        /// only.
        /// </summary>
        private bool CanBeat(PlayingCard c)
        {
            if (Acting() != _defender) return false;
            var target = Unbeaten();
            return target != null && c.Beats(target.Value, _trump);
        }

        private bool CanTransfer(PlayingCard c)
        {
            // A transfer needs the rule on, the defender acting and no card covered yet, and the
            // card must match the open card's rank. Example: with 9 of clubs open and nothing
            // covered, a 9 of any suit transfers.
            if (!(Acting() == _defender && _transfer) || BeatenCount() != 0) return false;
            var target = Unbeaten();
            return target != null && c.Rank == target.Value.Rank;
        }

        /// <summary>
        /// Only the attacker may lay attack cards, and the checks run from the loosest case to the
        /// strictest.
        /// </summary>
        private bool CanAdd(PlayingCard c)
        {
            if (Acting() != _attacker) return false;
            // Any card may open an empty table.
            if (_table.Count == 0) return true;
            // Example: a defender who began the trick with four cards can face at most four attack
            // cards, even though MaxTable allows six.
            if (_table.Count >= MaxTable || _table.Count >= _handStart) return false;
            // Rank matching looks at attack cards in _table only; covering cards kept in _covers
            // are not compared.
            foreach (var (card, _) in _table) if (card.Rank == c.Rank) return true;
            return false;
        }

        private void Play()
        {
            // Refuses with the name of the seat that acts. Online, Handle has usually already
            // stopped this case.
            if (!MyTurn) { CueAsk(GameCue.Denied); ToAsk("Сейчас ходит " + NameOf(Acting()) + "."); return; }
            var hand = _hands[Me];
            if (hand.Count == 0) { ToAsk("В руке нет карт."); return; }
            // Reclamps because the hand may have changed since the cursor last moved.
            HandAt = Math.Clamp(HandAt, 0, hand.Count - 1);
            var card = hand[HandAt];
            if (!IsLegal(card))
            {
                CueAsk(GameCue.Denied);
                ToAsk(IllegalWhy(card));
                return;
            }
            // Passes transfer = false. A defender's card that cannot beat still goes to Apply's
            // transfer branch, and IsLegal lets such a card through only when CanTransfer holds.
            PlayCard(card, false);
        }

        /// <summary>Кладёт карту — хода, подкида или перевода — и передаёт его дальше.</summary>
        private void PlayCard(PlayingCard card, bool transfer)
        {
            // Always takes the card from Me's hand and hands it to Apply as the acting seat.
            // Callers have already checked MyTurn and legality.
            var hand = _hands[Me];
            int index = hand.IndexOf(card);
            // The card is looked up by value, so a stale card that is no longer in the hand is
            // ignored quietly.
            if (index < 0) return;

            hand.RemoveAt(index);
            // Keeps the cursor valid; when the hand empties it rests at 0.
            HandAt = Math.Clamp(HandAt, 0, Math.Max(0, hand.Count - 1));
            _host.Cue(GameCue.Open);
            // Acting is read before the card is applied, so the card counts for whoever was due to
            // play, and Advance then continues with the computer or the turn prompt.
            Apply(Acting(), card, transfer);
            Advance();
        }

        /// <summary>
        /// Эс — действие карты. Атакующему — то же, что Энтер. Защищающемуся карта
        /// бьёт или переводит; если она умеет и то и другое, игра спрашивает, а второе
        /// Эс на той же карте переводит ход.
        /// </summary>
        private void CardAction()
        {
            // The end-of-match and turn checks are repeated here because S reaches this method
            // directly, not through Play.
            if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения."); return; }
            if (!MyTurn) { CueAsk(GameCue.Denied); ToAsk("Сейчас ходит " + NameOf(Acting()) + "."); return; }
            var hand = _hands[Me];
            if (hand.Count == 0) { ToAsk("В руке нет карт."); return; }
            HandAt = Math.Clamp(HandAt, 0, hand.Count - 1);
            var card = hand[HandAt];
            // For the attacker, S behaves exactly like Enter.
            if (Acting() == _attacker) { Play(); return; }

            // Both abilities are tested against the first open card.
            bool beats = CanBeat(card), transfer = CanTransfer(card);
            // Only a card that can do both needs a question; Enter on such a card beats, because
            // Apply treats a beating card as a cover unless transfer is requested.
            if (beats && transfer)
            {
                // Второе Эс на той же карте переводит: Asked помнит, о какой карте спросили.
                if (Asked == card) PlayCard(card, true);
                else
                {
                    // Remembers the card, so a second S on it, with the cursor unmoved, transfers
                    // instead of asking again.
                    Asked = card;
                    CueAsk(GameCue.Update);
                    ToAsk(CardSpeech(card) + " может и побить, и перевести. Энтер — побить, Эс — перевести.");
                }
                return;
            }
            // When only one ability applies, transfer is true only for a pure transfer; a card
            // that can only beat is played with transfer false.
            if (beats || transfer) { PlayCard(card, transfer && !beats); return; }
            CueAsk(GameCue.Denied);
            ToAsk(IllegalWhy(card));
        }

        /// <summary>
        /// Gives the reason a card is refused. The defender branch relies on Acting, which names
        /// the defender only while an open card exists, so the target is not null there.
        /// </summary>
        private string IllegalWhy(PlayingCard c)
        {
            if (Acting() == _defender)
            {
                var target = Unbeaten();
                return CardSpeech(c) + " не бьёт " + CardSpeech(target!.Value) + ". Берите карты пробелом или выберите другую карту.";
            }
            // The attacker's reasons come in the order CanAdd checks them: the table limit, then
            // the defender's starting hand, then rank.
            if (_table.Count >= MaxTable) return "На столе уже шесть карт — больше подкидывать нельзя.";
            if (_table.Count >= _handStart) return "Больше не подкинуть: на столе уже столько карт, сколько было у защищающегося.";
            return CardSpeech(c) + " не подкинуть: на столе нет карты того же достоинства.";
        }

        /// <summary>
        /// Пробел — закончить ход. Атакующий говорит «бито», когда всё отбито, и карты
        /// уходят в отбой. Защищающийся говорит «беру» и забирает карты со стола.
        /// </summary>
        private void Pass()
        {
            // Space ends the trick for whichever role the pressing seat holds, once the turn check
            // passes.
            if (!MyTurn) { CueAsk(GameCue.Denied); ToAsk("Сейчас ходит " + NameOf(Acting()) + "."); return; }

            // The defender may take at any moment while a card is open, even one it could beat.
            if (Acting() == _defender)
            {
                CueAsk(GameCue.Update);
                TakeCards();
            }
            else
            {
                // «Бито» — только когда на столе есть карты и все отбиты.
                if (_table.Count == 0)
                {
                    // Bito on an empty table would end a trick with no cards, so the attacker is
                    // asked to lead first.
                    CueAsk(GameCue.Denied);
                    ToAsk("Стол пуст — сначала сходите картой.");
                    return;
                }
                if (Unbeaten() != null)
                {
                    CueAsk(GameCue.Denied);
                    ToAsk("Ещё не отбито — заканчивать ход рано. Дождитесь, когда защищающийся побьёт карту или возьмёт её.");
                    return;
                }
                CueAsk(GameCue.Update);
                // Ends the trick with every card covered, so the pile goes to the discard and the
                // roles rotate in EndRound.
                Bito();
            }
            // Runs after either outcome, so computer seats take their moves or the next human seat
            // hears the prompt.
            Advance();
        }

        /// <summary>Кладёт карту места на стол: отбивает, переводит, ходит или подкидывает.</summary>
        private void Apply(int seat, PlayingCard card, bool transfer = false)
        {
            // Any pending beat-or-transfer question for this seat is dropped once it plays a card.
            _asked[seat] = null;
            // The seat decides the branch: the defender covers or transfers, and anyone else leads
            // or adds a card.
            if (seat == _defender)
            {
                // Защищающийся кроет карту атакующего своей старшей картой.
                var target = Unbeaten();
                // A card that does not beat, or an explicit transfer, falls to the else branch and
                // is laid as a transfer.
                if (!transfer && target != null && card.Beats(target.Value, _trump))
                {
                    // Marks the first open entry equal to the target, which is the same card
                    // Unbeaten returned.
                    for (int i = 0; i < _table.Count; i++) if (!_table[i].Beaten && _table[i].Card == target.Value) { _table[i] = (_table[i].Card, true); break; }
                    // Covering cards are kept apart from _table, which holds only attack cards and
                    // their beaten flags.
                    _covers.Add(card);
                    Talk(_online ? $"{NameOf(seat)} отбивает {CardSpeech(target.Value)} — {CardSpeech(card)}."
                                 : $"{NameOf(seat)} отбил {CardSpeech(target.Value)} — {CardSpeech(card)}.");
                }
                else
                {
                    // Перевод: карта ложится на стол, защищающийся становится атакующим,
                    // а защищается следующий игрок.
                    _table.Add((card, false));
                    // The old defender becomes the attacker and the next live seat defends.
                    // _handStart is re-read for the new defender, so the add limit follows that
                    // seat's hand.
                    _attacker = _defender;
                    _defender = Next(_attacker);
                    _handStart = _hands[_defender].Count;
                    Talk(_online ? $"{NameOf(seat)} переводит — {CardSpeech(card)}. Теперь атакует {NameOf(_attacker)}, защищается {NameOf(_defender)}."
                                 : $"{NameOf(seat)} перевёл — {CardSpeech(card)}. Теперь атакует {NameOf(_attacker)}, защищается {NameOf(_defender)}.");
                }
            }
            else
            {
                // The add limit is fixed when the first attack card is laid, at the defender's
                // hand size at that moment.
                if (_table.Count == 0) _handStart = _hands[_defender].Count;
                _table.Add((card, false));
                Talk(_table.Count == 1 ? $"{NameOf(seat)} ходит — {CardSpeech(card)}." : $"{NameOf(seat)} подкидывает — {CardSpeech(card)}.");
            }
            // Every laid card is logged and refreshes the status line, whoever played it.
            _host.Log(NameOf(seat) + ": " + CardSpeech(card));
            _host.Status(Status);
        }

        /// <summary>Защищающийся забирает карты со стола в руку.</summary>
        private void TakeCards()
        {
            // Collects all attack cards and covers from the table into the defender's hand.
            int seat = _defender;
            // Example: two attack cards with one already covered give a pile of 3, and all three
            // go into the defender's hand.
            var pile = _table.Count + _covers.Count;
            foreach (var (card, _) in _table) _hands[seat].Add(card);
            _hands[seat].AddRange(_covers);
            // Counts toward the match total that SayScore reports.
            _taken += pile;
            Talk($"{NameOf(seat)} берёт {pile} {Plural(pile, "карту", "карты", "карт")}.");
            _table.Clear();
            _covers.Clear();
            // took: true keeps the attacker in place in EndRound.
            EndRound(took: true);
        }

        /// <summary>Все карты со стола уходят в отбой, защищающийся становится атакующим.</summary>
        private void Bito()
        {
            // Every card on the table, attack cards and covers, goes to the discard count; the
            // cards themselves are not kept.
            int pile = _table.Count + _covers.Count;
            _discarded += pile;
            Talk($"Бито. {pile} {Plural(pile, "карта уходит", "карты уходят", "карт уходят")} в отбой.");
            _table.Clear();
            _covers.Clear();
            // took: false makes the defender the next attacker.
            EndRound(took: false);
        }

        /// <summary>Добрать карты до шести и передать ход дальше по кругу.</summary>
        private void EndRound(bool took)
        {
            // Closes a trick: counts it, refills the hands, checks for the end of the match and
            // rotates the roles.
            _rounds++;
            // Refill runs before CheckOver, so a seat is judged out only after drawing whatever
            // the deck still holds.
            Refill();
            // When the match ends, rotation, sorting and the turn line are skipped; CheckOver has
            // already announced the result.
            if (CheckOver()) return;

            // After a take the attacker keeps the attack. With three or more seats the defence
            // passes to the seat after the taker, so attacker 0 and taker 1 give defender 2; with
            // two seats both roles stay.
            if (took)
            {
                // Взявший пропускает ход: защищается следующий за ним. Вдвоём всё остаётся как было.
                if (_players > 2) _defender = Next(_defender);
            }
            else
            {
                // After bito the defender becomes the attacker and the next live seat defends.
                _attacker = _defender;
                _defender = Next(_attacker);
            }

            // These repairs cover seats that CheckOver has just marked out. They also stop the
            // defender from landing on the attacker's own seat.
            // An attacker gone out after a take hands the attack past the taker, who skips.
            if (_out[_attacker]) _attacker = took && _players > 2 ? _defender : Next(_attacker);
            // If the defender went out or ended up on the attacker's seat, because Next returns
            // its own seat when all others are out, the next live seat after the attacker defends.
            if (_out[_defender] || _defender == _attacker) _defender = Next(_attacker);
            // Sets a fresh add limit from the new defender's hand size.
            _handStart = _hands[_defender].Count;
            // Hands change size after a refill or a take, so every seat's hand is sorted again by
            // its own choice before reading is reset.
            SortHands();
            ResetReading();
            Talk($"Ходит {NameOf(_attacker)}, защищается {NameOf(_defender)}.");
        }

        /// <summary>После хода стол пуст и руки выросли: каждый читает снова свою руку.</summary>
        private void ResetReading()
        {
            // Puts every seat back on its hand and clamps each cursor to the new hand size, using
            // index 0 for an empty hand.
            for (int p = 0; p < 4; p++)
            {
                _zone[p] = Zone.Hand;
                _handAt[p] = Math.Clamp(_handAt[p], 0, Math.Max(0, _hands[p].Count - 1));
            }
        }

        /// <summary>Атакующий добирает первым, затем остальные по кругу, до шести карт.</summary>
        private void Refill()
        {
            // Walks the seats from the attacker round the table: with three seats and attacker 2
            // the order is 2, 0, 1. Each draws up to six while cards remain, so seats later in the
            // order may get fewer.
            for (int i = 0; i < _players; i++)
            {
                int seat = (_attacker + i) % _players;
                while (_hands[seat].Count < HandSize && _deck.Count > 0) _hands[seat].Add(Take());
            }
        }

        private bool CheckOver()
        {
            // Nobody can be out while the deck still has cards, because Refill has just topped the
            // hands up.
            if (_deck.Count > 0) return false;

            // Marks every seat whose hand is empty as out; the flag stays set for the rest of the
            // match.
            for (int i = 0; i < _players; i++) if (_hands[i].Count == 0) _out[i] = true;
            int alive = 0, loser = -1;
            // loser ends as the last live seat, which matters only when exactly one seat remains.
            for (int i = 0; i < _players; i++) if (!_out[i]) { alive++; loser = i; }
            // Two or more seats with cards means play goes on, even if the local player is already
            // out offline.
            if (alive > 1) return false;

            _over = true;
            // Zero live seats means every remaining hand emptied in the same trick, and that
            // counts as a draw.
            bool draw = alive == 0;
            // Online results are reported per seat in OnlineOver; the code below covers only the
            // local player.
            if (_online) return OnlineOver(draw, loser);

            // Offline, seat 0 is the local player, so losing means seat 0 is the one left with
            // cards.
            bool loses = !draw && loser == 0;
            int pts, pct;
            string evName;
            string result;
            // Offline awards as pts and pct: a draw gives 1 and 2, a loss 0 and 1, a win 4 and 6.
            // OnlineOver uses the same pairs for each seat.
            if (draw)
            {
                // Карты кончились одновременно — все вышли из игры: общая ничья.
                pts = 1; pct = 2; evName = "ничью"; result = "Карты кончились у всех сразу. Ничья.";
                _host.Cue(GameCue.Attention);
            }
            else if (loses)
            {
                _losses++; pts = 0; pct = 1; evName = "поражение";
                result = "Вы остались с картами. Вы дурак.";
                _host.Cue(GameCue.Close);
            }
            else
            {
                _wins++; pts = 4; pct = 6; evName = "победу";
                result = "Вы вышли из игры без карт, а " + NameOf(loser) + " остался дураком. Победа!";
                _host.Cue(GameCue.Success);
            }

            // Flush runs first so the last move is heard before the result line.
            Flush();
            _host.Say(result
                + $" Счёт: побед {_wins}, поражений {_losses}. "
                + "Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.", true);
            _host.Status(Status);
            _host.Log(result);
            // Exactly one of wins, draws and losses is 1 for the local player.
            _host.AwardPoints(GameId, pts, pct, evName, wins: draw || loses ? 0 : 1, draws: draw ? 1 : 0, losses: !draw && loses ? 1 : 0);
            // If accepted, the callback restarts in place. It runs Advance and Flush itself
            // because it is not called from inside Key.
            _host.AskContinue("Сыграть ещё партию?", again =>
            {
                // В окне продолжения: Энтер — новая партия, Эскейп — выйти в меню игр.
                if (again)
                {
                    _host.Cue(GameCue.Open);
                    NewGame();
                    Talk($"Новая партия. Козырь {SuitName(_trump)}. " + $"Ходит {NameOf(_attacker)}, защищается {NameOf(_defender)}.");
                    _host.Status(Status);
                    Advance();
                    Flush();
                }
                else
                {
                    _host.Say("Выходим из дурака.", true);
                    _host.Exit();
                }
            });
            // Returning true makes EndRound stop before rotating the roles.
            return true;
        }

        /// <summary>По сети — ничья или дурак, и у каждого места свой итог и счёт.</summary>
        private bool OnlineOver(bool draw, int loser)
        {
            // The general outcome goes to everyone; each seat's own result and tally follow
            // privately.
            Talk(draw ? "Карты кончились у всех сразу. Ничья."
                      : $"{NameOf(loser)} остаётся дураком, остальные вышли из игры без карт.");
            // Every seat up to _players is scored, including seats that went out earlier, all of
            // which count as winners unless the match is a draw.
            for (int i = 0; i < _players; i++)
            {
                bool loses = !draw && i == loser;
                int pts, pct;
                string evName;
                if (draw)
                {
                    _seatDraws[i]++;
                    pts = 1; pct = 2; evName = "ничью";
                }
                else if (loses)
                {
                    _seatLosses[i]++;
                    pts = 0; pct = 1; evName = "поражение";
                }
                else
                {
                    _seatWins[i]++;
                    pts = 4; pct = 6; evName = "победу";
                }
                // Each seat hears its own outcome and tally through ToSeat, which online queues a
                // private message.
                ToSeat(i, $"{NameOf(i)}, "
                    + (draw ? "карты кончились у всех сразу, ничья. "
                            : loses ? "вы остались с картами — поражение. "
                                    : "вы вышли из игры без карт — победа! ")
                    + $"Побед {_seatWins[i]}, ничьих {_seatDraws[i]}, поражений {_seatLosses[i]}.");
                // A draw gives everyone the attention cue; otherwise the loser hears the defeat
                // cue and all others the victory cue.
                CueSeat(i, draw ? GameCue.Attention : loses ? GameCue.Defeat : GameCue.Victory);
                // Exactly one of wins, draws and losses is 1 for each seat, matching the tally
                // just incremented.
                _host.AwardTo(i, GameId, pts, pct, evName, wins: !draw && !loses ? 1 : 0,
                    draws: draw ? 1 : 0, losses: loses ? 1 : 0);
            }

            Talk("Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти из-за стола.");
            _host.Status(Status);
            _host.Log(draw ? "Ничья в дурака." : NameOf(loser) + " остаётся дураком.");
            // Works like the offline continue callback: accepting redeals, announces the roles and
            // flushes, and declining exits.
            _host.AskContinue("Сыграть ещё партию?", again =>
            {
                if (again)
                {
                    _host.Cue(GameCue.Open);
                    NewGame();
                    Talk($"Новая партия. Козырь {SuitName(_trump)}. "
                        + $"Атакует {NameOf(_attacker)}, защищается {NameOf(_defender)}.");
                    _host.Status(Status);
                    Advance();
                    Flush();
                }
                else
                {
                    _host.Say("Выходим из дурака.", true);
                    _host.Exit();
                }
            });
            return true;
        }

        // ------------------------------------------------------------------
        // Ход игры
        // ------------------------------------------------------------------

        /// <summary>
        /// Против компьютера прокручивает его ходы, пока ход не вернётся к игроку;
        /// по сети объявляет, чей сейчас ход.
        /// </summary>
        private void Advance()
        {
            // Online there are no computer seats, so only the seat that must act gets its prompt.
            if (_online) { AnnounceTurn(); return; }

            // guard caps one call at 200 computer moves; botMoved records whether any computer
            // move happened.
            int guard = 0;
            bool botMoved = false;
            // Runs while it is a computer seat's turn, meaning Acting is not seat 0. Each pass
            // makes one move, and the EndRound calls inside those moves rotate the roles.
            while (!_over && guard++ < 200 && Acting() != 0)
            {
                botMoved = true;
                if (Acting() == _defender) BotDefend(_defender);
                else BotAttack(_attacker);
            }

            // Ход перешёл к игроку: чтение возвращается на руку, звучит сигнал.
            if (botMoved && !_over && MyTurn)
            {
                // Only after at least one computer move is the view reset to the hand and the
                // message cue played.
                CurZone = Zone.Hand;
                _host.Cue(GameCue.Message);
            }
        }

        /// <summary>По сети подсказка о ходе звучит только тому, чей сейчас ход.</summary>
        private void AnnounceTurn()
        {
            // Nothing is announced once the match has ended.
            if (_over) return;
            int seat = Acting();
            ToSeat(seat, TurnPrompt(seat));
            // The defender and the attacker hear different cues, so each seat can tell its role by
            // sound alone.
            CueSeat(seat, seat == _defender ? GameCue.FirePrepare : GameCue.Message);
        }

        /// <summary>Полная подсказка по своим картам: что есть на руках и что нажимать.</summary>
        private string TurnPrompt(int seat)
        {
            // Builds the acting seat's full prompt: its whole hand, the card to beat, the
            // available keys and the trump.
            var hand = _hands[seat];
            string cards = hand.Count == 0 ? "В руке нет карт."
                                           : $"У вас {hand.Count} {Plural(hand.Count, "карта", "карты", "карт")}: "
                                             + string.Join(", ", hand.ConvertAll(c => CardSpeech(c))) + ".";
            string trump = "Козырь " + SuitName(_trump) + ".";
            if (seat == _defender)
            {
                // A defender with an empty hand can only take, so the prompt offers nothing but
                // Space.
                if (hand.Count == 0)
                    return $"{NameOf(seat)}, вы защищаетесь, но у вас пусто. Пробел — взять карты со стола. " + trump;
                var target = Unbeaten();
                string should = target != null ? "Бить нужно " + CardSpeech(target.Value) + "." : "";
                // The transfer hint appears only while the rule is on, a card is open and nothing
                // has been covered yet, which are the same conditions CanTransfer checks.
                string transfer = _transfer && target != null && BeatenCount() == 0
                    ? " Эс — перевести ход." : "";
                return $"{NameOf(seat)}, вы защищаетесь. {cards} {should} "
                    + $"Энтер — побить выбранной картой, пробел — взять.{transfer} {trump}";
            }
            // The attacker's prompt offers Enter to lead or add and Space for bito.
            return $"{NameOf(seat)}, ваш ход. {cards} "
                + $"Энтер — сыграть выбранной картой, пробел — сказать «бито». {trump}";
        }

        /// <summary>
        /// A computer seat either leads, adds a matching card or ends the trick as bito. It never
        /// takes from the deck itself.
        /// </summary>
        private void BotAttack(int seat)
        {
            var hand = _hands[seat];
            // If an open card remains, this seat defends instead of attacking.
            if (Unbeaten() != null) { BotDefend(seat); return; }

            // Компьютер ходит младшей некозырной картой и подкидывает младшую
            // подходящую; подкинуть нечего или некуда — бито.
            if (_table.Count == 0)
            {
                // OrderBy on the bool puts false first, so non-trumps come before trumps, then the
                // lowest rank. Example: from 8 of spades, a trump 6 and 10 of hearts it leads the
                // 8 of spades.
                var card = hand.OrderBy(c => c.Suit == _trump).ThenBy(c => c.Rank).First();
                hand.Remove(card);
                Apply(seat, card);
            }
            else if (_table.Count < MaxTable && _table.Count < _handStart)
            {
                // Collects the ranks of the attack cards; the bot adds the first hand card of a
                // matching rank under the same non-trump-first, low-rank ordering.
                var ranks = new HashSet<int>();
                foreach (var (c, _) in _table) ranks.Add(c.Rank);
                PlayingCard? add = null;
                foreach (var c in hand.Where(c => ranks.Contains(c.Rank)).OrderBy(c => c.Suit == _trump).ThenBy(c => c.Rank)) { add = c; break; }
                // Nothing matches, so the bot declares bito. The check at the top ensures every
                // card on the table is covered by then.
                if (add == null) Bito();
                else
                {
                    hand.Remove(add.Value);
                    Apply(seat, add.Value);
                }
            }
            else Bito();
        }

        /// <summary>
        /// A computer defender covers the first open card or takes the whole table.
        /// </summary>
        private void BotDefend(int seat)
        {
            var hand = _hands[seat];
            var target = Unbeaten();
            // Nothing to defend against, so it returns without a move.
            if (target == null) return;

            PlayingCard? beater = null;
            // Picks the cheapest card that beats: non-trumps before trumps, then the lowest rank.
            // Computer seats never transfer.
            foreach (var c in hand.Where(c => c.Beats(target.Value, _trump)).OrderBy(c => c.Suit == _trump).ThenBy(c => c.Rank)) { beater = c; break; }
            // With no card that beats, the bot takes everything on the table.
            if (beater == null) TakeCards();
            else
            {
                hand.Remove(beater.Value);
                Apply(seat, beater.Value);
            }
        }

        // ------------------------------------------------------------------
        // Чтение счёта и колоды
        // ------------------------------------------------------------------

        /// <summary>Вся рука по порядку, с номерами и отметкой выбранной карты.</summary>
        private void SayHand()
        {
            // Reads Me's whole hand in its current sort order and marks the card under the cursor.
            var hand = _hands[Me];
            if (hand.Count == 0) { ToAsk("В руке нет карт."); return; }
            var list = new List<string>();
            for (int i = 0; i < hand.Count; i++)
                list.Add(Numbered(hand[i], i, hand.Count) + (i == HandAt ? ", выбрана" : ""));
            // Counts and card names use Plural for the Russian noun forms.
            ToAsk($"У вас {hand.Count} {Plural(hand.Count, "карта", "карты", "карт")}: " + string.Join(", ", list) + ". Козырь " + SuitName(_trump) + ".");
        }

        /// <summary>
        /// Lists only attack cards with their beaten flags, then names the open card to beat.
        /// </summary>
        private void SayTable()
        {
            if (_table.Count == 0)
            {
                ToAsk("Стол пуст. Ходит " + NameOf(_attacker) + ".");
                return;
            }

            var list = new List<string>();
            for (int i = 0; i < _table.Count; i++)
                list.Add(Numbered(_table[i].Card, i, _table.Count) + ", " + (_table[i].Beaten ? "отбита" : "не отбита"));
            var target = Unbeaten();
            // Names the first open card, the same one that defence targets.
            ToAsk($"На столе {_table.Count}: " + string.Join(", ", list) + ". "
                + (target != null ? "Бить нужно " + CardSpeech(target.Value) + "." : "Всё отбито."));
        }

        /// <summary>
        /// Open to every seat at any time.
        /// </summary>
        private void SayTrumpDeck()
        {
            CueAsk(GameCue.Open);
            ToAsk("Козырь " + SuitName(_trump) + ". "
                + (_deck.Count == 0
                    ? "Колода пуста — карты только на руках."
                    : $"В колоде осталось карт: {_deck.Count}."));
        }

        /// <summary>
        /// Reports the count of discarded cards only; the cards themselves are not kept.
        /// </summary>
        private void SayDiscard()
        {
            CueAsk(GameCue.Open);
            ToAsk(_discarded == 0 ? "В бите пока пусто."
                                  : $"В бите {_discarded} {Plural(_discarded, "карта", "карты", "карт")}.");
        }

        /// <summary>
        /// Reads out every seat's card count, including seats that went out. Online the tally is
        /// Me's own seat record; offline it is the local win and loss totals.
        /// </summary>
        private void SayScore()
        {
            var hands = new List<string>();
            for (int i = 0; i < _players; i++) hands.Add($"{NameOf(i)}: {_hands[i].Count}");
            ToAsk($"Козырь {SuitName(_trump)}. В колоде осталось карт: {_deck.Count}. "
                + $"В отбое {_discarded}, взято {_taken}. "
                + $"Карты на руках — {string.Join(", ", hands)}. "
                + $"Ходов сыграно {_rounds}. "
                + (_online ? $"Счёт: побед {_seatWins[Me]}, ничьих {_seatDraws[Me]}, поражений {_seatLosses[Me]}."
                           : $"Счёт: побед {_wins}, поражений {_losses}."));
        }

        // ------------------------------------------------------------------
        // Вид руки
        // ------------------------------------------------------------------

        /// <summary>Раскладывает руки всех мест, каждую на свой лад.</summary>
        private void SortHands()
        {
            // Sorts each active seat's hand according to that seat's own sort choice.
            for (int i = 0; i < _players; i++) SortHand(i);
        }

        /// <summary>
        /// Козыри в конце; остальное по масти, а в раскладке по значению — сначала по
        /// достоинству, потом по масти.
        /// </summary>
        private void SortHand(int seat)
        {
            // Each seat's choice is stored separately, so sorting one hand never changes another.
            bool byRank = _sortByRank[seat];
            _hands[seat].Sort((a, b) =>
            {
                // Compares trump flags as 0 or 1, so non-trumps come first and trumps last.
                int trump = (a.Suit == _trump ? 1 : 0).CompareTo(b.Suit == _trump ? 1 : 0);
                if (trump != 0) return trump;
                // In rank mode, ranks decide first and suit index breaks ties. In suit mode, suit
                // index decides and rank breaks ties. Example in rank mode: two sevens and a nine
                // of plain suits come as the sevens first, ordered by suit index, then the nine,
                // with any trumps after them.
                if (byRank && a.Rank != b.Rank) return a.Rank.CompareTo(b.Rank);
                if (a.Suit != b.Suit) return a.Suit.CompareTo(b.Suit);
                return a.Rank.CompareTo(b.Rank);
            });
        }

        /// <summary>
        /// Эф — переключает раскладку своей руки: по масти или по значению. Выбранная
        /// карта остаётся выбранной на новом месте.
        /// </summary>
        private void SortToggle()
        {
            var hand = _hands[Me];
            if (hand.Count == 0) { ToAsk("В руке нет карт."); return; }

            // The card itself is remembered, not its index, so the cursor can follow it to its new
            // place.
            int pointed = Math.Clamp(HandAt, 0, hand.Count - 1);
            var card = hand[pointed];
            _sortByRank[Me] = !_sortByRank[Me];
            Asked = null;
            SortHand(Me);
            int kept = hand.IndexOf(card);
            // Falls back to a clamped index if the card is somehow not found after sorting.
            HandAt = kept >= 0 ? kept : Math.Clamp(HandAt, 0, hand.Count - 1);

            CueAsk(GameCue.Open);
            ToAsk(_sortByRank[Me]
                ? "Карты разложены по значению — от младших к старшим, козыри в конце."
                : "Карты разложены по масти — козыри в конце.");
        }

        /// <summary>
        /// Online names come from the host player list by seat index; otherwise the local names are
        /// used. Anything out of range, such as loser -1 in a draw, reads "Никто".
        /// </summary>
        private string NameOf(int seat)
        {
            if (_online && seat >= 0 && seat < _host.Players.Count) return _host.Players[seat];
            return seat >= 0 && seat < 4 ? _names[seat] : "Никто";
        }

        private static string SuitName(int suit) => Cards.SuitName(suit);

        private static string CardSpeech(PlayingCard c) => c.ToString();

        private static string Plural(int n, string one, string few, string many) =>
            Cards.Plural(n, one, few, many);

        /// <summary>
        /// Queues public text; nothing is spoken until Flush.
        /// </summary>
        private void Talk(string text) => _said.Add(text);
        /// <summary>
        /// Offline there is one listener, so private text simply joins the public queue.
        /// </summary>
        private void ToSeat(int seat, string text) { if (_online) _whisper.Add((seat, text)); else _said.Add(text); }
        /// <summary>
        /// Messages about a key press go to the seat that pressed it.
        /// </summary>
        private void ToAsk(string text) => ToSeat(Me, text);

        /// <summary>
        /// Сигнал одному месту: по сети — только ему, против компьютера — обычный.
        /// </summary>
        private void CueSeat(int seat, GameCue cue) { if (_online) _host.CueTo(seat, cue); else _host.Cue(cue); }
        /// <summary>
        /// Cues about a key press go to the seat that pressed it.
        /// </summary>
        private void CueAsk(GameCue cue) => CueSeat(Me, cue);
        /// <summary>
        /// Public text is joined into one interrupting utterance, and private lines go one by one
        /// to their seats. Both queues are emptied afterwards.
        /// </summary>
        private void Flush()
        {
            if (_said.Count > 0) { _host.Say(string.Join(" ", _said), interrupt: true); _said.Clear(); }
            foreach (var (seat, text) in _whisper) _host.SayTo(seat, text, true);
            _whisper.Clear();
        }

        // ------------------------------------------------------------------
        // Вид
        // ------------------------------------------------------------------
        public void Tick(double dt) => _t += dt;
        /// <summary>
        /// Elapsed time summed from Tick calls.
        /// </summary>
        private double _t;

        /// <summary>
        /// Draws seat 0's view whatever Me is: its hand, cursor and zone frame. The other seats
        /// appear as name tags with card counts.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF0A1018u);
            // Экран показывает вид первого места: его руку и выбранную область.
            double w = 62, h = 92;
            // The table row sits at 30% of the height and the hand row just above the bottom edge,
            // 24 px up.
            double tableY = s.Height * 0.30;
            double handY = s.Height - h - 24;

            // Козырь и колода всегда на виду — без них ход не прочитать.
            s.Text(s.Width / 2, 26, "Дурак — козырь " + SuitName(_trump), 0xFFE6ECFFu, 20, true, true);
            s.Text(s.Width / 2, 52, $"В колоде {_deck.Count} · {NameOf(_attacker)} ходит · {NameOf(_defender)} защищается", 0xFF8FA0C4u, 15, true);

            // Область, которую перебирают стрелки, обведена рамкой.
            s.Text(24, 26, "Область: " + ZoneName, 0xFF8FA0C4u, 14);
            // Frames the table row only when seat 0 is reading the table and at least one card
            // lies there.
            if (_zone[0] == Zone.Table && _table.Count > 0)
                s.Rect(s.Width / 2 - _table.Count * (w + 6) / 2 - 8, tableY - 8, _table.Count * (w + 6) + 10, h + 16, 0, 0xFF8FA0C4u, 2);
            if (_zone[0] == Zone.Opponents)
                s.Rect(32, 70, 4 + OpponentsOf(0).Count * 160, 62, 0, 0xFF8FA0C4u, 2);

            // Остальные места — подписанные карточки: имя и сколько у кого карт.
            int slot = 0;
            // Name tags for seats 1.._players-1 are packed from x = 40 in 160 px steps. A seat
            // that is out keeps its slot with a darker fill and the note "вышел".
            for (int i = 1; i < _players; i++)
            {
                double cx = 40 + slot * 160;
                slot++;
                s.Rect(cx, 78, 140, 46, _out[i] ? 0xFF1A2233u : 0xFF17233Au, 0xFF33456Bu);
                s.Text(cx + 70, 92, NameOf(i) + (_out[i] ? " — вышел" : ""), 0xFFB8C6E6u, 13, true);
                s.Text(cx + 70, 108, $"карт: {_hands[i].Count}", 0xFF8FA0C4u, 13, true);
            }

            // Стол: карты в один ряд, отбитые приглушены.
            double startX = s.Width / 2 - _table.Count * (w + 6) / 2;
            if (_table.Count == 0) s.Text(s.Width / 2, tableY + h / 2, "стол пуст", 0xFF5A6B8Cu, 16, true);
            // Cards are centred, each taking w + 6 = 68 px; three cards on an 800 px surface start
            // at 400 - 102 = 298. Beaten cards are drawn dimmed.
            for (int i = 0; i < _table.Count; i++)
            {
                DrawCard(s, startX + i * (w + 6), tableY, w, h, _table[i].Card, _table[i].Beaten);
                if (_zone[0] == Zone.Table && i == _tableAt[0])
                {
                    // The pulsing outline thickness 2 + 2·sin(4t) swings between 0 and 4, four
                    // radians of phase per second.
                    double a = 2 + 2 * System.Math.Sin(time * 4);
                    s.Rect(startX + i * (w + 6) - 3, tableY - 3, w + 6, h + 6, 0, 0xFFFFD166u, a);
                }
            }

            // Своя рука. Над ней — подсказка: что сейчас можно.
            var hand = _hands[0];
            // The hand row is centred the same way, using seat 0's hand.
            double handX = s.Width / 2 - hand.Count * (w + 6) / 2;
            for (int i = 0; i < hand.Count; i++)
            {
                DrawCard(s, handX + i * (w + 6), handY, w, h, hand[i], false);
                // Подсветка следует за стрелками: карта, на которую жмёшь Энтером.
                if (i == _handAt[0])
                {
                    double a = 2 + 2 * System.Math.Sin(time * 4);
                    s.Rect(handX + i * (w + 6) - 3, handY - 3, w + 6, h + 6, 0, 0xFFFFD166u, a);
                }
            }

            // The prompt uses seat 0's role: defending or attacking text when seat 0 acts,
            // otherwise the name of the seat that acts.
            string prompt = _over ? "Партия закончена"
                          : Acting() == 0
                            ? (Acting() == _defender
                                ? "Вы защищаетесь: Энтер — бить, Эс — действие карты, пробел — взять"
                                : "Ваш ход: Энтер — сходить, пробел — закончить ход (бито)")
                            : "Ходит " + NameOf(Acting());
            s.Text(s.Width / 2, handY - 30, prompt, 0xFFDCE6FFu, 16, true);
        }

        /// <summary>
        /// Draws one card face: a dimmed fill and text colour for beaten cards, otherwise red or
        /// dark text chosen by Cards.IsRed, with the short rank above the suit sign.
        /// </summary>
        private static void DrawCard(IVisualSurface s, double x, double y, double w, double h, PlayingCard c, bool dim)
        {
            uint color = dim ? 0xFF707C96u : (Cards.IsRed(c.Suit) ? 0xFFE05A5Au : 0xFF1B2433u);
            s.Rect(x, y, w, h, dim ? 0xFF232C3Eu : 0xFFF2F5FAu, 0xFF33456Bu);
            s.Text(x + w / 2, y + 8, Cards.Short(c.Rank), color, 18, true, true);
            s.Text(x + w / 2, y + 34, Cards.Sign(c.Suit), color, 22, true);
        }

        /// <summary>
        /// The session holds nothing that needs releasing.
        /// </summary>
        public void Dispose() { }
    }
}
