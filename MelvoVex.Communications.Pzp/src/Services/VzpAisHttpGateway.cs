/*
 * HTTP side of VZP Point AIS. It posts the signed request as the form field "request" to the
 * configured gateway URL, and it downloads the portal's signing certificate as PEM. That
 * certificate is cached on the instance, with reads and writes of the cache under one lock. The
 * constructor adjusts the HttpClient timeout, because signed submissions can be slow to answer.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using MelvoVex.Communications.Pzp.Services;

namespace MelvoVex.Communications.Pzp.Services;

public sealed class VzpAisHttpGateway : IVzpAisGateway
{
    private readonly HttpClient _http;
    private readonly VzpAisOptions _options;
    private X509Certificate2? _cachedPortalCert;
    private DateTime _cachedPortalCertAtUtc;
    private readonly object _portalCertLock = new();

    public VzpAisHttpGateway(HttpClient http, Microsoft.Extensions.Options.IOptions<VzpAisOptions> options)
    {
        _http = http;
        _options = options.Value;
        // An infinite timeout, or one under 30 seconds, becomes 5 minutes. For example, 10 s
        // becomes 5 min, while the default 100 s is kept.
        if (_http.Timeout == Timeout.InfiniteTimeSpan || _http.Timeout < TimeSpan.FromSeconds(30))
        {
            _http.Timeout = TimeSpan.FromMinutes(5);
        }
    }

    public async Task<string> PostRequestXmlAsync(string requestXml, CancellationToken cancellationToken = default)
    {
        // Form URL encoding percent-encodes the XML into the body under the key "request".
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["request"] = requestXml,
        });
        using var response = await _http.PostAsync(_options.GatewayUrl, content, cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked, so an error message can include up to 400
        // characters of it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"VZP Point vrátil HTTP {(int)response.StatusCode} {response.ReasonPhrase}. {TrimBody(body)}");
        }

        return body;
    }

    public async Task<X509Certificate2> GetPortalSignCertificateAsync(CancellationToken cancellationToken = default)
    {
        lock (_portalCertLock)
        {
            // Cachovaný certifikát portálu platí 12 h a jen pokud sám ještě neexpiruje.
            if (_cachedPortalCert is not null && DateTime.UtcNow - _cachedPortalCertAtUtc < TimeSpan.FromHours(12))
            {
                // NotAfter is in local time, hence DateTime.Now. A certificate within 5 minutes of
                // expiry is fetched again even if the cache is younger than 12 hours.
                if (_cachedPortalCert.NotAfter > DateTime.Now.AddMinutes(5))
                {
                    return _cachedPortalCert;
                }
            }
        }

        // The download happens outside the lock, so several callers may fetch at once; the first
        // one to store wins, and a later one hands out that certificate and disposes its own.
        var requestedAtUtc = DateTime.UtcNow;
        var pem = await _http.GetStringAsync(_options.PortalSignPemUrl, cancellationToken).ConfigureAwait(false);
        var portal = VzpAisPem.LoadCertificate(pem);
        lock (_portalCertLock)
        {
            // A cache entry stored at or after this call's request time means another caller
            // finished first. For example, if A starts at t0, B starts at t1, and B stores at t2 ≥
            // t0, then A drops its own copy.
            if (_cachedPortalCert is not null && _cachedPortalCertAtUtc >= requestedAtUtc)
            {
                portal.Dispose();
                return _cachedPortalCert;
            }

            // The old cached certificate, stale by now, is disposed when it is replaced.
            _cachedPortalCert?.Dispose();
            _cachedPortalCert = portal;
            // The cache age counts from when the certificate was stored, not from when it was
            // requested.
            _cachedPortalCertAtUtc = DateTime.UtcNow;
            return _cachedPortalCert;
        }
    }

    private static string TrimBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        var trimmed = body.Trim();
        // For example, a 1000-character body becomes its first 400 characters plus "…".
        return trimmed.Length > 400 ? trimmed[..400] + "…" : trimmed;
    }
}
