// Stand-in for the account and match server, which can't be had here. It keeps everything in
// memory: accounts with login, refresh with rotation, sessions that expire; public tic-tac-toe
// matches that are created, listed with occupied seats and capacity, and joined; match commands
// accepted once per commandId, the player known from the bearer token. It does not play the games.
// Start: dotnet run --project stubs/AccountServer (listens on http://127.0.0.1:5080 unless --urls
// says otherwise; --AccessMinutes and --SessionHours set the token and session lifetimes).
using System.Security.Cryptography;
using Ralterix.Shared;

Ralterix.Stubs.AccountServer.Create(args).Run();

namespace Ralterix.Stubs
{
    public static class AccountServer
    {
        /// <summary>The accounts that can sign in: user name and password.</summary>
        public static readonly IReadOnlyDictionary<string, string> Users = new Dictionary<string, string>
        {
            ["anna"] = "anna-pass",
            ["boris"] = "boris-pass",
        };

        private sealed record Session(Guid Id, string UserId, DateTimeOffset ExpiresAt);

        private sealed class Match(string id, CreatePublicMatchRequest rules, string creator)
        {
            public string Id { get; } = id;
            public CreatePublicMatchRequest Rules { get; } = rules;
            public List<string> Seats { get; } = [creator];
            public int Capacity => 2;
            public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
            public Dictionary<string, MatchCommandReceipt> Commands { get; } = [];
            public string Status => Seats.Count < Capacity ? "waiting" : "started";
        }

        private sealed record Login(string? UserName, string? Password);
        private sealed record Refresh(string? RefreshToken);

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
            var app = builder.Build();
            var accessLife = TimeSpan.FromMinutes(app.Configuration.GetValue("AccessMinutes", 15.0));
            var sessionLife = TimeSpan.FromHours(app.Configuration.GetValue("SessionHours", 12.0));
            var gate = new object();
            var access = new Dictionary<string, (Session Session, DateTimeOffset ExpiresAt)>();
            var refresh = new Dictionary<string, Session>();
            var matches = new Dictionary<string, Match>();

            static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

            object Issue(Session session)
            {
                string accessToken = NewToken(), refreshToken = NewToken();
                var accessEnds = DateTimeOffset.UtcNow + accessLife;
                access[accessToken] = (session, accessEnds < session.ExpiresAt ? accessEnds : session.ExpiresAt);
                refresh[refreshToken] = session;
                return new
                {
                    userId = session.UserId, sessionId = session.Id, accessToken, accessTokenExpiresAt = access[accessToken].ExpiresAt,
                    refreshToken, sessionExpiresAt = session.ExpiresAt,
                };
            }

            // The player named by the bearer token, while the token and its session last.
            string? Player(HttpContext context)
            {
                string header = context.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
                return access.TryGetValue(header["Bearer ".Length..], out var a) && a.ExpiresAt > DateTimeOffset.UtcNow
                    && a.Session.ExpiresAt > DateTimeOffset.UtcNow ? a.Session.UserId : null;
            }

            app.MapPost("/api/account/login", (Login body) =>
            {
                if (body.UserName is null || !Users.TryGetValue(body.UserName, out var password) || password != body.Password)
                    return Results.Unauthorized();
                lock (gate) return Results.Ok(Issue(new Session(Guid.NewGuid(), body.UserName, DateTimeOffset.UtcNow + sessionLife)));
            });

            // Rotation: a refresh token is good for one refresh, and only while its session lasts.
            app.MapPost("/api/account/refresh", (Refresh body) =>
            {
                lock (gate)
                {
                    if (body.RefreshToken is null || !refresh.Remove(body.RefreshToken, out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
                        return Results.Unauthorized();
                    return Results.Ok(Issue(session));
                }
            });

            app.MapPost("/api/matches/open/tictactoe", (HttpContext context, CreatePublicMatchRequest body) =>
            {
                lock (gate)
                {
                    if (Player(context) is not { } player) return Results.Unauthorized();
                    if (body.BoardSize is < 3 or > 5) return Results.BadRequest();
                    var match = new Match(Guid.NewGuid().ToString("N"), body, player);
                    matches[match.Id] = match;
                    return Results.Created($"/api/matches/{match.Id}", new CreatePublicMatchResponse
                    {
                        MatchId = match.Id, Status = match.Status, Seat = 0, GameId = "tictactoe", RulesVersion = "1",
                    });
                }
            });

            app.MapGet("/api/matches/open", (HttpContext context, string? gameId) =>
            {
                lock (gate)
                {
                    if (Player(context) is null) return Results.Unauthorized();
                    return Results.Ok(matches.Values
                        .Where(m => m.Seats.Count < m.Capacity && (gameId is null || gameId == "tictactoe"))
                        .OrderBy(m => m.CreatedAt)
                        .Select(m => new MatchLobbySummary
                        {
                            MatchId = m.Id, GameId = "tictactoe", RulesVersion = "1", OccupiedSeats = m.Seats.Count,
                            Capacity = m.Capacity, CreatedAt = m.CreatedAt,
                        }).ToList());
                }
            });

            app.MapPost("/api/matches/{matchId}/join", (HttpContext context, string matchId) =>
            {
                lock (gate)
                {
                    if (Player(context) is not { } player) return Results.Unauthorized();
                    if (!matches.TryGetValue(matchId, out var match)) return Results.NotFound();
                    if (match.Seats.Contains(player) || match.Seats.Count >= match.Capacity) return Results.Conflict();
                    match.Seats.Add(player);
                    return Results.Ok(new JoinPublicMatchResponse { MatchId = match.Id, Status = match.Status, Seat = match.Seats.Count - 1 });
                }
            });

            app.MapPost("/api/matches/{matchId}/commands", (HttpContext context, string matchId, MatchCommandRequest body) =>
            {
                lock (gate)
                {
                    if (Player(context) is not { } player) return Results.Unauthorized();
                    if (!matches.TryGetValue(matchId, out var match)) return Results.NotFound();
                    if (!match.Seats.Contains(player)) return Results.StatusCode(403);
                    if (body.MatchId != matchId) return Results.BadRequest();
                    if (match.Commands.TryGetValue(body.CommandId, out var seen)) return Results.Ok(seen with { Outcome = "duplicate" });
                    var receipt = new MatchCommandReceipt { MatchId = matchId, CommandId = body.CommandId, Outcome = "accepted" };
                    match.Commands[body.CommandId] = receipt;
                    return Results.Ok(receipt);
                }
            });

            return app;
        }
    }
}
