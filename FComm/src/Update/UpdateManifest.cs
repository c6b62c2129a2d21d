/*
 * Defines the JSON shape of an update channel manifest and the init-only result objects for an
 * update check and for update status.
 */
using System.Text.Json.Serialization;

namespace FComm.Update;

/// <summary>
/// Manifest update kanálu.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Fields missing from the JSON keep their defaults: channel "stable", minimum version "0.0.0",
    /// ExpiresAt null, and empty strings for the rest.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = "";

    [JsonPropertyName("minFcommVersion")]
    public string MinFcommVersion { get; set; } = "0.0.0";

    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Properties can be set only in object initializers and cannot change after construction.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool Available { get; init; }
    public string CurrentVersion { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    public string Channel { get; init; } = "stable";
    public string ReleaseNotes { get; init; } = "";
    public string? Error { get; init; }
    public bool FullInstallRequired { get; init; }
    public bool InstallerManaged { get; init; }
}

public sealed class UpdateStatusResult
{
    /// <summary>
    /// A new status starts with State "idle" and progress at 0.
    /// </summary>
    public string State { get; init; } = "idle";
    public int ProgressPercent { get; init; }
    public string? Error { get; init; }
    public string? PendingVersion { get; init; }
}
