using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelvoVex.Communications.Isds;

/// <summary>
/// HTTP content typu „SOAP obálka s Base64 elementem doplněným ZE STREAMU“.
/// Obsah <see cref="_source"/> se při zápisu do požadavku streamuje jako Base64
/// (<see cref="ToBase64Transform"/>), takže nikdy není celý v paměti.
/// </summary>
internal sealed class IsdsStreamingBase64Content : HttpContent
{
    /// <summary>
    /// 81920 bytes is the default buffer size of Stream.CopyToAsync.
    /// </summary>
    private const int CopyBufferSize = 81920;

    private readonly byte[] _prefix;
    private readonly byte[] _suffix;
    private readonly Stream _source;
    private readonly bool _ownsSource;

    public IsdsStreamingBase64Content(string prefix, Stream source, string suffix, bool ownsSource, string contentType)
    {
        // Prefix and suffix are encoded once here, so serialising the content more than once does
        // not re-encode them.
        _prefix = Encoding.UTF8.GetBytes(prefix);
        _suffix = Encoding.UTF8.GetBytes(suffix);
        _source = source;
        _ownsSource = ownsSource;
        Headers.ContentType = new MediaTypeHeaderValue(contentType) { CharSet = "utf-8" };
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeAsync(stream, CancellationToken.None);

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        => SerializeAsync(stream, cancellationToken);

    private async Task SerializeAsync(Stream stream, CancellationToken ct)
    {
        await stream.WriteAsync(_prefix, ct).ConfigureAwait(false);
        // CryptoStream zapisuje zdrojová data Base64-kódovaná do `stream`; leaveOpen ponechá cílový stream otevřený.
        var base64 = new CryptoStream(stream, new ToBase64Transform(), CryptoStreamMode.Write, leaveOpen: true);
        await using (base64.ConfigureAwait(false))
        {
            await _source.CopyToAsync(base64, CopyBufferSize, ct).ConfigureAwait(false);
            // FlushFinalBlockAsync writes the last 1–2 leftover bytes with '=' padding; without it
            // the Base64 would be cut short before the suffix is written.
            await base64.FlushFinalBlockAsync(ct).ConfigureAwait(false);
        }
        await stream.WriteAsync(_suffix, ct).ConfigureAwait(false);
    }

    protected override bool TryComputeLength(out long length)
    {
        if (_source.CanSeek)
        {
            // Only the bytes from the current position onward are sent, so the declared length
            // must count just those bytes and not the whole stream.
            var remaining = _source.Length - _source.Position;
            // For example, 10 remaining bytes give ((10+2)/3)*4 = 16 characters. ToBase64Transform
            // adds no line breaks, so this length is exact.
            var base64Len = ((remaining + 2) / 3) * 4;    // Base64 dává čtyři znaky na každé tři bajty
            length = _prefix.Length + base64Len + _suffix.Length;
            return true;
        }
        // A stream that cannot seek has no known length, so the request is sent with chunked
        // transfer encoding instead of a Content-Length.
        length = 0;
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _ownsSource) _source.Dispose();
        base.Dispose(disposing);
    }
}
