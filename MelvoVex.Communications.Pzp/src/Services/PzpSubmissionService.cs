/*
 * Sends data submissions and certificate registrations to health insurers. VZP codes go to the AIS
 * HTTP client, and all other codes go through the PzpKomunikace SDK. Send checks the service code,
 * the production guard and the pipe-separated file list in that order. It then either forwards to
 * AIS, or resolves the effective service from the XML content and validates v2 files before
 * calling the SDK. RegisterCert finds a certificate by thumbprint, writes it to a temporary .cer
 * file and submits it as NOVY_CERT. Checks and calls report failure through PzpSendResult codes
 * instead of throwing.
 */
using Syvafen.PortalZP;
using MelvoVex.Communications.Common.Diagnostics;
using MelvoVex.Communications.Pzp.Models;
using MelvoVex.Communications.Xml.Services;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace MelvoVex.Communications.Pzp.Services;

[SupportedOSPlatform("windows")]
public class PzpSubmissionService : IPzpSubmissionService
{
    /// <summary>
    /// Identification of this software, shared by every PzpKomunikace instance that CallPzpSdk
    /// creates.
    /// </summary>
    private static readonly SWInfoRec SwInfo = new SWInfoRec
    {
        Nazev = "FORM asistent",
        Verze = "1.0",
        Vyrobce = "Vzorová firma a.s.",
        Helpline = "web: https://www.vyrobce.example, email: helpdesk@vyrobce.example"
    };

    /// <summary>
    /// A case-insensitive copy of the four data service codes, so "hoz.v2" is accepted. NOVY_CERT
    /// is not in it, which keeps certificate registration out of Send.
    /// </summary>
    private static readonly HashSet<string> AllowedServices = new HashSet<string>(PzpServiceCodes.DataSubmission, StringComparer.OrdinalIgnoreCase);

    private readonly ILogger<PzpSubmissionService> _logger;

    private readonly IDiagnosticCapture _diagnostics;

    private readonly PzpV2XmlValidator _v2Validator;

    private readonly IVzpAisClient _vzpAis;

    /// <summary>
    /// Optional dependencies fall back to defaults: diagnostics to a no-op capture and XML
    /// validation to a new XmlValidationService. A null vzpAis stays null, which makes VZP
    /// submissions fail later with EXCEPTION.
    /// </summary>
    public PzpSubmissionService(ILogger<PzpSubmissionService> logger, IDiagnosticCapture diagnostics = null, IXmlValidationService xmlValidator = null, IVzpAisClient vzpAis = null)
    {
        _logger = logger;
        _diagnostics = diagnostics ?? NullDiagnosticCapture.Instance;
        _v2Validator = new PzpV2XmlValidator(xmlValidator ?? new XmlValidationService());
        _vzpAis = vzpAis;
    }

    public Task<PzpSendResult> SendAsync(PzpSendRequest request)
    {
        // Runs the blocking Send on the thread pool, because Send waits on the SDK, the AIS client
        // and diagnostics.
        return Task.Run(() => Send(request));
    }

    public Task<PzpSendResult> RegisterCertAsync(PzpRegisterCertRequest request)
    {
        return Task.Run(() => RegisterCert(request));
    }

