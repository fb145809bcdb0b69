/*
 * Sets up a boss-fight variant of TrekGame almost entirely through overrides: player-facing words,
 * starting health and coins, a 34-cell board, a 12-card deck and the Info listing. MakeBoard and
 * MakeCards are expression-bodied collection expressions, so each call returns a fresh array. The
 * only logic is OnFinish, which uses the Session it receives to roll, announce the roll, and then
 * either declare the seat the winner or damage it and send it back.
 */
using Ralterix.Shared;

namespace Ralterix.Games.Tales;

/// <summary>
/// Boss variant of the road game. The board, cards and words come from the overrides below. The
/// rules it adds are gates that spend the squad's strength and the boss fight in OnFinish.
/// </summary>
public sealed class HeroSquad : TrekGame
{
    /// <summary>
    /// The finish roll is compared with &gt;= against this value, so a roll of 10 wins and a roll
    /// of 9 loses.
    /// </summary>
    private const int BossPower = 10;
    /// <summary>
    /// The cell Back sends a beaten seat to after a lost boss fight: six cells before the lair, as
    /// the rules say.
    /// </summary>
    private const int Throwback = 27;

    /// <summary>
    /// Info.Id below holds the same key as a separate literal, so renaming the game means editing
    /// both.
    /// </summary>
    public override string Id => "herosquad";
    internal override string MainWord => "сила отряда";
    internal override string HpWord => "здоровье";
    internal override string GoldWord => "монеты";
    internal override string RestWord => "подлечиться";
    /// <summary>
    /// A seat still at its starting 12 health that loses the boss fight drops to 8 after the 4
    /// damage in OnFinish.
    /// </summary>
    internal override int StartHp => 12;
    internal override int StartGold => 8;
    /// <summary>
    /// This flag is switched on here, while RingRoad does not override it and keeps the inherited
    /// value.
    /// </summary>
    internal override bool GateSpends => true;

    /// <summary>
    /// The text says thirty-four cells, matching the 34 entries that MakeBoard returns (Start at
    /// index 0, Finish at 33). Rules and RulesForSighted repeat that count, so any board edit needs
    /// matching text edits.
    /// </summary>
    internal override string OpeningLine =>
        "Тридцать четыре клетки до логова: собирайте силу отряда на перевалах и готовьтесь к последней схватке с владыкой.";

    internal override string WinReason => "владыка логова побеждён";
    internal override string LoseReason => "отряд не одолел владыку";

    /// <summary>
    /// Entries are indexed from 0. The Gates sit at 5, 13 and 23 with values 5, 8 and 11, and the
    /// Fight values climb 6, 7, 8, 9, 11 toward the lair. Throwback 27 lands on the Bonus cell
    /// before the Trap at 28.
    /// </summary>
    internal override Cell[] MakeBoard() =>
    [
        new("Постоялый двор", CellKind.Start, 0),
        new("Деревенская площадь", CellKind.Plain, 0),
        new("Нанялся мечник", CellKind.Bonus, 2),
        new("Драка в трактире", CellKind.Fight, 6),
        new("Тренировочный двор", CellKind.Bonus, 1),
        new("Первый перевал", CellKind.Gate, 5),

        new("Лагерь разбойников", CellKind.Fight, 7),
        new("Кузница", CellKind.Shop, 0),
        new("Ночёвка в поле", CellKind.Rest, 0),
        new("Слух о герое", CellKind.Plain, 0),
        new("Нанялся лучник", CellKind.Bonus, 2),
        new("Болотные огни", CellKind.Trap, 2),

        new("Мост через пропасть", CellKind.Plain, 0),
        new("Второй перевал", CellKind.Gate, 8),
        new("Логово гоблинов", CellKind.Fight, 8),
        new("Харчевня", CellKind.Shop, 0),
        new("Привал у ручья", CellKind.Rest, 0),
        new("Старая крепость", CellKind.Bonus, 2),

        new("Осада форта", CellKind.Fight, 9),
        new("Нанялся лекарь", CellKind.Bonus, 3),
        new("Дым над холмами", CellKind.Plain, 0),
        new("Крутой подъём", CellKind.Trap, 3),
        new("Военный лагерь", CellKind.Plain, 0),
        new("Третий перевал", CellKind.Gate, 11),

        new("Логово дракона", CellKind.Fight, 11),
        new("Походный шатёр", CellKind.Rest, 0),
        new("Оружейная", CellKind.Shop, 0),
        new("Нанялся знаменосец", CellKind.Bonus, 3),
        new("Мёртвое поле", CellKind.Trap, 3),
        new("Врата крепости", CellKind.Plain, 0),

        new("Совет отряда", CellKind.Bonus, 2),
        new("Дорога к логову", CellKind.Plain, 0),
        new("Последний привал", CellKind.Rest, 0),
        new("Логово владыки", CellKind.Finish, 0),
    ];

