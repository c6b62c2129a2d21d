/*
 * Drives four groups of server endpoints through the HTTP API: the certificate list, CMS signing
 * of a file, XML validation against an XSD with an included schema, and the Fio statement and
 * payment-import calls. Input files are written under fixture.Root and passed to the server by
 * path. Results are checked either on disk, where the signed .p7s is decoded with SignedCms, or in
 * the returned JSON's data, error and errorCode.
 */
using System.Net.Http.Json;
using System.Security.Cryptography.Pkcs;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class CertificatesXmlFioTests(ServerFixture fixture)
{
    [Fact]
    public async Task Certificates_lists_the_valid_ones_with_a_key()
    {
        // Only thumbprints are compared: the RSA and EC certificates must be listed and the
        // expired one must not.
        var list = (await fixture.Api.GetJson("/certificates")).GetProperty("data").EnumerateArray()
            .Select(c => c.GetProperty("thumbprint").GetString()).ToList();
        Assert.Contains(fixture.Rsa.Thumbprint, list);
        Assert.Contains(fixture.Ec.Thumbprint, list);
        Assert.DoesNotContain(fixture.Expired.Thumbprint, list);
    }

    [Fact]
    public async Task Sign_makes_an_attached_cms_with_rsa_and_ec_keys()
    {
        var input = Path.Combine(fixture.Root, "podpis.txt");
        await File.WriteAllTextAsync(input, "obsah k podpisu");
        foreach (var cert in new[] { fixture.Rsa, fixture.Ec })
        {
            // Putting the thumbprint in the output name keeps the RSA and EC results in separate
            // files.
            var output = Path.Combine(fixture.Root, $"podpis-{cert.Thumbprint}.p7s");
            var response = await fixture.Api.PostJson("/sign", new { Thumbprint = cert.Thumbprint, InputFile = input, OutputFile = output });
            Assert.True(response.GetProperty("success").GetBoolean(), response.ToString());

            // A SignedCms created without content takes its content from the decoded data, so a
            // detached signature would leave Content empty and fail the text check. CheckSignature
            // with verifySignatureOnly checks the signature value but not the certificate chain.
            // It also needs the signer certificate inside the CMS, which the thumbprint assertion
            // compares.
            var cms = new SignedCms();
            cms.Decode(await File.ReadAllBytesAsync(output));
            cms.CheckSignature(verifySignatureOnly: true);
            Assert.Equal("obsah k podpisu", System.Text.Encoding.UTF8.GetString(cms.ContentInfo.Content));
            Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);
        }

        // Each request leaves out one of Thumbprint, InputFile and OutputFile, and every one must
        // be refused with VALIDATION.
        foreach (var missing in new object[]
                 {
                     new { InputFile = input, OutputFile = "x" },
                     new { Thumbprint = fixture.Rsa.Thumbprint, OutputFile = "x" },
                     new { Thumbprint = fixture.Rsa.Thumbprint, InputFile = input },
                 })
            Assert.Equal("VALIDATION", (await fixture.Api.PostJson("/sign", missing)).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Xml_validate_against_an_xsd_with_an_include()
    {
        const string main = """
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema">
              <xs:include schemaLocation="typy.xsd" />
              <xs:element name="faktura"><xs:complexType><xs:sequence>
                <xs:element name="castka" type="Castka" />
              </xs:sequence></xs:complexType></xs:element>
            </xs:schema>
            """;
        const string types = """
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema">
              <xs:simpleType name="Castka"><xs:restriction base="xs:decimal"><xs:minInclusive value="0" /></xs:restriction></xs:simpleType>
            </xs:schema>
            """;
        // The include asks for typy.xsd and XsdFiles supplies it under that exact key. The Castka
        // type used by faktura is defined only there.
        var files = new Dictionary<string, string> { ["typy.xsd"] = types };
        var valid = await fixture.Api.PostJson("/xml/validate", new { Xml = "<faktura><castka>10.5</castka></faktura>", Xsd = main, XsdFiles = files });
        Assert.True(valid.GetProperty("data").GetProperty("valid").GetBoolean());

        var invalid = (await fixture.Api.PostJson("/xml/validate", new { Xml = "<faktura>\n<castka>-1</castka></faktura>", Xsd = main, XsdFiles = files })).GetProperty("data");
        Assert.False(invalid.GetProperty("valid").GetBoolean());
        Assert.Equal(2, invalid.GetProperty("errors")[0].GetProperty("line").GetInt32());

        // An Xml of one space is refused even though a schema is given.
        Assert.Equal("VALIDATION", (await fixture.Api.PostJson("/xml/validate", new { Xml = " ", Xsd = main })).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Fio_statements_last_download_mark_and_rate_limit()
    {
        // The November 2026 range must include Faktura 2026001 and leave out Faktura 2026002.
        var period = await fixture.Api.PostJson("/fio/transactions", new { Token = "fio-token-periods", DateFrom = "2026-11-01", DateTo = "2026-11-30" });
        var statement = period.GetProperty("data").GetString()!;
        Assert.Contains("Faktura 2026001", statement);
        Assert.DoesNotContain("Faktura 2026002", statement);

        // Repeating the request with the same token straight away is refused with a message that
        // mentions 30 seconds.
        var again = await fixture.Api.PostJson("/fio/transactions", new { Token = "fio-token-periods", DateFrom = "2026-11-01", DateTo = "2026-11-30" });
        Assert.Contains("30 sekund", again.GetProperty("error").GetString());

        Assert.True((await fixture.Api.PostJson("/fio/set-last-date", new { Token = "fio-token-mark", Date = "2026-11-20" })).GetProperty("success").GetBoolean());
        // After the mark is set to 2026-11-20, the JSON statement from last-transactions must hold
        // exactly one transaction, whose column22 value is 1003.
        var last = JsonDocument.Parse((await fixture.Api.PostJson("/fio/last-transactions", new { Token = "fio-token-last", FileFormat = "json" })).GetProperty("data").GetString()!);
        var ids = last.RootElement.GetProperty("accountStatement").GetProperty("transactionList").GetProperty("transaction")
            .EnumerateArray().Select(t => t.GetProperty("column22").GetProperty("value").GetInt64()).ToList();
        Assert.Equal([1003L], ids);

        // A token the server doesn't know gives an error containing "neexistuje".
        var unknown = await fixture.Api.PostJson("/fio/last-transactions", new { Token = "neznamy" });
        Assert.Contains("neexistuje", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Fio_import_reports_each_order_with_its_id()
    {
        // The first order is well formed. The second has a negative amount and a two-digit bank
        // code.
        var file = Path.Combine(fixture.Root, "prikazy.xml");
        await File.WriteAllTextAsync(file, """
            <Import><Orders>
              <DomesticTransaction><accountFrom>2800000001</accountFrom><currency>CZK</currency><amount>100.00</amount><accountTo>2000145399</accountTo><bankCode>0800</bankCode></DomesticTransaction>
              <DomesticTransaction><accountFrom>2800000001</accountFrom><currency>CZK</currency><amount>-5</amount><accountTo>2000145399</accountTo><bankCode>08</bankCode></DomesticTransaction>
            </Orders></Import>
            """);
        var result = await fixture.Api.PostJson("/fio/import", new { FilePath = file, FileFormat = "xml", Token = "fio-token-import" });
        var text = result.GetProperty("data").GetString()!;
        // The reply is line-based text. The second order's two errors are joined with || on its
        // message2 line, there is no message1 line for the valid first order, and a
        // [responseImport] section must be present.
        var message2 = text.Split('\n').Single(l => l.StartsWith("message2="));
        Assert.Contains("Částka musí být kladné číslo.||Kód banky musí mít 4 číslice.||", message2);
        Assert.DoesNotContain("message1=", text);
        Assert.Contains("[responseImport]", text);
    }
}
