namespace MelvoVex.Communications.Email.Models;

public class OAuth2Config
{
    public OAuth2Provider Provider { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    /// <summary>
    /// Exchanged for a fresh access token on every send. It is never rewritten here.
    /// </summary>
    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>Tenant ID – POUZE pro Outlook OAuth2. Gmail ignoruje tuto hodnotu. </summary>
    public string? OutlookTenantId { get; set; }
}
