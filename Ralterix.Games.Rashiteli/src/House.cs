/*
 * Holds the fixed data of a ten-room mansion game and the lookups over it: each room's ten cells,
 * the passages between rooms, the arrow-key exits out of each room, a story per room and the texts
 * of letters. Room numbers are the constants below and index Rooms and Stories alike, so those
 * arrays must keep the same order. The static constructor ties each locked passage to the index of
 * its door cell before any member is used. Trouble then checks cell counts, kinds, doors and
 * exits, and returns the first problem as text or an empty string when every check passes.
 */
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Games.Rashiteli;

// Особняк: десять комнат по десять клеток, переходы между ними, стороны
// выхода из каждой комнаты, истории комнат и письма. Здесь же проверка
// того, что дом собран правильно.
public static class House
{
    /// <summary>
    /// Room numbers used as indices into Rooms and Stories and as From/To in Passages and Exits;
    /// both arrays list the rooms in exactly this order, and reordering one without the others
    /// would pair rooms with the wrong stories and links, which Trouble does not detect.
    /// </summary>
    public const int Park = 0, Hall = 1, Kitchen = 2, Servants = 3, Dining = 4,
                     Corridor = 5, Study = 6, Bedroom = 7, Library = 8, Bath = 9;

    // План на тетрадном листе: y увеличивается вверх.
    public static readonly Room[] Rooms =
    {
        new Room
        {
            // Passages name their locked doors among the must cells, simple cells carry a Tool or
            // Item, hard cells open with the tool in Need and may hold a Letter or Activator, and
            // the secret cell names the ActNeed and LetterNeed that go with its Treasure. In the
            // park the secateurs from one path match the thorny bushes holding the hammer, and the
            // gloves match the flowerbed holding the sculptor's letter, the two things the statue
            // names. A Need may name another room's tool: the safe code from the hall sofa opens
            // the dining portrait and the study safe.
            Name = "парк вокруг особняка", Short = "парк", PlanX = 1, PlanY = 2,
            Into = "в парк вокруг особняка", In = "в парке вокруг особняка",
            Cells = new[]
            {
                new Cell { Name = "вход на территорию парка", Kind = CellKind.Must },
                new Cell { Name = "парадный вход в особняк", Kind = CellKind.Must },
                new Cell { Name = "запасной вход в особняк", Kind = CellKind.Must },
                new Cell { Name = "дорожка к парадному входу", Kind = CellKind.Simple, Tool = "плотные перчатки" },
                new Cell { Name = "дорожка к запасному входу", Kind = CellKind.Simple, Tool = "садовый секатор" },
                new Cell { Name = "лавочка в парке", Kind = CellKind.Simple, Tool = "лопата" },
                new Cell { Name = "заросшая клумба", Kind = CellKind.Hard, Need = "плотные перчатки", Letter = "письмо скульптора" },
                new Cell { Name = "колючие кусты", Kind = CellKind.Hard, Need = "садовый секатор", Activator = "тяжёлый молот" },
                new Cell { Name = "старый полузасыпанный фонтан", Kind = CellKind.Hard, Need = "лопата" },
                new Cell { Name = "треснувшая статуя", Kind = CellKind.Secret, ActNeed = "тяжёлый молот",
                    LetterNeed = "письмо скульптора", Treasure = "золотая статуэтка" },
            },
        },

        new Room
        {
            Name = "гостиный зал", Short = "зал", PlanX = 1, PlanY = 1,
            Into = "в гостиный зал", In = "в гостином зале",
            Cells = new[]
            {
                new Cell { Name = "дверь на кухню", Kind = CellKind.Must },
                new Cell { Name = "лестница на второй этаж", Kind = CellKind.Must },
                new Cell { Name = "дверь в комнату слуг", Kind = CellKind.Must },
                new Cell { Name = "шкаф", Kind = CellKind.Simple, Tool = "ключ с номером один" },
                new Cell { Name = "журнальный столик", Kind = CellKind.Simple, Tool = "ноты" },
                new Cell { Name = "диван", Kind = CellKind.Simple, Tool = "шифр от сейфа" },
                new Cell { Name = "каморка под лестницей", Kind = CellKind.Hard, Need = "ключ с номером один", Letter = "дневник дворецкого" },
                new Cell { Name = "сломанное пианино", Kind = CellKind.Hard, Need = "ноты", Activator = "часовая стрелка" },
                new Cell { Name = "пыльная картина", Kind = CellKind.Hard, Need = "шифр от сейфа" },
                new Cell { Name = "старые напольные часы", Kind = CellKind.Secret, ActNeed = "часовая стрелка",
                    LetterNeed = "дневник дворецкого", Treasure = "серебряный сервиз" },
            },
        },

        new Room
        {
            Name = "кухня", Short = "кухня", PlanX = 2, PlanY = 1,
            Into = "на кухню", In = "на кухне",
            Cells = new[]
            {
                new Cell { Name = "раковина", Kind = CellKind.Simple, Tool = "ключ номер два" },
                new Cell { Name = "холодильник", Kind = CellKind.Simple, Item = "каска" },
                new Cell { Name = "духовой шкаф", Kind = CellKind.Simple, Tool = "отвёртка" },
                new Cell { Name = "разделочный стол", Kind = CellKind.Simple, Tool = "каминные щипцы" },
                new Cell { Name = "мусорка", Kind = CellKind.Simple, Item = "камень" },
                new Cell { Name = "кухонные полки", Kind = CellKind.Simple, Item = "подкова" },
                new Cell { Name = "вытяжка", Kind = CellKind.Hard, Need = "отвёртка", Letter = "письмо кухарки" },
                new Cell { Name = "винный шкаф", Kind = CellKind.Hard, Need = "ключ номер два", Activator = "витая кочерга" },
                new Cell { Name = "малый кухонный очаг", Kind = CellKind.Hard, Need = "каминные щипцы" },
                new Cell { Name = "большой очаг", Kind = CellKind.Secret, ActNeed = "витая кочерга",
                    LetterNeed = "письмо кухарки", Treasure = "старинное серебро" },
            },
        },

        new Room
        {
            Name = "комната слуг", Short = "комната слуг", PlanX = 0, PlanY = 1,
            Into = "в комнату слуг", In = "в комнате слуг",
            Cells = new[]
            {
                new Cell { Name = "кровать дворецкого", Kind = CellKind.Simple, Tool = "ключ номер три" },
                new Cell { Name = "кровать кухарки", Kind = CellKind.Simple, Item = "подкова" },
                new Cell { Name = "кровать уборщицы", Kind = CellKind.Simple, Tool = "записка старой уборщицы" },
                new Cell { Name = "кровать садовника", Kind = CellKind.Simple, Tool = "пила по металлу" },
                new Cell { Name = "шкаф для одежды", Kind = CellKind.Simple, Item = "верёвка" },
                new Cell { Name = "стол", Kind = CellKind.Simple, Item = "камень" },
                new Cell { Name = "тайник дворецкого в полу", Kind = CellKind.Hard, Need = "ключ номер три", Letter = "дневник садовника" },
                new Cell { Name = "тайник уборщицы в шкафу", Kind = CellKind.Hard, Need = "записка старой уборщицы",
                    Activator = "деталь от украшения рамы" },
                new Cell { Name = "каморка для инструмента со сломанным замком", Kind = CellKind.Hard, Need = "пила по металлу" },
                new Cell { Name = "ростовое зеркало", Kind = CellKind.Secret, ActNeed = "деталь от украшения рамы",
                    LetterNeed = "дневник садовника", Treasure = "шкатулка с монетами" },
            },
        },

        new Room
        {
            Name = "столовая", Short = "столовая", PlanX = 3, PlanY = 1,
            Into = "в столовую", In = "в столовой",
            Cells = new[]
            {
                new Cell { Name = "стол", Kind = CellKind.Simple, Tool = "ключ номер четыре" },
                new Cell { Name = "одинокий стул", Kind = CellKind.Simple, Item = "каска" },
                new Cell { Name = "мусор в тёмном углу", Kind = CellKind.Simple, Item = "проволока" },
                new Cell { Name = "под столом", Kind = CellKind.Simple, Item = "кусачки" },
                new Cell { Name = "на окне", Kind = CellKind.Simple, Item = "подкова" },
                new Cell { Name = "раздаточный столик", Kind = CellKind.Simple, Tool = "крантик" },
                new Cell { Name = "буфет", Kind = CellKind.Hard, Need = "ключ номер четыре", Letter = "письмо служанки" },
                new Cell { Name = "портрет хозяина дома", Kind = CellKind.Hard, Need = "шифр от сейфа", Activator = "гирька на верёвочке" },
                new Cell { Name = "винная бочка с двойным дном", Kind = CellKind.Hard, Need = "крантик" },
                new Cell { Name = "аквариум с застойной водой", Kind = CellKind.Secret, ActNeed = "гирька на верёвочке",
                    LetterNeed = "письмо служанки", Treasure = "хрусталь в футляре" },
            },
        },

        new Room
        {
            Name = "коридор", Short = "коридор", PlanX = 1, PlanY = 0,
            Into = "в коридор", In = "в коридоре",
            Cells = new[]
            {
                new Cell { Name = "дверь в кабинет", Kind = CellKind.Must },
                new Cell { Name = "дверь в спальню", Kind = CellKind.Must },
                new Cell { Name = "дверь в библиотеку", Kind = CellKind.Must },
                new Cell { Name = "ковёр", Kind = CellKind.Simple, Tool = "канцелярский нож" },
                new Cell { Name = "диванчик", Kind = CellKind.Simple, Tool = "ножницы по металлу" },
                new Cell { Name = "окно", Kind = CellKind.Simple, Tool = "крючок" },
                new Cell { Name = "выгоревший гобелен", Kind = CellKind.Hard, Need = "канцелярский нож", Letter = "письмо новой уборщицы" },
                new Cell { Name = "рыцарский доспех", Kind = CellKind.Hard, Need = "ножницы по металлу", Activator = "светильник в виде факела" },
                new Cell { Name = "напольная ваза", Kind = CellKind.Hard, Need = "крючок" },
                new Cell { Name = "тупиковая стена", Kind = CellKind.Secret, ActNeed = "светильник в виде факела",
                    LetterNeed = "письмо новой уборщицы", Treasure = "рыцарский перстень" },
            },
        },

        new Room
        {
            Name = "кабинет", Short = "кабинет", PlanX = 0, PlanY = 0,
            Into = "в кабинет", In = "в кабинете",
            Cells = new[]
            {
                new Cell { Name = "кресло", Kind = CellKind.Simple, Item = "проволока" },
                new Cell { Name = "напольная шкура медведя", Kind = CellKind.Simple, Item = "каска" },
                new Cell { Name = "стол", Kind = CellKind.Simple, Tool = "чернильница" },
                new Cell { Name = "полка над камином", Kind = CellKind.Simple, Tool = "обгорелый лист из дневника хозяина" },
                new Cell { Name = "бар", Kind = CellKind.Simple, Item = "камень" },
                new Cell { Name = "шкаф с сувенирами", Kind = CellKind.Simple, Item = "дубинка" },
                new Cell { Name = "массивный сейф", Kind = CellKind.Hard, Need = "шифр от сейфа", Letter = "письмо доктору от жены" },
                new Cell { Name = "секретный ящик шкафа", Kind = CellKind.Hard, Need = "обгорелый лист из дневника хозяина",
                    Activator = "железная скоба" },
                new Cell { Name = "тайник в письменном столе", Kind = CellKind.Hard, Need = "чернильница" },
                new Cell { Name = "труба камина", Kind = CellKind.Secret, ActNeed = "железная скоба",
                    LetterNeed = "письмо доктору от жены", Treasure = "слитки в тайнике" },
            },
        },

        new Room
        {
            Name = "спальня", Short = "спальня", PlanX = 2, PlanY = 0,
            Into = "в спальню", In = "в спальне",
            Cells = new[]
            {
                new Cell { Name = "дверь в туалетную комнату", Kind = CellKind.Must },
                new Cell { Name = "двуспальная кровать", Kind = CellKind.Simple, Tool = "ключ номер пять" },
                new Cell { Name = "шкаф для одежды", Kind = CellKind.Simple, Item = "верёвка" },
                new Cell { Name = "прикроватный столик", Kind = CellKind.Simple, Tool = "медальон" },
                new Cell { Name = "комод", Kind = CellKind.Simple, Tool = "длинная метла" },
                new Cell { Name = "дамский столик", Kind = CellKind.Simple, Item = "подкова" },
                new Cell { Name = "выдвижной шкаф в комоде", Kind = CellKind.Hard, Need = "ключ номер пять", Letter = "письмо подруге от жены" },
                new Cell { Name = "шкатулка", Kind = CellKind.Hard, Need = "медальон", Activator = "кольцо с печаткой" },
                new Cell { Name = "мусор под кроватью", Kind = CellKind.Hard, Need = "длинная метла" },
                new Cell { Name = "тайник в изголовье кровати", Kind = CellKind.Secret, ActNeed = "кольцо с печаткой",
                    LetterNeed = "письмо подруге от жены", Treasure = "колье с сапфиром" },
            },
        },

        new Room
        {
            Name = "библиотека", Short = "библиотека", PlanX = 1, PlanY = -1,
            Into = "в библиотеку", In = "в библиотеке",
            Cells = new[]
            {
                new Cell { Name = "кресло-качалка", Kind = CellKind.Simple, Item = "подкова" },
                new Cell { Name = "стеллаж у окна", Kind = CellKind.Simple, Tool = "изогнутая ручка" },
                new Cell { Name = "стеллаж у двери", Kind = CellKind.Simple, Tool = "ключ номер шесть" },
                new Cell { Name = "дальний стеллаж", Kind = CellKind.Simple, Tool = "бронзовая закладка" },
                new Cell { Name = "полки для книг", Kind = CellKind.Simple, Item = "камень" },
                new Cell { Name = "стол", Kind = CellKind.Simple, Item = "кусачки" },
                new Cell { Name = "большой глобус", Kind = CellKind.Hard, Need = "изогнутая ручка", Letter = "письмо матери от жены" },
                new Cell { Name = "узкий шкаф", Kind = CellKind.Hard, Need = "ключ номер шесть", Activator = "сборник стихов" },
                new Cell { Name = "большая книга на пюпитре", Kind = CellKind.Hard, Need = "бронзовая закладка" },
                new Cell { Name = "ветхий книжный шкаф", Kind = CellKind.Secret, ActNeed = "сборник стихов",
                    LetterNeed = "письмо матери от жены", Treasure = "первое издание в переплёте" },
            },
        },

        new Room
        {
            Name = "туалетная комната", Short = "туалетная", PlanX = 3, PlanY = 0,
            Into = "в туалетную комнату", In = "в туалетной комнате",
            Cells = new[]
            {
                new Cell { Name = "чугунная ванна", Kind = CellKind.Simple, Tool = "чугунная уточка" },
                new Cell { Name = "корзина для белья", Kind = CellKind.Simple, Item = "верёвка" },
                new Cell { Name = "унитаз", Kind = CellKind.Simple, Tool = "разводной ключ" },
                new Cell { Name = "раковина", Kind = CellKind.Simple, Item = "каска" },
                new Cell { Name = "шкаф для мыльных принадлежностей", Kind = CellKind.Simple, Tool = "ключ дубль или семь" },
                new Cell { Name = "мусорка", Kind = CellKind.Simple, Item = "кусачки" },
                new Cell { Name = "тайник в полу под ванной", Kind = CellKind.Hard, Need = "чугунная уточка", Letter = "письмо отцу от жены" },
                new Cell { Name = "небольшой закрытый ящик в шкафу", Kind = CellKind.Hard, Need = "ключ дубль или семь", Activator = "присоска" },
                new Cell { Name = "двойное дно бачка унитаза", Kind = CellKind.Hard, Need = "разводной ключ" },
                new Cell { Name = "тайник в потолке над унитазом", Kind = CellKind.Secret, ActNeed = "присоска",
                    LetterNeed = "письмо отцу от жены", Treasure = "золотая уточка" },
            },
        },
    };

