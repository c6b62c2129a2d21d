namespace MelvoVex.Communications.Common.Diagnostics;

using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Výchozí implementace <see cref="IDiagnosticCapture"/>.
/// Adresářová struktura pod zadaným kořenem:
///   {kořen}/{module}/{yyyyMMdd_HHmmss_fff}__{operation}__{correlationId}/
///   ├─ request.txt, response.txt   (text je-li dodán, UTF-8)
///   ├─ response-file.&lt;ext&gt;     (kopie navráceného souboru / bajtů, je-li velikost pod limitem)
///   ├─ request-file.&lt;ext&gt;      (kopie odeslaných bajtů, je-li velikost pod limitem)
///   └─ meta.json                    (metadata: modul, operace, čas, velikosti, SHA-256 hashe)
/// Staré záznamy se čistí podle <see cref="DiagnosticsOptions.RetentionDays"/> a
/// <see cref="DiagnosticsOptions.MaxCapturesPerModule"/>.
/// Chyba zápisu / nedostupný kořen (práva, RO médium) se POLKNE,
/// nikdy neshodí volající metodu (viz <see cref="CaptureAsync"/>).
/// </summary>
public sealed class DiagnosticCaptureService : IDiagnosticCapture
{
    private readonly string _baseDirectory;
    /// <summary>
    /// Replaced as a whole record under _optionsLock, never mutated, so readers always see a
    /// consistent snapshot.
    /// </summary>
    private DiagnosticsOptions _options;
    private readonly object _optionsLock = new();

    public DiagnosticCaptureService(string baseDirectory, DiagnosticsOptions? initialOptions = null)
    {
        _baseDirectory = baseDirectory;
        _options = initialOptions ?? new DiagnosticsOptions();
    }

    /// <summary>Aktuální nastavení.</summary>
    public DiagnosticsOptions CurrentOptions { get { lock (_optionsLock) return _options; } }

    public string BaseDirectory => _baseDirectory;

    /// <summary>Nahradí celé nastavení.</summary>
    public void UpdateOptions(DiagnosticsOptions options)
    {
        lock (_optionsLock) _options = options;
    }

    /// <summary>Atomicky zapne režim do daného času (pozdější už nastavená expirace se nezkracuje).</summary>
    public void Enable(DateTime untilUtc)
    {
        lock (_optionsLock)
        {
            // Keeps a later expiry already set while enabled, so a shorter Enable call cannot cut
            // an active window short.
            var until = _options is { Enabled: true, EnabledUntilUtc: { } current } && current > untilUtc ? current : untilUtc;
            _options = _options with { Enabled = true, EnabledUntilUtc = until };
        }
    }

    /// <summary>Zapne režim na <paramref name="duration"/> od UTC teď.</summary>
    public void Enable(TimeSpan duration) => Enable(DateTime.UtcNow.Add(duration));

    /// <summary>Atomicky vypne režim (a zruší expiraci) bez ohledu na předešlé <see cref="Enable(DateTime)"/> volání.</summary>
    public void Disable()
    {
        lock (_optionsLock)
            _options = _options with { Enabled = false, EnabledUntilUtc = null };
    }

    public bool IsEnabled
    {
        get
        {
            var o = CurrentOptions;
            if (!o.Enabled) return false;
            // An expiry in the past turns capture off without Disable being called; Enabled itself
            // stays true.
            if (o.EnabledUntilUtc is { } until && until < DateTime.UtcNow) return false;
            return true;
        }
    }

