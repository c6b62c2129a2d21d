using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using MelvoVex.Communications.Certificates;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Common.Diagnostics;
using MelvoVex.Communications.Epmf.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Epmf.Services;

/// <summary>
/// Elektronická podatelna MF: podání (CMS podpis, POST), stav doručení, offline stav a potvrzení (.tsr).
///
/// Protokol podatelny:
///   POST {server}submit[?testvs=09][&amp;email=…]  tělo = podepsané CMS (application/pkcs7-mime)
///        → &lt;EpmfSubmitResponse&gt; s &lt;Receipt …&gt;&lt;valPotprij&gt;base64 .tsr&lt;/valPotprij&gt;&lt;/Receipt&gt;
///          nebo &lt;Offline OfflineId OfflinePassword/&gt; a &lt;Errors&gt;&lt;Error …&gt;text&lt;/Error&gt;&lt;/Errors&gt;
///   GET  {server}getState?number=…&amp;password=…     → &lt;EpmfDeliveryState&gt; s prvky pojmenovanými podle polí modelu
///   GET  {server}offlineState?id=…&amp;password=…      → &lt;EpmfOfflineState&gt;&lt;State/&gt;&lt;ResponseData/&gt;&lt;Errors/&gt;
/// Potvrzení .tsr je base64 CMS SignedData podatelny nad XML &lt;Potvrzeni&gt; s poli příjmu jako atributy.
/// </summary>
public sealed class EpmfService : IEpmfService
{
    public const string HttpClientName = "EpmfClient";

    private const string ProductionUrl = "https://adisepo.mfcr.cz/epo/";
    private const string TestUrl = "https://adisepo-test.mfcr.cz/epo/";

    private readonly IHttpClientFactory _httpFactory;
    private readonly ICertificateService _certificateService;
    private readonly ILogger<EpmfService> _logger;
    private readonly IDiagnosticCapture _diagnostics;

    public EpmfService(
        IHttpClientFactory httpFactory,
        ICertificateService certificateService,
        ILogger<EpmfService> logger,
        IDiagnosticCapture? diagnostics = null)
    {
        _httpFactory = httpFactory;
        _certificateService = certificateService;
        _logger = logger;
        // Diagnostics are optional. Null is replaced by NullDiagnosticCapture, so capture calls
        // need no null checks.
        _diagnostics = diagnostics ?? NullDiagnosticCapture.Instance;
    }

    /// <summary>
    /// Production and ProductionTestSubmit both go to the production server; only TestServer uses
    /// the test URL.
    /// </summary>
    private static string ServerUrl(EpmfServerMode mode) =>
        mode == EpmfServerMode.TestServer ? TestUrl : ProductionUrl;

    /// <inheritdoc/>
    public async Task<ServiceResult<EpmfSubmitResult>> SubmitAsync(EpmfSubmitRequest request, CancellationToken ct = default)
    {
        // ── 1. Obsah ──
        byte[] content;
        // XmlFilePath wins when both are set. File bytes are sent exactly as read, while
        // XmlContent is encoded as UTF-8.
        if (!string.IsNullOrEmpty(request.XmlFilePath))
        {
            if (!File.Exists(request.XmlFilePath))
                return ServiceResult<EpmfSubmitResult>.Fail($"Soubor podání nenalezen: {request.XmlFilePath}", "FILE_NOT_FOUND");
            content = await File.ReadAllBytesAsync(request.XmlFilePath, ct);
        }
        else if (!string.IsNullOrEmpty(request.XmlContent))
            content = Encoding.UTF8.GetBytes(request.XmlContent);
        else
            return ServiceResult<EpmfSubmitResult>.Fail("Zadejte XmlContent nebo XmlFilePath.", "VALIDATION");

        // ── 2. Certifikát: podle otisku, jinak první platný kvalifikovaný s privátním klíčem ──
        var thumbprint = request.Thumbprint;
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            // With no thumbprint given, the first certificate flagged IsQualified is taken, in the
            // order GetCertificates returns them.
            thumbprint = _certificateService.GetCertificates().FirstOrDefault(c => c.IsQualified)?.Thumbprint;
            if (thumbprint is null)
                return ServiceResult<EpmfSubmitResult>.Fail("Nebyl nalezen žádný platný kvalifikovaný certifikát s privátním klíčem.", "CERT_NOT_FOUND");
        }

