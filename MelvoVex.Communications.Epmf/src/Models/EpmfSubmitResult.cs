namespace MelvoVex.Communications.Epmf.Models;

/// <summary>Výsledek podání do EPMF — příjem (potvrzení/chyby) nebo offline přístup.</summary>
public class EpmfSubmitResult
{
    /// <summary>Podání bylo přijato.</summary>
    public bool Accepted { get; init; }

    /// <summary>Má podání kritické chyby?</summary>
    public bool HasCriticalErrors => Errors.Any(e => e.IsCritical);

    /// <summary>Seznam chyb nalezených EPMF.</summary>
    public List<EpmfError> Errors { get; init; } = new();

    // ── Offline pole ──
    /// <summary>Je odpověď offline (přístupový soubor místo přímého příjmu)?</summary>
    public bool IsOffline { get; init; }
    /// <summary>Identifikátor offline podání pro následná volání getState.</summary>
    public string? OfflineId { get; init; }
    /// <summary>Šifrovací klíč pro offline přístup.</summary>
    public string? OfflinePassword { get; init; }

    // ── Potvrzení o přijetí ──
    /// <summary>Číslo podání nebo pod_pid z příjmu.</summary>
    public string? ReceiptNumber { get; init; }
    /// <summary>Datum podání (rrrrmmdd).</summary>
    public string? ReceiptDate { get; init; }
    /// <summary>E-mail pro zasílání oznámení.</summary>
    public string? ReceiptEmail { get; init; }
    /// <summary>Šifrovací klíč pro přístup k výstupům.</summary>
    public string? ReceiptPassword { get; init; }
    /// <summary>Kontrolní součet datové struktury podání.</summary>
    public string? ReceiptCheck { get; init; }
    /// <summary>Zaručený formát výstupu (epoVyst.zip).</summary>
    public string? ReceiptFileName { get; init; }
    /// <summary>Kódovaný obsah potvrzení (base64 .tsr) — kopie valPotprij/valPotprijrt.</summary>
    public string? ReceiptBase64 { get; init; }
    /// <summary>Cesta ke staženému souboru certifikátu potvrzení.</summary>
    public string? ReceiptFilePath { get; init; }
    /// <summary>Původní XML odpovědi.</summary>
    public string? RawResponseXml { get; init; }
}
