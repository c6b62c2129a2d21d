/*
 * Registers a named HTTP client "FioClient" with the Fio REST base address, a 60-second timeout
 * and a fixed User-Agent, sent through the system default proxy with default credentials, and
 * registers FioService as the IFioService implementation that creates its clients by that name.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Fio;

public static class FioExtensions
{
    public static IServiceCollection AddFio(this IServiceCollection services)
    {
        services.AddHttpClient("FioClient", client =>
        {
            client.BaseAddress = new Uri("https://fioapi.fio.cz/v1/rest/");
            client.Timeout = TimeSpan.FromSeconds(60);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MelvoVex.FComm/4.0");
        })
        .ConfigurePrimaryHttpMessageHandler(() =>
            new System.Net.Http.HttpClientHandler
            {
                UseProxy = true,
                Proxy = System.Net.WebRequest.DefaultWebProxy,
                UseDefaultCredentials = true
            });

        // A singleton works here because FioService holds only the factory and logger and creates
        // a fresh client on every call.
        services.AddSingleton<IFioService, FioService>();
        return services;
    }
}
