/*
 * Carries a validation request and its outcome, and turns schema validation events into plain
 * error records. Errors and warnings share one Errors list and differ only by the Severity string,
 * from which both counts are derived.
 */
using System.Xml.Schema;

namespace MelvoVex.Communications.Xml.Models;

public class XmlValidateRequest
{
    public string Xml { get; init; } = string.Empty;
    public string Xsd { get; init; } = string.Empty;
    public Dictionary<string, string>? XsdFiles { get; init; }
}

public class XmlValidationResult
{
    public bool Valid { get; init; }
    /// <summary>
    /// Both counts rescan Errors on every access and match the exact strings "Error" and "Warning".
    /// </summary>
    public int ErrorCount => Errors.Count(e => e.Severity == "Error");
    public int WarningCount => Errors.Count(e => e.Severity == "Warning");
    public IReadOnlyList<XmlValidationError> Errors { get; init; } = [];
}

public class XmlValidationError
{
    public int Line   { get; init; }
    public int Column { get; init; }
    public string Severity { get; init; } = "Error"; // "Error" | "Warning"
    public string Message  { get; init; } = string.Empty;

    /// <summary>
    /// Line and Column fall back to 0 when the event has no exception, and every severity other
    /// than Warning becomes "Error".
    /// </summary>
    internal static XmlValidationError FromArgs(ValidationEventArgs e) =>
        new()
        {
            Line     = e.Exception?.LineNumber ?? 0,
            Column   = e.Exception?.LinePosition ?? 0,
            Severity = e.Severity == XmlSeverityType.Warning ? "Warning" : "Error",
            Message  = e.Message
        };
}
