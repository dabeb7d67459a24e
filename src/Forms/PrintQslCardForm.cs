using System.Drawing.Printing;
using Newtonsoft.Json;
using SysaBex.Helpers;
using SysaBex.Models;

namespace SysaBex.Forms;

/// <summary>
/// Prints the QSO data onto the user's own pre-printed QSL cards, one card per page, from a saved
/// card template. QSOs of the same station and manager share a card up to QsosPerCard; how the
/// cards go out (ask per card, one batch job, one job per card) is the template's Feed.
/// </summary>
public class PrintQslCardForm : Form
{
    private readonly List<QsoRecord> _records;
    private readonly AppSettings _settings;

    private List<QslCardTemplate> _cards;
    /// <summary>
    /// A working copy made with Clone. Edits change only this copy; the matching entry in _cards
    /// changes only on save. UpdateSaveBar compares the two.
    /// </summary>
    private QslCardTemplate _card;
    private bool _loading;

    private Button _btnSaveBar = null!;
    private ComboBox _cboTemplate = null!, _cboPrinter = null!, _cboSource = null!, _cboMedia = null!;
    private ComboBox _cboRotation = null!, _cboTextRot = null!, _cboFont = null!, _cboFeed = null!;
    private NumericUpDown _numW = null!, _numH = null!, _numBase = null!, _numCalX = null!, _numCalY = null!;
    private NumericUpDown _numPerCard = null!, _numRowDist = null!;
    private CheckBox _chkCenter = null!, _chkCalSheet = null!;
    private CardFieldListEditor _edFields = null!, _edCustom = null!;
    private MaskMarkListEditor _edMask = null!;
    private Label _lblInfo = null!;
    private PrintQslSheetForm.LabelPreview _preview = null!;

