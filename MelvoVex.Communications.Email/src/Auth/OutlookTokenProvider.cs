using System.Text.Json;
using MelvoVex.Communications.Email.Models;

namespace MelvoVex.Communications.Email.Auth;

public class OutlookTokenProvider : ITokenProvider
{
    /// <summary>
    /// offline_access is requested along with the SMTP and IMAP scopes. The space-separated list
    /// goes out as a single scope value.
    /// </summary>
    private const string Scope =
        "https://outlook.office.com/SMTP.Send https://outlook.office.com/IMAP.AccessAsUser.All offline_access";

    private readonly IHttpClientFactory _httpFactory;

    public OutlookTokenProvider(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public async Task<string> GetAccessTokenAsync(OAuth2Config config, CancellationToken ct = default)
    {
        var http = _httpFactory.CreateClient("EmailOAuth2");
        // An empty tenant falls back to "common". A given tenant is trimmed and escaped into the
        // path.
        var tenant = string.IsNullOrWhiteSpace(config.OutlookTenantId) ? "common" : config.OutlookTenantId.Trim();
        var tokenEndpoint = $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/oauth2/v2.0/token";

        var form = new Dictionary<string, string>
        {
            ["client_id"] = config.ClientId,
            ["client_secret"] = config.ClientSecret,
            ["refresh_token"] = config.RefreshToken,
            ["grant_type"] = "refresh_token",
            ["scope"] = Scope
        };

        var response = await http.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form), ct);
        var json = await response.Content.ReadAsStringAsync(ct);

        // A non-success status throws with the response body in the message; callers get an
        // exception, not a result object.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Outlook OAuth2 token endpoint vrátil chybu {(int)response.StatusCode}: {json}");
        }

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("access_token", out var tokenElement))
        {
            throw new InvalidOperationException($"Outlook OAuth2 odpověď neobsahuje access_token. Odpověď: {json}");
        }

        var token = tokenElement.GetString();
        // A JSON null access_token also ends in an exception.
        return token ?? throw new InvalidOperationException("access_token je prázdný.");
    }
}
