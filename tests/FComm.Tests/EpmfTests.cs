/*
 * Drives the /epmf endpoints through a filing cycle in test-server mode. A tax document is
 * submitted and signed with the fixture's RSA certificate. The returned receipt number and
 * password are then used to query delivery state, and the receipt, written to a file, is verified
 * and parsed. The remaining tests cover a document missing a required attribute, an unknown or
 * blocked mode, and a submission carrying an Email that is answered as offline with an id and
 * password, later resolved through offline-state.
 */
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class EpmfTests(ServerFixture fixture)
{
    /// <summary>
    /// The smallest document the tests treat as valid; the bad document in the second test drops
    /// its k_uladis attribute.
    /// </summary>
    private const string ValidDocument = """
        <Pisemnost nazevSW="FORM" verzeSW="1.0"><DPHDP3 verzePis="01.02"><VetaD dokument="DP3" k_uladis="DPH" /></DPHDP3></Pisemnost>
        """;

    private async Task<JsonElement> Submit(object request) => await fixture.Api.PostJson("/epmf/submit", request);

    [Fact]
    public async Task Submit_gives_a_receipt_whose_state_and_signature_can_be_checked()
    {
        var result = (await Submit(new { Mode = "TestServer", XmlContent = ValidDocument, Thumbprint = fixture.Rsa.Thumbprint, TestSubmit = true })).GetProperty("data");
        Assert.True(result.GetProperty("accepted").GetBoolean(), result.ToString());
        var number = result.GetProperty("receiptNumber").GetString()!;
        var password = result.GetProperty("receiptPassword").GetString()!;
        // receiptDate is expected as yyyyMMdd in the test machine's local time.
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), result.GetProperty("receiptDate").GetString());

        var state = (await fixture.Api.PostJson("/epmf/delivery-state", new { ReceiptNumber = number, ReceiptPassword = password })).GetProperty("data");
        Assert.True(state.GetProperty("found").GetBoolean());
        Assert.Equal("X", state.GetProperty("pTestpod").GetString());
        Assert.Equal("OK", state.GetProperty("stavPodpre").GetString());
        // A wrong password yields found false rather than an error, while a missing password is
        // rejected with errorCode VALIDATION.
        Assert.False((await fixture.Api.PostJson("/epmf/delivery-state", new { ReceiptNumber = number, ReceiptPassword = "spatne" })).GetProperty("data").GetProperty("found").GetBoolean());
        Assert.Equal("VALIDATION", (await fixture.Api.PostJson("/epmf/delivery-state", new { ReceiptNumber = number })).GetProperty("errorCode").GetString());

        // verify-receipt and parse-receipt take a file path, so the base64 receipt text is written
        // to disk as is.
        var tsr = Path.Combine(fixture.Root, $"{number}.tsr");
        await File.WriteAllTextAsync(tsr, result.GetProperty("receiptBase64").GetString());
        var verified = (await fixture.Api.PostJson("/epmf/verify-receipt", new { ReceiptFilePath = tsr })).GetProperty("data");
        Assert.True(verified.GetProperty("isValid").GetBoolean());
        var parsed = (await fixture.Api.PostJson("/epmf/parse-receipt", new { ReceiptFilePath = tsr })).GetProperty("data");
        Assert.Equal(number, parsed.GetProperty("receiptNumber").GetString());
        Assert.Equal(result.GetProperty("receiptCheck").GetString(), parsed.GetProperty("receiptCheck").GetString());

        // One changed byte in the signed content breaks the signature.
        var der = Convert.FromBase64String(await File.ReadAllTextAsync(tsr));
        // Overwrites the first 'R' byte in the DER; the test relies on that byte lying inside the
        // signed content.
        var at = Array.IndexOf(der, (byte)'R');
        der[at] = (byte)'X';
        var tampered = Path.Combine(fixture.Root, "tampered.tsr");
        await File.WriteAllTextAsync(tampered, Convert.ToBase64String(der));
        Assert.False((await fixture.Api.PostJson("/epmf/verify-receipt", new { ReceiptFilePath = tampered })).GetProperty("data").GetProperty("isValid").GetBoolean());
    }

    [Fact]
    public async Task Submit_reports_errors_of_a_bad_document_and_the_guards()
    {
        var bad = (await Submit(new { Mode = "TestServer", XmlContent = "<Pisemnost>\n<DPHDP3><VetaD dokument=\"DP3\" /></DPHDP3></Pisemnost>", Thumbprint = fixture.Rsa.Thumbprint })).GetProperty("data");
        Assert.False(bad.GetProperty("accepted").GetBoolean());
        Assert.True(bad.GetProperty("hasCriticalErrors").GetBoolean());
        var error = bad.GetProperty("errors")[0];
        Assert.Equal("k_uladis", error.GetProperty("polozka").GetString());
        Assert.Equal("2", error.GetProperty("radek").GetString());

        // An unknown mode fails validation, while Production is refused with BLOCKED even with a
        // usable certificate.
        Assert.Equal("VALIDATION", (await Submit(new { Mode = "Nikde", XmlContent = ValidDocument })).GetProperty("errorCode").GetString());
        var blocked = await Submit(new { Mode = "Production", XmlContent = ValidDocument, Thumbprint = fixture.Rsa.Thumbprint });
        Assert.Equal("BLOCKED", blocked.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Offline_filing_is_answered_by_offline_state_and_saved()
    {
        var result = (await Submit(new { Mode = "TestServer", XmlContent = ValidDocument, Thumbprint = fixture.Rsa.Thumbprint, Email = "ucetni@firma.example" })).GetProperty("data");
        Assert.True(result.GetProperty("isOffline").GetBoolean());
        var target = Path.Combine(fixture.Root, "epmf-offline");
        var state = (await fixture.Api.PostJson("/epmf/offline-state", new
        {
            OfflineId = result.GetProperty("offlineId").GetString(),
            OfflinePassword = result.GetProperty("offlinePassword").GetString(),
            TargetPath = target,
        })).GetProperty("data");
        // A known offline id and password give state 4 plus a saved file containing the
        // submission's e-mail address; an unknown pair gives state -1.
        Assert.Equal(4, state.GetProperty("state").GetInt32());
        Assert.Contains("ucetni@firma.example", await File.ReadAllTextAsync(state.GetProperty("savedFilePath").GetString()!));

        var unknown = (await fixture.Api.PostJson("/epmf/offline-state", new { OfflineId = "nic", OfflinePassword = "nic" })).GetProperty("data");
        Assert.Equal(-1, unknown.GetProperty("state").GetInt32());
    }
}
