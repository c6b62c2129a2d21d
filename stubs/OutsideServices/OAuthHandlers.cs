// Stand-in for the Google and Microsoft sign-in services (authorize and token endpoints) and the Gmail
// API. Clients, their users and refresh tokens come from data.json ("oauthClients"); the stand-in
// issues authorization codes, refresh tokens and access tokens itself and accepts only those it knows.
// Gmail send stores the decoded raw message as FOLDER/gmail/ID.eml and returns its id.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace OutsideServices;

public sealed class OAuthHandlers
{
    private readonly Dictionary<string, JsonNode> _clients;
    private readonly ConcurrentDictionary<string, (string ClientId, string User)> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, (string ClientId, string User, string RedirectUri)> _codes = new();
    private readonly ConcurrentDictionary<string, string> _accessTokens = new();

    public OAuthHandlers(JsonObject data)
    {
        _clients = data["oauthClients"]!.AsArray().ToDictionary(c => (string)c!["clientId"]!, c => c!);
        foreach (var client in _clients.Values)
            _refreshTokens[(string)client["refreshToken"]!] = ((string)client["clientId"]!, (string)client["user"]!);
    }

    /// <summary>True when <paramref name="token"/> is an access token issued for <paramref name="user"/>.</summary>
    public bool CheckAccessToken(string user, string token) =>
        _accessTokens.TryGetValue(token, out var owner) && string.Equals(owner, user, StringComparison.OrdinalIgnoreCase);

    public void Map(WebApplication app, string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "gmail"));

        app.MapGet("/o/oauth2/v2/auth", Authorize).RequireHost("accounts.google.com");
        app.MapGet("/{tenant}/oauth2/v2.0/authorize", Authorize).RequireHost("login.microsoftonline.com");
        app.MapPost("/token", Token).RequireHost("oauth2.googleapis.com");
        app.MapPost("/{tenant}/oauth2/v2.0/token", Token).RequireHost("login.microsoftonline.com");

        app.MapPost("/gmail/v1/users/{userId}/messages/send", async (HttpRequest request, string userId) =>
        {
            var auth = request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !_accessTokens.TryGetValue(auth[7..], out var owner))
                return Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401);
            if (userId != "me" && !string.Equals(userId, owner, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = new { code = 403, message = "Delegation denied" } }, statusCode: 403);

            Stream body = request.Body;
            if (request.Headers.ContentEncoding.ToString().Contains("gzip"))
                body = new GZipStream(body, CompressionMode.Decompress);
            var json = await JsonNode.ParseAsync(body);
            var raw = (string?)json?["raw"];
            if (string.IsNullOrEmpty(raw))
                return Results.Json(new { error = new { code = 400, message = "'raw' RFC822 payload message string required" } }, statusCode: 400);

            var bytes = Convert.FromBase64String(raw.Replace('-', '+').Replace('_', '/').PadRight(raw.Length + (4 - raw.Length % 4) % 4, '='));
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            // Gmail send only writes the raw message to a file, and nothing is delivered to its
            // recipients.
            await File.WriteAllBytesAsync(Path.Combine(folder, "gmail", id + ".eml"), bytes);
            return Results.Json(new { id, threadId = id, labelIds = new[] { "SENT" } });
        }).RequireHost("gmail.googleapis.com");
    }

    /// <summary>The user "consents" at once: redirect back with a fresh code and the caller's state.</summary>
    private IResult Authorize(string client_id, string redirect_uri, string? state)
    {
        // This stub ignores scope and response_type, which the real Google and Microsoft authorize
        // endpoints require, and it never shows a sign-in or consent page.
        if (!_clients.TryGetValue(client_id, out var client))
            return Results.BadRequest("invalid_client");
        var code = NewToken("code");
        _codes[code] = (client_id, (string)client["user"]!, redirect_uri);
        return Results.Redirect($"{redirect_uri}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state ?? "")}");
    }

    private async Task<IResult> Token(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        var clientId = form["client_id"].ToString();
        if (!_clients.TryGetValue(clientId, out var client) || (string)client["clientSecret"]! != form["client_secret"].ToString())
            return Results.Json(new { error = "invalid_client" }, statusCode: 401);

        string user;
        string? refreshToken = null;
        switch (form["grant_type"].ToString())
        {
            case "refresh_token":
                if (!_refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var granted) || granted.ClientId != clientId)
                    return Results.Json(new { error = "invalid_grant", error_description = "Token has been expired or revoked." }, statusCode: 400);
                user = granted.User;
                break;
            case "authorization_code":
                if (!_codes.TryRemove(form["code"].ToString(), out var issued) || issued.ClientId != clientId || issued.RedirectUri != form["redirect_uri"].ToString())
                    return Results.Json(new { error = "invalid_grant", error_description = "Malformed auth code." }, statusCode: 400);
                user = issued.User;
                refreshToken = NewToken("rt");
                _refreshTokens[refreshToken] = (clientId, user);
                break;
            default:
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
        }

        var accessToken = NewToken("at");
        _accessTokens[accessToken] = user;
        // expires_in is reported, but the stored token is never removed and so keeps working here,
        // while real access tokens are refused after about an hour.
        return Results.Json(new { access_token = accessToken, refresh_token = refreshToken, expires_in = 3599, token_type = "Bearer" });
    }

    private static string NewToken(string prefix) => $"{prefix}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()}";
}
