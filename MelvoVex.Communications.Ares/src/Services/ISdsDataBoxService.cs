using MelvoVex.Communications.Ares.Models;
using MelvoVex.Communications.Common;

namespace MelvoVex.Communications.Ares.Services;

/// <summary>
/// Client for the SDS OpenData API for Czech government data boxes.
/// No authentication required. Base URL: https://www.mojedatovaschranka.cz/sds
/// </summary>
public interface ISdsDataBoxService
{
    /// <summary>
    /// Looks up data box information. Exactly one search parameter should be provided.
    /// </summary>
    /// <param name="ico">Search by IČO of the owner.</param>
    /// <param name="databoxId">Search by data box ID (7 alphanumeric characters).</param>
    /// <param name="idOvm">Search by IdOVM identifier.</param>
    /// <param name="useTest">If true, queries test environment (mojedatovaschranka.czebox.cz) instead of production.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<ServiceResult<IReadOnlyList<SdsDataBoxInfo>>> GetInfoAsync(
        string? ico = null,
        string? databoxId = null,
        string? idOvm = null,
        bool useTest = false,
        CancellationToken ct = default);
}
