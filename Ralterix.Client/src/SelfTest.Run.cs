/*
 * Runs the in-game self-test. It loads game plugins from the given folder, then runs a fixed
 * sequence of checks, each reporting through one local callback that prints a line and counts
 * passes and failures. Load problems, the Zverinec pass, table and catalogue checks, rules checks,
 * public-lobby results and account-session command scenarios all feed the same two counters. Async
 * groups are awaited synchronously, so the checks run strictly in order. The exit code is 1 if any
 * check failed, otherwise 0.
 */
using Ralterix.Shared;

namespace Ralterix.Client;

/// <summary>Самопроверка из самой игры.</summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Все проверки по очереди: строка на проверку, в конце «N passed, N failed»; 1 — если хоть
    /// одна не прошла.
    /// </summary>
    internal static int Run(string gamesFolder)
    {
        int passed = 0, failed = 0;
        // check closes over passed and failed, so every helper that receives it adds to the same
        // totals; a failure prints its detail after a dash, while a pass prints only the name.
        void check(string name, bool ok, string detail)
        {
            Console.WriteLine((ok ? "ok   " : "FAIL ") + name + (ok ? "" : " — " + detail));
            if (ok) passed++; else failed++;
        }
        var loaded = PluginLoader.Load(gamesFolder);
        // Each load problem becomes its own failed check, so two problems add two failures, and an
        // empty Problems list adds nothing.
        foreach (var problem in loaded.Problems) check("игры загружаются", false, problem);
        // An exception from CheckZverinec is reported as one failure with the full exception text,
        // so the later checks still run.
        try { CheckZverinec(check, loaded); }
        catch (Exception e) { check("«Зверинец» проверяется до конца", false, e.ToString()); }
        CheckTablesAndCatalogue(check, loaded);
        CheckGameRules(check, loaded);
        // The lobby checks return five booleans, and each one is reported below as a separate
        // check.
        var (create, lobby, join, invalid, unavailable) = PublicMatchLobbyChecksAsync().GetAwaiter().GetResult();
        check("публичная партия создаётся после обновления токена", create, "создание не повторилось с новым токеном");
        check("список открытых партий приходит с новым токеном", lobby, "список не пришёл");
        check("присоединение идёт по экранированному id без тела", join, "присоединение не прошло");
        check("поле вне 3–5 отклоняется до запроса", invalid, "запрос ушёл или исключения не было");
        check("503 при создании возвращается без обновления и повтора", unavailable, "был повтор");
        CommandChecks(check).GetAwaiter().GetResult();
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed > 0 ? 1 : 0;
    }

    /// <summary>Команды партии через <see cref="Accounts.AccountSession"/> с каждым обработчиком CommandScenario.</summary>
    private static async Task CommandChecks(Action<string, bool, string> check)
    {
        // One scenario object is shared by every handler below, so its counters and the
        // commandCalls list live across all the sign-ins.
        var scenario = new CommandScenario { commandCalls = [] };
        // Every command targets the same match, game and action with a placement at row 1, column
        // 1; only CommandId differs.
        Ralterix.Shared.MatchCommandRequest Command(string id) => new()
        {
            MatchId = "match-test", CommandId = id, GameId = "tictactoe", ActionId = "place-mark",
            Arguments = System.Text.Json.JsonSerializer.SerializeToElement(new Ralterix.Shared.TicTacToePlaceMarkArguments { Row = 1, Column = 1 }),
        };
        scenario.command = Command("command-stable");
        async Task<Accounts.AccountSession> SignIn(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> handler)
        {
            // Each sign-in builds a fresh session over an HttpClient whose handler is the given
            // scenario method, and logs in before returning it.
            var session = new Accounts.AccountSession(new Accounts.AccountApiClient(new HttpClient(new DelegateHandler(handler)), new Uri("http://localhost/")), new FakeRefreshTokenStore());
            await session.LoginAsync("test-user", "not-a-real-password");
            return session;
        }

        var retried = await (await SignIn(scenario.RetryUnauthorizedCommandAsync)).SendCommandAsync(scenario.command);
        var calls = scenario.commandCalls;
        // Passes only with status OK, exactly two recorded calls, both accepted by
        // IsStableCommandCall, and different first elements in the two calls.
        check("команда после 401 уходит ещё раз с тем же commandId и новым токеном",
            retried.StatusCode == System.Net.HttpStatusCode.OK && calls.Count == 2 && calls.All(scenario.IsStableCommandCall) && calls[0].Item1 != calls[1].Item1,
            $"{retried.StatusCode}, попыток {calls.Count}: " + string.Join(" | ", calls.Select(c => $"{c.Item1} {c.Item2}")));

        var revoked = await (await SignIn(scenario.RevokedRefreshHandler)).SendCommandAsync(scenario.command);
        check("отозванное обновление возвращает 401 без повтора", revoked.StatusCode == System.Net.HttpStatusCode.Unauthorized && scenario.revokedCommands == 1,
            $"{revoked.StatusCode}, попыток {scenario.revokedCommands}");

        var unavailable = await (await SignIn(scenario.UnavailableRefreshHandler)).SendCommandAsync(scenario.command);
        check("обновление с ответом 503 оставляет живой токен, и команда уходит", unavailable.StatusCode == System.Net.HttpStatusCode.OK && scenario.unavailableCommands == 1,
            $"{unavailable.StatusCode}, попыток {scenario.unavailableCommands}");

        var shared = await SignIn(scenario.ConcurrentRefreshHandlerAsync);
        // Sends command-0 through command-4 concurrently on one session; WhenAll keeps input
        // order, so result i must carry CommandId "command-" + i.
        var results = await Task.WhenAll(Enumerable.Range(0, 5).Select(i => shared.SendCommandAsync(Command("command-" + i))));
        check("одновременные команды делят одно обновление",
            scenario.concurrentRefreshCalls == 1 && scenario.concurrentCommandCalls == 5 && results.Select((r, i) => r.Value?.CommandId == "command-" + i).All(ok => ok),
            $"обновлений {scenario.concurrentRefreshCalls}, команд {scenario.concurrentCommandCalls}");

        bool thrown = false;
        // Only HttpRequestException counts as thrown here; any other exception type escapes
        // CommandChecks and then Run.
        try { await (await SignIn(scenario.NetworkFailureHandler)).SendCommandAsync(scenario.command); }
        catch (HttpRequestException) { thrown = true; }
        check("обрыв сети не повторяется", thrown && scenario.networkCommandAttempts == 1, $"попыток {scenario.networkCommandAttempts}");
    }
}
