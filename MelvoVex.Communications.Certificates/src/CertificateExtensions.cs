using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Certificates;

/// <summary>
/// Dependency Injection extension methods for certificate services
/// </summary>
public static class CertificateExtensions
{
    /// <summary>
    /// Add certificate management services to the service collection
    /// </summary>
    public static IServiceCollection AddCertificates(this IServiceCollection services)
    {
        // Registered as a singleton, so the certificate cache and its lock are shared by every
        // caller for the life of the container.
        services.AddSingleton<ICertificateService, CertificateService>();
        return services;
    }
}
