using Ralterix.Shared;

namespace Ralterix.Client.Ui;

/// <summary>Рейтинг по режиму игры; одиночный («solo») — личный, остальные общие.</summary>
public sealed record GameRating(string Id)
{
	/// <summary>Рейтинги всех режимов <see cref="GameSetup.Mode"/>.</summary>
	public static readonly GameRating[] All = [new("bot"), new("hotseat"), new("online"), new("solo")];
}
