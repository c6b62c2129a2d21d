using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Common.Diagnostics;

/// <summary>Registrace diagnostiky do DI.</summary>
public static class DiagnosticsServiceCollectionExtensions
{
    /// <summary>
    /// Registruje <see cref="IDiagnosticCapture"/> (singleton) nad daným kořenovým adresářem;
    /// vrací stejný <paramref name="services"/> pro navázání.
    /// </summary>
    public static IServiceCollection AddDiagnosticCapture(this IServiceCollection services, string baseDirectory, DiagnosticsOptions? initialOptions = null)
    {
        // A single instance is created eagerly so both registrations share the same options and
        // on/off state.
        var instance = new DiagnosticCaptureService(baseDirectory, initialOptions);
        // Registered as the concrete type too, so callers can reach Enable, Disable and
        // UpdateOptions.
        services.AddSingleton(instance);
        services.AddSingleton<IDiagnosticCapture>(instance);
        return services;
    }
}
