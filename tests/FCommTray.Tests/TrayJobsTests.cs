/*
 * Drives the tray's client, monitor and forms against real FComm server processes started through
 * the shared fixture. Start records each server so Dispose can stop it, close every open form,
 * delete the state file and rewrite the default FComm.ini, which leaves the shared data directory
 * ready for the next test. Tests observe results by polling with TrayFixture.Wait. Several tests
 * also rewrite files the server reads, such as the state file, the submission store and the INI,
 * to move it between steps.
 */
using System.IO.Compression;
using System.Text;
using FComm.Session;
using FComm.Update;
using FCommTray.Forms;

namespace FCommTray.Tests;

/// <summary>
/// Sharing the "tray" collection gives every test one fixture, and xUnit runs the tests of a
/// collection one after another, which these need because they share the same files.
/// </summary>
[Collection("tray")]
public sealed class TrayJobsTests(TrayFixture fixture) : IDisposable
{
    private readonly List<System.Diagnostics.Process> _servers = [];

    private System.Diagnostics.Process Start()
    {
        var server = fixture.StartServer();
        _servers.Add(server);
        return server;
    }

    public void Dispose()
    {
        foreach (var server in _servers) TrayFixture.Stop(server);
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
        File.Delete(FCommInstance.CurrentStateFilePath);
        fixture.WriteIni();
    }

    /// <summary>
    /// Searches depth-first: a direct child of type T is taken if present, otherwise each child's
    /// subtree is searched in order.
    /// </summary>
    private static T Find<T>(Control root) where T : Control =>
        root.Controls.OfType<T>().FirstOrDefault() ?? root.Controls.Cast<Control>().Select(Find<T>).First(c => c != null);

    [Fact]
    public void Monitor_shows_running_stopped_and_inactive()
    {
        using var client = new FCommApiClient();
        using var monitor = new FCommMonitor(client);
        monitor.Start();
        TrayFixture.Wait(() => monitor.State == FCommState.Stopped, 10, "no server: stopped");

        Start();
        TrayFixture.Wait(() => monitor.State == FCommState.Running, 20, "server found through the runtime file");
        Assert.Equal(FCommRuntimeInfo.TryRead(FCommInstance.CurrentRuntimeFilePath)!.Port, monitor.Port);
        // The server has only just started, so its uptime rounds down to zero minutes.
        Assert.Equal("0m", monitor.UptimeText());

        TrayFixture.Stop(_servers[0]);
        // Stop has already deleted the runtime file. With an empty state file written, the monitor
        // must report Inactive rather than Stopped.
        File.WriteAllText(FCommInstance.CurrentStateFilePath, "{}");
        TrayFixture.Wait(() => monitor.State == FCommState.Inactive, 20, "state file: ended after inactivity");
    }

    [Fact]
    public void Shutdown_stops_the_server()
    {
        var server = Start();
        using var client = new FCommApiClient();
        Assert.NotNull(client.ReadRuntime());
        Assert.True(client.ShutdownAsync().GetAwaiter().GetResult());
        // A successful shutdown request must end the process within 15 s and leave no runtime file
        // for ReadRuntime to find.
        Assert.True(server.WaitForExit(15000));
        Assert.Null(client.ReadRuntime());
    }

    [Fact]
    public void Cssz_window_lists_submissions_and_a_finished_one_raises_the_event_once()
    {
        var store = Path.Combine(FCommInstance.UserDataDir, "cssz", "cssz_submissions.json");
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        // The store is written before the server starts and holds one finished (Rejected)
        // submission and one Pending submission.
        File.WriteAllText(store, Store(("hotovo", "Rejected"), ("ceka", "Pending")));
        Start();

        using var client = new FCommApiClient();
        using var monitor = new FCommMonitor(client);
        var completed = new List<string>();
        monitor.SubmissionCompleted += s => completed.Add(s.SubmissionId);
        var awaiting = -1;
        monitor.AwaitingFaCsszCountChanged += n => awaiting = n;
        monitor.Start();
        // The first poll only records the existing states: the awaiting count of 1 arrives, and no
        // completion is raised for the submission that was already Rejected.
        TrayFixture.Wait(() => awaiting == 1, 20, "first poll seeds the states");

        using var form = new CsszStatusForm(client);
        form.Show();
        var list = Find<ListView>(form);
        TrayFixture.Wait(() => list.Items.Count == 2, 20, "the window lists /cssz/submissions");
        // Sub-item 8 holds the submission id. Selecting the rejected row shows its main error
        // number and message joined by a middle dot.
        list.Items.Cast<ListViewItem>().Single(i => i.SubItems[8].Text == "hotovo").Selected = true;
        Assert.Contains(form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Label>()), l => l.Text == "3  ·  Neznámý typ formuláře");
        Assert.Empty(completed);

