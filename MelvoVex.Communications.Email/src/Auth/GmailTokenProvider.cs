/*
 * Exchanges a stored OAuth2 refresh token for a short-lived access token at Google's token
 * endpoint. It posts a form-encoded refresh_token grant through the named HTTP client and reads
 * access_token from the JSON reply. A non-success status, a missing field or a JSON null each
 * raise InvalidOperationException carrying the reply.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelvoVex.Communications.Email.Models;

namespace MelvoVex.Communications.Email.Auth;

public class GmailTokenProvider : ITokenProvider
{
    private const string TokenEndpoint = "https://oauth2.googleapis.com/token";

    private readonly IHttpClientFactory _httpFactory;

    public GmailTokenProvider(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public async Task<string> GetAccessTokenAsync(OAuth2Config config, CancellationToken ct = default)
    {
        var http = _httpFactory.CreateClient("EmailOAuth2");

        var form = new Dictionary<string, string>
        {
            ["client_id"] = config.ClientId,
            ["client_secret"] = config.ClientSecret,
            ["refresh_token"] = config.RefreshToken,
            ["grant_type"] = "refresh_token"
        };

        var response = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form), ct);
        // The body is read before the status check so that a failure message can quote the
        // server's reply.
        var json = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Gmail OAuth2 token endpoint vrátil chybu {(int)response.StatusCode}: {json}");
        }

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("access_token", out var tokenElement))
        {
            throw new InvalidOperationException($"Gmail OAuth2 odpověď neobsahuje access_token. Odpověď: {json}");
        }

        var token = tokenElement.GetString();
        // GetString yields null when the property is a JSON null, and that case is thrown rather
        // than returned as a token.
        return token ?? throw new InvalidOperationException("access_token je prázdný.");
    }
}
