/*
 * Shows a window listing submissions from the API client, reloaded every 10 seconds, on the Load
 * event and from the refresh button, with each row coloured by state. LoadAsync rebuilds the whole
 * list on each refresh. Each row's Tag holds its submission id and the error text prebuilt by
 * FormatErrorText. The footer hint label shows the hovered row's text first and the selected row's
 * text otherwise. The selection survives a rebuild because its id is kept in _selectedId and
 * matched again after the items are re-added.
 */
using System.Linq;

namespace FCommTray.Forms;

/// <summary>
/// Přehled CSSZ podání s pollováním stavů.
/// Terminální chybové stavy (Rejected / Error / Timeout) zvýrazněny a u vybraného
/// (nebo najetého) řádku je zobrazen odpovídající chybový text.
/// </summary>
public sealed class CsszStatusForm : Form
{
    private readonly FCommApiClient _client;
    private readonly ListView _list;
    private readonly Label _lblStatus;
    private readonly Label _lblHint;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Error text of the row under the pointer, or null when the pointer is not over a row that has
    /// text; while it is set, it wins over the selection in the hint label.
    /// </summary>
    private string? _hoverTip;
    /// <summary>
    /// Submission id of the selected row, remembered so LoadAsync can reselect the same row after
    /// Items.Clear drops the selection.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// Index of the row last seen under the pointer, with -1 for none, so OnListMouseMove skips
    /// rows it has already handled.
    /// </summary>
    private int _hoverItemIndex = -1;

    public CsszStatusForm(FCommApiClient client)
    {
        _client = client;
        Text = "ČSSZ podání – přehled";
        Size = new Size(1100, 480);
        MinimumSize = new Size(800, 340);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HideSelection = false,
            ShowItemToolTips = false,
            Font = new Font("Segoe UI", 9)
        };
        // Built-in item tooltips are off; row text goes to _lblHint through these handlers
        // instead.
        _list.MouseMove += OnListMouseMove;
        _list.MouseLeave += (_, _) => ClearHoverHint();
        _list.SelectedIndexChanged += (_, _) => ShowSelectedHint();
        _list.Columns.Add("Typ", 120);
        _list.Columns.Add("VS", 90);
        _list.Columns.Add("Stav", 140);
        _list.Columns.Add("Prostředí", 80);
        _list.Columns.Add("Vytvořeno", 140);
        _list.Columns.Add("Dokončeno", 140);
        _list.Columns.Add("Převzato FA", 140);
        _list.Columns.Add("Další poll", 130);
        _list.Columns.Add("ID", 200);

