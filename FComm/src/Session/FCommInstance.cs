using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FComm.Session;

/// <summary>
/// Cesty, identita session a pomocné funkce sdílené serverem (.NET) a tray monitorem (net48/Mono).
/// Vše je per uživatel (LocalApplicationData) a per session, aby server i tray našly stejné soubory.
/// </summary>
public static class FCommInstance
{
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Windows: session procesu. Jinde 0: Process.SessionId je pod .NET getsid, pod Mono 0,
    /// server a tray by se jinak nikdy nepotkaly.
    /// </summary>
    public static int CurrentSessionId { get; } = IsWindows ? Process.GetCurrentProcess().SessionId : 0;

    /// <summary>Per-uživatelská datová složka (logy, runtime, diagnostika, konfigurace).</summary>
    public static string UserDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "VELRONIX software", "fcomm");

    public static string LogDir => Path.Combine(UserDataDir, "logs");
    public static string DiagnosticsDir => Path.Combine(UserDataDir, "diagnostics");

    public static string LogFilePath(int sessionId) => Path.Combine(LogDir, $"fcomm_{sessionId}.log");
    public static string ErrorLogFilePath(int sessionId) => Path.Combine(LogDir, $"fcomm_{sessionId}_errors.log");

    /// <summary>Runtime soubor běžícího serveru této session (port, token, PID, instance).</summary>
    public static string CurrentRuntimeFilePath => Path.Combine(UserDataDir, $"fcomm_runtime_{CurrentSessionId}.json");

    /// <summary>Značka „server běžel a skončil po nečinnosti“; zapisuje ji IdleExitService, maže další start.</summary>
    public static string CurrentStateFilePath => Path.Combine(UserDataDir, $"fcomm_state_{CurrentSessionId}.json");

    /// <summary>Volitelná konfigurace serveru (Server:*, Diagnostics:*, Update:*, VzpAis:*).</summary>
    public static string ServerConfigPath => Path.Combine(UserDataDir, "server-config.json");

    /// <summary>Konfigurace FComm (FComm.ini): moduly, nečinnost, režim instalace, podpora.</summary>
    public static string MachineConfigIniPath => Path.Combine(UserDataDir, "FComm.ini");

    /// <summary>INI klientské aplikace; [FComm] LicenseNumber.</summary>
    public static string ClientIniPath => Path.Combine(UserDataDir, "FCommClient.ini");

    /// <summary>Zámek údržby, který drží updater po dobu výměny souborů.</summary>
    public static string MaintenanceLockPath => Path.Combine(UserDataDir, "fcomm_maintenance.lock");

    /// <summary>Instalační složka (cíl updateru, update-history.json).</summary>
    public static string InstallRoot => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Serverová (terminálová) instalace aktualizovaná instalátorem: [FComm] ServerInstall=1 ve FComm.ini.</summary>
    public static bool IsServerInstallMode => ReadIniString(MachineConfigIniPath, "FComm", "ServerInstall", "0").Trim() == "1";

    /// <summary>Název zámku serveru: per session a per datová složka (tj. per uživatel).</summary>
    public static string ServerMutexName => $"FComm_Server_{CurrentSessionId}_{StableHash(UserDataDir)}";

    /// <summary>Cesta ke spustitelnému serveru v instalační složce.</summary>
    public static string ResolveFCommExePath() => Path.Combine(InstallRoot, IsWindows ? "FComm.exe" : "FComm");

    /// <summary>Minuty bez aktivity do automatického ukončení ([FComm] IdleExitMinutes, výchozí 30; 0 = nikdy).</summary>
    public static int ReadIdleExitMinutes() =>
        int.TryParse(ReadIniString(MachineConfigIniPath, "FComm", "IdleExitMinutes", "30").Trim(), out var minutes) && minutes >= 0
            ? minutes
            : 30;

    /// <summary>Náhodný token (64 hex znaků).</summary>
    public static string NewToken()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Porovnání v konstantním čase; prázdný token nikdy neprojde.</summary>
    public static bool TokenEquals(string? presented, string? expected)
    {
        if (string.IsNullOrEmpty(presented) || string.IsNullOrEmpty(expected))
            return false;
        var a = Encoding.UTF8.GetBytes(presented);
        var b = Encoding.UTF8.GetBytes(expected);
        var diff = a.Length ^ b.Length;
        for (var i = 0; i < a.Length; i++)
            diff |= a[i] ^ b[i % b.Length];
        return diff == 0;
    }

    /// <summary>Získá pojmenovaný mutex; false, když ho už drží jiná instance.</summary>
    public static bool TryAcquireSingleInstance(string name, out Mutex mutex)
    {
        mutex = new Mutex(true, name, out var createdNew);
        if (createdNew)
            return true;
        mutex.Dispose();
        return false;
    }

    /// <summary>Běží v této session jiný proces daného jména?</summary>
    public static bool IsProcessRunningInCurrentSession(string processName)
    {
        using var current = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(processName))
        {
            using (p)
            {
                if (p.Id != current.Id && p.SessionId == current.SessionId)
                    return true;
            }
        }
        return false;
    }

    /// <summary>Hodnota z INI souboru; výchozí, když soubor, sekce nebo klíč chybí. Nikdy nevyhazuje.</summary>
    public static string ReadIniString(string path, string section, string key, string defaultValue)
    {
        try
        {
            if (!File.Exists(path)) return defaultValue;
            string? currentSection = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq <= 0 || !string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
        }
        catch (Exception)
        {
            // Nečitelný soubor = výchozí hodnota.
        }
        return defaultValue;
    }

    /// <summary>FNV-1a: stejná hodnota ve všech procesech (string.GetHashCode je v .NET náhodný).</summary>
    private static string StableHash(string text)
    {
        var hash = 2166136261u;
        foreach (var ch in text.ToLowerInvariant())
            hash = (hash ^ ch) * 16777619u;
        return hash.ToString("x8");
    }
}
