using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class CsszTests(ServerFixture fixture)
{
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
        Assert.Equal("3", bad.GetProperty("errors")[0].GetProperty("code").GetString());

        using var missing = await fixture.Api.PostAsJsonAsync("/cssz/validate", new { XmlFilePath = file + ".nic" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("FILE_NOT_FOUND", JsonDocument.Parse(await missing.Content.ReadAsStringAsync()).RootElement.GetProperty("errorCode").GetString());
        Assert.Equal("VALIDATION", (await fixture.Api.PostJson("/cssz/validate", new { })).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Encryption_certificate_is_downloaded_and_refreshed()
    {
        var refreshed = (await fixture.Api.PostJson("/cssz/cert/refresh", null)).GetProperty("data");
        Assert.True(refreshed.GetProperty("isValid").GetBoolean(), refreshed.ToString());
        Assert.Contains("dis.cssz.cz", refreshed.GetProperty("subject").GetString());
        var status = (await fixture.Api.GetJson("/cssz/cert/status")).GetProperty("data");
        Assert.Equal(refreshed.GetProperty("thumbprint").GetString(), status.GetProperty("thumbprint").GetString());
        Assert.True(File.Exists(status.GetProperty("cachedPath").GetString()));
    }

    [Fact]
    public async Task Build_returns_the_signed_and_encrypted_envelope()
    {
        using var response = await fixture.Api.PostAsJsonAsync("/cssz/build", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Valid });
        Assert.Equal("text/xml", response.Content.Headers.ContentType!.MediaType);
        var xml = await response.Content.ReadAsStringAsync();
        Assert.Contains("<GovTalkMessage", xml);
        Assert.Contains("eType=\"PVPOJ\"", xml);
        Assert.DoesNotContain("obdobi", xml);
    }

    [Fact]
    public async Task Submit_synchronous_and_asynchronous_then_poll_ack_and_list()
    {
        Assert.Equal("VALIDATION", (await fixture.Api.PostJson("/cssz/submit", new { EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Valid })).GetProperty("errorCode").GetString());

        var pending = (await fixture.Api.PostJson("/cssz/submit", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Unknown, SyncTimeoutSeconds = 0 })).GetProperty("data");
        Assert.Equal("Pending", pending.GetProperty("state").GetString());
        var pendingId = pending.GetProperty("submissionId").GetString();

        // The synchronous submission waits out the gateway's poll interval (30 s at least) once.
        var done = (await fixture.Api.PostJson("/cssz/submit", new { ClassName = "CSSZ_PVPOJ", EnvelopeType = "PVPOJ", Thumbprint = fixture.Rsa.Thumbprint, XmlContent = Valid, SyncTimeoutSeconds = 90 })).GetProperty("data");
        Assert.Equal("Done", done.GetProperty("state").GetString());
        Assert.True(done.GetProperty("isSuccess").GetBoolean());
        Assert.Contains("prijato", done.GetProperty("processingProtocolXml").GetString());

        JsonElement polled = default;
        for (var i = 0; i < 40; i++)
        {
            polled = (await fixture.Api.GetJson($"/cssz/poll/{pendingId}")).GetProperty("data");
            if (polled.GetProperty("state").GetString() != "Pending" && polled.GetProperty("state").GetString() != "Processing") break;
            await Task.Delay(1000);
        }
        Assert.Equal("Rejected", polled.GetProperty("state").GetString());
        Assert.False(polled.GetProperty("isSuccess").GetBoolean());
        Assert.Equal(1, polled.GetProperty("errorCount").GetInt32());

        var byCorrelation = (await fixture.Api.GetJson($"/cssz/poll?correlationId={polled.GetProperty("correlationId").GetString()}")).GetProperty("data");
        Assert.Equal(pendingId, byCorrelation.GetProperty("submissionId").GetString());
        using (var unknown = await fixture.Api.GetAsync("/cssz/poll?correlationId=NEZNAME"))
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        Assert.True((await fixture.Api.PostJson($"/cssz/ack/{pendingId}", null)).GetProperty("data").GetProperty("acknowledged").GetBoolean());
        var listed = (await fixture.Api.GetJson("/cssz/submissions")).GetProperty("data").EnumerateArray()
            .Single(s => s.GetProperty("submissionId").GetString() == pendingId);
        Assert.Equal("Rejected", listed.GetProperty("state").GetString());
        Assert.NotEqual(JsonValueKind.Null, listed.GetProperty("deliveredToClientAt").ValueKind);
    }
}
