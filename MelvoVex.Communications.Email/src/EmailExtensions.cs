using MelvoVex.Communications.Email.Auth;
using MelvoVex.Communications.Email.Senders;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoVex.Communications.Email;

/// <summary>
/// Rozšíření pro registraci e-mailových služeb v IoC kontejneru.
/// </summary>
public static class EmailExtensions
{
    /// <summary>
    /// Přidá podporu pro odesílání e-mailů do kolekce služeb.
    /// Registruje poskytovatele OAuth2 tokenů a odesílatele SMTP, Gmail API a MAPI.
    /// </summary>
    /// <param name="services">Kolekce služeb.</param>
    /// <returns>Kolekce služeb pro další volání (fluent API).</returns>
    public static IServiceCollection AddEmail(this IServiceCollection services)
    {
        // Registrace HttpClient pro OAuth2.
        services.AddHttpClient("EmailOAuth2", client =>
        {
            // Token requests made through this named client are abandoned after 30 seconds instead
            // of the default 100.
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        // Poskytovatelé OAuth2 tokenů.
        services.AddSingleton<GmailTokenProvider>();
        // Providers, factory and consent service are singletons, so any token state they keep is
        // shared by every sender for the process lifetime.
        services.AddSingleton<OutlookTokenProvider>();
        services.AddSingleton<TokenProviderFactory>();
        services.AddSingleton<OAuth2ConsentService>();

        // Odesílatelé.
        services.AddSingleton<SmtpEmailSender>();
        // Senders are registered as concrete types because EmailService asks for each one
        // directly, not through a common interface.
        services.AddSingleton<GmailApiSender>();
        services.AddSingleton<MapiEmailSender>();

        // Hlavní služba e-mailu.
        services.AddSingleton<IEmailService, EmailService>();

        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
