using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace MelvoVex.Communications.Isds;

using Models;
using MelvoVex.Communications.Common.Diagnostics;

/// <summary>
/// Univerzální SOAP klient pro ISDS datovou schránku.
/// Odesílá SOAP požadavky s Basic Auth na webové služby ISDS.
/// </summary>
internal class IsdsSoapClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDiagnosticCapture _diagnostics;

    public IsdsSoapClient(IHttpClientFactory httpClientFactory, IDiagnosticCapture? diagnostics = null)
    {
        _httpClientFactory = httpClientFactory;
        _diagnostics = diagnostics ?? NullDiagnosticCapture.Instance;
    }

    /// <summary>
    /// Odešle SOAP požadavek na zadaný endpoint a vrací XML odpověď.
    /// </summary>
    /// <param name="targetDbId">Schránka nebo zpráva, které se požadavek týká; bez correlationId slouží jako ID diagnostiky.</param>
    public async Task<XDocument> PostAsync(
        string url, string operationBody, IsdsCredentials credentials,
        CancellationToken cancellationToken = default, string? correlationId = null, string? targetDbId = null)
    {
        correlationId ??= targetDbId;
        var soapEnvelope = BuildSoapEnvelope(operationBody);
        var client = _httpClientFactory.CreateClient("IsdsClient");

        // ISDS expects a UTF-8 text/xml body.
        using var content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = content;

        // Basic auth header built from UTF-8 "login:password" in Base64, attached to every
        // request.
        var authBytes = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.Login}:{credentials.Password}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authBytes);

        using var response = await client.SendAsync(request, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

        // The exchange is captured before any auth or parse check, so failed calls are recorded
        // too.
        await _diagnostics.CaptureAsync(
            "isds", ExtractOperationName(operationBody), correlationId,
            soapEnvelope, responseText,
            new Dictionary<string, string> { ["url"] = url, ["httpStatus"] = ((int)response.StatusCode).ToString() },
            ct: cancellationToken);

        // The auth check comes before parsing because a 401 or 403 body may be empty or not be
        // XML.
        IsdsHttpAuth.ThrowIfAuthFailed(response.StatusCode);

        if (string.IsNullOrWhiteSpace(responseText))
            throw new InvalidOperationException($"ISDS server vrátil prázdnou odpověď (HTTP {(int)response.StatusCode}).");

        try
        {
            return XDocument.Parse(responseText);
        }
        catch (Exception ex)
        {
            // The error text quotes at most the first 500 characters of the response.
            throw new InvalidOperationException($"Nepodařilo se parsovat odpověď ISDS (HTTP {(int)response.StatusCode}): {responseText[..Math.Min(500, responseText.Length)]}", ex);
        }
    }

    /// <summary>
    /// Vytáhne localName první operace z <c>&lt;operationBody&gt;</c> (bez prefixu namespace).
    /// </summary>
    private static string ExtractOperationName(string operationBody)
    {
        // Takes the first tag name with its namespace prefix removed: "<ns:GetListOfSentMessages
        // xmlns..." gives "GetListOfSentMessages".
        var trimmed = operationBody.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] != '<') return "unknown";
        var end = trimmed.IndexOfAny(new[] { ' ', '>', '\r', '\n', '\t' });
        var tag = end > 0 ? trimmed[1..end] : trimmed[1..].TrimEnd('>');
        var colon = tag.IndexOf(':');
        var local = colon >= 0 ? tag[(colon + 1)..] : tag;
        return string.IsNullOrWhiteSpace(local) ? "unknown" : local;
    }

    /// <summary>
    /// Sestaví SOAP envelope pro ISDS (stejný pro WSDL 1.1 i WSDL 2.0/SOAP 1.2).
    /// </summary>
    private static string BuildSoapEnvelope(string operationBody)
    {
        // operationBody is inserted as-is, so callers must build it with XmlEncode or OptElem.
        return $"""
<?xml version="1.0" encoding="utf-8"?>
<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"
               xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"
               xmlns:xsd="http://www.w3.org/2001/XMLSchema">
  <soap:Body>
    {operationBody}
  </soap:Body>
</soap:Envelope>
""";
    }

    /// <summary>
    /// Najde hodnotu elementu v dokumentu (hledá libovolnou úroveň).
    /// </summary>
    public static string? GetValue(XDocument doc, string localName) =>
        doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    /// <summary>
    /// Najde hodnotu elementu v rámci konkrétního rodičovského elementu.
    /// </summary>
    public static string? GetValue(XElement? parent, string localName) =>
        parent?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value
        ?? (parent != null ? parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value : null);

    /// <summary>
    /// Najde všechny elementy s daným localName v dokumentu.
    /// </summary>
    public static IEnumerable<XElement> GetElements(XDocument doc, string localName) =>
        doc.Descendants().Where(e => e.Name.LocalName == localName);

    /// <summary>
    /// Najde všechny elementy s daným localName v rámci rodičovského elementu.
    /// </summary>
    public static IEnumerable<XElement> GetElements(XElement? parent, string localName) =>
        parent?.Descendants().Where(e => e.Name.LocalName == localName) ?? Enumerable.Empty<XElement>();

    /// <summary>
    /// Načte atribut elementu po local name.
    /// </summary>
    public static string? GetAttr(XElement? element, string attrName) =>
        element?.Attribute(attrName)?.Value
        ?? element?.Attributes().FirstOrDefault(a => a.Name.LocalName == attrName)?.Value;

    /// <summary>
    /// Extrahuje stavový kód a zprávu z odpovědi ISDS (dbStatusCode/StatusCode, dbStatusMessage/StatusMessage).
    /// </summary>
    public static (string Code, string Message) GetStatus(XDocument doc)
    {
        return IsdsStatusParser.GetStatus(doc);
    }

    /// <summary>
    /// Ověří, zda status kód odpovídá úspěchu.
    /// </summary>
    public static bool IsSuccess(string? statusCode) => IsdsStatusParser.IsSuccess(statusCode);

    /// <summary>
    /// Accepts the xsd:boolean forms true/false/1/0 in any case; any other value gives null.
    /// </summary>
    public static bool? ParseBool(string? value) => value?.ToLowerInvariant() switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ => null
    };

    /// <summary>
    /// Escapes '&amp;' first so the entities added by the later replacements are not escaped twice.
    /// </summary>
    public static string XmlEncode(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }

    /// <summary>OPTIONAL element s hodnotou; null nebo prázdný řetězec → prázdný string (element se nevytvoří).</summary>
    public static string OptElem(string name, string? value) =>
        !string.IsNullOrEmpty(value) ? $"<{name}>{XmlEncode(value)}</{name}>" : "";

    /// <summary>OPTIONAL element s boolean hodnotou; null → prázdný string.</summary>
    public static string OptElemBool(string name, bool? value) =>
        value.HasValue ? $"<{name}>{(value.Value ? "true" : "false")}</{name}>" : "";
}
