using MelvoVex.Communications.Vat.Models;

namespace MelvoVex.Communications.Vat.Services;

/// <summary>
/// Unified VAT check service - auto-detects CZ vs VIES.
/// </summary>
public interface IVatCheckService
{
    /// <summary>
    /// Checks multiple VAT numbers with streaming results.
    /// </summary>
    IAsyncEnumerable<VatCheckResult> CheckVatNumbersAsync(
        IEnumerable<string> vatNumbers,
        CancellationToken ct = default);
}
