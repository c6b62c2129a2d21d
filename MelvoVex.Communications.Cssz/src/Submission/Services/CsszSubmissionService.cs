/*
 * Sends XML filings to the ČSSZ VREP gateway over GovTalk. SubmitAsync loads the XML bytes, signs
 * them with the caller's certificate, encrypts them for the ČSSZ encryption certificate, wraps the
 * result in a GovTalk submit request and posts it. Depending on the response and
 * SyncTimeoutSeconds, it then returns a final result at once, returns Pending (recording it in the
 * optional store), or polls until a result or a deadline and finishes with a delete request that
 * closes the session. The store-backed query and acknowledge methods only read state that another
 * component writes, and BuildMessageAsync repeats the load, sign, encrypt and envelope steps
 * without sending anything.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using MelvoVex.Communications.Certificates;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Common.Diagnostics;
using MelvoVex.Communications.Cssz.Certificates;
using MelvoVex.Communications.Cssz.Submission.Internal;
using MelvoVex.Communications.Cssz.Submission.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Cssz.Submission.Services;

/// <summary>
/// Služba pro odesílání podání na ČSSZ VREP (GovTalk-based).
///
/// Portováno z cscssz_puvp_main.pas:
///   - CssZ_SendMessage    → BuildMessage (podpis + šifrování)
///   - CssZ_Send_Submit    → PostAndParseSubmit
///   - CssZ_Send_Poll      → PostAndParsePoll
///   - CssZ_Send_Delete    → PostAndParseDelete
///
/// Architektura (fáze 1 — synchronní):
///   1. Načti XML soubor nebo string
///   2. Podepiš certifikátem z CurrentUser\My
///   3. Zašifruj pro ČSSZ
///   4. Postav GovTalk envelope (Request + Message)
///   5. POST na epodani.cssz.cz/VREP/submission
///   6. Pokud ČSSZ vrátí acknowledgement → poll každých N sekund
///   7. Po dokončení zpracování → DELETE (cleanup)
///   8. Vrať CsszSubmitResult s výsledkem a počtem chyb
///
/// Fáze 2: asynchronní polling přes CsszSubmissionStore
/// a SubmissionPollingService — tato služba pouze odešle a vrátí Pending.
/// </summary>
internal sealed class CsszSubmissionService : ICsszSubmissionService
{
    /// <summary>
    /// Production and test endpoint pairs. GetSubmitUrl and GetPollUrl pick the production pair
    /// only for CsszServerMode.Production, and the test pair for any other mode. The delete request
    /// reuses the submission endpoint, so there is no separate delete URL.
    /// </summary>
    private const string SubmitUrlProd = "https://epodani.cssz.cz/VREP/submission";
    private const string PollUrlProd = "https://epodani.cssz.cz/VREP/poll";
    private const string SubmitUrlTest = "https://t-epodani.cssz.cz/VREP/submission";
    private const string PollUrlTest = "https://t-epodani.cssz.cz/VREP/poll";

    private readonly ICsszCertificateManager _certManager;
    private readonly ICertificateService _certificateService;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<CsszSubmissionService> _logger;
    /// <summary>
    /// Optional store. When it is null, the asynchronous query and acknowledge methods return Fail,
    /// and an asynchronous submission is returned as Pending without being recorded anywhere, so it
    /// cannot be looked up later.
    /// </summary>
    private readonly CsszSubmissionStore? _store;
    /// <summary>
    /// Never null after construction, because the constructor falls back to NullDiagnosticCapture.
    /// Capture calls can therefore be awaited without null checks.
    /// </summary>
    private readonly IDiagnosticCapture _diagnostics;

    public CsszSubmissionService(
        ICsszCertificateManager certManager,
        ICertificateService certificateService,
        IHttpClientFactory httpFactory,
        ILogger<CsszSubmissionService> logger,
        CsszSubmissionStore? store = null,
        IDiagnosticCapture? diagnostics = null)
    {
        _certManager = certManager;
        _certificateService = certificateService;
        _httpFactory = httpFactory;
        _logger = logger;
        _store = store;
        _diagnostics = diagnostics ?? NullDiagnosticCapture.Instance;
    }

    // ── Fáze 1: synchronní podání ────────────────────────────────────────────

    /// <inheritdoc/>
    public async Task<ServiceResult<CsszSubmitResult>> SubmitAsync(
        CsszSubmitRequest request, CancellationToken ct = default)
    {
        // The production guard runs before any file, certificate or network work, so a blocked
        // production submission returns Fail with no side effects. Only
        // CsszProductionSubmitBlockedException is turned into Fail here; any other exception from
        // the guard propagates to the caller.
        try { CsszProductionGuard.EnsureAllowed(request.Thumbprint, request.Mode == CsszServerMode.Production, request.AllowProductionSubmit); }
        catch (CsszProductionSubmitBlockedException ex)
        {
            _logger.LogWarning("ČSSZ produkční podání blokováno: {Message}", ex.Message);
            return ServiceResult<CsszSubmitResult>.Fail(ex.Message);
        }
        // ── 1. Načti obsah ──────────────────────────────────────────────────
        byte[] rawBytes;
        // The file path takes precedence when both sources are set, and an empty string counts as
        // absent. Inline XmlContent is encoded as UTF-8, so the signed bytes are the UTF-8 form of
        // the string.
        if (!string.IsNullOrEmpty(request.XmlFilePath))
        {
            if (!File.Exists(request.XmlFilePath))
                return ServiceResult<CsszSubmitResult>.Fail(
                    $"XML soubor nenalezen: {request.XmlFilePath}");
            rawBytes = await File.ReadAllBytesAsync(request.XmlFilePath, ct);
        }
        else if (!string.IsNullOrEmpty(request.XmlContent))
        {
            rawBytes = System.Text.Encoding.UTF8.GetBytes(request.XmlContent);
        }
        else
        {
            return ServiceResult<CsszSubmitResult>.Fail(
                "Zadejte XmlContent nebo XmlFilePath.");
        }

        // ── 2. Načti certifikát ─────────────────────────────────────────────
        var signerCert = _certificateService.GetCertificateByThumbprint(request.Thumbprint);
        // Signing needs both a certificate found by thumbprint and its private key. Either failure
        // returns Fail before the ČSSZ certificate is fetched.
        if (signerCert is null)
            return ServiceResult<CsszSubmitResult>.Fail(
                $"Certifikát s thumbprintem '{request.Thumbprint}' nebyl nalezen v CurrentUser\\My store.");
        if (!signerCert.HasPrivateKey)
            return ServiceResult<CsszSubmitResult>.Fail(
                $"Certifikát '{request.Thumbprint}' nemá privátní klíč.");

        // ── 3. Načti šifrovací certifikát ČSSZ ─────────────────────────────
        X509Certificate2 csszCert;
        try
        {
            // A failure to obtain the ČSSZ encryption certificate is logged with its exception and
            // returned as Fail, so the submission never reaches the network.
            csszCert = await _certManager.GetEncryptionCertAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nepodařilo se načíst šifrovací certifikát ČSSZ");
            return ServiceResult<CsszSubmitResult>.Fail(
                $"Nepodařilo se načíst šifrovací certifikát ČSSZ: {ex.Message}");
        }

        // ── 4. Krypto příprava ──────────────────────────────────────────────
        string encodedZfo, messageBase64;
        try
        {
            // PrepareSubmission does the signing and encryption in one call and returns two
            // strings, the encoded ZFO and the Base64 message. Both go unchanged into the GovTalk
            // message body.
            var crypto = new CsszMessageCrypto(csszCert);
            (encodedZfo, messageBase64) = crypto.PrepareSubmission(rawBytes, signerCert);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chyba kryptografické přípravy (Class={Class}, Thumbprint={Tp})",
                request.ClassName, request.Thumbprint);
            return ServiceResult<CsszSubmitResult>.Fail(
                $"Chyba kryptografické přípravy: {ex.Message}");
        }

        // ── 5. Postav GovTalk envelope ──────────────────────────────────────
        var govTalkMessage = GovTalkBuilder.BuildCsszMessage(
            request.EnvelopeType, encodedZfo, messageBase64,
            "MelvoVex.FComm",
            "1.0");

        // ClassName and VS identify the submission in the envelope. The same two values are passed
        // again to the poll and delete builders, so the request's values must not change between
        // these calls.
        var requestXmlBytes = GovTalkBuilder.BuildSubmitRequest(
            request.ClassName, request.VS, govTalkMessage);

        _logger.LogInformation(
            "Odesílám ČSSZ podání: ClassName={Class}, EnvType={Env}, VS={VS}, Mode={Mode}",
            request.ClassName, request.EnvelopeType, request.VS, request.Mode);

        // ── 6. POST na ČSSZ ────────────────────────────────────────────────
        var http = _httpFactory.CreateClient("CsszClient");
        // The submit URL is chosen by mode only. Poll and delete requests made later in the same
        // call go to the matching server.
        var submitUrl = GetSubmitUrl(request.Mode);

        GovTalkParsedResponse parsed;
        try
        {
            // The serialized envelope bytes are posted as-is with an explicit XML content type and
            // UTF-8 charset.
            var content = new ByteArrayContent(requestXmlBytes);
            content.Headers.ContentType =
                MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");

            // The HTTP status code is not used to decide the outcome; it only goes to the log and
            // diagnostics, and the body is parsed whatever the status. Exceptions from the post,
            // the diagnostics capture or parsing are caught below and returned as Ok with State
            // Error rather than Fail. Callers can therefore tell validation failures (Fail) apart
            // from communication outcomes (Ok with a state).
            var resp = await http.PostAsync(submitUrl, content, ct);
            var responseXml = await resp.Content.ReadAsStringAsync(ct);
            _logger.LogDebug("ČSSZ Submit odpověď (HTTP {Code}):\n{Body}",
                (int)resp.StatusCode, responseXml);
            // Diagnostika ČSSZ request/response (submit), je-li zapnutá
            await _diagnostics.CaptureAsync("cssz", "submit", null,
                System.Text.Encoding.UTF8.GetString(requestXmlBytes), responseXml,
                new Dictionary<string, string>
                {
                    ["mode"] = request.Mode.ToString(),
                    ["className"] = request.ClassName,
                    ["httpStatus"] = ((int)resp.StatusCode).ToString()
                }, ct: ct);

            // The GovTalk response is parsed into the qualifier, the correlation ID, the poll
            // interval, error fields and the optional ČSSZ processing message that the branches
            // below inspect.
            parsed = GovTalkParser.ParseXml(responseXml);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HTTP chyba při odesílání podání na ČSSZ");
            return ServiceResult<CsszSubmitResult>.Ok(new CsszSubmitResult
            {
                State = CsszSubmissionState.Error,
                ErrorText = $"HTTP chyba při odesílání: {ex.Message}"
            });
        }

        // ── 7. Okamžitá GovTalk chyba (GateKeeper odmítl) ──────────────────
        if (parsed.Qualifier == "error" &&
            string.IsNullOrEmpty(parsed.CorrelationId))
        {
            // An error qualifier with no correlation ID means no session was opened, so there is
            // nothing to poll or delete. MapToErrorResult receives null and generates its own
            // submission ID. An error that does carry a correlation ID falls through to the
            // processing path below.
            _logger.LogWarning("ČSSZ vrátilo GovTalk chybu #{Num}: {Text}",
                parsed.ErrNumber, parsed.ErrText);
            return ServiceResult<CsszSubmitResult>.Ok(MapToErrorResult(parsed, null));
        }

        // A missing correlation ID becomes an empty string. The submission ID is a local GUID in
        // "N" format (32 hex digits, no hyphens), independent of anything ČSSZ returns.
        var correlationId = parsed.CorrelationId ?? "";
        var submissionId = Guid.NewGuid().ToString("N");
        _logger.LogInformation(
            "ČSSZ Submit: Qualifier={Q}, CorrelationID={CID}, PollInterval={PI}s",
            parsed.Qualifier, correlationId, parsed.PollIntervalSeconds);

        // ── 8. Okamžitý výsledek (processing-done ve stejném response) ──────
        if (parsed.IsProcessingDone)
        {
            // The final result arrived in the submit response itself. The session is closed with a
            // delete only when the mapped result reports IsCompleted; otherwise the result is
            // returned without a delete.
            var done = MapProcessingResult(parsed, submissionId, correlationId);
            // Uzavři session
            if (done.IsCompleted)
                await SendDeleteAsync(request, correlationId, http, ct);
            return ServiceResult<CsszSubmitResult>.Ok(done);
        }

        // ── 9. Asynchronní režim (SyncTimeoutSeconds==0): okamžitě Pending ───
        if (request.SyncTimeoutSeconds == 0)
        {
            // SyncTimeoutSeconds of zero selects the asynchronous mode. The Pending result carries
            // the server's poll interval, and the store entry schedules its first poll that many
            // seconds ahead; for example, an interval of 60 gives NextPollAt one minute after now
            // in UTC.
            var pending = new CsszSubmitResult
            {
                SubmissionId = submissionId,
                CorrelationId = correlationId,
                State = CsszSubmissionState.Pending,
                PollIntervalSeconds = parsed.PollIntervalSeconds
            };
            _store?.AddPending(new PendingSubmission
            {
                SubmissionId = submissionId,
                CorrelationId = correlationId,
                ClassName = request.ClassName,
                VS = request.VS,
                Mode = request.Mode,
                NextPollAt = DateTime.UtcNow.AddSeconds(parsed.PollIntervalSeconds),
                State = CsszSubmissionState.Pending,
            });
            // Only exactly zero takes this branch. A negative SyncTimeoutSeconds gives a deadline
            // already in the past, so the loop below is skipped and the Timeout result is returned
            // at once.
            return ServiceResult<CsszSubmitResult>.Ok(pending);
        }

        // ── 10. Synchronní čekání: poll dokud nepřijde results nebo vyprší čas ──
        var deadline = DateTime.UtcNow.AddSeconds(request.SyncTimeoutSeconds);
        // The interval starts from the submit response and is refreshed after each poll. The
        // latest value is also reported in the Timeout result.
        int pollInterval = parsed.PollIntervalSeconds;
        var pollUrl = GetPollUrl(request.Mode);

        // The deadline is checked only before each wait, and the poll runs after the wait, so the
        // last poll can finish after the deadline. For example, with a 30 s timeout and a 20 s
        // interval, the check passes at 0 s and again at about 20 s, so a poll is sent at about 40
        // s.
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // The wait is never shorter than 5 s. For example, a server interval of 0 or 2 gives a
            // 5 s wait, and 60 gives 60 s.
            var delay = TimeSpan.FromSeconds(Math.Max(pollInterval, 5));
            _logger.LogDebug("Čekám {Sec}s na odpověď ČSSZ (CorrelationID={CID})...",
                delay.TotalSeconds, correlationId);
            // This delay is outside the try block, so cancellation while waiting throws
            // OperationCanceledException out of SubmitAsync instead of producing a result.
            await Task.Delay(delay, ct);

            // ── 11. POST pollu ─────────────────────────────────────────────
            var pollXml = GovTalkBuilder.BuildPollRequest(
                request.ClassName, correlationId, request.VS);

            GovTalkParsedResponse pollResp;
            try
            {
                // Each poll builds a fresh request from ClassName, the correlation ID and VS. As
                // with submit, the HTTP status is recorded but not checked.
                var pollContent = new ByteArrayContent(pollXml);
                pollContent.Headers.ContentType =
                    MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
                var pollHttpResponse = await http.PostAsync(pollUrl, pollContent, ct);
                var pollRespXml = await pollHttpResponse.Content.ReadAsStringAsync(ct);
                _logger.LogDebug("ČSSZ Poll odpověď:\n{Body}", pollRespXml);
                await _diagnostics.CaptureAsync("cssz", "poll", correlationId,
                    System.Text.Encoding.UTF8.GetString(pollXml), pollRespXml,
                    new Dictionary<string, string>
                    {
                        ["mode"] = request.Mode.ToString(),
                        ["className"] = request.ClassName,
                        ["httpStatus"] = ((int)pollHttpResponse.StatusCode).ToString()
                    }, ct: ct);
                pollResp = GovTalkParser.ParseXml(pollRespXml);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "HTTP chyba při pollu ČSSZ");
                // A failure of the poll request, its diagnostics capture or its parsing (including
                // cancellation during the request) ends the call with an Error result that keeps
                // both IDs.
                return ServiceResult<CsszSubmitResult>.Ok(new CsszSubmitResult
                {
                    SubmissionId = submissionId,
                    CorrelationId = correlationId,
                    State = CsszSubmissionState.Error,
                    ErrorText = $"HTTP chyba při pollu: {ex.Message}"
                });
            }

            // The server can change the pacing on every poll. This value feeds the next wait
            // through the 5 s minimum above.
            pollInterval = pollResp.PollIntervalSeconds;

            // Still processing?
            if (pollResp.Qualifier == "acknowledgement")
            {
                // Only an acknowledgement means the request is still being processed. Any other
                // qualifier, including error, is treated as final and mapped below.
                _logger.LogDebug("ČSSZ stále zpracovává (acknowledgement), čekám dál...");
                continue;
            }

            // Processing done
            var result = MapProcessingResult(pollResp, submissionId, correlationId);
            _logger.LogInformation(
                "ČSSZ zpracování dokončeno: State={State}, Errors={Err}",
                result.State, result.ErrorCount);

            // ── 12. DELETE ─────────────────────────────────────────────────
            await SendDeleteAsync(request, correlationId, http, ct);

            return ServiceResult<CsszSubmitResult>.Ok(result);
        }

        // ── 13. Timeout ─────────────────────────────────────────────────────
        _logger.LogWarning(
            "Čekání na ČSSZ vypršelo (timeout {Sec}s), CorrelationID={CID}",
            request.SyncTimeoutSeconds, correlationId);

        // On timeout, no delete is sent and nothing is written to the store. The correlation ID
        // and last interval are returned so that the caller can still find the submission.
        return ServiceResult<CsszSubmitResult>.Ok(new CsszSubmitResult
        {
            SubmissionId = submissionId,
            CorrelationId = correlationId,
            State = CsszSubmissionState.Timeout,
            ErrorText = $"Čas čekání {request.SyncTimeoutSeconds}s na odpověď ČSSZ vypršel.",
            PollIntervalSeconds = pollInterval
        });
    }

    // ── Fáze 2: asynchronní polling (SubmissionPollingService) ──────────────

    /// <inheritdoc/>
    public Task<ServiceResult<CsszSubmitResult>> GetSubmissionStateAsync(
        string submissionId, CancellationToken ct = default)
    {
        // The store-backed methods run synchronously and return completed tasks, and the
        // cancellation token is not used. Without a store, all three return Fail.
        if (_store is null)
            return Task.FromResult(ServiceResult<CsszSubmitResult>.Fail(
                "Asynchronní polling (Fáze 2) není aktivní. " +
                "Spusťte fcomm s AddCsszPolling()."));

        // An unknown ID gives null from the store, which is reported as not found.
        var submission = _store.Get(submissionId);
        if (submission is null)
            return Task.FromResult(ServiceResult<CsszSubmitResult>.Fail(
                $"Podání '{submissionId}' nebylo nalezeno."));

        return Task.FromResult(ServiceResult<CsszSubmitResult>.Ok(
            MapFromStore(submission)));
    }

    /// <inheritdoc/>
    public Task<ServiceResult<CsszSubmitResult>> GetSubmissionStateByCorrelationIdAsync(
        string correlationId, CancellationToken ct = default)
    {
        if (_store is null)
            return Task.FromResult(ServiceResult<CsszSubmitResult>.Fail(
                "Asynchronní polling (Fáze 2) není aktivní. " +
                "Spusťte fcomm s AddCsszPolling()."));

        // A blank correlation ID is rejected before the lookup.
        if (string.IsNullOrWhiteSpace(correlationId))
            return Task.FromResult(ServiceResult<CsszSubmitResult>.Fail(
                "correlationId je povinný."));

        var submission = _store.GetByCorrelationId(correlationId);
        if (submission is null)
            return Task.FromResult(ServiceResult<CsszSubmitResult>.Fail(
                $"Podání s CorrelationID '{correlationId}' nebylo nalezeno."));

        return Task.FromResult(ServiceResult<CsszSubmitResult>.Ok(
            MapFromStore(submission)));
    }

    /// <inheritdoc/>
    public Task<ServiceResult<bool>> AcknowledgeAsync(
        string submissionId, CancellationToken ct = default)
    {
        if (_store is null)
            return Task.FromResult(ServiceResult<bool>.Fail(
                "Asynchronní polling (Fáze 2) není aktivní. " +
                "Spusťte fcomm s AddCsszPolling()."));

        if (string.IsNullOrWhiteSpace(submissionId))
            return Task.FromResult(ServiceResult<bool>.Fail("submissionId je povinný."));

        // A false result from the store is reported as not found. A successful acknowledgement is
        // logged and returned as true.
        var acknowledged = _store.TryAcknowledge(submissionId);
        if (!acknowledged)
            return Task.FromResult(ServiceResult<bool>.Fail(
                $"Podání '{submissionId}' nebylo nalezeno."));

        _logger.LogInformation("FA převzala výsledek ČSSZ podání {ID}", submissionId);
        return Task.FromResult(ServiceResult<bool>.Ok(true));
    }

    /// <summary>Převede uložený stav na CsszSubmitResult.</summary>
    private static CsszSubmitResult MapFromStore(PendingSubmission submission)
    {
        // While no final result exists, only the IDs and the stored state are returned, with a
        // fixed poll interval of 300 seconds as the hint to the caller.
        if (submission.FinalResult is null)
        {
            return new CsszSubmitResult
            {
                SubmissionId = submission.SubmissionId,
                CorrelationId = submission.CorrelationId,
                State = submission.State,
                PollIntervalSeconds = 300
            };
        }

        // The state comes from the stored submission, not from the final result. Every other
        // outcome field is copied from the final result, including its own poll interval.
        var fr = submission.FinalResult;
        return new CsszSubmitResult
        {
            SubmissionId = submission.SubmissionId,
            CorrelationId = submission.CorrelationId,
            State = submission.State,
            IsSuccess = fr.IsSuccess,
            FormCount = fr.FormCount,
            ErrorCount = fr.ErrorCount,
            WarningCount = fr.WarningCount,
            MainErrorNumber = fr.MainErrorNumber,
            MainErrorMessage = fr.MainErrorMessage,
            ProcessingProtocolXml = fr.ProcessingProtocolXml,
            FormErrors = fr.FormErrors,
            TimestampDate = fr.TimestampDate,
            TimestampTime = fr.TimestampTime,
            TimestampVerified = fr.TimestampVerified,
            ErrorText = fr.ErrorText,
            ErrorNumber = fr.ErrorNumber,
            ErrorType = fr.ErrorType,
            ErrorRaisedBy = fr.ErrorRaisedBy,
            PollIntervalSeconds = fr.PollIntervalSeconds
        };
    }

    // ── Envelope preparation (FileSync — DMS) ────────────────────────────────

    /// <inheritdoc/>
    public async Task<ServiceResult<string>> BuildMessageAsync(
        CsszSubmitRequest request, CancellationToken ct = default)
    {
        // ── 1. Načti obsah ──────────────────────────────────────────────────
        byte[] rawBytes;
        // Uses the same content rules as SubmitAsync: file path first, then UTF-8 XmlContent, else
        // Fail. Unlike SubmitAsync, this method runs no production guard and posts nothing.
        if (!string.IsNullOrEmpty(request.XmlFilePath))
        {
            if (!File.Exists(request.XmlFilePath))
                return ServiceResult<string>.Fail(
                    $"XML soubor nenalezen: {request.XmlFilePath}");
            rawBytes = await File.ReadAllBytesAsync(request.XmlFilePath, ct);
        }
        else if (!string.IsNullOrEmpty(request.XmlContent))
        {
            rawBytes = System.Text.Encoding.UTF8.GetBytes(request.XmlContent);
        }
        else
        {
            return ServiceResult<string>.Fail(
                "Zadejte XmlContent nebo XmlFilePath.");
        }

        // ── 2. Načti certifikát ─────────────────────────────────────────────
        var signerCert = _certificateService.GetCertificateByThumbprint(request.Thumbprint);
        // Only the presence of the signer certificate is checked here. Signing problems surface
        // from PrepareSubmission inside the try block below.
        if (signerCert is null)
            return ServiceResult<string>.Fail(
                $"Certifikát '{request.Thumbprint}' nenalezen.");

        // ── 3. Načti šifrovací certifikát ČSSZ ─────────────────────────────
        X509Certificate2 csszCert;
        try
        {
            csszCert = await _certManager.GetEncryptionCertAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BuildMessage: nepodařilo se načíst šifrovací cert ČSSZ");
            return ServiceResult<string>.Fail($"Šifrovací cert ČSSZ: {ex.Message}");
        }

        // ── 4. Krypto + envelope ────────────────────────────────────────────
        try
        {
            // The try block covers both the crypto step and envelope building, so an exception
            // from either is logged and returned as Fail.
            var crypto = new CsszMessageCrypto(csszCert);
            var (encodedZfo, messageBase64) =
                crypto.PrepareSubmission(rawBytes, signerCert);

            var govTalkMessage = GovTalkBuilder.BuildCsszMessage(
                request.EnvelopeType, encodedZfo, messageBase64,
                "MelvoVex.FComm",
                "1.0");

            var requestXml = GovTalkBuilder.BuildSubmitRequest(
                request.ClassName, request.VS, govTalkMessage);

            // The envelope bytes are decoded back to a UTF-8 string. The caller receives the exact
            // body that SubmitAsync would post to the submission endpoint.
            return ServiceResult<string>.Ok(System.Text.Encoding.UTF8.GetString(requestXml));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BuildMessage: chyba kryptografické přípravy (Class={Class})",
                request.ClassName);
            return ServiceResult<string>.Fail($"Chyba kryptografické přípravy: {ex.Message}");
        }
    }

    // ── Pomocné metody ───────────────────────────────────────────────────────

    /// <summary>
    /// Pošle DELETE request pro uzavření komunikace s ČSSZ.
    /// CorrelationID se zachovává do DELETE request.
    /// Portováno z CssZ_Send_Delete z Pascal kódu.
    /// </summary>
    private async Task SendDeleteAsync(
        CsszSubmitRequest request, string correlationId,
        HttpClient http, CancellationToken ct)
    {
        // All delete work is inside one try block. Any failure, including cancellation, is logged
        // as a warning and swallowed, so the caller's already mapped result is returned
        // regardless.
        try
        {
            var deleteBytes = GovTalkBuilder.BuildDeleteRequest(
                request.ClassName, correlationId, request.VS);
            // The delete carries the correlation ID and the original ClassName and VS, and goes to
            // the submission URL for the request's mode.
            var deleteUrl = GetSubmitUrl(request.Mode); // DELETE používá stejný endpoint

            var deleteContent = new ByteArrayContent(deleteBytes);
            deleteContent.Headers.ContentType =
                MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");

            _logger.LogDebug("Posílám DELETE pro CorrelationID={CID}", correlationId);
            var deleteResp = await http.PostAsync(deleteUrl, deleteContent, ct);
            var responseText = await deleteResp.Content.ReadAsStringAsync(ct);
            // Only the HTTP status is recorded as metadata for the delete exchange, unlike submit
            // and poll, which also record the mode and class name.
            await _diagnostics.CaptureAsync("cssz", "delete", correlationId,
                System.Text.Encoding.UTF8.GetString(deleteBytes), responseText,
                new Dictionary<string, string> { ["httpStatus"] = ((int)deleteResp.StatusCode).ToString() }, ct: ct);

            // DELETE může vrátit acknowledgement — čekej 30s a pošli znovu
            var parsed = GovTalkParser.ParseXml(responseText);
            // A delete acknowledged but not yet done gets one retry after 30 s. The retry's
            // response is neither read nor checked, so there is no further retry.
            if (parsed.Qualifier == "acknowledgement" && parsed.Function == "delete")
            {
                _logger.LogDebug("DELETE ack, čekám 30s a opakuji...");
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                // The retry uses a new content object built over the same delete bytes rather than
                // resending the first one.
                deleteContent = new ByteArrayContent(deleteBytes);
                deleteContent.Headers.ContentType =
                    MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
                await http.PostAsync(deleteUrl, deleteContent, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DELETE selhal pro CorrelationID={CID} (noncritical)", correlationId);
        }
    }

    /// <summary>Namapuje GovTalk processing-done response na CsszSubmitResult.</summary>
    private static CsszSubmitResult MapProcessingResult(
        GovTalkParsedResponse parsed, string submissionId, string correlationId)
    {
        // State is Error for an error qualifier, otherwise Rejected when the processing message
        // reports more than zero errors, otherwise Done. A missing message or a null count
        // compares as not greater than zero and so gives Done. For example, a non-error response
        // with CountErrors 2 gives Rejected and IsSuccess false, while CountErrors 0 gives Done
        // and IsSuccess true.
        var isError = parsed.Qualifier == "error";
        var msg = parsed.CsszMessage;
        // The error fields are filled only for an error qualifier. ErrorText falls back to the
        // message's main error text when the GovTalk error text is null. The main error number and
        // message come from the GovTalk error fields on error, and from the processing message
        // otherwise.
        return new CsszSubmitResult
        {
            SubmissionId = submissionId,
            CorrelationId = correlationId,
            State = isError ? CsszSubmissionState.Error
                : msg?.CountErrors > 0 ? CsszSubmissionState.Rejected : CsszSubmissionState.Done,
            IsSuccess = !isError && (msg?.CountErrors ?? 0) == 0,
            FormCount = msg?.CountTotal,
            ErrorCount = msg?.CountErrors,
            WarningCount = msg?.CountWarn,
            MainErrorNumber = isError ? parsed.ErrNumber : msg?.MainErrNum,
            MainErrorMessage = isError ? parsed.ErrText : msg?.MainErrMsg,
            ProcessingProtocolXml = msg?.RawXml,
            TimestampDate = msg?.TimestampDate,
            TimestampTime = msg?.TimestampTime,
            TimestampVerified = msg?.SignatureValid ?? false,
            ErrorText = isError ? (parsed.ErrText ?? msg?.MainErrMsg) : null,
            ErrorNumber = isError ? parsed.ErrNumber : null,
            ErrorType = isError ? parsed.ErrType : null,
            ErrorRaisedBy = isError ? parsed.ErrRaisedBy : null
        };
    }

    /// <summary>Namapuje GovTalk error response na CsszSubmitResult.</summary>
    private static CsszSubmitResult MapToErrorResult(
        GovTalkParsedResponse parsed, string? submissionId) =>
        new CsszSubmitResult
        {
            SubmissionId = submissionId ?? Guid.NewGuid().ToString("N"),
            State = CsszSubmissionState.Error,
            ErrorText = parsed.ErrText,
            ErrorNumber = parsed.ErrNumber,
            ErrorType = parsed.ErrType,
            ErrorRaisedBy = parsed.ErrRaisedBy
        };

    /// <summary>
    /// Any mode other than Production, including values added later, goes to the test server.
    /// </summary>
    private static string GetSubmitUrl(CsszServerMode m) =>
        m == CsszServerMode.Production ? SubmitUrlProd : SubmitUrlTest;

    private static string GetPollUrl(CsszServerMode m) =>
        m == CsszServerMode.Production ? PollUrlProd : PollUrlTest;
}
