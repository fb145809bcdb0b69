/*
 * Exercises the client account session two ways: against a real account server started in-process,
 * covering sign-in, public tic-tac-toe lobbies, joining, commands and stored refresh tokens; and
 * against FakeServer, an HTTP handler that scripts login, refresh and command replies so the
 * refresh-and-retry rules can be checked request by request.
 */
using System.Net;
using System.Net.Http.Json;
using Ralterix.Client.Accounts;
using Ralterix.Shared;
using Ralterix.Stubs;

namespace Ralterix.Tests;

public class AccountsTests
{
    /// <summary>
    /// A new temporary folder per call keeps each session's refresh token apart from every other
    /// session's.
    /// </summary>
    private static AccountSession Session(HttpClient http, string server) =>
        new(new AccountApiClient(http, new Uri(server)), new FileRefreshTokenStore(Directory.CreateTempSubdirectory("ralterix").FullName));

    private static MatchCommandRequest Command(string matchId, string commandId) =>
        new() { MatchId = matchId, CommandId = commandId, GameId = "tictactoe", ActionId = "place-mark" };

    [Fact]
    public async Task SignInCreateListJoinAndCommandThroughTheStandIn()
    {
        // Port zero lets the system pick the port, so the real address is read back from app.Urls
        // after start.
        await using var app = AccountServer.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        using var http = new HttpClient();
        string server = app.Urls.First();
        AccountSession anna = Session(http, server), boris = Session(http, server);

        Assert.Equal(HttpStatusCode.Unauthorized, (await anna.LoginAsync("anna", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anna.LoginAsync("anna", "anna-pass")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await boris.LoginAsync("boris", "boris-pass")).StatusCode);
        var created = await anna.CreatePublicTicTacToeMatchAsync(new CreatePublicMatchRequest { BoardSize = 4, Misere = true });
        Assert.Equal((HttpStatusCode.Created, 0), (created.StatusCode, created.Value!.Seat));
        var lobby = Assert.Single((await boris.GetPublicMatchLobbiesAsync("tictactoe")).Value!);
        // The creator already holds seat 0, so the lobby shows one of two seats taken.
        Assert.Equal((created.Value.MatchId, 1, 2), (lobby.MatchId, lobby.OccupiedSeats, lobby.Capacity));
        var joined = await boris.JoinPublicMatchAsync(lobby.MatchId);
        Assert.Equal((HttpStatusCode.OK, 1), (joined.StatusCode, joined.Value!.Seat));
        // Once the second player has joined, the full match drops out of the public list.
        Assert.Empty((await anna.GetPublicMatchLobbiesAsync("tictactoe")).Value!);
        Assert.Equal("accepted", (await boris.SendCommandAsync(Command(lobby.MatchId, "move-1"))).Value!.Outcome);
        // Sending the same CommandId twice is reported as duplicate instead of accepted a second
        // time.
        Assert.Equal("duplicate", (await boris.SendCommandAsync(Command(lobby.MatchId, "move-1"))).Value!.Outcome);
    }

    [Fact]
    public async Task AStoredRefreshTokenSignsBackInAndARevokedOneSignsOut()
    {
        await using var app = AccountServer.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        using var http = new HttpClient();
        var folder = Directory.CreateTempSubdirectory("ralterix").FullName;
        var store = new FileRefreshTokenStore(folder);
        // Each Restarted session reads the same folder, so it begins with nothing but the stored
        // token, as a freshly started client would.
        AccountSession Restarted() => new(new AccountApiClient(http, new Uri(app.Urls.First())), new FileRefreshTokenStore(folder));
        await Restarted().LoginAsync("anna", "anna-pass");
        string used = store.RefreshToken!;
        var again = Restarted();
        Assert.Equal(HttpStatusCode.OK, (await again.ResumeAsync()).StatusCode);
        Assert.Equal("anna", again.UserId);
        // Puts back the token the first resume already spent; reusing it is refused, and the
        // refusal clears both the stored token and UserId.
        store.RefreshToken = used;
        var revoked = Restarted();
        Assert.Equal(HttpStatusCode.Unauthorized, (await revoked.ResumeAsync()).StatusCode);
        Assert.Null(revoked.UserId);
        Assert.Null(store.RefreshToken);
    }

    /// <summary>Answers login with a token "old" of the given life, refresh with "new1", "new2"… (or a status), commands in turn.</summary>
    private sealed class FakeServer(int loginSeconds, int refreshStatus, int[] commandStatuses) : HttpMessageHandler
    {
        public int Refreshes;
        public List<(string? Token, string Body)> Commands = [];

        /// <summary>
        /// The access token expires the given number of seconds from now; its refresh token is the
        /// access value prefixed with r- and lives an hour.
        /// </summary>
        private static HttpResponseMessage Token(string access, int seconds) => new(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new TokenResponse("u", Guid.Empty, access, DateTimeOffset.UtcNow.AddSeconds(seconds), "r-" + access, DateTimeOffset.UtcNow.AddHours(1))),
        };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            switch (request.RequestUri!.AbsolutePath)
            {
                case "/api/account/login":
                    return Token("old", loginSeconds);
                case "/api/account/refresh":
                    int n = Interlocked.Increment(ref Refreshes);
                    // The pause keeps a refresh in flight long enough for parallel callers to
                    // overlap it.
                    await Task.Delay(50, cancellationToken);
                    return refreshStatus == 200 ? Token("new" + n, 900) : new((HttpStatusCode)refreshStatus);
            }
            string body = await request.Content!.ReadAsStringAsync(cancellationToken);
            int status;
            lock (Commands)
            {
                Commands.Add((request.Headers.Authorization?.ToString(), body));
                // The k-th command gets the k-th scripted status and later commands reuse the last
                // one: with 401, 200 the first send gets 401 and every following send 200.
                status = commandStatuses[Math.Min(Commands.Count, commandStatuses.Length) - 1];
            }
            // A scripted 0 throws HttpRequestException instead of answering, as a lost connection
            // would.
            if (status == 0) throw new HttpRequestException("connection dropped");
            return status != 200 ? new((HttpStatusCode)status)
                : new(HttpStatusCode.OK) { Content = JsonContent.Create(new MatchCommandReceipt { MatchId = "m", CommandId = "c", Outcome = "accepted" }) };
        }
    }

    /// <summary>
    /// Columns: login token lifetime in seconds, refresh reply, expected command status (-1 means
    /// the call must throw), refreshes expected, whether the session ends signed out, token on the
    /// last command, then one scripted status per request the server should see.
    /// </summary>
    [Theory]
    [InlineData(900, 200, 200, 1, false, "Bearer new1", 401, 200)] // 401: one refresh, one resend of the same body
    [InlineData(10, 200, 200, 1, false, "Bearer new1", 200)]       // ten seconds left: refreshed before sending
    [InlineData(900, 200, 200, 0, false, "Bearer old", 200)]       // fifteen minutes left: not refreshed
    [InlineData(900, 401, 401, 1, true, "Bearer old", 401)]        // refresh refused: signed out, no resend
    [InlineData(10, 503, 200, 1, false, "Bearer old", 200)]        // refresh unavailable, token still valid: sent with it
    [InlineData(900, 200, 503, 0, false, "Bearer old", 503)]       // 503 from the call: as is, no refresh or retry
    [InlineData(900, 200, -1, 0, false, "Bearer old", 0)]          // network failure: thrown, not retried
    public async Task RefreshAndRetryRules(int loginSeconds, int refreshStatus, int expected, int refreshes, bool signedOut, string lastToken, params int[] commandStatuses)
    {
        var server = new FakeServer(loginSeconds, refreshStatus, commandStatuses);
        var session = Session(new HttpClient(server), "http://localhost/");
        await session.LoginAsync("u", "p");
        if (expected < 0)
            await Assert.ThrowsAsync<HttpRequestException>(() => session.SendCommandAsync(Command("m", "c")));
        else
            Assert.Equal((HttpStatusCode)expected, (await session.SendCommandAsync(Command("m", "c"))).StatusCode);
        // Because commandStatuses holds one entry per expected request, its length also fixes how
        // many sends must happen.
        Assert.Equal((refreshes, commandStatuses.Length, lastToken), (server.Refreshes, server.Commands.Count, server.Commands[^1].Token));
        Assert.All(server.Commands, c => Assert.Equal(server.Commands[0].Body, c.Body));
        // The token must travel only in the Authorization header, never in the command body.
        Assert.DoesNotContain("Token", server.Commands[0].Body, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(signedOut, session.UserId is null);
    }

    [Fact]
    public async Task ParallelCallersShareOneRefreshAndBadBoardSizesSendNothing()
    {
        var server = new FakeServer(10, 200, [200]);
        var session = Session(new HttpClient(server), "http://localhost/");
        await session.LoginAsync("u", "p");
        var results = await Task.WhenAll(Enumerable.Range(0, 5).Select(i => session.SendCommandAsync(Command("m", "c" + i))));
        Assert.All(results, r => Assert.Equal(HttpStatusCode.OK, r.StatusCode));
        // Five concurrent sends trigger a single refresh, and all of them then carry its token.
        Assert.Equal(1, server.Refreshes);
        Assert.All(server.Commands, c => Assert.Equal("Bearer new1", c.Token));
        foreach (int size in new[] { 2, 6 })
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.CreatePublicTicTacToeMatchAsync(new CreatePublicMatchRequest { BoardSize = size }));
        // Count stays at five because the rejected board sizes fail in the client before any
        // request; FakeServer would otherwise log the create call as a command.
        Assert.Equal(5, server.Commands.Count);
    }
}
