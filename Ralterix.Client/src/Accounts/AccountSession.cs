using System.Net;
using System.Text.Json;
using Ralterix.Shared;

namespace Ralterix.Client.Accounts;

/// <summary>Where the refresh token is kept between calls; null when none is.</summary>
internal interface IRefreshTokenStore
{
    string? RefreshToken { get; set; }
}

/// <summary>The client's own store: a file in the user's folder, beside the profile.</summary>
internal sealed class FileRefreshTokenStore(string folder) : IRefreshTokenStore
{
    private readonly string _file = Path.Combine(folder, "refresh-token");

    public string? RefreshToken
    {
        get => File.Exists(_file) ? File.ReadAllText(_file) : null;
        set
        {
            if (value is null) { File.Delete(_file); return; }
            Directory.CreateDirectory(folder);
            File.WriteAllText(_file, value);
        }
    }
}

/// <summary>
/// A signed-in player. Every call carries the access token as a bearer header, never in the body.
/// A token near its end is refreshed before sending; a 401 gets one refresh and one resend of the
/// same body; callers that need a refresh at once share one. A refused refresh (401) signs out; a
/// refresh that fails otherwise keeps the old token while it is valid. Other statuses, and network
/// failures, go back to the caller as they are, without retry.
/// </summary>
internal sealed class AccountSession(AccountApiClient api, IRefreshTokenStore store)
{
    /// <summary>Less than this left on the access token counts as near its end.</summary>
    internal static readonly TimeSpan NearExpiry = TimeSpan.FromMinutes(1);

    private readonly object _gate = new();
    private TokenResponse? _token;
    private Task<HttpStatusCode>? _refreshing;

    public string? UserId => _token?.UserId;

    public async Task<AccountApiResult<TokenResponse>> LoginAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        var result = await api.LoginAsync(userName, password, cancellationToken);
        if (result is { StatusCode: HttpStatusCode.OK, Value: { } token }) Keep(token);
        return result;
    }

    /// <summary>Signs back in with the refresh token kept from an earlier run; a refused one (401) is deleted.</summary>
    public async Task<AccountApiResult<TokenResponse>> ResumeAsync(CancellationToken cancellationToken = default)
    {
        var result = await api.RefreshAsync(store.RefreshToken ?? "", cancellationToken);
        if (result is { StatusCode: HttpStatusCode.OK, Value: { } token }) Keep(token);
        else if (result.StatusCode == HttpStatusCode.Unauthorized) SignOut();
        return result;
    }

    public void SignOut()
    {
        lock (_gate) _token = null;
        store.RefreshToken = null;
    }

    /// <summary>Board size 3 to 5; anything else throws before a request goes out.</summary>
    public Task<AccountApiResult<CreatePublicMatchResponse>> CreatePublicTicTacToeMatchAsync(CreatePublicMatchRequest request, CancellationToken cancellationToken = default)
    {
        if (request.BoardSize is < 3 or > 5)
            throw new ArgumentOutOfRangeException(nameof(request), request.BoardSize, "Board size must be 3 to 5.");
        return SendAsync<CreatePublicMatchResponse>(HttpMethod.Post, "api/matches/open/tictactoe", request, cancellationToken);
    }

    public Task<AccountApiResult<IReadOnlyList<MatchLobbySummary>>> GetPublicMatchLobbiesAsync(string gameId, CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyList<MatchLobbySummary>>(HttpMethod.Get, "api/matches/open?gameId=" + Uri.EscapeDataString(gameId), null, cancellationToken);

    public Task<AccountApiResult<JoinPublicMatchResponse>> JoinPublicMatchAsync(string matchId, CancellationToken cancellationToken = default)
        => SendAsync<JoinPublicMatchResponse>(HttpMethod.Post, $"api/matches/{Uri.EscapeDataString(matchId)}/join", null, cancellationToken);

    /// <summary>A command without arguments goes out with an empty object as its arguments.</summary>
    public Task<AccountApiResult<MatchCommandReceipt>> SendCommandAsync(MatchCommandRequest command, CancellationToken cancellationToken = default)
    {
        if (command.Arguments.ValueKind == JsonValueKind.Undefined)
            command = command with { Arguments = JsonSerializer.SerializeToElement(new { }) };
        return SendAsync<MatchCommandReceipt>(HttpMethod.Post, $"api/matches/{Uri.EscapeDataString(command.MatchId)}/commands", command, cancellationToken);
    }

    private async Task<AccountApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var token = _token;
        if (token is null) return new(HttpStatusCode.Unauthorized, default);
        if (token.AccessTokenExpiresAt - DateTimeOffset.UtcNow < NearExpiry)
        {
            var status = await RefreshAsync(token);
            if (_token is not { } current || status != HttpStatusCode.OK && token.AccessTokenExpiresAt <= DateTimeOffset.UtcNow)
                return new(status, default);
            token = current;
        }
        // Serialized once, so a resend carries the very same body (and commandId).
        string? json = body is null ? null : JsonSerializer.Serialize(body, body.GetType(), AccountApiClient.Json);
        var response = await api.SendAsync(method, path, json, token.AccessToken, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            var status = await RefreshAsync(token);
            if (status != HttpStatusCode.OK || _token is not { } renewed) return new(status, default);
            response = await api.SendAsync(method, path, json, renewed.AccessToken, cancellationToken);
        }
        return await AccountApiClient.ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>Refreshes the token the caller saw, unless another caller already did or is doing it.</summary>
    private Task<HttpStatusCode> RefreshAsync(TokenResponse seen)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_token, seen)) return Task.FromResult(_token is null ? HttpStatusCode.Unauthorized : HttpStatusCode.OK);
            return _refreshing ??= RefreshOnceAsync(seen);
        }
    }

    private async Task<HttpStatusCode> RefreshOnceAsync(TokenResponse seen)
    {
        // Runs on only after RefreshAsync has stored this task in _refreshing.
        await Task.Yield();
        try
        {
            var result = await api.RefreshAsync(seen.RefreshToken);
            if (result is { StatusCode: HttpStatusCode.OK, Value: { } token }) Keep(token);
            else if (result.StatusCode == HttpStatusCode.Unauthorized) SignOut();
            return result.StatusCode;
        }
        finally
        {
            lock (_gate) _refreshing = null;
        }
    }

    private void Keep(TokenResponse token)
    {
        lock (_gate) _token = token;
        store.RefreshToken = token.RefreshToken;
    }
}
