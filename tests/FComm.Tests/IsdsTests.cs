/*
 * Tests the /isds endpoints with two test accounts, a firm and an office. The firm sends to box
 * qrs5tuv, and the office lists, downloads and marks those messages, so each send is checked from
 * both sides. Every request is an account's credentials merged by With with route-specific fields.
 * Send uploads one file from disk and one inline base64 file. The download tests check the names
 * those files get on disk and that the ZFO files carry a CMS signature over content containing the
 * annotation.
 */
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json;

namespace FComm.Tests;

[Collection("server")]
public class IsdsTests(ServerFixture fixture)
{
    private static readonly object Firm = new { Login = "vzor01", Password = "Heslo.2026", UseTest = true };
    private static readonly object Office = new { Login = "urad01", Password = "Urad.2026", UseTest = true };

    private async Task<JsonElement> Post(string route, object body) => await fixture.Api.PostJson("/isds/" + route, body);

    /// <summary>
    /// Serializes both objects to JSON nodes and copies each property of extra over the
    /// credentials, so a key in extra overrides one of the same name. DeepClone is needed because a
    /// node that still belongs to one parent object cannot be added to another.
    /// </summary>
    private static object With(object credentials, object extra)
    {
        var merged = JsonSerializer.SerializeToNode(credentials)!.AsObject();
        foreach (var (key, value) in JsonSerializer.SerializeToNode(extra)!.AsObject())
            merged[key] = value?.DeepClone();
        return merged;
    }

