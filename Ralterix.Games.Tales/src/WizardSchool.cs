/*
 * Defines a wizard-school board game entirely through TrekGame overrides: names for the score,
 * strength and money, 10 starting strength and 8 starting coins, a 32-cell board, a 12-card deck
 * and the catalogue entry. MakeBoard and MakeCards build a new array on every call. The only logic
 * of its own is OnFinish, which checks a seat's spark count against twelve and either wins the
 * game or sends the seat back.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Tales;

public sealed class WizardSchool : TrekGame
{
    /// <summary>
    /// Graduate is 31, the index of the last cell, "Выпускной". SecondYear is 8, the index of the
    /// "Второй курс" cell, and OnFinish passes it to Back. Sparks is the twelve-spark threshold
    /// that the Rules text promises.
    /// </summary>
    const int Graduate = 31, SecondYear = 8, Sparks = 12;

    public override string Id => "wizardschool";
    /// <summary>
    /// MainWord names the score that OnFinish reads through Session.Main.
    /// </summary>
    internal override string MainWord    => "искры знаний";
    internal override string HpWord      => "силы";
    internal override string GoldWord    => "монеты";
    internal override string RestWord    => "отдохнуть у костра";
    /// <summary>
    /// The Rules text says a rest costs two coins for three strength, so the 8 starting coins pay
    /// for four rests before any coins are earned.
    /// </summary>
    internal override int StartHp        => 10;
    internal override int StartGold      => 8;
    internal override string OpeningLine => $"Тридцать два года учения: собирайте искры знаний, проходите преграды и дойдите до выпускного экзамена с двенадцатью искрами.";
    internal override string WinReason   => "выпускной экзамен сдан";
    internal override string LoseReason  => "учение брошено";

    /// <summary>
    /// Cells are indexed 0 to 31 in order. The Rules text reads the third value as sparks on Bonus
    /// cells, enemy strength on Fight cells and required sparks on Gate cells. The gates need 4, 7
    /// and 10 sparks, all below the 12 checked at the finish, so passing every gate does not
    /// guarantee graduation. Finish cells sit at 30 and 31.
    /// </summary>
    internal override Cell[] MakeBoard() =>
    [
        new("Порог школы",                CellKind.Start,  0),
        new("Зал первого курса",           CellKind.Plain,  0),
        new("Урок травоведения",           CellKind.Bonus,  1),
        new("Шалость в коридоре",          CellKind.Trap,   1),
        new("Библиотека",                  CellKind.Bonus,  2),
        new("Экзамен первого курса",       CellKind.Gate,    4),
        new("Дуэльный класс",              CellKind.Fight,  6),
        new("Совиная башня",               CellKind.Plain,  0),
        new("Второй курс",                 CellKind.Plain,  0),
        new("Зельеварня",                  CellKind.Bonus,  2),
        new("Прогулка в городок",         CellKind.Plain,  0),
        new("Тёмная роща",                 CellKind.Fight,  8),
        new("Костёр у озера",             CellKind.Rest,   0),
        new("Урок превращений",            CellKind.Bonus,  2),
        new("Экзамен второго курса",       CellKind.Gate,   7),
        new("Ссора на перемене",           CellKind.Trap,   2),
        new("Лавка древностей",            CellKind.Shop,   0),
        new("Третий курс",                 CellKind.Plain,  0),
        new("Звёздный чердак",             CellKind.Bonus,  3),
        new("Горный ветер",                CellKind.Trap,   2),
        new("Урок полётов",                CellKind.Fight,  7),
        new("Ярмарка у ворот",             CellKind.Plain,  0),
        new("Экзамен третьего курса",      CellKind.Gate,  10),
        new("Кабинет ректора",             CellKind.Bonus,  2),
        new("Турнир чародеев",             CellKind.Fight,  9),
        new("Холодный подвал",             CellKind.Trap,   3),
        new("Лавка зелий",                 CellKind.Shop,   0),
        new("Четвёртый курс",              CellKind.Plain,  0),
        new("Совет выпускников",           CellKind.Bonus,  3),
        new("Последняя ночь перед экзаменом", CellKind.Rest, 0),
        new("Экзаменационный зал",         CellKind.Finish,  0),
        new("Выпускной",                   CellKind.Finish,  0),
    ];

    /// <summary>
    /// As the card texts state, the number means sparks for Gain, strength for Lose and Rest, cells
    /// for Back and Move, coins for Gold, and enemy strength for Battle. Gold appears as both 4 and
    /// -3, so a coin loss is marked by the sign and not by a separate kind.
    /// </summary>
    internal override Card[] MakeCards() =>
    [
        new("Старый свиток попался под руку: плюс две искры.",                CardKind.Gain,   2),
        new("Учитель похвалил за старание: плюс три искры.",                  CardKind.Gain,   3),
        new("Нашлась забытая книга заклинаний: плюс четыре искры.",           CardKind.Gain,   4),
        new("Ночная зубрёжка вымотала: минус две силы.",                      CardKind.Lose,   2),
        new("Простуда перед уроком: минус три силы.",                         CardKind.Lose,   3),
        new("Вас затянуло в чулан: три клетки назад.",                        CardKind.Back,   3),
        new("Попутный ветер несёт вперёд: две клетки вперёд.",                CardKind.Move,   2),
        new("Старшекурсники подкинули монет: плюс четыре монеты.",            CardKind.Gold,   4),
        new("Тихий вечер у камина: плюс три силы.",                           CardKind.Rest,   3),
        new("Драка с чучелом на уроке боя: противник силы семь.",             CardKind.Battle, 7),
        new("Спор на дуэли с однокурсником: противник силы шесть.",           CardKind.Battle, 6),
        new("Долг за учебники: минус три монеты.",                            CardKind.Gold,  -3),
    ];

    internal override void OnFinish(Session s, int seat)
    {
        // The test is inclusive: exactly 12 sparks wins, while 11 falls to the else branch.
        if (s.Main(seat) >= Sparks)
        {
            // The announcement is made before Win is called.
            s.Say($"{s.NameOf(seat)} сдаёт выпускной экзамен: {Numbers.Word(s.Main(seat))} искр знаний.");
            s.Win(seat);
        }
        else
        {
            // The message gives both the requirement and the current count, so a player with 9
            // sparks can see they are 3 short.
            s.Say($"Выпускной экзамен не сдан: нужно {Numbers.Word(Sparks)} искр, " +
                  $"а у {s.NameOf(seat)} — {Numbers.Word(s.Main(seat))}. Возврат на второй курс.");
            // This method takes no sparks itself, so the seat keeps its count and can reach the
            // finish again after collecting more.
            s.Back(seat, SecondYear);
        }
    }

    /// <summary>
    /// The catalogue entry is built once per instance as a get-only property, and its Id repeats
    /// the literal from the Id override. Rules is plain prose with key hints in parentheses, Р for
    /// rest and К for the shop. RulesForSighted gives the same rules as Markdown.
    /// </summary>
    public override GameInfo Info { get; } = new()
    {
        Id = "wizardschool",
        Title = "Школа чародеев",
        Author = "Мастерская Клевер",
        Summary = "Ходите кубиками по годам учения: собирайте искры знаний, сдавайте экзамены на преградах и дойдите до выпускного с запасом искр.",
        MinPlayers = 2,
        MaxPlayers = 4,
        Genres = ["бродилка", "приключения", "семейная"],
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Rules = "Все идут по кругу из тридцати двух клеток — это годы учения в школе " +
                "чародеев. Энтер бросает два кубика и двигает фишку. Пустые клетки " +
                "дороги дают случайную встречу: удача приносит искры знаний, " +
                "неудача отнимает силы. На клетках с плюсом искры дают сразу, на " +
                "клетках с боем противника побеждают броском двух кубиков: победа даёт " +
                "искры и монеты, поражение отнимает силы. На преградах нужно набрать " +
                "столько искр, сколько написано: не хватило — возвращают на три " +
                "клетки назад. На привале можно отдохнуть за две монеты и вернуть три " +
                "силы (Р), в лавке — купить снаряжение за пятнадцать монет и получить " +
                "четыре искры (К). Дубль приносит две лишние искры. На выпускном " +
                "экзамене нужно двенадцать искр: сдал — победа, не сдал — возвращают " +
                "на второй курс добирать искры. Кто потерял все силы, выбывает.",
        RulesForSighted =
            "## Школа чародеев\n\n" +
            "Бродилка для двух–четырёх игроков: тридцать две клетки — годы учения, два кубика, искры знаний как главный счёт.\n\n" +
            "### Ход\n\n" +
            "1. Бросок двух кубиков двигает фишку вперёд.\n" +
            "2. Дубль даёт две искры.\n" +
            "3. Клетка дороги разыгрывает встречу или даёт искры.\n\n" +
            "### Преграды и выпускной\n\n" +
            "На преградах нужен запас искр: не хватило — назад на три клетки. Выпускной экзамен требует двенадцати искр, иначе отправляют на второй курс.\n\n" +
            "### Силы и монеты\n\n" +
            "Силы теряются в боях и на неудачных встречах. Привал возвращает силы за монеты, лавка продаёт снаряжение за искры. Игрок без сил выбывает из похода.",
        Version = "0.1",
    };
}
