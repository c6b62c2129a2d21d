/*
 * Test infrastructure that launches real processes and talks to them over HTTP. ServerFixture
 * starts the stubs/OutsideServices process first, waits for its ports.json, then starts one shared
 * server through FCommServer.StartAsync with three generated certificates placed in its
 * certificate store. FCommServer writes a server-config.json that points update and gateway URLs
 * at the stub's HTTP port, starts the server, and waits for its runtime file to learn the base URL
 * and token. All later API calls go through the HttpClient built from that file. HttpJson parses
 * any response body as JSON, whatever its status code.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FComm.Tests;

/// <summary>
/// Starts stubs/OutsideServices and then the real FComm server (dotnet FComm.dll) once per test run,
/// with HOME set to a fresh folder and the server's outside traffic sent through the stand-in.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Resolved once per test run, before any fixture is built. Every build-output path below is
    /// derived from it.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// BaseDirectory ends in the target-framework folder (for example bin/Release/net10.0/), so its
    /// parent's name ("Release") is the build configuration used to find the other projects'
    /// outputs.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>
    /// Created on disk when the fixture is constructed, so every test run gets a fresh, uniquely
    /// named root for the stub folder and all server homes.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("fcomm-tests-").FullName;
    public string StubDir => Path.Combine(Root, "stub");
    /// <summary>
    /// Parsed from the ports.json that the stub writes, and read through Port(name).
    /// </summary>
    public JsonElement Ports { get; private set; }
    public FCommServer Server { get; private set; } = null!;
    public HttpClient Api => Server.Api;
    /// <summary>
    /// Kept so that DisposeAsync can kill the stub's process tree.
    /// </summary>
    private Process? _stub;

    public static string FCommDll => Path.Combine(RepoRoot, "FComm", "bin", Configuration, "net10.0", "FComm.dll");

    /// <summary>
    /// Order matters: the server config and its environment need the stub's ports, so the server
    /// cannot start until ports.json exists.
    /// </summary>
    public async Task InitializeAsync()
    {
        var stubDll = Path.Combine(RepoRoot, "stubs", "OutsideServices", "bin", Configuration, "net10.0", "OutsideServices.dll");
        _stub = Process.Start(new ProcessStartInfo("dotnet", ["exec", stubDll, "--dir", StubDir]) { UseShellExecute = false, RedirectStandardOutput = true });
        var portsFile = Path.Combine(StubDir, "ports.json");
        // The stub's presence of ports.json is the only readiness signal; this waits up to 30 s,
        // polling every 100 ms.
        await WaitUntil(() => File.Exists(portsFile), TimeSpan.FromSeconds(30), "OutsideServices did not start");
        Ports = JsonDocument.Parse(File.ReadAllText(portsFile)).RootElement;
        // The prepare callback runs after the data folder and config exist but before the process
        // starts, so the certificates are in the store when the server first reads it.
        Server = await FCommServer.StartAsync(this, Path.Combine(Root, "home"), s =>
        {
            s.AddCertificate(Rsa);
            s.AddCertificate(Ec);
            s.AddCertificate(Expired);
        });
    }

    /// <summary>Certificates with their keys in the shared server's CurrentUser\My store.</summary>
    public X509Certificate2 Rsa { get; } = SelfSigned("CN=Test RSA, O=Testovací firma", RSA.Create(2048), DateTime.UtcNow.AddYears(1));
    /// <summary>
    /// Rsa and Ec are valid from about one year ago to one year ahead, because SelfSigned sets
    /// notBefore to notAfter minus two years.
    /// </summary>
    public X509Certificate2 Ec { get; } = SelfSigned("CN=Test EC", ECDsa.Create(ECCurve.NamedCurves.nistP256), DateTime.UtcNow.AddYears(1));
    /// <summary>
    /// notAfter is one day ago, so the validity window ran from about two years and one day ago
    /// until yesterday and has already ended.
    /// </summary>
    public X509Certificate2 Expired { get; } = SelfSigned("CN=Test Expired", RSA.Create(2048), DateTime.UtcNow.AddDays(-1));

    /// <summary>
    /// Builds a self-signed SHA-256 certificate valid for the two years ending at notAfter.
    /// </summary>
    public static X509Certificate2 SelfSigned(string subject, AsymmetricAlgorithm key, DateTime notAfter)
    {
        // RSA keys sign with PKCS#1 v1.5 padding. Any other key is cast to ECDsa, so a key of
        // another type throws InvalidCastException.
        var request = key is RSA rsa
            ? new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest(subject, (ECDsa)key, HashAlgorithmName.SHA256);
        // The key-usage extension is added as non-critical (the false argument).
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment, false));
        using var cert = request.CreateSelfSigned(notAfter.AddYears(-2), notAfter);
        // Round-trips through PFX so the returned certificate carries its private key marked
        // Exportable, which AddCertificate needs when it exports the certificate again. The
        // temporary certificate is disposed by the using.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Throws KeyNotFoundException if ports.json has no entry of that name.
    /// </summary>
    public int Port(string name) => Ports.GetProperty(name).GetInt32();

    /// <summary>A client that reaches outside hosts as the server does: through the stand-in, trusting its CA.</summary>
    public HttpClient StandInBrowser()
    {
        // Trusts only the CA certificate that the stub writes next to ports.json.
        var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(StubDir, "ca.pem")));
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            Proxy = new System.Net.WebProxy($"http://127.0.0.1:{Port("proxyPort")}") { BypassProxyOnLocal = true },
            ServerCertificateCustomValidationCallback = (_, cert, chain, _) =>
            {
                // CustomRootTrust replaces the system roots, so a chain builds only if it ends at
                // ca.pem. Revocation is not checked because the stub's CA offers no revocation
                // source.
                chain!.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(cert!);
            },
        };
        // Redirects are not followed, and local addresses bypass the proxy, so tests see each raw
        // response from an outside host.
        return new HttpClient(handler);
    }

    /// <summary>The environment the README gives the server: outside traffic through the stand-in.</summary>
    public Dictionary<string, string> ServerEnvironment(string home) => new()
    {
        ["HOME"] = home,
        ["HTTPS_PROXY"] = $"http://127.0.0.1:{Port("proxyPort")}",
        ["NO_PROXY"] = "localhost,127.0.0.1",
        ["SSL_CERT_FILE"] = Path.Combine(StubDir, "ca.pem"),
        // powershell.exe (stubs/) for the updater, handing on to pwsh from .tools.
        ["PATH"] = $"{Path.Combine(RepoRoot, "stubs")}:{Path.Combine(RepoRoot, ".tools")}:{Environment.GetEnvironmentVariable("PATH")}",
    };

    /// <summary>
    /// Stops the server before the stub, so the server never loses its outside services while it is
    /// still running.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        // Kill(true) takes the whole process tree. The exception is swallowed so disposal finishes
        // even when the stub cannot be killed.
        try { _stub?.Kill(true); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Checks the condition before any delay, so an already true condition returns at once. The
    /// timeout is tested only after a false check, in 100 ms steps, so the wait can run up to one
    /// step past the limit.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, TimeSpan timeout, string message)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed > timeout) throw new TimeoutException(message);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Walks up from the test binaries until a folder holds FComm.sln. If no ancestor has it, dir
    /// becomes null and the loop throws.
    /// </summary>
    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "FComm.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }
}

/// <summary>
/// Every test class marked [Collection("server")] shares one ServerFixture instance, and xunit runs
/// those classes one after another rather than in parallel.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>One FComm server process with its own HOME, found through its runtime file.</summary>
public sealed class FCommServer : IAsyncDisposable
{
    public string Home { get; private init; } = "";
    /// <summary>
    /// The server's data folder, derived only from HOME. This is where the config, runtime file,
    /// logs, diagnostics and state files live.
    /// </summary>
    public string DataDir => Path.Combine(Home, ".local", "share", "VELRONIX software", "fcomm");
    /// <summary>
    /// The server writes this file when it is ready and removes it on a normal exit. Tests use its
    /// presence as the server's liveness signal.
    /// </summary>
    public string RuntimeFile => Path.Combine(DataDir, "fcomm_runtime_0.json");
    public Process Process { get; private set; } = null!;
    public System.Text.StringBuilder Output { get; } = new();
    /// <summary>
    /// Parsed contents of the runtime file: BaseUrl, Token, Pid, Port and InstanceId, as the tests
    /// read them.
    /// </summary>
    public JsonElement Runtime { get; private set; }
    public HttpClient Api { get; private set; } = null!;

    /// <summary>Starts the server in <paramref name="home"/> after <paramref name="prepare"/> has laid out its files.</summary>
    public static async Task<FCommServer> StartAsync(ServerFixture? fixture, string home, Action<FCommServer>? prepare = null, string? dll = null)
    {
        var server = new FCommServer { Home = home };
        Directory.CreateDirectory(server.DataDir);
        if (fixture is not null)
            File.WriteAllText(Path.Combine(server.DataDir, "server-config.json"), new JsonObject
        {
            ["Update"] = new JsonObject { ["ManifestUrl"] = $"http://127.0.0.1:{fixture.Port("httpPort")}/fcomm" },
            ["VzpAis"] = new JsonObject
            {
                ["GatewayUrl"] = $"http://127.0.0.1:{fixture.Port("httpPort")}/vzp/kom_brana.phtml",
                ["PortalSignPemUrl"] = $"http://127.0.0.1:{fixture.Port("httpPort")}/vzp/portal_sign.pem",
            },
        }.ToJsonString());
        // Runs after the config is written, so prepare can add files next to it or overwrite it.
        prepare?.Invoke(server);

        var psi = new ProcessStartInfo("dotnet", ["exec", dll ?? ServerFixture.FCommDll])
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = home,
            Environment = { ["HOME"] = home },
        };
        // The fixture's environment sets HOME to the same value, and adds proxy, CA and PATH
        // entries on top. With no fixture, the empty collection leaves only HOME.
        foreach (var (key, value) in fixture?.ServerEnvironment(home) ?? [])
            psi.Environment[key] = value;
        server.Process = Process.Start(psi)!;
        // Output lines arrive on thread-pool threads, so appends are locked. Readers should lock
        // Output too.
        server.Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (server.Output) server.Output.AppendLine(e.Data); };
        // Starts draining the redirected stdout so the child never blocks on a full pipe.
        server.Process.BeginOutputReadLine();
        // Returns only after the runtime file exists, so callers always get a server with a usable
        // Api.
        await server.ConnectAsync();
        return server;
    }

    /// <summary>Puts the certificate with its key into CurrentUser\My as .NET keeps it on Linux.</summary>
    public void AddCertificate(X509Certificate2 certificate)
    {
        // Certificates in this folder, one PFX per thumbprint, are what .NET on Linux shows as
        // CurrentUser\My for this HOME. Call it from prepare, before the process starts.
        var store = Path.Combine(Home, ".dotnet", "corefx", "cryptography", "x509stores", "my");
        Directory.CreateDirectory(store);
        File.WriteAllBytes(Path.Combine(store, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pfx));
    }

    /// <summary>
    /// Can be called again after a restart. It re-reads the runtime file and replaces Api, but
    /// Process still refers to the originally started process.
    /// </summary>
    public async Task ConnectAsync()
    {
        // Stops waiting as soon as the process exits, so a server that fails at startup is
        // reported at once rather than after 60 s.
        await ServerFixture.WaitUntil(() => File.Exists(RuntimeFile) || Process.HasExited, TimeSpan.FromSeconds(60), "FComm did not write its runtime file");
        // A missing file here means the process exited first, and its exit code goes into the
        // exception message.
        if (!File.Exists(RuntimeFile)) throw new InvalidOperationException($"FComm ended with exit code {Process.ExitCode}");
        Runtime = JsonDocument.Parse(File.ReadAllText(RuntimeFile)).RootElement;
        // The three-minute timeout leaves room for slow calls such as updates and outside lookups.
        Api = new HttpClient { BaseAddress = new Uri(Runtime.GetProperty("BaseUrl").GetString()!), Timeout = TimeSpan.FromMinutes(3) };
        // Every route except /health requires this header.
        Api.DefaultRequestHeaders.Add("X-FComm-Token", Runtime.GetProperty("Token").GetString());
    }

    public async ValueTask DisposeAsync()
    {
        // Returns early when the tracked process has exited. After an updater restart, that is the
        // old process, so the new one must be shut down by the test itself.
        if (Process.HasExited) return;
        // A dropped connection during shutdown is expected and ignored. The process is killed if
        // it has not exited within 10 s.
        try { await Api.PostAsync("/admin/shutdown", null); } catch (HttpRequestException) { }
        if (!Process.WaitForExit(10000)) Process.Kill(true);
    }
}

public static class HttpJson
{
    /// <summary>
    /// Parses the body whatever the status code, so error responses are still returned as JSON. A
    /// body that is not JSON throws JsonException.
    /// </summary>
    public static async Task<JsonElement> GetJson(this HttpClient http, string url)
    {
        using var response = await http.GetAsync(url);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    public static async Task<JsonElement> PostJson(this HttpClient http, string url, object? body)
    {
        using var response = await http.PostAsJsonAsync(url, body);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }
}
