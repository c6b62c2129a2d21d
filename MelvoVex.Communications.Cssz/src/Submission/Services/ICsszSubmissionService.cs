using MelvoVex.Communications.Cssz.Submission.Models;
using MelvoVex.Communications.Common;

namespace MelvoVex.Communications.Cssz.Submission.Services;

/// <summary>
/// Služba pro odesílání podání do ČSSZ e-Podání API.
///
///„Podání" = jedna zpráva kategorie Podani s N přílohami.
///
/// Životní cyklus:
///   1. SubmitAsync → ePodaniValidace → vrací submission_id + PENDING stav
///   2. Polling GetSubmissionStateAsync → DONE/REJECTED/ERROR
///   3. Při DONE → AcknowledgeAsync
/// </summary>
public interface ICsszSubmissionService
{
    /// <summary>
    /// Vytvoří podání = jedna zpráva kategorie Podani s daným počtem příloh
    /// a odešle do ePodaniValidace.
    /// </summary>
    Task<ServiceResult<CsszSubmitResult>> SubmitAsync(
        CsszSubmitRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Zjistí aktuální stav podání.
    /// </summary>
    Task<ServiceResult<CsszSubmitResult>> GetSubmissionStateAsync(
        String submissionId,
        CancellationToken ct = default);

    /// <summary>
    /// Vrací stav podání dle correlation id (pokud bylo nastaveno při SubmitAsync).
    /// </summary>
    Task<ServiceResult<CsszSubmitResult>> GetSubmissionStateByCorrelationIdAsync(
        String correlationId,
        CancellationToken ct = default);

    /// <summary>
    /// Potvrzení podání.
    /// </summary>
    Task<ServiceResult<Boolean>> AcknowledgeAsync(
        String submissionId,
        CancellationToken ct = default);

    /// <summary>
    /// Sestaví zprávu podání z parametrů bez fyzického odeslání.
    /// </summary>
    Task<ServiceResult<String>> BuildMessageAsync(
        CsszSubmitRequest request,
        CancellationToken ct = default);
}
