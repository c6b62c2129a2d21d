/*
 * A flat, mutable snapshot of one certificate, filled by GetCertificates; its string fields
 * default to empty rather than null.
 */
namespace MelvoVex.Communications.Certificates.Models;

/// <summary>
/// Information about available certificate
/// </summary>
public class CertificateInfo
{
    public string Thumbprint { get; set; } = "";
    public string SubjectName { get; set; } = "";
    public string SubjectFieldCommonName { get; set; } = "";
    public string SubjectOrganization { get; set; } = "";
    public string IssuerName { get; set; } = "";
    public string IssuerFieldCommonName { get; set; } = "";
    public DateTime ValidFromDate { get; set; }
    public DateTime ValidToDate { get; set; }
    /// <summary>
    /// Holds "KSP", "CSP" or an empty string, depending on the type of the private key.
    /// </summary>
    public string ProviderType { get; set; } = "";
    public bool IsQualified { get; set; }
}
