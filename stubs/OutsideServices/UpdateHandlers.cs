// Stand-in for the FComm update server, on the plain HTTP port under /fcomm (Update:ManifestUrl points
// there). The packages it is given lie in FOLDER/update/stable and FOLDER/update/beta as
// fcomm-VERSION.zip (release notes in fcomm-VERSION.txt beside it); version.json and
// version-beta.json are computed from the newest package at each request (version, SHA-256, download
// URL). diagnostics-allow.json comes from data.json ("diagnosticsAllow").
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace OutsideServices;

public static class UpdateHandlers
{
    public static void Map(WebApplication app, JsonObject data, string folder)
    {
        var packages = Path.Combine(folder, "update");
        foreach (var channel in new[] { "stable", "beta" })
            Directory.CreateDirectory(Path.Combine(packages, channel));

        IResult Manifest(string channel)
        {
            var newest = Directory.EnumerateFiles(Path.Combine(packages, channel), "fcomm-*.zip")
                .Select(f => (File: f, Version: Path.GetFileNameWithoutExtension(f)["fcomm-".Length..]))
                .Where(p => Version.TryParse(p.Version.Split('-')[0], out _))
                .OrderByDescending(p => Version.Parse(p.Version.Split('-')[0]))
                .FirstOrDefault();
            if (newest.File is null)
                return Results.NotFound();
            var notes = Path.ChangeExtension(newest.File, ".txt");
            return Results.Json(new
            {
                version = newest.Version,
                channel,
                downloadUrl = $"{channel}/{Path.GetFileName(newest.File)}",
                sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.File))),
                releaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : "",
                minFcommVersion = "",
                expiresAt = (DateTime?)null,
            });
        }

        app.MapGet("/fcomm/version.json", () => Manifest("stable"));
        app.MapGet("/fcomm/version-beta.json", () => Manifest("beta"));
        app.MapGet("/fcomm/{channel}/{file}", (string channel, string file) =>
        {
            var path = Path.Combine(packages, channel, Path.GetFileName(file));
            return channel is "stable" or "beta" && File.Exists(path)
                ? Results.File(File.ReadAllBytes(path), "application/zip")
                : Results.NotFound();
        });
        app.MapGet("/fcomm/diagnostics-allow.json", () => Results.Json(data["diagnosticsAllow"]));
    }
}
