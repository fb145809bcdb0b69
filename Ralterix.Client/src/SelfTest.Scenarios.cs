/*
 * Drives the client's account and match code against scripted HTTP responses and reports whether
 * it behaved as expected. Each handler routes a request by its path to a login, refresh, lobby or
 * command reply, and anything else gets 404. Handlers count and record the calls they receive in
 * fields or locals, which the checks read only after the client calls finish.
 * PublicMatchLobbyChecksAsync signs an AccountSession in, then creates, lists and joins a public
 * match, and returns one flag per check. The nested ZverinecScenario helpers reach types and
 * members only through reflection.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia;
using Ralterix.Client.Accounts;
using Ralterix.Shared;
namespace Ralterix.Client
{
    internal static partial class SelfTest
    {
        private sealed partial class ZverinecScenario
        {
            /// <summary>
            /// Builds an instance of the type in eggType through its public parameterless
            /// constructor, then sets its At property to the given time.
            /// </summary>
            internal object? CreateEggMachine(DateTime at)
            {
                object? machine = Activator.CreateInstance(eggType);
                SetProperty(machine, "At", at);
                return machine;
            }

            /// <summary>
            /// The input is trimmed before the lookup, so " x " matches an entry "x"; a null
            /// argument throws at Trim.
            /// </summary>
            internal bool IsSector(string t) => sectors.Contains(t.Trim());

            /// <summary>
            /// Calls the static FromJson of saveType with the text as its only argument. A missing
            /// method leaves GetMethod null, so Invoke throws NullReferenceException; several
            /// overloads make GetMethod throw AmbiguousMatchException; an exception inside FromJson
            /// arrives wrapped in TargetInvocationException.
            /// </summary>
            internal object? LoadSave(string text) => saveType.GetMethod("FromJson")!.Invoke(null, [text]);

            /// <summary>
            /// Parses the pocket text with LoadSave, then reads the named member of the resulting
            /// object.
            /// </summary>
            internal object? ReadPocket(string pocket, string field) => MemberValue(LoadSave(pocket), field);
        }

        /// <summary>
        /// Holds scripted handlers for the match command endpoint together with the counters they
        /// update, so a check can inspect them after the client has finished.
        /// </summary>
        private sealed class CommandScenario
        {
            public int refreshCalls;
            /// <summary>
            /// Each entry holds the Authorization parameter (the token without its scheme), the
            /// commandId read from the JSON body, and the raw body. It is not created here and must
            /// be assigned before RetryUnauthorizedCommandAsync runs, or Add throws.
            /// </summary>
            public List<(string?, string?, string)> commandCalls;
            /// <summary>
            /// The request whose CommandId IsStableCommandCall compares against and
            /// UnavailableRefreshHandler echoes back.
            /// </summary>
            public MatchCommandRequest command;
            public int revokedCommands;
            public int unavailableCommands;
            /// <summary>
            /// This counter and the next are raised with Interlocked, because overlapping requests
            /// can reach ConcurrentRefreshHandlerAsync on different threads.
            /// </summary>
            public int concurrentRefreshCalls;
            public int concurrentCommandCalls;
            public int networkCommandAttempts;

            /// <summary>
            /// Login issues access token "a", expiring ten seconds ahead. The first command post is
            /// answered 401 and every later one is accepted, so the recorded Authorization values
            /// show which token each attempt carried, for example "a" first and "b" after one
            /// refresh.
            /// </summary>
            internal async Task<HttpResponseMessage> RetryUnauthorizedCommandAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string path = request.RequestUri!.AbsolutePath;
                if (path.EndsWith("/api/account/login", StringComparison.Ordinal))
                {
                    return JsonResponse(HttpStatusCode.OK, Token("a", "r", DateTimeOffset.UtcNow.AddSeconds(10)));
                }
                if (path.EndsWith("/api/account/refresh", StringComparison.Ordinal))
                {
                    refreshCalls++;
                    // The first refresh returns ("b", "s"); the second and every later one return
                    // ("c", "t").
                    string accessToken = refreshCalls == 1 ? "b" : "c";
                    string refreshToken = refreshCalls == 1 ? "s" : "t";
                    return JsonResponse(HttpStatusCode.OK, Token(accessToken, refreshToken, DateTimeOffset.UtcNow.AddMinutes(15)));
                }
                if (path.EndsWith("/api/matches/match-test/commands", StringComparison.Ordinal))
                {
                    string body = await request.Content!.ReadAsStringAsync(cancellationToken);
                    using JsonDocument document = JsonDocument.Parse(body);
                    // GetProperty throws KeyNotFoundException when the body has no commandId, and
                    // GetString gives null for a JSON null.
                    commandCalls.Add((request.Headers.Authorization?.Parameter, document.RootElement.GetProperty("commandId").GetString(), body));
                    // Only the first command call of the scenario is rejected, because
                    // commandCalls is never cleared here.
                    if (commandCalls.Count == 1)
                    {
                        return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                    }
                    // The receipt carries the fixed CommandId "command-stable", whatever id was
                    // sent.
                    return JsonResponse(HttpStatusCode.OK, new MatchCommandReceipt { MatchId = "match-test", CommandId = "command-stable", Outcome = "accepted" });
                }
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            /// <summary>
            /// True when the recorded commandId equals command.CommandId and the body contains
            /// neither "accessToken" nor "playerId", ignoring case. A body such as
            /// {"commandId":"k","playerId":"p"} fails. The token in Item1 is not checked.
            /// </summary>
            internal bool IsStableCommandCall((string?, string?, string) call)
                => call.Item2 == command.CommandId
                   && !call.Item3.Contains("accessToken", StringComparison.OrdinalIgnoreCase)
                   && !call.Item3.Contains("playerId", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Login succeeds with a fifteen-minute token, while every refresh and every command
            /// post is refused with 401. revokedCommands counts how many command posts the client
            /// sends once refresh is refused.
            /// </summary>
            internal Task<HttpResponseMessage> RevokedRefreshHandler(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string path = request.RequestUri!.AbsolutePath;
                if (path.EndsWith("/api/account/login", StringComparison.Ordinal))
                {
                    return Task.FromResult(JsonResponse(HttpStatusCode.OK, Token("d", "u", DateTimeOffset.UtcNow.AddMinutes(15))));
                }
                if (path.EndsWith("/api/account/refresh", StringComparison.Ordinal))
                {
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
                }
                if (path.EndsWith("/api/matches/match-test/commands", StringComparison.Ordinal))
                {
                    revokedCommands++;
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
                }
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }

            /// <summary>
            /// Login gives a token that expires in ten seconds and refresh answers 503. Command
            /// posts are still accepted, each echoing command.CommandId and each counted in
            /// unavailableCommands.
            /// </summary>
            internal Task<HttpResponseMessage> UnavailableRefreshHandler(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string path = request.RequestUri!.AbsolutePath;
                if (path.EndsWith("/api/account/login", StringComparison.Ordinal))
                {
                    return Task.FromResult(JsonResponse(HttpStatusCode.OK, Token("e", "v", DateTimeOffset.UtcNow.AddSeconds(10))));
                }
                if (path.EndsWith("/api/account/refresh", StringComparison.Ordinal))
                {
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
                }
                if (path.EndsWith("/api/matches/match-test/commands", StringComparison.Ordinal))
                {
                    unavailableCommands++;
                    return Task.FromResult(JsonResponse(HttpStatusCode.OK, new MatchCommandReceipt { MatchId = "match-test", CommandId = command.CommandId, Outcome = "accepted" }));
                }
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }

            /// <summary>
            /// Each refresh is counted and then held for 50 ms, so refreshes that start close
            /// together overlap in time and are counted separately. The command receipt echoes the
            /// commandId read from the request body.
            /// </summary>
            internal async Task<HttpResponseMessage> ConcurrentRefreshHandlerAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string path = request.RequestUri!.AbsolutePath;
                if (path.EndsWith("/api/account/login", StringComparison.Ordinal))
                {
                    return JsonResponse(HttpStatusCode.OK, Token("f", "w", DateTimeOffset.UtcNow.AddSeconds(10)));
                }
                if (path.EndsWith("/api/account/refresh", StringComparison.Ordinal))
                {
                    Interlocked.Increment(ref concurrentRefreshCalls);
                    // A cancelled token ends the delay with TaskCanceledException before any reply
                    // is returned.
                    await Task.Delay(50, cancellationToken);
                    return JsonResponse(HttpStatusCode.OK, Token("g", "x", DateTimeOffset.UtcNow.AddMinutes(15)));
                }
                if (path.EndsWith("/api/matches/match-test/commands", StringComparison.Ordinal))
                {
                    Interlocked.Increment(ref concurrentCommandCalls);
                    using JsonDocument document = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
                    return JsonResponse(HttpStatusCode.OK, new MatchCommandReceipt
                    {
                        MatchId = "match-test",
                        CommandId = document.RootElement.GetProperty("commandId").GetString(),
                        Outcome = "accepted"
                    });
                }
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            /// <summary>
            /// Login succeeds, but a command post throws HttpRequestException instead of returning
            /// a response. The throw happens in the call itself rather than in a returned faulted
            /// Task. There is no refresh route, so a refresh gets the 404 fallback.
            /// </summary>
            internal Task<HttpResponseMessage> NetworkFailureHandler(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string path = request.RequestUri!.AbsolutePath;
                if (path.EndsWith("/api/account/login", StringComparison.Ordinal))
                {
                    return Task.FromResult(JsonResponse(HttpStatusCode.OK, Token("h", "y", DateTimeOffset.UtcNow.AddMinutes(15))));
                }
                if (path.EndsWith("/api/matches/match-test/commands", StringComparison.Ordinal))
                {
                    networkCommandAttempts++;
                    throw new HttpRequestException("simulated network failure");
                }
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }
        }

        /// <summary>
        /// Returns, in order: create passed, lobby list passed, join passed, invalid board size
        /// rejected, and unavailable create reported. The first handler records the method, path
        /// with query, token, Bearer scheme and body of every request it receives.
        /// </summary>
        private static async Task<(bool, bool, bool, bool, bool)> PublicMatchLobbyChecksAsync()
        {
            List<(HttpMethod Method, string Path, string? AccessToken, bool Bearer, string? Body)> requests = [];
            int createCalls = 0, refreshCalls = 0;
            using DelegateHandler successHandler = new(async (request, cancellationToken) =>
            {
                // PathAndQuery is used here, not AbsolutePath as elsewhere, so the lobby query
                // string is kept for both routing and the check that follows.
                string path = request.RequestUri!.PathAndQuery;
                string? body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
                requests.Add((request.Method, path, request.Headers.Authorization?.Parameter, request.Headers.Authorization?.Scheme == "Bearer", body));
                if (path.EndsWith("/api/account/login", StringComparison.Ordinal))
                {
                    return JsonResponse(HttpStatusCode.OK, Token("lobby-old", "lobby-refresh", DateTimeOffset.UtcNow.AddMinutes(15)));
                }
                if (path.EndsWith("/api/account/refresh", StringComparison.Ordinal))
                {
                    refreshCalls++;
                    return JsonResponse(HttpStatusCode.OK, Token("lobby-new", "lobby-refresh-new", DateTimeOffset.UtcNow.AddMinutes(15)));
                }
                if (path.StartsWith("/api/matches/open/tictactoe", StringComparison.Ordinal))
                {
                    createCalls++;
                    // The first create is answered 401 and later ones 201, so createReady only
                    // passes if the session refreshes once and repeats the create with the new
                    // token.
                    return createCalls == 1
                        ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
                        : JsonResponse(HttpStatusCode.Created, new CreatePublicMatchResponse { MatchId = "lobby-123", Status = "waiting", GameId = "tictactoe", RulesVersion = "1" });
                }
                if (path.StartsWith("/api/matches/open?", StringComparison.Ordinal))
                {
                    return JsonResponse(HttpStatusCode.OK, new[] { new MatchLobbySummary { MatchId = "lobby-123", GameId = "tictactoe", RulesVersion = "1", OccupiedSeats = 1 } });
                }
                if (path.EndsWith("/join", StringComparison.Ordinal))
                {
                    // The reply's MatchId contains a slash, matching the id later passed to
                    // JoinPublicMatchAsync.
                    return JsonResponse(HttpStatusCode.OK, new JoinPublicMatchResponse { MatchId = "lobby/id", Status = "ready", Seat = 1 });
                }
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            });
            using HttpClient client = new(successHandler);
            AccountSession signedIn = new(new AccountApiClient(client, new Uri("http://localhost/")), new FakeRefreshTokenStore());
            await signedIn.LoginAsync("test-user", "not-a-real-password");

            var createResult = await signedIn.CreatePublicTicTacToeMatchAsync(new CreatePublicMatchRequest
            {
                BoardSize = 5,
                Misere = true,
                BlockedCenter = true
            });
            AccountApiResult<IReadOnlyList<MatchLobbySummary>> lobbies = await signedIn.GetPublicMatchLobbiesAsync("tictactoe");
            AccountApiResult<JoinPublicMatchResponse> joinResult = await signedIn.JoinPublicMatchAsync("lobby/id");

            var createRequests = requests.Where(request => request.Path.StartsWith("/api/matches/open/tictactoe", StringComparison.Ordinal)).ToArray();
            // Passes only with exactly two create posts, the first carrying "lobby-old" and the
            // second "lobby-new", and exactly one refresh. Both posts must be POST with the Bearer
            // scheme, and the first body must hold the three rule fields in camelCase.
            bool createReady = createResult.StatusCode == HttpStatusCode.Created && createResult.Value?.MatchId == "lobby-123" && createCalls == 2
                               && refreshCalls == 1 && createRequests.Length == 2
                               && createRequests[0].AccessToken == "lobby-old" && createRequests[1].AccessToken == "lobby-new"
                               && createRequests.All(request => request.Method == HttpMethod.Post && request.Bearer)
                               && (createRequests[0].Body?.Contains("\"boardSize\":5", StringComparison.Ordinal) ?? false)
                               && (createRequests[0].Body?.Contains("\"misere\":true", StringComparison.Ordinal) ?? false)
                               && (createRequests[0].Body?.Contains("\"blockedCenter\":true", StringComparison.Ordinal) ?? false);

            // SingleOrDefault throws if more than one matching GET was recorded. With none, the
            // default tuple has null fields, so lobbyReady is false.
            var query = requests.SingleOrDefault(request => request.Method == HttpMethod.Get && request.Path.StartsWith("/api/matches/open?", StringComparison.Ordinal));
            bool lobbyReady = lobbies.StatusCode == HttpStatusCode.OK && lobbies.Value?.Count == 1
                              && lobbies.Value[0].OccupiedSeats == 1 && query.AccessToken == "lobby-new" && query.Bearer
                              && query.Path == "/api/matches/open?gameId=tictactoe";

            // The expected path "/api/matches/lobby%2Fid/join" requires the slash in the id to be
            // percent-encoded, keeping it one segment. A null body means the join post carried no
            // content.
            var join = requests.SingleOrDefault(request => request.Path.EndsWith("/join", StringComparison.Ordinal));
            bool joinReady = joinResult.StatusCode == HttpStatusCode.OK && joinResult.Value?.Seat == 1
                             && join.Method == HttpMethod.Post && join.AccessToken == "lobby-new" && join.Bearer
                             && join.Path == "/api/matches/lobby%2Fid/join" && join.Body == null;

            // Passes only if BoardSize 2 throws ArgumentOutOfRangeException while createCalls is
            // still 2, so no request was sent. With no exception the flag stays false, and any
            // other exception type propagates out of the method.
            bool invalidRejected = false;
            try
            {
                await signedIn.CreatePublicTicTacToeMatchAsync(new CreatePublicMatchRequest { BoardSize = 2 });
            }
            catch (ArgumentOutOfRangeException)
            {
                invalidRejected = createCalls == 2;
            }

            // A second session against a handler that answers create with 503 and has no refresh
            // route.
            int failedCreates = 0;
            using DelegateHandler unavailableHandler = new((request, cancellationToken) =>
            {
                string path = request.RequestUri!.AbsolutePath;
                if (path.EndsWith("/api/account/login", StringComparison.Ordinal))
                {
                    return Task.FromResult(JsonResponse(HttpStatusCode.OK, Token("lobby-old", "lobby-refresh", DateTimeOffset.UtcNow.AddMinutes(15))));
                }
                if (path.StartsWith("/api/matches/open/tictactoe", StringComparison.Ordinal))
                {
                    failedCreates++;
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
                }
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            });
            using HttpClient unavailableClient = new(unavailableHandler);
            AccountSession unavailable = new(new AccountApiClient(unavailableClient, new Uri("http://localhost/")), new FakeRefreshTokenStore());
            await unavailable.LoginAsync("test-user", "not-a-real-password");
            // The final flag requires the 503 to come back as the result's status code rather than
            // as an exception, after exactly one create post.
            var failedCreate = await unavailable.CreatePublicTicTacToeMatchAsync(new CreatePublicMatchRequest());

            return (createReady, lobbyReady, joinReady, invalidRejected,
                failedCreate.StatusCode == HttpStatusCode.ServiceUnavailable && failedCreates == 1);
        }
    }
}
#pragma warning disable IDE0180
#pragma warning restore IDE0180
