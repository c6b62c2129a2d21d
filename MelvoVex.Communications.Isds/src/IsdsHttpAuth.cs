/*
 * Maps HTTP 401 and 403 to Czech error texts, which ThrowIfAuthFailed raises as
 * InvalidOperationException.
 */
using System.Net;

namespace MelvoVex.Communications.Isds;

/// <summary>
/// Rozpozná chyby přihlášení k ISDS podle HTTP stavu odpovědi.
/// </summary>
internal static class IsdsHttpAuth
{
    /// <summary>
    /// Every other status, server errors included, yields null and is not thrown.
    /// </summary>
    public static string? DescribeAuthFailure(HttpStatusCode statusCode) =>
        statusCode switch
        {
            HttpStatusCode.Unauthorized => "Neplatné přihlašovací údaje k datové schránce (uživatelské jméno nebo heslo).",
            HttpStatusCode.Forbidden => "Přístup k ISDS byl odepřen (HTTP 403).",
            _ => null,
        };

    public static void ThrowIfAuthFailed(HttpStatusCode statusCode)
    {
        var msg = DescribeAuthFailure(statusCode);
        if (msg != null) throw new InvalidOperationException(msg);
    }
}
