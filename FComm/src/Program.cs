/*
 * Runs an HTTP JSON API that checks each request and passes it on to the communication services it
 * registers, or, with --cleanup-profile, only runs a profile cleanup and exits. Main first reads
 * optional server configuration and picks a mode: local (loopback, port chosen by the OS, a fresh
 * token each start) or remote (a set address or every interface, a token that must be in the
 * configuration). It then takes a single-instance mutex, sets up file logging and diagnostics, and
 * registers services. Every request passes through five middlewares in this order: correlation id,
 * token check, activity tracking, a top-level exception handler, and a buffer that logs error
 * replies. After the server starts, a runtime file holding the port and token is written for
 * clients. The mutex is released only when Run returns.
 */
using System.Text.Json;
using System.Net;
using System.Text.Json.Serialization;
using FComm;
using FComm.Logging;
using FComm.Diagnostics;
using FComm.Session;
using FComm.Isds;
using FComm.Epmf;
using FComm.Fio;
using FComm.Pzp;
using FComm.Email;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Common.Diagnostics;
using MelvoVex.Communications.Cssz;
using MelvoVex.Communications.Cssz.Submission.Services;
using MelvoVex.Communications.Cssz.Certificates;
using MelvoVex.Communications.Cssz.Models;
using MelvoVex.Communications.Isds.Services;
using MelvoVex.Communications.Isds.Models;
using MelvoVex.Communications.Epmf.Services;
using MelvoVex.Communications.Ares;
using MelvoVex.Communications.Ares.Services;
using MelvoVex.Communications.Vat;
using MelvoVex.Communications.Vat.Services;
using MelvoVex.Communications.Certificates;
using MelvoVex.Communications.Isds;
using MelvoVex.Communications.Epmf;
using MelvoVex.Communications.Fio;
using MelvoVex.Communications.Pzp;
using MelvoVex.Communications.Email;
using MelvoVex.Communications.Xml;
using MelvoVex.Communications.Xml.Models;
using MelvoVex.Communications.Xml.Services;

/// <summary>
/// Holds only the entry point and the tray launcher. Every endpoint handler is a lambda inside Main
/// that captures Main's locals (apiToken, logFile, errorLogFile, endpointLogger, sessionId,
/// instanceId), so those values are fixed once the host is built.
/// </summary>
public class Program
{
    /// <summary>
    /// The exit code is the cleanup result in cleanup mode, 2 when a remote bind has no usable
    /// token, and the default 0 otherwise, including when another instance already holds the mutex.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // --cleanup-profile: jednorázový úklid staré per-uživatelské složky, bez další serverové logiky.
        if (args.Contains("--cleanup-profile", StringComparer.OrdinalIgnoreCase))
        {
            // The cleanup result becomes the process exit code. No host is built and no mutex is
            // taken, so this mode can run while a server is already running.
            Environment.ExitCode = FComm.Session.ProfileCleanup.Run(Console.Out);
            return;
        }

        // The content root is set to the executable's directory, so configuration files the
        // builder loads from the content root are found there whatever the current working
        // directory is.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

        // Konfigurace serveru (port / bind) – soubor je volitelný.
        builder.Configuration.AddJsonFile(FComm.Session.FCommInstance.ServerConfigPath, optional: true, reloadOnChange: true);
        // Port 54321 is used only when the section or key is absent. Local mode ignores this value
        // and listens on port 0; the value still serves as the fallback port if the real bound
        // address can't be read after startup.
        var configPort = builder.Configuration.GetValue<int>("Server:Port", 54321);
        // Three kinds of value are recognised: "localhost" (local mode), "any" (every interface)
        // or a literal IP address; case is ignored for the two words.
        var bindAddress = builder.Configuration.GetValue<string>("Server:BindAddress", "localhost") ?? "localhost";
        // Any value other than "localhost" first counts as remote, including "any" and unparsable
        // text; the check below moves unparsable text back to local mode.
        var remoteMode = !bindAddress.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        IPAddress? remoteIp = null;
        // For "any" the parse is skipped and remoteIp stays null, which later selects ListenAnyIP.
        // A bad value such as "myhost" fails TryParse, so the server prints a warning and starts
        // locally instead of refusing to start.
        if (remoteMode &&
            !bindAddress.Equals("any", StringComparison.OrdinalIgnoreCase) &&
            !IPAddress.TryParse(bindAddress, out remoteIp))
        {
            Console.WriteLine($"Warning: Neplatná BindAddress '{bindAddress}', použito 'localhost'");
            bindAddress = "localhost";
            remoteMode = false;
        }

        // API token: lokální server si token vygeneruje při startu. Vzdálený server
        // ho vyžaduje v konfiguraci — odmítne start, když ho nemá.
        var apiToken = remoteMode
            ? (builder.Configuration.GetValue<string>("Server:ApiToken", "") ?? "").Trim()
            : FComm.Session.FCommInstance.NewToken();
        // The configured token is trimmed before the length check, so 32 characters padded with
        // spaces pass, but 31 real characters plus a space do not. A generated local token never
        // reaches this check because remoteMode is false.
        if (remoteMode && apiToken.Length < 32)
        {
            Console.WriteLine($"BindAddress '{bindAddress}' vyžaduje Server:ApiToken (aspoň 32 znaků) v server-config.json.");
            Environment.ExitCode = 2;
            return;
        }

        // Remote mode uses a fixed name in the Windows Global kernel namespace, which other logon
        // sessions share, so only one remote server can run per machine. Local mode uses the name
        // FCommInstance supplies. If the mutex is already held, Main returns at once, leaving the
        // exit code at 0.
        if (!FComm.Session.FCommInstance.TryAcquireSingleInstance(
                remoteMode ? "Global\\FComm_SingleInstance" : FComm.Session.FCommInstance.ServerMutexName,
                out var serverMutex))
        {
            Console.WriteLine("FComm již běží.");
            return;
        }
        // The session id goes into the log and error-log file names, the /health reply and the
        // runtime file. instanceId, by contrast, is new on every start and is what ties the
        // runtime file to this process.
        var sessionId = FComm.Session.FCommInstance.CurrentSessionId;
        // Jedinečné ID této instance serveru.
        var instanceId = Guid.NewGuid().ToString("N");
        // The runtime file path is only computed here; the file is written once the server has
        // started, and deleted on shutdown only if it still carries this instanceId.
        var runtimeFilePath = FComm.Session.FCommInstance.CurrentRuntimeFilePath;
        var logFile = FComm.Session.FCommInstance.LogFilePath(sessionId);
        // The provider is built by hand, rather than through configuration, so that Main keeps a
        // reference to it. The ApplicationStarted callback later sets its version and port and
        // writes the banner through it. The two size arguments are 2,097,152 and 5,242,880 bytes.
        var fileLogProvider = new RollingFileLoggerProvider(logFile, 2 * 1024 * 1024, 5 * 1024 * 1024, LogLevel.Information,
            FComm.Session.FCommInstance.ErrorLogFilePath(sessionId));
        builder.Logging.AddProvider(fileLogProvider);
        // The error-log path is taken from the provider, not from the argument passed in, so
        // /admin/errors reads the file the provider actually writes.
        var errorLogFile = fileLogProvider.ErrorLogPath;
        // The license number is stored on the logger and also decides whether the remote
        // diagnostics allow-list check runs at startup; if it is null or empty, that check is
        // skipped.
        var licenseNumber = FComm.LicenseInfo.ReadLicenseNumber(FComm.Session.FCommInstance.ClientIniPath);
        fileLogProvider.LicenseNumber = licenseNumber;

        var diagnosticsDir = FComm.Session.FCommInstance.DiagnosticsDir;
        // Diagnostic capture defaults to off, with 3 days of retention and 20 captures per module
        // when the Diagnostics section is absent. /admin/diagnostics/enable can switch it on for a
        // limited time while the server runs.
        var diagnosticsOptions = new MelvoVex.Communications.Common.Diagnostics.DiagnosticsOptions
        {
            Enabled = builder.Configuration.GetValue<bool>("Diagnostics:Enabled", false),
            RetentionDays = builder.Configuration.GetValue<int>("Diagnostics:RetentionDays", 3),
            MaxCapturesPerModule = builder.Configuration.GetValue<int>("Diagnostics:MaxCapturesPerModule", 20)
        };
        // IDiagnosticCapture, which /cssz/validate takes, and DiagnosticCaptureService, which the
        // /admin/diagnostics endpoints take, both come from this registration.
        builder.Services.AddDiagnosticCapture(diagnosticsDir, diagnosticsOptions);
        builder.Services.AddSingleton<DiagnosticsRemoteCheck>();

