// Stand-in for ISDS, the Czech data-box system (ws1 SOAP 1.1 on /DS/dz, /DS/dx, /DS/df, /DS/DsManage
// and ws2 SOAP 1.2 on /DS/vodz, production and test host names). One system holds the boxes and
// users of data.json ("isds"); users log in with HTTP Basic. Operations are dispatched on the first
// element in the SOAP body and answer status 0000 or an ISDS error code. A message created by one box
// is listed as sent for it and received for its recipient, downloadable (plain and signed ZFO, a CMS
// the stand-in makes over the message), with delivery info and events; big messages (VoDZ) keep their
// uploaded attachments. Replies are compact XML.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

public sealed class IsdsHandlers
{
    private static readonly XNamespace Ns = "http://isds.czechpoint.cz/v20";
    private static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";

    private sealed record User(JsonObject Data, JsonObject Box);
    private sealed record Attachment(string Descr, string Mime, string MetaType, byte[] Content);
    private sealed class Message
    {
        public required string Id { get; init; }
        public required JsonObject Sender { get; init; }
        public required JsonObject Recipient { get; init; }
        public required XElement Envelope { get; init; }
        public required List<Attachment> Files { get; init; }
        public bool Vodz { get; init; }
        public DateTime DeliveryTime { get; init; }
        public DateTime? AcceptanceTime { get; set; }
        public int Status { get; set; } = 5;
        public List<(DateTime Time, string Type, string Descr)> Events { get; } = [];
    }

    private readonly Dictionary<string, User> _users = new();
    private readonly List<JsonObject> _boxes;
    private readonly ConcurrentDictionary<string, Message> _messages = new();
    private readonly ConcurrentDictionary<string, Attachment> _uploads = new();
    private readonly X509Certificate2 _signer;
    private int _nextId = 100000;

    public IsdsHandlers(JsonObject data, CertificateAuthority ca)
    {
        _boxes = data["isds"]!["boxes"]!.AsArray().Select(b => b!.AsObject()).ToList();
        foreach (var box in _boxes)
            foreach (var user in box["users"]!.AsArray())
                _users[(string)user!["login"]!] = new User(user.AsObject(), box);
        _signer = ca.IssueSigning("CN=ISDS, O=Ministerstvo vnitra");
    }

    public void Map(WebApplication app)
    {
        foreach (var host in new[] { "ws1.datovka.gov.cz", "ws1.datovka-test.gov.cz", "ws1.mojedatovaschranka.cz", "ws1.czebox.cz" })
            app.MapPost("/DS/{service}", (HttpRequest request) => Handle(request, Soap11)).RequireHost(host);
        foreach (var host in new[] { "ws2.datovka.gov.cz", "ws2.datovka-test.gov.cz", "ws2.mojedatovaschranka.cz" })
            app.MapPost("/DS/vodz", (HttpRequest request) => Handle(request, Soap12)).RequireHost(host);
    }

    private async Task<IResult> Handle(HttpRequest request, XNamespace soap)
    {
        var user = Authenticate(request.Headers.Authorization.ToString());
        if (user is null)
            return Results.Text("<html><body>401 Unauthorized</body></html>", "text/html", statusCode: 401);

        var operation = (await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted))
            .Root!.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
        string V(string name) => operation.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

        var name = operation.Name.LocalName;
        var content = name switch
        {
            "GetOwnerInfoFromLogin2" => Ok("db", new XElement(Ns + "dbOwnerInfo", Fields(user.Box, "users"))),
            "GetUserInfoFromLogin2" => Ok("db", new XElement(Ns + "dbUserInfo", Fields(user.Data, "login", "password"))),
            "GetPasswordInfo" => Ok("db", new XElement(Ns + "pswExpDate", (string?)user.Data["pswExpDate"])),
            "FindDataBox2" => FindDataBox(operation),
            "ISDSSearch3" => Search(V("searchText"), int.TryParse(V("page"), out var p) ? p : 0, int.TryParse(V("pageSize"), out var s) && s > 0 ? s : 10),
            "CheckDataBox" => Box(V("dbID")) is { } checkedBox
                ? Ok("db", new XElement(Ns + "dbState", (string?)checkedBox["dbState"]), new XElement(Ns + "dbOpenAddressing", (string?)checkedBox["dbOpenAddressing"]),
                    new XElement(Ns + "dbEffectiveOVM", ((string?)checkedBox["dbType"]) == "OVM" ? "true" : "false"))
                : Error("db", "0002", "Datová schránka neexistuje."),
            "GetListOfReceivedMessages" => List(user, received: true, V("dmFromTime"), V("dmToTime"), V("dmOffset"), V("dmLimit")),
            "GetListOfSentMessages" => List(user, received: false, V("dmFromTime"), V("dmToTime"), V("dmOffset"), V("dmLimit")),
            "CreateMessage" => Create(user, operation, big: false),
            "CreateBigMessage" => Create(user, operation, big: true),
            "UploadAttachment" => Upload(operation),
            _ => WithMessage(user, name, V("dmID"), V("attNum")),
        };
        return Results.Text(new XElement(soap + "Envelope", new XElement(soap + "Body",
                new XElement(Ns + (name + "Response"), content))).ToString(SaveOptions.DisableFormatting),
            soap == Soap12 ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8");
    }

