/*
 * Sets up the chase variant of TrekGame through overrides alone: player-facing words, starting
 * health and coins, a 33-cell board, a 12-card deck and the Info listing. HasChaser and ChaserWord
 * switch on and name the pursuer that the rules text describes closing in each round. Unlike
 * HeroSquad, it overrides neither OnFinish nor GateSpends, so finishing and gates keep TrekGame's
 * own handling.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Tales;

public sealed class RingRoad : TrekGame
{
    /// <summary>
    /// Info.Id below holds the same key as a separate literal, so renaming the game means editing
    /// both.
    /// </summary>
    public override string Id => "ringroad";
    internal override string MainWord => "мужество";
    internal override string HpWord => "силы";
    internal override string GoldWord => "монеты";
    internal override string RestWord => "отдохнуть у костра";
    /// <summary>
    /// Each seat starts at 12 health, as in HeroSquad, but with 6 coins instead of 8.
    /// </summary>
    internal override int StartHp => 12;
    internal override int StartGold => 6;
    /// <summary>
    /// RingRoad is the variant here that turns the chaser on, and ChaserWord supplies the name used
    /// for it.
    /// </summary>
    internal override bool HasChaser => true;
    internal override string ChaserWord => "погоня";

    /// <summary>
    /// The text says thirty-three cells, matching the 33 entries of MakeBoard (Finish at index 32).
    /// Rules and RulesForSighted state the same count, so board edits need matching text edits.
    /// </summary>
    internal override string OpeningLine =>
        "Тридцать три клетки до Огненной горы, а следом идут орки: не задерживайтесь и копите мужество.";

    /// <summary>
    /// These are the reason texts for the end of a game, one for a win and one for a loss.
    /// </summary>
    internal override string WinReason => "кольцо уничтожено в огне";
    internal override string LoseReason => "кольцо осталось в дороге";

    /// <summary>
    /// Entries are indexed from 0. Four Gates sit at 5, 13, 19 and 26 with values 4, 7, 10 and 12,
    /// against HeroSquad's three, and the Fight values run 6, 7, 9, 10. Rest cells at 6, 15, 24 and
    /// 30 are spread along the whole road.
    /// </summary>
    internal override Cell[] MakeBoard() =>
    [
        new("Дом у околицы", CellKind.Start, 0),
        new("Пыльная дорога", CellKind.Plain, 0),
        new("Мельница", CellKind.Bonus, 1),
        new("Пастуший брод", CellKind.Trap, 1),
        new("Разбойники на тракте", CellKind.Fight, 6),
        new("Застава", CellKind.Gate, 4),

        new("Трактир", CellKind.Rest, 0),
        new("Туманная низина", CellKind.Plain, 0),
        new("Волчий лог", CellKind.Fight, 7),
        new("Курган", CellKind.Bonus, 2),
        new("Старый тракт", CellKind.Plain, 0),
        new("Комариная топь", CellKind.Trap, 2),

        new("Ярмарка", CellKind.Shop, 0),
        new("Каменный мост", CellKind.Gate, 7),
        new("Сторожевая башня", CellKind.Bonus, 2),
        new("Ночлег под елью", CellKind.Rest, 0),
        new("Разлив реки", CellKind.Plain, 0),
        new("Горный обвал", CellKind.Trap, 3),

        new("Пещера тролля", CellKind.Fight, 9),
        new("Дозор ущелья", CellKind.Gate, 10),
        new("Ледник", CellKind.Plain, 0),
        new("Хижина отшельника", CellKind.Bonus, 3),
        new("Стая воронов", CellKind.Trap, 2),
        new("Перевал ветров", CellKind.Plain, 0),

        new("Костёр погони", CellKind.Rest, 0),
        new("Кузница гномов", CellKind.Shop, 0),
        new("Ступени к горе", CellKind.Gate, 12),
        new("Пепельная пустошь", CellKind.Plain, 0),
        new("Засада орков", CellKind.Fight, 10),
        new("Чёрные скалы", CellKind.Plain, 0),

        new("Последний привал", CellKind.Rest, 0),
        new("Склоны горы", CellKind.Trap, 3),
        new("Огненная гора", CellKind.Finish, 0),
    ];

    /// <summary>
    /// The deck matches HeroSquad's kind for kind in the same order, with the same Gain, Rest,
    /// Lose, Back and Move amounts. It differs in the texts, in the Gold loss of -3 instead of -4,
    /// and in the Battle values 7 and 8 appearing in swapped order.
    /// </summary>
    internal override Card[] MakeCards() =>
    [
        new("Попутчик рассказал короткую дорогу: плюс два мужества.", CardKind.Gain, 2),
        new("Нашёлся старый меч в придорожной траве: плюс три мужества.", CardKind.Gain, 3),
        new("Отряд переночевал спокойно: плюс три силы.", CardKind.Rest, 3),
        new("Холодный дождь всю ночь: минус две силы.", CardKind.Lose, 2),
        new("Тропа увела в сторону: три клетки назад.", CardKind.Back, 3),
        new("Проводник вывел на прямую: две клетки вперёд.", CardKind.Move, 2),
        new("Крестьяне отблагодарили монетами: плюс пять монет.", CardKind.Gold, 5),
        new("Плата за перевоз: минус три монеты.", CardKind.Gold, -3),
        new("Стая волков на закате: противник силы семь.", CardKind.Battle, 7),
        new("Разбойничий дозор на дороге: противник силы восемь.", CardKind.Battle, 8),
        new("Долгий подъём вымотал: минус три силы.", CardKind.Lose, 3),
        new("Знак на камне подбодрил: плюс четыре мужества.", CardKind.Gain, 4),
    ];

    /// <summary>
    /// The initializer builds this once per instance for 2 to 4 players. RulesForSighted adds a
    /// section on the pursuit that HasChaser enables, which HeroSquad's listing has no counterpart
    /// for.
    /// </summary>
    public override GameInfo Info { get; } = new()
    {
        Id = "ringroad",
        Title = "Кольцо и дорога",
        Author = "Студия Северный Ветер",
        Summary = "Донесите кольцо до Огненной горы, пока погоня идёт по пятам: кубик, дорожные встречи и преграды на пути.",
        MinPlayers = 2,
        MaxPlayers = 4,
        Genres = ["бродилка", "приключения", "поход"],
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Rules = "Все идут по дороге из тридцати трёх клеток к Огненной горе. Энтер бросает два кубика и двигает фишку. Позади идёт погоня: в начале каждого круга она подходит на одну-две клетки, а кто оказался позади неё или с ней рядом — теряет силу. На пустых клетках дороги случаются встречи: удача даёт мужество, неудача отнимает силы, а бывает, что с дороги сносит назад или вперёд. На клетках с плюсом мужество прибывает, на клетках с боем противника побеждают двумя кубиками. На преградах нужен запас мужества, иначе возвращают на три клетки назад. На привале отдыхают за две монеты и возвращают три силы (Р), в лавке покупают снаряжение за пятнадцать монет и получают четыре мужества (К). Дубль приносит два лишних мужества. Кто дошёл до Огненной горы — побеждает; кто потерял все силы — выбывает из похода.",
        RulesForSighted = "## Кольцо и дорога\n\n" +
            "Бродилка для двух–четырёх игроков: тридцать три клетки дороги и погоня, идущая следом.\n\n" +
            "### Ход\n\n1. Бросок двух кубиков двигает фишку вперёд.\n2. Дубль даёт два мужества.\n3. Клетка дороги разыгрывает встречу, бой или преграду.\n\n" +
            "### Погоня\n\n" +
            "В начале каждого круга погоня подходит на одну-две клетки (на суровой дороге — быстрее). Игрок, оказавшийся позади погони, теряет силу за каждый круг. Задерживаться на месте нельзя.\n\n" +
            "### Победа\n\nПобеждает тот, кто первым дошёл до Огненной горы. Игрок без сил выбывает.",
        Version = "0.1",
    };
}
