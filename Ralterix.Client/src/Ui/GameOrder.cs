using System;
using System.Collections.Generic;
using System.Linq;
using Ralterix.Shared;

namespace Ralterix.Client.Ui;

/// <summary>Сортировка сетки игр.</summary>
public static class GameOrder
{
	/// <summary>Названия способов сортировки по их номеру.</summary>
	public static readonly string[] Names = ["по названию", "по популярности", "по числу игроков", "по цене", "по новизне"];
	/// <summary>Название способа по сохранённому номеру; номер вне границ прижимается к ближайшему краю.</summary>
	public static string Name(int sort) => Names[Math.Clamp(sort, 0, Names.Length - 1)];

	/// <summary>Сетку расставить любимым наверх, а дальше — как просит игрок; любимые внутри группы остаются на своих местах.</summary>
	public static List<IGameModule> Arrange(IEnumerable<IGameModule> games, int sort, PlayerProfile profile, bool favoritesFirst)
	{
		var sorted = Sort(games, sort, profile);
		// OrderByDescending is a stable sort, so within the favourite and non-favourite groups the
		// order chosen by sort is kept.
		return favoritesFirst ? [.. sorted.OrderByDescending(m => profile.IsFavorite(m.Info.Id))] : sorted;
	}

	private static List<IGameModule> Sort(IEnumerable<IGameModule> games, int sort, PlayerProfile profile)
	{
		// Title order is applied first; every later OrderBy is stable, so games with equal keys
		// stay alphabetical.
		var byTitle = games.OrderBy(m => m.Info.Title, StringComparer.CurrentCulture);
		// A stored number outside 0..4 is clamped, so -3 sorts by title and 9 sorts by version.
		return Math.Clamp(sort, 0, Names.Length - 1) switch
		{
			1 => [.. byTitle.OrderByDescending(m => profile.Played(m.Info.Id))],
			2 => [.. byTitle.OrderBy(m => m.Info.MaxPlayers)],
			3 => [.. byTitle.OrderBy(m => PriceFor(m.Info, profile.Level))],
			4 => [.. byTitle.OrderByDescending(m => Version(m.Info.Version))],
			_ => [.. byTitle],
		};
	}

	/// <summary>Цена игры для уровня игрока: скидка за каждый уровень выше минимального, не больше 90%, и не меньше одной монеты.</summary>
	public static int PriceFor(GameInfo info, int level) =>
		info.LevelDiscountPercent <= 0 || level <= info.MinLevel ? info.PriceCoins
			: Math.Max(1, info.PriceCoins * (100 - Math.Min(90, (level - info.MinLevel) * info.LevelDiscountPercent)) / 100);

	/// <summary>Версия «1.0.2» числом для сортировки; чего не разобралось, вниз.</summary>
	private static double Version(string version)
	{
		var n = 0.0;
		foreach (var part in version.Split('.'))
			n = n * 100 + Math.Clamp(int.TryParse(part, out var v) ? v : 0, 0, 99);
		return n;
	}
}
