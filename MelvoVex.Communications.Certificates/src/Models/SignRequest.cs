namespace MelvoVex.Communications.Certificates.Models;

/// <summary>
/// Request for document signing
/// </summary>
public class SignRequest
{
    /// <summary>
    /// Thumbprint matching ignores case; paths are used exactly as given.
    /// </summary>
    public string Thumbprint { get; set; } = "";
    public string InputFile { get; set; } = "";
    public string OutputFile { get; set; } = "";
}
