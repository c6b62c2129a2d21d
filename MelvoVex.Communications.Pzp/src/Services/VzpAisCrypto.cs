using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelvoVex.Communications.Certificates;

namespace MelvoVex.Communications.Pzp.Services;

/// <summary>Výběr certifikátu pro VZP Point z CurrentUser\My.</summary>
public static class VzpCertificatePicker
{
    /// <summary>
    /// Platný certifikát s privátním klíčem z CurrentUser\My. Dialog zde nelze zobrazit, proto se bere
    /// takový certifikát přímo; null (= zrušeno), když žádný není.
    /// </summary>
    public static X509Certificate2? SelectFromCurrentUserMy()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var now = DateTime.Now;
        var cert = store.Certificates.FirstOrDefault(c => c.HasPrivateKey && c.NotBefore <= now && c.NotAfter >= now);
        return cert is null ? null : CmsSigning.Duplicate(cert);
    }
}

/// <summary>Oddělený PKCS#7 podpis elementu Data (UTF-8) ve formátu PEM.</summary>
public static class VzpAisPkcs7
{
    public static string SignDataElement(string dataElement, X509Certificate2 certificate)
    {
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(dataElement)), detached: true);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            IncludeOption = X509IncludeOption.EndCertOnly,
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
        };
        CmsSigning.ComputeSignature(cms, signer);
        return new string(PemEncoding.Write("PKCS7", cms.Encode()));
    }

    /// <summary>Vyhodí <see cref="CryptographicException"/>, není-li podpis platný a od certifikátu portálu.</summary>
    public static void VerifyDataElement(string dataElement, string pem, X509Certificate2 portal)
    {
        var fields = PemEncoding.Find(pem);
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(dataElement)), detached: true);
        cms.Decode(Convert.FromBase64String(pem[fields.Base64Data]));
        var signerInfo = cms.SignerInfos[0];
        signerInfo.CheckSignature(new X509Certificate2Collection(portal), verifySignatureOnly: true);
        if (!string.Equals(signerInfo.Certificate?.Thumbprint, portal.Thumbprint, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Odpověď není podepsána certifikátem portálu.");
    }
}

public static class VzpAisPem
{
    public static X509Certificate2 LoadCertificate(string pem) => X509Certificate2.CreateFromPem(pem);
}
