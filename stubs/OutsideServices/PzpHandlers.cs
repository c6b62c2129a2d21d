// Stand-in for the kom_brana gateway of VZP Point (point.vzp.cz, also at /vzp/* on the plain HTTP port
// for the VzpAis settings) and of Portál ZP (www.portalzp.cz, pilot.portalzp.cz). It checks the
// detached signature over the Data element, reads each Soubor (HOZ/PPPZ non-empty, the .v2 services
// XML with their root element, NOVY_CERT an X.509 certificate that it registers) and answers
// PZP_IdPodani and PZP_Chyba with protocol.log or error.log, its Data signed with its own key, whose
// certificate it serves as portal_sign.pem.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace OutsideServices;

public sealed class PzpHandlers(CertificateAuthority ca)
{
    private static readonly Dictionary<string, string> V2Roots = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HOZ.v2"] = "hromadneOznameniZamestnavatele",
        ["PPPZ.v2"] = "prehledPlatbyZamestnavatele",
    };

    private readonly X509Certificate2 _portal = ca.IssueSigning("CN=portal_sign, O=Portál ZP");
    private readonly ConcurrentDictionary<string, X509Certificate2> _registered = new();
    private int _idPodani = 1000;

    public void Map(WebApplication app)
    {
        app.MapPost("/vzp/kom_brana.phtml", Gate);
        app.MapGet("/vzp/portal_sign.pem", Pem);
        foreach (var host in new[] { "point.vzp.cz", "www.portalzp.cz", "pilot.portalzp.cz" })
        {
            app.MapPost("/kom_brana.phtml", Gate).RequireHost(host);
            app.MapGet("/portal_sign.pem", Pem).RequireHost(host);
        }
    }

    private IResult Pem() => Results.Text(_portal.ExportCertificatePem(), "application/x-pem-file");

    private async Task<IResult> Gate(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        var text = form["request"].ToString();
        if (form["request_compression"] == "zip")
        {
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress);
            text = await new StreamReader(gzip, Encoding.UTF8).ReadToEndAsync();
        }

        var start = text.IndexOf("<Data", StringComparison.Ordinal);
        var end = text.IndexOf("</Data>", StringComparison.Ordinal);
        var signStart = text.IndexOf("<Podpis>", StringComparison.Ordinal);
        var signEnd = text.IndexOf("</Podpis>", StringComparison.Ordinal);
        if (start < 0 || end < start || signStart < 0 || signEnd < signStart)
            return Answer("", 0, "-1", "error.log", "Požadavek neobsahuje element Data nebo Podpis.");
        var dataText = text[start..(end + "</Data>".Length)];

        X509Certificate2 signer;
        try
        {
            var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(dataText)), detached: true);
            cms.Decode(FromPem(text[(signStart + "<Podpis>".Length)..signEnd]));
            cms.CheckSignature(verifySignatureOnly: true);
            signer = cms.SignerInfos[0].Certificate!;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return Answer("", 0, "20", "error.log", "Podpis požadavku není platný: " + ex.Message);
        }

        var data = XElement.Parse(dataText);
        var ucel = (string?)data.Attribute("Ucel") ?? "";
        var files = data.Elements("Soubor").Select(s => ((string?)s.Attribute("Jmeno") ?? "", Convert.FromBase64String(s.Value))).ToList();
        var problems = new List<string>();
        if (files.Count == 0)
            problems.Add("Požadavek neobsahuje žádný soubor.");
        foreach (var (name, bytes) in files)
            problems.AddRange(CheckFile(ucel, name, bytes));
        if (problems.Count > 0)
            return Answer(ucel, 0, "30", "error.log", string.Join("\r\n", problems));

        var id = Interlocked.Increment(ref _idPodani);
        var protocol = ucel.Equals("NOVY_CERT", StringComparison.OrdinalIgnoreCase)
            ? $"Certifikát {files[0].Item1} zaregistrován (podání {id})."
            : $"Podání {id} ({ucel}) přijato od {signer.Subject}: " + string.Join(", ", files.Select(f => f.Item1));
        return Answer(ucel, id, "0", "protocol.log", protocol);
    }

    private IEnumerable<string> CheckFile(string ucel, string name, byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            yield return $"Soubor {name} je prázdný.";
            yield break;
        }
        if (ucel.Equals("NOVY_CERT", StringComparison.OrdinalIgnoreCase))
        {
            X509Certificate2? cert = null;
            try { cert = X509CertificateLoader.LoadCertificate(bytes); }
            catch (CryptographicException) { }
            if (cert is null)
                yield return $"Soubor {name} není certifikát X.509.";
            else
                _registered[cert.Thumbprint] = cert;
            yield break;
        }
        if (!V2Roots.TryGetValue(ucel, out var root))
            yield break;
        string? problem = null;
        try
        {
            var element = XDocument.Parse(Encoding.UTF8.GetString(bytes)).Root!;
            if (element.Name.LocalName != root)
                problem = $"Soubor {name}: očekáván kořen {root}, nalezen {element.Name.LocalName}.";
        }
        catch (System.Xml.XmlException ex)
        {
            problem = $"Soubor {name} není platné XML: {ex.Message}";
        }
        if (problem is not null)
            yield return problem;
    }

    /// <summary>The answer with its Data signed (detached PKCS#7, SHA-256) by the portal's certificate.</summary>
    private IResult Answer(string ucel, int id, string chyba, string fileName, string content)
    {
        var data = $"<Data Typ=\"ODPOVED\" Ucel=\"{ucel}\" PZP_IdPodani=\"{id}\" PZP_Chyba=\"{chyba}\">" +
                   $"<Soubor Jmeno=\"{fileName}\" Format=\"BASE64\">{Convert.ToBase64String(Encoding.UTF8.GetBytes(content))}</Soubor></Data>";
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(data)), detached: true);
        cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, _portal) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") });
        var pem = new string(PemEncoding.Write("PKCS7", cms.Encode()));
        return Results.Text($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Komunikace>{data}<Podpis>\r\n{pem}\r\n</Podpis></Komunikace>",
            "text/xml; charset=utf-8");
    }

    private static byte[] FromPem(string text) =>
        Convert.FromBase64String(string.Concat(text.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----"))));
}
