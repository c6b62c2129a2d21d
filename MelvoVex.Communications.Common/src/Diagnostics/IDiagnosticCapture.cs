namespace MelvoVex.Communications.Common.Diagnostics;

/// <summary>
/// Diagnostický záchytný bod napříč komunikačními moduly.
///
/// Každá služba posílá sem
/// (a) textový request/response a atributy v <c>meta</c>,
/// (b) případně navrácený soubor nebo binární data požadavku/odpovědi.
///
/// Selhání zápisu se polkne a nikdy nepropaguje,
/// zachycení nikdy neovlivní výsledek volání služby.
/// </summary>
public interface IDiagnosticCapture
{
    /// <summary>
    /// Lets callers skip building request text or payloads when nothing would be captured.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Uloží jeden request/response pár.
    /// <para>Lze poslat text (<paramref name="request"/>/<paramref name="response"/>),
    /// cestu k souboru (<paramref name="responseFilePath"/>) nebo binární data
    /// (<paramref name="responseBytes"/>/<paramref name="requestBytes"/>).</para>
    /// </summary>
    Task CaptureAsync(
        string module,
        string operation,
        string correlationId,
        string? request,
        string? response,
        IReadOnlyDictionary<string, string>? meta = null,
        string? responseFilePath = null,
        byte[]? responseBytes = null,
        string? responseBytesExtension = ".bin",
        byte[]? requestBytes = null,
        string? requestBytesExtension = ".bin",
        CancellationToken ct = default);
}
