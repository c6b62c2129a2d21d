/*
 * Runs the tray-only UI for the FComm service, with a status icon, tooltip and context menu driven
 * by a monitor built on the API client. The monitor's state events pick one of four pre-drawn
 * icons, the tooltip text and which menu items show. Its CSSZ count events update the CSSZ item's
 * label, and its submission events raise balloons that open the CSSZ window when clicked. Monitor
 * events may arrive off the UI thread, so each handler re-invokes itself on the context menu's
 * thread before touching controls. Update checks store their latest stable and beta results in
 * fields that the update menu items and dialogs read.
 */
using FComm.Update;
using FComm.Session;
using FCommTray.Forms;
using System.Runtime.InteropServices;

namespace FCommTray;

/// <summary>
/// ApplicationContext pro tray – běh bez jakéhokoliv okna.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly FCommApiClient  _client;
    private readonly FCommMonitor    _monitor;
    private readonly NotifyIcon      _tray;

    private readonly ToolStripMenuItem _miHeader;
    private readonly ToolStripMenuItem _miUptime;
    private readonly ToolStripMenuItem _miCssz;
    private readonly ToolStripMenuItem _miLog;
    private readonly ToolStripMenuItem _miStart;
    private readonly ToolStripMenuItem _miShutdown;
    private readonly ToolStripMenuItem  _miCheckUpdate;
    private readonly ToolStripMenuItem  _miApplyBeta;
    private readonly ToolStripSeparator _sepBeforeStart;
    private readonly ToolStripSeparator _sepBeforeShutdown;
    private System.Windows.Forms.Timer? _updateCheckTimer;
    private UpdateCheckResponse? _stableUpdate;
    private UpdateCheckResponse? _betaUpdate;

    /// <summary>
    /// Probed once at construction. When true, the beta channel is never checked, the beta item
    /// stays hidden and the hourly timer is not started.
    /// </summary>
    private readonly bool _serviceUpdates = VelronixUpdateServiceClient.IsAvailable();

    private readonly Icon _iconRunning;
    private readonly Icon _iconStopped;
    private readonly Icon _iconStarting;
    private readonly Icon _iconInactive;
    private readonly bool _serverMode;  // true = serverová instalace bez aktualizací přes službu

    /// <summary>
    /// Latest counts pushed by the monitor. Both are combined into the CSSZ item's label by
    /// UpdateCsszMenuItem.
    /// </summary>
    private int  _pendingCssz;
    private int  _awaitingFaCssz;
    /// <summary>
    /// Rewritten by every ShowBalloon call, so only the most recent balloon decides whether a click
    /// opens the CSSZ window.
    /// </summary>
    private bool _balloonOpensCssz;

    // P/Invoke pro explicitní uvolnění HICON – TrayApplicationContext je dlouho žijící (celý běh FCommTray.exe)
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public TrayApplicationContext()
    {
        // The client comes first because the monitor, the menu visibility checks and the forms
        // opened from the menu all use it.
        _client  = new FCommApiClient();
        _monitor = new FCommMonitor(_client);

        // ── Ikony ─────────────────────────────────────────────
        _iconRunning  = CreateCircleIcon(Color.FromArgb(40, 180, 40));   // zelená
        _iconStopped  = CreateCircleIcon(Color.FromArgb(200, 50, 50));   // červená
        _iconStarting = CreateCircleIcon(Color.FromArgb(220, 160, 0));   // žlutá
        _iconInactive = CreateCircleIcon(Color.FromArgb(150, 150, 150)); // šedá

        // ── Menu items ────────────────────────────────────────
        _miHeader = new ToolStripMenuItem("FORM asistent - komunikační služba")
        {
            Enabled = false,
            Font    = new Font("Segoe UI", 9f, FontStyle.Bold)
        };

        _miUptime = new ToolStripMenuItem("  načítám...")
        {
            Enabled = false
        };

        _miCssz = new ToolStripMenuItem("ČSSZ podání", null, OnCsszClick);

        _miLog = new ToolStripMenuItem("Zobrazit log", null, OnLogClick);

        _miStart = new ToolStripMenuItem("▶ Spustit FComm", null, OnStartClick);

        _miShutdown = new ToolStripMenuItem("Ukončit službu", null, OnShutdownClick);

        _miCheckUpdate = new ToolStripMenuItem("Zkontrolovat aktualizace", null, OnCheckUpdateClick);
        _miApplyBeta   = new ToolStripMenuItem("Aktualizovat na beta", null, OnApplyBetaClick) { Visible = false };
        _sepBeforeStart    = new ToolStripSeparator();
        _sepBeforeShutdown = new ToolStripSeparator();

        var ctxMenu = new ContextMenuStrip();
        // Recomputed on every opening because CSSZ enablement and the presence of fcomm.exe are
        // queried live and can change without any state event.
        ctxMenu.Opening += (_, _) => UpdateMenuVisibility(_monitor.State);
        ctxMenu.Items.Add(_miHeader);
        ctxMenu.Items.Add(_miUptime);
        ctxMenu.Items.Add(new ToolStripSeparator());
        ctxMenu.Items.Add(_miCssz);    // viditelný jen pokud je ČSSZ povoleno
        ctxMenu.Items.Add(_miLog);
        ctxMenu.Items.Add(_sepBeforeStart);   // viditelný jen v neaktivním stavu
        ctxMenu.Items.Add(_miStart);          // viditelný v neaktivním stavu
        ctxMenu.Items.Add(new ToolStripSeparator());
        ctxMenu.Items.Add(_miCheckUpdate);
        ctxMenu.Items.Add(_miApplyBeta);
        ctxMenu.Items.Add(_sepBeforeShutdown); // viditelný jen v Running stavu
        ctxMenu.Items.Add(_miShutdown);

        // 3,600,000 ms is one hour between background update checks. The timer is created in every
        // mode but started only in the last branch below.
        _updateCheckTimer = new System.Windows.Forms.Timer { Interval = 3_600_000 };
        _updateCheckTimer.Tick += async (_, _) => await CheckUpdatesInBackgroundAsync();

        // Server mode applies only to a server install without service updates. The update items
        // are then hidden, and CheckUpdatesInBackgroundAsync returns early.
        _serverMode = FComm.Session.FCommInstance.IsServerInstallMode && !_serviceUpdates;
        if (_serverMode)
        {
            _miCheckUpdate.Visible = false;
            _miApplyBeta.Visible   = false;
        }
        else if (_serviceUpdates)
        {
            // With service updates only the stable channel is checked, so the beta item stays
            // hidden. No timer is started, so checks run only from the menu item.
            _miApplyBeta.Visible = false;
        }
        else
        {
            _updateCheckTimer.Start();
        }

        // ── NotifyIcon ────────────────────────────────────────
        _tray = new NotifyIcon
        {
            Icon              = _iconStopped,
            Text              = "FComm – zjišťuji stav...",
            ContextMenuStrip  = ctxMenu,
            Visible           = true
        };

        // A double-click opens the CSSZ window when that item is available, otherwise the log
        // viewer.
        _tray.DoubleClick += OnTrayDoubleClick;
        _tray.BalloonTipClicked += OnBalloonTipClicked;

        // ── Monitor ───────────────────────────────────────────
        _monitor.StateChanged         += OnStateChanged;
        _monitor.SubmissionCompleted  += OnSubmissionCompleted;
        _monitor.PendingCsszCountChanged += cnt => { _pendingCssz = cnt; UpdateCsszMenuItem(); };
        _monitor.AwaitingFaCsszCountChanged += cnt => { _awaitingFaCssz = cnt; UpdateCsszMenuItem(); };
        // Handlers are attached before Start so that events raised as soon as monitoring begins
        // already reach them.
        _monitor.Start();

        // Sets up the initial menu. UpdateHeaderText reads _monitor.State rather than this
        // argument, so the header shows whatever the monitor already reports.
        UpdateMenuVisibility(FCommState.Unknown);
    }

    // ── State / notification handlers ────────────────────────

    private void OnStateChanged(FCommState oldState, FCommState newState)
    {
        // Invoke runs the same call on the UI thread and blocks until it finishes. In that second
        // call InvokeRequired is false, so the UI work runs exactly once.
        if (_tray.ContextMenuStrip!.InvokeRequired)
        {
            _tray.ContextMenuStrip.Invoke(() => OnStateChanged(oldState, newState));
            return;
        }
        UpdateTrayIcon(newState);
        UpdateMenuVisibility(newState);
        UpdateHeaderText();
    }

    private void OnSubmissionCompleted(SubmissionInfo s)
    {
        if (_tray.ContextMenuStrip!.InvokeRequired)
        {
            _tray.ContextMenuStrip.Invoke(() => OnSubmissionCompleted(s));
            return;
        }
        // "Done" maps to Info, "Rejected" to Warning, and any other state string, including null,
        // to Error with the word "chyba".
        var (icon, verb) = s.State switch
        {
            "Done"     => (ToolTipIcon.Info,    "zpracováno"),
            "Rejected" => (ToolTipIcon.Warning,  "odmítnuto"),
            _          => (ToolTipIcon.Error,    "chyba")
        };
        // Without a VS, the first 8 characters of the submission id are shown instead, so the id
        // must have at least 8 characters.
        string vs = string.IsNullOrEmpty(s.VS) ? s.SubmissionId[..8] : s.VS;
        ShowBalloon($"ČSSZ podání {verb}",
            $"{s.ClassName} · VS: {vs}\nVýsledek vyzvedněte v FA tlačítkem Dokončit podání.",
            icon, opensCssz: true);
    }

    // ── UI update ─────────────────────────────────────────────

    private void UpdateTrayIcon(FCommState state)
    {
        _tray.Icon = state switch
        {
            FCommState.Running  => _iconRunning,
            FCommState.Starting => _iconStarting,
            FCommState.Inactive => _iconInactive,
            _                   => _iconStopped
        };
    }

    private void UpdateMenuVisibility(FCommState state)
    {
        // The argument only decides the running-dependent items; the CSSZ check below goes to the
        // client each time.
        bool running  = state == FCommState.Running;
        bool csszPresent = _client.IsCsszEnabled();

        _miShutdown.Visible      = running;
        _miStart.Visible         = !running && _client.FCommExeExists();
        // Available returns the value just assigned even while the menu is closed, whereas reading
        // Visible gives false when the strip is not shown. This lets each separator follow its
        // item.
        _sepBeforeStart.Visible    = _miStart.Available;
        _sepBeforeShutdown.Visible = _miShutdown.Available;
        _miCssz.Visible          = csszPresent; // skrýt pokud ČSSZ není povoleno

        // The CSSZ item is shown whenever CSSZ is enabled, but it is clickable only while the
        // service runs; the log item also needs a running service.
        _miCssz.Enabled = csszPresent && running;
        _miLog.Enabled  = running;

        UpdateHeaderText();
        UpdateCsszMenuItem();
    }

    private void UpdateHeaderText()
    {
        var state = _monitor.State;
        if (state == FCommState.Running)
        {
            // An empty uptime string drops the whole "| Uptime:" segment, leaving only version and
            // port.
            string uptime = _monitor.UptimeText();
            string ut = uptime.Length > 0 ? $"  |  Uptime: {uptime}" : "";
            _miUptime.Text = $"  v{_monitor.Version}  |  port {_monitor.Port}{ut}";
            _tray.Text     = $"FComm v{_monitor.Version} · port {_monitor.Port}";
        }
        else if (state == FCommState.Starting)
        {
            _miUptime.Text = "  spouští se...";
            _tray.Text     = "FComm – spouští se...";
        }
        else if (state == FCommState.Inactive)
        {
            _miUptime.Text = "  neaktivní – spustí se při další akci FA";
            _tray.Text     = "FComm – neaktivní (ukončen po nečinnosti)";
        }
        else
        {
            _miUptime.Text = "  služba neběží";
            _tray.Text     = "FComm – server není spuštěn";
        }
        // Forced visible because the uptime item doubles as the status line in every state.
        _miUptime.Visible = true;
    }

    /// <summary>
    /// Builds the label from both counts. Pending 2 and awaiting 1 give "ČSSZ podání (2 čekající, 1
    /// k převzetí FA)", and zero for both gives the plain label.
    /// </summary>
    private void UpdateCsszMenuItem()
    {
        // The monitor's count events may arrive on a worker thread, like its state events.
        if (_tray.ContextMenuStrip!.InvokeRequired)
        {
            _tray.ContextMenuStrip.Invoke(UpdateCsszMenuItem);
            return;
        }
        // Label "ČSSZ podání (N čekajících)" nese informaci o čekajících ČSSZ podáních.
        if (_pendingCssz > 0 && _awaitingFaCssz > 0)
            _miCssz.Text = $"ČSSZ podání ({_pendingCssz} čekající, {_awaitingFaCssz} k převzetí FA)";
        else if (_pendingCssz > 0)
            _miCssz.Text = $"ČSSZ podání ({_pendingCssz} čekající)";
        else if (_awaitingFaCssz > 0)
            _miCssz.Text = $"ČSSZ podání ({_awaitingFaCssz} k převzetí FA)";
        else
            _miCssz.Text = "ČSSZ podání";
    }

    private void ShowBalloon(string title, string text, ToolTipIcon icon, bool opensCssz = false)
    {
        // Set before the balloon appears, so a later update balloon disarms the CSSZ action of an
        // earlier submission balloon.
        _balloonOpensCssz = opensCssz;
        _tray.BalloonTipTitle = title;
        _tray.BalloonTipText  = text;
        _tray.BalloonTipIcon  = icon;
        // The balloon is requested to stay for 4000 ms.
        _tray.ShowBalloonTip(4000);
    }

    // ── Handlers ──────────────────────────────────────────────

    private void OnTrayDoubleClick(object? sender, EventArgs e)
    {
        // Dvojklik otevře okno ČSSZ, pokud je dostupné; jinak log.
        if (_miCssz.Available)
        {
            OnCsszClick(sender, e);
            return;
        }
        OnLogClick(sender, e);
    }

    private void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        if (!_balloonOpensCssz) return;
        // Cleared so that a later click cannot reuse a flag belonging to a balloon that has
        // already been handled.
        _balloonOpensCssz = false;
        OnCsszClick(sender, e);
    }

    private void OnCsszClick(object? sender, EventArgs e)
    {
        // Re-checked because the double-click and balloon paths reach this handler without going
        // through the menu item's Enabled state.
        if (!_client.IsCsszEnabled()) return;
        // Only one status window is kept; an open one is brought to the front instead of creating
        // a second.
        var existing = Application.OpenForms.OfType<CsszStatusForm>().FirstOrDefault();
        if (existing != null)
        {
            existing.BringToFront();
            return;
        }
        new CsszStatusForm(_client).Show();
    }

    private void OnLogClick(object? sender, EventArgs e)
    {
        // Same single-window rule as the CSSZ form, applied to the log viewer.
        var existing = Application.OpenForms.OfType<LogViewerForm>().FirstOrDefault();
        if (existing != null)
        {
            existing.BringToFront();
            return;
        }
        new LogViewerForm(_client).Show();
    }


    private async void OnShutdownClick(object? sender, EventArgs e)
    {
        var result = MessageBox.Show(
            "Ukončit FComm komunikační službu?\n\n" +
            "Služba se zastaví a monitor se zavře.",
            "Ukončit službu",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (result != DialogResult.Yes) return;

        // Disabled so the item cannot start a second shutdown while the first is awaited.
        _miShutdown.Enabled = false;
        await _client.ShutdownAsync();
        // The monitor is stopped and the icon hidden before exiting, so no further state event
        // touches the tray during shutdown.
        _monitor.Stop();
        _tray.Visible = false;
        Application.Exit();
    }

    private void OnStartClick(object? sender, EventArgs e)
    {
        // Only a failure is reported here. On success the icon and menu change only when the
        // monitor reports the new state.
        if (!_client.StartFComm())
        {
            MessageBox.Show("Nepodařilo se spustit fcomm.exe.\nZkontrolujte instalaci FComm.",
                            "FCommTray", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
    }

    private async void OnCheckUpdateClick(object? sender, EventArgs e)
    {
        // The item is disabled for the whole check to prevent overlapping checks; the finally
        // block re-enables it even if the check throws.
        _miCheckUpdate.Enabled = false;
        _miCheckUpdate.Text    = "Kontroluji...";
        try
        {
            await CheckUpdatesInBackgroundAsync();

            // The check is skipped while the service is not running, so neither an earlier result
            // nor "up to date" is shown then. The error branch is reached only when no update is
            // available.
            if (_monitor.State != FCommState.Running)
            {
                MessageBox.Show("FComm neběží, aktualizace nelze zkontrolovat.",
                                "FCommTray", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (_stableUpdate?.Available == true)
            {
                var r = MessageBox.Show(
                    $"Dostupná aktualizace fcomm {_stableUpdate.LatestVersion}.\n\n" +
                    (_stableUpdate.ReleaseNotes.Length > 0 ? _stableUpdate.ReleaseNotes + "\n\n" : "") +
                    "Chcete aktualizovat nyní?",
                    "Aktualizace FComm",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (r == DialogResult.Yes)
                    await ApplyUpdateAsync("stable");
            }
            else if (_stableUpdate?.Error != null)
            {
                MessageBox.Show($"Kontrola aktualizací selhala:\n{_stableUpdate.Error}",
                                "FCommTray", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show($"FComm {_stableUpdate?.CurrentVersion ?? "?"} je aktuální.",
                                "FCommTray", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            _miCheckUpdate.Enabled = true;
            // The label follows the last check ("Aktualizovat na X" when one is available).
            UpdateUpdateMenuItems();
        }
    }

    private async void OnApplyBetaClick(object? sender, EventArgs e)
    {
        // Returns when no beta result is stored; otherwise the user confirms the latest beta
        // first.
        if (_betaUpdate == null) return;
        var r = MessageBox.Show(
            $"Nainstalovat beta verzi fcomm {_betaUpdate.LatestVersion}?\n\n" +
            (_betaUpdate.ReleaseNotes.Length > 0 ? _betaUpdate.ReleaseNotes + "\n\n" : "") +
            "Beta verze může obsahovat chyby. Pokračovat?",
            "Beta aktualizace FComm",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (r == DialogResult.Yes)
            await ApplyUpdateAsync("beta");
    }

    private async Task ApplyUpdateAsync(string channel)
    {
        // Every balloon here passes opensCssz false, so clicking these update balloons does
        // nothing.
        ShowBalloon("Spouštím aktualizaci FComm",
                    $"Stahování verze z kanálu {channel}...",
                    ToolTipIcon.Info);
        // A true result only means the update was started; the following balloon tells the user
        // that fcomm is restarting.
        bool ok = await _client.ApplyUpdateAsync(channel);
        if (!ok)
        {
            ShowBalloon("Chyba aktualizace", "Nepodařilo se spustit update.", ToolTipIcon.Error);
            return;
        }
        ShowBalloon("Aktualizace probíhá", "fcomm se restartuje. Za chvíli bude opět dostupný.", ToolTipIcon.Info);
    }

    private async Task CheckUpdatesInBackgroundAsync()
    {
        // V serverovém režimu nebo když FComm neběží se kontrola přeskočí.
        if (_serverMode || _monitor.State != FCommState.Running) return;

        var stable = await _client.CheckUpdateAsync("stable");
        // Replaced on every check that runs, so an unavailable or failed result clears an earlier
        // "available" label.
        _stableUpdate = stable;

        // Při aktualizacích přes službu se beta kanál nekontroluje.
        var beta = _serviceUpdates ? (UpdateCheckResponse?)null : await _client.CheckUpdateAsync("beta");
        // Becomes null with service updates, which keeps the beta item hidden.
        _betaUpdate = beta;

        // The guard lets this method be called from the UI thread or from any other thread.
        if (_tray.ContextMenuStrip!.InvokeRequired)
            _tray.ContextMenuStrip.Invoke(UpdateUpdateMenuItems);
        else
            UpdateUpdateMenuItems();

        // Shown on every check that finds a beta, so with the hourly timer it repeats while that
        // beta stays available.
        if (_betaUpdate?.Available == true)
        {
            ShowBalloon($"Beta aktualizace k dispozici",
                $"fcomm beta {_betaUpdate.LatestVersion} – klikni na ikonu pro detaily.",
                ToolTipIcon.Info);
        }
    }

    private void UpdateUpdateMenuItems()
    {
        // The item text reads "Aktualizovat na X" when a stable update exists, but clicking it
        // still runs a fresh check before offering the update.
        _miCheckUpdate.Text = _stableUpdate?.Available == true
            ? $"Aktualizovat na {_stableUpdate.LatestVersion}"
            : "Zkontrolovat aktualizace";

        if (_betaUpdate?.Available == true)
        {
            _miApplyBeta.Text    = $"Aktualizovat na beta {_betaUpdate.LatestVersion}";
            _miApplyBeta.Visible = true;
        }
        else
        {
            _miApplyBeta.Visible = false;
        }
    }

    // ── Icon creation ─────────────────────────────────────────

    private static Icon CreateCircleIcon(Color color)
    {
        // Ikona FCommTray — kolečko s „F" v barvě stavu.
        using var bmp = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Draws a 16×16 icon: a faint shadow offset one pixel down, a 45° gradient disc from a 30%
        // lighter tone to the base color, a dark outline and a white bold "F" centered on the
        // whole bitmap.
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            using var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0));
            g.FillEllipse(shadow, 2, 3, 12, 12);

            using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, 16, 16),
                ControlPaint.Light(color, 0.3f),
                color,
                45f);
            g.FillEllipse(fillBrush, 1, 1, 13, 13);

            using var outlinePen = new Pen(Color.FromArgb(100, 0, 0, 0), 0.8f);
            g.DrawEllipse(outlinePen, 1, 1, 13, 13);

            using var font = new Font("Arial", 6.5f, FontStyle.Bold);
            using var brush = new SolidBrush(Color.White);
            var sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            g.DrawString("F", font, brush, new RectangleF(0, 0, 16, 16), sf);
        }

        // Získání HICON z bitmapy, klon do vlastněné Icon a uvolnění HICON.
        var hIcon = bmp.GetHicon();

        try
        {
            // Icon.FromHandle does not own the HICON. The clone gives the caller an icon that
            // stays valid after the handle is destroyed in the finally block.
            return (Icon)Icon.FromHandle(hIcon).Clone();   // ownership transfer to caller
        }
        finally
        {
            // uvolnění HICON — jinak leak při vytvoření _iconRunning/_iconStopped/...; user32 je jen ve Windows
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Teardown order: the timer stops first so no tick runs mid-teardown, the monitor goes before
    /// the client it uses, and the tray goes before the icons it may still display.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updateCheckTimer?.Stop();
            _updateCheckTimer?.Dispose();
            _monitor.Dispose();
            _client.Dispose();
            _tray.Dispose();
            _iconRunning.Dispose();
            _iconStopped.Dispose();
            _iconStarting.Dispose();
            _iconInactive.Dispose();
        }
        base.Dispose(disposing);
    }
}
