/*
 * Sends payment-order files to the Fio REST API and fetches account statements through the named
 * "FioClient" client. An import posts the file as multipart form data and turns the XML reply into
 * sectioned key=value text. The three statement calls each build a URL path around the escaped
 * token and share GetRawAsync for the GET. Unsuccessful status codes, and HttpRequestExceptions
 * that carry a status, become messages through BuildHttpErrorMessage. Other exceptions are logged
 * and returned as their message, so no public method lets an exception escape. Calls share no
 * mutable state.
 */
using System.Xml.Linq;
using MelvoVex.Communications.Common;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Fio;

public class FioService : IFioService
{
    /// <summary>
    /// Appended after every message value, including the last, so messages A and B become "A||B||".
    /// </summary>
    private const string cMsgSeparator = "||";
    private const string cUrlImport    = "import/";
    private const string cUrlPeriods   = "periods/";
    private const string cUrlLast      = "last/";
    private const string cUrlSetLastDate = "set-last-date/";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<FioService> _logger;

    public FioService(IHttpClientFactory httpClientFactory, ILogger<FioService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<FioImportResult> ImportPaymentOrderAsync(
        string filePath, string fileFormat, string token,
        CancellationToken ct = default)
    {
        // A missing file fails at once with an empty StatusCode, and no request is sent.
        if (!File.Exists(filePath))
            return new FioImportResult { FioOk = false, Error = "Soubor s příkazem k úhradě nebyl nalezen", StatusCode = "" };

        var client = _httpClientFactory.CreateClient("FioClient");

        try
        {
            // The stream must stay open until PostAsync finishes, because StreamContent reads from
            // it while sending; the using scope covers the whole request for that reason.
            await using var fileStream = File.OpenRead(filePath);
            using var content = new MultipartFormDataContent();
            var fileContent = new StreamContent(fileStream);
            content.Add(fileContent, "file", Path.GetFileName(filePath));

            // Format and token are escaped as query values; the logged copy below replaces the
            // token with *** so it never reaches the log.
            var url = $"{cUrlImport}?type={Uri.EscapeDataString(fileFormat)}&token={Uri.EscapeDataString(token)}";

            _logger.LogDebug("Fio import: POST {Url}", $"{cUrlImport}?type={fileFormat}&token=***");
            var response = await client.PostAsync(url, content, ct);
            // The body is read before the status check so that an error response can still supply
            // detail, and it is decoded as UTF-8 whatever charset the response declares.
            var responseBytes = await response.Content.ReadAsByteArrayAsync(ct);
            var responseXml = System.Text.Encoding.UTF8.GetString(responseBytes);

            if (!response.IsSuccessStatusCode)
            {
                return new FioImportResult
                {
                    FioOk = false,
                    StatusCode = ((int)response.StatusCode).ToString(),
                    Error = BuildHttpErrorMessage(response.StatusCode, responseXml)
                };
            }

            // Error has no initializer, so it is null on success, while StatusCode stays "".
            return new FioImportResult
            {
                FioOk = true,
                ResponseText = BuildCompatText(responseXml)
            };
        }
        catch (HttpRequestException ex) when (ex.StatusCode.HasValue)
        {
            return new FioImportResult
            {
                FioOk = false,
                StatusCode = ((int)ex.StatusCode.Value).ToString(),
                Error = BuildHttpErrorMessage(ex.StatusCode.Value, ex.Message)
            };
        }
        catch (Exception ex)
        {
            // This catch also handles timeouts and cancellation through ct, since those exceptions
            // carry no status code. The caller gets a failure result instead of an exception, and
            // StatusCode stays "".
            _logger.LogError(ex, "Fio import: neočekávaná chyba");
            return new FioImportResult { FioOk = false, Error = ex.Message };
        }
    }

    public async Task<ServiceResult<string>> GetTransactionsAsync(
        string token, string dateFrom, string dateTo, string fileFormat,
        CancellationToken ct = default)
    {
        // Only the token is escaped. dateFrom, dateTo and fileFormat go into the path raw, so they
        // must already be path-safe, giving periods/{token}/{from}/{to}/transactions.{format}.
        var url = $"{cUrlPeriods}{Uri.EscapeDataString(token)}/{dateFrom}/{dateTo}/transactions.{fileFormat}";
        return await GetRawAsync(url, ct);
    }

    public async Task<ServiceResult<string>> GetLastTransactionsAsync(
        string token, string fileFormat,
        CancellationToken ct = default)
    {
        var url = cUrlLast + Uri.EscapeDataString(token) + "/transactions." + fileFormat;
        return await GetRawAsync(url, ct);
    }

    public async Task<ServiceResult<string>> SetLastDateAsync(
        string token, string date,
        CancellationToken ct = default)
    {
        // Produces set-last-date/{token}/{date}/ with a trailing slash, while the other two paths
        // end in the file extension.
        var url = $"{cUrlSetLastDate}{Uri.EscapeDataString(token)}/{date}/";
        return await GetRawAsync(url, ct);
    }

    private async Task<ServiceResult<string>> GetRawAsync(string url, CancellationToken ct)
    {
        // Each URL is relative and is resolved against the client's BaseAddress.
        var client = _httpClientFactory.CreateClient("FioClient");

        try
        {
            var response = await client.GetAsync(url, ct);
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            var body = await reader.ReadToEndAsync(ct);

            // On failure the message is prefixed with "HTTP n: " and then the text chosen by
            // BuildHttpErrorMessage.
            if (!response.IsSuccessStatusCode)
                return ServiceResult<string>.Fail($"HTTP {(int)response.StatusCode}: {BuildHttpErrorMessage(response.StatusCode, body)}");

            return ServiceResult<string>.Ok(body);
        }
        catch (HttpRequestException ex) when (ex.StatusCode.HasValue)
        {
            return ServiceResult<string>.Fail($"HTTP {(int)ex.StatusCode.Value}: {BuildHttpErrorMessage(ex.StatusCode.Value, ex.Message)}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fio GET: neočekávaná chyba, URL: {Url}", url[..(url.IndexOf('/') + 1)] + "***");
            return ServiceResult<string>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Statuses 409 and 500 get fixed texts and drop the detail. Any other status includes its
    /// number and the detail, so 404 with body "x" gives the generic text ending "(HTTP 404): x".
    /// </summary>
    private static string BuildHttpErrorMessage(System.Net.HttpStatusCode statusCode, string detail) =>
        statusCode switch
        {
            System.Net.HttpStatusCode.Conflict           => "Doporučený interval mezi jednotlivými pokusy o odeslání příkazů je 30 sekund.",
            System.Net.HttpStatusCode.InternalServerError => "Token pro komunikaci přes FIO API neexistuje nebo není aktivní.",
            _                                            => $"Chyba komunikace s Fio API (HTTP {(int)statusCode}): {detail}"
        };

    /// <summary>
    /// When the XML parses, the output starts with a [result] header, then an [ordersDetails]
    /// section if that element exists. It always ends with [responseImport] and the raw XML on an
    /// "xml=" line, which can span several lines if the XML does.
    /// </summary>
    private static string BuildCompatText(string responseXml)
    {
        var sb = new System.Text.StringBuilder();

        try
        {
            // If parsing throws, nothing has been appended yet, so the text holds only the raw XML
            // section. A later exception keeps whatever sections were already written.
            var doc = XDocument.Parse(responseXml);
            var root = doc.Root;

            sb.AppendLine("[result]");
            var resultNode = root?.Element("result");
            if (resultNode is not null)
            {
                AppendSingleNode(sb, resultNode, "errorCode");
                AppendSingleNode(sb, resultNode, "idInstruction");
                AppendSingleNode(sb, resultNode, "status");
                AppendMultiNode(sb, resultNode, "message");
            }

            var detailsNode = root?.Element("ordersDetails");
            if (detailsNode is not null)
            {
                sb.AppendLine("[ordersDetails]");
                AppendOrdersDetails(sb, detailsNode);
            }
        }
        catch
        {
            // Pokud jsou sekce failed, ponecháme alespoň úplný xml
        }

        sb.AppendLine("[responseImport]");
        sb.AppendLine("xml=" + responseXml);

        return sb.ToString();
    }

    private static void AppendSingleNode(System.Text.StringBuilder sb, XElement parent, string nodeName)
    {
        // Element returns only the first matching child, and Value joins all descendant text, so
        // nested markup is flattened.
        var node = parent.Element(nodeName);
        if (node is not null)
        {
            sb.AppendLine(nodeName + "=" + node.Value);
        }
    }

    private static void AppendMultiNode(System.Text.StringBuilder sb, XElement parent, string nodeName)
    {
        // Every child adds at least the separator, so even one empty message is written as
        // "message=||".
        string sVal = "";
        foreach (var child in parent.Elements(nodeName))
        {
            sVal += child.Value + cMsgSeparator;
        }

        if (sVal.Length > 0)
        {
            sb.AppendLine(nodeName + "=" + sVal);
        }
    }

    private static void AppendOrdersDetails(System.Text.StringBuilder sb, XElement element)
    {
        // Walks the tree recursively. Non-message elements are descended into, and a message
        // element's own children are never searched.
        foreach (var item in element.Elements())
        {
            if (item.Name.LocalName == "message")
            {
                var errorCode = item.Attribute("errorCode")?.Value;
                // Messages whose errorCode attribute is missing, empty or "0" are skipped
                // entirely.
                if (!string.IsNullOrEmpty(errorCode) && errorCode != "0")
                {
                    // Najdi nejbližší předchozí atribut 'id'
                    string id = "";
                    // The id search starts at the message's parent and stops at the ordersDetails
                    // element without checking it; if no ancestor has an id, the key is plain
                    // "message".
                    var parent = item.Parent;
                    while (parent != null && parent.Name.LocalName != "ordersDetails")
                    {
                        var attId = parent.Attribute("id")?.Value;
                        if (!string.IsNullOrEmpty(attId))
                        {
                            id = attId;
                            break;
                        }
                        parent = parent.Parent;
                    }

                    var key = "message" + id;
                    // Searches the built text so that several messages for the same id are merged
                    // into one line; only lines after the [ordersDetails] header count, so a
                    // message without an id never joins the [result] section's message line.
                    var currentText = sb.ToString();
                    
                    // AppendLine ends each line with Environment.NewLine, so the key is looked up
                    // after that.
                    var newLine = Environment.NewLine;
                    // Including "=" in the search stops key "message1" from matching an existing
                    // "message12=" line.
                    var idx = currentText.LastIndexOf(newLine + key + "=", StringComparison.Ordinal);
                    if (idx > currentText.LastIndexOf("[ordersDetails]", StringComparison.Ordinal))
                    {
                        // Skips the newline, the key and the "=" to reach the start of the value.
                        var valueStart = idx + newLine.Length + key.Length + 1;
                        // sb is unchanged since ToString, so this index into currentText is also
                        // valid in sb, and every line ends in a newline, so IndexOf finds one.
                        // Example: the line "message12=A||" followed by a newline gets "B||"
                        // inserted before that newline, giving "message12=A||B||".
                        var valueEnd = valueStart + currentText.Substring(valueStart).IndexOf(newLine, StringComparison.Ordinal);
                        sb.Insert(valueEnd, item.Value + cMsgSeparator);
                    }
                    else
                    {
                        sb.AppendLine(key + "=" + item.Value + cMsgSeparator);
                    }
                }
            }
            else
            {
                AppendOrdersDetails(sb, item);
            }
        }
    }
}
