/*
 * Covers /pzp/send, /pzp/register-cert and /pzp/info across several insurer codes. VZP submissions
 * pass AllowProductionSubmit, PILOT goes through the portal SDK, and VoZP and some services are
 * refused with 403. Input files are written under the fixture root and passed as one |-separated
 * VstupniSoubory string. Send returns the status together with the parsed body, because many
 * checks need the 400 or 403 code as well as the error text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class PzpTests(ServerFixture fixture)
{
    /// <summary>
    /// A minimal v2 document; PILOT is expected to switch HOZ to HOZ.v2 for it, while VZP refuses
    /// it with an error mentioning DR.
    /// </summary>
    private const string HozV2 = """<hromadneOznameniZamestnavatele xmlns="http://xmlns.vzp.cz/hromadneOznameniZamestnavatele/v2"><zamestnavatel ico="26185610" /></hromadneOznameniZamestnavatele>""";

    /// <summary>
    /// Named File, this helper hides System.IO.File inside the class, which is why its body spells
    /// out the full type name.
    /// </summary>
    private string File(string name, string content)
    {
        var path = Path.Combine(fixture.Root, "pzp", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Does not require a success status, so 400 and 403 replies can be inspected; it expects a
    /// JSON body on every status.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> Send(string url, object request)
    {
        using var response = await fixture.Api.PostAsJsonAsync(url, request);
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task Send_to_vzp_point_signs_and_verifies_the_reply()
    {
        // Two input files joined with '|' form one submission, and the reply lists their names
        // comma-separated.
        var files = File("HOZ1.DAT", "HOZ|26185610|2026-11\r\n") + "|" + File("PPPZ1.DAT", "PPPZ|26185610|2026-11\r\n");
        var (status, body) = await Send("/pzp/send", new { Zp = "VZP", Sluzba = "HOZ", VstupniSoubory = files, AllowProductionSubmit = true });
        Assert.Equal(HttpStatusCode.OK, status);
        var data = body.GetProperty("data");
        Assert.True(data.GetProperty("success").GetBoolean(), data.ToString());
        Assert.True(data.GetProperty("idPodani").GetInt32() > 1000);
        Assert.Contains("HOZ1.DAT, PPPZ1.DAT", data.GetProperty("odpoved").GetString());

        // A nonexistent path among the inputs turns the whole request into status 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send("/pzp/send", new { Zp = "111", Sluzba = "HOZ", VstupniSoubory = files + "|/nic/neni.dat", AllowProductionSubmit = true })).Status);
        var v2 = await Send("/pzp/send", new { Zp = "VZP", Sluzba = "HOZ", VstupniSoubory = File("hoz.xml", HozV2), AllowProductionSubmit = true });
        Assert.Equal(HttpStatusCode.BadRequest, v2.Status);
        Assert.Contains("DR", v2.Body.GetProperty("error").GetString());
        // An empty file is not a 400: the reply data carries kodChyby 30 and an odpoved text
        // containing prázdný.
        var empty = (await Send("/pzp/send", new { Zp = "VZP", Sluzba = "PPPZ", VstupniSoubory = File("PRAZDNY.DAT", ""), AllowProductionSubmit = true })).Body.GetProperty("data");
        Assert.Equal("30", empty.GetProperty("kodChyby").GetString());
        Assert.Contains("prázdný", empty.GetProperty("odpoved").GetString());
    }

    [Fact]
    public async Task Send_through_the_portal_sdk_with_legacy_and_v2_files_and_guards()
    {
        var legacy = (await Send("/pzp/send", new { Zp = "PILOT", Sluzba = "HOZ", VstupniSoubory = File("HOZ2.DAT", "HOZ|1\r\n") })).Body.GetProperty("data");
        Assert.True(legacy.GetProperty("success").GetBoolean(), legacy.ToString());
        // A legacy file passes with varovani as an empty string, not null.
        Assert.Equal("", legacy.GetProperty("varovani").GetString());

        // A HOZ request with an XML v2 file is switched to HOZ.v2 and checked against the schema.
        var v2 = (await Send("/pzp/send", new { Zp = "PILOT", Sluzba = "HOZ", VstupniSoubory = File("hoz2.xml", HozV2) })).Body.GetProperty("data");
        Assert.True(v2.GetProperty("success").GetBoolean(), v2.ToString());
        Assert.Contains("HOZ.v2", v2.GetProperty("odpoved").GetString());
        // A v2 document without the employer element fails schema validation with 400 and XSD in
        // the error.
        var bad = await Send("/pzp/send", new { Zp = "PILOT", Sluzba = "HOZ.v2", VstupniSoubory = File("hoz3.xml", """<hromadneOznameniZamestnavatele xmlns="http://xmlns.vzp.cz/hromadneOznameniZamestnavatele/v2" />""") });
        Assert.Equal(HttpStatusCode.BadRequest, bad.Status);
        Assert.Contains("XSD", bad.Body.GetProperty("error").GetString());

        // NOVY_CERT is refused as a send service with 403; for VoZP the 403 carries an error
        // containing blokováno.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send("/pzp/send", new { Zp = "PILOT", Sluzba = "NOVY_CERT", VstupniSoubory = File("x.dat", "x") })).Status);
        var blocked = await Send("/pzp/send", new { Zp = "VoZP", Sluzba = "HOZ", VstupniSoubory = File("HOZ4.DAT", "HOZ|1\r\n") });
        Assert.Equal(HttpStatusCode.Forbidden, blocked.Status);
        Assert.Contains("blokováno", blocked.Body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Register_cert_sends_the_certificate_to_the_portal()
    {
        var registered = (await Send("/pzp/register-cert", new { Zp = "PILOT", Thumbprint = fixture.Rsa.Thumbprint })).Body.GetProperty("data");
        Assert.True(registered.GetProperty("success").GetBoolean(), registered.ToString());
        Assert.Contains("zaregistrován", registered.GetProperty("odpoved").GetString());

        // Of the codes tried, registration succeeds for PILOT; VZP gets 403, and the thumbprint 00
        // gets 400.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send("/pzp/register-cert", new { Zp = "VZP", Thumbprint = fixture.Rsa.Thumbprint })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send("/pzp/register-cert", new { Zp = "PILOT", Thumbprint = "00" })).Status);
    }

    [Fact]
    public async Task Info_describes_the_services()
    {
        var info = await fixture.Api.GetJson("/pzp/info");
        // The info reply must list HOZ.v2 among the data submission services and PILOT among the
        // pilot codes.
        Assert.Contains("HOZ.v2", info.GetProperty("dataSubmissionZp").EnumerateArray().Select(s => s.GetString()));
        Assert.Contains("PILOT", info.GetProperty("pilotZpCodes").EnumerateArray().Select(s => s.GetString()));
    }
}
