/*
 * Builds the main window in code in the constructor and keeps one WorkList as the store for all
 * QSOs. Import, clear, remove and un-mark change `_list`, save it, and then call FillChoices
 * and/or Refill. Refill runs Filtered over the list, sorts the result and stores it in `_shown`.
 * The virtual-mode grid then reads every cell, colour and selection from `_shown` by row index, so
 * `_shown` and the grid's RowCount always change together. Printing runs Selected, then
 * FilterAlreadySent, then PrintRecords, then Mark, which records the sent state through the
 * WorkList and refills. Settings are read while the window is built and written back in
 * FormClosing.
 */
using System.Diagnostics;
using SysaBex.Forms;
using SysaBex.Helpers;
using SysaBex.Models;

namespace QSLPrint;

/// <summary>
/// The window behind everything: import an ADIF, filter it (not-sent, date, band, mode, call),
/// tick the QSOs that are going in the post, and print labels, label sheets or cards for them.
/// Printing marks those QSOs "QSL Sent" - our own work list; your log is only touched through
/// the ADIF that File --> Export writes. Window place remembered.
/// </summary>
public sealed class MainForm : Form
{
    // ---- build -----------------------------------------------------
    public const string Version = "v1.0.19"; 

    /// <summary>
    /// Supplies the not-sent checkbox state, the window place, the update-check flag and the
    /// station callsign; it is saved on close and after an OK in the Settings dialog.
    /// </summary>
    private readonly AppSettings _settings = new AppSettings();
    /// <summary>
    /// All imported entries live here; the grid only shows the filtered, sorted copy in `_shown`,
    /// so every change goes to `_list.Entries` and is followed by a Refill.
    /// </summary>
    private readonly WorkList _list = new WorkList();
    /// <summary>
    /// Grid row i is `_shown[i]`: CellValueNeeded, GridCellFormatting and Selected all index it by
    /// row, so it is only replaced in Refill, right before RowCount is reset.
    /// </summary>
    private List<Entry> _shown = new List<Entry>();  // what the grid is showing, already sorted.

