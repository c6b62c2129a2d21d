namespace MelvoVex.Communications.Certificates.Models;

/// <summary>
/// Response from document signing operation
/// </summary>
public class SignResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Set only on cancellation, to USER_CANCELLED; other failures give only ErrorMessage.
    /// </summary>
    public string? ErrorCode { get; set; }
    public string? OutputFile { get; set; }
}
