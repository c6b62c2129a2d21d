/*
 * Registers three minimal-API routes: one sends an email, and two drive an OAuth2 consent flow.
 * The send route validates the message before it hands the whole request to the injected email
 * service, then maps the service result to 200 or 400. The authorize route parses the provider
 * name, requires client credentials and starts a consent session. The caller later passes that
 * session's id to the status route, which reports pending, failed, or completed with the refresh
 * token. Each handler turns an exception it catches into a 500 carrying the exception message.
 */
using MelvoVex.Communications.Email;
using MelvoVex.Communications.Email.Auth;
using MelvoVex.Communications.Email.Models;

namespace FComm.Email;

public static class EmailEndpoints
{
    public static WebApplication MapEmailEndpoints(this WebApplication app)
    {
        app.MapPost("/email/send", async (EmailSendRequest request, IEmailService emailService, CancellationToken ct) =>
        {
            try
            {
                // Only request.Message is validated, and a failure returns 400 before the service
                // is called.
                var (valid, error) = request.Message.Validate();
                if (!valid) return Results.BadRequest(new { success = false, error });
                var result = await emailService.SendAsync(request, ct);
                // A failure reported by the service becomes 400; 500 is reserved for exceptions
                // caught below.
                return result.Success
                    ? Results.Ok(new { success = true, data = result.Data, message = result.Message })
                    : Results.Json(new { success = false, error = result.Error }, statusCode: 400);
            }
            catch (Exception ex) { return Results.Json(new { success = false, error = ex.Message }, statusCode: 500); }
        });

        app.MapGet("/email/oauth2/authorize", (string provider, string clientId, string clientSecret, OAuth2ConsentService consentService) =>
        {
            try
            {
                // Matching ignores case, so any casing of an OAuth2Provider member name is
                // accepted.
                if (!Enum.TryParse<OAuth2Provider>(provider, ignoreCase: true, out var oAuthProvider))
                    return Results.BadRequest(new { success = false, error = $"Neznámý provider '{provider}'. Použijte 'gmail' nebo 'outlook'." });
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                    return Results.BadRequest(new { success = false, error = "clientId a clientSecret jsou povinné." });

                // The session id in the response is the key the status route later looks up.
                var session = consentService.StartConsent(oAuthProvider, clientId, clientSecret);
                return Results.Ok(new
                {
                    success = true,
                    data = new
                    {
                        sessionId = session.SessionId,
                        authorizeUrl = session.AuthorizeUrl,
                        callbackPort = session.CallbackPort,
                        message = "Otevřete authorizeUrl v prohlížeči. Poté zjistěte výsledek přes GET /email/oauth2/status?sessionId=..."
                    }
                });
            }
            catch (Exception ex) { return Results.Json(new { success = false, error = ex.Message }, statusCode: 500); }
        });

        app.MapGet("/email/oauth2/status", (string sessionId, OAuth2ConsentService consentService) =>
        {
            try
            {
                var session = consentService.GetSession(sessionId);
                // A null session means the consent service does not hold this id.
                if (session == null) return Results.NotFound(new { success = false, error = $"Session '{sessionId}' nenalezena nebo vypršela." });
                // Result stays null while consent is in progress, so it is checked before Success
                // is read.
                if (session.Result == null) return Results.Ok(new { success = true, data = new { status = "pending", message = "Čeká se na dokončení autorizace uživatelem." } });
                if (!session.Result.Success) return Results.Json(new { success = false, error = session.Result.Error }, statusCode: 400);
                return Results.Ok(new { success = true, data = new { status = "completed", refreshToken = session.Result.RefreshToken } });
            }
            catch (Exception ex) { return Results.Json(new { success = false, error = ex.Message }, statusCode: 500); }
        });

        return app;
    }
}
