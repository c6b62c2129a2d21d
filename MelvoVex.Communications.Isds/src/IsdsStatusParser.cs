/*
 * Turns a parsed ISDS reply into a (code, message) pair and formats it for errors. A SOAP Fault
 * anywhere in the document takes precedence, then the first dbStatus or dmStatus element; replies
 * with neither get synthetic codes such as HTTP_HTML or NO_STATUS, so callers always receive
 * non-empty values.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace MelvoVex.Communications.Isds;

internal static class IsdsStatusParser
{
    /// <summary>
    /// Exact ordinal match with no trimming.
    /// </summary>
    public static bool IsSuccess(string statusCode) => statusCode == "0000";

    public static (string Code, string Message) GetStatus(XDocument doc)
    {
        // 1) SOAP Fault má prioritu.
        var fault = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
        // The lookups cover both SOAP 1.1 (faultcode/faultstring) and SOAP 1.2 (Code/Value,
        // Reason/Text) fault layouts.
        if (fault != null)
        {
            var faultCode = FirstLocalValue(fault, "faultcode") ?? FirstLocalValue(fault, "Value") ?? "SOAP_FAULT";
            var message = FirstLocalValue(fault, "faultstring")
                          ?? FirstLocalValue(fault, "Text")
                          ?? FirstLocalValue(fault, "Reason")
                          ?? fault.Value;
            if (string.IsNullOrWhiteSpace(message)) message = "SOAP Fault bez detailu";
            // The prefix is removed from the code, so "soap:Server" becomes "Server".
            return (NormalizeCode(faultCode, "SOAP_FAULT"), message.Trim());
        }

        // 2) Standardní ISDS odpověď.
        var root = doc.Descendants().FirstOrDefault(e => e.Name.LocalName is "dbStatus" or "dmStatus");
        // Without a status element, an HTML page or DOCTYPE in the document is reported separately
        // from other unexpected XML.
        if (root == null)
        {
            var rootName = doc.Root?.Name.LocalName ?? "?";
            var all = doc.ToString();
            if (all.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
                all.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
            {
                return ("HTTP_HTML", "ISDS vrátil HTML místo SOAP odpovědi. Často jde o neplatné přihlášení, výpadek služby, proxy nebo špatnou URL.");
            }
            return ("NO_STATUS", "Odpověď ISDS neobsahuje dbStatus/dmStatus (root=" + rootName + ").");
        }

        // Matching on the name suffix covers both dbStatusCode and dmStatusCode.
        var code = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName.EndsWith("StatusCode", StringComparison.Ordinal))
            ?.Value?.Trim() ?? "";
        var msg = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName.EndsWith("StatusMessage", StringComparison.Ordinal))
            ?.Value?.Trim() ?? "";

        // Only a status with both parts empty counts as NO_STATUS; a single missing part is filled
        // with a placeholder.
        if (code.Length == 0 && msg.Length == 0)
            return ("NO_STATUS", "Element dbStatus/dmStatus je prázdný.");
        if (code.Length == 0) code = "UNKNOWN";
        if (msg.Length == 0) msg = "(bez StatusMessage)";
        return (code, msg);
    }

    /// <summary>
    /// Examples: ("1234", "Chyba") gives "ISDS 1234: Chyba", ("", "Chyba") gives "ISDS: Chyba",
    /// ("1234", "") gives "ISDS 1234".
    /// </summary>
    public static string FormatError(string code, string message, string prefix = "ISDS")
    {
        code = code?.Trim() ?? "";
        message = message?.Trim() ?? "";
        if (code.Length == 0 && message.Length == 0) return prefix + ": neznámá chyba (prázdný status)";
        if (code.Length == 0) return prefix + ": " + message;
        if (message.Length == 0) return prefix + " " + code;
        return prefix + " " + code + ": " + message;
    }

    /// <summary>
    /// Unformatted XML cut to maxLen characters with "…" appended; a failing serialization returns
    /// a fixed text instead of throwing.
    /// </summary>
    public static string SoapSnippet(XDocument doc, int maxLen = 800)
    {
        try
        {
            var s = doc.ToString(SaveOptions.DisableFormatting);
            return s.Length <= maxLen ? s : s.Substring(0, maxLen) + "…";
        }
        catch
        {
            return "(SOAP snippet nedostupný)";
        }
    }

    private static string? FirstLocalValue(XElement parent, string localName)
        => parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim();

    private static string NormalizeCode(string code, string fallback)
    {
        code = code.Trim();
        if (code.Length == 0) return fallback;
        var colon = code.LastIndexOf(':');
        // A trailing colon is kept as is: "abc:" stays "abc:" because nothing follows it.
        if (colon >= 0 && colon < code.Length - 1)
            code = code[(colon + 1)..].Trim();
        return code.Length == 0 ? fallback : code;
    }
}