        // ── 3. Produkční pojistka nad skutečně použitým certifikátem ──
        try
        {
            // The guard checks the thumbprint actually chosen, including an auto-selected one. It
            // runs before the certificate is loaded, so a blocked production submit never reaches
            // signing or the network.
            EpmfProductionGuard.EnsureAllowed(thumbprint, request.Mode == EpmfServerMode.Production, request.AllowProductionSubmit);
        }
        catch (EpmfProductionSubmitBlockedException ex)
        {
            // A blocked submit comes back as Fail with code BLOCKED, not as an exception.
            _logger.LogWarning("EPMF produkční podání blokováno: {Message}", ex.Message);
            return ServiceResult<EpmfSubmitResult>.Fail(ex.Message, "BLOCKED");
        }

        var cert = _certificateService.GetCertificateByThumbprint(thumbprint);
        if (cert is null)
            return ServiceResult<EpmfSubmitResult>.Fail($"Certifikát s otiskem '{thumbprint}' nebyl nalezen.", "CERT_NOT_FOUND");
        if (!cert.HasPrivateKey)
            return ServiceResult<EpmfSubmitResult>.Fail($"Certifikát '{thumbprint}' nemá privátní klíč.", "CERT_NO_KEY");

        // ── 4. CMS podpis (obsah uvnitř) ──
        byte[] signed;
        try
        {
            // The duplicate is disposed when this block ends; the certificate returned by the
            // service is not.
            using var signerCert = CmsSigning.Duplicate(cert);
            // detached: false embeds the submission in the CMS, so content and signature travel in
            // one body.
            var cms = new SignedCms(new ContentInfo(content), detached: false);
            // The signer is identified by issuer and serial number, and the root certificate is
            // left out of the included chain.
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signerCert)
            {
                IncludeOption = X509IncludeOption.ExcludeRoot,
            };
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
            CmsSigning.ComputeSignature(cms, signer, signerCert.GetRSAPrivateKey());
            signed = cms.Encode();
        }
        catch (CryptographicException ex)
        {
            // User cancellation gets its own error code so callers can tell it apart from a real
            // signing failure.
            return CmsSigning.IsUserCancelled(ex)
                ? ServiceResult<EpmfSubmitResult>.Fail("Podepisování bylo zrušeno uživatelem.", CmsSigning.ErrorCodeUserCancelled)
                : ServiceResult<EpmfSubmitResult>.Fail(CmsSigning.FormatSigningError(ex), "SIGN_ERROR");
        }

        // ── 5. POST ──
        var query = new List<string>();
        // testvs=09 is added by either the TestSubmit flag or ProductionTestSubmit mode. With an
        // email too the URL ends in submit?testvs=09&email=….
        if (request.TestSubmit || request.Mode == EpmfServerMode.ProductionTestSubmit) query.Add("testvs=09");
        if (!string.IsNullOrWhiteSpace(request.Email)) query.Add("email=" + Uri.EscapeDataString(request.Email));
        var url = ServerUrl(request.Mode) + "submit" + (query.Count > 0 ? "?" + string.Join("&", query) : "");

        var body = new ByteArrayContent(signed);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/pkcs7-mime");
        using var response = await _httpFactory.CreateClient(HttpClientName).PostAsync(url, body, ct);
        var xml = await response.Content.ReadAsStringAsync(ct);
        // The response and the signed bytes (.p7s) are captured before the status check, so failed
        // submissions are recorded too. A fresh GUID keys each capture.
        await _diagnostics.CaptureAsync("epmf", "submit", Guid.NewGuid().ToString("N"), null, xml,
            new Dictionary<string, string> { ["url"] = url, ["httpStatus"] = ((int)response.StatusCode).ToString() },
            requestBytes: signed, requestBytesExtension: ".p7s", ct: ct);
        if (!response.IsSuccessStatusCode)
            return ServiceResult<EpmfSubmitResult>.Fail($"EPMF vrátila HTTP {(int)response.StatusCode}: {Shorten(xml)}", "HTTP_ERROR");

        // ── 6. Odpověď ──
        XElement root;
        // A body that does not parse as XML gives BAD_RESPONSE instead of an exception.
        try { root = XDocument.Parse(xml).Root!; }
        catch (Exception ex) { return ServiceResult<EpmfSubmitResult>.Fail($"Neplatná odpověď EPMF: {ex.Message}", "BAD_RESPONSE"); }

        var errors = ParseErrors(root);
        var offline = root.Element("Offline");
        var receipt = root.Element("Receipt");
        // valPotprij is preferred and valPotprijrt is the fallback. A present but empty valPotprij
        // yields "", which stops the fallback and skips saving.
        string? receiptBase64 = receipt?.Element("valPotprij")?.Value.Trim() ?? receipt?.Element("valPotprijrt")?.Value.Trim();
        string? receiptPath = null;
        // The receipt is saved only when a Receipt with non-empty base64 arrived and a target
        // directory was given. The file holds the base64 text, which DecodeReceipt accepts.
        if (receipt is not null && !string.IsNullOrEmpty(receiptBase64) && !string.IsNullOrWhiteSpace(request.TargetPath))
        {
            Directory.CreateDirectory(request.TargetPath);
            // The file is named after the ReceiptNumber attribute: ReceiptNumber 12345 gives
            // 12345.tsr.
            receiptPath = Path.Combine(request.TargetPath, $"{(string?)receipt.Attribute("ReceiptNumber")}.tsr");
            await File.WriteAllTextAsync(receiptPath, receiptBase64, ct);
        }

        // Accepted needs a Receipt or an Offline element and no error with IsCritical;
        // non-critical errors alone do not reject.
        var result = new EpmfSubmitResult
        {
            Errors = errors,
            IsOffline = offline is not null,
            OfflineId = (string?)offline?.Attribute("OfflineId"),
            OfflinePassword = (string?)offline?.Attribute("OfflinePassword"),
            ReceiptNumber = (string?)receipt?.Attribute("ReceiptNumber"),
            ReceiptDate = (string?)receipt?.Attribute("ReceiptDate"),
            ReceiptEmail = (string?)receipt?.Attribute("ReceiptEmail"),
            ReceiptPassword = (string?)receipt?.Attribute("ReceiptPassword"),
            ReceiptCheck = (string?)receipt?.Attribute("ReceiptCheck"),
            ReceiptFileName = (string?)receipt?.Attribute("ReceiptFileName"),
            ReceiptBase64 = receiptBase64,
            ReceiptFilePath = receiptPath,
            RawResponseXml = xml,
            Accepted = (receipt is not null || offline is not null) && !errors.Any(e => e.IsCritical),
        };
        _logger.LogInformation("EPMF podání: Accepted={Accepted}, číslo={Number}, chyb={Errors}",
            result.Accepted, result.ReceiptNumber, errors.Count);
        return ServiceResult<EpmfSubmitResult>.Ok(result);
    }

    /// <inheritdoc/>
    public async Task<ServiceResult<EpmfDeliveryState>> GetDeliveryStateAsync(
        string receiptNumber, string receiptPassword, EpmfServerMode mode = EpmfServerMode.TestServer, CancellationToken ct = default)
    {
        // Number and password are escaped into the query string.
        var url = $"{ServerUrl(mode)}getState?number={Uri.EscapeDataString(receiptNumber)}&password={Uri.EscapeDataString(receiptPassword)}";
        var (root, error) = await GetXmlAsync(url, "getState", ct);
        // Any failure inside GetXmlAsync, including an unparsable body, is reported as HTTP_ERROR.
        if (root is null) return ServiceResult<EpmfDeliveryState>.Fail(error!, "HTTP_ERROR");

        // Missing elements map to null. Found is true only for the exact text "true".
        string? V(string name) => root.Element(name)?.Value;
        return ServiceResult<EpmfDeliveryState>.Ok(new EpmfDeliveryState
        {
            PorPodani = V("PorPodani"),
            AplOblpod = V("AplOblpod"),
            TypPodani = V("TypPodani"),
            CUfoPrij = V("CUfoPrij"),
            EmailExt = V("EmailExt"),
            DPodani = V("DPodani"),
            CasPodani = V("CasPodani"),
            StavPodpre = V("StavPodpre"),
            StavPodpreText = V("StavPodpreText"),
            PZareppod = V("PZareppod"),
            PPlatnostpod = V("PPlatnostpod"),
            PChybapod = V("PChybapod"),
            StavPodapl = V("StavPodapl"),
            StavPodaplText = V("StavPodaplText"),
            DPripodapl = V("DPripodapl"),
            PoznPripodapl = V("PoznPripodapl"),
            PTestpod = V("PTestpod"),
            Errors = ParseErrors(root),
            Found = V("Found") == "true",
            RawXml = root.ToString(),
        });
    }

    /// <inheritdoc/>
    public async Task<ServiceResult<EpmfOfflineState>> GetOfflineStateAsync(
        string offlineId, string offlinePassword, EpmfServerMode mode = EpmfServerMode.TestServer,
        string? targetPath = null, CancellationToken ct = default)
    {
        var url = $"{ServerUrl(mode)}offlineState?id={Uri.EscapeDataString(offlineId)}&password={Uri.EscapeDataString(offlinePassword)}";
        var (root, error) = await GetXmlAsync(url, "offlineState", ct);
        if (root is null) return ServiceResult<EpmfOfflineState>.Fail(error!, "HTTP_ERROR");

        // A missing State gives -1, while non-integer State text makes the cast throw.
        // ResponseData is saved only for State 4, and Errors are read only for State 3; every
        // other state gets an empty list.
        var state = (int?)root.Element("State") ?? -1;
        var data = root.Element("ResponseData")?.Value;
        string? saved = null;
        if (state == 4 && !string.IsNullOrWhiteSpace(targetPath) && data is not null)
        {
            Directory.CreateDirectory(targetPath);
            // The file is named after offlineId (ABC gives ABC.xml), and an existing file is
            // overwritten.
            saved = Path.Combine(targetPath, $"{offlineId}.xml");
            await File.WriteAllTextAsync(saved, data, ct);
        }

        return ServiceResult<EpmfOfflineState>.Ok(new EpmfOfflineState
        {
            State = state,
            ResponseData = data,
            SavedFilePath = saved,
            Errors = state == 3 ? ParseErrors(root) : new(),
        });
    }

    /// <inheritdoc/>
    public async Task<ServiceResult<bool>> VerifyReceiptAsync(string receiptFilePath, CancellationToken ct = default)
    {
        if (!File.Exists(receiptFilePath))
            return ServiceResult<bool>.Fail($"Soubor potvrzení nenalezen: {receiptFilePath}", "FILE_NOT_FOUND");
        // An invalid signature or undecodable file comes back as Ok(false), not Fail. Only a
        // missing file is a Fail.
        try
        {
            var cms = DecodeReceipt(await File.ReadAllBytesAsync(receiptFilePath, ct));
            // verifySignatureOnly: true checks the signature itself but not the certificate chain
            // or its trust.
            cms.CheckSignature(verifySignatureOnly: true);
            // Only the first signer is reported.
            var signer = cms.SignerInfos[0].Certificate;
            return ServiceResult<bool>.Ok(true, $"Podpis potvrzení je platný ({signer?.Subject}).");
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return ServiceResult<bool>.Ok(false, "Podpis potvrzení není platný: " + ex.Message);
        }
    }

    /// <inheritdoc/>
    public async Task<ServiceResult<EpmfSubmitResult>> ParseReceiptAsync(string receiptFilePath, CancellationToken ct = default)
    {
        if (!File.Exists(receiptFilePath))
            return ServiceResult<EpmfSubmitResult>.Fail($"Soubor potvrzení nenalezen: {receiptFilePath}", "FILE_NOT_FOUND");
        var bytes = await File.ReadAllBytesAsync(receiptFilePath, ct);
        try
        {
            // The signed content is the Potvrzeni XML whose attributes carry the receipt fields.
            // The signature is not checked here.
            var receiptXml = Encoding.UTF8.GetString(DecodeReceipt(bytes).ContentInfo.Content);
            var receipt = XDocument.Parse(receiptXml).Root!;
            // Accepted is always true for a decoded receipt. ReceiptBase64 keeps the file's own
            // text for base64 files and encodes the bytes for DER, so both forms yield base64.
            return ServiceResult<EpmfSubmitResult>.Ok(new EpmfSubmitResult
            {
                Accepted = true,
                ReceiptNumber = (string?)receipt.Attribute("ReceiptNumber"),
                ReceiptDate = (string?)receipt.Attribute("ReceiptDate"),
                ReceiptEmail = (string?)receipt.Attribute("ReceiptEmail"),
                ReceiptPassword = (string?)receipt.Attribute("ReceiptPassword"),
                ReceiptCheck = (string?)receipt.Attribute("ReceiptCheck"),
                ReceiptFileName = (string?)receipt.Attribute("ReceiptFileName"),
                ReceiptBase64 = IsBase64Text(bytes) ? Encoding.ASCII.GetString(bytes).Trim() : Convert.ToBase64String(bytes),
                ReceiptFilePath = receiptFilePath,
                RawResponseXml = receiptXml,
            });
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or System.Xml.XmlException)
        {
            return ServiceResult<EpmfSubmitResult>.Fail("Soubor není platné potvrzení EPMF: " + ex.Message, "BAD_RECEIPT");
        }
    }

    private async Task<(XElement? Root, string? Error)> GetXmlAsync(string url, string operation, CancellationToken ct)
    {
        // Every response is captured with its URL before the status check.
        using var response = await _httpFactory.CreateClient(HttpClientName).GetAsync(url, ct);
        var xml = await response.Content.ReadAsStringAsync(ct);
        await _diagnostics.CaptureAsync("epmf", operation, Guid.NewGuid().ToString("N"), url, xml,
            new Dictionary<string, string> { ["httpStatus"] = ((int)response.StatusCode).ToString() }, ct: ct);
        if (!response.IsSuccessStatusCode)
            return (null, $"EPMF vrátila HTTP {(int)response.StatusCode}: {Shorten(xml)}");
        // A parse failure comes back as an error string in the tuple instead of an exception.
        try { return (XDocument.Parse(xml).Root, null); }
        catch (Exception ex) { return (null, $"Neplatná odpověď EPMF: {ex.Message}"); }
    }

    /// <summary>.tsr je base64 text (kopie valPotprij), případně přímo DER.</summary>
    private static SignedCms DecodeReceipt(byte[] bytes)
    {
        // Detection goes by characters alone: a file made only of base64 characters, CR, LF and
        // spaces is decoded as text, and anything else as DER.
        var der = IsBase64Text(bytes) ? Convert.FromBase64String(Encoding.ASCII.GetString(bytes).Trim()) : bytes;
        var cms = new SignedCms();
        cms.Decode(der);
        return cms;
    }

    /// <summary>
    /// An empty array is not treated as text, so an empty file goes to Decode as DER.
    /// </summary>
    private static bool IsBase64Text(byte[] bytes) =>
        bytes.Length > 0 && bytes.All(b => b is (byte)'+' or (byte)'/' or (byte)'=' or (byte)'\r' or (byte)'\n' or (byte)' '
            or >= (byte)'0' and <= (byte)'9' or >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z');

    /// <summary>
    /// No Errors element gives an empty list. Typ defaults to "", while other missing attributes
    /// stay null.
    /// </summary>
    private static List<EpmfError> ParseErrors(XElement root) =>
        root.Element("Errors")?.Elements("Error").Select(e => new EpmfError
        {
            Radek = (string?)e.Attribute("Radek"),
            Polozka = (string?)e.Attribute("Polozka"),
            Oddil = (string?)e.Attribute("Oddil"),
            DoplInfo = (string?)e.Attribute("DoplInfo"),
            Zkr = (string?)e.Attribute("Zkr"),
            Typ = (string?)e.Attribute("Typ") ?? "",
            Text = e.Value,
            Zasobnik = (string?)e.Attribute("Zasobnik"),
        }).ToList() ?? new();

    /// <summary>
    /// Keeps the first 200 characters, so a 500-character body is cut to 200.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 200 ? text : text[..200];
}