    // ---------- связи и двери ----------
    //
    // Дверь с замком — обязательная клетка комнаты From с именем DoorName;
    // открытые проёмы своей клетки не имеют.

    public static readonly Passage[] Passages =
    {
        new() { From = Park, To = Hall, How = "парадный вход", DoorName = "парадный вход в особняк" },
        new() { From = Park, To = Kitchen, How = "запасной вход", DoorName = "запасной вход в особняк" },
        new() { From = Hall, To = Kitchen, How = "дверь на кухню", DoorName = "дверь на кухню" },
        new() { From = Hall, To = Servants, How = "дверь в комнату слуг", DoorName = "дверь в комнату слуг" },
        new() { From = Hall, To = Corridor, How = "лестница на второй этаж", DoorName = "лестница на второй этаж" },
        new() { From = Corridor, To = Study, How = "дверь в кабинет", DoorName = "дверь в кабинет" },
        new() { From = Corridor, To = Bedroom, How = "дверь в спальню", DoorName = "дверь в спальню" },
        new() { From = Corridor, To = Library, How = "дверь в библиотеку", DoorName = "дверь в библиотеку" },
        new() { From = Bedroom, To = Bath, How = "дверь в туалетную комнату", DoorName = "дверь в туалетную комнату" },
        new() { From = Kitchen, To = Dining, How = "проём в столовую", Open = true },
        new() { From = Dining, To = Servants, How = "проход в комнату слуг", Open = true },
    };

