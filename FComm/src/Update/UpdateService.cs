/*
 * Checks for and installs new versions of the fcomm server, tracking progress in a small
 * lock-guarded state machine that callers poll through GetStatus and IsBusy. CheckAsync reads a
 * channel manifest, either over HTTP or from a local folder, compares its version with the running
 * one and remembers a newer manifest as pending. ApplyAsync marks the service as downloading and
 * hands the work to a background task. That task either asks an external update service to install
 * the files and then only runs a restart script, or downloads the package itself and verifies its
 * SHA-256 before launching the same PowerShell script to replace files. Both paths start the
 * script with this process's id and then stop the host.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using FComm.Session;

namespace FComm.Update;

/// <summary>
/// Aktualizace komunikačního serveru fcomm: přes službu VELRONIX Update, je-li dostupná,
/// jinak stažením balíčku podle manifestu a spuštěním fcomm-updater.ps1.
/// </summary>
public sealed class UpdateService(
    ILogger<UpdateService> logger,
    IConfiguration config,
    Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime)
{
    private readonly ILogger<UpdateService> _logger = logger;
    private readonly IConfiguration _config = config;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _lifetime = lifetime;
    /// <summary>
    /// One client is reused for manifest and package requests. A timeout surfaces as an exception
    /// that is not an HttpRequestException, so it reaches the callers' outer catch blocks rather
    /// than the null return in FetchManifestAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Request callers and the background update task both touch the state fields, so every read
    /// and write of them goes through _lock.
    /// </summary>
    private UpdateState _state = UpdateState.Idle;
    private string _lastError = "";
    /// <summary>
    /// Percentage from 0 to 100, fed either by the local download loop or by progress reports from
    /// the update service.
    /// </summary>
    private int _downloadProgress;
    /// <summary>
    /// Set by CheckAsync only for a newer manifest that passed the minimum-version and expiry
    /// checks. DownloadAndApplyAsync reuses it when its channel matches.
    /// </summary>
    private UpdateManifest? _pendingManifest;
    /// <summary>
    /// Holds the path of the package whose hash matched, stored together with the ReadyToApply
    /// state.
    /// </summary>
    private string _pendingZipPath = "";

    /// <summary>
    /// Module name passed to every start, wait and read call on the update service client.
    /// </summary>
    private const string ServiceModule = "fcomm";
    /// <summary>
    /// Stored as the last error when the update service is present and ApplyAsync is asked for a
    /// non-stable channel.
    /// </summary>
    private const string ServiceChannelMessage =
        "Aktualizuje služba VELRONIX Update; kanál (beta) nastavuje správce v registru HKLM\\SOFTWARE\\VELRONIX software\\Update, hodnota Channel.";
    private readonly object _lock = new();

    /// <summary>
    /// Stored as the last error when ApplyAsync refuses because a server install has no update
    /// service.
    /// </summary>
    private const string InstallerManagedMessage =
        "Na serveru aktualizuje komunikační server fcomm správce instalátorem FORM studia.";

    /// <summary>
    /// Used as the working directory and -TargetDir for the script, and as the folder holding
    /// update-history.json.
    /// </summary>
    private static string InstallDir => FCommInstance.InstallRoot;

    /// <summary>
    /// The script must sit in the application's base directory. Both spawn methods throw
    /// FileNotFoundException without it, which their callers turn into Idle plus an error.
    /// </summary>
    private static string UpdaterScriptPath => Path.Combine(AppContext.BaseDirectory, "fcomm-updater.ps1");

    /// <summary>
    /// May be an http(s) URL or a filesystem folder. FetchManifestAsync and ResolveDownloadUrl
    /// branch on which one it is.
    /// </summary>
    private string ManifestBaseUrl =>
        _config.GetValue<string>("Update:ManifestUrl") ?? "https://update.ixlaren.cz/fcomm";

    /// <summary>
    /// Defaults to true when the key is absent. When false, CheckAsync returns only the current
    /// version and leaves the state untouched.
    /// </summary>
    private bool UpdateEnabled =>
        _config.GetValue("Update:Enabled", true);

    public bool IsBusy
    {
        // Idle and ReadyToApply count as not busy.
        get { lock (_lock) { return _state is UpdateState.Checking or UpdateState.Downloading or UpdateState.Applying; } }
    }

    public UpdateStatusResult GetStatus()
    {
        // All fields are read under one lock so the snapshot is consistent. The state name is
        // lowercased (for example "downloading"), and an empty error is reported as null.
        lock (_lock)
        {
            return new UpdateStatusResult
            {
                State = _state.ToString().ToLowerInvariant(),
                ProgressPercent = _downloadProgress,
                Error = string.IsNullOrEmpty(_lastError) ? null : _lastError,
                PendingVersion = _pendingManifest?.Version,
            };
        }
    }

    /// <summary>
    /// Failures, including timeouts and cancellation, are caught and returned in Error rather than
    /// thrown. State always ends at Idle except when the refusal branch leaves a running update
    /// alone.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string channel = "stable", CancellationToken ct = default)
    {
        if (!UpdateEnabled)
            return new UpdateCheckResult { CurrentVersion = AppVersion.Version, Channel = channel };

        // When the installer manages updates, the result only carries the InstallerManaged flag,
        // and no manifest is fetched.
        if (InstallerManaged)
        {
            return new UpdateCheckResult
            {
                CurrentVersion = AppVersion.Version,
                Channel = channel,
                InstallerManaged = true,
            };
        }

        lock (_lock)
        {
            // A check is refused while downloading or applying, so it never sets a running update
            // back to Idle.
            if (_state is UpdateState.Downloading or UpdateState.Applying)
                return new UpdateCheckResult { Error = "Update probíhá", CurrentVersion = AppVersion.Version };

            _state = UpdateState.Checking;
            // Clears the previous error so GetStatus does not show a stale message during the new
            // check.
            _lastError = "";
        }

        try
        {
            var manifest = await FetchManifestAsync(channel, ct);
            // A missing manifest is not an error for the exact channel "beta". Any other channel,
            // including "Beta", reports it.
            if (manifest == null)
            {
                lock (_lock) { _state = UpdateState.Idle; }
                return new UpdateCheckResult
                {
                    CurrentVersion = AppVersion.Version,
                    Channel = channel,
                    Error = channel == "beta" ? null : "Manifest nenalezen",
                };
            }

            var current = AppVersion.ParsedVersion;
            // Strip pre-release suffix for Version parsing (e.g. "5.4.5-alpha.1" → "5.4.5")
            string versionPart = manifest.Version.Split('-')[0];
            // A version that cannot be parsed even after the suffix is stripped ends the check
            // with an error, and nothing is stored as pending.
            if (!Version.TryParse(versionPart, out var latest))
            {
                lock (_lock) { _state = UpdateState.Idle; }
                return new UpdateCheckResult
                {
                    CurrentVersion = AppVersion.Version,
                    Error = $"Neplatná verze v manifestu: {manifest.Version}",
                    Channel = channel,
                };
            }

            // Only the numeric parts are compared. For example, a manifest "5.4.6-beta.2" against
            // a running 5.4.5 is available, while a manifest whose numeric part equals the running
            // version is not offered whatever its suffix.
            bool available = latest > current;
            if (available)
            {
                // A missing or unparseable minimum version skips this gate. That includes one with
                // a pre-release suffix, because it is parsed without stripping.
                if (Version.TryParse(manifest.MinFcommVersion, out var minVer) && current < minVer)
                {
                    lock (_lock) { _state = UpdateState.Idle; }
                    return new UpdateCheckResult
                    {
                        Available = false,
                        FullInstallRequired = true,
                        CurrentVersion = AppVersion.Version,
                        LatestVersion = manifest.Version,
                        Channel = channel,
                        Error = $"Verze {AppVersion.Version} je příliš stará pro automatický update. " +
                                $"Proveďte plnou reinstalaci (FCommSetup.exe).",
                    };
                }

                // An expired manifest is neither offered nor stored as pending.
                if (manifest.ExpiresAt.HasValue && manifest.ExpiresAt.Value < DateTime.UtcNow)
                {
                    lock (_lock) { _state = UpdateState.Idle; }
                    return new UpdateCheckResult
                    {
                        Available = false,
                        CurrentVersion = AppVersion.Version,
                        LatestVersion = manifest.Version,
                        Channel = channel,
                        Error = $"Beta verze {manifest.Version} expirovala {manifest.ExpiresAt.Value:d}.",
                    };
                }

                // Only a manifest that passed both gates becomes pending. An older or equal one
                // leaves the previous pending value in place.
                lock (_lock) { _pendingManifest = manifest; }
            }

            // Reached also when nothing newer exists, returning Available=false with the
            // manifest's version for display.
            lock (_lock) { _state = UpdateState.Idle; }
            return new UpdateCheckResult
            {
                Available = available,
                CurrentVersion = AppVersion.Version,
                LatestVersion = manifest.Version,
                ReleaseNotes = manifest.ReleaseNotes,
                Channel = channel,
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Chyba při kontrole aktualizace (channel={Channel})",
                channel);
            // The exception message becomes both the status error and the returned error.
            lock (_lock) { _state = UpdateState.Idle; _lastError = ex.Message; }
            return new UpdateCheckResult
            {
                Error = ex.Message,
                CurrentVersion = AppVersion.Version,
                Channel = channel,
            };
        }
    }

    /// <summary>
    /// Returns true once work has been started or is already running, and false only on a refusal.
    /// The real outcome is read later through GetStatus.
    /// </summary>
    public Task<bool> ApplyAsync(string channel = "stable", CancellationToken ct = default)
    {
        if (InstallerManaged)
        {
            lock (_lock) { _lastError = InstallerManagedMessage; }
            return Task.FromResult(false);
        }

        lock (_lock)
        {
            if (_state is UpdateState.Downloading or UpdateState.Applying)
                return Task.FromResult(true); // already applying

            // The state is set before choosing a path, so a second ApplyAsync that arrives during
            // the work sees a busy state. A Checking state is simply overwritten.
            _state = UpdateState.Downloading;
            _lastError = "";
            _downloadProgress = 0;
        }

        if (VelronixUpdateServiceClient.IsAvailable())
        {
            // Služba aktualizuje jen kanál stable; jiný kanál se odmítne.
            if (!string.Equals(channel, "stable", StringComparison.OrdinalIgnoreCase))
            {
                // Undoes the Downloading state set just above, so a refusal leaves the service
                // idle.
                lock (_lock) { _state = UpdateState.Idle; _lastError = ServiceChannelMessage; }
                return Task.FromResult(false);
            }

            // Fire-and-forget: both background methods catch their own exceptions and report them
            // through the state fields.
            _ = Task.Run(() => ApplyViaServiceAsync(ct), ct);
        }
        else
        {
            _ = Task.Run(() => DownloadAndApplyAsync(channel, ct), ct);
        }

        return Task.FromResult(true);
    }

    // =========== Service-driven update (VELRONIX Update) ===========

    private static bool InstallerManaged =>
        FCommInstance.IsServerInstallMode && !VelronixUpdateServiceClient.IsAvailable();

    /// <summary>
    /// Asks the update service to apply the module, waits for it to stop while mirroring its
    /// progress, then reads its result. On success it launches the restart script. Every failure
    /// ends in Idle with the message stored.
    /// </summary>
    private async Task ApplyViaServiceAsync(CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Aktualizace přes službu VELRONIX Update...");

            // The value returned by the start call identifies this run and is passed to the wait
            // and read calls.
            var started = await VelronixUpdateServiceClient.StartAsync(ServiceModule, "apply",
                TimeSpan.FromMinutes(2), ct);

            var finished = await VelronixUpdateServiceClient.WaitStoppedAsync(
                ServiceModule, started, TimeSpan.FromMinutes(15),
                state => { lock (_lock) { _downloadProgress = state.ProgressPercent; } },
                ct);
            // A false return means the service had not stopped within the 15-minute limit.
            if (!finished)
                throw new InvalidOperationException("Služba VELRONIX Update nedoběhla do 15 minut.");

            var result = VelronixUpdateServiceClient.ReadState(ServiceModule, started)
                ?? throw new InvalidOperationException("Služba VELRONIX Update nezapsala výsledek.");
            // Exit kód 2 = není co aktualizovat.
            if (result.ExitCode == 2)
            {
                _logger.LogInformation("Služba: {Message}", result.Error);
                // No restart happens here; the service's message, or a default, is left as the
                // last error for the UI.
                lock (_lock) { _state = UpdateState.Idle; _lastError = result.Error ?? "Není co aktualizovat."; }
                return;
            }
            if (result.ExitCode != 0)
                throw new InvalidOperationException(result.Error ?? $"Služba VELRONIX Update skončila s kódem {result.ExitCode}.");

            // An empty string is used when the service reports no version, and it is forwarded to
            // the script as -ToVersion.
            var installedVersion = result.CurrentVersion ?? "";
            _logger.LogInformation("Služba nainstalovala verzi {Version}, restartuji fcomm této session.", installedVersion);

            lock (_lock) { _downloadProgress = 100; _state = UpdateState.Applying; }
            await SpawnRestartAsync(installedVersion);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chyba při aktualizaci přes službu VELRONIX Update");
            lock (_lock) { _state = UpdateState.Idle; _lastError = ex.Message; }
        }
    }

    /// <summary>
    /// The service has already installed the files, so the script gets -ServiceApplied and no
    /// -ZipPath or -LockFile.
    /// </summary>
    private async Task SpawnRestartAsync(string newVersion)
    {
        if (!File.Exists(UpdaterScriptPath))
            throw new FileNotFoundException("fcomm-updater.ps1 nenalezen: " + UpdaterScriptPath);

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = InstallDir,
        };
        // ArgumentList quotes each element separately, so paths with spaces survive. Null elements
        // are replaced by empty strings.
        foreach (var arg in new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", UpdaterScriptPath,
            "-FCommPid", Environment.ProcessId.ToString(), "-TargetDir", InstallDir,
            "-ServiceApplied", "-Restart", "-FromVersion", AppVersion.Version, "-ToVersion", newVersion,
            "-RuntimeFile", FCommInstance.CurrentRuntimeFilePath,
        })
            startInfo.ArgumentList.Add(arg ?? "");
        // The joined string is only used for the log line. The process is started from
        // ArgumentList.
        string args = string.Join(" ", startInfo.ArgumentList);

        _logger.LogInformation("Spouštím restart: powershell.exe {Args}", args);

        Process.Start(startInfo);

        // A short pause lets the script start before StopApplication begins the host's graceful
        // shutdown. The script receives this process's id through -FCommPid.
        await Task.Delay(300);
        _logger.LogInformation("Graceful shutdown pro update...");
        _lifetime.StopApplication();
    }

    /// <summary>
    /// Picks a manifest, downloads the package to a temp folder, checks its SHA-256 against the
    /// manifest, then launches the updater script. Any exception resets to Idle with the message
    /// stored.
    /// </summary>
    private async Task DownloadAndApplyAsync(string channel, CancellationToken ct)
    {
        try
        {
            UpdateManifest? manifest;
            lock (_lock) { manifest = _pendingManifest; }
            // The pending manifest is reused only if its Channel equals the requested one exactly.
            // Otherwise the manifest is fetched again, and a missing one throws.
            if (manifest == null || manifest.Channel != channel)
                manifest = await FetchManifestAsync(channel, ct)
                           ?? throw new InvalidOperationException("Manifest aktualizace nenalezen.");

            string downloadUrl = ResolveDownloadUrl(manifest.DownloadUrl);
            _logger.LogInformation("Stahování aktualizace {Version} z: {Url}", manifest.Version, downloadUrl);

            // A fixed folder under the system temp path is shared by all runs, and a package with
            // the same name is overwritten.
            var tempDir = Path.Combine(Path.GetTempPath(), "fcomm-update");
            Directory.CreateDirectory(tempDir);

            string zipFileName = Path.GetFileName(manifest.DownloadUrl);
            // For example, "packages/fcomm-5.4.6.zip" keeps its name, while a URL ending in a
            // query string fails the .zip test and becomes "fcomm-{version}.zip".
            if (string.IsNullOrEmpty(zipFileName) || !zipFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                zipFileName = $"fcomm-{manifest.Version}.zip";

            string zipPath = Path.Combine(tempDir, zipFileName);
            await DownloadWithProgressAsync(downloadUrl, zipPath, ct);

            // Verify SHA256; manifest bez hashe se odmítne.
            if (string.IsNullOrWhiteSpace(manifest.Sha256))
                throw new InvalidOperationException("Manifest aktualizace nemá SHA256, aktualizace se neprovede.");
            // The computed hash is lowercase hex. The expected value is trimmed and compared
            // case-insensitively, so an uppercase manifest hash still matches.
            var actualHash = await ComputeSha256Async(zipPath);
            var expectedHash = manifest.Sha256.Trim();
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is ignored so that the hash mismatch remains the reported error.
                try { File.Delete(zipPath); } catch { }
                throw new InvalidOperationException(
                    $"SHA256 nesouhlasí. Očekáváno: {manifest.Sha256}, Skutečné: {actualHash}");
            }
            _logger.LogInformation("SHA256 ověřen: {Hash}", actualHash);

            lock (_lock) { _pendingZipPath = zipPath; _state = UpdateState.ReadyToApply; }

            _logger.LogInformation("Aktualizace stažena. Spouštím fcomm-updater...");
            await SpawnUpdaterAsync(zipPath, manifest.Version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chyba při update");
            lock (_lock) { _state = UpdateState.Idle; _lastError = ex.Message; }
        }
    }

    /// <summary>
    /// Records a history entry, sets Applying, and starts the script with the package path and
    /// maintenance lock file. It then shuts the host down in the same way as SpawnRestartAsync.
    /// </summary>
    private async Task SpawnUpdaterAsync(string zipPath, string newVersion)
    {
        if (!File.Exists(UpdaterScriptPath))
            throw new FileNotFoundException(
                "fcomm-updater.ps1 nenalezen: " + UpdaterScriptPath +
                "\nUjistěte se, že je přítomen vedle fcomm.exe.");

        // History write failures are swallowed inside WriteUpdateHistoryAsync, so they never stop
        // the update.
        await WriteUpdateHistoryAsync(AppVersion.Version, newVersion, "downloading");

        lock (_lock) { _state = UpdateState.Applying; }

        string installDir = InstallDir;
        string fromVersion = AppVersion.Version;
        int pid = Environment.ProcessId;

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = installDir,
        };
        // Unlike the restart path, this passes -ZipPath and -LockFile and omits -ServiceApplied.
        foreach (var arg in new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", UpdaterScriptPath,
            "-FCommPid", pid.ToString(), "-ZipPath", zipPath,
            "-TargetDir", installDir,
            "-Restart",
            "-FromVersion", fromVersion,
            "-ToVersion", newVersion,
            "-RuntimeFile", FCommInstance.CurrentRuntimeFilePath,
            "-LockFile", FCommInstance.MaintenanceLockPath,
        })
            startInfo.ArgumentList.Add(arg ?? "");
        string args = string.Join(" ", startInfo.ArgumentList);

        _logger.LogInformation("Spouštím updater: powershell.exe {Args}", args);

        Process.Start(startInfo);

        // Give the updater a moment to start, then stop gracefully
        await Task.Delay(300);
        _logger.LogInformation("Graceful shutdown pro update...");
        _lifetime.StopApplication();
    }

    // ================================= Manifest =================================

    private async Task<UpdateManifest?> FetchManifestAsync(string channel, CancellationToken ct)
    {
        string baseUrl = ManifestBaseUrl.TrimEnd('/', '\\');
        string suffix = string.Equals(channel, "stable", StringComparison.OrdinalIgnoreCase) ? "version.json" : "version-beta.json";

        if (IsHttpUrl(baseUrl))
        {
            string url = baseUrl + "/" + suffix;
            _logger.LogDebug("Kontrola manifestu: {Url}", url);
            try
            {
                using var response = await _http.GetAsync(url, ct);
                // A non-success status returns null, which callers treat the same as a missing
                // manifest.
                if (!response.IsSuccessStatusCode) return null;
                string json = await response.Content.ReadAsStringAsync(ct);
                // Property names match case-insensitively. A JSON body of null deserializes to
                // null and is treated as missing.
                return JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions
                { PropertyNameCaseInsensitive = true });
            }
            catch (HttpRequestException)
            {
                // Only HttpRequestException maps to null. Timeouts and malformed JSON propagate to
                // the caller's catch.
                return null;
            }
        }
        else
        {
            string localPath = Path.Combine(baseUrl, suffix);
            _logger.LogDebug("Kontrola manifestu (lokální): {Path}", localPath);
            // A missing local file is reported as null, the same as an HTTP failure.
            if (!File.Exists(localPath)) return null;
            string json = await File.ReadAllTextAsync(localPath, ct);
            return JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions
            { PropertyNameCaseInsensitive = true });
        }
    }

    private string ResolveDownloadUrl(string downloadUrl)
    {
        // An absolute http(s) link is used as is. A relative one is joined to the manifest base,
        // so base ".../fcomm" with "/pkg/a.zip" gives ".../fcomm/pkg/a.zip".
        if (IsHttpUrl(downloadUrl)) return downloadUrl;

        string baseUrl = ManifestBaseUrl.TrimEnd('/', '\\');
        if (IsHttpUrl(baseUrl))
            return baseUrl + "/" + downloadUrl.TrimStart('/');

        // For a folder base, Path.Combine returns downloadUrl unchanged if it is already a rooted
        // path.
        return Path.Combine(baseUrl, downloadUrl);
    }

    /// <summary>
    /// The scheme check ignores case. Anything else is treated as a filesystem path.
    /// </summary>
    private static bool IsHttpUrl(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private async Task DownloadWithProgressAsync(string url, string destPath, CancellationToken ct)
    {
        if (!IsHttpUrl(url))
        {
            // A local package is copied in one step, so progress jumps straight to 100.
            File.Copy(url, destPath, overwrite: true);
            lock (_lock) { _downloadProgress = 100; }
            return;
        }

        // With ResponseHeadersRead the body is streamed to disk instead of buffered in memory. A
        // non-2xx status throws.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // When the length is unknown (-1), progress stays where it was until the final 100.
        long totalBytes = response.Content.Headers.ContentLength ?? -1L;
        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = File.Create(destPath);

        byte[] buffer = new byte[65536];
        long bytesRead = 0;
        int read;

        while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
            bytesRead += read;
            if (totalBytes > 0)
            {
                // Integer division truncates. For example, 3,276,800 of 13,107,200 bytes gives 25.
                lock (_lock) { _downloadProgress = (int)(bytesRead * 100 / totalBytes); }
            }
        }

        lock (_lock) { _downloadProgress = 100; }
    }

    private static async Task<string> ComputeSha256Async(string filePath)
    {
        using var sha256 = SHA256.Create();
        await using var stream = File.OpenRead(filePath);
        byte[] hash = await sha256.ComputeHashAsync(stream);
        // Returns 64 lowercase hex characters, matching the comparison in DownloadAndApplyAsync.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Entries are written with camelCase names. Channel is never filled by this class, so it is
    /// serialized as null.
    /// </summary>
    private record UpdateHistoryEntry(string Date, string From, string To, string Status, string? Channel = null);

    /// <summary>
    /// Appends one entry and keeps only the newest 50. For example, 50 stored entries plus one
    /// gives 51, and Slice(1, 50) drops the oldest.
    /// </summary>
    private static async Task WriteUpdateHistoryAsync(string fromVersion, string toVersion, string status)
    {
        try
        {
            var historyPath = Path.Combine(InstallDir, "update-history.json");
            List<UpdateHistoryEntry> entries = new();
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
            if (File.Exists(historyPath))
            {
                var json = await File.ReadAllTextAsync(historyPath);
                // A file containing null yields an empty list instead of failing.
                entries = JsonSerializer.Deserialize<List<UpdateHistoryEntry>>(json, options) ?? new();
            }
            entries.Add(new UpdateHistoryEntry(DateTime.UtcNow.ToString("o"), fromVersion, toVersion, status));
            if (entries.Count > 50)
                entries = entries.Slice(entries.Count - 50, 50);
            await File.WriteAllTextAsync(historyPath, JsonSerializer.Serialize(entries, options));
        }
        catch { /* history je doplňkový, nesmí shodit update */ }
    }
}
