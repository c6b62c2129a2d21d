using System.Net;
using System.Xml.Linq;
using MelvoVex.Communications.Ares.Lookup;
using MelvoVex.Communications.Ares.Models;
using MelvoVex.Communications.Common;

namespace MelvoVex.Communications.Ares.Services;

/// <summary>
/// ARES: VR (<c>vr/{ico}.xml</c>) a RŽP (<c>rzp/{ico}.xml</c>) jako
/// <c>&lt;Subjekt&gt;</c> s prvky Ico, Dic, Nazev, PravniForma, DatumVzniku, DatumZaniku
/// a <c>Adresa</c> (Ulice, CisloPopisne, CisloOrientacni, Obec, Psc, TextovaAdresa); 404 = subjekt nenalezen.
/// VR má přednost, RŽP doplní, co VR nemá.
/// </summary>
public sealed class AresService : IAresService
{
    public const string HttpClientName = "AresClient";
    internal const string BaseUrl = "https://ares.gov.cz/ares/";

    private readonly IHttpClientFactory _httpFactory;
    private readonly PravniFormaLookup _pravniFormy;
    private readonly ISdsDataBoxService _sds;

    public AresService(IHttpClientFactory httpFactory, PravniFormaLookup pravniFormy, ISdsDataBoxService sds)
    {
        _httpFactory = httpFactory;
        _pravniFormy = pravniFormy;
        _sds = sds;
    }

    public async Task<ServiceResult<AresSubjectInfo>> GetSubjectInfoAsync(string ico, CancellationToken ct = default)
    {
        ico = (ico ?? "").Trim();
        // Requires exactly 8 ASCII digits after trimming. Null becomes "" and fails here. Leading
        // zeros are kept because IČO stays a string.
        if (ico.Length != 8 || !ico.All(char.IsAsciiDigit))
            return ServiceResult<AresSubjectInfo>.Fail($"Neplatné IČO '{ico}': očekává se 8 číslic.", "VALIDATION");

        // Both registers are always queried, one after the other. A 404 gives null; any other
        // non-success status throws from EnsureSuccessStatusCode.
        var vr = await GetRegisterAsync("vr", ico, ct);
        var rzp = await GetRegisterAsync("rzp", ico, ct);
        // NOT_FOUND is returned only when both registers answer 404.
        if (vr is null && rzp is null)
            return ServiceResult<AresSubjectInfo>.Fail($"Subjekt s IČO {ico} nebyl v ARES nalezen.", "NOT_FOUND");

        // A field from VR, else from RŽP; address fields are inside Adresa.
        string Field(string name) => new[] { vr, rzp }
            .Select(s => (s?.Element(name) ?? s?.Element("Adresa")?.Element(name))?.Value.Trim())
            .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
        // Parsed with invariant culture. A missing or unparsable date becomes null instead of
        // failing the call.
        DateOnly? DateField(string name) => DateOnly.TryParse(Field(name), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

        var pravniForma = Field("PravniForma");
        // A failed data-box lookup does not fail the result; DataBoxes is then empty.
        var boxes = await _sds.GetInfoAsync(ico: ico, ct: ct);
        // Psc has its spaces removed, so "110 00" becomes "11000".
        return ServiceResult<AresSubjectInfo>.Ok(new AresSubjectInfo
        {
            Ico = ico,
            Dic = Field("Dic"),
            Nazev = Field("Nazev"),
            PravniForma = pravniForma,
            PravniFormaNazev = pravniForma.Length > 0 ? await _pravniFormy.GetNameAsync(pravniForma, ct) : "",
            Ulice = Field("Ulice"),
            CisloPopisne = Field("CisloPopisne"),
            CisloOrientacni = Field("CisloOrientacni"),
            Obec = Field("Obec"),
            Psc = Field("Psc").Replace(" ", ""),
            TextovaAdresa = Field("TextovaAdresa"),
            DatumVzniku = DateField("DatumVzniku"),
            DatumZaniku = DateField("DatumZaniku"),
            DataBoxes = boxes.Success ? boxes.Data! : [],
        });
    }

    private async Task<XElement?> GetRegisterAsync(string register, string ico, CancellationToken ct)
    {
        using var response = await _httpFactory.CreateClient(HttpClientName).GetAsync($"{BaseUrl}{register}/{ico}.xml", ct);
        // Only 404 maps to "not in this register"; every other status is left to
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return XDocument.Parse(await response.Content.ReadAsStringAsync(ct)).Root;
    }
}
