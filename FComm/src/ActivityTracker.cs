/// <summary>
/// Aktivita klientů pro automatické ukončení: počet rozpracovaných požadavků a čas poslední aktivity.
/// Robotický polling (tray, health, admin, update) se nepočítá.
/// </summary>
public sealed class ActivityTracker
{
    private readonly object _sync = new();
    private int _inFlight;
    private DateTime _lastActivityUtc = DateTime.UtcNow;

    public int InFlight
    {
        get { lock (_sync) return _inFlight; }
    }

    public DateTime LastActivityUtc
    {
        get { lock (_sync) return _lastActivityUtc; }
    }

    public void Begin()
    {
        lock (_sync)
        {
            _inFlight++;
            _lastActivityUtc = DateTime.UtcNow;
        }
    }

    public void End()
    {
        lock (_sync)
        {
            _inFlight--;
            _lastActivityUtc = DateTime.UtcNow;
        }
    }

    /// <summary>False pro /health, /version, /cssz/submissions, /admin/* a /update/*; ostatní cesty jsou aktivita.</summary>
    public static bool Counts(PathString path) =>
        !(path.Equals("/health", StringComparison.OrdinalIgnoreCase)
          || path.Equals("/version", StringComparison.OrdinalIgnoreCase)
          || path.Equals("/cssz/submissions", StringComparison.OrdinalIgnoreCase)
          || path.StartsWithSegments("/admin", StringComparison.OrdinalIgnoreCase)
          || path.StartsWithSegments("/update", StringComparison.OrdinalIgnoreCase));
}
