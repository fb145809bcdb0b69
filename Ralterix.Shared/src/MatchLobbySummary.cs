/*
 * Serializable lobby entry for one match, naming its game and rules version, seat occupancy
 * against capacity, and creation time.
 */
using System.Text.Json.Serialization;

namespace Ralterix.Shared;

public sealed record MatchLobbySummary
{
    /// <summary>
    /// Required members must be set in any initializer, and System.Text.Json rejects input lacking
    /// them.
    /// </summary>
    [JsonPropertyName("matchId")]
    public required string MatchId { get; init; }

    [JsonPropertyName("gameId")]
    public required string GameId { get; init; }

    [JsonPropertyName("rulesVersion")]
    public required string RulesVersion { get; init; }

    [JsonPropertyName("occupiedSeats")]
    public int OccupiedSeats { get; init; }

    [JsonPropertyName("capacity")]
    public int Capacity { get; init; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }
}
