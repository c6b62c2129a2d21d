namespace MelvoVex.Communications.Email.Models;

/// <summary>
/// BuildMimeMessage uses FilePath when both are set. An attachment with neither is skipped without
/// an error.
/// </summary>
public class EmailAttachment
{
    public string Filename { get; set; } = string.Empty;

    /// <summary> MIME content type, výchozí "application/octet-stream". </summary>
    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary> Absolutní cesta k souboru na disku. Mutually exclusive s ContentBase64. </summary>
    public string? FilePath { get; set; }

    /// <summary> Base64-kódovaný obsah přílohy. Mutually exclusive s FilePath. </summary>
    public string? ContentBase64 { get; set; }
}
