/*
 * Sends an original-format HOZ or PPPZ submission to VZP Point AIS. It rejects other services and
 * reads every file into memory. It then asks for a certificate from the current user's personal
 * store, builds the Data element, signs it as PKCS#7 and wraps it. The result is posted through
 * the gateway, the reply is parsed, and the reply's signature over its Data element is verified
 * against the portal certificate before the result is reported. Each stage maps its failure to its
 * own code in a failed PzpSendResult. File read errors and cancellation during reading are not
 * caught and propagate.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using MelvoVex.Communications.Pzp.Models;
using MelvoVex.Communications.Pzp.Services;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Pzp.Services;

[SupportedOSPlatform("windows")]
public sealed class VzpAisClient : IVzpAisClient
{
    private readonly IVzpAisGateway _gateway;
    private readonly ILogger<VzpAisClient> _logger;

    public VzpAisClient(IVzpAisGateway gateway, ILogger<VzpAisClient> logger)
    {
        _gateway = gateway;
        _logger = logger;
    }

    public async Task<PzpSendResult> SendAsync(
        string sluzba,
        IReadOnlyList<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        if (!PzpServiceCodes.IsLegacyDataService(sluzba))
        {
            return Fail("INVALID_SERVICE",
                $"VZP Point AIS přijímá jen původní HOZ a PPPZ (DR). Služba '{sluzba}' není v dokumentaci AIS.");
        }

        var files = new List<(string Name, byte[] Bytes)>(filePaths.Count);
        foreach (var path in filePaths)
        {
            files.Add((Path.GetFileName(path), await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)));
        }

        // A null certificate is reported as a cancelled selection. The certificate is disposed
        // when the method ends, after its serial number and issuer have been copied into the
        // result.
        using var cert = VzpCertificatePicker.SelectFromCurrentUserMy();
        if (cert is null)
        {
            return Fail("CERT_CANCELLED", "Výběr certifikátu pro VZP Point byl zrušen.");
        }

        string signedDocument;
        try
        {
            // Only the Data element string is signed. Wrapping puts that exact string next to the
            // signature, so the signed text and the sent text stay the same characters.
            var dataElement = VzpAisEnvelope.BuildDataElement(sluzba, files);
            var signature = VzpAisPkcs7.SignDataElement(dataElement, cert);
            signedDocument = VzpAisEnvelope.WrapSignedDocument(dataElement, signature);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            _logger.LogError(ex, "VZP AIS: podpis XML výzvy selhal.");
            return Fail("SIGN_ERROR", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VZP AIS: sestavení výzvy selhalo.");
            return Fail("EXCEPTION", ex.Message);
        }

        string responseXml;
        try
        {
            // The gateway throws on a non-success HTTP status, and its message, which includes the
            // start of the response body, is passed to the caller.
            responseXml = await _gateway.PostRequestXmlAsync(signedDocument, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VZP AIS: HTTP POST na Point selhal.");
            return Fail("HTTP_ERROR", @"Komunikace s VZP Point selhala: " + ex.Message);
        }

        VzpAisParsedResponse parsed;
        try
        {
            parsed = VzpAisEnvelope.ParseResponse(responseXml);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VZP AIS: odpověď Pointu nelze zpracovat.");
            return Fail("BAD_RESPONSE", @"Odpověď VZP Point nelze zpracovat: " + ex.Message);
        }

        if (string.IsNullOrWhiteSpace(parsed.PodpisPem))
        {
            _logger.LogError("VZP AIS: odpověď Pointu neobsahuje podpis.");
            return Fail("VERIFY_ERROR", @"Odpověď VZP Point neobsahuje podpis.");
        }

        try
        {
            var portal = await _gateway.GetPortalSignCertificateAsync(cancellationToken).ConfigureAwait(false);
            // Any exception, whether from fetching the portal certificate or from the check over
            // the exact Data substring, turns into VERIFY_ERROR.
            VzpAisPkcs7.VerifyDataElement(parsed.DataElement, parsed.PodpisPem, portal);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VZP AIS: ověření podpisu odpovědi selhalo.");
            return Fail("VERIFY_ERROR", @"Podpis odpovědi VZP Point se nepodařilo ověřit. " + ex.Message);
        }

        // Only the code "0" counts as success. A missing PZP_Chyba arrives as "ERR" from
        // ParseResponse, so it fails. On failure the error log doubles as the error message.
        var msg = parsed.KodChyby == "0" ? parsed.ProtocolLog : parsed.ErrorLog;
        var ok = parsed.KodChyby == "0";
        return new PzpSendResult(
            ok,
            parsed.IdPodani,
            parsed.KodChyby,
            string.Empty,
            msg,
            cert.SerialNumber,
            cert.Issuer,
            ok ? null : msg);
    }

    /// <summary>
    /// A failed result carries IdPodani 0 and no log or certificate details.
    /// </summary>
    private static PzpSendResult Fail(string kod, string message)
        => new(false, 0, kod, string.Empty, null, null, null, message);
}
