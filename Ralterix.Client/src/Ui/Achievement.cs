using Ralterix.Shared;

namespace Ralterix.Client.Ui;

/// <summary>Одна цель профиля: что сделать, до какой отметки, сколько уже выполнена.</summary>
public sealed record Achievement(
	string Id,
	string Title,
	string Group,
	string How,
	System.Func<PlayerProfile, int> Metric,
	int Need,
	string One,
	string Few,
	string Many)
{
	/// <summary>Сколько засчитано.</summary>
	public int Done(PlayerProfile p) => System.Math.Min(Metric(p), Need);
	/// <summary>Сколько нужно ещё.</summary>
	public int Left(PlayerProfile p) => System.Math.Max(0, Need - Metric(p));
	/// <summary>Выполнена ли.</summary>
	public bool Earned(PlayerProfile p) => Metric(p) >= Need;
	/// <summary>Доля готовности, 0..1.</summary>
	public double Part(PlayerProfile p) => Need > 0 ? System.Math.Clamp((double)Done(p) / Need, 0, 1) : 1;
	/// <summary>Осталось — с окончанием: «ещё 26 партий».</summary>
	public string LeftText(PlayerProfile p, System.Func<int, string, string, string, string> plural) =>
		$"{Left(p)} {plural(Left(p), One, Few, Many)}";
}
