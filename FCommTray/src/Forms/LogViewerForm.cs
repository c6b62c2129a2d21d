/*
 * Shows the end of the service log in a coloured read-only view, lets the user switch a timed
 * diagnostics mode on or off, and emails a zip of local log files to support. When the form loads,
 * LoadAsync fetches the chosen number of lines and colours each one through ClassifyLine, and then
 * the diagnostics button is set from the status the client reports. The line count is stored in
 * TraySettings whenever it changes and again on close. Sending asks for a contact address, builds
 * the zip on a worker thread, writes the subject and body, and passes everything to
 * SupportMailSender. The _sending and _diagBusy flags stop a second click from starting while one
 * is still running.
 */
namespace FCommTray.Forms;

public sealed class LogViewerForm : Form
{
    private readonly FCommApiClient _client;
    private readonly TraySettings _settings;
    private readonly RichTextBox _rtb;
    private readonly NumericUpDown _numLines;
    private readonly Label _lblStatus;
    private readonly Button _btnSend;
    private readonly Button _btnDiag;
    /// <summary>
    /// Both fonts are created once and shared by every line written in LoadAsync, so no font object
    /// is made per line.
    /// </summary>
    private readonly System.Drawing.Font _fontRegular = new("Consolas", 9f);
    private readonly System.Drawing.Font _fontBold    = new("Consolas", 9f, System.Drawing.FontStyle.Bold);
    /// <summary>
    /// Set while a send is in progress, so repeated clicks on the send button are ignored.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Set while the diagnostics toggle is in progress, so a second toggle cannot overlap the
    /// first.
    /// </summary>
    private bool _diagBusy;

    public LogViewerForm(FCommApiClient client)
    {
        _client = client;
        _settings = TraySettings.Load();
        Text          = "FComm – log";
        Size          = new System.Drawing.Size(900, 550);
        MinimumSize   = new System.Drawing.Size(600, 350);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;

        // Panel nahoře s ovládáním
        var panel = new Panel { Dock = DockStyle.Top, Height = 38 };

        var lblLines = new Label { Text = "Řádků:", AutoSize = true, Top = 11, Left = 10 };
        _numLines = new NumericUpDown
        {
            Minimum = 50, Maximum = 2000,
            Width = 70, Top = 7, Left = 60
        };
        // Clamps the saved count into the control's 50–2000 range, because assigning an
        // out-of-range Value would throw; for example, a saved 5000 becomes 2000 and a saved 10
        // becomes 50.
        _numLines.Value = Math.Min(Math.Max(_settings.LogViewerLines, (int)_numLines.Minimum), (int)_numLines.Maximum);
        _numLines.ValueChanged += (_, _) => SaveLines();

        var btnRefresh = new Button { Text = "Obnovit", Width = 80, Height = 26, Top = 6, Left = 140 };
        btnRefresh.Click += async (_, _) => await LoadAsync();

        _btnSend = new Button { Text = "Odeslat log na podporu", Width = 170, Height = 26, Top = 6, Left = 230 };
        _btnSend.Click += async (_, _) => await SendLogAsync();

        _btnDiag = new Button { Text = "Diagnostika: …", Width = 190, Height = 26, Top = 6, Left = 410 };
        _btnDiag.Click += async (_, _) => await ToggleDiagnosticsAsync();

        panel.Controls.AddRange(new Control[] { lblLines, _numLines, btnRefresh, _btnSend, _btnDiag });

        // RichTextBox pro barevný log
        _rtb = new RichTextBox
        {
            Dock       = DockStyle.Fill,
            ReadOnly   = true,
            BackColor  = System.Drawing.Color.FromArgb(20, 20, 20),
            ForeColor  = System.Drawing.Color.FromArgb(220, 220, 220),
            Font       = new System.Drawing.Font("Consolas", 9f),
            WordWrap   = false,
            ScrollBars = RichTextBoxScrollBars.Both
        };

        // Status bar dole
        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 28 };
        _lblStatus    = new Label { AutoSize = true, Top = 6, Left = 10, ForeColor = System.Drawing.Color.Gray };
        statusBar.Controls.Add(_lblStatus);

        Controls.AddRange(new Control[] { _rtb, statusBar, panel });

        // The log is loaded first and the diagnostics status second, so the button shows "…" until
        // its status arrives.
        Load += async (_, _) =>
        {
            await LoadAsync();
            await RefreshDiagnosticsButtonAsync();
        };

