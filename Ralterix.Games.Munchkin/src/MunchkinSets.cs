/*
 * Builds the door and treasure decks for four themed card sets and answers ability questions by
 * card name. Doors and Treasures each walk private tuple tables for the given set and turn every
 * row into a new MCard. Both draw Ids from one static counter, so Ids stay distinct across every
 * deck built while the program runs. Any set number other than 1, 2 or 3 falls to the classic
 * tables, as Name falls back to Names[0]. The lists come back in table order, unshuffled, and the
 * ability checks match one card name from each set.
 */
namespace Ralterix.Games.Munchkin;

// Четыре набора Манчкина: колоды, клички и правила умений.
// Без интерфейса и случайности.
public static class MunchkinSets
{
    /// <summary>
    /// Index matches the set number used by the table switches: 0 is the classic dungeon, and 1, 2
    /// and 3 match the space, tavern and zombie tables.
    /// </summary>
    public static readonly string[] Names = { "классическое подземелье", "космос", "таверна", "зомби-апокалипсис" };
    /// <summary>
    /// Id counter shared by Doors and Treasures and never reset. Ids start at 1 because of the
    /// pre-increment. Example: on a fresh start, Doors(0) hands out 1–21 and a following
    /// Treasures(0) hands out 22–39. Building the same set twice gives equal cards with new Ids.
    /// </summary>
    private static int _next;

    /// <summary>
    /// Negative or too-large set numbers give the classic name, which agrees with the default arm
    /// of every table switch.
    /// </summary>
    public static string Name(int set) => set >= 0 && set < Names.Length ? Names[set] : Names[0];

    /// <summary>
    /// Returns a new list on each call, in a fixed order: monsters, then curses, then classes, then
    /// races. The classic set yields 10 + 5 + 3 + 3 = 21 cards, and each other set yields 8 + 5 + 3
    /// + 3 = 19.
    /// </summary>
    public static List<MCard> Doors(int set)
    {
        // Fresh list, so callers may shuffle or remove cards without touching other decks.
        var d = new List<MCard>();
        // Monsters carry Power, Treasure and Bad only; their Text stays empty.
        foreach (var (n, p, t, b) in Monsters(set))
            d.Add(new MCard { Id = ++_next, Kind = MKind.Monster, Name = n, Power = p, Treasure = t, Bad = b });
        // Curses reuse the Bad field with monsters, so one penalty routine can serve both; Text
        // holds the rule line.
        foreach (var (n, b, e) in Curses(set))
            d.Add(new MCard { Id = ++_next, Kind = MKind.Curse, Name = n, Bad = b, Text = e });
        // Classes and races carry only a name and a rule line. Their abilities are found through
        // the name checks below, not through fields.
        foreach (var (n, e) in Klasses(set))
            d.Add(new MCard { Id = ++_next, Kind = MKind.Klass, Name = n, Text = e });
        foreach (var (n, e) in Rases(set))
            d.Add(new MCard { Id = ++_next, Kind = MKind.Rase, Name = n, Text = e });
        // No shuffling is done here, so drawing from the front without shuffling would always meet
        // the weakest monster first.
        return d;
    }

    /// <summary>
    /// Treasure deck: worn items first, then one-shot finds. The classic set gives 13 + 5 = 18
    /// cards, and each other set gives 12 + 5 = 17.
    /// </summary>
    public static List<MCard> Treasures(int set)
    {
        var d = new List<MCard>();
        // Tuple order is name, slot, bonus, two-hands flag, text. Exactly one item per set has
        // TwoHands set, and its bonus is 4.
        foreach (var (n, s, b, h, e) in Items(set))
            d.Add(new MCard { Id = ++_next, Kind = MKind.Item, Name = n, Slot = s, Bonus = b, TwoHands = h, Text = e });
        // One-shots get only Bonus and Text, so their Slot and TwoHands keep default values and
        // must not be read as worn gear.
        foreach (var (n, b, e) in OneShots(set))
            d.Add(new MCard { Id = ++_next, Kind = MKind.OneShot, Name = n, Bonus = b, Text = e });
        // Shares _next with Doors, so a treasure Id never collides with a door Id.
        return d;
    }

