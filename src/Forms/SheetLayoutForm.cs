/*
 * Edits a working copy of a QslSheetTemplate. Each numeric box, the shape list and the flip box
 * write their value straight into Result as it changes, through Apply, which then refreshes the
 * corner box and calls UpdateInfo. UpdateInfo repaints the SheetPicture, which draws that same
 * Result object, and rewrites the labels from QslSheetGeometry's figures: cell count, fit, largest
 * grid, feed edge and the printer's unprintable margins. FillValues loads the controls under
 * _loading so loading does not count as an edit; name and article code reach Result only when OK
 * is clicked.
 */
using System.Drawing.Drawing2D;
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// Edits a sheet's grid - page, labels, margins, spacing, shape, feed and offsets - on a copy,
/// with a live picture of the sheet and what QslSheetGeometry makes of it. OK hands the copy back
/// in Result; Cancel leaves the caller's sheet as it was.
/// </summary>
public class SheetLayoutForm : Form
{
    /// <summary>The edited copy; the caller's template is never touched.</summary>
    public QslSheetTemplate Result { get; private set; }

    private readonly string _printerName;
    /// <summary>
    /// Read once in the constructor for the printer and paper passed in; UpdateInfo measures every
    /// layout against these edges.
    /// </summary>
    private readonly PrinterEdges _edges;
    // The name is kept when the box is left empty.
    private readonly string _oldName;
    /// <summary>
    /// True during FillValues, so the ValueChanged events it raises do not write back through
    /// Apply.
    /// </summary>
    private bool _loading;

    private TextBox _txtName;
    private TextBox _txtArticle;
    private NumericUpDown _numPageW, _numPageH, _numCols, _numRows, _numLabelW, _numLabelH;
    private NumericUpDown _numMarL, _numMarT, _numSpX, _numSpY, _numCorners, _numCalX, _numCalY;
    private ComboBox _cboShape;
    private CheckBox _chkFlip;
    private Label _lblFit, _lblMax, _lblFeed, _lblDead, _lblCount;
    private SheetPicture _picture;