    private readonly DataGridView _grid = new DataGridView();
    private readonly CheckBox _chkNotSent = new CheckBox();
    private readonly DateTimePicker _dtFrom = new DateTimePicker();
    private readonly DateTimePicker _dtTo = new DateTimePicker();
    private readonly ComboBox _cboBand = new ComboBox();
    private readonly ComboBox _cboMode = new ComboBox();
    private readonly TextBox _txtCall = new TextBox();
    private readonly Label _lblCount = new Label();
    private readonly Button _btnLabels = new Button();
    private readonly Button _btnSheets = new Button();
    private readonly Button _btnCards = new Button();
    private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
    private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000 };
    /// <summary>
    /// True while FillChoices rebuilds the band and mode boxes, so the SelectedIndexChanged events
    /// raised by Clear and by setting SelectedItem do not each trigger a Refill.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Name of the column the grid is sorted on, plus its direction; starts as Date ascending,
    /// SortBy changes it and Refill applies it.
    /// </summary>
    private string _sortCol = "Date";
    private bool _sortAsc = true;

    internal string LastImportReport { get; private set; } = "";   // what the last ADIF import said (tests read this).

    public MainForm()
    {
        // Paired with ResumeLayout(false) and PerformLayout at the end of the constructor, so the
        // controls are laid out once, after all of them exist.
        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        // With a 96 DPI base, the pixel sizes below are scaled to the monitor's DPI, e.g. by 1.5
        // at 144 DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new System.Drawing.Font("Segoe UI", 9F);

        Text = "QSLPrint " + Version;
        ClientSize = new System.Drawing.Size(1100, 620);
        MinimumSize = new System.Drawing.Size(760, 420);
        // Manual, so the place chosen by LoadWindowPlace is not overridden by Windows.
        StartPosition = FormStartPosition.Manual;
        AllowDrop = true;  // ADIF files can be dragged onto the window.

        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("&File");
        // The menu calls the same methods as the buttons and the drop handler, so every import and
        // export goes through one path.
        file.DropDownItems.Add(new ToolStripMenuItem("&Import ADIF…", null, (_, _) => ImportDialog()) { ShortcutKeys = Keys.Control | Keys.O });
        file.DropDownItems.Add(new ToolStripMenuItem("&Export ADIF…", null, (_, _) => ExportDialog()) { ShortcutKeys = Keys.Control | Keys.S });
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("&Clear list…", null, (_, _) => ClearList()));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("&Settings…", null, (_, _) => OpenSettings()));
        file.DropDownItems.Add(new ToolStripMenuItem("Open the &Export folder", null, (_, _) => OpenFolder(AppSettings.ExportFolder)));
        file.DropDownItems.Add(new ToolStripMenuItem("Open the &log folder", null, (_, _) => OpenFolder(Path.GetDirectoryName(AppLogger.App.FilePath))));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (_, _) => Close()));
        var help = new ToolStripMenuItem("&Help");
        // The same updater call runs at start-up with manual: false; here the user asked for it.
        help.DropDownItems.Add(new ToolStripMenuItem("Check for &updates…", null, async (_, _) => await Updater.CheckAsync(this, _settings, manual: true)));
        help.DropDownItems.Add(new ToolStripMenuItem("QSLPrint &website", null,
            (_, _) => { try { Process.Start(new ProcessStartInfo(UpdateCheck.PageUrl) { UseShellExecute = true }); } catch { } }));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(new ToolStripMenuItem("&About…", null, (_, _) => { using var f = new AboutForm(); f.ShowDialog(this); }));
        menu.Items.Add(file);
        menu.Items.Add(help);
        MainMenuStrip = menu;

        // ---- filter bar ---------------------------------------------
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Padding = new Padding(6, 6, 6, 2)
        };
        _chkNotSent.Text = "Not sent yet"; _chkNotSent.AutoSize = true;
        // Restored from the settings (ticked by default) and written back in FormClosing.
        _chkNotSent.Checked = _settings.GetBool("main", "not_sent_only", true);
        _chkNotSent.Margin = new Padding(3, 6, 12, 3);
        _tips.Tip(_chkNotSent, "Show only QSOs whose QSL Sent is not Y yet (empty, N, R = requested, Q = queued, I = ignore).");
        foreach (var dt in new[] { _dtFrom, _dtTo })
        {
            // The same yyyy-MM-dd text form that Filtered builds from these pickers and compares
            // against the QSO dates.
            dt.Format = DateTimePickerFormat.Custom; dt.CustomFormat = "yyyy-MM-dd";
            // Unticked means that date bound is off; Filtered reads Checked before it uses Value.
            dt.ShowCheckBox = true; dt.Checked = false; dt.Width = 120; dt.Margin = new Padding(3, 3, 8, 3);
        }
        _tips.Tip(_dtFrom, "Tick to show only QSOs on or after this date (UTC).");
        _tips.Tip(_dtTo, "Tick to show only QSOs on or before this date (UTC).");
        foreach (var c in new[] { _cboBand, _cboMode })
        { c.DropDownStyle = ComboBoxStyle.DropDownList; c.Width = 90; c.Margin = new Padding(3, 3, 8, 3); }
        _txtCall.Width = 110; _txtCall.PlaceholderText = "call";
        _tips.Tip(_txtCall, "Show only QSOs whose callsign contains this text.");
        _lblCount.AutoSize = true; _lblCount.Margin = new Padding(8, 6, 3, 3);
        bar.Controls.Add(_chkNotSent);
        bar.Controls.Add(Caption("From"));  bar.Controls.Add(_dtFrom);
        bar.Controls.Add(Caption("To"));    bar.Controls.Add(_dtTo);
        bar.Controls.Add(Caption("Band"));  bar.Controls.Add(_cboBand);
        bar.Controls.Add(Caption("Mode"));  bar.Controls.Add(_cboMode);
        bar.Controls.Add(Caption("Call"));  bar.Controls.Add(_txtCall);
        bar.Controls.Add(_lblCount);

        // ---- the QSO list -------------------------------------------
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false; _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        _grid.VirtualMode = true;  // rows come from _shown on demand (CellValueNeeded).
        _grid.BackgroundColor = System.Drawing.Color.White; _grid.BorderStyle = BorderStyle.None;
        _grid.Font = new System.Drawing.Font("Arial", 9F);
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        UITheme.ApplyGrid(_grid);   // theme defaults first; the today alternation below overrides it.
        // Each Columns key becomes the column Name, which Cell, SortBy, GridCellFormatting and
        // WidestValue look up. Programmatic sort mode stops a header click from sorting the grid
        // on its own; SortBy and Refill do the sorting and set the glyph.
        foreach (var (name, header, weight) in Columns) _grid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = name, HeaderText = header, FillWeight = weight, SortMode = DataGridViewColumnSortMode.Programmatic });
        _grid.CellFormatting += GridCellFormatting;
        GridRangeSelect.Attach(_grid);
        // Run once the window has a handle, so LogicalToDeviceUnits scales by the DPI of the
        // window's monitor.
        HandleCreated += (_, _) => ScaleGrid();
        // A row index past `_shown` yields empty text rather than an exception if the grid asks
        // for a row that no longer exists.
        _grid.CellValueNeeded += (_, e) => e.Value = e.RowIndex < _shown.Count ? Cell(_shown[e.RowIndex], _grid.Columns[e.ColumnIndex].Name) : "";
        _grid.ColumnHeaderMouseClick += (_, e) => SortBy(e.ColumnIndex);
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        // Ctrl+A selects every row and is marked handled so the grid does not process the key as
        // well.
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.A && e.Control) { _grid.SelectAll(); e.Handled = true; } };
        var gridMenu = new ContextMenuStrip();
        gridMenu.Items.Add("Select all", null, (_, _) => _grid.SelectAll());
        gridMenu.Items.Add("Mark as NOT sent", null, (_, _) => MarkNotSent());
        gridMenu.Items.Add("Remove from the list", null, (_, _) => RemoveSelected());
        _grid.ContextMenuStrip = gridMenu;

        // ---- actions bar ---------------------------------------------
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Padding = new Padding(6, 4, 6, 4)
        };
        // Sets up one of the three print buttons: text, padding, click action and tooltip. Buttons
        // are added to the actions row in the order of the calls below.
        Button Big(Button b, string text, string tip, Action click)
        {
            b.Text = text; b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(10, 3, 10, 3); b.Margin = new Padding(3, 3, 8, 3);
            b.Click += (_, _) => click();
            _tips.Tip(b, tip);
            actions.Controls.Add(b);
            return b;
        }
        Big(_btnLabels, "Print &labels…", "QSL labels on a label printer (roll) - for the selected QSOs.", () => Print(Kind.Labels));
        Big(_btnSheets, "Print label &sheets…", "QSL labels on A4/Letter label sheets - for the selected QSOs.", () => Print(Kind.Sheets));
        Big(_btnCards, "Print pre-printed &cards…", "The QSO data printed onto your own pre-printed QSL cards - for the selected QSOs.", () => Print(Kind.Cards));
        // The wider left margin sets the import button apart from the print buttons.
        var importBtn = new Button { Text = "&Import ADIF…", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                     Padding = new Padding(10, 3, 10, 3), Margin = new Padding(24, 3, 8, 3) };
        importBtn.Click += (_, _) => ImportDialog();
        _tips.Tip(importBtn, "Read one or more ADIF files (.adi, .adif) into the list. You can also drag them onto this window.");
        actions.Controls.Add(importBtn);

        var strip = new StatusStrip();
        strip.Items.Add(_status);

        // Fill first, then the top-docked controls, then the bottom ones: the strip and the
        // actions row get their full height and the list fills the rest.
        Controls.Add(_grid); Controls.Add(bar); Controls.Add(actions); Controls.Add(strip); Controls.Add(menu);

        // Any change to any filter control ends in FilterChanged, which refills unless FillChoices
        // is busy.
        _chkNotSent.CheckedChanged += (_, _) => FilterChanged();
        _dtFrom.ValueChanged += (_, _) => FilterChanged();
        _dtTo.ValueChanged += (_, _) => FilterChanged();
        _cboBand.SelectedIndexChanged += (_, _) => FilterChanged();
        _cboMode.SelectedIndexChanged += (_, _) => FilterChanged();
        _txtCall.TextChanged += (_, _) => FilterChanged();

        // Drop ADIF files onto the window to import them.
        DragEnter += (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        // Only a file drop (a string array of paths) is handled; the files are imported with the
        // report box shown.
        DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] dropped) ImportFiles(dropped); };
        UITheme.Apply(this);   // the user's theme.

        ResumeLayout(performLayout: false);
        PerformLayout();   // measure the toolbar at its fonts, while its controls are still in place
        LoadWindowPlace();  // after the PerformLayout, so a restored size is not re-measured.

        // Order matters: the choices need the loaded entries, and Refill reads the chosen band and
        // mode.
        _list.Load();
        FillChoices();
        Refill();
        // The warning waits for Shown so the message box has a visible owner window.
        if (_list.Problem.Length > 0)
            Shown += (_, _) => MessageBox.Show(this, _list.Problem, "QSLPrint", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Shown += async (_, _) =>
        {
            // No check at start when the setting is off or the test flag is set.
            if (!_settings.GetBool("update", "check_at_start", true) || SkipUpdateCheckAtStart) return;
            await Task.Delay(3000);
            // The window may have closed during the three-second wait, so the check only runs
            // while it still exists.
            if (!IsDisposed) await Updater.CheckAsync(this, _settings, manual: false);
        };

        // Stores the window place and the not-sent checkbox, then writes all settings in one Save.
        FormClosing += (_, _) =>
        {
            SaveWindowPlace();
            _settings.Set("main", "not_sent_only", _chkNotSent.Checked);
            _settings.Save();
        };
    }

    private static Label Caption(string text)
        => new Label { Text = text, AutoSize = true, Margin = new Padding(3, 6, 2, 3) };

    /// <summary>
    /// When set, replaces the already-sent question: it gets (sent, total) and must answer Yes to
    /// skip, No to print all, or anything else to cancel, as AskAlreadySent does.
    /// </summary>
    internal static Func<int, int, DialogResult>? AskSentOverride;  // tests: skip the dialog.

    internal static bool SkipUpdateCheckAtStart;   // tests: no network checks while the window is up.
    // ---- the grid -------------------------------------------------------
    // One line per QSO, alternating white/pale blue; rows for today's QSOs stand out in orange.
    // The "QSL Sent" and "Sent date" cells turn green when they hold something.
    private static readonly System.Drawing.Color RowEven = System.Drawing.Color.White;
    private static readonly System.Drawing.Color RowOdd = System.Drawing.Color.FromArgb(210, 220, 235);
    private static readonly System.Drawing.Color TodayEven = System.Drawing.Color.FromArgb(255, 228, 170);
    private static readonly System.Drawing.Color TodayOdd = System.Drawing.Color.FromArgb(255, 198, 120);

    /// <summary>
    /// The order here is the column order in the grid; weights are FillWeight shares of the width
    /// in Fill mode.
    /// </summary>
    private static readonly (string Key, string Header, float Weight)[] Columns =
    {
        ("Call", "Call", 90), ("Date", "Date", 90), ("Time", "UTC", 75), ("Band", "Band", 55),
        ("Mode", "Mode", 70), ("Freq", "Freq", 70), ("Rst", "RST", 50), ("Name", "Name", 95),
        ("Country", "Country", 160), ("Via", "QSL via", 80), ("Sent", "QSL Sent", 75), ("SentDate", "Sent date", 90),
        ("Printed", "Printed here", 90)
    };

    // v1.0.19: the widest value each column can show; the column is measured on that, not only on
    // its header (a narrow header sorts out wider than its own contents).
    private static readonly Dictionary<string, string> WidestValue = new()
    {
        ["Date"] = "2026-11-26", ["Time"] = "23:59:59", ["SentDate"] = "2026-11-26", ["Freq"] = "144.300",
    };

    /// <summary>
    /// Sets the header and row heights in device pixels and gives each column a minimum width from
    /// measured text. At 144 DPI, LogicalToDeviceUnits(24) gives a 36-pixel header.
    /// </summary>
    internal void ScaleGrid()
    {
        _grid.ColumnHeadersHeight = this.LogicalToDeviceUnits(24);
        _grid.RowTemplate.Height = this.LogicalToDeviceUnits(22);   // scales the grid's rows too.
        // The template only affects new rows, so the rows that already exist are set by hand.
        foreach (DataGridViewRow r in _grid.Rows) r.Height = _grid.RowTemplate.Height;   // and keeps the rows that already exist.
        var hFont = _grid.ColumnHeadersDefaultCellStyle.Font ?? _grid.Font;
        var vFont = _grid.DefaultCellStyle.Font ?? _grid.Font;
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            // Header text width plus 18 logical pixels. For columns in WidestValue, the sample
            // value plus 10 is used instead when it is wider.
            int width = TextRenderer.MeasureText(c.HeaderText, hFont).Width + this.LogicalToDeviceUnits(18);
            if (WidestValue.TryGetValue(c.Name, out var widest))
                width = Math.Max(width, TextRenderer.MeasureText(widest, vFont).Width + this.LogicalToDeviceUnits(10));
            // Only a minimum: Fill mode may widen a column but never squeeze it below this.
            c.MinimumWidth = width;
        }
    }

    /// <summary>
    /// Runs for each painted cell. It sets the row's background from the row position and today's
    /// date, then turns filled "QSL Sent" and "Sent date" cells green.
    /// </summary>
    private void GridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Skips header cells (row -1), a row index past `_shown`, and a missing style.
        if (e.RowIndex < 0 || e.RowIndex >= _shown.Count || e.CellStyle == null) return;
        var q = _shown[e.RowIndex].Qso;
        // A plain text comparison with today's UTC date in yyyy-MM-dd form; any other date
        // spelling never counts as today.
        bool today = q.Date == DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Parity follows the display index, so the stripes stay even after sorting or filtering
        // rather than sticking to an entry.
        e.CellStyle.BackColor = today
            ? (e.RowIndex % 2 == 0 ? TodayEven : TodayOdd)     // a QSO from today stands out: orange.
            : (e.RowIndex % 2 == 0 ? RowEven : RowOdd);        // QSL blue.
        // "QSL Sent" already Y and a sent date: your own work list, nothing to do with the log's SENT fields.
        bool sentIsFilled = _grid.Columns[e.ColumnIndex].Name switch
        {
            "Sent" => (q.QslSent ?? "").Trim().ToUpperInvariant() is "Y" or "YES" or "V",
            "SentDate" => !string.IsNullOrWhiteSpace(q.QslSentDate),
            _ => false
        };
        if (sentIsFilled)
        {
            e.CellStyle.BackColor = System.Drawing.Color.FromArgb(150, 220, 150);   // udskavet grøn
            e.CellStyle.ForeColor = System.Drawing.Color.FromArgb(20, 80, 20);
            // The selection colours are replaced too, so a filled cell still shows green inside a
            // selected row.
            e.CellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(70, 160, 70);
            e.CellStyle.SelectionForeColor = System.Drawing.Color.White;
        }
    }

    /// <summary>
    /// Maps a column Name to the text shown in it; Refill also uses it as the sort key for every
    /// column except Date and Time.
    /// </summary>
    private static string Cell(Entry e, string col) => col switch
    {
        "Call" => e.Qso.Callsign,
        "Date" => e.Qso.Date,
        "Time" => e.Qso.Time,
        "Band" => e.Qso.Band,
        "Mode" => string.IsNullOrEmpty(e.Qso.Submode) ? e.Qso.Mode : e.Qso.Mode + " " + e.Qso.Submode,
        "Freq" => e.Qso.Frequency,
        "Rst" => e.Qso.Sent,
        "Name" => e.Qso.Name,
        "Country" => e.Qso.Country,
        "Via" => e.Qso.QslVia,
        "Sent" => e.Qso.QslSent,
        "SentDate" => e.Qso.QslSentDate,
        "Printed" => e.Printed? "✓" : "",
        _ => ""
    };

    private void SortBy(int col)
    {
        string name = _grid.Columns[col].Name;
        // Clicking the sorted column again flips the direction; clicking another column sorts it
        // ascending.
        if (name == _sortCol) _sortAsc = !_sortAsc; else { _sortCol = name; _sortAsc = true; }
        Refill();
    }

    // ---- filters ---------------------------------------------------
    private void FilterChanged() { if (!_filling) Refill(); }

    /// <summary>
    /// Rebuilds the band and mode drop-downs from the band and mode values of all entries in the
    /// list.
    /// </summary>
    private void FillChoices()
    {
        void Fill(ComboBox c, IEnumerable<string> values)
        {
            // The current choice is kept so it can be chosen again after the rebuild.
            string prev = c.SelectedItem as string ?? "All";
            c.Items.Clear(); c.Items.Add("All");
            // Empty values are dropped. The case-insensitive Distinct keeps the first spelling
            // seen, so "20m" and "20M" become one item.
            foreach (var v in values.Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                                    .OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
                c.Items.Add(v);
            // Falls back to "All" when the old value is no longer in the list; the
            // SelectedIndexChanged this raises is ignored because `_filling` is set.
            c.SelectedItem = c.Items.Contains(prev) ? prev : "All";
        }
        // The finally block clears the flag even if a Fill throws, so filter changes keep
        // refilling afterwards.
        _filling = true;
        try
        {
            Fill(_cboBand, _list.Entries.Select(e => e.Qso.Band ?? ""));
            Fill(_cboMode, _list.Entries.Select(e => e.Qso.Mode ?? ""));
        }
        finally { _filling = false; }
    }

    /// <summary>
    /// A lazy iterator: an entry is yielded only when it passes every active filter. Refill turns
    /// it into a list once.
    /// </summary>
    internal IEnumerable<Entry> Filtered()
    {
        string band = _cboBand.SelectedItem as string ?? "All";
        string mode = _cboMode.SelectedItem as string ?? "All";
        string call = _txtCall.Text.Trim();
        // An unticked picker gives an empty bound, which the checks below treat as off.
        string from = _dtFrom.Checked ? _dtFrom.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";
        string to = _dtTo.Checked ? _dtTo.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";
        foreach (var entry in _list.Entries)
        {
            var q = entry.Qso;
            if (_chkNotSent.Checked && WorkList.IsSent(q)) continue;
            if (band != "All" && !string.Equals(q.Band, band, StringComparison.OrdinalIgnoreCase)) continue;
            if (mode != "All" && !string.Equals(q.Mode, mode, StringComparison.OrdinalIgnoreCase)) continue;
            // A case-insensitive substring match: "dl1" matches both "DL1ABC" and "OE/DL1ABC".
            if (call.Length > 0 && (q.Callsign ?? "").IndexOf(call, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // An ordinal comparison works because both sides are fixed-width yyyy-MM-dd.
            // "2024-02-29" against from "2024-03-01" is below it and skipped. A missing date
            // becomes "", which any from-bound drops and a to-only bound lets through.
            if (from.Length > 0 && string.CompareOrdinal(q.Date ?? "", from) < 0) continue;
            if (to.Length > 0 && string.CompareOrdinal(q.Date ?? "", to) > 0) continue;
            yield return entry;
        }
    }

    /// <summary>
    /// Rebuilds `_shown` from the filters and the sort, resets the virtual grid, restores the
    /// selection, and updates the sort glyphs, the counts and the buttons.
    /// </summary>
    private void Refill()
    {
        // The selection is taken before `_shown` is replaced and is held as Entry references, so
        // rows that survive the new filter stay selected even when their position changes.
        var selected = new HashSet<Entry>(Selected());
        var rows = Filtered();
        // Date and Time sort as one "date time" key, so QSOs on the same day follow their time.
        // Other columns sort by their shown text: Freq "14.074" comes before "7.074".
        Func<Entry, string> key = _sortCol is "Date" or "Time" ? (e => e.Qso.Date + " " + e.Qso.Time) : (e => Cell(e, _sortCol));
        rows = _sortAsc ? rows.OrderBy(key, StringComparer.OrdinalIgnoreCase) : rows.OrderByDescending(key, StringComparer.OrdinalIgnoreCase);
        _shown = rows.ToList();
        _grid.RowCount = 0; _grid.RowCount = _shown.Count;   // back to the top; VirtualMode fills the rows in.
        _grid.ClearSelection();
        // Reselects each new row whose Entry was selected before.
        for (int i = 0; i < _shown.Count; i++) if (selected.Contains(_shown[i])) _grid.Rows[i].Selected = true;
        foreach (DataGridViewColumn c in _grid.Columns)
            c.HeaderCell.SortGlyphDirection = c.Name == _sortCol ? (_sortAsc ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;

        // Counted over the whole list, not only the rows shown, so the label reads e.g. "12 shown
        // - 40 in the list, 25 not sent yet".
        int notSent = _list.Entries.Count(e => !WorkList.IsSent(e.Qso));
        _lblCount.Text = $"{_shown.Count} shown  -  {_list.Entries.Count} in the list, {notSent} not sent yet";
        UpdateButtons();
    }

    /// <summary>
    /// Turns the selected grid rows into entries, ordered by their position in `_shown`, so
    /// printing follows the grid order and not the order in which rows were clicked.
    /// </summary>
    internal List<Entry> Selected()
    {
        var rows = new List<Entry>();
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (row.Index >= 0 && row.Index < _shown.Count) rows.Add(_shown[row.Index]);
        return rows.OrderBy(e => _shown.IndexOf(e)).ToList();
    }

    private void UpdateButtons()
    {
        int n = _grid.SelectedRows.Count;
        // The three print buttons are usable only while at least one row is selected.
        foreach (var b in new[] { _btnLabels, _btnSheets, _btnCards }) b.Enabled = n > 0;
        _status.Text = n == 0 ? (_list.Entries.Count == 0 ? "Import an ADIF file to begin (File > Import ADIF, or drag it onto this window)." : "Select the QSOs to print.")
                              : $"{n} QSO(s) selected.";
    }

    // ---- import / export ---------------------------------------------
    private void ImportDialog()
    {
        // Multiselect, starting in the ADIF folder that ExportFolders.Ensure returns for that
        // topic.
        using var dlg = new OpenFileDialog
        {
            Title = "Import ADIF",
            Filter = "ADIF files (*.adi;*.adif)|*.adi;*.adif|All files (*.*)|*.*",
            Multiselect = true,
            InitialDirectory = ExportFolders.Ensure(ExportTopic.Adif)
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) ImportFiles(dlg.FileNames);
    }

    /// <summary>
    /// Imports each file through `_list.Import`, saves once, rebuilds the choices and the grid,
    /// then reports. quiet only suppresses the message box; LastImportReport and the status bar are
    /// set either way.
    /// </summary>
    internal void ImportFiles(IEnumerable<string> files, bool quiet = false)
    {
        var results = new List<WorkList.ImportResult>();
        // The finally block restores the cursor. An exception from Import leaves the loop before
        // Save and propagates to the caller.
        Cursor = Cursors.WaitCursor;
        try { foreach (var f in files) results.Add(_list.Import(f)); }
        finally { Cursor = Cursors.Default; }
        _list.Save();
        FillChoices();
        Refill();
        // One line per file, e.g. "a.adi: 12 new, 3 already in the list (skipped)", or the error
        // for a file that could not be read.
        var lines = results.Select(r => r.Error.Length > 0
            ? r.File + ": NOT read - " + r.Error
            : $"{r.File}: {r.Added} new" + (r.Duplicates > 0 ? $", {r.Duplicates} already in the list (skipped)" : ""));
        LastImportReport = string.Join(Environment.NewLine, lines);
        _status.Text = string.Join("  |  ", lines);
        if (!quiet) MessageBox.Show(this, LastImportReport, "Import ADIF", MessageBoxButtons.OK,
            results.Any(r => r.Error.Length > 0) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    private void ExportDialog()
    {
        // Everything in the list that has been printed (marked) is what the user sent out.
        var printed = _list.Entries.Where(e => e.Printed).Select(e => e.Qso).ToList();
        var all = _list.Entries.Select(e => e.Qso).ToList();
        // With nothing in the list, only an information box is shown.
        if (all.Count == 0) { MessageBox.Show(this, "The list is empty.", "Export ADIF", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // "Only printed" is preselected, and can be picked at all, only when some entries are
        // printed. With 0 printed out of 40, only "All QSOs in the list (40)" is available.
        var onlyPrinted = new TaskDialogRadioButton($"Only the QSOs printed in QSLPrint ({printed.Count})")
        { Checked = printed.Count > 0, Enabled = printed.Count > 0 };
        var everything = new TaskDialogRadioButton($"All QSOs in the list ({all.Count})") { Checked = printed.Count == 0 };
        var page = new TaskDialogPage
        {
            Caption = "Export ADIF", Heading = "Which QSOs?",
            Text = "The ADIF carries QSL_SENT, QSLSDATE and QSL_SENT_VIA. Import or merge it into your own log program to update it there.",
            RadioButtons = { onlyPrinted, everything }, Buttons = { TaskDialogButton.OK, TaskDialogButton.Cancel },
        };
        // Anything but OK, including closing the dialog, ends the export.
        if (TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner) != TaskDialogButton.OK) return;
        var recs = onlyPrinted.Checked ? printed : all;
        using var sfd = new SaveFileDialog
        {
            Title = "Export ADIF", Filter = "ADIF files (*.adi)|*.adi", DefaultExt = "adi",
            FileName = "QSLPrint_" + (onlyPrinted.Checked ? "printed" : "all") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".adi",
            InitialDirectory = ExportFolders.Ensure(ExportTopic.Adif)
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The ADIF text comes from WorkList.ToAdif with the station callsign from settings. A
            // write error is shown in a message box and is not logged.
            File.WriteAllText(sfd.FileName, WorkList.ToAdif(recs, _settings.StationCallsign));
            _status.Text = $"Exported {recs.Count} QSO(s) to {sfd.FileName}";
            AppLogger.App.Info(_status.Text);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Export ADIF", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ClearList()
    {
        if (_list.Entries.Count == 0) return;
        int printed = _list.Entries.Count(e => e.Printed);
        string msg = $"Remove all {_list.Entries.Count} QSOs from the list?"
                     + (printed > 0 ? $"\n\n{printed} of them were printed here - export them first (File > Export ADIF) if your log still has to hear about it." : "")
                     + "\n\nYour own log is not touched.";
        // No is the default button, so pressing Enter does not clear the list.
        if (MessageBox.Show(this, msg, "Clear list", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The entries are cleared in place and saved; FillChoices then leaves only "All" in both
        // drop-downs.
        _list.Entries.Clear();
        _list.Save();
        FillChoices();
        Refill();
    }

    private void RemoveSelected()
    {
        var sel = Selected();
        // Does nothing without a selection; otherwise it asks first, with No as the default
        // button.
        if (sel.Count == 0) return;
        if (MessageBox.Show(this, $"Remove {sel.Count} QSO(s) from the list? Your own log is not touched.", "Remove",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var set = new HashSet<Entry>(sel);
        // Removes by reference membership in the set, so only the selected Entry objects go, even
        // if another entry holds equal data.
        _list.Entries.RemoveAll(set.Contains);
        _list.Save();
        FillChoices();
        Refill();
    }

    private void MarkNotSent()
    {
        // Blanks QSL Sent, the sent date and the Printed flag without asking. Band and mode are
        // unchanged, so the choices need no rebuild.
        foreach (var e in Selected()) { e.Qso.QslSent = ""; e.Qso.QslSentDate = ""; e.Printed = false; }
        _list.Save();
        Refill();
    }

    // ---- printing -----------------------------------------------------

    internal enum Kind { Labels, Sheets, Cards }

    private void Print(Kind kind)
    {
        var recs = Selected().Select(e => e.Qso).ToList();
        if (recs.Count == 0) return;
        // null means the user cancelled, or nothing was left to print after skipping the QSOs
        // already sent.
        var batch = FilterAlreadySent(recs);
        if (batch == null) return;
        PrintRecords(kind, batch);
    }

    /// <summary>
    /// When set, it is called instead of ShowDialog and its result stands in for the dialog's.
    /// </summary>
    internal static Func<Form, DialogResult>? ShowPrintOverride;  // tests: drive a print dialog without showing it.

    /// <summary>
    /// Opens the chosen print dialog for the given records, then - when the user prints and ticks
    /// "mark QSL Sent" - marks those QSOs as printed / QSL sent. Internal so the tests can drive
    /// the whole flow without clicking.
    /// </summary>
    internal void PrintRecords(Kind kind, List<QsoRecord> recs)
    {
        // Uses the test hook when one is set, otherwise a modal dialog owned by this window.
        DialogResult Show(Form f) => ShowPrintOverride?.Invoke(f) ?? f.ShowDialog(this);
        switch (kind)
        {
            case Kind.Labels:
            {
                using var dlg = new PrintQslForm(recs, _settings);
                // Labels are marked only when the dialog returned OK, reports that it printed, and
                // has "mark QSL Sent" ticked.
                if (Show(dlg) is DialogResult.OK && dlg.Printed && dlg.MarkQslSent)
                    Mark(recs, dlg.QslSentDate, dlg.QslSentVia);
                break;
            }
            case Kind.Sheets:
            {
                using var dlg = new PrintQslSheetForm(recs, _settings);
                // The dialog result is not checked here; marking depends only on the dialog's
                // Printed and MarkQslSent values.
                Show(dlg);
                if (dlg.Printed && dlg.MarkQslSent)
                    Mark(recs, dlg.QslSentDate, dlg.QslSentVia);
                break;
            }
            case Kind.Cards:
            {
                // Cards: only the records that were actually printed count as sent.
                using var dlg = new PrintQslCardForm(recs, _settings);
                // Only the dialog's PrintedRecords are marked, so a run that printed part of the
                // cards marks only that part.
                if (Show(dlg) is DialogResult.OK && dlg.MarkQslSent && dlg.PrintedRecords.Count > 0)
                    Mark(dlg.PrintedRecords, dlg.QslSentDate, dlg.QslSentVia);
                break;
            }
        }
    }

    private void Mark(IEnumerable<QsoRecord> recs, string date, string via)
    {
        // Materialised once, so MarkSent and the count in the status text see the same records.
        var list = recs.ToList();
        _list.MarkSent(list, date, via);
        // Refills so the grid, the counts and the green cells reflect the new state.
        Refill();
        _status.Text = $"{list.Count} QSO(s) marked QSL sent. File > Export ADIF takes them back to your log.";
    }

    /// <summary>Returns the records to print, or null when the user cancels. (The dialog is injectable for the tests.)</summary>
    private List<QsoRecord>? FilterAlreadySent(List<QsoRecord> recs)
    {
        int sent = recs.Count(WorkList.IsSent);
        // When none of the selected QSOs is already sent, all are returned without asking.
        if (sent == 0) return recs;
        var r = AskSentOverride?.Invoke(sent, recs.Count) ?? AskAlreadySent(sent, recs.Count);
        if (r == DialogResult.Yes)    // the first button: print only the unsent ones
        {
            var rest = recs.Where(q => !WorkList.IsSent(q)).ToList();
            // e.g. 5 selected and all 5 already sent, then "Skip": the user is told there is
            // nothing to print, and null cancels.
            if (rest.Count == 0) { MessageBox.Show(this, "All selected QSOs already have QSL Sent = Y - nothing to print.", "Nothing to print", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
            return rest;
        }
        // Cancel, or closing the dialog, gives null.
        if (r != DialogResult.No) return null;   // second button: print them all
        return recs;
    }

    /// <summary>
    /// Maps the three task-dialog buttons onto DialogResult (skip to Yes, print all to No,
    /// otherwise Cancel), the same contract as AskSentOverride. With 3 of 8 sent, the first button
    /// reads "Skip them (5 new)".
    /// </summary>
    private DialogResult AskAlreadySent(int sent, int total)
    {
        var skip = new TaskDialogButton($"Skip them ({total - sent} new)", enabled: true, allowCloseDialog: true);
        var all = new TaskDialogButton("Print all", enabled: true, allowCloseDialog: true);
        var page = new TaskDialogPage
        {
            Caption = "Some QSOs already sent", Heading = $"{sent} of the {total} selected QSO(s) already have QSL Sent = Y.",
            Text = "What do you want to do with those?", Icon = TaskDialogIcon.Information,
            Buttons = { skip, all, TaskDialogButton.Cancel }, DefaultButton = skip,
        };
        var res = TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
        // TaskDialog returns the button object that was clicked, so it is compared by reference
        // with the two created above.
        if (res == skip) return DialogResult.Yes;
        if (res == all) return DialogResult.No;
        return DialogResult.Cancel;
    }

    private void OpenSettings()
    {
        using var dlg = new SettingsForm(_settings);
        // Settings are saved only on OK, then the grid is refilled with them.
        if (dlg.ShowDialog(this) == DialogResult.OK) { _settings.Save(); Refill(); }
    }

    private static void OpenFolder(string dir)
    {
        // The folder is created first so Explorer can open it even if it did not exist yet;
        // failures go to the log, not to the user.
        try { Directory.CreateDirectory(dir); Process.Start("explorer.exe", dir); }
        catch (Exception ex) { AppLogger.App.Exception("Open folder " + dir, ex); }
    }

    // ---- window place -------------------------------------------

    private void LoadWindowPlace()
    {
        // "x,y,width,height[,max]" - restored only when the window still fits on a monitor.
        var p = _settings.Get("main", "window", "").Split(',');
        // All four numbers must parse before any is used.
        if (p.Length >= 4 && p.Take(4).All(s => int.TryParse(s, out _)))
        {
            var r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
            // "100,80,1100,620,max" is restored when that rectangle touches some monitor's working
            // area and is at least 200x150, then the window is maximised.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)) && r.Width >= 200 && r.Height >= 150)
            {
                Bounds = r;
                if (p.Length >= 5 && p[4] == "max") WindowState = FormWindowState.Maximized;
                return;
            }
        }
        // Centres the window on the primary screen, or on a 1280x800 area if there is none;
        // Math.Max keeps a window larger than the area at its top-left.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        Location = new Point(area.Left + Math.Max(0, (area.Width - Width) / 2), area.Top + Math.Max(0, (area.Height - Height) / 2));
    }

    private void SaveWindowPlace()
    {
        // RestoreBounds when maximised or minimised, so the normal-size rectangle is stored and
        // not the maximised or minimised one.
        var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        // Only a maximised window adds ",max"; a window closed while minimised comes back at its
        // normal size.
        _settings.Set("main", "window", $"{r.X},{r.Y},{r.Width},{r.Height}" + (WindowState == FormWindowState.Maximized ? ",max" : ""));
    }

    // ---- accessors for the tests -------------------------------------
    internal WorkList List => _list;
    internal DataGridView Grid => _grid;
    internal CheckBox NotSentBox => _chkNotSent;
    internal TextBox CallBox => _txtCall;
    internal ComboBox BandBox => _cboBand;
}
