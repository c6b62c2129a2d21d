namespace MelvoVex.Communications.Epmf.Models;

/// <summary>Chyba nalezená EPMF při zpracování podání.</summary>
public class EpmfError
{
    /// <summary>Číslo problematického řádku.</summary>
    public string? Radek { get; init; }
    /// <summary>Problematická položka EPO.</summary>
    public string? Polozka { get; init; }
    /// <summary>Oddíl s chybou.</summary>
    public string? Oddil { get; init; }
    /// <summary>Doplňkové informace.</summary>
    public string? DoplInfo { get; init; }
    /// <summary>EPO kód chyby.</summary>
    public string? Zkr { get; init; }
    /// <summary>Typ chyby: K=kritická, S=závažná, E=chyba, I=info, W=varování, V=verze.</summary>
    public string Typ { get; init; } = "";
    /// <summary>
    /// Error message text from the filing office. It defaults to an empty string, never null, so
    /// callers can show or join it without null checks. Typ also starts empty, and an empty Typ is
    /// not counted as critical.
    /// </summary>
    public string Text { get; init; } = "";
    /// <summary>Zásobník EPMF (zpracování, závazné).</summary>
    public string? Zasobnik { get; init; }
    /// <summary>Je chyba kritická (K, S, E)?</summary>
    public bool IsCritical => Typ is "K" or "S" or "E";
}
