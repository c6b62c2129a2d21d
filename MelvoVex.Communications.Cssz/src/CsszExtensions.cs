using MelvoVex.Communications.Cssz.Certificates;
using MelvoVex.Communications.Cssz.Submission.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Cssz;

/// <summary>DI extensions pro ČSSZ integraci.</summary>
public static class CsszExtensions
{
    /// <summary>ČSSZ XML validační služba (standalone).</summary>
    public static IServiceCollection AddCsszValidation(this IServiceCollection services)
    {
        services.AddSingleton<ICsszValidationService, CsszValidationService>();
        return services;
    }

    /// <summary>Správa certifikátů ČSSZ z úřední strany (i bez submission).</summary>
    public static IServiceCollection AddCsszCertificateManager(this IServiceCollection services)
    {
        // This named client is separate from "CsszClient" so certificate downloads keep a short 30
        // s timeout.
        services.AddHttpClient("CsszCertClient", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(30);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("MelvoVex.FComm/1.0");
        });
        services.AddSingleton<ICsszCertificateManager, CsszCertificateManager>();
        // The refresh runs as a hosted service, so it starts and stops with the host.
        services.AddHostedService<CsszCertificateRefreshService>();
        return services;
    }

    /// <summary>ČSSZ asynchronní podání (GovTalk VREP Submission/Poll).</summary>
    public static IServiceCollection AddCsszSubmission(this IServiceCollection services)
    {
        services.AddHttpClient("CsszClient", c =>
        {
            // The 1200 s timeout (20 minutes) allows for long submission and poll exchanges; the
            // poller reuses this client.
            c.Timeout = TimeSpan.FromSeconds(1200);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("MelvoVex.FComm/1.0");
        });
        services.AddSingleton<ICsszSubmissionService, CsszSubmissionService>();
        return services;
    }

    /// <summary>
    /// Perzistentní frontu (<see cref="CsszSubmissionStore"/>) + background poller,
    /// který po restartu FCOMM dopolluje nedoručená podání s původními CorrelationID.
    /// </summary>
    public static IServiceCollection AddCsszPolling(this IServiceCollection services)
    {
        // The store is a singleton, so the poller and the other services in this process share one
        // in-memory queue.
        services.AddSingleton<CsszSubmissionStore>();
        // This is registered both as a singleton and as a hosted service built from that same
        // singleton. Callers can then read IsPoller and HasActivePolling on the very instance the
        // host runs; AddHostedService<T> alone would create a second, separate instance.
        services.AddSingleton<CsszPollBackgroundService>();
        services.AddHostedService(sp => sp.GetRequiredService<CsszPollBackgroundService>());
        return services;
    }
}
