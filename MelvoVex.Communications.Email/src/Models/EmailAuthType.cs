namespace MelvoVex.Communications.Email.Models;

/// <summary>Způsob přihlášení a kanál odeslání.</summary>
public enum EmailAuthType
{
    Basic,
    XOAuth2,
    GmailApi,
    Mapi
}
