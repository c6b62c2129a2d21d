// Stand-in for ARES (VR and RŽP registers, legal-form code list) and the SDS open-data list of data
// boxes (production and test host), answering from data.json ("ares", "sds"). An unknown IČO is 404.
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

public static class AresHandlers
{
    public static void Map(WebApplication app, JsonObject data)
    {
        var ares = data["ares"]!;
        foreach (var register in new[] { "vr", "rzp" })
        {
            var subjects = ares[register]!.AsArray().ToDictionary(s => (string)s!["Ico"]!);
            app.MapGet($"/ares/{register}/{{file}}", (string file) =>
            {
                var ico = file.EndsWith(".xml") ? file[..^4] : file;
                if (!subjects.TryGetValue(ico, out var subject))
                    return Results.NotFound();
                var element = new XElement("Subjekt");
                foreach (var (name, value) in subject!.AsObject())
                    element.Add(value is JsonObject nested
                        ? new XElement(name, nested.Select(n => new XElement(n.Key, (string?)n.Value)))
                        : new XElement(name, (string?)value));
                return Xml(element);
            }).RequireHost("ares.gov.cz");
        }

        app.MapGet("/ares/ciselniky/pravni-forma.xml", () => Xml(new XElement("Ciselnik",
            ares["pravniFormy"]!.AsObject().Select(f => new XElement("Polozka", new XAttribute("kod", f.Key), (string?)f.Value)))))
            .RequireHost("ares.gov.cz");

        foreach (var (host, set) in new[] { ("www.mojedatovaschranka.cz", "production"), ("mojedatovaschranka.czebox.cz", "test") })
        {
            var boxes = data["sds"]![set]!.AsArray();
            app.MapGet("/sds/databoxes", (string? ico, string? dbId, string? idOvm) =>
            {
                if (new[] { ico, dbId, idOvm }.Count(v => !string.IsNullOrEmpty(v)) != 1)
                    return Results.BadRequest("Zadejte právě jeden z parametrů ico, dbId, idOvm.");
                var found = boxes.Where(b => ico is not null ? (string?)b!["DbId"] is not null && (string?)b["Ico"] == ico
                    : dbId is not null ? (string?)b!["DbId"] == dbId
                    : (string?)b!["IdOvm"] == idOvm);
                return Xml(new XElement("DataBoxes", found.Select(b => new XElement("DataBox",
                    b!.AsObject().Select(f => new XElement(f.Key, f.Value!.ToString()))))));
            }).RequireHost(host);
        }
    }

    private static IResult Xml(XElement root) => Results.Text(root.ToString(), "application/xml; charset=utf-8");
}
