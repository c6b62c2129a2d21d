/*
 * Update-channel and diagnostics-allow-list tests, plus an idle-exit test. Package writes zip
 * files and release notes into the stub's update folder, which the server reaches through the
 * manifest URL set in server-config.json. The update test runs the server from a copied install so
 * the updater can overwrite it and restart it. The idle test runs without the fixture environment
 * in its own collection.
 */
using System.IO.Compression;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class UpdateAndDiagnosticsTests(ServerFixture fixture)
{
    /// <summary>
    /// Writes fcomm-{version}.zip holding one entry, novinka.txt, with the marker text, plus a
    /// same-named .txt used as release notes. The marker lets tests tell which package was
    /// installed.
    /// </summary>
    private static void Package(string folder, string version, string marker)
    {
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, $"fcomm-{version}.zip");
        // ZipFile.Open in Create mode fails if the file exists, so any earlier package is removed
        // first. Deleting a missing file is a no-op.
        File.Delete(zip);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // The writer is disposed before the archive, so the entry is flushed before the zip is
        // finished.
        using var writer = new StreamWriter(archive.CreateEntry("novinka.txt").Open());
        writer.Write(marker);
        File.WriteAllText(Path.ChangeExtension(zip, ".txt"), $"Verze {version}: opravy.");
    }

    [Fact]
    public async Task Update_check_refuses_a_wrong_hash_then_applies_and_restarts()
    {
        // The server runs from its own copy, which the updater unpacks into.
        var install = Path.Combine(fixture.Root, "install");
        // Copies the whole build output, subfolders included, into install, so the updater
        // overwrites the copy rather than the build.
        foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(ServerFixture.FCommDll)!, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(install, Path.GetRelativePath(Path.GetDirectoryName(ServerFixture.FCommDll)!, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        var stable = Path.Combine(fixture.StubDir, "update", "stable");
        Package(stable, "9.0.0", "první");
        Package(Path.Combine(fixture.StubDir, "update", "beta"), "9.1.0-beta", "beta");

        await using var server = await FCommServer.StartAsync(fixture, Path.Combine(fixture.Root, "update-home"), dll: Path.Combine(install, "FComm.dll"));
        var check = await server.Api.GetJson("/update/check?channel=stable");
        Assert.True(check.GetProperty("available").GetBoolean(), check.ToString());
        Assert.Equal("9.0.0", check.GetProperty("latestVersion").GetString());
        Assert.Equal("Verze 9.0.0: opravy.", check.GetProperty("releaseNotes").GetString());
        Assert.Equal("9.1.0-beta", (await server.Api.GetJson("/update/check?channel=beta")).GetProperty("latestVersion").GetString());

        // The package changes after the check: its hash no longer matches and the update is refused.
        await server.Api.GetJson("/update/check?channel=stable");
        // The package is replaced after the check recorded its hash, so its SHA-256 no longer
        // matches and the apply must fail.
        Package(stable, "9.0.0", "podvržený");
        // Apply only starts the update, so the result is followed by polling its status.
        Assert.True((await server.Api.PostJson("/update/apply?channel=stable", null)).GetProperty("success").GetBoolean());
        JsonElement status = default;
        // The default JsonElement is Undefined, so the loop always polls at least once. It stops
        // at state "idle" or after 100 tries of 100 ms (about 10 s).
        for (var i = 0; i < 100 && (status.ValueKind == JsonValueKind.Undefined || status.GetProperty("state").GetString() != "idle"); i++)
        {
            await Task.Delay(100);
            status = await server.Api.GetJson("/update/status");
        }
        Assert.Contains("SHA256", status.GetProperty("error").GetString());
        Assert.False(File.Exists(Path.Combine(install, "novinka.txt")));

        // A fresh check records the hash of the replaced package, so this apply passes
        // verification.
        await server.Api.GetJson("/update/check?channel=stable");
        Assert.True((await server.Api.PostJson("/update/apply?channel=stable", null)).GetProperty("success").GetBoolean());
        Assert.True(server.Process.WaitForExit(30000));
        // The updater stops the server, unpacks into install and starts a new server. Both the new
        // file and a new runtime file must appear.
        await ServerFixture.WaitUntil(() => File.Exists(Path.Combine(install, "novinka.txt")) && File.Exists(server.RuntimeFile), TimeSpan.FromSeconds(60), "the updater did not finish");
        // Proves that the package installed is the one checked last.
        Assert.Equal("podvržený", File.ReadAllText(Path.Combine(install, "novinka.txt")));
        Assert.False(File.Exists(Path.Combine(server.DataDir, "fcomm_maintenance.lock")));

        // FComm runs again, started by the updater.
        await server.ConnectAsync();
        // Process still refers to the exited original, so its PID must differ from the restarted
        // server's.
        Assert.NotEqual(server.Process.Id, server.Runtime.GetProperty("Pid").GetInt32());
        Assert.Equal("ok", (await server.Api.GetJson("/health")).GetProperty("status").GetString());
        // Needed because disposal sees the old process as exited and would leave the new server
        // running.
        await server.Api.PostAsync("/admin/shutdown", null);
    }

    [Fact]
    public async Task Startup_allow_list_turns_diagnostics_on_only_with_a_listed_licence()
    {
        // Both servers start concurrently, each in its own HOME, and are awaited below. The
        // licensed one gets a client ini with a licence number before it starts.
        var licensed = FCommServer.StartAsync(fixture, Path.Combine(fixture.Root, "licensed"), s =>
            File.WriteAllText(Path.Combine(s.DataDir, "FCommClient.ini"), "[FComm]\nLicenseNumber = LIC-2026-0001\n"));
        var unlicensed = FCommServer.StartAsync(fixture, Path.Combine(fixture.Root, "unlicensed"));
        await using var withLicence = await licensed;
        await using var withoutLicence = await unlicensed;

        JsonElement status = default;
        // Polls up to 30 times at 500 ms (about 15 s), because the allow-list decision may come
        // after startup.
        for (var i = 0; i < 30; i++)
        {
            status = (await withLicence.Api.GetJson("/admin/diagnostics/status")).GetProperty("data");
            if (status.GetProperty("enabled").GetBoolean()) break;
            await Task.Delay(500);
        }
        Assert.True(status.GetProperty("enabled").GetBoolean());
        // The automatic window is expected to be between 23 and 24 hours.
        Assert.InRange(status.GetProperty("enabledUntilUtc").GetDateTime() - DateTime.UtcNow, TimeSpan.FromHours(23), TimeSpan.FromHours(24));
        Assert.False((await withoutLicence.Api.GetJson("/admin/diagnostics/status")).GetProperty("data").GetProperty("enabled").GetBoolean());
    }
}

/// <summary>
/// Its own collection and a null fixture, so no config or proxy is written and it does not share
/// the fixture server.
/// </summary>
[Collection("idle")]
public class IdleExitTests
{
    [Fact]
    public async Task Local_server_ends_after_idle_minutes_and_leaves_the_state_file()
    {
        var home = Directory.CreateTempSubdirectory("fcomm-idle-").FullName;
        await using var server = await FCommServer.StartAsync(null, home, s =>
            File.WriteAllText(Path.Combine(s.DataDir, "FComm.ini"), "[FComm]\nIdleExitMinutes=1\n"));
        var stateFile = Path.Combine(server.DataDir, "fcomm_state_0.json");
        Assert.False(File.Exists(stateFile));

        // Polling as the tray does is not activity.
        for (var i = 0; i < 3; i++)
        {
            await server.Api.GetJson("/health");
            await server.Api.GetJson("/cssz/submissions");
            await Task.Delay(1000);
        }
        // The repeated /health and /cssz/submissions calls in the loop above must not count as
        // activity, so the server must still exit on its own within 90 s.
        Assert.True(server.Process.WaitForExit(90000));
        // On an idle exit, the server leaves a state file and removes its runtime file.
        Assert.True(File.Exists(stateFile));
        Assert.False(File.Exists(server.RuntimeFile));

        await using var next = await FCommServer.StartAsync(null, home);
        // A new start in the same HOME removes the state file.
        Assert.False(File.Exists(stateFile));
    }
}
