using MelvoVex.Communications.Email.Models;

namespace MelvoVex.Communications.Email.Auth;

/// <summary>Získá OAuth2 access token z refresh tokenu v konfiguraci.</summary>
public interface ITokenProvider
{
    Task<string> GetAccessTokenAsync(OAuth2Config config, CancellationToken ct = default);
}
