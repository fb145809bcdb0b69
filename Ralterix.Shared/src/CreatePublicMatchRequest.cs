/*
 * JSON request body for creating a public match; board size defaults to 3 when the field is
 * absent.
 */
using System.Text.Json.Serialization;

namespace Ralterix.Shared;

public sealed record CreatePublicMatchRequest
{
    [JsonPropertyName("boardSize")]
    public int BoardSize { get; init; } = 3;

    [JsonPropertyName("misere")]
    public bool Misere { get; init; }

    [JsonPropertyName("blockedCenter")]
    public bool BlockedCenter { get; init; }
}
