/*
 * Checks Czech VAT numbers against the CRPDPH SOAP register. Input numbers are trimmed, stripped
 * of a CZ prefix and split into batches of at most BatchSize. Each batch is posted as a SOAP
 * envelope through the named "CzVatClient" HttpClient, and the XML reply is parsed into
 * CzVatPayerInfo records with their published bank accounts. Errors come back as failed
 * ServiceResult values instead of exceptions; only cancellation by the caller's token is rethrown.
 * The single-number check reuses the batch path.
 */
using System.Net.Http.Json;
using System.Text;
using System.Xml.Linq;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Vat.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Vat.Services;

/// <summary>
/// Klient pro SOAP rozhraní <c>rozhraniCRPDPH.rozhraniCRPDPHSOAP</c> servicu Ministerstva financí ČR.
///
/// <para>Endpoint: <c>POST https://adisrws.mfcr.cz/adistc/axis2/services/rozhraniCRPDPH.rozhraniCRPDPHSOAP</c>
/// Content-Type: <c>text/xml; charset=utf-8</c></para>
///
/// <para>Operace <c>StatusNespolehlivyPlatceRequest</c> přijímá 1–<see cref="BatchSize"/> DIČ bez prefixu CZ.
/// Elementy odpovědi jsou v namespace http://adis.mfcr.cz/rozhraniCRPDPH/.</para>
/// </summary>
internal class CzVatService : ICzVatService
{
    // ── Konstanty ─────────────────────────────────────────────────────────────

    private const string ServiceUrl =
        "https://adisrws.mfcr.cz/adistc/axis2/services/rozhraniCRPDPH.rozhraniCRPDPHSOAP";

    /// <summary>XML namespace registru plátců DPH (z WSDL – cílový namespace služby).</summary>
    private const string XmlNsCrpdph = "http://adis.mfcr.cz/rozhraniCRPDPH/";

    /// <summary>Maximální počet DIČ v jednom SOAP volání.</summary>
    private const int BatchSize = 20;

    // ── Závislosti ────────────────────────────────────────────────────────────

    private readonly IHttpClientFactory      _httpClientFactory;
    private readonly ILogger<CzVatService>   _logger;

