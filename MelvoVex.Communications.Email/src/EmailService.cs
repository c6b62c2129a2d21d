/*
 * Picks one of three senders from the request's SMTP authentication type and hands the request to
 * it, turning a missing configuration or an exception thrown before the sender returns into a
 * failed result. The service keeps no state of its own beyond the injected senders.
 */
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Email.Models;
using MelvoVex.Communications.Email.Senders;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Email;

/// <summary>
/// Implementace služby e-mailu.
/// </summary>
public class EmailService : IEmailService
{
    private readonly SmtpEmailSender _smtp;
    private readonly GmailApiSender _gmailApi;
    private readonly MapiEmailSender _mapi;
    private readonly ILogger<EmailService> _logger;

    /// <summary>
    /// Konstruktor služby e-mailu.
    /// </summary>
    /// <param name="smtp">Odesílatel SMTP.</param>
    /// <param name="gmailApi">Odesílatel Gmail API.</param>
    /// <param name="mapi">Odesílatel MAPI.</param>
    /// <param name="logger">Logger.</param>
    public EmailService(
        SmtpEmailSender smtp,
        GmailApiSender gmailApi,
        MapiEmailSender mapi,
        ILogger<EmailService> logger)
    {
        _smtp = smtp;
        _gmailApi = gmailApi;
        _mapi = mapi;
        _logger = logger;
    }

    /// <summary>
    /// Odešle e-mail a vrátí výsledek.
    /// </summary>
    /// <param name="request">Požadavek na odeslání.</param>
    /// <param name="ct">Token pro zrušení.</param>
    /// <returns>Výsledek odeslání.</returns>
    public Task<ServiceResult<EmailResult>> SendAsync(
        EmailSendRequest request,
        CancellationToken ct = default)
    {
        try
        {
            // Every route, MAPI included, reads `AuthType` from the SMTP configuration, so the
            // check applies to all of them. A null request also ends here.
            if (request?.Smtp == null)
            {
                return Task.FromResult(
                    ServiceResult<EmailResult>.Fail("Konfigurace SMTP chybí (SmtpConfig je null)."));
            }

            // The default arm sends everything else over SMTP, including auth types added later.
            // The catch below only sees exceptions thrown synchronously; failures inside an
            // awaited sender come back through that sender's own result.
            return request.Smtp.AuthType switch
            {
                EmailAuthType.GmailApi => _gmailApi.SendAsync(request, ct),
                EmailAuthType.Mapi => _mapi.SendAsync(request, ct),
                _ => _smtp.SendAsync(request, ct)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
            return Task.FromResult(
                ServiceResult<EmailResult>.Fail("Chyba při odesílání e-mailu: " + ex.Message));
        }
    }
}