    // Умения наборов. Спросить у карты проще, чем заводить отдельный перечень.
    public static bool LightFeet(string? item) => item is "Сапоги-скороходы" or "Реактивные сапоги" or "Подкованные сапоги" or "Берцы";
    /// <summary>
    /// True for the class from each set whose text grants plus one in combat. The check is by name
    /// only, so it works whichever set is in play; null or an unknown name gives false.
    /// </summary>
    public static bool Fighter(string? klass) => klass is "Воин" or "Космодесантник" or "Вышибала" or "Охотник";
    /// <summary>
    /// Names the class from each set that escapes on a four, the same rule LightFeet grants through
    /// footwear.
    /// </summary>
    public static bool Nimble(string? klass) => klass is "Вор" or "Пилот" or "Плут" or "Мародёр";
    /// <summary>
    /// Names the class from each set that may cancel one misfortune per game. Tracking that single
    /// use is left to the caller.
    /// </summary>
    public static bool Sage(string? klass) => klass is "Мудрец" or "Инженер" or "Знахарь" or "Медик";
    /// <summary>
    /// Names the race from each set that may carry two items in the hands. Human, present in every
    /// set, appears in neither race check.
    /// </summary>
    public static bool ThriftyHands(string? rase) => rase is "Гном" or "Киборг" or "Кот" or "Мутант";
    /// <summary>
    /// Names the race from each set that gains a level for helping another player. A name missing
    /// from the tables, such as a misspelling, silently gives false.
    /// </summary>
    public static bool GrowsByHelping(string? rase) => rase is "Эльф" or "Пришелец" or "Бард" or "Выживший";
    /// <summary>
    /// Level, Item and Turn have their own wording. Any other value, Hand included, falls to the
    /// discard wording.
    /// </summary>
    public static string BadWords(BadStuffEffect bad) => bad switch { BadStuffEffect.Level => "потеря уровня", BadStuffEffect.Item => "потеря надетой вещи", BadStuffEffect.Turn => "пропуск хода", _ => "сброс карты из руки" };

    // Монстр: имя, сила, сокровища, наказание.
    private static (string, int, int, BadStuffEffect)[] Monsters(int set) => set switch
    {
        1 => new[] { ("Космический слизень", 1, 1, BadStuffEffect.Item), ("Дрон-охранник", 2, 1, BadStuffEffect.Level), ("Ксеноморф-детёныш", 3, 2, BadStuffEffect.Turn), ("Наёмник с бластером", 4, 2, BadStuffEffect.Item), ("Робот-уборщик 9000", 6, 3, BadStuffEffect.Turn), ("Космический пират", 8, 3, BadStuffEffect.Level), ("Гигантский мозг", 11, 4, BadStuffEffect.Hand), ("Пожиратель планет", 16, 5, BadStuffEffect.Level) },
        2 => new[] { ("Кот-вымогатель", 1, 1, BadStuffEffect.Item), ("Пьяный орк", 2, 1, BadStuffEffect.Level), ("Скандальный гном", 3, 1, BadStuffEffect.Turn), ("Разъярённый повар", 5, 2, BadStuffEffect.Item), ("Бочка с сюрпризом", 6, 2, BadStuffEffect.Hand), ("Громила-вышибала", 7, 3, BadStuffEffect.Level), ("Метрдотель-цербер", 9, 3, BadStuffEffect.Item), ("Дракон за стойкой", 12, 4, BadStuffEffect.Level) },
        3 => new[] { ("Свежий зомби", 1, 1, BadStuffEffect.Item), ("Зомби-пёс", 2, 1, BadStuffEffect.Level), ("Толпа зомби", 4, 2, BadStuffEffect.Turn), ("Здоровяк-зомби", 6, 2, BadStuffEffect.Item), ("Зомби-военный", 8, 3, BadStuffEffect.Level), ("Орда мертвецов", 10, 3, BadStuffEffect.Hand), ("Мутант-громила", 12, 4, BadStuffEffect.Item), ("Король мертвецов", 16, 5, BadStuffEffect.Level) },
        _ => new[] { ("Пещерный гоблин", 1, 1, BadStuffEffect.Item), ("Скелет-стражник", 2, 1, BadStuffEffect.Level), ("Рой крыс", 3, 1, BadStuffEffect.Item), ("Пьяный орк", 4, 2, BadStuffEffect.Turn), ("Шипастая ловушка", 5, 2, BadStuffEffect.Item), ("Огр-вымогатель", 6, 2, BadStuffEffect.Level), ("Пещерная троллиха", 8, 3, BadStuffEffect.Item), ("Молодой дракон", 10, 3, BadStuffEffect.Level), ("Каменный голем", 12, 4, BadStuffEffect.Turn), ("Древний дракон", 16, 5, BadStuffEffect.Level) },
    };

