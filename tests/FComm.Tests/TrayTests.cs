/*
 * Runs the tray's separate net48 test assembly under Mono inside a virtual X display, using the
 * xunit console runner from the NuGet package cache. It sits in its own "tray" collection with no
 * fixture, uses a fresh HOME, and passes only if the runner exits with 0 and reports no failures.
 */
using System.Diagnostics;

namespace FComm.Tests;

/// <summary>
/// The tray's own tests (tests/FCommTray.Tests, net48) run under Mono in Xvfb with xunit's console
/// runner, in a fresh HOME that the tray and its server share.
/// </summary>
[Collection("tray")]
public class TrayTests
{
    [Fact]
    public async Task Tray_jobs_pass_under_mono()
    {
        // Derives the build configuration the same way ServerFixture does, from the test binaries'
        // parent folder.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var tests = Path.Combine(ServerFixture.RepoRoot, "tests", "FCommTray.Tests", "bin", configuration, "net48", "FCommTray.Tests.dll");
        var packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        // The runner path is fixed to one package version in the cache. NUGET_PACKAGES takes
        // precedence over ~/.nuget/packages.
        var runner = Path.Combine(packages, "xunit.runner.console", "2.9.3", "tools", "net48", "xunit.console.exe");

        // xvfb-run -a chooses a free display number, and -s passes a 1280x1024, 24-bit screen to
        // Xvfb. Tests run serially inside the tray assembly.
        var psi = new ProcessStartInfo("xvfb-run", ["-a", "-s", "-screen 0 1280x1024x24", "mono", runner, tests, "-parallel", "none"])
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(tests)!,
            Environment = { ["HOME"] = Directory.CreateTempSubdirectory("fcomm-tray-").FullName },
        };
        using var process = Process.Start(psi)!;
        // Both streams are read concurrently before waiting, so neither pipe can fill and stall
        // the runner.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // After five minutes, the wait throws OperationCanceledException instead of returning.
        await process.WaitForExitAsync(timeout.Token);
        // On failure, the message carries the runner's full stdout and stderr.
        Assert.True(process.ExitCode == 0, await output + await errors);
        Assert.Contains("Failed: 0", await output);
    }
}
