/*
 * Builds GovTalk request envelopes as UTF-8 bytes by loading fixed XML templates and filling in
 * their elements. BuildCsszMessage creates the inner czXMLCl Message from a caller's Base64
 * signature and body, and BuildSubmitRequest embeds those bytes as the GovTalk Body. Poll and
 * delete envelopes carry no body. Each public builder loads a fresh template, sets MessageDetails,
 * keeps or removes Keys through SetVs, and drops SenderDetails before serializing.
 */
using System;
using System.Text;
using System.Xml;


namespace MelvoVex.Communications.Cssz.Submission.Internal;


/// <summary>Builds SENT/POLL/DELETE GovTalk envelopes from template strings.</summary>
internal static class GovTalkBuilder
{
    private const string GtNs = "http://www.govtalk.gov.uk/CM/envelope";
    private const string CzNs = "http://www.cssz.cz/XMLSchema/envelope";
    private const string DtNs = "urn:schemas-microsoft-com:datatypes";


    /// <summary>
    /// Builds the czXMLCl CSSZ message element to embed inside GovTalk Body.
    /// </summary>
    public static byte[] BuildCsszMessage(string eType, string signatureBase64, string bodyBase64,
                                          string appName = "MelvoVex.FComm", string appVersion = "1.0")
    {
        var doc = new XmlDocument();

        // eType, appName and appVersion land inside double-quoted attributes, so they pass through
        // EscapeXml before being spliced into the markup.
        doc.LoadXml($"""
            <?xml version="1.0" encoding="utf-8" ?>
            <Message xmlns="{CzNs}" version="1.2" eType="{EscapeXml(eType)}">
              <Header>
                <Signature xmlns:dt="{DtNs}" dt:dt="bin.base64"></Signature>
                <Vendor productName="{EscapeXml(appName)}" version="{EscapeXml(appVersion)}" />
              </Header>
              <Body xmlns:dt="{DtNs}" encrypted="yes" contentEncoding="gzip" dt:dt="bin.base64"></Body>
            </Message>
            """);

        // Use XPath local-name() to avoid namespace prefix traps
        var sigNode  = doc.SelectSingleNode("//*[local-name()='Signature']")!;
        var bodyNode = doc.SelectSingleNode("//*[local-name()='Body']")!;
        // InnerText stores the Base64 strings as text content, so they are escaped on output
        // rather than parsed as markup.
        sigNode.InnerText  = signatureBase64;
        bodyNode.InnerText = bodyBase64;

        // Only the root element's OuterXml is returned, without the XML declaration, because
        // BuildSubmitRequest parses these bytes as element content.
        return Encoding.UTF8.GetBytes(doc.DocumentElement!.OuterXml);
    }

    /// <summary>
    /// Builds a SENT (Submit) GovTalk envelope.
    /// </summary>
    public static byte[] BuildSubmitRequest(
        string className,          // e.g. "CSSZ_HPN"
        string? vs,                // Variable symbol, not used for CSSZ_HPN
        byte[] csszMsgBytes)       // Pre-built czXMLCl bytes (with embedded Base64 signature + body)
    {
        var doc = LoadGovTalkTemplate();

        // Submit sends an empty CorrelationID, while poll and delete take one as a parameter.
        SetMessageDetails(doc, className, qualifier: "request", function: "submit", correlationId: "");
        SetVs(doc, className, vs);
        RemoveNode(doc, "//*[local-name()='SenderDetails']");

        // Inject czXMLCl Message as the Body content
        var bodyNode = doc.SelectSingleNode("//*[local-name()='GovTalkMessage']/*[local-name()='Body']")!;
        // InnerXml parses the string as a fragment and throws XmlException if it is not
        // well-formed. The embedded Message keeps its own xmlns, so it stays in the CSSZ
        // namespace, not the GovTalk one.
        bodyNode.InnerXml = System.Text.Encoding.UTF8.GetString(csszMsgBytes);

        return SerializeToUtf8(doc);
    }

    /// <summary>
    /// Builds a POLL GovTalk envelope — request for a processing result.
    /// </summary>
    public static byte[] BuildPollRequest(
        string className, string correlationId, string? vs)
    {
        var doc = LoadGovTalkTemplate();
        // A poll pairs qualifier "poll" with function "submit". GovTalkParser then treats a reply
        // of submit/response as finished processing.
        SetMessageDetails(doc, className, qualifier: "poll", function: "submit", correlationId: correlationId);
        SetVs(doc, className, vs);
        RemoveNode(doc, "//*[local-name()='SenderDetails']");

        return SerializeToUtf8(doc);
    }

