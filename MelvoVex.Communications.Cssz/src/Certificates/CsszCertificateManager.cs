/*
 * Keeps one encryption certificate for the e-Podání API in three layers: a field in memory, a
 * certificate file with a JSON metadata file beside it in the user data directory, and a fresh
 * download when neither is usable. GetEncryptionCertAsync, GetStatusAsync and RefreshAsync all
 * take the same semaphore before touching the files. DownloadAndSaveInternalAsync is the only
 * writer of both files. CheckAndRefreshIfNeededAsync is for a periodic caller: it inspects the
 * file without the lock and hands any download to RefreshAsync. BuildStatus turns a loaded
 * certificate and its optional metadata into a CsszCertStatus, and every status-returning path
 * uses it except the two not-found and failure shapes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Cssz.Certificates
{
    /// <summary>
    /// Správce šifrovacího certifikátu ČSSZ pro e-Podání API.
    ///
    /// Zodpovědnosti:
    ///   • Stahuje certifikát z ČSSZ portálu: https://www.cssz.cz/stranky/certifikaty/dis.cssz.aktualni.cer
    ///   • V databázi již NENÍ závislost – certifikát žije ve WráperDB/Cssz/ jako lokální soubor
    ///   • Při startu serveru zkontroluje expiraci; pokud certifikát vyprší do 90 dní,
    ///     stáhne nový (auto-update bez restartu)
    /// </summary>
    public sealed class CsszCertificateManager : ICsszCertificateManager
    {
        private const string AutoUpdateUrl =
            "https://www.cssz.cz/stranky/certifikaty/dis.cssz.aktualni.cer";

        /// <summary>Obnova pokud do vypršení zbývá méně než tento počet dní</summary>
        internal const int RefreshBeforeExpiryDays = 90;

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<CsszCertificateManager> _logger;
        private readonly string _certPath;
        private readonly string _metaPath;

        /// <summary>
        /// Shared across callers and replaced without being disposed. It is read outside the lock
        /// on the fast path and written only while the lock is held.
        /// </summary>
        private X509Certificate2? _cachedCert;
        /// <summary>
        /// A count of one makes disk reads, downloads and file writes run one at a time.
        /// SemaphoreSlim is not reentrant, so code that already holds it must not call
        /// RefreshAsync.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        /// <summary>
        /// The constructor only creates the data directory and fixes the two file paths. Nothing is
        /// loaded or downloaded until a method runs.
        /// </summary>
        public CsszCertificateManager(
            IHttpClientFactory   httpClientFactory,
            ILogger<CsszCertificateManager> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger            = logger;
            var dir            = CsszDataPaths.UserDataDirectory();
            Directory.CreateDirectory(dir);
            _certPath          = Path.Combine(dir, "cssz_enc.crt");
            _metaPath          = Path.Combine(dir, "cssz_enc.meta.json");
        }

        // ──────────────────────────────────────────────────────────────
        // ICsszCertificateManager
        // ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Vrací šifrovací certifikát ČSSZ.
        /// Nejprve zkusí cache v paměti, pak disk, a nakonec stahuje z ČSSZ.
        /// </summary>
        public async Task<X509Certificate2> GetEncryptionCertAsync(CancellationToken ct = default)
        {
            // Rychlá cesta: certifikát v paměti
            if (_cachedCert is not null && _cachedCert.NotAfter > DateTime.Now.AddDays(1))
                return _cachedCert;

            // This is taken only after the fast path misses, so concurrent callers that all miss
            // will queue here and each reload from disk in turn.
            await _lock.WaitAsync(ct);
            try
            {
                // Načti z disku pokud existuje a je platný
                if (File.Exists(_certPath))
                {
                    // Every call that misses the fast path reloads from disk and overwrites
                    // _cachedCert, even when the file has not changed since the last load. A file
                    // that cannot be loaded is replaced by a download below.
                    try
                    {
                        _cachedCert = X509CertificateLoader.LoadCertificateFromFile(_certPath);
                        if (_cachedCert.NotAfter > DateTime.Now.AddDays(1))
                            return _cachedCert;

                        _logger.LogWarning("Šifrovací certifikát ČSSZ brzy expiruje nebo je prošlý, stahuji nový...");
                    }
                    catch (Exception loadEx)
                    {
                        _logger.LogError(loadEx, "Certifikát v cache je poškozený, stahuji nový...");
                    }
                }

                // Stáhni nový
                var status = await DownloadAndSaveInternalAsync(ct);
                // The download's returned status is not inspected. The method returns whatever
                // _cachedCert holds, which after a failed download can be the certificate loaded
                // above that failed the one-day check. It throws only when _cachedCert is still
                // null.
                if (_cachedCert is null)
                    throw new InvalidOperationException(
                        $"Nepodařilo se načíst šifrovací certifikát ČSSZ: {status.Message}");

                return _cachedCert;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>Vrátí stav certifikátu pro diagnostický endpoint.</summary>
        public async Task<CsszCertStatus> GetStatusAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                // The not-found status leaves Subject, Thumbprint and dates at their defaults and
                // NeedsRefresh false.
                if (!File.Exists(_certPath))
                    return new CsszCertStatus
                    {
                        IsValid  = false,
                        Message  = "Certifikát nenalezen v cache – použijte POST /cssz/cert/refresh ke stažení.",
                        CachedPath = _certPath,
                    };

                // The loaded certificate is disposed after BuildStatus has copied its strings and
                // dates. A load exception here is not caught, so it reaches the caller after the
                // lock is released.
                using var cert = X509CertificateLoader.LoadCertificateFromFile(_certPath);
                var meta     = LoadMeta();
                return BuildStatus(cert, meta);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>Vynutí stažení a uložení nového šifrovacího certifikátu.</summary>
        public async Task<CsszCertStatus> RefreshAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                return await DownloadAndSaveInternalAsync(ct);
            }
            finally
            {
                _lock.Release();
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Interní method provolávaná z background service
        // ──────────────────────────────────────────────────────────────

        internal async Task CheckAndRefreshIfNeededAsync(CancellationToken ct)
        {
            try
            {
                // This check and the load below run without the lock. Only the download inside
                // RefreshAsync is serialized with other callers.
                if (!File.Exists(_certPath))
                {
                    _logger.LogInformation("Šifrovací certifikát ČSSZ nenalezen v cache, stahuji...");
                    await RefreshAsync(ct);
                    return;
                }

                X509Certificate2 cert;
                try
                {
                    cert = X509CertificateLoader.LoadCertificateFromFile(_certPath);
                }
                catch (Exception loadEx)
                {
                    _logger.LogError(loadEx, "Certifikát v cache je poškozený, stahuji nový...");
                    await RefreshAsync(ct);
                    return;
                }

                // NotAfter is compared with local time. Example: with 45.7 days left, 45.7 < 90
                // triggers a refresh and the log shows 45.
                var daysLeft = (cert.NotAfter - DateTime.Now).TotalDays;
                // Only the expiry date is needed, so the certificate is disposed before any
                // download begins.
                cert.Dispose();

                if (daysLeft < RefreshBeforeExpiryDays)
                {
                    _logger.LogInformation(
                        "Šifrovací certifikát ČSSZ expiruje za {Days} dní (méně než {Threshold}), stahuji nový...",
                        (int)daysLeft, RefreshBeforeExpiryDays);
                    await RefreshAsync(ct);
                }
                else
                {
                    _logger.LogDebug("Šifrovací certifikát ČSSZ je platný, expiruje za {Days} dní.", (int)daysLeft);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed here, so one failed check does not stop a
                // periodic caller's loop.
                _logger.LogError(ex, "Chyba při kontrole šifrovacího certifikátu ČSSZ");
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Pomocné metody
        // ──────────────────────────────────────────────────────────────

        private async Task<CsszCertStatus> DownloadAndSaveInternalAsync(CancellationToken ct)
        {
            try
            {
                _logger.LogInformation("Stahuji šifrovací certifikát ČSSZ z {Url}", AutoUpdateUrl);

                // Uses the named client from the factory. Creating it per call leaves handler
                // lifetime to the factory.
                var client = _httpClientFactory.CreateClient("CsszCertClient");
                var bytes = await client.GetByteArrayAsync(AutoUpdateUrl, ct);

                // Validuj že se načetl skutečný X.509 certifikát
                var cert = X509CertificateLoader.LoadCertificate(bytes);

                // Only a fully expired certificate is rejected. One that expires within the
                // refresh window is still saved and returned.
                if (cert.NotAfter <= DateTime.Now)
                    throw new InvalidOperationException(
                        $"Stažený certifikát je prošlý (platný do {cert.NotAfter:d}). Kontaktujte ČSSZ.");

                // Ulož atomicky (temp + rename) – prevence polovyplněného souboru při havárii
                CsszDataPaths.AtomicWrite(_certPath, bytes);

                // Metadata
                var meta = new CsszCertMetaJson
                {
                    DownloadedAt = DateTime.UtcNow,
                    Subject      = cert.Subject,
                    Thumbprint   = cert.Thumbprint,
                    ValidFrom    = cert.NotBefore,
                    ValidTo      = cert.NotAfter,
                };
                // The metadata is written after the certificate. If this write throws, the
                // certificate file has already been replaced, _cachedCert is not updated, and the
                // catch below reports the fallback status.
                CsszDataPaths.AtomicWrite(_metaPath,
                    JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));

                // The in-memory field is updated only after both files are written.
                _cachedCert = cert;

                _logger.LogInformation(
                    "Šifrovací certifikát ČSSZ úspěšně stažen. Subject: {Subject}, platný do: {ValidTo:d}",
                    cert.Subject, cert.NotAfter);

                return BuildStatus(cert, meta);
            }
            catch (Exception ex)
            {
                // No exception leaves this method. Callers learn of failure only through the
                // returned status.
                _logger.LogError(ex, "Nepodařilo se stáhnout šifrovací certifikát ČSSZ z {Url}", AutoUpdateUrl);

                // Fallback: zkus starý certifikát z cache pokud existuje
                if (File.Exists(_certPath))
                {
                    try
                    {
                        // The fallback status describes the file on disk and leaves _cachedCert
                        // unchanged.
                        var existing = X509CertificateLoader.LoadCertificateFromFile(_certPath);
                        var status   = BuildStatus(existing, LoadMeta());
                        status.Message = $"Stažení selhalo – použita cached verze. Chyba: {ex.Message}";
                        return status;
                    }
                    catch (Exception cacheEx)
                    {
                        _logger.LogError(cacheEx, "Ani cached certifikát nelze načíst");
                    }
                }

                // This failure status is built without a certificate, so Subject, Thumbprint and
                // both dates stay at their defaults.
                return new CsszCertStatus
                {
                    IsValid    = false,
                    Message    = $"Nepodařilo se stáhnout certifikát: {ex.Message}",
                    CachedPath = _certPath,
                };
            }
        }

        /// <summary>
        /// A missing, unreadable or malformed metadata file all give null. BuildStatus then reports
        /// DownloadedAt as null instead of failing.
        /// </summary>
        private CsszCertMetaJson? LoadMeta()
        {
            if (!File.Exists(_metaPath)) return null;
            try
            {
                return JsonSerializer.Deserialize<CsszCertMetaJson>(File.ReadAllText(_metaPath));
            }
            catch { return null; }
        }

        /// <summary>
        /// Days left are counted from local now and used for both the flag and the message.
        /// Examples: −2.3 gives the expired message; 30.9 sets NeedsRefresh and reports "30 dní";
        /// 120 reports "platný ještě 120 dní" with NeedsRefresh false.
        /// </summary>
        private CsszCertStatus BuildStatus(X509Certificate2 cert, CsszCertMetaJson? meta)
        {
            var daysLeft = (cert.NotAfter - DateTime.Now).TotalDays;
            return new CsszCertStatus
            {
                Subject      = cert.Subject,
                Thumbprint   = cert.Thumbprint,
                ValidFrom    = cert.NotBefore,
                ValidTo      = cert.NotAfter,
                DownloadedAt = meta?.DownloadedAt,
                IsValid      = cert.NotAfter > DateTime.Now,
                NeedsRefresh = daysLeft < RefreshBeforeExpiryDays,
                CachedPath   = _certPath,
                Message      = daysLeft < 0
                    ? "Certifikát je prošlý! Stáhněte nový pomocí POST /cssz/cert/refresh."
                    : daysLeft < RefreshBeforeExpiryDays
                        ? $"Certifikát expiruje za {(int)daysLeft} dní – doporučeno obnovit (POST /cssz/cert/refresh)."
                        : $"Certifikát je platný ještě {(int)daysLeft} dní.",
            };
        }

        /// <summary>
        /// This is the on-disk shape of the metadata file. DownloadedAt is stored in UTC, while
        /// ValidFrom and ValidTo come straight from the certificate.
        /// </summary>
        private sealed class CsszCertMetaJson
        {
            public DateTime DownloadedAt { get; set; }
            public string?  Subject      { get; set; }
            public string?  Thumbprint   { get; set; }
            public DateTime ValidFrom    { get; set; }
            public DateTime ValidTo      { get; set; }
        }
    }
}
