/*
 * Lists usable certificates from the current user's personal Windows store and signs files with
 * one of them as CMS/PKCS#7, with the content embedded. GetCertificates rebuilds a cache of valid
 * certificates that have private keys, under a lock. GetCertificateByThumbprint reads that cache
 * first and falls back to the store. SignDocument does not use the cache: it reloads a detached
 * copy of the certificate by thumbprint, hands the signing to CmsSigning, and turns every failure
 * into a SignResponse instead of throwing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using MelvoVex.Communications.Certificates.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Certificates;

/// <summary>
/// Service for certificate management and document signing
/// </summary>
internal class CertificateService : ICertificateService
{
    private readonly ILogger<CertificateService> _logger;
    /// <summary>
    /// Filled only by GetCertificates, so it is empty until that first call and every lookup before
    /// then goes to the store.
    /// </summary>
    private List<X509Certificate2> _cachedCertificates = new();
    /// <summary>
    /// Guards _cachedCertificates in both GetCertificates and GetCertificateByThumbprint.
    /// </summary>
    private readonly object _cacheLock = new();

    public CertificateService(ILogger<CertificateService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Get list of available certificates from Windows certificate store.
    /// </summary>
    public List<CertificateInfo> GetCertificates()
    {
        lock (_cacheLock)
        {
            // Cleared first, so if opening the store fails the cache is left empty rather than
            // stale.
            _cachedCertificates.Clear();

            var result = new List<CertificateInfo>();

            try
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                foreach (var cert in store.Certificates)
                {
                    // Keeps only certificates that can sign now: one with a private key whose
                    // validity range strictly contains the current local time. For example, a
                    // certificate that expired yesterday is neither cached nor listed.
                    if (cert.HasPrivateKey && cert.NotAfter > DateTime.Now && cert.NotBefore < DateTime.Now)
                    {
                        _cachedCertificates.Add(cert);

                        result.Add(new CertificateInfo
                        {
                            Thumbprint = cert.Thumbprint,
                            SubjectName = cert.Subject,
                            SubjectFieldCommonName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                            SubjectOrganization = ExtractDnComponent(cert.Subject, "O"),
                            IssuerName = cert.Issuer,
                            IssuerFieldCommonName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
                            ValidFromDate = cert.NotBefore,
                            ValidToDate = cert.NotAfter,
                            ProviderType = GetProviderType(cert),
                            IsQualified = IsQualifiedCertificate(cert),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any store failure in a Czech message and keeps the original as the inner
                // exception; unlike SignDocument, this method throws to the caller.
                throw new InvalidOperationException("Nepodařilo se otevřít úložiště certifikátů Windows: " + ex.Message, ex);
            }

            return result;
        }
    }

    /// <summary>
    /// Sign a document using specified certificate
    /// </summary>
    public async Task<SignResponse> SignDocument(string thumbprint, string inputFile, string outputFile)
    {
        try
        {
            // This is a detached copy, disposed when the method ends. An empty thumbprint, an
            // unknown thumbprint and a store failure all arrive here as null.
            using var cert = LoadCertificateForSigning(thumbprint);
            if (cert == null)
            {
                return new SignResponse
                {
                    Success = false,
                    ErrorMessage = "Certifikát nebyl nalezen.",
                };
            }

            if (!cert.HasPrivateKey)
            {
                return new SignResponse
                {
                    Success = false,
                    ErrorMessage = "Certifikát nemá privátní klíč.",
                };
            }

            // The read below can still throw if the file disappears after this check; that case
            // lands in the IOException handler.
            if (!File.Exists(inputFile))
            {
                return new SignResponse
                {
                    Success = false,
                    ErrorMessage = "Vstupní soubor neexistuje.",
                };
            }

            // The whole input is held in memory. rsa stays null for non-RSA keys, and then
            // CmsSigning.ComputeSignature does not set the signer's private key.
            var data = await File.ReadAllBytesAsync(inputFile);
            using RSA? rsa = cert.GetRSAPrivateKey();

            // detached: false embeds the input bytes in the output, so the result carries both the
            // content and the signature.
            var signedCms = new SignedCms(new ContentInfo(data), detached: false);
            // Identifies the signer by issuer and serial number and includes the chain up to, but
            // not including, the root.
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                IncludeOption = X509IncludeOption.ExcludeRoot,
            };
            // The signing time is added as a signed attribute, in local time.
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
            CmsSigning.ComputeSignature(signedCms, signer, rsa);

            var signature = signedCms.Encode();
            await File.WriteAllBytesAsync(outputFile, signature);

            return new SignResponse
            {
                Success = true,
                OutputFile = outputFile,
            };
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Chyba práce se soubory při podepisování");
            return new SignResponse
            {
                Success = false,
                ErrorMessage = "Chyba práce se soubory: " + ex.Message,
            };
        }
        catch (CryptographicException ex) when (CmsSigning.IsUserCancelled(ex))
        {
            // This filtered handler must stay ahead of the general CryptographicException handler.
            // Cancellations are logged at information level and tagged with ErrorCodeUserCancelled
            // so callers can tell them apart from real failures.
            _logger.LogInformation(
                "Podepisování zrušeno uživatelem (thumbprint={Thumbprint}, HResult=0x{HResult:X8})",
                thumbprint,
                ex.HResult);
            return new SignResponse
            {
                Success = false,
                ErrorMessage = CmsSigning.FormatSigningError(ex),
                ErrorCode = CmsSigning.ErrorCodeUserCancelled,
            };
        }
        catch (CryptographicException ex)
        {
            _logger.LogError(
                ex,
                "Kryptografická chyba při podepisování (thumbprint={Thumbprint}, HResult=0x{HResult:X8})",
                thumbprint,
                ex.HResult);
            return new SignResponse
            {
                Success = false,
                ErrorMessage = CmsSigning.FormatSigningError(ex),
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Neznámá chyba při podepisování");
            return new SignResponse
            {
                Success = false,
                ErrorMessage = "Neznámá chyba: " + ex.Message,
            };
        }
    }

    /// <summary>
    /// Get certificate by thumbprint for encryption/decryption
    /// </summary>
    public X509Certificate2? GetCertificateByThumbprint(string thumbprint)
    {
        // A null or empty thumbprint returns null without taking the lock.
        if (string.IsNullOrEmpty(thumbprint))
        {
            return null;
        }

        lock (_cacheLock)
        {
            // The thumbprint match ignores case. A cache hit returns the shared cached instance,
            // not a copy.
            var cached = _cachedCertificates.FirstOrDefault(c =>
                c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));
            if (cached != null)
            {
                return cached;
            }

            try
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The fallback searches the whole store with no validity or private-key filter, so
                // it can return certificates that GetCertificates would hide.
                return store.Certificates.FirstOrDefault(c =>
                    c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                // Store failures are logged and reported as null, the same as a certificate that
                // was not found.
                _logger.LogWarning(ex, "Nepodařilo se otevřít cert store pro thumbprint {Thumbprint}", thumbprint);
                return null;
            }
        }
    }

    private X509Certificate2? LoadCertificateForSigning(string thumbprint)
    {
        if (string.IsNullOrEmpty(thumbprint))
        {
            return null;
        }

        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // found is disposed when the method returns; only the duplicate made by
            // CmsSigning.Duplicate leaves, and the caller owns it.
            using var found = store.Certificates.FirstOrDefault(c =>
                c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : CmsSigning.Duplicate(found);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Nepodařilo se načíst certifikát pro podpis {Thumbprint}", thumbprint);
            return null;
        }
    }

    /// <summary>
    /// Finds the first "name=" in the DN, ignoring case, and returns the trimmed text up to the
    /// next comma or the end. For example, "CN=Test, O=Example, C=CZ" with "O" finds "O=" at index
    /// 9, so the value starts at 11, the comma is at 18, and the result is "Example". A missing
    /// component or any exception yields an empty string.
    /// </summary>
    private static string ExtractDnComponent(string dn, string componentName)
    {
        try
        {
            var componentPrefix = componentName + "=";
            var start = dn.IndexOf(componentPrefix, StringComparison.OrdinalIgnoreCase);
            if (start == -1)
            {
                return "";
            }

            start += componentPrefix.Length;
            var end = dn.IndexOf(',', start);
            if (end == -1)
            {
                end = dn.Length;
            }

            return dn.Substring(start, end - start).Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Reports "KSP" when the RSA key's runtime type name contains "Cng", and "CSP" otherwise. A
    /// certificate without a private key, a non-RSA key and any failure all give an empty string.
    /// </summary>
    private static string GetProviderType(X509Certificate2 cert)
    {
        if (!cert.HasPrivateKey)
        {
            return "";
        }

        try
        {
            using var rsa = cert.GetRSAPrivateKey();
            if (rsa != null)
            {
                return rsa.GetType().Name.Contains("Cng") ? "KSP" : "CSP";
            }
        }
        catch
        {
            // Ignore
        }

        return "";
    }

    /// <summary>
    /// The first matching extension returns true. Without one, the result depends on whether the
    /// subject common name contains "Kvalifikovan" in any case. Any error gives false.
    /// </summary>
    private static bool IsQualifiedCertificate(X509Certificate2 cert)
    {
        try
        {
            foreach (X509Extension ext in cert.Extensions)
            {
                if (ext.Oid?.Value == "1.3.6.1.5.5.7.1.3")
                {
                    return true;
                }

                if (ext.Oid?.Value == "2.5.29.32")
                {
                    // The policy OIDs are matched as substrings of the formatted, human-readable
                    // extension text rather than parsed.
                    string formatted = ext.Format(multiLine: true);
                    if (formatted.Contains("0.4.0.1456.1", StringComparison.Ordinal)
                        || formatted.Contains("0.4.0.2231.3", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            string cn = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return cn.Contains("Kvalifikovan", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Ignore
        }

        return false;
    }
}