    private User? Authenticate(string header)
    {
        if (!header.StartsWith("Basic ")) return null;
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
        // Only HTTP Basic with a login and password from data.json is accepted here, while the
        // real system also offers login with a certificate.
        return pair.Length == 2 && _users.TryGetValue(pair[0], out var user) && (string?)user.Data["password"] == pair[1] ? user : null;
    }

    private JsonObject? Box(string dbId) => _boxes.FirstOrDefault(b => (string?)b["dbID"] == dbId);

    private static IEnumerable<XElement> Fields(JsonObject source, params string[] except) =>
        source.Where(f => !except.Contains(f.Key)).Select(f => new XElement(Ns + f.Key, f.Value?.ToString()));

    private static object[] Ok(string prefix, params object[] content) => [.. content, Status(prefix, "0000", "Provedeno úspěšně.")];
    private static object[] Error(string prefix, string code, string text) => [Status(prefix, code, text)];
    private static XElement Status(string prefix, string code, string text) =>
        new(Ns + $"{prefix}Status", new XElement(Ns + $"{prefix}StatusCode", code), new XElement(Ns + $"{prefix}StatusMessage", text));

    private object[] FindDataBox(XElement operation)
    {
        var query = operation.Descendants().Where(e => e.Name.LocalName != "dbOwnerInfo" && !e.HasElements && e.Value.Length > 0)
            .ToDictionary(e => e.Name.LocalName, e => e.Value.Trim());
        var found = _boxes.Where(b => query.All(q => q.Key == "firmName"
            ? ((string?)b["firmName"] ?? "").Contains(q.Value, StringComparison.OrdinalIgnoreCase)
            : (string?)b[q.Key] == q.Value)).ToList();
        return found.Count == 0
            ? Error("db", "0002", "Nebyl nalezen žádný subjekt.")
            : Ok("db", new XElement(Ns + "dbResults", found.Select(b => new XElement(Ns + "dbOwnerInfo", Fields(b, "users")))));
    }

    private object[] Search(string text, int page, int pageSize)
    {
        var found = _boxes.Where(b => ((string?)b["firmName"] ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
                                      || (string?)b["ic"] == text).ToList();
        var pageItems = found.Skip(page * pageSize).Take(pageSize).ToList();
        return Ok("db",
            new XElement(Ns + "totalCount", found.Count), new XElement(Ns + "currentCount", pageItems.Count),
            new XElement(Ns + "position", page * pageSize), new XElement(Ns + "lastPage", (page + 1) * pageSize >= found.Count ? "true" : "false"),
            new XElement(Ns + "dbResults", pageItems.Select(b => new XElement(Ns + "dbResult",
                new XElement(Ns + "dbID", (string?)b["dbID"]), new XElement(Ns + "dbType", (string?)b["dbType"]),
                new XElement(Ns + "dbName", (string?)b["firmName"]), new XElement(Ns + "dbAddress", Address(b)),
                new XElement(Ns + "dbICO", (string?)b["ic"]), new XElement(Ns + "dbIdOVM", (string?)b["dbIdOVM"]),
                new XElement(Ns + "dbSendOptions", "ALL")))));
    }

    private static string Address(JsonObject box) =>
        $"{box["adStreet"]} {box["adNumberInMunicipality"]}/{box["adNumberInStreet"]}, {box["adZipCode"]} {box["adCity"]}";

    private object[] List(User user, bool received, string from, string to, string offset, string limit)
    {
        var box = (string)user.Box["dbID"]!;
        DateTime? fromTime = DateTime.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : null;
        DateTime? toTime = DateTime.TryParse(to, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
        var list = _messages.Values
            .Where(m => (string)(received ? m.Recipient : m.Sender)["dbID"]! == box)
            .Where(m => (fromTime is null || m.DeliveryTime >= fromTime) && (toTime is null || m.DeliveryTime <= toTime))
            .OrderBy(m => m.Id)
            .Skip(Math.Max(int.TryParse(offset, out var o) ? o : 1, 1) - 1)
            .Take(int.TryParse(limit, out var l) && l > 0 ? l : 100);
        return Ok("dm", new XElement(Ns + "dmRecords", list.Select(m => new XElement(Ns + "dmRecord",
            new XAttribute("dmVODZ", m.Vodz ? "true" : "false"), Describe(m),
            new XElement(Ns + "dmAttachmentSize", m.Files.Sum(x => x.Content.Length) / 1024)))));
    }

