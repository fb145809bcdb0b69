/*
 * Serializable per-match summary carrying game, phase as free text, a seat number, the current
 * sequence counter as a 64-bit value, and the last update time.
 */
using System.Text.Json.Serialization;

namespace Ralterix.Shared;

public sealed record MyMatchSummary
{
    [JsonPropertyName("matchId")]
    public required string MatchId { get; init; }

    [JsonPropertyName("gameId")]
    public required string GameId { get; init; }

    [JsonPropertyName("phase")]
    public required string Phase { get; init; }

    [JsonPropertyName("seat")]
    public int Seat { get; init; }

    [JsonPropertyName("currentSequence")]
    public long CurrentSequence { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; init; }
}
