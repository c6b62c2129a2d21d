using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace MelvoVex.Communications.Certificates;

/// <summary>
/// Helpers for PKCS#7 / CMS signing with card certificates (I.CA SecureStore, etc.).
/// </summary>
public static class CmsSigning
{
    /// <summary>
    /// Stable error code for user cancellation in <see cref="MelvoVex.Communications.Certificates.Models.SignResponse.ErrorCode"/>.
    /// </summary>
    public const string ErrorCodeUserCancelled = "USER_CANCELLED";

    /// <summary>NTE_INVALID_PARAMETER — often returned when signing context has no UI/PIN settings.</summary>
    public const int NteInvalidParameter = unchecked((int)0x80090027);

    /// <summary>NTE_SILENT_CONTEXT — PIN dialog expected but silent context was used.</summary>
    public const int NteSilentContext = unchecked((int)0x80090022);

    /// <summary>SCARD_W_CANCELLED_BY_USER — smart card operation cancelled by user.</summary>
    public const int ScardWCancelledByUser = unchecked((int)0x8010006E);

    /// <summary>
    /// Returns true when the user cancelled card/PIN or signing dialog (silent failure from caller perspective).
    /// </summary>
    public static bool IsUserCancelled(CryptographicException ex)
    {
        // All comparisons are done on the unsigned HRESULT so they can be written as hex literals.
        ArgumentNullException.ThrowIfNull(ex);
        var hresult = unchecked((uint)ex.HResult);
        return hresult == 0x800704C7u
            || hresult == 0x80090036u
            || hresult == unchecked((uint)ScardWCancelledByUser);
    }

    /// <summary>
    /// Sets CSP signing parameters before <see cref="SignedCms.ComputeSignature(CmsSigner, bool)"/>
    /// when the smart card stack expects an explicit silent flag / RSA padding
    /// (avoids <c>NTE_INVALID_PARAMETER</c> on I.CA and similar cards).
    /// </summary>
    public static void ComputeSignature(SignedCms signedCms, CmsSigner signer, RSA? privateKey = null)
    {
        ArgumentNullException.ThrowIfNull(signedCms);
        ArgumentNullException.ThrowIfNull(signer);

        if (privateKey != null)
        {
            // A key passed here replaces any key already set on the signer; when none is passed,
            // the signer keeps its own key resolution.
            signer.PrivateKey = privateKey;
        }

        // PKCS#1 padding is used only for RSA keys and only when the caller has not chosen a
        // padding; EC keys must be signed without one.
        if (privateKey != null || signer.Certificate?.PublicKey.Oid.Value == "1.2.840.113549.1.1.1")
            signer.SignaturePadding ??= RSASignaturePadding.Pkcs1;
        // silent: false lets the provider show its PIN or card dialog instead of failing because
        // interaction is not allowed.
        signedCms.ComputeSignature(signer, silent: false);
    }

    /// <summary>
    /// Detaches a certificate from the Windows certificate store handle so it can be used for signing after the store is closed.
    /// </summary>
    public static X509Certificate2 Duplicate(X509Certificate2 cert)
    {
        ArgumentNullException.ThrowIfNull(cert);
        return new X509Certificate2(cert);
    }

    /// <summary>
    /// Adds Czech hints for common smart-card signing failures.
    /// </summary>
    public static string FormatSigningError(CryptographicException ex)
    {
        // The decimal values are the unsigned forms of HRESULTs.
        var hints = unchecked((uint)ex.HResult) switch
        {
            2147943623u or 2148073526u => " Podepsání bylo zrušeno uživatelem.",
            2148073494u => " Privátní klíč certifikátu není dostupný (karta vytažená, jiná session, nebo klíč jen v 32bit CSP).",
            unchecked((uint)NteSilentContext) or unchecked((uint)NteInvalidParameter) =>
                " U certifikátu na čipové kartě (I.CA) se nepovedlo předat parametry podpisu CSP/KSP – typicky chybí dialog PIN, karta není vložená, nebo je zastaralý I.CA SecureStore.",
            unchecked((uint)ScardWCancelledByUser) => " Zadání PINu k čipové kartě bylo zrušeno.",
            _ => string.Empty,
        };

        // The hint is appended right after the exception message; unknown codes add nothing.
        return $"Chyba při podepisování: {ex.Message}{hints}";
    }
}
