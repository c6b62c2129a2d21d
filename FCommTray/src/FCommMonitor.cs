using System.IO;

namespace FCommTray;

/// <summary>
/// Polling asincrono di /health e /cssz/submissions ogni 3 secondi.
/// Determina lo stato della tray app e solleva eventi per cambiamenti di stato e completamenti.
/// </summary>
public sealed class FCommMonitor : IDisposable
{
    private readonly FCommApiClient _client;
    private readonly System.Windows.Forms.Timer _timer;
    private bool _polling;

    private bool _submissionsSeeded;
    private Dictionary<string, string> _prevSubmissionStates = new();

    public FCommState State { get; private set; }
    public string Version { get; private set; } = "";
    public int Port { get; private set; }
    public DateTime? StartedAt { get; private set; }

    // ── Eventi ──────────────────────────────────────────────────────────

    public event Action<FCommState, FCommState>? StateChanged;
    public event Action<SubmissionInfo>? SubmissionCompleted;
    public event Action<int>? PendingCsszCountChanged;
    public event Action<int>? AwaitingFaCsszCountChanged;

    public FCommMonitor(FCommApiClient client)
    {
        _client = client;
        // A WinForms timer ticks on the UI thread, so events raised by polling run on that thread
        // as well.
        _timer = new System.Windows.Forms.Timer { Interval = 3000 };
        _timer.Tick += async (_, _) => await PollAsync();
    }

    public void Start()
    {
        _timer.Start();
        // The first poll runs immediately instead of waiting the first 3-second interval.
        _ = PollAsync();
    }

    public void Stop() => _timer.Stop();

    private async Task PollAsync()
    {
        // The re-entrancy guard drops a tick while the previous poll is still awaiting, which can
        // happen with a 4-second HTTP timeout against a 3-second interval.
        if (_polling) return;
        _polling = true;
        try
        {
            await PollCoreAsync();
        }
        finally
        {
            _polling = false;
        }
    }

    private async Task PollCoreAsync()
    {
        var runtime = _client.ReadRuntime();

        if (runtime == null)
        {
            // With no live runtime, a leftover state file marks the service as ended after
            // inactivity (Inactive); with no state file it is simply stopped.
            SetState(File.Exists(FComm.Session.FCommInstance.CurrentStateFilePath) ? FCommState.Inactive : FCommState.Stopped);
            Port = 0;
            Version = "";
            StartedAt = null;
            return;
        }

        Port = runtime.Port;
        StartedAt = runtime.StartedAt;

        var health = await _client.GetHealthAsync();
        // A matching instance id ensures the answer comes from the process named in the runtime
        // file, not from another process on the same port; until it does, the state stays
        // Starting.
        if (health == null || health.Status != "ok" || health.InstanceId != runtime.InstanceId)
        {
            SetState(FCommState.Starting);
            return;
        }

        Version = health.Version;

        SetState(FCommState.Running);
        await CheckSubmissionsAsync();
    }

    private async Task CheckSubmissionsAsync()
    {
        try
        {
            var subs = await _client.GetSubmissionsAsync();

            // Conta pending (Pending + Processing)
            int pendingCount = subs.Count(s => s.State is "Pending" or "Processing");
            // Counts are raised on every poll, even when unchanged, so handlers must tolerate
            // repeats.
            PendingCsszCountChanged?.Invoke(pendingCount);

            // Count terminal submissions not yet delivered to client
            int awaitingDeliveryCount = subs.Count(s =>
                s.State is "Done" or "Rejected" or "Error" or "Timeout"
                && !s.DeliveredToClientAt.HasValue);
            AwaitingFaCsszCountChanged?.Invoke(awaitingDeliveryCount);

            if (!_submissionsSeeded)
            {
                // Prima osservazione: semina lo stato senza emettere notifica.
                // Evita notifiche spurie per submission presenti al primo poll (avvio app su macchina con storico).
                foreach (var s in subs)
                    _prevSubmissionStates[s.SubmissionId] = s.State;
                _submissionsSeeded = true;
                return;
            }

            // Rileva transizioni: stato precedente era non-terminale, ora è terminale
            foreach (var s in subs)
            {
                bool wasTerminal = _prevSubmissionStates.TryGetValue(s.SubmissionId, out var prev)
                    && prev is "Done" or "Rejected" or "Error" or "Timeout";

                bool nowTerminal = s.State is "Done" or "Rejected" or "Error" or "Timeout";

                // A submission first seen already terminal after seeding also raises a
                // notification, because it has no previous state.
                if (nowTerminal && !wasTerminal)
                    SubmissionCompleted?.Invoke(s);

                // Entries are never removed, so the map grows with every submission ever seen.
                _prevSubmissionStates[s.SubmissionId] = s.State;
            }
        }
        catch
        {
            // Ignora errori di API — non bloccare il polling
        }
    }

    private void SetState(FCommState newState)
    {
        if (newState == State) return;
        var old = State;
        State = newState;
        StateChanged?.Invoke(old, newState);
    }

    public string UptimeText()
    {
        if (StartedAt == null || State != FCommState.Running) return "";
        // StartedAt is compared with UtcNow, so the runtime value is expected to be in UTC.
        // Example: 1 day 2 hours 5 minutes shows as "1d 2h 5m".
        var elapsed = DateTime.UtcNow - StartedAt.Value;
        if (elapsed.TotalDays >= 1) return $"{(int)elapsed.TotalDays}d {elapsed.Hours}h {elapsed.Minutes}m";
        if (elapsed.TotalHours >= 1) return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
        return $"{(int)elapsed.TotalMinutes}m";
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
