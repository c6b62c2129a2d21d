namespace MelvoVex.Communications.Epmf.Models;

/// <summary>Stav offline podání — načtení z EPMF portálu pro neregistrované účastníky.</summary>
public class EpmfOfflineState
{
    /// <summary>Stav zpracování: 1=probíhá, 3=chyba, 4=dokončeno, -1=chybný identifikátor.</summary>
    public int State { get; init; }

    /// <summary>Je zpracování dokončeno?</summary>
    public bool IsCompleted => State == 4;
    /// <summary>Probíhá zpracování?</summary>
    public bool IsProcessing => State == 1;
    /// <summary>Došlo k chybě zpracování?</summary>
    public bool IsError => State == 3;

    /// <summary>Obsah odpovědi (typicky výstupní dokument, u chyby seznam chyb).</summary>
    public string? ResponseData { get; init; }

    /// <summary>Cesta k uloženému souboru (pro state=4 s nenulovým targetPath).</summary>
    public string? SavedFilePath { get; init; }

    /// <summary>Seznam chyb z EPMF (pro state=3).</summary>
    public List<EpmfError> Errors { get; init; } = new();
}
