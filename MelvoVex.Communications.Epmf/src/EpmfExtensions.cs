using MelvoVex.Communications.Epmf.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Epmf;

/// <summary>Extension methody pro registraci EPMF služeb do DI kontejneru.</summary>
public static class EpmfExtensions
{
    /// <summary>
    /// Registruje <see cref="IEpmfService"/> a pojmenovaný <see cref="System.Net.Http.HttpClient"/> "EpmfClient".
    /// </summary>
    public static IServiceCollection AddEpmf(this IServiceCollection services)
    {
        services.AddHttpClient(EpmfService.HttpClientName, client =>
        {
            // Filing requests that take over 120 seconds fail with a timeout instead of waiting
            // longer.
            client.Timeout = TimeSpan.FromSeconds(120);
        });

        // One instance for the whole app. It uses the named client registered above through the
        // shared name constant.
        services.AddSingleton<IEpmfService, EpmfService>();
        return services;
    }
}