    /// <summary>dmID, parties, envelope fields, times and status of a message.</summary>
    private static IEnumerable<XElement> Describe(Message m) =>
        new[]
        {
            new XElement(Ns + "dmID", m.Id),
            new XElement(Ns + "dbIDSender", (string?)m.Sender["dbID"]), new XElement(Ns + "dmSender", (string?)m.Sender["firmName"]),
            new XElement(Ns + "dmSenderAddress", Address(m.Sender)),
            new XElement(Ns + "dbIDRecipient", (string?)m.Recipient["dbID"]), new XElement(Ns + "dmRecipient", (string?)m.Recipient["firmName"]),
            new XElement(Ns + "dmRecipientAddress", Address(m.Recipient)),
        }
        .Concat(m.Envelope.Elements().Where(e => e.Name.LocalName != "dbIDRecipient").Select(e => new XElement(Ns + e.Name.LocalName, e.Value)))
        .Concat(
        [
            new XElement(Ns + "dmDeliveryTime", m.DeliveryTime.ToString("yyyy-MM-ddTHH:mm:ss.fff")),
            new XElement(Ns + "dmAcceptanceTime", m.AcceptanceTime?.ToString("yyyy-MM-ddTHH:mm:ss.fff")),
            new XElement(Ns + "dmMessageStatus", m.Status),
        ]);

    private object[] Create(User user, XElement operation, bool big)
    {
        var envelope = operation.Elements().First(e => e.Name.LocalName == "dmEnvelope");
        var recipient = Box(envelope.Elements().FirstOrDefault(e => e.Name.LocalName == "dbIDRecipient")?.Value ?? "");
        if (recipient is null)
            return Error("dm", "1214", "Adresát neexistuje nebo není přístupný.");

        var files = new List<Attachment>();
        foreach (var file in operation.Descendants().Where(e => e.Name.LocalName is "dmFile" or "dmExtFile"))
        {
            if (file.Name.LocalName == "dmExtFile")
            {
                if (!_uploads.TryGetValue((string?)file.Attribute("dmAttID") ?? "", out var uploaded)
                    || (string?)file.Attribute("dmAttHash2") != Hash(uploaded.Content, SHA256.HashData))
                    return Error("dm", "1222", "Příloha VoDZ nebyla nahrána nebo nesouhlasí její hash.");
                files.Add(uploaded with { MetaType = (string?)file.Attribute("dmFileMetaType") ?? "main" });
                continue;
            }
            byte[] content;
            // Any MIME type and any decodable content is taken and there is no size check, whereas
            // the real system accepts only its permitted file formats and rejects messages over
            // its size limit.
            try { content = Convert.FromBase64String(file.Elements().First(e => e.Name.LocalName == "dmEncodedContent").Value); }
            catch (FormatException) { return Error("dm", "2032", "Obsah přílohy není platný base64."); }
            files.Add(new Attachment((string?)file.Attribute("dmFileDescr") ?? "", (string?)file.Attribute("dmMimeType") ?? "",
                (string?)file.Attribute("dmFileMetaType") ?? "main", content));
        }
        if (files.Count == 0 || files[0].MetaType != "main")
            return Error("dm", "1218", "Zpráva musí obsahovat alespoň jednu písemnost typu main.");

        var message = new Message
        {
            Id = Interlocked.Increment(ref _nextId).ToString(),
            Sender = user.Box,
            Recipient = recipient,
            Envelope = envelope,
            Files = files,
            Vodz = big,
            DeliveryTime = DateTime.Now,
        };
        message.Events.Add((message.DeliveryTime, "EV0", "Zpráva byla podána."));
        message.Events.Add((message.DeliveryTime, "EV5", "Zpráva byla dodána do schránky adresáta."));
        _messages[message.Id] = message;
        return Ok("dm", new XElement(Ns + "dmID", message.Id));
    }

    private object[] Upload(XElement operation)
    {
        var file = operation.Elements().First(e => e.Name.LocalName == "dmFile");
        var content = Convert.FromBase64String(file.Elements().First(e => e.Name.LocalName == "dmEncodedContent").Value);
        var id = Guid.NewGuid().ToString("N");
        _uploads[id] = new Attachment((string?)file.Attribute("dmFileDescr") ?? "", (string?)file.Attribute("dmMimeType") ?? "", "main", content);
        return Ok("dm", new XElement(Ns + "dmAttID", id),
            new XElement(Ns + "dmAttHash1", new XAttribute("AttHashAlg", "SHA-1"), Hash(content, SHA1.HashData)),
            new XElement(Ns + "dmAttHash2", new XAttribute("AttHashAlg", "SHA-256"), Hash(content, SHA256.HashData)));
    }