    /// <summary>
    /// Each entry says which room an arrow key leads to from a given room; Next reads it by first
    /// match, and Trouble requires that each destination has a way back and a passage in Passages.
    /// The way back may use any side: the kitchen goes Up to the park, while the park returns to
    /// the kitchen with Right.
    /// </summary>
    public static readonly (int Room, Ralterix.Shared.KeyCode Side, int To)[] Exits =
    {
        (Park, Ralterix.Shared.KeyCode.Down, Hall),
        (Park, Ralterix.Shared.KeyCode.Right, Kitchen),
        (Hall, Ralterix.Shared.KeyCode.Up, Park),
        (Hall, Ralterix.Shared.KeyCode.Left, Servants),
        (Hall, Ralterix.Shared.KeyCode.Right, Kitchen),
        (Hall, Ralterix.Shared.KeyCode.Down, Corridor),
        (Kitchen, Ralterix.Shared.KeyCode.Left, Hall),
        (Kitchen, Ralterix.Shared.KeyCode.Up, Park),
        (Kitchen, Ralterix.Shared.KeyCode.Right, Dining),
        (Dining, Ralterix.Shared.KeyCode.Left, Kitchen),
        (Dining, Ralterix.Shared.KeyCode.Up, Servants),
        (Servants, Ralterix.Shared.KeyCode.Right, Hall),
        (Servants, Ralterix.Shared.KeyCode.Down, Dining),
        (Corridor, Ralterix.Shared.KeyCode.Up, Hall),
        (Corridor, Ralterix.Shared.KeyCode.Left, Study),
        (Corridor, Ralterix.Shared.KeyCode.Right, Bedroom),
        (Corridor, Ralterix.Shared.KeyCode.Down, Library),
        (Study, Ralterix.Shared.KeyCode.Right, Corridor),
        (Bedroom, Ralterix.Shared.KeyCode.Left, Corridor),
        (Bedroom, Ralterix.Shared.KeyCode.Down, Bath),
        (Library, Ralterix.Shared.KeyCode.Up, Corridor),
        (Bath, Ralterix.Shared.KeyCode.Up, Bedroom),
    };