        FormClosing += (_, _) =>
        {
            // Validate commits a number that is still being typed in the NumericUpDown, so
            // SaveLines stores that number and not the previous Value.
            Validate();
            SaveLines();
        };
    }

    private void SaveLines()
    {
        int current = (int)_numLines.Value;
        // Skips the write when the value matches the stored one, which avoids saving the settings
        // twice when the close handler follows a change.
        if (current == _settings.LogViewerLines) return;
        _settings.LogViewerLines = current;
        _settings.Save();
    }

    private async Task RefreshDiagnosticsButtonAsync()
    {
        var status = await _client.GetDiagnosticsStatusAsync();
        // A null status means the client returned no answer, so the button is disabled and shows
        // "?".
        if (status is null)
        {
            _btnDiag.Text = "Diagnostika: ?";
            _btnDiag.Enabled = false;
            return;
        }
        _btnDiag.Enabled = true;
        // Shows the end time only when diagnostics are enabled and carry an end time; the end time
        // is converted from UTC to local time and shown as HH:mm.
        _btnDiag.Text = status.Enabled && status.EnabledUntilUtc is { } until
            ? $"Diagnostika: ZAPNUTA do {until.ToLocalTime():HH:mm}"
            : "Diagnostika: Zapnout (60 min)";
    }

    private async Task ToggleDiagnosticsAsync()
    {
        if (_diagBusy) return;
        _diagBusy = true;
        _btnDiag.Enabled = false;
        try
        {
            // The current state is read again just before toggling, so the action follows the
            // service and not the button text.
            var status = await _client.GetDiagnosticsStatusAsync();
            // The ?? is evaluated before the conditional, so a null status counts as disabled and
            // leads to enabling for 60 minutes.
            bool ok = status?.Enabled ?? false
                ? await _client.DisableDiagnosticsAsync()
                : await _client.EnableDiagnosticsAsync(60);
            if (!ok)
                MessageBox.Show(this, "fcomm neodpovídá – zkontrolujte, zda běží.",
                    "Diagnostický mód", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The button is refreshed after both success and failure so its text matches the
            // service again.
            await RefreshDiagnosticsButtonAsync();
        }
        finally
        {
            // The finally block clears the busy flag and re-enables the button even if a client
            // call throws.
            _diagBusy = false;
            _btnDiag.Enabled = true;
        }
    }

    private async Task LoadAsync()
    {
        string[] lines = await _client.GetLogAsync((int)_numLines.Value);

        // An empty result shows a placeholder and returns early, so the old text and the colouring
        // loop are skipped.
        if (lines.Length == 0)
        {
            _rtb.Text = "(žádné záznamy)";
            _lblStatus.Text = "Log je prázdný.";
            return;
        }

        _rtb.SuspendLayout();
        _rtb.Clear();

        foreach (string line in lines)
        {
            var (color, bold) = ClassifyLine(line);
            // The colour and font are set before each AppendText; the caret sits at the end of the
            // text, so the formatting applies to the appended line.
            _rtb.SelectionColor = color;
            // The form's two fonts are shared by all lines; bold is chosen per line by ClassifyLine.
            _rtb.SelectionFont  = bold ? _fontBold : _fontRegular;
            _rtb.AppendText(line + "\n");
        }

        // Moves the caret to the end and scrolls there, so the newest lines are visible.
        _rtb.SelectionStart = _rtb.TextLength;
        _rtb.ScrollToCaret();
        _rtb.ResumeLayout();

        _lblStatus.Text = $"{lines.Length} řádků · načteno {DateTime.Now:HH:mm:ss}  (Ctrl+A, Ctrl+C pro kopírování)";
    }
    private const string MailFrom = "sender@vendor.example";
    private const string MailTo   = "support@vendor.example";

    private async Task SendLogAsync()
    {
        if (_sending) return;

        // The dialog runs before any state changes, so cancelling leaves the button, the status
        // and the flags untouched.
        if (!TryAskUserEmail(out string contactEmail)) return;

        _sending = true;
        _btnSend.Enabled = false;
        // Kept so that a failed send can restore the earlier status text.
        string prevStatus = _lblStatus.Text;
        _lblStatus.Text = "Připravuji a odesílám log…";
        UseWaitCursor = true;

        try
        {
            // Sbírání souborů + komprese na pozadí (file I/O)
            var (zipBytes, attached, missing) = await Task.Run(BuildDiagnosticZip).ConfigureAwait(true);

            // When nothing could be attached, a warning shows the expected data folder and no mail
            // is sent.
            if (zipBytes.Length == 0 || attached.Count == 0)
            {
                MessageBox.Show(this,
                    "Nebyly nalezeny žádné soubory k odeslání.\n\n" +
                    "Očekávané umístění:\n" + FComm.Session.FCommInstance.UserDataDir,
                    "Odeslat log na podporu",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string trayVer = System.Reflection.Assembly.GetExecutingAssembly()
                                 .GetName().Version?.ToString() ?? "?";
            // Builds the log number from the day of the year and the time; for example, 1 February
            // at 14:05 gives day 32 and "1405", which makes "#321405".
            string subject = $"FComm - log #{DateTime.Now.DayOfYear}{DateTime.Now:HHmm} - {Environment.MachineName}";
            var body = new System.Text.StringBuilder();
            body.AppendLine("Diagnostický balíček z FComm.");
            body.AppendLine();
            body.AppendLine($"Kontakt: {contactEmail}");
            body.AppendLine($"Počítač: {Environment.MachineName}");
            body.AppendLine($"Uživatel: {Environment.UserName}");
            body.AppendLine($"OS: {Environment.OSVersion}");
            body.AppendLine($"FCommTray verze: {trayVer}");
            body.AppendLine($"Složka: {FComm.Session.FCommInstance.UserDataDir} (session {FComm.Session.FCommInstance.CurrentSessionId})");
            body.AppendLine();
            body.AppendLine("Přiložené soubory:");
            // Lists every attached entry, including the files found in the diagnostics folder.
            foreach (string f in attached) body.AppendLine(" - " + f);
            // The "Nenalezeno" section appears only when files were missing or could not be read.
            if (missing.Count > 0)
            {
                body.AppendLine();
                body.AppendLine("Nenalezeno:");
                foreach (string f in missing) body.AppendLine(" - " + f);
            }
            body.AppendLine();
            body.AppendLine($"[Ver:{trayVer}]");
            string zipName = $"FComm-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip";

            // The contact address is passed as both the first and the last argument, and the
            // recipient is the fixed MailTo constant.
            await SupportMailSender.SendMailAsync(
                contactEmail,
                MailTo,
                subject,
                body.ToString(),
                zipName,
                zipBytes,
                contactEmail).ConfigureAwait(true);

            _lblStatus.Text = $"Log odeslán · {DateTime.Now:HH:mm:ss}";
            MessageBox.Show(this, "Log byl odeslán.", "Odeslat log na podporu",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure while building or sending restores the earlier status and shows the
            // exception message.
            _lblStatus.Text = prevStatus;
            MessageBox.Show(this, $"Nepodařilo se odeslat log:\n\n{ex.Message}",
                "Odeslat log na podporu", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            _btnSend.Enabled = true;
            _sending = false;
        }
    }

    /// <summary>
    /// Dialog pro zadání kontaktního e-mailu; neplatná nebo prázdná adresa se nahradí výchozí.
    /// </summary>
    private bool TryAskUserEmail(out string contactEmail)
    {
        // The fallback is assigned first, so the out parameter always has a value, even on the
        // cancel path.
        contactEmail = MailFrom;
        using var dlg = new Form
        {
            Text            = "Odeslat log na podporu",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MinimizeBox     = false,
            MaximizeBox     = false,
            ShowInTaskbar   = false,
            ClientSize      = new System.Drawing.Size(420, 150),
            Font            = System.Drawing.SystemFonts.MessageBoxFont
        };

        var lbl = new Label
        {
            Left = 12, Top = 12, Width = 396, Height = 40,
            Text = "Zadejte svůj e-mail (pro odpověď podpory).\nNeplatný nebo prázdný = " + MailFrom
        };
        var txt = new TextBox { Left = 12, Top = 58, Width = 396, Height = 23 };
        var ok  = new Button { Text = "Odeslat", DialogResult = DialogResult.OK, Left = 232, Top = 100, Width = 85, Height = 28 };
        var cancel = new Button { Text = "Storno", DialogResult = DialogResult.Cancel, Left = 323, Top = 100, Width = 85, Height = 28 };
        dlg.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;

        if (dlg.ShowDialog(this) != DialogResult.OK) return false;

        string typed = (txt.Text ?? "").Trim();
        // A typed value that is not valid, including an empty one, falls back to MailFrom, while
        // the method still returns true.
        contactEmail = IsValidEmail(typed) ? typed : MailFrom;
        return true;
    }

    private static bool IsValidEmail(string email)
    {
        // Rejects blank input and anything longer than 254 characters before parsing.
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254) return false;
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            // MailAddress also accepts forms with a display name, so the parsed Address must equal
            // the whole input. A dot is also required, which rejects "a@b", and spaces are not
            // allowed.
            return string.Equals(addr.Address, email, StringComparison.OrdinalIgnoreCase)
                   && email.Contains('.') && !email.Contains(' ');
        }
        catch { return false; }
    }

    /// <summary>
    /// Posbírá logy, errorlogy, Rotated a diagnostics v zip archivu.
    /// Jde o blokující I/O.
    /// </summary>
    private static (byte[] Zip, List<string> Attached, List<string> Missing) BuildDiagnosticZip()
    {
        int sid = FComm.Session.FCommInstance.CurrentSessionId;
        string log  = FComm.Session.FCommInstance.LogFilePath(sid);
        string err  = FComm.Session.FCommInstance.ErrorLogFilePath(sid);
        string clientErr = Path.Combine(FComm.Session.FCommInstance.LogDir, "fcomm_client_errors.log");
        string diag = FComm.Session.FCommInstance.DiagnosticsDir;

        (string Path, string ZipName)[] sources = {
            (log,    Path.GetFileName(log)),
            (log  + ".1", Path.GetFileName(log)  + ".1"),
            (err,    Path.GetFileName(err)),
            (err  + ".1", Path.GetFileName(err)  + ".1"),
            (clientErr,  Path.GetFileName(clientErr)),
            (FComm.Session.FCommInstance.MachineConfigIniPath,
                    "FComm.ini")
        };

        var attached = new List<string>();
        var missing  = new List<string>();
        using var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream stays usable. The archive must be disposed, which
        // ends this block, before ToArray, because disposal writes the zip's closing directory.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            foreach (var (path, zipName) in sources)
            {
                // A rotated ".1" file may not exist at all, so its absence is not reported as
                // missing.
                bool rotated = zipName.EndsWith(".1", StringComparison.Ordinal);
                if (!File.Exists(path))
                {
                    if (!rotated) missing.Add(zipName);
                    continue;
                }
                try
                {
                    // FileShare.ReadWrite lets the code read files that another process still has
                    // open for writing.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var entry = zip.CreateEntry(zipName, System.IO.Compression.CompressionLevel.Optimal).Open();
                    fs.CopyTo(entry);
                    attached.Add(zipName);
                }
                catch (Exception ex)
                {
                    // A file that exists but cannot be read is reported as missing, with the
                    // exception message.
                    missing.Add(zipName + " (" + ex.Message + ")");
                }
            }

            // The diagnostics folder is added to the same archive before it is closed.
            AddDiagnosticsFolder(zip, diag, attached);
        }
        return (ms.ToArray(), attached, missing);
    }

    private static void AddDiagnosticsFolder(System.IO.Compression.ZipArchive zip,
                                             string diagnosticsDir, List<string> attached)
    {
        // A missing diagnostics folder adds nothing and is not reported.
        if (!Directory.Exists(diagnosticsDir)) return;
        foreach (var file in Directory.GetFiles(diagnosticsDir, "*", SearchOption.AllDirectories))
        {
            try
            {
                // Builds a path relative to the folder under "diagnostics/" with forward slashes;
                // for example, folder C:\d and file C:\d\sub\x.txt give "diagnostics/sub/x.txt".
                string rel = "diagnostics/" + file.Substring(diagnosticsDir.Length).TrimStart('/', '\\').Replace('\\', '/');
                using var fs    = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var entry = zip.CreateEntry(rel, System.IO.Compression.CompressionLevel.Optimal).Open();
                fs.CopyTo(entry);
                attached.Add(rel);
            }
            catch { /* přeskočit soubory, které se nedaří přečíst */ }
        }
    }

    private static (System.Drawing.Color color, bool bold) ClassifyLine(string line)
    {
        // The checks run in order and the first match wins, so a line that holds both "[WRN]" and
        // "[ERR]" shows as a bold red error. A line without any tag is shown in grey.
        if (line.Contains("[ERR]") || line.Contains("[CRT]"))
            return (System.Drawing.Color.FromArgb(255, 100, 100), true);
        if (line.Contains("[WRN]"))
            return (System.Drawing.Color.FromArgb(255, 200,  80), false);
        if (line.Contains("[INF]"))
            return (System.Drawing.Color.FromArgb(180, 230, 180), false);
        return (System.Drawing.Color.FromArgb(160, 160, 160), false);
    }
}
