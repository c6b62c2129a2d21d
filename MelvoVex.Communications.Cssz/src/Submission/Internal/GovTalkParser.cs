using System;
using System.Text;
using System.Xml.Linq;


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


/// <summary>
/// Reads a GovTalk reply: MessageDetails (Qualifier, Function, CorrelationID, GatewayTimestamp,
/// PollInterval), GovTalkErrors/Error (RaisedBy, Number, Type, Text), GatewayAdditions/VrepTimestamp@valid
/// and the czXMLCl Message in Body (Header/Timestamp, Header/Result, encrypted Body with the protocol).
/// Elements are matched by local name.
/// </summary>
internal static class GovTalkParser
{
    /// <summary>Throws when the text is not a GovTalk envelope (e.g. an HTML error page).</summary>
    public static GovTalkParsedResponse ParseXml(string xml)
    {
        var root = XDocument.Parse(xml).Root;
        if (root is null || root.Name.LocalName != "GovTalkMessage")
            throw new InvalidOperationException($"Odpověď ČSSZ není GovTalk zpráva: {xml[..Math.Min(200, xml.Length)]}");

        var details = Child(Child(root, "Header"), "MessageDetails");
        var pollInterval = Child(details, "PollInterval");
        var govTalkDetails = Child(root, "GovTalkDetails");
        var error = Child(Child(govTalkDetails, "GovTalkErrors"), "Error");

        var parsed = new GovTalkParsedResponse
        {
            CorrelationId = NullIfEmpty(Child(details, "CorrelationID")?.Value.Trim()),
            Function = Child(details, "Function")?.Value.Trim(),
            Qualifier = Child(details, "Qualifier")?.Value.Trim(),
            GatewayTimestamp = Child(details, "GatewayTimestamp")?.Value.Trim(),
            PollIntervalRaw = pollInterval is null ? null : (string?)pollInterval.Attribute("Interval") ?? pollInterval.Value.Trim(),
            ErrNumber = Child(error, "Number")?.Value.Trim(),
            ErrText = Child(error, "Text")?.Value.Trim(),
            ErrRaisedBy = Child(error, "RaisedBy")?.Value.Trim(),
            ErrType = Child(error, "Type")?.Value.Trim(),
            VrepTimestampValid = IsYes((string?)Child(Child(govTalkDetails, "GatewayAdditions"), "VrepTimestamp")?.Attribute("valid")),
        };

        var message = Child(Child(root, "Body"), "Message");
        if (message is not null)
            parsed.CsszMessage = ParseMessage(message);
        return parsed;
    }

    private static CsszParsedMessage ParseMessage(XElement message)
    {
        var header = Child(message, "Header");
        var timestamp = Child(header, "Timestamp");
        var result = Child(header, "Result");
        var body = Child(message, "Body");

        var parsed = new CsszParsedMessage
        {
            TimestampDate = (string?)timestamp?.Attribute("date"),
            TimestampTime = (string?)timestamp?.Attribute("time"),
            SignatureValid = IsYes((string?)timestamp?.Attribute("signatureValid")),
            ResultType = (string?)result?.Attribute("type"),
            CountTotal = (int?)result?.Attribute("total"),
            CountErrors = (int?)result?.Attribute("errors"),
            CountWarn = (int?)result?.Attribute("warnings"),
            MainErrNum = NullIfEmpty((string?)result?.Attribute("mainErrorNumber")),
            MainErrMsg = NullIfEmpty((string?)result?.Attribute("mainErrorMessage")),
            RawXml = message.ToString(SaveOptions.DisableFormatting),
        };

        if (!string.IsNullOrWhiteSpace(body?.Value))
        {
            parsed.EncryptedResponseData = Convert.FromBase64String(body.Value.Trim());
            // The protocol is encrypted for the sender's certificate; without its key decryption
            // throws, so the reply is not taken as a result.
            var protocol = CsszMessageCrypto.DecryptAndDecompress(parsed.EncryptedResponseData);
            if (protocol.Length > 0)
                parsed.RawXml = Encoding.UTF8.GetString(protocol);
        }
        return parsed;
    }

    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    private static bool IsYes(string? value) => value is "yes" or "true" or "1";

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
