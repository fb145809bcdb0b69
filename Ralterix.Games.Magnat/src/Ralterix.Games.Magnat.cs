/*
 * Runs a property-trading board game for two to four seats. Static tables describe the forty
 * cells, the street rent ladders and the two card decks. A nested session keeps each game's state
 * in parallel arrays, indexed by seat (up to four) and by cell. The host drives the session
 * through Start, Key, Tick and Render. A roll flows Roll → Advance or JumpTo → Land → rent, tax,
 * card or jail handling, and ResolveLanding then sets the phase that decides what Enter, К and О
 * do next. Rent, tax and card charges pass through PayTo or PayToBank, which try Raise before
 * bankruptcy; speech is queued by Talk and spoken in one go by Flush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Magnat;

/// <summary>
/// «Городской магнат»: экономическая игра по кругу из сорока клеток.
///
/// Сорок клеток ведут по правилам настольной «монополии»: уличные кварталы
/// «собираются» по цвету, за весь квартал можно выстроить дома и гостиницу и поднять
/// плату с соперника; плата за вокзалы растёт с их числом, за предприятия — с броском
/// кубиков. Бот покупает, пока у него остаётся запас монет.
/// </summary>
public sealed class MagnatGame : IGameModule
{
    /// <summary>
    /// Used as the module id and as the award key passed to the host in GameOver, so changing it
    /// changes both.
    /// </summary>
    private const string GameId = "magnat";
    /// <summary>
    /// Must equal Board.Length. Positions wrap modulo this value, and the session's per-cell arrays
    /// are sized by it.
    /// </summary>
    private const int CellCount = 40;
    /// <summary>
    /// The session's phase. PhaseRoll waits for a roll, PhaseBuy holds an offered cell in _buy, and
    /// PhaseEnd waits for Enter to pass the turn. PhaseOver is the value both before Start and
    /// after GameOver, and Act refuses every game action while it holds.
    /// </summary>
    private const int PhaseRoll = 0, PhaseBuy = 1, PhaseEnd = 2, PhaseOver = 3;

    public MagnatGame()
    {
        // Descriptive data for the host. The session takes its seat count from the players option
        // in Start, not from MinPlayers and MaxPlayers.
        Info = new GameInfo
        {
            Id = GameId,
            Title = "Городской магнат",
            Author = "Игротека",
            Summary = "Ходите кубиками по улицам города, скупайте кварталы и вокзалы, стройте дома и собирайте плату с соперников.",
            MinPlayers = 2,
            MaxPlayers = 4,
            Genres = new[] { "экономика", "стратегия", "классика" },
            HasBot = true,
            HotSeatAllowed = true,
            Online = true,
            Version = "0.1",
            Rules =
                "Играют от двух до четырёх человек. Все ходят по кругу из сорока клеток: " +
                "улицы, четыре вокзала, два предприятия, казна, шанс, налоги, тюрьма. Бросок " +
                "двух кубиков двигает вас вперёд, за проход через Старт казна платит двести. " +
                "Встав на свободную клетку, её можно купить: К — купить, О — отказаться. " +
                "Встав на чужую — платите хозяину: улица берёт по своему тарифу, вокзал — чем " +
                "больше вокзалов у хозяина, тем дороже, предприятие — вчетверо или вдесятеро " +
                "против броска. Собрав все улицы одного квартала, вы берёте за них вдвое и " +
                "можете строить дома: Д — дом, Х — продать дом. Пять домов — это гостиница. " +
                "Домов у хозяина квартала должно быть поровну. Клетку можно заложить (З) за " +
                "половину цены и выкупить (В). Дубль даёт лишний бросок, но третий дубль подряд " +
                "отправляет в тюрьму. Из тюрьмы выходят дублем, за пятьдесят монет (П) или " +
                "картой выхода (Б). Кто не может заплатить, разоряется и выходит из игры. " +
                "Побеждает последний оставшийся.",
            RulesForSighted =
                "## Городской магнат\n\n" +
                "Настольная игра про улицы города для двух–четырёх игроков. Поле — круг из сорока " +
                "клеток: двадцать две улицы восьми кварталов, четыре вокзала, два предприятия, " +
                "клетки казны и шанса, налоги, тюрьма и сквер.\n\n" +
                "### Ход\n\n" +
                "1. Бросок двух кубиков двигает фишку вперёд.\n" +
                "2. За проход через Старт казна платит 200.\n" +
                "3. Свободную клетку можно купить, чужую — оплатить по тарифу.\n" +
                "4. Дубль даёт лишний бросок; третий дубль подряд — тюрьма.\n\n" +
                "### Кварталы и дома\n\n" +
                "Улицы объединены в восемь кварталов по две–три улицы. Собрав квартал целиком, " +
                "хозяин берёт за улицы вдвое и получает право строить дома — до четырёх, пятый " +
                "считается гостиницей. Дома строятся поровну во всём квартале.\n\n" +
                "### Деньги\n\n" +
                "Стартовый капитал 1500 (или 2500 в быстрой партии). Клетку можно заложить за " +
                "половину цены и выкупить позже. Игрок, который не может расплатиться, разоряется: " +
                "его имущество переходит кредитору, а сам он выходит из игры.",
        };
    }

    public string Id => GameId;
    public GameInfo Info { get; }
    /// <summary>
    /// Each call returns an independent session bound to the given host. Sessions share only the
    /// static board and deck tables.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Start maps option values by index. Players 0, 1 and 2 give two, three or four seats, though
    /// online play ignores this option and seats two. Capital 1 gives 2500 coins and any other
    /// value gives 1500.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } =
        new[]
        {
            new GameOption
            {
                Key = "players", Title = "Сколько за столом",
                Values = new[] { "двое", "трое", "четверо" }, Default = 0,
                Note = "Вы и соперники-компьютеры. Втроём и вчетвером игра идёт живее.",
            },
            new GameOption
            {
                Key = "capital", Title = "Стартовый капитал",
                Values = new[] { "обычный, полторы тысячи", "большой, две с половиной тысячи" },
                Default = 0,
                Note = "С большим капиталом партия длится дольше, но реже кончается разорением.",
            },
        };

    /// <summary>
    /// The letter actions list Latin keys. Key also accepts the matching Cyrillic letters and
    /// treats Space like Enter.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
        new[]
        {
            GameAction.Special("roll", "Бросить кубики и закончить ход", KeyCode.Enter,
                "Энтер бросает кубики, а когда ход уже сделан — передаёт его дальше."),
            GameAction.Letter("buy", "Купить клетку", 'k', "Покупает клетку, на которой вы стоите."),
            GameAction.Letter("pass", "Отказаться от покупки", 'o', "Оставляет клетку банку."),
            GameAction.Letter("build", "Построить дом", 'd', "Строит дом на клетке под курсором: нужен весь квартал."),
            GameAction.Letter("sellhouse", "Продать дом", 'x', "Продаёт дом за половину цены."),
            GameAction.Letter("mortgage", "Заложить клетку", 'z', "Банк даёт половину цены; плата по заложенной не берётся."),
            GameAction.Letter("redeem", "Выкупить клетку", 'v', "Возвращает заложенную клетку, доплатив половину цены."),
            GameAction.Letter("payjail", "Заплатить за выход из тюрьмы", 'p', "Пятьдесят монет — и вы снова ходите."),
            GameAction.Letter("jailcard", "Карта выхода из тюрьмы", 'b', "Тратит карту «выход бесплатно», если она у вас есть."),
            GameAction.Special("cell", "Прочитать клетку", KeyCode.F2, "Читает клетку под курсором: чья она и сколько платить."),
            GameAction.Special("mine", "Мои владения", KeyCode.F3, "Перечисляет ваши клетки, дома и залоги."),
            GameAction.Special("money", "Деньги и счёт", KeyCode.F4, ""),
            GameAction.Special("hint", "Подсказка", KeyCode.F5, ""),
            GameAction.Special("last", "Последнее событие", KeyCode.F7, ""),
        };

    // ------------------------------------------------------------- модель доски

    internal enum CellKind { Start, Street, Station, Utility, Tax, Jail, Parking, GoToJail, Chance, Chest }
    /// <summary>
    /// Card.Amount is read according to the kind. It is coins for Collect, Pay, PayEach and
    /// CollectEach, a board index for MoveTo, a signed step for MoveBy and the per-house charge for
    /// Repairs. Jail and OutOfJail ignore it.
    /// </summary>
    internal enum CardKind { Collect, Pay, MoveTo, MoveBy, Jail, OutOfJail, Repairs, PayEach, CollectEach }

    /// <summary>
    /// Group is -1 and Rents is empty for every non-street cell, so only the Street branch of
    /// RentOf may index Rents. Rents[n] is the rent with n houses, and 5 means a hotel. Price is
    /// the purchase price for streets, stations and utilities, the charge for Tax cells, and 0
    /// elsewhere.
    /// </summary>
    internal sealed record Cell(string Name, CellKind Kind, int Price, int Group,
        int[] Rents, int HouseCost);

    /// <summary>
    /// Text is spoken when the card is drawn; Kind and Amount drive ApplyCard.
    /// </summary>
    internal sealed record Card(string Text, CardKind Kind, int Amount);

    /// <summary>
    /// The array index is the board position. Cards name targets by index (0, 1, 5, 6, 16, 26), and
    /// SendToJail puts tokens on 10. The corners are 0, 10, 20 and 30. The eight street groups fall
    /// within 1–3, 6–9, 11–14, 16–19, 21–24, 26–29, 31–34 and 37–39, skipping the non-street cells
    /// in between.
    /// </summary>
    internal static readonly Cell[] Board =
    {
        Special("Старт", CellKind.Start, 0),
        Street("Слободка", 60, 0),
        Special("Городская казна", CellKind.Chest, 0),
        Street("Заводская", 60, 0),
        Special("Городской сбор", CellKind.Tax, 200),
        Special("Северный вокзал", CellKind.Station, 200),
        Street("Речная", 100, 1),
        Special("Шанс", CellKind.Chance, 0),
        Street("Мостовая", 100, 1),
        Street("Набережная", 120, 1),
        Special("Тюрьма", CellKind.Jail, 0),
        Street("Садовая", 140, 2),
        Special("Электростанция", CellKind.Utility, 150),
        Street("Липовая", 140, 2),
        Street("Кленовая", 160, 2),
        Special("Восточный вокзал", CellKind.Station, 200),
        Street("Ярмарочная", 180, 3),
        Special("Городская казна", CellKind.Chest, 0),
        Street("Торговая", 180, 3),
        Street("Купеческая", 200, 3),
        Special("Городской сквер", CellKind.Parking, 0),
        Street("Университетская", 220, 4),
        Special("Шанс", CellKind.Chance, 0),
        Street("Лицейская", 220, 4),
        Street("Академическая", 240, 4),
        Special("Южный вокзал", CellKind.Station, 200),
        Street("Театральная", 260, 5),
        Street("Оперная", 260, 5),
        Special("Водоканал", CellKind.Utility, 150),
        Street("Концертная", 280, 5),
        Special("В тюрьму", CellKind.GoToJail, 0),
        Street("Дворцовая", 300, 6),
        Street("Графская", 300, 6),
        Special("Городская казна", CellKind.Chest, 0),
        Street("Княжеская", 320, 6),
        Special("Западный вокзал", CellKind.Station, 200),
        Special("Шанс", CellKind.Chance, 0),
        Street("Столичная", 350, 7),
        Special("Налог на роскошь", CellKind.Tax, 100),
        Street("Имперская", 400, 7),
    };

    /// <summary>
    /// Each rung multiplies the base rent. Слободка at price 60 has base 6, giving 6, 30, 90, 270,
    /// 480 and 600. Имперская at 400 has base 40, rising from 40 to 4000. The floor of 2 would only
    /// apply below price 20, which no street here has.
    /// </summary>
    private static Cell Street(string name, int price, int group)
    {
        // Плата растёт ступенями от рыночной цены; у каждой группы своя стоимость дома.
        int basic = Math.Max(2, price / 10);
        return new Cell(name, CellKind.Street, price, group,
            new[] { basic, basic * 5, basic * 15, basic * 45, basic * 80, basic * 100 },
            HouseCost(group));
    }

    /// <summary>
    /// Groups 0–1 pay 50 per house, 2–3 pay 100 and 4–5 pay 150; group 6 and anything higher pay
    /// 200. Selling a house returns half of this.
    /// </summary>
    private static int HouseCost(int group) => group switch { 0 or 1 => 50, 2 or 3 => 100, 4 or 5 => 150, _ => 200 };

    /// <summary>
    /// Group -1 keeps these cells out of every group scan. The empty rent table is never indexed,
    /// because RentOf reads Rents only for streets.
    /// </summary>
    private static Cell Special(string name, CellKind kind, int price = 0) =>
        new Cell(name, kind, price, -1, Array.Empty<int>(), 0);

    // Весь ли квартал этой улицы у одного хозяина.
    internal static bool OwnsGroup(int[] owners, int cell)
    {
        // The reference owner is owners[cell] itself, so an unowned street in a wholly unowned
        // group also yields true. RentOf and BuildBlocked rule out unowned cells before calling.
        // Mortgaged streets still count as held, so a partly mortgaged group keeps double rent on
        // its other streets.
        int group = Board[cell].Group;
        if (group < 0) return false;
        for (int i = 0; i < Board.Length; i++)
            if (Board[i].Kind == CellKind.Street && Board[i].Group == group && owners[i] != owners[cell])
                return false;
        return true;
    }

    /// <summary>
    /// Counts the cells of one kind held by one owner, e.g. stations for station rent.
    /// </summary>
    internal static int CountOfKind(int[] owners, int owner, CellKind kind)
    {
        int n = 0;
        for (int i = 0; i < Board.Length; i++)
            if (Board[i].Kind == kind && owners[i] == owner) n++;
        return n;
    }

    /// <summary>
    /// The roll only matters for utilities. Station rent doubles per station held: 25, 50, 100,
    /// 200. A utility pays 4× the roll with one held and 10× with both, so a roll of 7 gives 28 or
    /// 70; a roll of 0 is lifted to 1. A built street uses Rents[houses] with no group bonus. An
    /// unbuilt one pays Rents[0], doubled for a full group. Mortgages are not checked here;
    /// OfferOrRent handles them before calling.
    /// </summary>
    internal static int RentOf(int cell, int[] owners, int[] houses, int roll)
    {
        var c = Board[cell];
        int owner = owners[cell];
        if (owner < 0) return 0;
        switch (c.Kind)
        {
            case CellKind.Station:
            {
                int stations = Math.Clamp(CountOfKind(owners, owner, CellKind.Station), 1, 4);
                return 25 * (1 << (stations - 1));
            }
            case CellKind.Utility:
            {
                int utilities = CountOfKind(owners, owner, CellKind.Utility);
                return (utilities >= 2 ? 10 : 4) * Math.Max(roll, 1);
            }
            case CellKind.Street:
            {
                int built = Math.Clamp(houses[cell], 0, 5);
                if (built > 0) return c.Rents[built];
                return OwnsGroup(owners, cell) ? c.Rents[0] * 2 : c.Rents[0];
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns the group's street indices in ascending board order, so element 0 is the street used
    /// to name the group. FullGroups only passes 0–7, and each of those has two or three streets.
    /// </summary>
    internal static int[] GroupCells(int group)
    {
        var list = new List<int>();
        for (int i = 0; i < Board.Length; i++)
            if (Board[i].Kind == CellKind.Street && Board[i].Group == group) list.Add(i);
        return list.ToArray();
    }

    // Шанс и городская казна. Карты тянут по порядку перемешанной колоды,
    // сыгранные уходят в её конец; карта выхода из тюрьмы — когда её пустят в дело.
    internal static readonly Card[] Chance =
    {
        new("Вам вернули старый долг: получите пятьдесят.", CardKind.Collect, 50),
        new("Вы выиграли в лотерею: получите сто.", CardKind.Collect, 100),
        new("Городская премия за стройку: получите двести.", CardKind.Collect, 200),
        new("Ремонт моста: заплатите пятьдесят.", CardKind.Pay, 50),
        new("Штраф за парковку: заплатите сто.", CardKind.Pay, 100),
        new("Поезжайте на Старт и получите двести.", CardKind.MoveTo, 0),
        new("Поезжайте на «Речную».", CardKind.MoveTo, 6),
        new("Поезжайте на «Ярмарочную».", CardKind.MoveTo, 16),
        new("Поезжайте на «Театральную».", CardKind.MoveTo, 26),
        new("Поезжайте на ближайший вокзал.", CardKind.MoveTo, 5),
        new("Вас увлекло течение: отступите на три клетки назад.", CardKind.MoveBy, -3),
        new("Ремонт в кварталах: за каждый дом двадцать пять, за гостиницу сто.", CardKind.Repairs, 25),
        new("Заплатите каждому сопернику пятьдесят.", CardKind.PayEach, 50),
        new("Вас отправляют в тюрьму.", CardKind.Jail, 0),
        new("Карта выхода из тюрьмы. Можете оставить её себе.", CardKind.OutOfJail, 0),
    };

    /// <summary>
    /// The _chest pile stores indices into this array. Its MoveTo card with amount 0 leads to Start
    /// with the salary, because ApplyCard pays whenever the target index is below the current
    /// position.
    /// </summary>
    internal static readonly Card[] Chest =
    {
        new("Казна выплачивает дивиденды: получите пятьдесят.", CardKind.Collect, 50),
        new("Возврат налога: получите двадцать.", CardKind.Collect, 20),
        new("Наследство: получите сто.", CardKind.Collect, 100),
        new("Опекунский совет: получите сто пятьдесят.", CardKind.Collect, 150),
        new("Больница: заплатите сто.", CardKind.Pay, 100),
        new("Городской сбор: заплатите пятьдесят.", CardKind.Pay, 50),
        new("Ремонт в кварталах: за каждый дом двадцать пять, за гостиницу сто.", CardKind.Repairs, 25),
        new("Продажа акций: получите сто пятьдесят.", CardKind.Collect, 150),
        new("Поезжайте на Старт и получите двести.", CardKind.MoveTo, 0),
        new("Поезжайте на «Слободку».", CardKind.MoveTo, 1),
        new("Каждый соперник платит вам пятьдесят.", CardKind.CollectEach, 50),
        new("Вас отправляют в тюрьму.", CardKind.Jail, 0),
        new("Карта выхода из тюрьмы. Можете оставить её себе.", CardKind.OutOfJail, 0),
        new("Уличный праздник: получите двести.", CardKind.Collect, 200),
    };

    // ------------------------------------------------------------- партия

    private sealed class Session : IGameSession, ITurnGame
    {
        /// <summary>
        /// Host services used for speech, cues, the status line, awards, the continue prompt and,
        /// online, the local seat and player names.
        /// </summary>
        private IGameHost _host;
        /// <summary>
        /// Phrases queued by Talk. Flush speaks them as one interrupting utterance, and each public
        /// entry point ends by flushing.
        /// </summary>
        private readonly List<string> _said = new();
        /// <summary>
        /// Drives both dice and the pile shuffles; scripted rolls in Forced bypass it.
        /// </summary>
        private readonly Random _rng = new();
        /// <summary>
        /// Draw piles of indices into Chance and Chest. The front entry is drawn next and played
        /// cards are appended at the end, so cards cycle in shuffled order until a pile runs dry
        /// and is rebuilt.
        /// </summary>
        private readonly List<int> _chance = new();
        private readonly List<int> _chest = new();

        // состояние партии
        private readonly int[] _money = new int[4];
        /// <summary>
        /// Per-seat arrays are sized for four seats. Start and Restart set up only the first _count
        /// entries, and the turn loop reads only those.
        /// </summary>
        private readonly int[] _pos = new int[4];
        /// <summary>
        /// True while a seat sits in jail; Roll then looks only for a double.
        /// </summary>
        private readonly bool[] _jail = new bool[4];
        /// <summary>
        /// Failed doubling attempts in jail. It counts 1 and 2 before the third miss forces the 50
        /// payment.
        /// </summary>
        private readonly int[] _jailTries = new int[4];
        /// <summary>
        /// Jail-free cards a seat holds. A held card stays out of its pile until UseCard puts one
        /// back.
        /// </summary>
        private readonly int[] _out = new int[4];
        /// <summary>
        /// Cleared by Bankrupt. EndTurn, CheckEnd and the card loops skip seats that are out.
        /// </summary>
        private readonly bool[] _alive = new bool[4];
        /// <summary>
        /// -1 means the bank; otherwise the value is a seat number. A bankruptcy either reassigns
        /// the cells to the creditor or resets them to -1.
        /// </summary>
        private readonly int[] _owners = new int[CellCount];
        /// <summary>
        /// 0–5 per cell, where 5 is a hotel. Only streets in a fully held group ever get houses.
        /// </summary>
        private readonly int[] _houses = new int[CellCount];
        /// <summary>
        /// A mortgaged cell charges no rent and cannot be built on until redeemed.
        /// </summary>
        private readonly bool[] _mortgaged = new bool[CellCount];
        /// <summary>
        /// The last roll. OfferOrRent uses it for utility rent, including landings reached by a
        /// card move.
        /// </summary>
        private readonly int[] _dice = new int[2];
        /// <summary>
        /// _phase starts at PhaseOver, so Act refuses input until Start runs. _human is set to 0 in
        /// Start, and it decides which seat faces the bots and whose wins count toward _kings.
        /// </summary>
        private int _count = 2, _human, _turn, _phase = PhaseOver, _capital = 1500;
        /// <summary>
        /// _cursor is the shared board cursor, moved to the mover's cell at turn start and after
        /// each move. _buy is the cell currently on offer, or -1 when there is none.
        /// </summary>
        private int _cursor, _buy = -1;
        // Курсор сидящего не в свой черёд: по сети он смотрит клетки, не сдвигая курсор того, кто ходит.
        private readonly int[] _look = new int[4];
        // Сколько подряд дублей у сидящего; третий отправляет в тюрьму.
        private int _doubles;
        /// <summary>
        /// Set by a non-jail double and consumed by ResolveLanding; SendToJail clears it.
        /// </summary>
        private bool _extraRoll;
        /// <summary>
        /// _level comes from the host's bot level and sets the bot's cash reserve. _kings counts
        /// wins by the _human seat across restarts.
        /// </summary>
        private int _level = 2, _kings;
        /// <summary>
        /// _botThinking marks a pending bot step. Tick runs that step once _botAt has counted down
        /// to zero.
        /// </summary>
        private bool _online, _hotseat, _over, _botThinking;
        /// <summary>
        /// Raised by SendToJail so that ResolveLanding ends the turn instead of offering a buy or
        /// another roll.
        /// </summary>
        private bool _jailedNow;
        /// <summary>
        /// Seconds left before the pending bot step runs.
        /// </summary>
        private double _botAt;
        private double _time;
        /// <summary>
        /// Only the final phrase of the most recent Flush, which F7 repeats.
        /// </summary>
        private string _last = "";

        // Заготовка костей для испытаний: если задана, она заменяет бросок целиком.
        internal readonly List<int[]> Forced = new();

        public Session(IGameHost host) => _host = host;

        private static int Other(int seat, int count) => (seat + 1) % count;

        private void Talk(string text) => _said.Add(text);

        /// <summary>
        /// Joins all queued phrases with spaces into one interrupting utterance. _last keeps only
        /// the batch's final phrase. An empty queue speaks nothing and leaves _last as it was.
        /// </summary>
        private void Flush()
        {
            if (_said.Count == 0) return;
            _host.Say(string.Join(" ", _said), interrupt: true);
            _last = _said[^1];
            _said.Clear();
        }

        /// <summary>
        /// Online, the text goes privately to one seat at once and skips the queue. Offline, it is
        /// queued and spoken at the next Flush.
        /// </summary>
        private void Tell(int seat, string text)
        {
            if (_online) _host.SayTo(seat, text);
            else Talk(text);
        }

        /// <summary>
        /// Online names come from the host list. A numbered label is used when the seat is past the
        /// list or its name is empty. Hot-seat play uses ordinal labels. Against bots the human is
        /// «Вы», and bots carry their seat number only when more than two play.
        /// </summary>
        private string Name(int seat)
        {
            if (_online)
            {
                var names = _host.Players;
                return seat < names.Count && names[seat].Length > 0 ? names[seat] : $"Игрок {seat + 1}";
            }
            if (_hotseat) return new[] { "Первый", "Второй", "Третий", "Четвёртый" }[seat] + " игрок";
            return seat == _human ? "Вы" : (_count == 2 ? "Компьютер" : $"Компьютер {seat}");
        }

        private string NameCap(int seat) => Name(seat);

        /// <summary>
        /// Computer seats exist only in a local game that is neither online nor hot-seat; there
        /// every seat except _human is played by the bot.
        /// </summary>
        private bool IsBot(int seat) => !_online && !_hotseat && seat != _human;

        /// <summary>
        /// Online, only the seat on turn may act. Locally, hot-seat lets the keyboard act for
        /// whoever is on turn, and against bots only the human's turn counts.
        /// </summary>
        private bool CanAct => !_over && (_online ? _host.Seat == _turn : _hotseat || _turn == _human);

        /// <summary>
        /// Returned by reference so MoveCursor can write through it. An online player who is off
        /// turn moves a private slot in _look. The mover and every local player share _cursor,
        /// which Build, SellHouse, Mortgage, Redeem and Render read directly.
        /// </summary>
        private ref int Cursor => ref _online && _host.Seat != _turn ? ref _look[_host.Seat] : ref _cursor;

        /// <summary>Кто спрашивает: по сети — своё место, за одним компьютером — тот, чей ход, против компьютера — человек.</summary>
        private int Asker => _online ? _host.Seat : _hotseat ? _turn : _human;

        /// <summary>
        /// Negative amounts are spoken as zero.
        /// </summary>
        private static string Money(int n) => Numbers.Word(Math.Max(0, n));

        /// <summary>
        /// -1 after the game ends, so no seat is reported as on turn.
        /// </summary>
        public int TurnSeat => _over ? -1 : _turn;

        // ------------------------------------------------------------------ старт

        public void Start()
        {
            // Reads the setup; Restart later reuses the resulting seat count, capital, mode and
            // bot level without reading it again.
            var setup = _host.Setup;
            _online = setup.IsOnline;
            _hotseat = setup.HotSeat;
            _level = setup.BotLevel;
            // Online play is fixed at two seats. Locally, the players option index is clamped to
            // 0–2 and added to two.
            _count = _online ? 2 : 2 + Math.Clamp(setup.Get("players", 0), 0, 2);
            _capital = setup.Get("capital", 0) == 1 ? 2500 : 1500;
            // Seat 0 is the human in solo play and moves first in every mode.
            _human = 0;

            for (int i = 0; i < _count; i++)
            {
                _money[i] = _capital;
                _alive[i] = true;
                _pos[i] = 0;
            }
            // Every cell starts with the bank. Houses and mortgages begin at their array defaults
            // of zero and false.
            for (int i = 0; i < CellCount; i++) _owners[i] = -1;

            Shuffle(_chance, Chance.Length);
            Shuffle(_chest, Chest.Length);

            _host.Cue(GameCue.Start);
            Talk("Городской магнат. Сорок клеток по кругу: улицы, вокзалы, предприятия, " +
                "казна и шанс. Бросок кубиков двигает фишку, за проход через Старт казна " +
                "платит двести. Свободную клетку можно купить — К, отказаться — О. Чужая " +
                "клетка берёт плату: улица по тарифу, вокзал тем дороже, чем больше " +
                "вокзалов у хозяина. Весь квартал из своих улиц даёт двойную плату и право " +
                "строить дома — Д. Заложить клетку — З, выкупить — В. Энтер бросает кубики " +
                "и передаёт ход. За столом "
                + Numbers.Items(_count, "игрок", "игрока", "игроков") + ", у каждого "
                + Money(_capital) + " монет. "
                + (_online ? "Первым ходит " + Name(0) + ". " : "Первым ходите вы. "));
            StartTurn(0);
        }

        private void Shuffle(List<int> deck, int size)
        {
            // Rebuilds the pile as 0..size-1 and then applies a Fisher–Yates shuffle. Next(i + 1)
            // picks j in 0..i, so each position swaps with itself or with an earlier one.
            deck.Clear();
            for (int i = 0; i < size; i++) deck.Add(i);
            for (int i = deck.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (deck[i], deck[j]) = (deck[j], deck[i]);
            }
        }

        // ------------------------------------------------------------------ ход

        private void StartTurn(int seat)
        {
            // A seat that is out is skipped by handing straight on to EndTurn. Otherwise the
            // per-turn state (phase, offer, doubles chain, extra roll, jail flag) is reset and the
            // cursor jumps to the mover's cell. A bot gets a delayed step, an online player a
            // private prompt, and the status line and queued speech are pushed before returning.
            if (_over) return;
            if (!_alive[seat]) { EndTurn(); return; }
            _turn = seat;
            _phase = PhaseRoll;
            _buy = -1;
            _doubles = 0;
            _extraRoll = false;
            _jailedNow = false;
            _cursor = _pos[seat];
            if (IsBot(seat))
            {
                Talk("Теперь ходит " + Name(seat) + ".");
                BotLater();
            }
            else if (_online)
            {
                Tell(seat, "Ваш ход: энтер бросает кубики.");
                _host.CueTo(seat, GameCue.Start);
            }
            else
            {
                _host.Cue(GameCue.Start);
                Talk(_hotseat ? "Теперь ходит " + Name(seat) + ": энтер бросает кубики."
                    : "Ваш ход: энтер бросает кубики.");
            }
            _host.Status(Status);
            Flush();
        }

        /// <summary>
        /// Forced entries are consumed first, two dice per entry in order, so a test can script
        /// whole turns. Otherwise each die is 1–6, because Random.Next excludes its upper bound.
        /// </summary>
        private void Roll()
        {
            int seat = _turn;
            int a, b;
            if (Forced.Count > 0)
            {
                int[] f = Forced[0];
                Forced.RemoveAt(0);
                a = f[0];
                b = f[1];
            }
            else
            {
                a = _rng.Next(1, 7);
                b = _rng.Next(1, 7);
            }
            _dice[0] = a;
            _dice[1] = b;
            int total = a + b;
            bool dbl = a == b;
            Talk($"{NameCap(seat)} бросает: {Numbers.Word(a)} и {Numbers.Word(b)} — {Numbers.Word(total)}.");
            if (_jail[seat])
            {
                // В тюрьме бросок лишь ищет дубль; три неудачи подряд — плата и выход.
                if (dbl)
                {
                    // A double frees the player but, unlike a double outside jail, neither counts
                    // toward _doubles nor grants an extra roll. The token still moves by this
                    // roll's total.
                    _jail[seat] = false;
                    _jailTries[seat] = 0;
                    Talk("Дубль — из тюрьмы вышли бесплатно.");
                }
                else
                {
                    // The first two misses end the turn at once with no move. On the third, 50 is
                    // charged through PayToBank, which may sell, mortgage or bankrupt. A player
                    // who survives leaves jail and moves by this roll.
                    _jailTries[seat]++;
                    if (_jailTries[seat] < 3)
                    {
                        Talk("Дубля нет, попытка " + Numbers.Word(_jailTries[seat]) + " из трёх. Ход переходит дальше.");
                        EndTurn();
                        return;
                    }
                    Talk("Третья попытка без дубля — платите пятьдесят и идите.");
                    PayToBank(seat, 50);
                    if (!_alive[seat]) { EndTurn(); return; }
                    _jail[seat] = false;
                    _jailTries[seat] = 0;
                }
            }
            else if (dbl)
            {
                // The chain lives only within one turn, since StartTurn resets it. With 4+4, then
                // 2+2, then 6+6, the third double sends the player to jail without moving.
                _doubles++;
                if (_doubles >= 3)
                {
                    Talk("Третий дубль подряд — за такое отправляют в тюрьму.");
                    SendToJail(seat);
                    EndTurn();
                    return;
                }
                _extraRoll = true;
                Talk("Дубль — этот ход будет ещё один бросок.");
            }
            else
            {
                _doubles = 0;
            }
            // Movement and landing effects run first; ResolveLanding then reads the phase and
            // flags they leave behind.
            Advance(seat, total);
            ResolveLanding();
        }

        /// <summary>
        /// Start pays 200 when the sum reaches 40: from 38 a roll of 5 gives 43, pays 200 and lands
        /// on 3. The double modulo keeps the result within 0–39 even for a negative sum.
        /// </summary>
        private void Advance(int seat, int steps)
        {
            int to = _pos[seat] + steps;
            if (to >= CellCount)
            {
                _money[seat] += 200;
                Talk(NameCap(seat) + " проходит Старт: казна платит двести.");
            }
            _pos[seat] = ((to % CellCount) + CellCount) % CellCount;
            _cursor = _pos[seat];
            Talk(NameCap(seat) + " на клетке «" + Board[_pos[seat]].Name + "».");
            Land(seat);
        }

        /// <summary>
        /// Card moves land here. The caller decides whether Start was passed, because a direct jump
        /// has no step count to test.
        /// </summary>
        private void JumpTo(int seat, int cell, bool salary)
        {
            if (salary) { _money[seat] += 200; Talk("За проход через Старт казна платит двести."); }
            _pos[seat] = cell;
            _cursor = cell;
            Talk(NameCap(seat) + " на клетке «" + Board[cell].Name + "».");
            Land(seat);
        }

        /// <summary>
        /// Dispatches on the landed cell's kind. Only Start reaches the default branch, since every
        /// other kind has its own case.
        /// </summary>
        private void Land(int seat)
        {
            var cell = Board[_pos[seat]];
            switch (cell.Kind)
            {
                case CellKind.Street or CellKind.Station or CellKind.Utility:
                    OfferOrRent(seat, _pos[seat]);
                    break;
                case CellKind.Tax:
                    // Tax cells keep their charge in Price: 200 at index 4 and 100 at index 38.
                    Talk($"Налог «{cell.Name}»: {Money(cell.Price)}.");
                    PayToBank(seat, cell.Price);
                    break;
                case CellKind.Chance:
                    // A card can move the token again, so landings may chain. Stepping back three
                    // from the Chance cell at 36 lands on the chest at 33, which draws from that
                    // pile too.
                    DrawCard(seat, true);
                    break;
                case CellKind.Chest:
                    DrawCard(seat, false);
                    break;
                case CellKind.GoToJail:
                    Talk("Вас отправляют в тюрьму.");
                    SendToJail(seat);
                    break;
                case CellKind.Jail:
                    Talk("Тюрьма — на этот раз просто посещение.");
                    break;
                case CellKind.Parking:
                    Talk("Городской сквер: можно передохнуть.");
                    break;
                default:
                    Talk("Старт: казна ничего не платит, вы уже здесь.");
                    break;
            }
        }

        /// <summary>
        /// An unowned cell opens an offer and leaves the turn in PhaseBuy. The mover's own cell and
        /// a mortgaged cell cost nothing. Any other owned cell charges RentOf with the current dice
        /// total, paid to the owner through PayTo.
        /// </summary>
        private void OfferOrRent(int seat, int cell)
        {
            int owner = _owners[cell];
            if (owner < 0)
            {
                // Клетка свободна: её предлагают купить.
                _buy = cell;
                _phase = PhaseBuy;
                Talk($"«{Board[cell].Name}» свободна, цена {Money(Board[cell].Price)}. " +
                     (IsBot(seat) ? "Компьютер думает." : "Купить — К, отказаться — О."));
                // Schedules the bot's decision when a computer is moving; for a human nothing is
                // scheduled.
                ContinueBot();
            }
            else if (owner == seat)
            {
                Talk("Это ваша клетка, платить некому.");
            }
            else if (_mortgaged[cell])
            {
                Talk("«" + Board[cell].Name + "» в залоге, плата не берётся.");
            }
            else
            {
                int rent = RentOf(cell, _owners, _houses, _dice[0] + _dice[1]);
                Talk($"«{Board[cell].Name}» — хозяин {Name(owner)}. Плата {Money(rent)}.");
                _host.CueTo(seat, GameCue.Bad);
                PayTo(seat, rent, owner);
            }
        }

        /// <summary>
        /// Runs after every move and every buy decision. A fresh jailing ends the turn at once, and
        /// an open offer waits for К, О or the bot. Otherwise the turn returns to PhaseRoll for a
        /// double or moves to PhaseEnd, where Enter passes it on. ContinueBot then queues the next
        /// bot step if a computer is moving.
        /// </summary>
        private void ResolveLanding()
        {
            if (_over) return;
            if (_jailedNow) { _jailedNow = false; EndTurn(); return; }
            if (_phase == PhaseBuy) { ContinueBot(); return; }
            // The extra roll is given only if the player was neither jailed nor bankrupted during
            // this move.
            if (_extraRoll && !_jail[_turn] && _alive[_turn])
            {
                _extraRoll = false;
                _phase = PhaseRoll;
                Talk("Дубль: бросайте ещё раз, энтер.");
            }
            else
            {
                _phase = PhaseEnd;
                if (!IsBot(_turn)) Talk("Энтер завершает ход.");
            }
            ContinueBot();
        }

        /// <summary>
        /// Tries the following seats in order, wrapping at _count, and takes the first one alive.
        /// With three seats and seat 2 on turn, it tries 0, then 1, then 2 itself. If none is
        /// found, the current seat stays on turn.
        /// </summary>
        private void EndTurn()
        {
            if (_over) return;
            int next = _turn;
            for (int tries = 1; tries <= _count; tries++)
            {
                int candidate = (_turn + tries) % _count;
                if (_alive[candidate]) { next = candidate; break; }
            }
            StartTurn(next);
        }

        private bool Alive(int seat) => seat < _count && _alive[seat];

        private int AliveCount()
        {
            int n = 0;
            for (int i = 0; i < _count; i++)
                if (_alive[i]) n++;
            return n;
        }

        // Платит игрок: сперва продаёт дома и закладывает, только потом разоряется.
        private void PayTo(int seat, int amount, int to)
        {
            // Raise tries to cover the amount first. If cash is still short, the payer goes
            // bankrupt to the creditor, who then takes the remaining cash and cells instead of the
            // amount. A creditor already out receives nothing, though the payer is still charged.
            Raise(seat, amount);
            if (_money[seat] < amount)
            {
                Bankrupt(seat, to);
            }
            else
            {
                _money[seat] -= amount;
                if (to >= 0 && _alive[to]) _money[to] += amount;
            }
        }

        /// <summary>
        /// Works like PayTo with the bank as creditor. A shortfall bankrupts the seat and returns
        /// its cells to the bank, cleared.
        /// </summary>
        private void PayToBank(int seat, int amount)
        {
            Raise(seat, amount);
            if (_money[seat] < amount)
                Bankrupt(seat, -1);
            else
                _money[seat] -= amount;
        }

        /// <summary>
        /// Sells houses one at a time until the need is met or none remain, and only then
        /// mortgages. The second loop runs only if the first ran out of houses, so any cell it
        /// mortgages is free of houses. Raising can overshoot: with no cash and a need of 30,
        /// selling one 150 house yields 75.
        /// </summary>
        private void Raise(int seat, int need)
        {
            while (_money[seat] < need && SellOneHouse(seat)) { }
            while (_money[seat] < need && MortgageOne(seat)) { }
        }

        /// <summary>
        /// Picks the owned cell with the most houses, the lowest index on ties, and sells one house
        /// for half its cost. A hotel in group 7 returns 100 and drops to four houses.
        /// </summary>
        private bool SellOneHouse(int seat)
        {
            int best = -1;
            for (int i = 0; i < CellCount; i++)
            {
                if (_owners[i] != seat || _houses[i] <= 0) continue;
                if (best < 0 || _houses[i] > _houses[best]) best = i;
            }
            if (best < 0) return false;
            _houses[best]--;
            _money[seat] += Board[best].HouseCost / 2;
            Talk(NameCap(seat) + " продаёт дом на «" + Board[best].Name + "».");
            return true;
        }

        /// <summary>
        /// Ties on price go to the lowest index. Each mortgage credits half the price: Имперская
        /// yields 200, a station 100 and a utility 75.
        /// </summary>
        private bool MortgageOne(int seat)
        {
            int best = -1;
            for (int i = 0; i < CellCount; i++)
            {
                // Закладывают только клетки без домов, начиная с самой дорогой.
                if (_owners[i] != seat || _mortgaged[i] || _houses[i] > 0) continue;
                if (best < 0 || Board[i].Price > Board[best].Price) best = i;
            }
            if (best < 0) return false;
            _mortgaged[best] = true;
            _money[seat] += Board[best].Price / 2;
            Talk(NameCap(seat) + " закладывает «" + Board[best].Name + "».");
            return true;
        }

        /// <summary>
        /// The seat is marked out first, so later checks of _alive skip it. A live creditor takes
        /// the remaining cash and every cell as it stands, houses and mortgages included. Otherwise
        /// the cells return to the bank cleared. The seat's cash is then zeroed, and CheckEnd may
        /// finish the game.
        /// </summary>
        private void Bankrupt(int seat, int to)
        {
            _alive[seat] = false;
            if (to >= 0 && _alive[to]) _money[to] += Math.Max(0, _money[seat]);
            // Имущество разорившегося достаётся тому, кому он остался должен; если банку,
            // клетки возвращаются без залога и домов.
            for (int i = 0; i < CellCount; i++)
                if (_owners[i] == seat)
                {
                    if (to >= 0 && _alive[to]) _owners[i] = to;
                    else
                    {
                        _owners[i] = -1;
                        _houses[i] = 0;
                        _mortgaged[i] = false;
                    }
                }
            _money[seat] = 0;
            Talk(to >= 0 && _alive[to]
                ? NameCap(seat) + " разоряется: всё имущество переходит к " + Name(to) + "."
                : NameCap(seat) + " разоряется и выходит из игры.");
            _host.CueTo(seat, GameCue.Bad);
            CheckEnd();
        }

        /// <summary>
        /// With at most one seat left, the winner is the highest-indexed live seat. If none is
        /// alive, the winner defaults to seat 0.
        /// </summary>
        private void CheckEnd()
        {
            if (_over) return;
            if (AliveCount() <= 1)
            {
                int w = 0;
                for (int i = 0; i < _count; i++) if (_alive[i]) w = i;
                GameOver(w);
            }
        }

        // ----------------------------------------------------- покупка и строительство

        private void Buy(int seat, int cell)
        {
            // Purchases are not financed by Raise: a player short of the price is told so and
            // nothing changes.
            int price = Board[cell].Price;
            if (_money[seat] < price) { Talk("Денег не хватает."); return; }
            _money[seat] -= price;
            _owners[cell] = seat;
            Talk($"{NameCap(seat)} покупает «{Board[cell].Name}» за {Money(price)}.");
            _host.Cue(GameCue.Buy);
        }

        /// <summary>
        /// Closes the offer before deciding, so the turn continues in PhaseEnd whatever the
        /// outcome. The bot buys if at least the reserve remains afterwards, or, for a station, if
        /// at least 50 remains. At level 2 with 400 coins and a price of 200, only 200 would
        /// remain, so a street is refused but a station is bought.
        /// </summary>
        private void BotDecideBuy(int seat)
        {
            int cell = _buy;
            _buy = -1;
            _phase = PhaseEnd;
            if (cell >= 0)
            {
                var c = Board[cell];
                // Сколько монет бот держит в резерве.
                int reserve = _level >= 3 ? 100 : _level == 1 ? 500 : 250;
                bool buy = _money[seat] - c.Price >= reserve
                    || (c.Kind == CellKind.Station && _money[seat] >= c.Price + 50);
                if (buy) Buy(seat, cell);
                else Talk("Компьютер не берёт «" + c.Name + "».");
            }
            ResolveLanding();
        }

        /// <summary>
        /// Leaves the cell with the bank and continues as after a purchase; nobody else is offered
        /// the cell.
        /// </summary>
        private void Decline(int seat)
        {
            if (_phase != PhaseBuy || _buy < 0) { Talk("Отказываться не от чего: покупать нечего."); return; }
            Talk("«" + Board[_buy].Name + "» остаётся у банка.");
            _buy = -1;
            _phase = PhaseEnd;
            ResolveLanding();
        }

        // Почему на этой клетке нельзя ставить дом; null — можно.
        internal static string? BuildBlocked(int[] owners, int[] houses, bool[] mortgaged, int money, int cell)
        {
            // The checks run in a fixed order, so the first failure names the reason: kind,
            // ownership, mortgage, full group, hotel, even building, then cash. The builder's
            // identity is not checked, so callers compare the owner themselves.
            if (Board[cell].Kind != CellKind.Street) return "Дома строят только на улицах.";
            int owner = owners[cell];
            if (owner < 0) return "Улица не ваша.";
            if (mortgaged[cell]) return "Улица в залоге: сперва выкупите.";
            if (!OwnsGroup(owners, cell)) return "Для домов нужен весь квартал.";
            if (houses[cell] >= 5) return "Здесь уже гостиница.";
            // Дома строят равномерно во всём квартале: сверяются с минимумом любой улицы.
            int min = 5;
            foreach (int other in GroupCells(Board[cell].Group))
                min = Math.Min(min, houses[other]);
            // With houses 2, 1, 1 in a group, the street with 2 is blocked, while either street
            // with 1 may build.
            if (houses[cell] > min) return "В квартале дома строят поровну.";
            if (money < Board[cell].HouseCost) return "Не хватает денег на дом.";
            return null;
        }

        /// <summary>
        /// Works on the shared cursor rather than the landed cell, so during their turn a player
        /// may build on any street of a full group they hold. A street owned by someone else is
        /// rejected here; everything else falls to BuildBlocked. A fifth house is announced as a
        /// hotel.
        /// </summary>
        private void Build(int seat)
        {
            int cell = _cursor;
            if (_owners[cell] != seat && Board[cell].Kind == CellKind.Street && _owners[cell] >= 0)
            { Talk("Это не ваша клетка."); _host.Cue(GameCue.Jab); return; }
            string? why = BuildBlocked(_owners, _houses, _mortgaged, _money[seat], cell);
            if (why != null) { Talk(why); _host.Cue(GameCue.Jab); return; }
            _money[seat] -= Board[cell].HouseCost;
            _houses[cell]++;
            Talk(_houses[cell] == 5
                ? "На «" + Board[cell].Name + "» построена гостиница."
                : $"На «{Board[cell].Name}» построен дом, теперь их {Numbers.Word(_houses[cell])}.");
            _host.Cue(GameCue.Buy);
        }

        /// <summary>
        /// Only a street holding the group's maximum may sell. With 3, 3, 2, either street with 3
        /// may sell but the 2 may not. The sale returns half the house cost.
        /// </summary>
        private void SellHouse(int seat)
        {
            int cell = _cursor;
            if (_owners[cell] != seat) { Talk("Это не ваша клетка."); _host.Cue(GameCue.Jab); return; }
            if (_houses[cell] <= 0) { Talk("Здесь нет домов."); _host.Cue(GameCue.Jab); return; }
            int max = 0;
            foreach (int other in GroupCells(Board[cell].Group)) max = Math.Max(max, _houses[other]);
            if (_houses[cell] < max) { Talk("Дома в квартале продают поровну."); _host.Cue(GameCue.Jab); return; }
            _houses[cell]--;
            _money[seat] += Board[cell].HouseCost / 2;
            Talk($"Дом на «{Board[cell].Name}» продан за {Money(Board[cell].HouseCost / 2)}.");
        }

        /// <summary>
        /// Refuses while the cell or any street in its group carries houses, then credits half the
        /// price. Stations and utilities have group -1 and skip that scan.
        /// </summary>
        private void Mortgage(int seat)
        {
            int cell = _cursor;
            if (_owners[cell] != seat) { Talk("Это не ваша клетка."); _host.Cue(GameCue.Jab); return; }
            if (_mortgaged[cell]) { Talk("Клетка уже в залоге."); _host.Cue(GameCue.Jab); return; }
            if (_houses[cell] > 0) { Talk("Сперва продайте дома."); _host.Cue(GameCue.Jab); return; }
            int group = Board[cell].Group;
            if (group >= 0)
                foreach (int other in GroupCells(group))
                    if (_houses[other] > 0) { Talk("В квартале есть дома: сперва продайте их."); _host.Cue(GameCue.Jab); return; }
            _mortgaged[cell] = true;
            _money[seat] += Board[cell].Price / 2;
            Talk($"«{Board[cell].Name}» заложена: банк даёт {Money(Board[cell].Price / 2)}.");
        }

        /// <summary>
        /// Redeeming costs exactly the half price the mortgage paid, with no surcharge: 200 for
        /// Имперская.
        /// </summary>
        private void Redeem(int seat)
        {
            int cell = _cursor;
            if (_owners[cell] != seat) { Talk("Это не ваша клетка."); _host.Cue(GameCue.Jab); return; }
            if (!_mortgaged[cell]) { Talk("Клетка и так не в залоге."); _host.Cue(GameCue.Jab); return; }
            int fee = Board[cell].Price / 2;
            if (_money[seat] < fee) { Talk("Не хватает денег на выкуп."); _host.Cue(GameCue.Jab); return; }
            _money[seat] -= fee;
            _mortgaged[cell] = false;
            Talk("«" + Board[cell].Name + "» выкуплена.");
        }

        // ----------------------------------------------------- тюрьма

        private void PayJail(int seat)
        {
            // Charges 50 straight from cash without Raise and leaves the phase unchanged. The next
            // roll is then an ordinary move rather than a jail attempt.
            if (!_jail[seat]) { Talk("Вы не в тюрьме."); _host.Cue(GameCue.Jab); return; }
            if (_money[seat] < 50) { Talk("Не хватает пятидесяти монет."); _host.Cue(GameCue.Jab); return; }
            _money[seat] -= 50;
            _jail[seat] = false;
            _jailTries[seat] = 0;
            Talk("Заплачено пятьдесят — вы вышли из тюрьмы и можете бросать.");
            _host.Status(Status);
        }

        /// <summary>
        /// Only the Chance pile is inspected. If it already holds its jail card, the Chest copy
        /// goes to the end of the Chest pile; otherwise the Chance copy goes to the end of the
        /// Chance pile. The player is freed as with PayJail.
        /// </summary>
        private void UseCard(int seat)
        {
            if (!_jail[seat]) { Talk("Вы не в тюрьме."); _host.Cue(GameCue.Jab); return; }
            if (_out[seat] <= 0) { Talk("Карты выхода у вас нет."); _host.Cue(GameCue.Jab); return; }
            _out[seat]--;
            // The used card goes back under a deck that misses its own copy.
            int back = Array.FindIndex(Chance, c => c.Kind == CardKind.OutOfJail);
            if (_chance.Contains(back)) _chest.Add(Array.FindIndex(Chest, c => c.Kind == CardKind.OutOfJail));
            else _chance.Add(back);
            _jail[seat] = false;
            _jailTries[seat] = 0;
            Talk("Карта выхода пущена в дело: вы на свободе.");
        }

        // ----------------------------------------------------- карточки

        // Ремонт считают за все дома и гостиницы сразу: платёж по карточке один.
        private void ChargeRepairs(int seat, int perHouse)
        {
            // A cell with five houses counts as one hotel at four times the per-house rate; other
            // houses count at the base rate. Three houses and one hotel at 25 cost 75 + 100 = 175.
            // Nothing is charged when the total is zero.
            int houses = 0, hotels = 0;
            for (int i = 0; i < CellCount; i++)
            {
                if (_owners[i] != seat) continue;
                if (_houses[i] >= 5) hotels++;
                else houses += _houses[i];
            }
            int due = houses * perHouse + hotels * perHouse * 4;
            Talk($"Домов {Numbers.Word(houses)}, гостиниц {Numbers.Word(hotels)}: ремонт стоит {Money(due)}.");
            if (due > 0) PayToBank(seat, due);
        }

        /// <summary>
        /// An empty pile is rebuilt and reshuffled before drawing. The drawn index leaves the front
        /// and is passed on, so ApplyCard can append it at the end once the card has been played.
        /// </summary>
        private void DrawCard(int seat, bool chance)
        {
            var deck = chance ? _chance : _chest;
            var source = chance ? Chance : Chest;
            if (deck.Count == 0) Shuffle(deck, source.Length);
            int idx = deck[0];
            deck.RemoveAt(0);
            var card = source[idx];
            Talk((chance ? "Шанс" : "Городская казна") + ": " + card.Text);
            ApplyCard(seat, card, chance, idx);
        }

        /// <summary>
        /// Applies one card's effect. Moves go through JumpTo and so trigger a full landing, rent
        /// and purchase offers included.
        /// </summary>
        private void ApplyCard(int seat, Card card, bool chance, int idx)
        {
            switch (card.Kind)
            {
                case CardKind.Collect:
                    _money[seat] += card.Amount;
                    Talk("Получено " + Money(card.Amount) + ".");
                    break;
                case CardKind.Pay:
                    PayToBank(seat, card.Amount);
                    break;
                case CardKind.MoveTo:
                {
                    int to = card.Amount;
                    // A station target means the nearest station ahead of the player.
                    if (Board[to].Kind == CellKind.Station)
                    {
                        // The scan starts one cell past the player, so from 7 it stops at 15 and
                        // from 36 it wraps to 5.
                        to = _pos[seat];
                        do to = (to + 1) % CellCount; while (Board[to].Kind != CellKind.Station);
                    }
                    // A target behind the current position means Start was passed. Moving from 36
                    // to the station at 5, or to Start at 0, pays 200.
                    bool salary = to < _pos[seat];
                    JumpTo(seat, to, salary);
                    break;
                }
                case CardKind.MoveBy:
                {
                    // The only MoveBy card steps back three: from 7 to 4, from 22 to 19, from 36
                    // to 33. The double modulo wraps any negative target, and salary needs a
                    // forward step that reaches 40.
                    int target = _pos[seat] + card.Amount;
                    bool salary = target >= CellCount;
                    JumpTo(seat, ((target % CellCount) + CellCount) % CellCount, salary);
                    break;
                }
                case CardKind.Jail:
                    SendToJail(seat);
                    break;
                case CardKind.OutOfJail:
                    _out[seat]++;
                    Talk("Карта выхода из тюрьмы лежит у вас до случая.");
                    break;
                case CardKind.Repairs:
                    ChargeRepairs(seat, card.Amount);
                    break;
                case CardKind.PayEach:
                    // Opponents are paid in seat order. The loop stops once the payer is out, so
                    // later opponents get nothing.
                    for (int i = 0; i < _count; i++)
                    {
                        if (i == seat || !_alive[i]) continue;
                        PayTo(seat, card.Amount, i);
                        if (!_alive[seat]) break;
                    }
                    Talk("Расплатились со всеми соперниками.");
                    break;
                case CardKind.CollectEach:
                    // Each live opponent pays through PayTo, so an opponent may have to sell,
                    // mortgage or go bankrupt to the drawer.
                    for (int i = 0; i < _count; i++)
                        if (i != seat && _alive[i]) PayTo(i, card.Amount, seat);
                    Talk("Соперники заплатили вам по пятьдесят.");
                    break;
            }
            // A kept jail card stays out of the deck until it is used.
            if (card.Kind != CardKind.OutOfJail) (chance ? _chance : _chest).Add(idx);
        }

        /// <summary>
        /// Puts the token straight on cell 10 without Land or salary. It clears the doubles chain
        /// and any extra roll, and raises _jailedNow so that ResolveLanding ends the turn.
        /// </summary>
        private void SendToJail(int seat)
        {
            _pos[seat] = 10;
            _jail[seat] = true;
            _jailTries[seat] = 0;
            _doubles = 0;
            _extraRoll = false;
            _jailedNow = true;
            Talk(NameCap(seat) + " в тюрьме. Выход — дубль, пятьдесят монет (П) или карта (Б).");
        }

        // ----------------------------------------------------- бот

        private void BotLater()
        {
            // Arms a 0.9-second delay for a computer on turn. For a human, or after the game,
            // nothing is armed.
            if (!IsBot(_turn) || _over) return;
            _botThinking = true;
            _botAt = 0.9;
        }

        private void ContinueBot()
        {
            if (_over) return;
            BotLater();
            // A pending purchase waits 1.0 second instead.
            if (_phase == PhaseBuy && _buy >= 0) _botAt = 1.0;
        }

        /// <summary>
        /// Clears the pending flag before acting, so that Roll, BotDecideBuy or EndTurn can arm the
        /// next step. That chaining carries a bot through its whole turn and on to the next bot's
        /// turn.
        /// </summary>
        private void BotStep()
        {
            _botThinking = false;
            if (_over) return;
            int seat = _turn;
            if (!IsBot(seat))
                return; // управление перешло игроку
            switch (_phase)
            {
                case PhaseRoll:
                    // In jail, the bot spends a held card first, and otherwise pays 50 if it has
                    // more than 400. Either way it then rolls, which counts as a jail attempt only
                    // if it is still jailed.
                    if (_jail[seat] && _out[seat] > 0) UseCard(seat);
                    else if (_jail[seat] && _money[seat] > 400) PayJail(seat);
                    Roll();
                    break;
                case PhaseBuy:
                    BotDecideBuy(seat);
                    break;
                case PhaseEnd:
                    // The bot builds only at the end of its turn, just before passing it on.
                    BotBuild(seat);
                    EndTurn();
                    break;
            }
        }

        // Дома ставят у дорогих кварталов, но лишь когда в запасе остаётся заметная сумма.
        private void BotBuild(int seat)
        {
            // Each pass adds one house to the most expensive street that passes BuildBlocked and
            // still leaves 400 after the cost. At most twelve houses go up per turn, and
            // BuildBlocked keeps the building even.
            for (int pass = 0; pass < 12; pass++)
            {
                int best = -1;
                for (int i = 0; i < CellCount; i++)
                {
                    if (_owners[i] != seat || _houses[i] >= 5) continue;
                    if (_money[seat] - Board[i].HouseCost < 400) continue;
                    if (BuildBlocked(_owners, _houses, _mortgaged, _money[seat], i) != null) continue;
                    if (best < 0 || Board[i].Price > Board[best].Price) best = i;
                }
                if (best < 0) return;
                _money[seat] -= Board[best].HouseCost;
                _houses[best]++;
                Talk("Компьютер строит дом на «" + Board[best].Name + "».");
            }
        }

        /// <summary>
        /// Counts the bot delay down by the frame time, then runs the step and flushes its speech.
        /// While no step is pending, only _time advances.
        /// </summary>
        public void Tick(double dt)
        {
            _time += dt;
            if (_over || !_botThinking) return;
            _botAt -= dt;
            if (_botAt > 0) return;
            BotStep();
            Flush();
        }

        // ------------------------------------------------------------------ конец

        private void GameOver(int winner)
        {
            // Runs once; setting _over and PhaseOver stops further input and bot steps. Online,
            // every seat gets its own award and cue, with the winner receiving the larger values.
            // Locally, only the human's result is awarded. The continue prompt either restarts
            // with the same settings or reports _kings and exits.
            if (_over) return;
            _over = true;
            _phase = PhaseOver;
            // Counts games won by this computer's player in this session; this is the number reported on exit.
            if (winner == _human) _kings++;
            int human = _human;
            Talk($"Партия окончена. Победил {Name(winner)}. " +
                 $"Капитал: {Money(_money[winner])} монет.");
            if (_online)
            {
                for (int i = 0; i < _count; i++)
                {
                    bool won = i == winner;
                    _host.AwardTo(i, GameId, won ? 12 : 2, won ? 10 : 0,
                        won ? "выигранный «Городской магнат»" : "проигранный «Городской магнат»",
                        won ? 1 : 0, 0, won ? 0 : 1);
                    _host.CueTo(i, won ? GameCue.Win : GameCue.Bad);
                }
            }
            else
            {
                bool won = winner == human;
                _host.Cue(won ? GameCue.Win : GameCue.Bad);
                _host.AwardPoints(GameId, won ? 12 : 2, won ? 10 : 0,
                    won ? "выигранный «Городской магнат»" : "проигранный «Городской магнат»",
                    won ? 1 : 0, 0, won ? 0 : 1);
            }
            Flush();
            _host.AskContinue("Сыграть ещё партию?", ok =>
            {
                if (ok) { Restart(); Flush(); }
                else { _host.Say($"Выходим из «Городского магната». Партий выиграно: {_kings}.", interrupt: true); _host.Exit(); }
            });
        }

        /// <summary>
        /// Zeroes all four money slots before refilling the live seats, so seats beyond _count read
        /// zero. The setup is not read again. StartTurn(0) resets the per-turn fields.
        /// </summary>
        private void Restart()
        {
            _over = false;
            _money[0] = _money[1] = _money[2] = _money[3] = 0;
            for (int i = 0; i < _count; i++)
            {
                _alive[i] = true;
                _pos[i] = 0;
                _jail[i] = false;
                _jailTries[i] = 0;
                _out[i] = 0;
                _money[i] = _capital;
            }
            for (int i = 0; i < CellCount; i++)
            {
                _owners[i] = -1;
                _houses[i] = 0;
                _mortgaged[i] = false;
            }
            Shuffle(_chance, Chance.Length);
            Shuffle(_chest, Chest.Length);
            Talk("Новая партия. Все по местам, у каждого " + Money(_capital) + " монет.");
            StartTurn(0);
        }

        // ------------------------------------------------------------------ ввод

        public void Key(GameKey k)
        {
            // Once the game is over, F1 still gives help, and every other key repeats the prompt
            // to answer the continue dialog.
            if (_over)
            {
                if (k.Code == KeyCode.F1) { Talk(Help); Flush(); }
                else Talk("Партия кончена. Ответьте на окно: сыграть ещё?");
                Flush();
                return;
            }
            if (k.Code == KeyCode.Char)
            {
                // Letters are lower-cased, so upper-case input also matches. These are Latin
                // letters, as in the action table, and the Cyrillic ones the game names.
                switch (char.ToLowerInvariant(k.Ch))
                {
                    // Each game letter passes through Act, so input from off turn or after the
                    // game is Refused instead.
                    case 'k' or 'к':
                        if (Act()) DecideBuy(); else Refused();
                        break;
                    case 'o' or 'о':
                        if (Act()) Decline(_turn); else Refused();
                        break;
                    case 'd' or 'д':
                        if (Act()) Build(_turn); else Refused();
                        break;
                    case 'x' or 'х':
                        if (Act()) SellHouse(_turn); else Refused();
                        break;
                    case 'z' or 'з':
                        if (Act()) Mortgage(_turn); else Refused();
                        break;
                    case 'v' or 'в':
                        if (Act()) Redeem(_turn); else Refused();
                        break;
                    case 'p' or 'п':
                        if (Act()) PayJail(_turn); else Refused();
                        break;
                    case 'b' or 'б':
                        if (Act()) UseCard(_turn); else Refused();
                        break;
                }
                Flush();
                return;
            }
            switch (k.Code)
            {
                case KeyCode.Enter:
                case KeyCode.Space:
                    // Enter follows the phase: it rolls in PhaseRoll and passes the turn in
                    // PhaseEnd. In PhaseBuy it only repeats the reminder, so an offer cannot be
                    // skipped with Enter.
                    if (!Act()) { Refused(); break; }
                    if (_phase == PhaseRoll) Roll();
                    else if (_phase == PhaseEnd) EndTurn();
                    else if (_phase == PhaseBuy) Talk("Купить — К, отказаться — О.");
                    else Talk("Сейчас ход не ваш.");
                    break;
                // Left and right step one cell, up and down five, wrapping around the board.
                case KeyCode.Left:
                    MoveCursor(-1);
                    break;
                case KeyCode.Right:
                    MoveCursor(1);
                    break;
                case KeyCode.Up:
                    MoveCursor(-5);
                    break;
                case KeyCode.Down:
                    MoveCursor(5);
                    break;
                case KeyCode.F1: Talk(Help); break;
                case KeyCode.F2: SayCell(); break;
                // These reports skip Act, so they also work off turn. F3 uses Asker, so online
                // each player hears their own holdings.
                case KeyCode.F3: SayMine(Asker); break;
                case KeyCode.F4: SayMoney(); break;
                case KeyCode.F5: DoHint(); break;
                case KeyCode.F7: Talk(_last.Length > 0 ? "Последнее: " + _last : "Пока ничего не было."); break;
            }
            Flush();
        }

        /// <summary>
        /// Combines the turn check with a guard against acting before Start or after the game.
        /// </summary>
        private bool Act() => CanAct && _phase != PhaseOver;

        private void Refused()
        {
            Talk(_over ? "Партия кончена." : (_online ? "Сейчас ход не ваш." : "Не ваш ход."));
            _host.Cue(GameCue.Jab);
        }

        /// <summary>
        /// The offer closes even when Buy fails for lack of cash, so a player who cannot pay loses
        /// the chance to buy on this visit.
        /// </summary>
        private void DecideBuy()
        {
            if (_phase != PhaseBuy || _buy < 0) { Talk("Покупать нечего."); return; }
            int cell = _buy;
            Buy(_turn, cell);
            _buy = -1;
            _phase = PhaseEnd;
            ResolveLanding();
        }

        private void MoveCursor(int delta)
        {
            // The double modulo wraps negative steps: from cell 2, Up gives -3 and lands on 37.
            // Online, the cell name goes only to the seat that pressed the key.
            Cursor = ((Cursor + delta) % CellCount + CellCount) % CellCount;
            var c = Board[Cursor];
            Tell(_host.Seat, "«" + c.Name + "»" + (c.Price > 0 ? ", цена " + Money(c.Price) : ""));
            _host.Cue(GameCue.MenuMove);
        }

        /// <summary>
        /// Builds the report in a fixed order. It gives the name and kind, the price, then the
        /// owner with the mortgage, the houses or the base rent, and finally the tokens on the
        /// cell.
        /// </summary>
        private void SayCell()
        {
            int cell = Cursor;
            var c = Board[cell];
            string kind = c.Kind switch
            {
                CellKind.Street => "улица",
                CellKind.Station => "вокзал",
                CellKind.Utility => "предприятие",
                CellKind.Tax => "налог",
                CellKind.Chance => "шанс",
                CellKind.Chest => "казна",
                CellKind.Jail => "тюрьма",
                CellKind.Parking => "сквер",
                CellKind.GoToJail => "отправка в тюрьму",
                _ => "старт",
            };
            int owner = _owners[cell];
            var parts = new List<string> { "«" + c.Name + "», " + kind };
            if (c.Price > 0) parts.Add("цена " + Money(c.Price));
            if (owner >= 0)
            {
                parts.Add("хозяин " + Name(owner));
                if (_mortgaged[cell]) parts.Add("в залоге");
                else if (_houses[cell] > 0) parts.Add(_houses[cell] == 5 ? "гостиница" : "домов " + Numbers.Word(_houses[cell]));
                else
                {
                    // Utility rent depends on the roll, so 7 serves as a sample: one utility reads
                    // 28, both read 70.
                    int rent = RentOf(cell, _owners, _houses, 7);
                    parts.Add("плата " + Money(rent));
                }
            }
            else if (c.Kind is CellKind.Street or CellKind.Station or CellKind.Utility)
                parts.Add("никем не куплена");
            foreach (int seat in OnCell()) parts.Add("тут стоит " + Name(seat));
            Tell(_host.Seat, string.Join(", ", parts) + ".");
        }

        private List<int> OnCell()
        {
            var list = new List<int>();
            for (int i = 0; i < _count; i++)
                if (_alive[i] && _pos[i] == Cursor) list.Add(i);
            return list;
        }

        /// <summary>
        /// Lists each owned cell with its mortgage or building state, and the house total counts a
        /// hotel as five. Full groups are named after their first street, so group 0 is «Слободка».
        /// </summary>
        private void SayMine(int seat)
        {
            var words = new List<string>();
            int homes = 0;
            for (int i = 0; i < CellCount; i++)
            {
                if (_owners[i] != seat) continue;
                string bits = _mortgaged[i] ? " в залоге"
                    : (_houses[i] == 0 ? "" : (_houses[i] == 5 ? " с гостиницей" : " с домами: " + Numbers.Word(_houses[i])));
                if (_houses[i] > 0) homes += _houses[i];
                words.Add("«" + Board[i].Name + "»" + bits);
            }
            foreach (int g in FullGroups(seat)) words.Add("квартал «" + Board[GroupCells(g)[0]].Name + "» собран целиком");
            Talk(words.Count == 0 ? NameCap(seat) + " пока ничего не купил."
                : "Владения " + Name(seat) + ": " + string.Join(", ", words)
                  + ". Домов всего " + Numbers.Word(homes) + ".");
        }

        /// <summary>
        /// Checks groups 0–7, which are the eight groups on the board. A group counts only when
        /// every street in it belongs to the seat, mortgaged or not.
        /// </summary>
        private List<int> FullGroups(int seat)
        {
            var list = new List<int>();
            for (int g = 0; g < 8; g++)
            {
                var cells = GroupCells(g);
                bool all = true;
                foreach (int i in cells) if (_owners[i] != seat) all = false;
                if (all) list.Add(g);
            }
            return list;
        }

        /// <summary>
        /// Lists every seat, including those who are out and now show zero, then the asker's full
        /// groups.
        /// </summary>
        private void SayMoney()
        {
            var parts = new List<string>();
            for (int i = 0; i < _count; i++)
                parts.Add(Name(i) + ": " + Money(_money[i]));
            Talk("Капитал — " + string.Join(", ", parts) + ".");
            var full = FullGroups(Asker);
            if (full.Count > 0)
                Talk("Собраны кварталы: "
                    + string.Join(", ", full.Select(g => "«" + Board[GroupCells(g)[0]].Name + "»")) + ".");
        }

        /// <summary>
        /// A pending purchase takes priority: the hint says buy when at least 300 would remain, and
        /// otherwise states what would be left. Next comes the first street in board order where
        /// the asker could build. Failing both, it prompts a roll or says whose turn it is.
        /// </summary>
        private void DoHint()
        {
            int seat = Asker;
            if (_phase == PhaseBuy && _buy >= 0 && (_turn == seat || _hotseat))
            {
                var c = Board[_buy];
                int left = _money[_turn] - c.Price;
                Talk(left >= 300
                    ? "Подсказка: «" + c.Name + "» по деньгам — покупайте, К."
                    : "Подсказка: после покупки останется " + Money(Math.Max(left, 0)) + ", решайте сами.");
                return;
            }
            for (int i = 0; i < CellCount; i++)
            {
                if (_owners[i] != seat) continue;
                if (Board[i].Kind != CellKind.Street) continue;
                if (BuildBlocked(_owners, _houses, _mortgaged, _money[seat], i) == null)
                {
                    Talk("Подсказка: можно строить дом на «" + Board[i].Name + "» — встаньте на неё курсором и нажмите Д.");
                    return;
                }
            }
            Talk(_turn == seat ? "Подсказка: бросайте кубики, энтер." : "Подсказка: сейчас ход " + Name(_turn) + ".");
        }

        public string Help =>
            "Городской магнат. Энтер — бросить кубики и закончить ход. Стрелки водят курсор " +
            "по клеткам: право и влево на одну, вверх и вниз на пять. Эф2 — прочитать клетку " +
            "под курсором, Эф3 — свои владения, Эф4 — капитал, Эф5 — подсказка, Эф7 — " +
            "последнее событие. На свободной клетке: К — купить, О — отказаться. На своей " +
            "улице с целым кварталом: Д — построить дом, Х — продать дом. З — заложить клетку, " +
            "В — выкупить. В тюрьме: П — заплатить пятьдесят, Б — карта выхода.";

        /// <summary>
        /// Gives raw coin counts with a jail marker for the host's status line; StartTurn and
        /// PayJail push it.
        /// </summary>
        public string Status
        {
            get
            {
                if (_over) return "Партия окончена";
                var parts = new List<string>();
                for (int i = 0; i < _count; i++)
                    parts.Add(Name(i) + " " + _money[i] + (_jail[i] ? " (тюрьма)" : ""));
                return "Ход: " + Name(_turn) + ". " + string.Join(", ", parts);
            }
        }

        /// <summary>
        /// The cell side fits an 11-by-11 grid inside a 24-pixel margin in both dimensions, and
        /// only the outer ring is drawn. Owned cells get a white dot, and built cells show their
        /// house count or «Г» for a hotel. Each live token is a small circle shifted 7 pixels per
        /// seat.
        /// </summary>
        public void Render(IVisualSurface s, double time)
        {
            // Тёмная доска, клетки рисуются по кругу: кварталы цветные, вокзалы, фишки.
            s.Clear(0xFF10202A);
            double margin = 24;
            double side = Math.Min((s.Width - margin * 2) / 11, (s.Height - margin * 2) / 11);
            for (int i = 0; i < CellCount; i++)
            {
                var xy = CellXY(i, 11);
                double x = margin + xy.X * side;
                double y = margin + xy.Y * side;
                var c = Board[i];
                uint color = c.Kind switch
                {
                    CellKind.Street => GroupColor(c.Group),
                    CellKind.Station => 0xFF4A4A4A,
                    CellKind.Utility => 0xFF3A5A3A,
                    CellKind.Chance => 0xFF6A5A20,
                    CellKind.Chest => 0xFF20506A,
                    CellKind.Tax => 0xFF6A2020,
                    CellKind.Jail or CellKind.GoToJail => 0xFF503030,
                    _ => 0xFF203040,
                };
                s.Rect(x, y, side - 2, side - 2, color, 0xFF888888, 1);
                if (_owners[i] >= 0)
                    s.Circle(x + side / 2, y + side / 2, side / 6.0, 0xFFFFFFFFu, 0, 0);
                if (_houses[i] > 0)
                    s.Text(x + side / 2, y + side - 10, _houses[i] == 5 ? "Г" : _houses[i].ToString(),
                        0xFFFFD050, 10, true, true);
                for (int k = 0; k < _count; k++)
                {
                    if (!_alive[k] || _pos[k] != i) continue;
                    s.Circle(x + 8 + k * 7, y + 8, 4, PlayerColor(k), 0xFF000000, 1);
                }
            }
            // The footer shows the shared cursor, not an off-turn player's private one.
            var cur = Board[_cursor];
            s.Text(s.Width / 2.0, s.Height - 16,
                "Курсор: " + cur.Name + "   Ход: " + Name(_turn), 0xFFFFFFFF, 14, true, false);
        }

        // Обход по кругу: сперва нижняя сторона, по ней до правого нижнего угла,
        // затем вверх по правой стороне, направо по верхней и вниз по левой.
        private static (int X, int Y) CellXY(int index, int side)
        {
            // With side 11: index 0 → (0, 10), 10 → (10, 10), 15 → (10, 5), 20 → (10, 0), 25 → (5,
            // 0), 30 → (0, 0), 35 → (0, 5). The four ranges hand over at the corners 10, 20 and
            // 30.
            int edge = side - 1;
            if (index < side) return (index, side - 1);
            if (index < side + edge) return (side - 1, side - 1 - (index - side + 1));
            if (index < side * 2 + edge - 1) return (side - 1 - (index - (side + edge) + 1), 0);
            return (0, index - (side * 2 + edge - 1) + 1);
        }

        private static uint PlayerColor(int seat) => seat switch
        {
            0 => 0xFFE05050,
            1 => 0xFF50A0E0,
            2 => 0xFF60C060,
            _ => 0xFFE0C040,
        };

        private static uint GroupColor(int group) => group switch
        {
            0 => 0xFF6B4A2A,
            1 => 0xFF3A6B8A,
            2 => 0xFF8A6B3A,
            3 => 0xFF6B3A8A,
            4 => 0xFF8A3A5A,
            5 => 0xFF3A8A6B,
            6 => 0xFF8A5A3A,
            _ => 0xFF5A5A8A,
        };

        /// <summary>
        /// The session holds only managed state, so there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
