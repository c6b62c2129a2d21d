namespace MelvoVex.Communications.Vat.Models;

/// <summary>
/// Jeden záznam v <c>FREE_BANK_ACCOUNT</c>. Formát datumu je
/// <c>dd.MM.yyyy</c> v XML, zde už normalizováno na <see cref="DateOnly"/>.
/// </summary>
public record CzBankAccount
{
    public string? Predcisli { get; init; }
    public string Cislo { get; init; } = "";
    public string? KodBanky { get; init; }
    public bool IsIban { get; init; }
    public DateOnly DatePublished { get; init; }

    /// <summary>
    /// Hotová textová podoba — <c>"předčíslí-číslo/kód banky"</c>
    /// (bez předčíslí <c>"číslo/kód banky"</c>) nebo samotné
    /// číslo, pokud <see cref="IsIban"/>.
    /// </summary>
    public string Formatted =>
        IsIban ? Cislo :
        string.IsNullOrEmpty(Predcisli) ? $"{Cislo}/{KodBanky}" :
        $"{Predcisli}-{Cislo}/{KodBanky}";
}
