using MelvoVex.Communications.Email.Models;

namespace MelvoVex.Communications.Email.Auth;

/// <summary>Vybere poskytovatele tokenů podle <see cref="OAuth2Provider"/>.</summary>
public class TokenProviderFactory
{
    private readonly GmailTokenProvider _gmail;
    private readonly OutlookTokenProvider _outlook;

    public TokenProviderFactory(GmailTokenProvider gmail, OutlookTokenProvider outlook)
    {
        _gmail = gmail;
        _outlook = outlook;
    }

    /// <summary>
    /// Any value other than Gmail or Outlook, such as a cast integer, throws. A new enum member
    /// needs a new arm here.
    /// </summary>
    public ITokenProvider GetProvider(OAuth2Provider provider) => provider switch
    {
        OAuth2Provider.Gmail => _gmail,
        OAuth2Provider.Outlook => _outlook,
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "Neznámý OAuth2 poskytovatel.")
    };
}
