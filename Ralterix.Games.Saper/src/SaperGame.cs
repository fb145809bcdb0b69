/*
 * Describes the minesweeper module to the host: fixed metadata and rules text, two setup options,
 * the key actions offered to the player, and a factory that makes a new Session for each game. The
 * option keys "size" and "mines", with their default indices, are the ones Session.Start reads.
 * The static helpers turn numbers into Russian words, ordinals and the inflected word "мина", so
 * Session's spoken phrases carry words instead of digits within the helpers' ranges.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Saper;

/// <summary>
/// Сапёр. Поле: часть клеток заминирована, остальные пустые. Открытая пустая
/// клетка показывает числом, сколько мин стоит в восьми соседних клетках.
/// Мины открывать нельзя — открыли мину, игрок проиграл. Победа — когда открыты
/// все безопасные клетки. Это головоломка на разминирование поля.
/// </summary>
public sealed partial class SaperGame : IGameModule
{
    /// <summary>
    /// Used as Id, as Info.Id and as the game key in every AwardPoints call Session makes.
    /// </summary>
    public const string GameId = "saper";
    public string Id => GameId;

    public GameInfo Info { get; } = new()
    {
        Id = GameId,
        Title = "Сапёр",
        Author = "Игротека",
        Summary = "Разминировать поле: открывать клетки и по числам вычислять, где стоят мины. В одиночку или вдвоём за одним компьютером.",
        MinPlayers = 1,
        MaxPlayers = 2,
        Genres = ["логика", "головоломка"],
        MinLevel = 1,
        HasBot = false,
        HotSeatAllowed = true,
        Online = false,
        Rules = "Сапёр — игра на разминирование поля. Часть клеток заминирована, остальные пусты. "
              + "Открытая пустая клетка показывает числом, сколько мин стоит вокруг неё — в восьми "
              + "соседних клетках, считая по диагонали. Если мин рядом нет, клетка открывается молча и "
              + "за ней открываются соседние пустые клетки — сразу целой областью. Мины открывать нельзя: "
              + "открыли мину — партия проиграна. На мину можно поставить флажок, это пометка для себя. "
              + "Победа — когда открыты все клетки, кроме заминированных. Из чисел на открытых клетках "
              + "мины вычисляются без гадания: например, если у клетки с единицей соседняя мина уже "
              + "помечена флажком, то все остальные её соседи свободны. Игра читает поле по клеткам, а "
              + "Эф3 собирает в кучу всё, что уже известно, и Эф5 подсказывает ход, который следует из "
              + "чисел, — не угадывая. Можно играть вдвоём за одним компьютером: тогда игроки открывают "
              + "по одной клетке по очереди, подорвавшийся проигрывает, а разминированное поле — ничья.",
        RulesForSighted = "САПЁР\n\nЧто это\nИгра на разминирование поля. Играет один человек, соперника нет. Поле шесть на шесть, восемь на восемь или десять на десять, число мин — в настройках партии.\n\nПравила\nЧасть клеток заминирована. Открытая пустая клетка показывает числом, сколько мин стоит вокруг неё — в восьми соседних клетках, по диагонали тоже. Клетка без мин рядом открывается вместе со всей областью пустых клеток вокруг.\n\nПроигрыш и победа\nОткрыли мину — партия проиграна. Победа — когда открыты все клетки, кроме заминированных. Время идёт на очки: чем быстрее и чем меньше подсказок, тем больше.\n\nЧестность\nМины ставятся на первом ходу и никогда не попадают ни в первую открытую клетку, ни в её соседей — на первом нажатии партия кончиться не может.\n\nИгра вдвоём\nВ режиме «вдвоём за одним компьютером» игроки ходят по очереди: каждый открывает по одной клетке, и после удачного открытия ход переходит другому. Флажки общие, поле тоже — прятать нечего. Кто откроет мину, тот и проиграл; если поле разминировано и никто не подорвался, партия считается ничьей. Первым ходит тот, чьё имя стоит в профиле.\n\nУправление\nСтрелки водят курсор по клеткам, Энтер открывает клетку, Ф ставит или снимает флажок. Эф2 читает ряд, в котором стоит курсор, Эф3 — что уже известно, Эф4 — счёт, Эф5 — подсказка (уменьшает очки), Эф1 — справка.",
        Version = "0.1",
    };

    public IReadOnlyList<GameOption> Options { get; } =
    [
        new()
        {
            // Session.Start turns index 0, 1 or 2 into a side of 6, 8 or 10, and turns the "mines"
            // index into a density there.
            Key = "size",
            Title = "Размер поля",
            Values = ["шесть на шесть", "восемь на восемь", "десять на десять"],
            Default = 0,
            Note = "Чем больше поле, тем больше и мин, и простора для вывода. На десяти на десять партия заметно длиннее.",
        },
        new()
        {
            Key = "mines",
            Title = "Сколько мин",
            Values = ["мало", "средне", "много"],
            Default = 1,
            Note = "Плотность мин. На «много» чисел вокруг клеток больше, и выводы делать легче, но и ошибка случается быстрее.",
        },
    ];

    /// <summary>
    /// The flag action is bound to the Latin 'f'; Session.Key also accepts the Cyrillic 'ф' in
    /// either case.
    /// </summary>
    public IReadOnlyList<GameAction> Actions { get; } =
    [
        GameAction.Special("open", "Открыть клетку", KeyCode.Enter),
        GameAction.Letter("flag", "Поставить флажок", 'f'),
        GameAction.Special("row", "Прочитать ряд", KeyCode.F2),
        GameAction.Special("known", "Что известно", KeyCode.F3),
        GameAction.Special("score", "Счёт", KeyCode.F4),
        GameAction.Special("hint", "Подсказка", KeyCode.F5),
    ];

    /// <summary>
    /// Each call builds an independent session with its own field and score. The only things
    /// sessions share are the static read-only word tables below.
    /// </summary>
    public IGameSession CreateSession(IGameHost host) => new Session(host);

    /// <summary>Числа одним словом, чтобы шаблонная фраза не отдавала цифрами в диктор.</summary>
    private static readonly string[] Ones =
    [
        "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
        "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать",
        "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать",
    ];
    /// <summary>
    /// Indices 0 and 1 are empty because 0 to 19 come from Ones, so Num only indexes Tens for
    /// values from 20 upward.
    /// </summary>
    private static readonly string[] Tens =
    [
        "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят",
    ];
    /// <summary>
    /// Ordinals for 0-based indices 0 to 9, enough for the largest field's 10 rows and columns;
    /// Place falls back to digits beyond that.
    /// </summary>
    private static readonly string[] Places =
    [
        "первый", "второй", "третий", "четвёртый", "пятый",
        "шестой", "седьмой", "восьмой", "девятый", "десятый",
    ];
    /// <summary>
    /// Prepositional-case ordinals, used only in the log line written after an explosion.
    /// </summary>
    private static readonly string[] PlacesIn =
    [
        "первом", "втором", "третьем", "четвёртом", "пятом",
        "шестом", "седьмом", "восьмом", "девятом", "десятом",
    ];

    // ---------- числа и формы слов ----------

    public static string Num(int n)
    {
        // Negative input is spoken as zero.
        if (n < 0) return "ноль";
        if (n < Ones.Length) return Ones[n];
        int tens = n / 10, units = n % 10;
        // Tens has 8 entries, so numbers from 80 upward come back as digits: Num(85) gives "85".
        if (tens >= Tens.Length) return n.ToString();
        if (units == 0) return Tens[tens];
        // For example, 42 becomes "сорок два". Numbers under 20 never reach this line, so
        // Ones[units] is always within range.
        return Tens[tens] + " " + Ones[units];
    }

    /// <summary>
    /// Как <see cref="Num"/>, но в женском роде: «сорок одна», «тридцать две».
    /// «Ноль» и «двадцать» от рода не зависят.
    /// </summary>
    public static string NumF(int n)
    {
        if (n < 0) return "ноль";
        if (n == 1) return "одна";
        if (n == 2) return "две";
        if (n < Ones.Length) return Ones[n];
        int tens = n / 10, units = n % 10;
        if (tens >= Tens.Length) return n.ToString();
        if (units == 0) return Tens[tens];
        // 41 becomes "сорок одна" and 32 "тридцать две"; 11 and 12 were already answered from
        // Ones.
        string u = units == 1 ? " одна" : units == 2 ? " две" : " " + Ones[units];
        return Tens[tens] + u;
    }

    /// <summary>Форма «мина»: «одна мина», «две мины», «пять мин».</summary>
    private static string Mines(int n) => n switch
    {
        0 => "мин нет",
        1 => "одна мина",
        2 => "две мины",
        3 => "три мины",
        4 => "четыре мины",
        < 21 => Num(n) + " мин",
        _ => n + " мин",
    };

    /// <summary>
    /// Turns a 0-based row or column into its spoken ordinal: Place(2) is "третий". Out of range,
    /// it gives the 1-based number, so Place(12) is "13".
    /// </summary>
    private static string Place(int i) =>
        i >= 0 && i < Places.Length ? Places[i] : (i + 1).ToString();

    /// <summary>
    /// Same mapping as Place, but in the prepositional case, with the same fallback to the 1-based
    /// number.
    /// </summary>
    private static string PlaceIn(int i) =>
        i >= 0 && i < PlacesIn.Length ? PlacesIn[i] : (i + 1).ToString();
}
