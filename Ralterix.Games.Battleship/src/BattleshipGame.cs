/*
 * Runs one Battleship table. The module publishes fixed metadata, option lists and key actions,
 * and CreateSession gives the host a Session that holds all play state. Session moves between
 * waiting to place, placing and shooting; Key routes each key press by phase, and Fire, Shoot and
 * NextTurn resolve shots on two Board objects indexed by the seat that owns each fleet. Offline,
 * the second seat is either the computer (BotTurn, BotPick) or a second person at the same
 * keyboard. Online, each seat is addressed separately through SayTo, CueTo and Me. Finish or
 * OnlineOver end a round and ask the host whether to start another.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Battleship;

/// <summary>Морской бой: поле на выбор, расстановка флота, слепая война.</summary>
public sealed class BattleshipGame : IGameModule
{
    /// <summary>
    /// Id returns this string, and the award calls in Finish and OnlineOver pass it, so points are
    /// filed under the same key the module reports as its identity.
    /// </summary>
    public const string GameId = "battleship";
    public string Id => GameId;

    /// <summary>
    /// Rules is continuous prose, while RulesForSighted splits the same rules into headed sections
    /// and adds key names. MaxPlayers 2 matches the two seats the session indexes, and MinPlayers 1
    /// is the solo game against the computer.
    /// </summary>
    public GameInfo Info { get; } = new()
    {
        Id = "battleship",
        Title = "Морской бой",
        Author = "Игротека",
        Summary = "Классическое поле десять на десять. Можно добавить мины, подлодку и повторный выстрел при попадании.",
        MinPlayers = 1, MaxPlayers = 2,
        Genres = ["логика", "классика"], MinLevel = 1,
        HasBot = true, Online = true,
        Rules = "Два флота стоят на двух скрытых полях. Игроки по очереди стреляют по чужому полю, называя " +
                "клетку: сначала ряд, потом столбец. В ответ слышно: мимо, ранил или убил. Попал в корабль — " +
                "на нём появилась пробоина, но корабль ещё держится; убил — все его палубы пробиты, корабль " +
                "потоплен, и вокруг него клетки сразу отмечаются как пустые, туда стрелять уже незачем. " +
                "Побеждает тот, кто первым потопит весь чужой флот. Клетки называются по-шахматному: " +
                "столбец буквой, ряд цифрой — «а один» верхняя левая клетка, «вэ три» — третий столбец, " +
                "третий ряд. Флот можно расставить двумя способами: автоматически, случайно, или вручную — " +
                "тогда каждый корабль ставится стрелками на своё поле, а в партии вдвоём игроки делают это " +
                "по очереди и отворачиваются от экрана, пока ставит другой. Компьютер можно поставить " +
                "полегче или посложнее: на «легко» он стреляет почти наугад, на «трудно» добивает раненые " +
                "корабли и стреляет по полю в шахматном порядке. По сети за стол садятся двое живых игроков " +
                "с разных компьютеров: у каждого своё поле, чужое скрыто, свой флот слышно только своему " +
                "хозяину, а выстрелы и их итог объявляются обоим.",
        RulesForSighted = """
            МОРСКОЙ БОЙ

            Цель
            Первым потопить весь флот противника.

            Как ходят
            Игроки стреляют по очереди. Ход — это выстрел по одной клетке чужого поля. Сначала называется столбец буквой, потом ряд цифрой: «вэ три» — третий столбец, третий ряд. По одной клетке дважды не стреляют.

            Что слышно в ответ
            «Мимо» — в этой клетке корабля нет. «Ранил» — попал, но у корабля остались целые палубы. «Убил» — корабль потоплен, и его размер назван вслух. Вокруг убитого корабля все соседние клетки отмечаются автоматически: корабли не могут стоять вплотную друг к другу, поэтому там пусто и стрелять туда незачем.

            Дополнения
            Мины — в чужом поле спрятаны мины. Выстрел по мине считается промахом, и следующий ход пропускается. Подлодка — однопалубный корабль, о котором противнику не сообщают, пока по нему не попали: в счётчике оставшихся кораблей она не видна. Повторный выстрел — классическое правило: попал, значит стреляешь ещё раз, пока не промахнёшься.

            Расстановка флота
            В настройках партии выбирается, как встаёт флот. При автоматической расстановке игра тасует корабли случайно, и свою расстановку можно послушать по Эф2. При ручной каждый корабль ставится сам: стрелки двигают курсор по своему полю, пробел поворачивает корабль, Энтер ставит его, бэкспейс снимает последний. Корабли не должны касаться друг друга даже углами. Буква А доставляет остальные корабли автоматически.

            Партия вдвоём за одним компьютером
            Флот расставляется по очереди: пока ставит один, второй отворачивается от экрана — на экране в этот момент видно чужое поле. Дальше игра идёт вслепую для обоих: ни на экране, ни в чтении не видно, где стоят чьи корабли, — только попадания и промахи по обоим полям. Выстрелы и прицел видны обоим, поэтому смотреть на экран во время игры можно.

            Управление
            Стрелки двигают прицел по чужому полю, Энтер — выстрел. Эф1 — справка, Эф2 — свой флот, Эф3 — чужое поле, Эф4 — счёт, Эф5 — прыжок к первой непроверенной клетке. Буква П переставляет флот, пока не сделано ни одного выстрела (при автоматической расстановке).

            Игра по сети
            Партия идёт с двух компьютеров: у каждого игрока своё поле, и чужое поле скрыто так же, как от компьютера. Свой флот читается по Эф2, и слышит его только хозяин: вслух флот не называется. Чужое поле по Эф3 читается тоже только своему игроку — там видно лишь то, что этот игрок уже настрелял: попадания, промахи и потопленные корабли. Прицел и его чтение слышит только стреляющий, а сам выстрел и его итог объявляются обоим по именам: «Александр: ранил, вэ три». Ход объявляется по имени, и ходовые клавиши принимаются только в свой ход, а читать своё поле и свои отметки можно и пока стреляет другой. При ручной расстановке флот ставит сначала один игрок, потом другой, и каждый ставит про себя — второй в это время слышит только «сейчас ставит …». Новую партию начинает хозяин стола.
            """,
        Version = "0.6",
    };

    /// <summary>
    /// Each option's Values position is the index that _setup.Get returns. ReadOptions maps size
    /// 0/1/2 to sides 10/8/12 and mines to 0/3/5. A rule value of 0 means a hit earns another shot,
    /// place 1 means manual placement, and sub 1 adds the hidden submarine. The fleet index is not
    /// cached: NewBoards and BeginPlacement pass it to FleetFor each time.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
    [
        new() { Key = "size", Title = "Размер поля", Values = ["десять на десять, классика", "восемь на восемь, быстрая партия",
                    "двенадцать на двенадцать, большая"], Default = 0,
                Note = "На маленьком поле партия короче, на большом — длиннее и просторнее для флота." },
        new() { Key = "fleet", Title = "Флот", Values = ["классический", "облегчённый, кораблей меньше", "усиленный, кораблей больше"],
                Default = 0,
                Note = "Классический — тот, что рисуют на тетрадном листе. Облегчённый убирает крупные корабли, усиленный добавляет их. Размер флота подбирается под размер поля." },
        new() { Key = "place", Title = "Расстановка флота", Values = ["автоматическая, случайная", "ручная, корабли ставите сами"], Default = 0,
                Note = "Автоматическая — флот тасуется случайно, расстановку можно послушать по Эф2. Ручная — каждый корабль ставится стрелками: стрелки двигают, пробел поворачивает, Энтер ставит. В партии вдвоём игроки расставляют флот по очереди и отворачиваются от экрана, пока ставит другой." },
        new() { Key = "rule", Title = "Правило попадания", Values = ["попал — стреляешь ещё, классика", "один выстрел за ход, строго по очереди"], Default = 0,
                Note = "Классика: попал в корабль — стреляешь ещё раз. Второй вариант передаёт ход после любого выстрела." },
        new() { Key = "mines", Title = "Мины", Values = ["нет", "три мины", "пять мин"], Default = 0,
                Note = "Мина занимает клетку в чьём-то поле. Выстрел по мине считается промахом, и следующий ход пропускается." },
        new() { Key = "sub", Title = "Подлодка", Values = ["нет", "одна подлодка"], Default = 0,
                Note = "Подлодка — однопалубный корабль, который прячется. Пока по ней не попали, её нет в счётчике оставшихся кораблей. Найти её всё равно придётся: без этого партия не кончится." },
    ];

    /// <summary>
    /// Enter and Space mean different things by phase. In play both fire, while PlacementKey treats
    /// Space as rotate and Enter as place. The letter cases in Key and PlacementKey also accept the
    /// Cyrillic counterparts 'а', 'п' and 'н'.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("enter", "Поставить корабль и выстрелить", KeyCode.Enter,
                "При расстановке — поставить корабль в выбранную клетку, в бою — выстрел по ней."),
        GameAction.Special("space", "Повернуть корабль и выстрелить", KeyCode.Space,
                "При расстановке — повернуть корабль вдоль или поперёк, в бою — выстрел."),
        GameAction.Letter("auto", "Доставить корабли", 'a', "Расставляет оставшиеся корабли автоматически — при расстановке."),
        GameAction.Letter("shuffle", "Перемешать поле", 'p', "Заново раскладывает все корабли — при расстановке."),
        GameAction.Letter("new", "Новая партия", 'n', ""),
        GameAction.Special("own", "Свой флот", KeyCode.F2, ""),
        GameAction.Special("enemy", "Чужое поле", KeyCode.F3, ""),
        GameAction.Special("score", "Счёт партии", KeyCode.F4, ""),
        GameAction.Special("unknown", "Ближайшая неизвестная клетка", KeyCode.F5, ""),
    ];

    /// <summary>
    /// Each call builds an independent session. All game state lives in Session, none in the module
    /// object.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Seat 0 is the local player, or online the table's host, who alone may start a new round.
    /// Seat 1 is the computer, the second hot-seat player or the second online seat. A shooter at
    /// seat p fires at _boards[1 - p].
    /// </summary>
    private sealed class Session : IGameSession
    {
        /// <summary>Состояние клетки на чужом поле, которое видит и знает стреляющий.</summary>
        private const byte Unknown = 0, Miss = 1, Hit = 2, Sunk = 3;

        /// <summary>Как выводится поле: корабли (своё), всё, что стреляющий знает (чужое), или пусто (закрытое в сети).</summary>
        private enum BoardView { Ships, Marks, Blank }

        /// <summary>Фаза игры: ждём начала расстановки, расставляем, стрельба.</summary>
        private enum Phase { PlaceReady, Place, Play }

        /// <summary>Один корабль и его клетки.</summary>
        private sealed class Ship
        {
            public int Size;                       // палуб
            public List<int> Cells = [];           // индекс клетки в общем массиве поля
            public bool Horizontal;
            public bool Hidden;                    // подлодка: о ней не говорят до первого попадания
            /// <summary>
            /// Hits grows only in Shoot. Shoot is reached only for cells still marked Unknown, so
            /// each deck counts once, and Sunk turns true exactly when every deck has been struck.
            /// </summary>
            public int Hits;                       // палуб пробито
            public bool Sunk => Hits >= Size;
            /// <summary>
            /// A ship that is not Hidden is always Known. The one-deck submarine becomes Known on
            /// its first hit, which is also the shot that sinks it. AliveShown depends on this to
            /// leave the submarine out of counts.
            /// </summary>
            public bool Known => !Hidden || Hits > 0;  // о подлодке становится слышно при попадании
        }

        /// <summary>Доска: флот, мины, что было выстрелено и чем в ответ.</summary>
        private sealed class Board
        {
            /// <summary>
            /// N is the side length. Mine, Fired and Mark each have N*N entries, with a cell index
            /// of row*N + col.
            /// </summary>
            public int N;
            public Ship[] Ships = [];
            public bool[] Mine = [];
            /// <summary>
            /// Fired records real shots only. Mark can also be set by MarkAround on cells nobody
            /// fired at. SayOwnFleet counts misses from Fired, while targeting and the enemy
            /// readout use Mark.
            /// </summary>
            public bool[] Fired = [];      // по этой клетке уже стреляли
            public byte[] Mark = [];       // что стреляющий видит: мимо / рана / убит
            /// <summary>
            /// ShipAt scans every ship's cell list and returns the first ship that owns the index,
            /// or null for water.
            /// </summary>
            public Ship? ShipAt(int i)
            {
                foreach (Ship s in Ships) if (s.Cells.Contains(i)) return s;
                return null;
            }
            /// <summary>
            /// Alive counts the submarine too; AliveShown drops it until it is hit. AllSunk is what
            /// ends a round, so an unfound submarine keeps the game going. MinesLeft falls as mines
            /// are shot, because Shoot clears each mine it hits.
            /// </summary>
            public int Alive => Ships.Count(s => !s.Sunk);
            public int AliveShown => Ships.Count(s => !s.Sunk && s.Known);  // подлодка не считается
            public int MinesLeft => Mine.Count(m => m);
            public bool AllSunk => Ships.All(s => s.Sunk);
        }

        private IGameHost host = null!;
        private Board[] _boards = new Board[2];
        /// <summary>
        /// Shoot sets the flag for the seat that hit a mine. NextTurn clears it when that seat's
        /// next turn comes round and passes the turn on.
        /// </summary>
        private bool[] _skip = new bool[2];    // пропуск хода из-за мины
        /// <summary>
        /// Start overwrites both names: seat 0 from the host's player name, seat 1 by mode, and
        /// online both from host.Players.
        /// </summary>
        private readonly string[] _names = ["Первый игрок", "Второй игрок"];
        private GameSetup _setup = new();
        private int _p;                        // чей ход: 0 или 1
        /// <summary>
        /// Online, each seat moves its own slot through Cur. Offline, Cur uses only slot 0, so
        /// hot-seat players share one aim.
        /// </summary>
        private readonly int[] _aim = new int[2];  // прицел, у каждого своё поле прицела
        /// <summary>
        /// These per-seat tallies are used only online. Offline, _wins and _losses count from seat
        /// 0's side.
        /// </summary>
        private readonly int[] _seatWins = new int[2];
        private readonly int[] _seatLosses = new int[2];
        private bool _online;
        private int _n = 10;                   // сторона поля: 8, 10 или 12
        private int _mines;
        private bool _sub;
        private bool _repeat = true;           // попал — стреляешь ещё
        private bool _manual;                  // флот расставляется вручную
        private Phase _phase = Phase.Play;
        private int _placeP;                   // чей флот расставляется сейчас
        /// <summary>
        /// _placeSizes is the queue of deck counts to place, in order, and _placeIdx points at the
        /// next one. While placing, _placeShips.Count equals _placeIdx, and _placeBusy marks
        /// exactly the cells those ships occupy, which is what CanPlace tests against.
        /// </summary>
        private int[] _placeSizes = [];        // что расставляем, по порядку
        /// <summary>
        /// This stays -1 when the submarine option is off, so no index matches it.
        /// </summary>
        private int _placeSub = -1;            // какой по счёту корабль в списке — подлодка
        private int _placeIdx;                 // на каком корабле из списка стоим
        private int _placeCur;                 // клетка курсора
        private bool _placeHoriz = true;       // корабль лежит горизонтально
        private List<Ship> _placeShips = [];   // уже поставленные
        private bool[] _placeBusy = [];        // занятые клетки

        private bool _over;
        /// <summary>
        /// Counts shots by both sides, the computer's included. Shuffle is allowed only while it is
        /// zero.
        /// </summary>
        private int _shots;                    // сделано выстрелов в этой партии
        private int _wins, _losses;
        private double _t;

        /// <summary>
        /// Help returns this text in both placement phases instead of the battle help.
        /// </summary>
        private const string PlaceHelp = "Расстановка флота. Стрелки двигают курсор по своему полю, у края курсор " +
            "останавливается, шифт со стрелкой переходит через край. Пробел поворачивает корабль — горизонтально или " +
            "вертикально. Энтер ставит корабль, если он помещается: корабли не должны касаться друг друга даже углами. " +
            "Бэкспейс снимает последний поставленный корабль. Буква А доставляет остальные корабли автоматически, если " +
            "расставлять вручную надоело. Эф2 — что уже поставлено. Эскейп — выйти в список игр.";

        public Session(IGameHost host) => this.host = host;

        /// <summary>Партия вдвоём за одним компьютером.</summary>
        private bool HotSeat => _setup.HotSeat;

        /// <summary>
        /// Cells is the total number of cells. It is used both as an array length and as the
        /// modulus when the cursor wraps.
        /// </summary>
        private int Cells => _n * _n;

        /// <summary>Своё место: по сети — номер за столом, иначе 0.</summary>
        private int Me => _online ? Math.Clamp(host.Seat, 0, 1) : 0;
        /// <summary>Чьими глазами читаем: по сети — своими, вдвоём — того, чей ход.</summary>
        private int Viewer => _online ? Me : HotSeat ? _p : 0;
        /// <summary>Поле читающего игрока и поле его противника.</summary>
        private Board Mine => _boards[Viewer];
        /// <summary>
        /// Viewer decides whose boards Mine and Foe are. Online it is Me, which is host.Seat
        /// clamped into 0..1. In hot seat it is the seat whose turn it is, and otherwise seat 0.
        /// For example, in hot seat with _p = 1, Mine is _boards[1] and Foe is _boards[0].
        /// </summary>
        private Board Foe => _boards[1 - Viewer];
        /// <summary>
        /// The slot is Me online and 0 offline, so hot-seat players move the same aim.
        /// </summary>
        private int Cur { get => _aim[_online ? Me : 0]; set => _aim[_online ? Me : 0] = value; }

        /// <summary>
        /// Online placement status names only the placing player, with no cursor or ship details.
        /// During Place, _placeSizes[_placeIdx] stays in range because FinishPlacement leaves the
        /// Place phase as soon as the index reaches the end.
        /// </summary>
        public string Status => _phase switch
        {
            Phase.PlaceReady => $"Расстановка: {NameOf(_placeP)} готовится ставить флот",
            Phase.Place when _online => $"Расстановка: {NameOf(_placeP)} ставит флот",
            Phase.Place => $"Расстановка: {NameOf(_placeP)}, {ShipWord(_placeSizes[_placeIdx])}, " +
                $"курсор {Square(_placeCur)}, {(_placeHoriz ? "горизонтально" : "вертикально")}, " +
                $"осталось кораблей: {_placeSizes.Length - _placeIdx}",
            _ when _over => "Партия закончена — ждём окно продолжения",
            _ => (HotSeat || _online ? $"Ход: {NameOf(_p)}. " : "Ваш ход. ") +
                 $"Прицел: {Square(Cur)}. У противника кораблей: {Foe.AliveShown}",
        };

        private void Say(string text) => host.Say(text);
        /// <summary>
        /// With no per-seat channel offline, a private line falls back to host.Say, and everyone at
        /// the machine hears it. CueTo below follows the same rule.
        /// </summary>
        private void SayTo(int seat, string text)
        {
            if (_online) host.SayTo(seat, text);
            else host.Say(text);
        }
        private void SayToMe(string text) => SayTo(Me, text);
        private void CueTo(int seat, GameCue cue)
        {
            if (_online) host.CueTo(seat, cue);
            else host.Cue(cue);
        }
        private void CueMe(GameCue cue) => CueTo(Me, cue);

        /// <summary>
        /// Both placement phases get PlaceHelp. Otherwise the text is assembled from the current
        /// options, so it changes with board size, the repeat rule, mines, the submarine, the
        /// placement mode and the online flag.
        /// </summary>
        public string Help => _phase != Phase.Play ? PlaceHelp : $"Морской бой, поле {_n} на {_n}. Клетки называются по-шахматному: " +
               "буква столбца и цифра ряда, «вэ три». А один — верхняя левая клетка. " +
               "Стрелки — двигать прицел по чужому полю; у края прицел останавливается, шифт со стрелкой " +
               "переходит через край. Энтер или пробел — выстрел. " +
               (_repeat ? "Попал — стреляешь ещё раз, пока не промахнёшься. " : "После каждого выстрела ход переходит. ") +
               (_mines > 0 ? "Осторожно: в чужом поле есть мины. " : "") +
               (_sub ? "В чужом флоте прячется подлодка. " : "") +
               "Эф1 — эта справка. Эф2 — свой флот. Эф3 — чужое поле. Эф4 — счёт. Эф5 — перейти к первой " +
               "непроверенной клетке. " +
               (_manual ? "Флот расставлен вручную, поэтому переставлять его нельзя. " : "Буква П — переставить флот, пока не сделано ни одного выстрела. ") +
               (_online ? "Играем по сети: своё поле и свои отметки на чужом поле слышит только их хозяин, " +
                   "прицел и его чтение — тоже личное, а выстрел и его итог объявляются обоим. Ходить можно " +
                   "только в свой ход, читать — когда угодно. " : "") +
               "Буква Н — новая партия. Эскейп — выйти в список игр.";

        /// <summary>
        /// Start is the full reset for a new table: tallies, options and names are set here, while
        /// NewGame keeps them. ReadOptions must run before NewBoards so that _n, _mines, _sub and
        /// _manual size and fill the boards. Names must be set before any speech that quotes them.
        /// </summary>
        public void Start()
        {
            _setup = host.Setup;
            _online = _setup.IsOnline;
            // Seat tallies start at zero only here; later rounds through NewGame add to them.
            for (int s = 0; s < 2; s++) { _seatWins[s] = 0; _seatLosses[s] = 0; }
            _wins = _losses = 0;
            ReadOptions();
            _names[0] = host.PlayerName;
            // Второй игрок: по сети и вдвоём за одним компьютером — второй игрок, иначе — компьютер.
            _names[1] = _online ? "Второй игрок" : HotSeat ? "Второй игрок" : "Компьютер";
            // По сети имена берём из списка мест за столом.
            if (_online)
                for (int s = 0; s < 2 && s < host.Players.Count; s++) _names[s] = host.Players[s];
            NewBoards();
            _p = 0; _aim[0] = _aim[1] = 0;
            _shots = 0;
            // OpenPlacement(0) leaves seat 0 in PlaceReady. No ship is placed until that seat
            // presses Enter or Space.
            if (_manual)
            {
                OpenPlacement(0);
                if (_online)
                {
                    Say($"Морской бой по сети. За столом: {Names()}. Флот расставляем вручную, " +
                        $"каждый на своём поле: сначала {_names[0]}, потом {_names[1]}. " +
                        "Чужой флот в это время не слышно никому.");
                    SayTo(0, $"{_names[0]}, нажмите Энтер и расставьте свои корабли: стрелки двигают, " +
                        "пробел поворачивает, Энтер ставит, бэкспейс снимает последний. Эф1 — справка.");
                    SayTo(1, $"{_names[1]}, подождите: сейчас свои корабли ставит {_names[0]}. Эф1 — справка.");
                }
                else Say(Intro() + PlacementIntro());
                host.Status(Status);
                host.Log("Новая партия в морской бой, флот расставляется вручную.");
            }
            else if (_online)
            {
                Say(Intro() + $"За столом: {Names()}. У каждого своё поле, чужое скрыто. Свой флот читается по " +
                    "Эф2 и вслух не называется: его слышит только хозяин. Стрелки — прицел, Энтер — выстрел. Эф1 — справка.");
                // Each seat hears only its own fleet composition, read from its own board.
                for (int s = 0; s < 2; s++)
                {
                    CueTo(s, GameCue.Start);
                    SayTo(s, $"{_names[s]}, ваш флот: {FleetSpeech(_boards[s])}.");
                }
                AnnounceTurn();
                host.Status(Status);
                host.Log("Новая партия в морской бой по сети.");
            }
            else
            {
                Say(Intro() + StartSpeech());
                host.Status(Status);
                host.Log("Новая партия в морской бой.");
            }
        }

        private string Names() => string.Join(", ", _names);

        /// <summary>По сети озвучивает только игроку, чья очередь; второй слышит только итог.</summary>
        private void AnnounceTurn()
        {
            // Nothing is announced once the round is over.
            if (_over) return;
            if (_online)
            {
                // Cur and Foe follow Me, which can differ from the seat whose turn it is. The turn
                // owner's own aim slot and the opponent's board 1 - _p are therefore read
                // directly.
                int c = _aim[_p];
                SayTo(_p, $"{_names[_p]}, ваш ход. Прицел {Coord(c)} — {MarkOf(_boards[1 - _p], c)}. " +
                     "Стрелки — прицел, Энтер или пробел — выстрел.");
                CueTo(_p, GameCue.FirePrepare);
            }
            else
            {
                // Offline, SayTo ignores the seat, so this is spoken to everyone. In hot seat, Cur
                // and Foe already follow _p through Viewer.
                SayTo(_p, $"{_names[_p]}, ваш ход. Прицел {Coord(Cur)} — {MarkOf(Foe, Cur)}. " +
                 "Стрелки — прицел, Энтер или пробел — выстрел.");
                CueTo(_p, GameCue.Turn);
            }
        }

        private string Intro() => $"{_names[0]}, морской бой. Поле {_n} на {_n}. " +
               (_repeat ? "Попал — стреляешь ещё раз. " : "После каждого выстрела ход переходит. ") +
               (_mines > 0 ? $"В чужих водах {_mines} мин. " : "") +
               (_sub ? "У противника есть подлодка. " : "");

        /// <summary>
        /// The hot-seat text reads neither fleet aloud. The solo text reads seat 0's fleet
        /// composition.
        /// </summary>
        private string StartSpeech() => HotSeat
               ? "Играем вдвоём за одним компьютером. Флоты расставлены случайно и скрыты от обоих: где чьи корабли, " +
                 "не видно ни на экране, ни в чтении — только попадания и промахи. Свой флот читается по Эф2, " +
                 $"чужое поле — по Эф3, и помните: оба слышат всё, что говорит игра. Первым стреляет {_names[0]}. " +
                 "Стрелки — прицел, Энтер — выстрел. Эф1 — справка."
               : $"Ваш флот: {FleetSpeech(_boards[0])}. Поле противника скрыто. Стрелки — прицел, Энтер — выстрел. " +
                 "Эф2 — прочитать, где стоят ваши корабли. Эф1 — справка. Ваш ход.";

        /// <summary>
        /// Any value other than those listed falls to the default arm: a size value other than 1 or
        /// 2 gives 10, and a mines value other than 1 or 2 gives none.
        /// </summary>
        private void ReadOptions()
        {
            _n = _setup.Get("size", 0) switch { 1 => 8, 2 => 12, _ => 10 };
            _mines = _setup.Get("mines", 0) switch { 1 => 3, 2 => 5, _ => 0 };
            _sub = _setup.Get("sub", 0) == 1;
            _repeat = _setup.Get("rule", 0) == 0;
            _manual = _setup.Get("place", 0) == 1;
        }

        /// <summary>Пустое поле для ручной расстановки.</summary>
        private Board EmptyBoard() => new()
        {
            N = _n,
            Ships = [],
            Mine = new bool[Cells],
            Fired = new bool[Cells],
            Mark = new byte[Cells],
        };

        /// <summary>Новые оба поля: расставлены случайно или ждут ручной расстановки.</summary>
        private void NewBoards()
        {
            // EmptyBoard and BuildBoard size their arrays from _n, so this must run after
            // ReadOptions.
            int[] fleet = FleetFor(_n, _setup.Get("fleet", 0));
            // Board 1 stays empty only when a person owns it, in hot seat or online. In a solo
            // manual game the computer's fleet is still built randomly here, and FinishPlacement
            // goes straight to play after seat 0.
            bool manual = _manual && (HotSeat || _online);
            _boards[0] = _manual ? EmptyBoard() : BuildBoard(_n, fleet, _mines, _sub);
            _boards[1] = manual ? EmptyBoard() : BuildBoard(_n, fleet, _mines, _sub);
            // Pending mine skips and the game-over flag are cleared with the boards, so a new
            // round never inherits them.
            _skip[0] = _skip[1] = false;
            _over = false;
        }

        /// <summary>
        /// Starts another round with the same options, names and tallies. Only the boards, turn,
        /// aims and shot count are reset, and the same three announcement paths as Start follow.
        /// </summary>
        private void NewGame()
        {
            NewBoards();
            _p = 0; _aim[0] = _aim[1] = 0;
            _shots = 0;
            CueMe(GameCue.Start);
            if (_manual)
            {
                OpenPlacement(0);
                if (_online)
                {
                    Say($"Новая партия. Флот расставляем вручную: сначала {_names[0]}, потом {_names[1]}.");
                    SayTo(0, $"{_names[0]}, нажмите Энтер и расставьте свои корабли. Эф1 — справка.");
                    SayTo(1, $"{_names[1]}, подождите: сейчас свои корабли ставит {_names[0]}.");
                }
                else Say("Новая партия. " + PlacementIntro());
                host.Status(Status);
                host.Log("Новая партия, флот расставляется вручную.");
            }
            else if (_online)
            {
                Say("Новая партия. У каждого своё поле, флоты новые и скрытые.");
                for (int s = 0; s < 2; s++)
                    SayTo(s, $"{_names[s]}, ваш флот: {FleetSpeech(_boards[s])}.");
                AnnounceTurn();
                host.Status(Status);
                host.Log("Новая партия по сети.");
            }
            else
            {
                Say("Новая партия. " + StartSpeech());
                host.Status(Status);
                host.Log("Новая партия.");
            }
        }

        /// <summary>Клавиши чтения: их можно нажимать и не в свой ход.</summary>
        private static bool ReadingKey(GameKey k) => k.Code is KeyCode.F2 or KeyCode.F3 or KeyCode.F4 or KeyCode.F5;

        /// <summary>Пока стреляет другой игрок за тем же столом, читать разрешено; пока он ставит корабли, второй слышит только, кто ставит; остальное — только в свой ход или расстановку.</summary>
        private bool Allowed(GameKey k) => _phase == Phase.Play ? ReadingKey(k) || _over || _p == Me : _placeP == Me;

        /// <summary>Клавиша не в свою очередь: говорим, чья сейчас очередь.</summary>
        private void Refuse()
        {
            // Online only. The message names the turn owner in play and the placing seat during
            // placement.
            CueMe(GameCue.Wrong);
            SayToMe(_phase == Phase.Play
                ? $"Сейчас стреляет {NameOf(_p)} — дождитесь своего хода."
                : $"Сейчас свои корабли ставит {NameOf(_placeP)} — дождитесь своей расстановки.");
        }

        /// <summary>
        /// Escape and help come before the online turn check, so they work for any seat at any
        /// time. The placement phases then take every remaining key, and the switch below runs only
        /// in Play.
        /// </summary>
        public void Key(GameKey k)
        {
            if (k.Code == KeyCode.Escape)
            {
                Say("Выходим из морского боя.");
                host.Exit();
                return;
            }

            if (k.Code is KeyCode.F1 or KeyCode.F6) { SayToMe(Help); return; }
            // Allowed passes, in play, a reading key (F2 to F5), any key after the round ends, or
            // any key from the seat whose turn it is. During placement it passes only the placing
            // seat. For example, seat 1 pressing Enter while _p is 0 is refused, but F3 is read to
            // seat 1.
            if (_online && !Allowed(k)) { Refuse(); return; }

            // In PlaceReady, _placeShips was just cleared by OpenPlacement, so F2 reports that
            // nothing is placed yet.
            if (_phase == Phase.PlaceReady)
            {
                // Энтер или пробел начинают расстановку того, чья сейчас очередь.
                if (k.Code is KeyCode.Enter or KeyCode.Space) BeginPlacement(_placeP);
                else if (k.Code == KeyCode.F2) SayPlacedFleet();
                else if (k.Code == KeyCode.F4) SayScore();
                else
                {
                    CueMe(GameCue.Wrong);
                    SayToMe($"{NameOf(_placeP)}, нажмите Энтер, чтобы расставлять флот. Эф1 — справка.");
                }
                return;
            }
            if (_phase == Phase.Place) { PlacementKey(k); return; }

            switch (k.Code)
            {
                case KeyCode.Home: Aim(0); return;
                case KeyCode.End: Aim(Cells - 1); return;
                // Arrows move the aim over the foe board. Shift lets the aim wrap around the edge.
                case KeyCode.Up: Move(-1, 0, k.Shift); return;
                case KeyCode.Down: Move(1, 0, k.Shift); return;
                case KeyCode.Left: Move(0, -1, k.Shift); return;
                case KeyCode.Right: Move(0, 1, k.Shift); return;
                // After the round ends, the fire keys only point to the continue prompt. The host
                // drives the next round through AskContinue.
                case KeyCode.Enter or KeyCode.Space:
                    if (_over) SayToMe("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.");
                    else Fire(Cur);
                    return;
                case KeyCode.F2: SayOwnFleet(); return;
                case KeyCode.F3: SayEnemyField(); return;
                case KeyCode.F4: SayScore(); return;
                case KeyCode.F5: NextUnknown(); return;
                case KeyCode.F1 or KeyCode.F6: SayToMe(Help); return;
                // Online, only seat 0 may start a new round. Offline, any player may.
                case KeyCode.Char when k.Ch is 'n' or 'н':
                    if (_online && Me != 0) { CueMe(GameCue.Wrong); SayToMe("Новую партию начинает хозяин стола."); return; }
                    NewGame(); return;
                case KeyCode.Char when k.Ch is 'p' or 'п':
                    Shuffle(); return;
            }
        }

        /// <summary>
        /// Without Shift, stepping off the grid only cues an error, and the aim stays where it is.
        /// With Shift, each axis wraps on its own. On 10 by 10, Right from row 0, column 9 gives
        /// column 10, then (10 + 10) % 10 = 0, so the aim lands on row 0, column 0, not on the next
        /// row.
        /// </summary>
        private void Move(int dRow, int dCol, bool throughEdge)
        {
            int row = Cur / _n + dRow, col = Cur % _n + dCol;
            if (row < 0 || row >= _n || col < 0 || col >= _n)
            {
                if (!throughEdge) { CueMe(GameCue.Wrong); return; }    // у края стена; с шифтом — сквозь неё
                row = (row + _n) % _n;
                col = (col + _n) % _n;
            }
            Aim(row * _n + col);
        }

        /// <summary>
        /// Aim normalises i into 0..Cells-1 even for negatives: with 100 cells, i = -1 gives (-1 %
        /// 100 + 100) % 100 = 99. Every aim change cues, speaks the cell and its mark, and
        /// refreshes the status.
        /// </summary>
        private void Aim(int i)
        {
            Cur = (i % Cells + Cells) % Cells;
            CueMe(GameCue.Move);
            SayToMe(AimSpeech(Cur));
            host.Status(Status);
        }

        private string AimSpeech(int i) => $"{Coord(i)} — {MarkOf(Foe, i)}";

        /// <summary>Клетка и её отметка на заданном поле.</summary>
        private string MarkSpeech(Board target, int i) => $"{Coord(i)} — {MarkOf(target, i)}";

        /// <summary>
        /// Any byte outside Miss, Hit and Sunk reads as unchecked, which covers Unknown.
        /// </summary>
        private static string MarkOf(Board target, int i) => target.Mark[i] switch
        {
            Miss => "мимо, сюда уже стреляли",
            Hit => "рана, сюда уже стреляли",
            Sunk => "убит, сюда уже стреляли",
            _ => "ещё не проверяли",
        };

        /// <summary>Прыжок на первую непроверенную клетку от прицела — поиск по чужому полю с клавиатуры.</summary>
        private void NextUnknown()
        {
            // The scan starts at the cell after Cur, in index order, and wraps past the last cell.
            // Because step runs up to Cells, Cur itself is checked last. For example, Cur = 99 on
            // 10 by 10 starts at (99 + 1) % 100 = 0. Cells filled in by MarkAround count as known.
            Board foe = Foe;
            for (int step = 1; step <= Cells; step++)
            {
                int i = (Cur + step) % Cells;
                if (foe.Mark[i] == Unknown) { Aim(i); return; }
            }
            SayToMe("Непроверенных клеток не осталось.");
        }

        /// <summary>
        /// Reshuffling works only in a solo automatic game before any shot. NewBoards then rebuilds
        /// both fleets, the computer's included. The refusals are checked in order, so a manual
        /// game gets the manual message even online.
        /// </summary>
        private void Shuffle()
        {
            if (_manual)
            {
                CueMe(GameCue.Wrong);
                SayToMe("Флот расставлен вручную, переставлять его нельзя. Новая партия буквой Н — и расставляйте заново.");
            }
            else if (HotSeat)
            {
                CueMe(GameCue.Wrong);
                SayToMe("В партии вдвоём за одним компьютером переставить флот нельзя: это перетасовало бы и чужой флот тоже.");
            }
            else if (_online)
            {
                CueMe(GameCue.Wrong);
                SayToMe("По сети флот тасуется новой партией: буква Н у хозяина стола.");
            }
            else if (_shots > 0)
            {
                CueMe(GameCue.Wrong);
                SayToMe("Переставить флот можно только до первого выстрела.");
            }
            else
            {
                NewBoards();
                CueMe(GameCue.Start);
                SayToMe($"Флот переставлен. Ваш флот: {FleetSpeech(_boards[0])}. Ваш ход.");
                host.Status(Status);
            }
        }

        /// <summary>
        /// Only the first hot-seat placer gets the version that names both players and tells the
        /// other to look away.
        /// </summary>
        private string PlacementIntro() => HotSeat && _placeP == 0
            ? $"Флот расставляем вручную. {_names[1]}, отвернитесь от экрана — {_names[0]} ставит свои корабли. " +
              $"{_names[0]}, нажмите Энтер и расставляйте: стрелки двигают, пробел поворачивает, " +
              "Энтер ставит, бэкспейс снимает последний. Эф1 — справка."
            : "Флот расставляем вручную. Нажмите Энтер и расставляйте: стрелки двигают, пробел поворачивает, " +
              "Энтер ставит, бэкспейс снимает последний. Эф1 — справка.";

        /// <summary>Открывает расстановку одному игроку: другой в это время ждёт, его поле закрыто.</summary>
        private void OpenPlacement(int p)
        {
            // Resets the cursor, orientation, placed list and busy map, and blanks this seat's
            // board. _placeSizes is left alone; BeginPlacement rebuilds it when Enter is pressed.
            _phase = Phase.PlaceReady;
            _placeP = p;
            _placeIdx = 0;
            _placeCur = 0;
            _placeHoriz = true;
            _placeShips = [];
            _placeBusy = new bool[Cells];
            // Прошлую расстановку забываем: второй игрок не должен её видеть.
            _boards[p] = EmptyBoard();
        }

        /// <summary>Готовность нажата: начинается расстановка кораблей игрока.</summary>
        private void BeginPlacement(int p)
        {
            _phase = Phase.Place;
            _placeP = p;
            _placeIdx = 0;
            _placeCur = 0;
            _placeHoriz = true;
            _placeShips = [];
            _placeBusy = new bool[Cells];
            // Поле игрока начинается пустым.
            _boards[p] = EmptyBoard();
            // Sizes come in FleetFor's order, largest first. For example, 10 by 10 classic gives
            // [4,3,3,2,2,2,1,1,1,1]. With the submarine on, one more 1 is appended at index 10,
            // and _placeSub records that index.
            _placeSizes = [.. FleetFor(_n, _setup.Get("fleet", 0))];
            _placeSub = -1;
            if (_sub) { _placeSizes = [.. _placeSizes, 1]; _placeSub = _placeSizes.Length - 1; }
            CueTo(p, GameCue.Start);
            SayTo(p, $"{NameOf(p)}, расставляйте. {ShipPrompt()}");
            host.Status(Status);
            host.Log($"{NameOf(p)} расставляет флот вручную.");
        }

        /// <summary>
        /// Online gating happened in Key, so every key here comes from the placing seat. Space only
        /// rotates and Enter only places. F3 is refused because no enemy board is shown yet, and
        /// unhandled keys repeat the cursor report.
        /// </summary>
        private void PlacementKey(GameKey k)
        {
            switch (k.Code)
            {
                case KeyCode.Up: PlaceMove(-1, 0, k.Shift); break;
                case KeyCode.Down: PlaceMove(1, 0, k.Shift); break;
                case KeyCode.Left: PlaceMove(0, -1, k.Shift); break;
                case KeyCode.Right: PlaceMove(0, 1, k.Shift); break;
                case KeyCode.Home: PlaceAim(0); break;
                case KeyCode.End: PlaceAim(Cells - 1); break;
                case KeyCode.Space:
                    _placeHoriz = !_placeHoriz; CueMe(GameCue.Move);
                    SayToMe(PlaceSpeech()); host.Status(Status);
                    break;
                case KeyCode.Enter: PlaceShip(); break;
                case KeyCode.Backspace: UndoPlacement(); break;
                case KeyCode.F2: SayPlacedFleet(); break;
                case KeyCode.F3: SayToMe("Чужое поле откроется, когда начнётся игра."); break;
                case KeyCode.F4: SayScore(); break;
                case KeyCode.Char when k.Ch is 'a' or 'а': AutoPlaceRest(); break;
                case KeyCode.Char when k.Ch is 'n' or 'н':
                    if (_online && Me != 0) { CueMe(GameCue.Wrong); SayToMe("Новую партию начинает хозяин стола."); }
                    else NewGame();
                    break;
                default:
                    CueMe(GameCue.Wrong);
                    SayToMe("Идёт расстановка. " + PlaceSpeech() + " Эф1 — справка.");
                    break;
            }
        }

        /// <summary>
        /// Same edge and wrap rules as Move, but applied to _placeCur. The cursor is the head of
        /// the ship being placed.
        /// </summary>
        private void PlaceMove(int dRow, int dCol, bool throughEdge)
        {
            int row = _placeCur / _n + dRow, col = _placeCur % _n + dCol;
            if (row < 0 || row >= _n || col < 0 || col >= _n)
            {
                if (!throughEdge) { CueMe(GameCue.Wrong); return; }    // у края стена; с шифтом — сквозь неё
                row = (row + _n) % _n;
                col = (col + _n) % _n;
            }
            PlaceAim(row * _n + col);
        }

        private void PlaceAim(int i)
        {
            _placeCur = (i % Cells + Cells) % Cells;
            CueMe(GameCue.Move);
            SayToMe(PlaceSpeech());
            host.Status(Status);
        }

        /// <summary>Курсор, ориентация, что там и помещается ли корабль сюда.</summary>
        private string PlaceSpeech()
        {
            // PlaceSpeech reads _placeSizes[_placeIdx], so it is valid only while a ship is still
            // waiting. When the ship does not fit, the CanPlace reason is spoken instead of the
            // 'can place' words.
            string why;
            return Coord(_placeCur) + ", " + (_placeHoriz ? "горизонтально" : "вертикально") + " — " +
                (CanPlace(_placeCur, _placeSizes[_placeIdx], _placeHoriz, out why) ? "можно ставить" : why);
        }

        /// <summary>
        /// The submarine is named as such instead of by its deck count.
        /// </summary>
        private string ShipPrompt() =>
            (_placeIdx == _placeSub ? "Подлодка" : ShipWord(_placeSizes[_placeIdx])) + ". " + PlaceSpeech();

        /// <summary>Клетки корабля головой <paramref name="head"/> или null, если он за краем.</summary>
        private List<int>? ShipCells(int head, int size, bool horizontal)
        {
            // The head is the left or top end. Horizontal cells are consecutive indexes, and
            // vertical cells step by _n. Only the far end is bounds-checked: on 10 by 10, head 8
            // (row 0, column 8) with size 3 horizontal gives 8 + 3 > 10, so null, while the same
            // head placed vertically gives 8, 18 and 28.
            int row = head / _n, col = head % _n;
            if (horizontal ? col + size > _n : row + size > _n) return null;
            List<int> cells = new(size);
            for (int n = 0; n < size; n++)
                cells.Add(horizontal ? head + n : head + n * _n);
            return cells;
        }

        /// <summary>Корабль лезет в край, в другой корабль или в область вокруг другого корабля — туда нельзя.</summary>
        private bool CanPlace(int head, int size, bool horizontal, out string why)
        {
            // The overlap test comes first, so an occupied cell reports 'a ship is already here'
            // rather than the touching message. HasNeighbour also looks at the cell itself. The
            // new ship's cells are not yet in _placeBusy, so a ship never conflicts with itself.
            List<int>? cells = ShipCells(head, size, horizontal);
            if (cells == null) { why = "не помещается, выходит за край — можно повернуть пробелом"; return false; }
            if (cells.Any(i => _placeBusy[i])) { why = "тут уже стоит корабль"; return false; }
            // Рядом с другим кораблём не ставится ничего — ни боком, ни углом.
            foreach (int i in cells)
                if (HasNeighbour(_placeBusy, _n, i)) { why = "корабли не должны касаться друг друга"; return false; }
            why = "";
            return true;
        }

        private void PlaceShip()
        {
            // CanPlace succeeded, so ShipCells cannot return null below. After the last ship,
            // FinishPlacement takes over and the 'placed' line is skipped; otherwise the next ship
            // is announced.
            if (!CanPlace(_placeCur, _placeSizes[_placeIdx], _placeHoriz, out string why))
            {
                CueMe(GameCue.Wrong);
                SayToMe("Сюда нельзя: " + why + ". " + PlaceSpeech());
                return;
            }
            List<int> cells = ShipCells(_placeCur, _placeSizes[_placeIdx], _placeHoriz)!;
            PutShip(cells, _placeSizes[_placeIdx], _placeHoriz, _placeIdx == _placeSub);
            _placeIdx++;
            CueMe(GameCue.Start);
            if (_placeIdx >= _placeSizes.Length) { FinishPlacement(); return; }
            SayToMe($"{ShipWord(_placeSizes[_placeIdx - 1])} поставлен. " +
                $"Осталось кораблей: {_placeSizes.Length - _placeIdx}. {ShipPrompt()}");
            host.Status(Status);
        }

        private void PutShip(List<int> cells, int size, bool horizontal, bool hidden)
        {
            // After marking the busy cells, PutShip copies the placed list onto the board, so the
            // board's fleet matches the placement list after every change.
            foreach (int i in cells) _placeBusy[i] = true;
            Ship ship = new() { Size = size, Cells = cells, Horizontal = horizontal, Hidden = hidden };
            _placeShips.Add(ship);
            _boards[_placeP].Ships = [.. _placeShips];
        }

        private void UndoPlacement()
        {
            if (_placeShips.Count == 0)
            {
                CueMe(GameCue.Wrong);
                SayToMe("Снимать пока нечего. " + ShipPrompt());
                return;
            }
            // Removing the last ship restores the busy map exactly. The cursor returns to that
            // ship's head with its orientation, so Enter would place it again on the same spot.
            Ship last = _placeShips[^1];
            foreach (int i in last.Cells) _placeBusy[i] = false;
            _placeShips.RemoveAt(_placeShips.Count - 1);
            _placeIdx--;
            _placeCur = last.Cells[0];
            _placeHoriz = last.Horizontal;
            _boards[_placeP].Ships = [.. _placeShips];
            CueMe(GameCue.Start);
            SayToMe($"Снял {ShipWord(last.Size)}. " + ShipPrompt());
            host.Status(Status);
        }

        /// <summary>Доставляет оставшиеся корабли случайно, если расставлять вручную надоело.</summary>
        private void AutoPlaceRest()
        {
            // Each remaining ship gets up to 800 random head and orientation draws. They are
            // tested with the same CanPlace rule as manual placement, so auto-placed ships never
            // touch manual ones. The for header increments _placeIdx even after the ship that
            // failed, and the rollback below accounts for that.
            int start = _placeIdx;
            bool ok = true;
            for (; _placeIdx < _placeSizes.Length && ok; _placeIdx++)
            {
                int size = _placeSizes[_placeIdx];
                bool placed = false;
                for (int t = 0; t < 800 && !placed; t++)
                {
                    bool h = Random.Shared.Next(2) == 0;
                    int head = Random.Shared.Next(Cells);
                    if (CanPlace(head, size, h, out _))
                    {
                        PutShip(ShipCells(head, size, h)!, size, h, _placeIdx == _placeSub);
                        placed = true;
                    }
                }
                ok = placed;
            }
            if (!ok)
            {
                // Не поместилось: всё доставленное снимаем, остаются только корабли, поставленные вручную.
                _placeIdx--;
                // Example: start 3, ships 3 and 4 placed, ship 5 fails. The loop exits with
                // _placeIdx 6, the decrement above makes it 5, and this loop removes two ships,
                // bringing it back to 3.
                while (_placeIdx > start)
                {
                    _placeIdx--;
                    Ship last = _placeShips[^1];
                    foreach (int i in last.Cells) _placeBusy[i] = false;
                    _placeShips.RemoveAt(_placeShips.Count - 1);
                }
                _boards[_placeP].Ships = [.. _placeShips];
                CueMe(GameCue.Wrong);
                SayToMe("Автоматически доставить остаток не вышло на этом поле. " +
                    "Снимите корабль бэкспейсом и поставьте его в другое место.");
                return;
            }
            CueMe(GameCue.Start);
            FinishPlacement("Остальные корабли доставлены автоматически. ");
        }

        private void FinishPlacement(string lead = "")
        {
            Board board = _boards[_placeP];
            // The stable sort puts the largest ships first and keeps placement order among equal
            // sizes, which is the order SayOwnFleet numbers them in.
            board.Ships = [.. _placeShips.OrderByDescending(s => s.Size)];
            // Mines are laid only once every ship stands, so PlaceMines can keep them off ships
            // and their neighbours.
            PlaceMines(board, _mines);

            if (_online)
            {
                SayTo(_placeP, $"{lead}Ваш флот расставлен.");
                if (_placeP == 0)
                {
                    // За столом два игрока: теперь расстановка второго.
                    OpenPlacement(1);
                    SayTo(1, $"{_names[1]}, теперь расставляйте вы: нажмите Энтер и поставьте корабли. Эф1 — справка.");
                    host.Status(Status);
                    host.Log($"{_names[0]} расставил флот.");
                }
                else
                {
                    _phase = Phase.Play;
                    // Placement keys never touch turn, aims or shots, so they are reset here, and
                    // seat 0 shoots first.
                    _p = 0; _aim[0] = _aim[1] = 0; _shots = 0;
                    CueTo(0, GameCue.Start);
                    Say($"Оба флота расставлены. Первым стреляет {_names[0]}. Корабли скрыты: видно только попадания и промахи.");
                    for (int s = 0; s < 2; s++)
                        SayTo(s, $"{_names[s]}, ваш флот: {FleetSpeech(_boards[s])}.");
                    AnnounceTurn();
                    host.Status(Status);
                    host.Log("Флоты расставлены, игра началась.");
                }
                return;
            }

            // Offline, only hot seat has a second placement round. A solo manual game already has
            // the computer's random fleet on board 1.
            if (HotSeat && _placeP == 0)
            {
                OpenPlacement(1);
                host.Say($"{lead}{_names[0]}, ваш флот расставлен, отвернитесь от экрана. {_names[1]}, " +
                    "нажмите Энтер и расставьте свои корабли.", true);
                host.Status(Status);
                host.Log($"{_names[0]} расставил флот.");
                return;
            }
            _phase = Phase.Play;
            _p = 0; _aim[0] = _aim[1] = 0; _shots = 0;
            CueMe(GameCue.Start);
            Say(HotSeat
                ? $"{lead}Оба флота расставлены. {_names[1]}, можете смотреть на экран: где стоят корабли, не видно " +
                  "ни на одном поле — только попадания и промахи. " +
                  $"{_names[0]}, ваш ход. Стрелки — прицел, Энтер — выстрел."
                : $"{lead}Флот расставлен: {FleetSpeech(_boards[0])}. Поле противника скрыто. Ваш ход.");
            host.Status(Status);
            host.Log("Флоты расставлены, игра началась.");
        }

        /// <summary>Что уже поставлено, сколько осталось, — обзор, чтобы знать положение.</summary>
        private void SayPlacedFleet()
        {
            if (_placeShips.Count == 0)
            {
                SayToMe("Пока не поставлено ни одного корабля. " + (_phase == Phase.Place ? ShipPrompt() : ""));
                return;
            }
            IEnumerable<string> parts = _placeShips.Select(s => (s.Hidden ? "Подлодка" : ShipWord(s.Size)) +
                ": " + string.Join(", ", s.Cells.Select(Coord)));
            SayToMe("Поставлено: " + string.Join(". ", parts) + ". " +
                $"Осталось кораблей: {_placeSizes.Length - _placeIdx}. " +
                PlaceSpeech());
        }

        /// <summary>Выстрел по клетке <paramref name="cell"/> чужого поля.</summary>
        private void Fire(int cell)
        {
            // me is the shooting seat: the local seat online, or the seat whose turn it is
            // offline. A cell already marked in any way, including by MarkAround, is refused
            // without using up the turn.
            int me = _online ? Me : _p;
            Board target = _boards[1 - me];   // чужое поле стреляющего
            if (target.Mark[cell] != Unknown)
            {
                CueMe(GameCue.Wrong);
                SayToMe($"Сюда стрелять незачем: {Coord(cell)} — {MarkWord(target.Mark[cell])}.");
                return;
            }

            _shots++;
            (string result, Shot res) = Shoot(target, cell, me);
            host.Log($"{NameOf(me)}: {Coord(cell)} — {ShortName(res)}");
            // По сети стреляющий слышит, что выстрел разыгран, а тот, по чьему кораблю попали, — попадание.
            GameCue cue = res is Shot.Hit or Shot.Sunk ? GameCue.Good : GameCue.Wrong;
            if (_online)
            {
                // The shooter is cued that the shot resolved. Offline, one cue plays for both
                // outcomes, chosen by whether the shot hit.
                CueTo(me, GameCue.FireResolved);
                // Online, the other seat is cued only when its ship is hit.
                if (cue == GameCue.Good) CueTo(1 - me, GameCue.Hit);
            }
            else host.Cue(cue);

            // A shot that sinks the whole fleet ends the round before the repeat rule or the turn
            // change runs.
            if (target.AllSunk) { Finish(me, result); return; }

            // Under the repeat rule, a hit or a sinking keeps the same shooter, and NextTurn is
            // not called. A mine counts as a miss here, so the turn passes, and the shooter's skip
            // flag is used up on their next turn.
            if (_repeat && res is Shot.Hit or Shot.Sunk)
            {
                // Попал — стреляет дальше тот, кто стрелял; второму игроку об этом тоже слышно.
                if (_online) { Say($"{Who(me)}: {result}."); SayTo(me, "Стреляйте ещё."); CueTo(me, GameCue.FirePrepare); }
                else host.Say($"{Who(me)}: {result}. Стреляйте ещё.");
                host.Status(Status);
                return;
            }

            NextTurn();
            if (_online)
            {
                // Итог слышат оба, приглашение к ходу — только тот, кто стреляет.
                Say($"{Who(me)}: {result}. Теперь стреляет {NameOf(_p)}.");
                AnnounceTurn();
                host.Status(Status);
            }
            else if (HotSeat)
            {
                host.Say($"{Who(me)}: {result}. Теперь стреляет {NameOf(_p)}.");
                host.Status(Status);
            }
            else
            {
                // The bot plays before anything is said, so its shots go into the same sentence as
                // the player's result.
                // Компьютер, подорвавшийся на мине, свой ход пропускает.
                string said = $"{Who(me)}: {result}. ";
                // After NextTurn, _p is 1 unless the computer's skip flag was set by an earlier
                // mine. In that case NextTurn has already cleared it and handed the turn back to
                // seat 0, so the player shoots again.
                string botLine = _p == 1 ? BotTurn(said) : said + "Компьютер пропускает ход — сработала мина. Ваш ход.";   // компьютер может пострелять несколько раз подряд
                // If the bot won, Finish has already spoken the whole line and opened the continue
                // prompt. Nothing else may be said here.
                if (_over) return;                    // победу уже объявил Finish
                host.Say(botLine);
                host.Status(Status);
            }
        }

        /// <summary>Бьёт клетку чужого поля <paramref name="target"/> от имени стреляющего <paramref name="shooter"/> 0/1.</summary>
        private (string Result, Shot Res) Shoot(Board target, int cell, int shooter)
        {
            // Fired is set first, so every outcome counts as a shot. A mine is removed, marked
            // Miss and sets the shooter's skip flag; the mine check comes before the ship check.
            // The string is the spoken result, and Shot drives the turn logic.
            target.Fired[cell] = true;
            if (target.Mine[cell])
            {
                target.Mine[cell] = false;
                target.Mark[cell] = Miss;            // на бумаге мина помечается как промах
                _skip[shooter] = true;
                return ($"мина в {Coord(cell)}, выстрел впустую и следующий ход пропускается", Shot.Mine);
            }
            Ship? ship = target.ShipAt(cell);
            if (ship == null)
            {
                target.Mark[cell] = Miss;
                return ($"мимо, {Coord(cell)} — там пусто", Shot.Miss);
            }

            // Hit only on cells that were Unknown, so a deck cannot be counted twice.
            ship.Hits++;
            target.Mark[cell] = Hit;
            if (!ship.Sunk) return ($"ранил, {Coord(cell)}", Shot.Hit);

            // Every deck of a sunk ship gets Sunk.
            foreach (int c in ship.Cells) target.Mark[c] = Sunk;
            // Only on the sinking shot are the cells around the ship filled in, so they cannot be
            // fired at again.
            MarkAround(target, ship);
            string tail = ship.Hidden ? $"убил, {Coord(cell)} — подлодка всплыла и потоплена"
                                      : $"убил, {Coord(cell)} — потоплен {ShipWord(ship.Size)}";
            return (tail, Shot.Sunk);
        }

        /// <summary>Помечает пустыми все клетки вокруг убитого корабля: там заведомо ничего нет.</summary>
        private void MarkAround(Board board, Ship ship)
        {
            // Walks a strip that reaches one cell past each end of the ship and three cells across
            // it. Example: a horizontal two-decker at row 0, columns 0–1 on 10 by 10 scans columns
            // -1..2 and rows -1..1. Off-board cells are skipped, ship cells are left alone, and
            // (0,2), (1,0), (1,1) and (1,2) become Miss if still Unknown.
            int row = ship.Cells[0] / board.N, col = ship.Cells[0] % board.N;
            int dRow = ship.Horizontal ? 0 : 1, dCol = ship.Horizontal ? 1 : 0;
            int rows = board.N, cols = board.N;
            // Вдоль корабля и на клетку за каждым его концом смотрим поперёк: клетка и две соседние.
            for (int along = -1; along <= ship.Size; along++)
            {
                int baseRow = row + dRow * along, baseCol = col + dCol * along;
                for (int a = -1; a <= 1; a++)
                {
                    int r = baseRow + (ship.Horizontal ? a : 0);
                    int c = baseCol + (ship.Horizontal ? 0 : a);
                    if (r < 0 || r >= rows || c < 0 || c >= cols) continue;
                    int i = r * cols + c;
                    // The ShipAt check keeps a neighbouring ship's decks unmarked when a fleet was
                    // built with touching allowed.
                    if (board.ShipAt(i) != null) continue;
                    // Only Unknown cells change, so Hit marks already on a nearby ship survive.
                    if (board.Mark[i] == Unknown) board.Mark[i] = Miss;
                }
            }
        }

        /// <summary>Ход переходит; тот, кто попал на мину, пропускает свой ход.</summary>
        private void NextTurn()
        {
            // Flips the turn, and if that seat has a pending skip, clears it and flips again.
            // Example: _p = 0 with _skip[1] set: _p becomes 1, the flag is cleared, and _p returns
            // to 0, so seat 0 shoots again.
            for (int tries = 0; tries < 4; tries++)
            {
                _p = 1 - _p;
                if (!_skip[_p]) return;
                _skip[_p] = false;
                // Online, the skip is announced here. Offline it is only logged, and the callers
                // build their own spoken line.
                if (_online) Say($"{NameOf(_p)} пропускает ход — сработала мина.");
                host.Log($"{NameOf(_p)} пропускает ход — сработала мина.");
            }
            _p = 1 - _p;
        }

        /// <summary>Ход компьютера, со стрельбой по попаданию; <paramref name="said"/> — что сказано до него в этой реплике.</summary>
        private string BotTurn(string said)
        {
            // The computer shoots at seat 0's board as seat 1 until a miss or mine, until the
            // repeat rule says stop, or until no Unknown cell is left; safety caps a turn at 200
            // shots. If the computer wins, Finish speaks the whole line and the method returns an
            // empty string.
            List<string> parts = [];
            int level = _setup.BotLevel;
            int safety = 0;
            while (!_over && safety++ < 200)
            {
                int cell = BotPick(level);
                if (cell < 0) break;
                (string result, Shot res) = Shoot(_boards[0], cell, shooter: 1);
                _shots++;
                host.Log("Компьютер: " + Coord(cell) + " — " + ShortName(res));
                parts.Add(result);
                // said is prefixed, so the player's own result and all the computer's shots are
                // spoken in one line.
                if (_boards[0].AllSunk) { Finish(1, said + "Компьютер: " + string.Join(". Компьютер: ", parts)); return ""; }
                if (!_repeat || res is not (Shot.Hit or Shot.Sunk)) break;
            }
            NextTurn();
            // Игрок, подорвавшийся на мине, пропускает ход, и компьютер стреляет снова.
            said += "Компьютер: " + string.Join(". Компьютер: ", parts);
            // Results join as 'Компьютер: a. Компьютер: b'. If _p is 1 after NextTurn, the
            // player's mine skip was just used up, so the method recurses and the computer shoots
            // again, with the skip noted in the text.
            return _p == 1 ? BotTurn(said + ". Вы пропускаете ход — сработала мина. ") : said + ". Ваш ход.";
        }

        /// <summary>На «легко» — почти наугад; на «трудно» — добивает раненое и идёт шахматкой.</summary>
        private int BotPick(int level)
        {
            // Candidates are the player's cells still marked Unknown, so the computer picks from
            // Mark, the same knowledge a human shooter has. Returns -1 when nothing is left to
            // shoot.
            Board my = _boards[0];
            List<int> free = [];
            for (int i = 0; i < Cells; i++) if (my.Mark[i] == Unknown) free.Add(i);
            if (free.Count == 0) return -1;

            // На низком уровне стреляем наугад по непроверенным клеткам.
            if (level >= 2)
            {
                // Добиваем то, что уже ранено: клетка соседствует с раненой палубой.
                List<int> wounded = [];
                foreach (int i in free)
                {
                    int row = i / _n, col = i % _n;
                    // && binds tighter than ||, so each row or column bound guards its own
                    // neighbour lookup. Only Hit marks count: decks of a sunk ship are Sunk, and
                    // the cells around them are already Miss.
                    bool near = row > 0 && my.Mark[(row - 1) * _n + col] == Hit ||
                                row < _n - 1 && my.Mark[(row + 1) * _n + col] == Hit ||
                                col > 0 && my.Mark[row * _n + col - 1] == Hit ||
                                col < _n - 1 && my.Mark[row * _n + col + 1] == Hit;
                    if (near) wounded.Add(i);
                }
                // With any wounded neighbours, one of those cells is picked uniformly. Otherwise
                // the search continues below.
                if (wounded.Count > 0) return wounded[Random.Shared.Next(wounded.Count)];

                // Дальше поиск идёт шахматкой: корабль от двух палуб всё равно займёт одну из этих клеток.
                if (level >= 3)
                {
                    // Keeps cells whose row + column is even: (2,4) is a candidate, (2,3) is not.
                    // If that list is empty, the fallback below picks any Unknown cell.
                    List<int> checker = free.Where(i => (i / _n + i % _n) % 2 == 0).ToList();
                    if (checker.Count > 0) return checker[Random.Shared.Next(checker.Count)];
                }
            }
            return free[Random.Shared.Next(free.Count)];
        }

        /// <summary>Свой флот про себя: какие корабли стоят, и что с каждым из них стало.</summary>
        private void SayOwnFleet()
        {
            // Reads the Viewer's own board in board order, largest first. seen gives each size a
            // running number, and Ordinal adds it only when more than one non-hidden ship has that
            // size, using words up to 4 and '5-й' beyond. So two two-deckers read 'первый' and
            // 'второй', and a lone four-decker gets no ordinal.
            Board board = Mine;
            // Номер корабля называем, только когда кораблей этого размера больше одного.
            string who = HotSeat ? "по полю " + NameOf(_p) : "по вам";
            Dictionary<int, int> seen = new();
            List<string> parts = [];
            foreach (Ship s in board.Ships)
            {
                seen.TryGetValue(s.Size, out int number);
                seen[s.Size] = ++number;
                int total = board.Ships.Count(x => x.Size == s.Size && !x.Hidden);
                string name = s.Hidden ? "Подлодка" : Ordinal(number, total) + ShipWord(s.Size);
                string where = string.Join(", ", s.Cells.Select(Coord));
                // Для раненого корабля называем пробитые палубы.
                string state = s.Sunk ? "потоплен"
                    : s.Hits == 0 ? "цел"
                    : "ранен, пробоина в " + string.Join(" и ", s.Cells.Where(c => board.Fired[c]).Select(Coord));
                parts.Add($"{name}: {where} — {state}");
            }
            // Counts Fired cells without a ship, so a shot mine counts as a miss too.
            int shot = 0;
            for (int i = 0; i < Cells; i++) if (board.Fired[i] && board.ShipAt(i) == null) shot++;
            SayToMe((HotSeat ? $"Поле {NameOf(_p)}. " : "") + string.Join(". ", parts) + ". " +
                $"Промахов {who}: {shot}. " +
                (board.MinesLeft > 0 ? $"Мин цело: {board.MinesLeft}. " : "") +
                $"Кораблей цело: {board.AliveShown}.");
        }

        /// <summary>Порядковый номер корабля, если кораблей такого размера несколько.</summary>
        private static string Ordinal(int n, int total) => total <= 1 ? "" : n switch
        {
            1 => "первый ", 2 => "второй ", 3 => "третий ", 4 => "четвёртый ", _ => $"{n}-й "
        };

        /// <summary>Чужое поле глазами стреляющего: только то, что о нём знают — попадания, промахи, добитые корабли.</summary>
        private void SayEnemyField()
        {
            // Miss, Hit and unchecked counts come from Mark alone, so misses include cells filled
            // by MarkAround and mines that were shot. Sunk ships are counted from the ships
            // themselves, a sunk submarine included, while the remaining count uses AliveShown.
            Board foe = Foe;
            int sunk = foe.Ships.Count(s => s.Sunk);
            List<string> wounded = [];
            int shot = 0, open = 0;
            for (int i = 0; i < Cells; i++)
            {
                if (foe.Mark[i] == Hit) wounded.Add(Coord(i));
                else if (foe.Mark[i] == Miss) shot++;
                else if (foe.Mark[i] == Unknown) open++;
            }
            SayToMe($"По полю противника: потоплено кораблей {sunk}. " +
                (wounded.Count > 0 ? "Раненые палубы: " + string.Join(", ", wounded) + ". " : "") +
                $"Промахов {shot}. Непроверенных клеток {open}. " +
                $"Осталось потопить кораблей: {foe.AliveShown}.");
        }

        /// <summary>
        /// Online, the tallies are Me's own. In hot seat both fleets' visible counts are read;
        /// otherwise the Foe and Mine counts.
        /// </summary>
        private void SayScore() => SayToMe($"Счёт: побед {(_online ? _seatWins[Me] : _wins)}, " +
            $"поражений {(_online ? _seatLosses[Me] : _losses)}. " +
            (HotSeat ? $"У {_names[0]} осталось кораблей: {_boards[0].AliveShown}. " +
                $"У {_names[1]} осталось кораблей: {_boards[1].AliveShown}. "
                : $"У противника осталось кораблей: {Foe.AliveShown}. " +
                $"У вас осталось кораблей: {Mine.AliveShown}. ") +
            $"Выстрелов сделано: {_shots}.");

        /// <summary>
        /// _over is set first. That stops BotTurn's loop and makes Fire return silently after the
        /// computer wins. Offline, the tally counts from seat 0's side, so a hot-seat win by seat 1
        /// is recorded as a loss. The continue callback either runs NewGame or exits.
        /// </summary>
        private void Finish(int shooter, string lastText)
        {
            _over = true;
            if (_online) { OnlineOver(shooter, lastText); return; }
            bool win = shooter == 0;   // счёт ведётся от лица первого игрока
            if (win) _wins++; else _losses++;
            int score = win ? 4 : 0, badge = win ? 6 : 1;
            string who = win ? (HotSeat ? "победу в партии вдвоём" : "победу")
                             : (HotSeat ? "поражение в партии вдвоём" : "поражение");
            if (win) host.Cue(GameCue.Win); else host.Cue(GameCue.Lose);
            string verdict = HotSeat ? "Победил " + NameOf(shooter) + "."
                : win ? "Вы потопили весь чужой флот." : "Ваш флот потоплен.";
            host.Say($"{lastText}. {verdict} Счёт: побед {_wins}, поражений {_losses}. " +
                "Открылось окно продолжения: Энтер — сыграть ещё, Эскейп — выйти в список игр.");
            host.Status(Status);
            host.Log(verdict);
            host.AwardPoints(GameId, score, badge, who, win ? 1 : 0, 0, win ? 0 : 1);
            host.AskContinue("Сыграть ещё партию?", again =>
            {
                if (again) NewGame();
                else { host.Say("Выходим из морского боя."); host.Exit(); }
            });
        }

        /// <summary>По сети победа и поражение записываются каждому игроку отдельно.</summary>
        private void OnlineOver(int winner, string lastText)
        {
            // Both seats hear the shared verdict, then each seat hears its own tally. Points go to
            // each seat separately through AwardTo.
            int loser = 1 - winner;
            _seatWins[winner]++;
            _seatLosses[loser]++;
            Say($"{lastText}. {NameOf(winner)} топит весь чужой флот и побеждает. Открылось окно продолжения: " +
                "Энтер — сыграть ещё, Эскейп — выйти из-за стола.");
            SayTo(winner, $"{NameOf(winner)}, вы потопили весь чужой флот — победа! " +
                $"Побед {_seatWins[winner]}, поражений {_seatLosses[winner]}.");
            SayTo(loser, $"{NameOf(loser)}, ваш флот потоплен — поражение. " +
                $"Побед {_seatWins[loser]}, поражений {_seatLosses[loser]}.");
            CueTo(winner, GameCue.Victory);
            CueTo(loser, GameCue.Defeat);
            host.Status(Status);
            host.Log($"{NameOf(winner)} топит весь чужой флот.");
            host.AwardTo(winner, GameId, 4, 6, "победу по сети", 1, 0, 0);
            host.AwardTo(loser, GameId, 0, 1, "поражение по сети", 0, 0, 1);
            host.AskContinue("Сыграть ещё партию?", again =>
            {
                if (again) NewGame();
                else { Say("Выходим из морского боя."); host.Exit(); }
            });
        }

        // --- составление поля ---

        /// <summary>Состав флота для поля стороной <paramref name="n"/>, вариант 0/1/2.</summary>
        private static int[] FleetFor(int n, int fleet)
        {
            // Deck counts come largest first for each side and fleet option. An unlisted side uses
            // the 10 by 10 sets, and an unlisted fleet value uses the classic one. Example: side 8
            // with fleet 1 gives [3,2,1,1,1,1], six ships and nine decks.
            return n switch
            {
                8 => fleet switch { 1 => [3, 2, 1, 1, 1, 1], 2 => [3, 3, 2, 2, 1, 1, 1, 1], _ => [3, 2, 2, 1, 1, 1, 1] },
                12 => fleet switch { 1 => [4, 3, 3, 2, 2, 1, 1, 1], 2 => [5, 5, 4, 4, 3, 3, 2, 2, 1, 1, 1, 1], _ => [5, 4, 4, 3, 3, 2, 2, 2, 1, 1, 1, 1] },
                _ => fleet switch { 1 => [3, 2, 2, 1, 1, 1, 1], 2 => [4, 4, 3, 2, 2, 2, 1, 1, 1, 1, 1], _ => [4, 3, 3, 2, 2, 2, 1, 1, 1, 1] },
            };
        }

        /// <summary>Случайная расстановка: от больших кораблей к маленьким, проба за пробой до места без соседей.</summary>
        private static Board BuildBoard(int n, int[] sizes, int mines, bool sub)
        {
            // Up to 400 independent attempts at a layout with no touching, each TryPlace starting
            // from an empty grid. If all fail, one more attempt runs with the neighbour rule off,
            // forbidding only overlap, and an exception is thrown if even that fails.
            for (int tries = 0; tries < 400; tries++)
            {
                Board? board = TryPlace(n, sizes, sub);
                if (board == null) continue;
                PlaceMines(board, mines);
                return board;
            }
            // Без касаний флот не поместился — ставим, разрешив касание.
            Board fallback = TryPlace(n, sizes, sub, touchingCorners: true)
                ?? throw new InvalidOperationException("не удалось расставить флот");
            PlaceMines(fallback, mines);
            return fallback;
        }

        /// <summary>
        /// Places ships largest first, each with up to 500 random draws of head and orientation. If
        /// one ship finds no spot, the whole layout is null. Draws whose far end leaves the grid
        /// are dropped before cells are built: vertical at row 8 with size 3 on n = 10 gives 8 + 3
        /// &gt; 10. touchingCorners skips the HasNeighbour test entirely.
        /// </summary>
        private static Board? TryPlace(int n, int[] sizes, bool sub, bool touchingCorners = false)
        {
            bool[] busy = new bool[n * n];
            List<Ship> ships = [];
            foreach (int size in sizes.OrderByDescending(s => s))
            {
                bool placed = false;
                for (int t = 0; t < 500 && !placed; t++)
                {
                    bool h = Random.Shared.Next(2) == 0;
                    int row = Random.Shared.Next(n), col = Random.Shared.Next(n);
                    if (!h && row + size > n) continue;
                    if (h && col + size > n) continue;
                    List<int> cells = [];
                    for (int k = 0; k < size; k++)
                        cells.Add(h ? row * n + col + k : (row + k) * n + col);
                    if (cells.Any(i => busy[i])) continue;
                    if (!touchingCorners && cells.Any(i => HasNeighbour(busy, n, i))) continue;
                    foreach (int i in cells) busy[i] = true;
                    ships.Add(new Ship { Size = size, Cells = cells, Horizontal = h });
                    placed = true;
                }
                if (!placed) return null;
            }
            if (sub)
            {
                // Подлодка занимает одну свободную клетку без соседей.
                List<int> free = [];
                // Unless touching is allowed, the submarine needs a free cell with no busy cell in
                // its 3 by 3 block. With no such cell, the attempt fails.
                for (int i = 0; i < n * n; i++) if (!busy[i] && (touchingCorners || !HasNeighbour(busy, n, i))) free.Add(i);
                if (free.Count == 0) return null;
                int cell = free[Random.Shared.Next(free.Count)];
                busy[cell] = true;
                ships.Add(new Ship { Size = 1, Cells = [cell], Hidden = true, Horizontal = true });
            }
            // The submarine was added last, and the sort is stable, so it ends up after the other
            // one-deckers.
            return new Board { N = n, Ships = [.. ships.OrderByDescending(s => s.Size)], Mine = new bool[n * n],
                               Fired = new bool[n * n], Mark = new byte[n * n] };
        }

        /// <summary>Занята ли клетка или любая из восьми соседних: корабли не должны касаться друг друга.</summary>
        private static bool HasNeighbour(bool[] busy, int n, int i)
        {
            // Checks the 3 by 3 block centred on i, including i itself, clipped at the edges.
            // Corner cell 0 checks only 0, 1, n and n + 1.
            int row = i / n, col = i % n;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    int r = row + dr, c = col + dc;
                    if (r < 0 || r >= n || c < 0 || c >= n) continue;
                    if (busy[r * n + c]) return true;
                }
            return false;
        }

        /// <summary>Мины — на свободные клетки своего поля, поодиночке, без соседства с кораблями.</summary>
        private static void PlaceMines(Board board, int count)
        {
            // Candidates exclude fired cells, ship cells and every cell next to a ship. Each pick
            // is removed from the list, so no cell gets two mines. With fewer candidates than
            // count, only that many mines are laid.
            List<int> free = [];
            for (int i = 0; i < board.N * board.N; i++)
                if (!board.Fired[i] && board.ShipAt(i) == null && !HasShipNear(board, i))
                    free.Add(i);
            for (int n = 0; n < count && free.Count > 0; n++)
            {
                int pick = Random.Shared.Next(free.Count);
                board.Mine[free[pick]] = true;
                free.RemoveAt(pick);
            }
        }

        /// <summary>
        /// Same clipped 3 by 3 block as HasNeighbour, but each cell is tested with Board.ShipAt
        /// instead of a busy map.
        /// </summary>
        private static bool HasShipNear(Board board, int i)
        {
            int n = board.N, row = i / n, col = i % n;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    int r = row + dr, c = col + dc;
                    if (r < 0 || r >= n || c < 0 || c >= n) continue;
                    if (board.ShipAt(r * n + c) != null) return true;
                }
            return false;
        }

        // --- имена, клетки и слова ---

        /// <summary>Имя игрока по номеру места.</summary>
        private string NameOf(int p) => _online && p < host.Players.Count ? host.Players[p] : _names[p];

        /// <summary>Кто стрелял: имя или «Вы» / «Компьютер».</summary>
        private string Who(int p) => HotSeat || _online ? NameOf(p) : (p == 0 ? "Вы" : "Компьютер");

        /// <summary>
        /// Row and column come from the session's _n. Coord and Square hand them to Coords for the
        /// spoken and short cell names.
        /// </summary>
        private int Row(int i) => i / _n;
        private int Col(int i) => i % _n;
        private string Coord(int i) => Coords.Cell(Row(i), Col(i));
        private string Square(int i) => Coords.Short(Row(i), Col(i));

        /// <summary>
        /// Used only on cells that are already marked. Miss, and anything else, reads as empty
        /// water.
        /// </summary>
        private static string MarkWord(byte mark) => mark switch
        {
            Hit => "корабль уже ранен",
            Sunk => "корабль потоплен",
            _ => "там пусто",
        };

        /// <summary>
        /// Short words for the host log. Every value other than Miss, Mine and Hit reads as sunk.
        /// </summary>
        private static string ShortName(Shot res) => res switch
        {
            Shot.Miss => "мимо", Shot.Mine => "мина", Shot.Hit => "ранил", _ => "убил"
        };

        /// <summary>
        /// Sizes above five fall back to the digit form.
        /// </summary>
        private static string ShipWord(int size) => size switch
        {
            1 => "однопалубный",
            2 => "двухпалубный",
            3 => "трёхпалубный",
            4 => "четырёхпалубный",
            5 => "пятипалубный",
            _ => $"{size}-палубный",
        };

        /// <summary>Состав флота словами, без подлодки: «один трёхпалубный, два двухпалубных».</summary>
        private static string FleetSpeech(Board board)
        {
            // Groups visible ships by size, largest first. Plural counts swap the ending 'ый' for
            // 'ых', so sizes [4,3,3] read 'один четырёхпалубный, два трёхпалубных'. A board with
            // no visible ships reads 'пусто'.
            var groups = board.Ships.Where(s => !s.Hidden).GroupBy(s => s.Size).OrderByDescending(g => g.Key);
            List<string> parts = [];
            foreach (var g in groups)
                parts.Add(g.Count() == 1 ? "один " + ShipWord(g.Key) : Num(g.Count()) + " " + ShipWord(g.Key).Replace("ый", "ых"));
            return parts.Count == 0 ? "пусто" : string.Join(", ", parts);
        }

        /// <summary>
        /// Counts above eight are spoken as digits.
        /// </summary>
        private static string Num(int c) => c switch
        {
            1 => "один", 2 => "два", 3 => "три", 4 => "четыре", 5 => "пять", 6 => "шесть",
            7 => "семь", 8 => "восемь", _ => c.ToString()
        };

        // --- отрисовка ---

        public void Tick(double dt) => _t += dt;

        /// <summary>
        /// Lays two square boards side by side with a 40-unit gap. Example: a 1000 by 600 surface
        /// gives side = min((1000 - 40 - 60) / 2, 600 - 110) = 450, cell 45 on n = 10, y0 = (600 -
        /// 450) / 2 + 10 = 85 and the right board at x1 = 520.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            s.Clear(0xFF0A0F1Cu);

            double gap = 40;
            double side = Math.Min((s.Width - gap - 60) / 2, s.Height - 110);
            double cell = side / _n;
            double y0 = (s.Height - side) / 2 + 10;
            double x0 = 30;
            double x1 = 30 + side + gap;

            if (_phase != Phase.Play)
            {
                DrawPlacement(s, x0, x1, y0, cell, side, time);
                return;
            }

            // In hot seat, seat 0's board shows only marks, so neither fleet is drawn on screen.
            DrawBoard(s, x0, y0, cell, _boards[0], HotSeat ? BoardView.Marks : BoardView.Ships,
                HotSeat ? "Поле " + _names[0] : "Ваше поле");
            DrawBoard(s, x1, y0, cell, _boards[1], BoardView.Marks, HotSeat ? "Поле " + _names[1] : "Поле противника");

            if (!_over)
            {
                // The frame is placed from _aim[0], the slot Cur uses offline. In hot seat it
                // moves to the left board while seat 1 shoots, since seat 1's target is board 0.
                double ox = HotSeat && _p == 1 ? x0 : x1;
                double cx = ox + cell * (_aim[0] % _n), cy = y0 + cell * (_aim[0] / _n);
                // The outline width swings between 0 and 4 with time.
                double pulse = 2 + 2 * Math.Sin(time * 4);
                s.Rect(cx + 3, cy + 3, cell - 6, cell - 6, 0x22FFD166u, 0xFFFFD166u, pulse);
            }

            s.Text(s.Width / 2, y0 + side + 26, _over ? "Партия закончена — Энтер для новой" :
                HotSeat ? "Стреляет: " + NameOf(_p) : "Ваш ход — стреляйте по правому полю", 0xFFE6ECFFu, 18);
            s.Text(s.Width / 2, y0 + side + 52, $"Счёт: побед {(_online ? _seatWins[0] : _wins)}, поражений {(_online ? _seatLosses[0] : _losses)}", 0xFF8FA0C4u, 15);
            s.Text(s.Width / 2, y0 - 30, $"Морской бой {_n} на {_n}", 0xFF9BB4E8u, 20, bold: true);
        }

        /// <summary>Расстановка в кадре: своё поле с корабликами и курсором, чужое — закрыто.</summary>
        private void DrawPlacement(IVisualSurface s, double xOwn, double xEnemy, double y0, double cell, double side, double time)
        {
            // own is true offline, and online while seat 0 places; otherwise the placing board is
            // drawn Blank. The opposite board is drawn Blank in every case.
            bool own = !_online || _placeP == 0;
            DrawBoard(s, xOwn, y0, cell, _boards[_placeP], own ? BoardView.Ships : BoardView.Blank,
                own ? _names[_placeP] + ": расстановка" : _names[_placeP] + " расставляет флот");
            DrawBoard(s, xEnemy, y0, cell, _boards[1 - _placeP], BoardView.Blank, "Закрыто");

            if (_phase == Phase.Place && _placeSizes.Length > 0 && own)
            {
                // When the ship runs off the edge, only the cursor cell is highlighted. The colour
                // shows whether CanPlace accepts the spot.
                List<int> cells = ShipCells(_placeCur, _placeSizes[_placeIdx], _placeHoriz)
                                  ?? [_placeCur];
                string why;
                bool ok = CanPlace(_placeCur, _placeSizes[_placeIdx], _placeHoriz, out why);
                foreach (int i in cells)
                {
                    double cx = xOwn + cell * (i % _n), cy = y0 + cell * (i / _n);
                    s.Rect(cx + 1, cy + 1, cell - 2, cell - 2, ok ? 0x5535E08Au : 0x55FF6B6Bu, ok ? 0xFF35E08Au : 0xFFFF6B6Bu, 2);
                }
            }

            s.Text(s.Width / 2, y0 + side + 26, _phase == Phase.Place && own
                ? $"Ставим {(_placeIdx == _placeSub ? "подлодку" : ShipWord(_placeSizes[_placeIdx]))}: " +
                  $"{Coord(_placeCur)}, {(_placeHoriz ? "горизонтально" : "вертикально")}" : _names[_placeP] + ", расставьте флот: Энтер", 0xFFE6ECFFu, 18);
            s.Text(s.Width / 2, y0 + side + 52, "Стрелки — двигать, пробел — повернуть, Энтер — поставить, " +
                "бэкспейс — снять", 0xFF8FA0C4u, 15);
            s.Text(s.Width / 2, y0 - 30, $"Морской бой {_n} на {_n}", 0xFF9BB4E8u, 20, bold: true);
        }

        /// <summary>Поле: пустое, своё с корабликами и минами, или чужое так, как его видит стреляющий.</summary>
        private void DrawBoard(IVisualSurface s, double x0, double y0, double cell, Board board, BoardView view, string title)
        {
            // The grid and the labels are drawn for every view, and Blank then skips all cell
            // contents. The Ships view shows hulls shaded by sunk or struck state, plus mines. The
            // Marks view draws from Mark alone.
            double side = cell * _n;
            s.Text(x0 + side / 2, y0 - 34, title, 0xFF9BB4E8u, 16);
            s.Rect(x0, y0, side, side, 0xFF101A2Eu, 0xFF33456Bu, 2);
            for (int i = 1; i < _n; i++)
            {
                s.Line(x0 + cell * i, y0, x0 + cell * i, y0 + side, 0xFF26344Fu, 1);
                s.Line(x0, y0 + cell * i, x0 + side, y0 + cell * i, 0xFF26344Fu, 1);
            }
            // Буквы столбцов и номера рядов.
            for (int c = 0; c < _n; c++)
                s.Text(x0 + cell * (c + 0.5), y0 - 15, Coords.ColumnLetter(c).ToString(), 0xFF8FA0C4u, 11);
            for (int row = 0; row < _n; row++)
                s.Text(x0 - 11, y0 + cell * row + cell / 2, (row + 1).ToString(), 0xFF8FA0C4u, 11);

            for (int i = 0; i < _n * _n; i++)
            {
                double x = x0 + cell * (i % _n) + cell / 2, y = y0 + cell * (i / _n) + cell / 2;
                Ship? ship = board.ShipAt(i);
                if (view == BoardView.Blank) continue;

                if (view == BoardView.Ships)
                {
                    if (ship != null)
                    {
                        uint fill = ship.Sunk ? 0xFF7A3B3Bu : board.Fired[i] ? 0xFFE0A050u : 0xFF4E6E9Eu;
                        s.Rect(x0 + cell * (i % _n) + 2, y0 + cell * (i / _n) + 2, cell - 4, cell - 4, fill, 0xFF22304Cu, 1);
                    }
                    else if (board.Mine[i])
                    {
                        s.Circle(x, y, cell * 0.22, 0xFF8A5A2Bu, 0xFFD08A3Cu, 2);  // мина
                    }
                    // A shot mine is no longer in Mine, so it gets the empty-shot dot here like
                    // any other miss.
                    if (board.Fired[i] && ship == null && !board.Mine[i])
                    {
                        s.Circle(x, y, cell * 0.10, 0xFF5A6B8Cu, 0, 0);  // метка выстрела по пустому месту
                    }
                    continue;
                }

                switch (board.Mark[i])
                {
                    case Miss: s.Circle(x, y, cell * 0.12, 0xFF5A6B8Cu, 0, 0); break;
                    case Hit:
                        s.Line(x - cell * 0.2, y - cell * 0.2, x + cell * 0.2, y + cell * 0.2, 0xFFFF8A65u, 4);
                        s.Line(x + cell * 0.2, y - cell * 0.2, x - cell * 0.2, y + cell * 0.2, 0xFFFF8A65u, 4);
                        break;
                    case Sunk:
                        s.Rect(x0 + cell * (i % _n) + 2, y0 + cell * (i / _n) + 2, cell - 4, cell - 4,
                            0xFF7A3B3Bu, 0xFFB05A5Au, 1);
                        break;
                }
            }
        }

        /// <summary>
        /// The session holds only managed state, so there is nothing to release.
        /// </summary>
        public void Dispose() { }

        /// <summary>Итог выстрела.</summary>
        private enum Shot
        {
            Miss,   // мимо
            Mine,   // в мину: свой выстрел впустую, следующий ход пропускается
            Hit,    // ранил
            Sunk,   // убил
        }
    }
}
