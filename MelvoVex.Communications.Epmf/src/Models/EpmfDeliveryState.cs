namespace MelvoVex.Communications.Epmf.Models;

/// <summary>Odpověď EPMF getState — stav dodání a zpracování podání.</summary>
public class EpmfDeliveryState
{
    /// <summary>PorPodani: 'A'=automat, 'D'=deník, 'N'=nespravný Test, 'T'=test automat, 'X'=FS zr, 'Z'=zkusebně, '?'=nenalezeno.</summary>
    public string? PorPodani { get; init; }
    /// <summary>Formát odeslání: F=datová zpráva, R=dokument, X=zaručený.</summary>
    public string? AplOblpod { get; init; }
    /// <summary>Režim předání: E=elektronicky, P=papírově, A=automat, O=FS online.</summary>
    public string? TypPodani { get; init; }
    /// <summary>KÚ pro výkon státní správy, v němž je nebo bude podání zpracováno.</summary>
    public string? CUfoPrij { get; init; }
    /// <summary>E-mail pro zasílání oznámení o stavu zpracování.</summary>
    public string? EmailExt { get; init; }
    /// <summary>Datum podání (rrrrmmdd).</summary>
    public string? DPodani { get; init; }
    /// <summary>Čas podání (hhmmss).</summary>
    public string? CasPodani { get; init; }
    /// <summary>Stav podání: VP, ZP, PD, OK, WW, OD, KO. Konečné: OK, WW, KO.</summary>
    public string? StavPodpre { get; init; }
    /// <summary>Lidsky čitelný text stavu podání.</summary>
    public string? StavPodpreText { get; init; }
    /// <summary>Zda byla napravena expirace podpisu.</summary>
    public string? PZareppod { get; init; }
    /// <summary>Platnost podpisu: A=all OK, I=neplatný, U=časově vyřazen, O=OCSP selhalo.</summary>
    public string? PPlatnostpod { get; init; }
    /// <summary>Chyba podpisu: PI=chyba, PS=vadný, NC=nelze zkontrolovat, PP=jiné chyby.</summary>
    public string? PChybapod { get; init; }
    /// <summary>Stav podání z aplikace: SP=čeká, PR=probíhá, UL=uloženo, WW=archivováno, OD=odesláno.</summary>
    public string? StavPodapl { get; init; }
    /// <summary>Lidsky čitelný text stavu aplikace.</summary>
    public string? StavPodaplText { get; init; }
    /// <summary>Datum a čas doručení do datové schránky (dddd.mm.yyyyThh:mm:ss{zona}).</summary>
    public string? DPripodapl { get; init; }
    /// <summary>Poznámka k příjmu podání.</summary>
    public string? PoznPripodapl { get; init; }
    /// <summary>Zda jde o test: X=test, ''=ostrá.</summary>
    public string? PTestpod { get; init; }

    /// <summary>Seznam chyb z EPMF.</summary>
    public List<EpmfError> Errors { get; init; } = new();

    /// <summary>Příznak že odpověď byla nalezena.</summary>
    public bool Found { get; init; }

    /// <summary>Původní XML odpovědi.</summary>
    public string? RawXml { get; init; }
}