    // Одетая вещь.
    private static (string, MSlot, int, bool, string)[] Items(int set) => set switch
    {
        1 => new[] { ("Бластер", MSlot.Hands, 2, false, ""), ("Скафандр", MSlot.Body, 2, false, ""), ("Шлем с забралом", MSlot.Head, 1, false, ""), ("Магнитные ботинки", MSlot.Feet, 1, false, ""), ("Лазерный меч", MSlot.Hands, 3, false, ""), ("Энергощит", MSlot.Hands, 2, false, ""), ("Экзоскелет", MSlot.Body, 3, false, ""), ("Нейрошлем", MSlot.Head, 2, false, ""), ("Реактивные сапоги", MSlot.Feet, 2, false, "С ними убежать можно уже на четвёрке."), ("Плазменная пушка", MSlot.Hands, 4, true, "Занимает обе руки."), ("Аварийный пояс", MSlot.Body, 1, false, ""), ("Прицел-монокль", MSlot.Head, 1, false, "") },
        2 => new[] { ("Кружка пива", MSlot.Hands, 1, false, ""), ("Сковородка", MSlot.Hands, 2, false, ""), ("Фартук", MSlot.Body, 1, false, ""), ("Колпак повара", MSlot.Head, 1, false, ""), ("Деревянные башмаки", MSlot.Feet, 1, false, ""), ("Мясницкий тесак", MSlot.Hands, 3, false, ""), ("Пивной живот", MSlot.Body, 2, false, ""), ("Соломенная шляпа", MSlot.Head, 2, false, ""), ("Подкованные сапоги", MSlot.Feet, 2, false, "С ними убежать можно уже на четвёрке."), ("Вертел", MSlot.Hands, 4, true, "Занимает обе руки."), ("Передник мясника", MSlot.Body, 1, false, ""), ("Пряжка-медаль", MSlot.Head, 1, false, "") },
        3 => new[] { ("Бейсбольная бита", MSlot.Hands, 2, false, ""), ("Дробовик", MSlot.Hands, 3, false, ""), ("Кожаная куртка", MSlot.Body, 2, false, ""), ("Мотоциклетный шлем", MSlot.Head, 2, false, ""), ("Стальные ботинки", MSlot.Feet, 1, false, ""), ("Мачете", MSlot.Hands, 2, false, ""), ("Бронежилет", MSlot.Body, 3, false, ""), ("Противогаз", MSlot.Head, 1, false, ""), ("Берцы", MSlot.Feet, 2, false, "С ними убежать можно уже на четвёрке."), ("Бензопила", MSlot.Hands, 4, true, "Занимает обе руки."), ("Разгрузка", MSlot.Body, 1, false, ""), ("Фонарь-налобник", MSlot.Head, 1, false, "") },
        _ => new[] { ("Ржавый меч", MSlot.Hands, 1, false, ""), ("Кожаная куртка", MSlot.Body, 1, false, ""), ("Кольчужный капюшон", MSlot.Head, 1, false, ""), ("Кованые сапоги", MSlot.Feet, 1, false, ""), ("Кинжал в рукаве", MSlot.Hands, 2, false, ""), ("Кольчуга", MSlot.Body, 2, false, ""), ("Шлем с рогами", MSlot.Head, 2, false, ""), ("Сапоги-скороходы", MSlot.Feet, 2, false, "С ними убежать можно уже на четвёрке."), ("Щит-башня", MSlot.Hands, 2, false, ""), ("Пояс силы", MSlot.Body, 1, false, ""), ("Меч-кладенец", MSlot.Hands, 4, true, "Занимает обе руки."), ("Плащ теней", MSlot.Body, 2, false, ""), ("Амулет удачи", MSlot.Head, 1, false, "") },
    };

    // Одноразовые находки.
    private static (string, int, string)[] OneShots(int set) => set switch
    {
        1 => new[] { ("Граната", 4, "Одноразовая: плюс четыре к силе в бою."), ("Аптечка", 2, "Одноразовая: плюс два к силе в бою."), ("Перегрузка реактора", 5, "Одноразовая: плюс пять к силе в бою."), ("Гиперпрыжок", 3, "Одноразовая: плюс три к силе в бою."), ("Нанорой", 2, "Одноразовая: плюс два к силе в бою.") },
        2 => new[] { ("Горячий пирог", 2, "Одноразовая: плюс два к силе в бою."), ("Бочонок эля", 3, "Одноразовая: плюс три к силе в бою."), ("Огненный перец", 4, "Одноразовая: плюс четыре к силе в бою."), ("Табурет в лицо", 3, "Одноразовая: плюс три к силе в бою."), ("Дарёный конь", 2, "Одноразовая: плюс два к силе в бою.") },
        3 => new[] { ("Коктейль Молотова", 4, "Одноразовая: плюс четыре к силе в бою."), ("Аптечка", 2, "Одноразовая: плюс два к силе в бою."), ("Сигнальная ракета", 3, "Одноразовая: плюс три к силе в бою."), ("Соль и дробь", 2, "Одноразовая: плюс два к силе в бою."), ("Петарды", 3, "Одноразовая: плюс три к силе в бою.") },
        _ => new[] { ("Зелье силы", 3, "Одноразовая: плюс три к силе в бою."), ("Святая вода", 4, "Одноразовая: плюс четыре к силе в бою."), ("Огненная стрела", 2, "Одноразовая: плюс два к силе в бою."), ("Порошок храбрости", 2, "Одноразовая: плюс два к силе в бою."), ("Громовой камень", 5, "Одноразовая: плюс пять к силе в бою.") },
    };

