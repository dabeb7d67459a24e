/*
 * Builds a WinForms dialog that edits a QSL sheet template and prints the given QSO records onto
 * label sheets. The constructor loads every template from QslSheetStore, takes a JSON clone of the
 * last used one as the working copy _sheet, builds the controls, fills them from that copy under
 * the _loading guard, and draws a first preview. Control handlers write into _sheet through Apply,
 * which restarts a 200 ms timer so the costly preview render runs once after a burst of edits.
 * Template commands keep _sheets, the store and the last_template setting in step, then refresh
 * the controls through FillValues. Printing builds label units from the records, asks for the
 * first free sheet position, saves the template, hands everything to QslSheetPrinter and then
 * offers to mark the QSOs as QSL sent through public properties.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SysaBex.Helpers;
using SysaBex.Models;

namespace SysaBex.Forms
{
    /// <summary>
    /// Prints QSL label sheets from a saved sheet template. Labels are laid out by the
    /// QslSheetTemplate grid; QSOs that do not fit on one label spill onto the next
    /// label of the same station.
    /// </summary>
    public class PrintQslSheetForm : Form
    {
        /// <summary>
        /// The QSOs passed in by the caller; a null list becomes an empty one, and the preview then
        /// reports that no QSOs are selected.
        /// </summary>
        private readonly List<QsoRecord> _records;
        private readonly AppSettings _settings;

        /// <summary>
        /// In-memory list of every stored sheet template, in store order; FillValues fills the
        /// template combo box in the same order, so a combo index is also an index into this list.
        /// </summary>
        private List<QslSheetTemplate> _sheets;
        /// <summary>
        /// Working copy being edited, set from clones, so edits stay out of _sheets until
        /// SaveTemplate copies it back.
        /// </summary>
        private QslSheetTemplate _sheet;
        /// <summary>
        /// Set while controls are filled from _sheet; Apply, SchedulePreview, UpdateSaveBar and the
        /// template and printer handlers then do nothing, so programmatic selection changes are
        /// neither written back nor treated as user edits.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Save button in the bottom bar; UpdateSaveBar lights it while _sheet differs from its
        /// stored version.
        /// </summary>
        private Button? _btnSaveBar;
        private ComboBox _cboTemplate;
        private ComboBox _cboPrinter;
        private ComboBox _cboPaper;
        private ComboBox _cboSource;
        private ComboBox _cboMedia;
        private NumericUpDown _numBase;
        private NumericUpDown _numCall;
        private NumericUpDown _numMarX;
        private NumericUpDown _numMarY;
        private NumericUpDown _numMaxRows;
        private ComboBox _cboFont;
        private ComboBox _cboBorder;
        private ComboBox _cboTextRot;
        private CheckBox _chkHeaderRule;
        private LineEditor _edHeader;
        private LineEditor _edFooter;
        private ColumnEditor _edCols;
        private MaskMarkListEditor _edMask;
        /// <summary>
        /// First free label position for the next print, counted from zero: SheetsNeeded and
        /// DoPrint subtract it from the cell count. It starts at 0 and moves on after each
        /// successful print.
        /// </summary>
        private int _startIndex;
        private Label _lblInfo;
        private Label _lblSheetSummary;
        private Label _lblSheetFit;
        private LabelPreview _preview;

        /// <summary>
        /// Empty when no printer is selected; DoPrint and PrinterSetup stop with a message in that
        /// case.
        /// </summary>
        private string PrinterName => _cboPrinter.SelectedItem?.ToString() ?? "";

        /// <summary>
        /// Debounce timer for the preview: Apply and SchedulePreview stop and restart it, so a
        /// render happens only once 200 ms pass without another edit.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refreshTimer = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// One tooltip component shared by all controls; released in Dispose.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };

        /// <summary>Date and method chosen when the printed QSOs are to be marked as QSL sent.</summary>
        public string QslSentDate { get; private set; } = "";
        /// <summary>
        /// Set together with QslSentDate only when the user answers Yes in PromptQslSent after a
        /// successful print; otherwise both stay empty.
        /// </summary>
        public string QslSentVia { get; private set; } = "";

        public PrintQslSheetForm(List<QsoRecord> records, AppSettings settings)
        {
            _records  = records ?? new List<QsoRecord>();
            _settings = settings;

            // Falls back to the first stored template when no template carries the saved name;
            // like every name comparison here, the lookup ignores case.
            _sheets   = QslSheetStore.Load();
            var last  = _settings.Get("qsl_sheet", "last_template", "");
            _sheet    = Clone(_sheets.FirstOrDefault(t => t.Name.Equals(last, StringComparison.OrdinalIgnoreCase))
                      ?? _sheets[0]);

            // BuildUi must run first, because FillValues and BindContent write into the controls
            // it creates.
            BuildUi();
            UITheme.Apply(this);
            FillValues();

            // Typing costs little - the redraw costs a lot, so only the last state is drawn.
            _refreshTimer.Tick += (s, e) => { _refreshTimer.Stop(); RenderPreview(); };
            // The timer is a plain field, not part of a component container, so it is released
            // here when the form closes.
            FormClosed += (s, e) => _refreshTimer.Dispose();

            // The first preview is drawn directly instead of waiting for the timer.
            RenderPreview();
        }

        /// <summary>
        /// Deep copy by a Newtonsoft.Json round trip: the result shares no object references with
        /// the input, so editing the clone's content, lines or columns leaves the original
        /// untouched. Only what the serializer writes and reads survives the copy.
        /// </summary>
        internal static QslSheetTemplate Clone(QslSheetTemplate t)
            => JsonConvert.DeserializeObject<QslSheetTemplate>(JsonConvert.SerializeObject(t))!;

        // ---------------------------------------------------------------- layout ---

        private void BuildUi()
        {
            // Local factory for number boxes: position, width, range, decimal places and step. The
            // range matters later, because BindContent clamps stored values into it.
            NumericUpDown Num(int x, int top, int w, decimal min, decimal max, int dec, decimal inc)
                => new NumericUpDown
                {
                    Location = new Point(x, top), Width = w, Minimum = min, Maximum = max,
                    DecimalPlaces = dec, Increment = inc
                };

            // Layout is suspended while the control tree is built and resumed with a forced layout
            // at the end.
            SuspendLayout();
            // Designed at 96 DPI and scaled by the system DPI, so the pixel positions below are
            // logical units.
            AutoScaleDimensions = new SizeF(96f, 96f);
            AutoScaleMode   = AutoScaleMode.Dpi;
            Text            = "Print QSL Label Sheets";
            Icon            = UITheme.AppIcon;
            StartPosition   = FormStartPosition.CenterParent;
            MinimumSize     = new Size(1040, 720);
            ClientSize      = new Size(1100, 800);
            Font            = new Font("Arial", 9f);

            // Bottom bar - added last so it docks first (WinForms docks in reverse
            // z-order). The buttons are placed against the right edge by hand.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 42 };

            var btnPrint = new Button
            {
                Text = "Print", Location = new Point(0, 8), Size = new Size(85, 28),
                BackColor = Color.LimeGreen
            };
            btnPrint.Click += (s, e) => DoPrint();

            var btnClose = new Button
            {
                Text = "Close", Location = new Point(0, 8), Size = new Size(85, 28),
                DialogResult = DialogResult.Cancel
            };

            // Second Save button in the bottom bar; it does the same as the Save button in the
            // template group.
            _btnSaveBar = PrintTabs.SaveButton();
            _btnSaveBar.Top = 8;
            _btnSaveBar.Click += (s, e) => SaveTemplate(false);

            // Places Close, Print and Save from the right edge leftwards, with edge and gap
            // converted to device pixels so spacing follows the DPI; the info label takes the
            // width left over. At 96 DPI on a 700 px bar: Close at 700-85-10 = 605, Print at
            // 605-85-8 = 512, Save to the left of that.
            void PlaceBottomButtons()
            {
                int edge = this.LogicalToDeviceUnits(10);
                int gap  = this.LogicalToDeviceUnits(8);
                btnClose.Left    = bottom.ClientSize.Width - btnClose.Width - edge;
                btnPrint.Left    = btnClose.Left - btnPrint.Width - gap;
                _btnSaveBar.Left = btnPrint.Left - _btnSaveBar.Width - gap;
                // Clamped at zero, so a very narrow bar cannot give the label a negative width.
                _lblInfo.Width   = Math.Max(0, _btnSaveBar.Left - _lblInfo.Left - gap);
            }

            // The buttons are positioned by hand rather than anchored, so every resize of the bar
            // places them again.
            bottom.Resize += (s, e) => PlaceBottomButtons();

            _lblInfo = new Label
            {
                Location = new Point(10, 14), Size = new Size(600, 20),
                ForeColor = SystemColors.GrayText
            };
            // Plain left-aligned, ellipsis at the edge.
            _lblInfo.AutoEllipsis = true;

            bottom.Controls.AddRange(new Control[] { _lblInfo, _btnSaveBar, btnPrint, btnClose });
            // Escape and the Close button both end the dialog with DialogResult.Cancel.
            CancelButton = btnClose;
            _tips.Tip(btnPrint, "Print the selected QSOs onto label sheets, starting at the chosen position.");

            // Preview fills what is left on the right.
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(232, 232, 235) };
            _preview  = new LabelPreview { Dock = DockStyle.Fill };
            right.Controls.Add(_preview);

            // Controls - fixed width so a long template never pushes them off.
            const int leftW = 512;
            var left = new Panel
            {
                Dock = DockStyle.Left, Width = leftW, Padding = new Padding(8)
            };

            // Running top of the next group box; each group below adds its own height plus an 8 px
            // gap (88+8, 128+8, 76+8).
            int y = 6;

            var grpTemplate = new GroupBox { Text = "Template", Location = new Point(6, y), Size = new Size(450, 88) };
            grpTemplate.Controls.Add(MakeLabel("Template:", 10, 22, 66, ContentAlignment.MiddleLeft));
            _cboTemplate     = new ComboBox {
                Location = new Point(80, 22), Width = 194, DropDownStyle = ComboBoxStyle.DropDownList };
            // Ignored while FillValues fills the list, so only a user's pick reloads a template.
            _cboTemplate.SelectedIndexChanged += (s, e) => { if (!_loading) OnTemplateSelected(); };
            grpTemplate.Controls.Add(_cboTemplate);

            var btnImport = new Button { Text = "Import", Location = new Point(280, 21), Width = 78, Height = 26 };
            var btnExport = new Button { Text = "Export", Location = new Point(362, 21), Width = 78, Height = 26 };
            btnImport.Click += (s, e) => ImportTemplate();
            btnExport.Click += (s, e) => QslShareUi.ShowExportMenu(btnExport, ExportTemplate, "qsl-sheet");
            grpTemplate.Controls.AddRange(new Control[] { btnImport, btnExport });
            _tips.Tip(btnImport, "Import one or more sheet templates (.json, e.g. from another PC). Only sheets - labels and cards have their own window.");
            _tips.Tip(btnExport, "Export this sheet template, or all sheet templates at once - each its own file, without printer settings.");

            var btnNew    = new Button { Text = "New",      Location = new Point(10,  52), Width = 56, Height = 26 };
            var btnSave   = new Button { Text = "Save",     Location = new Point(70,  52), Width = 56, Height = 26 };
            var btnSaveAs = new Button { Text = "Save as…", Location = new Point(130, 52), Width = 72, Height = 26 };
            var btnCopy   = new Button { Text = "Copy",     Location = new Point(206, 52), Width = 56, Height = 26 };
            var btnRename = new Button { Text = "Rename",   Location = new Point(266, 52), Width = 64, Height = 26 };
            var btnDelete = new Button { Text = "Delete",   Location = new Point(334, 52), Width = 60, Height = 26 };

            btnNew.Click    += (s, e) => NewTemplate();
            btnSave.Click   += (s, e) => SaveTemplate(false);
            btnSaveAs.Click += (s, e) => SaveTemplate(true);
            btnCopy.Click   += (s, e) => CopyTemplate();
            btnRename.Click += (s, e) => RenameTemplate();
            btnDelete.Click += (s, e) => DeleteTemplate();

            grpTemplate.Controls.AddRange(new Control[] { btnNew, btnSave, btnSaveAs, btnCopy, btnRename, btnDelete });
            left.Controls.Add(grpTemplate);

            // Printer group.
            y += 96;
            var grpPrinter = new GroupBox { Text = "Printer", Location = new Point(6, y), Size = new Size(450, 128) };
            grpPrinter.Controls.Add(MakeLabel("Printer:", 10, 18, 66, ContentAlignment.MiddleLeft));
            _cboPrinter      = new ComboBox {
                Location = new Point(80, 18), Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            // Every printer installed on this machine, by name; the list is read once, when the
            // dialog is built.
            foreach (string p in PrinterSettings.InstalledPrinters)
                _cboPrinter.Items.Add(p);
            _cboPrinter.SelectedIndexChanged += (s, e) =>
            {
                if (_loading) return;
                // The printer is stored first, then paper, sources and media are rebuilt for the new
                // printer.
                Apply(t => t.Printer = PrinterName);
                // PopulatePaper and PopulateSources run here with _loading false, so their new
                // selections reach _sheet through Apply; PopulateMedia guards itself and writes
                // MediaTypeName directly.
                PopulatePaper();
                PopulateSources();
                PopulateMedia();
            };
            grpPrinter.Controls.Add(_cboPrinter);

            var btnSetup = new Button
            {
                Text = "Printer setup…", Location = new Point(316, 17), Width = 120, Height = 25
            };
            btnSetup.Click += (s, e) => PrinterSetup();
            _tips.Tip(btnSetup, "Open the printer driver's own dialog (paper, tray / manual feed, quality). Remembered with this template.");
            grpPrinter.Controls.Add(btnSetup);

            grpPrinter.Controls.Add(MakeLabel("Paper:", 10, 45, 66, ContentAlignment.MiddleLeft));
            _cboPaper        = new ComboBox {
                Location = new Point(80, 45), Width = 356, DropDownStyle = ComboBoxStyle.DropDownList };
            // Stores the paper's display name as the driver reports it; no selection stores an
            // empty name.
            _cboPaper.SelectedIndexChanged += (s, e) => Apply(t => t.PaperName = _cboPaper.SelectedItem?.ToString() ?? "");
            grpPrinter.Controls.Add(_cboPaper);

            grpPrinter.Controls.Add(MakeLabel("Source:", 10, 72, 66, ContentAlignment.MiddleLeft));
            _cboSource       = new ComboBox {
                Location = new Point(80, 72), Width = 356, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is "(printer default)" and stores an empty string; any other entry stores
            // its own name.
            _cboSource.SelectedIndexChanged += (s, e) => Apply(t =>
                t.PaperSource = _cboSource.SelectedIndex > 0 ? (_cboSource.SelectedItem?.ToString() ?? "") : "");
            grpPrinter.Controls.Add(_cboSource);

            grpPrinter.Controls.Add(MakeLabel("Paper type:", 10, 99, 70, ContentAlignment.MiddleLeft));
            _cboMedia        = new ComboBox {
                Location = new Point(80, 99), Width = 356, DropDownStyle = ComboBoxStyle.DropDownList };
            // Same convention as the source list: the default entry at index 0 stores an empty
            // name.
            _cboMedia.SelectedIndexChanged += (s, e) => Apply(t =>
                t.MediaTypeName = _cboMedia.SelectedIndex > 0 ? (_cboMedia.SelectedItem?.ToString() ?? "") : "");
            grpPrinter.Controls.Add(_cboMedia);
            _tips.Tip(_cboMedia, "The driver's own paper type (the 'Papiersoort' row in the Windows print dialog): plain paper, labels, card stock, glossy… '(printer default)' leaves it to the driver. Empty list = this printer has no paper types.");
            left.Controls.Add(grpPrinter);

            // Sheet - number of labels, size, margins.
            y += 136;
            var grpSheet = new GroupBox { Text = "Sheet layout", Location = new Point(6, y), Size = new Size(450, 76) };
            _lblSheetSummary = MakeLabel("", 10, 18, 430, ContentAlignment.MiddleLeft);
            _lblSheetSummary.Font = new Font("Arial", 9f, FontStyle.Bold);
            grpSheet.Controls.Add(_lblSheetSummary);
            _lblSheetFit = MakeLabel("", 10, 44, 300, ContentAlignment.MiddleLeft);
            _lblSheetFit.ForeColor = SystemColors.GrayText;
            grpSheet.Controls.Add(_lblSheetFit);
            var btnLayout = new Button { Text = "Edit sheet layout…", Location = new Point(316, 44), Width = 124, Height = 26 };
            btnLayout.Click += (s, e) => EditLayout();
            grpSheet.Controls.Add(btnLayout);
            _tips.Tip(btnLayout, "Number of labels, page size, margins, spacing and calibration — with a preview of the sheet beside it.");
            left.Controls.Add(grpSheet);

            // Label content - font sizes and spacing.
            y += 84;
            var grpContent = new GroupBox { Text = "Label content", Location = new Point(6, y), Size = new Size(450, 400) };

            grpContent.Controls.Add(MakeLabel("Font:", 10, 20, 46, ContentAlignment.MiddleLeft));
            _cboFont = new ComboBox { Location = new Point(58, 20), Width = 132,
                                      DropDownStyle = ComboBoxStyle.DropDownList };
            // Only the first 400 families are listed; a saved font outside them is not found by
            // BindContent and falls back to Consolas, or to the first entry.
            foreach (FontFamily ff in FontFamily.Families.Take(400))
                _cboFont.Items.Add(ff.Name);
            // Consolas is stored when nothing is selected.
            _cboFont.SelectedIndexChanged += (s, e) => Apply(t => t.Content.FontFamily = _cboFont.SelectedItem?.ToString() ?? "Consolas");
            grpContent.Controls.Add(_cboFont);

            grpContent.Controls.Add(MakeLabel("Base pt:", 198, 20, 54, ContentAlignment.MiddleLeft));
            // Base and call sizes run from 3 to 40 pt in 0.5 pt steps with one decimal.
            _numBase = Num(254, 20, 54, 3, 40, 1, 0.5m);
            _numBase.ValueChanged += (s, e) => Apply(t => t.Content.BaseSize = (float)_numBase.Value);
            grpContent.Controls.Add(_numBase);

            grpContent.Controls.Add(MakeLabel("Call pt:", 314, 20, 46, ContentAlignment.MiddleLeft));
            _numCall = Num(362, 20, 54, 3, 40, 1, 0.5m);
            _numCall.ValueChanged += (s, e) => Apply(t => t.Content.CallSize = (float)_numCall.Value);
            grpContent.Controls.Add(_numCall);

            grpContent.Controls.Add(MakeLabel("Margin X/Y:", 10, 48, 70, ContentAlignment.MiddleLeft));
            // Inner label margins from 0 to 40 mm in 0.5 mm steps.
            _numMarX = Num(82, 48, 54, 0, 40, 1, 0.5m);
            _numMarY = Num(140, 48, 54, 0, 40, 1, 0.5m);
            _numMarX.ValueChanged += (s, e) => Apply(t => t.Content.MarginXmm = (float)_numMarX.Value);
            _numMarY.ValueChanged += (s, e) => Apply(t => t.Content.MarginYmm = (float)_numMarY.Value);
            grpContent.Controls.AddRange(new Control[] { _numMarX, _numMarY });
            grpContent.Controls.Add(MakeLabel("mm", 198, 48, 34, ContentAlignment.MiddleLeft));

            grpContent.Controls.Add(MakeLabel("Max QSO rows:", 234, 48, 92, ContentAlignment.MiddleLeft));
            // Whole rows only, 1 to 30.
            _numMaxRows = Num(328, 48, 54, 1, 30, 0, 1);
            _numMaxRows.ValueChanged += (s, e) => Apply(t => t.Content.MaxRowsPerLabel = (int)_numMaxRows.Value);
            grpContent.Controls.Add(_numMaxRows);
            _chkHeaderRule = new CheckBox { Text = "Line under header", Location = new Point(12, 78), AutoSize = true };
            _chkHeaderRule.CheckedChanged += (s, e) => Apply(t => t.Content.HeaderRule = _chkHeaderRule.Checked);
            grpContent.Controls.Add(_chkHeaderRule);

            grpContent.Controls.Add(MakeLabel("Table borders:", 160, 76, 88, ContentAlignment.MiddleLeft));
            _cboBorder = new ComboBox { Location = new Point(252, 76), Width = 120,
                                        DropDownStyle = ComboBoxStyle.DropDownList };
            _cboBorder.Items.AddRange(new object[] { "None", "Rows", "Grid" });
            // The item position is cast straight to QslTableBorder, so the three items must stay
            // in the order of that enum's values.
            _cboBorder.SelectedIndexChanged += (s, e) => Apply(t =>
                t.Content.TableBorder = (QslTableBorder)_cboBorder.SelectedIndex);
            grpContent.Controls.Add(_cboBorder);
            _tips.Tip(_chkHeaderRule, "Draw a line under the column headings of the QSO table.");
            _tips.Tip(_cboBorder, "Lines around the QSO table: none, a line between rows, or a full grid.");

            // Rotation - turns the whole label, preview included.
            grpContent.Controls.Add(MakeLabel("Text rotation:", 10, 104, 92, ContentAlignment.MiddleLeft));
            _cboTextRot = new ComboBox { Location = new Point(108, 104), Width = 96,
                                         DropDownStyle = ComboBoxStyle.DropDownList };
            _cboTextRot.Items.AddRange(new object[] { "0°", "90°", "180°", "270°" });
            // Item index times 90 gives the angle in degrees: "270°" at index 3 stores 270.
            _cboTextRot.SelectedIndexChanged += (s, e) => Apply(t => t.TextRotation = _cboTextRot.SelectedIndex * 90);
            grpContent.Controls.Add(_cboTextRot);
            _tips.Tip(_cboTextRot, "How the text sits on the label. The preview turns with it; the sheet grid is unaffected.");

            // ---- Header / QSO table / Footer / Mask & mark editors --------
            // One tab per block of the label body.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var tabHeader = new TabPage("Header");
            var tabTable  = new TabPage("QSO Table");
            var tabFooter = new TabPage("Footer");
            var tabMask   = new TabPage("Mask && Mark");
            // The header, column and footer editors receive SchedulePreview to call after a
            // change, so their edits reach the preview through the same debounce timer as Apply.
            _edHeader = new LineEditor(SchedulePreview, _tips);
            _edHeader.Root.Dock = DockStyle.Fill;
            tabHeader.Controls.Add(_edHeader.Root);
            _edCols = new ColumnEditor(SchedulePreview, _tips);
            _edCols.Root.Dock = DockStyle.Fill;
            tabTable.Controls.Add(_edCols.Root);
            _edFooter = new LineEditor(SchedulePreview, _tips);
            _edFooter.Root.Dock = DockStyle.Fill;
            tabFooter.Controls.Add(_edFooter.Root);
            _edMask   = new MaskMarkListEditor { Dock = DockStyle.Fill };
            // The mask editor raises an event instead, wired to the same scheduler.
            _edMask.Changed += SchedulePreview;
            tabMask.Controls.Add(_edMask);
            tabs.TabPages.AddRange(new[] { tabHeader, tabTable, tabFooter, tabMask });

            // The content group keeps a fixed height; the editor tabs fill everything below.
            grpContent.Height = 140;
            _tips.Tip(_numMaxRows, "How many QSO rows fit on one label. More QSOs for the same station spill onto a second label.");
            _tips.Tip(_numBase, "Default text size. Individual lines can override it.");
            _tips.Tip(_numCall, "Size of the callsign, which prints larger than the rest.");

            left.Controls.Add(grpContent);
            left.Controls.Add(tabs);

            PrintTabs.FramesFirst(tabs,
                (grpTemplate, "Template"),
                (grpPrinter, "Printer"),
                (grpSheet, "Sheet layout"),
                (grpContent, "Content"));
            // The filling preview panel is added first so it is docked after the left panel and
            // the bottom bar and takes only the space they leave.
            Controls.Add(right);
            Controls.Add(left);
            Controls.Add(bottom);

            // First placement; afterwards the bar's Resize event keeps the buttons in place.
            PlaceBottomButtons();
            // Posted with BeginInvoke so it runs after Load has returned and pending messages are
            // handled; auto-scroll on the left panel is switched on only after that.
            Load += (s, e) => BeginInvoke(new Action(() =>
            {
                RowSpacing.FixTree(left, 0, true);
                left.AutoScroll = true;
            }));
            // Sizes the window to the tabs' needed height plus panel padding, bottom bar and
            // window chrome, never taller than the working area of the current screen: needing 900
            // px on an 860 px working area gives 860. The minimum width keeps the left panel plus
            // 300 logical pixels of preview.
            Load += (s, e) =>
            {
                int chromeH = Height - ClientSize.Height;
                int chromeW = Width - ClientSize.Width;
                int needed  = PrintTabs.NeededHeight(tabs) + left.Padding.Vertical + bottom.Height + chromeH;
                int screenH = Screen.FromControl(this).WorkingArea.Height;
                int h       = Math.Min(needed, screenH);
                MinimumSize = new Size(left.Width + this.LogicalToDeviceUnits(300) + chromeW, h);
                Height      = h;
            };
            ResumeLayout(true);
        }

        /// <summary>
        /// Label with AutoSize off and a fixed height of 23, so its text is aligned inside the
        /// given width; internal static so it can be shared.
        /// </summary>
        internal static Label MakeLabel(string t, int x, int y, int w, ContentAlignment a = ContentAlignment.MiddleLeft)
            => new Label
            {
                Text = t, Location = new Point(x, y), Width = w, Height = 23,
                AutoSize = false, TextAlign = a
            };

        // ---------------------------------------------------------- helpers ---

        /// <summary>Applies a content change and redraws the preview.</summary>
        private void Apply(Action<QslSheetTemplate> change)
        {
            // Changes during FillValues are dropped: the controls are only being set to what
            // _sheet already holds.
            if (_loading) return;
            change(_sheet);
            // Stop then Start restarts the 200 ms countdown, so a held spin button or fast typing
            // renders once at the end.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Pushes _sheet into every control with _loading set. The template list is rebuilt from
        /// _sheets, the printer is chosen, and the paper, source and media lists are rebuilt for
        /// that printer before the content is bound.
        /// </summary>
        private void FillValues()
        {
            _loading = true;

            _cboTemplate.Items.Clear();
            foreach (var t in _sheets) _cboTemplate.Items.Add(t.Name);
            int idx = _sheets.FindIndex(t => t.Name.Equals(_sheet.Name, StringComparison.OrdinalIgnoreCase));
            // When _sheet's name is not in _sheets, nothing is selected, since the list was just
            // cleared.
            if (idx >= 0) _cboTemplate.SelectedIndex = idx;

            if (_cboPrinter.Items.Count > 0)
            {
                // Printer choice: the template's printer, else the system default, else the first
                // installed one.
                int p = _cboPrinter.Items.IndexOf(_sheet.Printer);
                if (p < 0)
                    p = _cboPrinter.Items.IndexOf(new PrinterSettings().PrinterName);
                _cboPrinter.SelectedIndex = p >= 0 ? p : 0;
            }

            PopulatePaper();
            PopulateSources();
            PopulateMedia();
            BindContent();
            // Cleared before UpdateSheetSummary, which only writes label texts.
            _loading = false;

            UpdateSheetSummary();
        }

        /// <summary>
        /// NumericUpDown.Value throws when given a value outside Minimum..Maximum, so stored values
        /// are clamped first: a base size of 60 pt shows as 40, while the template keeps 60 because
        /// Apply is blocked during loading.
        /// </summary>
        internal static decimal Clamp(NumericUpDown n, decimal v)
            => Math.Clamp(v, n.Minimum, n.Maximum);

        private void PopulatePaper()
        {
            _cboPaper.Items.Clear();
            try
            {
                // IsValid is false when the name matches no printer, which leaves the list empty;
                // driver errors are swallowed for the same result.
                var ps = new PrinterSettings { PrinterName = PrinterName };
                if (ps.IsValid)
                    foreach (PaperSize p in ps.PaperSizes)
                        _cboPaper.Items.Add(p.PaperName);
            }
            catch { }

            // Choice order: the template's paper, then A4, then the first listed; with no sizes
            // nothing is selected. During FillValues the choice is not written back, because Apply
            // is blocked.
            int idx = _cboPaper.Items.IndexOf(_sheet.PaperName);
            if (idx < 0) idx = _cboPaper.Items.IndexOf("A4");
            if (_cboPaper.Items.Count > 0)
                _cboPaper.SelectedIndex = idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// The printer's own paper-source list, with a leading "(printer
        /// default)" entry that stores empty - so a template without a saved
        /// source simply uses the driver's default tray.
        /// </summary>
        private void PopulateSources()
        {
            _cboSource.Items.Clear();
            _cboSource.Items.Add("(printer default)");
            try
            {
                // Driver errors leave only the default entry.
                foreach (string s in QslCardPrinter.PaperSources(PrinterName))
                    _cboSource.Items.Add(s);
            }
            catch { }

            // An empty saved source selects the default entry; a saved source this printer does
            // not offer also falls back to it.
            int idx = string.IsNullOrEmpty(_sheet.PaperSource)
                ? 0 : _cboSource.Items.IndexOf(_sheet.PaperSource);
            _cboSource.SelectedIndex = idx >= 0 ? idx : 0;
        }

        // Printable-area edges, read again only when printer or paper changes.
        private string? _edgeKey = "\0";
        /// <summary>
        /// Printable-area edges for the cached key, passed to the preview renderer and to the
        /// worst-case cut calculation.
        /// </summary>
        private PrinterEdges? _edges;

        /// <summary>
        /// Reads again only when the printer or paper name has changed: moving from "P|A4" to
        /// "P|Letter" reads, while rendering "P|A4" twice reads once.
        /// </summary>
        private void RefreshEdges()
        {
            string key = PrinterName + "|" + _sheet.PaperName;
            if (_edgeKey == key) return;
            _edgeKey = key;
            _edges = PrinterEdge.Read(PrinterName, _sheet.PaperName);
        }

        /// <summary>
        /// The printer's own paper types, with a leading "(printer default)"
        /// entry that stores empty.
        /// </summary>
        private void PopulateMedia()
        {
            // _loading is saved and restored rather than cleared, because this runs both inside
            // FillValues, where it is already set, and from the printer handler, where it is not.
            bool was = _loading;
            _loading = true;
            _cboMedia.Items.Clear();
            _cboMedia.Items.Add("(printer default)");
            foreach (var m in PrinterMedia.List(PrinterName))
                _cboMedia.Items.Add(m.Name);
            int idx = string.IsNullOrEmpty(_sheet.MediaTypeName)
                ? 0 : _cboMedia.Items.IndexOf(_sheet.MediaTypeName);
            _cboMedia.SelectedIndex = idx >= 0 ? idx : 0;
            // Writes the effective choice back directly, since Apply is blocked here: a saved type
            // the new printer lacks becomes empty, meaning the driver default.
            _sheet.MediaTypeName = _cboMedia.SelectedIndex > 0
                ? _cboMedia.SelectedItem?.ToString() ?? "" : "";
            _cboMedia.Enabled = _cboMedia.Items.Count > 1;   // only "(printer default)"
            _loading = was;
        }

        /// <summary>
        /// The printer driver's own settings dialog. The choice is saved into
        /// the template immediately.
        /// </summary>
        private void PrinterSetup()
        {
            if (string.IsNullOrEmpty(PrinterName))
            {
                SetInfo("Select a printer first.");
                return;
            }

            // The stored driver settings are offered to the dialog only when they were saved for
            // this same printer, compared ignoring case; otherwise the dialog gets an empty
            // string.
            string last = string.Equals(_sheet.DevModePrinter, PrinterName,
                                        StringComparison.OrdinalIgnoreCase)
                        ? _sheet.DevModeBase64 : "";             // show the saved choice
            string? chosen = PrinterProperties.Show(Handle, PrinterName, last);
            if (chosen == null) return;                          // cancelled - keep as is

            // Settings and the printer they belong to are stored as a pair, which is what the
            // check above relies on after a printer switch.
            _sheet.DevModeBase64 = chosen;
            _sheet.DevModePrinter = PrinterName;
            // SaveTemplate also refreshes every control through FillValues.
            SaveTemplate(false);
            SetInfo("Printer settings saved for this template.");
        }

        private void BindContent()
        {
            // A template without content gets the default label design before binding, so the
            // editors below are bound to that design's lists.
            _sheet.Content ??= QslLabelTemplate.Default11354();
            var c = _sheet.Content;

            // Font choice: the saved family, then Consolas, then the first listed.
            int f = _cboFont.Items.IndexOf(c.FontFamily);
            if (f < 0) f = _cboFont.Items.IndexOf("Consolas");
            if (_cboFont.Items.Count > 0)
                _cboFont.SelectedIndex = f >= 0 ? f : 0;

            _numBase.Value  = Clamp(_numBase,  (decimal)c.BaseSize);
            _numCall.Value  = Clamp(_numCall,  (decimal)c.CallSize);
            _numMarX.Value  = Clamp(_numMarX,  (decimal)c.MarginXmm);
            _numMarY.Value  = Clamp(_numMarY,  (decimal)c.MarginYmm);
            _numMaxRows.Value = Clamp(_numMaxRows, c.MaxRowsPerLabel);
            _chkHeaderRule.Checked = c.HeaderRule;
            // Clamped to the three items, so an out-of-range stored value cannot throw.
            _cboBorder.SelectedIndex = Math.Clamp((int)c.TableBorder, 0, 2);
            // The normalised rotation is divided by 90 with integer division and clamped to the
            // four items: a normalised 180 selects "180°".
            _cboTextRot.SelectedIndex = Math.Clamp(QslSheetGeometry.Norm(_sheet.TextRotation) / 90, 0, 3);

            _edHeader.Bind(c.HeaderLines);
            _edCols.Bind(c.Columns);
            _edFooter.Bind(c.FooterLines);
            _edMask.Bind(c.MaskMarks);
        }

        /// <summary>One preview per value edit - typing must not draw per key.</summary>
        private void SchedulePreview()
        {
            // Same debounce as Apply, without a change of its own.
            if (_loading) return;
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        private void UpdateSheetSummary()
        {
            // Example: "3 × 8 labels of 70 × 37 mm  on  210 × 297 mm"; the "0.#" format shows at
            // most one decimal.
            var t = _sheet;
            _lblSheetSummary.Text =
                $"{t.Columns} × {t.Rows} labels of {t.LabelWmm:0.#} × {t.LabelHmm:0.#} mm" +
                $"  on  {t.PageWmm:0.#} × {t.PageHmm:0.#} mm";

            var foot = QslSheetGeometry.Footprint(t);
            _lblSheetFit.Text = QslSheetGeometry.FitsOnPage(t)
                ? $"{QslSheetGeometry.CellCount(t)} per sheet — needs paper of {foot.Width:0.#} × {foot.Height:0.#} mm"
                : "The grid does not fit on the page — open the layout to correct it.";
            // The fit line turns red when the grid overruns the page.
            _lblSheetFit.ForeColor = QslSheetGeometry.FitsOnPage(t)
                ? SystemColors.GrayText : Color.Firebrick;
        }

        private void EditLayout()
        {
            // The layout form gets the working copy, the printer name and the settings; anything
            // but OK leaves _sheet as it was.
            using var form = new SheetLayoutForm(_sheet, PrinterName, _settings);
            if (form.ShowDialog(this) != DialogResult.OK) return;

            // The label content is not part of the layout form - keep what this form has.
            var content = _sheet.Content;
            _sheet = form.Result;
            _sheet.Content = content;

            // _loading guards the combo edit in ShowRenamedTemplate, so changing the item text
            // cannot run OnTemplateSelected and reload the stored template over the new layout.
            _loading = true;
            // The name may have been renamed on the layout form.
            ShowRenamedTemplate();
            _loading = false;

            UpdateSheetSummary();
            RenderPreview();
        }

        private void ShowRenamedTemplate()
        {
            // Replaces the text of the selected entry only, and only with a non-blank name;
            // _sheets is not changed here.
            var cur = _cboTemplate.SelectedItem?.ToString() ?? "";
            int i = _cboTemplate.Items.IndexOf(cur);
            if (i >= 0 && !string.IsNullOrWhiteSpace(_sheet.Name))
                _cboTemplate.Items[i] = _sheet.Name;
        }

        /// <summary>Lit while the layout differs from the saved template.</summary>
        private void UpdateSaveBar()
        {
            // Skipped while loading and before the button exists. The stored template is found by
            // name, ignoring case, and Find gives null when there is none.
            if (_btnSaveBar == null || _loading) return;
            PrintTabs.ShowDirty(_btnSaveBar,
                PrintTabs.Differs(_sheet, _sheets.Find(t => t.Name.Equals(_sheet.Name,
                    StringComparison.OrdinalIgnoreCase))));
        }

        // ------------------------------------------------------------ preview ---

        /// <summary>
        /// Shows the first label to print at true proportions, standing in for every
        /// sheet position.
        /// </summary>
        private void RenderPreview()
        {
            // The save button state is refreshed on each render, which is where edits arrive after
            // the debounce.
            UpdateSaveBar();
            var tpl = _sheet.Content;
            // Label units are built from all records only when a design and records exist;
            // otherwise the list is empty and the renderer gets no unit.
            var units = tpl != null && _records.Count > 0
                ? QslLabelPrinter.BuildLabelUnits(_records, tpl)
                : new List<QslLabelUnit>();

            // The cell's design size sets the millimetre size shown under the preview.
            var cell = QslSheetGeometry.CellDesignSize(_sheet);
            _preview.LabelWmm = cell.Width;
            _preview.LabelHmm = cell.Height;

            try
            {
                // Edges are read again only when the printer or paper has changed.
                RefreshEdges();
                _preview.SetImage(QslSheetPrinter.RenderLabelPreview(
                    _sheet, units.FirstOrDefault(), _settings, 300, _edges));

                int perSheet = QslSheetGeometry.CellCount(_sheet);

                // The worst any label can be cut on any side.
                var (dl, dt, dr, db) = QslSheetGeometry.WorstLabelUnprintable(_sheet, _edges);
                // Cuts up to 0.05 mm are ignored: with the "0.#" format, a 0.04 mm cut would read
                // "left 0".
                var dead = new List<string>();
                if (dl > 0.05f) dead.Add($"left {dl:0.#}");
                if (dt > 0.05f) dead.Add($"top {dt:0.#}");
                if (dr > 0.05f) dead.Add($"right {dr:0.#}");
                if (db > 0.05f) dead.Add($"bottom {db:0.#}");

                // The legend takes the strip under the page.
                _preview.ShowDeadLegend = dead.Count > 0;

                string main = units.Count == 0
                    ? $"One label of {cell.Width:0.#} × {cell.Height:0.#} mm — no QSOs selected."
                    : $"One label of {cell.Width:0.#} × {cell.Height:0.#} mm — {units.Count} label(s) to print, {perSheet} per sheet.";

                SetInfo(dead.Count == 0
                    ? main
                    : main + "   ⚠  Outside the printable area: " + string.Join(" · ", dead)
                      + " mm — only for labels at the edge of the sheet, depending on their position.");
            }
            catch (Exception ex)
            {
                // Any failure in edge reading or rendering is logged and shown in the info line
                // instead of escaping the timer tick.
                AppLogger.App.Exception("QSL sheet preview", ex);
                SetInfo("Preview failed — see QSLPrint.log");
            }
        }

        private void SetInfo(string text) => _lblInfo.Text = text;

        // ------------------------------------------------------------ printing ---

        /// <summary>
        /// How many sheets the given number of labels needs from the current start position.
        /// </summary>
        private int SheetsNeeded(int count)
        {
            // Max(1) keeps the division safe when the grid has no cells. Example: 24 per sheet,
            // start 20, 10 labels gives 4 free on the first sheet, then 1 + (6 + 23) / 24 = 2
            // sheets.
            int perSheet = Math.Max(1, QslSheetGeometry.CellCount(_sheet));
            int freeOnFirst = Math.Max(0, perSheet - _startIndex);
            if (count <= freeOnFirst) return 1;
            return 1 + (count - freeOnFirst + perSheet - 1) / perSheet;
        }

        /// <summary>True when the caller should mark the printed QSOs as QSL sent.</summary>
        public bool MarkQslSent { get; private set; }

        public bool Printed { get; private set; }

        private void DoPrint()
        {
            // Checks stop with a message in this order: printer, label design, any labels, then
            // grid fit, which the user may override.
            if (string.IsNullOrEmpty(PrinterName))
            {
                SetInfo("Choose a printer first.");
                return;
            }

            var tpl = _sheet.Content;
            if (tpl == null)
            {
                SetInfo("This sheet has no label design yet.");
                return;
            }

            var list = QslLabelPrinter.BuildLabelUnits(_records, tpl);
            if (list.Count == 0)
            {
                SetInfo("Nothing to print.");
                return;
            }

            // Printing goes on only after an explicit Yes.
            if (!QslSheetGeometry.FitsOnPage(_sheet) &&
                MessageBox.Show(
                    this,
                    "The grid does not fit on the page as defined. Print anyway?",
                    "Grid does not fit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Ask for the first free position on the sheet.
            using (var start = new SheetStartDialog(_sheet, list, _settings, _startIndex))
            {
                // Cancel here leaves _startIndex unchanged and prints nothing.
                if (start.ShowDialog(this) != DialogResult.OK) return;
                _startIndex = start.StartIndex;
            }

            try
            {
                SaveTemplate(false);                 // printer pick and layout are remembered
                QslSheetPrinter.Print(_sheet, list, _settings, PrinterName, _startIndex);
                // Set once QslSheetPrinter.Print returns, before the settings are saved.
                Printed = true;

                _settings.Set("qsl_sheet", "last_printer", PrinterName);
                _settings.Save();

                // Next run continues on the next free position.
                int perSheet = Math.Max(1, QslSheetGeometry.CellCount(_sheet));
                // Example: 24 per sheet, start 20, 10 labels gives (20 + 10) % 24 = 6, the seventh
                // position of the next sheet.
                _startIndex  = (_startIndex + list.Count) % perSheet;

                // The prompt counts QSO records, not labels, so QSOs that spill onto extra labels
                // are counted once.
                var sent = PromptQslSent(this, _records.Count);
                if (sent != null)
                {
                    MarkQslSent  = true;
                    QslSentDate  = sent.Value.date;
                    QslSentVia   = sent.Value.via;
                }
            }
            catch (Exception ex)
            {
                // Failures in saving, printing or storing settings are logged and shown;
                // MarkQslSent is set only as the last step, so it stays false.
                AppLogger.App.Exception("QSL sheet print", ex);
                MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks whether the printed QSOs are now QSL sent, with the date and method.
        /// </summary>
        internal static (string date, string via)? PromptQslSent(Control owner, int count)
        {
            // Scales design pixels by the owner's DPI: at 144 DPI, U(360) gives 540. AutoScaleMode
            // is None so the form does not scale them a second time.
            int U(int px) => (int)(owner.DeviceDpi / 96f * px);

            using var f = new Form
            {
                Text = "Mark QSL Sent", Icon = UITheme.AppIcon,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false,
                ClientSize = new Size(U(360), U(150)),
                Font = new Font("Arial", 9f), AutoScaleMode = AutoScaleMode.None
            };
            var lbl = new Label { Text = $"Mark the {count} printed QSO(s) as QSL sent?", Location = new Point(U(14), U(14)), AutoSize = true };
            var lblDate = new Label { Text = "Date:", Location = new Point(U(14), U(48)), AutoSize = true };
            var dtDate = new DateTimePicker { Location = new Point(U(70), U(44)), Width = U(130), Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
            var lblVia = new Label { Text = "Via:", Location = new Point(U(214), U(48)), AutoSize = true };
            var cboVia = new ComboBox { Location = new Point(U(250), U(44)), Width = U(96), DropDownStyle = ComboBoxStyle.DropDownList };
            cboVia.Items.AddRange(new object[] { "Bureau", "Direct", "Electronic", "Manager" });
            // "Bureau" is preselected, so a Yes always comes with a method.
            cboVia.SelectedIndex = 0;
            var btnOk = new Button { Text = "Yes", DialogResult = DialogResult.OK, Location = new Point(U(170), U(104)), Size = new Size(U(80), U(28)) };
            var btnNo = new Button { Text = "No",  DialogResult = DialogResult.Cancel, Location = new Point(U(260), U(104)), Size = new Size(U(86), U(28)) };
            f.Controls.AddRange(new Control[] { lbl, lblDate, dtDate, lblVia, cboVia, btnOk, btnNo });
            f.AcceptButton = btnOk;
            f.CancelButton = btnNo;
            // Null for No or for closing the box; otherwise the date in invariant yyyy-MM-dd,
            // independent of the user's culture, and the chosen method.
            return f.ShowDialog(owner) != DialogResult.OK ? null : (dtDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), cboVia.SelectedItem?.ToString() ?? "");
        }

        // ----------------------------------------------------------- templates ---

        private void OnTemplateSelected()
        {
            int i = _cboTemplate.SelectedIndex;
            // An index outside _sheets, including no selection, is ignored.
            if (i < 0 || i >= _sheets.Count) return;
            // A clone, so edits stay out of the stored list until saved.
            _sheet = Clone(_sheets[i]);
            // The choice is remembered at once, so the next dialog opens on it.
            _settings.Set("qsl_sheet", "last_template", _sheet.Name);
            _settings.Save();
            // FillValues rebinds every control; unsaved edits to the previous template are
            // dropped.
            FillValues();
            RenderPreview();
        }

        private void NewTemplate()
        {
            // A default template named "New sheet", "New sheet 2" and so on, added to the store
            // immediately.
            _sheet = new QslSheetTemplate { Name = UniqueName("New sheet") };
            _sheets.Add(Clone(_sheet));
            QslSheetStore.Save(_sheets);
            FillValues();
            RenderPreview();
        }

        private void SaveTemplate(bool saveAs)
        {
            if (saveAs)
            {
                // Cancelling or entering a blank name saves nothing. UniqueName numbers any
                // existing name, the current one included, so Save as never overwrites: "A4
                // labels" becomes "A4 labels 2".
                string? name = PromptText(this, "Save sheet template as", _sheet.Name);
                if (string.IsNullOrWhiteSpace(name)) return;
                _sheet.Name = UniqueName(name);
            }

            // Replaces the stored template of the same name, ignoring case, or adds it; a clone is
            // stored so later edits to _sheet stay unsaved.
            int i = _sheets.FindIndex(t => t.Name.Equals(_sheet.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _sheets[i] = Clone(_sheet);
            else        _sheets.Add(Clone(_sheet));

            QslSheetStore.Save(_sheets);
            _settings.Set("qsl_sheet", "last_template", _sheet.Name);
            _settings.Save();

            // FillValues runs with the new name, so the combo lists and selects it.
            FillValues();
            SetInfo($"Saved \"{_sheet.Name}\".");
            // Checked again after FillValues, so the save button goes dark now that _sheet matches
            // the store.
            UpdateSaveBar();
        }

        private void RenameTemplate()
        {
            string oldName = _sheet.Name;
            string? name = PromptText(this, "Rename sheet template", oldName);
            if (string.IsNullOrWhiteSpace(name)) return;
            // Surrounding spaces are trimmed before any comparison.
            name = name.Trim();
            // A name that differs only in case counts as unchanged and is ignored.
            if (name.Equals(oldName, StringComparison.OrdinalIgnoreCase)) return;

            // Another template already using the name, ignoring case, blocks the rename.
            if (_sheets.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                SetInfo($"A template named \"{name}\" already exists.");
                return;
            }

            // The stored entry is found by the old name before _sheet is renamed; if it is
            // missing, the renamed template is added.
            int i = _sheets.FindIndex(t => t.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase));
            _sheet.Name = name;
            if (i >= 0) _sheets[i] = Clone(_sheet);
            else        _sheets.Add(Clone(_sheet));

            QslSheetStore.Save(_sheets);
            _settings.Set("qsl_sheet", "last_template", name);
            _settings.Save();
            FillValues();
            SetInfo($"Renamed to \"{name}\".");
        }

        private void CopyTemplate()
        {
            // The current template is saved first, so the original keeps its edits and the copy
            // starts from the same state; this save stays even when the copy prompt is then
            // cancelled.
            SaveTemplate(false);
            string? name = PromptText(this, "Copy sheet template as", _sheet.Name + " copy");
            if (string.IsNullOrWhiteSpace(name)) return;

            var copy = Clone(_sheet);
            // The trimmed name gets a number if it is taken.
            copy.Name = UniqueName(name.Trim());
            _sheets.Add(copy);
            QslSheetStore.Save(_sheets);
            // The copy becomes the working template.
            _sheet = Clone(copy);
            _settings.Set("qsl_sheet", "last_template", _sheet.Name);
            _settings.Save();

            FillValues();
            RenderPreview();
            SetInfo($"Copied to \"{_sheet.Name}\".");
        }

        private void DeleteTemplate()
        {
            // At least one template must remain, since the constructor and the step below take the
            // first element.
            if (_sheets.Count <= 1)
            {
                SetInfo("The last template cannot be deleted.");
                return;
            }

            if (MessageBox.Show(this, $"Delete \"{_sheet.Name}\"?", "Delete sheet template",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Every entry with this name, ignoring case, is removed.
            _sheets.RemoveAll(t => t.Name.Equals(_sheet.Name, StringComparison.OrdinalIgnoreCase));
            QslSheetStore.Save(_sheets);
            // The first remaining template becomes current; last_template is not updated, and when
            // it names the deleted sheet the constructor's lookup falls back to the first one.
            _sheet = Clone(_sheets[0]);
            FillValues();
            RenderPreview();
        }

        /// <summary>
        /// Appends the first free number from 2: with "Sheet" and "Sheet 2" taken, "Sheet" becomes
        /// "Sheet 3". The number is always added to the wanted text, never to a previous try.
        /// </summary>
        private string UniqueName(string want)
        {
            string name = want;
            int n = 2;
            while (_sheets.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                name = $"{want} {n++}";
            return name;
        }

        internal static string? PromptText(Control owner, string title, string initial)
        {
            // Same DPI scaling as PromptQslSent, with AutoScaleMode off for the same reason.
            int U(int px) => (int)(owner.DeviceDpi / 96f * px);

            using var f = new Form
            {
                Text = title, Icon = UITheme.AppIcon,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false,
                ClientSize = new Size(U(320), U(96)),
                Font = new Font("Arial", 9f), AutoScaleMode = AutoScaleMode.None
            };
            var txt = new TextBox { Location = new Point(U(12), U(14)), Width = U(296), Text = initial };
            var ok = new Button { Text = "OK", Location = new Point(U(140), U(54)), Size = new Size(U(80), U(28)), DialogResult = DialogResult.OK };
            var no = new Button { Text = "Cancel", Location = new Point(U(226), U(54)), Size = new Size(U(80), U(28)), DialogResult = DialogResult.Cancel };
            f.Controls.AddRange(new Control[] { txt, ok, no });
            f.AcceptButton = ok;
            f.CancelButton = no;

            // Returns the trimmed text on OK, which may be empty, and null otherwise; callers
            // treat a blank result as cancel.
            return f.ShowDialog(owner) == DialogResult.OK ? txt.Text.Trim() : null;
        }

        /// <summary>Exports this sheet template to a JSON file.</summary>
        private void ExportTemplate()
        {
            // The info line changes only when ExportOne reports success.
            if (QslShareUi.ExportOne(this, _sheet, "qsl-sheet", _sheet.Name)) SetInfo("Exported.");
        }

        /// <summary>Imports sheet templates and selects the last one imported.</summary>
        private void ImportTemplate()
        {
            var r = QslShareUi.Import(this, "qsl-sheet");
            // Nothing changes when the import is cancelled or brings no sheets.
            if (r == null || r.NewSheets.Count == 0) return;

            // The list is reloaded from the store, and the working copy, unsaved edits included,
            // is replaced by the last imported sheet, matched by exact name.
            _sheets = QslSheetStore.Load();
            _sheet = Clone(_sheets.First(t => t.Name == r.NewSheets[^1]));
            FillValues();
            RenderPreview();
            SetInfo($"Imported {r.NewSheets.Count} sheet template(s).");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // SetImage(null) releases the current preview bitmap.
                _preview?.SetImage(null);
                _tips?.Dispose();
            }
            base.Dispose(disposing);
        }

        // --------------------------------------------------------------------
        // Label preview control - auto-fit, white label, frame.
        // --------------------------------------------------------------------
        internal sealed class LabelPreview : Panel
        {
            /// <summary>
            /// Bitmap owned by this control: SetImage releases the one it replaces, and Dispose the
            /// last one.
            /// </summary>
            private Bitmap? _img;

            /// <summary>Whether a legend for the red hatching is currently needed.</summary>
            public bool ShowDeadLegend;
            /// <summary>
            /// Label size in mm, shown in the caption and required to be positive before painting;
            /// the image itself is scaled from its pixel size.
            /// </summary>
            public float LabelWmm = 49f, LabelHmm = 39f;

            public LabelPreview()
            {
                // Double buffering avoids flicker; ResizeRedraw repaints the whole control on
                // resize, so the centred label moves with it.
                DoubleBuffered = true;
                ResizeRedraw   = true;
                BackColor      = Color.FromArgb(232, 232, 235);
            }

            /// <summary>
            /// Takes ownership of the bitmap: the previous one is disposed, so a caller must not
            /// keep using a bitmap it passed in earlier.
            /// </summary>
            public void SetImage(Bitmap? b)
            {
                _img?.Dispose();
                _img = b;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // The strip under the page holds the size line, and the legend when needed.
                int strip  = ShowDeadLegend ? 40 : 22;
                var area = new Rectangle(12, 12, ClientSize.Width - 24, ClientSize.Height - 24 - strip);
                // Nothing is drawn when the area is too small, a size is not positive or there is
                // no image yet.
                if (area.Width <= 4 || area.Height <= 4 || LabelWmm <= 0 || LabelHmm <= 0) return;
                if (_img == null) return;

                // Whole label always visible - zoom is simply "as large as fits",
                // capped so small images don't blow up.
                float scale = Math.Min((float)area.Width / _img.Width, (float)area.Height / _img.Height);
                // Example: a 600 × 480 px image in a 400 × 300 px area gives min(0.667, 0.625) =
                // 0.625, so 375 × 300 px, centred.
                scale = Math.Min(scale, 4f);

                float w = _img.Width * scale, h = _img.Height * scale;
                var r = new RectangleF(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);

                // A translucent shadow offset 3 px down and right.
                using (var sh = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
                    g.FillRectangle(sh, r.X + 3f, r.Y + 3f, r.Width, r.Height);

                // White under the image, so transparent parts of the bitmap look like label stock.
                using (var white = new SolidBrush(Color.White))
                    g.FillRectangle(white, r);
                if (_img != null) g.DrawImage(_img, r);

                using (var border = new Pen(Color.FromArgb(150, 150, 150), 1f))
                    g.DrawRectangle(border, r.X, r.Y, r.Width, r.Height);

                // Actual printed size under the label.
                string foot = $"label {LabelWmm:0.#} × {LabelHmm:0.#} mm";
                using (var f = new Font("Arial", 8f))
                {
                    var sz = g.MeasureString(foot, f);
                    // The caption is centred 3 px below the top of the strip; the legend goes 21
                    // px below that top.
                    g.DrawString(foot, f, Brushes.DimGray, (ClientSize.Width - sz.Width) / 2f, ClientSize.Height - strip + 3);

                    if (ShowDeadLegend)
                        DrawDeadLegend(g, ClientSize.Width, ClientSize.Height - strip + 21);
                }
            }

            /// <summary>A swatch and a sentence explaining the red hatching.</summary>
            private static void DrawDeadLegend(Graphics g, int clientW, float y)
            {
                using var font = new Font("Arial", 8f, FontStyle.Bold);

                const string label = "red = NON-PRINTABLE (edge labels only)";
                var size  = g.MeasureString(label, font);
                const float swatchW = 12f;
                const float gap     = 5f;
                // Swatch, gap and text are centred as one block.
                float x = (clientW - (size.Width + swatchW + gap)) / 2f;

                using (var fill = new SolidBrush(Color.FromArgb(60, 210, 0, 0)))
                    g.FillRectangle(fill, x, y + 2, swatchW, 10f);
                using (var border = new Pen(Color.FromArgb(190, 200, 0, 0), 1f)
                           { DashStyle = DashStyle.Dash })
                    g.DrawRectangle(border, x, y + 2, swatchW, 10f);

                using var text = new SolidBrush(Color.FromArgb(170, 40, 40));
                g.DrawString(label, font, text, x + swatchW + gap, y);
            }

            protected override void Dispose(bool disposing)
            {
                // Releases the last bitmap handed in through SetImage.
                if (disposing) _img?.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
