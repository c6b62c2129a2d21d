namespace MelvoVex.Communications.Email.Models;

/// <summary>
/// Reached only through EmailSendRequest.Mapi. Both flags default to true, so MAPI is interactive
/// by default.
/// </summary>
public class MapiConfig
{
    /// <summary>
    /// Pokud true, zobrazí se MAPI dialog pro potvrzení / vyplnění adres.
    /// Pokud false, email se odešle tiše přes aktuální MAPI profil.
    /// </summary>
    public bool ShowDialog { get; set; } = true;

    /// <summary>
    /// Pokud true, zobrazí se LogonUI (výběr profilu).
    /// </summary>
    public bool LogonUi { get; set; } = true;
}