    // Проклятие: имя, расплата, пояснение.
    private static (string, BadStuffEffect, string)[] Curses(int set) => set switch
    {
        1 => new[] { ("Разгерметизация", BadStuffEffect.Item, "Проклятие: скафандр трещит, вещь теряется."), ("Космическая болезнь", BadStuffEffect.Level, "Проклятие: минус уровень."), ("Сбой навигации", BadStuffEffect.Turn, "Проклятие: пропуск хода."), ("Помехи в эфире", BadStuffEffect.Hand, "Проклятие: карта из руки уходит в сброс."), ("Метеоритный поток", BadStuffEffect.Level, "Проклятие: минус уровень.") },
        2 => new[] { ("Счёт за всех", BadStuffEffect.Level, "Проклятие: минус уровень."), ("Разбитая посуда", BadStuffEffect.Item, "Проклятие: вещь теряется."), ("Похмелье", BadStuffEffect.Turn, "Проклятие: пропуск хода."), ("Пустой кошель", BadStuffEffect.Hand, "Проклятие: карта из руки уходит в сброс."), ("Драка в таверне", BadStuffEffect.Level, "Проклятие: минус уровень.") },
        3 => new[] { ("Укус", BadStuffEffect.Level, "Проклятие: минус уровень."), ("Продовольствие сгнило", BadStuffEffect.Item, "Проклятие: вещь теряется."), ("Паника", BadStuffEffect.Turn, "Проклятие: пропуск хода."), ("Потерял рюкзак", BadStuffEffect.Hand, "Проклятие: карта из руки уходит в сброс."), ("Заражение", BadStuffEffect.Level, "Проклятие: минус уровень.") },
        _ => new[] { ("Проклятие дряхлости", BadStuffEffect.Level, "Проклятие: минус уровень."), ("Ржавчина", BadStuffEffect.Item, "Проклятие: вещь теряется."), ("Сонливость", BadStuffEffect.Turn, "Проклятие: пропуск хода."), ("Провал в памяти", BadStuffEffect.Hand, "Проклятие: карта из руки уходит в сброс."), ("Дурной глаз", BadStuffEffect.Level, "Проклятие: минус уровень.") },
    };

    // Класс: имя и норов его умения.
    private static (string, string)[] Klasses(int set) => set switch
    {
        1 => new[] { ("Космодесантник", "Класс: плюс один к силе в бою."), ("Пилот", "Класс: убегает уже на четвёрке."), ("Инженер", "Класс: один раз за партию отменяет неприятность.") },
        2 => new[] { ("Вышибала", "Класс: плюс один к силе в бою."), ("Плут", "Класс: убегает уже на четвёрке."), ("Знахарь", "Класс: один раз за партию отменяет неприятность.") },
        3 => new[] { ("Охотник", "Класс: плюс один к силе в бою."), ("Мародёр", "Класс: убегает уже на четвёрке."), ("Медик", "Класс: один раз за партию отменяет неприятность.") },
        _ => new[] { ("Воин", "Класс: плюс один к силе в бою."), ("Вор", "Класс: убегает уже на четвёрке."), ("Мудрец", "Класс: один раз за партию отменяет неприятность.") },
    };

    // Раса: имя и свойство.
    private static (string, string)[] Rases(int set) => set switch
    {
        1 => new[] { ("Человек", "Раса: без особых свойств."), ("Пришелец", "Раса: растёт на уровень, когда выручает другого."), ("Киборг", "Раса: носит в руках два предмета.") },
        2 => new[] { ("Человек", "Раса: без особых свойств."), ("Бард", "Раса: растёт на уровень, когда выручает другого."), ("Кот", "Раса: носит в руках два предмета.") },
        3 => new[] { ("Человек", "Раса: без особых свойств."), ("Выживший", "Раса: растёт на уровень, когда выручает другого."), ("Мутант", "Раса: носит в руках два предмета.") },
        _ => new[] { ("Человек", "Раса: без особых свойств."), ("Эльф", "Раса: растёт на уровень, когда выручает другого."), ("Гном", "Раса: носит в руках два предмета.") },
    };
}
