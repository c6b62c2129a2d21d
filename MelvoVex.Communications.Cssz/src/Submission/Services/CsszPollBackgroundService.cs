using System.Net.Http.Headers;
using MelvoVex.Communications.Common.Diagnostics;
using MelvoVex.Communications.Cssz.Submission.Internal;
using MelvoVex.Communications.Cssz.Submission.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Cssz.Submission.Services;

public sealed class CsszPollBackgroundService : BackgroundService
{
    private const string SubmitUrlProd = "https://epodani.cssz.cz/VREP/submission";
    private const string PollUrlProd = "https://epodani.cssz.cz/VREP/poll";
    private const string SubmitUrlTest = "https://t-epodani.cssz.cz/VREP/submission";
    private const string PollUrlTest = "https://t-epodani.cssz.cz/VREP/poll";
    /// <summary>
    /// This is the tick used to check the queue. Each entry's own due time decides whether it is
    /// actually polled.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    private readonly CsszSubmissionStore _store;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<CsszPollBackgroundService> _logger;
    private readonly IDiagnosticCapture _diagnostics;

    // Poller je jen jedna instance FCOMM — držíme FileStream s FileShare.None.
    private FileStream? _pollerLock;
    /// <summary>
    /// This flag makes the lock-open error get logged once per service lifetime, even though the
    /// open is retried every tick.
    /// </summary>
    private bool _pollerLockErrorLogged;

    /// <summary>True = tato instance drží poller.lock a polluje podání.</summary>
    public bool IsPoller => _pollerLock != null;

    /// <summary>
    /// True = tato instance vlastní polling: drží poller.lock a má nevyřízená podání.
    /// Follower (nedrží lock) i držitel bez fronty vrací false — UI zbytečně neblokuje.
    /// </summary>
    public bool HasActivePolling => IsPoller && _store.HasUnfinished();

    /// <summary>
    /// MinValue makes the first non-forced purge run immediately.
    /// </summary>
    private DateTime _nextPurgeAt = DateTime.MinValue;

    public CsszPollBackgroundService(CsszSubmissionStore store, IHttpClientFactory httpFactory,
        ILogger<CsszPollBackgroundService> logger, IDiagnosticCapture? diagnostics = null)
    {
        _store = store;
        _httpFactory = httpFactory;
        _logger = logger;
        _diagnostics = diagnostics ?? NullDiagnosticCapture.Instance;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("CsszPollBackgroundService spuštěn.");
        // The queue is loaded even on instances that never get the lock, so HasUnfinished reflects
        // the persisted file. A file that cannot be read or written fails the load (the store logs
        // why) and is left as it is, and the service still runs.
        try { _store.Load(); }
        catch (Exception) { }

        try
        {
            using var timer = new PeriodicTimer(CheckInterval);
            // A cancelled WaitForNextTickAsync throws OperationCanceledException, which ends the
            // loop; the finally block still releases the lock.
            while (!stoppingToken.IsCancellationRequested && await timer.WaitForNextTickAsync(stoppingToken))
            {
                // Instances without the lock never poll or purge; they retry the lock every 5 s,
                // so a follower takes over once the holder exits.
                if (!TryHoldPollerLock())
                    continue;

                // A snapshot with ToList means state updates made during polling do not alter the
                // enumeration.
                var due = _store.GetDuePending(DateTime.UtcNow).ToList();
                foreach (var sub in due)
                {
                    if (stoppingToken.IsCancellationRequested) break;
                    await PollAndUpdateAsync(sub, stoppingToken);
                }

                // Průběžný úklid převzatých podání (nejvýše jednou za hodinu).
                PurgeIfDue(force: false);
            }
        }
        finally
        {
            // Disposing the stream releases the exclusive handle, letting another instance acquire
            // poller.lock.
            _pollerLock?.Dispose();
            _pollerLock = null;
        }
    }