    private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };

    public SheetLayoutForm(QslSheetTemplate sheet, string printerName, AppSettings settings)
    {
        // Later edits go to this copy only; the caller's sheet is read here and for the name
        // fallback.
        Result = PrintQslSheetForm.Clone(sheet);
        _oldName = sheet.Name;
        _printerName = printerName;
        // The paper is chosen in the sheet window, so the printer's edges stay the same here.
        _edges = PrinterEdge.Read(printerName, sheet.PaperName);

        // Order matters: the controls must exist before FillValues sets them, and UpdateInfo needs
        // both the controls and the filled Result.
        BuildUi();
        UITheme.Apply(this);
        FillValues();
        UpdateInfo();
    }

    private void BuildUi()
    {
        // Creates a numeric box at the given place; every change is converted to float and stored
        // in Result by the setter set, by way of Apply.
        NumericUpDown Num(Control parent, int x, int top, decimal min, decimal max, int dec, decimal inc, Action<float> set)
        {
            var n = new NumericUpDown
            {
                Location = new Point(x, top), Width = 64, Minimum = min, Maximum = max,
                DecimalPlaces = dec, Increment = inc
            };
            // The value always arrives as float, so integer fields such as Columns take it back
            // with (int)v in their setter.
            n.ValueChanged += (s, e) => Apply(() => set((float)n.Value));
            parent.Controls.Add(n);
            return n;
        }
        Label L(Control parent, string text, int x, int y, int w)
        {
            var l = PrintQslSheetForm.MakeLabel(text, x, y, w);
            parent.Controls.Add(l);
            return l;
        }

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode   = AutoScaleMode.Dpi;
        Text            = "Sheet layout";
        Icon            = UITheme.AppIcon;
        StartPosition   = FormStartPosition.CenterParent;
        MinimumSize     = new Size(900, 600);
        ClientSize      = new Size(1000, 640);
        Font            = new Font("Arial", 9f);

        // Bottom bar: the count on the left, OK and Cancel against the right edge.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 42 };
        _lblCount = new Label { Location = new Point(10, 14), Size = new Size(500, 20), ForeColor = SystemColors.GrayText };
        var btnOk = new Button { Text = "OK", Size = new Size(85, 28), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(85, 28), DialogResult = DialogResult.Cancel };
        // OK's Click runs before the dialog returns, so Result carries the name and article code
        // when the caller reads it. The numbers, by contrast, were written into the copy as they
        // changed.
        btnOk.Click += (s, e) =>
        {
            // An empty name keeps the old one.
            Result.Name = string.IsNullOrWhiteSpace(_txtName.Text) ? _oldName : _txtName.Text.Trim();
            Result.ArticleCode = _txtArticle.Text.Trim();
        };
        void PlaceButtons()
        {
            // Positions are taken from the bottom bar's current width. At 96 DPI on a 1000 px bar,
            // Cancel lands at x = 1000 − 85 − 10 = 905 and OK at 905 − 85 − 8 = 812.
            int edge = this.LogicalToDeviceUnits(10), gap = this.LogicalToDeviceUnits(8);
            btnCancel.Location = new Point(bottom.ClientSize.Width - btnCancel.Width - edge, this.LogicalToDeviceUnits(8));
            btnOk.Location = new Point(btnCancel.Left - btnOk.Width - gap, btnCancel.Top);
        }
        // Rerun whenever the bar resizes, so the buttons keep to the right edge.
        bottom.Resize += (s, e) => PlaceButtons();
        bottom.Controls.AddRange(new Control[] { _lblCount, btnOk, btnCancel });
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // The controls, fixed width.
        var left = new Panel { Dock = DockStyle.Left, Width = 392, Padding = new Padding(8), AutoScroll = true };
        int y = 6;

        var grpSheet = new GroupBox { Text = "Sheet", Location = new Point(6, y), Size = new Size(376, 84) };
        L(grpSheet, "Name:", 10, 20, 84);
        _txtName = new TextBox { Location = new Point(98, 20), Width = 266 };
        L(grpSheet, "Article code:", 10, 50, 84);
        _txtArticle = new TextBox { Location = new Point(98, 50), Width = 266 };
        grpSheet.Controls.AddRange(new Control[] { _txtName, _txtArticle });
        _tips.Tip(_txtArticle, "The maker's article number of the label sheets, to buy the same again.");
        left.Controls.Add(grpSheet);

        y += 92;
        var grpPage = new GroupBox { Text = "Page", Location = new Point(6, y), Size = new Size(376, 84) };
        L(grpPage, "Size W × H:", 10, 20, 84);
        // Page sizes run from 20 to 1000 mm in steps of 1; FillValues clamps stored values into
        // these limits.
        _numPageW = Num(grpPage, 98, 20, 20, 1000, 1, 1, v => Result.PageWmm = v);
        _numPageH = Num(grpPage, 168, 20, 20, 1000, 1, 1, v => Result.PageHmm = v);
        L(grpPage, "mm", 236, 20, 34);
        _chkFlip = new CheckBox { Text = "Flip feed (turn the sheet 180° in the printer)", Location = new Point(12, 52), AutoSize = true };
        _chkFlip.CheckedChanged += (s, e) => Apply(() => Result.FlipFeed = _chkFlip.Checked);
        grpPage.Controls.Add(_chkFlip);
        _tips.Tip(_numPageW, "Page width as the sheet is read - a page wider than tall is fed turned 90°.");
        _tips.Tip(_chkFlip, "Feeds the sheet with its other end first, for printers that print landscape sheets the other way round.");
        left.Controls.Add(grpPage);

        y += 92;
        var grpGrid = new GroupBox { Text = "Labels", Location = new Point(6, y), Size = new Size(376, 176) };
        L(grpGrid, "Columns × rows:", 10, 20, 100);
        // Integer boxes from 1 to 50; with no decimals shown, the value is already whole when
        // (int)v truncates it.
        _numCols = Num(grpGrid, 114, 20, 1, 50, 0, 1, v => Result.Columns = (int)v);
        _numRows = Num(grpGrid, 184, 20, 1, 50, 0, 1, v => Result.Rows = (int)v);
        L(grpGrid, "Label W × H:", 10, 50, 100);
        _numLabelW = Num(grpGrid, 114, 50, 5, 500, 2, 0.5m, v => Result.LabelWmm = v);
        _numLabelH = Num(grpGrid, 184, 50, 5, 500, 2, 0.5m, v => Result.LabelHmm = v);
        L(grpGrid, "mm", 252, 50, 34);
        L(grpGrid, "Margin left / top:", 10, 80, 100);
        _numMarL = Num(grpGrid, 114, 80, 0, 500, 2, 0.5m, v => Result.MarginLeftMm = v);
        _numMarT = Num(grpGrid, 184, 80, 0, 500, 2, 0.5m, v => Result.MarginTopMm = v);
        L(grpGrid, "mm", 252, 80, 34);
        L(grpGrid, "Spacing X / Y:", 10, 110, 100);
        _numSpX = Num(grpGrid, 114, 110, 0, 200, 2, 0.5m, v => Result.SpacingXmm = v);
        _numSpY = Num(grpGrid, 184, 110, 0, 200, 2, 0.5m, v => Result.SpacingYmm = v);
        L(grpGrid, "mm", 252, 110, 34);
        L(grpGrid, "Shape:", 10, 140, 100);
        _cboShape = new ComboBox { Location = new Point(114, 140), Width = 134, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboShape.Items.AddRange(new object[] { "Rectangle", "Rounded rectangle" });
        // The item index is cast straight to SheetLabelShape, so the items' order is tied to that
        // enum. FillValues maps RoundedRectangle to 1 and anything else to 0.
        _cboShape.SelectedIndexChanged += (s, e) => Apply(() => Result.Shape = (SheetLabelShape)_cboShape.SelectedIndex);
        grpGrid.Controls.Add(_cboShape);
        L(grpGrid, "corners:", 252, 140, 52);
        _numCorners = Num(grpGrid, 306, 140, 0, 50, 1, 0.5m, v => Result.RoundCornersMm = v);
        _numCorners.Width = 56;
        _tips.Tip(_numMarL, "From the paper's left and top edge to the first label.");
        _tips.Tip(_numSpX, "The gap between two labels, across and down.");
        _tips.Tip(_numCorners, "Corner radius of rounded labels, in mm.");
        left.Controls.Add(grpGrid);

        y += 184;
        var grpCal = new GroupBox { Text = "Printer offsets", Location = new Point(6, y), Size = new Size(376, 56) };
        L(grpCal, "Shift X / Y:", 10, 20, 100);
        // Offsets range from −30 to 30 mm in 0.1 mm steps.
        _numCalX = Num(grpCal, 114, 20, -30, 30, 2, 0.1m, v => Result.CalXmm = v);
        _numCalY = Num(grpCal, 184, 20, -30, 30, 2, 0.1m, v => Result.CalYmm = v);
        L(grpCal, "mm (right / down +)", 252, 20, 120);
        _tips.Tip(_numCalX, "Moves the whole printed grid on this printer: measure a test print and enter how far the labels must move.");
        left.Controls.Add(grpCal);

        // The picture fills the right, what the geometry says under it.
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(232, 232, 235) };
        // The picture is given Result itself, so it always draws the current values and only needs
        // Invalidate.
        _picture = new SheetPicture { Dock = DockStyle.Fill, Sheet = Result };
        var info = new Panel { Dock = DockStyle.Bottom, Height = 98, Padding = new Padding(8, 4, 8, 4) };
        _lblFit  = new Label { Location = new Point(8, 4),  Size = new Size(580, 20), AutoEllipsis = true };
        _lblMax  = new Label { Location = new Point(8, 26), Size = new Size(580, 20), AutoEllipsis = true };
        _lblFeed = new Label { Location = new Point(8, 48), Size = new Size(580, 20), AutoEllipsis = true };
        _lblDead = new Label { Location = new Point(8, 70), Size = new Size(580, 20), AutoEllipsis = true };
        info.Controls.AddRange(new Control[] { _lblFit, _lblMax, _lblFeed, _lblDead });
        info.Resize += (s, e) =>
        {
            // Stretches each info line to the panel's right edge, less an 8 px margin scaled to
            // the DPI. Math.Max keeps the width from going negative when the panel is very narrow.
            foreach (Control c in info.Controls) c.Width = Math.Max(0, info.ClientSize.Width - c.Left - this.LogicalToDeviceUnits(8));
        };
        right.Controls.Add(_picture);
        right.Controls.Add(info);

        // Docking runs in reverse z-order: the bottom bar first, then the left, the picture last.
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(bottom);
        PlaceButtons();
        ResumeLayout(true);
    }

    private void FillValues()
    {
        _loading = true;
        var t = Result;
        _txtName.Text = t.Name;
        _txtArticle.Text = t.ArticleCode;
        // NumericUpDown throws for a Value outside its range, so stored values are clamped. The
        // copy keeps its own value until the user changes that box, because _loading stops the
        // write-back.
        void Set(NumericUpDown n, float v) => n.Value = Math.Clamp((decimal)v, n.Minimum, n.Maximum);
        Set(_numPageW, t.PageWmm);   Set(_numPageH, t.PageHmm);
        Set(_numCols, t.Columns);    Set(_numRows, t.Rows);
        Set(_numLabelW, t.LabelWmm); Set(_numLabelH, t.LabelHmm);
        Set(_numMarL, t.MarginLeftMm); Set(_numMarT, t.MarginTopMm);
        Set(_numSpX, t.SpacingXmm);  Set(_numSpY, t.SpacingYmm);
        Set(_numCorners, t.RoundCornersMm);
        Set(_numCalX, t.CalXmm);     Set(_numCalY, t.CalYmm);
        _cboShape.SelectedIndex = t.Shape == SheetLabelShape.RoundedRectangle ? 1 : 0;
        // The corner radius only matters for rounded labels, so its box is usable only then; Apply
        // keeps this in step afterwards.
        _numCorners.Enabled = t.Shape == SheetLabelShape.RoundedRectangle;
        _chkFlip.Checked = t.FlipFeed;
        _loading = false;
    }

    /// <summary>Writes one control's value into the copy and redraws.</summary>
    private void Apply(Action change)
    {
        if (_loading) return;
        change();
        _numCorners.Enabled = Result.Shape == SheetLabelShape.RoundedRectangle;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        var t = Result;
        _picture.Invalidate();
        // The label count comes from QslSheetGeometry.CellCount, shown beside the columns × rows
        // entered.
        _lblCount.Text = $"{t.Columns} × {t.Rows} = {QslSheetGeometry.CellCount(t)} labels of {t.LabelWmm:0.##} × {t.LabelHmm:0.##} mm per sheet";

        float rx = QslSheetGeometry.RemainderXmm(t), ry = QslSheetGeometry.RemainderYmm(t);
        // The remainders are the spare millimetres right of and below the grid; the text below
        // reports a negative one as the distance the grid runs past that edge.
        if (QslSheetGeometry.FitsOnPage(t))
        {
            _lblFit.Text = $"The grid fits the page: {rx:0.#} mm spare at the right, {ry:0.#} mm at the bottom.";
            _lblFit.ForeColor = SystemColors.ControlText;
        }
        else
        {
            var past = new List<string>();
            // Overruns of 0.01 mm or less are not listed, so float rounding is not reported as
            // running past the edge.
            if (rx < -0.01f) past.Add($"{-rx:0.#} mm past the right edge");
            if (ry < -0.01f) past.Add($"{-ry:0.#} mm past the bottom edge");
            _lblFit.Text = "⚠  The grid does not fit the page: it runs " + string.Join(" and ", past) + ".";
            _lblFit.ForeColor = Color.Firebrick;
        }

        // MaxFit gives the largest column and row counts for the current label size and spacing,
        // whatever counts were entered.
        var (cols, rows) = QslSheetGeometry.MaxFit(t);
        _lblMax.Text = $"At most {cols} × {rows} labels of this size and spacing fit this page.";

        var foot = QslSheetGeometry.Footprint(t);
        int feed = QslSheetGeometry.FeedRotation(t);
        // Gives the paper footprint and the edge fed first, and adds the turn only when
        // FeedRotation is not 0, for example "; the sheet is turned 90° on it."
        _lblFeed.Text = $"Paper {foot.Width:0.#} × {foot.Height:0.#} mm, fed with the {QslSheetGeometry.FeedEdgeMm(t):0.#} mm edge first"
                      + (feed == 0 ? "." : $"; the sheet is turned {feed}° on it.");

        string printer = string.IsNullOrEmpty(_printerName) ? "No printer" : $"\"{_printerName}\"";
        // A printer without unprintable edges needs no per-label check.
        if (!_edges.Any)
            _lblDead.Text = $"{printer} reports no unprintable edges.";
        else
        {
            var (l, tp, r, b) = QslSheetGeometry.WorstLabelUnprintable(t, _edges);
            var dead = new List<string>();
            // Each side is listed only above 0.05 mm, so tiny amounts read as inside the printable
            // area.
            if (l > 0.05f) dead.Add($"left {l:0.#}");
            if (tp > 0.05f) dead.Add($"top {tp:0.#}");
            if (r > 0.05f) dead.Add($"right {r:0.#}");
            if (b > 0.05f) dead.Add($"bottom {b:0.#}");
            _lblDead.Text = dead.Count == 0
                ? $"Every label lies inside the printable area of {printer}."
                : $"Outside the printable area of {printer}: " + string.Join(" · ", dead) + " mm of the edge labels.";
        }
        // The colour is chosen by the message's first word, so the "Outside" wording and this test
        // must change together.
        _lblDead.ForeColor = _lblDead.Text.StartsWith("Outside") ? Color.Firebrick : SystemColors.GrayText;
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not held in a components container, so the form disposes it here.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The page with every cell in its shape, scaled to fit; cells that run off the page are red.
    /// </summary>
    private sealed class SheetPicture : Panel
    {
        public QslSheetTemplate? Sheet;

        public SheetPicture()
        {
            DoubleBuffered = true;
            ResizeRedraw   = true;
            BackColor      = Color.FromArgb(232, 232, 235);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var t = Sheet;
            // Nothing is drawn without a sheet or with a page size of zero or less.
            if (t == null || t.PageWmm <= 0 || t.PageHmm <= 0) return;
            var area = new Rectangle(14, 14, ClientSize.Width - 28, ClientSize.Height - 28);
            if (area.Width <= 4 || area.Height <= 4) return;

            // A grid that runs off the page stays in view, so the overrun shows.
            float wmm = Math.Max(t.PageWmm, QslSheetGeometry.UsedWidthMm(t));
            float hmm = Math.Max(t.PageHmm, QslSheetGeometry.UsedHeightMm(t));
            // Pixels per mm, taking the smaller fit so the whole page or grid shows. A 580 × 500
            // px area and a 210 × 297 mm page give min(2.76, 1.68) = 1.68.
            float fit = Math.Min(area.Width / wmm, area.Height / hmm);

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Centres the scaled drawing in the area; from here on, all coordinates are in
            // millimetres.
            g.TranslateTransform(area.X + (area.Width - wmm * fit) / 2f, area.Y + (area.Height - hmm * fit) / 2f);
            g.ScaleTransform(fit, fit);

            // Widths and offsets are divided by fit so they stay in screen pixels after scaling;
            // the shadow sits 3 px down and to the right.
            using (var shadow = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
                g.FillRectangle(shadow, 3f / fit, 3f / fit, t.PageWmm, t.PageHmm);
            g.FillRectangle(Brushes.White, 0, 0, t.PageWmm, t.PageHmm);
            using (var edge = new Pen(Color.FromArgb(150, 150, 150), 1f / fit))
                g.DrawRectangle(edge, 0, 0, t.PageWmm, t.PageHmm);

            // The extra 0.01 mm lets cells that end exactly on the page edge still count as inside
            // despite float rounding.
            var page = new RectangleF(0, 0, t.PageWmm + 0.01f, t.PageHmm + 0.01f);
            using var ok = new Pen(Color.FromArgb(60, 110, 190), 1f / fit);
            using var off = new Pen(Color.Firebrick, 2f / fit);
            using var cellFill = new SolidBrush(Color.FromArgb(235, 242, 252));
            for (int i = 0; i < QslSheetGeometry.CellCount(t); i++)
            {
                var r = QslSheetGeometry.CellRect(t, i);
                // Each cell's outline comes from QslSheetPrinter.CellPath and is disposed after
                // drawing.
                using var path = QslSheetPrinter.CellPath(t, r);
                g.FillPath(cellFill, path);
                // A thin blue outline marks a cell wholly on the page; a thicker red one marks any
                // cell that crosses its edge.
                g.DrawPath(page.Contains(r) ? ok : off, path);
            }
        }
    }
}
