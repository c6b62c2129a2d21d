/*
 * Turns the browser redirect of an OAuth2 authorization-code flow into a refresh token without
 * blocking the caller. StartConsent stores a session in a concurrent dictionary and starts a
 * background listener, then returns at once. Callers poll GetSession with the session id until
 * Result is filled. The background task answers the browser, checks the random state and exchanges
 * the code. It reports its outcomes, including exceptions, through the session's Result rather
 * than by throwing.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using MelvoVex.Communications.Email.Models;

namespace MelvoVex.Communications.Email.Auth;

/// <summary>
/// Spravuje interaktivní OAuth2 autorizační flow.
/// Spustí lokální HTTP listener na http://localhost:{port}/oauth2/callback,
/// a vrátí autorizační URL která se otevře v prohlížeči uživatele.
/// Po callbacku z Google/Microsoft vymění code za refresh_token.
/// </summary>
public class OAuth2ConsentService(IHttpClientFactory httpFactory, ILogger<OAuth2ConsentService> logger)
{
    /// <summary>
    /// This port goes into the authorize URL's redirect_uri, into the listener prefix and into the
    /// token exchange, which keeps all three values consistent.
    /// </summary>
    private const int CallbackPort = 54399;
    private readonly IHttpClientFactory _httpFactory = httpFactory;
    private readonly ILogger<OAuth2ConsentService> _logger = logger;
    /// <summary>
    /// Keyed by SessionId. StartConsent writes it and GetSession reads it, while the background
    /// listener sets Result on the stored object. Entries are removed only by the expiry sweep at
    /// the start of StartConsent.
    /// </summary>
    private readonly ConcurrentDictionary<string, OAuth2ConsentSession> _sessions = new();

    /// <summary>
    /// Spustí listener a vrátí autorizační URL + sessionId.
    /// </summary>
    public OAuth2ConsentSession StartConsent(OAuth2Provider provider, string clientId, string clientSecret)
    {
        // Clean up expired sessions (older than 10 minutes)
        var expiry = DateTime.UtcNow.AddMinutes(-10);
        // Keys are copied with ToList so that entries can be removed inside the loop, and
        // TryGetValue tolerates a key that is already gone. Example: a session created 11 minutes
        // ago has a CreatedAt earlier than now minus 10 minutes, so it is dropped whether it
        // finished or not.
        foreach (var key in _sessions.Keys.ToList())
        {
            if (_sessions.TryGetValue(key, out var s) && s.CreatedAt < expiry)
                _sessions.TryRemove(key, out _);
        }

        // 32 random bytes become a 64-character hex state. The callback must return this value
        // exactly, and an ordinal comparison checks it.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string authorizeUrl;
        try
        {
            // Any failure while building the URL is rethrown with the original as the inner
            // exception, and no session is stored in that case.
            authorizeUrl = BuildAuthorizeUrl(provider, clientId, CallbackPort) + "&state=" + state;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Nepodařilo se sestavit OAuth2 autorizační URL: " + ex.Message, ex);
        }

        var session = new OAuth2ConsentSession
        {
            AuthorizeUrl = authorizeUrl,
            CallbackPort = CallbackPort,
            State = state
        };
        // The session is stored before the listener starts, so GetSession finds it as soon as
        // StartConsent returns.
        _sessions[session.SessionId] = session;

        // The task is discarded, so the outcome is visible only through session.Result, which
        // stays null while the flow is pending.
        _ = Task.Run(() => ListenForCallback(session, provider, clientId, clientSecret));

        return session;
    }

    /// <summary>
    /// Returns null for an unknown id or an expired one that was already swept. A non-null session
    /// with a null Result means the flow is still waiting.
    /// </summary>
    public OAuth2ConsentSession? GetSession(string sessionId)
    {
        _sessions.TryGetValue(sessionId, out var s);
        return s;
    }

    /// <summary>
    /// Only Gmail is tested explicitly, and any other provider value gets the Microsoft
    /// common-tenant URL. The caller appends the state parameter afterwards.
    /// </summary>
    private static string BuildAuthorizeUrl(OAuth2Provider provider, string clientId, int port)
    {
        var redirectUri = Uri.EscapeDataString($"http://localhost:{port}/oauth2/callback");
        if (provider == OAuth2Provider.Gmail)
        {
            // access_type=offline together with prompt=consent asks Google to return a refresh
            // token on this consent.
            var scope = Uri.EscapeDataString("https://mail.google.com/ offline_access");
            return $"https://accounts.google.com/o/oauth2/v2/auth" +
                   $"?client_id={clientId}&redirect_uri={redirectUri}&response_type=code" +
                   $"&scope={scope}&access_type=offline" +
                   $"&prompt=consent";
        }
        else
        {
            var scope = Uri.EscapeDataString("https://outlook.office.com/SMTP.Send https://outlook.office.com/IMAP.AccessAsUser.All offline_access");
            return $"https://login.microsoftonline.com/common/oauth2/v2.0/authorize" +
                   $"?client_id={clientId}&redirect_uri={redirectUri}&response_type=code" +
                   $"&scope={scope}";
        }
    }

    private async Task ListenForCallback(OAuth2ConsentSession session, OAuth2Provider provider,
        string clientId, string clientSecret)
    {
        using var listener = new HttpListener();
        var redirectUri = $"http://localhost:{session.CallbackPort}/oauth2/callback";
        // HttpListener prefixes must end with a slash. The redirectUri without the slash is the
        // one used in the authorize URL, so it is the one sent in the exchange.
        listener.Prefixes.Add($"http://localhost:{session.CallbackPort}/oauth2/callback/");

        try
        {
            listener.Start();
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

            var contextTask = listener.GetContextAsync();
            // Task.Delay(-1) waits until the five-minute token cancels it. WhenAny only observes
            // completion, so the cancelled delay does not throw here.
            await Task.WhenAny(contextTask, Task.Delay(-1, cts.Token));

            // If the delay finished first, no response is sent, and the session records a timeout
            // failure.
            if (!contextTask.IsCompletedSuccessfully)
            {
                session.Result = new OAuth2ConsentResult { Success = false, Error = "Timeout – uživatel neautorizoval do 5 minut." };
                return;
            }

            var context = await contextTask;
            var code = context.Request.QueryString["code"];
            var error = context.Request.QueryString["error"];
            var returnedState = context.Request.QueryString["state"];
            // A provider-reported error takes precedence. Otherwise a missing or different state
            // becomes invalid_state, because a null state never equals the stored one.
            if (string.IsNullOrEmpty(error) && !string.Equals(returnedState, session.State, StringComparison.Ordinal))
                error = "invalid_state";

            // The error text comes from the query string, so it is HTML-encoded before it goes
            // into the page.
            var html = string.IsNullOrEmpty(error)
                ? "<html><body><h2>Autorizace proběhla úspěšně!</h2><p>Můžete zavřít toto okno a vrátit se do aplikace.</p></body></html>"
                : $"<html><body><h2>Chyba autorizace</h2><p>{WebUtility.HtmlEncode(error)}</p></body></html>";

            var buffer = Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=utf-8";
            // The browser is answered before the code exchange, so the page can show success even
            // if the exchange later fails.
            context.Response.ContentLength64 = buffer.Length;
            await context.Response.OutputStream.WriteAsync(buffer);
            context.Response.Close();

            if (!string.IsNullOrEmpty(error))
            {
                session.Result = new OAuth2ConsentResult { Success = false, Error = "OAuth2 chyba: " + error };
                return;
            }

            // A callback with a valid state but neither an error nor a code still fails here.
            if (string.IsNullOrEmpty(code))
            {
                session.Result = new OAuth2ConsentResult { Success = false, Error = "Authorization code chybí v callbacku." };
                return;
            }

            // The redirect URI sent here must equal the one in the authorize URL for the provider
            // to accept the code.
            var refreshToken = await ExchangeCodeForRefreshToken(provider, clientId, clientSecret, code, redirectUri);
            session.Result = new OAuth2ConsentResult { Success = true, RefreshToken = refreshToken };
        }
        catch (Exception ex)
        {
            // Failures from listener start, the response write or the token exchange all become a
            // failed Result carrying the exception message.
            session.Result = new OAuth2ConsentResult { Success = false, Error = "Chyba při OAuth2 callbacku: " + ex.Message };
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Posts an authorization_code grant, and Microsoft also receives the scope again. A
    /// non-success status, a missing refresh_token or a JSON null throws. The exception reaches
    /// ListenForCallback's catch and ends up in session.Result.
    /// </summary>
    private async Task<string> ExchangeCodeForRefreshToken(OAuth2Provider provider, string clientId, string clientSecret, string code, string redirectUri)
    {
        var http = _httpFactory.CreateClient("EmailOAuth2");
        string tokenEndpoint;
        Dictionary<string, string> form;

        if (provider == OAuth2Provider.Gmail)
        {
            tokenEndpoint = "https://oauth2.googleapis.com/token";
            form = new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirectUri,
                ["grant_type"] = "authorization_code"
            };
        }
        else
        {
            tokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
            form = new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirectUri,
                ["grant_type"] = "authorization_code",
                ["scope"] = "https://outlook.office.com/SMTP.Send https://outlook.office.com/IMAP.AccessAsUser.All offline_access"
            };
        }

        var resp = await http.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form));
        var json = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Token exchange selhal ({(int)resp.StatusCode}): {json}");

        using var doc = System.Text.Json.JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("refresh_token", out var rtElem))
        {
            throw new InvalidOperationException(
                "Odpověď neobsahuje refresh_token. Ujistěte se, že scope obsahuje 'offline_access' a prompt=consent byl použit. Odpověď: " + json);
        }

        var refreshToken = rtElem.GetString();
        return refreshToken ?? throw new InvalidOperationException("refresh_token je prázdný.");
    }
}

public class OAuth2ConsentSession
{
    /// <summary>
    /// A new GUID in "N" format: 32 hex digits without dashes.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");
    public string AuthorizeUrl { get; init; } = string.Empty;
    public int CallbackPort { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Internal, so the service can compare it on callback while code outside the assembly cannot
    /// read it.
    /// </summary>
    internal string State { get; init; } = string.Empty;

    /// <summary> Vyplní se po úspěšném / neúspěšném callbacku. </summary>
    public OAuth2ConsentResult? Result { get; set; }
}

/// <summary>
/// The service sets either Success with RefreshToken or a failure with Error, never both.
/// </summary>
public class OAuth2ConsentResult
{
    public bool Success { get; init; }
    public string? RefreshToken { get; init; }
    public string? Error { get; init; }
}
