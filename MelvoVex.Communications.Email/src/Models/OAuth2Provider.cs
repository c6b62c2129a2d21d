namespace MelvoVex.Communications.Email.Models;

/// <summary>
/// Every member needs a matching arm in TokenProviderFactory.GetProvider.
/// </summary>
public enum OAuth2Provider
{
    Gmail,
    Outlook
}