        _lblStatus = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.Gray
        };

        _lblHint = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            ForeColor = Color.FromArgb(120, 40, 40),
            Font = new Font("Segoe UI", 8.5f),
            UseMnemonic = false
        };

        var btnRefresh = new Button
        {
            Text = "Obnovit",
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 2, 0, 2),
            AutoSize = false
        };
        btnRefresh.Click += async (_, _) => await LoadAsync();

        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 80,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(10, 6, 10, 6)
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The first column takes the remaining width and the second is a fixed 100 px for the
        // button; row 0 is the 32 px status line and row 1 holds the hint label spanning both
        // columns.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        footer.Controls.Add(_lblStatus, 0, 0);
        footer.Controls.Add(btnRefresh, 1, 0);
        footer.Controls.Add(_lblHint, 0, 1);
        footer.SetColumnSpan(_lblHint, 2);

        Controls.AddRange(new Control[] { _list, footer });

        // A WinForms timer raises Tick on the UI thread, so LoadAsync can touch the controls
        // directly; it is stopped when the form closes.
        _timer = new System.Windows.Forms.Timer { Interval = 10000 };
        _timer.Tick += async (_, _) => await LoadAsync();
        _timer.Start();

        Load += async (_, _) => await LoadAsync();
        FormClosed += (_, _) => _timer.Stop();
    }

    private async Task LoadAsync()
    {
        var subs = await _client.GetSubmissionsAsync();
        // The remembered id is preferred, with the live selection as a fallback, because the list
        // is cleared below.
        var selectedId = _selectedId ?? (_list.SelectedItems.Count > 0
            ? (_list.SelectedItems[0].Tag as RowTag)?.SubmissionId
            : null);

        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (var s in subs)
            {
                // Done counts as terminal here, so a finished submission with no
                // DeliveredToClientAt also gets the suffix and the yellow background, which
                // overrides the state colour; e.g. "Error" with no delivery shows "Error · k
                // převzetí FA" in yellow.
                var needsReceipt = IsTerminal(s.State) && s.DeliveredToClientAt == null;
                var stateText = needsReceipt ? $"{s.State} · k převzetí FA" : s.State;
                var item = new ListViewItem(s.ClassName);
                item.SubItems.Add(s.VS);
                item.SubItems.Add(stateText);
                item.SubItems.Add(s.Mode);
                // Timestamps are shown in local time, and a missing value shows "—".
                item.SubItems.Add(s.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                item.SubItems.Add(s.CompletedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") ?? "—");
                item.SubItems.Add(s.DeliveredToClientAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") ?? "—");
                item.SubItems.Add(s.NextPollAt?.ToLocalTime().ToString("HH:mm:ss") ?? "—");
                item.SubItems.Add(s.SubmissionId);
                // The tag is rebuilt on every refresh, so the hint follows the latest FinalResult.
                item.Tag = new RowTag(s.SubmissionId, FormatErrorText(s));
                item.BackColor = needsReceipt
                    ? Color.FromArgb(255, 248, 180)
                    : s.State switch
                    {
                        "Done" => Color.FromArgb(220, 255, 220),
                        "Rejected" => Color.FromArgb(255, 230, 220),
                        "Error" => Color.FromArgb(255, 220, 220),
                        "Timeout" => Color.FromArgb(255, 245, 210),
                        _ => SystemColors.Window
                    };
                _list.Items.Add(item);

                if (selectedId != null && s.SubmissionId == selectedId)
                    item.Selected = true;
            }
        }
        finally
        {
            _list.EndUpdate();
        }

        // The ready count uses the same rule as needsReceipt above.
        var pending = subs.Count(s => s.State == "Pending" || s.State == "Processing");
        var ready = subs.Count(s => IsTerminal(s.State) && s.DeliveredToClientAt == null);
        _lblStatus.Text = subs.Count == 0
            ? "Žádná sledovaná podání."
            : $"{subs.Count} podání celkem · {pending} čekající · {ready} k převzetí FA · obnoveno {DateTime.Now:HH:mm:ss}";

        // The old hover index pointed into the previous items, so hover is reset and the hint is
        // recomputed from the selection until the mouse moves again.
        _hoverItemIndex = -1;
        _hoverTip = null;
        ShowSelectedHint();
    }

    private void OnListMouseMove(object? sender, MouseEventArgs e)
    {
        var hit = _list.HitTest(e.Location);
        // An empty area of the list gives index -1, the same value as "no row".
        var index = hit.Item?.Index ?? -1;
        if (index == _hoverItemIndex)
            return;

        _hoverItemIndex = index;
        _hoverTip = (hit.Item?.Tag as RowTag)?.Tip;
        SetHintText(_hoverTip);
        // A row without error text leaves the label untouched in SetHintText, so the selection's
        // hint is restored instead.
        if (_hoverTip == null)
            ShowSelectedHint();
    }

    private void ClearHoverHint()
    {
        _hoverItemIndex = -1;
        _hoverTip = null;
        ShowSelectedHint();
    }

    private void ShowSelectedHint()
    {
        // A hover tip takes priority over the selection; the selected row's text is shown only
        // once hover is cleared, but the selection is remembered for the next refresh.
        if (_hoverTip != null)
        {
            // Even while hover wins, the selection is recorded so that a refresh restores it.
            _selectedId = (_list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as RowTag : null)?.SubmissionId;
            return;
        }

        if (_list.SelectedItems.Count == 0)
        {
            // Forgetting the id here keeps the next refresh from reselecting a row the user
            // deselected.
            _selectedId = null;
            SetHintText(null);
            _lblHint.Text = "Najetím nebo výběrem řádku Rejected / Error se zde zobrazí text chyby z ČSSZ.";
            return;
        }

        var tag = _list.SelectedItems[0].Tag as RowTag;
        _selectedId = tag?.SubmissionId;
        if (string.IsNullOrEmpty(tag?.Tip))
        {
            _lblHint.Text = "Pro tento stav ČSSZ neposlala chybovou hlášku (typicky Done / Processing).";
            return;
        }

        // Here tag is non-null, because a null tag would have made Tip empty and returned above.
        SetHintText(tag.Tip);
    }

    private void SetHintText(string? tip)
    {
        // Null or empty input leaves the label as it is; callers that need other text set it
        // themselves afterwards.
        if (string.IsNullOrEmpty(tip))
            return;
        // Multi-line text from FormatErrorText is flattened onto the label's single line.
        _lblHint.Text = tip.Replace(Environment.NewLine, "  ·  ");
    }

    private static bool IsTerminal(string state)
        => state == "Done" || state == "Rejected" || state == "Error" || state == "Timeout";

    /// <summary>
    /// Builds the hint only for Rejected, Error and Timeout, joining with newlines a header line
    /// (code · type · raiser), the message, and up to 8 form-error lines, then capping the result
    /// at 1000 characters.
    /// </summary>
    internal static string? FormatErrorText(SubmissionInfo s)
    {
        if (!(s.State == "Rejected" || s.State == "Error" || s.State == "Timeout"))
            return null;

        var fr = s.FinalResult;
        var parts = new List<string>();

        // ErrorNumber wins over MainErrorNumber whenever it holds non-whitespace text.
        var code = FirstNonEmpty(fr?.ErrorNumber, fr?.MainErrorNumber);
        var type = fr?.ErrorType;
        var raisedBy = fr?.ErrorRaisedBy;
        // Blank parts are dropped; e.g. code "123" with no type and raiser "X" gives "123 · X".
        var header = string.Join(" · ", new[] { code, type, raisedBy }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (header.Length > 0)
            parts.Add(header);

        var message = FirstNonEmpty(fr?.ErrorText, fr?.MainErrorMessage);
        if (!string.IsNullOrWhiteSpace(message))
            parts.Add(message.Trim());

        if (fr?.FormErrors is { Count: > 0 })
        {
            foreach (var fe in fr.FormErrors.Take(8))
            {
                var feText = string.Join(" · ", new[] { fe.ErrorCode, fe.ErrorText }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                if (feText.Length > 0)
                    parts.Add(feText);
            }
        }

        // Rejected without any details still gets a fixed message, while Error or Timeout without
        // details return null and the hint falls back to the generic no-message text.
        if (parts.Count == 0)
            return s.State == "Rejected"
                ? "ČSSZ podání odmítnuto (podrobný text chyby není k dispozici)."
                : null;

        var joined = string.Join(Environment.NewLine, parts);
        // For example, a 1200-character result becomes its first 1000 characters plus "…".
        if (joined.Length > 1000)
            joined = joined[..1000] + "…";
        return joined;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed, or null when there is
    /// none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }
        return null;
    }

    /// <summary>
    /// Row payload: the id used to restore the selection, and the precomputed hint text, which is
    /// null for states that have none.
    /// </summary>
    private sealed record RowTag(string SubmissionId, string? Tip);
}
