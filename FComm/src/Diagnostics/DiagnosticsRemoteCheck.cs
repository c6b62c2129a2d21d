/*
 * Switches diagnostic capture on remotely when the given license number appears in a
 * diagnostics-allow.json file at the update manifest location. CheckAsync parses the file and
 * decides the expiry. FetchAllowListJsonAsync reads the file over HTTP(S) or from a local or UNC
 * path. The private DiagnosticsAllowList class is the JSON shape. Every failure is logged at debug
 * level and never reaches the caller.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelvoVex.Communications.Common.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FComm.Diagnostics;

/// <summary>
/// Vzdálené zapnutí diagnostiky: diagnostics-allow.json v adresáři manifestu (HTTP(S)/UNC/lokál).
/// </summary>
public sealed class DiagnosticsRemoteCheck
{
    /// <summary>
    /// Upper bound on the enable window, even when expiresAtUtc lies further ahead.
    /// </summary>
    private static readonly TimeSpan MaxRemoteEnableWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// Used when the file lists the license but gives no expiresAtUtc.
    /// </summary>
    private static readonly TimeSpan DefaultEnableWindow = TimeSpan.FromHours(24);

    private readonly IConfiguration _config;
    private readonly DiagnosticCaptureService _capture;
    private readonly ILogger<DiagnosticsRemoteCheck> _logger;

    /// <summary>
    /// Falls back to the built-in URL when Update:ManifestUrl is not configured.
    /// </summary>
    private string ManifestBaseUrl =>
        _config.GetValue<string>("Update:ManifestUrl") ?? "https://update.ixlaren.cz/fcomm";

    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public DiagnosticsRemoteCheck(
        IConfiguration config,
        DiagnosticCaptureService capture,
        ILogger<DiagnosticsRemoteCheck> logger)
    {
        _config = config;
        _capture = capture;
        _logger = logger;
    }

    public async Task CheckAsync(string? licenseNumber, CancellationToken ct = default)
    {
        // Without a license number nothing can match, so the file is never fetched.
        if (string.IsNullOrWhiteSpace(licenseNumber))
            return;

        try
        {
            var json = await FetchAllowListJsonAsync(ct);
            if (json == null)
                return;

            var list = JsonSerializer.Deserialize<DiagnosticsAllowList>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            var licenses = list?.Licenses;
            if (licenses == null || licenses.Count == 0)
                return;

            // Both sides are trimmed and compared ignoring case, so " ab12 " matches "AB12". Null
            // entries never match.
            var match = licenses.Any(l =>
                string.Equals(l?.Trim(), licenseNumber.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!match)
                return;

            // With no expiresAtUtc the expiry is now plus 24h. An expiry 30 days out is cut to now
            // plus 7 days. A past expiry returns without enabling capture.
            var until = list!.ExpiresAtUtc ?? DateTime.UtcNow.Add(DefaultEnableWindow);
            var cap = DateTime.UtcNow.Add(MaxRemoteEnableWindow);
            if (until > cap)
                until = cap;
            if (until <= DateTime.UtcNow)
                return;

            _capture.Enable(until);
            _logger.LogInformation(
                "Diagnostický mód zapnut vzdáleně (diagnostics-allow.json) do {Until:u}.", until);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Kontrola diagnostics-allow.json selhala (nekritické).");
        }
    }

    private async Task<string?> FetchAllowListJsonAsync(CancellationToken ct)
    {
        // Trailing slashes and backslashes are removed so the file name is joined with a single
        // separator.
        var baseUrl = ManifestBaseUrl.TrimEnd('/', '\\');
        if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = baseUrl + "/diagnostics-allow.json";
            try
            {
                using var response = await _http.GetAsync(uri, ct);
                if (!response.IsSuccessStatusCode)
                    return null;
                return await response.Content.ReadAsStringAsync(ct);
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        var fsPath = Path.Combine(baseUrl, "diagnostics-allow.json");
        return File.Exists(fsPath) ? await File.ReadAllTextAsync(fsPath, ct) : null;
    }

    private sealed class DiagnosticsAllowList
    {
        [JsonPropertyName("licenses")]
        public List<string>? Licenses { get; set; }

        [JsonPropertyName("expiresAtUtc")]
        public DateTime? ExpiresAtUtc { get; set; }
    }
}