    /// <summary>
    /// Runs once, after all static fields above are initialised and before House is first used, and
    /// fills Passage.Cell for locked doors so the door cell can be reached by index instead of by
    /// name.
    /// </summary>
    static House()
    {
        // Writing p.Cell through the foreach variable compiles only because Passage is a reference
        // type, so the index lands on the object held in Passages.
        foreach (var p in Passages)
        {
            // Open openings have no cell of their own, so their Cell is left as it was.
            if (p.Open) continue;
            // The door cell is searched only in the From room; the two park entrances, for
            // example, resolve to indices 1 and 2 of the park's cells.
            var cells = Rooms[p.From].Cells;
            // Names are compared exactly and the first match wins; if none matches, Cell keeps
            // whatever value it had, which Trouble reports only when it is negative.
            for (var i = 0; i < cells.Length; i++)
                if (cells[i].Name == p.DoorName) { p.Cell = i; break; }
        }
    }

    /// <summary>
    /// Finds the passage joining two rooms regardless of direction, so Door(Kitchen, Park) returns
    /// the Park→Kitchen entrance; the first matching entry in Passages is returned.
    /// </summary>
    public static Passage? Door(int a, int b)
    {
        // Both orientations are tested for each entry, so a pair listed once serves travel both
        // ways.
        foreach (var p in Passages)
            if ((p.From == a && p.To == b) || (p.From == b && p.To == a)) return p;
        // null means the rooms are not joined; Trouble relies on this to flag an exit side with
        // neither door nor opening.
        return null;
    }

