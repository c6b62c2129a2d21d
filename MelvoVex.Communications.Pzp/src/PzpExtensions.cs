using MelvoVex.Communications.Pzp.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;

namespace MelvoVex.Communications.Pzp;

public static class PzpExtensions
{
    /// <summary>
    /// Registruje PZP Sender SDK (Syvafen.PortalZP.PzpKomunikace) a služby pro Portál ZP.
    /// Vyžaduje Windows (SDK binduje COM CryptAPI pro certifikáty).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IServiceCollection AddPzp(this IServiceCollection services)
    {
        // Registered with no configuration bound here, so the gateway and portal key addresses
        // stay at their defaults unless bound elsewhere.
        services.AddOptions<VzpAisOptions>();

        services
            .AddHttpClient<IVzpAisGateway, VzpAisHttpGateway>(client =>
            {
                // Long timeout because a billing batch upload can take minutes; the default would
                // cut it off.
                client.Timeout = TimeSpan.FromMinutes(5);
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "FORM-asistent-fcomm");
            });

        // Singletons, so the submission service keeps one gateway client for the process lifetime.
        services.AddSingleton<IVzpAisClient, VzpAisClient>();
        services.AddSingleton<IPzpSubmissionService, PzpSubmissionService>();
        return services;
    }
}
