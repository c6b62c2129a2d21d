/*
 * Holds submission parameters as plain settable properties, with string defaults and a "Test"
 * mode. ToSubmitRequest copies each field into a CsszSubmitRequest and parses the Mode text into
 * the server mode enum.
 */
using MelvoVex.Communications.Cssz.Submission;
using MelvoVex.Communications.Cssz.Submission.Models;

namespace FComm.Cssz;

/// <summary>
/// Parametry požadavku na podání ČSSZ (certifikát + metadata spisu).
/// </summary>
public class CsszSubmitApiRequest
{
    public string Thumbprint { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string EnvelopeType { get; set; } = "";
    public string VS { get; set; } = "";
    public string Mode { get; set; } = "Test";
    public int SyncTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Mode is parsed ignoring case. Text that names no enum member, such as "prod", falls back to
    /// the enum's default value instead of throwing.
    /// </summary>
    public CsszSubmitRequest ToSubmitRequest() => new()
    {
        XmlContent = XmlContent,
        XmlFilePath = XmlFilePath,
        Thumbprint = Thumbprint,
        ClassName = ClassName,
        EnvelopeType = EnvelopeType,
        VS = VS,
        Mode = Enum.TryParse<CsszServerMode>(Mode, ignoreCase: true, out var m)
            ? m
            : default(CsszServerMode),
        SyncTimeoutSeconds = SyncTimeoutSeconds,
        AllowProductionSubmit = AllowProductionSubmit
    };

    public string? XmlContent { get; set; }
    public string? XmlFilePath { get; set; }
    /// <summary>
    /// Defaults to false and is passed to the request unchanged.
    /// </summary>
    public bool AllowProductionSubmit { get; set; } = false;
}
