/*
 * Contracts for HOZ/PPPZ filings at three levels: a service taking the request models, a VZP Point
 * client taking a service name and a ready list of file paths, and a gateway that posts raw
 * request XML and fetches the portal's signing certificate.
 */
using System.Security.Cryptography.X509Certificates;
using MelvoVex.Communications.Pzp.Models;

namespace MelvoVex.Communications.Pzp.Services;

public interface IPzpSubmissionService
{
    Task<PzpSendResult> SendAsync(PzpSendRequest request);
    Task<PzpSendResult> RegisterCertAsync(PzpRegisterCertRequest request);
}

/// <summary>Podání HOZ/PPPZ na VZP Point (AIS).</summary>
public interface IVzpAisClient
{
    Task<PzpSendResult> SendAsync(string sluzba, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default);
}

/// <summary>HTTP brána VZP Point: POST výzvy a certifikát portálu (portal_sign.pem).</summary>
public interface IVzpAisGateway
{
    Task<string> PostRequestXmlAsync(string requestXml, CancellationToken cancellationToken = default);
    Task<X509Certificate2> GetPortalSignCertificateAsync(CancellationToken cancellationToken = default);
}
