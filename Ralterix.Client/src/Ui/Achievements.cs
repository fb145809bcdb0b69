using Ralterix.Shared;

namespace Ralterix.Client.Ui;

/// <summary>Каталог достижений профиля; проверяется после каждой награды.</summary>
public static class Achievements
{
	/// <summary>Группы, по которым разложены достижения.</summary>
	public static readonly string[] Groups = ["Первые шаги", "Коллекция", "Зверинец", "Ветеран", "Рост"];

	/// <summary>Сколько партий в одной игре делают ветераном.</summary>
	public const int VeteranPlays = 50;

	/// <summary>Все достижения при данном списке игр: общие и по ветерану на игру.</summary>
	public static List<Achievement> All(IReadOnlyList<IGameModule> games)
	{
		var list = new List<Achievement>
		{
			new("first-play", "Первая партия", Groups[0], "Сыграть любую партию до конца.", p => p.TotalPlays, 1, "партия", "партии", "партий"),
			new("first-win", "Первая победа", Groups[0], "Выиграть любую партию.", p => p.Wins, 1, "победа", "победы", "побед"),
			new("games-all", "Все игры", Groups[1], "Сыграть в каждую игру хотя бы раз.", p => games.Count(g => p.Played(g.Id) > 0), games.Count, "игра", "игры", "игр"),
			new("zverinec-pet", "Свой зверь", Groups[2], "Завести первого зверя в «Зверинце».", p => p.HasData("zverinec") ? 1 : 0, 1, "зверь", "зверя", "зверей"),
			new("level-20", "Двадцатый уровень", Groups[4], "Дорасти до двадцатого уровня.", p => p.Level, 20, "уровень", "уровня", "уровней"),
			new("coins-500", "Пятьсот монет", Groups[4], "Накопить пятьсот монет.", p => p.Coins, 500, "монета", "монеты", "монет"),
		};
		foreach (var g in games)
			list.Add(new("game-veteran:" + g.Id, "Ветеран: " + g.Info.Title, Groups[3], $"Сыграть {VeteranPlays} партий в «{g.Info.Title}».",
				p => p.Played(g.Id), VeteranPlays, "партия", "партии", "партий"));
		return list;
	}

	/// <summary>Выполненные и ещё не отмеченные достижения: отмечает их в профиле и отдаёт.</summary>
	public static List<Achievement> Grant(PlayerProfile p, IReadOnlyList<IGameModule> games) =>
		All(games).Where(a => a.Earned(p) && p.GrantAward(a.Id)).ToList();
}