        // Lokálně naslouchá jen na loopbacku s automaticky přiděleným portem,
        // vzdáleně na zadané adrese nebo na všech rozhraních.
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Local mode binds only the IPv4 loopback address, on port 0. Port 0 lets the OS pick
            // a free port, and the real number is read back from the server addresses after start.
            if (!remoteMode)
            {
                // No fixed port means two users or sessions can each run a local server without
                // clashing. Clients can't guess the port and must read it from the runtime file.
                options.Listen(IPAddress.Loopback, 0);
            }
            else if (remoteIp != null)
            {
                options.Listen(remoteIp, configPort);
            }
            else
            {
                // "any" reaches this branch. ListenAnyIP listens on every interface on the
                // configured port.
                options.ListenAnyIP(configPort);
            }
        });

        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // With this converter, enums in request and response bodies of the minimal API
            // endpoints are read and written as names rather than numbers. It does not change JSON
            // written by hand through WriteAsJsonAsync.
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        // Registrace služeb
        builder.Services.AddCertificates();
        builder.Services.AddCsszValidation();
        builder.Services.AddCsszCertificateManager();
        builder.Services.AddCsszSubmission();
        builder.Services.AddCsszPolling();
        builder.Services.AddIsds();
        builder.Services.AddAres();
        builder.Services.AddVat();
        builder.Services.AddEpmf();
        builder.Services.AddFio();
        builder.Services.AddPzp();
        // Binds the VzpAis configuration section to VzpAisOptions for consumers that ask for those
        // options; an absent section leaves the options at their default values.
        builder.Services.Configure<MelvoVex.Communications.Pzp.VzpAisOptions>(
            builder.Configuration.GetSection("VzpAis"));
        builder.Services.AddEmail();
        builder.Services.AddXmlServices(); // Validace XML
        // Registered as the concrete type, which is how the /update endpoints and the startup
        // check ask for it, so they all share a single instance and its status.
        builder.Services.AddSingleton<FComm.Update.UpdateService>();
        // Aktivita pro auto-exit — běží vždy; auto-exit služba samotná jen u lokální instance.
        builder.Services.AddSingleton<ActivityTracker>();
        // The idle-exit hosted service exists only in local mode, so a remote server never stops
        // itself for inactivity. ActivityTracker is registered in both modes because the
        // middleware always resolves it.
        if (!remoteMode)
        {
            // The instance id is passed to the idle-exit service together with the configured idle
            // minutes, which are read once here at startup.
            builder.Services.AddSingleton(new IdleExitSettings(FComm.Session.FCommInstance.ReadIdleExitMinutes(), instanceId));
            builder.Services.AddHostedService<IdleExitService>();
        }
        builder.Services.AddHttpContextAccessor();

        // Service registrations are complete after Build, and middleware runs in the order of the
        // app.Use calls below, so moving one of those calls changes which layers see a request.
        var app = builder.Build();
        // One logger with the "FComm.Endpoints" category is shared by the endpoint helpers, the
        // token middleware, the error-log middleware and the startup callbacks.
        var endpointLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("FComm.Endpoints");
        var httpContextAccessor = app.Services.GetRequiredService<IHttpContextAccessor>();

        // Returns the id the first middleware stored for the current request, so the
        // X-Correlation-Id header, log lines and the error body all carry the same value.
        string GetCorrelationId()
        {
            var httpContext = httpContextAccessor.HttpContext;
            if (httpContext != null && httpContext.Items.TryGetValue("CorrelationId", out var value) && value is string id && id.Length > 0)
                return id;
            // Used when no request is current or the item is missing or empty. A "N"-format Guid
            // is 32 hex digits and the range keeps the first 12, the same length the middleware
            // generates.
            return Guid.NewGuid().ToString("N")[..12];
        }

        // Errors default to HTTP 200 with the failure reported in the body; callers pass 404, 409
        // or 500 explicitly. The correlation id is added to every error built this way.
        IResult ErrorResult(string error, string? errorCode = null, int statusCode = 200) =>
            Results.Json(ApiErrorResponse.Create(error, errorCode, null, GetCorrelationId()), statusCode: statusCode);

        // Copies only the service result's Error and ErrorCode; the status code stays 200 unless
        // the endpoint passes another, for example 404 for unknown CSSZ submissions.
        IResult ServiceResultError<T>(ServiceResult<T> result, int statusCode = 200) =>
            ErrorResult(result.Error, result.ErrorCode, statusCode);

        // Logs the full exception with the endpoint label ("?" when none is given) and the
        // correlation id, then replies with status 500, code EXCEPTION and only the exception
        // message in the body.
        IResult ExceptionResult(Exception ex, string? endpoint = null)
        {
            endpointLogger.LogError(ex, "Chyba v endpointu {Endpoint} corr={Corr}", endpoint ?? "?", GetCorrelationId());
            return ErrorResult(ex.Message, "EXCEPTION", 500);
        }

        // Middleware: Correlation-ID (X-Correlation-Id v response, v exception logu)
        app.Use(async (context, next) =>
        {
            // A new id is created for every request and stored in HttpContext.Items, where
            // GetCorrelationId, the token check, the exception handler and the error-log
            // middleware all read it.
            var corrId = Guid.NewGuid().ToString("N")[..12];
            context.Items["CorrelationId"] = corrId;
            // OnStarting runs just before the headers are sent, so the header is added even to
            // replies written by later layers, such as the 401 from the token check or the
            // exception handler's JSON.
            context.Response.OnStarting(() =>
            {
                context.Response.Headers["X-Correlation-Id"] = corrId;
                return Task.CompletedTask;
            });
            await next();
        });

        // Middleware: ochrana API tokenem (hlavička X-FComm-Token); bez tokenu projde jen GET /health.
        app.Use(async (context, next) =>
        {
            // Only a GET to /health skips the token, compared case-insensitively, so a client can
            // check that the server is alive without the token. /version and HEAD or POST to
            // /health still need it.
            var isHealth = HttpMethods.IsGet(context.Request.Method) &&
                           string.Equals(context.Request.Path.Value, "/health", StringComparison.OrdinalIgnoreCase);
            if (!isHealth)
            {
                // A missing header becomes an empty string, which then fails the token comparison
                // like a wrong token would.
                var presented = context.Request.Headers["X-FComm-Token"].ToString();
                // Both a generated local token and a configured remote token are checked the same
                // way; the token a client needs is the one written into the runtime file.
                if (!FComm.Session.FCommInstance.TokenEquals(presented, apiToken))
                {
                    var corrId = context.Items.TryGetValue("CorrelationId", out var c) ? c as string : null;
                    endpointLogger.LogWarning("Odmítnut požadavek bez platného tokenu: {Method} {Path} corr={Corr}",
                        context.Request.Method, context.Request.Path.Value, corrId);
                    // The reply is 401 with code TOKEN, and next is not called, so the activity
                    // tracker, the exception handler and the endpoint never see a rejected
                    // request.
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(ApiErrorResponse.Create("Požadavek na fcomm nemá platný přístupový token.", "TOKEN", correlationId: corrId));
                    return;
                }
            }
            await next();
        });

        // Middleware: rozlišení lidské aktivity od robotického polingu (auto-exit viz ActivityTracker)
        var activityTracker = app.Services.GetRequiredService<ActivityTracker>();
        app.Use(async (context, next) =>
        {
            // Only paths that ActivityTracker.Counts accepts are tracked; other requests pass
            // straight through, so polling does not keep a local server from its idle exit.
            if (!ActivityTracker.Counts(context.Request.Path))
            {
                await next();
                return;
            }
            // End is in a finally block, so every Begin gets its End even when a later layer
            // throws, and the tracker's view of running requests can't be left stuck.
            activityTracker.Begin();
            try { await next(); }
            finally { activityTracker.End(); }
        });

        // Middleware: top-level exception handler – neošetřené výjimky v endpointech → JSON chyba + log
        app.Use(async (context, next) =>
        {
            // Catches whatever the error-log middleware and the endpoints throw; handlers that
            // already have their own try/catch return an error result instead of reaching this
            // block.
            try
            {
                await next(context);
            }
            catch (Exception ex)
            {
                var logger = context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("FComm.UnhandledException");
                // "?" stands in for a missing or non-string id in the log line and becomes null in
                // the JSON body, so the client never sees the placeholder.
                var correlationId = context.Items.TryGetValue("CorrelationId", out var corr) ? corr as string ?? "?" : "?";
                logger.LogError(ex, "Neošetřená výjimka v endpointu {Method} {Path} corr={Corr}",
                    context.Request.Method, context.Request.Path, correlationId);

                // Once headers or body bytes have gone out, the status and content can no longer
                // be changed; in that case the exception is only logged and the client gets
                // whatever was already sent.
                if (!context.Response.HasStarted)
                {
                    // This layer always answers with 200, unlike ExceptionResult, which endpoints
                    // call themselves and which answers with 500.
                    context.Response.StatusCode = 200; // API vždy 200
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsJsonAsync(ApiErrorResponse.Create(
                        ex.Message,
                        "EXCEPTION",
                        correlationId: correlationId == "?" ? null : correlationId));
                }
            }
        });

        // Middleware: Zapisovat chyby API do error logu
        app.Use(async (context, next) =>
        {
            // Every response is first written into a MemoryStream so its text can be checked after
            // the endpoint finishes; large bodies, such as XML from /cssz/build, are held in
            // memory in full before they reach the client.
            var originalBody = context.Response.Body;
            var buffer = new MemoryStream();
            try
            {
                // Downstream writes, including JSON serialization by Results.Ok and Results.Json,
                // go to the buffer, not to the connection, until it is copied out below.
                context.Response.Body = buffer;
                await next(context);
                // The first rewind lets the reader see the whole body; reading leaves the position
                // at the end, so the second rewind is needed or CopyToAsync would copy nothing to
                // the client.
                buffer.Position = 0;
                var resultText = await new StreamReader(buffer).ReadToEndAsync();
                buffer.Position = 0;
                var path = context.Request.Path.Value ?? "";
                // A plain text search for "success":false with no space; it finds only bodies
                // written in that exact compact form. Bodies carrying just an "error" field, such
                // as the ARES and VAT failure replies, are not logged. /health and /version are
                // never logged.
                if (resultText.Contains("\"success\":false")
                    && !path.StartsWith("/health")
                    && !path.StartsWith("/version"))
                {
                    // Rychlé info bez plného deserializace každé odpovědi
                    var errMatch = System.Text.RegularExpressions.Regex.Match(resultText, "\"error\":\"([^\"]{0,300})\"");
                    // Regular expressions pull out the fields without a full parse. The error
                    // capture takes up to 300 characters that are not a quote; a longer message,
                    // or one with an escaped quote too early, makes that match fail, and the first
                    // 200 characters of the raw body are used instead.
                    var codeMatch = System.Text.RegularExpressions.Regex.Match(resultText, "\"errorCode\":\"([^\"]*)\"");
                    var corrMatch = System.Text.RegularExpressions.Regex.Match(resultText, "\"correlationId\":\"([^\"]*)\"");
                    // For a body such as {"success":false,"error":"X","errorCode":"VALIDATION"},
                    // err becomes "X" and code becomes "VALIDATION". Without an error field, err
                    // is the start of the body and code is empty.
                    var err = errMatch.Success ? errMatch.Groups[1].Value : resultText[..Math.Min(resultText.Length, 200)];
                    var code = codeMatch.Success ? codeMatch.Groups[1].Value : "";
                    // A correlation id inside the body wins. Bodies that lack one, such as the
                    // /fio/import failure object, fall back to the request's id from
                    // HttpContext.Items, or to an empty string.
                    var corr = corrMatch.Success ? corrMatch.Groups[1].Value : (context.Items.TryGetValue("CorrelationId", out var requestCorr) ? requestCorr as string ?? "" : "");
                    endpointLogger.LogWarning("API chyba [{Method} {Path}] corr={Corr} code={Code}: {Error}",
                        context.Request.Method, path, corr, code, err);
                }
                // The buffered bytes reach the client only here; if the endpoint throws, nothing
                // from the buffer is sent and the exception handler above writes its own reply
                // instead.
                await buffer.CopyToAsync(originalBody);
                context.Response.Body = originalBody;
            }
            finally
            {
                // The original body is put back on every path, so when the endpoint throws the
                // outer handler writes its JSON error to the client, not to the disposed buffer.
                context.Response.Body = originalBody;
                await buffer.DisposeAsync();
            }
        });

        // Health endpoint
        app.MapGet("/health", () => Results.Ok(new { status = "ok", version = AppVersion.Version, pid = Environment.ProcessId, sessionId, instanceId }));

        // Version endpoint
        app.MapGet("/version", () => Results.Ok(new
        {
            version = AppVersion.Version,
            versionFull = AppVersion.VersionFull,
            build = AppVersion.Build,
            major = 5,
            minor = 2,
            patch = 4,
            runtime = "5.0 (FComm host .NET 10)",
            modules = new { certificates = "1.0.0", cssz = "1.1.0", isds = "1.2.0", xml = "2.0.0", fio = "3.0.0", epmf = "4.0.0" }
        }));

        // Seznam dostupných certifikátů pro podepisování
        app.MapGet("/certificates", (ICertificateService certService) =>
        {
            try
            {
                // Exceptions from listing certificates are logged and answered with 500; an empty
                // list is still a success.
                var certs = certService.GetCertificates();
                return Results.Ok(new { success = true, data = certs });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /certificates");
            }
        });

        // Podpis souboru vybraným certifikátem
        app.MapPost("/sign", async (MelvoVex.Communications.Certificates.Models.SignRequest request, ICertificateService certService) =>
        {
            try
            {
                // All three fields are required and checked in this order, so the error names only
                // the first one missing. No path is checked here; the service gets them as given.
                if (string.IsNullOrEmpty(request.Thumbprint))
                    return ErrorResult("Thumbprint je povinný.", "VALIDATION");
                if (string.IsNullOrEmpty(request.InputFile))
                    return ErrorResult("InputFile je povinný.", "VALIDATION");
                if (string.IsNullOrEmpty(request.OutputFile))
                    return ErrorResult("OutputFile je povinný.", "VALIDATION");

                // The service response object is returned as it is, on success and on failure, so
                // this endpoint's body has the signing service's shape, not an ApiErrorResponse.
                var response = await certService.SignDocument(request.Thumbprint, request.InputFile, request.OutputFile);
                if (response.Success)
                    return Results.Ok(response);
                return Results.Json(response);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /sign");
            }
        });

        // ==================== CSSZ Validation ====================
        app.MapPost("/cssz/validate", async (MelvoVex.Communications.Cssz.Models.ValidateRequest request, MelvoVex.Communications.Cssz.ICsszValidationService csszService, MelvoVex.Communications.Common.Diagnostics.IDiagnosticCapture diagnostics) =>
        {
            try
            {
                // The capture is written before validation and holds the request only (response is
                // null). When no inline XML is given, a placeholder naming the file path is stored
                // instead of the file's content.
                if (diagnostics.IsEnabled)
                    await diagnostics.CaptureAsync("cssz", "validate", correlationId: GetCorrelationId(),
                        request: !string.IsNullOrEmpty(request.XmlContent) ? request.XmlContent : $"[XmlFilePath: {request.XmlFilePath}]",
                        response: null, meta: new Dictionary<string, string> { ["useProduction"] = request.UseProduction.ToString() });

                // XmlFilePath wins when both fields are set; XmlContent is validated only when no
                // path is given, and a request with neither gets a VALIDATION error.
                if (!string.IsNullOrEmpty(request.XmlFilePath))
                {
                    var fileResult = await csszService.ValidateFileAsync(request.XmlFilePath, request.UseProduction);
                    return Results.Ok(new { success = true, data = fileResult });
                }

                if (!string.IsNullOrEmpty(request.XmlContent))
                {
                    var result = await csszService.ValidateAsync(request.XmlContent, request.UseProduction);
                    return Results.Ok(new { success = true, data = result });
                }
                return ErrorResult("Zadejte XmlFilePath nebo XmlContent.", "VALIDATION");
            }
            catch (FileNotFoundException ex)
            {
                // A missing validation file is the only case here answered with 404, and it is not
                // logged as an exception.
                return ErrorResult(ex.Message, "FILE_NOT_FOUND", 404);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is answered like a handled failure: status 200 with
                // code EXCEPTION and no log entry, unlike other exceptions, which are logged and
                // get 500.
                return ErrorResult(ex.Message, "EXCEPTION");
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /cssz/validate");
            }
        });

        // CSSZ certificate status
        app.MapGet("/cssz/cert/status", async (MelvoVex.Communications.Cssz.Certificates.ICsszCertificateManager certManager) =>
        {
            try
            {
                var status = await certManager.GetStatusAsync();
                return Results.Ok(new { success = true, data = status });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /cssz/cert/status");
            }
        });

        // CSSZ certificate refresh
        app.MapPost("/cssz/cert/refresh", async (MelvoVex.Communications.Cssz.Certificates.ICsszCertificateManager certManager) =>
        {
            try
            {
                // Refresh returns the new status object, the same shape as GET /cssz/cert/status
                // returns.
                var status = await certManager.RefreshAsync();
                return Results.Ok(new { success = true, data = status });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /cssz/cert/refresh");
            }
        });

        // CSSZ submit
        app.MapPost("/cssz/submit", async (FComm.Cssz.CsszSubmitApiRequest req, MelvoVex.Communications.Cssz.Submission.Services.ICsszSubmissionService svc, CancellationToken ct) =>
        {
            try
            {
                // Submitting needs ClassName, EnvelopeType and Thumbprint, while /cssz/build below
                // needs only ClassName and Thumbprint. The API request is turned into the
                // service's submit request with ToSubmitRequest in both.
                if (string.IsNullOrEmpty(req.ClassName)) return ErrorResult("ClassName je povinný.", "VALIDATION");
                if (string.IsNullOrEmpty(req.EnvelopeType)) return ErrorResult("EnvelopeType je povinný.", "VALIDATION");
                if (string.IsNullOrEmpty(req.Thumbprint)) return ErrorResult("Thumbprint je povinný.", "VALIDATION");
                // ct is bound by the framework to the request-aborted token, so a client that
                // disconnects can cancel the submission call.
                var result = await svc.SubmitAsync(req.ToSubmitRequest(), ct);
                if (result.Success) return Results.Ok(new { success = true, data = result.Data });
                return ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /cssz/submit");
            }
        });

        // CSSZ poll by SubmissionId
        app.MapGet("/cssz/poll/{submissionId}", async (string submissionId, MelvoVex.Communications.Cssz.Submission.Services.ICsszSubmissionService svc, CancellationToken ct) =>
        {
            try
            {
                // A failed lookup is answered with 404, carrying the service's error text and
                // code.
                var result = await svc.GetSubmissionStateAsync(submissionId, ct);
                if (result.Success) return Results.Ok(new { success = true, data = result.Data });
                return ServiceResultError(result, 404);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /cssz/poll");
            }
        });

        // CSSZ poll by CorrelationId
        app.MapGet("/cssz/poll", async (string correlationId, MelvoVex.Communications.Cssz.Submission.Services.ICsszSubmissionService svc, CancellationToken ct) =>
        {
            try
            {
                // correlationId comes from the query string; a request without the parameter is
                // turned away by parameter binding before this handler runs, so this check catches
                // only empty or blank values.
                if (string.IsNullOrWhiteSpace(correlationId))
                    return ErrorResult("Zadejte correlationId.", "VALIDATION");
                var result = await svc.GetSubmissionStateByCorrelationIdAsync(correlationId, ct);
                if (result.Success) return Results.Ok(new { success = true, data = result.Data });
                return ServiceResultError(result, 404);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /cssz/poll?correlationId");
            }
        });

        // CSSZ acknowledge
        app.MapPost("/cssz/ack/{submissionId}", async (string submissionId, MelvoVex.Communications.Cssz.Submission.Services.ICsszSubmissionService svc, CancellationToken ct) =>
        {
            try
            {
                var result = await svc.AcknowledgeAsync(submissionId, ct);
                // On success the reply holds only the submission id and acknowledged=true, not the
                // service's result data.
                if (result.Success) return Results.Ok(new { success = true, data = new { submissionId, acknowledged = true } });
                return ServiceResultError(result, 404);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /cssz/ack");
            }
        });

        // CSSZ build-only — sestaví a vrátí XML zprávy bez podání
        app.MapPost("/cssz/build", async (FComm.Cssz.CsszSubmitApiRequest req, MelvoVex.Communications.Cssz.Submission.Services.ICsszSubmissionService svc, CancellationToken ct) =>
        {
            try
            {
                if (string.IsNullOrEmpty(req.ClassName)) return ErrorResult("ClassName je povinný.", "VALIDATION");
                if (string.IsNullOrEmpty(req.Thumbprint)) return ErrorResult("Thumbprint je povinný.", "VALIDATION");
                // BuildMessageAsync builds the message without submitting it. On success the XML
                // text is returned as text/xml, so the client gets raw XML rather than a JSON
                // wrapper, and the error-log middleware only sees failures.
                var result = await svc.BuildMessageAsync(req.ToSubmitRequest(), ct);
                if (result.Success) return Results.Content(result.Data!, "text/xml; charset=utf-8");
                return ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /cssz/build");
            }
        });

        // CSSZ list all pending submissions
        app.MapGet("/cssz/submissions", (CsszSubmissionStore store) =>
        {
            // This handler has no try/catch; an exception from the store goes to the top-level
            // handler, which replies with status 200 and code EXCEPTION.
            var all = store.GetAll();
            return Results.Ok(new { success = true, data = all });
        });

        // ==================== ISDS Endpoints ====================

        app.MapPost("/isds/login", async (IsdsBaseRequest req, IIsdsService isdsService) =>
        {
            // The ISDS endpoints keep no session: each call builds credentials from the request
            // body and passes them to the service, so every request must carry login, password and
            // the test flag.
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var result = await isdsService.LoginAsync(credentials);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        // Nothing is called and the request body is not used; the reply only confirms, because
        // each ISDS endpoint already logs in again with the credentials it is sent.
        app.MapPost("/isds/logout", (IsdsBaseRequest req) =>
        {
            return Results.Ok(new { success = true, message = "Odhlášení provedeno (stateless API)." });
        });

        app.MapPost("/isds/user-info", async (IsdsBaseRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var result = await isdsService.GetUserInfoAsync(credentials);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/password-info", async (IsdsBaseRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var result = await isdsService.GetPasswordInfoAsync(credentials);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/find-databox", async (IsdsFindDataBoxRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            // Every search field is copied unchanged; which combination of criteria is valid is
            // left to the service.
            var search = new IsdsSearchRequest
            {
                DbType = req.DbType,
                DbId = req.DbId,
                Ic = req.Ic,
                PnGivenNames = req.PnGivenNames,
                PnLastName = req.PnLastName,
                FirmName = req.FirmName,
                BiDate = req.BiDate,
                AdCity = req.AdCity,
                AdZipCode = req.AdZipCode,
                DbStatusFilter = req.DbStatusFilter
            };
            var result = await isdsService.FindDataBoxAsync(credentials, search);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/search-databox", async (IsdsFullTextSearchEndpointRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            // Blank type or scope defaults to "GENERAL" or "ALL"; other values are trimmed. A
            // PageSize of zero or less becomes 100, so 0 and -5 both give 100, while 20 stays 20.
            var search = new IsdsFullTextSearchRequest
            {
                SearchText = req.SearchText,
                SearchType = string.IsNullOrWhiteSpace(req.SearchType) ? "GENERAL" : req.SearchType.Trim(),
                SearchScope = string.IsNullOrWhiteSpace(req.SearchScope) ? "ALL" : req.SearchScope.Trim(),
                Page = req.Page,
                PageSize = req.PageSize > 0 ? req.PageSize : 100
            };
            // The search text, type and scope are written to the log at Information level; the
            // credentials are not.
            endpointLogger.LogInformation("POST /isds/search-databox text={Text} type={Type} scope={Scope}",
                search.SearchText, search.SearchType, search.SearchScope);
            var result = await isdsService.FullTextSearchAsync(credentials, search);
            if (!result.Success)
                return ServiceResultError(result);
            // Unlike the other ISDS endpoints, the results are returned as top-level fields, not
            // under data; if Data is null, all four come out null.
            return Results.Ok(new
            {
                success = true,
                results = result.Data?.Items,
                totalCount = result.Data?.TotalCount,
                currentCount = result.Data?.CurrentCount,
                lastPage = result.Data?.LastPage
            });
        });

        app.MapPost("/isds/check-databox", async (IsdsCheckDataBoxRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var result = await isdsService.CheckDataBoxAsync(credentials, req.DbId);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/received", async (IsdsListMessagesRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            // From and To are read with DateTime.TryParse under the current culture; a missing or
            // unparsable value becomes null, meaning no bound, rather than an error.
            var from = req.From != null && DateTime.TryParse(req.From, out var f) ? f : (DateTime?)null;
            var to = req.To != null && DateTime.TryParse(req.To, out var t) ? t : (DateTime?)null;
            // Offset and Limit are passed through unchecked; any range rules belong to the
            // service.
            var result = await isdsService.GetReceivedMessagesAsync(credentials, from, to, req.Offset, req.Limit);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/sent", async (IsdsListMessagesRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var from = req.From != null && DateTime.TryParse(req.From, out var f) ? f : (DateTime?)null;
            var to = req.To != null && DateTime.TryParse(req.To, out var t) ? t : (DateTime?)null;
            var result = await isdsService.GetSentMessagesAsync(credentials, from, to, req.Offset, req.Limit);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/all", async (IsdsListMessagesRequest req, IIsdsService isdsService) =>
        {
            try
            {
                var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
                var from = req.From != null && DateTime.TryParse(req.From, out var f) ? f : (DateTime?)null;
                var to = req.To != null && DateTime.TryParse(req.To, out var t) ? t : (DateTime?)null;
                // Both lists are requested at the same time with the same credentials, dates,
                // Offset and Limit, so the paging applies to each list separately.
                var receivedTask = isdsService.GetReceivedMessagesAsync(credentials, from, to, req.Offset, req.Limit);
                var sentTask = isdsService.GetSentMessagesAsync(credentials, from, to, req.Offset, req.Limit);
                // WhenAll waits for both calls; if either throws, the exception reaches the catch
                // below and the other result is dropped.
                await Task.WhenAll(receivedTask, sentTask);
                // When both fail, only the received list's error is reported.
                if (!receivedTask.Result.Success)
                    return ServiceResultError(receivedTask.Result);
                if (!sentTask.Result.Success)
                    return ServiceResultError(sentTask.Result);
                return Results.Ok(new { success = true, data = new { received = receivedTask.Result.Data, sent = sentTask.Result.Data } });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /isds/messages/all");
            }
        });

        app.MapPost("/isds/messages/download", async (IsdsMessageRequest req, IIsdsService isdsService) =>
        {
            try
            {
                var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
                var result = await isdsService.DownloadMessageAsync(credentials, req.MessageId);
                if (!result.Success)
                    return ServiceResultError(result);

                // Uložit přílohy na disk pokud je zadán targetPath
                if (!string.IsNullOrEmpty(req.TargetPath) && result.Data?.Attachments != null)
                {
                    // The target directory is created when missing. The files are written into it
                    // only when the download succeeded and at least one attachment has both
                    // content and a name.
                    Directory.CreateDirectory(req.TargetPath);
                    foreach (var att in result.Data.Attachments)
                    {
                        if (!string.IsNullOrEmpty(att.DmEncodedContent) && !string.IsNullOrEmpty(att.DmFileDescr))
                        {
                            // GetFileName keeps only the last path segment of the attachment name,
                            // so a name like "dir\a.pdf" is written as "a.pdf" directly in
                            // TargetPath.
                            var safeName = Path.GetFileName(att.DmFileDescr);
                            if (!string.IsNullOrEmpty(safeName))
                            {
                                var filePath = Path.Combine(req.TargetPath, safeName);
                                // An existing file with the same name is overwritten. Bad base64
                                // throws a FormatException, which the catch below turns into a
                                // 500, and files already written stay on disk.
                                await File.WriteAllBytesAsync(filePath, Convert.FromBase64String(att.DmEncodedContent));
                                att.SavedPath = filePath;
                                // Once saved, the base64 content is removed from the reply and the
                                // saved path is returned instead. Attachments skipped above keep
                                // their content in the reply.
                                att.DmEncodedContent = null;
                            }
                        }
                    }
                }

                return Results.Ok(new { success = true, data = result.Data });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /isds/messages/download");
            }
        });

        // Stažení podepsané datové zprávy (ZFO) formou raw ZFO
        app.MapPost("/isds/messages/download-signed", async (IsdsMessageRequest req, IIsdsService isdsService) =>
        {
            try
            {
                var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
                var result = await isdsService.DownloadSignedMessageAsync(credentials, req.MessageId);
                if (!result.Success)
                    return ServiceResultError(result);

                // Uložit ZFO na disk pokud je zadán targetPath
                if (!string.IsNullOrEmpty(req.TargetPath) && !string.IsNullOrEmpty(result.Data?.RawZfo))
                {
                    Directory.CreateDirectory(req.TargetPath);
                    // The file name is the request's MessageId plus ".zfo", and an existing file
                    // of that name is overwritten.
                    var zfoPath = Path.Combine(req.TargetPath, $"{req.MessageId}.zfo");
                    await File.WriteAllBytesAsync(zfoPath, Convert.FromBase64String(result.Data.RawZfo));
                    result.Data.SavedZfoPath = zfoPath;
                    result.Data.RawZfo = null; // Nevracet raw v response (uloženo na disk)
                }

                return Results.Ok(new { success = true, data = result.Data });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /isds/messages/download-signed");
            }
        });

        // Stažení odeslané datové zprávy v podepsaném formátu (ZFO)
        app.MapPost("/isds/messages/download-sent-signed", async (IsdsMessageRequest req, IIsdsService isdsService) =>
        {
            try
            {
                var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
                var result = await isdsService.DownloadSentSignedMessageAsync(credentials, req.MessageId);
                if (!result.Success)
                    return ServiceResultError(result);

                // Works like download-signed but calls the sent-message service method; the raw
                // ZFO is saved and dropped from the reply only when both TargetPath and content
                // are present.
                if (!string.IsNullOrEmpty(req.TargetPath) && !string.IsNullOrEmpty(result.Data?.RawZfo))
                {
                    Directory.CreateDirectory(req.TargetPath);
                    var zfoPath = Path.Combine(req.TargetPath, $"{req.MessageId}.zfo");
                    await File.WriteAllBytesAsync(zfoPath, Convert.FromBase64String(result.Data.RawZfo));
                    result.Data.SavedZfoPath = zfoPath;
                    result.Data.RawZfo = null;
                }

                return Results.Ok(new { success = true, data = result.Data });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /isds/messages/download-sent-signed");
            }
        });

        // ==================== VoDZ (Velkoobjem Datovych Zprav) ====================

        app.MapPost("/isds/messages/download-signed-big", async (IsdsMessageRequest req, IIsdsVodzService vodzService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            // TargetPath is required for large messages because the service writes the download
            // itself; the path is passed through and the reply carries whatever data the service
            // returns.
            if (string.IsNullOrEmpty(req.TargetPath))
                return ErrorResult("TargetPath je povinné pro VoDZ ZFO download.", "VALIDATION");
            var result = await vodzService.SignedBigMessageDownloadAsync(credentials, req.MessageId, req.TargetPath);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/download-sent-signed-big", async (IsdsMessageRequest req, IIsdsVodzService vodzService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            if (string.IsNullOrEmpty(req.TargetPath))
                return ErrorResult("TargetPath je povinné pro VoDZ ZFO download.", "VALIDATION");
            var result = await vodzService.SignedSentBigMessageDownloadAsync(credentials, req.MessageId, req.TargetPath);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/download-big", async (IsdsMessageRequest req, IIsdsVodzService vodzService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            if (string.IsNullOrEmpty(req.TargetPath))
                return ErrorResult("TargetPath je povinné pro VoDZ download.", "VALIDATION");
            var result = await vodzService.BigMessageDownloadAsync(credentials, req.MessageId, req.TargetPath);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/send-big", async (IsdsSendMessageRequest req, IIsdsVodzService vodzService) =>
        {
            try
            {
                var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
                // A null or empty file list is rejected before anything is uploaded.
                if (req.Files == null || req.Files.Count == 0)
                    return ErrorResult("Zpráva neobsahuje žádnou přílohu. Pokud přílohu ve formuláři vidíte, soubor se přesto nepodařilo načíst z disku. Častá příčina: speciální (nezlomitelné) mezery v názvu – typicky u data „17. 7. 2026“ z telefonu nebo skeneru. Přejmenujte soubor (obyčejné mezery) a přidejte přílohu znovu.", "VALIDATION");

                var attachments = new List<IsdsVodzUploadResult>();
                foreach (var f in req.Files)
                {
                    // Soubor z disku: cesta se nejdřív ověří; chybějící soubor = chyba, ne prázdná příloha.
                    if (!string.IsNullOrEmpty(f.FilePath))
                    {
                        // A FilePath that can't be resolved to an existing file stops the whole
                        // request with FILE_NOT_FOUND, before any further files are handled.
                        if (!MelvoVex.Communications.Isds.IsdsAttachmentPath.TryResolveExistingFile(f.FilePath, out var resolvedPath, out var err))
                            return ErrorResult(err!, "FILE_NOT_FOUND");
                        var mime = string.IsNullOrEmpty(f.MimeType) ? "application/octet-stream" : f.MimeType;
                        var fileDescrPath = MelvoVex.Communications.Isds.IsdsAttachmentPath.SanitizeFileDescr(f.FileDescr, resolvedPath);
                        // A file from disk is uploaded by the service from resolvedPath; inline
                        // content takes the byte-array upload below. A FilePath is used even when
                        // EncodedContent is also set.
                        var uploadResultPath = await vodzService.UploadAttachmentFromFileAsync(credentials, fileDescrPath, mime, resolvedPath);
                        if (!uploadResultPath.Success)
                            return ErrorResult($"Chyba nahrání přílohy '{fileDescrPath}': {uploadResultPath.Error}", uploadResultPath.ErrorCode ?? "UPLOAD_FAILED");
                        // FileMetaType defaults to "main" when empty, for both upload paths.
                        uploadResultPath.Data.FileMetaType = string.IsNullOrEmpty(f.FileMetaType) ? "main" : f.FileMetaType;
                        attachments.Add(uploadResultPath.Data);
                        continue;
                    }

                    // Inline content is decoded from base64 in full before the upload; bad base64
                    // throws and is answered with 500 by the catch below.
                    byte[] content;
                    if (!string.IsNullOrEmpty(f.EncodedContent))
                        content = Convert.FromBase64String(f.EncodedContent);
                    else
                        return ErrorResult($"Příloha '{f.FileDescr}' nemá obsah (FilePath ani EncodedContent).", "VALIDATION");

                    // ct here holds the content type string, not a cancellation token; an empty
                    // MimeType becomes "application/octet-stream".
                    var ct = string.IsNullOrEmpty(f.MimeType) ? "application/octet-stream" : f.MimeType;
                    var fileDescr = MelvoVex.Communications.Isds.IsdsAttachmentPath.SanitizeFileDescr(f.FileDescr, null);
                    // A failed upload stops the request at once; attachments already uploaded in
                    // earlier iterations are not used in any message.
                    var uploadResult = await vodzService.UploadAttachmentAsync(credentials, fileDescr, ct, content);
                    if (!uploadResult.Success)
                        return ErrorResult($"Chyba nahrání přílohy '{fileDescr}': {uploadResult.Error}", uploadResult.ErrorCode ?? "UPLOAD_FAILED");

                    uploadResult.Data.FileMetaType = string.IsNullOrEmpty(f.FileMetaType) ? "main" : f.FileMetaType;
                    attachments.Add(uploadResult.Data);
                }

                if (attachments.Count == 0)
                    return ErrorResult("Nepodařilo se nahrát žádnou přílohu VoDZ.", "VALIDATION");

                // The same mapping as in /isds/messages/send; a new field on the request has to be
                // added to both. Files stays empty here because the content is sent as the
                // uploaded attachments, not inline.
                var sendReq = new IsdsSendRequest
                {
                    DbIDRecipient = req.DbIDRecipient,
                    DmAnnotation = req.DmAnnotation,
                    DmPersonalDelivery = req.DmPersonalDelivery,
                    DmAllowSubstDelivery = req.DmAllowSubstDelivery,
                    DmOVM = req.DmOVM,
                    DmSenderRefNumber = req.DmSenderRefNumber,
                    DmRecipientRefNumber = req.DmRecipientRefNumber,
                    DmSenderIdent = req.DmSenderIdent,
                    DmRecipientIdent = req.DmRecipientIdent,
                    DmSenderOrgUnit = req.DmSenderOrgUnit,
                    DmSenderOrgUnitNum = req.DmSenderOrgUnitNum,
                    DmRecipientOrgUnit = req.DmRecipientOrgUnit,
                    DmRecipientOrgUnitNum = req.DmRecipientOrgUnitNum,
                    DmToHands = req.DmToHands,
                    DmLegalTitleLaw = req.DmLegalTitleLaw,
                    DmLegalTitleYear = req.DmLegalTitleYear,
                    DmLegalTitleSect = req.DmLegalTitleSect,
                    DmLegalTitlePar = req.DmLegalTitlePar,
                    DmLegalTitlePoint = req.DmLegalTitlePoint,
                    Files = new List<IsdsFileToSend>()
                };

                // On success, Data is returned as messageId.
                var sendResult = await vodzService.CreateBigMessageAsync(credentials, sendReq, attachments);
                return sendResult.Success
                    ? Results.Ok(new { success = true, data = new { messageId = sendResult.Data } })
                    : ServiceResultError(sendResult);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /isds/messages/send-big");
            }
        });

        app.MapPost("/isds/messages/delivery-info", async (IsdsMessageRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var result = await isdsService.GetDeliveryInfoAsync(credentials, req.MessageId);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        // Doručenka v podepsaném formátu
        app.MapPost("/isds/messages/delivery-info-signed", async (IsdsMessageRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var result = await isdsService.GetSignedDeliveryInfoAsync(credentials, req.MessageId);
            return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/mark-downloaded", async (IsdsMessageRequest req, IIsdsService isdsService) =>
        {
            var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
            var result = await isdsService.MarkMessageAsDownloadedAsync(credentials, req.MessageId);
            // On success the reply has no data, only success=true.
            return result.Success ? Results.Ok(new { success = true }) : ServiceResultError(result);
        });

        app.MapPost("/isds/messages/send", async (IsdsSendMessageRequest req, IIsdsService isdsService) =>
        {
            try
            {
                var credentials = new IsdsCredentials { Login = req.Login, Password = req.Password, UseTest = req.UseTest };
                var files = new List<IsdsFileToSend>();
                // Every attachment is read or decoded in full and kept in memory as base64 before
                // the message is sent; the first attachment that fails stops the request, and
                // nothing is sent.
                foreach (var f in req.Files)
                {
                    string encodedContent;
                    string? resolvedPath = null;
                    if (!string.IsNullOrEmpty(f.FilePath))
                    {
                        // A FilePath is used when given; EncodedContent is only the second choice,
                        // and a file with neither is rejected.
                        if (!MelvoVex.Communications.Isds.IsdsAttachmentPath.TryResolveExistingFile(f.FilePath, out resolvedPath, out var err))
                            return ErrorResult(err!, "FILE_NOT_FOUND");

                        // The file's bytes are base64-encoded here, so a disk file and inline
                        // content reach the service in the same form.
                        var content = await File.ReadAllBytesAsync(resolvedPath);
                        encodedContent = Convert.ToBase64String(content);
                    }
                    else if (!string.IsNullOrEmpty(f.EncodedContent))
                    {
                        encodedContent = f.EncodedContent;
                    }
                    else
                    {
                        return ErrorResult($"Příloha '{f.FileDescr}' nemá obsah (FilePath ani EncodedContent).", "VALIDATION");
                    }
                    // resolvedPath is null for inline content, so SanitizeFileDescr gets the
                    // resolved file path only for disk files.
                    files.Add(new IsdsFileToSend
                    {
                        FileDescr = MelvoVex.Communications.Isds.IsdsAttachmentPath.SanitizeFileDescr(f.FileDescr, resolvedPath),
                        MimeType = f.MimeType,
                        FileMetaType = f.FileMetaType,
                        EncodedContent = encodedContent,
                        FileGuid = f.FileGuid
                    });
                }

                // This field mapping matches the one in /isds/messages/send-big and must stay in
                // step with it.
                var sendReq = new IsdsSendRequest
                {
                    DbIDRecipient = req.DbIDRecipient,
                    DmAnnotation = req.DmAnnotation,
                    DmPersonalDelivery = req.DmPersonalDelivery,
                    DmAllowSubstDelivery = req.DmAllowSubstDelivery,
                    DmOVM = req.DmOVM,
                    DmSenderRefNumber = req.DmSenderRefNumber,
                    DmRecipientRefNumber = req.DmRecipientRefNumber,
                    DmSenderIdent = req.DmSenderIdent,
                    DmRecipientIdent = req.DmRecipientIdent,
                    DmSenderOrgUnit = req.DmSenderOrgUnit,
                    DmSenderOrgUnitNum = req.DmSenderOrgUnitNum,
                    DmRecipientOrgUnit = req.DmRecipientOrgUnit,
                    DmRecipientOrgUnitNum = req.DmRecipientOrgUnitNum,
                    DmToHands = req.DmToHands,
                    DmLegalTitleLaw = req.DmLegalTitleLaw,
                    DmLegalTitleYear = req.DmLegalTitleYear,
                    DmLegalTitleSect = req.DmLegalTitleSect,
                    DmLegalTitlePar = req.DmLegalTitlePar,
                    DmLegalTitlePoint = req.DmLegalTitlePoint,
                    Files = files
                };

                var result = await isdsService.SendMessageAsync(credentials, sendReq);
                return result.Success ? Results.Ok(new { success = true, data = new { messageId = result.Data } }) : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /isds/messages/send");
            }
        });

        // ==================== EPMF Endpoints ====================

        app.MapPost("/epmf/submit", async (EpmfSubmitApiRequest req, IEpmfService epmfService) =>
        {
            try
            {
                // The mode name is matched case-insensitively. Enum.TryParse also accepts numeric
                // text such as "1", even a number no mode has, and a null Mode fails to parse and
                // gets a VALIDATION error.
                if (!Enum.TryParse<MelvoVex.Communications.Epmf.Models.EpmfServerMode>(req.Mode, true, out var mode))
                    return ErrorResult($"Neplatná hodnota Mode: '{req.Mode}'. Povoleno: Production, ProductionTestSubmit, TestServer.", "VALIDATION");

                // The API request is copied into the service request with the parsed mode.
                // AllowProductionSubmit is passed through, so any rule about production submits is
                // left to the service.
                var svcReq = new MelvoVex.Communications.Epmf.Models.EpmfSubmitRequest
                {
                    XmlContent = req.XmlContent,
                    XmlFilePath = req.XmlFilePath,
                    Thumbprint = req.Thumbprint,
                    Mode = mode,
                    TestSubmit = req.TestSubmit,
                    Email = req.Email,
                    TargetPath = req.TargetPath,
                    AllowProductionSubmit = req.AllowProductionSubmit
                };
                var result = await epmfService.SubmitAsync(svcReq);
                if (result.Success)
                    return Results.Ok(new { success = true, data = result.Data });
                return ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /epmf/submit");
            }
        });

        app.MapPost("/epmf/delivery-state", async (EpmfDeliveryStateApiRequest req, IEpmfService epmfService) =>
        {
            try
            {
                // Both the receipt number and the receipt password must be non-empty before the
                // mode is even parsed.
                if (string.IsNullOrEmpty(req.ReceiptNumber) || string.IsNullOrEmpty(req.ReceiptPassword))
                    return ErrorResult("ReceiptNumber a ReceiptPassword jsou povinné.", "VALIDATION");

                if (!Enum.TryParse<MelvoVex.Communications.Epmf.Models.EpmfServerMode>(req.Mode, true, out var mode))
                    return ErrorResult($"Neplatná hodnota Mode: '{req.Mode}'.", "VALIDATION");

                var result = await epmfService.GetDeliveryStateAsync(req.ReceiptNumber, req.ReceiptPassword, mode);
                return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /epmf/delivery-state");
            }
        });

        app.MapPost("/epmf/offline-state", async (EpmfOfflineStateApiRequest req, IEpmfService epmfService) =>
        {
            try
            {
                if (string.IsNullOrEmpty(req.OfflineId) || string.IsNullOrEmpty(req.OfflinePassword))
                    return ErrorResult("OfflineId a OfflinePassword jsou povinné.", "VALIDATION");

                if (!Enum.TryParse<MelvoVex.Communications.Epmf.Models.EpmfServerMode>(req.Mode, true, out var mode))
                    return ErrorResult($"Neplatná hodnota Mode: '{req.Mode}'.", "VALIDATION");

                // TargetPath is passed to the service unchecked and may be null.
                var result = await epmfService.GetOfflineStateAsync(req.OfflineId, req.OfflinePassword, mode, req.TargetPath);
                return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /epmf/offline-state");
            }
        });

        app.MapPost("/epmf/verify-receipt", async (EpmfReceiptApiRequest req, IEpmfService epmfService) =>
        {
            try
            {
                if (string.IsNullOrEmpty(req.ReceiptFilePath))
                    return ErrorResult("ReceiptFilePath je povinné.", "VALIDATION");

                var result = await epmfService.VerifyReceiptAsync(req.ReceiptFilePath);
                // On success the reply carries both the validity flag from Data and the service's
                // Message text.
                return result.Success
                    ? Results.Ok(new { success = true, data = new { isValid = result.Data, message = result.Message } })
                    : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /epmf/verify-receipt");
            }
        });

        app.MapPost("/epmf/parse-receipt", async (EpmfReceiptApiRequest req, IEpmfService epmfService) =>
        {
            try
            {
                if (string.IsNullOrEmpty(req.ReceiptFilePath))
                    return ErrorResult("ReceiptFilePath je povinné.", "VALIDATION");

                var result = await epmfService.ParseReceiptAsync(req.ReceiptFilePath);
                return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /epmf/parse-receipt");
            }
        });

        // ==================== PZP ====================
        app.MapPzpEndpoints();

        // ==================== FIO Banka API ====================

        app.MapPost("/fio/import", async (FioImportRequest req, IFioService fioService, CancellationToken ct) =>
        {
            try
            {
                // The checks run in this order: FilePath present, file exists, token present. A
                // missing file is reported as VALIDATION, not FILE_NOT_FOUND.
                if (string.IsNullOrEmpty(req.FilePath))
                    return ErrorResult("FilePath je povinný.", "VALIDATION");
                if (!File.Exists(req.FilePath))
                    return ErrorResult($"Soubor nenalezen: {req.FilePath}", "VALIDATION");
                if (string.IsNullOrEmpty(req.Token))
                    return ErrorResult("Token je povinný.", "VALIDATION");

                var result = await fioService.ImportPaymentOrderAsync(req.FilePath, req.FileFormat, req.Token, ct);
                // Success depends on FioOk. A failure is written as a plain object, not an
                // ApiErrorResponse, so it has no errorCode or correlationId; the error-log
                // middleware then logs an empty code and the request's id.
                return result.FioOk
                    ? Results.Ok(new { success = true, data = result.ResponseText })
                    : Results.Json(new { success = false, error = result.Error, statusCode = result.StatusCode });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /fio/import");
            }
        });

        app.MapPost("/fio/transactions", async (FioTransactionsRequest req, IFioService fioService, CancellationToken ct) =>
        {
            try
            {
                if (string.IsNullOrEmpty(req.Token))
                    return ErrorResult("Token je povinný.", "VALIDATION");

                if (string.IsNullOrEmpty(req.DateFrom) || string.IsNullOrEmpty(req.DateTo))
                    return ErrorResult("DateFrom a DateTo jsou povinné.", "VALIDATION");

                // DateFrom and DateTo are only checked for presence and passed on as text; their
                // format is left to the service.
                var result = await fioService.GetTransactionsAsync(req.Token, req.DateFrom, req.DateTo, req.FileFormat, ct);
                return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /fio/transactions");
            }
        });

        app.MapPost("/fio/last-transactions", async (FioLastRequest req, IFioService fioService, CancellationToken ct) =>
        {
            try
            {
                if (string.IsNullOrEmpty(req.Token))
                    return ErrorResult("Token je povinný.", "VALIDATION");

                var result = await fioService.GetLastTransactionsAsync(req.Token, req.FileFormat, ct);
                return result.Success ? Results.Ok(new { success = true, data = result.Data }) : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /fio/last-transactions");
            }
        });

        app.MapPost("/fio/set-last-date", async (FioSetLastDateRequest req, IFioService fioService, CancellationToken ct) =>
        {
            try
            {
                if (string.IsNullOrEmpty(req.Token))
                    return ErrorResult("Token je povinný.", "VALIDATION");
                if (string.IsNullOrEmpty(req.Date))
                    return ErrorResult("Date je povinný (yyyy-MM-dd).", "VALIDATION");

                // Date is only checked for presence; the "yyyy-MM-dd" in the message is not
                // checked here.
                var result = await fioService.SetLastDateAsync(req.Token, req.Date, ct);
                return result.Success ? Results.Ok(new { success = true }) : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /fio/set-last-date");
            }
        });

        // ==================== MAIL ====================

        app.MapEmailEndpoints();

        // ==================== ARES / ISDS OVM (subjekt + seznam datových schránek) ====================

        // ARES – základní informace o subjektu podle IČO
        app.MapGet("/ares/subject/{ico}", async (string ico, IAresService aresService, CancellationToken ct) =>
        {
            try
            {
                // The IČO from the route is written to the log before the lookup.
                endpointLogger.LogInformation("GET /ares/subject IČO={Ico}", ico);
                var result = await aresService.GetSubjectInfoAsync(ico, ct);
                // Success returns the subject data without a success wrapper. Failure returns only
                // {error}, with no "success":false, so the error-log middleware does not log it.
                return result.Success
                    ? Results.Ok(result.Data)
                    : Results.Json(new { error = result.Error });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /ares/subject");
            }
        });

        // ISDS OVM – seznam datových schránek podle IČO / DbID / IdOVM
        app.MapGet("/isds/sds/databoxes", async (
            string? ico, string? databoxId, string? idOvm, bool? test,
            ISdsDataBoxService sds, CancellationToken ct) =>
        {
            try
            {
                endpointLogger.LogInformation(
                    "GET /isds/sds/databoxes IČO={Ico} DbId={DbId} IdOVM={IdOvm}", ico, databoxId, idOvm);
                // Each filter is optional and passed on as null when absent; test defaults to
                // false when the query parameter is missing.
                var result = await sds.GetInfoAsync(ico, databoxId, idOvm, test ?? false, ct);
                return result.Success
                    ? Results.Ok(new { success = true, data = result.Data })
                    : ServiceResultError(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /isds/sds/databoxes");
            }
        });

        // ==================== XML Services (Validation) ====================

        app.MapPost("/xml/validate", (XmlValidateRequest req, IXmlValidationService xmlService) =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(req.Xml))
                    return ErrorResult("Xml je povinný.", "VALIDATION");
                if (string.IsNullOrWhiteSpace(req.Xsd))
                    return ErrorResult("Xsd je povinný.", "VALIDATION");

                // Validation runs synchronously on the request thread; XsdFiles is passed
                // unchanged and may be null.
                var result = xmlService.Validate(req.Xml, req.Xsd, req.XsdFiles);
                return Results.Ok(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /xml/validate");
            }
        });

        // ==================== VAT – Státní finanční správa (ADIS) + VIES ====================

        // Batch kontrola plátců DPH v ADIS
        app.MapPost("/vat/cz/check", async (FComm.Ares.CzVatCheckRequest req, MelvoVex.Communications.Vat.Services.ICzVatService czVatService, CancellationToken ct) =>
        {
            try
            {
                // A null or empty list gets a bare {error} body with status 200, the same shape as
                // the service failures below.
                if (req.Dics is null || req.Dics.Count == 0)
                    return Results.Json(new { error = "Seznam DIČ nesmí být prázdný." });

                // The whole list is checked in one batch call; on success the data is returned
                // without a wrapper.
                var result = await czVatService.CheckPayersBatchAsync(req.Dics, ct);
                return result.Success
                    ? Results.Ok(result.Data)
                    : Results.Json(new { error = result.Error });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /vat/cz/check");
            }
        });

        // Kontrola jednoho EU VAT čísla ve VIES
        app.MapPost("/vat/vies/check", async (FComm.Ares.ViesCheckRequest req, IViesService viesService, CancellationToken ct) =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(req.CountryCode) || string.IsNullOrWhiteSpace(req.VatNumber))
                    return Results.Json(new { error = "countryCode a vatNumber jsou povinné." });

                var result = await viesService.CheckVatAsync(req.CountryCode, req.VatNumber, ct);
                return result.Success
                    ? Results.Ok(result.Data)
                    : Results.Json(new { error = result.Error });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /vat/vies/check");
            }
        });

        // Dostupnost VIES služby
        app.MapGet("/vat/vies/status", async (IViesService viesService, CancellationToken ct) =>
        {
            try
            {
                var result = await viesService.GetStatusAsync(ct);
                return result.Success
                    ? Results.Ok(result.Data)
                    : Results.Json(new { error = result.Error });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /vat/vies/status");
            }
        });

        // Batch kontrola DIČ (CZ i EU)
        app.MapPost("/vat/check", async (FComm.Ares.VatBatchCheckRequest req, MelvoVex.Communications.Vat.Services.IVatCheckService vatCheckService, CancellationToken ct) =>
        {
            try
            {
                if (req.VatNumbers is null || req.VatNumbers.Count == 0)
                    return Results.Json(new { error = "Seznam DIČ nesmí být prázdný." });

                var results = new List<MelvoVex.Communications.Vat.Models.VatCheckResult>();
                // Results are streamed by the service but collected here in full, so the client
                // gets one array only after every number has been checked, or a 500 if an item
                // fails.
                await foreach (var item in vatCheckService.CheckVatNumbersAsync(req.VatNumbers, ct))
                    results.Add(item);

                return Results.Ok(results);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /vat/check");
            }
        });

        // ==================== Admin Endpoints ====================

        app.MapGet("/admin/log", (int lines = 200) =>
        {
            try
            {
                if (!File.Exists(logFile))
                    return Results.Ok(new { success = true, data = Array.Empty<string>() });
                // FileShare.ReadWrite lets the log file be opened while the logger still holds it
                // for writing.
                using var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Čteme posledních ~512 kB
                if (fs.Length > 512 * 1024) fs.Seek(-512 * 1024, SeekOrigin.End);
                // When the file is larger than 512 KiB, reading starts 512 KiB before the end, so
                // the first line read may be only part of a line.
                using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
                var all = new List<string>();
                string? line;
                while ((line = reader.ReadLine()) != null)
                    all.Add(line);
                // The requested count is kept between 1 and 2000: 0 becomes 1, 10000 becomes 2000,
                // and 200 stays 200.
                var take = Math.Min(Math.Max(lines, 1), 2000);
                // The last take lines are returned; if fewer lines were read, all of them are
                // returned.
                var result = all.Count <= take ? all.ToArray() : all.Skip(all.Count - take).ToArray();
                return Results.Ok(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /admin/log");
            }
        });

        app.MapGet("/admin/errors", (int lines = 100) =>
        {
            try
            {
                if (!File.Exists(errorLogFile))
                    return Results.Ok(new { success = true, data = Array.Empty<string>() });
                // Same tail-reading approach as /admin/log, but over the error log, with a 1 MiB
                // window.
                using var fs = new FileStream(errorLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length > 1024 * 1024) fs.Seek(-1024 * 1024, SeekOrigin.End);
                using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
                var all = new List<string>();
                string? line;
                while ((line = reader.ReadLine()) != null)
                    all.Add(line);
                // Here the limit is between 1 and 5000 lines, for example 0 gives 1 and 9000 gives
                // 5000.
                var take = Math.Min(Math.Max(lines, 1), 5000);
                var result = all.Count <= take ? all.ToArray() : all.Skip(all.Count - take).ToArray();
                return Results.Ok(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /admin/errors");
            }
        });

        app.MapGet("/admin/diagnostics/status", (DiagnosticCaptureService capture) =>
        {
            // The reply shows the capture service's current options and its output directory, so
            // any change made through enable or disable shows up here.
            var options = capture.CurrentOptions;
            return Results.Ok(new
            {
                success = true,
                data = new
                {
                    enabled = capture.IsEnabled,
                    enabledUntilUtc = options.EnabledUntilUtc,
                    retentionDays = options.RetentionDays,
                    maxCapturesPerModule = options.MaxCapturesPerModule,
                    baseDirectory = capture.BaseDirectory
                }
            });
        });

        app.MapPost("/admin/diagnostics/enable", (DiagnosticCaptureService capture, int minutes = 60) =>
        {
            // Minutes are kept between 1 and 1440: 0 becomes 1, 60 stays 60, and 5000 becomes
            // 1440.
            var m = Math.Clamp(minutes, 1, 1440);
            capture.Enable(TimeSpan.FromMinutes(m));
            endpointLogger.LogInformation("Diagnostický mód zapnut lokálně na {Minutes} min.", m);
            return Results.Ok(new { success = true, data = new { diagnosticsUntilUtc = capture.CurrentOptions.EnabledUntilUtc } });
        });

        app.MapPost("/admin/diagnostics/disable", (DiagnosticCaptureService capture) =>
        {
            // No time is given; the mode is switched off whatever expiry was set by enable.
            capture.Disable();
            endpointLogger.LogInformation("Diagnostický mód vypnut.");
            return Results.Ok(new { success = true });
        });

        app.MapGet("/update/check", async (FComm.Update.UpdateService updateService, string channel = "stable", CancellationToken ct = default) =>
        {
            try
            {
                // The channel defaults to "stable" when the query parameter is absent.
                var result = await updateService.CheckAsync(channel, ct);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /update/check");
            }
        });

        app.MapPost("/update/apply", async (FComm.Update.UpdateService updateService, string channel = "stable", CancellationToken ct = default) =>
        {
            try
            {
                // ApplyAsync only starts the update. Progress is reported through /update/status;
                // false means it did not start (installer-managed, or a channel the service refuses),
                // answered with 409 so that clients which read only the status (the tray) see it.
                if (!await updateService.ApplyAsync(channel, ct))
                    return ErrorResult(updateService.GetStatus().Error ?? "Update nelze spustit.", "UPDATE", 409);
                return Results.Ok(new { success = true, message = "Update zahájen. Sledujte stav přes GET /update/status." });
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "POST /update/apply");
            }
        });

        app.MapGet("/update/status", (FComm.Update.UpdateService updateService) =>
        {
            try
            {
                // Returns the service's current status object, which is also where ApplyAsync's
                // progress and errors are reported.
                var status = updateService.GetStatus();
                return Results.Ok(status);
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex, "GET /update/status");
            }
        });

        // Graceful server shutdown
        app.MapPost("/admin/shutdown", (Microsoft.Extensions.Hosting.IHostApplicationLifetime appLifetime) =>
        {
            // Stopping is put off by 200 ms on a background task, so this reply can be written out
            // before the host begins shutting down.
            _ = Task.Run(async () =>
            {
                await Task.Delay(200);
                appLifetime.StopApplication();
            });
            return Results.Ok(new { message = "Shutting down..." });
        });

        // The host lifetime is used for both the startup and the shutdown callbacks below.
        var lifetime = app.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
        lifetime.ApplicationStarted.Register(() =>
        {
            // The first bound address is read after start; in local mode it holds the port the OS
            // picked for port 0.
            var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses.FirstOrDefault();
            var port = address != null && Uri.TryCreate(address.Replace("[::]", "localhost").Replace("0.0.0.0", "localhost"), UriKind.Absolute, out var u) ? u.Port : configPort;
            var displayHost = remoteIp?.ToString() ?? "127.0.0.1";

            // Banner do logu se napíše až teď, kdy známe skutečný port (Port 0 = auto).
            fileLogProvider.AppVersion = AppVersion.VersionFull;
            // The banner is written only once the real port is known; in local mode it could not
            // be known before start.
            fileLogProvider.Port = port;
            fileLogProvider.WriteStartupBanner();

            // Runtime soubor se zapisuje až teď; jeho existence je pro klienty signál, že server běží.
            try
            {
                // The token is written into the runtime file, so the file is how clients learn
                // both the port and the token. It is written only after the server is listening.
                new FComm.Session.FCommRuntimeInfo
                {
                    Port = port,
                    Pid = Environment.ProcessId,
                    InstanceId = instanceId,
                    BaseUrl = $"http://{displayHost}:{port}",
                    BindAddress = bindAddress,
                    StartedAt = DateTime.UtcNow,
                    SessionId = sessionId,
                    Token = apiToken
                }.WriteAtomic(runtimeFilePath);
            }
            catch (Exception ex)
            {
                // Without this file clients cannot find the server, so the application is stopped
                // instead of running where no one can reach it.
                endpointLogger.LogError(ex, "Nelze zapsat runtime soubor {Path} – klienti fcomm nenajdou, končím.", runtimeFilePath);
                lifetime.StopApplication();
                return;
            }

            // The console banner is written after the runtime file, so it only appears when the
            // file was written.
            Console.WriteLine("========================================");
            Console.WriteLine("FComm API Server");
            Console.WriteLine("========================================");
            Console.WriteLine($"Listening: {address}");
            Console.WriteLine($"Runtime:   {runtimeFilePath}");
            Console.WriteLine($"Install:   {FComm.Session.FCommInstance.InstallRoot} (exe {AppContext.BaseDirectory})");
            Console.WriteLine($"Session:   {sessionId}, instance {instanceId}");
            Console.WriteLine($"Started:   {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Console.WriteLine($".NET:      {Environment.Version}");
            Console.WriteLine("Press Ctrl+C to stop");
            Console.WriteLine("========================================");

            // Starý stavový soubor se maže až poté, co server skutečně naběhl.
            try { File.Delete(FComm.Session.FCommInstance.CurrentStateFilePath); } catch { }

            // The tray monitor is started only after the runtime file has been written.
            StartTrayMonitor(endpointLogger);
        });

        // instanceId is the Guid written into the runtime file at start, which is how
        // DeleteIfOwned tells this server's file from one written by a later instance.
        lifetime.ApplicationStopping.Register(() =>
        {
            // Runtime soubor se smaže, jen pokud patří této instanci.
            FComm.Session.FCommRuntimeInfo.DeleteIfOwned(runtimeFilePath, instanceId);
        });

        // Po startu jednou zjisti, zda je dostupná novější verze (jen se zaloguje).
        var updateService = app.Services.GetRequiredService<FComm.Update.UpdateService>();
        // The startup update check runs by default unless Update:CheckOnStartup is false. It only
        // logs an available version and never installs anything.
        if (builder.Configuration.GetValue<bool>("Update:CheckOnStartup", true))
        {
            _ = Task.Run(async () =>
            {
                // The check waits 5 seconds after Run begins. Any exception is swallowed, so a
                // failed check leaves no trace in the log.
                await Task.Delay(5000); // síť může ještě startovat
                try
                {
                    var updateCheck = await updateService.CheckAsync("stable");
                    if (updateCheck.Available)
                        endpointLogger.LogInformation("Dostupná aktualizace fcomm: {Current} → {Latest}. Volej POST /update/apply.",
                            updateCheck.CurrentVersion, updateCheck.LatestVersion);
                }
                catch
                {
                }
            });
        }

        // Na pozadí ověří vzdálený allow-list diagnostiky pro tuto licenci.
        if (builder.Configuration.GetValue<bool>("Diagnostics:CheckRemoteAllowListOnStartup", true) && !string.IsNullOrEmpty(licenseNumber))
        {
            // The check runs only when it is enabled in configuration (on by default) and a
            // license number was read.
            var diagnosticsRemoteCheck = app.Services.GetRequiredService<DiagnosticsRemoteCheck>();
            _ = Task.Run(async () =>
            {
                await Task.Delay(6000);
                // It waits 6 seconds, a second after the update check; the call is not wrapped in
                // a try/catch here.
                await diagnosticsRemoteCheck.CheckAsync(licenseNumber);
            });
        }

        // Run blocks the main thread until shutdown, so the instance lock is released on the same
        // thread that acquired it, as a Mutex requires.
        app.Run();
        // Reached only after Run returns, which happens once the host has fully stopped.
        serverMutex.ReleaseMutex();
        serverMutex.Dispose();
    }

    /// <summary>
    /// Spustí tray monitor, pokud v aktuální session ještě neběží.
    /// </summary>
    internal static void StartTrayMonitor(ILogger logger)
    {
        // Called from the ApplicationStarted callback; every failure is caught and logged as a
        // warning, so a tray problem never stops the server.
        try
        {
            // The tray is found by process name in the current session, so each session runs at
            // most one tray started this way.
            if (FComm.Session.FCommInstance.IsProcessRunningInCurrentSession("FCommTray"))
                return;
            // The tray executable must sit next to the server's own binary; if it is absent, the
            // server logs at Debug level and goes on without it.
            var trayPath = Path.Combine(AppContext.BaseDirectory, "FCommTray.exe");
            if (!File.Exists(trayPath))
            {
                logger.LogDebug("FCommTray.exe nenalezen v {Dir} – tray monitor nespuštěn.", AppContext.BaseDirectory);
                return;
            }
            // UseShellExecute starts the tray through the shell as its own process, separate from
            // this server's console.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = trayPath,
                UseShellExecute = true,
            });
            logger.LogInformation("FCommTray spuštěn.");
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, without the stack trace.
            logger.LogWarning("Nepodařilo se spustit FCommTray: {Msg}", ex.Message);
        }
    }
}
