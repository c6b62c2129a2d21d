using MelvoVex.Communications.Ares.Models;
using MelvoVex.Communications.Common;

namespace MelvoVex.Communications.Ares.Services;

/// <summary>
/// Client for the ARES public registry (Administrativní registr ekonomických subjektů).
/// No API key required. Uses the VR and RŽP XML endpoints.
/// </summary>
public interface IAresService
{
    /// <summary>
    /// Queries ARES for a legal entity by its IČO (8-digit identification number).
    /// Combines VR and RŽP responses and resolves the legal form name from the ARES číselník.
    /// </summary>
    Task<ServiceResult<AresSubjectInfo>> GetSubjectInfoAsync(string ico, CancellationToken ct = default);
}