    private static string Hash(byte[] content, Func<byte[], byte[]> algorithm) => Convert.ToBase64String(algorithm(content));

    /// <summary>Operations on one message that the logged-in box may see.</summary>
    private object[] WithMessage(User user, string operation, string dmId, string attNum)
    {
        var box = (string)user.Box["dbID"]!;
        if (!_messages.TryGetValue(dmId, out var m) || ((string)m.Recipient["dbID"]! != box && (string)m.Sender["dbID"]! != box))
            return Error("dm", "1219", "Zpráva neexistuje nebo k ní nemáte přístup.");
        var isRecipient = (string)m.Recipient["dbID"]! == box;

        switch (operation)
        {
            case "MessageDownload" when isRecipient:
                return Ok("dm", ReturnedMessage(m, withContent: true));
            case "MessageEnvelopeDownload":
                return Ok("dm", new XElement(Ns + "dmReturnedMessageEnvelope", new XAttribute("dmVODZ", m.Vodz ? "true" : "false"),
                    new XAttribute("attsNum", m.Files.Count), new XElement(Ns + "dmDm", Describe(m))));
            case "SignedMessageDownload" when isRecipient:
            case "SignedSentMessageDownload" when !isRecipient:
            case "SignedBigMessageDownload" when isRecipient && m.Vodz:
            case "SignedSentBigMessageDownload" when !isRecipient && m.Vodz:
                return Ok("dm", new XElement(Ns + "dmSignature", Sign(ReturnedMessage(m, withContent: true))));
            case "DownloadAttachment" when m.Vodz:
                if (!int.TryParse(attNum, out var index) || index < 0 || index >= m.Files.Count)
                    return Error("dm", "1220", "Příloha s tímto pořadím neexistuje.");
                var file = m.Files[index];
                return Ok("dm", new XElement(Ns + "dmFile", new XAttribute("dmFileDescr", file.Descr), new XAttribute("dmMimeType", file.Mime),
                    new XAttribute("dmFileMetaType", file.MetaType), new XElement(Ns + "dmEncodedContent", Convert.ToBase64String(file.Content))));
            case "GetDeliveryInfo":
                return Ok("dm", DeliveryInfo(m));
            case "GetSignedDeliveryInfo":
                return Ok("dm", new XElement(Ns + "dmSignature", Sign(DeliveryInfo(m))));
            case "MarkMessageAsDownloaded" when isRecipient:
                m.AcceptanceTime ??= DateTime.Now;
                m.Status = 7;
                m.Events.Add((DateTime.Now, "EV4", "Zpráva byla přečtena."));
                return Ok("dm");
            default:
                return Error("dm", "1221", $"Operaci {operation} nelze se zprávou {dmId} provést.");
        }
    }

    private static XElement ReturnedMessage(Message m, bool withContent) =>
        new(Ns + "dmReturnedMessage", new XAttribute("dmVODZ", m.Vodz ? "true" : "false"), new XAttribute("attsNum", m.Files.Count),
            new XElement(Ns + "dmDm", Describe(m),
                new XElement(Ns + "dmFiles", m.Files.Select(f => new XElement(Ns + "dmFile",
                    new XAttribute("dmFileDescr", f.Descr), new XAttribute("dmMimeType", f.Mime), new XAttribute("dmFileMetaType", f.MetaType),
                    withContent ? new XElement(Ns + "dmEncodedContent", Convert.ToBase64String(f.Content)) : null)))));

    private static XElement DeliveryInfo(Message m) =>
        new(Ns + "dmDelivery", new XElement(Ns + "dmDm", Describe(m)),
            new XElement(Ns + "dmEvents", m.Events.Select(e => new XElement(Ns + "dmEvent",
                new XElement(Ns + "dmEventTime", e.Time.ToString("yyyy-MM-ddTHH:mm:ss.fff")),
                new XElement(Ns + "dmEventType", e.Type), new XElement(Ns + "dmEventDescr", e.Descr)))));

    /// <summary>A ZFO: CMS SignedData with the XML inside, signed by the system.</summary>
    private string Sign(XElement content)
    {
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(content.ToString(SaveOptions.DisableFormatting))));
        // The ZFO is signed with a certificate from the authority made at start, so it will not
        // verify against the real system's qualified electronic seal.
        cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, _signer));
        return Convert.ToBase64String(cms.Encode());
    }
}
