/*
 * Registers the VAT services as singletons in dependency injection, together with the two named
 * HttpClients they create per request.
 */
using MelvoVex.Communications.Vat.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Vat;

/// <summary>Registrace VAT služeb do DI kontejneru.</summary>
public static class VatExtensions
{
    /// <summary>
    /// Zaregistruje <see cref="ICzVatService"/> (ČR CRPDPH), <see cref="IViesService"/>
    /// (EU VIES) a <see cref="IVatCheckService"/> (dispatcher).
    /// </summary>
    public static IServiceCollection AddVat(this IServiceCollection services)
    {
        // The name must match the CreateClient call in CzVatService. When the 30-second timeout
        // elapses, that service reports it as a timeout failure.
        services.AddHttpClient("CzVatClient", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MelvoVex.FComm/1.0");
        });

        services.AddHttpClient("ViesClient", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(45);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MelvoVex.FComm/1.0");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        });

        // Singleton lifetime works here because the service keeps only the factory and the logger,
        // and it creates an HttpClient on each call.
        services.AddSingleton<ICzVatService, CzVatService>();
        services.AddSingleton<IViesService,  ViesService>();
        services.AddSingleton<IVatCheckService, VatCheckService>();

        return services;
    }
}