    private PzpSendResult Send(PzpSendRequest request)
    {
        if (!AllowedServices.Contains(request.Sluzba))
        {
            return Fail("INVALID_SERVICE", "Služba '" + request.Sluzba + "' není podporována. Povolené: " + string.Join(", ", PzpServiceCodes.DataSubmission) + ". Pro registraci certifikátu použijte endpoint /pzp/register-cert.");
        }

        try
        {
            PzpProductionGuard.EnsureAllowed(request.Zp, request.AllowProductionSubmit);
        }
        catch (PzpProductionSubmitBlockedException ex)
        {
            return Fail("BLOCKED", ex.Message);
        }

        if (string.IsNullOrWhiteSpace(request.VstupniSoubory))
        {
            return Fail("MISSING_FILES", "VstupniSoubory je povinné.");
        }

        // Empty segments, for example from "a.xml||b.xml" or a trailing pipe, are dropped. Each
        // remaining path is trimmed before the existence check, and the first missing file stops
        // the send.
        string[] parts = request.VstupniSoubory.Split('|', StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            string path = part.Trim();
            if (!File.Exists(path))
            {
                return Fail("FILE_NOT_FOUND", "Soubor nenalezen: " + path);
            }
        }

        List<string> pathList = parts.Select(s => s.Trim()).ToList();
        // VZP targets leave here, before format resolution and XSD validation, which apply only to
        // the Portál ZP path.
        if (PzpZpCodes.IsVzpAis(request.Zp))
        {
            return SendToVzpAis(request, pathList);
        }

        // The effective service can differ from the requested one when the file content indicates
        // XML v2. A mismatch it cannot reconcile returns WRONG_FORMAT, with a fallback message
        // when no error text comes back.
        if (!PzpV2XmlValidator.TryResolveEffectiveSluzba(request.Sluzba, pathList, out var resolution, out var error))
        {
            return Fail("WRONG_FORMAT", error ?? "Nesouhlas formátu podání.");
        }

        if (resolution.AutoSwitchedToXmlV2)
        {
            _logger.LogInformation("PZP: Sluzba '{Requested}' automaticky přepnuta na '{Resolved}' podle XML obsahu.", request.Sluzba, resolution.Sluzba);
        }

        // Validation uses the resolved service, so an automatic switch to v2 also turns on the XSD
        // checks. The first invalid file ends the send.
        foreach (string path in pathList)
        {
            string validationError = _v2Validator.ValidateIfXmlV2(resolution.Sluzba, path);
            if (validationError != null)
            {
                return Fail("XSD_INVALID", validationError);
            }
        }

        // The SDK receives the caller's original VstupniSoubory string, not the trimmed list.
        return CallPzpSdk(request.Zp, resolution.Sluzba, request.VstupniSoubory);
    }

    private PzpSendResult SendToVzpAis(PzpSendRequest request, IReadOnlyList<string> paths)
    {
        // AIS accepts only the legacy services. A v2 service code is rejected outright, and each
        // file is also inspected so that v2 XML sent under HOZ or PPPZ is caught.
        if (PzpServiceCodes.IsXmlV2(request.Sluzba))
        {
            return Fail("WRONG_FORMAT", "VZP Point AIS v dokumentaci přijímá jen původní HOZ a PPPZ (DR soubory). XML HOZ.v2 / PPPZ.v2 na AIS neposílejte, dokud to VZP nepotvrdí.");
        }

        for (int i = 0; i < paths.Count; i++)
        {
            if (PzpV2XmlValidator.LooksLikeXmlV2(paths[i], out var detectedSluzba))
            {
                return Fail("WRONG_FORMAT", $"Soubor '{Path.GetFileName(paths[i])}' vypadá jako XML {detectedSluzba}. Na VZP Point AIS posílejte původní DR formát (Ucel=HOZ nebo PPPZ).");
            }
        }

        if (_vzpAis == null)
        {
            return Fail("EXCEPTION", "Klient VZP AIS není zaregistrovaný.");
        }

        try
        {
            // Blocks on the async AIS client. Diagnostics are recorded for both the returned
            // result and an exception turned into EXCEPTION.
            PzpSendResult pzpSendResult = _vzpAis.SendAsync(request.Sluzba, paths).GetAwaiter().GetResult();
            CaptureDiagnostics(request.Zp, request.Sluzba, request.VstupniSoubory, pzpSendResult);
            return pzpSendResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
            PzpSendResult failResult = Fail("EXCEPTION", ex.Message);
            CaptureDiagnostics(request.Zp, request.Sluzba, request.VstupniSoubory, failResult);
            return failResult;
        }
    }

    private PzpSendResult RegisterCert(PzpRegisterCertRequest request)
    {
        // VZP is rejected before the guard, so it never reaches the certificate store, even when
        // AllowProductionSubmit is set.
        if (PzpZpCodes.IsVzpAis(request.Zp))
        {
            return Fail("UNSUPPORTED", "Registrace certifikátu u VZP probíhá ve VZP Pointu (https://point.vzp.cz/), ne přes /pzp/register-cert (to je služba Portálu ZP).");
        }

        try
        {
            PzpProductionGuard.EnsureAllowed(request.Zp, request.AllowProductionSubmit);
        }
        catch (PzpProductionSubmitBlockedException ex)
        {
            return Fail("BLOCKED", ex.Message);
        }

        X509Certificate2 x509Certificate;
        try
        {
            using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // With validOnly false, expired or untrusted certificates are also returned. The first
            // match is used, and no match leaves x509Certificate null.
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, request.Thumbprint, validOnly: false);
            x509Certificate = found.Count > 0 ? found[0] : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
            return Fail("CERT_STORE_ERROR", "Chyba při přístupu do Certificate Store: " + ex.Message);
        }

