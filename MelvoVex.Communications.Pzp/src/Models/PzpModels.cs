namespace MelvoVex.Communications.Pzp.Models;

/// <summary>Podání na Portál ZP nebo VZP Point.</summary>
public class PzpSendRequest
{
    /// <summary>Zkratka pojišťovny (VZP/111 = VZP Point, PILOT = pilotní Portál ZP, …).</summary>
    public string Zp { get; set; } = "";

    /// <summary>HOZ, PPPZ, HOZ.v2 nebo PPPZ.v2.</summary>
    public string Sluzba { get; set; } = "";

    /// <summary>Cesty k souborům oddělené znakem '|'.</summary>
    public string VstupniSoubory { get; set; } = "";

    public bool AllowProductionSubmit { get; set; }
}

/// <summary>Registrace certifikátu z CurrentUser\My na Portálu ZP (NOVY_CERT).</summary>
public class PzpRegisterCertRequest
{
    public string Zp { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public bool AllowProductionSubmit { get; set; }
}

/// <summary>Výsledek podání: KodChyby "0" = úspěch, jinak kód SDK/serveru nebo lokální kód (BLOCKED, FILE_NOT_FOUND…).</summary>
public class PzpSendResult
{
    public PzpSendResult(bool success, int idPodani, string kodChyby, string varovani, string? odpoved,
        string? podpisCertSN, string? podpisCertIDN, string? error)
    {
        Success = success;
        IdPodani = idPodani;
        KodChyby = kodChyby;
        Varovani = varovani;
        Odpoved = odpoved;
        PodpisCertSN = podpisCertSN;
        PodpisCertIDN = podpisCertIDN;
        Error = error;
    }

    public bool Success { get; }
    public int IdPodani { get; }
    public string KodChyby { get; }
    public string Varovani { get; }
    /// <summary>První soubor odpovědi (protokol nebo chybový výpis) jako text.</summary>
    public string? Odpoved { get; }
    public string? PodpisCertSN { get; }
    public string? PodpisCertIDN { get; }
    public string? Error { get; }
}
