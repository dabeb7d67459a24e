using System.Drawing.Printing;
using Newtonsoft.Json;
using SysaBex.Helpers;
using SysaBex.Models;

namespace SysaBex.Forms;

/// <summary>
/// The "QSL Labels" window: prints one label per page on a roll label printer from a saved label
/// template, the sibling of <see cref="PrintQslSheetForm"/>. QSOs of one station that do not fit
/// on a label go on the next one.
/// </summary>
public class PrintQslForm : Form
{
    private readonly List<QsoRecord> _records;
    private readonly AppSettings _settings;

    private List<QslLabelTemplate> _templates;
    // A working copy: edits change only this; the entry in _templates changes on save.
    private QslLabelTemplate _t;
    // Set while the code fills the controls, so their handlers do not count it as an edit.
    private bool _loading;

    private Button _btnSaveBar = null!;
    private ComboBox _cboTemplate = null!, _cboPrinter = null!, _cboPaper = null!, _cboSource = null!, _cboMedia = null!;
    private ComboBox _cboFont = null!, _cboBorder = null!;
    private NumericUpDown _numW = null!, _numH = null!, _numCalX = null!, _numCalY = null!;
    private NumericUpDown _numBase = null!, _numCall = null!, _numMarX = null!, _numMarY = null!, _numMaxRows = null!;
    private CheckBox _chkRotate = null!, _chkHeaderRule = null!;
    private LineEditor _edHeader = null!, _edFooter = null!;
    private ColumnEditor _edCols = null!;
    private MaskMarkListEditor _edMask = null!;
    private Label _lblInfo = null!;
    private PrintQslSheetForm.LabelPreview _preview = null!;

    // Empty when no printer is chosen.
    private string PrinterName => _cboPrinter.SelectedItem?.ToString() ?? "";

