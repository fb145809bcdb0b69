using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Ralterix.Client.Accounts;

/// <summary>
/// The server's HTTP calls, one request each: no tokens are kept here (AccountSession keeps them).
/// </summary>
internal sealed class AccountApiClient(HttpClient http, Uri server)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Task<AccountApiResult<TokenResponse>> LoginAsync(string userName, string password, CancellationToken cancellationToken = default)
        => PostAsync<TokenResponse>("api/account/login", new { userName, password }, cancellationToken);

    public Task<AccountApiResult<TokenResponse>> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
        => PostAsync<TokenResponse>("api/account/refresh", new { refreshToken }, cancellationToken);

    /// <summary>One call with the access token in the Authorization header; body is JSON text or null for none.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? body, string accessToken, CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(method, new Uri(server, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return http.SendAsync(request, cancellationToken);
    }

    /// <summary>The status, and the value when the reply is a success with a body.</summary>
    public static async Task<AccountApiResult<T>> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        using (response)
        {
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength == 0)
                return new(response.StatusCode, default);
            var value = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
            return new(response.StatusCode, value);
        }
    }

    private async Task<AccountApiResult<T>> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        var response = await http.PostAsync(new Uri(server, path), JsonContent.Create(body, options: Json), cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }
}
