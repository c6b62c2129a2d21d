using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Cssz.Certificates
{
    /// <summary>
    /// Background service, která každý den kontroluje expiraci šifrovacího
    /// certifikátu ČSSZ a na pozadí jej automaticky stáhne, pokud do expirace
    /// zbývá méně než 90 dní.
    /// </summary>
    public sealed class CsszCertificateRefreshService : BackgroundService
    {
        private readonly CsszCertificateManager _manager;
        private readonly ILogger<CsszCertificateRefreshService> _logger;

        // Kontrola jednou denně
        private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

        public CsszCertificateRefreshService(
            ICsszCertificateManager manager,
            ILogger<CsszCertificateRefreshService> logger)
        {
            // The cast requires the registered ICsszCertificateManager to be this exact class,
            // because CheckAndRefreshIfNeededAsync is internal; any other implementation throws
            // InvalidCastException at startup.
            _manager = (CsszCertificateManager)manager;
            _logger  = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The first check runs before the timer starts, so a missing certificate is fetched at
            // startup instead of a day later.
            _logger.LogInformation("CsszCertificateRefreshService spuštěn, provádím okamžitou kontrolu...");

            // První kontrola ihned po startu
            await _manager.CheckAndRefreshIfNeededAsync(stoppingToken);

            // Pak kontrola 1x denně
            using PeriodicTimer timer = new(CheckInterval);

            // WaitForNextTickAsync throws OperationCanceledException when the service stops, which
            // ends ExecuteAsync. A tick that is missed while a check is running is not queued up,
            // so checks never overlap.
            while (!stoppingToken.IsCancellationRequested &&
                   await timer.WaitForNextTickAsync(stoppingToken))
            {
                _logger.LogDebug("Denní kontrola šifrovacího certifikátu ČSSZ...");
                await _manager.CheckAndRefreshIfNeededAsync(stoppingToken);
            }
        }
    }
}