    /// <summary>
    /// Drží <c>poller.lock</c> jako FileStream s FileShare.None. Při převzetí locku
    /// proběhne úklid. Follower lock neumí získat a zkusí to v dalším ticku.
    /// </summary>
    private bool TryHoldPollerLock()
    {
        if (_pollerLock != null)
            return true;

        try
        {
            // FileShare.None makes any second open fail with a sharing violation while this stream
            // lives. The open stream itself is the lock; the file is never written.
            _pollerLock = new FileStream(Path.Combine(_store.DataDirectory, "poller.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

            _logger.LogInformation("ČSSZ poller.lock získán, tato instance polluje podání.");
            // A purge runs on every acquisition, ignoring the hourly schedule.
            PurgeIfDue(force: true);
            return true;
        }
        catch (IOException ex) when (CsszSubmissionStore.IsSharingViolation(ex))
        {
            return false; // lock drží jiná instance — zkusíme v dalším ticku
        }
        catch (Exception ex)
        {
            // Hlavně UnauthorizedAccessException / IOException kromě sharing violation.
            // Logujeme jen jednou, lock se zkouší znovu každý tick.
            if (!_pollerLockErrorLogged)
            {
                _pollerLockErrorLogged = true;
                _logger.LogError(ex, "ČSSZ poller.lock nelze otevřít, tato instance podání nepolluje.");
            }
            return false;
        }
    }

    private void PurgeIfDue(bool force)
    {
        var now = DateTime.UtcNow;
        if (!force && now < _nextPurgeAt)
            return;

        // The next time is set before purging, so a failing purge is not retried until an hour
        // later.
        _nextPurgeAt = now.AddHours(1);
        int removed;
        try { removed = _store.PurgeDelivered(CsszSubmissionStore.DefaultRetention, now); }
        catch (Exception) { return; } // the store has logged why
        if (removed > 0)
            _logger.LogInformation("Uklizeno {Count} ČSSZ podání převzatých FA (retence {Days} dní)",
                removed, CsszSubmissionStore.DefaultRetention.TotalDays);
    }

    private async Task PollAndUpdateAsync(PendingSubmission sub, CancellationToken ct)
    {
        try
        {
            var pollBytes = GovTalkBuilder.BuildPollRequest(sub.ClassName, sub.CorrelationId, sub.VS);
            var pollUrl = sub.Mode == CsszServerMode.Production ? PollUrlProd : PollUrlTest;

            var http = _httpFactory.CreateClient("CsszClient");
            var content = new ByteArrayContent(pollBytes);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");

            var resp = await http.PostAsync(pollUrl, content, ct);
            var responseText = await resp.Content.ReadAsStringAsync(ct);

            await _diagnostics.CaptureAsync("cssz", "poll", sub.CorrelationId,
                System.Text.Encoding.UTF8.GetString(pollBytes), responseText,
                new Dictionary<string, string>
                {
                    ["mode"] = sub.Mode.ToString(),
                    ["className"] = sub.ClassName,
                    ["submissionId"] = sub.SubmissionId,
                    ["httpStatus"] = ((int)resp.StatusCode).ToString()
                }, ct: ct);

            var parsed = GovTalkParser.ParseXml(responseText);

            // An acknowledgement means the authority is still processing. Only the state and the
            // next poll interval are stored, and the entry stays pending.
            if (parsed.Qualifier == "acknowledgement")
            {
                // Zpracování stále probíhá — zapíšeme příští interval a čekáme.
                _store.UpdateState(sub.SubmissionId, CsszSubmissionState.Processing,
                    parsed.PollIntervalSeconds);
                _logger.LogDebug("ČSSZ poll ack pro {ID} (CorrelationID={CID}), příští poll za {Sec}s",
                    sub.SubmissionId, sub.CorrelationId, parsed.PollIntervalSeconds);
                return;
            }

            // Konečná odpověď — uložíme výsledek a potvrdíme převzetí.
            var finalResult = MapProcessingResult(parsed, sub.SubmissionId, sub.CorrelationId);
            // The result is persisted before DELETE is sent, so an acknowledgement failure cannot
            // lose the outcome; SendDeleteAsync swallows its own errors.
            _store.MarkCompleted(sub.SubmissionId, finalResult);
            _logger.LogInformation("ČSSZ podání {ID} dokončeno: State={State}, Errors={Err}",
                sub.SubmissionId, finalResult.State, finalResult.ErrorCount);

            await SendDeleteAsync(sub, http, ct);
        }
        catch (Exception ex)
        {
            // Nesmíme polling vyřadit natrvalo kvůli jedné chybě — další pokus za 5 minut.
            _logger.LogError(ex, "Chyba při pollu ČSSZ podání {ID} (CorrelationID={CID})",
                sub.SubmissionId, sub.CorrelationId);
            // This keeps the previous state and delays the entry by 300 s (5 minutes). A failure
            // after MarkCompleted (e.g. cancellation during DELETE is caught in SendDeleteAsync)
            // still lands here only if thrown before that point. A store that cannot be written
            // has logged why, and the entry stays due.
            try { _store.UpdateState(sub.SubmissionId, sub.State, 300); }
            catch (Exception) { }
        }
    }

    private async Task SendDeleteAsync(PendingSubmission sub, HttpClient http, CancellationToken ct)
    {
        try
        {
            var deleteBytes = GovTalkBuilder.BuildDeleteRequest(sub.ClassName, sub.CorrelationId, sub.VS);
            var deleteUrl = sub.Mode == CsszServerMode.Production ? SubmitUrlProd : SubmitUrlTest;

            var content = new ByteArrayContent(deleteBytes);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");

            var deleteResp = await http.PostAsync(deleteUrl, content, ct);
            var respText = await deleteResp.Content.ReadAsStringAsync(ct);
            var parsed = GovTalkParser.ParseXml(respText);

            // The second DELETE is sent only when the first was acknowledged as a delete. Its
            // response is not checked.
            if (parsed.Qualifier == "acknowledgement" && parsed.Function == "delete")
            {
                // DELETE potvrzen — po 30 s jej odešleme ještě jednou.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                content = new ByteArrayContent(deleteBytes);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
                await http.PostAsync(deleteUrl, content, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DELETE selhal pro CorrelationID={CID}", sub.CorrelationId);
        }
    }

    /// <summary>
    /// Převede GovTalk odpověď na poll na výsledek podání.
    /// </summary>
    private static CsszSubmitResult MapProcessingResult(GovTalkParsedResponse parsed, string submissionId, string correlationId)
    {
        // The qualifier "error" is a failure; otherwise a ČSSZ message that counts errors is a refusal.
        var isError = parsed.Qualifier == "error";
        var csszMsg = parsed.CsszMessage;

        return new CsszSubmitResult
        {
            SubmissionId = submissionId,
            CorrelationId = correlationId,

            State = isError ? CsszSubmissionState.Error
                : csszMsg?.CountErrors > 0 ? CsszSubmissionState.Rejected : CsszSubmissionState.Done,
            // Úspěch = není GovTalk Error a zpráva ČSSZ nehlásí žádné chyby.
            IsSuccess = !isError && (csszMsg?.CountErrors == 0 || csszMsg?.CountErrors == null),

            FormCount = csszMsg?.CountTotal,
            ErrorCount = csszMsg?.CountErrors,
            WarningCount = csszMsg?.CountWarn,

            MainErrorNumber = isError ? parsed.ErrNumber : csszMsg?.MainErrNum,
            MainErrorMessage = isError ? parsed.ErrText : csszMsg?.MainErrMsg,

            ProcessingProtocolXml = csszMsg?.RawXml,
            TimestampDate = csszMsg?.TimestampDate,
            TimestampTime = csszMsg?.TimestampTime,
            TimestampVerified = csszMsg?.SignatureValid ?? false,

            ErrorText = isError ? (parsed.ErrText ?? csszMsg?.MainErrMsg) : null,
            ErrorNumber = isError ? parsed.ErrNumber : null,
            ErrorType = isError ? parsed.ErrType : null,
            ErrorRaisedBy = isError ? parsed.ErrRaisedBy : null
        };
    }
}
