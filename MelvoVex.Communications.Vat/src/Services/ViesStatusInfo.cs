namespace MelvoVex.Communications.Vat.Services;

/// <summary>
/// Stav a momentální dostupnost VIES rozhraní docházející v odpovědi na REST dotaz.
/// </summary>
public record ViesStatusInfo
{
    /// <summary>Dostupnost služby VIES.</summary>
    public bool VowAvailable { get; init; }

    /// <summary>Dostupnost služby VIES pro jednotlivé státy.</summary>
    public IReadOnlyDictionary<string, bool> CountryAvailability { get; init; } = new Dictionary<string, bool>();
}
