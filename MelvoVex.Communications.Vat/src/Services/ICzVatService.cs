using MelvoVex.Communications.Common;
using MelvoVex.Communications.Vat.Models;

namespace MelvoVex.Communications.Vat.Services;

/// <summary>
/// Checks Czech VAT payers against ADIS database.
/// </summary>
public interface ICzVatService
{
    /// <summary>
    /// Checks a single VAT payer by DIČ (Czech tax ID).
    /// </summary>
    /// <param name="dic">Czech DIČ (e.g., "CZ12345678" or "12345678").</param>
    Task<ServiceResult<CzVatPayerInfo>> CheckPayerAsync(
        string dic,
        CancellationToken ct = default);
        
    /// <summary>
    /// Checks multiple VAT payers in batch.
    /// </summary>
    Task<ServiceResult<IReadOnlyList<CzVatPayerInfo>>> CheckPayersBatchAsync(
        IEnumerable<string> dics,
        CancellationToken ct = default);
}