    public async Task CaptureAsync(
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
        CancellationToken ct = default)
    {
        // Checked once up front; if options change during the write, this capture still completes.
        if (!IsEnabled) return;

        try
        {
            var moduleDir = Path.Combine(_baseDirectory, SanitizeName(module));
            Directory.CreateDirectory(moduleDir);

            // Local time, not UTC, so folder names follow the machine clock; millisecond precision
            // keeps them ordered.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            // An empty or blank correlation id gets 8 random hex chars so the folder name stays
            // unique.
            var safeCid = string.IsNullOrWhiteSpace(correlationId) ? Guid.NewGuid().ToString("N")[..8] : SanitizeName(correlationId);
            var entryDir = Path.Combine(moduleDir, $"{stamp}__{SanitizeName(operation)}__{safeCid}");
            Directory.CreateDirectory(entryDir);

            var utf8NoBom = new UTF8Encoding(false);
            if (request is not null)
                await File.WriteAllTextAsync(Path.Combine(entryDir, "request.txt"), request, utf8NoBom, ct).ConfigureAwait(false);
            if (response is not null)
                await File.WriteAllTextAsync(Path.Combine(entryDir, "response.txt"), response, utf8NoBom, ct).ConfigureAwait(false);

            // The fixed keys override caller-supplied meta entries with the same names.
            var metaDict = new Dictionary<string, string>(meta ?? new Dictionary<string, string>())
            {
                ["module"] = module,
                ["operation"] = operation,
                ["correlationId"] = correlationId,
                ["capturedAt"] = DateTime.Now.ToString("o")
            };

            // Each helper swallows its own errors, so one failed copy still leaves meta.json
            // written.
            await CaptureResponseFileAsync(responseFilePath, entryDir, metaDict, ct).ConfigureAwait(false);
            await CaptureBinaryBytesAsync(responseBytes, responseBytesExtension, "response-file", "responseFile", entryDir, metaDict, ct).ConfigureAwait(false);
            await CaptureBinaryBytesAsync(requestBytes, requestBytesExtension, "request-file", "requestFile", entryDir, metaDict, ct).ConfigureAwait(false);

            var metaPath = Path.Combine(entryDir, "meta.json");
            var metaJson = JsonSerializer.Serialize(metaDict, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(metaPath, metaJson, utf8NoBom, ct).ConfigureAwait(false);

            // Cleanup runs after every successful capture, and only on this module's folder.
            CleanupModuleDir(moduleDir);
        }
        catch
        {
            // bezpečnostní síť; diagnostika nesmí shodit volajícího
        }
    }

    /// <summary>
    /// Soubor navrácený službou — kopie (≤ limit) + SHA-256, název a velikost do metadat.
    /// </summary>
    private async Task CaptureResponseFileAsync(string? responseFilePath, string entryDir, Dictionary<string, string> metaDict, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(responseFilePath) || !File.Exists(responseFilePath)) return;
        try
        {
            var info = new FileInfo(responseFilePath);
            metaDict["responseFileName"] = info.Name;
            metaDict["responseFileBytes"] = info.Length.ToString();

            using (var sha256 = SHA256.Create())
            {
                // FileShare.ReadWrite lets the file be hashed while another process still has it
                // open for writing.
                await using var fs = new FileStream(responseFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
                var hash = await sha256.ComputeHashAsync(fs, ct).ConfigureAwait(false);
                metaDict["responseFileSha256"] = Convert.ToHexString(hash);
            }

            var limit = CurrentOptions.MaxFileCopyBytes;
            // Only the copy depends on the limit; name, size and hash are always recorded.
            if (info.Length <= limit)
            {
                File.Copy(responseFilePath, Path.Combine(entryDir, "response-file" + info.Extension), overwrite: true);
                metaDict["responseFileCopied"] = "true";
            }
            else
            {
                metaDict["responseFileCopied"] = "false";
                metaDict["responseFileCopySkippedReason"] = $"velikost {info.Length} B přesahuje limit {limit} B (uložen jen hash)";
            }
        }
        catch { /* polkne */ }
    }

    /// <summary>
    /// Bajty (např. dekódovaný binární payload) — kopie (≤ limit) + SHA-256 do metadat.
    /// Psaný soubor dostane koncovku z <paramref name="extension"/>; nezačíná-li tečkou
    /// nebo chybí-li, použije se <c>.bin</c>.
    /// </summary>
    private async Task CaptureBinaryBytesAsync(byte[]? bytes, string? extension, string fileBaseName, string metaKeyPrefix, string entryDir, Dictionary<string, string> metaDict, CancellationToken ct)
    {
        // Null or empty arrays record nothing, not even a hash.
        if (bytes is not { Length: > 0 }) return;
        try
        {
            metaDict[$"{metaKeyPrefix}Bytes"] = bytes.Length.ToString();
            metaDict[$"{metaKeyPrefix}Sha256"] = Convert.ToHexString(SHA256.HashData(bytes));

            var limit = CurrentOptions.MaxFileCopyBytes;
            if (bytes.Length <= limit)
            {
                // An extension without a leading dot, such as "pdf", falls back to .bin rather
                // than producing "response-filepdf".
                var ext = string.IsNullOrEmpty(extension) || extension[0] != '.' ? ".bin" : extension;
                await File.WriteAllBytesAsync(Path.Combine(entryDir, fileBaseName + ext), bytes, ct).ConfigureAwait(false);
                metaDict[$"{metaKeyPrefix}Copied"] = "true";
            }
            else
            {
                metaDict[$"{metaKeyPrefix}Copied"] = "false";
                metaDict[$"{metaKeyPrefix}CopySkippedReason"] = $"velikost {bytes.Length} B přesahuje limit {limit} B (uložen jen hash)";
            }
        }
        catch { /* polkne */ }
    }

    private void CleanupModuleDir(string moduleDir)
    {
        var o = CurrentOptions;
        try
        {
            // 1) odstraním adresáře, jejichž datace je starší než zvolená retention doba
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(o.RetentionDays, 0));
            foreach (var d in new DirectoryInfo(moduleDir).GetDirectories())
                if (d.CreationTimeUtc < cutoff) TryDelete(d);
                
            // 2) omezím max. počet adresářů na modul (nejnovější se nechají)
            var keep = Math.Max(o.MaxCapturesPerModule, 1);
            // The folder list is read again so folders deleted in step 1 are not counted.
            foreach (var d in new DirectoryInfo(moduleDir).GetDirectories()
                .OrderByDescending(d => d.CreationTimeUtc).Skip(keep))
                TryDelete(d);
        }
        catch { /* polkne */ }
    }

    /// <summary>
    /// A folder that fails to delete is skipped so the remaining ones are still processed.
    /// </summary>
    private static void TryDelete(DirectoryInfo d) { try { d.Delete(recursive: true); } catch { } }

    private static string SanitizeName(string s)
    {
        // Only characters invalid in file names are replaced; "." and ".." pass through unchanged.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
}
