using MelvoVex.Communications.Isds.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Isds;

/// <summary>
/// Rozšíření <see cref="IServiceCollection"/> pro ISDS datové schránky.
/// </summary>
public static class IsdsExtensions
{
    /// <summary>
    /// Registruje ISDS klienty a služby do DI kontejneru.
    /// </summary>
    public static IServiceCollection AddIsds(this IServiceCollection services)
    {
        // Timeout for ordinary ISDS SOAP calls.
        services.AddHttpClient("IsdsClient", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(60);
        });
        // A separate client with a longer timeout serves the VoDZ service, which can move large
        // attachments.
        services.AddHttpClient("IsdsVodzClient", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(300);
        });

        // Both SOAP clients are registered as singletons; the HTTP clients still come from the
        // factory for each request.
        services.AddSingleton<IsdsSoapClient>();
        services.AddSingleton<IsdsSoapClient12>();
        services.AddSingleton<IIsdsService, IsdsService>();
        services.AddSingleton<IIsdsVodzService, IsdsVodzService>();

        return services;
    }
}