    /// <summary>Empty when no printer is selected; callers check that before printing.</summary>
    private string PrinterName => _cboPrinter.SelectedItem?.ToString() ?? "";

    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 200 };
    private readonly ToolTip _tips = new() { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };

    /// <summary>True when the caller should mark PrintedRecords as QSL sent.</summary>
    public bool MarkQslSent { get; private set; }
    /// <summary>The QSOs of the cards that came out; skipped, stopped or unsent cards are not in it.</summary>
    public List<QsoRecord> PrintedRecords { get; } = new();
    /// <summary>Date (yyyy-MM-dd) and method chosen when MarkQslSent is true.</summary>
    public string QslSentDate { get; private set; } = "";
    public string QslSentVia { get; private set; } = "";

    public PrintQslCardForm(List<QsoRecord> records, AppSettings settings)
    {
        _records = records ?? new List<QsoRecord>();
        _settings = settings;

        _cards = QslCardStore.Load();
        var last = _settings.Get("qsl_card", "last_template", "");
        // The store always gives at least one template, and Delete keeps one.
        _card = Clone(_cards.FirstOrDefault(t => t.Name.Equals(last, StringComparison.OrdinalIgnoreCase)) ?? _cards[0]);

        BuildUi();
        UITheme.Apply(this);
        FillValues();

        // Only the last state of a burst of edits is drawn.
        _refreshTimer.Tick += (s, e) => { _refreshTimer.Stop(); RenderPreview(); };
        FormClosed += (s, e) => _refreshTimer.Dispose();

        RenderPreview();
    }

    private static QslCardTemplate Clone(QslCardTemplate t)
        => JsonConvert.DeserializeObject<QslCardTemplate>(JsonConvert.SerializeObject(t))!;

    // ---------------------------------------------------------------- layout ---

    private void BuildUi()
    {
        static Label L(string t, int x, int y, int w) => PrintQslSheetForm.MakeLabel(t, x, y, w);
        static NumericUpDown Num(int x, int y, int w, decimal min, decimal max, int dec, decimal inc)
            => new() { Location = new Point(x, y), Width = w, Minimum = min, Maximum = max, DecimalPlaces = dec, Increment = inc };
        static ComboBox Pick(int x, int y, int w)
            => new() { Location = new Point(x, y), Width = w, DropDownStyle = ComboBoxStyle.DropDownList };
        static Button Btn(string t, int x, int y, int w) => new() { Text = t, Location = new Point(x, y), Width = w, Height = 26 };

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Pre-Printed QSL Cards";
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(1040, 720);
        ClientSize = new Size(1100, 800);
        Font = new Font("Arial", 9f);

        // Bottom bar - added last so it docks first.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 42 };
        var btnPrint = new Button { Text = "Print", Location = new Point(0, 8), Size = new Size(85, 28), BackColor = Color.LimeGreen };
        btnPrint.Click += (s, e) => DoPrint();
        var btnClose = new Button { Text = "Close", Location = new Point(0, 8), Size = new Size(85, 28), DialogResult = DialogResult.Cancel };
        _btnSaveBar = PrintTabs.SaveButton();
        _btnSaveBar.Top = 8;
        _btnSaveBar.Click += (s, e) => SaveTemplate(false);
        _lblInfo = new Label { Location = new Point(10, 14), Size = new Size(600, 20), ForeColor = SystemColors.GrayText, AutoEllipsis = true };
        bottom.Resize += (s, e) =>
        {
            // Device pixels here, so the logical gaps are scaled.
            int gap = this.LogicalToDeviceUnits(8);
            btnClose.Left = bottom.ClientSize.Width - btnClose.Width - this.LogicalToDeviceUnits(10);
            btnPrint.Left = btnClose.Left - btnPrint.Width - gap;
            _btnSaveBar.Left = btnPrint.Left - _btnSaveBar.Width - gap;
            _lblInfo.Width = Math.Max(0, _btnSaveBar.Left - _lblInfo.Left - gap);
        };
        bottom.Controls.AddRange(new Control[] { _lblInfo, _btnSaveBar, btnPrint, btnClose });
        CancelButton = btnClose;
        _tips.Tip(btnPrint, "Print the selected QSOs onto your pre-printed cards, the way Feed says.");

        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(232, 232, 235) };
        _preview = new PrintQslSheetForm.LabelPreview { Dock = DockStyle.Fill };
        right.Controls.Add(_preview);

        var left = new Panel { Dock = DockStyle.Left, Width = 512, Padding = new Padding(8) };

        // Template.
        var grpTemplate = new GroupBox { Text = "Template", Location = new Point(6, 6), Size = new Size(450, 88) };
        _cboTemplate = Pick(80, 22, 194);
        _cboTemplate.SelectedIndexChanged += (s, e) => { if (!_loading) OnTemplateSelected(); };
        var btnImport = Btn("Import", 280, 21, 78);
        var btnExport = Btn("Export", 362, 21, 78);
        btnImport.Click += (s, e) => ImportTemplate();
        btnExport.Click += (s, e) => QslShareUi.ShowExportMenu(btnExport, ExportTemplate, QslShare.KindCard);
        _tips.Tip(btnImport, "Import one or more card templates (.json, e.g. from another PC). Only cards - labels and sheets have their own window.");
        _tips.Tip(btnExport, "Export this card template, or all card templates at once - each its own file, without printer settings.");
        var cmds = new (string Text, int W, Action Run)[]
        {
            ("New", 56, NewTemplate), ("Save", 56, () => SaveTemplate(false)), ("Save as…", 72, () => SaveTemplate(true)),
            ("Copy", 56, CopyTemplate), ("Rename", 64, RenameTemplate), ("Delete", 60, DeleteTemplate)
        };
        int bx = 10;
        foreach (var c in cmds)
        {
            var b = Btn(c.Text, bx, 52, c.W);
            b.Click += (s, e) => c.Run();
            grpTemplate.Controls.Add(b);
            bx += c.W + 4;
        }
        grpTemplate.Controls.AddRange(new Control[] { L("Template:", 10, 22, 66), _cboTemplate, btnImport, btnExport });
        left.Controls.Add(grpTemplate);

        // Printer.
        var grpPrinter = new GroupBox { Text = "Printer", Location = new Point(6, 102), Size = new Size(450, 100) };
        _cboPrinter = Pick(80, 18, 230);
        foreach (string p in PrinterSettings.InstalledPrinters) _cboPrinter.Items.Add(p);
        _cboPrinter.SelectedIndexChanged += (s, e) =>
        {
            if (_loading) return;
            // Sources and paper types belong to the printer, so both lists are rebuilt.
            Apply(t => t.Printer = PrinterName);
            PopulateSources();
            PopulateMedia();
        };
        var btnSetup = Btn("Printer setup…", 316, 17, 120);
        btnSetup.Click += (s, e) => PrinterSetup();
        _tips.Tip(btnSetup, "Open the printer driver's own dialog (paper, tray / manual feed, quality). Remembered with this template.");
        _cboSource = Pick(80, 45, 356);
        _cboSource.SelectedIndexChanged += (s, e) => Apply(t => t.PaperSource = Chosen(_cboSource));
        _cboMedia = Pick(80, 72, 356);
        _cboMedia.SelectedIndexChanged += (s, e) => Apply(t => t.MediaTypeName = Chosen(_cboMedia));
        _tips.Tip(_cboSource, "The tray the cards are fed from, e.g. the manual feed. '(printer default)' leaves it to the driver.");
        _tips.Tip(_cboMedia, "The driver's own paper type: plain paper, card stock, glossy… '(printer default)' leaves it to the driver. Empty list = this printer has no paper types.");
        grpPrinter.Controls.AddRange(new Control[]
        {
            L("Printer:", 10, 18, 66), _cboPrinter, btnSetup, L("Source:", 10, 45, 66), _cboSource,
            L("Paper type:", 10, 72, 70), _cboMedia
        });
        left.Controls.Add(grpPrinter);

        // Card: size, turns, font, placement, feed, rows and the calibration sheet.
        var grpCard = new GroupBox { Text = "Card", Location = new Point(6, 210), Size = new Size(450, 196) };
        _numW = Num(80, 20, 60, 20, 400, 1, 1);
        _numH = Num(160, 20, 60, 20, 400, 1, 1);
        _numW.ValueChanged += (s, e) => Apply(t => t.WidthMm = (float)_numW.Value);
        _numH.ValueChanged += (s, e) => Apply(t => t.HeightMm = (float)_numH.Value);
        _cboRotation = Pick(362, 20, 74);
        _cboTextRot = Pick(362, 48, 74);
        foreach (var c in new[] { _cboRotation, _cboTextRot }) c.Items.AddRange(new object[] { "0°", "90°", "180°", "270°" });
        // The index times 90 gives the angle; BindValues turns the stored angle back through Norm / 90.
        _cboRotation.SelectedIndexChanged += (s, e) => Apply(t => t.Rotation = _cboRotation.SelectedIndex * 90);
        _cboTextRot.SelectedIndexChanged += (s, e) => Apply(t => t.TextRotation = _cboTextRot.SelectedIndex * 90);
        _tips.Tip(_cboRotation, "How the card lies in the printer: the turn from the design to the paper. The FEED arrow in the preview shows which edge goes in first.");
        _tips.Tip(_cboTextRot, "Turns the text on the card on top of that; the design turns with it in the preview.");
        _cboFont = Pick(80, 48, 120);
        foreach (FontFamily ff in FontFamily.Families.Take(400)) _cboFont.Items.Add(ff.Name);
        _cboFont.SelectedIndexChanged += (s, e) => Apply(t => t.FontFamily = _cboFont.SelectedItem?.ToString() ?? "Arial");
        _numBase = Num(256, 48, 48, 3, 40, 1, 0.5m);
        _numBase.ValueChanged += (s, e) => Apply(t => t.BaseSize = (float)_numBase.Value);
        _tips.Tip(_numBase, "Default text size. A field with its own size overrides it.");
        _chkCenter = new CheckBox { Text = "Centre on the sheet", Location = new Point(12, 78), AutoSize = true };
        _chkCenter.CheckedChanged += (s, e) => Apply(t => t.CenterOnPage = _chkCenter.Checked);
        _tips.Tip(_chkCenter, "Put the card in the middle of the sheet across the feed, for cards narrower than the paper.");
        _numCalX = Num(260, 76, 56, -100, 100, 1, 0.5m);
        _numCalY = Num(320, 76, 56, -100, 100, 1, 0.5m);
        _numCalX.ValueChanged += (s, e) => Apply(t => t.CalXmm = (float)_numCalX.Value);
        _numCalY.ValueChanged += (s, e) => Apply(t => t.CalYmm = (float)_numCalY.Value);
        _tips.Tip(_numCalX, "Moves everything printed on the card right (+) or left (-), in mm: measure it with the calibration sheet.");
        _tips.Tip(_numCalY, "Moves everything printed on the card down (+) or up (-), in mm.");
        _cboFeed = Pick(80, 106, 356);
        foreach (var (_, label) in QslCardFeed.Choices) _cboFeed.Items.Add(label);
        _cboFeed.SelectedIndexChanged += (s, e) => Apply(t => t.Feed = QslCardFeed.Choices[Math.Max(0, _cboFeed.SelectedIndex)].Key);
        _tips.Tip(_cboFeed, "Ask per card: you put each card in and print, skip or stop. Batch: one job for all cards. Automatic: one job per card, each sent when the printer has taken the last one.");
        _numPerCard = Num(120, 134, 50, 1, 30, 0, 1);
        _numPerCard.ValueChanged += (s, e) => Apply(t => t.QsosPerCard = (int)_numPerCard.Value);
        _numRowDist = Num(280, 134, 56, 1, 60, 1, 0.5m);
        _numRowDist.ValueChanged += (s, e) => Apply(t => t.RowDistanceMm = (float)_numRowDist.Value);
        _tips.Tip(_numPerCard, "QSOs with the same station on one card, each on its own row. More start a new card.");
        _tips.Tip(_numRowDist, "Distance from one QSO row to the next. The callsign and the manager print once, on the first row.");
        _chkCalSheet = new CheckBox { Text = "Show the calibration sheet", Location = new Point(12, 164), AutoSize = true };
        _chkCalSheet.CheckedChanged += (s, e) => RenderPreview();
        var btnCal = Btn("Print calibration sheet", 256, 162, 180);
        btnCal.Click += (s, e) => PrintCalibration();
        _tips.Tip(btnCal, "Print the card's grid with a cross through its middle on plain paper, at the offsets above: hold it against a card and correct the offsets.");
        grpCard.Controls.AddRange(new Control[]
        {
            L("Size:", 10, 20, 66), _numW, L("×", 142, 20, 16), _numH, L("mm", 222, 20, 30),
            L("Rotation:", 280, 20, 80), _cboRotation,
            L("Font:", 10, 48, 66), _cboFont, L("Base pt:", 204, 48, 50), _numBase,
            L("Text rot.:", 308, 48, 54), _cboTextRot, _chkCenter, L("Offset X/Y:", 180, 76, 78), _numCalX, _numCalY,
            L("mm", 380, 76, 30), L("Feed:", 10, 106, 66), _cboFeed,
            L("QSOs per card:", 10, 134, 106), _numPerCard, L("Row distance:", 180, 134, 96), _numRowDist,
            L("mm", 340, 134, 30), _chkCalSheet, btnCal
        });
        left.Controls.Add(grpCard);

        // Fields / Custom texts / Mask & mark.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        _edFields = new CardFieldListEditor("{CALL}") { Dock = DockStyle.Fill };
        _edCustom = new CardFieldListEditor("73") { Dock = DockStyle.Fill };
        _edMask = new MaskMarkListEditor { Dock = DockStyle.Fill };
        foreach (var (ed, title) in new (Control, string)[] { (_edFields, "Fields"), (_edCustom, "Custom texts"), (_edMask, "Mask && Mark") })
        {
            var page = new TabPage(title);
            page.Controls.Add(ed);
            tabs.TabPages.Add(page);
        }
        _edFields.Changed += SchedulePreview;
        _edCustom.Changed += SchedulePreview;
        _edMask.Changed += SchedulePreview;
        left.Controls.Add(tabs);
        PrintTabs.FramesFirst(tabs, (grpTemplate, "Template"), (grpPrinter, "Printer"), (grpCard, "Card"));

        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(bottom);

        Load += (s, e) =>
        {
            // As tall as the tallest tab needs, never taller than the screen.
            int chromeH = Height - ClientSize.Height;
            int h = Math.Min(PrintTabs.NeededHeight(tabs) + left.Padding.Vertical + bottom.Height + chromeH,
                             Screen.FromControl(this).WorkingArea.Height);
            MinimumSize = new Size(left.Width + this.LogicalToDeviceUnits(300) + Width - ClientSize.Width, h);
            Height = h;
            BeginInvoke(new Action(() => { RowSpacing.FixTree(left, 0, true); left.AutoScroll = true; }));
        };
        ResumeLayout(true);
    }

    // ---------------------------------------------------------- values ---

    /// <summary>Applies an edit to the working copy and redraws the preview a moment later.</summary>
    private void Apply(Action<QslCardTemplate> change)
    {
        if (_loading) return;
        change(_card);
        SchedulePreview();
    }

    private void SchedulePreview()
    {
        if (_loading) return;
        // Restarting the countdown draws only the last change of a burst.
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    /// <summary>The chosen entry of a list headed by "(printer default)", which stores empty.</summary>
    private static string Chosen(ComboBox c) => c.SelectedIndex > 0 ? c.SelectedItem?.ToString() ?? "" : "";

    private void FillValues()
    {
        // While _loading, the change handlers neither write back into _card nor redraw.
        _loading = true;
        _cboTemplate.Items.Clear();
        foreach (var t in _cards) _cboTemplate.Items.Add(t.Name);
        _cboTemplate.SelectedIndex = _cards.FindIndex(t => t.Name.Equals(_card.Name, StringComparison.OrdinalIgnoreCase));

        if (_cboPrinter.Items.Count > 0)
        {
            // The saved printer, else the system default, else the first one.
            int p = _cboPrinter.Items.IndexOf(_card.Printer);
            if (p < 0) p = _cboPrinter.Items.IndexOf(new PrinterSettings().PrinterName);
            _cboPrinter.SelectedIndex = Math.Max(0, p);
        }
        PopulateSources();
        PopulateMedia();

        var c = _card;
        _numW.Value = PrintQslSheetForm.Clamp(_numW, (decimal)c.WidthMm);
        _numH.Value = PrintQslSheetForm.Clamp(_numH, (decimal)c.HeightMm);
        _cboRotation.SelectedIndex = QslCardPrinter.Norm(c.Rotation) / 90;
        _cboTextRot.SelectedIndex = QslCardPrinter.Norm(c.TextRotation) / 90;
        int f = _cboFont.Items.IndexOf(c.FontFamily);
        if (f < 0) f = _cboFont.Items.IndexOf("Arial");
        if (_cboFont.Items.Count > 0) _cboFont.SelectedIndex = Math.Max(0, f);
        _numBase.Value = PrintQslSheetForm.Clamp(_numBase, (decimal)c.BaseSize);
        _chkCenter.Checked = c.CenterOnPage;
        _numCalX.Value = PrintQslSheetForm.Clamp(_numCalX, (decimal)c.CalXmm);
        _numCalY.Value = PrintQslSheetForm.Clamp(_numCalY, (decimal)c.CalYmm);
        _cboFeed.SelectedIndex = Array.FindIndex(QslCardFeed.Choices, x => x.Key == QslCardFeed.Norm(c.Feed));
        _numPerCard.Value = PrintQslSheetForm.Clamp(_numPerCard, c.QsosPerCard);
        _numRowDist.Value = PrintQslSheetForm.Clamp(_numRowDist, (decimal)c.RowDistanceMm);
        _edFields.Bind(c.Fields);
        _edCustom.Bind(c.CustomTexts);
        _edMask.Bind(c.MaskMarks);
        _loading = false;
    }

    /// <summary>
    /// Fills a printer list headed by "(printer default)" and selects the saved name, or the
    /// head when this printer does not offer it. Returns what is selected, as stored.
    /// </summary>
    private string FillPrinterList(ComboBox box, IEnumerable<string> names, string saved)
    {
        bool was = _loading;
        _loading = true;
        box.Items.Clear();
        box.Items.Add("(printer default)");
        foreach (var n in names) box.Items.Add(n);
        box.SelectedIndex = string.IsNullOrEmpty(saved) ? 0 : Math.Max(0, box.Items.IndexOf(saved));
        box.Enabled = box.Items.Count > 1;
        _loading = was;
        return Chosen(box);
    }

    // A saved source or paper type the printer lacks is cleared, so the print asks for neither.
    private void PopulateSources() => _card.PaperSource = FillPrinterList(_cboSource, QslCardPrinter.PaperSources(PrinterName), _card.PaperSource);

    private void PopulateMedia() => _card.MediaTypeName = FillPrinterList(_cboMedia, PrinterMedia.List(PrinterName).Select(m => m.Name), _card.MediaTypeName);

    /// <summary>The printer driver's own settings dialog; the choice is saved with the template at once.</summary>
    private void PrinterSetup()
    {
        if (string.IsNullOrEmpty(PrinterName)) { SetInfo("Select a printer first."); return; }
        // Saved driver settings belong to one printer; another printer starts from its defaults.
        string last = string.Equals(_card.DevModePrinter, PrinterName, StringComparison.OrdinalIgnoreCase) ? _card.DevModeBase64 : "";
        string? chosen = PrinterProperties.Show(Handle, PrinterName, last);
        if (chosen == null) return;
        _card.DevModeBase64 = chosen;
        _card.DevModePrinter = PrinterName;
        SaveTemplate(false);
        SetInfo("Printer settings saved for this template.");
    }

    /// <summary>Lit while the card differs from the saved template of its name.</summary>
    private void UpdateSaveBar()
    {
        if (_loading) return;
        PrintTabs.ShowDirty(_btnSaveBar, PrintTabs.Differs(_card, _cards.Find(t => t.Name.Equals(_card.Name, StringComparison.OrdinalIgnoreCase))));
    }

    // ------------------------------------------------------------ preview ---

    // The sheet and its printable edges, read again only when printer or card size changes.
    private string _pageKey = "\0";
    private SizeF _page;
    private PrinterEdges _edges = PrinterEdges.None;

    /// <summary>
    /// The sheet the cards are printed on: the printer's paper of the card's size when it lists
    /// one (the print picks that one too), else its default paper.
    /// </summary>
    private void RefreshPage()
    {
        string key = PrinterName + "|" + _card.WidthMm + "|" + _card.HeightMm;
        if (_pageKey == key) return;
        _pageKey = key;
        _page = new SizeF(210f, 297f);
        string paperName = "";
        try
        {
            var ps = new PrinterSettings { PrinterName = PrinterName };
            if (ps.IsValid)
            {
                // Hundredths of an inch, portrait, within 0.05 inch, as the print path matches it.
                int w = (int)Math.Round(Math.Min(_card.WidthMm, _card.HeightMm) / 25.4 * 100);
                int h = (int)Math.Round(Math.Max(_card.WidthMm, _card.HeightMm) / 25.4 * 100);
                var paper = ps.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.RawKind != 0 && Math.Abs(p.Width - w) <= 5 && Math.Abs(p.Height - h) <= 5)
                            ?? ps.DefaultPageSettings.PaperSize;
                _page = new SizeF(paper.Width * 0.254f, paper.Height * 0.254f);
                paperName = paper.PaperName;
            }
        }
        catch { }
        _edges = PrinterEdge.Read(PrinterName, paperName);
    }

    /// <summary>The first card to print at true proportions, or the calibration sheet.</summary>
    private void RenderPreview()
    {
        UpdateSaveBar();
        var cards = QslCardPrinter.BuildCards(_records, _card.QsosPerCard);
        try
        {
            RefreshPage();
            if (_chkCalSheet.Checked)
            {
                _preview.LabelWmm = _page.Width;
                _preview.LabelHmm = _page.Height;
                _preview.SetImage(QslCardPrinter.RenderCalibrationPreview(_card, _page.Width, _page.Height, 100, _edges));
                SetInfo($"Calibration sheet on {_page.Width:0.#} × {_page.Height:0.#} mm paper"
                        + (_edges.Any ? ", dashed: what this printer can reach" : "")
                        + ". Print it, lay a card on it and correct the offsets.");
                return;
            }
            var d = QslCardPrinter.DesignSize(_card);
            _preview.LabelWmm = d.Width;
            _preview.LabelHmm = d.Height;
            _preview.SetImage(QslCardPrinter.RenderPreview(_card, cards.FirstOrDefault() ?? new List<QsoRecord>(), _settings,
                edges: _edges, pageWmm: _page.Width, pageHmm: _page.Height));

            var (dl, dt, dr, db) = QslCardPrinter.UnprintableInDesign(_card, _edges, _page.Width, _page.Height);
            var dead = new[] { ("left", dl), ("top", dt), ("right", dr), ("bottom", db) }
                .Where(x => x.Item2 > 0.05f).Select(x => $"{x.Item1} {x.Item2:0.#}").ToList();
            string main = cards.Count == 0
                ? $"Card {_card.WidthMm:0.#} × {_card.HeightMm:0.#} mm — no QSOs selected."
                : $"Card {_card.WidthMm:0.#} × {_card.HeightMm:0.#} mm — {cards.Count} card(s) to print for {_records.Count} QSO(s).";
            SetInfo(dead.Count == 0 ? main : main + "   ⚠  Outside the printable area (red): " + string.Join(" · ", dead) + " mm.");
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QSL card preview", ex);
            SetInfo("Preview failed — see QSLPrint.log");
        }
    }

    private void SetInfo(string text) => _lblInfo.Text = text;

    // ------------------------------------------------------------ printing ---

    private void PrintCalibration()
    {
        if (string.IsNullOrEmpty(PrinterName)) { SetInfo("Choose a printer first."); return; }
        try
        {
            QslCardPrinter.PrintCalibration(_card, _settings, PrinterName);
            SetInfo("Calibration sheet sent to " + PrinterName + ".");
        }
        catch (Exception ex)
        {
            AppLogger.App.Exception("QSL card calibration print", ex);
            MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void DoPrint()
    {
        if (string.IsNullOrEmpty(PrinterName)) { SetInfo("Choose a printer first."); return; }
        var cards = QslCardPrinter.BuildCards(_records, _card.QsosPerCard);
        if (cards.Count == 0) { SetInfo("Nothing to print."); return; }

        // The printer pick and the layout are remembered even if the print fails.
        SaveTemplate(false);
        PrintedRecords.Clear();
        try
        {
            switch (QslCardFeed.Norm(_card.Feed))
            {
                case QslCardFeed.Batch: PrintAsBatch(cards); break;
                case QslCardFeed.Automatic: PrintAutomatic(cards); break;
                default: PrintAskingPerCard(cards); break;
            }
        }
        catch (Exception ex)
        {
            // The cards that came out before the failure still count.
            AppLogger.App.Exception("QSL card print", ex);
            MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        if (PrintedRecords.Count == 0) { SetInfo("No card printed."); return; }

        var sent = PrintQslSheetForm.PromptQslSent(this, PrintedRecords.Count);
        if (sent != null)
        {
            MarkQslSent = true;
            QslSentDate = sent.Value.date;
            QslSentVia = sent.Value.via;
        }
        // OK even when marking is declined: the caller reads MarkQslSent.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Each card its own job, after the user has put it in: print it, skip it, or stop.</summary>
    private void PrintAskingPerCard(List<List<QsoRecord>> cards)
    {
        var print = new TaskDialogButton("Print");
        var skip = new TaskDialogButton("Skip");
        var stop = new TaskDialogButton("Stop");
        for (int i = 0; i < cards.Count; i++)
        {
            var page = new TaskDialogPage
            {
                Caption = "Pre-Printed QSL Cards", Heading = $"Card {i + 1} of {cards.Count}: {cards[i][0].Callsign}",
                Text = $"{cards[i].Count} QSO(s). Put the card in the printer, then click Print.",
                Buttons = { print, skip, stop }, DefaultButton = print,
            };
            var answer = TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
            if (answer == skip) continue;
            // Stop, or the dialog closed.
            if (answer != print) break;
            QslCardPrinter.PrintCard(_card, cards[i], _settings, PrinterName);
            PrintedRecords.AddRange(cards[i]);
        }
    }

    /// <summary>All cards in one job; stopping after a page leaves the rest unprinted.</summary>
    private void PrintAsBatch(List<List<QsoRecord>> cards)
    {
        if (!ConfirmRun(cards.Count, "in one print job")) return;
        using var run = new CardRun(this, cards.Count);
        QslCardPrinter.PrintBatch(_card, cards, _settings, PrinterName,
            pageDone: n => { PrintedRecords.AddRange(cards[n - 1]); run.Report(n + 1, ""); },
            stopAfterPage: () => run.StopAsked);
    }

    /// <summary>
    /// One job per card under its own document name; the next one goes when the Windows queue no
    /// longer holds it. A card counts as printed once it has left the queue.
    /// </summary>
    private void PrintAutomatic(List<List<QsoRecord>> cards)
    {
        if (!ConfirmRun(cards.Count, "one print job each")) return;
        using var run = new CardRun(this, cards.Count);
        // The time tells this run's jobs from any older ones of the same name.
        string stamp = DateTime.Now.ToString("HHmmss");
        for (int i = 0; i < cards.Count && !run.StopAsked; i++)
        {
            run.Report(i + 1, "sending");
            string doc = $"QSLPrint card {i + 1} of {cards.Count} {stamp}";
            QslCardPrinter.PrintCard(_card, cards[i], _settings, PrinterName, doc);
            if (!WaitWhileQueued(doc, i + 1, run)) break;
            PrintedRecords.AddRange(cards[i]);
        }
    }

    /// <summary>
    /// Waits while the queue holds the job, showing the printer's problem or activity. False when
    /// the user stopped while it waited; a queue that cannot be read counts as unknown and it goes on.
    /// </summary>
    private bool WaitWhileQueued(string doc, int card, CardRun run)
    {
        while (true)
        {
            QueueLook? look;
            // No Windows spooler (winspool.drv) here: the queue is unknown.
            try { look = PrintQueue.Look(PrinterName, doc); }
            catch (DllNotFoundException) { look = null; }
            if (look is not { InQueue: true }) return true;
            run.Report(card, look.Problem.Length > 0 ? "⚠ " + look.Problem : look.Activity);
            for (int k = 0; k < 10 && !run.StopAsked; k++) { Thread.Sleep(50); Application.DoEvents(); }
            if (run.StopAsked) return false;
        }
    }

    private bool ConfirmRun(int count, string how)
        => PrintNotice.Confirm(this, "Pre-Printed QSL Cards",
            $"{count} card(s), {how}. Put {count} pre-printed card(s) in the printer, the right way up.",
            PrinterName, null, _card.PaperSource,
            "Afterwards you are asked whether to mark the printed QSOs as QSL sent.");

    // ----------------------------------------------------------- templates ---

    private void OnTemplateSelected()
    {
        int i = _cboTemplate.SelectedIndex;
        if (i < 0 || i >= _cards.Count) return;
        _card = Clone(_cards[i]);
        Remember();
        FillValues();
        RenderPreview();
    }

    private void Remember()
    {
        _settings.Set("qsl_card", "last_template", _card.Name);
        _settings.Save();
    }

    /// <summary>Stores the list, remembers the current card and shows it again.</summary>
    private void Store(string info)
    {
        QslCardStore.Save(_cards);
        Remember();
        FillValues();
        RenderPreview();
        SetInfo(info);
    }

    private void NewTemplate()
    {
        _card = new QslCardTemplate { Name = UniqueName("New card") };
        QslCardTemplate.SeedMaskMarks(_card.MaskMarks);
        _cards.Add(Clone(_card));
        Store($"New card \"{_card.Name}\".");
    }

    private void SaveTemplate(bool saveAs)
    {
        if (saveAs)
        {
            string? name = PrintQslSheetForm.PromptText(this, "Save card template as", _card.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            // Save as never overwrites another template.
            _card.Name = UniqueName(name);
        }
        int i = _cards.FindIndex(t => t.Name.Equals(_card.Name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _cards[i] = Clone(_card);
        else _cards.Add(Clone(_card));
        Store($"Saved \"{_card.Name}\".");
    }

    private void RenameTemplate()
    {
        string oldName = _card.Name;
        string? name = PrintQslSheetForm.PromptText(this, "Rename card template", oldName)?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name!.Equals(oldName, StringComparison.OrdinalIgnoreCase)) return;
        if (_cards.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            SetInfo($"A template named \"{name}\" already exists.");
            return;
        }
        // The stored entry under the old name is replaced in its place, with the edits made so far.
        int at = _cards.FindIndex(t => t.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase));
        _card.Name = name;
        _cards.Insert(at < 0 ? _cards.Count : at, Clone(_card));
        if (at >= 0) _cards.RemoveAt(at + 1);
        Store($"Renamed to \"{name}\".");
    }

    private void CopyTemplate()
    {
        // The original keeps the current edits, even if the name prompt is cancelled.
        SaveTemplate(false);
        string? name = PrintQslSheetForm.PromptText(this, "Copy card template as", _card.Name + " copy");
        if (string.IsNullOrWhiteSpace(name)) return;
        _card = Clone(_card);
        _card.Name = UniqueName(name!.Trim());
        _cards.Add(Clone(_card));
        Store($"Copied to \"{_card.Name}\".");
    }

    private void DeleteTemplate()
    {
        // One template always remains: the constructor reads _cards[0].
        if (_cards.Count <= 1) { SetInfo("The last template cannot be deleted."); return; }
        if (MessageBox.Show(this, $"Delete \"{_card.Name}\"?", "Delete card template",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        string gone = _card.Name;
        _cards.RemoveAll(t => t.Name.Equals(gone, StringComparison.OrdinalIgnoreCase));
        _card = Clone(_cards[0]);
        Store($"Deleted \"{gone}\".");
    }

    /// <summary>The wanted name, or with " 2", " 3"… added when it is taken.</summary>
    private string UniqueName(string want)
    {
        string name = want;
        for (int n = 2; _cards.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{want} {n}";
        return name;
    }

    private void ExportTemplate()
    {
        if (QslShareUi.ExportOne(this, _card, QslShare.KindCard, _card.Name)) SetInfo("Exported.");
    }

    /// <summary>Imports card templates and shows the last one imported.</summary>
    private void ImportTemplate()
    {
        var r = QslShareUi.Import(this, QslShare.KindCard);
        if (r == null || r.NewCards.Count == 0) return;
        _cards = QslCardStore.Load();
        _card = Clone(_cards.First(t => t.Name == r.NewCards[^1]));
        Store($"Imported {r.NewCards.Count} card template(s).");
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

    /// <summary>
    /// The small window of a batch or automatic run: which card is going out, what the printer
    /// says, and a button to stop after the current card. The print runs on this thread, so
    /// Report lets the click through. The print window stays disabled meanwhile.
    /// </summary>
    private sealed class CardRun : Form
    {
        private readonly Form _owner;
        private readonly Label _what = new() { Location = new Point(12, 14), Size = new Size(336, 36) };
        private readonly int _count;

        public bool StopAsked { get; private set; }

        public CardRun(Form owner, int count)
        {
            _owner = owner;
            _count = count;
            Text = "Printing QSL cards";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 92);
            Font = new Font("Arial", 9f);
            var stop = new Button { Text = "Stop after this card", Location = new Point(190, 54), Size = new Size(158, 28) };
            stop.Click += (s, e) => { StopAsked = true; stop.Enabled = false; _what.Text += " - stopping"; };
            Controls.AddRange(new Control[] { _what, stop });
            owner.Enabled = false;
            Show(owner);
            Report(1, "");
        }

        public void Report(int card, string printer)
        {
            _what.Text = $"Card {Math.Min(card, _count)} of {_count}" + (printer.Length > 0 ? " - " + printer : "");
            Application.DoEvents();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _owner.Enabled = true;
            base.Dispose(disposing);
        }
    }
}
