/*
 * Controls a Windows service through the Service Control Manager using advapi32 P/Invoke. It also
 * reads a per-module JSON state file that the service writes under the common application data
 * folder. The expected order is StartAsync, which returns a UTC start time, then WaitStoppedAsync
 * with that time. WaitStoppedAsync polls ReadState and IsStopped until the service stops. Off
 * Windows, Open yields no handle, so IsAvailable is false, IsStopped is true and StartAsync
 * throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FComm.Update;

public static class VelronixUpdateServiceClient
{
    public const string ServiceName = "VelronixUpdate";

    // --- Win32 (advapi32)
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_START = 0x0010;
    /// <summary>
    /// Compared with dwCurrentState from QueryServiceStatus.
    /// </summary>
    private const int SERVICE_STOPPED = 1;

    /// <summary>
    /// StartAsync treats these two errors as a busy service and retries instead of failing.
    /// </summary>
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    private const int ERROR_SERVICE_CANNOT_ACCEPT_CTRL = 1061;

    /// <summary>
    /// Sequential layout of seven 32-bit fields, filled by QueryServiceStatus.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public int dwServiceType;
        public int dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr scm, string serviceName, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartService(IntPtr service, int argc, string?[]? argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>Stavový soubor zapisovaný službou pro konkrétní modul.</summary>
    public static string StatePath(string module) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VELRONIX software", "Update", $"state-{module}.json");

    /// <summary>
    /// Returns a service handle or zero. On success, scm holds the manager handle and the caller
    /// must close both handles. On failure, scm is zero and there is nothing left to close.
    /// </summary>
    private static IntPtr Open(uint access, out IntPtr scm)
    {
        scm = IntPtr.Zero;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return IntPtr.Zero;

        scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero)
            return IntPtr.Zero;

        var svc = OpenService(scm, ServiceName, access);
        if (svc == IntPtr.Zero)
        {
            // Closed here because callers close the handles only when a service handle is
            // returned.
            CloseServiceHandle(scm);
            scm = IntPtr.Zero;
        }
        return svc;
    }

    /// <summary>Je služba nainstalovaná a dostupná bez práv administrátora?</summary>
    public static bool IsAvailable()
    {
        try
        {
            // Asks for start rights as well as query rights, so a result of true also means this
            // user may start the service.
            var svc = Open(SERVICE_QUERY_STATUS | SERVICE_START, out var scm);
            if (svc == IntPtr.Zero)
                return false;
            CloseServiceHandle(svc);
            CloseServiceHandle(scm);
            return true;
        }
        catch
        {
            // Any exception, such as a failed native call, is reported as unavailable.
            return false;
        }
    }

    /// <summary>Stojí služba?</summary>
    public static bool IsStopped()
    {
        var svc = Open(SERVICE_QUERY_STATUS, out var scm);
        if (svc == IntPtr.Zero)
            return true; // služba není
        try
        {
            // A failed status query also counts as stopped.
            return !QueryServiceStatus(svc, out var st) || st.dwCurrentState == SERVICE_STOPPED;
        }
        finally
        {
            CloseServiceHandle(svc);
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Spustí službu s argumenty modul + akce.
    /// </summary>
    public static async Task<DateTime> StartAsync(string module, string action, TimeSpan busyWait, CancellationToken ct)
    {
        var svc = Open(SERVICE_QUERY_STATUS | SERVICE_START, out var scm);
        if (svc == IntPtr.Zero)
            throw new InvalidOperationException("Služba VELRONIX Update není dostupná.");
        try
        {
            // The deadline limits only the retries on busy errors. Any other error throws at once.
            var deadline = DateTime.UtcNow + busyWait;
            while (true)
            {
                // Taken before the start call so that ReadState can reject state files left by
                // earlier runs.
                var startedUtc = DateTime.UtcNow;
                if (StartService(svc, 2, new[] { module, action }))
                    return startedUtc;

                var err = Marshal.GetLastWin32Error();
                // Example: with busyWait at 10 s and the service still running from a previous
                // action, the call retries every 500 ms for about 10 s, then throws with the Win32
                // message.
                if ((err == ERROR_SERVICE_ALREADY_RUNNING || err == ERROR_SERVICE_CANNOT_ACCEPT_CTRL)
                    && DateTime.UtcNow <= deadline)
                {
                    // Cancellation throws from Task.Delay, and the finally block still closes both
                    // handles.
                    await Task.Delay(500, ct);
                    continue;
                }

                throw new InvalidOperationException(
                    $"Službu VELRONIX Update nejde spustit ({module} {action}): {new Win32Exception(err).Message}");
            }
        }
        finally
        {
            CloseServiceHandle(svc);
            CloseServiceHandle(scm);
        }
    }

    /// <summary>Čeká, dokud služba neskončí; průběžně čte její stavový soubor.</summary>
    public static async Task<bool> WaitStoppedAsync(string module, DateTime startedUtc, TimeSpan timeout, Action<ServiceState>? onState, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Waiting comes before the first check, so a true result arrives no sooner than 500
            // ms. Returns false once the timeout passes without a stop.
            await Task.Delay(500, ct);

            if (onState is not null)
            {
                // The state is read only when there is a callback. A null result (missing, stale
                // or unreadable file) is not reported.
                var st = ReadState(module, startedUtc);
                if (st is not null)
                    onState(st);
            }

            // Opens fresh handles on each poll. A service that is gone also counts as stopped.
            if (IsStopped())
                return true;
        }
        return false;
    }

    public static ServiceState? ReadState(string module, DateTime notBeforeUtc)
    {
        try
        {
            var path = StatePath(module);
            // Allows 2 s of slack: with a start at t = 100 s, a file last written at 98 s or later
            // is accepted.
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < notBeforeUtc.AddSeconds(-2))
                return null; // starý stav z minulého běhu
            // The sharing flags let the service keep writing or replace the file while it is being
            // read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = JsonDocument.Parse(fs);
            var r = doc.RootElement;
            return new ServiceState
            {
                State = Str(r, "state") ?? "",
                ExitCode = r.TryGetProperty("exitCode", out var ec) && ec.ValueKind == JsonValueKind.Number
                    ? ec.GetInt32() : null,
                Error = Str(r, "error"),
                CurrentVersion = Str(r, "currentVersion"),
                LatestVersion = Str(r, "latestVersion"),
                PreviousVersion = Str(r, "previousVersion"),
                ProgressPercent = r.TryGetProperty("progressPercent", out var pp) && pp.ValueKind == JsonValueKind.Number
                    ? pp.GetInt32() : 0
            };
        }
        catch
        {
            // Unreadable or invalid JSON returns null, the same as no state, and the next poll
            // tries again.
            return null;
        }
    }

    /// <summary>
    /// Returns the property only when it exists and is a JSON string.
    /// </summary>
    private static string? Str(JsonElement r, string name) =>
        r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>Výsledek čtení stavového souboru služby.</summary>
    public sealed class ServiceState
    {
        public string State { get; init; } = "";
        public int? ExitCode { get; init; }
        public string? Error { get; init; }
        public string? CurrentVersion { get; init; }
        public string? LatestVersion { get; init; }
        public string? PreviousVersion { get; init; }
        public int ProgressPercent { get; init; }
    }
}