    private readonly System.Windows.Forms.Timer _refreshTimer = new System.Windows.Forms.Timer { Interval = 200 };
    private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };

    /// <summary>True once a print job has been sent.</summary>
    public bool Printed { get; private set; }
    /// <summary>True when the caller should mark the printed QSOs as QSL sent.</summary>
    public bool MarkQslSent { get; private set; }
    /// <summary>The date (yyyy-MM-dd) and the way (Bureau, Direct, Electronic, Manager) when MarkQslSent.</summary>
    public string QslSentDate { get; private set; } = "";
    public string QslSentVia { get; private set; } = "";

    public PrintQslForm(List<QsoRecord> records, AppSettings settings)
    {
        _records = records ?? new List<QsoRecord>();
        _settings = settings;
        // Load gives at least one template, and Delete never removes the last.
        _templates = QslTemplateStore.Load();
        var last = _settings.Get("qsl_label", "last_template", "");
        _t = Clone(Find(last) ?? _templates[0]);

        BuildUi();
        UITheme.Apply(this);
        FillValues();

        // Edits come in bursts; only the last state is drawn.
        _refreshTimer.Tick += (s, e) => { _refreshTimer.Stop(); RenderPreview(); };
        FormClosed += (s, e) => _refreshTimer.Dispose();
        RenderPreview();
    }

    private static QslLabelTemplate Clone(QslLabelTemplate t)
        => JsonConvert.DeserializeObject<QslLabelTemplate>(JsonConvert.SerializeObject(t))!;

    private QslLabelTemplate? Find(string name)
        => _templates.Find(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // ---------------------------------------------------------------- layout ---

    private void BuildUi()
    {
        Label Lbl(Control into, string text, int x, int y, int w)
        {
            var l = PrintQslSheetForm.MakeLabel(text, x, y, w);
            into.Controls.Add(l);
            return l;
        }
        T Put<T>(Control into, T c, string? tip = null) where T : Control
        {
            into.Controls.Add(c);
            if (tip != null) _tips.Tip(c, tip);
            return c;
        }
        Button Btn(Control into, string text, int x, int y, int w, Action click, string? tip = null)
        {
            var b = Put(into, new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 26) }, tip);
            b.Click += (s, e) => click();
            return b;
        }
        ComboBox Pick(Control into, int x, int y, int w, Action? changed = null, string? tip = null)
        {
            var c = Put(into, new ComboBox { Location = new Point(x, y), Width = w, DropDownStyle = ComboBoxStyle.DropDownList }, tip);
            if (changed != null) c.SelectedIndexChanged += (s, e) => changed();
            return c;
        }
        NumericUpDown Num(Control into, int x, int y, decimal min, decimal max, int dec, Action<QslLabelTemplate, float> set, string? tip = null)
        {
            var n = Put(into, new NumericUpDown
            {
                Location = new Point(x, y), Width = 54, Minimum = min, Maximum = max,
                DecimalPlaces = dec, Increment = dec == 0 ? 1 : 0.5m
            }, tip);
            n.ValueChanged += (s, e) => Apply(t => set(t, (float)n.Value));
            return n;
        }
        CheckBox Check(Control into, string text, int x, int y, Action<QslLabelTemplate, bool> set, string tip)
        {
            var c = Put(into, new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true }, tip);
            c.CheckedChanged += (s, e) => Apply(t => set(t, c.Checked));
            return c;
        }

        SuspendLayout();
        // Layout numbers are at 96 DPI, scaled to the monitor's.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "QSL Labels";
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(1000, 640);
        ClientSize = new Size(1100, 760);
        Font = new Font("Arial", 9f);

        // Bottom bar: info on the left, Save / Print / Close against the right edge.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 42 };
        _lblInfo = Put(bottom, new Label { Location = new Point(10, 14), Size = new Size(600, 20), ForeColor = SystemColors.GrayText, AutoEllipsis = true });
        _btnSaveBar = Put(bottom, PrintTabs.SaveButton(), "Save the template's changes.");
        _btnSaveBar.Top = 8;
        _btnSaveBar.Click += (s, e) => SaveTemplate(false);
        var btnPrint = Put(bottom, new Button { Text = "Print", Location = new Point(0, 8), Size = new Size(85, 28), BackColor = Color.LimeGreen },
            "Print the selected QSOs, one label per page.");
        btnPrint.Click += (s, e) => DoPrint();
        var btnClose = Put(bottom, new Button { Text = "Close", Location = new Point(0, 8), Size = new Size(85, 28), DialogResult = DialogResult.Cancel });
        CancelButton = btnClose;
        void PlaceButtons()
        {
            int gap = this.LogicalToDeviceUnits(8);
            btnClose.Left = bottom.ClientSize.Width - btnClose.Width - this.LogicalToDeviceUnits(10);
            btnPrint.Left = btnClose.Left - btnPrint.Width - gap;
            _btnSaveBar.Left = btnPrint.Left - _btnSaveBar.Width - gap;
            _lblInfo.Width = Math.Max(0, _btnSaveBar.Left - _lblInfo.Left - gap);
        }
        bottom.Resize += (s, e) => PlaceButtons();

        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(232, 232, 235) };
        _preview = Put(right, new PrintQslSheetForm.LabelPreview { Dock = DockStyle.Fill });
        var left = new Panel { Dock = DockStyle.Left, Width = 512, Padding = new Padding(8) };

        var grpTemplate = new GroupBox { Text = "Template", Size = new Size(450, 88) };
        Lbl(grpTemplate, "Template:", 10, 22, 66);
        _cboTemplate = Pick(grpTemplate, 80, 22, 194, () => { if (!_loading) OnTemplateSelected(); });
        Btn(grpTemplate, "Import", 280, 21, 78, ImportTemplate,
            "Import one or more label templates (.json, e.g. from another PC). Only labels - sheets and cards have their own window.");
        Button? btnExport = null;
        btnExport = Btn(grpTemplate, "Export", 362, 21, 78, () => QslShareUi.ShowExportMenu(btnExport!, ExportTemplate, QslShare.KindLabel),
            "Export this label template, or all label templates at once - each its own file, without printer settings.");
        Btn(grpTemplate, "New", 10, 52, 56, NewTemplate);
        Btn(grpTemplate, "Save", 70, 52, 56, () => SaveTemplate(false));
        Btn(grpTemplate, "Save as…", 130, 52, 72, () => SaveTemplate(true));
        Btn(grpTemplate, "Copy", 206, 52, 56, CopyTemplate);
        Btn(grpTemplate, "Rename", 266, 52, 64, RenameTemplate);
        Btn(grpTemplate, "Delete", 334, 52, 60, DeleteTemplate);

        var grpPrinter = new GroupBox { Text = "Printer", Size = new Size(450, 128) };
        Lbl(grpPrinter, "Printer:", 10, 18, 66);
        _cboPrinter = Pick(grpPrinter, 80, 18, 230, () =>
        {
            if (_loading) return;
            // Paper, sources and types are the new printer's own.
            Apply(t => t.Printer = PrinterName);
            PopulatePaper();
            PopulateSources();
            PopulateMedia();
        });
        foreach (string p in PrinterSettings.InstalledPrinters) _cboPrinter.Items.Add(p);
        Btn(grpPrinter, "Printer setup…", 316, 17, 120, PrinterSetup,
            "Open the printer driver's own dialog (label size, cutting, quality). Remembered with this template.");
        Lbl(grpPrinter, "Paper:", 10, 45, 66);
        _cboPaper = Pick(grpPrinter, 80, 45, 356, () => Apply(t => t.PaperName = _cboPaper.SelectedItem?.ToString() ?? ""),
            "The printer's paper (label roll) to print on.");
        Lbl(grpPrinter, "Source:", 10, 72, 66);
        // The first entry, "(printer default)", stores empty.
        _cboSource = Pick(grpPrinter, 80, 72, 356, () => Apply(t => t.PaperSource = Chosen(_cboSource)));
        Lbl(grpPrinter, "Paper type:", 10, 99, 70);
        _cboMedia = Pick(grpPrinter, 80, 99, 356, () => Apply(t => t.MediaTypeName = Chosen(_cboMedia)),
            "The driver's own paper type. '(printer default)' leaves it to the driver; with nothing else listed the printer names none.");

        var grpLabel = new GroupBox { Text = "Label", Size = new Size(450, 84) };
        Lbl(grpLabel, "Size W × H:", 10, 20, 74);
        _numW = Num(grpLabel, 86, 20, 10, 300, 1, (t, v) => t.WidthMm = v, "Label width in mm, across the roll.");
        _numH = Num(grpLabel, 144, 20, 10, 300, 1, (t, v) => t.HeightMm = v, "Label height in mm, along the roll.");
        Lbl(grpLabel, "mm", 202, 20, 34);
        _chkRotate = Check(grpLabel, "Rotate 90°", 250, 22, (t, v) => t.Rotate90 = v,
            "Turn the label's content a quarter, for printers that feed the label sideways.");
        Lbl(grpLabel, "Offset X/Y:", 10, 50, 74);
        _numCalX = Num(grpLabel, 86, 50, -20, 20, 1, (t, v) => t.CalXmm = v, "Moves the print right (+) or left (-), in mm.");
        _numCalY = Num(grpLabel, 144, 50, -20, 20, 1, (t, v) => t.CalYmm = v, "Moves the print down (+) or up (-), in mm.");
        Lbl(grpLabel, "mm", 202, 50, 34);

        var grpContent = new GroupBox { Text = "Label content", Size = new Size(450, 112) };
        Lbl(grpContent, "Font:", 10, 20, 46);
        _cboFont = Pick(grpContent, 58, 20, 132, () => Apply(t => t.FontFamily = _cboFont.SelectedItem?.ToString() ?? "Consolas"));
        foreach (FontFamily ff in FontFamily.Families.Take(400)) _cboFont.Items.Add(ff.Name);
        Lbl(grpContent, "Base pt:", 198, 20, 54);
        _numBase = Num(grpContent, 254, 20, 3, 40, 1, (t, v) => t.BaseSize = v, "Default text size. Single lines can have their own.");
        Lbl(grpContent, "Call pt:", 314, 20, 46);
        _numCall = Num(grpContent, 362, 20, 3, 40, 1, (t, v) => t.CallSize = v, "Size of a line holding the callsign, which prints larger than the rest.");
        Lbl(grpContent, "Margin X/Y:", 10, 48, 70);
        _numMarX = Num(grpContent, 82, 48, 0, 40, 1, (t, v) => t.MarginXmm = v);
        _numMarY = Num(grpContent, 140, 48, 0, 40, 1, (t, v) => t.MarginYmm = v);
        Lbl(grpContent, "mm", 198, 48, 34);
        Lbl(grpContent, "Max QSO rows:", 234, 48, 92);
        _numMaxRows = Num(grpContent, 328, 48, 1, 30, 0, (t, v) => t.MaxRowsPerLabel = (int)v,
            "How many QSO rows fit on one label. More QSOs of the same station go on the next label.");
        _chkHeaderRule = Check(grpContent, "Line under header", 12, 78, (t, v) => t.HeaderRule = v,
            "Draw a line under the column headings of the QSO table.");
        Lbl(grpContent, "Table borders:", 160, 76, 88);
        _cboBorder = Pick(grpContent, 252, 76, 120, () => Apply(t => t.TableBorder = (QslTableBorder)_cboBorder.SelectedIndex),
            "Lines around the QSO table: none, a line between rows, or a full grid.");
        _cboBorder.Items.AddRange(new object[] { "None", "Rows", "Grid" });

        // One tab per block of the label body, after the groups above.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        _edHeader = new LineEditor(SchedulePreview, _tips);
        _edCols = new ColumnEditor(SchedulePreview, _tips);
        _edFooter = new LineEditor(SchedulePreview, _tips);
        _edMask = new MaskMarkListEditor();
        _edMask.Changed += SchedulePreview;
        foreach (var (page, title) in new (Control, string)[]
                 { (_edHeader.Root, "Header"), (_edCols.Root, "QSO Table"), (_edFooter.Root, "Footer"), (_edMask, "Mask && Mark") })
        {
            page.Dock = DockStyle.Fill;
            var tab = new TabPage(title);
            tab.Controls.Add(page);
            tabs.TabPages.Add(tab);
        }
        left.Controls.Add(tabs);
        PrintTabs.FramesFirst(tabs, (grpTemplate, "Template"), (grpPrinter, "Printer"), (grpLabel, "Label"), (grpContent, "Content"));

        // Docking runs in reverse order: the bottom bar first, the preview takes what is left.
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(bottom);
        PlaceButtons();

        Load += (s, e) =>
        {
            // Taller where the tabs need it, never taller than the screen.
            int needed = PrintTabs.NeededHeight(tabs) + left.Padding.Vertical + bottom.Height + Height - ClientSize.Height;
            Height = Math.Min(Math.Max(Height, needed), Screen.FromControl(this).WorkingArea.Height);
            // After both Load handlers and the first layout.
            BeginInvoke(new Action(() => { RowSpacing.FixTree(left, 0, true); left.AutoScroll = true; }));
        };
        ResumeLayout(true);
    }

    // "(printer default)", the first entry, stands for empty.
    private static string Chosen(ComboBox c) => c.SelectedIndex > 0 ? c.SelectedItem?.ToString() ?? "" : "";

    // ---------------------------------------------------------- values ---

    /// <summary>Applies an edit to the working copy and redraws the preview soon.</summary>
    private void Apply(Action<QslLabelTemplate> change)
    {
        if (_loading) return;
        change(_t);
        SchedulePreview();
    }

    private void SchedulePreview()
    {
        if (_loading) return;
        // Restarting the countdown draws only the last edit of a burst.
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    private void FillValues()
    {
        _loading = true;
        _cboTemplate.Items.Clear();
        foreach (var t in _templates) _cboTemplate.Items.Add(t.Name);
        _cboTemplate.SelectedIndex = _templates.FindIndex(t => t.Name.Equals(_t.Name, StringComparison.OrdinalIgnoreCase));

        // The template's printer, else the system default, else the first.
        int p = _cboPrinter.Items.IndexOf(_t.Printer);
        if (p < 0) p = _cboPrinter.Items.IndexOf(new PrinterSettings().PrinterName);
        if (_cboPrinter.Items.Count > 0) _cboPrinter.SelectedIndex = Math.Max(p, 0);
        PopulatePaper();
        PopulateSources();
        PopulateMedia();

        int f = _cboFont.Items.IndexOf(_t.FontFamily);
        if (f < 0) f = _cboFont.Items.IndexOf("Consolas");
        if (_cboFont.Items.Count > 0) _cboFont.SelectedIndex = Math.Max(f, 0);
        foreach (var (n, v) in new (NumericUpDown, float)[]
                 { (_numW, _t.WidthMm), (_numH, _t.HeightMm), (_numCalX, _t.CalXmm), (_numCalY, _t.CalYmm), (_numBase, _t.BaseSize),
                   (_numCall, _t.CallSize), (_numMarX, _t.MarginXmm), (_numMarY, _t.MarginYmm), (_numMaxRows, _t.MaxRowsPerLabel) })
            n.Value = PrintQslSheetForm.Clamp(n, (decimal)v);
        _chkRotate.Checked = _t.Rotate90;
        _chkHeaderRule.Checked = _t.HeaderRule;
        _cboBorder.SelectedIndex = Math.Clamp((int)_t.TableBorder, 0, 2);
        _edHeader.Bind(_t.HeaderLines);
        _edCols.Bind(_t.Columns);
        _edFooter.Bind(_t.FooterLines);
        _edMask.Bind(_t.MaskMarks);
        _loading = false;
    }

    private void PopulatePaper()
    {
        _cboPaper.Items.Clear();
        string fallback = "";
        try
        {
            var ps = new PrinterSettings { PrinterName = PrinterName };
            if (ps.IsValid)
            {
                foreach (PaperSize s in ps.PaperSizes) _cboPaper.Items.Add(s.PaperName);
                fallback = ps.DefaultPageSettings.PaperSize.PaperName;
            }
        }
        catch { }
        // The saved paper, else the printer's default one, else the first. Selecting writes it
        // into the template unless the values are being filled in.
        int i = _cboPaper.Items.IndexOf(_t.PaperName);
        if (i < 0) i = _cboPaper.Items.IndexOf(fallback);
        if (_cboPaper.Items.Count > 0) _cboPaper.SelectedIndex = Math.Max(i, 0);
    }

    private void PopulateSources() => Offer(_cboSource, QslCardPrinter.PaperSources(PrinterName), _t.PaperSource);

    private void PopulateMedia()
    {
        Offer(_cboMedia, PrinterMedia.List(PrinterName).Select(m => m.Name), _t.MediaTypeName);
        // A type the printer lacks is not kept.
        _t.MediaTypeName = Chosen(_cboMedia);
        _cboMedia.Enabled = _cboMedia.Items.Count > 1;
    }

    /// <summary>"(printer default)" and the printer's names, with the saved one chosen (or the default).</summary>
    private void Offer(ComboBox c, IEnumerable<string> names, string saved)
    {
        bool was = _loading;
        _loading = true;
        c.Items.Clear();
        c.Items.Add("(printer default)");
        foreach (var n in names) c.Items.Add(n);
        c.SelectedIndex = string.IsNullOrEmpty(saved) ? 0 : Math.Max(0, c.Items.IndexOf(saved));
        _loading = was;
    }

    private void PrinterSetup()
    {
        if (PrinterName.Length == 0) { SetInfo("Select a printer first."); return; }
        // Saved driver settings belong to the printer they were made on.
        string last = string.Equals(_t.DevModePrinter, PrinterName, StringComparison.OrdinalIgnoreCase) ? _t.DevModeBase64 : "";
        string? chosen = PrinterProperties.Show(Handle, PrinterName, last);
        if (chosen == null) return;   // cancelled, or no driver dialog here
        _t.DevModeBase64 = chosen;
        _t.DevModePrinter = PrinterName;
        SaveTemplate(false);
        SetInfo("Printer settings saved for this template.");
    }

    // ---------------------------------------------------------- preview ---

    private string _edgeKey = "\0";
    private PrinterEdges? _edges;

    /// <summary>The first label to print, filled from the selected QSOs, at its true size.</summary>
    private void RenderPreview()
    {
        if (_btnSaveBar != null) PrintTabs.ShowDirty(_btnSaveBar, PrintTabs.Differs(_t, Find(_t.Name)));
        _preview.LabelWmm = _t.WidthMm;
        _preview.LabelHmm = _t.HeightMm;
        try
        {
            var units = QslLabelPrinter.BuildLabelUnits(_records, _t);
            // The driver is asked for the edges only when printer or paper change.
            string key = PrinterName + "|" + _t.PaperName;
            if (key != _edgeKey) { _edgeKey = key; _edges = PrinterEdge.Read(PrinterName, _t.PaperName); }
            _preview.SetImage(QslLabelPrinter.RenderPreview(_t, units.FirstOrDefault(), _settings, 300, _edges));

            string info = units.Count == 0
                ? $"Label of {_t.WidthMm:0.#} × {_t.HeightMm:0.#} mm — no QSOs selected."
                : $"Label of {_t.WidthMm:0.#} × {_t.HeightMm:0.#} mm — {units.Count} label(s) for {_records.Count} QSO(s).";
            if (_edges is { Any: true } e)
                info += $"   ⚠  The printer cannot print {e.Left:0.#} / {e.Top:0.#} / {e.Right:0.#} / {e.Bottom:0.#} mm (left / top / right / bottom), shaded red.";
            SetInfo(info);
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QSL label preview", ex);
            SetInfo("Preview failed — see QSLPrint.log");
        }
    }

    private void SetInfo(string text) => _lblInfo.Text = text;

    // ---------------------------------------------------------- printing ---

    private void DoPrint()
    {
        if (PrinterName.Length == 0) { SetInfo("Choose a printer first."); return; }
        var units = QslLabelPrinter.BuildLabelUnits(_records, _t);
        if (units.Count == 0) { SetInfo("Nothing to print."); return; }
        try
        {
            // Saved first, so the printer and the edits are kept even if printing fails.
            SaveTemplate(false);
            int pages = QslLabelPrinter.Print(_t, units, _settings, PrinterName);
            Printed = true;
            SetInfo($"{pages} label(s) sent to {PrinterName}.");

            // The question counts the QSOs handed in; one station's QSOs may fill several labels.
            var sent = PrintQslSheetForm.PromptQslSent(this, _records.Count);
            if (sent != null) (MarkQslSent, QslSentDate, QslSentVia) = (true, sent.Value.date, sent.Value.via);
            // OK even when not marked: the caller reads MarkQslSent.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QSL label print", ex);
            MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------------------------------------------------- templates ---

    // Stores the list, and the working copy's name as the one to open next time.
    private void Store()
    {
        QslTemplateStore.Save(_templates);
        _settings.Set("qsl_label", "last_template", _t.Name);
        _settings.Save();
    }

    // Shows another template (a copy of it) and remembers it.
    private void Open(QslLabelTemplate t)
    {
        _t = Clone(t);
        _settings.Set("qsl_label", "last_template", _t.Name);
        _settings.Save();
        FillValues();
        RenderPreview();
    }

    private void OnTemplateSelected()
    {
        int i = _cboTemplate.SelectedIndex;
        if (i >= 0 && i < _templates.Count) Open(_templates[i]);
    }

    private void NewTemplate()
    {
        _templates.Add(new QslLabelTemplate { Name = UniqueName("New label") });
        Store();
        Open(_templates[^1]);
    }

    private void SaveTemplate(bool saveAs)
    {
        if (saveAs)
        {
            string? name = PrintQslSheetForm.PromptText(this, "Save label template as", _t.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            // Never over another template: "Label" taken gives "Label 2".
            _t.Name = UniqueName(name!);
        }
        Put(_t.Name);
        SetInfo($"Saved \"{_t.Name}\".");
    }

    // Replaces the stored template named `name` with the working copy (or adds it) and stores.
    private void Put(string name)
    {
        int i = _templates.FindIndex(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _templates[i] = Clone(_t);
        else _templates.Add(Clone(_t));
        Store();
        FillValues();
        RenderPreview();
    }

    private void RenameTemplate()
    {
        string old = _t.Name;
        string? name = PrintQslSheetForm.PromptText(this, "Rename label template", old)?.Trim();
        // A change of letter case only is no change.
        if (string.IsNullOrWhiteSpace(name) || name!.Equals(old, StringComparison.OrdinalIgnoreCase)) return;
        if (Find(name) != null) { SetInfo($"A template named \"{name}\" already exists."); return; }
        _t.Name = name;
        Put(old);
        SetInfo($"Renamed to \"{name}\".");
    }

    private void CopyTemplate()
    {
        // The original keeps the current edits too.
        SaveTemplate(false);
        string? name = PrintQslSheetForm.PromptText(this, "Copy label template as", _t.Name + " copy");
        if (string.IsNullOrWhiteSpace(name)) return;
        _t.Name = UniqueName(name!.Trim());
        Put(_t.Name);
        SetInfo($"Copied to \"{_t.Name}\".");
    }

    private void DeleteTemplate()
    {
        // One template always stays: the window opens on it.
        if (_templates.Count <= 1) { SetInfo("The last template cannot be deleted."); return; }
        if (MessageBox.Show(this, $"Delete \"{_t.Name}\"?", "Delete label template",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _templates.RemoveAll(t => t.Name.Equals(_t.Name, StringComparison.OrdinalIgnoreCase));
        QslTemplateStore.Save(_templates);
        Open(_templates[0]);
    }

    // "New label" with "New label" and "New label 2" taken gives "New label 3".
    private string UniqueName(string want)
    {
        string name = want;
        for (int n = 2; Find(name) != null; n++) name = $"{want} {n}";
        return name;
    }

    // Without the printer settings: they belong to this PC.
    private void ExportTemplate()
    {
        if (QslShareUi.ExportOne(this, _t, QslShare.KindLabel, _t.Name)) SetInfo("Exported.");
    }

    private void ImportTemplate()
    {
        // Files of another kind are refused there, naming the window to use.
        var r = QslShareUi.Import(this, QslShare.KindLabel);
        if (r == null || r.NewLabels.Count == 0) return;
        _templates = QslTemplateStore.Load();
        Open(Find(r.NewLabels[^1]) ?? _templates[0]);
        SetInfo($"Imported {r.NewLabels.Count} label template(s).");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _preview?.SetImage(null);
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }
}
