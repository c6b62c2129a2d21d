// Stand-in for ADIS (register of VAT payers, SOAP StatusNespolehlivyPlatce) and the VIES REST API,
// answering from the registers in data.json ("vatPayers", "vies").
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

public static class VatHandlers
{
    private static readonly XNamespace Crpdph = "http://adis.mfcr.cz/rozhraniCRPDPH/";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static void Map(WebApplication app, JsonObject data)
    {
        var payers = data["vatPayers"]!.AsArray().ToDictionary(p => (string)p!["dic"]!);
        var vies = data["vies"]!;
        var unavailable = vies["unavailable"]!.AsArray().Select(c => (string)c!).ToHashSet();
        var numbers = vies["numbers"]!.AsArray().ToDictionary(n => (string)n!["countryCode"]! + (string)n["vatNumber"]!);

        app.MapPost("/adistc/axis2/services/rozhraniCRPDPH.rozhraniCRPDPHSOAP", async (HttpRequest request) =>
        {
            var body = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var dics = body.Descendants().Where(e => e.Name.LocalName == "dic").Select(e => e.Value.Trim()).ToList();
            if (dics.Count is < 1 or > 20)
                return Xml(new XElement(Soap + "Fault", new XElement("faultcode", "soapenv:Client"),
                    new XElement("faultstring", "Počet DIČ musí být 1 až 20.")), 500);

            var response = new XElement(Crpdph + "StatusNespolehlivyPlatceResponse",
                new XElement(Crpdph + "status", new XAttribute("statusCode", "0"), new XAttribute("statusText", "OK")));
            foreach (var dic in dics)
            {
                if (!payers.TryGetValue(dic, out var payer))
                {
                    response.Add(new XElement(Crpdph + "statusPlatceDPH", new XAttribute("dic", dic), new XAttribute("nespolehlivyPlatce", "NENALEZEN")));
                    continue;
                }
                var accounts = new XElement(Crpdph + "zverejneneUcty");
                foreach (var account in payer!["ucty"]!.AsArray())
                {
                    var ucet = new XElement(Crpdph + "ucet", new XAttribute("datumZverejneni", (string)account!["datumZverejneni"]!));
                    ucet.Add(account["nestandardni"] is { } iban
                        ? new XElement(Crpdph + "nestandardniUcet", new XAttribute("cislo", (string)iban!))
                        : new XElement(Crpdph + "standardniUcet",
                            new XAttribute("predcisli", (string?)account["predcisli"] ?? ""),
                            new XAttribute("cislo", (string)account["cislo"]!),
                            new XAttribute("kodBanky", (string)account["kodBanky"]!)));
                    accounts.Add(ucet);
                }
                response.Add(new XElement(Crpdph + "statusPlatceDPH", new XAttribute("dic", dic),
                    new XAttribute("nespolehlivyPlatce", (string)payer["nespolehlivy"]!), accounts));
            }
            return Xml(response, 200);
        }).RequireHost("adisrws.mfcr.cz");

        // VIES paths carry a doubled slash ("rest-api//check-vat-number"), so the tail is matched by hand.
        app.MapMethods("/taxation_customs/vies/{**rest}", ["GET", "POST"], async (HttpRequest request, string rest) =>
        {
            // Only the last path segment and the method pick the answer, so extra segments before
            // check-status or check-vat-number are accepted here, unlike the VIES service itself.
            var operation = rest.Trim('/').Split('/').Last();
            if (operation == "check-status" && HttpMethods.IsGet(request.Method))
            {
                var countries = numbers.Values.Select(n => (string)n!["countryCode"]!).Concat(unavailable).Distinct()
                    .Select(c => new { countryCode = c, availability = unavailable.Contains(c) ? "Unavailable" : "Available" });
                return Results.Json(new { vow = new { available = true, countries } });
            }
            if (operation != "check-vat-number" || !HttpMethods.IsPost(request.Method))
                return Results.NotFound();

            var query = await JsonNode.ParseAsync(request.Body);
            var country = ((string?)query?["countryCode"] ?? "").Trim().ToUpperInvariant();
            var number = ((string?)query?["vatNumber"] ?? "").Trim();
            if (country.Length != 2 || number.Length == 0)
                return Results.Json(new { actionSucceed = false, errorWrappers = new[] { new { error = "INVALID_INPUT", message = "countryCode and vatNumber are required" } } }, statusCode: 400);
            if (unavailable.Contains(country))
                return Results.Json(new { countryCode = country, vatNumber = number, errorWrappers = new[] { new { error = "MS_UNAVAILABLE", message = $"Member state {country} is unavailable" } } });

            numbers.TryGetValue(country + number, out var found);
            return Results.Json(new
            {
                countryCode = country,
                vatNumber = number,
                requestDate = DateTime.UtcNow.ToString("o"),
                valid = found is not null,
                name = (string?)found?["name"] ?? "---",
                address = (string?)found?["address"] ?? "---",
            });
        }).RequireHost("ec.europa.eu");
    }

    private static IResult Xml(XElement bodyContent, int status) =>
        Results.Text(new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", bodyContent))).ToString(),
            "text/xml; charset=utf-8", statusCode: status);
}