    /// <summary>
    /// Maps a room and an arrow key to the neighbouring room, e.g. Next(Hall, Down) gives Corridor
    /// (5), while Next(Study, Up) finds no entry.
    /// </summary>
    public static int Next(int room, Ralterix.Shared.KeyCode dir)
    {
        // Linear scan in table order; if a room listed the same side twice, only the first entry
        // would ever be returned.
        foreach (var e in Exits) if (e.Room == room && e.Side == dir) return e.To;
        // -1 marks a side with no exit; it is not a room index, so Rooms[-1] would throw, while
        // Story(-1) returns an empty string.
        return -1;
    }

    /// <summary>
    /// Indexes straight into Rooms and the room's Cells with no range check, so an out-of-range
    /// room or cell throws IndexOutOfRangeException.
    /// </summary>
    public static string? CellWord(int room, int cell) => Rooms[room].Cells[cell].Name;

    /// <summary>
    /// Gives the Russian label for a cell kind; any value other than Must, Simple or Hard,
    /// including Secret, falls to the secret label.
    /// </summary>
    public static string KindWord(CellKind kind) => kind switch
    {
        CellKind.Must => "обязательная",
        CellKind.Simple => "простая",
        CellKind.Hard => "сложная",
        _ => "секретная",
    };

    // ---------- проверка дома ----------
    //
    // В каждой комнате десять клеток с именами; у сложных клеток сказано,
    // чем их открывать; у секретной есть активатор, письмо и сокровище.
    // Всего обязательных десять, простых пятьдесят, сложных тридцать и
    // секретных десять. Пустая строка — дом собран верно.
    public static string Trouble()
    {
        // Kind tallies across the whole house; they are compared with the expected totals only
        // after every room has passed its own checks.
        int must = 0, simple = 0, hard = 0, secret = 0;
        // Checks run in this order and stop at the first failure, so the message names only the
        // earliest problem found.
        foreach (var r in Rooms)
        {
            // A room with other than ten cells is rejected before its cells are inspected.
            if (r.Cells.Length != 10) return $"{r.Name}: клеток {r.Cells.Length}, а надо десять";
            foreach (var c in r.Cells)
            {
                // Only an empty name is caught here; Name.Length would throw on a null name rather
                // than report it.
                if (c.Name.Length == 0) return $"{r.Name}: клетка без имени";
                // Any kind other than the first three is counted as secret, the same grouping
                // KindWord uses.
                switch (c.Kind)
                {
                    case CellKind.Must: must++; break;
                    case CellKind.Simple: simple++; break;
                    case CellKind.Hard: hard++; break;
                    default: secret++; break;
                }
            }
            // A second pass over the room, so a hard cell without Need is reported only after
            // every cell in the room has a name.
            foreach (var c in r.Cells)
                if (c.Kind == CellKind.Hard && c.Need.Length == 0) return $"{r.Name}, {c.Name}: не сказано, чем открывать";
            // First throws InvalidOperationException when the room has no secret cell at all, and
            // when it has several only the first is checked here; the totals below catch a wrong
            // count.
            var sec = r.Cells.First(c => c.Kind == CellKind.Secret);
            // The secret cell must name its activator, its letter and its treasure; any one of
            // them empty fails the room.
            if (sec.ActNeed.Length == 0 || sec.LetterNeed.Length == 0 || sec.Treasure.Length == 0)
                return $"{r.Name}: секретное место без активатора, письма или сокровища";
        }
        // Expected totals: the park, hall and corridor each have three must cells and the bedroom
        // one, giving ten; with forty hard and secret cells among the hundred, the remaining fifty
        // are simple.
        if (must != 10 || simple != 50 || hard != 30 || secret != 10)
            return $"раскладка дома: обязательных {must}, простых {simple}, сложных {hard}, " +
                   $"секретных {secret} — а надо десять, пятьдесят, тридцать и десять";
        // каждая замковая дверь лежит обязательной клеткой там, где её назвали
        foreach (var p in Passages)
        {
            // Open openings have no cell, so only locked doors are checked.
            if (p.Open) continue;
            // A negative Cell is taken as a door whose named cell is absent from the From room.
            if (p.Cell < 0) return $"дверь {p.How}: в {Rooms[p.From].Name} нет клетки «{p.DoorName}»";
            // The range test guards the index before it is used; a door cell must be of kind Must,
            // so naming a simple cell as a door fails here.
            if (p.Cell >= 0 && p.Cell < Rooms[p.From].Cells.Length &&
                Rooms[p.From].Cells[p.Cell].Kind != CellKind.Must)
                return $"дверь {p.How}: клетка «{p.DoorName}» не обязательная";
        }
        // каждая сторона ведёт в своё место, оттуда есть дорога обратно,
        // и у стороны есть дверь или проём
        foreach (var room in Enumerable.Range(0, Rooms.Length))
        {
            // Destinations already seen from this room; a second exit to the same room fails even
            // when it uses another side.
            var tos = new HashSet<int>();
            // The whole Exits table is scanned once per room.
            foreach (var ex in Exits)
            {
                // Only exits leaving the current room are checked on this pass.
                if (ex.Room != room) continue;
                // HashSet.Add returns false for a repeat, e.g. two sides of the hall both leading
                // to the kitchen.
                if (!tos.Add(ex.To)) return Rooms[room].Name + ": сторона ведёт в одно место дважды";
                // Any exit from the destination back to this room satisfies the check, whatever
                // key it uses.
                if (!Exits.Any(x => x.Room == ex.To && x.To == room))
                    return Rooms[room].Name + " → " + Rooms[ex.To].Name + ": обратной дороги нет";
                // Door ignores direction, so the servants' room Down exit to the dining room is
                // backed by the Dining→Servants opening.
                if (Door(room, ex.To) == null) return Rooms[room].Name + " → " + Rooms[ex.To].Name + ": сторона без двери и без проёма";
            }
        }
        // Empty string means every check passed.
        return "";
    }

