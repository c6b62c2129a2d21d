using MelvoVex.Communications.Common;
using MelvoVex.Communications.Vat.Models;

namespace MelvoVex.Communications.Vat.Services;

/// <summary>
/// Checks VAT numbers against the EU VIES database.
/// </summary>
public interface IViesService
{
    /// <summary>
    /// Checks if a VAT number is valid in VIES.
    /// </summary>
    /// <param name="countryCode">2-letter EU country code (e.g., "DE", "SK").</param>
    /// <param name="vatNumber">VAT number without country code (e.g., "30596764").</param>
    Task<ServiceResult<ViesVatInfo>> CheckVatAsync(
        string countryCode,
        string vatNumber,
        CancellationToken ct = default);
        
    /// <summary>
    /// Gets VIES status information.
    /// </summary>
    Task<ServiceResult<ViesStatusInfo>> GetStatusAsync(CancellationToken ct = default);
}
