/*
 * Defines the JSON data contracts for matches: the public Golf table state and one seat's private
 * view, a match creation request with defaults, a generic command envelope whose arguments stay
 * raw JSON, its receipt, and the argument shape for a tic-tac-toe mark.
 */
using System;
using System.Text.Json.Serialization;

namespace Ralterix.Shared;

/// <summary>
/// Cards, seats and deadlines are nullable here, so readers must handle null fields, discard top,
/// ender, winner and both deadlines.
/// </summary>
public sealed record GolfPublicView(
    int Round,
    int NextSeat,
    string Stage,
    PlayingCard?[][] Fields,
    PlayingCard? DiscardTop,
    int StockCount,
    int[] Totals,
    int? EnderSeat,
    int LastTurnsRemaining,
    int? WinnerSeat,
    int[] LastRoundScores,
    int FieldSize,
    int ScoreLimit,
    DateTimeOffset? TurnDeadlineUtc,
    DateTimeOffset? MatchDeadlineUtc);

/// <summary>
/// Holds only a seat number and its possibly null drawn card, separate from the shared table view.
/// </summary>
public sealed record GolfPersonalView(int Seat, PlayingCard? Drawn);

public sealed record CreateGolfMatchRequest
{
    /// <summary>
    /// Omitted properties keep these initializer defaults; both time limits default to zero.
    /// </summary>
    public int Players { get; init; } = 2;
    public int FieldSize { get; init; } = 3;
    public int ScoreLimit { get; init; } = 100;
    public int TurnTimeSeconds { get; init; }
    public int MatchTimeMinutes { get; init; }
    public bool Private { get; init; } = true;
}

public sealed record MatchCommandRequest
{
    [JsonPropertyName("contractVersion")]
    public int ContractVersion { get; init; } = 1;
    [JsonPropertyName("matchId")]
    public required string MatchId { get; init; }
    [JsonPropertyName("commandId")]
    public required string CommandId { get; init; }
    /// <summary>
    /// Not required, so an absent value deserializes as 0.
    /// </summary>
    [JsonPropertyName("expectedSequence")]
    public long ExpectedSequence { get; init; }
    [JsonPropertyName("gameId")]
    public required string GameId { get; init; }
    [JsonPropertyName("actionId")]
    public required string ActionId { get; init; }
    /// <summary>
    /// Left as an unparsed JsonElement whose shape depends on GameId and ActionId; when absent its
    /// ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("arguments")]
    public System.Text.Json.JsonElement Arguments { get; init; }
}

/// <summary>
/// Server reply to a MatchCommandRequest: which command of which match, and what became of it
/// (the stand-in server answers "accepted", or "duplicate" for a commandId it has already seen).
/// </summary>
public sealed record MatchCommandReceipt
{
    [JsonPropertyName("matchId")]
    public required string MatchId { get; init; }
    /// <summary>
    /// Required only forces the property to be set; null is still allowed.
    /// </summary>
    [JsonPropertyName("commandId")]
    public required string? CommandId { get; init; }
    [JsonPropertyName("outcome")]
    public required string Outcome { get; init; }
}

public sealed record TicTacToePlaceMarkArguments
{
    [JsonPropertyName("row")]
    public int Row { get; init; }
    [JsonPropertyName("column")]
    public int Column { get; init; }
}
