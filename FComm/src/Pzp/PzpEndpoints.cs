/*
 * Registers three routes for the submission service: sending files, registering a certificate and
 * returning a fixed info document. Both POST routes return 400 for a blank required field before
 * calling the service. They then map the service's error code to 403, 400 or 500 by fixed code
 * sets, and otherwise return 200 with the whole result. An exception caught in either handler
 * becomes a 500 with its message. The info route returns fixed values plus the service code and
 * the production and pilot code lists read from library types.
 */
using MelvoVex.Communications.Pzp;
using MelvoVex.Communications.Pzp.Models;
using System.Text.Json;
using MelvoVex.Communications.Pzp.Services;

namespace FComm.Pzp;

public static class PzpEndpoints
{
    public static WebApplication MapPzpEndpoints(this WebApplication app)
    {
        app.MapPost("/pzp/send", async (PzpSendRequest req, IPzpSubmissionService pzpService) =>
        {
            try
            {
                // Fields are checked in the order Zp, Sluzba, VstupniSoubory, only the first blank
                // one is reported, and whitespace-only counts as blank.
                if (string.IsNullOrWhiteSpace(req.Zp))
                    return Results.BadRequest(new { success = false, error = "Zp je povinný." });
                if (string.IsNullOrWhiteSpace(req.Sluzba))
                    return Results.BadRequest(new { success = false, error = "Sluzba je povinná." });
                if (string.IsNullOrWhiteSpace(req.VstupniSoubory))
                    return Results.BadRequest(new { success = false, error = "VstupniSoubory je povinné." });

                var result = await pzpService.SendAsync(req);

                // Codes are compared exactly; a code in none of the three sets, including null,
                // falls through to 200.
                if (result.KodChyby == "BLOCKED" || result.KodChyby == "INVALID_SERVICE" || result.KodChyby == "UNSUPPORTED")
                    return Results.Json(new { success = false, error = result.Error }, statusCode: 403);
                if (result.KodChyby is "FILE_NOT_FOUND" or "MISSING_FILES" or "XSD_INVALID" or "WRONG_FORMAT" or "CERT_CANCELLED")
                    return Results.Json(new { success = false, error = result.Error }, statusCode: 400);
                if (result.KodChyby is "EXCEPTION" or "HTTP_ERROR" or "VERIFY_ERROR" or "BAD_RESPONSE" or "SIGN_ERROR")
                    return Results.Json(new { success = false, error = result.Error }, statusCode: 500);

                // Here success mirrors result.Success, so a failed result with an unlisted code
                // still returns HTTP 200 with success false.
                return Results.Ok(new { success = result.Success, data = result });
            }
            catch (Exception ex)
            {
                return Results.Json(new { success = false, error = ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/pzp/register-cert", async (PzpRegisterCertRequest req, IPzpSubmissionService pzpService) =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(req.Zp))
                    return Results.BadRequest(new { success = false, error = "Zp je povinný." });
                if (string.IsNullOrWhiteSpace(req.Thumbprint))
                    return Results.BadRequest(new { success = false, error = "Thumbprint je povinný." });

                var result = await pzpService.RegisterCertAsync(req);

                // Same mapping pattern as the send route with its own sets: CERT_NOT_FOUND gives
                // 400 and EXCEPTION gives 500.
                if (result.KodChyby is "BLOCKED" or "UNSUPPORTED")
                    return Results.Json(new { success = false, error = result.Error }, statusCode: 403);
                if (result.KodChyby is "CERT_NOT_FOUND" or "CERT_EXPORT_ERROR" or "CERT_STORE_ERROR")
                    return Results.Json(new { success = false, error = result.Error }, statusCode: 400);
                if (result.KodChyby == "EXCEPTION")
                    return Results.Json(new { success = false, error = result.Error }, statusCode: 500);

                return Results.Ok(new { success = result.Success, data = result });
            }
            catch (Exception ex)
            {
                return Results.Json(new { success = false, error = ex.Message }, statusCode: 500);
            }
        });

        // Apart from the service code and the two code lists, every value in this response is a
        // literal.
        app.MapGet("/pzp/info", () => Results.Ok(new
        {
            dataSubmissionZp = PzpServiceCodes.DataSubmission,
            testFormaty = new[] { "HOZ.v2", "PPPZ.v2" },
            registerCertEndpointNaPortaluZp = "/pzp/register-cert",
            registerCertZeroService = "CERT",
            portalZpServer = "3.2.0.10",
            productionZpCodes = PzpProductionGuard.ProductionZpCodes,
            pilotZpCodes = PzpProductionGuard.PilotZpCodes,
            vzpDrHoz = new
            {
                kod = "VZP",
                point = "https://point.vzp.cz/kom_brana.phtml",
                certStranka = "https://point.vzp.cz/portal_sign.pem",
                formaty = new[] { "HOZ", "PPPZ" },
                poznamka = "AIS VZP Point – původní DR HOZ/PPPZ. Certifikát se nastavuje ve VZP Pointu, ne přes /pzp/register-cert. Bez testovacího prostředí."
            },
            poznamka = "Pro testování Portálu ZP použijte Zp=\"PILOT\" nebo \"PILOT-PZP\". Pro ostré podání nastavte AllowProductionSubmit=true. VZP (Zp=VZP) jde na point.vzp.cz, ne přes Syvafen SDK. XML HOZ.v2 / PPPZ.v2 se na Portálu ZP pozná z obsahu souboru. V pilotu Portálu ZP kodZdravotniPojistovny=999."
        }));

        return app;
    }
}
