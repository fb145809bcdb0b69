/*
 * Runs the self-test scenarios for game tables, the catalogue, ratings, achievements and game
 * actions against the loaded modules. Each scenario reports through the `check` callback as a
 * named pass or fail line, with a detail string such as ids, option keys or spoken lines.
 * `CheckTablesAndCatalogue` runs the scenarios one after another. All pass or fail conditions come
 * from the `Checks.Instance` predicates. A scenario that drives a session gets its input through
 * `PressAs`, which picks the acting seat on the `FakeHost` before sending keys.
 */
using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>
/// Сценарии столов и каталога: крестики-нолики, морской бой и дурак по сети, каталог, рейтинги,
/// достижения и действия игр. Каждый предикат <see cref="Checks"/> — своя строка проверки.
/// Предикаты шашек (IsCheckers, CheckersOptionIsValid, IsCheckersVeteran) не вызываются: игры
/// «шашки» в программе нет.
/// </summary>
internal static partial class SelfTest
{
    private static void CheckTablesAndCatalogue(Action<string, bool, string> check, Ralterix.Shared.PluginLoader.Loaded loaded)
    {
        // Каждый сценарий идёт до конца сам: сбой одного не прячет строки остальных.
        foreach (var (name, part) in new (string, Action<Action<string, bool, string>, PluginLoader.Loaded>)[]
        {
            ("крестики-нолики", CheckTicTacToe), ("морской бой по сети", CheckBattleshipOnline),
            ("дурак по сети вдвоём", CheckDurakTwoOnline), ("переводной дурак по сети втроём", CheckDurakThreeOnline),
            ("каталог игр", CheckCatalogue), ("достижения", CheckAchievements), ("действия игр", CheckActions),
        })
        {
            // A scenario that throws adds one failing line named after it, carrying
            // `e.ToString()`. Lines it reported before throwing stay, and the loop moves on to the
            // next scenario.
            try { part(check, loaded); }
            catch (Exception e) { check($"«{name}» проверяется до конца", false, e.ToString()); }
        }
    }

    /// <summary>Нажать клавиши за место <paramref name="seat"/>.</summary>
    private static void PressAs(IGameSession session, FakeHost host, int seat, params GameKey[] keys)
    {
        // The seat is set once, before any key. Every key in this call is pressed with that seat,
        // and the seat stays set after the call returns.
        host.Seat = seat;
        foreach (var key in keys) session.Key(key);
    }


    private static void CheckTicTacToe(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsTicTacToe);
        check("крестики-нолики есть в каталоге", module != null, "нет модуля tictactoe");
        // Without a matching module only the presence line is reported, since every later check
        // reads from `module`.
        if (module == null) return;
        // The detail lists only the keys of options that fail the predicate, not all options.
        check("у каждой настройки крестиков-ноликов есть название и значения", module.Options.All(c.TicTacToeOptionIsValid),
            string.Join(", ", module.Options.Where(o => !c.TicTacToeOptionIsValid(o)).Select(o => o.Key)));
        check("крестики-нолики объявляют действие «свободные клетки»", module.Actions.Any(c.IsFreeAction),
            string.Join(", ", module.Actions.Select(a => a.Id)));
        check("запретный ряд — значение усложнения, а не отдельная настройка «row»", module.Options.All(c.IsNotRowOption),
            string.Join(", ", module.Options.Select(o => o.Key)));

