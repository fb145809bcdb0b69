/*
 * JSON response bodies for creating and joining a public match; both echo the match id and a text
 * status.
 */
using System.Text.Json.Serialization;

namespace Ralterix.Shared;

/// <summary>
/// The create reply always carries a seat number along with the game id and rules version it was
/// created with.
/// </summary>
public sealed record CreatePublicMatchResponse
{
    [JsonPropertyName("matchId")]
    public required string MatchId { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("seat")]
    public int Seat { get; init; }

    [JsonPropertyName("gameId")]
    public required string GameId { get; init; }

    [JsonPropertyName("rulesVersion")]
    public required string RulesVersion { get; init; }
}

public sealed record JoinPublicMatchResponse
{
    [JsonPropertyName("matchId")]
    public required string MatchId { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// Nullable, unlike the create response, so a join reply can carry no seat; it then serializes
    /// as JSON null.
    /// </summary>
    [JsonPropertyName("seat")]
    public int? Seat { get; init; }
}
