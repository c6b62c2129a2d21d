using System.Diagnostics;
using FComm.Session;

namespace FCommTray;

internal static class Program
{
    /// <summary>
    /// Tray monitor FComm: jedna instance na session (PID soubor v datové složce; pojmenovaný mutex
    /// pod Mono mezi procesy nefunguje), běh bez okna.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        var pidFile = Path.Combine(FCommInstance.UserDataDir, $"fcommtray_{FCommInstance.CurrentSessionId}.pid");
        using var current = Process.GetCurrentProcess();
        if (IsRunning(pidFile, current.Id))
            return;
        Directory.CreateDirectory(FCommInstance.UserDataDir);
        File.WriteAllText(pidFile, current.Id.ToString());
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApplicationContext());
        }
        finally
        {
            try { File.Delete(pidFile); } catch (IOException) { }
        }
    }

    private static bool IsRunning(string pidFile, int self)
    {
        try
        {
            if (!File.Exists(pidFile) || !int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid) || pid == self)
                return false;
            using var other = Process.GetProcessById(pid);
            return !other.HasExited;
        }
        catch (ArgumentException)
        {
            return false; // proces s tímto PID už neběží
        }
    }
}
