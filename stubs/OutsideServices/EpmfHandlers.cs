// Stand-in for the MF filing office (EPO): it checks the CMS signature of a filing, reads the
// document (Pisemnost with its forms; VetaD needs dokument and k_uladis), answers a receipt signed as
// a .tsr (CMS with its own certificate) or errors, and keeps each filing for delivery and offline
// state. The wire format is the one EpmfService documents.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace OutsideServices;

public sealed class EpmfHandlers(CertificateAuthority ca)
{
    private sealed record Filing(string Number, string Password, bool Test, string? Email, DateTime At, XElement Receipt, List<XElement> Errors, bool Offline, string OfflineId);

    private readonly X509Certificate2 _signer = ca.IssueSigning("CN=EPO MF podatelna, O=Ministerstvo financí");
    private readonly ConcurrentDictionary<string, Filing> _filings = new();
    private int _sequence;

    public void Map(WebApplication app)
    {
        foreach (var host in new[] { "adisepo.mfcr.cz", "adisepo-test.mfcr.cz" })
        {
            app.MapPost("/epo/submit", Submit).RequireHost(host);
            app.MapGet("/epo/getState", GetState).RequireHost(host);
            app.MapGet("/epo/offlineState", OfflineState).RequireHost(host);
        }
    }

    private async Task<IResult> Submit(HttpRequest request, string? testvs, string? email)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        var errors = new List<XElement>();
        XDocument? document = null;
        var cms = new SignedCms();
        try
        {
            cms.Decode(buffer.ToArray());
            cms.CheckSignature(verifySignatureOnly: true);
            document = XDocument.Parse(Encoding.UTF8.GetString(cms.ContentInfo.Content), LoadOptions.SetLineInfo);
        }
        catch (CryptographicException ex)
        {
            errors.Add(Error("1", "", "", "PODPIS", "K", "Podání není platně podepsáno: " + ex.Message));
        }
        catch (XmlException ex)
        {
            errors.Add(Error(ex.LineNumber.ToString(), "", "", "XML", "K", "Podání není správně utvořený XML dokument: " + ex.Message));
        }
        if (document is not null)
            errors.AddRange(CheckDocument(document.Root!));

        var critical = errors.Any(e => (string?)e.Attribute("Typ") is "K" or "S" or "E");
        var response = new XElement("EpmfSubmitResponse", new XElement("Errors", errors));
        if (critical)
            return Xml(response);

        var at = DateTime.Now;
        var number = $"{at:yyyy}-{Interlocked.Increment(ref _sequence):D6}";
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        var receipt = new XElement("Potvrzeni",
            new XAttribute("ReceiptNumber", number),
            new XAttribute("ReceiptDate", at.ToString("yyyyMMdd")),
            new XAttribute("ReceiptEmail", email ?? ""),
            new XAttribute("ReceiptPassword", password),
            new XAttribute("ReceiptCheck", Convert.ToHexString(SHA256.HashData(cms.ContentInfo.Content))),
            new XAttribute("ReceiptFileName", "epoVyst.zip"));
        var offline = !string.IsNullOrEmpty(email);
        var filing = new Filing(number, password, testvs == "09", email, at, receipt, errors, offline, offline ? Guid.NewGuid().ToString("N")[..12] : "");
        _filings[number] = filing;

        if (offline)
            response.Add(new XElement("Offline", new XAttribute("OfflineId", filing.OfflineId), new XAttribute("OfflinePassword", password)));
        else
            response.Add(new XElement("Receipt", receipt.Attributes(), new XElement("valPotprij", SignReceipt(receipt))));
        return Xml(response);
    }

    private IResult GetState(string number, string password)
    {
        if (!_filings.TryGetValue(number, out var f) || f.Password != password)
            return Xml(new XElement("EpmfDeliveryState", new XElement("Found", "false"), new XElement("PorPodani", "?")));
        // Besides the filing's date, email and test flag, every field here is fixed, as if the
        // filing were always processed and stored; the real office reports the filing's actual
        // state.
        string[] fields =
        [
            "PorPodani", f.Test ? "T" : "A", "AplOblpod", "F", "TypPodani", "E", "CUfoPrij", "2001", "EmailExt", f.Email ?? "",
            "DPodani", f.At.ToString("yyyyMMdd"), "CasPodani", f.At.ToString("HHmmss"), "StavPodpre", "OK", "StavPodpreText", "Podání zpracováno",
            "PZareppod", "", "PPlatnostpod", "A", "PChybapod", "", "StavPodapl", "UL", "StavPodaplText", "Uloženo",
            "DPripodapl", f.At.ToString("dd.MM.yyyy'T'HH:mm:sszzz"), "PoznPripodapl", "", "PTestpod", f.Test ? "X" : "", "Found", "true",
        ];
        var state = new XElement("EpmfDeliveryState", new XElement("Errors", f.Errors));
        for (var i = 0; i < fields.Length; i += 2)
            state.Add(new XElement(fields[i], fields[i + 1]));
        return Xml(state);
    }

    private IResult OfflineState(string id, string password)
    {
        var f = _filings.Values.FirstOrDefault(x => x.Offline && x.OfflineId == id);
        if (f is null || f.Password != password)
            return Xml(new XElement("EpmfOfflineState", new XElement("State", -1)));
        return Xml(new XElement("EpmfOfflineState", new XElement("State", 4),
            new XElement("ResponseData", f.Receipt.ToString(SaveOptions.DisableFormatting))));
    }

    /// <summary>The receipt as a .tsr: base64 CMS SignedData over its XML, signed by the filing office.</summary>
    private string SignReceipt(XElement receipt)
    {
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(receipt.ToString(SaveOptions.DisableFormatting))));
        cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, _signer));
        return Convert.ToBase64String(cms.Encode());
    }

    private static IEnumerable<XElement> CheckDocument(XElement root)
    {
        string Line(XObject o) => ((IXmlLineInfo)o).LineNumber.ToString();
        // Only the root, the presence of VetaD and its dokument and k_uladis attributes are
        // checked here; the real filing office validates each form against its schema and rules.
        if (root.Name.LocalName != "Pisemnost")
        {
            yield return Error(Line(root), root.Name.LocalName, "", "STRUKTURA", "K", "Kořenový element musí být Pisemnost.");
            yield break;
        }
        var forms = root.Elements().ToList();
        if (forms.Count == 0)
            yield return Error(Line(root), "Pisemnost", "", "STRUKTURA", "K", "Písemnost neobsahuje žádný formulář.");
        foreach (var form in forms)
        {
            var vetaD = form.Element("VetaD");
            if (vetaD is null)
            {
                yield return Error(Line(form), "VetaD", form.Name.LocalName, "CHYBI_VETA", "K", $"Formulář {form.Name.LocalName} nemá větu D.");
                continue;
            }
            foreach (var attribute in new[] { "dokument", "k_uladis" })
                if (string.IsNullOrWhiteSpace((string?)vetaD.Attribute(attribute)))
                    yield return Error(Line(vetaD), attribute, "VetaD", "CHYBI_POLOZKA", "E", $"Chybí povinná položka {attribute}.");
        }
    }

    private static XElement Error(string radek, string polozka, string oddil, string zkr, string typ, string text) =>
        new("Error", new XAttribute("Radek", radek), new XAttribute("Polozka", polozka), new XAttribute("Oddil", oddil),
            new XAttribute("Zkr", zkr), new XAttribute("Typ", typ), new XAttribute("Zasobnik", "EPO"), text);

    private static IResult Xml(XElement root) => Results.Text(root.ToString(), "application/xml; charset=utf-8");
}
