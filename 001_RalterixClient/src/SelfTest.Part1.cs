using Ralterix.Client.Ui;
using Ralterix.Shared;

namespace Ralterix.Client;

internal static partial class SelfTest
{
    private static void CheckScenariosPart1(Action<string, bool, string> check, Ralterix.Shared.PluginLoader.Loaded loaded)
    {
        // Каждая часть идёт до конца сама: сбой одной не прячет строки остальных.
        foreach (var (name, part) in new (string, Action<Action<string, bool, string>, PluginLoader.Loaded>)[]
        {
            ("крестики-нолики", CheckTicTacToe), ("морской бой по сети", CheckBattleshipOnline),
            ("дурак по сети вдвоём", CheckDurakTwoOnline), ("переводной дурак по сети втроём", CheckDurakThreeOnline),
            ("каталог игр", CheckCatalogue), ("достижения", CheckAchievements), ("действия игр", CheckActions),
        })
        {
            try { part(check, loaded); }
            catch (Exception e) { check($"«{name}» проверяется до конца", false, e.ToString()); }
        }
    }

    /// <summary>Нажать клавишу за место <paramref name="seat"/>.</summary>
    private static void Press(IGameSession session, FakeHost host, int seat, params GameKey[] keys)
    {
        host.Seat = seat;
        foreach (var key in keys) session.Key(key);
    }

    private static GameKey K(KeyCode code) => GameKey.Of(code);

    private static void CheckTicTacToe(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var module = loaded.Modules.FirstOrDefault(c.IsTicTacToe);
        check("крестики-нолики есть в каталоге", module != null, "нет модуля tictactoe");
        if (module == null) return;
        check("у каждой настройки крестиков-ноликов есть название и значения", module.Options.All(c.TicTacToeOptionIsValid),
            string.Join(", ", module.Options.Where(o => !c.TicTacToeOptionIsValid(o)).Select(o => o.Key)));
        check("крестики-нолики объявляют действие «свободные клетки»", module.Actions.Any(c.IsFreeAction),
            string.Join(", ", module.Actions.Select(a => a.Id)));

        var host = new FakeHost { Player = "Evredex" };
        host.Setup.Mode = "hotseat";
        host.Setup.Set("twist", 1);
        var session = module.CreateSession(host);
        session.Start();
        check("партия вдвоём за одним компьютером так и называется", host.Said.Any(c.MentionsTwoPlayers), string.Join(" | ", host.Said));
        check("запретный ряд — значение усложнения, а не своя настройка, и партия его называет",
            module.Options.All(c.IsNotRowOption) && host.Said.Any(c.MentionsForbiddenRow),
            string.Join(", ", module.Options.Select(o => o.Key)) + " | " + string.Join(" | ", host.Said));
        Press(session, host, 0, K(KeyCode.Right), K(KeyCode.Home));
        check("клетка называется по-шахматному: «а 1»", host.Said.Count > 0 && c.SpeaksCellA1(host.Said[^1]), string.Join(" | ", host.Said));
    }

    private static void CheckCatalogue(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var ids = loaded.Modules.Select(c.GetModuleId).ToList();
        check("у каждой игры каталога свой id, и он же в её описании",
            ids.Count > 0 && ids.Distinct().Count() == ids.Count && loaded.Modules.All(m => c.GetModuleInfo(m).Id == m.Id),
            string.Join(", ", ids));
        var titles = loaded.Modules.Select(m => new KeyValuePair<string, string>(c.GetModuleIdForNames(m), c.GetModuleInfo(m).Title)).ToList();
        check("у каждой игры своё непустое название", titles.All(t => t.Value.Length > 0) && titles.Select(t => t.Value).Distinct().Count() == titles.Count,
            string.Join(", ", titles.Select(c.FormatPair)));
        var profile = new PlayerProfile();
        profile.ToggleFavorite("tictactoe");
        var byTitle = GameOrder.Arrange(loaded.Modules, 0, profile, favoritesFirst: false);
        var favourite = GameOrder.Arrange(loaded.Modules, 0, profile, favoritesFirst: true).Select(c.GetModuleIdForOrder).ToList();
        bool sorted = byTitle.Zip(byTitle.Skip(1)).All(p => string.Compare(p.First.Info.Title, p.Second.Info.Title, StringComparison.CurrentCulture) <= 0);
        check("сетка по названию идёт по алфавиту, а любимая игра встаёт первой",
            sorted && byTitle.Count == ids.Count && favourite.FirstOrDefault() == "tictactoe"
                && favourite.Skip(1).SequenceEqual(byTitle.Select(c.GetModuleIdForOrder).Where(id => id != "tictactoe")),
            string.Join(", ", favourite));
        var ratings = GameRating.All.Select(c.GetRatingId).ToList();
        check("рейтинг есть у каждого режима, и только одиночный не общий",
            ratings.SequenceEqual(["bot", "hotseat", "online", "solo"]) && GameRating.All.Where(r => !c.IsSharedRating(r)).Select(c.GetRatingId).SequenceEqual(["solo"]),
            string.Join(", ", GameRating.All.Select(r => r.Id + (c.IsSharedRating(r) ? " общий" : " личный"))));
    }

