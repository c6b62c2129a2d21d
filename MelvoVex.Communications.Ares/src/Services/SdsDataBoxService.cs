using System.Xml.Linq;
using MelvoVex.Communications.Ares.Models;
using MelvoVex.Communications.Common;

namespace MelvoVex.Communications.Ares.Services;

/// <summary>
/// SDS OpenData: <c>GET {sds}/databoxes?ico=|dbId=|idOvm=</c> →
/// <c>&lt;DataBoxes&gt;&lt;DataBox&gt;</c> s prvky DbId, DbName, DbType, Ico, IdOvm, Pdz, Address.
/// </summary>
public sealed class SdsDataBoxService : ISdsDataBoxService
{
    public const string HttpClientName = "SdsClient";
    private const string ProductionUrl = "https://www.mojedatovaschranka.cz/sds/";
    private const string TestUrl = "https://mojedatovaschranka.czebox.cz/sds/";

    private readonly IHttpClientFactory _httpFactory;

    public SdsDataBoxService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public async Task<ServiceResult<IReadOnlyList<SdsDataBoxInfo>>> GetInfoAsync(
        string? ico = null, string? databoxId = null, string? idOvm = null, bool useTest = false, CancellationToken ct = default)
    {
        // Whitespace-only values count as not given. Exactly one of the three must remain, so
        // passing none or two returns VALIDATION.
        var given = new[] { ("ico", ico), ("dbId", databoxId), ("idOvm", idOvm) }
            .Where(p => !string.IsNullOrWhiteSpace(p.Item2)).ToList();
        if (given.Count != 1)
            return ServiceResult<IReadOnlyList<SdsDataBoxInfo>>.Fail(
                "Zadejte právě jeden z parametrů ico, databoxId nebo idOvm.", "VALIDATION");

        var (name, value) = given[0];
        // The value is trimmed and escaped. The query name is the SDS one (dbId, not databoxId).
        var url = $"{(useTest ? TestUrl : ProductionUrl)}databoxes?{name}={Uri.EscapeDataString(value!.Trim())}";
        using var response = await _httpFactory.CreateClient(HttpClientName).GetAsync(url, ct);
        // The body is read before the status check so the error message can carry the server's
        // text.
        var xml = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            return ServiceResult<IReadOnlyList<SdsDataBoxInfo>>.Fail($"SDS vrátilo HTTP {(int)response.StatusCode}: {xml}", "HTTP_ERROR");

        // Missing elements become "" and Pdz becomes false. A Pdz text other than true, false, 1
        // or 0 makes the bool cast throw. No DataBox elements still gives Ok with an empty list.
        IReadOnlyList<SdsDataBoxInfo> boxes = XDocument.Parse(xml).Root!.Elements("DataBox").Select(b => new SdsDataBoxInfo
        {
            DbId = (string?)b.Element("DbId") ?? "",
            DbName = (string?)b.Element("DbName") ?? "",
            DbType = (string?)b.Element("DbType") ?? "",
            Ico = (string?)b.Element("Ico") ?? "",
            IdOvm = (string?)b.Element("IdOvm") ?? "",
            Pdz = (bool?)b.Element("Pdz") ?? false,
            Address = (string?)b.Element("Address") ?? "",
        }).ToList();
        return ServiceResult<IReadOnlyList<SdsDataBoxInfo>>.Ok(boxes);
    }
}
