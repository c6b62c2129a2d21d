/*
 * Result of a ČSSZ submission, holding its state, form/error/warning counts, main error, per-form
 * errors, protocol XML and timestamp fields, plus the per-form error record that fills FormErrors.
 */
namespace MelvoVex.Communications.Cssz.Submission.Models;

public class CsszSubmitResult
{
    /// <summary>
    /// Unless set in the initializer, each instance gets a fresh 32-character hex id (Guid "N"
    /// format, without hyphens).
    /// </summary>
    public string SubmissionId { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Starts null despite the non-nullable type; null! only silences the compiler warning.
    /// </summary>
    public string CorrelationId { get; init; } = null!;
    public CsszSubmissionState State { get; init; }
    /// <summary>
    /// Computed from State on every read: true for Done, Rejected or Error, false for Pending or
    /// Processing.
    /// </summary>
    public bool IsCompleted => State is CsszSubmissionState.Done or CsszSubmissionState.Rejected or CsszSubmissionState.Error;
    public bool IsSuccess { get; init; }
    public int? FormCount { get; init; }
    public int? ErrorCount { get; init; }
    public int? WarningCount { get; init; }
    public string? MainErrorNumber { get; init; }
    public string? MainErrorMessage { get; init; }
    public List<CsszProcessingError> FormErrors { get; init; } = [];
    public string? ProcessingProtocolXml { get; init; }
    public string? TimestampDate { get; init; }
    public string? TimestampTime { get; init; }
    public bool TimestampVerified { get; init; }
    public string? ErrorText { get; init; }
    public string? ErrorNumber { get; init; }
    public string? ErrorType { get; init; }
    public string? ErrorRaisedBy { get; init; }
    /// <summary>
    /// Defaults to 300 seconds (five minutes) when not set.
    /// </summary>
    public int PollIntervalSeconds { get; init; } = 300;
}

public class CsszProcessingError
{
    public int FormularOrder { get; init; }
    public string? FormularId { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorText { get; init; }
    public string? RaisedBy { get; init; }
    public string? ErrorType { get; init; }
}
