namespace MelvoVex.Communications.Common.Diagnostics;

/// <summary>
/// Nastavení diagnostického dumpu (viz <see cref="IDiagnosticCapture"/>);
/// lze jej za běhu zapnout/vypnout.
/// </summary>
public sealed record DiagnosticsOptions
{
    /// <summary>Zapnout zachytávání (pokud nemá <see cref="EnabledUntilUtc"/> nebo ta už nevyprchala).</summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Čas vypršení zapnutí. <c>null</c> = bez časového omezení.
    /// </summary>
    public DateTime? EnabledUntilUtc { get; init; }

    /// <summary>Počet dnů, po které se dumpy uchovávají. Starší dumpy se čistí.</summary>
    public int RetentionDays { get; init; } = 3;

    /// <summary>Maximum zachycených záznamů na modul.</summary>
    public int MaxCapturesPerModule { get; init; } = 20;

    /// <summary>Horní limit pro kopii doručeného souboru — větší objekt je jen zaznamenán hashem a velikostí.</summary>
    public long MaxFileCopyBytes { get; init; } = 2 * 1024 * 1024;
}
