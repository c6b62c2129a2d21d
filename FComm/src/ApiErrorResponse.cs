/*
 * Builds the uniform failure payload for REST endpoints as an anonymous object. The object always
 * has success set to false, plus error, errorCode, errorMessage and correlationId. A missing code
 * or message is parsed from a prefixed error text, then given a default. One case about a missing
 * attachment is rewritten to a fixed hint. The generic overload sends a ServiceResult down the
 * same path.
 */
using System.Text.RegularExpressions;
using MelvoVex.Communications.Common;

namespace FComm;

/// <summary>
/// Jednotný chybový objekt pro REST endpointy: success/error/errorCode/errorMessage/correlationId.
/// </summary>
public static class ApiErrorResponse
{
    /// <summary>
    /// Matches texts like "UploadAttachment E17: timeout", which gives code "E17" and message
    /// "timeout". The code is any run of characters without whitespace.
    /// </summary>
    private static readonly Regex PrefixedError = new(
        @"^(?<prefix>ISDS(?:\s+VoDZ)?|DownloadAttachment|CreateBigMessage|UploadAttachment)\s+(?<code>\S+):\s*(?<msg>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static object Create(
        string error,
        string? errorCode = null,
        string? errorMessage = null,
        string? correlationId = null)
    {
        var fullError = string.IsNullOrWhiteSpace(error) ? "Neznámá chyba" : error.Trim();
        var code = errorCode?.Trim() ?? "";
        var msg = errorMessage?.Trim() ?? "";

        // Parsing runs only when a caller value is missing, and each parsed part fills only its
        // own empty slot.
        if (code.Length == 0 || msg.Length == 0)
        {
            var m = PrefixedError.Match(fullError);
            if (m.Success)
            {
                if (code.Length == 0)
                    code = m.Groups["code"].Value;
                if (msg.Length == 0)
                    msg = m.Groups["msg"].Value.Trim();
            }
        }

        if (msg.Length == 0)
            msg = fullError;

        if (code.Length == 0)
            code = "ERROR";

        // By this point code is never empty. So a match on the message text alone sets code to
        // 2032 only when code was "ERROR". fullError is rebuilt so that all three fields agree.
        if (code == "2032" || msg.Contains("neobsahuje žádnou přílohu", StringComparison.OrdinalIgnoreCase))
        {
            msg = "Datová zpráva neobsahuje žádnou přílohu. Pokud přílohu ve formuláři vidíte, soubor se " +
                  "přesto nepodařilo načíst z disku. Častá příčina: speciální (nezlomitelné) mezery v názvu " +
                  "– typicky u data „17. 7. 2026“ z telefonu nebo skeneru. Přejmenujte soubor " +
                  "(obyčejné mezery) a přidejte přílohu znovu.";
            if (code.Length == 0 || code == "ERROR")
                code = "2032";
            fullError = $"ISDS {code}: {msg}";
        }

        // Without a caller id, a new id is the first 12 hex digits of a GUID without dashes.
        var cid = string.IsNullOrWhiteSpace(correlationId)
            ? Guid.NewGuid().ToString("N")[..12]
            : correlationId.Trim();

        return new
        {
            success = false,
            error = fullError,
            errorCode = code,
            errorMessage = msg,
            correlationId = cid,
        };
    }

    /// <summary>
    /// No message is passed here, so the message is parsed from result.Error or falls back to the
    /// whole error text.
    /// </summary>
    public static object Create<T>(ServiceResult<T> result, string? correlationId = null)
        => Create(result.Error!, result.ErrorCode, correlationId: correlationId);
}
