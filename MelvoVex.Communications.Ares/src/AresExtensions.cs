using MelvoVex.Communications.Ares.Lookup;
using MelvoVex.Communications.Ares.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Ares;

public static class AresExtensions
{
    /// <summary>Registruje <see cref="IAresService"/>, <see cref="ISdsDataBoxService"/> a jejich HttpClienty.</summary>
    public static IServiceCollection AddAres(this IServiceCollection services)
    {
        // ARES and SDS calls both get a 30-second timeout. PravniFormaLookup and both services are
        // singletons, so the legal-form code list is cached for the whole process.
        services.AddHttpClient(AresService.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(30));
        services.AddHttpClient(SdsDataBoxService.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<PravniFormaLookup>();
        services.AddSingleton<ISdsDataBoxService, SdsDataBoxService>();
        services.AddSingleton<IAresService, AresService>();
        return services;
    }
}
