namespace MelvoVex.Communications.Email.Models;

/// <summary>
/// Also returned when the IMAP copy failed: ImapSaved false with ImapError set means sent but not
/// stored. ImapError is null when no Imap config was given.
/// </summary>
public class EmailResult
{
    /// <summary> Message-ID zprávy (SMTP) nebo entryId (MAPI). </summary>
    public string? MessageId { get; init; }

    /// <summary> True pokud se podařilo uložit zprávu do IMAP Sent složky. </summary>
    public bool ImapSaved { get; init; }

    /// <summary> Název IMAP Sent složky, kam byla zpráva uložena. </summary>
    public string? ImapFolderName { get; init; }

    /// <summary> Typ odesílatele: "SMTP+XOAUTH2", "SMTP+Basic", "MAPI". </summary>
    public string SenderType { get; init; } = string.Empty;

    /// <summary> Chybová zpráva o IMAP uložení (pokud proběhlo odeslání ale IMAP selhalo). </summary>
    public string? ImapError { get; init; }
}