    /// <summary>
    /// Builds a DELETE GovTalk envelope — removes the result from the gateway.
    /// </summary>
    public static byte[] BuildDeleteRequest(
        string className, string correlationId, string? vs)
    {
        var doc = LoadGovTalkTemplate();
        // Delete uses function "delete". A delete/response reply is what GovTalkParser reports as
        // IsDeleteDone.
        SetMessageDetails(doc, className, qualifier: "request", function: "delete", correlationId: correlationId);
        SetVs(doc, className, vs);
        RemoveNode(doc, "//*[local-name()='SenderDetails']");

        return SerializeToUtf8(doc);
    }

    // --- Helpers ---

    private static void SetMessageDetails(XmlDocument doc, string className,
        string qualifier, string function, string correlationId)
    {
        // Each lookup takes the first match in document order and assumes the template contains
        // the element. The ! operator turns a missing node into a NullReferenceException.
        doc.SelectSingleNode("//*[local-name()='Class']")!.InnerText = className;
        doc.SelectSingleNode("//*[local-name()='Qualifier']")!.InnerText = qualifier;
        doc.SelectSingleNode("//*[local-name()='Function']")!.InnerText = function;
        doc.SelectSingleNode("//*[local-name()='CorrelationID']")!.InnerText = correlationId;
    }

    private static void SetVs(XmlDocument doc, string className, string? vs)
    {
        // Keys survive only for a non-CSSZ_HPN class with a non-blank vs. For example,
        // ("CSSZ_HPN", "123") removes Keys, and so does ("OTHER", "  ").
        bool isCsszHpn = string.Equals(className, "CSSZ_HPN", StringComparison.OrdinalIgnoreCase);
        bool hasVs = !string.IsNullOrWhiteSpace(vs);

        if (!isCsszHpn && hasVs)
        {
            var varNode = doc.SelectSingleNode("//*[local-name()='Key' and @Type='vars']");
            // vs is written exactly as given, with no trimming.
            varNode!.InnerText = vs!;
        }
        else
        {
            RemoveNode(doc, "//*[local-name()='Keys']");
        }
    }

    /// <summary>
    /// A new document is parsed on every call because the builders mutate it in place.
    /// </summary>
    private static XmlDocument LoadGovTalkTemplate()
    {
        var doc = new XmlDocument();
        doc.LoadXml("""
            <?xml version="1.0" encoding="utf-8" ?>
            <GovTalkMessage xmlns="http://www.govtalk.gov.uk/CM/envelope">
              <EnvelopeVersion>2.0</EnvelopeVersion>
              <Header>
                <MessageDetails>
                  <Class>unknown_class</Class>
                  <Qualifier>request</Qualifier>
                  <Function>submit</Function>
                  <CorrelationID/>
                </MessageDetails>
                <SenderDetails>
                  <IDAuthentication>
                    <SenderID></SenderID>
                    <Authentication><Method>MD5</Method><Value></Value></Authentication>
                  </IDAuthentication>
                  <EmailAddress></EmailAddress>
                </SenderDetails>
              </Header>
              <GovTalkDetails>
                <Keys><Key Type="vars"></Key></Keys>
                <GatewayAdditions>
                  <Flags><TimestampVersion>xmldsig</TimestampVersion></Flags>
                </GatewayAdditions>
              </GovTalkDetails>
              <Body></Body>
            </GovTalkMessage>
            """);
        return doc;
    }

    private static void RemoveNode(XmlDocument doc, string xpath)
    {
        // Only the first match is removed. A missing node is ignored, so calling this again on an
        // already removed element does nothing.
        var node = doc.SelectSingleNode(xpath);
        if (node != null)
            node.ParentNode?.RemoveChild(node);
    }

    /// <summary>
    /// The document's OuterXml keeps the template's utf-8 declaration, which matches the encoding
    /// of the returned bytes.
    /// </summary>
    private static byte[] SerializeToUtf8(XmlDocument doc)
        => Encoding.UTF8.GetBytes(doc.OuterXml);

    /// <summary>
    /// Escapes only &amp;, &lt; and the double quote, which covers text placed inside a
    /// double-quoted attribute.
    /// </summary>
    private static string EscapeXml(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;");
}