    private static void CheckAchievements(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        var games = loaded.Modules;
        var all = Achievements.All(games);
        string Ids(IEnumerable<Achievement> list) => string.Join(", ", list.Select(c.GetAchievementId));
        check("в каталоге достижений есть первая партия, первая победа, все игры, зверь, двадцатый уровень и пятьсот монет",
            all.Any(c.IsFirstPlay) && all.Any(c.IsFirstWin) && all.Any(c.IsAllGames) && all.Any(c.IsPetAchievement) && all.Any(c.IsLevel20) && all.Any(c.IsCoins500),
            Ids(all));
        check("каждое достижение лежит в известной группе", all.All(c.HasKnownGroup),
            string.Join(", ", all.Where(a => !c.HasKnownGroup(a)).Select(c.GetGroup)));

        var first = new PlayerProfile();
        first.AddPlay("durak");
        first.AddRecord("durak", 0, 0, 1);
        var lost = Achievements.Grant(first, games);
        first.AddPlay("durak");
        first.AddRecord("durak", 1, 0, 0);
        var won = Achievements.Grant(first, games);
        check("проигранная первая партия открывает «первую партию», а выигранная следом — только «первую победу»",
            lost.Any(c.IsFirstPlay) && !lost.Any(c.IsFirstWinUnlocked) && won.Count == 1 && won.All(c.IsFirstWinUnlocked),
            $"после поражения: {Ids(lost)}; после победы: {Ids(won)}");

        var winner = new PlayerProfile();
        winner.AddPlay("durak");
        winner.AddRecord("durak", 1, 0, 0);
        var one = Achievements.Grant(winner, games);
        check("одна выигранная партия открывает ровно первую партию и первую победу", one.Count == 2 && one.All(c.IsFirstPlayOrWin), Ids(one));

        var everyone = new PlayerProfile();
        foreach (var g in games.Skip(1)) everyone.AddPlay(g.Id);
        var almost = Achievements.Grant(everyone, games);
        everyone.AddPlay(games[0].Id);
        var every = Achievements.Grant(everyone, games);
        check("«все игры» открываются только последней несыгранной игрой", !almost.Any(c.IsAllGames) && every.Any(c.IsAllGames),
            $"без одной: {Ids(almost)}; со всеми: {Ids(every)}");

        var petless = new PlayerProfile();
        petless.AddPlay("zverinec");
        var noPet = Achievements.Grant(petless, games);
        petless.DataSet("zverinec", "{\"pet\":1}");
        var pet = Achievements.Grant(petless, games);
        check("«свой зверь» открывается, когда у «Зверинца» есть сохранённый зверь", noPet.All(c.IsNotPetAchievement) && pet.Any(c.IsPetUnlocked),
            $"без зверя: {Ids(noPet)}; со зверем: {Ids(pet)}");

        var veteran = new PlayerProfile();
        veteran.Plays["durak"] = Achievements.VeteranPlays;
        veteran.Plays["uno"] = Achievements.VeteranPlays - 1;
        var vets = Achievements.Grant(veteran, games);
        check("ветеран у каждой игры свой: пятьдесят партий в дурака дают ветерана дурака, сорок девять в уно — ничего",
            games.All(g => all.Any(a => a.Id == "game-veteran:" + g.Id)) && vets.Any(a => a.Id == "game-veteran:durak") && vets.All(c.IsNotUnoVeteran),
            Ids(vets));

        var grown = new PlayerProfile { Xp = PlayerLevel.XpForLevel(20) - 1, Coins = 499 };
        var below = Achievements.Grant(grown, games);
        grown.Xp++;
        grown.Coins++;
        var reached = Achievements.Grant(grown, games);
        check("двадцатый уровень и пятьсот монет открываются ровно на отметке", below.Count == 0 && reached.Any(c.IsLevel20Unlocked) && reached.Any(c.IsCoins500),
            $"ниже: {Ids(below)}; на отметке: {Ids(reached)}");
    }

    private static void CheckActions(Action<string, bool, string> check, PluginLoader.Loaded loaded)
    {
        var c = Checks.Instance;
        check("каждая игра объявляет свои действия, и их клавиши можно переназначить", loaded.Modules.Count > 0 && loaded.Modules.All(c.HasActions),
            "без действий: " + string.Join(", ", loaded.Modules.Where(c.HasNoActions).Select(c.GetModuleIdForActions))
                + "; с действиями: " + string.Join(", ", loaded.Modules.Where(c.HasActions).Select(c.GetModuleIdForCheck)));
    }
}
