// Stand-in for ČSSZ e-Podání: the ePodaniValidace SOAP service, the download of the encryption
// certificate (www.cssz.cz) and the VREP GovTalk gateway (submission, poll, delete). A submission is
// decrypted with the stand-in's key, gunzipped and its detached signature checked; the gateway
// acknowledges with a CorrelationID and poll interval and answers the poll with the processing result
// (the protocol encrypted for the sender's certificate); delete closes the session.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace OutsideServices;

public sealed class CsszHandlers(CertificateAuthority ca)
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Validace = "urn:cz:isvs:cssz:schemas:ePodaniValidace:v1";
    private static readonly XNamespace GovTalk = "http://www.govtalk.gov.uk/CM/envelope";
    private static readonly XNamespace Envelope = "http://www.cssz.cz/XMLSchema/envelope";
    /// <summary>
    /// Only these three form types are known here; the real ČSSZ services accept many more forms.
    /// </summary>
    private static readonly string[] KnownForms = ["pvpoj", "nempri", "prihlaska"];

    private sealed record Submission(string ClassName, XElement Result, bool Deleted);

    private readonly X509Certificate2 _encryption = ca.IssueSigning("CN=dis.cssz.cz, O=Česká správa sociálního zabezpečení");
    private readonly ConcurrentDictionary<string, Submission> _submissions = new();

    public void Map(WebApplication app)
    {
        app.MapGet("/stranky/certifikaty/dis.cssz.aktualni.cer", () =>
            Results.Bytes(_encryption.Export(X509ContentType.Cert), "application/pkix-cert")).RequireHost("www.cssz.cz");

        foreach (var host in new[] { "epodani.cssz.cz", "t-epodani.cssz.cz" })
        {
            app.MapPost("/ePodaniValidace.svc", Validate).RequireHost(host);
            app.MapPost("/VREP/submission", Gateway).RequireHost(host);
            app.MapPost("/VREP/poll", Gateway).RequireHost(host);
        }
    }

    /// <summary>Checks the root element of a form: ČSSZ namespace, a known form, its version.</summary>
    private static List<(string Kategorie, int Kod, string Popis, string? Formular)> Check(XElement? root)
    {
        // Only the root element is looked at here; the real validation service checks the whole
        // form against its schema and rules.
        var errors = new List<(string, int, string, string?)>();
        if (root is null)
            errors.Add(("Podani", 1, "Podání neobsahuje žádný formulář.", null));
        else if (!root.Name.NamespaceName.StartsWith("http://schemas.cssz.cz/", StringComparison.Ordinal))
            errors.Add(("Podani", 2, $"Neznámý jmenný prostor '{root.Name.NamespaceName}'.", null));
        else if (!KnownForms.Contains(root.Name.LocalName))
            errors.Add(("Podani", 3, $"Neznámý typ formuláře '{root.Name.LocalName}'.", null));
        else if (root.Attribute("version") is null)
            errors.Add(("Formular", 10, "Formulář nemá atribut version.", root.Name.LocalName));
        return errors;
    }

    private static async Task<IResult> Validate(HttpRequest request)
    {
        var envelope = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
        var query = envelope.Descendants(Validace + "ValidujPodani").FirstOrDefault();
        if (query is null)
            return Soap11(new XElement(Soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", "Chybí ValidujPodani.")), 500);

        var form = query.Elements().FirstOrDefault(e => e.Name.Namespace != Validace);
        var errors = Check(form);
        return Soap11(new XElement(Validace + "ValidujPodaniOdpoved",
            new XElement(Validace + "PozadavekId", (string?)query.Element(Validace + "PozadavekId")),
            new XElement(Validace + "OdpovedCas", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
            new XElement(Validace + "VysledekKod", errors.Count == 0 ? "OK" : "CHYBA"),
            errors.Select(e => new XElement(Validace + "Chyba",
                new XElement(Validace + "Kategorie", e.Kategorie),
                new XElement(Validace + "Kod", e.Kod),
                new XElement(Validace + "Popis", e.Popis),
                e.Formular is null ? null : new XElement(Validace + "FormularIdentifikace", e.Formular)))), 200);
    }

    private async Task<IResult> Gateway(HttpRequest request)
    {
        XElement message;
        try { message = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync()).Root!; }
        catch (System.Xml.XmlException ex) { return Reply("", "request", "submit", null, Error("1001", "Zpráva není XML: " + ex.Message)); }

        var details = message.Element(GovTalk + "Header")!.Element(GovTalk + "MessageDetails")!;
        var className = (string?)details.Element(GovTalk + "Class") ?? "";
        var qualifier = (string?)details.Element(GovTalk + "Qualifier");
        var function = (string?)details.Element(GovTalk + "Function");
        var correlationId = (string?)details.Element(GovTalk + "CorrelationID") ?? "";

        if (qualifier == "request" && function == "submit")
            return Submit(className, message);
        if (!_submissions.TryGetValue(correlationId, out var submission) || submission.Deleted)
            return Reply(className, "error", function ?? "", null, Error("2001", $"Neznámé CorrelationID '{correlationId}'."));
        if (qualifier == "poll" && function == "submit")
            return Reply(className, "response", "submit", correlationId, null, submission.Result);
        if (qualifier == "request" && function == "delete")
        {
            _submissions[correlationId] = submission with { Deleted = true };
            return Reply(className, "response", "delete", correlationId, null);
        }
        return Reply(className, "error", function ?? "", null, Error("1002", $"Nepodporovaná zpráva {qualifier}/{function}."));
    }

    private IResult Submit(string className, XElement message)
    {
        var czMessage = message.Element(GovTalk + "Body")?.Element(Envelope + "Message");
        var signature = czMessage?.Element(Envelope + "Header")?.Element(Envelope + "Signature")?.Value;
        var body = czMessage?.Element(Envelope + "Body")?.Value;
        if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(body))
            return Reply(className, "error", "submit", null, Error("3001", "Zpráva neobsahuje podpis nebo tělo."));

        byte[] xml;
        SignerInfo signer;
        try
        {
            var enveloped = new EnvelopedCms();
            enveloped.Decode(Convert.FromBase64String(body));
            enveloped.Decrypt(new X509Certificate2Collection(_encryption));
            using (var gzip = new GZipStream(new MemoryStream(enveloped.ContentInfo.Content), CompressionMode.Decompress))
            using (var plain = new MemoryStream())
            {
                gzip.CopyTo(plain);
                xml = plain.ToArray();
            }
            var signed = new SignedCms(new ContentInfo(xml), detached: true);
            signed.Decode(Convert.FromBase64String(signature));
            // Only the signature itself is checked here, not the signer's certificate chain,
            // expiry or revocation, which the real gateway also checks.
            signed.CheckSignature(verifySignatureOnly: true);
            signer = signed.SignerInfos[0];
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or InvalidDataException)
        {
            return Reply(className, "error", "submit", null, Error("3002", "Podání nelze dešifrovat nebo ověřit podpis: " + ex.Message));
        }

        XElement? form = null;
        try { form = XDocument.Parse(Encoding.UTF8.GetString(xml)).Root; }
        catch (System.Xml.XmlException) { }
        var errors = Check(form);
        var now = DateTime.Now;
        var protocol = new XElement("protokol",
            new XAttribute("vysledek", errors.Count == 0 ? "prijato" : "odmitnuto"),
            new XElement("formular", form?.Name.LocalName),
            errors.Select(e => new XElement("chyba", new XAttribute("kod", e.Kod), e.Popis)));
        var result = new XElement(Envelope + "Message", new XAttribute("version", "1.2"),
            new XElement(Envelope + "Header",
                new XElement(Envelope + "Timestamp", new XAttribute("date", now.ToString("yyyy-MM-dd")),
                    new XAttribute("time", now.ToString("HH:mm:ss")), new XAttribute("signatureValid", "yes")),
                new XElement(Envelope + "Result", new XAttribute("type", "processed"), new XAttribute("total", 1),
                    new XAttribute("errors", errors.Count), new XAttribute("warnings", 0),
                    new XAttribute("mainErrorNumber", errors.Count == 0 ? "" : errors[0].Kod.ToString()),
                    new XAttribute("mainErrorMessage", errors.Count == 0 ? "" : errors[0].Popis))),
            new XElement(Envelope + "Body", new XAttribute("encrypted", "yes"), new XAttribute("contentEncoding", "gzip"),
                EncryptFor(signer.Certificate!, Encoding.UTF8.GetBytes(protocol.ToString()))));

        var correlationId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        _submissions[correlationId] = new Submission(className, result, false);
        return Reply(className, "acknowledgement", "submit", correlationId, null, pollInterval: 1);
    }

    private static string EncryptFor(X509Certificate2 recipient, byte[] content)
    {
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress))
            gzip.Write(content);
        var enveloped = new EnvelopedCms(new ContentInfo(packed.ToArray()));
        enveloped.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipient));
        return Convert.ToBase64String(enveloped.Encode());
    }

    private static XElement Error(string number, string text) =>
        new(GovTalk + "GovTalkErrors", new XElement(GovTalk + "Error",
            new XElement(GovTalk + "RaisedBy", "Gateway"), new XElement(GovTalk + "Number", number),
            new XElement(GovTalk + "Type", "fatal"), new XElement(GovTalk + "Text", text)));

    private static IResult Reply(string className, string qualifier, string function, string? correlationId,
        XElement? errors, XElement? body = null, int? pollInterval = null) =>
        Results.Text(new XElement(GovTalk + "GovTalkMessage",
            new XElement(GovTalk + "EnvelopeVersion", "2.0"),
            new XElement(GovTalk + "Header", new XElement(GovTalk + "MessageDetails",
                new XElement(GovTalk + "Class", className),
                new XElement(GovTalk + "Qualifier", qualifier),
                new XElement(GovTalk + "Function", function),
                new XElement(GovTalk + "CorrelationID", correlationId ?? ""),
                new XElement(GovTalk + "GatewayTimestamp", DateTime.UtcNow.ToString("o")),
                pollInterval is null ? null : new XElement(GovTalk + "PollInterval", new XAttribute("Interval", pollInterval)))),
            new XElement(GovTalk + "GovTalkDetails", new XElement(GovTalk + "Keys"), errors,
                new XElement(GovTalk + "GatewayAdditions", new XElement(GovTalk + "VrepTimestamp", new XAttribute("valid", "yes")))),
            new XElement(GovTalk + "Body", body)).ToString(), "text/xml; charset=utf-8");

    private static IResult Soap11(XElement content, int status) =>
        Results.Text(new XElement(Soap + "Envelope", new XElement(Soap + "Body", content)).ToString(), "text/xml; charset=utf-8", statusCode: status);
}
