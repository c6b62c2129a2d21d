/*
 * Test fixture that starts an outside-services helper process once and launches the built FComm
 * server on demand. The helper receives SMTP mail and serves HTTP, and it reports its ports in
 * ports.json. The constructor reads those ports and writes server-config.json and FComm.ini so the
 * server's update manifest and support mail both point at the helper. Tests then bracket each
 * server with StartServer and Stop, and Wait polls conditions while pumping the WinForms queue.
 */
using System.Diagnostics;
using System.Text.Json;
using FComm.Session;

namespace FCommTray.Tests;

/// <summary>
/// The stand-in (for its SMTP receiver and update server) once, and the real FComm server per test,
/// all in this process's HOME, which FCommInstance reads as the tray does.
/// </summary>
public sealed class TrayFixture : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Takes the build configuration from the output path: for a base directory ending
    /// bin/Debug/net10.0, the parent's name gives "Debug", so the helper and server binaries come
    /// from the same configuration.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name;
    public static readonly string FCommDir = Path.Combine(RepoRoot, "FComm", "bin", Configuration, "net10.0");

    public string StubDir { get; } = Path.Combine(FCommInstance.UserDataDir, "..", "stand-in");
    public JsonElement Ports { get; }
    private readonly Process _stub;

    public TrayFixture()
    {
        Directory.CreateDirectory(FCommInstance.UserDataDir);
        _stub = Process.Start(new ProcessStartInfo("dotnet",
            $"exec \"{Path.Combine(RepoRoot, "stubs", "OutsideServices", "bin", Configuration, "net10.0", "OutsideServices.dll")}\" --dir \"{StubDir}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        var ports = Path.Combine(StubDir, "ports.json");
        Wait(() => File.Exists(ports), 30, "OutsideServices did not start");
        Ports = JsonDocument.Parse(File.ReadAllText(ports)).RootElement;
        File.WriteAllText(Path.Combine(FCommInstance.UserDataDir, "server-config.json"),
            $"{{\"Update\":{{\"ManifestUrl\":\"http://127.0.0.1:{Ports.GetProperty("httpPort").GetInt32()}/fcomm\"}}}}");
        WriteIni();
    }

    /// <summary>FComm.ini with ČSSZ on and the support mail server pointed at the stand-in.</summary>
    public void WriteIni(string extra = "") =>
        File.WriteAllText(FCommInstance.MachineConfigIniPath,
            "[FComm]\nUseFcomm=1\n" + extra + "\n[CSSZ]\nUseFcomm=1\n" +
            $"[Support]\nSmtpHost=127.0.0.1\nSmtpPort={Ports.GetProperty("smtpPort").GetInt32()}\n");

    /// <summary>Starts the server and waits for its runtime file.</summary>
    public Process StartServer()
    {
        // Removing any old runtime file first stops the wait below from returning at once on a
        // file left by an earlier server.
        File.Delete(FCommInstance.CurrentRuntimeFilePath);
        var server = Process.Start(new ProcessStartInfo("dotnet", $"exec \"{Path.Combine(FCommDir, "FComm.dll")}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = FCommInstance.UserDataDir })!;
        Wait(() => File.Exists(FCommInstance.CurrentRuntimeFilePath), 60, "FComm did not start");
        return server;
    }

    public static void Stop(Process server)
    {
        if (!server.HasExited) server.Kill();
        server.WaitForExit();
        // The runtime file is deleted so a later start or read does not find the killed server's
        // details.
        File.Delete(FCommInstance.CurrentRuntimeFilePath);
    }

    /// <summary>Waits while pumping the WinForms message queue (timers, async continuations).</summary>
    public static void Wait(Func<bool> condition, int seconds, string message)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is checked before the deadline, so one that is already true returns
            // without waiting. Otherwise it is rechecked every 50 ms until the given seconds have
            // passed.
            if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException(message);
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        // Killing a helper that has already exited throws InvalidOperationException, which is
        // ignored.
        try { _stub.Kill(); } catch (InvalidOperationException) { }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up from the output directory to the first ancestor that holds FComm.sln.
        while (!File.Exists(Path.Combine(dir!.FullName, "FComm.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }
}

[CollectionDefinition("tray")]
public sealed class TrayCollection : ICollectionFixture<TrayFixture>;
