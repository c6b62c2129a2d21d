/*
 * Sends SOAP 1.2 requests to ISDS: each method wraps a caller-built operation fragment in a fixed
 * envelope, adds an HTTP Basic header from the credentials and posts it through the
 * "IsdsVodzClient" named HttpClient. PostAsync and PostStreamingAsync both go through SendAsync,
 * which reads the whole reply into a string, records it with the diagnostics capture, checks for
 * auth failure and parses it into an XDocument. PostDownloadBase64ToFileAsync skips that path and
 * hands the response stream to IsdsSoapBase64Download, which writes the Base64 element to a file.
 * The static helpers below build request fragments and read replies by local name, so callers can
 * ignore namespace prefixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MelvoVex.Communications.Common.Diagnostics;

namespace MelvoVex.Communications.Isds;

/// <summary>
/// SOAP 1.2 klient pro ISDS WebServices.
/// Používá application/soap+xml Content-Type a HTTP Basic auth (login/heslo).
/// </summary>
internal class IsdsSoapClient12
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Never null after construction, because a missing capture is replaced by the null-object
    /// instance, so capture calls need no null checks.
    /// </summary>
    private readonly IDiagnosticCapture _diagnostics;

    /// <summary>
    /// SOAP 1.2 media type; StringContent adds charset=utf-8 to it.
    /// </summary>
    private const string ContentTypeSoap12 = "application/soap+xml";
    /// <summary>
    /// The caller's operation fragment is inserted between this prefix and EnvelopeSuffix without
    /// escaping, so it must already be well-formed XML with its own namespace declarations.
    /// </summary>
    private const string EnvelopePrefix =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\" " +
        "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
        "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
        "<soap12:Body>";
    private const string EnvelopeSuffix = "</soap12:Body></soap12:Envelope>";

    public IsdsSoapClient12(IHttpClientFactory httpClientFactory, IDiagnosticCapture? diagnostics = null)
    {
        _httpClientFactory = httpClientFactory;
        _diagnostics       = diagnostics ?? NullDiagnosticCapture.Instance;
    }

    public async Task<XDocument> PostAsync(
        string url,
        string operationBody,
        Models.IsdsCredentials credentials,
        CancellationToken cancellationToken = default,
        string? correlationId = null)
    {
        // The raw envelope string is also passed on as the diagnostics request text, so the
        // capture shows exactly what was sent.
        var envelope = EnvelopePrefix + operationBody + EnvelopeSuffix;
        using var content = new StringContent(envelope, Encoding.UTF8, ContentTypeSoap12);
        return await SendAsync(url, content, credentials,
            ExtractOperationName(operationBody), envelope, correlationId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streamovaný POST. Obsah <paramref name="source"/> se nenačítá celý do paměti: serializuje se
    /// do požadavku jako Base64 ze streamu (<see cref="IsdsStreamingBase64Content"/>). SOAP obálka je
    /// <paramref name="operationBodyPrefix"/> + zdrojová Base64 + <paramref name="operationBodySuffix"/>.
    /// DIAGNOSTIKA: do capture se ukládá jen obálka; samotné tělo se neukládá.
    /// </summary>
    public async Task<XDocument> PostStreamingAsync(
        string url,
        string operationBodyPrefix,
        Stream source,
        bool ownsSource,
        string operationBodySuffix,
        Models.IsdsCredentials credentials,
        CancellationToken cancellationToken = default,
        string? correlationId = null)
    {
        // The same envelope as PostAsync, split around the streamed Base64 so
        // IsdsStreamingBase64Content can write prefix, encoded source and suffix in that order.
        var prefix = EnvelopePrefix + operationBodyPrefix;
        var suffix = operationBodySuffix + EnvelopeSuffix;

        // Disposing the content at the end of the method also disposes the source stream when
        // ownsSource is true; otherwise the caller keeps ownership.
        using var content = new IsdsStreamingBase64Content(prefix, source, suffix, ownsSource, ContentTypeSoap12);
        var requestCapture = prefix + "…[streamovaný Base64 obsah – neukládá se]…" + suffix;
        return await SendAsync(url, content, credentials, "streaming-upload", requestCapture,
            correlationId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streamovaný POST, jehož odpověď se nečte do paměti: status a Base64 element
    /// <paramref name="base64ElementLocalName"/> se z odpovědi zpracují přímo do <paramref name="outputFilePath"/>.
    /// </summary>
    public async Task<IsdsSoapBase64Download.Result> PostDownloadBase64ToFileAsync(
        string url,
        string operationBody,
        Models.IsdsCredentials credentials,
        string base64ElementLocalName,
        string outputFilePath,
        CancellationToken cancellationToken = default,
        string? correlationId = null)
    {
        var soapEnvelope = EnvelopePrefix + operationBody + EnvelopeSuffix;
        using var content = new StringContent(soapEnvelope, Encoding.UTF8, ContentTypeSoap12);
        // Uses the same named client as SendAsync, so the factory's settings for that name apply
        // to downloads too.
        var httpClient = _httpClientFactory.CreateClient("IsdsVodzClient");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = content;
        // Basic auth value is Base64 of the UTF-8 bytes of "login:password".
        var credsString = credentials.Login + ":" + credentials.Password;
        var credentialsB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(credsString));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentialsB64);

        // ResponseHeadersRead returns once the headers arrive, so the body is never buffered and
        // can be copied to disk as it streams.
        using var httpResponse = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // Checked before the body is touched, so an auth failure throws without creating or
        // writing the output file.
        IsdsHttpAuth.ThrowIfAuthFailed(httpResponse.StatusCode);
        Stream responseStream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _ = httpResponse.IsSuccessStatusCode; // i SOAP Fault může přijít v nechybové odpovědi; rozhoduje XML.
            var result = await IsdsSoapBase64Download.ExtractStatusAndBase64ToFileAsync(
                responseStream,
                base64ElementLocalName,
                outputFilePath,
                cancellationToken).ConfigureAwait(false);
            // Recorded only after extraction succeeds; the response text is a short summary with
            // the status code and file description, while the file path is passed so the capture
            // can reference the written bytes.
            await _diagnostics.CaptureAsync(
                module: "isds",
                operation: ExtractOperationName(operationBody),
                correlationId: correlationId,
                request: soapEnvelope,
                response: "[streamováno do souboru, status=" + result.Code + ", dmFileDescr=" + result.DmFileDescr + "]",
                meta: new Dictionary<string, string>
                {
                    ["url"] = url,
                    ["httpStatus"] = ((int)httpResponse.StatusCode).ToString(),
                    ["outputFilePath"] = outputFilePath
                },
                responseFilePath: outputFilePath,
                responseBytesExtension: ".bin",
                ct: cancellationToken);
            return result;
        }
        finally
        {
            // Runs even when extraction or capture throws, so the connection's stream is always
            // released.
            await responseStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Shared path for PostAsync and PostStreamingAsync; requestCapture is the text to log in place
    /// of the request body, and a null value is logged as a placeholder.
    /// </summary>
    private async Task<XDocument> SendAsync(
        string url,
        HttpContent content,
        Models.IsdsCredentials credentials,
        string operationName,
        string? requestCapture,
        string? correlationId,
        CancellationToken cancellationToken)
    {
        var httpClient = _httpClientFactory.CreateClient("IsdsVodzClient");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = content;

        var credsString     = credentials.Login + ":" + credentials.Password;
        var credentialsB64  = Convert.ToBase64String(Encoding.UTF8.GetBytes(credsString));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentialsB64);

        // POZOR: `.ReadAsStringAsync()` načte CELÉ tělo odpovědi do paměti jako string.
        // Tato cesta slouží jen pro běžné ws2 odpovědi; velké přílohy se stahují přes
        // <see cref="PostDownloadBase64ToFileAsync"/>.
        string responseText;
        // Headers-only completion lets the OutOfMemoryException from the body read below be caught
        // here and reported as a clear error.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        try
        {
            responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OutOfMemoryException oom)
        {
            // Explicitní chyba místo tichého OOM – odpověď je příliš velká pro načtení do paměti.
            throw new InvalidOperationException(
                $"ISDS ws2 odpověď je příliš velká pro načtení do paměti (HTTP {(int)response.StatusCode}). " +
                "Pro VoDZ použijte streamované stahování (Signed*BigMessageDownload / DownloadAttachment).", oom);
        }

        // Capture happens before the auth check, so HTML or error pages returned on bad
        // credentials are still recorded.
        await _diagnostics.CaptureAsync(
            module: "isds",
            operation: operationName,
            correlationId: correlationId,
            request: requestCapture ?? "[streamované tělo – neukládá se]",
            response: responseText,
            meta: new Dictionary<string, string>
            {
                ["url"]       = url,
                ["httpStatus"] = ((int)response.StatusCode).ToString()
            },
            ct: cancellationToken);

        // Při neplatných údajích může ISDS místo SOAP vrátit HTML stránku.
        IsdsHttpAuth.ThrowIfAuthFailed(response.StatusCode);

        // An empty or whitespace body is rejected here so XDocument.Parse is not reached with
        // nothing to parse.
        if (string.IsNullOrWhiteSpace(responseText))
            throw new InvalidOperationException($"ISDS ws2 vrátil prázdnou odpověď (HTTP {(int)response.StatusCode}).");

        try
        {
            return XDocument.Parse(responseText);
        }
        catch (OutOfMemoryException oom)
        {
            // Same message as the read-stage handler, because parsing a huge string can also
            // exhaust memory.
            throw new InvalidOperationException(
                $"ISDS ws2 odpověď je příliš velká pro načtení do paměti (HTTP {(int)response.StatusCode}). " +
                "Pro VoDZ použijte streamované stahování (Signed*BigMessageDownload / DownloadAttachment).", oom);
        }
        catch (Exception ex)
        {
            // The message carries at most the first 500 characters of the body; a 2000-character
            // HTML page contributes only its first 500.
            throw new InvalidOperationException(
                $"Nepodařilo se parsovat odpověď ISDS ws2 (HTTP {(int)response.StatusCode}): " +
                $"{responseText.Substring(0, Math.Min(500, responseText.Length))}", ex);
        }
    }

    /// <summary>
    /// Derives the logged operation name from the first tag of the fragment. Example:
    /// "&lt;ns:GetListOfSentMessages xmlns:ns=…&gt;" stops at the space, giving tag
    /// "ns:GetListOfSentMessages" and local name "GetListOfSentMessages"; "&lt;Foo" with no
    /// delimiter gives "Foo".
    /// </summary>
    private static string ExtractOperationName(string operationBody)
    {
        var s = operationBody.TrimStart();
        // Fragments that are empty or do not start with a tag are logged as "unknown".
        if (s.Length == 0 || s[0] != '<') return "unknown";
        var end   = s.IndexOfAny(new[] { ' ', '>', '\r', '\n', '\t' });
        var tag   = end > 0 ? s.Substring(1, end - 1) : s.Substring(1).TrimEnd('>');
        var colon = tag.IndexOf(':');
        var local = colon >= 0 ? tag.Substring(colon + 1) : tag;
        return string.IsNullOrWhiteSpace(local) ? "unknown" : local;
    }

    // ── XML / SOAP utility ──────────────────────────────────────────────────

    /// <summary>Najde hodnotu prvního elementu s daným local name kdekoli v dokumentu.</summary>
    public static string? GetValue(XDocument doc, string localName)
        => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    /// <summary>Najde hodnotu elementu s daným local name v rámci parenta.</summary>
    public static string? GetValue(XElement? parent, string localName)
        => parent?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value
           ?? parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    /// <summary>Vrátí elementy s daným local name v dokumentu.</summary>
    public static IEnumerable<XElement> GetElements(XDocument doc, string localName)
        => doc.Descendants().Where(e => e.Name.LocalName == localName);

    /// <summary>Vrátí potomky s daným local name v rámci parenta.</summary>
    public static IEnumerable<XElement> GetElements(XElement? parent, string localName)
        => parent?.Descendants().Where(e => e.Name.LocalName == localName) ?? Enumerable.Empty<XElement>();

    /// <summary>Atribut elementu — porovnání podle local name atributu.</summary>
    public static string? GetAttr(XElement? element, string attrName)
        => element?.Attribute(attrName)?.Value
           ?? element?.Attributes().FirstOrDefault(a => a.Name.LocalName == attrName)?.Value;

    /// <summary>Status {dbStatus} bez ohledu na namespace.</summary>
    public static (string Code, string Message) GetStatus(XDocument doc)
        => IsdsStatusParser.GetStatus(doc);

    /// <summary>
    /// Delegates to IsdsStatusParser, which accepts only the exact string "0000", so pass the
    /// already trimmed code from GetStatus.
    /// </summary>
    public static bool IsSuccess(string statusCode) => IsdsStatusParser.IsSuccess(statusCode);

    /// <summary>XML-escape pro text obsahu elementu.</summary>
    public static string XmlEncode(string value)
    {
        // Null and empty both give an empty string, so callers may pass null.
        if (string.IsNullOrEmpty(value)) return "";
        // "&" must be replaced first: otherwise the "&" of "&lt;" produced for "a<b" would be
        // escaped again into "&amp;lt;".
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }

    /// <summary>
    /// Null or empty values omit the element entirely instead of sending an empty one; the element
    /// name itself is not escaped.
    /// </summary>
    public static string OptElem(string name, string? value)
        => string.IsNullOrEmpty(value) ? "" : $"<{name}>{XmlEncode(value)}</{name}>";

    /// <summary>
    /// Writes the lowercase "true"/"false" forms accepted by xsd:boolean; null omits the element.
    /// </summary>
    public static string OptElemBool(string name, bool? value)
        => !value.HasValue ? "" : $"<{name}>{(value.Value ? "true" : "false")}</{name}>";
}