    /// <summary>
    /// Maps Down to Up and Up to Down, and Left to Right. Right and any other key map to Left.
    /// </summary>
    public static Ralterix.Shared.KeyCode Opposite(Ralterix.Shared.KeyCode dir) => dir switch
    {
        Ralterix.Shared.KeyCode.Down => Ralterix.Shared.KeyCode.Up,
        Ralterix.Shared.KeyCode.Up => Ralterix.Shared.KeyCode.Down,
        Ralterix.Shared.KeyCode.Left => Ralterix.Shared.KeyCode.Right,
        _ => Ralterix.Shared.KeyCode.Left,
    };

    // ---------- истории комнат и письма ----------

    public static readonly string[] Stories =
    {
        "Ночь без луны, и от особняка тянет холодом. Решётка ворот давно без " +
        "замка, дорожки заросли, а по клумбам видно, что копали здесь не " +
        "садовники: земля в нескольких местах свежая, будто кто-то торопился " +
        "и не успел заровнять.",

        "Скрип половиц идёт за тобой по всему залу, как чужие шаги. Мебель в " +
        "чехлах, люстра в паутине, но часы у стены стоят ровно — до минуты, " +
        "будто кто-то заводит их до сих пор и злится, когда их сдвигают.",

        "Кухня встретила холодной печью, но не пустотой: на полках нет пыли, у " +
        "раковины лежит сухая тряпка, а над очагом висит кочерга на цепи. " +
        "Цепь короткая, и вешает на неё хозяин не всякую утварь.",

        "Комната слуг дышит чужим сном: шесть кроватей застелены, как в " +
        "казарме, и ни одной личной вещи на виду. Под досками у одной из " +
        "кроватей что-то постукивает от шага — не пол это, а тайник.",

        "Столовая пуста, но накрыта: бокал стоит на один прибор, и он чистый. " +
        "Стёкла в окнах целы, а на портрете хозяина слой пыли ровно такой, " +
        "будто с него вытирают только глаза.",

        "Коридор второго этажа длинный, и в конце его темнота не расходится, а " +
        "клубится. Лампы горят через одну; та, что у тупиковой стены, не горит " +
        "никогда, и от неё по стене идёт свежая царапина.",

        "Кабинет заперт на вид, но открывается от толчка. В камине зола, в " +
        "камине же след от сапог, а на кожаном кресле пролежень от долгого " +
        "сидения: хозяин уходил отсюда не по-хорошему.",

        "В спальне пахнет пудрой и старым бельём. Кровать застелена, но " +
        "подушка помята с одной стороны, а за изголовьем доска звучит глухо — " +
        "там пустота, и туда же ведёт царапина на обоях.",

        "Библиотека пахнет бумагой и мышами. Книги стоят рядами, но одна щель " +
        "на полке пустая и вытерта от пыли: за ней долго стояло что-то очень " +
        "постоянное, чего здесь больше нет.",

        "В туалетной комнате капает вода, и от капли идёт счёт времени. " +
        "Потолок над унитазом чуть светлее прочего — там штукатурили позже, " +
        "чем во всей комнате, и штукатурили тяп-ляп.",
    };

