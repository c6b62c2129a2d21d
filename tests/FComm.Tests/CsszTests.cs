/*
 * Runs the server's ČSSZ features over the HTTP API: XML validation, the encryption certificate,
 * envelope building, and filings that are sent synchronously or left Pending, then polled, found
 * by correlation id, acknowledged and listed. The submit test can run for minutes, because it
 * waits out one synchronous submission and then polls two other filings once a second. Filings are
 * kept in DataDir/cssz/cssz_submissions.json. One test corrupts that file and restores its
 * previous content in finally.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class CsszTests(ServerFixture fixture)
{
    /// <summary>
    /// Valid is a PVPOJ2025 document. Unknown has a root and namespace that validation must reject.
    /// </summary>
    private const string Valid = """<pvpoj xmlns="http://schemas.cssz.cz/POJ/PVPOJ2025" version="1.0"><obdobi>2026-11</obdobi></pvpoj>""";
    private const string Unknown = """<ucetnictvi xmlns="http://schemas.cssz.cz/POJ/X" version="1.0" />""";

    [Fact]
    public async Task Validate_content_and_file_with_the_validation_service()
    {
        var ok = (await fixture.Api.PostJson("/cssz/validate", new { XmlContent = Valid })).GetProperty("data");
        Assert.True(ok.GetProperty("isValid").GetBoolean(), ok.ToString());

        var file = Path.Combine(fixture.Root, "neznamy.xml");
        await File.WriteAllTextAsync(file, Unknown);
        var bad = (await fixture.Api.PostJson("/cssz/validate", new { XmlFilePath = file })).GetProperty("data");
        Assert.False(bad.GetProperty("isValid").GetBoolean());
        // The first error must carry code "3".
        Assert.Equal("3", bad.GetProperty("errors")[0].GetProperty("code").GetString());

        // PostAsJsonAsync is used instead of PostJson so the 404 status can be read along with the
        // FILE_NOT_FOUND errorCode in the body.
        using var missing = await fixture.Api.PostAsJsonAsync("/cssz/validate", new { XmlFilePath = file + ".nic" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("FILE_NOT_FOUND", JsonDocument.Parse(await missing.Content.ReadAsStringAsync()).RootElement.GetProperty("errorCode").GetString());
        // An empty body, with neither XmlContent nor XmlFilePath, is a VALIDATION error.
        Assert.Equal("VALIDATION", (await fixture.Api.PostJson("/cssz/validate", new { })).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Encryption_certificate_is_downloaded_and_refreshed()
    {
        var refreshed = (await fixture.Api.PostJson("/cssz/cert/refresh", null)).GetProperty("data");
        Assert.True(refreshed.GetProperty("isValid").GetBoolean(), refreshed.ToString());
        Assert.Contains("dis.cssz.cz", refreshed.GetProperty("subject").GetString());
        // After a refresh, the status must name the same certificate and a cache file that exists
        // on disk.
        var status = (await fixture.Api.GetJson("/cssz/cert/status")).GetProperty("data");
        Assert.Equal(refreshed.GetProperty("thumbprint").GetString(), status.GetProperty("thumbprint").GetString());
        Assert.True(File.Exists(status.GetProperty("cachedPath").GetString()));
    }

    [Fact]
    public async Task Build_returns_the_signed_and_encrypted_envelope()
    {
        using var response = await fixture.Api.PostAsJsonAsync("/cssz/build", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Valid });
        // The envelope must arrive as text/xml with eType PVPOJ, and the payload's obdobi element
        // must not appear in it as plain text.
        Assert.Equal("text/xml", response.Content.Headers.ContentType!.MediaType);
        var xml = await response.Content.ReadAsStringAsync();
        Assert.Contains("<GovTalkMessage", xml);
        Assert.Contains("eType=\"PVPOJ\"", xml);
        Assert.DoesNotContain("obdobi", xml);
    }

    [Fact]
    public async Task Submit_synchronous_and_asynchronous_then_poll_ack_and_list()
    {
        // Without ClassName the submission is refused with VALIDATION.
        Assert.Equal("VALIDATION", (await fixture.Api.PostJson("/cssz/submit", new { EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Valid })).GetProperty("errorCode").GetString());

        // A SyncTimeoutSeconds of 0 returns at once with state Pending and an id. The Unknown
        // content is expected to end Rejected.
        var pending = (await fixture.Api.PostJson("/cssz/submit", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Unknown, SyncTimeoutSeconds = 0 })).GetProperty("data");
        Assert.Equal("Pending", pending.GetProperty("state").GetString());
        var pendingId = pending.GetProperty("submissionId").GetString();

        // A filing whose certificate has left the store can't have its reply decrypted: it waits for
        // a later poll instead of ending with the encrypted reply as its protocol.
        var gone = ServerFixture.SelfSigned("CN=Test odebraný", RSA.Create(2048), DateTime.UtcNow.AddYears(1));
        fixture.Server.AddCertificate(gone);
        var goneId = (await fixture.Api.PostJson("/cssz/submit", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = gone.Thumbprint, XmlContent = Valid, SyncTimeoutSeconds = 0 }))
            .GetProperty("data").GetProperty("submissionId").GetString();
        // On Unix, .NET keeps a CurrentUser My certificate as THUMBPRINT.pfx under
        // .dotnet/corefx/cryptography/x509stores/my in the home folder. Deleting this file removes
        // the key from the server after the filing has gone out.
        File.Delete(Path.Combine(fixture.Server.Home, ".dotnet", "corefx", "cryptography", "x509stores", "my", gone.Thumbprint + ".pfx"));

        // The synchronous submission waits out the gateway's poll interval (30 s at least) once.
        var done = (await fixture.Api.PostJson("/cssz/submit", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Valid, SyncTimeoutSeconds = 90 })).GetProperty("data");
        Assert.Equal("Done", done.GetProperty("state").GetString());
        Assert.True(done.GetProperty("isSuccess").GetBoolean());
        Assert.Contains("prijato", done.GetProperty("processingProtocolXml").GetString());

        JsonElement polled = default;
        // Up to 40 polls one second apart, about 40 s plus request time, wait for the pending
        // filing to leave Pending and Processing. It must then be Rejected with one error.
        for (var i = 0; i < 40; i++)
        {
            polled = (await fixture.Api.GetJson($"/cssz/poll/{pendingId}")).GetProperty("data");
            if (polled.GetProperty("state").GetString() != "Pending" && polled.GetProperty("state").GetString() != "Processing") break;
            await Task.Delay(1000);
        }
        Assert.Equal("Rejected", polled.GetProperty("state").GetString());
        Assert.False(polled.GetProperty("isSuccess").GetBoolean());
        Assert.Equal(1, polled.GetProperty("errorCount").GetInt32());

        JsonElement held = default;
        // Up to 30 checks one second apart wait until the removed certificate's filing either
        // leaves Pending/Processing or has nextPollAt pushed more than three minutes ahead. The
        // asserts below require the second case: the filing stays Pending with a later poll
        // instead of finishing.
        for (var i = 0; i < 30; i++)
        {
            held = (await fixture.Api.GetJson("/cssz/submissions")).GetProperty("data").EnumerateArray()
                .Single(s => s.GetProperty("submissionId").GetString() == goneId);
            if (held.GetProperty("state").GetString() is not ("Pending" or "Processing") || held.GetProperty("nextPollAt").GetDateTime() > DateTime.UtcNow.AddMinutes(3)) break;
            await Task.Delay(1000);
        }
        Assert.Equal("Pending", held.GetProperty("state").GetString());
        Assert.True(held.GetProperty("nextPollAt").GetDateTime() > DateTime.UtcNow.AddMinutes(3));

        // The polled filing's correlation id must find the same submission. An unknown id gives
        // 404.
        var byCorrelation = (await fixture.Api.GetJson($"/cssz/poll?correlationId={polled.GetProperty("correlationId").GetString()}")).GetProperty("data");
        Assert.Equal(pendingId, byCorrelation.GetProperty("submissionId").GetString());
        using (var unknown = await fixture.Api.GetAsync("/cssz/poll?correlationId=NEZNAME"))
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        // After the acknowledgement the listing must still show Rejected, with deliveredToClientAt
        // set.
        Assert.True((await fixture.Api.PostJson($"/cssz/ack/{pendingId}", null)).GetProperty("data").GetProperty("acknowledged").GetBoolean());
        var listed = (await fixture.Api.GetJson("/cssz/submissions")).GetProperty("data").EnumerateArray()
            .Single(s => s.GetProperty("submissionId").GetString() == pendingId);
        Assert.Equal("Rejected", listed.GetProperty("state").GetString());
        Assert.NotEqual(JsonValueKind.Null, listed.GetProperty("deliveredToClientAt").ValueKind);
    }

    [Fact]
    public async Task Submit_leaves_an_unreadable_store_file_as_it_is()
    {
        var store = Path.Combine(fixture.Server.DataDir, "cssz", "cssz_submissions.json");
        var saved = File.Exists(store) ? await File.ReadAllTextAsync(store) : null;
        // The text breaks off inside the a1 object, so it can't be read as JSON.
        const string truncated = "{\n  \"Revision\": 3,\n  \"Submissions\": {\n    \"a1\": {";
        await File.WriteAllTextAsync(store, truncated);
        try
        {
            // The submission must fail and leave the file exactly as written.
            var result = await fixture.Api.PostJson("/cssz/submit", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Valid, SyncTimeoutSeconds = 0 });
            Assert.False(result.GetProperty("success").GetBoolean());
            Assert.Equal(truncated, await File.ReadAllTextAsync(store));
        }
        finally
        {
            // Putting back the old content, or deleting the file if there was none, returns the
            // shared data directory to its earlier state for the other tests in the collection.
            if (saved is null) File.Delete(store);
            else await File.WriteAllTextAsync(store, saved);
        }
    }
}
