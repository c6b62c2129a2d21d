/*
 * Every 5 seconds a background loop reads the shared ActivityTracker and stops the host once no
 * request is in flight and the last activity is at least IdleMinutes old. Before stopping, it
 * writes an idleExit state file carrying this instance's ID. It returns at once when IdleMinutes
 * is zero or negative. It only sees the activity recorded in the same tracker instance.
 */
using FComm.Session;

/// <param name="IdleMinutes">Minuty bez aktivity do ukončení; 0 = nikdy.</param>
/// <param name="InstanceId">Instance, která stav zapisuje.</param>
public sealed record IdleExitSettings(int IdleMinutes, string InstanceId);

/// <summary>
/// Lokální server se po <see cref="IdleExitSettings.IdleMinutes"/> minutách bez aktivity (a bez rozpracovaného
/// požadavku) sám ukončí a zanechá stavový soubor, podle kterého tray ukáže „ukončen po nečinnosti“.
/// </summary>
public sealed class IdleExitService : BackgroundService
{
    private readonly ActivityTracker _tracker;
    private readonly IdleExitSettings _settings;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<IdleExitService> _logger;

    public IdleExitService(ActivityTracker tracker, IdleExitSettings settings, IHostApplicationLifetime lifetime, ILogger<IdleExitService> logger)
    {
        _tracker = tracker;
        _settings = settings;
        _lifetime = lifetime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_settings.IdleMinutes <= 0) return;
        var idleLimit = TimeSpan.FromMinutes(_settings.IdleMinutes);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Either condition skips the tick. With IdleMinutes = 10, an idle gap of 9 minutes
            // continues and a gap of 10 minutes proceeds.
            if (_tracker.InFlight > 0 || DateTime.UtcNow - _tracker.LastActivityUtc < idleLimit)
                continue;

            _logger.LogInformation("Žádná aktivita {Minutes} min, server se ukončuje.", _settings.IdleMinutes);
            // An IOException while writing is only logged, and shutdown still proceeds.
            try
            {
                Directory.CreateDirectory(FCommInstance.UserDataDir);
                File.WriteAllText(FCommInstance.CurrentStateFilePath, System.Text.Json.JsonSerializer.Serialize(new
                {
                    state = "idleExit",
                    instanceId = _settings.InstanceId,
                    endedAtUtc = DateTime.UtcNow
                }));
            }
            catch (IOException ex)
            {
                _logger.LogWarning("Stavový soubor nelze zapsat: {Message}", ex.Message);
            }
            _lifetime.StopApplication();
            // Returning ends the loop, so StopApplication is requested only once.
            return;
        }
    }
}
