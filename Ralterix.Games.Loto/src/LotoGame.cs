/*
 * Runs a Russian lotto game for the host: the module exposes its options, key actions and info
 * card, and creates a nested Session for each table. The session deals cards, draws barrels from a
 * shuffled bag of 1..90 and passes the answer from seat to seat. Humans answer with Enter or P,
 * and offline computer seats answer by themselves inside Advance. Normal mode ends in Finish when
 * a card fills or the bag empties; bank mode instead cycles through the Deal, Play and Choice
 * stages and moves chips between the pot and per-seat ledgers whenever rows close. Online, every
 * seat keeps its own cursor, and speech is routed either to one seat or to the whole table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Loto;

/// <summary>Российское лото с бочонками: загадки никакой нет, есть диктор, три ряда карточки и гонка. Кто первым закроет карточку целиком, тот и выиграл.
/// <para>В лото можно играть на банк: перед каждой раздачей игрок берёт карточки и вносит за каждую ставку, а закрытые строки приносят деньги из банка.</para></summary>
public sealed class LotoGame : IGameModule
{
    /// <summary>
    /// Session uses this same key in its award calls and InfoCard uses it as its Id, so the module,
    /// its info and its awards all report under one game key.
    /// </summary>
    public const string GameId = "loto";

    public string Id => GameId;
    public GameInfo Info => InfoCard;

    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>
    /// Session.Start reads these options back by value index: players 0..2 becomes two to four
    /// seats offline, mode 1 turns on bank play, stake 0/1/2 maps to 10/25/50 chips, and rules 0
    /// means strict burning.
    /// </summary>
    public IReadOnlyList<GameOption> Options { get; } = new[]
    {
        new GameOption { Key = "players", Title = "Сколько играют", Values = new[] { "двое", "трое", "четверо" }, Default = 0,
                         Note = "За столом от двух до четырёх игроков. У вас одна карточка, остальные разбирает компьютер; вдвоём за одним компьютером карточки разбирают по очереди." },
        new GameOption { Key = "mode", Title = "Игра", Values = new[] { "обычное лото", "лото на банк" }, Default = 0,
                         Note = "В обычном лото партия заканчивается, когда кто-то закрыл карточку целиком. В лото на банк перед каждой раздачей игрок берёт одну, две или три карточки и за каждую вносит в банк ставку. " +
                                "Закрытая верхняя строка заставляет всех остальных внести по ставке, закрытая средняя отдаёт половину банка, а закрытая нижняя — весь банк либо половину с продолжением игры. " +
                                "Строка считается на любой из карточек: закрывать карточку целиком не нужно." },
        new GameOption { Key = "stake", Title = "Ставка в банк", Values = new[] { "десять фишек", "двадцать пять фишек", "пятьдесят фишек" }, Default = 0,
                         Note = "Сколько стоит одна карточка в игре на банк. Банк считается в фишках — это деньги самой партии, кошелька они не трогают." },
        new GameOption { Key = "rules", Title = "Ошибки", Values = new[] { "строгие: пропустил — сгорело", "мягкие: ошибку можно исправить" }, Default = 0,
                         Note = "Строгие правила как в лото: сказали «нет такого» про число, которое у вас есть, — эта клетка сгорает, и карточку целиком уже не закрыть. Мягкие правила ошибок не наказывают: число можно искать дальше." }
    };

    /// <summary>
    /// Session.Key matches each declared letter or special key. The letter actions also accept a
    /// Cyrillic character there ('п' for no, 'л' for the next card), so either keyboard layout
    /// works.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } = new[]
    {
        GameAction.Letter("no", "Сказать «нет такого»", 'p', "Когда вынутого бочонка у вас на карточке нет, отвечаете этой клавишей."),
        GameAction.Special("barrel", "Повторить бочонок", KeyCode.F2, "На слух бочонок легко забыть, пока ищете число, — клавиша называет его снова."),
        GameAction.Letter("next-card", "Следующая карточка", 'k', "В игре на банк карточек у игрока несколько: эта клавиша переводит курсор на следующую."),
        GameAction.Special("card", "Прочитать карточку", KeyCode.F3, "Читает три ряда карточки, на которой стоит курсор: что открыто, что закрыто и что сгорело."),
        GameAction.Special("all-cards", "Прочитать все карточки", KeyCode.F7, "Читает подряд все ваши карточки — в игре на банк их бывает до трёх."),
        GameAction.Special("score", "Счёт и правила партии", KeyCode.F4, ""),
        GameAction.Special("hint", "Подсказка", KeyCode.F5, "Говорит, есть ли вынутое число у вас на карточке.")
    };

    /// <summary>
    /// Static, so that Info can return it and SayScore can read its Rules text aloud right after
    /// the score.
    /// </summary>
    public static readonly GameInfo InfoCard = new()
    {
        Id = GameId, Title = "Лото", Author = "Игротека",
        Summary = "Русское лото с бочонками: у каждого карточка на пятнадцать чисел, ведущий вынимает бочонки, кто первым закрыл карточку — победил. Можно играть на банк: карточки покупают за ставку, а закрытые строки приносят деньги из банка.",
        MinPlayers = 2, MaxPlayers = 4, Genres = new[] { "настольные", "классика" }, MinLevel = 1, HasBot = true, HotSeatAllowed = true, Online = true, Version = "0.2",
        Rules = "В мешке девяносто бочонков — числа от одного до девяноста. Каждому раздают карточку: три ряда, в каждом ряду по девять клеток, но числа стоят только в пятнадцати клетках — по пять в ряду. Пустые клетки остаются пустыми. " +
                "Столбцы карточки разбиты по десяткам: в первом столбце числа от одного до девяти, во втором — от десяти до девятнадцати, в третьем — от двадцати до двадцати девяти и так дальше, а в последнем — от восьмидесяти до девяноста. " +
                "Ведущий вынимает из мешка по одному бочонку и называет число. Каждый игрок ищет это число у себя: есть — закрывает его, нет — говорит «нет такого». Кто первым закрыл все пятнадцать чисел своей карточки, тот и выиграл. " +
                "Ошибаться в лото дорого: по строгим правилам пропущенное число сгорает — сказать «нет такого» про число, которое у тебя есть, значит навсегда оставить эту клетку открытой, и закрыть карточку целиком уже не выйдет. " +
                "В настройках партии строгое правило можно отключить: тогда ошибочный ответ ничего не портит, и число можно искать дальше. Играют от двух до четырёх человек — за остальных играет компьютер. " +
                "В лото можно играть на банк. Тогда перед каждой раздачей игрок сам решает, сколько карточек взять — одну, две или три, и за каждую вносит в банк ставку. Дальше играют как обычно, но закрытые строки приносят деньги. " +
                "Закрыли верхнюю строку — все остальные вносят в банк по ставке, а вы не вносите. Закрыли среднюю строку — берёте из банка половину. Закрыли нижнюю строку — выбираете: забрать весь банк и начать новую партию " +
                "либо взять половину, велеть всем ещё раз внести по ставке и играть дальше. Строка считается на любой вашей карточке: закрывать карточку целиком для этого не нужно — довольно одной нижней строки. " +
                "Больше трёх карточек не берут: три карточки — это сорок пять чисел, на слух удержать больше уже не выходит. Ставка выбирается в настройках партии, а банк считается в фишках — это деньги самой партии, кошелька они не трогают.",
        RulesForSighted = "ЛОТО\n" +
                          "\n" +
                          "Что в игре\n" +
                          "Девяносто бочонков с числами от одного до девяноста. Каждому игроку — карточка из трёх рядов по девять клеток. Числа стоят только в пятнадцати клетках: по пять в каждом ряду, остальные клетки пустые. " +
                          "Столбцы разбиты по десяткам: первый столбец — числа от одного до девяти, второй — от десяти до девятнадцати, и так дальше до последнего столбца с числами от восьмидесяти до девяноста.\n" +
                          "\n" +
                          "Как играют\n" +
                          "Ведущий вынимает бочонок и называет его число. Каждый ищет это число у себя на карточке: есть — закрывает клетку, нет — говорит «нет такого». Кто первым закрыл все пятнадцать чисел, тот выиграл партию.\n" +
                          "\n" +
                          "Ошибки\n" +
                          "По строгим правилам пропущенное число сгорает: если игрок сказал «нет такого» про число, которое у него есть, эта клетка остаётся открытой навсегда и закрыть карточку целиком уже нельзя. В настройках партии строгое правило отключается — тогда ошибка ничего не портит.\n" +
                          "\n" +
                          "Игра на банк\n" +
                          "В настройках партии лото можно переключить на игру с банком. Перед каждой раздачей игрок сам берёт карточки — одну, две или три — и за каждую вносит в банк ставку. " +
                          "Закрытая верхняя строка заставляет всех остальных внести в банк по ставке. Закрытая средняя строка отдаёт игроку половину банка. Закрытая нижняя строка даёт выбор: " +
                          "забрать весь банк и начать новую партию либо взять половину, велеть всем ещё раз внести по ставке и играть дальше. Любая из строк считается на любой из карточек игрока — " +
                          "закрывать карточку целиком не требуется. Больше трёх карточек не берут: три карточки — это сорок пять чисел, на слух удержать больше не выходит. Банк считается в фишках — это деньги партии, кошелька они не трогают.\n" +
                          "\n" +
                          "Управление\n" +
                          "Стрелка вверх и вниз переходит между рядами карточки, влево и вправо — между числами ряда. Каждое число называется вместе с рядом и столбцом: «второй ряд, четвёртый столбец — двадцать три, открыто». " +
                          "Энтер закрывает вынутое число, клавиша Пэ отвечает «нет такого». Эф2 повторяет текущий бочонок, Эф3 читает карточку, на которой стоит курсор, Эф7 — все свои карточки подряд, Эф4 — счёт и правила партии, Эф5 — подсказка. " +
                          "Клавиша Кэ переводит курсор на следующую карточку. Стрелка с шифтом переходит через край ряда."
    };

    /// <summary>
    /// Holds all state for one table. The host drives it only through Start, Key, Tick and Render.
    /// Together, the stage, the answering seat and the bag position decide which key handler runs
    /// and which seat may act.
    /// </summary>
    sealed class Session : IGameSession, ITurnGame
    {
        /// <summary>
        /// A single shared generator serves the barrel shuffle, the card layouts, and the
        /// computer's card count and bottom-line choice.
        /// </summary>
        static readonly Random Rng = new();
        /// <summary>
        /// The ordinal tables are indexed directly by seat (0..3), row (0..2), column (0..8) or
        /// card slot (0..2), so every caller must keep its index inside those ranges.
        /// </summary>
        static readonly string[] OrdWho = { "первый", "второй", "третий", "четвёртый" };
        static readonly string[] OrdGen = { "первого", "второго", "третьего", "четвёртого" };
        static readonly string[] OrdDat = { "первому", "второму", "третьему", "четвёртому" };
        static readonly string[] OrdRow = { "первый", "второй", "третий" };
        static readonly string[] CntWords = { "двое", "трое", "четверо" };
        static readonly string[] OrdCol = { "первый", "второй", "третий", "четвёртый", "пятый", "шестой", "седьмой", "восьмой", "девятый" };
        static readonly string[] OrdCard = { "первой", "второй", "третьей" };
        static readonly string[] OrdCardNom = { "первая", "вторая", "третья" };

        readonly IGameHost _host;
        /// <summary>
        /// Four seats by three card slots. A slot stays null until a card is dealt into it, and
        /// Prepare replaces every seat's array at each new round or deal.
        /// </summary>
        readonly Card[][] _cards = { new Card[3], new Card[3], new Card[3], new Card[3] };
        /// <summary>
        /// The bag in drawing order. _pos points at the next barrel, so the list is never shrunk
        /// during a round and is rebuilt only in Prepare.
        /// </summary>
        readonly List<int> _barrels = new();
        /// <summary>
        /// Prepare never clears the win counters, so they keep counting across all rounds and deals
        /// of the session.
        /// </summary>
        readonly int[] _wins = new int[4];
        readonly int[] _hand = new int[4];    // сколько карточек у места
        readonly int[] _slot = new int[4];    // какая карточка показана
        /// <summary>
        /// The paid and taken ledgers are zeroed only when the bank is reset. BankResult subtracts
        /// one from the other to report each seat's net.
        /// </summary>
        readonly int[] _paid = new int[4];    // внесено в банк
        readonly int[] _took = new int[4];    // взято из банка
        /// <summary>
        /// Used only online. Offline, the single shared pair _row/_col is used instead, reached
        /// through R, C and SetCursor.
        /// </summary>
        readonly int[] _rowSeat = new int[4];      // курсор по местам — в сетевом лото видны всем
        readonly int[] _colSeat = new int[4];
        bool _online;
        int _n = 2;          // за столом
        /// <summary>
        /// The seat answering the current barrel. It runs 0.._n-1, and Answer hands control to
        /// NextBarrel once it passes the last seat.
        /// </summary>
        int _turn;           // чей ответ
        int _pos;            // сколько бочонков вынуто
        /// <summary>
        /// Stays -1 until the first barrel is drawn. Act, SayNo, Hint and RepeatBarrel refuse to
        /// act while it is negative.
        /// </summary>
        int _current = -1;   // последний выкрикнутый
        /// <summary>
        /// A column of -1 means none is chosen yet. SayCell, Act and MoveInRow replace it with the
        /// row's first filled column before they use it.
        /// </summary>
        int _row = 0, _col = -1; // курсор: строка карточки и столбец
        /// <summary>
        /// Prepare increments this, so in bank mode it counts deals, including the re-deals after a
        /// bottom line or an empty bag.
        /// </summary>
        int _round;
        bool _strict = true;
        bool _hotseat;
        bool _over;
        double _t;
        // лото на банк
        bool _bank;
        int _stake = 10;     // ставка за карточку
        int _pot;            // банк раздачи
        int _dealSeat;       // чья раздача — берёт карточки
        /// <summary>
        /// The seat whose bottom row closed and who must choose during the Choice stage.
        /// ApplyChoice sets it back to -1.
        /// </summary>
        int _closer = -1;    // кто закрыл нижнюю строку
        Stage _stage = Stage.Play;
        /// <summary>
        /// Deal collects card counts seat by seat, Play is barrel answering, and Choice waits for
        /// the bottom-line decision. Key dispatches on this value before anything else.
        /// </summary>
        enum Stage { Deal, Play, Choice }

        public Session(IGameHost host) => _host = host;

        /// <summary>
        /// Reads the slot currently shown to the seat. It is null for a seat that has not taken
        /// cards yet.
        /// </summary>
        Card CardOf(int seat) => _cards[seat][_slot[seat]];   // карточка, показанная месту
        Card Cur => CardOf(_turn);                            // карточка того, кто сейчас отвечает
        /// <summary>
        /// True online, in hot seat, or when seat 0 answers. It is false only in offline single
        /// play while a computer seat is on turn, and that is what sends Advance into the
        /// computer's logic.
        /// </summary>
        bool Mine => !(!_online && !_hotseat) || _turn == 0;

        // Кто сейчас отвечает и кто видит экран: по сети у каждого своя карточка и свой курсор.
        public int TurnSeat => _over ? -1 : _stage == Stage.Deal ? _dealSeat : _stage == Stage.Choice ? _closer : _turn;
        /// <summary>
        /// Online, the host's seat is clamped into 0.._n-1, so an out-of-range seat maps to the
        /// nearest one. For example, with three players a seat of 5 becomes 2.
        /// </summary>
        int AskSeat => _online ? Math.Clamp(_host.Seat, 0, Math.Max(0, _n - 1))
                       : _hotseat ? _turn : 0;            // за столом один — отвечает тот, кто нажимает клавишу
        /// <summary>
        /// Differs from AskSeat only in hot seat during dealing. There the screen belongs to the
        /// seat taking cards, not to _turn.
        /// </summary>
        int Viewer => _online ? AskSeat
                       : _hotseat ? (_stage == Stage.Deal ? _dealSeat : _turn) : 0;            // читать карточку просят того, у кого ответ — за столом он один
        /// <summary>
        /// R and C hide the online/offline split. Online they read and write the viewer's own
        /// cursor slot; offline they use the shared pair. This lets the movement code work without
        /// branches.
        /// </summary>
        int R { get => _online ? _rowSeat[Viewer] : _row; set { if (_online) _rowSeat[Viewer] = value; else _row = value; } }
        int C { get => _online ? _colSeat[Viewer] : _col; set { if (_online) _colSeat[Viewer] = value; else _col = value; } }

        /// <summary>
        /// Unlike R and C, this writes the cursor of an explicit seat. NextBarrel, StartPlay and
        /// Advance need that, because the seat they place is not always the viewer.
        /// </summary>
        void SetCursor(int seat, int row, int col)
        {
            if (_online) { _rowSeat[seat] = row; _colSeat[seat] = col; } else { _row = row; _col = col; }
        }

        /// <summary>
        /// Falls back to Who when the seat has no entry in the host's player list, for example a
        /// computer seat online.
        /// </summary>
        string Name(int seat) => _online && seat < _host.Players.Count ? _host.Players[seat] : Who(seat);
        // Речь адресуется тому, кто сейчас надо, иначе говорит не о том игроке.
        void ToAsk(string text, bool interrupt = true) { if (_online) _host.SayTo(AskSeat, text, interrupt); else _host.Say(text, interrupt); }
        /// <summary>
        /// Unlike ToAsk, this does not interrupt by default, and online it addresses the answering
        /// seat rather than the seat that pressed the key.
        /// </summary>
        void ToTurn(string text, bool interrupt = false) { if (_online) _host.SayTo(_turn, text, interrupt); else _host.Say(text, interrupt); }
        /// <summary>
        /// With cue set, the menu-open sound plays before the text. AskCards uses it to tell a seat
        /// that it must now pick a card count.
        /// </summary>
        void ToSeat(int seat, string text, bool interrupt = true, bool cue = false) { if (_online) { if (cue) _host.CueTo(seat, GameCue.MenuOpen); _host.SayTo(seat, text, interrupt); } else { if (cue) _host.Cue(GameCue.MenuOpen); _host.Say(text, interrupt); } }

        // Клавиши поиска числа и запросы в окне раздачи: остальным игрокам — подождать своего хода.
        static bool ReadingKey(KeyCode code) => code switch
        {
            KeyCode.Help or KeyCode.F1 or KeyCode.F2 or KeyCode.F3 or KeyCode.F4 or KeyCode.F5 or KeyCode.F7 => true,
            KeyCode.Up or KeyCode.Down or KeyCode.Left or KeyCode.Right => true,
            KeyCode.Home or KeyCode.End or KeyCode.PageUp or KeyCode.PageDown => true,
            KeyCode.Backspace => true,
            _ => false
        };
        /// <summary>
        /// Capitalizes only the first character of a non-empty string. Who uses it to turn an
        /// ordinal into the start of a name such as 'Первый игрок'.
        /// </summary>
        static string Upper(string s)
        {
            char c = char.ToUpperInvariant(s[0]);
            return c + s[1..];
        }

        /// <summary>
        /// There are three naming schemes. Online it is the player's name or a computer label. In
        /// hot seat it is an ordinal such as 'Второй игрок'. In offline single play it is 'Вы' for
        /// seat 0 and a computer label for the other seats.
        /// </summary>
        string Who(int seat) => _online ? (seat < _host.Players.Count ? _host.Players[seat] : BotName(seat))
                                  : _hotseat ? Upper(OrdWho[seat]) + " игрок"
                                  : seat == 0 ? "Вы" : BotName(seat);
        /// <summary>
        /// Seat 1 is the plain computer, seat 2 the second, and any other seat the third. With at
        /// most four seats, only seats 1..3 reach this.
        /// </summary>
        static string BotName(int seat) => seat switch { 1 => "Компьютер", 2 => "Второй компьютер", _ => "Третий компьютер" };
        /// <summary>
        /// The genitive counterpart of Who, for phrases such as 'у вас' or 'у второго компьютера'.
        /// TopLine, Finish and the score line use it.
        /// </summary>
        string Whose(int seat) => _online ? "у игрока " + Name(seat) : _hotseat ? "у " + OrdGen[seat] + " игрока" : seat == 0 ? "у вас" : "у " + BotGen(seat);
        /// <summary>
        /// Seat 2 gives OrdGen[1], 'второго компьютера'. This matches BotName, where seat 1 is the
        /// unnumbered computer and seat 2 the second.
        /// </summary>
        static string BotGen(int seat) => seat == 1 ? "компьютера" : OrdGen[seat - 1] + " компьютера";

        /// <summary>
        /// Spells out numbers in Russian words, thousands through Numbers.Word; negatives come out
        /// as "пусто" for an empty cell.
        /// Example: 47 → "сорок семь", 90 → "девяносто".
        /// </summary>
        static string Num(int n)
        {
            string[] ones = { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };
            string[] teens = { "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
            string[] tens = { "", "десять", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
            string[] hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };
            if (n < 0) return "пусто";
            if (n == 0) return "ноль";
            // Values of a thousand and above are handed to Numbers.Word. Barrels stop at ninety,
            // so only large chip totals can reach this branch.
            if (n >= 1000) return Numbers.Word(n);
            // Hundreds are split off and the rest recurses. 215 gives 'двести' plus Num(15), that
            // is 'пятнадцать'; 300 has remainder 0 and stops at 'триста'.
            if (n >= 100) { int r = n % 100; string h = hundreds[n / 100]; return r == 0 ? h : h + " " + Num(r); }
            // Single digits index ones directly. Index 0 (an empty string) is never reached,
            // because zero was handled above.
            if (n < 10) return ones[n];
            if (n < 20) return teens[n - 10];
            // Two-digit values of twenty and up. 47 gives t=4 and u=7, so 'сорок семь'; 90 gives
            // u=0 and just 'девяносто'.
            int t = n / 10, u = n % 10;
            return u == 0 ? tens[t] : tens[t] + " " + ones[u];
        }

        static string ClosedWords(int closed)
        {
            // Assumes one card of fifteen. For example, closed=6 gives 'закрыто 6 из 15, осталось
            // 9', and 15 or more gives the all-closed phrase. The counts are written as digits,
            // not words.
            int left = 15 - closed;
            return left <= 0 ? "закрыты все пятнадцать" : $"закрыто {closed} из 15, осталось {left}";
        }
        /// <summary>
        /// Feminine forms for one and two, which CardWord needs before 'карточка'. Every other
        /// number uses Num unchanged.
        /// </summary>
        static string NumF(int n) => n switch { 1 => "одна", 2 => "две", _ => Num(n) };
        /// <summary>
        /// CardWord(2) yields 'две' followed by the plural noun form that Cards.Plural chooses for
        /// two.
        /// </summary>
        static string CardWord(int n) => NumF(n) + " " + Cards.Plural(n, "карточка", "карточки", "карточек");
        static string ChipWord(int n) => Num(n) + " " + Cards.Plural(n, "фишка", "фишки", "фишек");

        public string Status
        {
            get
            {
                // Deal and Choice are checked before _over, so during those stages their line is
                // shown even though the round has not finished.
                if (_stage == Stage.Deal) return _online ? $"Разбирают карточки. Берет {Name(_dealSeat)}. В банке {ChipWord(_pot)}." : "Разбирают карточки. В банке " + ChipWord(_pot) + ".";
                if (_stage == Stage.Choice) return _online ? $"Нижняя строка закрыта у игрока {Name(_closer)}. В банке {ChipWord(_pot)}." : "Нижняя строка закрыта. В банке " + ChipWord(_pot) + ".";
                if (_over) return "Партия закончена — открыто окно продолжения";
                string barrel = _current < 0 ? "бочонок ещё не вынут" : $"бочонок {_current}";
                if (_online)
                    return $"{barrel}, отвечает {Name(_turn)}. Вынуто бочонков: {_pos}." + (_bank ? " В банке " + ChipWord(_pot) + "." : "");
                // Offline, the play line speaks from seat 0's point of view, naming the answering
                // side in general terms rather than by seat.
                string whose = _hotseat ? Who(_turn).ToLowerInvariant() + " отвечает" : _turn == 0 ? "отвечаете вы" : "отвечает компьютер";
                string cards = _hand[0] > 1 ? CardWord(_hand[0]) + ": " : "";
                // The totals are seat 0's. The maximum is fifteen per card, so a hand of three
                // cards reads 'из 45'.
                return $"{barrel}, {whose}. У вас {cards}закрыто {HandClosed(0)} из {15 * _hand[0]}. " +
                       $"Вынуто бочонков: {_pos}." + (_bank ? " В банке " + ChipWord(_pot) + "." : "");
            }
        }

        /// <summary>
        /// Sums Closed only over the first _hand[seat] slots, so null slots beyond the hand are
        /// never read.
        /// </summary>
        int HandClosed(int seat)
        {
            int n = 0;
            for (int i = 0; i < _hand[seat]; i++) n += _cards[seat][i].Closed;
            return n;
        }

        public string Help =>
            "Лото. Стрелка вверх и вниз переходит между рядами карточки, влево и вправо — между числами ряда. " +
            "Энтер закрывает вынутое число, клавиша Пэ отвечает «нет такого». Эф2 повторяет текущий бочонок. " +
            "Эф3 читает карточку под курсором, Эф7 — все ваши карточки подряд. Клавиша Кэ переводит курсор на следующую карточку. Эф4 — счёт и правила партии. Эф5 — подсказка. " +
            "Эф1 — эта справка. Эскейп — выход с подтверждением.";

        /// <summary>
        /// Reads the setup once and then starts either a bank deal with a fresh pot or a normal
        /// round. Nothing else in the session changes these settings afterwards.
        /// </summary>
        public void Start()
        {
            var s = _host.Setup;
            _hotseat = s.HotSeat;
            _online = s.IsOnline;
            // Online, the seat count follows the connected players, clamped to 2..4. Offline,
            // option index 0..2 is added to two, so 'трое' (index 1) gives three seats.
            _n = _online ? Math.Clamp(_host.Players.Count, 2, 4)
                 : 2 + Math.Clamp(s.Get("players", 0), 0, 2);
            _strict = s.Get("rules", 0) == 0;
            _bank = s.Get("mode", 0) == 1;
            // Any stake index other than 1 or 2 falls back to ten chips.
            _stake = s.Get("stake", 0) switch { 1 => 25, 2 => 50, _ => 10 };
            if (_bank) NewDeal(true); else NewRound();
        }

        /// <summary>Общее начало: колода бочонков, пустые карточки. Банк трогают только при переходе в новую партию.</summary>
        void Prepare(bool resetBank)
        {
            // Every normal round and every bank deal passes through here, so the round counter
            // counts both kinds.
            _round++;
            // Resetting _turn and _current here means Status and Key never see a previous round's
            // barrel.
            _over = false; _pos = 0; _current = -1; _turn = 0;
            _row = 0; _col = -1;
            _stage = Stage.Play;
            // New slot arrays drop every old card. Slots stay null until Fill runs for them, so
            // readers either check _hand first or test for null, as Render does.
            for (int s = 0; s < 4; s++) { _cards[s] = new Card[3]; _hand[s] = 0; _slot[s] = 0; _rowSeat[s] = 0; _colSeat[s] = -1; }
            _barrels.Clear();
            for (int n = 1; n <= 90; n++) _barrels.Add(n);
            // The bag is a shuffled list of 1..90. NextBarrel walks it with _pos, so each number
            // comes out at most once per round.
            Shuffle(_barrels);
            // With resetBank false, the pot and ledgers carry over. This is how bank mode keeps
            // its chips across re-deals.
            if (resetBank)
            {
                _pot = 0;
                for (int s = 0; s < 4; s++) { _paid[s] = 0; _took[s] = 0; }
            }
        }

        /// <summary>Обычная партия: каждому по одной карточке.</summary>
        void NewRound()
        {
            Prepare(true);
            // Only seats below _n get a card. Any seat beyond the table keeps a zero hand, so
            // HandClosed and the loops that use _hand skip it.
            for (int s = 0; s < _n; s++)
            {
                _cards[s][0] = new Card();
                Fill(_cards[s][0]);
                _hand[s] = 1;
            }
            // Places seat 0 on the first number of its top row before the first barrel is drawn.
            SetCursor(0, 0, FirstCol(0, 0));
            _host.Say((_online ? "Лото по сети. За столом: " + string.Join(", ", _host.Players) + ". " : $"Лото. Играют {CntWords[_n - 2]}. ") +
                      "В мешке девяносто бочонков, у каждого карточка на пятнадцать чисел. Кто первым закроет все пятнадцать — победил. " +
                      (_strict ? "Правила строгие: пропустите своё число — оно сгорит." : "Правила мягкие: ошиблись — можно искать дальше."), true);
            // Online, each seat hears its own card privately. Offline, only seat 0's card is read
            // out, even in hot seat.
            if (_online)
                for (int s = 0; s < _n; s++) _host.SayTo(s, "Ваша карточка. " + CardSpeech(_cards[s][0]), false);
            else _host.Say("Ваша карточка. " + CardSpeech(_cards[0][0]), false);
            _host.Status(Status);
            _host.Log("Новая партия в лото.");
            // Drawing the first barrel here starts the answer loop straight away.
            NextBarrel();
        }

        /// <summary>Раздача на деньги: перед объявлением бочонков каждый берёт карточки.</summary>
        void NewDeal(bool freshBank)
        {
            // freshBank is true only when called from Start. Re-deals after a bottom line or an
            // empty bag pass false, so the pot and ledgers survive.
            Prepare(freshBank);
            if (_online) _host.Say("Лото на банк по сети. За столом: " + string.Join(", ", _host.Players) + ".", false);
            if (freshBank)
                _host.Say("Лото на банк. Перед каждой раздачей берёте карточки — одну, две или три, и за каждую вносите в банк " + ChipWord(_stake) +
                          ". Закрытая верхняя строка заставит всех остальных внести в банк по ставке. Закрытая средняя строка отдаст вам половину банка. " +
                          "Закрытая нижняя строка — весь банк либо половина и игра дальше. Строка считается на любой вашей карточке.", true);
            // The stage is set to Deal after Prepare has set Play, so from now on Key sends digit
            // presses to DealKey.
            _stage = Stage.Deal;
            _dealSeat = 0;
            AskCards();
        }

        void AskCards()
        {
            // The end of the dealing chain: once every seat has taken cards, play starts.
            if (_dealSeat >= _n) { StartPlay(); return; }
            // Offline computer seats take one to three cards at random without waiting. TakeCards
            // then calls back here, so a run of computer seats is dealt in one chain of calls.
            if (!_online && _dealSeat != 0 && !_hotseat) { TakeCards(_dealSeat, 1 + Rng.Next(3)); return; }
            // The prompt interrupts speech except for hot-seat seats after the first. This keeps
            // one seat's prompt from cutting off the previous seat's purchase message.
            ToSeat(_dealSeat, $"Сколько карточек берёте? Одна, две или три — нажмите цифру. Каждая стоит {ChipWord(_stake)}, в банке {ChipWord(_pot)}.",
                   !(!_online && _hotseat) || _dealSeat == 0, true);
            _host.Status(Status);
        }

        void TakeCards(int seat, int count)
        {
            // The count is clamped to 1..3, which matches the three card slots each seat has.
            count = Math.Clamp(count, 1, 3);
            _hand[seat] = count;
            for (int i = 0; i < count; i++) { _cards[seat][i] = new Card(); Fill(_cards[seat][i]); }
            // Each card costs one stake, charged both to the pot and to the seat's paid ledger.
            // Three cards at 25 add 75 to each.
            _pot += count * _stake;
            _paid[seat] += count * _stake;
            // 'you' covers only seat 0 in offline single play. Hot seat and online use
            // third-person wording for everyone.
            bool you = seat == 0 && !_hotseat && !_online;
            string who = you ? "Вы берёте" : Who(seat) + " берёт";
            _host.Say($"{who} {CardWord(count)} и {(you ? "вносите" : "вносит")} в банк {ChipWord(count * _stake)}. В банке {ChipWord(_pot)}.", you);
            if (_online) _host.SayTo(seat, "Ваши карточки. " + HandSpeech(seat), false);
            else if (seat == 0 && !_hotseat) _host.Say("Ваши карточки. " + HandSpeech(0), false);
            // Advancing _dealSeat and re-entering AskCards is what moves dealing on to the next
            // seat.
            _dealSeat++;
            AskCards();
        }

        void StartPlay()
        {
            _stage = Stage.Play;
            _turn = 0;
            // Seat 0 is shown its first card, and its cursor goes to the first number of row 0
            // before the first barrel is drawn.
            _slot[0] = 0;
            SetCursor(0, 0, FirstCol(0, 0));
            _host.Log("Раздача в лото на банк.");
            NextBarrel();
        }

        static bool RowClosed(Card card, int row)
        {
            // A row is closed when every filled cell in it is marked. Empty cells (-1) are
            // ignored, and a burned cell stays unmarked, so it keeps its row open for good.
            for (int c = 0; c < 9; c++)
                if (card.Numbers[row, c] >= 0 && !card.Marks[row, c]) return false;
            return true;
        }
        static string OnCards(int n) => "на " + OnCardsCount(n);

        /// <summary>Продвижение по карточкам места: одна — сколько закрыто и осталось, две и три — «на первой карточке», «на второй».</summary>
        string HandProgress(int seat)
        {
            var parts = new List<string>();
            // One card gives the ClosedWords phrase. Several cards give per-card counts, for
            // example 'на второй карточке 7 из 15'.
            for (int i = 0; i < _hand[seat]; i++)
                parts.Add(_hand[seat] == 1 ? ClosedWords(_cards[seat][i].Closed) : $"на {OrdCard[i]} карточке {_cards[seat][i].Closed} из 15");
            return string.Join(", ", parts) + ".";
        }

        /// <summary>Строки, закрытые после ответа игрока: верхняя приносит взнос каждому, средняя — половину банка.
        /// Строка считается на любой из карточек игрока: закрывать карточку целиком для этого не нужно.
        /// Возвращает true, если игроку выпало решать судьбу банка.</summary>
        bool CheckLines(int seat)
        {
            // Normal mode pays nothing for rows, so the caller carries on to the next answer.
            if (!_bank) return false;
            int bottom = -1;
            for (int i = 0; i < _hand[seat]; i++)
            {
                Card card = _cards[seat][i];
                // TopPaid and MidPaid make each row pay once per card. The same row on another
                // card of the same seat pays again when it closes.
                if (RowClosed(card, 0) && !card.TopPaid) { card.TopPaid = true; TopLine(seat, i); }
                if (RowClosed(card, 1) && !card.MidPaid) { card.MidPaid = true; MidLine(seat, i); }
                // Bottom rows have no flag. Only the first card with a closed bottom row is kept,
                // because the choice that follows always ends in a new deal.
                if (RowClosed(card, 2) && bottom < 0) bottom = i;
            }
            // Returning true tells the caller to skip Answer, because the turn now belongs to the
            // Choice stage or to a new deal.
            if (bottom >= 0) { BottomLine(seat, bottom); return true; }
            return false;
        }

        void TopLine(int seat, int cardIndex)
        {
            bool you = seat == 0 && !_hotseat;
            // Every seat except the closer pays one stake. With three seats at ten chips, the pot
            // grows by twenty.
            for (int s = 0; s < _n; s++)
                if (s != seat) { _pot += _stake; _paid[s] += _stake; }
            string on = _hand[seat] > 1 ? " на " + OrdCard[cardIndex] + " карточке" : "";
            if (_online)
                _host.Say($"Верхняя строка закрыта{on} у игрока {Name(seat)}! Остальные вносят " +
                          $"в банк по {ChipWord(_stake)}. В банке {ChipWord(_pot)}.", false);
            else
                _host.Say($"Верхняя строка закрыта{on} {Whose(seat)}! Остальные вносят в банк " +
                          $"по {ChipWord(_stake)}. {(you ? "Вы не вносите." : "Вы вносите " + ChipWord(_stake) + ".")} " +
                          $"В банке {ChipWord(_pot)}.", false);
        }

        void MidLine(int seat, int cardIndex)
        {
            bool you = seat == 0 && !_hotseat;
            // Integer halving: a pot of 75 gives 37 to the seat and leaves 38. CheckLines handles
            // the top row first, so a top and a middle row closed in one answer halve a pot that
            // already includes the top-row payments.
            int take = _pot / 2;
            _pot -= take;
            _took[seat] += take;
            string on = _hand[seat] > 1 ? " на " + OrdCard[cardIndex] + " карточке" : "";
            // A pot of zero or one chip gives a take of 0, and that is announced as an empty pot.
            if (take <= 0) _host.Say($"Вторая строка закрыта{on}, но банк пуст — брать нечего.", false);
            else _host.Say($"Вторая строка закрыта{on}! {(_online ? Name(seat) : you ? "Вы" : Who(seat))} {(you ? "берёте" : "берёт")} " +
                           $"из банка половину — {ChipWord(take)}. Осталось в банке {ChipWord(_pot)}.", false);
        }

        /// <summary>Закрыта нижняя строка: бьющий выбирает — всё или половина с продолжением.
        /// Строка считается на любой из его карточек: закрывать карточку целиком для этого не нужно.</summary>
        void BottomLine(int seat, int cardIndex)
        {
            // The stage and closer are set first, so Status and Key already see the Choice stage,
            // even when the computer decides at once below.
            _stage = Stage.Choice;
            _closer = seat;
            string on = _hand[seat] > 1 ? " на " + OrdCard[cardIndex] + " карточке" : "";
            bool you = seat == 0 && !_hotseat && !_online;
            // Both amounts are quoted from the current pot. ApplyChoice recomputes the same half
            // from the unchanged pot, so the quoted and paid figures agree.
            string options = $"один — взять из банка половину, {ChipWord(_pot / 2)}, велеть всем внести ещё по {ChipWord(_stake)} и играть дальше. " +
                             $"Или два — забрать весь банк, {ChipWord(_pot)}, и начать новую партию.";
            // Only an offline single-play computer seat decides on its own. Every other closer
            // waits for ChoiceKey.
            if (!_online && !you && !_hotseat)
            {
                // Next(3) == 0 picks the half-and-continue option one time in three.
                bool halves = Rng.Next(3) == 0;   // компьютер рискует реже
                _host.Say($"{Who(seat)} закрыл нижнюю строку{on}. В банке {ChipWord(_pot)}. " + (halves ? "Берёт половину и играет дальше." : "Забирает весь банк."), false);
                ApplyChoice(halves);
                return;
            }
            _host.Cue(GameCue.ResultWin);
            if (_online)
            {
                _host.Say($"У игрока {Name(seat)} закрыта нижняя строка{on}! " +
                          $"В банке {ChipWord(_pot)} — игрок {Name(seat)} выбирает.", false);
                _host.SayTo(seat, "Выбирайте: " + options, true);
            }
            else
            {
                _host.Say($"Нижняя строка закрыта{on}! В банке {ChipWord(_pot)}. Выбирайте: " + options, false);
            }
            _host.Status(Status);
        }

        void ApplyChoice(bool continueGame)
        {
            int seat = _closer;
            bool you = seat == 0 && !_hotseat && !_online;
            string who = _online ? Name(seat) : you ? "Вы" : Who(seat);
            // Either choice counts as a win for the closer.
            _wins[seat]++;
            // The closer is cleared and the stage returns to Play before NewDeal, so TurnSeat
            // stops pointing at the old closer.
            _closer = -1;
            _stage = Stage.Play;
            if (continueGame)
            {
                // Half the pot goes to the closer, and then every seat, the closer included, pays
                // one stake. With a pot of 80, a stake of 10 and three seats, the pot drops to 40
                // and then rises to 70.
                int take = _pot / 2;
                _pot -= take;
                _took[seat] += take;
                for (int s = 0; s < _n; s++) { _pot += _stake; _paid[s] += _stake; }
                _host.Say($"{who} {(you ? "берёте" : "берёт")} из банка половину — {ChipWord(take)}. Все вносят ещё по {ChipWord(_stake)}, " +
                          $"в банке {ChipWord(_pot)}. Играем дальше.", false);
                _host.Log("Раздача: " + BankResult(seat));
                if (_online)
                    for (int s = 0; s < _n; s++)
                    {
                        bool mine = s == seat;
                        // The closer and the other seats receive different cues and award
                        // arguments. The offline branch applies the same split to seat 0 alone.
                        _host.CueTo(s, mine ? GameCue.ResultWin : GameCue.ResultLose);
                        _host.AwardTo(s, GameId, mine ? 2 : 0, mine ? 3 : 1, "раздачу в лото на банк", mine ? 1 : 0);
                    }
                else
                {
                    _host.Cue(you ? GameCue.ResultWin : GameCue.ResultLose);
                    _host.AwardPoints(GameId, you ? 2 : 0, you ? 3 : 1, "раздачу в лото на банк", you ? 1 : 0);
                }
                if (_online) for (int s = 0; s < _n; s++) _host.SayTo(s, BankResult(s), false);
                else if (you || _hotseat) _host.Say(BankResult(seat), false);
                // This branch also ends in a new deal with the pot kept: play goes on with freshly
                // bought cards.
                NewDeal(false);
                return;
            }
            // Taking everything empties the pot. The following NewDeal(false) keeps the ledgers
            // but starts the card purchases into an empty pot.
            int all = _pot;
            _pot = 0;
            _took[seat] += all;
            _host.Say($"{who} {(you ? "забираете" : "забирает")} весь банк — {ChipWord(all)}. Новая партия: карточки берут заново.", false);
            _host.Log("Раздача: " + BankResult(seat));
            if (_online)
                for (int s = 0; s < _n; s++)
                {
                    bool mine = s == seat;
                    _host.CueTo(s, mine ? GameCue.ResultWin : GameCue.ResultLose);
                    _host.AwardTo(s, GameId, mine ? 2 : 0, mine ? 3 : 1, "раздачу в лото на банк", mine ? 1 : 0);
                }
            else
            {
                _host.Cue(you ? GameCue.ResultWin : GameCue.ResultLose);
                _host.AwardPoints(GameId, you ? 2 : 0, you ? 3 : 1, "раздачу в лото на банк", you ? 1 : 0);
            }
            if (_online) for (int s = 0; s < _n; s++) _host.SayTo(s, BankResult(s), false);
            else if (you || _hotseat) _host.Say(BankResult(seat), false);
            NewDeal(false);
        }

        /// <summary>Итог на банк для одного места: сколько внёс, взял и осталось в плюсе или минусе.</summary>
        string BankResult(int seat)
        {
            bool you = seat == 0 && !_hotseat && !_online;
            // Net is chips taken minus chips paid. Paid 30 and took 45 gives 'в плюсе на
            // пятнадцать фишек'; a net of zero gives 'при своих фишках'.
            int net = _took[seat] - _paid[seat];
            string outcome = net > 0 ? "в плюсе на " + ChipWord(net) : net < 0 ? "в минусе на " + ChipWord(-net) : "при своих фишках";
            if (_online) return $"Взносы игрока {Name(seat)}: {ChipWord(_paid[seat])}, " + $"взято {ChipWord(_took[seat])} — {outcome}.";
            return you
                ? $"Вы внесли {ChipWord(_paid[seat])}, взяли {ChipWord(_took[seat])} — {outcome}."
                : $"{Who(seat)} внёс {ChipWord(_paid[seat])}, взял {ChipWord(_took[seat])} — {outcome}.";
        }

        /// <summary>Переводит курсор на следующую карточку: Кэ в окне хода.</summary>
        void NextCard()
        {
            int seat = Viewer;
            // A hand of zero means dealing has not reached this seat yet, and a hand of one leaves
            // nowhere to go.
            if (_hand[seat] <= 1)
            {
                ToAsk(_hand[seat] == 1 ? "У вас одна карточка — переходить некуда." : "Карточки ещё не разобраны.", true);
                return;
            }
            // Slots cycle modulo the hand size: with three cards, slot 2 goes back to 0.
            _slot[seat] = (_slot[seat] + 1) % _hand[seat];
            // The row is kept, and the column snaps to the nearest filled cell of that row on the
            // newly shown card.
            C = NearestCol(seat, R, C);
            if (_online) _host.CueTo(seat, GameCue.ListFocusChanged); else _host.Cue(GameCue.ListFocusChanged);
            SayCell();
        }

        /// <summary>Все свои карточки подряд — чтобы решить, какую закрывать первой.</summary>
        void SayAllCards()
        {
            int seat = Viewer;
            // Checked before speaking, so a seat that has not bought cards yet hears why instead
            // of an empty list.
            if (_hand[seat] == 0) { ToAsk("Карточки ещё не разобраны.", true); return; }
            ToAsk("Ваши карточки. " + HandSpeech(seat), true);
        }

        string HandSpeech(int seat)
        {
            var parts = new List<string>();
            // Card ordinals are prefixed only when a seat holds several cards.
            for (int i = 0; i < _hand[seat]; i++)
                parts.Add((_hand[seat] == 1 ? "" : OrdCardNom[i] + " карточка. ") + CardSpeech(_cards[seat][i]));
            return string.Join(" ", parts);
        }

        /// <summary>Диапазон чисел столбца: столбец n — десяток n, а первый с последним короче.</summary>
        static (int Min, int Max) ColumnRange(int c) => c switch
        {
            0 => (1, 9),
            8 => (80, 90),
            _ => (c * 10, c * 10 + 9)
        };

        /// <summary>Карточка: в каждом ряду пять чисел, столбец уже в своём десятке, и ни один столбец не остаётся пустым.</summary>
        void Fill(Card card)
        {
            // Layout comes first, then numbers. The loop retries until every column holds one to
            // three filled cells, because each row places its five cells in random columns.
            var layout = new bool[3, 9];
            while (true)
            {
                Array.Clear(layout);
                var colCount = new int[9];
                for (int r = 0; r < 3; r++)
                {
                    var cols = Enumerable.Range(0, 9).ToList();
                    Shuffle(cols);
                    // Taking the first five entries of a shuffled 0..8 gives each row exactly five
                    // distinct columns.
                    for (int i = 0; i < 5; i++) { layout[r, cols[i]] = true; colCount[cols[i]]++; }
                }
                bool ok = true;
                // Three rows give at most three cells per column, so in practice this test rejects
                // layouts that leave some column empty. Fifteen cells over nine columns means
                // several columns hold two or three.
                foreach (int c in colCount)
                    if (c < 1 || c > 3) ok = false;
                if (ok) break;
            }
            for (int c = 0; c < 9; c++)
            {
                (int min, int max) = ColumnRange(c);
                // The column's band is shuffled and the first 'need' values are taken, so numbers
                // never repeat within a column. Bands do not overlap, so no number appears twice
                // on one card.
                var band = Enumerable.Range(min, max - min + 1).ToList();
                Shuffle(band);
                int need = 0;
                for (int r = 0; r < 3; r++) if (layout[r, c]) need++;
                // Sorting before assignment puts smaller numbers in upper rows. Picks of 27 and 21
                // for a column filled in rows 0 and 2 become 21 on top and 27 at the bottom.
                var nums = band.Take(need).OrderBy(v => v).ToList();
                int k = 0;
                for (int r = 0; r < 3; r++) if (layout[r, c]) card.Numbers[r, c] = nums[k++];
            }
        }

        static void Shuffle<T>(IList<T> list)
        {
            // Fisher–Yates shuffle: each position, from the end down, swaps with a random index at
            // or below it, which gives a uniform permutation.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        public void Key(GameKey k)
        {
            // Online, a seat that is not on turn may still read and move with the ReadingKey keys,
            // but any other key is refused. Once the round is over, TurnSeat is -1 and this check
            // is skipped.
            if (_online && !ReadingKey(k.Code) && TurnSeat >= 0 && AskSeat != TurnSeat)
            {
                _host.SayTo(AskSeat, "Сейчас отвечает " + Name(TurnSeat) + " — дождитесь своего хода.", true);
                return;
            }
            // During dealing, only F2, F3, F4 and F7 reach the normal switch. Arrows, Enter and
            // letters all go to DealKey, which treats them as a wrong count.
            if (_stage == Stage.Deal && k.Code is not (KeyCode.F2 or KeyCode.F3 or KeyCode.F4 or KeyCode.F7)) { DealKey(k); return; }
            // In Choice, every key goes to ChoiceKey, so card reading waits until the decision is
            // made.
            if (_stage == Stage.Choice) { ChoiceKey(k); return; }
            switch (k.Code)
            {
                case KeyCode.Up: MoveRow(-1); break;
                case KeyCode.Down: MoveRow(1); break;
                case KeyCode.Right: MoveInRow(1, k.Shift); break;
                case KeyCode.Left: MoveInRow(-1, k.Shift); break;
                case KeyCode.Enter: Act(); break;                 // закрыть вынутое число
                case KeyCode.Backspace: SayCell(); break;
                case KeyCode.Char when k.Ch is 'p' or 'п': SayNo(); break;    // нет такого
                case KeyCode.Char when k.Ch is 'k' or 'л': NextCard(); break; // следующая карточка
                case KeyCode.F2: RepeatBarrel(); break;
                case KeyCode.F3: SayCard(); break;                 // карточка на курсоре
                case KeyCode.F4: SayScore(); break;
                case KeyCode.F5: Hint(); break;
                case KeyCode.F7: SayAllCards(); break;             // все карточки подряд
                case KeyCode.Help:
                case KeyCode.F1: ToAsk(Help, true); break;
            }
        }

        void DealKey(GameKey k)
        {
            if (k.Code is KeyCode.Help or KeyCode.F1) { ToAsk(Help, true); return; }
            // In offline single play, computer seats deal themselves inside AskCards. This guard
            // only answers a key that arrives while a computer seat holds the deal.
            if (!_online && !_hotseat && _dealSeat != 0) { ToAsk("Карточки берёт соперник.", true); return; }
            if (k.Code == KeyCode.Char && k.Ch is >= '1' and <= '3')
            {
                if (_online) _host.CueTo(AskSeat, GameCue.ActivateItem); else _host.Cue(GameCue.ActivateItem);
                // Subtracting '0' turns the characters '1'..'3' into the counts 1..3.
                TakeCards(_dealSeat, k.Ch - '0');
            }
            else { if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error); ToAsk("Сколько карточек берёте? Нажмите один, два или три."); }
        }

        void ChoiceKey(GameKey k)
        {
            if (k.Code is KeyCode.Help or KeyCode.F1) { ToAsk(Help, true); return; }
            if (!_online && !_hotseat && _closer != 0) { ToAsk("Выбор делает соперник.", true); return; }
            // '1' continues with half the pot and '2' takes the whole pot, so ApplyChoice receives
            // true only for '1'.
            if (k.Code == KeyCode.Char && k.Ch is '1' or '2')
            {
                if (_online) _host.CueTo(AskSeat, GameCue.ActivateItem); else _host.Cue(GameCue.ActivateItem);
                ApplyChoice(k.Ch == '1');
            }
            else { if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error); ToAsk("Нажмите один — взять половину банка, все доплачивают по ставке и играем дальше. Или два — забрать весь банк и начать новую партию."); }
        }

        int FirstCol(int seat, int row)
        {
            // Returns -1 for a row with no numbers. Fill puts five numbers in every row, so on a
            // dealt card this always finds a column.
            Card card = CardOf(seat);
            for (int c = 0; c < 9; c++) if (card.Numbers[row, c] >= 0) return c;
            return -1;
        }

        void MoveRow(int delta)
        {
            // Mine is always true online, so this refusal only applies offline while a computer is
            // answering.
            if (!Mine) { _host.Say("Сейчас отвечает другой игрок.", true); return; }
            int r = R + delta;
            // Rows do not wrap: moving above row 0 or below row 2 only plays an error cue and
            // names the edge.
            if (r < 0 || r > 2)
            {
                if (_online) _host.CueTo(Viewer, GameCue.Error); else _host.Cue(GameCue.Error);
                ToAsk(delta > 0 ? "Третий ряд — ниже карточки нет." : "Первый ряд — выше карточки нет.", true);
                return;
            }
            R = r;
            // The column snaps because each row has its own set of filled columns.
            C = NearestCol(Viewer, R, C);
            if (_online) _host.CueTo(Viewer, GameCue.ListFocusChanged); else _host.Cue(GameCue.ListFocusChanged);
            SayCell();
        }

        /// <summary>Курсор переезжает на новую строку в тот же столбец, где был заполнен; если там пусто — на ближайшее заполненное число.</summary>
        int NearestCol(int seat, int row, int c)
        {
            Card card = CardOf(seat);
            // Searches outward from c and checks the left side before the right at each distance,
            // so ties go left. If column 4 is empty and 3 and 5 hold numbers, it returns 3. For
            // c=-1 the left probes are out of range and the right probes scan from column 0.
            if (c >= 0 && card.Numbers[row, c] >= 0) return c;
            for (int d = 1; d < 9; d++)
            {
                if (c - d >= 0 && card.Numbers[row, c - d] >= 0) return c - d;
                if (c + d < 9 && card.Numbers[row, c + d] >= 0) return c + d;
            }
            return FirstCol(seat, row);
        }

        void MoveInRow(int delta, bool throughEdge)
        {
            // Online, movement is allowed for any seat, since each seat has its own cursor.
            if (!Mine && !_online) { _host.Say("Сейчас отвечает другой игрок.", true); return; }
            if (C < 0) C = FirstCol(Viewer, R);
            Card card = CardOf(Viewer);
            var filled = new List<int>();
            // Movement steps through filled columns only, so empty cells are skipped.
            for (int c = 0; c < 9; c++) if (card.Numbers[R, c] >= 0) filled.Add(c);
            // If the cursor is not on a filled column, IndexOf gives -1, and one step right lands
            // on the row's first number.
            int i = filled.IndexOf(C);
            int n = i + delta;
            if (n < 0 || n >= filled.Count)
            {
                if (!throughEdge)
                {
                    if (_online) _host.CueTo(Viewer, GameCue.Error); else _host.Cue(GameCue.Error);
                    ToAsk((delta > 0 ? "Конец ряда. " : "Начало ряда. ") + CellSpeech(card, R, C), true);
                    return;
                }
                // Modulo wrap: with five numbers, index 4 plus one becomes 0, and index 0 minus
                // one gives -1, then ((-1 % 5) + 5) % 5 = 4.
                n = ((n % filled.Count) + filled.Count) % filled.Count;   // с шифтом курсор обходит край ряда
            }
            C = filled[n];
            if (_online) _host.CueTo(Viewer, GameCue.ListFocusChanged); else _host.Cue(GameCue.ListFocusChanged);
            SayCell();
        }

        /// <summary>«Второй ряд, четвёртый столбец — двадцать три, открыто.»</summary>
        static string CellSpeech(Card card, int row, int col)
        {
            int n = card.Numbers[row, col];
            if (n < 0) return "Пустая клетка.";
            // Burned takes precedence over marked when the state word is chosen.
            string state = card.Burned[row, col] ? "сгорело" : card.Marks[row, col] ? "закрыто" : "открыто";
            return $"{OrdRow[row]} ряд, {OrdCol[col]} столбец — {Num(n)}, {state}.";
        }

        void SayCell()
        {
            // Fills in the column lazily, so the first read after a reset lands on a real number.
            if (C < 0) C = FirstCol(Viewer, R);
            ToAsk(CellSpeech(CardOf(Viewer), R, C), true);
            _host.Status(Status);
        }

        /// <summary>Энтер: закрыть вынутое число там, где курсор.</summary>
        void Act()
        {
            if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", true); return; }
            if (!Mine) { _host.Say(_hotseat ? "Сейчас отвечает другой игрок." : "Сейчас отвечает компьютер.", true); return; }
            if (_current < 0) { ToAsk("Бочонок ещё не вынут.", true); return; }
            // In bank mode the cursor position does not matter: ActHand closes the barrel on every
            // card of the seat.
            if (_bank) { ActHand(); return; }
            // The cursor belongs to the viewer, but the card checked is the answering seat's.
            // Offline both share one cursor, and online only the answering seat gets past the turn
            // check in Key.
            if (C < 0) C = FirstCol(_turn, R);
            Card card = CardOf(_turn);
            int n = card.Numbers[R, C];
            // The checks run in order: empty cell, burned cell, already closed, wrong number. Each
            // one keeps the turn with the seat.
            if (n < 0) { if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error); ToAsk("Клетка пустая — числа в ней нет. " + CellSpeech(card, R, C), true); return; }
            if (card.Burned[R, C]) { if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error); ToAsk("Это число сгорело — его уже не закрыть. Бочонок " + Num(_current) + ".", true); return; }
            if (card.Marks[R, C]) { ToAsk(Num(n) + " уже закрыто. Бочонок " + Num(_current) + ".", true); return; }
            // A wrong number does not end the turn under either rule set. The player keeps
            // searching and can still answer P.
            if (n != _current)
            {
                if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error);
                ToAsk($"Тут {Num(n)}, а бочонок {Num(_current)}. Ищите дальше.", true);
                return;
            }
            // The mark and the Closed counter are updated together; RowClosed, ClosedWords and the
            // win test each depend on one of them.
            card.Marks[R, C] = true;
            card.Closed++;
            if (_online) _host.CueTo(AskSeat, GameCue.Mark); else _host.Cue(GameCue.Mark);
            string speech = _online ? $"{Name(_turn)} закрывает {Num(n)}. У игрока {Name(_turn)} " + ClosedWords(card.Closed) + "."
                                    : Num(n) + " — закрыто. " + ClosedWords(card.Closed) + ".";
            // Fifteen closed cells win at once. Otherwise the result is announced and the turn
            // passes.
            if (card.Closed == 15) Win(_turn);
            else { _host.Say(speech, true); Answer(""); }
        }

        /// <summary>Энтер с несколькими карточками на банк: число ищут на всех карточках места, закрывается там, где найдено;
        /// строки считают после ответа — на любой из карточек, закрывать карточку целиком не нужно.</summary>
        void ActHand()
        {
            int n = _current;
            int closed = 0, burned = 0, was = 0;
            // Each card holds a given number at most once, so 'closed' counts cards. With three
            // cards, one barrel can close up to three cells.
            for (int i = 0; i < _hand[_turn]; i++)
            {
                Card card = _cards[_turn][i];
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 9; c++)
                        if (card.Numbers[r, c] == n)
                        {
                            if (card.Burned[r, c]) burned++;
                            else if (card.Marks[r, c]) was++;
                            else { card.Marks[r, c] = true; card.Closed++; closed++; }
                        }
            }
            // If nothing was closed, the turn stays. The seat hears why (burned, already closed,
            // or absent) and must answer again, for example with P.
            if (closed == 0)
            {
                if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error);
                ToAsk(burned > 0 ? "Число " + Num(n) + " на вашей карточке сгорело — его уже не закрыть."
                      : was > 0 ? Num(n) + " у вас уже закрыто."
                      : "Нет такого числа на ваших карточках. " + Num(n) + " у вас нет — смело отвечайте Пэ.", true);
                return;
            }
            if (_online) _host.CueTo(AskSeat, GameCue.Mark); else _host.Cue(GameCue.Mark);
            // Closing does not move the cursor, so the column is snapped to keep it on a filled
            // cell of the current row on the shown card.
            C = NearestCol(_turn, R, C);
            // The card count is only added for several cards, for example 'на двух карточках'.
            string on = _hand[_turn] > 1 && closed > 0 ? " " + OnCards(closed) : "";
            _host.Say(_online ? $"{Name(_turn)} закрывает {Num(n)}{on}. У игрока {Name(_turn)} {HandProgress(_turn)}"
                              : $"{Num(n)} — закрыто{on}. {HandProgress(_turn)}", true);
            if (CheckLines(_turn)) return;   // партия пошла на банк
            Answer("");
        }

        /// <summary>Пэ: сказать, что там этого числа нет.</summary>
        void SayNo()
        {
            if (_over) { ToAsk("Партия закончена. Сыграть ещё — в окне продолжения: Энтер, отказ — Эскейп.", true); return; }
            if (!Mine) { _host.Say(_hotseat ? "Сейчас отвечает другой игрок." : "Сейчас отвечает компьютер.", true); return; }
            if (_current < 0) { ToAsk("Бочонок ещё не вынут.", true); return; }
            if (_bank) { SayNoHand(); return; }
            Card card = CardOf(_turn);
            string your = _online ? "У игрока " + Name(_turn) + " " : "";
            // Has also matches a cell that is already closed. In strict mode the search below may
            // then find nothing to burn, and the second message is used instead.
            if (Has(card, _current))
            {
                // Under soft rules the mistake costs nothing and the turn stays with the seat.
                if (!_strict)
                {
                    if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error);
                    ToAsk("Есть такое число! " + Num(_current) + " у вас на карточке — ищите. Мягкие правила: ошибочный ответ ничего не портит.", true);
                    return;
                }
                // Looks for the first matching open cell in row-major order; a card holds at most
                // one.
                int br = -1, bc = -1;
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 9; c++)
                        if (card.Numbers[r, c] == _current && !card.Marks[r, c] && !card.Burned[r, c] && br < 0) { br = r; bc = c; }
                if (_online) _host.CueTo(AskSeat, GameCue.ResultLose); else _host.Cue(GameCue.ResultLose);
                if (br >= 0)
                {
                    // A burned cell stays unmarked for good. Act refuses it and RowClosed treats
                    // it as open, so its row and the whole card can no longer close.
                    card.Burned[br, bc] = true;
                    _host.Say(_online
                        ? $"Ошибка: {Num(_current)} у игрока {Name(_turn)} есть, и теперь оно " +
                          $"сгорело — эту клетку уже не закрыть. {your}{ClosedWords(card.Closed)}."
                        : "Ошибка: " + Num(_current) + " у вас есть, и теперь оно сгорело — эту клетку уже не закрыть. " + ClosedWords(card.Closed) + ".", true);
                }
                else
                    _host.Say(_online
                        ? $"Ошибка: {Num(_current)} у игрока {Name(_turn)} есть, и оно уже закрыто. " + your + ClosedWords(card.Closed) + "."
                        : "Ошибка: " + Num(_current) + " у вас есть, и оно уже закрыто. " + ClosedWords(card.Closed) + ".", true);
                Answer("");
                return;
            }
            // A correct 'no' passes the turn, with the transfer cue.
            if (_online) _host.CueTo(AskSeat, GameCue.Transfer); else _host.Cue(GameCue.Transfer);
            _host.Say(_online ? $"Нет такого — {Num(_current)} у игрока {Name(_turn)} нет. " + your + ClosedWords(card.Closed) + "."
                              : "Нет такого — " + Num(_current) + " у вас нет. " + ClosedWords(card.Closed) + ".", true);
            Answer("");
        }

        /// <summary>Пэ с несколькими карточками на банк считается ошибкой, если число есть хоть на одной карточке места.</summary>
        void SayNoHand()
        {
            int n = _current;
            bool found = false;
            // Any card holding the number, even where it is closed or burned, makes the answer a
            // mistake.
            for (int i = 0; i < _hand[_turn]; i++) if (Has(_cards[_turn][i], n)) found = true;
            if (!found)
            {
                if (_online) _host.CueTo(AskSeat, GameCue.Transfer); else _host.Cue(GameCue.Transfer);
                _host.Say(_online ? $"Нет такого — {Num(n)} у игрока {Name(_turn)} нет. У игрока {Name(_turn)} " + HandProgress(_turn)
                                  : "Нет такого — " + Num(n) + " у вас нет. " + HandProgress(_turn), true);
                Answer("");
                return;
            }
            if (!_strict)
            {
                if (_online) _host.CueTo(AskSeat, GameCue.Error); else _host.Cue(GameCue.Error);
                ToAsk("Есть такое число! " + Num(n) + " у вас на карточке — ищите. Мягкие правила: ошибочный ответ ничего не портит.", true);
                return;
            }
            // Only the first open cell found, scanning cards in slot order, is burned. Other cards
            // with the same number keep theirs.
            int burned = -1;
            for (int i = 0; i < _hand[_turn] && burned < 0; i++)
            {
                Card card = _cards[_turn][i];
                for (int r = 0; r < 3 && burned < 0; r++)
                    for (int c = 0; c < 9 && burned < 0; c++)
                        if (card.Numbers[r, c] == n && !card.Marks[r, c] && !card.Burned[r, c]) { card.Burned[r, c] = true; burned = i; }
            }
            if (_online) _host.CueTo(AskSeat, GameCue.ResultLose); else _host.Cue(GameCue.ResultLose);
            string your = _online ? "У игрока " + Name(_turn) + " " + HandProgress(_turn) : HandProgress(_turn);
            _host.Say(_online
                ? (burned >= 0 ? $"Ошибка: {Num(n)} у игрока {Name(_turn)} есть, и теперь оно сгорело — " + "эту клетку уже не закрыть. " + your
                               : $"Ошибка: {Num(n)} у игрока {Name(_turn)} есть, и оно уже закрыто. " + your)
                : (burned >= 0 ? "Ошибка: " + Num(n) + " у вас есть, и теперь оно сгорело — эту клетку уже не закрыть. " + your
                               : "Ошибка: " + Num(n) + " у вас есть, и оно уже закрыто. " + your), true);
            Answer("");
        }

        static bool Has(Card card, int n)
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 9; c++)
                    if (card.Numbers[r, c] == n) return true;
            return false;
        }
        /// <summary>
        /// True only when the number sits in a marked cell. Advance combines it with Has to skip
        /// cards where the barrel is already closed.
        /// </summary>
        static bool Marked(Card card, int n)
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 9; c++)
                    if (card.Numbers[r, c] == n && card.Marks[r, c]) return true;
            return false;
        }

        /// <summary>Ответ засчитан — ход следующему; в конце круга — новый бочонок.</summary>
        void Answer(string speech)
        {
            // Passes the turn. After the last seat answers, NextBarrel draws a new barrel and sets
            // _turn back to 0.
            _turn++;
            if (_turn >= _n) { NextBarrel(); return; }
            Advance(speech);
        }

        /// <summary>Ход перешёл к следующему: человека просят ответить, компьютер отвечает сам.</summary>
        void Advance(string speech)
        {
            // A finished round stops the chain here, so no further prompts or computer moves
            // follow Win.
            if (_over) return;
            if (Mine)
            {
                // курсор каждого игрока — на числе, где он остановился в прошлый раз; по сети на своём экране
                int row = _online ? _rowSeat[_turn] : _row;
                // The seat's stored cursor is restored and snapped to a filled cell of its row, so
                // the prompt can read that cell.
                int c = NearestCol(_turn, row, _online ? _colSeat[_turn] : _col);
                SetCursor(_turn, row, c);
                if (_online) _host.CueTo(_turn, GameCue.MenuOpen); else _host.Cue(GameCue.MenuOpen);
                string prompt = (speech.Length > 0 ? speech + " " : "") +
                                (_online ? Name(_turn) + ", ваш ответ. " : _hotseat ? Who(_turn) + ", ваш ответ. " : "Ваш ответ. ") +
                                "Бочонок " + Num(_current) + ". Энтер — закрыть выбранное число, Пэ — нет такого. " + CellSpeech(CardOf(_turn), row, c);
                if (_online) _host.SayTo(_turn, prompt, false); else _host.Say(prompt, false);
                _host.Status(Status);
                return;
            }
            // компьютер: закрывает, если число есть на его карточке, иначе говорит «нет такого». В лото на банк — по всем карточкам места.
            int closed = 0;
            bool filled = false;
            // Computer seats never make mistakes: each of their cards holding the barrel closes
            // it, and nothing ever burns for them.
            for (int i = 0; i < _hand[_turn]; i++)
            {
                Card card = _cards[_turn][i];
                if (Has(card, _current) && !Marked(card, _current)) { Mark(card, _current); closed++; }
                if (card.Closed == 15) filled = true;
            }
            if (closed > 0)
            {
                // In normal mode a full card wins at once. In bank mode the computer only collects
                // row payouts through CheckLines.
                if (filled && !_bank) { Win(_turn); return; }
                _host.Say(Who(_turn) + ": " + Num(_current) + " есть, закрывает" + (_hand[_turn] > 1 ? " " + OnCards(closed) : "") + ". У него " + HandProgress(_turn), false);
                if (CheckLines(_turn)) return;   // партия пошла на банк
            }
            else _host.Say(Who(_turn) + ": " + Num(_current) + " — нет такого.", false);
            // Reached after a 'no', or after a close that brought no bottom line; a bottom line
            // has already returned above.
            Answer("");
        }

        static void Mark(Card card, int n)
        {
            // Closes the first unmarked cell holding the number. Computer seats, its only callers,
            // never burn, so for them that is the only matching cell.
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 9; c++)
                    if (card.Numbers[r, c] == n && !card.Marks[r, c]) { card.Marks[r, c] = true; card.Closed++; return; }
        }

        void NextBarrel()
        {
            if (_over) return;
            // An empty bag ends a normal round as a draw. In bank mode, every seat pays one more
            // stake and cards are dealt again with the pot kept.
            if (_pos >= _barrels.Count)
            {
                if (!_bank) { Finish(-1, "Бочонки в мешке кончились"); return; }
                for (int s = 0; s < _n; s++) { _pot += _stake; _paid[s] += _stake; }
                _host.Cue(GameCue.ResultDraw);
                _host.Say($"Бочонки в мешке кончились, а карточку никто не закрыл. Банк остаётся, " +
                          $"все вносят ещё по {ChipWord(_stake)} — в банке {ChipWord(_pot)}. " +
                          "Раздаём заново.", true);
                NewDeal(false);
                return;
            }
            // Post-increment reads the barrel at _pos and then moves on, so _pos also counts the
            // barrels drawn for Status.
            _current = _barrels[_pos++];
            _turn = 0;
            // Only seat 0's cursor is placed here. Other seats get theirs restored in Advance when
            // their turn comes.
            SetCursor(0, 0, FirstCol(0, 0));   // курсор на начало карточки: новым бочонком каждый обводит её глазами заново
            _host.Say($"Бочонок {Num(_current)}. {Num(_current)}.", false);   // дикторская манера — с повтором
            Advance("");
        }

        void RepeatBarrel()
        {
            if (_current < 0) { ToAsk("Бочонок ещё не вынут.", true); return; }
            // Repeats the number twice, in the same way as the draw announcement.
            ToAsk("Текущий бочонок: " + Num(_current) + ". " + Num(_current) + ".", true);
        }

        /// <summary>Читает карточку, на которой сейчас стоит курсор, и сколько на ней сгорело.</summary>
        void SayCard()
        {
            int seat = Viewer;
            if (_hand[seat] == 0) { ToAsk("Карточки ещё не разобраны.", true); return; }
            // Reads the slot shown to the viewer, not necessarily to the answering seat. Offline
            // in hot seat, the viewer follows _turn.
            Card card = _cards[seat][_slot[seat]];
            string head = _hand[seat] > 1 ? OrdCardNom[_slot[seat]] + " карточка. " : "Ваша карточка. ";
            ToAsk(head + CardSpeech(card) + " " + ClosedWords(card.Closed) + (Reasons(card) is { Length: > 0 } r ? ". " + r : "") + ".", true);
        }

        /// <summary>Строки карточки: «первый ряд: четыре, семнадцать закрыто, сорок девять…».</summary>
        static string CardSpeech(Card card)
        {
            var parts = new List<string>();
            for (int r = 0; r < 3; r++)
            {
                var nums = new List<string>();
                for (int c = 0; c < 9; c++)
                {
                    int n = card.Numbers[r, c];
                    // Empty cells are skipped entirely, so each row lists its five numbers, and
                    // open numbers carry no state word.
                    if (n < 0) continue;
                    string state = card.Burned[r, c] ? " сгорело" : card.Marks[r, c] ? " закрыто" : "";
                    nums.Add(Num(n) + state);
                }
                parts.Add(OrdRow[r] + " ряд: " + string.Join(", ", nums));
            }
            return string.Join(". ", parts) + ".";
        }

        /// <summary>Сколько чисел на карточке сгорело.</summary>
        static string Reasons(Card card)
        {
            // Counts every burned cell on the card; an empty string is returned when there are
            // none, so callers can test its length.
            int burned = 0;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 9; c++) if (card.Burned[r, c]) burned++;
            return burned > 0 ? $"Сгорело чисел: {burned}" : "";
        }

        void SayScore()
        {
            int seat = Viewer;
            var wins = new List<string>();
            for (int s = 0; s < _n; s++) wins.Add($"{Who(s)} — {_wins[s]}");
            // The round count comes from _round. Math.Max(1, hand) keeps the maximum at fifteen
            // before any cards are taken.
            ToAsk($"{(_bank ? "Раздач" : "Партий")} сыграно: {_round}. Побед: {string.Join(", ", wins)}. " +
                  $"У вас закрыто {HandClosed(seat)} из {15 * Math.Max(1, _hand[seat])}. " +
                  $"Вынуто бочонков: {_pos}. " + (_strict ? "Правила строгие. " : "Правила мягкие. ") +
                  (_bank ? $"Игра на банк, ставка {ChipWord(_stake)}. В банке {ChipWord(_pot)}. {BankResult(seat)} " : ""), true);
            // The full rules follow without interrupting the score.
            ToAsk(InfoCard.Rules, false);
        }

        void Hint()
        {
            if (_over) { ToAsk("Партия закончена.", true); return; }
            if (!Mine) { ToAsk("Сейчас отвечает соперник — подсказывать нечего.", true); return; }
            if (_current < 0) { ToAsk("Бочонок ещё не вынут.", true); return; }
            int seat = Viewer;
            int has = 0, was = 0;
            for (int i = 0; i < _hand[seat]; i++)
            {
                // Per card, an already closed number counts as 'was' and is not counted again as
                // 'has'.
                if (Marked(_cards[seat][i], _current)) was++;
                else if (Has(_cards[seat][i], _current)) has++;
            }
            // An unclosed match on any card takes priority over the 'already closed' message.
            if (has > 0)
                ToAsk("Подсказка: " + Num(_current) + " у вас есть — " + (_hand[seat] > 1 ? "на " + OnCardsCount(has) + ". Ищите по рядам. " : "ищите по рядам. ") +
                      "Энтер закрывает вынутое число сразу на всех ваших карточках, где оно есть. Эф3 читает карточку под курсором, Эф7 — все подряд.", true);
            else if (was > 0)
                ToAsk(Num(_current) + " у вас уже закрыто. " + HandProgress(seat), true);
            else ToAsk("Подсказка: " + Num(_current) + " у вас нет — смело отвечайте Пэ. Эф2 повторит бочонок.", true);
        }

        static string OnCardsCount(int n) => n switch { 1 => "одной карточке", 2 => "двух карточках", _ => "трёх карточках" };

        void Win(int winner)
        {
            bool you = winner == 0 && !_hotseat && !_online;
            string win = _online ? "Игрок " + Name(winner) + " закрывает все пятнадцать — партия выиграна!"
                                 : $"{Who(winner)} {(you ? "закрыли" : "закрыл")} все пятнадцать — " +
                                   $"партия за {(you ? "вами" : "ним")}!";
            // The win is counted before Finish, so the score line that Finish speaks already
            // includes it.
            _wins[winner]++;
            Finish(winner, win);
        }

        void Finish(int winner, string text)
        {
            // Finish is reached only in normal mode. Win is called from Act's non-bank branch and
            // from Advance under !_bank, and NextBarrel calls Finish only when !_bank. That is why
            // only slot 0 of each other seat is summarized.
            _over = true;
            // A winner of -1 is a draw. Offline, 'win' means seat 0 won, even in hot seat.
            bool win = winner == 0;
            var others = new List<string>();
            for (int s = 0; s < _n; s++)
            {
                if (s == winner) continue;
                var state = new List<string> { ClosedWords(_cards[s][0].Closed) };
                if (Reasons(_cards[s][0]) is { Length: > 0 } burned) state.Add(burned.ToLowerInvariant());
                others.Add(Whose(s) + " " + string.Join(", ", state));
            }
            string where = text + (others.Count > 0 ? " " + string.Join("; ", others) + "." : "");
            _host.Status(Status);
            _host.Log(where);
            var scores = new List<string>(_n);
            for (int s = 0; s < _n; s++)
                scores.Add(_online ? $"{Name(s)} — {_wins[s]}"
                           : s == 0 ? $"у вас {_wins[0]}" : $"{Whose(s)} {_wins[s]}");
            if (_online)
                for (int s = 0; s < _n; s++)
                {
                    bool mine = s == winner;
                    _host.CueTo(s, mine ? GameCue.ResultWin : GameCue.ResultLose);
                    // The winner, the losers and a draw each get their own award arguments; a draw
                    // gives no seat the winner's values.
                    _host.AwardTo(s, GameId, mine ? 3 : 0, mine ? 5 : winner < 0 ? 0 : 1,
                                  winner < 0 ? "ничью" : mine ? "победу" : "поражение", mine ? 1 : 0, winner < 0 ? 1 : 0, mine || winner < 0 ? 0 : 1);
                }
            else
            {
                _host.Cue(win ? GameCue.ResultWin : GameCue.ResultLose);
                _host.AwardPoints(GameId, win ? 3 : 0, win ? 5 : winner < 0 ? 0 : 1, winner < 0 ? "ничью" : win ? "победу" : "поражение", win ? 1 : 0, winner < 0 ? 1 : 0, win || winner < 0 ? 0 : 1);
            }
            _host.Say($"{where} Партий сыграно: {_round}. Побед: {string.Join(", ", scores)}. " +
                      "Открылось окно продолжения: Энтер — ещё партия, Эскейп — выйти в список игр.", true);
            // The continuation callback is the only way out of the finished state: 'yes' runs
            // NewRound, which clears _over through Prepare, and 'no' exits.
            _host.AskContinue("Сыграть ещё партию?", again =>
            {
                if (again) NewRound();
                else { _host.Say("Выходим из лото.", true); _host.Exit(); }
            });
        }

        /// <summary>
        /// Adds each frame's delta to _t.
        /// </summary>
        public void Tick(double dt) => _t += dt;

        public void Render(IVisualSurface s, double time)
        {
            // The whole surface is redrawn each call from current state; nothing is cached between
            // frames.
            s.Clear(0xFF161A22);
            double w = s.Width, h = s.Height;
            s.Text(w / 2, 14, "Лото", 0xFFE9EEF6, 20, true, true);
            s.Text(w / 2, 40, Status, 0xFFB6C2D2, 14, true, false);
            // Вынутый бочонок — большим кругом под заголовком: зрячий видит, какое число разбирают.
            if (_current > 0)
            {
                // The barrel circle appears only once a barrel has been drawn. Before that, a text
                // line stands in its place.
                s.Circle(w / 2, 100, 34, 0xFFE8B33A, 0xFFE9EEF6, 2);
                s.Text(w / 2, 88, _current.ToString(), 0xFF20242C, 24, center: true, bold: true);
            }
            else
            {
                s.Text(w / 2, 92, "Мешок ещё не развязан", 0xFF8C98AC, 15, true, false);
            }
            // Карточка игрока; по сети — карточка первого места.
            int seat = _online ? 0 : Viewer;
            // Online, the drawing always shows seat 0's card and cursor; offline it follows
            // Viewer.
            int vr = _online ? _rowSeat[seat] : _row, vc = _online ? _colSeat[seat] : _col;
            Card card = _cards[seat][_slot[seat]];
            // Cell width is capped at 64 and otherwise fits nine cells into the width minus 60. At
            // width 800, (800 − 60)/9 ≈ 82, so 64 is used, the row height is 46.08 and the grid
            // starts at x = (800 − 576)/2 = 112.
            double cell = Math.Min(64, (w - 60) / 9), ch = cell * 0.72, x0 = (w - cell * 9) / 2, y0 = 160;
            // The card position is shown only when the seat holds several cards, counting from
            // one.
            if (_hand[seat] > 1) s.Text(x0, y0 - 16, $"карточка {_slot[seat] + 1} из {_hand[seat]}", 0xFF9BA8BC, 12, false, false);
            // Slots stay null until cards are taken, so during dealing the grid is skipped.
            if (card != null)
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 9; c++)
                    {
                        int n = card.Numbers[r, c];
                        double x = x0 + c * cell, y = y0 + r * (ch + 6);
                        // The highlight uses the same row and column values that speech reads, and
                        // offline it is drawn only while a human is answering.
                        bool binding = (_online || Mine) && r == vr && c == vc;
                        uint border = binding ? 0xFFFFE082 : 0xFF7E8AA0;
                        // The background uses the same order of precedence as CellSpeech: empty,
                        // then burned, then marked, then open.
                        uint bg = n < 0 ? 0xFF20242C : card.Burned[r, c] ? 0xFF5A2A2A : card.Marks[r, c] ? 0xFF2F5A3A : 0xFF2A2F3A;
                        s.Rect(x, y, cell - 4, ch, bg, border, binding ? 3 : 1);
                        if (n >= 0) s.Text(x + (cell - 4) / 2, y + ch / 2 - 8, n.ToString(), card.Marks[r, c] ? 0xFF9BE3B0 : 0xFFE9EEF6, Math.Min(18, ch * 0.42), true, false);
                    }
            // Player totals start twenty units below the third row, one line every 22 units.
            double yi = y0 + 3 * (ch + 6) + 20;
            for (int p = 0; p < _n; p++)
            {
                s.Text(20, yi, $"{Who(p)}: закрыто {HandClosed(p)} из {15 * Math.Max(1, _hand[p])}", 0xFF9BA8BC, 13, false, false);
                yi += 22;
            }
            if (_bank)
            {
                s.Text(w / 2, h - 46, $"Банк: {_pot} фишек, ставка {_stake}", 0xFFE8B33A, 14, true, false);
                // Shows the ledger of the same seat whose card is drawn.
                s.Text(w / 2, h - 62, BankResult(seat), 0xFF9BA8BC, 12, true, false);
            }
            s.Text(w / 2, h - 24, "Стрелки — по карточке, Энтер — закрыть число, Пэ — нет такого, Эф2 — повторить бочонок",
                0xFFD8E2F0, 14, true, false);
        }

        public void Dispose() { }

        /// <summary>
        /// Per-card state owned by the session. Fill writes Numbers, answers write Marks and
        /// Burned, and every code path that sets a mark also increments Closed so the two stay in
        /// step.
        /// </summary>
        sealed class Card
        {
            public int[,] Numbers { get; } = new int[3, 9];   // -1 — пустая клетка
            public bool[,] Marks { get; } = new bool[3, 9];
            public bool[,] Burned { get; } = new bool[3, 9];
            /// <summary>
            /// Compared against 15 for a full card and read by HandClosed and ClosedWords for the
            /// spoken progress.
            /// </summary>
            public int Closed;   // закрытых чисел
            public bool TopPaid;    // верхняя строка уже принесла взнос
            public bool MidPaid;    // средняя строка уже принесла выплату
            /// <summary>
            /// Every cell starts empty (-1), and Fill writes only the fifteen chosen cells.
            /// </summary>
            public Card()
            {
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 9; c++)
                        Numbers[r, c] = -1;
            }
            /// <summary>Закрыть карточку целиком ещё можно только если ни одного сгоревшего числа нет.</summary>
            public bool CanFinish
            {
                get
                {
                    // Any burned cell makes this false, since that cell can never be marked again.
                    for (int r = 0; r < 3; r++)
                        for (int c = 0; c < 9; c++)
                            if (Burned[r, c]) return false;
                    return true;
                }
            }
        }
    }
}
