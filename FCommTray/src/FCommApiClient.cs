/*
 * Talks to a locally running FComm process over HTTP and reads module flags from its INI file.
 * ReadRuntime must succeed first: it loads the runtime file, checks that the recorded process is
 * still alive, and stores the base URL and token that every request then uses. Each HTTP call
 * catches its own errors and returns null, false or an empty collection when no base URL is set or
 * when the request, the status code or the JSON parsing fails. Separate paths start the executable
 * and parse the INI file directly. The classes at the end are the JSON shapes the endpoints
 * return.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace FCommTray;

/// <summary>
/// Client API per comunicare con FComm.exe via REST.
/// Legge il file runtime per discovery della porta e token.
/// </summary>
public sealed class FCommApiClient : IDisposable
{
    /// <summary>
    /// One client is shared by every request and released only in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Resolved once, when the type is initialized, so a later change to the path is not seen;
    /// FCommExePath, by contrast, is resolved again on every access.
    /// </summary>
    private static readonly string FCommIniPath = FComm.Session.FCommInstance.MachineConfigIniPath;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Percorso di FComm.exe risolto a runtime.
    /// </summary>
    private static string FCommExePath => FComm.Session.FCommInstance.ResolveFCommExePath();

    /// <summary>
    /// Set only by a successful ReadRuntime and read by NewRequest for the token.
    /// </summary>
    public FComm.Session.FCommRuntimeInfo? CurrentRuntime { get; private set; }
    /// <summary>
    /// Empty until the first successful ReadRuntime; every HTTP method checks for empty and returns
    /// its empty result without sending anything.
    /// </summary>
    public string CurrentBaseUrl { get; private set; } = "";

    public FCommApiClient()
    {
        // A stalled request ends after 4 seconds with a cancellation exception that the public
        // methods catch, so an unresponsive service shows up as null or false within about that
        // time.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
    }

    /// <summary>
    /// Legge il file runtime e aggiorna i valori di connessione.
    /// Restituisce null se il file non esiste o il PID non e' attivo.
    /// </summary>
    public FComm.Session.FCommRuntimeInfo? ReadRuntime()
    {
        var info = FComm.Session.FCommRuntimeInfo.TryRead(FComm.Session.FCommInstance.CurrentRuntimeFilePath);
        // A missing file, a PID of zero or below, or an empty BaseUrl all count as "not running".
        if (info == null || info.Pid <= 0 || string.IsNullOrEmpty(info.BaseUrl))
            return null;

        // Verifica che il PID sia vivo
        try
        {
            // GetProcessById throws when no process has that id, and the catch turns that into
            // null; HasExited covers a process object that still exists but has ended.
            using var p = Process.GetProcessById(info.Pid);
            if (p.HasExited) return null;
        }
        catch
        {
            return null;
        }

        // Stored only after every check passes; a failed call leaves the previous values in place,
        // so later requests still target the last good URL.
        CurrentRuntime = info;
        // Dropping a trailing slash keeps the concatenation in NewRequest from doubling it: a base
        // ending in "/" plus "/health" would otherwise give "//health".
        CurrentBaseUrl = info.BaseUrl.TrimEnd('/');
        return info;
    }

    /// <summary>
    /// Crea una richiesta con l'header X-FComm-Token.
    /// </summary>
    private HttpRequestMessage NewRequest(HttpMethod method, string relativeUrl)
    {
        // Plain string concatenation: relative paths must start with "/" and carry their own query
        // string.
        var req = new HttpRequestMessage(method, CurrentBaseUrl + relativeUrl);
        var token = CurrentRuntime?.Token;
        if (!string.IsNullOrEmpty(token))
            req.Headers.TryAddWithoutValidation("X-FComm-Token", token);
        return req;
    }

    private async Task<string> GetStringAsync(string relativeUrl)
    {
        using var req = NewRequest(HttpMethod.Get, relativeUrl);
        using var res = await _http.SendAsync(req);
        // A non-success status throws here, and the public callers catch that and return their
        // empty result.
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync();
    }

    private async Task<bool> PostAsync(string relativeUrl)
    {
        using var req = NewRequest(HttpMethod.Post, relativeUrl);
        using var res = await _http.SendAsync(req);
        // Unlike GetStringAsync, a non-success status gives false rather than an exception;
        // network errors and timeouts still propagate to the caller's catch.
        return res.IsSuccessStatusCode;
    }

    public async Task<HealthResponse?> GetHealthAsync()
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return null;
        try
        {
            var json = await GetStringAsync("/health");
            // Malformed JSON throws and is caught below; a literal JSON null yields null too.
            return System.Text.Json.JsonSerializer.Deserialize<HealthResponse>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<SubmissionInfo>> GetSubmissionsAsync()
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return new();
        try
        {
            var json = await GetStringAsync("/cssz/submissions");
            var resp = System.Text.Json.JsonSerializer.Deserialize<SubmissionsResponse>(json, JsonOpts);
            // A null envelope or a missing "data" both become an empty list, so an empty queue and
            // a failed call look the same to the caller.
            return resp?.Data ?? new();
        }
        catch
        {
            return new();
        }
    }

    public async Task<string[]> GetLogAsync(int lines = 300)
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return Array.Empty<string>();
        try
        {
            // The line count goes straight into the query string; the server decides what it
            // means.
            var json = await GetStringAsync($"/admin/log?lines={lines}");
            var resp = System.Text.Json.JsonSerializer.Deserialize<LogResponse>(json, JsonOpts);
            return resp?.Data ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public async Task<string[]> GetErrorLogAsync(int lines = 500)
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return Array.Empty<string>();
        try
        {
            var json = await GetStringAsync($"/admin/errors?lines={lines}");
            var resp = System.Text.Json.JsonSerializer.Deserialize<LogResponse>(json, JsonOpts);
            return resp?.Data ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public async Task<bool> ShutdownAsync()
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return false;
        try
        {
            // True only for a success status; false when no runtime is known, the status is not
            // successful, or the request fails. It does not wait for the process to exit.
            return await PostAsync("/admin/shutdown");
        }
        catch
        {
            return false;
        }
    }

    public bool StartFComm()
    {
        var exePath = FCommExePath;
        if (!File.Exists(exePath)) return false;

        try
        {
            // With UseShellExecute, Process.Start may return null, hence the null-conditional;
            // disposing releases only the handle, and the started process keeps running. True
            // means the launch was accepted, not that the service is ready, which ReadRuntime and
            // GetHealthAsync must confirm.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath)!,
                UseShellExecute = true
            })?.Dispose();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool FCommExeExists() => File.Exists(FCommExePath);

    /// <summary>
    /// Verifica se un modulo od il server sono abilitati in FComm.ini.
    /// </summary>
    /// <param name="section">Nome sezione, es. "CSSZ"</param>
    public bool IsModuleEnabled(string section)
    {
        // A missing INI file means every module reads as disabled.
        if (!File.Exists(FCommIniPath)) return false;
        try
        {
            // The global flag defaults to 0 and the section flag to -1 as an "absent" marker.
            // Example: with [FComm] UseFcomm=1 and no UseFcomm under [CSSZ], the section gives -1
            // and the result follows the global 1, giving true.
            int globalFlag = ReadIniInt(FCommIniPath, "FComm", "UseFcomm", 0);
            int sectionFlag = ReadIniInt(FCommIniPath, section, "UseFcomm", -1);

            // Se la sezione non ha UseFcomm, eredita dal generale
            if (sectionFlag == -1)
                return globalFlag != 0;

            // An explicit section value wins even against the global one, so [CSSZ] UseFcomm=0
            // disables CSSZ when the global flag is 1; an explicit -1 is treated as absent.
            return sectionFlag != 0;
        }
        catch
        {
            // Any read error counts as disabled.
            return false;
        }
    }

    public bool IsCsszEnabled() => IsModuleEnabled("CSSZ");

    /// <summary>
    /// A minimal line-based INI reader. Each call scans the whole file, so IsModuleEnabled reads it
    /// twice.
    /// </summary>
    private static int ReadIniInt(string path, string section, string key, int defaultValue)
    {
        string? currentSection = null;
        foreach (var raw in File.ReadLines(path))
        {
            var trimmed = raw.Trim();
            // Only whole-line comments are skipped here; inline ";" comments are stripped from
            // values below.
            if (trimmed.Length == 0 || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                continue;

            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                // Spaces inside the brackets are trimmed, so "[ CSSZ ]" matches "CSSZ".
                currentSection = trimmed[1..^1].Trim();
                continue;
            }

            // Keys that come before any header have a null section and never match a named
            // section.
            if (!string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase))
                continue;

            int eq = trimmed.IndexOf('=');
            // Skips lines with no "=" as well as lines whose key would be empty.
            if (eq <= 0) continue;

            var k = trimmed[..eq].Trim();
            if (!string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) continue;

            var valuePart = trimmed[(eq + 1)..].Trim();
            int commentIdx = valuePart.IndexOf(';');
            // Example: "UseFcomm = 1 ; on" leaves "1".
            if (commentIdx >= 0) valuePart = valuePart[..commentIdx].Trim();

            // The first matching key decides: an unparsable value returns the default at once,
            // without looking at later duplicates.
            return int.TryParse(valuePart, out int val) ? val : defaultValue;
        }
        return defaultValue;
    }

    // ════════════════════════════════════════════════════════════════
    //  AUTO-UPDATE
    // ════════════════════════════════════════════════════════════════

    public async Task<UpdateCheckResponse?> CheckUpdateAsync(string channel = "stable")
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return null;
        try
        {
            // The channel text is appended to the query as given.
            var json = await GetStringAsync("/update/check?channel=" + channel);
            return System.Text.Json.JsonSerializer.Deserialize<UpdateCheckResponse>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> ApplyUpdateAsync(string channel = "stable")
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return false;
        try
        {
            // Reports only whether the server accepted the request; progress is then read through
            // GetUpdateStatusAsync.
            return await PostAsync("/update/apply?channel=" + channel);
        }
        catch
        {
            return false;
        }
    }

    public async Task<UpdateStatusResponse?> GetUpdateStatusAsync()
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return null;
        try
        {
            var json = await GetStringAsync("/update/status");
            return System.Text.Json.JsonSerializer.Deserialize<UpdateStatusResponse>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  DIAGNOSTICS
    // ════════════════════════════════════════════════════════════════

    public async Task<DiagnosticsStatusResponse?> GetDiagnosticsStatusAsync()
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return null;
        try
        {
            var json = await GetStringAsync("/admin/diagnostics/status");
            // This endpoint wraps its payload in a "data" envelope, unlike /health and
            // /update/status, which are deserialized directly.
            var envelope = System.Text.Json.JsonSerializer.Deserialize<DiagnosticsStatusEnvelope>(json, JsonOpts);
            return envelope?.Data;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> EnableDiagnosticsAsync(int minutes = 60)
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return false;
        try
        {
            // The minutes value goes into the query unchecked.
            return await PostAsync($"/admin/diagnostics/enable?minutes={minutes}");
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DisableDiagnosticsAsync()
    {
        if (string.IsNullOrEmpty(CurrentBaseUrl)) return false;
        try
        {
            return await PostAsync("/admin/diagnostics/disable");
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // After this, SendAsync throws on every call, so all methods fall into their catch blocks
        // and return empty results.
        _http.Dispose();
    }
}

// ════════════════════════════════════════════════════════════════
//  RESPONSE MODELS
// ════════════════════════════════════════════════════════════════

public sealed class HealthResponse
{
    /// <summary>
    /// Every field defaults to an empty string, so a reply missing status or instanceId still
    /// deserializes.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = "";
}

public sealed class SubmissionsResponse
{
    [JsonPropertyName("data")]
    public List<SubmissionInfo>? Data { get; set; }
}

public sealed class SubmissionInfo
{
    [JsonPropertyName("submissionId")]
    public string SubmissionId { get; set; } = "";

    [JsonPropertyName("correlationId")]
    public string CorrelationId { get; set; } = "";

    [JsonPropertyName("className")]
    public string ClassName { get; set; } = "";

    [JsonPropertyName("vs")]
    public string VS { get; set; } = "";

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    /// <summary>
    /// Not nullable: if the field is absent it keeps DateTime's default value.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("completedAt")]
    public DateTime? CompletedAt { get; set; }

    [JsonPropertyName("nextPollAt")]
    public DateTime? NextPollAt { get; set; }

    /// <summary>
    /// Left null when the field is absent or null in the JSON.
    /// </summary>
    [JsonPropertyName("deliveredToClientAt")]
    public DateTime? DeliveredToClientAt { get; set; }

    /// <summary>
    /// Risultato FinalResult dell'ultima sottomissione (Done | Rejected | Error | Timeout).
    /// </summary>
    [JsonPropertyName("finalResult")]
    public SubmissionFinalResult? FinalResult { get; set; }
}

/// <summary>
/// FinalResult dell'ultima sottomissione CSSZ.
/// </summary>
public sealed class SubmissionFinalResult
{
    [JsonPropertyName("errorText")]
    public string? ErrorText { get; set; }

    [JsonPropertyName("errorNumber")]
    public string? ErrorNumber { get; set; }

    [JsonPropertyName("errorType")]
    public string? ErrorType { get; set; }

    [JsonPropertyName("errorRaisedBy")]
    public string? ErrorRaisedBy { get; set; }

    [JsonPropertyName("mainErrorMessage")]
    public string? MainErrorMessage { get; set; }

    [JsonPropertyName("mainErrorNumber")]
    public string? MainErrorNumber { get; set; }

    [JsonPropertyName("formErrors")]
    public List<SubmissionFormError>? FormErrors { get; set; }
}

public sealed class SubmissionFormError
{
    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("errorText")]
    public string? ErrorText { get; set; }
}

public sealed class LogResponse
{
    [JsonPropertyName("data")]
    public string[]? Data { get; set; }
}

public sealed class UpdateCheckResponse
{
    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; set; } = "";

    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = "";

    /// <summary>
    /// Keeps "stable" when the reply has no channel field.
    /// </summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = "";

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// true quando e' richiesta una reinstallazione completa.
    /// </summary>
    [JsonPropertyName("fullInstallRequired")]
    public bool FullInstallRequired { get; set; }
}

public sealed class UpdateStatusResponse
{
    /// <summary>
    /// Keeps "idle" when the reply has no state field.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = "idle";

    [JsonPropertyName("progressPercent")]
    public int ProgressPercent { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("pendingVersion")]
    public string? PendingVersion { get; set; }
}

public sealed class DiagnosticsStatusEnvelope
{
    [JsonPropertyName("data")]
    public DiagnosticsStatusResponse? Data { get; set; }
}

public sealed class DiagnosticsStatusResponse
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("enabledUntilUtc")]
    public DateTime? EnabledUntilUtc { get; set; }

    [JsonPropertyName("retentionDays")]
    public int RetentionDays { get; set; }

    [JsonPropertyName("maxCapturesPerModule")]
    public int MaxCapturesPerModule { get; set; }

    /// <summary>
    /// The JSON name "baseDirectory" maps onto a property named Directory.
    /// </summary>
    [JsonPropertyName("baseDirectory")]
    public string Directory { get; set; } = "";
}
