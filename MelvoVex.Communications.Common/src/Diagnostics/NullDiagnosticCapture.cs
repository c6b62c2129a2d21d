/*
 * Implements IDiagnosticCapture as a no-op that reports capture disabled and writes nothing.
 */
namespace MelvoVex.Communications.Common.Diagnostics;

/// <summary>
/// prázdná implementace pro testy / nasazení bez diagnostiky. (je tu z důvodu optional implementace)
/// </summary>
public sealed class NullDiagnosticCapture : IDiagnosticCapture
{
    /// <summary>
    /// Shared instance, and the only one, since the constructor below is private.
    /// </summary>
    public static readonly NullDiagnosticCapture Instance = new();
    private NullDiagnosticCapture() { }

    public bool IsEnabled => false;

    /// <summary>
    /// Ignores every argument, including the cancellation token, and returns an already completed
    /// task.
    /// </summary>
    public Task CaptureAsync(
        string module, string operation, string correlationId,
        string? request, string? response,
        IReadOnlyDictionary<string, string>? meta = null,
        string? responseFilePath = null, byte[]? responseBytes = null,
        string? responseBytesExtension = ".bin",
        byte[]? requestBytes = null, string? requestBytesExtension = ".bin",
        CancellationToken ct = default)
        => Task.CompletedTask;
}
