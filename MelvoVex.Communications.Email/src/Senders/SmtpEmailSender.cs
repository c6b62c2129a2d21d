/*
 * Sends a message over SMTP with MailKit, then appends the same MIME message to a sent-mail folder
 * when IMAP settings are present. SendAsync validates, builds the MimeMessage, fetches an XOAuth2
 * access token if needed, sends, and finally tries IMAP. Each step before IMAP turns an exception
 * into a failed ServiceResult, while an IMAP failure only fills ImapError on a successful result.
 * One MimeMessage and one token serve both connections. The folder comes from an explicit name,
 * else the special Sent folder, else a name search, else optional creation.
 */
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Email.Auth;
using MelvoVex.Communications.Email.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace MelvoVex.Communications.Email.Senders;

/// <summary>
/// Odesílá e-maily přes SMTP (MailKit) a volitelně uloží kopii do IMAP Sent složky.
/// </summary>
public class SmtpEmailSender(TokenProviderFactory tokenFactory, ILogger<SmtpEmailSender> logger)
{
    private readonly TokenProviderFactory _tokenFactory = tokenFactory;
    private readonly ILogger<SmtpEmailSender> _logger = logger;

    /// <summary>
    /// Odešle e-mail přes SMTP dle požadavku.
    /// Pokud je nastavena IMAP konfigurace, uloží kopii do Sent složky;
    /// selhání uložení do IMAP je nefatální a vrátí se v <see cref="EmailResult.ImapError"/>.
    /// </summary>
    public async Task<ServiceResult<EmailResult>> SendAsync(EmailSendRequest request, CancellationToken ct = default)
    {
        // Validation failures return before any network work, and error is non-null whenever valid
        // is false.
        var (valid, error) = request.Message.Validate();
        if (!valid) return ServiceResult<EmailResult>.Fail(error!);

        MimeMessage mime;
        try
        {
            // Building throws for a missing attachment file, invalid Base64 or an unparsable
            // content type. These are returned as a failed result.
            mime = BuildMimeMessage(request.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nepodařilo se sestavit MIME zprávu");
            return ServiceResult<EmailResult>.Fail($"Nepodařilo se sestavit zprávu: {ex.Message}");
        }

        // Získání OAuth2 tokenu pokud je vyžadováno
        string? accessToken = null;
        if (request.Smtp.AuthType == EmailAuthType.XOAuth2)
        {
            // With XOAuth2, a missing OAuth2 block fails at once. The factory picks the token
            // provider from oauth.Provider, and the token is fetched once for both SMTP and IMAP.
            var oauth = request.Smtp.OAuth2;
            if (oauth == null)
                return ServiceResult<EmailResult>.Fail("OAuth2 konfigurace chybí (SmtpConfig.OAuth2).");

            try
            {
                var provider = _tokenFactory.GetProvider(oauth.Provider);
                accessToken = await provider.GetAccessTokenAsync(oauth, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OAuth2 access token: selhalo získání");
                return ServiceResult<EmailResult>.Fail($"Nepodařilo se získat OAuth2 access token: {ex.Message}");
            }
        }

        // Odeslání přes SMTP
        string messageId;
        try
        {
            // A failure to connect, authenticate or send ends the call here, so IMAP is attempted
            // only after a successful send.
            messageId = await SendViaSMTP(mime, request.Smtp, accessToken, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SMTP odeslání selhalo (host={Host}:{Port})", request.Smtp.Host, request.Smtp.Port);
            return ServiceResult<EmailResult>.Fail($"Chyba při odesílání SMTP: {ex.Message}");
        }

        // Uložení do IMAP Sent (pokud je nakonfigurováno)
        string? imapError = null;
        bool imapSaved = false;
        string? imapFolderName = null;
        if (request.Imap != null)
        {
            try
            {
                // On success the returned full folder path is reported, and imapSaved is set only
                // after the append finished.
                imapFolderName = await AppendToImapSent(mime, request.Smtp, request.Imap, accessToken, ct);
                imapSaved = true;
            }
            catch (Exception ex)
            {
                imapError = ex.Message;
                // Zpráva was úspěšně odeslána; IMAP selhání je non-fatal
            }
        }

        // Any auth type other than XOAuth2 is labelled SMTP+Basic.
        var result = new EmailResult
        {
            MessageId = messageId,
            SenderType = request.Smtp.AuthType == EmailAuthType.XOAuth2 ? "SMTP+XOAUTH2" : "SMTP+Basic",
            ImapSaved = imapSaved,
            ImapFolderName = imapFolderName,
            ImapError = imapError
        };

        // A warning text is passed only when the IMAP copy failed.
        return ServiceResult<EmailResult>.Ok(result,
            imapError != null ? $"Zpráva odeslána, ale uložení do IMAP selhalo: {imapError}" : null);
    }

    // ── SMTP odesílání přes MailKit ───────────────────────────────────────────

    private static async Task<string> SendViaSMTP(
        MimeMessage mime, SmtpConfig smtp, string? accessToken, CancellationToken ct)
    {
        // Each call opens and closes its own connection, and the client is disposed even when a
        // step throws.
        using var client = new SmtpClient();

        if (smtp.SkipCertificateValidation)
        {
            // When set, every server certificate is accepted, including ones that fail validation.
            client.ServerCertificateValidationCallback = (_, _, _, _) => true;
        }

        // UseTls means a plain connect followed by STARTTLS, as is usual on port 587. False sends
        // without any TLS negotiation.
        var sslOptions = smtp.UseTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None;

        await client.ConnectAsync(smtp.Host, smtp.Port, sslOptions, ct);

        // The SASL user is the first From mailbox, which Validate guarantees exists. Basic
        // requires a username, and any other combination sends without an AUTH step.
        if (smtp.AuthType == EmailAuthType.XOAuth2 && accessToken != null)
        {
            var user = mime.From.Mailboxes.First().Address;
            var oauth = new SaslMechanismOAuth2(user, accessToken);
            await client.AuthenticateAsync(oauth, ct);
        }
        else if (smtp.AuthType == EmailAuthType.Basic)
        {
            if (string.IsNullOrEmpty(smtp.Username))
                throw new InvalidOperationException("SmtpConfig.Username je povinný pro Basic Auth.");

            await client.AuthenticateAsync(smtp.Username, smtp.Password ?? string.Empty, ct);
        }

        await client.SendAsync(mime, ct);
        // Passing true sends QUIT before the connection closes.
        await client.DisconnectAsync(true, ct);

        // The Message-Id header of the sent message becomes the result's MessageId.
        return mime.MessageId;
    }

    // ── IMAP Sent ─────────────────────────────────────────────────────────────

    private async Task<string> AppendToImapSent(
        MimeMessage mime, SmtpConfig smtp, ImapConfig imap, string? accessToken,
        CancellationToken ct)
    {
        using var client = new ImapClient();

        // UseSsl means implicit TLS on connect, as on port 993. Otherwise STARTTLS is used only
        // when the server offers it.
        var sslOptions = imap.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable;
        await client.ConnectAsync(imap.Host, imap.Port, sslOptions, ct);

        // With UseSmtpAuth, the SMTP credentials are reused: the access token with the first From
        // address for XOAuth2, or the SMTP username and password for Basic. Otherwise the IMAP
        // username and password are sent, with nulls as empty strings.
        if (imap.UseSmtpAuth)
        {
            if (smtp.AuthType == EmailAuthType.XOAuth2 && accessToken != null)
            {
                var user = mime.From.Mailboxes.First().Address;
                var oauth = new SaslMechanismOAuth2(user, accessToken);
                await client.AuthenticateAsync(oauth, ct);
            }
            else if (smtp.AuthType == EmailAuthType.Basic)
            {
                await client.AuthenticateAsync(smtp.Username ?? string.Empty, smtp.Password ?? string.Empty, ct);
            }
        }
        else
        {
            await client.AuthenticateAsync(imap.Username ?? string.Empty, imap.Password ?? string.Empty, ct);
        }

        // Určení Sent složky
        MailKit.IMailFolder sentFolder;

        // Any lookup failure for an explicit name counts as not found. The folder is then created
        // under the first personal namespace, but only if CreateSentFolderIfMissing allows it.
        if (!string.IsNullOrEmpty(imap.SentFolderName))
        {
            try
            {
                sentFolder = await client.GetFolderAsync(imap.SentFolderName, ct);
            }
            catch
            {
                if (!imap.CreateSentFolderIfMissing)
                {
                    throw new InvalidOperationException(
                        $"IMAP složka '{imap.SentFolderName}' nebyla nalezena. " +
                        $"Pro automatické vytvoření nastavte ImapConfig.CreateSentFolderIfMissing = true.");
                }

                sentFolder = await client.GetFolder(client.PersonalNamespaces[0])
                    .CreateAsync(imap.SentFolderName, isMessageFolder: true, ct);
            }
        }
        else
        {
            // Zkusit special folder
            try
            {
                // The special Sent folder is tried first, and both a null result and an exception
                // fall through to the name-based search.
                sentFolder = client.GetFolder(MailKit.SpecialFolder.Sent)
                    ?? await FindSentFolderFallback(client, imap.CreateSentFolderIfMissing, ct);
            }
            catch
            {
                sentFolder = await FindSentFolderFallback(client, imap.CreateSentFolderIfMissing, ct);
            }
        }

        // The folder is opened for writing, and the copy is stored with the Seen flag so that it
        // does not appear as unread.
        await sentFolder.OpenAsync(MailKit.FolderAccess.ReadWrite, ct);

        await sentFolder.AppendAsync(mime, MailKit.MessageFlags.Seen, ct);

        await client.DisconnectAsync(true, ct);

        // FullName is the server path, for example INBOX.Sent for a Sent folder under INBOX on a
        // server whose separator is a dot.
        return sentFolder.FullName;
    }

    /// <summary>
    /// Najde Sent složku pomocí rozšířených názvů.
    /// </summary>
    private static async Task<MailKit.IMailFolder> FindSentFolderFallback(
        ImapClient client, bool createIfMissing, CancellationToken ct)
    {
        var personal = client.GetFolder(client.PersonalNamespaces[0]);
        // Only the first personal namespace is searched, and false asks for all subfolders, not
        // just subscribed ones.
        var subfolders = (await personal.GetSubfoldersAsync(false, ct)).ToList();

        // Folder names are compared with OrdinalIgnoreCase, so a folder named SENT matches the
        // entry Sent.
        var sentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Sent", "Sent Items", "Sent Mail", "Sent Messages",
            "INBOX.Sent", "INBOX/Sent",
            "Odeslané", "Odeslaná", "odeslaná", "Odeslana", "odeslana",
            "Odeslaná pošta", "Odeslana posta", "Odoslané",
            "Odoslana",
            "Gesendete Elemente", "Gesendete Objekte", "Gesendet",
            "Éléments envoyés", "Envoyés", "Envoyes",
            "Enviados", "Elementos enviados",
            "Posta inviata", "Inviati",
            "Отправленные",
            "[Gmail]/Sent Mail", "[Google Mail]/Sent Mail"
        };

        foreach (var f in subfolders)
        {
            if (sentNames.Contains(f.Name))
                return f;
        }

        // The second pass looks one level deeper, for example at a Sent child of INBOX. A folder
        // whose children cannot be listed is skipped.
        foreach (var f in subfolders)
        {
            try
            {
                var subs = (await f.GetSubfoldersAsync(false, ct)).ToList();
                foreach (var sub in subs)
                {
                    if (sentNames.Contains(sub.Name))
                        return sub;
                }
            }
            catch { }
        }

        // Last resort: full-path lookups, where a name such as INBOX.Sent can reach a nested
        // folder directly. Each failed lookup is ignored.
        var commonNames = new[] { "Odeslané", "odeslaná", "Sent", "Sent Items", "Sent Mail", "INBOX.Sent" };
        foreach (var name in commonNames)
        {
            try
            {
                return await client.GetFolderAsync(name, ct);
            }
            catch { }
        }

        if (!createIfMissing)
        {
            throw new InvalidOperationException(
                "Složka pro odeslané zprávy nebyla nalezena na IMAP serveru. " +
                "Zkontrolujte název složky nebo nastavte ImapConfig.SentFolderName. " +
                "Pro automatické vytvoření složky nastavte ImapConfig.CreateSentFolderIfMissing = true.");
        }

        // Reached only when no candidate was found and creation is allowed. The folder is created
        // as Sent under the first personal namespace.
        return await personal.CreateAsync("Sent", isMessageFolder: true, ct);
    }

    // ── MIME builder ──────────────────────────────────────────────────────────

    private static MimeMessage BuildMimeMessage(EmailMessage msg)
    {
        var mime = new MimeMessage();

        // Null display names are passed as empty strings for From, To, Cc, Bcc and ReplyTo alike.
        mime.From.Add(new MailboxAddress(msg.From.DisplayName ?? string.Empty, msg.From.Address));

        foreach (var to in msg.To)
            mime.To.Add(new MailboxAddress(to.DisplayName ?? string.Empty, to.Address));

        foreach (var cc in msg.Cc)
            mime.Cc.Add(new MailboxAddress(cc.DisplayName ?? string.Empty, cc.Address));

        foreach (var bcc in msg.Bcc)
            mime.Bcc.Add(new MailboxAddress(bcc.DisplayName ?? string.Empty, bcc.Address));

        if (msg.ReplyTo != null)
            mime.ReplyTo.Add(new MailboxAddress(msg.ReplyTo.DisplayName ?? string.Empty, msg.ReplyTo.Address));

        mime.Subject = msg.Subject;

        // BodyBuilder combines whichever bodies are set. When both are set the message gets
        // alternative text and HTML parts, and attachments add a mixed wrapper around them.
        var builder = new BodyBuilder();

        if (!string.IsNullOrEmpty(msg.BodyHtml))
            builder.HtmlBody = msg.BodyHtml;

        if (!string.IsNullOrEmpty(msg.BodyText))
            builder.TextBody = msg.BodyText;

        // FilePath takes precedence over ContentBase64, and an attachment with neither is skipped.
        foreach (var att in msg.Attachments)
        {
            if (!string.IsNullOrEmpty(att.FilePath))
            {
                if (!File.Exists(att.FilePath))
                    throw new FileNotFoundException($"Soubor přílohy nenalezen: {att.FilePath}");
                // Only the path is passed, so MimeKit takes the name and content type from the
                // file. Filename and ContentType apply only to Base64 content.
                builder.Attachments.Add(att.FilePath);
            }
            else if (!string.IsNullOrEmpty(att.ContentBase64))
            {
                // Invalid Base64 makes FromBase64String throw FormatException, which SendAsync
                // reports as a build failure.
                var data = Convert.FromBase64String(att.ContentBase64);
                builder.Attachments.Add(att.Filename, data, ContentType.Parse(att.ContentType));
            }
        }

        mime.Body = builder.ToMessageBody();
        return mime;
    }
}
