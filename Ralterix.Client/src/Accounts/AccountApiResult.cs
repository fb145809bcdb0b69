/*
 * Immutable records that carry account API replies: a status code with an optional value, a
 * message, and issued tokens.
 */
using System.Net;

namespace Ralterix.Client.Accounts;

internal sealed record AccountApiResult<T>(HttpStatusCode StatusCode, T? Value);

internal sealed record AccountActionResponse(string Message);

/// <summary>
/// The access token and the session each carry their own expiry time.
/// </summary>
internal sealed record TokenResponse(
    string UserId,
    Guid SessionId,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    DateTimeOffset SessionExpiresAt);
