/*
 * Checks EU VAT numbers against the VIES REST API and reads the VIES service status. CheckVatAsync
 * validates and normalizes the input, then calls TrySingleCheckAsync up to four times, waiting per
 * RetryDelays while the last outcome is marked retryable. TrySingleCheckAsync turns each HTTP
 * status, JSON body or exception into a result, a retryable flag and an error message. When
 * verification cannot be done, the caller still gets Ok with a placeholder whose
 * VerificationSuccessful is false. GetStatusAsync makes one request to the status endpoint and
 * builds a per-country availability map. Both methods use the named client "ViesClient" and the
 * shared JsonOptions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Vat.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Vat.Services;

internal class ViesService(IHttpClientFactory httpClientFactory, ILogger<ViesService> logger) : IViesService
{
    private const string CheckVatUrl = "https://ec.europa.eu/taxation_customs/vies/rest-api//check-vat-number";
    private const string CheckStatusUrl = "https://ec.europa.eu/taxation_customs/vies/rest-api//check-status";

    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;

    /// <summary>
    /// Kódy chyb, které značí dočasný stav (např. MS momentálně nedostupný). Vyplatí se zkusit později.
    /// </summary>
    private static readonly HashSet<string> RetryableErrorCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "MS_UNAVAILABLE",
        "MS_MAX_CONCURRENT_REQ",
        "SERVICE_UNAVAILABLE",
        "TIMEOUT",
        "SERVER_BUSY",
    };

    /// <summary>
    /// Backoff schedule pro dočasné chyby: 4 pokusy celkem (1 původní + 3 retry) v intervalech 2 s / 8 s / 30 s
    /// (total 40 s) — dostatečně dlouho aby MS mohl vypadnout z výpadku, ale ne natolik aby to blokovalo UI.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(30),
    ];

    /// <summary>
    /// Blank inputs return Fail before any network call; otherwise the result is Ok, either
    /// verified data or a placeholder carrying the last error, and caller cancellation surfaces as
    /// an exception.
    /// </summary>
    public async Task<ServiceResult<ViesVatInfo>> CheckVatAsync(string countryCode, string vatNumber, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
            return ServiceResult<ViesVatInfo>.Fail("Kód státu nesmí být prázdný.");
        if (string.IsNullOrWhiteSpace(vatNumber))
            return ServiceResult<ViesVatInfo>.Fail("Číslo DIČ nesmí být prázdné.");

        // Only the country code is upper-cased, so " cz" becomes "CZ"; the number is just trimmed,
        // and inner spaces or a prefix are sent as given.
        countryCode = countryCode.Trim().ToUpperInvariant();
        vatNumber = vatNumber.Trim();

        string? lastError = null;
        // With three delays, attempt runs 0 to 3, giving four calls; attempt k waits
        // RetryDelays[k-1] first, so three retryable failures before the fourth call cost 2 + 8 +
        // 30 = 40 s of waiting.
        for (int attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            if (attempt > 0)
            {
                var delay = RetryDelays[attempt - 1];
                // The catch only rethrows, so cancelling during a wait ends the whole check with
                // an exception instead of a placeholder result.
                try
                {
                    await Task.Delay(delay, ct);
                }
                catch (OperationCanceledException) { throw; }
            }

            var (result, retryable, error) = await TrySingleCheckAsync(countryCode, vatNumber, ct);
            if (result != null)
                return ServiceResult<ViesVatInfo>.Ok(result);

            lastError = error;
            // A non-retryable error stops at once; a retryable error on the fourth attempt leaves
            // the loop with that attempt's message in lastError.
            if (!retryable) break;
        }

        // Every path of TrySingleCheckAsync that returns no result sets an error text, so
        // lastError is not null here.
        return ServiceResult<ViesVatInfo>.Ok(
            new ViesVatInfo
            {
                CountryCode = countryCode,
                VatNumber = vatNumber,
                IsValid = false,
                VerificationSuccessful = false,
                Error = lastError,
            },
            "VIES ověření nebylo možné provést: " + lastError);
    }

    /// <summary>
    /// Returns either a result with no error, or no result with an error text; Retryable tells
    /// CheckVatAsync whether another attempt may succeed.
    /// </summary>
    private async Task<(ViesVatInfo? Result, bool Retryable, string? Error)> TrySingleCheckAsync(
        string countryCode, string vatNumber, CancellationToken ct)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("ViesClient");
            var request = new ViesCheckVatRequestDto { CountryCode = countryCode, VatNumber = vatNumber };

            using var response = await client.PostAsJsonAsync(CheckVatUrl, request, JsonOptions, ct);
            // The body is read before the status checks so a 400 response can be quoted in the
            // error text.
            var body = await response.Content.ReadAsStringAsync(ct);

            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // 400 = invalid request (countryCode/vatNumber formát) — retry nepomůže, neoplatí se to.
                return (null, Retryable: false, $"VIES: neplatný request (HTTP 400): {TruncateForError(body, 200)}");
            }
            // Once 400 is handled, 5xx is retried, while other failing codes such as 404 or 429
            // fall to the next branch and are not retried.
            if ((int)response.StatusCode >= 500)
            {
                // 5xx = dočasná chyba backendu, zkusit za chviličku
                return (null, Retryable: true, $"VIES: serverová chyba (HTTP {(int)response.StatusCode})");
            }
            if (!response.IsSuccessStatusCode)
            {
                return (null, Retryable: false, $"VIES: HTTP {(int)response.StatusCode}");
            }

            ViesCheckVatResponseDto? data;
            try
            {
                data = JsonSerializer.Deserialize<ViesCheckVatResponseDto>(body, JsonOptions);
            }
            catch (JsonException ex)
            {
                return (null, Retryable: false, $"VIES: chyba parsování JSON: {ex.Message}");
            }

            if (data is null)
                return (null, Retryable: false, "VIES: prázdná odpověď.");

            // některé země vrátí 200 OK s errorWrappers[0].error = "MS_UNAVAILABLE" pro dočasné věci
            if (data.ErrorWrappers is { Count: > 0 })
            {
                // Only the first wrapper is used; a missing code becomes "", which is not in
                // RetryableErrorCodes, and the message falls back to the code.
                var err = data.ErrorWrappers[0].Error ?? "";
                var errMsg = data.ErrorWrappers[0].Message ?? err;
                // The set compares ignoring case, so "ms_unavailable" is retried too.
                bool retryable = RetryableErrorCodes.Contains(err);
                return (null, Retryable: retryable, $"VIES {err}: {errMsg}");
            }

            // The return value is ignored: a missing or unparseable date leaves the default value,
            // which becomes a null RequestDate below.
            DateTimeOffset.TryParse(data.RequestDate, out var requestDateParsed);

            // Values echoed by VIES win over the normalized inputs; IsValid is taken from valid,
            // which is false when absent, so here false means VIES answered but did not confirm
            // the number.
            var info = new ViesVatInfo
            {
                CountryCode = data.CountryCode ?? countryCode,
                VatNumber = data.VatNumber ?? vatNumber,
                IsValid = data.Valid,
                RequestDate = requestDateParsed == default ? null : requestDateParsed,
                Name = data.Name,
                Address = data.Address,
                VerificationSuccessful = true,
            };
            return (info, Retryable: false, null);
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            // Without caller cancellation, a TaskCanceledException is treated as an HttpClient
            // timeout and retried.
            return (null, Retryable: true, "Vypršel časový limit volání VIES.");
        }
        catch (HttpRequestException ex)
        {
            return (null, Retryable: true, $"Síťová chyba při volání VIES: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Only unexpected exceptions are logged; the other failures reach the caller only as
            // error text.
            logger.LogError(ex, "{Message}", ex.Message);
            return (null, Retryable: false, $"Neočekávaná chyba: {ex.Message}");
        }
    }

    /// <summary>
    /// One request with no retries; any exception other than caller cancellation, including a
    /// failing HTTP status, becomes Fail.
    /// </summary>
    public async Task<ServiceResult<ViesStatusInfo>> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("ViesClient");
            var data = await client.GetFromJsonAsync<ViesStatusResponseDto>(CheckStatusUrl, JsonOptions, ct);
            if (data is null)
                return ServiceResult<ViesStatusInfo>.Fail("VIES: prázdná odpověď ze /check-status.");

            // Keys are compared case-sensitively as VIES returns them; a later duplicate code
            // overwrites an earlier one.
            var countryAvail = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (data.Vow?.Countries is not null)
            {
                foreach (var c in data.Vow.Countries)
                {
                    if (c.CountryCode is null) continue;
                    // Only the exact text "Available" counts as available; any other value,
                    // including null, gives false.
                    countryAvail[c.CountryCode] = c.Availability == "Available";
                }
            }

            // A missing vow object yields VowAvailable false and an empty map.
            return ServiceResult<ViesStatusInfo>.Ok(new ViesStatusInfo
            {
                VowAvailable = data.Vow?.Available ?? false,
                CountryAvailability = countryAvail,
            });
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Message}", ex.Message);
            return ServiceResult<ViesStatusInfo>.Fail($"Chyba při načítání stavu VIES: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: a 500-character body becomes its first 200 characters plus "…", 201 in all; maxLen
    /// counts UTF-16 code units.
    /// </summary>
    private static string TruncateForError(string s, int maxLen = 200) =>
        s.Length <= maxLen ? s : s[..maxLen] + "…";

    #region DTO odpovědí (VIES REST API)
    private sealed class ViesCheckVatRequestDto
    {
        [JsonPropertyName("countryCode")] public string CountryCode { get; set; } = "";
        [JsonPropertyName("vatNumber")] public string VatNumber { get; set; } = "";
    }


    /// <summary>
    /// Only valid is non-nullable, so a response without it reads as not valid.
    /// </summary>
    private sealed class ViesCheckVatResponseDto
    {
        [JsonPropertyName("countryCode")] public string? CountryCode { get; set; }
        [JsonPropertyName("vatNumber")] public string? VatNumber { get; set; }
        [JsonPropertyName("requestDate")] public string? RequestDate { get; set; }
        [JsonPropertyName("valid")] public bool Valid { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("address")] public string? Address { get; set; }
        [JsonPropertyName("errorWrappers")] public List<ViesErrorWrapper>? ErrorWrappers { get; set; }
    }

    private sealed class ViesErrorWrapper
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    private sealed class ViesStatusResponseDto
    {
        [JsonPropertyName("vow")] public ViesStatusVow? Vow { get; set; }
    }

    private sealed class ViesStatusVow
    {
        [JsonPropertyName("available")] public bool Available { get; set; }
        [JsonPropertyName("countries")] public List<ViesCountryStatus>? Countries { get; set; }
    }

    private sealed class ViesCountryStatus
    {
        [JsonPropertyName("countryCode")] public string? CountryCode { get; set; }
        [JsonPropertyName("availability")] public string? Availability { get; set; }
    }

    /// <summary>
    /// One static options instance serves both request serialization and response parsing;
    /// case-insensitive matching applies on top of the JsonPropertyName names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };
    #endregion
}
