using System.IO.Compression;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using MelvoVex.Communications.Certificates;

namespace MelvoVex.Communications.Cssz.Submission.Internal;

/// <summary>
/// Podepisuje a šifruje XML pro ČSSZ:
/// 1. Podpis: detached PKCS#7 SignedCms
/// 2. Šifrování: GZIP + PKCS#7 EnvelopedCms
/// </summary>
internal sealed class CsszMessageCrypto
{
    private readonly X509Certificate2 _encCert;

    public CsszMessageCrypto(X509Certificate2 csszEncryptionCert)
    {
        _encCert = csszEncryptionCert;
    }

    /// <summary>
    /// Jako <see cref="PrepareSubmission(byte[], X509Certificate2, X509Certificate2[])"/>,
    /// jen bez dalších příjemců.
    /// </summary>
    public (string SignatureBase64, string EncryptionBase64) PrepareSubmission(
        byte[] rawXmlBytes,
        X509Certificate2 signerCert)
    {
        var signatureBytes = Sign(rawXmlBytes, signerCert);
        // The signature covers the uncompressed XML while the envelope carries the gzipped bytes,
        // so the receiver must decompress before verifying.
        var encryptionBytes = Encrypt(Compress(rawXmlBytes), [_encCert]);
        return (Convert.ToBase64String(signatureBytes), Convert.ToBase64String(encryptionBytes));
    }

    /// <summary>
    /// Podepíše `rawXmlBytes` (obsah XML souboru bez GZIP komprese), gzipuje je
    /// a zašifruje PKCS#7 EnvelopedCms.
    ///
    /// `additionalRecipients` se kopírují do envelope společně s ČSSZ
    /// `encryptionCert`, takže zprávu lze dešifrovat i mimo ČSSZ.
    /// </summary>
    public (string SignatureBase64, string EncryptionBase64) PrepareSubmission(
        byte[] rawXmlBytes,
        X509Certificate2 signerCert,
        X509Certificate2[] additionalRecipients)
    {
        var signatureBytes = Sign(rawXmlBytes, signerCert);
        var compressed = Compress(rawXmlBytes);
        // The office certificate is appended last; a duplicate in additionalRecipients is added
        // again as a separate recipient.
        var recipients = new List<X509Certificate2>(additionalRecipients) { _encCert };
        var encryptionBytes = Encrypt(compressed, recipients.ToArray());
        return (Convert.ToBase64String(signatureBytes), Convert.ToBase64String(encryptionBytes));
    }

    private static byte[] Sign(byte[] content, X509Certificate2 signer)
    {
        // Signing works on a duplicate of the certificate, disposed after signing, so the caller's
        // certificate instance is left untouched.
        using var ephemeral = CmsSigning.Duplicate(signer);
        var cms = new SignedCms(new ContentInfo(content), detached: true);
        var signerInfo = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, ephemeral)
        {
            IncludeOption = X509IncludeOption.ExcludeRoot,
        };
        // Throws if the signer has no RSA private key; other key types are not supported here.
        using var rsa = ephemeral.GetRSAPrivateKey()!;
        CmsSigning.ComputeSignature(cms, signerInfo, rsa);
        return cms.Encode();
    }

    private static byte[] Compress(byte[] content)
    {
        using var ms = new MemoryStream();
        using var gz = new GZipStream(ms, CompressionMode.Compress);
        gz.Write(content, 0, content.Length);
        // The gzip stream must be closed before ToArray, otherwise the final block and trailer are
        // missing from the output.
        gz.Close();
        return ms.ToArray();
    }

    private static byte[] Encrypt(byte[] content, X509Certificate2[] recipients)
    {
        var env = new EnvelopedCms(new ContentInfo(content));
        var coll = new CmsRecipientCollection();
        foreach (var r in recipients)
            coll.Add(new CmsRecipient(r));
        env.Encrypt(coll);
        return env.Encode();
    }

    public static byte[] DecryptAndDecompress(byte[] data)
    {
        // Empty input returns an empty array; a decryption failure throws instead, so callers can
        // tell the two apart.
        if (data.Length < 1)
            return [];

        var envelope = new EnvelopedCms();
        // Malformed input throws from Decode, and a failed Decrypt throws with its cause.
        envelope.Decode(data);

        try
        {
            // Without arguments, the recipient key is looked up in the certificate stores
            // available to the current user.
            envelope.Decrypt();
        }
        catch (Exception ex)
        {
            // Dešifrování selhalo – chyba jde volajícímu.
            throw new CryptographicException($"Odpověď ČSSZ nelze dešifrovat: {ex.Message}", ex);
        }

        using var inputStream = new MemoryStream(envelope.ContentInfo.Content);
        using var gzip = new GZipStream(inputStream, CompressionMode.Decompress);
        using var outputStream = new MemoryStream();
        // A corrupt gzip payload throws here rather than returning empty.
        gzip.CopyTo(outputStream);

        return outputStream.ToArray();
    }
}
