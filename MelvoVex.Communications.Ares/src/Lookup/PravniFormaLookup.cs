using System.Xml.Linq;
using MelvoVex.Communications.Ares.Services;

namespace MelvoVex.Communications.Ares.Lookup;

/// <summary>
/// Číselník právních forem ARES (kód → název), načtený jednou z
/// <c>{ARES}/ciselniky/pravni-forma.xml</c>: <c>&lt;Ciselnik&gt;&lt;Polozka kod="112"&gt;název&lt;/Polozka&gt;…</c>.
/// </summary>
public sealed class PravniFormaLookup
{
    private readonly IHttpClientFactory _httpFactory;
    private IReadOnlyDictionary<string, string>? _names;

    public PravniFormaLookup(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>Název právní formy, nebo "" pro neznámý kód.</summary>
    public async Task<string> GetNameAsync(string code, CancellationToken ct = default)
    {
        // The code list is downloaded on the first call only and then kept for the instance's
        // lifetime.
        if (_names is null)
        {
            var xml = await _httpFactory.CreateClient(AresService.HttpClientName)
                .GetStringAsync(AresService.BaseUrl + "ciselniky/pravni-forma.xml", ct);
            // A duplicate kod makes ToDictionary throw. A Polozka without kod gives a null key,
            // which ToDictionary also rejects.
            _names = XDocument.Parse(xml).Root!.Elements("Polozka")
                .ToDictionary(p => (string)p.Attribute("kod")!, p => p.Value.Trim());
        }
        // An unknown code returns "" rather than throwing.
        return _names.TryGetValue(code, out var name) ? name : "";
    }
}