    /// <summary>
    /// There are twelve cards: three Gain, two Lose, two Gold, two Battle, and one each of Rest,
    /// Back and Move. The coin loss is a Gold card with a negative amount (-4) rather than a
    /// separate kind.
    /// </summary>
    internal override Card[] MakeCards() =>
    [
        new("В деревне к отряду присоединился смельчак: плюс две силы отряда.", CardKind.Gain, 2),
        new("Найдена старая карта сокровищ: плюс три силы отряда.", CardKind.Gain, 3),
        new("Отряд отдохнул в заброшенной сторожке: плюс три здоровья.", CardKind.Rest, 3),
        new("Стрела из темноты задела бойца: минус два здоровья.", CardKind.Lose, 2),
        new("Отряд сбился с дороги: три клетки назад.", CardKind.Back, 3),
        new("Проводник-охотник вывел напрямик: две клетки вперёд.", CardKind.Move, 2),
        new("Награда от спасённого купца: плюс пять монет.", CardKind.Gold, 5),
        new("Починка оружия встала дорого: минус четыре монеты.", CardKind.Gold, -4),
        new("Засада в овраге: противник силы восемь.", CardKind.Battle, 8),
        new("Ночной хищник у костра: противник силы семь.", CardKind.Battle, 7),
        new("Простуда в отряде: минус три здоровья.", CardKind.Lose, 3),
        new("Военный совет придал уверенности: плюс четыре силы отряда.", CardKind.Gain, 4),
    ];

    internal override void OnFinish(Session s, int seat)
    {
        // The dice are rolled once per call, and the message names both the roll and BossPower
        // before the outcome is decided.
        int roll = s.Dice();
        s.Say($"{s.NameOf(seat)} входит в логово: бросок {Numbers.Word(roll)} против силы владыки {Numbers.Word(BossPower)}.");
        // A tie counts as a win, so with BossPower 10 any roll of 10 or above succeeds.
        if (roll >= BossPower)
        {
            s.WinSeat(seat);
            // Returning here keeps a winning seat from also taking the loss damage and the move
            // below.
            return;
        }

        s.Say("Владыка устоял. Отряд отступает на шесть клеток.");
        s.HurtSeat(seat, 4);
        // The damage is applied first, so this check sees the reduced health. Only a seat that Hp
        // still reports above zero is passed to Back with Throwback, and a seat brought to zero or
        // below by the 4 damage is not moved.
        if (s.Hp(seat) > 0) s.Back(seat, Throwback);
    }

    /// <summary>
    /// The initializer builds this once per instance. The listing allows 2 to 4 players; Rules is
    /// one plain paragraph, while RulesForSighted carries Markdown headings and a numbered list.
    /// </summary>
    public override GameInfo Info { get; } = new()
    {
        Id = "herosquad",
        Title = "Отряд героев",
        Author = "Студия Северный Ветер",
        Summary = "Соберите отряд, пройдите перевалы и одолейте владыку в логове: бродилка с боями и последней схваткой.",
        MinPlayers = 2,
        MaxPlayers = 4,
        Genres = ["бродилка", "бои", "приключения"],
        HasBot = true,
        HotSeatAllowed = true,
        Online = true,
        Rules = "Все идут по дороге из тридцати четырёх клеток к логову владыки. Энтер бросает два кубика и двигает фишку. Главный счёт похода — сила отряда: её дают находки, победы в боях и покупки, а тратится она только на перевалах. На клетках с плюсом сила прибывает, на клетках с боем противника побеждают броском двух кубиков: победа даёт силу и монеты, поражение отнимает силы. На перевалах нужен запас силы, иначе возвращают на три клетки назад. На привале отдыхают за две монеты и возвращают три силы (Р), в лавке покупают оружие за пятнадцать монет и получают четыре силы отряда (К). Дубль приносит две лишние силы. В логове ждёт владыка: два кубика против его силы — победа кончает поход, поражение отнимает четыре силы и отбрасывает на шесть клеток. Кто потерял все силы, выбывает.",
        RulesForSighted = "## Отряд героев\n\n" +
            "Бродилка с боями для двух–четырёх игроков: тридцать четыре клетки, сила отряда как главный счёт и последняя схватка в логове.\n\n" +
            "### Ход\n\n1. Бросок двух кубиков двигает фишку вперёд.\n2. Дубль даёт две силы отряда.\n3. Клетка дороги разыгрывает находку, бой или перевал.\n\n" +
            "### Перевалы\n\nНа перевале нужен запас силы: не хватило — назад на три клетки. Перевалы становятся круче по мере приближения к логову.\n\n" +
            "### Логово\n\nДойдя до логова, отряд бьётся с владыкой: два кубика против его силы. Победа заканчивает поход, поражение стоит четырёх сил и шести клеток назад. Игрок без сил выбывает.",
        Version = "0.1",
    };
}
