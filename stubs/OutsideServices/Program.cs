// Stand-in for the outside services that FComm calls (ADIS, VIES, ARES, SDS, Fio, ČSSZ, ISDS, EPO MF,
// VZP Point and Portál ZP, Google and Microsoft sign-in, Gmail, SMTP, the update server). None of them
// is reachable here. It runs
//   - an HTTP proxy on 127.0.0.1 that answers CONNECT and relays to its own HTTPS endpoint,
//   - that HTTPS endpoint, with a certificate per SNI host name from a CA made at start (ca.pem),
//   - a plain HTTP endpoint for the addresses FComm takes from settings (update server, VZP Point),
//   - an SMTP receiver.
// Handlers are routed by host and path and answer from what they hold (data.json, or --data FILE).
// Usage: OutsideServices --dir FOLDER [--data FILE]; it writes FOLDER/ca.pem, then FOLDER/ports.json.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using OutsideServices;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var dir = Arg("--dir", Directory.GetCurrentDirectory());
var data = JsonNode.Parse(File.ReadAllText(Arg("--data", Path.Combine(AppContext.BaseDirectory, "data.json"))))!.AsObject();
Directory.CreateDirectory(dir);

var ca = new CertificateAuthority();
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSingleton(ca);
builder.WebHost.ConfigureKestrel(options =>
{
    options.Limits.MaxRequestBodySize = null;
    options.Listen(IPAddress.Loopback, 0, listen =>
    {
        listen.Protocols = HttpProtocols.Http1;
        listen.UseHttps(https => https.ServerCertificateSelector = (_, name) => ca.For(name ?? "localhost"));
    });
    options.Listen(IPAddress.Loopback, 0);
});

var app = builder.Build();
var oauth = new OAuthHandlers(data);
var smtpUsers = data["smtpUsers"]!.AsObject().ToDictionary(u => u.Key, u => (string)u.Value!, StringComparer.OrdinalIgnoreCase);
var smtp = new SmtpReceiver(dir, (user, password) => smtpUsers.TryGetValue(user, out var p) && p == password, oauth.CheckAccessToken,
    data["smtpLocalDomains"]!.AsArray().Select(d => (string)d!).ToHashSet(StringComparer.OrdinalIgnoreCase));
VatHandlers.Map(app, data);
oauth.Map(app, dir);
new FioHandlers(data).Map(app);
AresHandlers.Map(app, data);
new EpmfHandlers(ca).Map(app);
new CsszHandlers(ca).Map(app);
new PzpHandlers(ca).Map(app);
new IsdsHandlers(data, ca).Map(app);
UpdateHandlers.Map(app, data, dir);

await app.StartAsync();
var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
    .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.Select(a => new Uri(a)).ToList();
var httpsPort = addresses.First(a => a.Scheme == "https").Port;
var httpPort = addresses.First(a => a.Scheme == "http").Port;
var proxy = new ConnectProxy(httpsPort);
proxy.Start();
smtp.Start();

File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.CaPem);
File.WriteAllText(Path.Combine(dir, "ports.json"), JsonSerializer.Serialize(new
{
    proxyPort = proxy.Port,
    httpsPort,
    httpPort,
    smtpPort = smtp.Port,
}));
Console.WriteLine($"OutsideServices: proxy 127.0.0.1:{proxy.Port}, http 127.0.0.1:{httpPort}, smtp 127.0.0.1:{smtp.Port}, CA {Path.Combine(dir, "ca.pem")}");
await app.WaitForShutdownAsync();