        if (x509Certificate == null)
        {
            return Fail("CERT_NOT_FOUND", "Certifikát s thumbprintem '" + request.Thumbprint + "' nebyl nalezen v CurrentUser\\My store.");
        }

        // A GUID in the file name keeps concurrent registrations apart. The finally block deletes
        // the file after the SDK call, whether the call succeeds or throws, and ignores any
        // failure to delete.
        string path = Path.Combine(Path.GetTempPath(), $"pzp_novy_cert_{Guid.NewGuid():N}.cer");
        try
        {
            File.WriteAllBytes(path, x509Certificate.Export(X509ContentType.Cert));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
            return Fail("CERT_EXPORT_ERROR", "Chyba při exportu certifikátu do .cer: " + ex.Message);
        }

        try
        {
            // NOVY_CERT goes straight to CallPzpSdk and never passes the AllowedServices check in
            // Send.
            return CallPzpSdk(request.Zp, "NOVY_CERT", path);
        }
        finally
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds a new PzpKomunikace for each call and uses certificate-only authentication, so the
    /// SMS fields stay empty. The outcome is read from PosledniResult after OdesliPozadavek, and
    /// diagnostics are captured both on success and after an exception.
    /// </summary>
    private PzpSendResult CallPzpSdk(string zp, string sluzba, string vstupniSoubory)
    {
        PzpSendResult pzpSendResult;
        try
        {
            PzpKomunikace pzpKomunikace = new PzpKomunikace(SwInfo);
            PzpAuthRec pripojeniProPodacePozadavku = new PzpAuthRec
            {
                AuthTyp = PzpAuthTyp.PzpAuthPouzeCert,
                SmsLogin = string.Empty,
                SmsKod = string.Empty
            };
            pzpKomunikace.OdesliPozadavek(pripojeniProPodacePozadavku, zp, sluzba, vstupniSoubory);
            pzpSendResult = MapResult(pzpKomunikace.PosledniResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
            pzpSendResult = Fail("EXCEPTION", ex.Message);
        }

        CaptureDiagnostics(zp, sluzba, vstupniSoubory, pzpSendResult);
        return pzpSendResult;
    }

    /// <summary>
    /// Diagnostics never alter the result: a disabled capture returns early and any capture error
    /// is swallowed. The submission id is passed only when it is positive, so results built by
    /// Fail, which have id 0, carry none.
    /// </summary>
    private void CaptureDiagnostics(string zp, string sluzba, string vstupniSoubory, PzpSendResult result)
    {
        if (!_diagnostics.IsEnabled)
        {
            return;
        }

        try
        {
            string requestPayload = $"Zp={zp}\nSluzba={sluzba}\nVstupniSoubory={vstupniSoubory}";
            string responsePayload = $"Success={result.Success}\nIdPodani={result.IdPodani}\nKodChyby={result.KodChyby}\n" + $"Varovani={result.Varovani}\nError={result.Error}\nOdpoved={result.Odpoved}";
            _diagnostics.CaptureAsync("pzp", sluzba, (result.IdPodani > 0) ? result.IdPodani.ToString() : null, requestPayload, responsePayload, new Dictionary<string, string>
            {
                ["zp"] = zp,
                ["kodChyby"] = result.KodChyby
            }).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Success means the error code is exactly "0". Only the first response part is decoded, using
    /// its own encoding. Missing data or a failed decode leaves the response null instead of
    /// failing the mapping.
    /// </summary>
    private static PzpSendResult MapResult(PzpKomunikaceResult result)
    {
        string odpoved = null;
        try
        {
            if (result.Odpoved is { Length: > 0 })
            {
                byte[] data = result.Odpoved[0].DataOdpovedi.Data;
                if (data != null && data.Length != 0)
                {
                    odpoved = result.Odpoved[0].DataOdpovedi.Kodovani.GetString(data);
                }
            }
        }
        catch
        {
        }

        return new PzpSendResult(result.KodChyby == "0", result.IdPodani, result.KodChyby, result.Varovani ?? string.Empty, odpoved, result.PodpisCertSN, result.PodpisCertIDN, null);
    }

    /// <summary>
    /// Local failures carry id 0, an empty warning, no response or certificate data, and the
    /// message in the last field.
    /// </summary>
    private static PzpSendResult Fail(string kod, string message)
    {
        return new PzpSendResult(success: false, 0, kod, string.Empty, null, null, null, message);
    }
}
