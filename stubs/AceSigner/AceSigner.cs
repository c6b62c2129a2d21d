// Stand-in for the native Windows "Signer" component (5.2+) that Syvafen.PortalZP wraps as AceSigner.
// It can't be had here, so this managed replacement offers only the members PzpKomunikace calls and
// does the real work with .NET's CMS: it signs with the one valid certificate that has a private key
// in CurrentUser\My (it picks it itself, as the native component does) and verifies detached
// signatures against the certificates given as PEM. Compiled into Syvafen.PortalZP.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Syvafen.PortalZP.Internal
{
    internal static class AceSigner
    {
        private static Encoding _encoding = Encoding.UTF8;
        private static Oid _hash = new("2.16.840.1.101.3.4.2.1");
        private static X509Certificate2Collection _certStore = new();
        private static uint _lastError;
        private static string _lastErrorText = "";

        public static bool IsWin32() => !Environment.Is64BitProcess;

        public static uint AboutW(out string about)
        {
            about = "Signer (managed stand-in)";
            return Ok();
        }

        public static uint SetCfgCodePageNumberW(short codePage)
        {
            _encoding = codePage == (short)PzpKomUtils.CodePage.pzpCP_CP1250 ? Encoding.GetEncoding(1250) : Encoding.UTF8;
            return Ok();
        }

        public static uint SetCfgSignatureHashAlgorithmNumberW(short algorithm)
        {
            _hash = algorithm == (short)PzpKomUtils.SignerHashAlgorithm.pzpHA_SHA1
                ? new Oid("1.3.14.3.2.26")
                : new Oid("2.16.840.1.101.3.4.2.1");
            return Ok();
        }

        public static uint SetCfgSigningCertificateHashAlgorithmNumberW(short algorithm) => Ok();

        /// <summary>Oddělený podpis dat; výsledek je base64 DER bez hlaviček PEM.</summary>
        public static uint SignDetachedW(string data, out string signatureBase64, int flags)
        {
            signatureBase64 = "";
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var now = DateTime.Now;
            var cert = store.Certificates.FirstOrDefault(c => c.HasPrivateKey && c.NotBefore <= now && c.NotAfter >= now);
            if (cert is null)
                return Error(ERR_CODES.E_NO_CERTIFICATE, "V úložišti CurrentUser\\My není platný certifikát s privátním klíčem.");
            try
            {
                var cms = new SignedCms(new ContentInfo(_encoding.GetBytes(data)), detached: true);
                cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert) { DigestAlgorithm = _hash });
                signatureBase64 = Convert.ToBase64String(cms.Encode(), Base64FormattingOptions.InsertLineBreaks);
                return Ok();
            }
            catch (CryptographicException ex)
            {
                return Error(ERR_CODES.E_SIGN_FAILED, ex.Message);
            }
        }

        public static uint GetLastErrorNumberW() => _lastError;

        public static uint GetLastErrorStrW(out string text)
        {
            text = _lastErrorText;
            return (uint)ERR_CODES.E_OK;
        }

        public static uint GetSignedMessageSenderSignatureCertSNW(string signature, int index, out string serialNumber)
        {
            serialNumber = "";
            var signer = DecodeSigner(signature, index);
            if (signer is null) return _lastError;
            serialNumber = signer.SerialNumber;
            return Ok();
        }

        public static uint GetSignedMessageSenderSignatureCertIssuerStrX500W(string signature, int index, out string issuer)
        {
            issuer = "";
            var signer = DecodeSigner(signature, index);
            if (signer is null) return _lastError;
            issuer = signer.Issuer;
            return Ok();
        }

        /// <summary>Certifikáty (PEM), kterým se při ověření důvěřuje.</summary>
        public static uint SetCertStorePemW(string pem)
        {
            _certStore = new X509Certificate2Collection();
            try
            {
                _certStore.ImportFromPem(pem);
                return Ok();
            }
            catch (CryptographicException ex)
            {
                return Error(ERR_CODES.E_BAD_INPUT, "Neplatný PEM certifikát: " + ex.Message);
            }
        }

        public static uint VerifyDetachedW(string signature, string data)
        {
            try
            {
                var cms = new SignedCms(new ContentInfo(_encoding.GetBytes(data)), detached: true);
                cms.Decode(FromBase64OrPem(signature));
                var signer = cms.SignerInfos[0];
                signer.CheckSignature(_certStore, verifySignatureOnly: true);
                if (signer.Certificate is null || _certStore.Find(X509FindType.FindByThumbprint, signer.Certificate.Thumbprint, false).Count == 0)
                    return Error(ERR_CODES.E_UNTRUSTED_SIGNER, "Podpis nepochází od certifikátu z úložiště.");
                return Ok();
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return Error(ERR_CODES.E_BAD_SIGNATURE, "Neplatný podpis: " + ex.Message);
            }
        }

        private static X509Certificate2? DecodeSigner(string signature, int index)
        {
            try
            {
                var cms = new SignedCms();
                cms.Decode(FromBase64OrPem(signature));
                return cms.SignerInfos[index].Certificate;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentOutOfRangeException)
            {
                Error(ERR_CODES.E_BAD_INPUT, ex.Message);
                return null;
            }
        }

        private static byte[] FromBase64OrPem(string text) =>
            Convert.FromBase64String(string.Concat(text.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----"))));

        private static uint Ok() => Error(ERR_CODES.E_OK, "");

        private static uint Error(ERR_CODES code, string text)
        {
            _lastError = (uint)code;
            _lastErrorText = text;
            return _lastError;
        }
    }
}
