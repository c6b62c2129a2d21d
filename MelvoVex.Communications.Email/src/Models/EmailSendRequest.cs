namespace MelvoVex.Communications.Email.Models;

/// <summary>
/// SmtpEmailSender reads Smtp, Message and Imap. Smtp.OAuth2 must be set when AuthType is XOAuth2,
/// otherwise sending fails.
/// </summary>
public class EmailSendRequest
{
    /// <summary> SMTP konfigurace pro odeslání. </summary>
    public SmtpConfig Smtp { get; set; } = new();

    public EmailMessage Message { get; set; } = new();

    /// <summary>
    /// Volitelná IMAP konfigurace pro uložení odeslaného e-mailu do Sent složky.
    /// Pokud null → email se neodesílá do IMAP.
    /// </summary>
    public ImapConfig? Imap { get; set; }

    /// <summary>
    /// Volitelná MAPI konfigurace pro Windows MAPI odesílání.
    /// Pokud null, použije se SMTP.
    /// </summary>
    public MapiConfig? Mapi { get; set; }
}
