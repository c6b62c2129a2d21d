using System.Security.Cryptography.X509Certificates;
using MelvoVex.Communications.Certificates.Models;

namespace MelvoVex.Communications.Certificates;

/// <summary>
/// Service for certificate management (Windows certificate store)
/// </summary>
public interface ICertificateService
{
    /// <summary>
    /// Get list of available certificates
    /// </summary>
    List<CertificateInfo> GetCertificates();

    /// <summary>
    /// Get certificate by thumbprint
    /// </summary>
    X509Certificate2? GetCertificateByThumbprint(string thumbprint);

    /// <summary>
    /// Sign document using specified certificate
    /// </summary>
    Task<SignResponse> SignDocument(string thumbprint, string inputFile, string outputFile);
}
