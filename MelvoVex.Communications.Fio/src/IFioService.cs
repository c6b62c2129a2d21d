namespace MelvoVex.Communications.Fio;

/// <summary>
/// Each operation takes the API token per call, so one registered singleton can serve several
/// accounts.
/// </summary>
public interface IFioService
{
    /// <summary>
    /// On a successful upload the result carries INI-like text with [result], [ordersDetails] and
    /// [responseImport] sections.
    /// </summary>
    Task<FioImportResult> ImportPaymentOrderAsync(
        string filePath, string fileFormat, string token,
        CancellationToken ct = default);

    Task<MelvoVex.Communications.Common.ServiceResult<string>> GetTransactionsAsync(
        string token, string dateFrom, string dateTo, string fileFormat,
        CancellationToken ct = default);

    Task<MelvoVex.Communications.Common.ServiceResult<string>> GetLastTransactionsAsync(
        string token, string fileFormat,
        CancellationToken ct = default);

    Task<MelvoVex.Communications.Common.ServiceResult<string>> SetLastDateAsync(
        string token, string date,
        CancellationToken ct = default);
}