        // Moving the Pending submission to Done must raise SubmissionCompleted for that submission
        // alone.
        File.WriteAllText(store, Store(("hotovo", "Rejected"), ("ceka", "Done")));
        TrayFixture.Wait(() => completed.Count == 1, 20, "the finished submission is announced");
        var later = DateTime.Now.AddSeconds(4);
        // Waiting past a later poll, at least 4 s on, checks that the completion is not raised a
        // second time.
        TrayFixture.Wait(() => DateTime.Now > later && awaiting == 2, 20, "next poll");
        Assert.Equal(new[] { "ceka" }, completed.ToArray());
    }

    private static string Store(params (string Id, string State)[] submissions)
    {
        // Revision comes from the current tick count, so each rewrite of the store carries a new
        // value. For example, Store(("ceka", "Pending")) gives one entry keyed "ceka" with
        // CompletedAt null. Any other state also gets a CompletedAt and a FinalResult with main
        // error 3.
        var sb = new StringBuilder("{\"Revision\":" + DateTime.UtcNow.Ticks + ",\"Submissions\":{");
        sb.Append(string.Join(",", submissions.Select(s =>
            $"\"{s.Id}\":{{\"SubmissionId\":\"{s.Id}\",\"CorrelationId\":\"C-{s.Id}\",\"ClassName\":\"CSSZ_PVPOJ\",\"VS\":\"1234\"," +
            $"\"Mode\":\"Test\",\"State\":\"{s.State}\",\"CreatedAt\":\"2026-12-01T08:00:00Z\",\"NextPollAt\":\"2099-01-01T00:00:00Z\"," +
            (s.State != "Pending"
                ? $"\"CompletedAt\":\"2026-12-01T08:05:00Z\",\"FinalResult\":{{\"SubmissionId\":\"{s.Id}\",\"CorrelationId\":\"C-{s.Id}\",\"State\":\"{s.State}\",\"IsSuccess\":false,\"ErrorCount\":1,\"MainErrorNumber\":\"3\",\"MainErrorMessage\":\"Neznámý typ formuláře\"}}"
                : "\"CompletedAt\":null") + "}")));
        return sb.Append("}}").ToString();
    }

    [Fact]
    public void Log_window_shows_the_log_toggles_diagnostics_and_sends_the_zip_to_support()
    {
        Start();
        using var client = new FCommApiClient();
        client.ReadRuntime();
        using var form = new LogViewerForm(client);
        form.Show();
        var log = Find<RichTextBox>(form);
        TrayFixture.Wait(() => log.Text.Contains("fcomm"), 20, "/admin/log in the window");

        // Buttons are searched for on the form itself and one container level below it.
        var diag = form.Controls.OfType<Button>().Concat(form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()))
            .First(b => b.Text.StartsWith("Diagnostika"));
        // The button text ends with an ellipsis until the diagnostics state is known, so clicking
        // earlier would toggle an unknown state.
        TrayFixture.Wait(() => !diag.Text.EndsWith("…"), 20, "diagnostics state");
        diag.PerformClick();
        // Off the UI thread: the form's synchronization context would wait for this one.
        DiagnosticsStatusResponse? Status() => Task.Run(client.GetDiagnosticsStatusAsync).Result;
        TrayFixture.Wait(() => Status()?.Enabled == true, 20, "diagnostics on");
        Assert.EndsWith("diagnostics", Status()!.Directory);

        // The contact dialog gets an invalid address (falls back to the default sender); the
        // confirmation box is closed.
        var mailDir = Path.Combine(fixture.StubDir, "mail");
        // Counting the existing mails first means messages left from earlier runs in the same
        // directory cannot satisfy the wait.
        var before = Directory.Exists(mailDir) ? Directory.GetFiles(mailDir, "*.eml").Length : 0;
        using var answer = new System.Windows.Forms.Timer { Interval = 200 };
        answer.Tick += (_, _) =>
        {
            // Every open form except the log window is treated as a dialog. Its first text box
            // gets the invalid address, then OK is clicked, or the dialog is closed if it has no
            // OK button.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
            {
                var box = dialog.Controls.OfType<TextBox>().FirstOrDefault();
                if (box != null) box.Text = "neplatna-adresa";
                var ok = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK);
                if (ok != null) ok.PerformClick(); else dialog.Close();
            }
        };
        answer.Start();
        form.Controls.OfType<Button>().Concat(form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()))
            .First(b => b.Text == "Odeslat log na podporu").PerformClick();
        TrayFixture.Wait(() => Directory.Exists(mailDir) && Directory.GetFiles(mailDir, "*.eml").Length > before, 30, "the support mail arrives");
        answer.Stop();

        // The last file by name is taken as the mail just sent.
        var mail = Directory.GetFiles(mailDir, "*.eml").OrderBy(f => f).Last();
        var text = File.ReadAllText(mail);
        // The sender header must show the default address in place of the invalid one. The message
        // must also name the support recipient and a zip attachment.
        Assert.Contains("From: sender@vendor.example", text);
        Assert.Contains("support@vendor.example", text);
        Assert.Contains(".zip", text);
    }

    [Fact]
    public void Start_runs_the_server_from_the_resolved_path()
    {
        var exe = FCommInstance.ResolveFCommExePath();
        // The server's binary beside the tray, as an installation has it.
        if (!File.Exists(exe))
            System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(TrayFixture.FCommDir, "FComm")}\" \"{exe}\"")!.WaitForExit();
        using var client = new FCommApiClient();
        Assert.True(client.FCommExeExists());
        Assert.True(client.StartFComm());
        TrayFixture.Wait(() => client.ReadRuntime() != null, 60, "the started server writes its runtime file");
        // The process the client started is recorded through the runtime file's pid so Dispose
        // stops it.
        _servers.Add(System.Diagnostics.Process.GetProcessById(client.CurrentRuntime!.Pid));
    }

    [Fact]
    public void Update_check_sees_stable_and_beta_and_apply_is_refused_for_a_server_install()
    {
        foreach (var (channel, version) in new[] { ("stable", "9.0.0"), ("beta", "9.1.0-beta") })
        {
            var dir = Path.Combine(fixture.StubDir, "update", channel);
            Directory.CreateDirectory(dir);
            // Update mode creates the archive if it is missing. One entry is added only to an
            // empty archive, so reruns do not add duplicates.
            using var zip = ZipFile.Open(Path.Combine(dir, $"fcomm-{version}.zip"), ZipArchiveMode.Update);
            if (zip.Entries.Count == 0) zip.CreateEntry("novinka.txt");
        }
        Start();
        using var client = new FCommApiClient();
        client.ReadRuntime();
        // The update service client must report itself unavailable in this environment.
        Assert.False(VelronixUpdateServiceClient.IsAvailable());
        var stable = client.CheckUpdateAsync("stable").GetAwaiter().GetResult()!;
        Assert.True(stable.Available);
        Assert.Equal("9.0.0", stable.LatestVersion);
        Assert.Equal("9.1.0-beta", client.CheckUpdateAsync("beta").GetAwaiter().GetResult()!.LatestVersion);

        // A server install is updated by the installer: the server refuses and the tray reports it.
        TrayFixture.Stop(_servers[0]);
        // The extra text lands in the [FComm] section, and Dispose later rewrites the INI without
        // it.
        fixture.WriteIni("ServerInstall=1");
        Start();
        // Rereading the runtime file points the client at the restarted server.
        client.ReadRuntime();
        Assert.False(client.ApplyUpdateAsync("stable").GetAwaiter().GetResult());
    }
}
