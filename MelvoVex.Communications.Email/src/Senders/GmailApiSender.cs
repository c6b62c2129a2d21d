/*
 * Sends a message through the Gmail REST API in four stages, each with its own catch that turns an
 * exception into a failed result. It validates the message, gets an OAuth2 access token, builds a
 * MimeKit message, then serialises it to base64url and posts it as the raw message for the
 * authenticated user. A failure at any stage stops the later stages.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Email.Auth;
using MelvoVex.Communications.Email.Models;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace MelvoVex.Communications.Email.Senders;

/// <summary>
/// Odesílání e-mailu prostřednictvím Gmail API s OAuth2.
/// </summary>
public class GmailApiSender
{
    private readonly GmailTokenProvider _tokenProvider;
    private readonly ILogger<GmailApiSender> _logger;

    /// <summary>
    /// Konstruktor odesílatele Gmail API.
    /// </summary>
    /// <param name="tokenProvider">Poskytovatel tokenů OAuth2.</param>
    /// <param name="logger">Logger.</param>
    public GmailApiSender(
        GmailTokenProvider tokenProvider,
        ILogger<GmailApiSender> logger)
    {
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Odešle e-mail přes Gmail API.
    /// </summary>
    /// <param name="request">Požadavek na odeslání.</param>
    /// <param name="ct">Token pro zrušení.</param>
    /// <returns>Výsledek odeslání.</returns>
    public async Task<ServiceResult<EmailResult>> SendAsync(
        EmailSendRequest request,
        CancellationToken ct = default)
    {
        var (valid, message) = request.Message.Validate();
        if (!valid)
        {
            return ServiceResult<EmailResult>.Fail(message!);
        }

        // The token provider needs the OAuth2 settings, so a missing block fails here before any
        // network call.
        if (request.Smtp.OAuth2 == null)
        {
            return ServiceResult<EmailResult>.Fail(
                "OAuth2 konfigurace chybí (SmtpConfig.OAuth2) pro Gmail API.");
        }

        string accessToken;
        try
        {
            accessToken = await _tokenProvider.GetAccessTokenAsync(request.Smtp.OAuth2, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gmail OAuth2 access token: selhalo získání");
            return ServiceResult<EmailResult>.Fail(
                "Nepodařilo se získat Gmail OAuth2 access token: " + ex.Message);
        }

        MimeMessage mime;
        try
        {
            // Building the message can throw on a missing attachment file or bad base64. That is
            // reported as a build error, not as an API error.
            mime = BuildMimeMessage(request.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nepodařilo se sestavit MIME zprávu pro Gmail API");
            return ServiceResult<EmailResult>.Fail(
                "Nepodařilo se sestavit zprávu: " + ex.Message);
        }

        try
        {
            var raw = await MimeToBase64UrlAsync(mime, ct);

            // The credential wraps only this token, so it is not refreshed here. The token must
            // still be valid when `Send` runs.
            var credential = GoogleCredential.FromAccessToken(accessToken);
            using var service = new GmailService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "MelvoVex.Communications"
            });

            var msg = new Google.Apis.Gmail.v1.Data.Message { Raw = raw };
            // "me" makes the API act as the account that owns the access token.
            var result = await service.Users.Messages.Send(msg, "me").ExecuteAsync(ct);

            // `ImapSaved` is set true because Gmail files sent API messages in Sent itself.
            return ServiceResult<EmailResult>.Ok(
                new EmailResult
                {
                    MessageId = result.Id,
                    ImapSaved = true,
                    SenderType = "GmailAPI"
                },
                "Zpráva odeslána přes Gmail API. Google automaticky uložil do Sent.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gmail API odeslání selhalo");
            return ServiceResult<EmailResult>.Fail("Chyba Gmail API: " + ex.Message);
        }
    }

    private static async Task<string> MimeToBase64UrlAsync(MimeMessage mime, CancellationToken ct)
    {
        await using var ms = new MemoryStream();
        await mime.WriteToAsync(ms, ct);

        // The Gmail `Raw` field expects URL-safe base64 without padding. For example, the single
        // byte 0xFB encodes to "+w==" and becomes "-w".
        return Convert.ToBase64String(ms.ToArray())
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    private static MimeMessage BuildMimeMessage(EmailMessage msg)
    {
        var mime = new MimeMessage();

        // A null display name becomes an empty string, so the header carries only the address.
        mime.From.Add(new MailboxAddress(msg.From.DisplayName ?? "", msg.From.Address));

        foreach (var to in msg.To)
        {
            mime.To.Add(new MailboxAddress(to.DisplayName ?? "", to.Address));
        }

        foreach (var cc in msg.Cc)
        {
            mime.Cc.Add(new MailboxAddress(cc.DisplayName ?? "", cc.Address));
        }

        foreach (var bcc in msg.Bcc)
        {
            mime.Bcc.Add(new MailboxAddress(bcc.DisplayName ?? "", bcc.Address));
        }

        if (msg.ReplyTo != null)
        {
            mime.ReplyTo.Add(new MailboxAddress(msg.ReplyTo.DisplayName ?? "", msg.ReplyTo.Address));
        }

        mime.Subject = msg.Subject;

        var builder = new BodyBuilder();
        // When both bodies are set, BodyBuilder produces a multipart/alternative with both. When
        // neither is set, no body text is added.
        if (!string.IsNullOrEmpty(msg.BodyHtml))
        {
            builder.HtmlBody = msg.BodyHtml;
        }
        if (!string.IsNullOrEmpty(msg.BodyText))
        {
            builder.TextBody = msg.BodyText;
        }

        foreach (var a in msg.Attachments)
        {
            // A file path takes precedence over inline content. An attachment with neither is
            // skipped without an error.
            if (!string.IsNullOrEmpty(a.FilePath))
            {
                if (!File.Exists(a.FilePath))
                {
                    throw new FileNotFoundException("Soubor přílohy nenalezen: " + a.FilePath);
                }
                builder.Attachments.Add(a.FilePath);
            }
            else if (!string.IsNullOrEmpty(a.ContentBase64))
            {
                // Invalid base64 throws a FormatException here. The caller's build catch reports
                // it.
                var bytes = Convert.FromBase64String(a.ContentBase64);
                builder.Attachments.Add(a.Filename, bytes, ContentType.Parse(a.ContentType));
            }
        }

        mime.Body = builder.ToMessageBody();
        return mime;
    }
}
