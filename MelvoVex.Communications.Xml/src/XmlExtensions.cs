/*
 * Registers the validation service as a singleton, and each Validate call builds its own schema
 * set, reader and error list.
 */
using MelvoVex.Communications.Xml.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Xml;

public static class XmlExtensions
{
    public static IServiceCollection AddXmlServices(this IServiceCollection services)
    {
        services.AddSingleton<IXmlValidationService, XmlValidationService>();
        return services;
    }
}
