namespace MelvoVex.Communications.Vat.Models;

/// <summary>
/// Informace o plátci DPH včetně bankovních účtů z
/// <c>FREE_BANK_ACCOUNT</c>.
/// </summary>
public record CzVatPayerInfo
{
    /// <summary>DIČ dotazu.</summary>
    public string Dic { get; init; } = "";

    /// <summary>Zda je subjekt plátcem DPH.</summary>
    public bool IsVatPayer { get; init; }

    /// <summary>Zda je plátce spolehlivý.</summary>
    public bool IsReliable { get; init; }

    /// <summary>Bankovní účty — ve výchozím stavu prázdný list.</summary>
    public IReadOnlyList<CzBankAccount> BankAccounts { get; init; } = Array.Empty<CzBankAccount>();

    /// <summary>Human-readable chyba; null při úspěchu.</summary>
    public string? Error { get; init; }
}