    /// <summary>
    /// Writes into isds-in under the fixture root, overwriting any existing file of that name, and
    /// returns the full path.
    /// </summary>
    private string TempFile(string name, string content)
    {
        var dir = Path.Combine(fixture.Root, "isds-in");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    private async Task<string> Send(string annotation)
    {
        // The first file is sent by path and the second inline; the inline file's FileDescr
        // contains a colon, which the download test later expects replaced.
        var sent = await Post("messages/send", With(Firm, new
        {
            DbIDRecipient = "qrs5tuv",
            DmAnnotation = annotation,
            Files = new object[]
            {
                // A path whose non-breaking spaces were lost to '?': the name comes from the file found.
                new { FilePath = TempFile("zadost 17.\u00A07.txt", "Žádost o vydání").Replace('\u00A0', '?'), MimeType = "text/plain", FileMetaType = "main" },
                new { EncodedContent = Convert.ToBase64String("příloha"u8.ToArray()), FileDescr = "priloha:1.txt", MimeType = "text/plain", FileMetaType = "enclosure" },
            },
        }));
        Assert.True(sent.GetProperty("success").GetBoolean(), sent.ToString());
        return sent.GetProperty("data").GetProperty("messageId").GetString()!;
    }

    [Fact]
    public async Task Login_user_and_password_info()
    {
        var owner = (await Post("login", Firm)).GetProperty("data");
        Assert.Equal("abc2def", owner.GetProperty("dbID").GetString());
        Assert.True(owner.GetProperty("dbOpenAddressing").GetBoolean());
        // A wrong password comes back as errorCode AUTH rather than as an exception.
        Assert.Equal("AUTH", (await Post("login", new { Login = "vzor01", Password = "spatne", UseTest = true })).GetProperty("errorCode").GetString());
        Assert.True((await Post("logout", Firm)).GetProperty("success").GetBoolean());
        Assert.Equal("Nováková", (await Post("user-info", Firm)).GetProperty("data").GetProperty("pnLastName").GetString());
        Assert.Equal("2027-06-30T00:00:00", (await Post("password-info", Firm)).GetProperty("data").GetProperty("passwordExpDate").GetString());
    }

    [Fact]
    public async Task Find_search_and_check_databox()
    {
        var found = (await Post("find-databox", With(Firm, new { Ic = "00231401", DbType = "OVM" }))).GetProperty("data");
        Assert.Equal("qrs5tuv", found[0].GetProperty("dbID").GetString());

        // Page 0 with size 1 returns one of two matches, so lastPage is false; a one-letter search
        // text is refused as VALIDATION.
        var search = await Post("search-databox", With(Firm, new { SearchText = "Vzor", Page = 0, PageSize = 1 }));
        Assert.Equal(2, search.GetProperty("totalCount").GetInt32());
        Assert.Equal(1, search.GetProperty("results").GetArrayLength());
        Assert.False(search.GetProperty("lastPage").GetBoolean());
        Assert.Equal("VALIDATION", (await Post("search-databox", With(Firm, new { SearchText = "V" }))).GetProperty("errorCode").GetString());

        Assert.Equal("1", (await Post("check-databox", With(Firm, new { DbId = "qrs5tuv" }))).GetProperty("data").GetProperty("dbState").GetString());
        // An unknown box id makes check-databox fail with status 0002 as the errorCode.
        Assert.Equal("0002", (await Post("check-databox", With(Firm, new { DbId = "nic0000" }))).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Send_list_download_and_delivery_of_a_message()
    {
        // A path to a missing file fails with FILE_NOT_FOUND, and a file entry with neither path
        // nor content fails with VALIDATION.
        Assert.Equal("FILE_NOT_FOUND", (await Post("messages/send", With(Firm, new { DbIDRecipient = "qrs5tuv", DmAnnotation = "x", Files = new[] { new { FilePath = "/nic/neni.pdf", FileDescr = "neni.pdf", MimeType = "application/pdf" } } }))).GetProperty("errorCode").GetString());
        Assert.Equal("VALIDATION", (await Post("messages/send", With(Firm, new { DbIDRecipient = "qrs5tuv", DmAnnotation = "x", Files = new[] { new { FileDescr = "prazdna.pdf", MimeType = "application/pdf" } } }))).GetProperty("errorCode").GetString());

        var annotation = "Žádost " + Guid.NewGuid().ToString("N")[..6];
        var id = await Send(annotation);

        // Received messages are filtered by From: an hour back includes the new message, an hour
        // ahead returns none.
        var received = (await Post("messages/received", With(Office, new { From = DateTime.Now.AddHours(-1).ToString("s"), Limit = 1000 }))).GetProperty("data");
        Assert.Contains(received.EnumerateArray(), m => m.GetProperty("dmId").GetString() == id && m.GetProperty("dmAnnotation").GetString() == annotation);
        var later = (await Post("messages/received", With(Office, new { From = DateTime.Now.AddHours(1).ToString("s") }))).GetProperty("data");
        Assert.Equal(0, later.GetArrayLength());
        var all = (await Post("messages/all", With(Firm, new { Offset = 1, Limit = 1000 }))).GetProperty("data");
        Assert.Contains(all.GetProperty("sent").EnumerateArray(), m => m.GetProperty("dmId").GetString() == id);

        var target = Path.Combine(fixture.Root, "isds-out", id);
        var detail = (await Post("messages/download", With(Office, new { MessageId = id, TargetPath = target }))).GetProperty("data");
        // The main file keeps the non-breaking space of the name found on disk, and the
        // enclosure's colon comes back as an underscore.
        Assert.Equal("Žádost o vydání", File.ReadAllText(Path.Combine(target, "zadost 17. 7.txt")));
        Assert.Equal("příloha", File.ReadAllText(Path.Combine(target, "priloha_1.txt")));
        Assert.Equal(2, detail.GetProperty("attachments").GetArrayLength());

        // Both the office's received copy and the firm's sent copy are saved as <id>.zfo.
        // verifySignatureOnly checks the signature itself but not the certificate chain, and the
        // signed content must contain the annotation.
        foreach (var (route, who) in new[] { ("messages/download-signed", Office), ("messages/download-sent-signed", Firm) })
        {
            var dir = Path.Combine(fixture.Root, "isds-zfo", route.Replace('/', '-'));
            Assert.True((await Post(route, With(who, new { MessageId = id, TargetPath = dir }))).GetProperty("success").GetBoolean());
            var cms = new SignedCms();
            cms.Decode(File.ReadAllBytes(Path.Combine(dir, id + ".zfo")));
            cms.CheckSignature(verifySignatureOnly: true);
            Assert.Contains(annotation, Encoding.UTF8.GetString(cms.ContentInfo.Content));
        }

        // After the office marks the message downloaded, the firm's delivery info must report
        // status 7 and an EV4 event.
        Assert.True((await Post("messages/mark-downloaded", With(Office, new { MessageId = id }))).GetProperty("success").GetBoolean());
        var delivery = (await Post("messages/delivery-info", With(Firm, new { MessageId = id }))).GetProperty("data");
        Assert.Equal(7, delivery.GetProperty("dmMessageStatus").GetInt32());
        Assert.Contains(delivery.GetProperty("events").EnumerateArray(), e => e.GetProperty("eventType").GetString() == "EV4");
        var signedDelivery = (await Post("messages/delivery-info-signed", With(Firm, new { MessageId = id }))).GetProperty("data");
        // The signed delivery info is only checked for a non-empty rawZfo.
        Assert.False(string.IsNullOrEmpty(signedDelivery.GetProperty("rawZfo").GetString()));
    }

    [Fact]
    public async Task Big_message_upload_and_streamed_downloads()
    {
        // 200,000 characters make the file big enough that the signed ZFO checked below must
        // exceed 200,000 bytes.
        var big = new string('A', 200_000);
        var sent = await Post("messages/send-big", With(Firm, new
        {
            DbIDRecipient = "qrs5tuv",
            DmAnnotation = "Velká zpráva",
            Files = new object[]
            {
                new { FilePath = TempFile("velka.txt", big), FileDescr = "velka.txt", MimeType = "text/plain", FileMetaType = "main" },
                new { EncodedContent = Convert.ToBase64String("malá"u8.ToArray()), FileDescr = "mala.txt", MimeType = "text/plain", FileMetaType = "enclosure" },
            },
        }));
        Assert.True(sent.GetProperty("success").GetBoolean(), sent.ToString());
        var id = sent.GetProperty("data").GetProperty("messageId").GetString()!;

        var target = Path.Combine(fixture.Root, "isds-big", id);
        var downloaded = await Post("messages/download-big", With(Office, new { MessageId = id, TargetPath = target }));
        Assert.True(downloaded.GetProperty("success").GetBoolean(), downloaded.ToString());
        // Both files land under their FileDescr names with content unchanged, the big one byte for
        // byte.
        Assert.Equal(big, File.ReadAllText(Path.Combine(target, "velka.txt")));
        Assert.Equal("malá", File.ReadAllText(Path.Combine(target, "mala.txt")));

        Assert.True((await Post("messages/download-signed-big", With(Office, new { MessageId = id, TargetPath = target }))).GetProperty("success").GetBoolean());
        Assert.True(new FileInfo(Path.Combine(target, id + ".zfo")).Length > 200_000);
        var sentTarget = Path.Combine(fixture.Root, "isds-big-sent");
        Assert.True((await Post("messages/download-sent-signed-big", With(Firm, new { MessageId = id, TargetPath = sentTarget }))).GetProperty("success").GetBoolean());
        // TargetPath is required for the streamed signed download; without it the request fails
        // validation.
        Assert.Equal("VALIDATION", (await Post("messages/download-signed-big", With(Office, new { MessageId = id }))).GetProperty("errorCode").GetString());

        // The status message that follows the status code in the streamed reply reaches the caller.
        var unknown = await Post("messages/download-signed-big", With(Office, new { MessageId = "999", TargetPath = target }));
        // 1219 is the status code taken from the streamed reply; the error text must carry the
        // message that follows it.
        Assert.Equal("1219", unknown.GetProperty("errorCode").GetString());
        Assert.Contains("neexistuje", unknown.GetProperty("error").GetString());
    }
}
