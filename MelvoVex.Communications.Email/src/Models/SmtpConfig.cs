namespace MelvoVex.Communications.Email.Models;

public class SmtpConfig
{
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// With UseTls, 587 connects in plain text and then upgrades with STARTTLS. With UseTls false,
    /// the connection has no encryption.
    /// </summary>
    public int Port { get; set; } = 587;
    public bool UseTls { get; set; } = true;
    public EmailAuthType AuthType { get; set; } = EmailAuthType.Basic;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public OAuth2Config? OAuth2 { get; set; }

    /// <summary>
    /// Pokud true, přeskočí validaci SSL certifikátu serveru.
    /// UPOZORNĚNÍ: Použít POUZE pro interní/vlastní servery (on-premise).
    /// Nastavení na true pro cloud provider (Gmail, Outlook) je nebezpečné.
    /// </summary>
    public bool SkipCertificateValidation { get; set; } = false;
}
