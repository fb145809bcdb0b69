/*
 * Runs the self-test for the game module with id "zverinec" and reports every finding through the
 * supplied check callback as a description, a pass flag and a detail string. If the module is
 * loaded, the game's internal types are found by full name in the module's own assembly and some
 * are stored in class-level fields rather than locals. The first part calls rules directly on
 * objects built in memory: the element ring, stats, growth forms, decay over elapsed time, battles
 * and saving. The later part drives real sessions through FakeHost key presses, seeded Random
 * instances and a replaced clock, then reads back spoken lines, coins, the saved pocket and
 * private fields. Many steps build on state left by earlier ones, so they cannot be reordered
 * freely.
 */
using System.Text.Json;
using Ralterix.Shared;

namespace Ralterix.Client;

internal static partial class SelfTest
{
    /// <summary>
    /// The callback's arguments are, in order, the human-readable claim, whether it held, and a
    /// detail string built from the actual values so a failure shows what was observed.
    /// </summary>
    private static void CheckZverinec(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        // FirstOrDefault yields null when no module has this id; the guard further down relies on
        // that.
        var module = loaded.Modules.FirstOrDefault(m => m.Id == "zverinec");
        bool Is(object who, string prop) => (bool)MemberValue(who, prop)!;
        double Num(object who, string prop) => (double)MemberValue(who, prop)!;
        // Without the module the method returns before any check, so nothing is reported for this
        // game at all.
        if (module is null) return;
        // Every type the test touches is resolved in the assembly that defined the module's class,
        // so the test and the game agree on the exact types being reflected over.
        var host = module.GetType().Assembly;

        // Type.GetType returns null for a name it cannot find, and the ! operator only silences
        // the compiler, so a renamed type shows up later as a NullReferenceException rather than a
        // failed check.
        zverType = host.GetType("Ralterix.Games.Zverinec.Zver")!;
        speciesType = host.GetType("Ralterix.Games.Zverinec.Species")!;
        saveType = host.GetType("Ralterix.Games.Zverinec.ZverinecSave")!;
        elementType = host.GetType("Ralterix.Games.Zverinec.Element")!;
        schoolType = host.GetType("Ralterix.Games.Zverinec.School")!;
        bendType = host.GetType("Ralterix.Games.Zverinec.Bend")!;
        statType = host.GetType("Ralterix.Games.Zverinec.Stat")!;

        // звери ходят по сети, в мир вошли уходом и забавами, бои идут на своём
        // коде, а зверь с арены обязан вернуться в профиль целым
        check("«Зверинец» — игра про своего зверя, который живёт в профиле, и зовёт на арену до восьми мест",
            module.Info is
            {
                // The property pattern succeeds only if all six flags match exactly and the genre
                // list contains the word; the detail string prints the real values so a failure
                // shows which field differed.
                Unique: true, MinPlayers: 1, MaxPlayers: 8, HasBot: false, Online: true, HotSeatAllowed: false,
            } info && info.Genres.Contains("зверь"),
            $"{module.Info.Title}: мест {module.Info.MinPlayers}-{module.Info.MaxPlayers}, " +
            $"уникальная {module.Info.Unique}, сеть {module.Info.Online}, жанры {string.Join("/", module.Info.Genres)}");

        // Each game action needs the right letter, and "state" must be bound to F6. All() over the
        // actions is true when no action uses F1, so help stays with the client.
        check("«Зверинец» объявляет клавиши ухода, состояния и статов, а справку оставляет клиенту",
            module.Actions.Any(a => a.Id == "feed" && a.Ch == 'к')
                && module.Actions.Any(a => a.Id == "treat" && a.Ch == 'л')
                && module.Actions.Any(a => a.Id == "play" && a.Ch == 'и')
                && module.Actions.Any(a => a.Id == "sleep" && a.Ch == 'с')
                && module.Actions.Any(a => a.Id == "arena" && a.Ch == 'д')
                && module.Actions.Any(a => a.Id == "state" && a.Key == KeyCode.F6)
                && module.Actions.All(a => a.Key != KeyCode.F1),
            string.Join(" | ", module.Actions.Select(a => a.Id)));

        // «вода сильна против огня» надо проверять в ту сторону, которую читает игрок
        bool ElementCheck = true;
        // Stays empty when the whole table matches, so a passing check reports no detail.
        string elementDebug = "";
        // The inner break leaves only the inner loop; the outer condition on ElementCheck is what
        // ends the whole search after the first mismatch.
        for (int atak = 0; atak < 6 && ElementCheck; atak++)
            for (int protiv = 0; protiv < 6; protiv++)
            {
                // The C# % operator can return a negative value, so 6 is added and the remainder
                // is taken again to land in 0..5. Example: attacker 4 against 1 gives (1-4)%6 =
                // -3, then 3, the opposite side, expecting 1.0. Attacker 0 against 1 gives 1,
                // expecting 1.5. Against 5 it gives 5, expecting 0.66. Against itself it gives 0,
                // expecting 1.0.
                int from = ((protiv - atak) % 6 + 6) % 6; double want0 = from is 1 or 2 ? 1.5 : from is 4 or 5 ? 0.66 : 1.0;
                // Elements are built from the integers 0 to 5 with Enum.ToObject, so the element
                // enum must hold exactly those underlying values in ring order for the expected
                // table to line up.
                double got = (double)(Invoke(speciesType, "Vs", new[] {
                    Enum.ToObject(elementType, atak), Enum.ToObject(elementType, protiv) })!);
                // A tolerance of 1e-4 is used instead of == so that ordinary double rounding
                // inside Vs does not count as a mismatch.
                if (Math.Abs(got - want0) > 1e-4)
                { ElementCheck = false; elementDebug = $"{atak} против {protiv}: {got}, ждали {want0}"; break; }
            }
        // Passes only if all 36 attacker and defender pairs matched the ring formula.
        check("«Зверинец»: кольцо стихий — две сильные, две слабые, противоположная ровна",
            ElementCheck, elementDebug);
        // Unlike the loop, this check compares with ==, so Vs must return exactly 1.5, 0.66 and
        // 1.0 for these named pairs.
        check("«Зверинец»: вода сильна против огня и травы, слаба против искры и воздуха",
            ElementVs("Water", "Fire") == 1.5 && ElementVs("Water", "Grass") == 1.5
            && ElementVs("Water", "Spark") == 0.66 && ElementVs("Water", "Air") == 0.66 && ElementVs("Water", "Water") == 1.0,
            $"{ElementTitle(ElementOf("Water"))} против {ElementTitle(ElementOf("Spark"))} — {ElementVs("Water", "Spark")}");

        // The maker's arguments are bend, school, element and level, in that order. The save round
        // trip below confirms this: a beast made as ("Swift", "Mental", "Spark", 12) reads back
        // with those Bend, School and Element values and level 12.
        var baby = MakeZver("Even", "Mixed", "Water", 1);
        // These are the level-1 baseline numbers; the growth checks below compare against beasts
        // built at level 20.
        check("«Зверинец»: зверь первого уровня — 30 здоровья, 6 силы, 5 брони и воли, 6 скорости",
            (int)MemberValue(baby, "Level")! == 1 && StatOf(baby, "Health") == 30 && StatOf(baby, "Power") == 6
            && StatOf(baby, "Armor") == 5 && StatOf(baby, "Will") == 5 && StatOf(baby, "Speed") == 6,
            $"{StatOf(baby, "Health")}/{StatOf(baby, "Power")}/{StatOf(baby, "Armor")}/{StatOf(baby, "Will")}/{StatOf(baby, "Speed")}");

        // характер двигает статы
        var fighter = MakeZver("Fighter", "Fizik", "Fire", 20);
        // The four beasts share school, element and level, so any difference in their stats can
        // come only from the bend.
        var tank = MakeZver("Tank", "Fizik", "Fire", 20);
        var swift = MakeZver("Swift", "Fizik", "Fire", 20);
        var even = MakeZver("Even", "Fizik", "Fire", 20);
        // The tank's health is compared with the fighter's rather than the even beast's, so the
        // tank must beat a bend that also gains something.
        check("«Зверинец»: боец растёт силой, танк — здоровьем, быстрый — скоростью",
            StatOf(fighter, "Power") > StatOf(even, "Power")
            && StatOf(tank, "Health") > StatOf(fighter, "Health")
            && StatOf(tank, "Armor") > StatOf(even, "Armor")
            && StatOf(swift, "Speed") > StatOf(even, "Speed"),
            $"сила бойца {StatOf(fighter, "Power")} против ровного {StatOf(even, "Power")}, " +
            $"здоровье танка {StatOf(tank, "Health")} против бойца {StatOf(fighter, "Health")}");

        // защита — не одно число: физический удар режут бронёй, психический волей
        var fizik = MakeZver("Even", "Fizik", "Stone", 20);
        // Only the school differs from the beast above, which isolates its effect on armor and
        // will.
        var mental = MakeZver("Even", "Mental", "Stone", 20);
        // Both sides are needed: the physical school must be ahead on armor and the mental one
        // ahead on will, so neither defence stat alone is enough.
        check("«Зверинец»: силовик растёт бронёй, ментальщик волей — защиты две, и одной мало",
            StatOf(fizik, "Armor") > StatOf(mental, "Armor") && StatOf(mental, "Will") > StatOf(fizik, "Will"),
            $"броня {StatOf(fizik, "Armor")} против {StatOf(mental, "Armor")}, " +
            $"воля {StatOf(fizik, "Will")} против {StatOf(mental, "Will")}");
        // SchoolBonus is compared exactly: a pure school must give 1.1 and Mixed exactly 1.0.
        check("«Зверинец»: чистые школы бьют своим видом приёмов на 10% сильнее, смешанный берёт гибкостью",
            Num(fizik, "SchoolBonus") == 1.1 && Num(MakeZver("Even", "Mixed", "Stone", 20), "SchoolBonus") == 1.0,
            $"{Num(fizik, "SchoolBonus")} против {Num(MakeZver("Even", "Mixed", "Stone", 20), "SchoolBonus")}");

        // Each boundary is tested right at its level (9 against 10, then 25 and 50), so an
        // off-by-one in any threshold fails here.
        check("«Зверинец»: детёныш до десятого уровня, дальше молодой, взрослый с двадцать пятого, древний с пятидесятого",
            FormAt(9) == "Cub" && FormAt(10) == "Young" && FormAt(25) == "Adult" && FormAt(50) == "Ancient",
            $"9 — {FormAt(9)}, 10 — {FormAt(10)}, 25 — {FormAt(25)}, 50 — {FormAt(50)}");
        // «вырос — подрос сразу всеми статами»: на каждый возраст +12%
        check("«Зверинец»: каждый возраст разом прибавляет 12% к статам",
            Math.Abs(Num(MakeZver("Even", "Mixed", "Water", 10), "FormBonus") - 1.12) < 1e-4
            && Math.Abs(Num(MakeZver("Even", "Mixed", "Water", 25), "FormBonus") - 1.12 * 1.12) < 1e-4,
            $"{Num(MakeZver("Even", "Mixed", "Water", 25), "FormBonus"):0.####}");
        // Kind must change with level on its own: the same Water beast is expected to carry three
        // different names at levels 1, 10 and 25.
        check("«Зверинец»: имя вида растёт вместе со зверем — «Капля» становится «Ручьём»",
            (string)MemberValue(MakeZver("Even", "Mixed", "Water", 1), "Kind")! == "Капля"
            && (string)MemberValue(MakeZver("Even", "Mixed", "Water", 10), "Kind")! == "Ручей"
            && (string)MemberValue(MakeZver("Even", "Mixed", "Water", 25), "Kind")! == "Волна",
            $"{MemberValue(MakeZver("Even", "Mixed", "Water", 1), "Kind")} → {MemberValue(MakeZver("Even", "Mixed", "Water", 25), "Kind")}");

        // на уровень ровно по порогу, не на единицу позже
        int need = (int)Invoke(zverType, "XpToNext", 1)!;
        // The level is read straight after each Xp assignment, so Level must follow Xp at once.
        // With XpToNext(1) = 60, Xp 59 must still show level 1 and Xp 60 must show level 2.
        var was = MakeZver("Even", "Mixed", "Water", 1);
        // 60 equals three wins at 25 experience only if the counting in the description holds; the
        // check itself just pins the number.
        check("«Зверинец»: на второй уровень надо три победы по двадцать пять опыта",
            need == 60, $"надо {need}");
        // The result is stored before Xp changes again, because the second assignment would make a
        // later read of the level show 2.
        Set(was, "Xp", need - 1); var below = (int)MemberValue(was, "Level")! == 1;
        Set(was, "Xp", need);
        check("«Зверинец»: опыт ровно по порогу даёт уровень, на единицу меньше — ещё нет",
            below && (int)MemberValue(was, "Level")! == 2,
            $"уровень {MemberValue(was, "Level")}");

        // день без присмотра: сытость и настроение падают, зверь остаётся целым
        var hungry = MakeZver("Even", "Mixed", "Water", 1);
        // The beast gets a name before the time is rewound.
        Set(hungry, "Name", "Капля");
        // Catch brings the beast's state forward from At to now. Starting from 100, the expected
        // 52 and 64 after 24 hours mean fullness drops 2 and mood 1.5 points per hour.
        Set(hungry, "At", DateTime.UtcNow.AddHours(-24));
        // Without this call the rewound At would have no effect on the values read below.
        CallMethod(hungry, "Catch");
        check("«Зверинец»: за сутки без присмотра сытость падает на 48, настроение на 36",
            Math.Abs(Num(hungry, "Sytost") - 52) < 0.01 && Math.Abs(Num(hungry, "Mood") - 64) < 0.01,
            $"сытость {Num(hungry, "Sytost")}, настроение {Num(hungry, "Mood")}");
        // Energy 28 after a day means a fall of 72, i.e. 3 points per hour if it started at 100;
        // this rate is used again in the sleep check below.
        check("«Зверинец»: сутки без сна тянут энергию вниз, но не в минус",
            Math.Abs(Num(hungry, "Energy") - 28) < 0.01, $"энергия {Num(hungry, "Energy")}");

        // долго без корма зверь голодает, потом заболевает, но не умирает
        var half = MakeZver("Even", "Mixed", "Water", 1);
        // At the 2-per-hour rate, 45 hours leave fullness at 10: low enough to count as hungry but
        // not yet at zero, so illness must not have started.
        Set(half, "At", DateTime.UtcNow.AddHours(-45));
        CallMethod(half, "Catch");
        check("«Зверинец»: к сорока пяти часам без корма зверь голодает и слабеет на четверть",
            Is(half, "Hungry") && !Is(half, "Ill"),
            $"сытость {Num(half, "Sytost")}, голоден {Is(half, "Hungry")}");

        var sick = MakeZver("Even", "Mixed", "Water", 1);
        // Seventy-two hours take fullness to zero at about hour 50, but the illness clock starts
        // only then, so 22 hours at zero are not yet enough to be ill.
        Set(sick, "At", DateTime.UtcNow.AddDays(-3));
        CallMethod(sick, "Catch");
        check("«Зверинец»: трое суток без корма — сытость на нуле, но болезнь отсчитывается с момента голода",
            Num(sick, "Sytost") == 0 && !Is(sick, "Ill"),
            $"сытость {Num(sick, "Sytost")}, болен {Is(sick, "Ill")}");
        // Five days is 120 hours: zero is reached at about hour 50, leaving about 70 hours at
        // zero, which is more than the two days the description requires.
        var doomed = MakeZver("Even", "Mixed", "Water", 1);
        Set(doomed, "At", DateTime.UtcNow.AddDays(-5));
        CallMethod(doomed, "Catch");
        check("«Зверинец»: двое суток на нуле сытости — зверь болеет",
            Is(doomed, "Ill"), $"болен {Is(doomed, "Ill")}");
        // The amount is written as 30.0 so it is a boxed double, matching a double parameter when
        // the method is called by reflection.
        CallMethod(doomed, "Feed", 30.0);
        check("«Зверинец»: покормил — болезнь отпускает",
            !Is(doomed, "Ill"), $"сытость {Num(doomed, "Sytost")}, болен {Is(doomed, "Ill")}");

        // десять дней — не смерть, зверь по-прежнему жив
        var tenDays = MakeZver("Even", "Mixed", "Water", 7);
        // Level 7 is used so the check can also confirm that long neglect leaves the level
        // untouched.
        Set(tenDays, "At", DateTime.UtcNow.AddDays(-10));
        CallMethod(tenDays, "Catch");
        check("«Зверинец»: зверь не умирает — десять дней без корма оставляют его живым, только больным",
            Is(tenDays, "Ill") && (int)MemberValue(tenDays, "Level")! == 7,
            $"болен {Is(tenDays, "Ill")}, уровень {MemberValue(tenDays, "Level")}");

        // усталость: сон подымает вялого зверя, и он просыпается сам
        var tired = MakeZver("Even", "Mixed", "Air", 1);
        // The beast starts asleep at zero energy so the whole four-hour gain can be measured: 4 ×
        // 15 = 60.
        Set(tired, "Energy", 0.0); Set(tired, "Sleeping", true);
        Set(tired, "At", DateTime.UtcNow.AddHours(-4));
        CallMethod(tired, "Catch");
        check("«Зверинец»: во сне приходит 15 энергии в час",
            Math.Abs(Num(tired, "Energy") - 60) < 0.01 && Is(tired, "Sleeping"),
            $"энергия {Num(tired, "Energy")}, спит {Is(tired, "Sleeping")}");
        // At is set ten hours before the current time, so this Catch covers ten more hours. From
        // 60 at 15 per hour the beast reaches 100 after 2 h 40 min and wakes. The remaining 7 h 20
        // min at the 3-per-hour drop from the day check take off 22, which gives 78.
        Set(tired, "At", DateTime.UtcNow.AddHours(-10));
        CallMethod(tired, "Catch");
        check("«Зверинец»: выспавшийся зверь просыпается сам и дальше тратит энергию как обычно",
            !Is(tired, "Sleeping") && Math.Abs(Num(tired, "Energy") - 78) < 0.01,
            $"энергия {Num(tired, "Energy")}, спит {Is(tired, "Sleeping")}");

        // игра: настроение и опыт, а повторная игра сразу же не засчитывается
        var player = MakeZver("Even", "Mixed", "Grass", 1);
        // Mood and energy are set to known values so the effect of one play can be read exactly:
        // +15 mood, −5 energy.
        Set(player, "Mood", 50.0); Set(player, "Energy", 60.0);
        // The overload is chosen by its parameter list. An int passed by reference is written back
        // into the argument array after Invoke, which is how the experience gained is read from
        // args[1].
        var play = zverType.GetMethod("Play", new[] { typeof(DateTime), typeof(int).MakeByRefType() })!;
        var args = new object?[] { DateTime.UtcNow, 0 };
        // The experience slot is given 0 so that the 8 read afterwards comes entirely from this
        // call.
        bool first = (bool)play.Invoke(player, args)!;
        // The second play uses a new argument array at the same moment. It must return false
        // because the two-hour window opened by the first play is still running.
        bool second = (bool)play.Invoke(player, new object?[] { DateTime.UtcNow, 0 })!;
        check("«Зверинец»: игра поднимает настроение, тратит энергию и даёт опыт",
            first && (int)args[1]! == 8 && Math.Abs(Num(player, "Mood") - 65) < 0.01
            && Math.Abs(Num(player, "Energy") - 55) < 0.01,
            $"настроение {Num(player, "Mood")}, энергия {Num(player, "Energy")}, опыта {args[1]}");
        check("«Зверинец»: настроение прибавляется не чаще раза в два часа — иначе уход стал бы накруткой",
            !second, $"вторая игра {second}");
        // забава весёлая, а не утомительная: энергия прибавляется, не
        // вычитается, и окно в два часа общее с игрой — забава игрой и была
        var jolly = zverType.GetMethod("Play", new[] { typeof(DateTime), typeof(double), typeof(int).MakeByRefType() })!;
        // A separate beast is used so the two-hour window opened by the plain play above does not
        // block this one.
        var jplayer = MakeZver("Even", "Mixed", "Grass", 1); Set(jplayer, "Energy", 60.0);
        // The middle argument is a double. Energy 60 plus this 5.0 gives the expected 65, whereas
        // plain play takes energy away.
        var jargs = new object?[] { DateTime.UtcNow, 5.0, 0 };
        // With this overload the experience comes back in the third slot, jargs[2].
        bool jfirst = (bool)jolly.Invoke(jplayer, jargs)!;
        check("«Зверинец»: забава бодрит, а не утомляет — энергия прибавляется, окно в два часа общее с игрой",
            jfirst && (int)jargs[2]! == 8 && Math.Abs(Num(jplayer, "Energy") - 65) < 0.01
            && !(bool)jolly.Invoke(jplayer, new object?[] { DateTime.UtcNow, 5.0, 0 })!,
            $"энергия {Num(jplayer, "Energy")}, опыта {jargs[2]}");

        // зверь с настроением на нуле одичал
        var wild = MakeZver("Even", "Mixed", "Water", 1);
        // Only mood is changed: at zero, Wild must become true with nothing else touched.
        Set(wild, "Mood", 0.0);
        check("«Зверинец»: настроение в ноль — зверь одичал и в бою не слушается",
            Is(wild, "Wild"), $"одичал {Is(wild, "Wild")}");

        // в профиль игры зверь попадает как текст, и всё переживает сохранение
        var save = Activator.CreateInstance(saveType)!;
        // A level-12 Swift Mental Spark beast is used so that every enum field and the level
        // differ from the defaults used elsewhere in this method.
        var kept = MakeZver("Swift", "Mental", "Spark", 12); Set(kept, "Name", "Пискун");
        Set(kept, "Friendship", 33.0);
        // A two-item move list gives the loaded copy a count to compare against.
        Set(kept, "Book", new List<string> { "укус", "разряд" });
        ((System.Collections.IList)MemberValue(save, "Zveri")!).Add(kept);
        ((System.Collections.IDictionary)MemberValue(save, "Bag")!)["корм"] = 3;
        // The save is turned into a string and read back through the static FromJson, invoked with
        // a null target, as a profile stores it.
        var saved = (string)CallMethod(save, "ToJson")!;
        var loadedSave = saveType.GetMethod("FromJson")!.Invoke(null, new object?[] { saved })!;
        var zveri = (System.Collections.IList)MemberValue(loadedSave, "Zveri")!;
        var one = zveri[0]!;
        // Enums are compared through ToString, so the check passes only if the member names
        // survive the round trip, not just their numbers.
        check("«Зверинец»: зверь переживает сохранение — с кличкой, породой, уровнем и дружбой",
            zveri.Count == 1 && (string)MemberValue(one, "Name")! == "Пискун"
            && MemberValue(one, "Element")!.ToString() == "Spark"
            && MemberValue(one, "School")!.ToString() == "Mental"
            && MemberValue(one, "Bend")!.ToString() == "Swift"
            && (int)MemberValue(one, "Level")! == 12
            && Num(one, "Friendship") == 33,
            $"{(string)MemberValue(one, "Name")!}, {MemberValue(one, "Level")} уровня, {MemberValue(one, "Element")}");
        // The bag value is matched with "is int", so after loading the dictionary must hold a
        // boxed int, not a long or some other JSON number type.
        check("«Зверинец»: книга приёмов и мешок тоже переживают сохранение",
            ((System.Collections.IList)MemberValue(one, "Book")!).Count == 2
            && ((System.Collections.IDictionary)MemberValue(loadedSave, "Bag")!)["корм"] is int bagFood && bagFood == 3,
            $"приёмов {((System.Collections.IList)MemberValue(one, "Book")!).Count}");
        // Both garbage text and an empty string must make FromJson return null rather than throw,
        // so a broken save starts the game over.
        check("«Зверинец»: испорченное сохранение не роняет игру, а начинает её заново",
            saveType.GetMethod("FromJson")!.Invoke(null, new object?[] { "не сохранение" }) is null
            && saveType.GetMethod("FromJson")!.Invoke(null, new object?[] { "" }) is null,
            saveType.GetMethod("FromJson")!.Invoke(null, new object?[] { "не сохранение" })?.ToString() ?? "пусто");

        // The fake host starts with an empty pocket, so the session sees a first launch with no
        // saved beast.
        var host1 = new FakeHost { Player = "Тестер", Coins = 40 };
        using (var sess = module.CreateSession(host1))
        {
            // Start on an empty pocket must offer a choice and write nothing to the pocket yet.
            sess.Start();
            check("«Зверинец»: в первый запуск зверя нет, и игра предлагает выбрать одного из трёх",
                host1.Said.Any(t => t.Contains("надо выбрать")) && host1.Pocket.Count == 0,
                string.Join(" | ", host1.Said.TakeLast(1)));
            // Num5 confirms the beast that the choice menu currently offers; the pocket must gain
            // the "zverinec" entry at once.
            sess.Key(GameKey.Of(KeyCode.Num5));
            check("«Зверинец»: выбранный зверь сразу ложится в профиль и игра объясняет уход",
                host1.Pocket.ContainsKey("zverinec") && host1.Said.Any(t => t.Contains("Теперь его надо кормить")),
                string.Join(" | ", host1.Said.TakeLast(1)));
        }
        // во второй запуск это уже не новый документ, а зверь из профиля
        var savedZver = saveType.GetMethod("FromJson")!.Invoke(null,
            new object?[] { host1.Pocket["zverinec"] })!;
        // The beast is read from the pocket string the session wrote, not from the session's
        // memory.
        var chosen = (System.Collections.IList)MemberValue(savedZver, "Zveri")!;
        // An empty nickname stands in when the count is not 1, so the check below fails on Length
        // rather than throwing on the index.
        nickname = chosen.Count == 1 ? (string)MemberValue(chosen[0]!, "Name")! : "";
        check("«Зверинец»: в профиле ровно один зверь — тот, кого выбрали",
            chosen.Count == 1 && nickname.Length > 0, $"зверей {chosen.Count}, кличка «{nickname}»");

        // Fullness is lowered in the decoded copy and then written back to the pocket, so the next
        // session starts with a hungry beast and feeding has room to act.
        Set(chosen[0]!, "Sytost", 10.0);
        host1.Pocket["zverinec"] = (string)CallMethod(savedZver, "ToJson")!;
        var host2 = new FakeHost { Player = "Тестер", Coins = 40 };
        // The second host gets a copy of every pocket entry, which simulates the game being closed
        // and reopened with the same profile.
        foreach (var entry in host1.Pocket) host2.Pocket[entry.Key] = entry.Value;
        var back = module.CreateSession(host2);
        // The session is not in a using block because it is used across several checks; it is
        // disposed explicitly after them.
        back.Start();
        check("«Зверинец»: во второй запуск зверь встречает игрока по имени — он пережил закрытие игры",
            host2.Said.Any(t => t.Contains(nickname)),
            string.Join(" | ", host2.Said.TakeLast(2)));

        // Three coins is below the feed price of 5, so the key must be refused and the coin count
        // left unchanged.
        host2.Said.Clear(); host2.Coins = 3;
        back.Key(GameKey.Letter('к'));
        check("«Зверинец»: без монет корм не дают — игра говорит, сколько стоит и сколько у тебя",
            host2.Coins == 3 && host2.Said.Any(t => t.Contains("стоит 5 монет") && t.Contains("3")),
            string.Join(" | ", host2.Said.TakeLast(1)));
        // With 40 coins feeding goes through: 40 − 5 = 35 coins, and fullness 10 + 30 = 40.
        host2.Said.Clear(); host2.Coins = 40;
        back.Key(GameKey.Letter('к'));
        check("«Зверинец»: корм списывает 5 монет и поднимает сытость",
            host2.Coins == 35 && host2.Said.Any(t => t.Contains("Сытость 40")),
            $"монет {host2.Coins}: " + string.Join(" | ", host2.Said.TakeLast(1)));
        // The pocket is read without any explicit save action, which proves the session writes the
        // profile straight after feeding.
        var fedZver = saveType.GetMethod("FromJson")!.Invoke(null,
            new object?[] { host2.Pocket["zverinec"] })!;
        var fed = ((System.Collections.IList)MemberValue(fedZver, "Zveri")!)[0]!;
        // The 0.5 tolerance covers the small decay that the session may apply between the manual
        // edit and the feed.
        check("«Зверинец»: покормленный зверь сохранён сразу — закрыть игру можно в любой момент",   // без «Сохранить»
            (string)MemberValue(fed, "Name")! == nickname && Math.Abs(Num(fed, "Sytost") - 40) < 0.5,
            $"{MemberValue(fed, "Name")!}, сытость {Num(fed, "Sytost"):0.#}");
        // Disposes the second-launch session now that its checks are done.
        back.Dispose();

        // книга приёмов: у чистой школы свои, у смешанной — все, сильнейший ждёт
        // восьмого уровня
        moveBook = host.GetType("Ralterix.Games.Zverinec.MoveBook")!;
        // Lookups below also assign the move book, battle and fighter types to class-level fields
        // instead of locals.
        var items = host.GetType("Ralterix.Games.Zverinec.Items")!;
        var names = host.GetType("Ralterix.Games.Zverinec.NameCards")!;
        battleType = host.GetType("Ralterix.Games.Zverinec.Battle")!;
        fighterType = host.GetType("Ralterix.Games.Zverinec.Fighter")!;
        // All three are level-8 Fire beasts, so the size and contents of their equippable lists
        // depend only on the school.
        var strong = MakeZver("Even", "Fizik", "Fire", 8);
        var wise = MakeZver("Even", "Mental", "Fire", 8);
        var mixed = MakeZver("Even", "Mixed", "Fire", 8);
        // The second argument names the list to read: "Equippable" is what can go into battle,
        // "Known" what has been learned.
        check("«Зверинец»: чистым школам в бой идут шесть приёмов, смешанному — девять",
            MovesOf(strong, "Equippable").Count == 6 && MovesOf(wise, "Equippable").Count == 6
            && MovesOf(mixed, "Equippable").Count == 9,
            $"силовику {MovesOf(strong, "Equippable").Count}, " +
            $"ментальщику {MovesOf(wise, "Equippable").Count}, " +
            $"смешанному {MovesOf(mixed, "Equippable").Count}");
        // Each call names a move and its kind. Physical moves are expected only for the physical
        // and mixed schools, mental ones only for the mental and mixed schools, and the support
        // move for both pure schools.
        check("«Зверинец»: силовик не берёт психических ударов, ментальщик — физических, а поддержку берут все",
            HasMove(strong, "Equippable", "пожар", "Physical")
            && !HasMove(strong, "Equippable", "воля пламени", "Mental")
            && !HasMove(wise, "Equippable", "пожар", "Physical")
            && HasMove(wise, "Equippable", "воля пламени", "Mental")
            && HasMove(mixed, "Equippable", "пожар", "Physical")
            && HasMove(mixed, "Equippable", "воля пламени", "Mental")
            && HasMove(strong, "Equippable", "дымка", "Support")
            && HasMove(wise, "Equippable", "дымка", "Support"),
            $"у силовика приёмов {MovesOf(strong, "Equippable").Count}");
        // Comparing level 1 with level 8 within one school shows the strong move is gated by
        // level, not by school.
        check("«Зверинец»: сильный удар приходит к восьмому уровню, а не сразу",
            !HasMove(MakeZver("Even", "Fizik", "Fire", 1), "Known", "пожар", "Physical")
            && HasMove(strong, "Known", "пожар", "Physical"),
            $"на первом уровне приёмов {MovesOf(MakeZver("Even", "Fizik", "Fire", 1), "Known").Count}, " +
            $"на восьмом {MovesOf(strong, "Known").Count}");
        // толчок бесплатный, им можно ходить и с пустой энергией
        check("«Зверинец»: толчок бесплатный и есть у каждого — с пустой энергией зверь не молчит",
            MovesOf(MakeZver("Even", "Mixed", "Air", 8), "Equippable").Cast<object>()
                .Any(m => (string)MemberValue(m, "Name")! == "толчок" && (int)MemberValue(m, "Cost")! == 0)
            && MovesOf(MakeZver("Even", "Fizik", "Fire", 1), "Equippable").Count >= 4,
            $"у зверя первого уровня на выбор {MovesOf(MakeZver("Even", "Fizik", "Fire", 1), "Equippable").Count}");

        // проигравший не гибнет: у него остаётся ровно один пункт здоровья
        bool Over(object battle) => (bool)MemberValue(battle, "Over")!;
        // A level-40 Fighter faces a level-1 beast, so the player's side should win.
        var победа = MakeBattle(MakeFighter(MakeZver("Fighter", "Fizik", "Fire", 40), false), MakeFighter(MakeZver("Even", "Mixed", "Water", 1), true), 1);
        // At most 80 exchanges, each using the first move, so a battle that never ends makes the
        // check fail instead of hanging the test.
        for (int размен = 0; размен < 80 && !Over(победа); размен++)
            CallMethod(победа, "PlayerMove", 0);
        // The loser must end with exactly 1 hp, within 1e-3, rather than at zero.
        check("«Зверинец»: бой доходит до конца, а проигравший не гибнет — он выдохся",
            Over(победа) && (bool)MemberValue(победа, "Won")!
            && Math.Abs(Num(MemberValue(победа, "Foe")!, "Hp") - 1) < 1e-3,
            $"победил {MemberValue(победа, "Won")}, у противника здоровья {Num(MemberValue(победа, "Foe")!, "Hp"):0.#}");
        // The same matchup with the sides swapped, so now it is the player's own beast that must
        // stop at 1 hp.
        var slow = MakeBattle(MakeFighter(MakeZver("Even", "Mixed", "Water", 1), false), MakeFighter(MakeZver("Fighter", "Fizik", "Fire", 40), true), 3);
        for (int размен = 0; размен < 80 && !Over(slow); размен++)
            CallMethod(slow, "PlayerMove", 0);
        check("«Зверинец»: проигранный бой оставляет зверя живым — он выдохся, а не погиб",
            Over(slow) && !(bool)MemberValue(slow, "Won")!
            && Math.Abs(Num(MemberValue(slow, "Me")!, "Hp") - 1) < 1e-3,
            $"у зверя здоровья {Num(MemberValue(slow, "Me")!, "Hp"):0.#}");

        // из боя уходят: ни награды, ни беды
        var passed = MakeBattle(MakeFighter(MakeZver("Even", "Mixed", "Water", 20), false), MakeFighter(MakeZver("Even", "Mixed", "Water", 20), true), 2);
        // Foe hp is recorded before fleeing so the check can confirm that fleeing dealt no damage.
        double hpBefore2 = Num(MemberValue(passed, "Foe")!, "Hp");
        // PlayerFlee returns the lines it produced; at least one is required, and they are joined
        // into the detail string.
        var gone = (System.Collections.IList)CallMethod(passed, "PlayerFlee")!;
        check("«Зверинец»: из боя можно уйти — без награды, но и без беды",
            Over(passed) && (bool)MemberValue(passed, "Fled")!
            && Math.Abs(Num(MemberValue(passed, "Foe")!, "Hp") - hpBefore2) < 1e-3
            && gone.Count > 0,
            string.Join(" | ", gone.Cast<object?>()));

        // с боя чаще падает нужное: корма много, редкой клички мало
        var pick = items.GetMethod("Roll")!;
        // A fixed seed makes the 4000 draws the same on every run, so the thresholds cannot fail
        // by chance.
        var rng = new Random(5);
        // Integer division sets the limits: more than 4000/4 = 1000 food finds and fewer than
        // 4000/100 = 40 rare ones.
        int food = 0, rare = 0, draws = 4000;
        for (int i = 0; i < draws; i++)
        {
            // Roll returns an item whose Rank is compared by its enum name.
            string got = MemberValue(pick.Invoke(null, new object?[] { rng })!, "Rank")!.ToString()!;
            if (got == "Food") food++;
            else if (got == "Rare") rare++;
        }
        check("«Зверинец»: с боя чаще падает нужное — корма много, редкой клички почти нет",
            food > draws / 4 && rare < draws / 100, $"из {draws} находок корма {food}, редких кличек {rare}");

        // в каждом гнезде по одному предмету
        var wearer = MakeZver("Even", "Mixed", "Water", 5);
        // Two necklaces are worn at once; only one may count, because each slot holds one item.
        Set(wearer, "Worn", new List<string> { "простое ожерелье", "крепкое ожерелье" });
        // Items.Worn totals the bonuses of the worn list; a Power bonus of 2 and no Health bonus
        // are expected.
        var worn = Invoke(items, "Worn", wearer)!;
        check("«Зверинец»: гнёзд три и в каждом по одному предмету — второе ожерелье не считается",
            (int)MemberValue(worn, "Power")! == 2 && (int)MemberValue(worn, "Health")! == 0,
            $"сила +{MemberValue(worn, "Power")}, здоровье +{MemberValue(worn, "Health")}");

        // Fits must accept a name from the list and reject an empty one.
        check("«Зверинец»: карточка клички даёт двадцать четыре имени, редкая — двенадцать",
            ((System.Collections.IList)Invoke(names, "List", false)!).Count == 24
            && ((System.Collections.IList)Invoke(names, "List", true)!).Count == 12
            && (bool)Invoke(names, "Fits", "Зефир")! && !(bool)Invoke(names, "Fits", "")!,
            $"обычных {((System.Collections.IList)Invoke(names, "List", false)!).Count}, " +
            $"редких {((System.Collections.IList)Invoke(names, "List", true)!).Count}");

        // A level-30 Fighter gives the session a strong beast, so the battle below should be won.
        var brave = MakeZver("Fighter", "Fizik", "Fire", 30); Set(brave, "Name", "Боец");
        var centreHost = new FakeHost { Player = "Тестер", Coins = 30 };
        var centreSave = Activator.CreateInstance(saveType)!;
        ((System.Collections.IList)MemberValue(centreSave, "Zveri")!).Add(brave);
        // The pocket is filled before the session is created, so Start loads this beast rather
        // than offering a choice.
        centreHost.Pocket["zverinec"] = (string)CallMethod(centreSave, "ToJson")!;
        var centre = module.CreateSession(centreHost);
        // The private _rng is replaced before Start so that every draw the session makes from here
        // on can be repeated.
        SetField(centre, "_rng", new Random(3));
        centre.Start();
        // The lines from Start are cleared so that each Any below sees only what the following
        // keys produce.
        centreHost.Said.Clear();
        // The move book must report a full loadout of 4 out of 4.
        centre.Key(GameKey.Letter('п'));
        check("«Зверинец»: буква П открывает книгу приёмов и показывает набор в бой",
            centreHost.Said.Any(t => t.Contains("Книга приёмов") && t.Contains("В наборе 4 из 4")),
            string.Join(" | ", centreHost.Said.TakeLast(1)));
        // Num7 is used throughout this test to step back out of the current pane; here it leaves
        // the book before 'в' asks for the bag.
        centre.Key(GameKey.Of(KeyCode.Num7)); centre.Key(GameKey.Letter('в'));
        check("«Зверинец»: пустой мешок игра объясняет, а не молчит",
            centreHost.Said.Any(t => t.Contains("Мешок пуст")), string.Join(" | ", centreHost.Said.TakeLast(1)));
        // Leaves the bag pane so the battle keys that follow start from the main view.
        centre.Key(GameKey.Of(KeyCode.Num7));

        // бой: от объявления соперника до победы
        centreHost.Said.Clear();
        // 'б' opens the battle choice and Num5 confirms it; the opponent and the move list,
        // including the item key, must be announced.
        centre.Key(GameKey.Letter('б')); centre.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: бой начинается с объявления противника и набора приёмов",
            centreHost.Said.Any(t => t.Contains("Навстречу вышел"))
            && centreHost.Said.Any(t => t.Contains("Твои приёмы") && t.Contains("Пятёрка — предмет")),
            string.Join(" | ", centreHost.Said.TakeLast(1)));
        // '1' is pressed up to 80 times, stopping as soon as either ending line appears.
        for (int удар = 0; удар < 80 && !centreHost.Said.Any(t => t.Contains("Бой за вами") || t.Contains("Бой за противником")); удар++)
            centre.Key(GameKey.Letter('1'));
        check("«Зверинец»: бой доигран до конца и принёс опыт, монеты и добычу",
            centreHost.Said.Any(t => t.Contains("Бой за вами") || t.Contains("Бой за противником"))
            && centreHost.Said.Any(t => t.Contains("опыта +")),
            string.Join(" | ", centreHost.Said.TakeLast(2)));