        // Mode and the `twist` value go into the setup before `CreateSession` and `Start`, because
        // the next two checks look at what `host.Said` holds right after `Start`.
        var host = new FakeHost { Player = "Evredex" };
        host.Setup.Mode = "hotseat";
        host.Setup.Set("twist", 1);
        var session = module.CreateSession(host);
        session.Start();
        check("партия вдвоём за одним компьютером так и называется", host.Said.Any(c.MentionsTwoPlayers), string.Join(" | ", host.Said));
        check("усложнение «запретный ряд» названо в начале партии", host.Said.Any(c.MentionsForbiddenRow), string.Join(" | ", host.Said));
        PressAs(session, host, 0, GameKey.Of(KeyCode.Right), GameKey.Of(KeyCode.Home));
        // The `Count > 0` test keeps `[^1]` from throwing on an empty list. Only the last spoken
        // line is examined, so this depends on `Home` being the final key pressed above.
        check("верхняя левая клетка называется по-шахматному: «а 1»", host.Said.Count > 0 && c.SpeaksCellA1(host.Said[^1]), string.Join(" | ", host.Said));
    }

    private static void CheckCatalogue(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var ids = loaded.Modules.Select(c.GetModuleId).ToList();
        // `Count > 0` makes an empty catalogue fail instead of passing vacuously. Distinct ids
        // count equal to the full count only without duplicates: ids a, b, a give 2 against 3 and
        // fail.
        check("у каждой игры каталога свой id", ids.Count > 0 && ids.Distinct().Count() == ids.Count, string.Join(", ", ids));
        check("id игры совпадает с id в её описании", loaded.Modules.All(m => c.GetModuleInfo(m).Id == m.Id),
            string.Join(", ", loaded.Modules.Where(m => c.GetModuleInfo(m).Id != m.Id).Select(m => m.Id + "/" + c.GetModuleInfo(m).Id)));
        var titles = loaded.Modules.Select(m => new KeyValuePair<string, string>(c.GetModuleIdForNames(m), c.GetModuleInfo(m).Title)).ToList();
        // Titles must be both non-empty and pairwise distinct. The pairs keep each id next to its
        // title only for the detail string.
        check("у каждой игры своё непустое название", titles.All(t => t.Value.Length > 0) && titles.Select(t => t.Value).Distinct().Count() == titles.Count,
            string.Join(", ", titles.Select(c.FormatPair)));
        var profile = new PlayerProfile();
        profile.ToggleFavorite("tictactoe");
        // The same profile, with only tictactoe marked favourite, is arranged twice: once by title
        // alone and once with favourites first.
        var byTitle = GameOrder.Arrange(loaded.Modules, 0, profile, favoritesFirst: false);
        var favourite = GameOrder.Arrange(loaded.Modules, 0, profile, favoritesFirst: true).Select(c.GetModuleIdForOrder).ToList();
        // Zipping the list with itself shifted by one yields each neighbour pair, n-1 pairs for n
        // games. Equal titles pass because the culture-aware compare allows 0, and a single game
        // gives no pairs and counts as sorted.
        bool sorted = byTitle.Zip(byTitle.Skip(1)).All(p => string.Compare(p.First.Info.Title, p.Second.Info.Title, StringComparison.CurrentCulture) <= 0);
        // The favourite order must be tictactoe followed by exactly the title order with tictactoe
        // removed. Favouriting may move only that game and must leave the others' order intact.
        check("сетка по названию идёт по алфавиту, а любимая игра встаёт первой",
            sorted && byTitle.Count == ids.Count && favourite.FirstOrDefault() == "tictactoe"
                && favourite.Skip(1).SequenceEqual(byTitle.Select(c.GetModuleIdForOrder).Where(id => id != "tictactoe")),
            string.Join(", ", favourite));
        // `SequenceEqual` demands these four ids in this exact order, not just the same set.
        check("рейтинг есть у каждого режима игры", GameRating.All.Select(c.GetRatingId).SequenceEqual(["bot", "hotseat", "online", "solo"]),
            string.Join(", ", GameRating.All.Select(c.GetRatingId)));
        check("общие все рейтинги, кроме одиночного", GameRating.All.Where(r => !c.IsSharedRating(r)).Select(c.GetRatingId).SequenceEqual(["solo"]),
            string.Join(", ", GameRating.All.Select(r => c.GetRatingId(r) + (c.IsSharedRating(r) ? " общий" : " личный"))));
    }

    private static void CheckAchievements(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var games = loaded.Modules;
        var all = Achievements.All(games);
        string Ids(IEnumerable<Achievement> list) => string.Join(", ", list.Select(c.GetAchievementId));
        check("в каталоге достижений есть первая победа", all.Any(c.IsFirstWin), Ids(all));
        check("в каталоге достижений есть «свой зверь»", all.Any(c.IsPetAchievement), Ids(all));
        check("в каталоге достижений есть двадцатый уровень", all.Any(c.IsLevel20), Ids(all));
        check("каждое достижение лежит в известной группе", all.All(c.HasKnownGroup),
            string.Join(", ", all.Where(a => !c.HasKnownGroup(a)).Select(c.GetGroup)));

        var first = new PlayerProfile();
        first.AddPlay("durak");
        first.AddRecord("durak", 0, 0, 1);
        var lost = Achievements.Grant(first, games);
        first.AddPlay("durak");
        first.AddRecord("durak", 1, 0, 0);
        var won = Achievements.Grant(first, games);
        check("первая сыгранная партия открывает «первую партию»", lost.Any(c.IsFirstPlay), Ids(lost));
        // `Grant` runs again on the same profile, so first-play, already granted, must not come
        // back. `won.Count == 1` requires first-win to be the only new entry.
        check("«первая победа» открывается победой, а не первой проигранной партией", !lost.Any(c.IsFirstWinUnlocked) && won.Count == 1 && won.All(c.IsFirstWinUnlocked),
            $"после поражения: {Ids(lost)}; после победы: {Ids(won)}");

        var winner = new PlayerProfile();
        winner.AddPlay("durak");
        winner.AddRecord("durak", 1, 0, 0);
        var one = Achievements.Grant(winner, games);
        // A fresh profile whose first record is a win gets both first-play and first-win from one
        // `Grant` call, and nothing else.
        check("одна выигранная партия открывает ровно первую партию и первую победу", one.Count == 2 && one.All(c.IsFirstPlayOrWin), Ids(one));

        var everyone = new PlayerProfile();
        foreach (var g in games.Skip(1)) everyone.AddPlay(g.Id);
        var almost = Achievements.Grant(everyone, games);
        everyone.AddPlay(games[0].Id);
        var every = Achievements.Grant(everyone, games);
        check("«все игры» открываются только последней несыгранной игрой", !almost.Any(c.IsAllGames) && every.Any(c.IsAllGames),
            $"без одной: {Ids(almost)}; со всеми: {Ids(every)}");

        var keeper = new PlayerProfile();
        keeper.AddPlay("zverinec");
        var noPet = Achievements.Grant(keeper, games);
        keeper.DataSet("zverinec", "{\"pet\":1}");
        var pet = Achievements.Grant(keeper, games);
        // `noPet` must be non-empty, since the play above earns first-play, and still lack the pet
        // achievement.
        check("без сохранённого зверя «свой зверь» не открывается", noPet.Count > 0 && noPet.All(c.IsNotPetAchievement), Ids(noPet));
        // The pet achievement only asks `HasData("zverinec")`, so any saved data unlocks it.
        check("зверь в сохранении «Зверинца» открывает «свой зверь»", pet.Any(c.IsPetUnlocked), Ids(pet));

        var veteran = new PlayerProfile();
        // Play counts are written directly. Durak reaches `VeteranPlays` exactly, while uno stays
        // one below it.
        veteran.Plays["durak"] = Achievements.VeteranPlays;
        veteran.Plays["uno"] = Achievements.VeteranPlays - 1;
        var vets = Achievements.Grant(veteran, games);
        check("ветеран у каждой игры свой: пятьдесят партий в дурака дают ветерана дурака, сорок девять в уно — ещё нет",
            games.All(g => all.Any(a => a.Id == "game-veteran:" + g.Id)) && vets.Any(a => a.Id == "game-veteran:durak") && vets.All(c.IsNotUnoVeteran),
            Ids(vets));

        // XP is one point under level 20 and coins one under 500, so one profile tests both
        // thresholds. After the increments below, level-20 and coins-500 must both appear in the
        // second grant only.
        var grown = new PlayerProfile { Xp = PlayerLevel.XpForLevel(20) - 1, Coins = 499 };
        var below = Achievements.Grant(grown, games);
        grown.Xp++;
        grown.Coins++;
        var reached = Achievements.Grant(grown, games);
        check("двадцатый уровень открывается ровно на отметке", !below.Any(c.IsLevel20Unlocked) && reached.Any(c.IsLevel20Unlocked),
            $"ниже: {Ids(below)}; на отметке: {Ids(reached)}");
        check("пятьсот монет открываются ровно на отметке", !below.Any(c.IsCoins500) && reached.Any(c.IsCoins500),
            $"ниже: {Ids(below)}; на отметке: {Ids(reached)}");
    }

    private static void CheckActions(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        // `Count > 0` fails an empty catalogue. The detail lists both the games without actions
        // and those with them.
        check("каждая игра объявляет свои действия, и их клавиши можно переназначить", loaded.Modules.Count > 0 && loaded.Modules.All(c.HasActions),
            "без действий: " + string.Join(", ", loaded.Modules.Where(c.HasNoActions).Select(c.GetModuleIdForActions))
                + "; с действиями: " + string.Join(", ", loaded.Modules.Where(c.HasActions).Select(c.GetModuleIdForCheck)));
    }
}