    public CzVatService(IHttpClientFactory httpClientFactory, ILogger<CzVatService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger            = logger;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // ICzVatService
    // ─────────────────────────────────────────────────────────────────────────

    /// <inheritdoc/>
    public async Task<ServiceResult<CzVatPayerInfo>> CheckPayerAsync(string dic, CancellationToken ct = default)
    {
        // Runs through the batch path with a one-element list, so the same cleaning, batching and
        // error handling apply.
        var result = await CheckPayersBatchAsync([dic], ct);
        if (!result.Success)
            return ServiceResult<CzVatPayerInfo>.Fail(result.Error!);

        // The list can be empty, for example when the input is blank or just "CZ" and is filtered
        // out before any call. That case becomes a "not found" failure.
        var first = result.Data!.FirstOrDefault();
        return first != null
            ? ServiceResult<CzVatPayerInfo>.Ok(first)
            : ServiceResult<CzVatPayerInfo>.Fail($"DIČ {dic} nebylo ve výsledku nalezeno.");
    }

    /// <inheritdoc/>
    public async Task<ServiceResult<IReadOnlyList<CzVatPayerInfo>>> CheckPayersBatchAsync(
        IEnumerable<string> dics,
        CancellationToken ct = default)
    {
        // Odstraníme případný prefix CZ
        var cleanDics = dics
            .Select(d => d.Trim())
            .Select(d => (Original: d, Clean: StripCzPrefix(d)))
            .Where(x => !string.IsNullOrEmpty(x.Clean))
            .ToList();

        // Entries that are empty after trimming and prefix stripping are dropped. If none remain,
        // success with an empty list is returned and no HTTP request is made.
        if (cleanDics.Count == 0)
            return ServiceResult<IReadOnlyList<CzVatPayerInfo>>.Ok(Array.Empty<CzVatPayerInfo>());

        // Dávkové zpracování – max. BatchSize DIČ na 1 SOAP volání
        var allResults = new List<CzVatPayerInfo>();
        // Chunk keeps input order. For example, 45 numbers give calls of 20, 20 and 5.
        foreach (var chunk in cleanDics.Chunk(BatchSize))
        {
            var chunkResult = await CallCrpdphAsync(chunk, ct);
            // The first failing batch ends the whole operation, and results already collected from
            // earlier batches are discarded.
            if (!chunkResult.Success)
                return ServiceResult<IReadOnlyList<CzVatPayerInfo>>.Fail(chunkResult.Error!);

            allResults.AddRange(chunkResult.Data!);
        }

        return ServiceResult<IReadOnlyList<CzVatPayerInfo>>.Ok(allResults);
    }

    // ── Privátní metody ───────────────────────────────────────────────────────

    /// <summary>
    /// Sestaví a odešle SOAP požadavek <c>StatusNespolehlivyPlatceRequest</c>,
    /// zpracuje odpověď a vrátí seznam výsledků pro dané dávkou.
    /// </summary>
    private async Task<ServiceResult<List<CzVatPayerInfo>>> CallCrpdphAsync(
        IEnumerable<(string Original, string Clean)> batch,
        CancellationToken ct)
    {
        try
        {
            // Only the prefix-free values go into the request; the trimmed originals are not sent.
            var soapBody = BuildSoapRequest(batch.Select(x => x.Clean));

            var client = _httpClientFactory.CreateClient("CzVatClient");
            // StringContent with this media type and encoding produces the header "text/xml;
            // charset=utf-8".
            using var content = new StringContent(soapBody, Encoding.UTF8, "text/xml");
            using var response = await client.PostAsync(ServiceUrl, content, ct);

            // The body is read before the status check so a non-success reply can quote up to 200
            // of its characters in the error.
            var responseXml = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
                return ServiceResult<List<CzVatPayerInfo>>.Fail(
                    $"CRPDPH vrátil HTTP {(int)response.StatusCode}: {TruncateForError(responseXml)}");

            return ParseResponse(responseXml);
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation requested through the caller's token propagates as an exception
            // rather than becoming a failed result.
            throw;
        }
        catch (TaskCanceledException)
        {
            // Any other TaskCanceledException is reported as a timeout, which is how HttpClient
            // signals its Timeout elapsing (30 seconds for this client).
            return ServiceResult<List<CzVatPayerInfo>>.Fail("Vypršel časový limit volání CRPDPH.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
            // Network and other unexpected errors are logged and turned into a failed result, so
            // one batch never throws to the caller except on cancellation.
            return ServiceResult<List<CzVatPayerInfo>>.Fail($"Chyba při volání CRPDPH: {ex.Message}");
        }
    }

    /// <summary>
    /// Sestaví SOAP 1.1 obálku pro operaci <c>StatusNespolehlivyPlatceRequest</c>.
    /// DIČ se předávají bez prefixu CZ.
    /// </summary>
    private static string BuildSoapRequest(IEnumerable<string> cleanDics)
    {
        var dicXml = new StringBuilder();
        foreach (var dic in cleanDics)
            dicXml.Append($"<dic>{System.Security.SecurityElement.Escape(dic)}</dic>");

        return
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
            + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">"
            + "<soapenv:Body>"
            + $"<StatusNespolehlivyPlatceRequest xmlns=\"{XmlNsCrpdph}\">"
            + dicXml
            + "</StatusNespolehlivyPlatceRequest>"
            + "</soapenv:Body>"
            + "</soapenv:Envelope>";
    }

    /// <summary>
    /// Parsuje XML odpověď z registru CRPDPH.
    ///
    /// Struktura: <c>StatusNespolehlivyPlatceResponse &gt; status, [statusPlatceDPH]</c>
    /// Každý <c>statusPlatceDPH</c> = jedno DIČ.
    /// SOAP elementy Body a Fault se hledají podle LocalName, elementy odpovědi v namespace CRPDPH.
    /// </summary>
    private static ServiceResult<List<CzVatPayerInfo>> ParseResponse(string xml)
    {
        try
        {
            var doc  = XDocument.Parse(xml);
            var ns   = XNamespace.Get(XmlNsCrpdph);

            // Hledáme Body bez ohledu na SOAP verzi (1.1 / 1.2)
            var soapBody = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Body");
            // Body is matched by local name only, so any envelope namespace prefix is accepted.
            if (soapBody == null)
                return ServiceResult<List<CzVatPayerInfo>>.Fail("CRPDPH: chyba XML odpovědi – nenalezen element <Body>.");

            // Kontrola SOAP Fault
            var fault = soapBody.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
            if (fault != null)
            {
                // faultstring is looked up without a namespace. If it is absent, the whole Fault
                // element's XML is used as the message.
                var faultString = fault.Element("faultstring")?.Value ?? fault.ToString();
                return ServiceResult<List<CzVatPayerInfo>>.Fail($"CRPDPH SOAP Fault: {faultString}");
            }

            // Najdi StatusNespolehlivyPlatceResponse
            var responseEl = soapBody.Descendants(ns + "StatusNespolehlivyPlatceResponse")
                .FirstOrDefault();
            if (responseEl == null)
                return ServiceResult<List<CzVatPayerInfo>>.Fail(
                    "CRPDPH: chyba XML odpovědi – nenalezen element <StatusNespolehlivyPlatceResponse>.");

            // Kontrola stavu odpovědi (statusCode "0" a "1" se akceptují)
            var statusEl = responseEl.Element(ns + "status");
            if (statusEl != null)
            {
                // A missing statusCode attribute counts as "0", and a missing status element skips
                // this check entirely.
                var code = statusEl.Attribute("statusCode")?.Value ?? "0";
                if (code != "0" && code != "1")
                {
                    var text = statusEl.Attribute("statusText")?.Value ?? "Neznámá chyba";
                    return ServiceResult<List<CzVatPayerInfo>>.Fail($"CRPDPH chyba: {text}");
                }
            }

            var payers = new List<CzVatPayerInfo>();

            // Only direct children of the response element are read, one record per
            // statusPlatceDPH. An empty response yields an empty success list.
            foreach (var platceEl in responseEl.Elements(ns + "statusPlatceDPH"))
                payers.Add(ParsePlatceElement(platceEl, ns));

            return ServiceResult<List<CzVatPayerInfo>>.Ok(payers);
        }
        catch (Exception ex)
        {
            // Malformed XML and any other parsing exception become a failed result, never a thrown
            // error.
            return ServiceResult<List<CzVatPayerInfo>>.Fail(
                $"CRPDPH: chyba při parsování XML odpovědi: {ex.Message}");
        }
    }

    private static CzVatPayerInfo ParsePlatceElement(XElement platceEl, XNamespace ns)
    {
        // Missing attributes become empty strings. An empty flag is therefore neither "NENALEZEN"
        // nor "NE": it counts as a VAT payer but not as reliable.
        var dic    = platceEl.Attribute("dic")?.Value ?? "";
        var flagRaw = platceEl.Attribute("nespolehlivyPlatce")?.Value ?? "";

        // Hodnota "NENALEZEN" = DIČ v registru neexistuje
        bool isVatPayer = flagRaw != "NENALEZEN";
        // Only the exact value "NE" marks the payer as reliable. Any other value, including an
        // empty one, gives false.
        bool isReliable = flagRaw == "NE";

        var accounts = new List<CzBankAccount>();

        // Numbers marked "NENALEZEN" get an empty account list even if the element contains
        // accounts.
        if (isVatPayer)
        {
            // <zverejneneUcty> obsahuje 0 nebo více <ucet>
            var zverejneneUcty = platceEl.Element(ns + "zverejneneUcty");
            if (zverejneneUcty != null)
            {
                foreach (var ucetEl in zverejneneUcty.Elements(ns + "ucet"))
                {
                    // If the date is missing or not in dd.MM.yyyy form, publishDate stays at
                    // DateOnly's default value, not null.
                    DateOnly.TryParseExact(ucetEl.Attribute("datumZverejneni")?.Value, "dd.MM.yyyy",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var publishDate);

                    var standardEl = ucetEl.Element(ns + "standardniUcet");
                    if (standardEl != null)
                    {
                        var predcisli = standardEl.Attribute("predcisli")?.Value;
                        var cislo     = standardEl.Attribute("cislo")?.Value ?? "";
                        var kodBanky  = standardEl.Attribute("kodBanky")?.Value ?? "";

                        accounts.Add(new CzBankAccount
                        {
                            Predcisli   = string.IsNullOrEmpty(predcisli) ? null : predcisli,
                            Cislo       = cislo,
                            KodBanky    = kodBanky,
                            IsIban      = false,
                            DatePublished = publishDate
                        });
                        // A standardniUcet takes precedence. A ucet with neither child element
                        // adds nothing.
                        continue;
                    }

                    var nestandardEl = ucetEl.Element(ns + "nestandardniUcet");
                    if (nestandardEl != null)
                    {
                        // Non-standard accounts keep only the cislo value, flagged as IBAN, with
                        // no bank code or prefix set.
                        var ibanCislo = nestandardEl.Attribute("cislo")?.Value ?? "";
                        accounts.Add(new CzBankAccount
                        {
                            Cislo         = ibanCislo,
                            IsIban        = true,
                            DatePublished = publishDate
                        });
                    }
                }
            }
        }

        // Dic comes from the response attribute, not the caller's input, and is prefixed with
        // "CZ". A missing attribute yields just "CZ".
        return new CzVatPayerInfo
        {
            Dic           = "CZ" + dic,
            IsVatPayer    = isVatPayer,
            IsReliable    = isReliable,
            BankAccounts  = accounts
        };
    }

    /// <summary>
    /// The check is case-insensitive. For example, "cz12345678" becomes "12345678", and "CZ" alone
    /// becomes an empty string.
    /// </summary>
    private static string StripCzPrefix(string dic)
        => dic.StartsWith("CZ", StringComparison.OrdinalIgnoreCase) ? dic[2..] : dic;

    /// <summary>
    /// For example, a 250-character body becomes its first 200 characters followed by "…", while
    /// shorter text is returned unchanged.
    /// </summary>
    private static string TruncateForError(string s, int maxLen = 200)
        => s.Length > maxLen ? s[..maxLen] + "…" : s;
}
