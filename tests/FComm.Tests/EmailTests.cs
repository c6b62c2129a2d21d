/*
 * Exercises the /email endpoints over HTTP and checks where each message lands. SMTP deliveries
 * are read back as .eml files with .json envelopes under the fixture's StubDir, Sent copies come
 * from a Dovecot maildir, and Gmail API uploads come from a gmail folder. Smtp and Message build
 * the request parts every send test shares, so each test varies only the auth type, the OAuth2
 * block and the subject. Subjects carry a random suffix so Single can pick out one message among
 * those left by other tests in the same collection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class EmailTests(ServerFixture fixture)
{
    /// <summary>
    /// The SMTP block always carries the Dovecot user's credentials; the port is looked up by key
    /// from the fixture, and OAuth2 stays null unless a test passes one.
    /// </summary>
    private object Smtp(string authType, object? oauth2 = null) => new
    {
        Host = "127.0.0.1",
        Port = fixture.Port("smtpPort"),
        UseTls = false,
        AuthType = authType,
        Username = Dovecot.User,
        Password = Dovecot.Password,
        OAuth2 = oauth2,
    };

    /// <summary>
    /// Every message has one To, one Cc and one attachment whose base64 content is later expected
    /// verbatim in the .eml; the sender can be overridden to match an OAuth2 account.
    /// </summary>
    private static object Message(string subject, string from = Dovecot.User) => new
    {
        From = new { Address = from, Name = "Odesílatel" },
        To = new[] { new { Address = "prijemce@firma.example" } },
        Cc = new[] { new { Address = "kopie@firma.example" } },
        Subject = subject,
        BodyText = "Dobrý den, v příloze posílám fakturu.",
        Attachments = new[] { new { Filename = "faktura.txt", ContentType = "application/pdf", ContentBase64 = Convert.ToBase64String("FAKTURA 2026001"u8.ToArray()) } },
    };

    /// <summary>
    /// Pairs each .eml with the .json of the same base name, so every delivered mail must have its
    /// envelope file or parsing throws; the envelope carries recipients, auth method and user.
    /// </summary>
    private IEnumerable<(string Eml, JsonElement Envelope)> Received() =>
        Directory.EnumerateFiles(Path.Combine(fixture.StubDir, "mail"), "*.eml")
            .Select(f => (File.ReadAllText(f), JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(f, ".json"))).RootElement));

    [Fact]
    public async Task Smtp_basic_delivers_with_attachment_and_files_a_copy_in_sent()
    {
        using var imap = new Dovecot();
        var subject = "Faktura " + Guid.NewGuid().ToString("N")[..6];
        using var response = await fixture.Api.PostAsJsonAsync("/email/send", new
        {
            Smtp = Smtp("Basic"),
            Message = Message(subject),
            Imap = new { Host = "127.0.0.1", Port = imap.Port, UseSsl = false, SentFolderName = "Sent", CreateSentFolderIfMissing = true },
        });
        // The whole body is passed as the assertion message so a failure shows the server's error
        // text.
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        Assert.True(body.GetProperty("data").GetProperty("imapSaved").GetBoolean(), body.ToString());

        // Single fails on zero or several matches, which is why the subject was randomised.
        var (eml, envelope) = Received().Single(m => m.Eml.Contains(subject));
        Assert.Contains("v příloze posílám fakturu", eml);
        Assert.Contains("faktura.txt", eml);
        Assert.Contains(Convert.ToBase64String("FAKTURA 2026001"u8.ToArray()), eml);
        // The envelope's recipients hold the To address followed by the Cc address, in that order.
        Assert.Equal(["prijemce@firma.example", "kopie@firma.example"], envelope.GetProperty("to").EnumerateArray().Select(t => t.GetString()));
        Assert.Contains(imap.Messages("Sent"), m => m.Contains(subject));

        // A message with no recipients must be refused with status 400 and success false; this
        // request sends no Imap block.
        using var invalid = await fixture.Api.PostAsJsonAsync("/email/send", new
        {
            Smtp = Smtp("Basic"),
            Message = new { From = new { Address = Dovecot.User }, Subject = "bez příjemce", BodyText = "x" },
        });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.False(JsonDocument.Parse(await invalid.Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
    }

    [Theory]
    [InlineData("Gmail", "gmail-client", "gmail-secret", "rt-gmail-seed", "uzivatel@gmail.example")]
    [InlineData("Outlook", "outlook-client", "outlook-secret", "rt-outlook-seed", "uzivatel@outlook.example")]
    public async Task Smtp_xoauth2_authenticates_with_a_token_from_the_token_endpoint(string provider, string clientId, string secret, string refreshToken, string user)
    {
        var subject = $"XOAUTH2 {provider} {Guid.NewGuid():N}";
        var result = await fixture.Api.PostJson("/email/send", new
        {
            Smtp = Smtp("XOAuth2", new { Provider = provider, ClientId = clientId, ClientSecret = secret, RefreshToken = refreshToken, OutlookTenantId = "contoso" }),
            Message = Message(subject, user),
        });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // The envelope must show XOAUTH2 as the auth method and the message's From address as the
        // authenticated user.
        var envelope = Received().Single(m => m.Eml.Contains(subject)).Envelope;
        Assert.Equal("XOAUTH2", envelope.GetProperty("authMethod").GetString());
        Assert.Equal(user, envelope.GetProperty("user").GetString());

        // This time the refresh token is one the token endpoint does not accept and no tenant id
        // is given; the send fails with an error mentioning the access token.
        var refused = await fixture.Api.PostJson("/email/send", new
        {
            Smtp = Smtp("XOAuth2", new { Provider = provider, ClientId = clientId, ClientSecret = secret, RefreshToken = "neplatny" }),
            Message = Message(subject, user),
        });
        Assert.Contains("access token", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Gmail_api_delivers_the_message_to_the_api()
    {
        var subject = "Gmail API " + Guid.NewGuid().ToString("N")[..6];
        var result = await fixture.Api.PostJson("/email/send", new
        {
            Smtp = Smtp("GmailApi", new { Provider = "Gmail", ClientId = "gmail-client", ClientSecret = "gmail-secret", RefreshToken = "rt-gmail-seed" }),
            Message = Message(subject, "uzivatel@gmail.example"),
        });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // The messageId returned by the server names the file stored on the Gmail API side, so the
        // raw message is read from gmail/<id>.eml.
        var id = result.GetProperty("data").GetProperty("messageId").GetString();
        Assert.Contains(subject, File.ReadAllText(Path.Combine(fixture.StubDir, "gmail", id + ".eml")));
    }

    [Fact]
    public async Task Oauth2_consent_stores_the_refresh_token_and_refuses_a_wrong_state()
    {
        using var browser = fixture.StandInBrowser();
        var start = (await fixture.Api.GetJson("/email/oauth2/authorize?provider=outlook&clientId=outlook-client&clientSecret=outlook-secret")).GetProperty("data");
        // The sign-in page sends the browser back to the local callback (https to http: followed by hand).
        using (var signIn = await browser.GetAsync(start.GetProperty("authorizeUrl").GetString()))
        using (var callback = await browser.GetAsync(signIn.Headers.Location))
            Assert.Contains("úspěšně", await callback.Content.ReadAsStringAsync());
        // The callback finishes the session in the background, so its status is polled; a
        // completed session exposes a refresh token starting with rt-.
        var sessionId = start.GetProperty("sessionId").GetString();
        var status = await WaitForResult(sessionId!);
        Assert.Equal("completed", status.GetProperty("data").GetProperty("status").GetString());
        Assert.StartsWith("rt-", status.GetProperty("data").GetProperty("refreshToken").GetString());

        var second = (await fixture.Api.GetJson("/email/oauth2/authorize?provider=gmail&clientId=gmail-client&clientSecret=gmail-secret")).GetProperty("data");
        // Calls the callback directly with a state value the session never issued; polling must
        // then end with an invalid_state error instead of a token.
        using (await browser.GetAsync($"http://localhost:{second.GetProperty("callbackPort").GetInt32()}/oauth2/callback?code=x&state=cizi")) { }
        var refused = await WaitForResult(second.GetProperty("sessionId").GetString()!);
        Assert.Contains("invalid_state", refused.GetProperty("error").GetString());
    }

    /// <summary>
    /// Polls the status every 100 ms and returns the reply once it has no data, is no longer
    /// pending, or i exceeds 50. In that last case 52 requests have been made, about five seconds.
    /// </summary>
    private async Task<JsonElement> WaitForResult(string sessionId)
    {
        for (var i = 0; ; i++)
        {
            var status = await fixture.Api.GetJson($"/email/oauth2/status?sessionId={sessionId}");
            if (!status.TryGetProperty("data", out var data) || data.GetProperty("status").GetString() != "pending" || i > 50)
                return status;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Mapi_answers_from_its_own_non_windows_branch()
    {
        // Expects the Windows-only error text, so this test assumes the server is not running on
        // Windows.
        var result = await fixture.Api.PostJson("/email/send", new { Smtp = Smtp("Mapi"), Message = Message("MAPI") });
        Assert.Contains("pouze ve Windows", result.GetProperty("error").GetString());
    }
}
