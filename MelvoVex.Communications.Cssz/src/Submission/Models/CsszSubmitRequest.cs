namespace MelvoVex.Communications.Cssz.Submission.Models;

public class CsszSubmitRequest
{
    public string? XmlContent { get; init; }
    public string? XmlFilePath { get; init; }
    public string Thumbprint { get; init; } = "";
    public CsszServerMode Mode { get; init; }
    public string ClassName { get; init; } = "";
    public string EnvelopeType { get; init; } = "";
    public string VS { get; init; } = "";
    /// <summary>
    /// Default 60 seconds for waiting on a synchronous reply.
    /// </summary>
    public int SyncTimeoutSeconds { get; init; } = 60;

    /// <summary>
    /// Explicit opt-in pro PROD odeslání. Default false vynutí, že volající
    /// musí každé PROD volání aktivně potvrdit.
    /// </summary>
    public bool AllowProductionSubmit { get; init; }
}
