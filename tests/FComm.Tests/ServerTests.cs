/*
 * End-to-end checks of the server's HTTP surface and process lifecycle. Some tests use the shared
 * fixture server. Others start their own process in a separate HOME under fixture.Root, so their
 * runtime file, lock and logs do not clash with the shared one. Startup-only cases (remote-mode
 * validation, profile cleanup) run dotnet exec directly and check stdout, exit code and the
 * folders left behind.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class ServerTests(ServerFixture fixture)
{
    [Fact]
    public async Task Health_is_open_and_every_other_route_needs_the_token()
    {
        // Shares the base address but not the default token header, so requests from it are
        // anonymous.
        using var anonymous = new HttpClient { BaseAddress = fixture.Api.BaseAddress };
        using var health = await anonymous.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.True(health.Headers.Contains("X-Correlation-Id"));
        var body = JsonDocument.Parse(await health.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("ok", body.GetProperty("status").GetString());
        Assert.Equal(fixture.Server.Runtime.GetProperty("InstanceId").GetString(), body.GetProperty("instanceId").GetString());

        using var denied = await anonymous.GetAsync("/version");
        Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
        // The correlation header is expected on rejected requests as well as successful ones.
        Assert.True(denied.Headers.Contains("X-Correlation-Id"));
        Assert.Equal("TOKEN", JsonDocument.Parse(await denied.Content.ReadAsStringAsync()).RootElement.GetProperty("errorCode").GetString());

        // A token with one extra leading character must still be refused, so a token that merely
        // contains the right one is not accepted.
        anonymous.DefaultRequestHeaders.Add("X-FComm-Token", "x" + fixture.Server.Runtime.GetProperty("Token").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/version")).StatusCode);

        var version = await fixture.Api.GetJson("/version");
        // /health and the authenticated /version must report the same version string.
        Assert.Equal(body.GetProperty("version").GetString(), version.GetProperty("version").GetString());
    }

    [Fact]
    public async Task Local_start_writes_the_runtime_file_refuses_a_second_instance_and_removes_the_file_on_shutdown()
    {
        var home = Path.Combine(fixture.Root, "lifecycle");
        await using var server = await FCommServer.StartAsync(fixture, home);
        var runtime = server.Runtime;
        // dotnet exec hosts the server in the started process itself, so its PID is the one in the
        // runtime file.
        Assert.Equal(server.Process.Id, runtime.GetProperty("Pid").GetInt32());
        Assert.Equal($"http://127.0.0.1:{runtime.GetProperty("Port").GetInt32()}", runtime.GetProperty("BaseUrl").GetString());
        // The assertion only requires a token of at least 32 characters.
        Assert.True(runtime.GetProperty("Token").GetString()!.Length >= 32);

        // This second instance gets the same HOME but no fixture environment. It must detect the
        // running instance, print the expected message and exit, leaving the first instance's
        // runtime file in place.
        var second = Process.Start(new ProcessStartInfo("dotnet", ["exec", ServerFixture.FCommDll])
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            Environment = { ["HOME"] = home },
        })!;
        // Stdout is read to the end before waiting, so the child cannot block on a full pipe.
        var secondOutput = await second.StandardOutput.ReadToEndAsync();
        await second.WaitForExitAsync();
        Assert.Contains("FComm již běží.", secondOutput);
        Assert.True(File.Exists(server.RuntimeFile));

        // A request for 100000 lines must come back bounded to between 1 and 2000 entries.
        var log = await server.Api.GetJson("/admin/log?lines=100000");
        Assert.InRange(log.GetProperty("data").GetArrayLength(), 1, 2000);
        Assert.Contains(File.ReadLines(Path.Combine(server.DataDir, "logs", "fcomm_0.log")), l => l.Contains(runtime.GetProperty("Port").GetInt32().ToString()));

        // After this shutdown, the using disposal finds the process exited and returns early.
        Assert.Equal(HttpStatusCode.OK, (await server.Api.PostAsync("/admin/shutdown", null)).StatusCode);
        Assert.True(server.Process.WaitForExit(15000));
        Assert.False(File.Exists(server.RuntimeFile));
    }

    /// <summary>
    /// With BindAddress "any" and an ApiToken this short, the server must refuse to start, name the
    /// offending setting on stdout and exit with code 2.
    /// </summary>
    [Fact]
    public async Task Remote_mode_without_a_long_api_token_ends_with_exit_code_2()
    {
        var home = Path.Combine(fixture.Root, "remote");
        var config = Path.Combine(home, ".local", "share", "VELRONIX software", "fcomm");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "server-config.json"), """{"Server":{"BindAddress":"any","ApiToken":"short"}}""");
        var process = Process.Start(new ProcessStartInfo("dotnet", ["exec", ServerFixture.FCommDll])
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            Environment = { ["HOME"] = home },
        })!;
        Assert.Contains("Server:ApiToken", await process.StandardOutput.ReadToEndAsync());
        await process.WaitForExitAsync();
        Assert.Equal(2, process.ExitCode);
    }

    /// <summary>
    /// The old profile folder lives under .config. The new data folder must get no logs folder,
    /// which shows that no server started.
    /// </summary>
    [Fact]
    public async Task Cleanup_profile_removes_the_old_folder_without_starting_a_server()
    {
        var home = Path.Combine(fixture.Root, "cleanup");
        var old = Path.Combine(home, ".config", "VELRONIX software", "fcomm");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "stare.json"), "{}");
        var process = Process.Start(new ProcessStartInfo("dotnet", ["exec", ServerFixture.FCommDll, "--cleanup-profile"])
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            Environment = { ["HOME"] = home },
        })!;
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        Assert.False(Directory.Exists(old));
        Assert.False(Directory.Exists(Path.Combine(home, ".local", "share", "VELRONIX software", "fcomm", "logs")));
    }

    [Fact]
    public async Task Admin_log_errors_and_diagnostics_switch()
    {
        // lines=0 still returns exactly one entry.
        var log = await fixture.Api.GetJson("/admin/log?lines=0");
        Assert.True(log.GetProperty("success").GetBoolean());
        Assert.Equal(1, log.GetProperty("data").GetArrayLength());
        Assert.True((await fixture.Api.GetJson("/admin/errors?lines=5")).GetProperty("success").GetBoolean());

        // Asks for 5000 minutes, but the window of 1430 to 1441 minutes expects the server to cap
        // the duration at about 24 hours (1440 minutes).
        var enabled = await fixture.Api.PostJson("/admin/diagnostics/enable?minutes=5000", null);
        var until = enabled.GetProperty("data").GetProperty("diagnosticsUntilUtc").GetDateTime();
        Assert.InRange(until - DateTime.UtcNow, TimeSpan.FromMinutes(1430), TimeSpan.FromMinutes(1441));
        var status = (await fixture.Api.GetJson("/admin/diagnostics/status")).GetProperty("data");
        Assert.True(status.GetProperty("enabled").GetBoolean());

        // A captured exchange lands in the diagnostics folder while diagnostics are on.
        await fixture.Api.PostJson("/cssz/validate", new { XmlContent = "<a/>" });
        var captures = Path.Combine(fixture.Server.DataDir, "diagnostics", "cssz");
        Assert.True(Directory.Exists(captures) && Directory.EnumerateDirectories(captures).Any());

        // Turned off again because the fixture server is shared by the other tests in the
        // collection.
        await fixture.Api.PostJson("/admin/diagnostics/disable", null);
        Assert.False((await fixture.Api.GetJson("/admin/diagnostics/status")).GetProperty("data").GetProperty("enabled").GetBoolean());
    }
}
