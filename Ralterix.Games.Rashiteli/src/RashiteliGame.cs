/*
 * Runs a turn-based treasure hunt in a house of rooms made of cells, as a game module the host
 * loads and drives. RashiteliGame gives the host its id, options, key actions and info card, and
 * builds a fresh Session for each game. Session.Start reads the setup, builds the house from the
 * static House data and seats the players; Key then routes the mover's keys, and Tick lets
 * computer seats act after a short delay. Every action that costs a turn ends in EndTurn, which
 * moves the caretaker and then hands over to the next seat. Finish runs when the main treasure is
 * taken or the solo move budget runs out: it scores, awards points and offers a replay. Speech
 * goes through Say, which also records the last event for F7, or through Read and Tell, which do
 * not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Rashiteli;

/// <summary>
/// Module object the host queries for metadata; all play state lives in the nested Session, so this
/// class holds only constant descriptions.
/// </summary>
public sealed class RashiteliGame : IGameModule
{
    /// <summary>
    /// The same id also keys the saved best score and the point awards in Session.Finish, so
    /// changing it orphans stored data.
    /// </summary>
    public const string GameId = "rashiteli";

    public string Id => GameId;
    public GameInfo Info => InfoCard;
    /// <summary>
    /// Each call builds an independent Session bound to the given host; nothing is shared between
    /// sessions except the static House data.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>Настройки партии: дом, смотритель, подсказки, ходы одиночной и число игроков.</summary>
    public IReadOnlyList<GameOption> Options { get; } = new GameOption[]
    {
        new()
        {
            // The host returns the index of the chosen value; BuildHouse treats 1 as the wing and
            // 2 as the random house, and any other index as the full mansion.
            Key = "house", Title = "Дом", Values = new[] { "особняк", "флигель", "случайный" }, Default = 0,
            Note = "Особняк — все десять локаций, сто клеток, полная партия на несколько часов. " +
                   "Флигель — парк, зал, кухня и комната слуг: короткая партия, если времени мало. " +
                   "Случайный дом — компьютер сам выбирает, какие локации оставить.",
        },
        new()
        {
            Key = "keeper", Title = "Смотритель", Values = new[] { "не ходит", "ходит", "злой" }, Default = 1,
            Note = "Не ходит — тихий дом, копайтесь спокойно. " +
                   "Ходит — смотритель выходит на третьем шуме и обходит дом: кого застал, тот роняет вещь " +
                   "и пропускает ход. Злой — выходит уже на втором шуме.",
        },
        new()
        {
            Key = "hint", Title = "Подсказки о главном", Values = new[] { "подсказывает", "молчит" }, Default = 0,
            Note = "Подсказывает — вскрыв секретное место, где главного сокровища нет, дом говорит, " +
                   "в каких локациях его точно нет: круг сужается, партия короче. " +
                   "Молчит — искать придётся самому, зато обыскивать дом можно не спеша и не боясь, " +
                   "что кто-то пойдёт по подсказке следом.",
        },
        new()
        {
            Key = "moves", Title = "Ходы одиночной", Values = new[] { "сорок", "шестьдесят", "девяносто" }, Default = 1,
            Note = "Сколько ходов даётся в одиночной игре — когда играешь один против дома. " +
                   "Кончились ходы, партия кончается, и лучший результат за смену запоминается.",
        },
        new()
        {
            Key = "players", Title = "Сколько играют", Values = new[] { "вдвоём", "втроём", "вчетвером", "впятером", "вшестером" }, Default = 2,
            Note = "Свободные места занимают компьютеры. По сети мест столько, сколько людей за столом, " +
                   "и эта настройка не при чём.",
        },
    };

    /// <summary>Действия партии и их клавиши.</summary>
    public IReadOnlyList<GameAction> Actions { get; } = new GameAction[]
    {
        GameAction.Special("look", "Осмотреть клетку", KeyCode.Space,
            "Бросок кубика: удача отдаёт то, что лежит в клетке, неудача поднимает шум."),
        GameAction.Letter("club", "Дубинка", 'b',
            "Ударить того, кто в той же локации. Оба бросают кубик: у кого больше, тот оглушил."),
        GameAction.Letter("stone", "Камень", 'k',
            "Бросить в того, кто в той же локации: попал — оглушил и выбил вещь."),
        GameAction.Letter("rope", "Верёвка", 'v',
            "Растянуть верёвку на своей клетке: кто придёт, споткнётся на четвёрке, пятёрке и шестёрке и пропустит ход."),
        GameAction.Letter("wire", "Проволока", 'p',
            "Закрыть дверь, на которой стоишь: через неё пройдёт только тот, кто поставил, или тот, у кого кусачки."),
        GameAction.Letter("drop", "Выбросить вещь", 'z',
            "Оставить последнюю взятую вещь на клетке: в руках помещается семь вещей."),
        GameAction.Letter("bag", "Что у меня", 'd',
            "Перечислить вещи в руках. Шифт и Дэ — что лежит на клетке и у соседей."),
        GameAction.Letter("where", "Где я", 'g',
            "Назвать локацию, клетку и соперников рядом. Шифт и Гэ — карта дома."),
        GameAction.Letter("score", "Очки", 's', "Очки всех игроков и находки."),
        GameAction.Letter("turn", "Чей ход", 't', "Кто ходит и сколько у него очков."),
        GameAction.Letter("noise", "Шум и смотритель", 'i', "Сколько шума в доме и где сейчас смотритель."),
        GameAction.Special("room", "Моя локация", KeyCode.F2, "Прочитать все клетки локации, где вы стоите."),
    };

    /// <summary>Неизменный паспорт игры: автор, число игроков, жанры, правила.</summary>
    public static readonly GameInfo InfoCard = new()
    {
        Id = GameId,
        Title = "Расхитители: проклятый старый дом",
        Author = "Игротека",
        Summary = "Особняк у дороги, сто клеток и десять тайников, в одном из которых лежит главное сокровище " +
                  "хозяина. Ищите инструменты в простых клетках, вскрывайте ими сложные, добывайте активаторы " +
                  "и письма с подсказками — и не давайте соперникам обобрать себя. Партия кончается, когда " +
                  "главное сокровище найдено.",
        MinPlayers = 1, MaxPlayers = 6,
        Genres = new[] { "приключение" },
        HasBot = true, HotSeatAllowed = true, Online = true, Unique = true, Version = "0.1",
        Rules = "Заброшенный особняк у дороги, сто клеток и десять тайников. Играют каждый сам за себя, " +
                "от одного до шести. Цель одна: найти главное сокровище хозяина, оно спрятано в одном из " +
                "десяти секретных мест. Клетки бывают обязательные — двери и пороги, мимо них не пройти; " +
                "простые — их осматривают кубиком от одного до пяти; сложные — их открывают инструментом, " +
                "который лежит тут же в локации, кубик от одного до трёх; и секретные — для них нужен " +
                "активатор и письмо с подсказкой, а удача выпадает только единицей. В простых клетках лежат " +
                "инструменты и обычные предметы: каска держит удар, подкова выправляет кубик на единицу, " +
                "верёвка валит соперника, дубинка и камень оглушают, проволока закрывает дверь, кусачки её " +
                "режут, мешок добавляет три места к семи. Что не влезло — остаётся на клетке. Каждый осмотр — " +
                "ход: удача отдаёт находку, неудача поднимает шум и опускает удачу на клетке. На третьем шуме " +
                "выходит смотритель, и застигнутый им роняет вещь и пропускает ход. За удачи и находки дают " +
                "очки, больше всего — за главное сокровище; за ним партия и кончается, дальше считают очки " +
                "и места.",
        RulesForSighted =
            "РАСХИТИТЕЛИ: ПРОКЛЯТЫЙ СТАРЫЙ ДОМ\n\n" +
            "Что это за игра\n" +
            "Особняк у дороги, сто клеток в десяти локациях и десять секретных мест. Играют каждый сам " +
            "за себя, от одного до шести человек. Цель — найти главное сокровище хозяина: оно спрятано в " +
            "одном из десяти тайников, а в остальных тоже есть сокровища, но подешевле. Партия кончается " +
            "в ту же минуту, когда главное сокровище найдено, и тогда считают очки.\n\n" +
            "Клетки\n" +
            "Обязательные — двери и пороги: мимо них не пройти, зато это горлышко всего дома. Простые — " +
            "их осматривают кубиком, удача выпадает на единицу, двойку, тройку, четвёрку и пятёрку, а " +
            "шестёрка — неудача. Сложные — их открывают инструментом, и инструмент лежит в простых " +
            "клетках той же локации; удача выпадает от одного до трёх. Секретные — нужен активатор и " +
            "письмо с подсказкой, а удача выпадает только единицей.\n\n" +
            "Лестница неудач\n" +
            "Клетку нельзя топтать бесконечно. Каждая неудача на той же клетке сдвигает удачу на единицу " +
            "вниз: простая — сначала единица с пятёркой, потом до четвёрки, до тройки, до двойки и, " +
            "наконец, только единица; сложная — от трёх до единицы. Лестница общая для всех: топчет один " +
            "— опускается для всех, поэтому кто подошёл первым, взял дешевле.\n\n" +
            "Перемещение\n" +
            "Стрелки ходят по клеткам локации, и дойти можно до любой клетки: ходьба внутри локации " +
            "бесплатна. Шифт со стрелкой переводит в соседнюю локацию: стоя на обязательной клетке-двери, " +
            "вы проходите туда, куда она ведёт, а обратно через ту же дверь можно из любого места " +
            "локации. Открытые проёмы пропускают свободно. Переход, осмотр клетки и применение предмета " +
            "стоят хода.\n\n" +
            "Предметы\n" +
            "Проволока закрывает дверь всем, кроме того, кто её поставил; кусачки её режут. Верёвка валит " +
            "идущего: растянувший её идёт свободно, остальные спотыкаются на четвёрке, пятёрке и шестёрке " +
            "и пропускают ход. Дубинка бьёт того, кто в той же локации: оба бросают кубик, у кого больше " +
            "— тот оглушил, а у оглушённого выпадает одна вещь. Камень бросают в того, кто в той же " +
            "локации: попал — оглушил и выбил вещь, промахнулся — противник подобрал камень. Каска держит " +
            "одно оглушение. Подкова выправляет неудачный бросок ровно на единицу: выпала шестёрка там, " +
            "где хватало пятёрки — находка ваша, а подкова сработала. Мешок добавляет к семи местам ещё " +
            "три, но его можно украсть вместе с содержимым. В руках помещается семь вещей; что не " +
            "влезло — остаётся лежать на клетке.\n\n" +
            "Шум и смотритель\n" +
            "Каждая неудача при осмотре и каждое применение силы поднимают шум. На третьем шуме выходит " +
            "смотритель и идёт по дому от парка к кабинету: кого застал — тот роняет одну вещь и " +
            "пропускает ход. Прошёл дом — шум обнулился, смотритель вернулся в парк. Настройкой его " +
            "можно выключить или, наоборот, разозлить: злой выходит уже на втором шуме.\n\n" +
            "Очки\n" +
            "Удачный осмотр простой клетки — два очка, сложной — пять, вскрытое секретное место — " +
            "пятнадцать. Находки: обычный предмет — одно очко, инструмент — два, активатор и письмо — по " +
            "пять. Первый вход в локацию — пять очков. Оглушённый соперник и отнятая вещь — по три, " +
            "украденный мешок — пять. Сокровище из секрета — десять очков сверх пятнадцати за вскрытие, " +
            "а главное сокровище стоит сто и кончает партию.\n\n" +
            "Управление\n" +
            "Стрелки — по клеткам, Шифт со стрелками — по локациям. Пробел или Энтер — осмотреть клетку. " +
            "Бэ — дубинка, Ка — камень, Вэ — верёвка, Пэ — проволока, Зэ — выбросить вещь. Дэ — что у " +
            "меня, Шифт и Дэ — что на клетке и у соседей. Гэ — где я, Шифт и Гэ — карта дома. Эс — " +
            "очки, Тэ — чей ход, И — шум и смотритель. Эф1 — эта справка, Эф2 — моя локация, Эф3 — что " +
            "у меня, Эф4 — письма и карты, Эф5 — подсказка, Эф7 — последнее событие.",
    };

    /// <summary>
    /// Holds one whole game; Start resets every field it relies on, so the replay offered by Finish
    /// reuses the same object.
    /// </summary>
    public sealed class Session : IGameSession, ITurnGame, IGameInlineEscape
    {
        /// <summary>
        /// Items are plain strings in hands, on floors and in cell requirements, and every check
        /// compares exact text, so these spellings must match the item names House gives cells.
        /// </summary>
        internal const string Wire = "проволока";
        internal const string Cutters = "кусачки";
        internal const string Rope = "верёвка";
        internal const string Club = "дубинка";
        internal const string Stone = "камень";
        internal const string Helmet = "каска";
        internal const string Horseshoe = "подкова";
        internal const string Bag = "мешок";

        private readonly IGameHost host;
        public Session(IGameHost host) => this.host = host;

        /// <summary>
        /// Every game event goes through here so that F7 can repeat it; each call interrupts
        /// whatever the host was saying.
        /// </summary>
        void Say(string text) { _last = text; host.Say(text, interrupt: true); }
        /// <summary>Справка и чтение по клавишам Эф: говорятся, но последним событием для Эф7 не становятся.</summary>
        void Read(string text) => host.Say(text, interrupt: true);

        /// <summary>
        /// Mutable per-game state of one cell, kept beside the static Cell description from House;
        /// the whole table is rebuilt by BuildHouse on every Start.
        /// </summary>
        internal sealed class Spot
        {
            /// <summary>Клетка уже обыскана и пуста: второй раз туда ходить бесполезно.</summary>
            public bool Taken;
            /// <summary>Сколько раз клетку топтали неудачей: последовательность удачи на клетке сдвигается вниз.</summary>
            public int Failures;

            /// <summary>Что лежит: инструмент, обычный предмет или сокровище.</summary>
            public string What = "";
            /// <summary>Какого рода находка.</summary>
            public Loot Kind = Loot.None;

            /// <summary>Чья проволока закрывает клетку-дверь: пройти может только ставивший или у кого кусачки.</summary>
            public string WireBy = "";

            /// <summary>Чья растянута верёвка: кто пришёл на клетку, тот о неё споткнётся.</summary>
            public string RopeBy = "";

            /// <summary>Предметы на полу клетки: дом взял всё, что влезло в руки, и положил лишнее сюда.</summary>
            public List<string> Floor = new();
        }

        /// <summary>
        /// Mutable per-seat state; Start creates a new one for each seat, so nothing carries over
        /// between games.
        /// </summary>
        internal sealed class Player
        {
            /// <summary>
            /// Room and Cell index House.Rooms and its Cells; Skip counts turns still to be missed;
            /// Bags counts bags in hand, each adding three places through Limit; Treasures counts
            /// opened secrets.
            /// </summary>
            public int Room, Cell, Points, Skip, Bags, Treasures;
            /// <summary>
            /// Hands keeps pickup order, and the last entry is the one that Drop, Caught and Stun
            /// take by default; Know holds letters, which never use a hand slot.
            /// </summary>
            public readonly List<string> Hands = new(), Know = new();
            /// <summary>Локации, в которые игрок уже входил: первый вход даёт пять очков за локацию.</summary>
            public readonly HashSet<int> Been = new();
        }

        /// <summary>
        /// Take scores by kind: Tool 2, Item 1, Letter and Activator 5 each, Treasure 15 for
        /// opening plus 10, or 100 for the main one.
        /// </summary>
        internal enum Loot
        {
            None,
            Tool,
            Item,
            Letter,
            Activator,
            Treasure,
        }

        /// <summary>
        /// Set once per game by BuildHouse; Take and Render compare against it to recognise the
        /// main treasure.
        /// </summary>
        private int _mainRoom, _mainCell;

        // --- Дом ---------------------------------------------------------------
        private readonly Spot[][] _spots = new Spot[House.Rooms.Length][];
        /// <summary>
        /// Six slots match MaxPlayers, but Start fills only the first _count, so slots past it can
        /// stay null or keep a player from an earlier game.
        /// </summary>
        private readonly Player[] _p = new Player[6];
        /// <summary>
        /// _keeperMode is 0 for no caretaker, 1 for walking, 2 for angry; _human is the local
        /// human's seat against the computer and Start always sets it to 0; _moves is the solo
        /// budget.
        /// </summary>
        private int _keeperMode = 1, _count, _human, _turn, _moves = 60;
        private bool _online, _hotseat, _over, _botThinking, _solo;
        /// <summary>
        /// Counts down once per finished solo turn in NextMove; reaching zero ends the game.
        /// </summary>
        private int _movesLeft;
        /// <summary>Локации, где секрет вскрыт, а главного сокровища не оказалось.</summary>
        private readonly HashSet<int> _empty = new();
        /// <summary>
        /// _keeperAt is an index into Route, with -1 meaning the caretaker is asleep; _keeperStay
        /// is how many more end-of-turn steps he stays where he is.
        /// </summary>
        private int _noise, _keeperStay, _keeperAt = -1;
        /// <summary>
        /// Room indices that exist in this house; _spots is allocated for every room, but only
        /// these rooms get loot and can be entered.
        /// </summary>
        private readonly List<int> _rooms = new();
        private bool _hintOn = true;
        /// <summary>
        /// Picture names from the setup; an empty name makes Render draw plain shapes instead.
        /// </summary>
        private string _artHouse = "", _artKeeper = "", _artPlayer = "", _artTreasure = "";
        private string _last = "";
        /// <summary>
        /// The last hint the house spoke; once set, Hint returns it ahead of any advice about the
        /// current cell.
        /// </summary>
        private string _hint = "";
        /// <summary>
        /// Non-empty only while a strike target is being chosen; while it holds entries, TurnSeat
        /// reports no turn and the mover's keys go to PickKey.
        /// </summary>
        private List<int> _pick = new();
        /// <summary>
        /// Instrumental word from BeginPick; PickKey looks for the club word in it to choose
        /// between Strike and Throw.
        /// </summary>
        private string _pickWhat = "";
        /// <summary>
        /// Seat currently highlighted in the target list; it starts at the first target.
        /// </summary>
        private int _pickSeat = -1;
        /// <summary>
        /// _botAt is the seconds left before a computer seat acts; Tick lowers it and _time
        /// accumulates all elapsed time.
        /// </summary>
        private double _botAt, _time;
        private readonly Random _rng = new();

        /// <summary>Подстроенные броски для проверки: берутся раньше случайных.</summary>
        internal readonly List<int[]> Forced = new();

        /// <summary>
        /// Online the text goes only to the given seat; locally there is a single listener, so it
        /// is read aloud without becoming the F7 event.
        /// </summary>
        private void Tell(int seat, string text)
        {
            if (_online) host.SayTo(seat, text, interrupt: true);
            else Read(text);
        }
        /// <summary>
        /// Both always refer to whoever has the turn, so code using them acts for the mover only.
        /// </summary>
        private Player Me => _p[_turn];
        private Spot Cur => _spots[Me.Room][Me.Cell];
        /// <summary>
        /// Static description of the cell a seat stands on, as opposed to its Spot state.
        /// </summary>
        private Cell CellAt(int seat) => House.Rooms[_p[seat].Room].Cells[_p[seat].Cell];
        private Cell CellOf(int room, int cell) => House.Rooms[room].Cells[cell];
        /// <summary>
        /// Names also serve as the owner tag for rope and wire (RopeBy and WireBy), so ownership
        /// checks compare these strings. Online a blank or missing host name falls back to a
        /// numbered player; against the computer the human is addressed directly and computers are
        /// numbered by seat unless only one plays.
        /// </summary>
        private string Name(int seat)
        {
            if (_online) { IReadOnlyList<string> names = host.Players; return seat < names.Count && names[seat].Length > 0 ? names[seat] : $"Игрок {seat + 1}"; }
            if (_hotseat) return seat switch { 0 => "Первый игрок", 1 => "Второй игрок", 2 => "Третий игрок", 3 => "Четвёртый игрок", 4 => "Пятый игрок", _ => "Шестой игрок" };
            if (_solo) return "Вы";
            return seat == _human ? "Вы" : _count == 2 ? "Компьютер" : $"Компьютер {seat}";
        }
        /// <summary>
        /// Returns Name unchanged.
        /// </summary>
        string Gen(int seat) => Name(seat);
        private string Enters(int seat) => _solo ? "Вы входите" : Name(seat) + " входит";
        /// <summary>
        /// Only local games against the computer have bots, and there every seat other than _human
        /// is one.
        /// </summary>
        private bool IsBot(int seat) => !_online && !_hotseat && !_solo && seat != _human;
        /// <summary>Ходит ли за это место живой человек.</summary>
        private bool Human(int seat) => _online || _hotseat || _solo || seat == _human;
        /// <summary>
        /// When the game runs and no target is being picked, online it is true only on the local
        /// seat's turn, and locally it equals not IsBot, because Human is false only for a bot.
        /// While picking or after the end, locally it is always true.
        /// </summary>
        private bool CanAct => !_over && _pick.Count == 0
            ? (_online ? host.Seat == _turn : Human(_turn) || !IsBot(_turn))
            : _online ? host.Seat == _turn : true;

        /// <summary>Чей ход; при выборе удара и после конца партии ничей.</summary>
        public int TurnSeat => _over || _pick.Count > 0 ? -1 : _turn;

        /// <summary>Эскейп при выборе цели отменяет выбор, а не выходит из игры.</summary>
        public bool HandlesEscape => _pick.Count > 0 && (!_online || host.Seat == _turn);

        // --- Ход ---------------------------------------------------------------
        public void Start()
        {
            // Resets every piece of game state; the host calls it at the start, and so does the
            // replay callback in Finish.
            GameSetup setup = host.Setup;
            _over = false;
            // The caretaker starts asleep with no noise, and no room is known to be empty.
            _noise = 0; _keeperAt = -1; _keeperStay = 0;
            _empty.Clear();
            _online = setup.IsOnline;
            _hotseat = setup.HotSeat;
            _solo = setup.IsSolo;
            _human = 0;
            // Online at least two seats by the host's player list; solo one; locally the players
            // option index 0 to 4 plus two. For example, the default index 2 gives four players.
            _count = _online ? Math.Max(2, host.Players.Count)
                : _solo ? 1 : 2 + Math.Clamp(setup.Get("players", 2), 0, 4);
            // Keeps the count within the six slots of _p even when more people are online.
            _count = Math.Clamp(_count, 1, 6);
            _keeperMode = Math.Clamp(setup.Get("keeper", 1), 0, 2);
            // Option index 0 means the house gives hints; any other index turns them off.
            _hintOn = setup.Get("hint", 0) == 0;
            _artHouse = setup.TextGet("rashiteli.house");
            _artKeeper = setup.TextGet("rashiteli.keeper");
            _artPlayer = setup.TextGet("rashiteli.player");
            _artTreasure = setup.TextGet("rashiteli.treasure");
            // Moves option: index 0 gives 40, 2 gives 90, and anything else 60.
            _moves = setup.Get("moves", 1) switch { 0 => 40, 2 => 90, _ => 60 };
            _movesLeft = _moves;
            // The house is built before players are seated, and every player starts at room 0,
            // cell 0, which each house kind includes.
            BuildHouse(setup.Get("house", 0));
            for (int i = 0; i < _count; i++)
            {
                _p[i] = new Player { Room = 0, Cell = 0 };
                // The starting room counts as already visited, so it never pays the first-entry
                // bonus.
                _p[i].Been.Add(0);
            }
            var story = new System.Text.StringBuilder();
            story.Append("Расхитители: проклятый старый дом. Ночь одна, добыча одна. ");
            if (_solo)     story.Append($"Вы один против дома, у вас {Numbers.Word(_moves)} ходов. ");
            else if (_online) story.Append("Играете по сети: " + Numbers.Items(_count, "игрок", "игрока", "игроков") + ", каждый сам за себя, у каждого свой экран. ");
            else            story.Append($"Играют {Numbers.Items(_count, "игрок", "игрока", "игроков")}, каждый сам за себя. ");
            // Cell count is spoken as ten per room, whatever the Cells arrays hold.
            story.Append($"Дом — {Numbers.Items(_rooms.Count, "локация", "локации", "локаций")} " +
                         $"и {Numbers.Word(_rooms.Count * 10)} клеток. ");
            story.Append("Главное сокровище спрятано в одном из секретных мест, " +
                         "но чтобы вскрыть секрет, нужен активатор и письмо с подсказкой. ");
            story.Append(_keeperMode == 0 ? "Смотрителя нет: дом тихий. " :
                         _keeperMode == 2 ? "Смотритель злой: выходит на втором шуме. " :
                                            "Смотритель ходит: на третьем шуме он выйдет. ");
            story.Append("Стрелки ходят по клеткам, Шифт со стрелками — по локациям, ");
            story.Append("Пробел осматривает клетку. ");
            story.Append(_online ? $"Первым ходит {Name(0)}." : "Первым ходите вы.");
            Say(story.ToString());
            // StartTurn(0) sets _turn itself; the assignment just before keeps _turn valid should
            // StartTurn leave early.
            _turn = 0;
            StartTurn(0);
        }

        /// <summary>Выкладывает дом и кладёт в секреты сокровища: главное — в один из десяти, что осталось в доме.</summary>
        private void BuildHouse(int kind)
        {
            // Особняк целиком, флигель — парк, зал, кухня и комната слуг,
            // случайный — флигель и ещё две соседние локации; остальные не существуют.
            _rooms.Clear();
            // Full mansion by default: every room in House.Rooms.
            for (int i = 0; i < House.Rooms.Length; i++) _rooms.Add(i);
            if (kind == 1 || kind == 2)
            {
                // The wing and the random house both start from rooms 0 to 3.
                var chosen = new List<int> { 0, 1, 2, 3 };
                if (kind == 2)
                {
                    // Each extra room is drawn among those next to the rooms already chosen, so every room can be reached.
                    for (int k = 0; k < 2; k++)
                    {
                        var rest = new List<int>();
                        // Collects each unchosen room reachable by one exit from a chosen room,
                        // without duplicates; the second pass also sees the room the first pass
                        // added.
                        foreach ((int from, KeyCode _, int to) in House.Exits) if (chosen.Contains(from) && !chosen.Contains(to) && !rest.Contains(to)) rest.Add(to);
                        // A uniform pick among the collected neighbours, so the extra room always
                        // touches the rooms already chosen.
                        chosen.Add(rest[_rng.Next(rest.Count)]);
                    }
                }
                _rooms.Clear();
                foreach (int c in chosen) _rooms.Add(c);
            }
            // Every room gets a Spot array, including rooms outside this house, so indexing _spots
            // never hits null; only present rooms get loot.
            for (int r = 0; r < House.Rooms.Length; r++)
            {
                Cell[] cells = House.Rooms[r].Cells;
                _spots[r] = new Spot[cells.Length];
                for (int i = 0; i < cells.Length; i++) _spots[r][i] = new Spot();
                if (!_rooms.Contains(r)) continue;
                // Простые клетки получают инструменты и предметы, сложные — письмо, активатор
                // и случайную вещь, секрет — сокровище.
                var simple = new List<int>();
                var loose = new List<(string Text, Loot Kind)>();
                var hard = new List<int>();
                var fed = new List<(string Text, Loot Kind)>();
                int secret = -1;
                // Sorts cells by kind; for secrets the last Secret cell in the room is the one
                // kept.
                for (int i = 0; i < cells.Length; i++)
                {
                    switch (cells[i].Kind)
                    {
                        case CellKind.Simple:
                            simple.Add(i);
                            // A simple cell adds its listed tool, or else its item, to a shared
                            // pool that is shuffled across all simple cells, so a find seldom
                            // lands on the cell that listed it.
                            if (cells[i].Tool.Length > 0) loose.Add((cells[i].Tool, Loot.Tool));
                            else if (cells[i].Item.Length > 0) loose.Add((cells[i].Item, Loot.Item));
                            break;
                        case CellKind.Hard: hard.Add(i); break;
                        case CellKind.Secret: secret = i; break;
                    }
                }
                Cell sec = cells[secret];
                // Hard cells share three entries: the letter and activator this room's secret
                // needs, plus one random Loose item.
                fed.Add((sec.LetterNeed, Loot.Letter));
                fed.Add((sec.ActNeed, Loot.Activator));
                fed.Add((Loose[_rng.Next(Loose.Length)], Loot.Item));
                Shuffle(loose); Shuffle(fed);
                // Both loops stop at the shorter list: with only two hard cells, the entry
                // shuffled to third place is not placed anywhere.
                for (int i = 0; i < simple.Count && i < loose.Count; i++)
                { _spots[r][simple[i]].What = loose[i].Text; _spots[r][simple[i]].Kind = loose[i].Kind; }
                for (int i = 0; i < hard.Count && i < fed.Count; i++)
                { _spots[r][hard[i]].What = fed[i].Text; _spots[r][hard[i]].Kind = fed[i].Kind; }
                // The secret always holds a treasure; its text is settled by the pass below once
                // the main spot is known.
                _spots[r][secret].Kind = Loot.Treasure;
                _spots[r][secret].What = sec.Treasure;
            }
            // Главное сокровище — в одном из десяти секретных мест, которые есть в этом доме;
            // в остальных тоже есть сокровища, но подешевле.
            var secrets = new List<(int, int)>();
            foreach (int r in _rooms)
            {
                Cell[] cells = House.Rooms[r].Cells;
                for (int i = 0; i < cells.Length; i++)
                    if (cells[i].Kind == CellKind.Secret) secrets.Add((r, i));
            }
            (int R, int C) mainSpot = secrets[_rng.Next(secrets.Count)];
            _mainRoom = mainSpot.R; _mainCell = mainSpot.C;
            // Renames the chosen secret's content to the main treasure; the other secrets keep
            // their cell's own treasure text.
            for (int r = 0; r < House.Rooms.Length; r++)
            {
                if (!_rooms.Contains(r)) continue;
                for (int i = 0; i < _spots[r].Length; i++)
                {
                    if (_spots[r][i].Kind != Loot.Treasure) continue;
                    bool main = r == _mainRoom && i == _mainCell;
                    Cell cell = House.Rooms[r].Cells[i];
                    _spots[r][i].What = main ? "главное сокровище хозяина" : cell.Treasure;
                }
            }
            // Clears the previous game's hint.
            _hint = "";
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle on the session's generator: each element is swapped with a
        /// random index at or below it.
        /// </summary>
        private void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>Начало хода: пропуск, раздумье робота или приглашение человеку.</summary>
        private void StartTurn(int seat)
        {
            // A turn can be started from the replay path or from the skip chain after Finish; this
            // keeps a finished game from starting a turn.
            if (_over) return;
            _turn = seat;
            Player p = _p[seat];
            // A pending skip uses up this turn: one skip is removed and play moves on; in solo,
            // NextSeat spends a move for it.
            if (p.Skip > 0)
            {
                p.Skip--;
                Say($"{Name(seat)} пропускает ход.");
                NextSeat();
                return;
            }
            if (IsBot(seat))
            {
                _botThinking = true;
                // A computer seat acts about 0.9 seconds later, when Tick runs out the countdown.
                _botAt = 0.9;
            }
            else
            {
                _botThinking = false;
                Say($"{Name(seat)}, ваш ход. {Where(seat)}");
            }
            host.Cue(GameCue.Mark);
        }

        private void NextSeat()
        {
            if (_over) return;
            // Solo has one seat, so passing the turn means spending one of the limited moves.
            if (_solo) { NextMove(); return; }
            int seat = _turn;
            // Walks the seats after the current one in order, ending with the current seat itself,
            // and uses up one skip from each skipping seat on the way. For example, with three
            // seats, turn 0 and seat 1 skipping once, seat 1's skip is spent and seat 2 starts.
            for (int step = 1; step <= _count; step++)
            {
                int n = (seat + step) % _count;
                if (_p[n].Skip > 0)
                {
                    _p[n].Skip--;
                    Say($"{Name(n)} пропускает ход.");
                    continue;
                }
                StartTurn(n);
                return;
            }
            // Reached only when every seat was skipping; StartTurn checks the current seat again
            // and spends a further skip if one is left.
            StartTurn(seat);
        }

        /// <summary>Одиночная игра — против дома с ограниченным числом ходов; после каждого хода — ход смотрителя.</summary>
        private void NextMove()
        {
            // The first turn is started without a decrement, so with 60 moves the 60th finished
            // turn brings the count to zero and ends the game.
            _movesLeft--;
            if (_movesLeft <= 0) { Finish("Ходы кончились."); return; }
            StartTurn(0);
        }

        /// <summary>Конец хода: сначала ход смотрителя, потом следующий игрок.</summary>
        private void EndTurn()
        {
            if (_over) return;
            // The caretaker moves before the next seat starts, so he catches people where the last
            // action left them.
            CaretakerStep();
            // Guards against starting a turn if the game ended during the caretaker step.
            if (_over) return;
            NextSeat();
        }

        // --- Клавиши ------------------------------------------------------------
        public void Key(GameKey key)
        {
            // After the end only F1 works; everything else waits for the replay answer.
            if (_over)
            {
                if (key.Code == KeyCode.F1) Read(Help);
                return;
            }
            // While a target is being chosen, every key of the mover goes to PickKey, including F1;
            // online, the waiting seat's keys go on below and leave the choice alone.
            if (_pick.Count > 0 && (!_online || host.Seat == _turn)) { PickKey(key); return; }
            if (key.Code == KeyCode.F1) { Read(Help); return; }
            // Эф-клавиши читают того, кто спросил: по сети — своё место, и только ему,
            // против компьютера — человека, в горячем кресле — того, чей ход.
            int asker = _online ? host.Seat : IsBot(_turn) ? _human : _turn;
            // Online, F2 reads the room of the local seat when the host gives one from 0 to 5.
            if (key.Code == KeyCode.F2) { Read(ReadRoom(asker is >= 0 and < 6 ? asker : _turn)); return; }
            if (key.Code == KeyCode.F3) { Tell(asker, ReadHands(asker)); return; }
            if (key.Code == KeyCode.F4) { Tell(asker, ReadPapers(asker)); return; }
            if (key.Code == KeyCode.F5) { Tell(asker, Hint(asker)); return; }
            // Read rather than Say, so repeating the last event does not replace it.
            if (key.Code == KeyCode.F7) { Read(_last.Length > 0 ? _last : "Пока ничего не случилось."); return; }
            // Locally during a bot's turn the human can use the F keys above but no action or
            // reading key.
            if (!Human(_turn) && !_online) return;
            if (_online && host.Seat != _turn) { ReadOnly(key); return; }
            switch (key.Code)
            {
                case KeyCode.Up:
                case KeyCode.Down:
                case KeyCode.Left:
                case KeyCode.Right:
                    // Walking stays inside the room and costs no turn; Shift moves to a
                    // neighbouring room and does cost one.
                    if (key.Shift) Travel(key.Code); else Walk(key.Code);
                    break;
                case KeyCode.Space:
                case KeyCode.Enter:
                    Look();
                    break;
                case KeyCode.Char:
                    // Latin and Cyrillic letters are both accepted for each command, so either
                    // keyboard layout works.
                    if (key.Ch is 'd' or 'д') { if (key.Shift) Say(ReadNeighbours(_turn)); else Tell(_turn, ReadHands(_turn)); }
                    else if (key.Ch is 'g' or 'г') Say(key.Shift ? ReadMap(_turn) : Where(_turn));
                    else if (key.Ch is 's' or 'с') Say(ReadScore());
                    else if (key.Ch is 't' or 'т') Say($"Ходит {Name(_turn)}. Очков у него {Numbers.Word(_p[_turn].Points)}.");
                    else if (key.Ch is 'i' or 'и') Say(ReadNoise());
                    else if (key.Ch is 'b' or 'б') BeginPick(Club, "дубинкой");
                    else if (key.Ch is 'k' or 'к') BeginPick(Stone, "камнем");
                    else if (key.Ch is 'v' or 'в') LayRope();
                    else if (key.Ch is 'p' or 'п') LayWire();
                    else if (key.Ch is 'z' or 'з') Drop();
                    break;
            }
        }

        /// <summary>Не ваш ход: только смотреть на свои руки и на дом.</summary>
        private void ReadOnly(GameKey key)
        {
            // Only reading letters are honoured here; arrows, Space and the attack keys do nothing
            // off turn.
            if (key.Code != KeyCode.Char) return;
            int seat = host.Seat;
            if (key.Ch is 'd' or 'д') Tell(seat, ReadHands(seat));
            else if (key.Ch is 'g' or 'г') Say(key.Shift ? ReadMap(seat) : Where(seat));
            else if (key.Ch is 's' or 'с') Say(ReadScore());
            else if (key.Ch is 't' or 'т') Say($"Ходит {Name(_turn)}.");
            else if (key.Ch is 'i' or 'и') Say(ReadNoise());
        }

        // --- Перемещение --------------------------------------------------------
        /// <summary>Ходьба по клеткам: вверх и вниз — на пять, влево и вправо — на одну по кругу локации.</summary>
        private void Walk(KeyCode dir)
        {
            // Step wraps around inside the room, so walking never leaves it.
            int cell = Step(Me.Room, Me.Cell, dir);
            Me.Cell = cell;
            Cell c = CellAt(_turn);
            string door = c.Kind == CellKind.Must ? " Это дверь: Шифт со стрелкой ведёт через неё в соседнюю локацию." : "";
            Say($"{Numbers.Word(Me.Cell + 1)}-я клетка, {c.Name}. {House.KindWord(c.Kind)}.{door}");
            // Stepping onto a cell with someone else's rope can cost the next turn even though
            // walking itself is free.
            CheckRope();
        }

        internal static int Step(int room, int cell, KeyCode dir)
        {
            // With ten cells in rows of five, Up from cell index 2 gives (2 − 5 + 20) % 10 = 7 and
            // Down from 7 gives 12 % 10 = 2; adding n twice keeps the left operand non-negative.
            int n = House.Rooms[room].Cells.Length;
            return dir switch
            {
                KeyCode.Right => (cell + 1) % n,
                KeyCode.Left => (cell - 1 + n) % n,
                KeyCode.Down => (cell + 5) % n,
                _ => (cell - 5 + n * 2) % n,
            };
        }

        /// <summary>Переход в соседнюю локацию: через обязательную клетку-дверь или открытым проёмом.</summary>
        private bool Travel(KeyCode dir, bool quiet = false)
        {
            // House.Next gives the room in that direction, or a negative value when there is none.
            int to = House.Next(Me.Room, dir);
            // Rooms outside this house are treated as if there were no room there.
            if (to < 0 || !_rooms.Contains(to)) { if (!quiet) Say("В эту сторону дома нет."); return false; }
            Passage? d = House.Door(Me.Room, to);
            // Only a closed passage leading out of this room requires standing on its door cell;
            // coming back through a door whose From is the other room works from any cell.
            if (d != null && !d.Open && d.From == Me.Room && Me.Cell != d.Cell)
            {
                if (!quiet) Say($"Отсюда не пройти: переход через {d.DoorName} — {Numbers.Word(d.Cell + 1)}-я клетка. Встаньте на неё и шагните снова.");
                return false;
            }
            // The wire sits on the door cell in the passage's From room, so it blocks both
            // directions of a closed passage.
            if (d != null && !d.Open && d.Cell >= 0)
            {
                Spot door = _spots[d.From][d.Cell];
                // The wire's owner, matched by name, passes freely.
                if (door.WireBy.Length > 0 && door.WireBy != Name(_turn))
                {
                    // Cutters are used up and the wire is removed, and the move goes on in the
                    // same action.
                    if (Me.Hands.Remove(Cutters)) { door.WireBy = ""; Say($"{Name(_turn)} перерезает проволоку кусачками: проход свободен."); }
                    else { if (!quiet) Say("Дверь закрыта проволокой: её режут кусачками, а их у вас нет."); return false; }
                }
            }
            // A successful move always costs the turn; the true result tells BotChoose that the
            // move happened and the turn is over.
            Enter(to, _turn);
            EndTurn();
            return true;
        }

        private void Enter(int room, int seat)
        {
            Player p = _p[seat];
            int from = p.Room;
            p.Room = room;
            // The arrival cell depends on the room the player came from.
            p.Cell = Arrive(from, room);
            Room r = House.Rooms[room];
            // HashSet.Add is true only the first time, so each room pays its five points once per
            // player.
            if (p.Been.Add(room))
            {
                p.Points += 5;
                string story = House.Story(room);
                Say($"{Enters(seat)} {r.Into}. " +
                    $"Клетка {Numbers.Word(p.Cell + 1)}, {CellOf(room, p.Cell).Name}. " +
                    "Первым в эту локацию — пять очков. " +
                    (story.Length > 0 ? story : ""));
            }
            else
                Say($"{Name(seat)} вновь {r.In}, клетка {Numbers.Word(p.Cell + 1)}, {CellOf(room, p.Cell).Name}.");
            host.Cue(GameCue.Deal);
            // The rope check runs at the arrival cell.
            CheckRope();
        }

        /// <summary>С какой клетки входят в локацию: с двери, что ведёт обратно, иначе с первой необязательной клетки.</summary>
        private static int Arrive(int from, int to)
        {
            // Entering through a closed door puts the player on the door cell of the target room
            // that leads back where they came from.
            foreach (Passage d in House.Passages)
                if (d.From == to && d.To == from && d.Cell >= 0 && !d.Open) return d.Cell;
            Cell[] cells = House.Rooms[to].Cells;
            // Otherwise the first cell that is not a door; cell 0 if every cell is one.
            for (int i = 0; i < cells.Length; i++)
                if (cells[i].Kind != CellKind.Must) return i;
            return 0;
        }

        private void CheckRope()
        {
            Spot s = Cur;
            // The rope's owner, matched by name, is never tripped.
            if (s.RopeBy.Length == 0 || s.RopeBy == Name(_turn)) return;
            int r = Roll();
            // A roll of 4 to 6 trips, three chances in six; the skip applies to a later turn and
            // the current action continues.
            if (r >= 4)
            {
                Say($"Выпало {Numbers.Word(r)} — {Name(_turn)} спотыкается о верёвку и пропускает ход.");
                _p[_turn].Skip++;
            }
            else
                Say($"Выпало {Numbers.Word(r)} — верёвка не помешала.");
        }

        // --- Осмотр клетки ------------------------------------------------------
        /// <summary>Осмотр спрятанного в клетке: простая и сложная — кубиком от одного до пяти и до трёх, секрет — единицей.</summary>
        private void Look()
        {
            Cell cell = CellAt(_turn);
            Spot spot = Cur;
            Player p = _p[_turn];
            // Обязательная клетка — порог: осматривать нечего, проходят сквозь неё.
            if (cell.Kind == CellKind.Must && spot.Floor.Count == 0)
            {
                Say($"{cell.Name} — обязательная клетка перехода: тут нечего искать. " +
                    "Шифт со стрелкой ведёт через неё в соседнюю локацию. Ход не потрачен.");
                return;
            }
            // Клетку уже обыскали, а на полу что-то лежит — его можно поднять без удачи.
            if (spot.Floor.Count > 0 && (spot.Taken || cell.Kind == CellKind.Must))
            {
                // With hands full nothing is picked up and no turn is spent.
                if (!RoomFor(p))
                { Say($"На клетке лежит {spot.Floor[^1]}, но в руках нет места: семь вещей — предел, " +
                      "а мешок добавляет три. Выбросить лишнее — Зэ."); return; }
                // The floor is a stack: the item put down last comes up first, and picking it up
                // gives no points.
                string dust = spot.Floor[^1];
                spot.Floor.RemoveAt(spot.Floor.Count - 1);
                p.Hands.Add(dust);
                // Picking up a bag raises the hand limit right away.
                if (dust == Bag) p.Bags++;
                Say($"Подобрали с полу: {dust}.");
                EndTurn();
                return;
            }
            // Looking at a searched, empty cell still costs a turn.
            if (spot.Taken)
            {
                Say($"{cell.Name}: тут пусто, всё уже разобрали.");
                EndTurn();
                return;
            }
            // Сложную клетку открывают инструментом, секрет — активатором и письмом с подсказкой:
            // удача там выпадает только единицей.
            if (cell.Kind == CellKind.Hard && !Has(p, cell.Need))
            {
                Say($"{cell.Name} — сложная клетка: её открывают инструментом «{cell.Need}». " +
                    "Он лежит в простых клетках этой локации.");
                return;
            }
            // The activator must be in hand and the letter must be among what the player has read.
            if (cell.Kind == CellKind.Secret && (!Has(p, cell.ActNeed) || !Knows(p, cell.LetterNeed)))
            {
                string missing = "";
                if (!Has(p, cell.ActNeed)) missing = $"активатор «{cell.ActNeed}»";
                if (!Knows(p, cell.LetterNeed)) missing += missing.Length > 0
                    ? $" и письмо «{cell.LetterNeed}»" : $"письмо «{cell.LetterNeed}»";
                Say($"{cell.Name} — секретное место: нужен {missing}. Активатор лежит в сложных клетках этой " +
                    "локации, письмо — тоже там.");
                return;
            }
            // The roll succeeds when it is at or below top, which falls with each earlier failure
            // on this cell.
            int top = SuccessTop(cell.Kind, spot.Failures);
            int first = Roll();
            // The horseshoe only saves a roll missed by exactly one, and is used up doing so. For
            // example, a simple cell with one failure has top 4: a 5 becomes 4 and succeeds, while
            // a 6 leaves the horseshoe in hand.
            if (first > top && Has(p, Horseshoe) && first - 1 <= top)
            { p.Hands.Remove(Horseshoe); Say("Подкова выправила бросок на единицу."); first--; }
            if (first <= top)
            {
                Take(cell.Name, spot, p, _turn);
                EndTurn();
                return;
            }
            // Неудача: клетка примята, удача на ней на единицу ниже (лестница неудач).
            spot.Failures++;
            string word = Numbers.Word(first);
            if (cell.Kind == CellKind.Secret) Say($"Выпало {word}. Секрет не поддался: тут нужна только единица. Дом зашумел.");
            else Say($"Выпало {word} — неудача. Клетка примята: в следующий раз удача до " +
                     $"{Numbers.Word(Math.Max(1, top - 1))}. Дом зашумел.");
            Noise(1, _turn);
            EndTurn();
        }

        /// <summary>Удача сложной и простой клетки по числу неудач на ней: каждая неудача — на единицу ниже.</summary>
        internal static int SuccessTop(CellKind kind, int failures)
        {
            // Simple cells go 5, 4, 3, 2, then 1 from the fourth failure on; hard cells 3, 2, then
            // 1; secrets and any other kind need exactly 1.
            return kind switch
            {
                CellKind.Simple => Math.Max(1, 5 - failures),
                CellKind.Hard => Math.Max(1, 3 - failures),
                _ => 1,
            };
        }

        /// <summary>Подобрать найденное: в руках помещается семь вещей, что не влезло — остаётся на клетке.</summary>
        private void Take(string where, Spot spot, Player p, int seat)
        {
            string what = spot.What;
            // The cell is marked searched before anything else, so a find that does not fit in the
            // hands stays on its floor and is then picked up through Look.
            spot.Taken = true;
            int points; string kind;
            switch (spot.Kind)
            {
                case Loot.Tool: points = 2; kind = "инструмент"; break;
                case Loot.Item: points = 1; kind = "предмет"; break;
                case Loot.Letter: points = 5; kind = "письмо"; break;
                case Loot.Activator: points = 5; kind = "активатор"; break;
                default: points = 0; kind = "сокровище"; break;
            }
            if (spot.Kind == Loot.Treasure)
            {
                // Take is called for the mover's own cell, so their position identifies the main
                // treasure.
                bool main = p.Room == _mainRoom && p.Cell == _mainCell;
                p.Treasures++;
                int worth = main ? 100 : 10;
                // An ordinary secret gives 15 + 10 = 25 points and the main one 15 + 100 = 115;
                // treasures only raise the count and never take a hand slot.
                p.Points += 15 + worth;
                Say($"{Name(seat)} вскрывает {where} — и достаёт {what}! Это " +
                    (main ? "главное сокровище хозяина. Партия кончена!" :
                            $"сокровище: {Numbers.Points(worth)} сверх пятнадцати за вскрытие. Главного сокровища здесь нет."));
                // Taking the main treasure ends the game at once; any other treasure marks its
                // room empty and may produce a hint.
                if (main) Finish("Главное сокровище найдено.");
                else HintFrom(p.Room);
                return;
            }
            // Points are added before the space check, so a find left on the floor still scores.
            p.Points += points;
            if (spot.Kind == Loot.Letter)
            {
                // Letters go to Know, not to Hands, so they never use a hand slot and cannot be
                // knocked out.
                p.Know.Add(what);
                Say($"{Name(seat)} находит в клетке «{where}» {kind}: {what}. " +
                    $"Читает вслух. {House.LetterText(what)} " +
                    $"Это подсказка к секретному месту: там нужен активатор «{NeedOf(p.Room)}».");
            }
            else if (RoomFor(p))
            {
                p.Hands.Add(what);
                if (what == Bag) p.Bags++;
                Say($"{Name(seat)} находит {kind}: {what}. {Numbers.Points(points)}.");
            }
            else
            {
                spot.Floor.Add(what);
                Say($"{Name(seat)} находит {what}, но в руках нет места: семь вещей — предел, а мешок добавляет три. " +
                    "Находка остаётся на клетке: выбросить лишнее — Зэ, и вернуться за ней.");
            }
        }

        /// <summary>Дом подсказывает: вскрытый секрет без главного сокровища называет одну-две другие локации, где его тоже нет.</summary>
        private void HintFrom(int room)
        {
            // The room is marked empty even with hints off, so F5 and later hints can rely on it.
            _empty.Add(room);
            if (!_hintOn) return;
            var nearby = new List<string>();
            foreach (int r in _rooms)
            {
                // Neither the main room nor any known-empty room can be a candidate, so every name
                // in the hint is truly without the main treasure. For example, with rooms 0 to 5,
                // main room 2 and room 3 just opened, rooms 0, 1, 4 and 5 are candidates.
                if (r == _mainRoom || r == room || KnowsRoomEmpty(r)) continue;
                nearby.Add(House.Rooms[r].In);
            }
            if (nearby.Count == 0) return;
            Shuffle(nearby);
            string hint = "Письма намекают: главного сокровища нет ни " + nearby[0] +
                          (nearby.Count > 1 ? ", ни " + nearby[1] : "") + ".";
            Say(hint);
            // Stored so F5 can repeat it; a later hint replaces it.
            _hint = hint;
        }

        private bool KnowsRoomEmpty(int room)
        {
            return _empty.Contains(room);
        }

        /// <summary>
        /// Seven places plus three per bag; with two bags the limit is 13.
        /// </summary>
        private int Limit(Player p) => 7 + 3 * p.Bags;
        private bool RoomFor(Player p) => p.Hands.Count < Limit(p);
        /// <summary>
        /// An empty requirement name never counts as held or known.
        /// </summary>
        private bool Has(Player p, string what) => what.Length > 0 && p.Hands.Contains(what);
        private bool Knows(Player p, string what) => what.Length > 0 && p.Know.Contains(what);
        private string NeedOf(int room)
        {
            // The activator of the room's first Secret cell.
            return House.Rooms[room].Cells.First(c => c.Kind == CellKind.Secret).ActNeed;
        }

        /// <summary>Бросок кубика: подстроенные броски сначала, потом обычный случайный.</summary>
        private int Roll()
        {
            // Forced rolls are used first in order; only the first number of each array counts,
            // clamped to 1–6, so a forced 9 rolls as 6.
            if (Forced.Count > 0)
            {
                int v = Forced[0][0];
                Forced.RemoveAt(0);
                return Math.Clamp(v, 1, 6);
            }
            // Upper bound exclusive: a fair 1 to 6.
            return _rng.Next(1, 7);
        }

        /// <summary>Шум: каждая неудача и каждое применение силы. На нужном числе выходит смотритель.</summary>
        private void Noise(int n, int seat)
        {
            // With no caretaker, noise does not build up at all.
            if (_keeperMode == 0) return;
            _noise += n;
            int go = _keeperMode == 2 ? 2 : 3;
            // Waking only happens while he sleeps; noise added during a round keeps building but
            // wakes nobody until he returns and it resets.
            if (_keeperAt < 0 && _noise >= go)
            {
                // He starts at Route[0] and stays there one extra end-of-turn step before walking.
                _keeperAt = 0; _keeperStay = 1;
                Say("Шум разбудил смотрителя. Он идёт из парка.");
            }
        }

        /// <summary>Смотритель в конце каждого хода: ловит всех в своей локации и идёт дальше по маршруту.</summary>
        private void CaretakerStep()
        {
            if (_keeperMode == 0 || _keeperAt < 0) return;
            // Every seat in his room is caught at every end of turn, the player who just moved
            // included.
            int here = Route[_keeperAt];
            for (int seat = 0; seat < _count; seat++)
                if (_p[seat].Room == here) Caught(seat);
            // Each stop lasts two end-of-turn steps: one with the stay counter at 1, then one that
            // moves on.
            if (_keeperStay > 0) { _keeperStay--; return; }
            _keeperAt++;
            // Rooms this house lacks are passed over, and so is a stop in the room he is leaving.
            while (_keeperAt < Route.Length && (!_rooms.Contains(Route[_keeperAt]) || Route[_keeperAt] == here)) _keeperAt++;
            // Past the end of the route he goes back to sleep and the noise resets.
            if (_keeperAt >= Route.Length)
            {
                _keeperAt = -1;
                _noise = 0;
                Say("Смотритель обошёл дом и вернулся в парк. Шум обнулился.");
                return;
            }
            _keeperStay = 1;
            Say("Смотритель " + House.Rooms[Route[_keeperAt]].In + ".");
        }

        private void Caught(int seat)
        {
            Player p = _p[seat];
            string dropped = "";
            // Someone with empty hands still loses the turn; otherwise the last item goes onto the
            // floor of their cell.
            if (p.Hands.Count > 0)
            {
                dropped = p.Hands[^1];
                p.Hands.RemoveAt(p.Hands.Count - 1);
                // Dropping a bag lowers the hand limit; the items above the new limit stay in
                // hand.
                if (dropped == Bag && p.Bags > 0) p.Bags--;
                _spots[p.Room][p.Cell].Floor.Add(dropped);
            }
            p.Skip++;
            Say($"Смотритель застал {Name(seat)}" +
                (dropped.Length > 0 ? $": {Name(seat)} роняет {dropped}, и она остаётся на клетке" : "") +
                ". Ход пропущен.");
        }

        private string ReadNoise()
        {
            int go = _keeperMode == 2 ? 2 : 3;
            if (_keeperMode == 0) return $"Смотрителя нет: дом тихий. Шум в доме {Numbers.Word(_noise)}.";
            string where = _keeperAt < 0 ? "смотритель спит в парке"
                : "смотритель " + House.Rooms[Route[Math.Clamp(_keeperAt, 0, Route.Length - 1)]].In;
            return $"Шум в доме {Numbers.Word(_noise)} из {Numbers.Word(go)}: на столько он " +
                   $"выйдет. Сейчас {where}.";
        }

        private void BeginPick(string item, string how)
        {
            Player p = Me;
            // Having the weapon is checked first; nothing is spent until the target is confirmed.
            if (!Has(p, item)) { Say($"У вас нет «{item}». Её находят в простых клетках дома."); return; }
            var targets = new List<int>();
            // Targets are every other seat in the same room, whatever cell they stand on.
            for (int seat = 0; seat < _count; seat++)
                if (seat != _turn && _p[seat].Room == p.Room) targets.Add(seat);
            if (targets.Count == 0) { Say($"В этой локации никого нет: {item} бьёт только того, кто рядом."); return; }
            _pick = targets;                                        // выбор того, по кому ударим
            _pickSeat = targets[0];
            _pickWhat = how;
            Say($"Бьёте {how}. Стрелки выбирают, Энтер подтверждает, Эскейп отменяет. " +
                $"Первый в списке — {Name(targets[0])}.");
        }

        private void PickKey(GameKey key)
        {
            // Escape cancels without spending a turn.
            if (key.Code == KeyCode.Escape) { Say("Отменили."); _pick = new List<int>(); return; }
            // Locally on a bot's turn any pending choice is dropped.
            if (!Human(_turn) && !_online) { _pick = new List<int>(); return; }
            switch (key.Code)
            {
                case KeyCode.Up:
                case KeyCode.Down:
                case KeyCode.Left:
                case KeyCode.Right:
                    int i = _pick.IndexOf(_pickSeat);
                    if (i < 0) i = 0;
                    // Arrows cycle through the list with wraparound: with three targets, Left from
                    // the first selects the third.
                    i = key.Code is KeyCode.Down or KeyCode.Right ? (i + 1) % _pick.Count : (i - 1 + _pick.Count) % _pick.Count;
                    _pickSeat = _pick[i];
                    Say($"{Name(_pickSeat)}.");
                    break;
                case KeyCode.Enter:
                case KeyCode.Space:
                    int target = _pickSeat;
                    // The list is cleared before the attack so the turn belongs to a seat again
                    // when EndTurn runs.
                    _pick = new List<int>();
                    if (target < 0) break;
                    if (_pickWhat.Contains("дубин")) Strike(target); else Throw(target);
                    break;
            }
        }

        /// <summary>Дубинка: оба бросают кубик, у кого больше, тот оглушил; у оглушённого выпадает одна вещь.</summary>
        private void Strike(int target)
        {
            // Both rolls go through Roll, so forced values are used in order: the attacker's
            // first, then the target's.
            int mine = Roll(), theirs = Roll();
            string line = $"Выпало вам {Numbers.Word(mine)}, {Name(target)} — {Numbers.Word(theirs)}. ";
            // Ties go to the target; only a hit makes noise, and the club is kept either way.
            if (mine > theirs)
            {
                Stun(target, $"{line}{Name(_turn)} бьёт дубинкой и оглушает {Name(target)}.");
                Noise(1, _turn);
            }
            else Say(line + $"Дубинка ушла в воздух: {Name(target)} увернулся.");
            EndTurn();
        }

        /// <summary>Камень: попал — оглушил и выбил вещь, промахнулся — противник подобрал камень.</summary>
        private void Throw(int target)
        {
            Player p = Me;
            // The stone leaves the thrower's hand before the roll; without one in hand nothing
            // happens and the turn is not spent.
            if (!p.Hands.Remove(Stone)) return;
            int r = Roll();
            // A 4 to 6 hits, three chances in six.
            if (r >= 4)
            {
                Stun(target, $"Камень попал. {Name(target)} оглушён и роняет вещь.");
                Noise(1, _turn);
            }
            else
            {
                // On a miss the target gets the stone whatever their hand limit.
                _p[target].Hands.Add(Stone);
                Say($"{Name(_turn)} промахнулся, и камень подобрал {Name(target)}.");
            }
            EndTurn();
        }

        /// <summary>Оглушение: каска держит один удар, без неё у оглушённого выпадает одна вещь на клетку.</summary>
        private void Stun(int target, string text)
        {
            Player p = _p[target];
            // The helmet takes the whole blow and is used up. The target keeps the turn and loses
            // nothing else, and the attacker gets no points for it.
            if (p.Hands.Remove(Helmet)) { Say($"{text} Каска приняла удар и рассыпалась."); return; }
            // A stun costs the target one turn and pays the attacker 3 points; knocking an item
            // loose adds 3 more, 6 in all.
            p.Skip++;
            _p[_turn].Points += 3;
            string dropped = "";
            if (p.Hands.Count > 0)
            {
                dropped = p.Hands[^1];
                p.Hands.RemoveAt(p.Hands.Count - 1);
                if (dropped == Bag && p.Bags > 0) p.Bags--;
                // The item falls onto the target's own cell.
                _spots[p.Room][p.Cell].Floor.Add(dropped);
                _p[_turn].Points += 3;
            }
            Say($"{text}" + (dropped.Length > 0 ? $" У него выпадает {dropped}: она остаётся на клетке." : " У него и так пусто в руках."));
        }

        private void LayRope()
        {
            Player p = Me;
            if (!Has(p, Rope)) { Say("Верёвки у вас нет."); return; }
            Spot s = Cur;
            // A cell holds one rope at a time; ownership is recorded by the layer's name.
            if (s.RopeBy.Length > 0) { Say("Тут уже растянута верёвка."); return; }
            // Rope can go on any cell kind; laying it costs the turn.
            p.Hands.Remove(Rope);
            s.RopeBy = Name(_turn);
            Say($"{Name(_turn)} растягивает верёвку на клетке «{CellAt(_turn).Name}». Кто придёт — споткнётся на четвёрке, пятёрке и шестёрке.");
            EndTurn();
        }

        private void LayWire()
        {
            Player p = Me;
            if (!Has(p, Wire)) { Say("Проволоки у вас нет."); return; }
            Cell c = CellAt(_turn);
            // Wire goes only on door cells, where Travel checks for it.
            if (c.Kind != CellKind.Must) { Say("Проволокой закрывают только дверь — обязательную клетку перехода."); return; }
            Spot s = Cur;
            if (s.WireBy.Length > 0) { Say("Эта дверь уже закрыта."); return; }
            p.Hands.Remove(Wire);
            s.WireBy = Name(_turn);
            Say($"{Name(_turn)} закрывает проволокой {c.Name}: пройдёт только он сам или тот, у кого кусачки.");
            EndTurn();
        }

        /// <summary>Выбросить предмет: последний взятый или выбранный номером.</summary>
        private void Drop(int at = -1)
        {
            Player p = Me;
            if (p.Hands.Count == 0) { Say("В руках пусто."); return; }
            // A missing or out-of-range index drops the last item in hand.
            if (at < 0 || at >= p.Hands.Count) at = p.Hands.Count - 1;
            string what = p.Hands[at];
            p.Hands.RemoveAt(at);
            // Dropping a bag lowers the limit for later pickups.
            if (what == Bag && p.Bags > 0) p.Bags--;
            Cur.Floor.Add(what);
            // Drop does not call EndTurn, so it costs no turn by itself; BotStep ends the turn
            // when a bot drops.
            Say($"{Name(_turn)} оставляет {what} на клетке «{CellAt(_turn).Name}». Подобрать её можно осмотром клетки.");
        }

        private string Where(int seat)
        {
            Player p = _p[seat];
            Cell c = CellOf(p.Room, p.Cell);
            var b = new System.Text.StringBuilder();
            b.Append($"{House.Rooms[p.Room].Name}, клетка {Numbers.Word(p.Cell + 1)}, {c.Name}. ");
            b.Append($"{House.KindWord(c.Kind)}");
            if (c.Kind == CellKind.Hard) b.Append($", открывается «{c.Need}»");
            if (c.Kind == CellKind.Secret) b.Append($", активатор «{c.ActNeed}», письмо «{c.LetterNeed}»");
            b.Append(". ");
            var near = new List<string>();
            for (int seat2 = 0; seat2 < _count; seat2++)
            {
                if (seat2 == seat || _p[seat2].Room != p.Room) continue;
                near.Add($"{Name(seat2)} на {Numbers.Word(_p[seat2].Cell + 1)}-й клетке");
            }
            if (near.Count > 0) b.Append($"Рядом: {string.Join(", ", near)}. ");
            int n = 0;
            // Counts only exits that lead into this house's rooms, matching what ExitsOf lists.
            foreach ((int, KeyCode, int) x in House.Exits) if (x.Item1 == p.Room && _rooms.Contains(x.Item3)) n++;
            b.Append($"Отсюда {Numbers.Items(n, "выход", "выхода", "выходов")}: {ExitsOf(p.Room)}");
            return b.ToString();
        }

        private string ExitsOf(int room)
        {
            var outs = new List<string>();
            foreach ((int from, KeyCode dir, int to) in House.Exits)
            {
                if (from != room || !_rooms.Contains(to)) continue;
                // Closed passages are marked as doors so the listener knows a door cell is needed.
                Passage? d = House.Door(room, to);
                string way = dir switch
                {
                    KeyCode.Up => "вверх",
                    KeyCode.Down => "вниз",
                    KeyCode.Left => "влево",
                    _ => "вправо",
                };
                outs.Add($"{way} — {House.Rooms[to].Name}" + (d != null && !d.Open ? " (дверь)" : ""));
            }
            return string.Join(", ", outs) + ".";
        }

        private string ReadRoom(int seat)
        {
            Player p = _p[seat];
            Cell[] cells = House.Rooms[p.Room].Cells;
            var b = new System.Text.StringBuilder();
            b.Append($"{House.Rooms[p.Room].Name}. ");
            for (int i = 0; i < cells.Length; i++)
            {
                Spot s = _spots[p.Room][i];
                Cell c = cells[i];
                b.Append($"{Numbers.Word(i + 1)} — {c.Name} ({House.KindWord(c.Kind)}");
                // A searched cell reads as empty even if items lie on its floor; an unopened
                // secret is flagged; the listener's own cell is marked only when neither applies.
                if (s.Taken) b.Append(", пусто");
                else if (c.Kind == CellKind.Secret) b.Append(", секрет не вскрыт");
                else if (i == p.Cell) b.Append(", тут вы");
                b.Append("). ");
            }
            return b.ToString();
        }

        private string ReadHands(int seat)
        {
            Player p = _p[seat];
            if (p.Hands.Count == 0 && p.Know.Count == 0) return "В руках пусто и в записях тоже.";
            var b = new System.Text.StringBuilder();
            // The count is spoken against the current limit, bags included.
            b.Append(p.Hands.Count == 0 ? "В руках пусто. " :
                $"В руках {Numbers.Items(p.Hands.Count, "вещь", "вещи", "вещей")} из {Numbers.Word(Limit(p))}: " +
                string.Join(", ", p.Hands) + ". ");
            if (p.Know.Count > 0) b.Append($"Знаете: {string.Join(", ", p.Know)}. ");
            return b.ToString();
        }

        private string ReadNeighbours(int seat)
        {
            Player p = _p[seat];
            Spot s = _spots[p.Room][p.Cell];
            var b = new System.Text.StringBuilder();
            Cell c = House.Rooms[p.Room].Cells[p.Cell];
            b.Append($"Клетка «{c.Name}», {House.KindWord(c.Kind)}: ");
            // Contents stay hidden until the cell is searched; only floor items are named.
            if (s.Taken) b.Append("пусто. ");
            else if (c.Kind == CellKind.Secret) b.Append("секрет цел. ");
            else b.Append("лежит что-то, но что — узнаете осмотром. ");
            if (s.Floor.Count > 0) b.Append($"На полу: {string.Join(", ", s.Floor)}. ");
            if (s.WireBy.Length > 0) b.Append($"Дверь закрыта проволокой ({s.WireBy}). ");
            if (s.RopeBy.Length > 0) b.Append($"Растянута верёвка ({s.RopeBy}). ");
            var near = new List<string>();
            // Neighbours' hands are read out in full to whoever asks.
            for (int seat2 = 0; seat2 < _count; seat2++)
                if (seat2 != seat && _p[seat2].Room == p.Room)
                    near.Add($"{Name(seat2)}: {(_p[seat2].Hands.Count == 0 ? "руки пусты" : string.Join(", ", _p[seat2].Hands))}");
            if (near.Count > 0) b.Append("У соседей: " + string.Join("; ", near) + ".");
            else b.Append("Соседей в локации нет.");
            return b.ToString();
        }

        private string ReadPapers(int seat)
        {
            Player p = _p[seat];
            if (p.Know.Count == 0) return "Писем и карт у вас нет.";
            return "Знания и карты: " + string.Join(", ", p.Know) + ".";
        }

        private string ReadMap(int seat)
        {
            var b = new System.Text.StringBuilder();
            b.Append($"Дом: {Numbers.Items(_rooms.Count, "локация", "локации", "локаций")}. ");
            foreach (int r in _rooms)
            {
                int seats = 0;
                // Null check for _p slots past the seated count.
                foreach (Player p in _p) if (p != null && p.Room == r) seats++;
                b.Append($"{House.Rooms[r].Name} — тут {Numbers.Word(seats)}. ");
            }
            return b.ToString();
        }

        private string ReadScore()
        {
            var b = new List<string>();
            for (int seat = 0; seat < _count; seat++)
                b.Add($"{Name(seat)} — {Numbers.Points(_p[seat].Points)}");
            var shot = new System.Text.StringBuilder();
            shot.Append("Очки: " + string.Join(", ", b) + ". ");
            // Solo shows the moves left, never below zero; other modes show the noise.
            if (_solo) shot.Append($"Осталось ходов: {Numbers.Word(Math.Max(0, _movesLeft))}. ");
            else shot.Append($"Шум в доме {Numbers.Word(_noise)}. ");
            return shot.ToString();
        }

        private string Hint(int seat)
        {
            Player p = _p[seat];
            if (_hint.Length > 0) return _hint;          // дом уже сказал, где главного сокровища нет
            // Otherwise the advice depends on the asker's own cell.
            Cell c = CellAt(seat);
            if (c.Kind == CellKind.Secret)
            {
                if (!Has(p, c.ActNeed)) return $"Для секрета нужен активатор «{c.ActNeed}»: он в сложных клетках этой локации.";
                if (!Knows(p, c.LetterNeed)) return $"Осталось письмо «{c.LetterNeed}»: оно тоже в сложных клетках локации.";
                return "Всё при вас: осматривайте секретную клетку, удача только единицей.";
            }
            if (c.Kind == CellKind.Hard && !Has(p, c.Need))
                return $"Клетку «{c.Name}» открывают инструментом «{c.Need}»: ищите его в простых клетках локации.";
            return "Осматривайте клетки: в простых лежат инструменты, в сложных — письма и активаторы, в секретных — сокровища.";
        }

        // --- Ход робота --------------------------------------------------------
        public void Tick(double dt)
        {
            _time += dt;
            if (_over || !_botThinking) return;
            // dt is elapsed time in the same unit as the 0.9 set in StartTurn.
            _botAt -= dt;
            if (_botAt > 0) return;
            BotStep();
        }

        private void BotStep()
        {
            // Cleared first so that a bot turn started again during this step is not undone by it.
            _botThinking = false;
            if (_over || !IsBot(_turn)) return;
            int seat = _turn;
            BotChoose();
            // Some bot actions do not end the turn themselves: a drop, a look at an empty door or
            // a hard cell without its tool. This ends it then. If the turn already passed and came
            // back to this bot, StartTurn has set _botThinking again and the turn is left alone.
            if (!_over && _turn == seat && IsBot(_turn) && !_botThinking) EndTurn();
        }

        /// <summary>Ход робота: освободить руки, обыскать доступную клетку, ударить соседа, уйти в другую локацию или осмотреть клетку наудачу.</summary>
        private void BotChoose()
        {
            if (_over || !IsBot(_turn)) return;
            Player p = Me;
            int room = p.Room;
            // Руки полны — выкладываем ненужное на пол клетки.
            if (p.Hands.Count >= Limit(p))
            {
                // Drops the newest item that is not Needed; if every item is needed the bot goes
                // on with full hands.
                for (int i = p.Hands.Count - 1; i >= 0; i--)
                    if (!Needed(p, p.Hands[i])) { Drop(i); return; }
            }
            // Сначала своя клетка, потом любая доступная в локации.
            if (CanLook(p, room, p.Cell)) { Look(); return; }
            Cell[] cells = House.Rooms[room].Cells;
            // The bot jumps straight to the first cell it can open; walking costs no turn anyway,
            // but any rope there is still checked.
            for (int i = 0; i < cells.Length; i++)
            {
                if (!CanLook(p, room, i)) continue;
                p.Cell = i; CheckRope();
                Look(); return;
            }
            // Иногда бьём соседа дубинкой или камнем.
            if (_rng.Next(100) < 30)
            {
                var near = new List<int>();
                for (int seat = 0; seat < _count; seat++)
                    if (seat != _turn && _p[seat].Room == room) near.Add(seat);
                if (near.Count > 0 && p.Hands.Contains(Club)) { Strike(near[_rng.Next(near.Count)]); return; }
                if (near.Count > 0 && p.Hands.Contains(Stone)) { Throw(near[_rng.Next(near.Count)]); return; }
            }
            // Обыскивать нечего — в соседнюю локацию, встав на дверь.
            foreach ((int from, KeyCode dir, int to) in House.Exits)
            {
                if (from != room || !_rooms.Contains(to)) continue;
                Passage? d = House.Door(room, to);
                // To use a closed door out of this room, the bot first moves onto its cell; the
                // new position stays even if the move then fails.
                if (d != null && !d.Open && d.From == room && d.Cell >= 0 && p.Cell != d.Cell) { p.Cell = d.Cell; CheckRope(); }
                // A blocked exit, for example one closed by wire without cutters, just moves on to
                // the next exit.
                if (Travel(dir, quiet: true)) return;
            }
            // Никуда не пройти — осматриваем наудачу любую клетку, кроме дверей.
            var pool = new List<int>();
            // The last resort picks any non-door cell, even one already searched or one it cannot
            // open; those cases waste or skip the action as Look decides.
            for (int i = 0; i < cells.Length; i++)
                if (cells[i].Kind != CellKind.Must) pool.Add(i);
            int at = pool[_rng.Next(pool.Count)];
            if (at != p.Cell) { p.Cell = at; CheckRope(); }
            Look();
        }

        private bool CanLook(Player p, int room, int cell)
        {
            Cell c = House.Rooms[room].Cells[cell];
            // Mirrors the gates in Look but leaves out door cells and floor pickup.
            if (c.Kind == CellKind.Must) return false;
            Spot s = _spots[room][cell];
            if (s.Taken) return false;
            if (c.Kind == CellKind.Hard && !Has(p, c.Need)) return false;
            if (c.Kind == CellKind.Secret && (!Has(p, c.ActNeed) || !Knows(p, c.LetterNeed))) return false;
            return true;
        }

        /// <summary>Вещь в руках ещё пригодится: открыть инструментом, вскрыть активатором или взять за неё место.</summary>
        private static bool Needed(Player p, string what)
        {
            // A bag is always kept, as it adds places; otherwise an item is needed only as a tool
            // for a hard cell or an activator for the secret in the current room.
            if (what == Bag) return true;
            foreach (Cell c in House.Rooms[p.Room].Cells)
                if (c.Kind == CellKind.Hard && c.Need == what
                    || c.Kind == CellKind.Secret && c.ActNeed == what) return true;
            return false;
        }

        // --- Конец ---------------------------------------------------------------
        /// <summary>Конец партии: итог по очкам, в одиночной — лучший результат за смену.</summary>
        private void Finish(string reason)
        {
            // Runs once; a second call from another path changes nothing.
            if (_over) return;
            _over = true;
            _botThinking = false;
            var order = new List<int>();
            for (int i = 0; i < _count; i++) order.Add(i);
            // Sorted by points, highest first; List.Sort is not stable, so seats with equal points
            // may come in either order.
            order.Sort((a, b) => _p[b].Points.CompareTo(_p[a].Points));
            var sum = new System.Text.StringBuilder();
            sum.Append(reason + " ");
            sum.Append("Итог: ");
            for (int rank = 0; rank < order.Count; rank++)
            {
                int seat = order[rank];
                sum.Append($"{Numbers.Word(rank + 1)} место — {Name(seat)}, {Numbers.Points(_p[seat].Points)}. ");
            }
            Say(sum.ToString());
            // Награды: в одиночной — по очкам, иначе — победителю.
            int best = order[0];
            if (_solo)
            {
                string saved = host.LoadData(GameId);
                // A missing or unreadable saved value counts as 0.
                int seen = 0; int.TryParse(saved, out seen);
                if (_p[0].Points > seen) { host.SaveData(GameId, _p[0].Points.ToString()); Say($"Новый лучший результат за смену: {Numbers.Points(_p[0].Points)}."); }
                else Say($"Лучший результат за смену — {Numbers.Points(seen)}.");
                // Solo awards the score capped at 40, a quarter of the score, and a pair of 1/0
                // flags decided by 60 points: 72 points passes 40 and 18 with the first flag set.
                host.AwardPoints(GameId, Math.Min(40, _p[0].Points), _p[0].Points / 4, "партия в «Расхитителях»",
                    _p[0].Points >= 60 ? 1 : 0, 0, _p[0].Points >= 60 ? 0 : 1);
            }
            else if (_online)
            {
                // Online every seat is awarded, and only the first in the sorted order counts as
                // the winner.
                for (int seat = 0; seat < _count; seat++)
                {
                    bool win = seat == best;
                    host.AwardTo(seat, GameId, win ? 15 : 3, win ? 12 : 0,
                        win ? "выигранные «Расхитители»" : "проигранные «Расхитители»",
                        win ? 1 : 0, 0, win ? 0 : 1);
                }
            }
            else
            {
                // Against the computer and in hot seat the profile gets seat 0's own result.
                host.AwardPoints(GameId, best == _human ? 15 : 3, best == _human ? 12 : 0,
                    best == _human ? "выигранные «Расхитители»" : "проигранные «Расхитители»",
                    best == _human ? 1 : 0, 0, best == _human ? 0 : 1);
            }
            // Answering yes restarts this same session through Start; no leaves the game.
            host.AskContinue("Сыграем ещё раз в «Расхитителей»?", again =>
            {
                if (again) Start();
                else host.Exit();
            });
        }

        // --- Рендер -------------------------------------------------------------
        public string Help => "Расхитители: проклятый старый дом. " +
            "Стрелки — по клеткам локации, Шифт со стрелками — в соседнюю локацию (дверь только с обязательной клетки). " +
            "Пробел или Энтер — осмотреть клетку, это ход. " +
            "Бэ — дубинка, Ка — камень, Вэ — верёвка, Пэ — проволока, Зэ — выбросить вещь. " +
            "Дэ — что у меня, Шифт и Дэ — что на клетке и у соседей. Гэ — где я, Шифт и Гэ — карта дома. " +
            "Эс — очки, Тэ — чей ход, И — шум и смотритель. Эф1 — справка, Эф2 — моя локация, Эф3 — что у меня, Эф4 — письма и карты, Эф5 — подсказка, Эф7 — последнее событие.";

        public string Status
        {
            get
            {
                // After the end the status no longer names a seat.
                if (_over) return "Партия окончена.";
                // During a computer turn only the mover is named.
                if (SeatBusy) return "Ход " + Name(_turn) + "…";
                Player p = _p[_turn];
                Cell c = CellOf(p.Room, p.Cell);
                return $"{Name(_turn)}: {House.Rooms[p.Room].Name}, {p.Cell + 1}-я клетка, {c.Name}. " +
                       $"{Numbers.Points(p.Points)}, вещей {p.Hands.Count} из {Limit(p)}, " +
                       $"шум {_noise}.";
            }
        }

        /// <summary>Сейчас ходит робот.</summary>
        private bool SeatBusy => IsBot(_turn) && !_online;

        /// <summary>Вещи, которые могут лежать в сложных клетках сверх письма и активатора.</summary>
        internal static readonly string[] Loose =
            { Wire, Cutters, Rope, Club, Stone, Helmet, Horseshoe, Bag };

        /// <summary>Маршрут смотрителя по локациям дома: из парка и обратно в парк.</summary>
        private static readonly int[] Route = { 0, 1, 5, 6, 5, 1, 2, 4, 3, 1, 0 };

        public void Render(IVisualSurface surface, double time)
        {
            // Colours are 32-bit ARGB values with full alpha.
            surface.Clear(0xFF14100Cu);
            double w = surface.Width, h = surface.Height;
            // The plan is laid out on a 12 × 8 grid of the surface.
            double col = w / 12, row = h / 8;
            if (_artHouse.Length > 0) surface.Picture(_artHouse, 0, 0, w, h, cover: true);
            foreach (int r in _rooms)
            {
                Room room = House.Rooms[r];
                // PlanY is flipped so larger values draw higher; with PlanX 2, PlanY 3 on a 1200 ×
                // 800 surface the box starts at x 300, y 300.
                double x = (room.PlanX + 1) * col;
                double y = (6 - room.PlanY) * row;
                surface.Rect(x, y, col * 2.4, row * 1.6, 0xFF2A2118u, 0xFF6B5A44u, 1);
                surface.Text(x + col * 1.2, y + row * 0.3, room.Short, 0xFFE0D6C4u, 14, center: true);
                // The caretaker marker is drawn in the room of his current route stop only while
                // he is awake.
                if (_keeperAt >= 0 && Route[Math.Clamp(_keeperAt, 0, Route.Length - 1)] == r)
                {
                    if (_artKeeper.Length > 0) surface.Picture(_artKeeper, x + col * 0.2, y + row * 0.8, 22, 26);
                    else surface.Circle(x + col * 0.35, y + row * 1.15, 6, 0xFFD05050u, 0xFF000000u);
                }
                for (int seat = 0; seat < _count; seat++)
                {
                    if (_p[seat].Room != r) continue;
                    // Each seat's marker is shifted 18 units right by seat number so players in
                    // one room do not overlap.
                    double ox = x + col * 0.5 + seat * 18, oy = y + row * 1.1;
                    if (_artPlayer.Length > 0) surface.Picture(_artPlayer, ox - 10, oy - 12, 20, 24);
                    else surface.Circle(ox, oy, 6, 0xFFE0B040u, 0xFF000000u);
                }
            }
            // The bottom line always describes the seat whose turn it is.
            Cell here = CellOf(_p[_turn].Room, _p[_turn].Cell);
            surface.Text(w / 2, h - 24, $"{Name(_turn)}: {here.Name} — {Status}", 0xFFE0D6C4u, 16, center: true);
            if (_artTreasure.Length > 0 && !_spots[_mainRoom][_mainCell].Taken)
                surface.Picture(_artTreasure, 4, 4, 40, 40);                    // памятка о главном сокровище
        }

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose() { }
    }
}
