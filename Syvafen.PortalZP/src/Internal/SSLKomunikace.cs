/*
 * HTTP transport for the portal. The POST and GET helpers build a request and pass it to
 * SendAsync. SendAsync creates a fresh HttpClient with the current Timeout and User-Agent, and
 * returns the status code, the raw body bytes and the response charset if .NET recognises it.
 * Timeouts and connection failures come back as codes -9 and 999 instead of exceptions. The body
 * is never decoded here: callers decode it with httpEncoding, which is null when the charset is
 * missing or unknown.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Syvafen.PortalZP.Internal
{
    /// <summary>Odpověď HTTP: httpCode 999 = server nedostupný, -9 = vypršel časový limit.</summary>
    internal class SSLResponse
    {
        public int httpCode;
        public byte[] httpResponse = [];
        public Encoding? httpEncoding;
    }

    /// <summary>HTTP POST/GET s časovým limitem a User-Agentem.</summary>
    internal class SSLKomunikace
    {
        /// <summary>
        /// The timeout is read when each request starts, so a change only affects later calls.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(300);
        public string UserAgent { get; set; } = "";

        public Task<SSLResponse> ProvedPostPozadavek(string url, string body, string contentType)
        {
            var content = new StringContent(body, Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = content });
        }

        public Task<SSLResponse> ProvedGetPozadavek(string url) => SendAsync(new HttpRequestMessage(HttpMethod.Get, url));

        private async Task<SSLResponse> SendAsync(HttpRequestMessage request)
        {
            using var http = new HttpClient { Timeout = Timeout };
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            try
            {
                using var response = await http.SendAsync(request);
                // Surrounding quotes are stripped because a quoted charset parameter keeps them,
                // and Encoding.GetEncoding would not recognise the name.
                var charset = response.Content.Headers.ContentType?.CharSet?.Trim('"');
                Encoding? encoding = null;
                if (!string.IsNullOrEmpty(charset))
                {
                    // An unknown charset leaves the encoding null instead of failing a response
                    // that did arrive.
                    try { encoding = Encoding.GetEncoding(charset); } catch (ArgumentException) { }
                }
                return new SSLResponse
                {
                    httpCode = (int)response.StatusCode,
                    httpResponse = await response.Content.ReadAsByteArrayAsync(),
                    httpEncoding = encoding,
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as TaskCanceledException. This case is not
                // logged.
                return new SSLResponse { httpCode = -9 };
            }
            catch (HttpRequestException ex)
            {
                PzpKomUtils.Loguj($"HTTP chyba: {ex.Message}");
                // Only HttpRequestException is mapped here. Any other exception propagates to the
                // caller.
                return new SSLResponse { httpCode = 999 };
            }
            finally
            {
                // The request, and the content the public methods attached to it, are owned and
                // disposed here whatever the outcome.
                request.Dispose();
            }
        }
    }
}
