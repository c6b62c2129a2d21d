namespace MelvoVex.Communications.Epmf.Models;

/// <summary>Režim podání do EPMF.</summary>
public enum EpmfServerMode
{
    /// <summary>Ostrý server (DS) — reálné podání.</summary>
    Production,
    /// <summary>Ostrý server s testvs=09 — otestování funkčnosti bez reálného podání.</summary>
    ProductionTestSubmit,
    /// <summary>Testovací server (DS) — veřejný testovací server.</summary>
    TestServer
}

/// <summary>Požadavek na podání do EPMF.</summary>
public class EpmfSubmitRequest
{
    /// <summary>Režim serveru — Production, ProductionTestSubmit nebo TestServer.</summary>
    public EpmfServerMode Mode { get; init; } = EpmfServerMode.TestServer;

    /// <summary>XML dokument podání (epoD.xml, epoV.zip nebo certifikovaný podpis).</summary>
    public string? XmlContent { get; init; }

    /// <summary>Cesta k XML souboru (alternativa k XmlContent).</summary>
    public string? XmlFilePath { get; init; }

    /// <summary>SHA1 otisk certifikátu pro podpis. Null = automatické vyhledání.</summary>
    public string? Thumbprint { get; init; }

    /// <summary>Testovací podání — parametr testvs=09 (poddovací server).</summary>
    public bool TestSubmit { get; init; }

    /// <summary>E-mail pro zasílání informací (pouze offline doručení).</summary>
    public string? Email { get; init; }

    /// <summary>Cesta pro uložení dokumentu od FS (pouze offline doručení).</summary>
    public string? TargetPath { get; init; }

    /// <summary>Povolit ostré podání v testovacím režimu (DŮLEŽITÉ: defaultně false pro ochranu).</summary>
    public bool AllowProductionSubmit { get; init; }
}
