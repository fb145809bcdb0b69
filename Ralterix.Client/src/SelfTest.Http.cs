/*
 * Fakes the account server for account checks. DelegateHandler passes each HTTP request to a
 * supplied function. JsonResponse serializes a body with the account client's own JSON options,
 * and Token builds a token response for a fixed test user.
 */
using System.Net;
using System.Net.Http.Json;
using Ralterix.Client.Accounts;

namespace Ralterix.Client;

/// <summary>Сервер понарошку для проверок учётной записи: обработчик-делегат и ответы JSON.</summary>
internal static partial class SelfTest
{
    private sealed class DelegateHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request, cancellationToken);
    }

    private sealed class FakeRefreshTokenStore : IRefreshTokenStore
    {
        public string? RefreshToken { get; set; }
    }

    private static HttpResponseMessage JsonResponse<T>(HttpStatusCode status, T value) =>
        new(status) { Content = JsonContent.Create(value, options: AccountApiClient.Json) };

    /// <summary>
    /// The refresh token always expires 30 days from now, whatever access expiry is passed in.
    /// </summary>
    private static TokenResponse Token(string access, string refresh, DateTimeOffset expiresAt) =>
        new("test-user", Guid.NewGuid(), access, expiresAt, refresh, DateTimeOffset.UtcNow.AddDays(30));
}
