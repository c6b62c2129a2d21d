using System;


namespace MelvoVex.Communications.Cssz.Submission.Internal;


/// <summary>
/// Structured result of a GovTalk response envelope.
/// </summary>
internal sealed class GovTalkParsedResponse
{
    public string? CorrelationId { get; set; }
    public string? Function { get; set; }
    public string? Qualifier { get; set; }
    public string? GatewayTimestamp { get; set; }

    /// <summary>Raw "Interval" value from PollInterval element.</summary>
    public string? PollIntervalRaw { get; set; }

    /// <summary>
    /// Recommended poll interval: minimum 30 s, default 300 s (5 min).
    /// </summary>
    public int PollIntervalSeconds
    {
        get
        {
            // A missing or non-numeric interval, including null, falls back to 300 s.
            if (!int.TryParse(PollIntervalRaw, out int v)) return 300;
            // Values below 30, including zero and negatives, are raised to 30; e.g. "10" gives 30
            // and "600" stays 600.
            return Math.Max(v, 30); // never poll faster than every 30 s
        }
    }

    public string? ErrNumber { get; set; }
    public string? ErrText { get; set; }
    public string? ErrRaisedBy { get; set; }
    public string? ErrType { get; set; }

    public bool VrepTimestampValid { get; set; }

    public CsszParsedMessage? CsszMessage { get; set; }

    /// <summary>Processing is done when GovTalk indicates the result is ready.</summary>
    public bool IsProcessingDone => Function == "submit" && Qualifier == "response"
                                 || Function == "submit" && Qualifier == "error" && !string.IsNullOrEmpty(CorrelationId)
                                 || Function == "delete" && Qualifier == "response";
    /// <summary>Delete was successful.</summary>
    public bool IsDeleteDone => Function == "delete" && Qualifier == "response";
}


/// <summary>Parsed czXMLCl Message embedded inside GovTalk Body.</summary>
internal sealed class CsszParsedMessage
{
    public string? TimestampDate { get; set; }
    public string? TimestampTime { get; set; }
    public bool    SignatureValid { get; set; }
    public string? ResultType { get; set; }
    public string? RawXml { get; set; }

    // Counts and main error
    public int?    CountTotal    { get; set; }
    public int?    CountErrors   { get; set; }
    public int?    CountWarn     { get; set; }
    public string? MainErrNum    { get; set; }
    public string? MainErrMsg    { get; set; }

    // Encrypted response data
    public byte[]? EncryptedResponseData { get; set; }
}