        // зверя сдают в центр за монеты по уровню
        centreHost.Said.Clear();
        // The coin count is recorded just before handing the beast in, so the payment can be
        // measured exactly.
        int paid = centreHost.Coins;
        // This key sequence hands the beast over to the centre; payment must be exactly 750 more
        // coins, with the given reason string recorded by the host.
        centre.Key(GameKey.Letter('з')); centre.Key(GameKey.Letter('у'));
        centre.Key(GameKey.Of(KeyCode.Num2)); centre.Key(GameKey.Of(KeyCode.Num2));
        centre.Key(GameKey.Of(KeyCode.Num5)); centre.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: зверя сдают в центр за монеты по уровню, а не теряют навсегда",
            centreHost.Coins == paid + 750
            && centreHost.Reason == "зверь сдан в центр" && centreHost.Said.Any(t => t.Contains("вернётся соперником")),
            $"монет было {paid}, стало {centreHost.Coins}: " + string.Join(" | ", centreHost.Said.TakeLast(1)));
        // The saved profile must now list the beast in Centre under the same name, rather than
        // dropping it.
        var inCentre = saveType.GetMethod("FromJson")!.Invoke(null, new object?[] { centreHost.Pocket["zverinec"] })!;
        check("«Зверинец»: сданный зверь остаётся в мире — он лежит в центре с той же кличкой",
            ((System.Collections.IList)MemberValue(inCentre, "Centre")!).Count == 1
            && (string)MemberValue(((System.Collections.IList)MemberValue(inCentre, "Centre")!)[0]!, "Name")! == "Боец",
            $"в центре {((System.Collections.IList)MemberValue(inCentre, "Centre")!).Count}");

        // A fixed UTC moment replaces real time for this session.
        clockAt = new DateTime(2026, 9, 14, 12, 0, 0, DateTimeKind.Utc);
        // _clock is set to ClockNow, and later steps move clockAt between key presses, so timing
        // rules can be tested without waiting.
        Func<DateTime> chunk = ClockNow; SetField(centre, "_clock", chunk);

        // при выключенных звуках забава не начинается
        centreHost.Said.Clear();
        // With sounds off, choosing an amusement must be refused: _amuse stays null and the pane
        // stays on the list.
        centreHost.Access.Sounds = false;
        centre.Key(GameKey.Letter('и')); centre.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: при выключенных звуках забава не начинается — она держится на звуке, и игра говорит об этом",
            centreHost.Said.Any(t => t.Contains("Звуки выключены")) && FieldOrNull(centre, "_amuse") is null
            && FieldOrNull(centre, "_pane")!.ToString() == "List",
            string.Join(" | ", centreHost.Said.TakeLast(1)));
        // Steps back out of the list, then sound is switched on again for the amusements that
        // follow.
        centre.Key(GameKey.Of(KeyCode.Num7));
        centreHost.Access.Sounds = true;

        // буква И открывает выбор забав
        centreHost.Said.Clear(); centre.Key(GameKey.Letter('и'));
        // The menu must hold four entries; Line(i) returns the text of each entry, which is
        // checked by position.
        check("«Зверинец»: буква И открывает выбор забав — три на слух и просто игра",
            centreHost.Said.Any(t => t.Contains("Как поиграем")) && ((System.Collections.IList)FieldOrNull(centre, "_menu")!).Count == 4
            && CallMethod(centre, "Line", 0)!.ToString()!.Contains("Мячик") && CallMethod(centre, "Line", 2)!.ToString()!.Contains("Бег")
            && CallMethod(centre, "Line", 3)!.ToString()!.Contains("Просто поиграть"),
            string.Join(" | ", centreHost.Said.TakeLast(1)));

        // мячик: мяч слышен летящим звуком, и его ловят в такт
        centreHost.Said.Clear(); centreHost.TonesHeard.Clear();
        // Num5 starts the first entry, the ball.
        centre.Key(GameKey.Of(KeyCode.Num5));
        // Starts true and is combined with &= in each round, so one round without the expected
        // tone fails the whole check.
        bool шаг = true;
        // Five rounds are played, because the result line must read 5 of 5.
        for (int k = 0; k < 5; k++)
        {
            // Tones are cleared before each throw so that only this round's tones are examined.
            centreHost.TonesHeard.Clear();
            centre.Key(GameKey.Of(KeyCode.Num6));
            // The throw must produce a tone whose Item1 is within 1 of 700 and whose Item2 is
            // exactly 1200.
            шаг &= centreHost.TonesHeard.Any(t => Math.Abs(t.Item1 - 700) < 1 && t.Item2 == 1200);
            // The injected clock moves 1200 ms ahead before the catch press, which is the interval
            // this test treats as on the beat.
            clockAt = clockAt.AddMilliseconds(1200);
            centre.Key(GameKey.Of(KeyCode.Num6));
        }
        check("«Зверинец»: мяч слышен как летящий звук, а пойманный в такт засчитан все пять раз",
            шаг && centreHost.Said.Any(t => t.Contains("В такт") && t.Contains("мячик — 5 из 5")),
            string.Join(" | ", centreHost.Said.TakeLast(1)));
        // After the reward the amusement must be closed and the pane back on the beast.
        check("«Зверинец»: за забаву дают то же, что за игру — настроение, энергию и опыт",
            centreHost.Said.Any(t => t.Contains("Забава «мячик»") && t.Contains("Опыта +8") && t.Contains("энергия"))
            && FieldOrNull(centre, "_amuse") is null && FieldOrNull(centre, "_pane")!.ToString() == "Pet",
            string.Join(" | ", centreHost.Said.TakeLast(1)));

        // прятки: сторону слышно панорамой, а высота голоса её называет
        centre.Key(GameKey.Letter('и')); centre.Key(GameKey.Of(KeyCode.Num2));
        // The Num2 before this line moved the menu cursor to the second entry, hide and seek.
        centreHost.Said.Clear(); centre.Key(GameKey.Of(KeyCode.Num5));
        // by records whether a replay produced a second tone.
        bool угадал = true, by = false;
        for (int k = 0; k < 5; k++)
        {
            centreHost.TonesHeard.Clear();
            centre.Key(GameKey.Of(KeyCode.Num6));
            // Only in the first round Num5 is pressed after Num6; by is true if exactly two tones
            // were heard, the original and its replay.
            if (k == 0) { centre.Key(GameKey.Of(KeyCode.Num5)); by = centreHost.TonesHeard.Count == 2; }
            // The last tone heard is the one that names the hiding side.
            var scene = centreHost.TonesHeard[^1];
            // The pan value decides the column: below −0.5 is 0, above 0.5 is 2, anything else is
            // 1. Example: pan −0.8 gives column 0.
            int column = scene.Item3 < -.5 ? 0 : scene.Item3 > .5 ? 2 : 1;
            // The pitch must be 400 + 400 × column, i.e. 400, 800 or 1200, so the side can be told
            // by pitch even on a mono speaker.
            угадал &= Math.Abs(scene.Item1 - (400 + 400 * column)) < 1;
            // The answer key is the digit '1' + column, so columns 0, 1 and 2 map to '1', '2' and
            // '3'.
            centre.Key(GameKey.Letter((char)('1' + column)));
        }
        check("«Зверинец»: в прятках сторону слышно панорамой, а высота голоса её называет — играется и на моно",
            угадал, $"сторона по панораме совпала с высотой: {угадал}");
        check("«Зверинец»: голос в прятках можно послушать ещё раз — забава на слух, а не на скорость",
            by, $"повтор {by}");
        // Only a few simulated seconds have passed since the ball reward, so this round must be
        // counted but marked as having no reward.
        check("«Зверинец»: угаданная сторона засчитана, а настроение второй раз за два часа не прибавляют",
            centreHost.Said.Count(t => t.Contains("Нашёл!")) == 5
            && centreHost.Said.Any(t => t.Contains("прятки — 5 из 5"))
            && centreHost.Said.Any(t => t.Contains("без награды")),
            string.Join(" | ", centreHost.Said.TakeLast(1)));

        // бег: первый шаг не считается, сбитый такт назван медленным
        centre.Key(GameKey.Letter('и')); centre.Key(GameKey.Of(KeyCode.Num2)); centre.Key(GameKey.Of(KeyCode.Num2));
        // Two Num2 presses select the third entry, running, and Num5 starts it.
        centreHost.Said.Clear(); centre.Key(GameKey.Of(KeyCode.Num5));
        // This first step only starts the rhythm and is not counted.
        centre.Key(GameKey.Of(KeyCode.Num6));
        for (int k = 0; k < 5; k++)
        {
            // Steps are 1000 ms apart except the second interval, which is 1600 ms. Four steps
            // count as even, one as slow, giving 4 of 5.
            clockAt = clockAt.AddMilliseconds(k == 1 ? 1600 : 1000);    // один такт сбит
            centre.Key(GameKey.Of(KeyCode.Num6));
        }
        check("«Зверинец»: ровный шаг засчитан, сбитый назван медленным, а первый шаг не считается",
            centreHost.Said.Count(t => t.Contains("Ровно.")) == 4
            && centreHost.Said.Any(t => t.Contains("Медленнее"))
            && centreHost.Said.Any(t => t.Contains("бег — 4 из 5")),
            string.Join(" | ", centreHost.Said.TakeLast(1)));

        // бросить можно в любой момент, но брошенная забава награды не даёт
        centreHost.Said.Clear(); centre.Key(GameKey.Letter('и')); centre.Key(GameKey.Of(KeyCode.Num5));
        // Num6 begins the game and Num7 abandons it at once; no experience line may follow.
        centre.Key(GameKey.Of(KeyCode.Num6)); centre.Key(GameKey.Of(KeyCode.Num7));
        check("«Зверинец»: брошенная забава награды не даёт — иначе выгодно было бы начинать и бросать",
            FieldOrNull(centre, "_amuse") is null && centreHost.Said.Any(t => t.Contains("в другой раз"))
            && !centreHost.Said.Any(t => t.Contains("Опыта +")),
            string.Join(" | ", centreHost.Said.TakeLast(1)));
        // «просто поиграть» живёт рядом с забавами, а не вместо них
        centreHost.Said.Clear(); centre.Key(GameKey.Letter('и')); centre.Key(GameKey.Of(KeyCode.Num2));
        // Three Num2 presses reach the fourth entry. Plain play shares the two-hour window, so it
        // must answer that the beast has already played.
        centre.Key(GameKey.Of(KeyCode.Num2)); centre.Key(GameKey.Of(KeyCode.Num2)); centre.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: у забав остался и прежний «просто поиграть» — забава не вместо игры, а рядом",
            centreHost.Said.Any(t => t.Contains("уже наигрался")) && FieldOrNull(centre, "_amuse") is null,
            string.Join(" | ", centreHost.Said.TakeLast(1)));
        // Disposes the session used for the centre, battle and amusement checks.
        centre.Dispose();

        // мир: шары, ячейки, башни и колесо
        worldType = host.GetType("Ralterix.Games.Zverinec.World")!;
        // The world, egg and later sector types are resolved here; World and Egg are stored in
        // class-level fields.
        var sectorType = host.GetType("Ralterix.Games.Zverinec.Sector")!;
        var wheelType = host.GetType("Ralterix.Games.Zverinec.Wheel")!;
        eggType = host.GetType("Ralterix.Games.Zverinec.Egg")!;
        // Ball names map to exact quality factors, and an unknown name gives 0. When the first two
        // CatchChance arguments are equal the chance is 0; with 1 against 40 and quality 1.5 it is
        // exactly 0.9, the cap.
        check("«Зверинец»: покебол берёт тем вернее, чем лучше шар, но выше девяноста процентов не берёт",
            (double)Invoke(worldType, "BallQuality", "покебол")!   == 1.0
            && (double)Invoke(worldType, "BallQuality", "хороший покебол")! == 1.25
            && (double)Invoke(worldType, "BallQuality", "отличный покебол")! == 1.5
            && (double)Invoke(worldType, "BallQuality", "камень")!     == 0.0
            && (double)Invoke(worldType, "CatchChance", 40.0, 40.0, 1.0)! == 0.0
            && Math.Abs((double)Invoke(worldType, "CatchChance", 1.0, 40.0, 1.5)! - 0.9) < 1e-4,
            $"отличным шаром по ослабленному: {Invoke(worldType, "CatchChance", 1.0, 40.0, 1.5)}");
        // Cells adds bought and won cells to the free six, so Cells(2, 1) = 6 + 2 + 1 = 9, and a
        // negative bought count still yields 6. Ease is 1.0 with no towers and 2.0 with two.
        check("«Зверинец»: шесть ячеек коллекции бесплатны, дальше место покупают или выигрывают, а своя башня ускоряет отдых зверя",
            (int)Invoke(worldType, "Cells", 0, 0)! == 6 && (int)Invoke(worldType, "Cells", 2, 1)! == 9
            && (int)Invoke(worldType, "Cells", -4, 0)! == 6
            && (double)Invoke(worldType, "Ease", 0)! == 1.0 && (double)Invoke(worldType, "Ease", 2)! == 2.0,
            $"ячеек с двумя купленными и одной выигранной: {Invoke(worldType, "Cells", 2, 1)}");

        // восемь секторов зовутся разными голосами в разных частях поля;
        // ветер приза не даёт
        check("«Зверинец»: на колесе восемь секторов, у каждого своё имя, свой голос и своё место на кругу",
            Enumerable.Range(0, 8).Select(SectorName).Distinct().Count() == 8
            && Enumerable.Range(0, 8).Select(SectorVoice).Distinct().Count() == 8
            && (double)MemberValue(SectorAt(0), "Pan")! > .9 && (double)MemberValue(SectorAt(4), "Pan")! < -.9
            && SectorName(6) == "яйцо" && SectorName(7) == "ветер"
            && Invoke(worldType, "Prize", Enum.Parse(sectorType, "Wind"), new Random(1)) is null
            && MemberValue(Invoke(worldType, "Prize", Enum.Parse(sectorType, "Ball"), new Random(1))!, "Id")!.ToString() == "покебол",
            string.Join(", ", Enumerable.Range(0, 8).Select(SectorName)));
        // Towers is read as a static field through reflection, so the null target is passed to
        // GetValue.
        var towers = (System.Collections.IList)worldType.GetField("Towers")!.GetValue(null)!;
        // Three distinct ids are required, and TowerById must return null for an id that does not
        // exist.
        check("«Зверинец»: в округе три башни с разными именами, и каждая ищется по своему ключу",
            towers.Count == 3 && towers.Cast<object>().Select(t => (string)MemberValue(t, "Id")!).Distinct().Count() == 3
            && Invoke(worldType, "TowerById", "ветряная") is not null
            && Invoke(worldType, "TowerById", "нет такой") is null,
            string.Join(", ", towers.Cast<object>().Select(t => MemberValue(t, "Name"))));

        // колесо идёт само, зовёт секторы разными голосами и встаёт, как приговорил
        // случай; Энтер останавливает его рукой
        var wheel = Activator.CreateInstance(wheelType, new Random(7))!;
        // The flags start optimistic and are cleared by any counterexample met in the loop below.
        var sectorsSeen = new HashSet<int>(); bool slowing = true, byName = false, inField = true;
        // The starting speed is kept so each step can be compared with the one before it.
        double last = Num(wheel, "Speed");
        // At most 2000 steps of 0.016, about 32 seconds of wheel time, before giving up.
        for (int k = 0; k < 2000 && !Is(wheel, "Over"); k++)
        {
            // Each step yields scenes whose Item1 is a sector index and whose Item2 tells whether
            // the sector was called by word.
            foreach (var scene in (System.Collections.IEnumerable)CallMethod(wheel, "Step", 0.016)!)
            {
                int own = (int)MemberValue(scene, "Item1")!;
                sectorsSeen.Add(own); byName |= (bool)MemberValue(scene, "Item2")!;
                // Every sector index seen must lie in 0..7.
                inField &= own >= 0 && own < 8;
            }
            double now = Num(wheel, "Speed");
            // Any rise in speed above 1e-4 marks the wheel as not slowing; smaller changes are
            // treated as rounding.
            if (now > last + .0001) slowing = false;
            last = now;
        }
        // The wheel must have stopped by itself, not by hand, and must have passed all eight
        // sectors on the way.
        check("«Зверинец»: колесо замедляется, проходит все восемь секторов и встаёт само",
            Is(wheel, "Over") && !Is(wheel, "ByHand") && slowing && inField && sectorsSeen.Count == 8,
            $"секторов повидала стрелка: {sectorsSeen.Count}, замедлялась: {slowing}");
        check("«Зверинец»: сектора зовутся голосом, пока стрелка быстра, и словом — когда замедлилась",
            byName, $"словом назван хоть один сектор: {byName}");
        // A second wheel is given one large step so it is moving before Stop is called.
        var hand = Activator.CreateInstance(wheelType, new Random(1))!;
        CallMethod(hand, "Step", 0.5);
        CallMethod(hand, "Stop");
        // After a manual stop, a further Step must return an empty list, so the pointer no longer
        // moves.
        check("«Зверинец»: Энтер останавливает колесо рукой, и дальше стрелка не идёт",
            Is(hand, "Over") && Is(hand, "ByHand") && ((System.Collections.IList)CallMethod(hand, "Step", 0.5)!).Count == 0,
            $"остановлено рукой: {Is(hand, "ByHand")}");

        // зёрна генератора подбираются по первому числу: одно ведёт к находке,
        // другое — к встрече с диким зверем
        int to9 = -1, toTreat = -1;
        // Seeds are tried in order until both kinds are found: a first NextDouble in [0.55, 0.85)
        // is kept as to9, and one below 0.40 as toTreat.
        for (int зерно = 0; зерно < 4000 && (to9 < 0 || toTreat < 0); зерно++)
        {
            double цифра = new Random(зерно).NextDouble();
            if (to9 < 0 && цифра >= .55 && цифра < .85) to9 = зерно;
            if (toTreat < 0 && цифра < .40) toTreat = зерно;
        }
        // This host's session later receives a fresh Random built from those seeds right before
        // each walk key.
        var rich = new FakeHost { Player = "Тестер", Coins = 40 };
        // A level-10 beast is used so the keeper fight and the later checks start from a known
        // level.
        var roller = MakeZver("Even", "Mixed", "Water", 10); Set(roller, "Name", "Тишка");
        var rollSave = Activator.CreateInstance(saveType)!;
        ((System.Collections.IList)MemberValue(rollSave, "Zveri")!).Add(roller);
        rich.Pocket["zverinec"] = (string)CallMethod(rollSave, "ToJson")!;
        // using var disposes the session when the method ends, because checks through to the end
        // keep using it.
        using var rolling = module.CreateSession(rich);
        // Seed 1 covers whatever Start draws; each walk below installs its own seeded Random.
        SetField(rolling, "_rng", new Random(1)); rolling.Start();
        // cat and stash are the session's live save object and its bag, kept across later steps
        // and read without reloading, so the checks see the session's in-memory state.
        var cat = FieldOrNull(rolling, "_save")!; var stash = (System.Collections.IDictionary)MemberValue(cat, "Bag")!;
        // The coin count before the walks is the baseline for measuring the fourth search's price.
        int before = rich.Coins;
        rich.Said.Clear();
        // Three walks, each reseeded with to9, must all give a find and cost nothing.
        for (int k = 0; k < 3; k++) { SetField(rolling, "_rng", new Random(to9)); rolling.Key(GameKey.Letter('г')); }
        bool cheap = rich.Coins == before
            && rich.Said.Count(t => t.Contains("Находка")) == 3;
        // The fourth walk within the hour must cost 5: before − 5.
        SetField(rolling, "_rng", new Random(to9)); rolling.Key(GameKey.Letter('г'));
        check("«Зверинец»: на прогулке три поиска в час бесплатны, а четвёртый стоит пять монет",
            cheap && rich.Coins == before - 5,
            $"монет было {before}, стало {rich.Coins}, находок {rich.Said.Count(t => t.Contains("Находка"))}");
        // The bag is counted after the walks; at least one entry must be there.
        int carried = stash.Count;
        check("«Зверинец»: находка с прогулки ложится в мешок — она не пропадает",
            carried >= 1 && rich.Said.Any(t => t.Contains("Находка")),
            $"строк в мешке {carried}, сказано: " + string.Join(" | ", rich.Said.TakeLast(1)));
        // без монет поиск не начинается, и игра говорит его цену
        rich.Coins = 3; rich.Said.Clear();
        // With 3 coins, the paid walk is refused and the price and the balance are both spoken.
        SetField(rolling, "_rng", new Random(to9)); rolling.Key(GameKey.Letter('г'));
        check("«Зверинец»: без монет прогулка не начинается — игра говорит, сколько стоит поиск",
            rich.Coins == 3 && rich.Said.Any(t => t.Contains("стоит 5 монет") && t.Contains("3")),
            string.Join(" | ", rich.Said.TakeLast(1)));
        // Coins go back to 40, and this paid walk costs 5, which is why 35 is expected after the
        // catch.
        rich.Coins = 40; rich.Said.Clear();
        // The toTreat seed leads to a wild beast, so the session must switch to a Battle pane in
        // Hunt mode and explain that key 9 throws a ball.
        SetField(rolling, "_rng", new Random(toTreat)); rolling.Key(GameKey.Letter('г'));
        check("«Зверинец»: на прогулке выходит дикий зверь, и игра учит его ловить",
            FieldOrNull(rolling, "_pane")!.ToString() == "Battle" && FieldOrNull(rolling, "_fight")!.ToString() == "Hunt"
            && rich.Said.Any(t => t.Contains("девятку") && t.Contains("покебол")),
            string.Join(" | ", rich.Said.TakeLast(1)));
        // Put adds a ball to the bag so that throwing is possible.
        CallMethod(rolling, "Put", "покебол");
        // Throwing at a healthy foe must be refused, leaving the ball in the bag and the battle
        // going on.
        rich.Said.Clear(); rolling.Key(GameKey.Letter('9'));
        check("«Зверинец»: на здорового зверя покебол не бросают — игра говорит, до чего его ослабить",
            rich.Said.Any(t => t.Contains("ещё крепок") && t.Contains("целый"))
            && Convert.ToInt32(stash["покебол"]) == 1 && FieldOrNull(rolling, "_pane")!.ToString() == "Battle",
            string.Join(" | ", rich.Said.TakeLast(1)));
        // The foe's hp is set to 1 so the ball can work, and seed 0 is installed for the catch
        // roll.
        Set(MemberValue(FieldOrNull(rolling, "_battle")!, "Foe")!, "Hp", 1.0);
        SetField(rolling, "_rng", new Random(0)); rich.Said.Clear(); rolling.Key(GameKey.Letter('9'));
        // пойманный зверь занимает одну ячейку из шести бесплатных
        var bark = (System.Collections.IList)MemberValue(cat, "Zveri")!;
        // The catch must add a second beast (2 of 6 cells used) named after its kind, and return
        // to the Pet pane.
        check("«Зверинец»: пойманный зверь занимает ячейку коллекции и зовётся по виду — кличку даёт карточка",
            FieldOrNull(rolling, "_pane")!.ToString() == "Pet" && bark.Count == 2
            && rich.Said.Any(t => t.Contains("Пойман!") && t.Contains("ячеек занято 2 из 6"))
            && MemberValue(bark[1]!, "Name")!.ToString() == MemberValue(bark[1]!, "Kind")!.ToString(),
            string.Join(" | ", rich.Said.TakeLast(1)));
        // 40 − 5 for the walk gives 35: catching a beast adds no coins.
        check("«Зверинец»: за поимку дают опыт, но не монеты и не добычу — добыча тут сам зверь",
            rich.Reason == "зверь пойман в «Зверинце»" && rich.Coins == 35,
            $"{rich.Reason}, монет {rich.Coins}");
        // Four more beasts take the collection from 2 to 6, filling every free cell.
        for (int k = 0; k < 4; k++) bark.Add(MakeZver("Even", "Mixed", "Fire", 3));
        // A new ball goes into the bag; the earlier one was used up by the catch.
        CallMethod(rolling, "Put", "покебол"); rich.Coins = 40;
        SetField(rolling, "_rng", new Random(toTreat)); rolling.Key(GameKey.Letter('г'));
        Set(MemberValue(FieldOrNull(rolling, "_battle")!, "Foe")!, "Hp", 1.0);
        // With all cells full the throw must be refused and the ball kept, so the bag still holds
        // 1 and the collection stays at 6.
        SetField(rolling, "_rng", new Random(0)); rich.Said.Clear(); rolling.Key(GameKey.Letter('9'));
        check("«Зверинец»: при занятых ячейках ловля отказывает, а покебол остаётся целым",
            rich.Said.Any(t => t.Contains("Все ячейки заняты") && t.Contains("целый"))
            && Convert.ToInt32(stash["покебол"]) == 1 && bark.Count == 6,
            string.Join(" | ", rich.Said.TakeLast(1)));
        // Two Num7 presses step back out of the hunt.
        rolling.Key(GameKey.Of(KeyCode.Num7)); rolling.Key(GameKey.Of(KeyCode.Num7));

        // яйцо созревает за сутки и ждёт свободной ячейки, а не пропадает
        eggAt = new DateTime(2026, 9, 14, 12, 0, 0, DateTimeKind.Utc);
        // The session clock is switched to EggClockNow, so the egg's age is measured against
        // eggAt.
        chunk = EggClockNow; SetField(rolling, "_clock", chunk);
        var eggs = (System.Collections.IList)MemberValue(cat, "Eggs")!;
        // The egg is 25 hours old, past the day it takes to ripen.
        eggs.Add(MakeEgg(eggAt.AddHours(-25)));
        // A walk is what brings up the ripe egg; with all cells full it must wait and say so, and
        // the egg must stay in the list.
        rich.Said.Clear(); SetField(rolling, "_rng", new Random(to9)); rolling.Key(GameKey.Letter('г'));
        check("«Зверинец»: созревшее яйцо ждёт свободной ячейки и говорит об этом, а не пропадает",
            rich.Said.Any(t => t.Contains("Яйцо готово вылупиться")) && eggs.Count == 1 && bark.Count == 6,
            $"яиц {eggs.Count}, зверей {bark.Count}, сказано: " + string.Join(" | ", rich.Said.TakeLast(1)));
        // Removing one beast frees a cell for the hatchling.
        bark.RemoveAt(bark.Count - 1);
        rich.Said.Clear();
        // The next walk must hatch the egg into index 5 as a level-5 beast named by its kind.
        SetField(rolling, "_rng", new Random(to9)); rolling.Key(GameKey.Letter('г'));
        check("«Зверинец»: яйцо выводит зверя пятого уровня, и он зовётся по виду — кличку даёт карточка",
            rich.Said.Any(t => t.Contains("Яйцо вылупилось")) && eggs.Count == 0 && bark.Count == 6
            && (int)MemberValue(bark[5]!, "Level")! == 5 && MemberValue(bark[5]!, "Name")!.ToString() == MemberValue(bark[5]!, "Kind")!.ToString(),
            $"яиц {eggs.Count}, зверей {bark.Count}, сказано: " + string.Join(" | ", rich.Said.TakeLast(1)));

        // буква Т открывает три башни; чужую держит смотритель, свою можно крутить
        rich.Said.Clear();
        // 'т' must list the three towers by position and show that the first is held by a keeper
        // and offers the wheel key.
        rolling.Key(GameKey.Letter('т'));
        check("«Зверинец»: буква Т открывает три башни и говорит про каждую, чья она",
            rich.Said.Any(t => t.Contains("В округе три башни"))
            && ((System.Collections.IList)FieldOrNull(rolling, "_menu")!).Count == 3
            && CallMethod(rolling, "Line", 0)!.ToString()!.Contains("Ветряная")
            && CallMethod(rolling, "Line", 1)!.ToString()!.Contains("Соляная")
            && CallMethod(rolling, "Line", 2)!.ToString()!.Contains("Тихая заводь")
            && CallMethod(rolling, "Line", 0)!.ToString()!.Contains("держит смотритель")
            && CallMethod(rolling, "Line", 0)!.ToString()!.Contains("К — крутить колесо"),
            string.Join(" | ", rich.Said.TakeLast(1)));
        rich.Said.Clear();
        // Num5 on the first tower starts a fight in Keeper mode.
        rolling.Key(GameKey.Of(KeyCode.Num5));
        var gbattle = FieldOrNull(rolling, "_battle")!;
        // The keeper's beast is reached through the battle's Foe and its Z member.
        var foeZ = MemberValue(MemberValue(gbattle, "Foe")!, "Z");
        var rollingZ = FieldOrNull(rolling, "_zver");
        // The keeper must be two levels above the player's beast, and its element must beat the
        // player's: Vs above 1.0.
        check("«Зверинец»: смотритель башни выше зверя на два уровня и стихию подбирает против твоей",
            FieldOrNull(rolling, "_fight")!.ToString() == "Keeper"
            && (int)MemberValue(foeZ!, "Level")! == (int)MemberValue(rollingZ!, "Level")! + 2
            && ElementVs(MemberValue(foeZ!, "Element")!.ToString()!, MemberValue(rollingZ!, "Element")!.ToString()!) > 1.0
            && rich.Said.Any(t => t.Contains("подобрал её против твоего зверя")),
            $"смотритель {MemberValue(foeZ!, "Level")} уровня против {MemberValue(rollingZ!, "Level")}");
        // The keeper's hp is set to 0 so the next move ends the fight as a win.
        Set(MemberValue(FieldOrNull(rolling, "_battle")!, "Foe")!, "Hp", 0.0);
        rich.Said.Clear();
        rolling.Key(GameKey.Letter('1'));
        // Towers holds tower ids as strings, and "ветряная" must be the only one.
        var owned = (System.Collections.IList)MemberValue(cat, "Towers")!;
        check("«Зверинец»: победа над смотрителем отдаёт башню, и первый доход берут сразу",
            owned.Count == 1 && owned[0]!.ToString() == "ветряная"
            && rich.Said.Any(t => t.Contains("башня Ветряная твоя") && t.Contains("первый можно забрать сейчас")),
            string.Join(" | ", rich.Said.TakeLast(1)));

        // своя башня платит раз в сутки и открывает колесо
        rich.Coins = 40;
        // Seed 0 is installed before opening the towers again, so the wheel spin that follows can
        // be repeated.
        SetField(rolling, "_rng", new Random(0));
        rolling.Key(GameKey.Letter('т'));
        rich.Said.Clear();
        // Opening an owned tower pays 15 coins (40 to 55) and opens the Wheel pane.
        rolling.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: своя башня раз в сутки платит пятнадцать монет и открывает колесо",
            rich.Coins == 55 && rich.Reason == "доход башни"
            && FieldOrNull(rolling, "_pane")!.ToString() == "Wheel"
            && rich.Said.Any(t => t.Contains("Доход: 15 монет")),
            $"{rich.Reason}, монет {rich.Coins}, " + string.Join(" | ", rich.Said.TakeLast(1)));
        // Tones are cleared so that only the wheel's voices are counted.
        rich.TonesHeard.Clear();
        // Lines spoken before the spin are skipped when counting sectors that were named by word.
        int toldFrom = rich.Said.Count;
        var voices = new HashSet<int>();
        // Up to 600 ticks of 0.05, 30 seconds in all, and the loop stops once _wheel becomes null.
        for (int k = 0; k < 600 && FieldOrNull(rolling, "_wheel") is not null; k++)
        {
            rolling.Tick(.05);
            // Frequencies are truncated to int, so the set counts distinct pitches.
            foreach (var t in rich.TonesHeard) voices.Add((int)t.Item1);
        }
        // The sectors field is assigned here because NamesSector, used on the next line, reads it.
        sectors = new[] { "монета.", "корм.", "покебол.", "лакомство.", "лекарь.", "снаряжение.", "яйцо.", "ветер." };
        int named = rich.Said.Skip(toldFrom).Count(NamesSector);
        check("«Зверинец»: колесо крутится само, звучит разными голосами и встаёт без Энтера",
            FieldOrNull(rolling, "_wheel") is null && voices.Count >= 4 && named >= 1
            && rich.Said.Any(t => t.Contains("Стрелка встала на")),
            $"голосов {voices.Count}, названо словом секторов {named}");
        rich.Said.Clear();
        // With the clock unchanged since the last spin, 'к' on the tower must refuse and leave no
        // wheel open.
        rolling.Key(GameKey.Letter('т')); rolling.Key(GameKey.Letter('к'));
        check("«Зверинец»: колесо крутят раз в три часа — второй раз оно не крутится",
            rich.Said.Any(t => t.Contains("уже крутили")) && FieldOrNull(rolling, "_wheel") is null,
            string.Join(" | ", rich.Said.TakeLast(1)));

        // отпущенный зверь уходит в мир и возвращается дикарём, которого можно
        // встретить на прогулке
        eggAt = eggAt.AddHours(4);
        // Num7 leaves the tower pane; the letters and digits that follow release a beast into the
        // world.
        rolling.Key(GameKey.Of(KeyCode.Num7));
        rolling.Key(GameKey.Letter('з')); rolling.Key(GameKey.Letter('у'));
        rolling.Key(GameKey.Of(KeyCode.Num2)); rolling.Key(GameKey.Of(KeyCode.Num5));
        rolling.Key(GameKey.Of(KeyCode.Num5));
        // Released must then hold exactly one beast.
        var away = (System.Collections.IList)MemberValue(cat, "Released")!;
        check("«Зверинец»: отпущенный зверь уходит в мир, откуда его можно встретить снова",
            away.Count == 1 && rich.Said.Any(t => t.Contains("на прогулке его можно встретить снова")),
            $"на воле {away.Count}");
        rich.Said.Clear();
        // A walk with the toTreat seed must meet the released beast, take it out of Released and
        // store it in _releasedFoe.
        SetField(rolling, "_rng", new Random(toTreat));
        rolling.Key(GameKey.Letter('г'));
        check("«Зверинец»: на прогулке узнают отпущенного зверя — он вернулся в свои края",
            rich.Said.Any(t => t.Contains("тот самый") && t.Contains("кого ты отпустил"))
            && away.Count == 0 && FieldOrNull(rolling, "_releasedFoe") is not null,
            string.Join(" | ", rich.Said.TakeLast(2)));

        // арена: дуэль за одним компьютером и по сети, турниры на четверых и на восьмерых
        string Json(object who) => (string)CallMethod(who, "ToJson")!;
        double N(object who, string param) => Convert.ToDouble(MemberValue(who, param)!);
        // Reads an arena entrant's beast name through its Z member.
        string ZName(object entrant) => (string)MemberValue(MemberValue(entrant, "Z")!, "Name")!;

        // дуэль: два зверя по очереди, и зверь после неё тот же, что до
        var calm = MakeZver("Even", "Mixed", "Water", 10); Set(calm, "Name", "Тишка");
        // A second beast in the same collection lets a local duel take its opponent from here.
        var grim = MakeZver("Fighter", "Fizik", "Fire", 10); Set(grim, "Name", "Рыжик");
        var pouch = Activator.CreateInstance(saveType)!;
        ((System.Collections.IList)MemberValue(pouch, "Zveri")!).Add(calm);
        ((System.Collections.IList)MemberValue(pouch, "Zveri")!).Add(grim);
        // The duel host is offline and has no seats added, so the duel runs at one computer.
        var duelHost = new FakeHost { Player = "Тестер", Coins = 40 };
        duelHost.Pocket["zverinec"] = Json(pouch);
        var duel = module.CreateSession(duelHost);
        // Seed 11 is set before Start so that the duel's hits and dodges can be repeated.
        SetField(duel, "_rng", new Random(11)); duel.Start();

        duelHost.Said.Clear(); duel.Key(GameKey.Letter('д'));
        // The arena menu must have four entries, with the opponent named on the duel line.
        check("«Зверинец»: буква Д открывает арену — дуэль и оба турнира",
            duelHost.Said.Any(t => t.Contains("Арена")) && ((System.Collections.IList)FieldOrNull(duel, "_menu")!).Count == 4
            && CallMethod(duel, "Line", 0)!.ToString()!.Contains("Дуэль") && CallMethod(duel, "Line", 0)!.ToString()!.Contains("Рыжик")
            && CallMethod(duel, "Line", 1)!.ToString()!.Contains("Турнир"),
            string.Join(" | ", duelHost.Said.TakeLast(1)));

        // Starting the duel must give seat 0 the turn and put the second beast in entrant slot 1.
        duelHost.Said.Clear(); duel.Key(GameKey.Of(KeyCode.Num5));
        var dueling = FieldOrNull(duel, "_duel")!;
        check("«Зверинец»: дуэль за одним компьютером берёт второго зверя из коллекции",
            dueling is not null && ((ITurnGame)duel).TurnSeat == 0 && ZName(CallMethod(dueling, "At", 1)!) == "Рыжик"
            && duelHost.Said.Any(t => t.Contains("Ходы закрытые")),
            $"ход {((ITurnGame)duel).TurnSeat}: " + string.Join(" | ", duelHost.Said.TakeLast(1)));

        // Seat 0's move is hidden: the turn passes to seat 1, and no damage or dodge line may
        // appear yet.
        duelHost.Said.Clear(); duel.Key(GameKey.Letter('1'));
        check("«Зверинец»: приём назван закрыто — ход перешёл второму, а удара ещё не было",
            ((ITurnGame)duel).TurnSeat == 1 && !duelHost.Said.Any(t => t.Contains("урона") || t.Contains("увернулся")),
            $"ход {((ITurnGame)duel).TurnSeat}: " + string.Join(" | ", duelHost.Said.TakeLast(1)));
        // Seat 1's move resolves both moves together, and the turn returns to seat 0.
        duelHost.Said.Clear(); duel.Key(GameKey.Letter('1'));
        check("«Зверинец»: оба приёма открылись разом — удар случился, и ход снова у первого",
            ((ITurnGame)duel).TurnSeat == 0 && duelHost.Said.Any(t => t.Contains("урона") || t.Contains("увернулся") || t.Contains("пропускает ход")),
            string.Join(" | ", duelHost.Said.TakeLast(2)));

        // The beast reference, experience and fullness are recorded before the duel is played out.
        var mine = FieldOrNull(duel, "_zver")!; double xp = N(mine, "Xp"), hunger = N(mine, "Sytost");
        int coins = duelHost.Coins;
        // Up to 300 presses, cycling keys '1' to '4' with R % 4, until _duel becomes null.
        for (int R = 0; FieldOrNull(duel, "_duel") is not null && R < 300; R++) duel.Key(GameKey.Letter((char)('1' + R % 4)));
        // The beast must be the same object as before (reference equality) with unchanged
        // experience and fullness, while coins must have gone up.
        var loaded0 = FieldOrNull(duel, "_zver")!;
        check("«Зверинец»: дуэль доигрывается, победитель объявлен, и зверь от неё не изменился",
            FieldOrNull(duel, "_duel") is null && duelHost.Said.Any(t => t.Contains("Дуэль кончена"))
            && mine == loaded0 && N(loaded0, "Xp") == xp && N(loaded0, "Sytost") == hunger && duelHost.Coins > coins,
            $"опыт {N(loaded0, "Xp")} против {xp}, сытость {N(loaded0, "Sytost")} против {hunger}, " +
            $"монет было {coins}, стало {duelHost.Coins}");

        // по сети дуэль ждёт, пока друг пришлёт своего зверя
        var netHost = new FakeHost { Player = "Тестер", Coins = 40, Online = true };
        // Two seats make the session treat the second player as a remote friend.
        netHost.Seats.Add("Тестер"); netHost.Seats.Add("Гость");
        var pouch2 = Activator.CreateInstance(saveType)!;
        var shy = MakeZver("Tank", "Fizik", "Grass", 12); Set(shy, "Name", "Шустрик");
        ((System.Collections.IList)MemberValue(pouch2, "Zveri")!).Add(shy);
        netHost.Pocket["zverinec"] = Json(pouch2);
        var net = module.CreateSession(netHost);
        // Seed 5 is set before Start so the networked duel can be repeated.
        SetField(net, "_rng", new Random(5)); net.Start();
        // The challenge is sent, but no one moves yet: TurnSeat is −1 and _duel stays null.
        netHost.Said.Clear(); net.Key(GameKey.Letter('д')); net.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: по сети дуэль ждёт зверя друга — до ответа никто не ходит",
            ((ITurnGame)net).TurnSeat == -1 && FieldOrNull(net, "_duel") is null
            && netHost.Said.Any(t => t.Contains("вызов") && t.Contains("Гость")),
            $"ход {((ITurnGame)net).TurnSeat}: " + string.Join(" | ", netHost.Said.TakeLast(1)));

        // Spoken lines are cleared so the detail string shows only what follows the friend's
        // answer.
        netHost.Said.Clear();
        // The friend's collection is built as a save and delivered through IPocketGame.Pocket for
        // seat 1.
        var pouch3 = Activator.CreateInstance(saveType)!;
        var sly = MakeZver("Swift", "Mental", "Spark", 11); Set(sly, "Name", "Бублик");
        ((System.Collections.IList)MemberValue(pouch3, "Zveri")!).Add(sly);
        ((IPocketGame)net).Pocket(1, Json(pouch3));
        // Once the friend's beast arrives the duel must exist, use that beast as entrant 1 and
        // give seat 0 the turn.
        var duelled = FieldOrNull(net, "_duel")!;
        check("«Зверинец»: зверь друга приходит из его коллекции и выходит на дуэль",
            duelled is not null && ZName(CallMethod(duelled, "At", 1)!) == "Бублик" && ((ITurnGame)net).TurnSeat == 0,
            $"ход {((ITurnGame)net).TurnSeat}: " + string.Join(" | ", netHost.Said));

        // по сети свои приёмы слышит только тот, чей ход
        netHost.Said.Clear(); netHost.SaidTo.Clear();
        // After seat 0's move exactly one "your moves" line must be said, and only to seat 1.
        net.Key(GameKey.Letter('1'));
        check("«Зверинец»: по сети приёмы называет вслух только тот, чей ход",
            netHost.SaidTo.Count(x => x.Item2.Contains("Твои приёмы")) == 1
            && netHost.SaidTo.Single(x => x.Item2.Contains("Твои приёмы")).Item1 == 1,
            string.Join(" | ", netHost.SaidTo.Select(x => $"{x.Item1}: {x.Item2}")));

        // турниры: на четверых и недельный на восьмерых, который бывает раз в неделю
        var four = new FakeHost { Player = "Тестер", Coins = 40 };
        // A level-14 beast is given large training values so it can carry a tournament.
        var champion = MakeZver("Even", "Mixed", "Stone", 14); Set(champion, "Name", "Клякса");
        Set(champion, "Training", new Dictionary<string, int> {
            ["Health"] = 500, ["Power"] = 500, ["Armor"] = 200, ["Will"] = 200, ["Speed"] = 200 });
        // The save holds only this beast, so the tournament's other entrants must come from
        // somewhere else.
        var purse = Activator.CreateInstance(saveType)!;
        ((System.Collections.IList)MemberValue(purse, "Zveri")!).Add(champion);
        four.Pocket["zverinec"] = Json(purse);
        // using var keeps the arena session alive until the method ends.
        using var arener = module.CreateSession(four);
        // Seed 21 is set before Start so that tournament pairings and fights can be repeated.
        SetField(arener, "_rng", new Random(21)); arener.Start();
        four.Said.Clear();
        // Num2 moves to the second arena entry, the four-seat tournament, and Num5 starts it.
        arener.Key(GameKey.Letter('д')); arener.Key(GameKey.Of(KeyCode.Num2)); arener.Key(GameKey.Of(KeyCode.Num5));
        var ring = FieldOrNull(arener, "_arena")!;
        check("«Зверинец»: турнир на четверых собирается из игрока и зверей из центра",
            ring is not null && (int)MemberValue(ring, "Size")! == 4 && four.Said.Any(t => t.Contains("Турнир на 4")),
            string.Join(" | ", four.Said.TakeLast(1)));
        four.Said.Clear();
        // Up to 400 presses: a move key when a seat has the turn, otherwise Num5 to move things
        // on.
        for (int R = 0; FieldOrNull(arener, "_arena") is not null && R < 400; R++)
        {
            if (((ITurnGame)arener).TurnSeat >= 0) arener.Key(GameKey.Letter((char)('1' + R % 4)));
            else arener.Key(GameKey.Of(KeyCode.Num5));
        }
        // A four-seat tournament must end with a winner and leave the saved WonCells at 0.
        check("«Зверинец»: турнир доигран до победителя, простой турнир ячеек не даёт",
            FieldOrNull(arener, "_arena") is null && four.Said.Any(t => t.Contains("Турнир на 4 выиграл"))
            && (int)SavedValue(four.Pocket["zverinec"], "WonCells")! == 0,
            string.Join(" | ", four.Said.TakeLast(1)));

        // Two Num2 presses select the third entry, the weekly eight-seat tournament.
        four.Said.Clear();
        arener.Key(GameKey.Letter('д')); arener.Key(GameKey.Of(KeyCode.Num2));
        arener.Key(GameKey.Of(KeyCode.Num2)); arener.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: недельный турнир — восемь мест",
            FieldOrNull(arener, "_arena") is not null && (int)MemberValue(FieldOrNull(arener, "_arena")!, "Size")! == 8,
            string.Join(" | ", four.Said.TakeLast(1)));
        four.Said.Clear();
        // The same loop runs with up to 600 presses, since eight entrants play more matches.
        for (int R = 0; FieldOrNull(arener, "_arena") is not null && R < 600; R++)
        {
            if (((ITurnGame)arener).TurnSeat >= 0) arener.Key(GameKey.Letter((char)('1' + R % 4)));
            else arener.Key(GameKey.Of(KeyCode.Num5));
        }
        // The result is read from the saved pocket, not from the session.
        var trophies = LoadSave(four.Pocket["zverinec"])!;
        // Two cells must be won, and WeeklyAt must be later than five minutes before the real
        // current time.
        check("«Зверинец»: недельный турнир даёт две ячейки и запирается на неделю",
            FieldOrNull(arener, "_arena") is null && (int)MemberValue(trophies, "WonCells")! == 2
            && (DateTime)MemberValue(trophies, "WeeklyAt")! > DateTime.UtcNow.AddMinutes(-5),
            $"ячеек выиграно {MemberValue(trophies, "WonCells")}, " +
            $"когда играли {MemberValue(trophies, "WeeklyAt")}");

        // Opening the weekly tournament again in the same week must not start it.
        four.Said.Clear();
        arener.Key(GameKey.Letter('д')); arener.Key(GameKey.Of(KeyCode.Num2));
        arener.Key(GameKey.Of(KeyCode.Num2)); arener.Key(GameKey.Of(KeyCode.Num5));
        check("«Зверинец»: недельный турнир второй раз за неделю не начинается — строкой о сроке",
            CallMethod(arener, "Line", 2)!.ToString()!.Contains("Недельный турнир уже играли")
            && FieldOrNull(arener, "_arena") is null,
            CallMethod(arener, "Line", 2)!.ToString()!);
    }
}
