using System.Text.Json;

namespace FComm.Session;

/// <summary>
/// Runtime soubor běžícího serveru (JSON): podle něj tray, updater a klienti najdou port a token.
/// </summary>
public sealed class FCommRuntimeInfo
{
    public int Port { get; set; }
    public int Pid { get; set; }
    public string InstanceId { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string BindAddress { get; set; } = "";
    /// <summary>UTC.</summary>
    public DateTime StartedAt { get; set; }
    public int SessionId { get; set; }
    public string Token { get; set; } = "";

    /// <summary>Zapíše soubor přes dočasný soubor a přesun, čtenář nikdy neuvidí rozepsaný obsah.</summary>
    public void WriteAtomic(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }

    /// <summary>null, když soubor chybí nebo je poškozený.</summary>
    public static FCommRuntimeInfo? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<FCommRuntimeInfo>(File.ReadAllText(path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Smaže soubor jen tehdy, když patří instanci <paramref name="instanceId"/>.</summary>
    public static void DeleteIfOwned(string path, string instanceId)
    {
        if (TryRead(path)?.InstanceId == instanceId)
        {
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