    /// <summary>
    /// Letter texts keyed by the exact names used in hard cells' Letter and secret cells'
    /// LetterNeed; LetterText looks them up by that name.
    /// </summary>
    public static readonly (string Name, string Text)[] Letters =
    {
        ("письмо скульптора",
         "Я лепил эту статую три месяца, и хозяин три месяца стоял над душой. " +
         "Он требовал, чтобы внутри было пусто, и я сделал пусто. Когда я " +
         "уезжал, он при мне замазывал в пьедестале трещину — снизу, у самого " +
         "камня. Не любопытство меня мучит, а то, что за работу он мне так и " +
         "не заплатил."),
        ("дневник дворецкого",
         "Один раз возвращался я после поручения хозяина, а так как справился " +
         "быстро, хотел спросить, нет ли новых поручений. Но, войдя в дом, я " +
         "заметил, что часы в гостиной стоят неровно. Я уже хотел подойти " +
         "поправить, но услышал за ними приглушённый голос хозяина и " +
         "быстренько вышел на улицу: мне платят не за любопытство."),
        ("письмо кухарки",
         "Хозяин у нас странный: даже в самую холодную погоду требует, чтобы " +
         "малый очаг на кухне не разжигали, а кочергу самолично на цепь " +
         "повесил, чтобы никто не уносил. Странный он. Я частенько замечала, " +
         "что вместо угля в очаге откуда-то земля появляется, но стараюсь " +
         "быстро её убрать, чтобы никто не заметил."),
        ("дневник садовника",
         "Помню, как только меня взяли на работу, я пошёл в комнату слуг и " +
         "встретил там хозяина: он зачем-то отламывал цветок из зеркальной " +
         "рамы. Я подумал, что он разозлится, когда меня увидит, и ушёл. До " +
         "сих пор ломаю голову, зачем ему понадобилось так портить красивую " +
         "раму."),
        ("письмо служанки",
         "Из-за того что хозяин в аквариум всякую гадость на верёвке кидает, " +
         "опять бедные рыбки умерли. Какой уже раз меняем, а он никак не " +
         "угомонится."),
        ("письмо новой уборщицы",
         "С тех пор как я тебя заменила, я вся как на иголках: то лязг " +
         "услышу из коридора на втором этаже, а когда поднимусь туда — всё " +
         "как обычно. Но только в конце коридора светильник не горит, и там " +
         "темнота клубится. Я в такие моменты в нашу комнату бегу и там жду " +
         "второго лязга: после него всегда всё как прежде становится."),
        ("письмо подруге от жены",
         "Сколько лет прошло с нашей свадьбы, а я помню, как будто это было " +
         "вчера. Наша первая брачная ночь: мы лежим в обнимку, а он просит " +
         "меня закрыть глаза и подождать несколько минут. Я согласилась, " +
         "услышала какое-то шуршание и щелчок — в начале испугалась, а потом " +
         "мой муж одел мне на шею потрясающее колье. Интересно, где он " +
         "прятал этот подарок."),
        ("письмо матери от жены",
         "Вот очередная странность моего мужа: он требует от уборщицы " +
         "идеальной уборки библиотеки, а сам постоянно забывает книгу со " +
         "стихами не на месте. Когда я ему напоминаю, он обещает отнести её " +
         "и поставить, но опять забывает. А когда я сама хотела отнести, то " +
         "он отобрал книгу и наорал на меня, чтобы я не совалась туда, куда " +
         "не надо."),
        ("письмо доктору от жены",
         "Мой муж, похоже, окончательно спятил от своей паранойи. Недавно я " +
         "зашла к нему в кабинет, а он залез в камин и вылез грязный как " +
         "трубочист. Наорал на меня и сказал, чтобы я забыла всё, что тут " +
         "видела."),
        ("письмо отцу от жены",
         "Мой муж — настоящая свинья, его воспитание просто ужасно: я " +
         "постоянно нахожу отпечатки сапог на унитазе. Дай мне бог " +
         "терпения."),
    };

    /// <summary>
    /// Out-of-range rooms, including the -1 that Next returns for a missing exit, give an empty
    /// string instead of throwing.
    /// </summary>
    public static string Story(int room) =>
        room >= 0 && room < Stories.Length ? Stories[room] : "";

    /// <summary>
    /// Returns the text of the first letter whose name matches exactly.
    /// </summary>
    public static string LetterText(string name)
    {
        // The == comparison is ordinal, so е and ё, or different letter case, count as different
        // names.
        foreach (var l in Letters) if (l.Name == name) return l.Text;
        // Empty string for an unknown name, the same no-result value Story uses.
        return "";
    }
}
