namespace MelvoVex.Communications.Email.Models;

/// <summary>
/// With UseSmtpAuth and an XOAuth2 SMTP config, IMAP reuses the same access token and uses the From
/// address as the user.
/// </summary>
public class ImapConfig
{
    /// <summary> IMAP server hostname (např. imap.gmail.com). </summary>
    public string Host { get; set; } = string.Empty;

    /// <summary> IMAP port, výchozí 993 (IMAPS/SSL). </summary>
    public int Port { get; set; } = 993;

    /// <summary>
    /// true uses SSL from the start, which suits port 993. false uses STARTTLS only when the server
    /// offers it, otherwise the connection stays plain.
    /// </summary>
    public bool UseSsl { get; set; } = true;

    /// <summary>
    /// IMAP uživatelské jméno. Použije se pouze pokud UseSmtpAuth=false.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// IMAP heslo. Použije se pouze pokud UseSmtpAuth=false.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Pokud true, stejný OAuth2/Basic credentials jako v SmtpConfig se použijí i pro IMAP.
    /// Výchozí: true.
    /// </summary>
    public bool UseSmtpAuth { get; set; } = true;

    /// <summary>
    /// Název složky pro odeslané zprávy. Pokud null, použije se IMAP speciální složka Sent
    /// nebo se složka vyhledá podle běžných názvů.
    /// </summary>
    public string? SentFolderName { get; set; }

    /// <summary>
    /// Pokud true, složka bude automaticky vytvořena pokud neexistuje.
    /// </summary>
    public bool CreateSentFolderIfMissing { get; set; }
}
