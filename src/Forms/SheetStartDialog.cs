/*
 * Shows a scaled preview of one QSL label sheet and lets the user pick the 0-based cell where
 * printing begins, by clicking a cell or by typing its 1-based number. The NumericUpDown is the
 * single place that changes the choice: a cell click writes into it, and its ValueChanged handler
 * updates StartIndex and redraws. Each redraw asks QslSheetPrinter for a new bitmap, hands it to
 * the nested SheetView, and recomputes the sheet count for the summary. SheetView keeps the page
 * rectangle from its last paint so it can turn a mouse position into millimetres and then into a
 * cell index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// Asks where on a half-used QSL label sheet to start printing, and shows the result -
/// click any label on the sheet to start there, everything before it is left untouched.
/// </summary>
public class SheetStartDialog : Form
{
    private readonly QslSheetTemplate                 _sheet;
    private readonly IReadOnlyList<QslLabelUnit>      _units;
    private readonly AppSettings                      _settings;

    private SheetView _view;
    private NumericUpDown _numStart;
    private Label _lblSummary;

    public int StartIndex { get; private set; }

    public SheetStartDialog(QslSheetTemplate sheet, IReadOnlyList<QslLabelUnit> units,
                            AppSettings settings, int startIndex)
    {
        _sheet    = sheet;
        _units    = units;
        _settings = settings;
        // The upper bound is Math.Max(0, count - 1), so a template with no cells still gives
        // StartIndex 0 and no throw.
        StartIndex = Math.Clamp(startIndex, 0, Math.Max(0, QslSheetGeometry.CellCount(sheet) - 1));

        BuildUi();
        UITheme.Apply(this);
        // The preview is drawn here even if setting the spinner's value in BuildUi raised no
        // change event.
        RefreshPreview();
    }

    private void BuildUi()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        
        Text = "Print QSL Label Sheets — where to start";
        Icon = UITheme.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize  = new Size(760, 620);
        ClientSize   = new Size(880, 760);
        Font = new Font("Arial", 9f);

        // button bar
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 78 };
        var lblHint = new Label
        {
            Text     = "Click the label to start at — everything before it is left untouched, so a part-used sheet can be filled up.",
            Location = new Point(12, 8), Size = new Size(700, 20),
            ForeColor = SystemColors.GrayText
        };
        var lblStart = new Label { Text = "Start at label:", Location = new Point(12, 36), Size = new Size(90, 22), TextAlign = ContentAlignment.MiddleLeft };
        // The spinner counts from 1 while StartIndex counts from 0, and every write to or from it
        // converts by one.
        _numStart = new NumericUpDown
        {
            Location = new Point(106, 34), Width = 80,
            Minimum = 1,
            Maximum = Math.Max(1, QslSheetGeometry.CellCount(_sheet))
        };
        _numStart.ValueChanged += (_, _) => { StartIndex = (int)_numStart.Value - 1; RefreshPreview(); };

        var btnFresh = new Button { Text = "Fresh sheet", Location = new Point(196, 33), Width = 100, Height = 26 };
        btnFresh.Click += (_, _) => _numStart.Value = 1;

        _lblSummary = new Label { Location = new Point(310, 36), Size = new Size(200, 22), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };

        var btnPrint = new Button { Text = "Print", Size = new Size(90, 30), BackColor = Color.LimeGreen, DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(90, 30), DialogResult = DialogResult.Cancel };

        bottom.Layout += (_, _) => PositionButtons(bottom, btnPrint, btnCancel);

        bottom.Controls.AddRange(new Control[] { lblHint, lblStart, _numStart, btnFresh, _lblSummary, btnPrint, btnCancel });
        AcceptButton = btnPrint;
        CancelButton = btnCancel;

        _view = new SheetView { Dock = DockStyle.Fill };
        // The clicked index is always below CellCount, so idx + 1 stays within Maximum. Routing it
        // through the spinner keeps one update path.
        _view.CellClicked += idx => _numStart.Value = idx + 1;

        Controls.Add(_view);
        Controls.Add(bottom);
        PositionButtons(bottom, btnPrint, btnCancel);

        // Adjust size AFTER AutoScaleMode has been applied and all controls are added
        Load += (_, _) => {
            // Height - ClientSize.Height is the title bar plus the borders, so the new minimum can
            // be expressed as a client-area need.
            int titleHeight = Height - ClientSize.Height;
            int borderWidth = Width - ClientSize.Width;
            // Minimum sizes after AutoScale and border adjustments
            MinimumSize = new Size(Math.Max(MinimumSize.Width, this.LogicalToDeviceUnits(620) + borderWidth), 
                                   bottom.Height + this.LogicalToDeviceUnits(320) + titleHeight);
            // Also ensure the window height is enough
            if (Height < MinimumSize.Height)
                Height = MinimumSize.Height;
        };

        // This runs after _view and _lblSummary exist, because the ValueChanged handler it can
        // fire uses both of them.
        _numStart.Value = StartIndex + 1;
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Cancel is pinned to the right edge and Print sits left of it. The first AutoEllipsis label,
    /// which is the summary, then stretches up to Print and never gets narrower than 60 logical
    /// units. It runs on every layout of the bar, so a resize keeps all three aligned.
    /// </summary>
    private static void PositionButtons(Panel bottom, Button print, Button cancel)
    {
        int pad  = bottom.LogicalToDeviceUnits(12);
        int gap  = bottom.LogicalToDeviceUnits(8);
        int top  = bottom.LogicalToDeviceUnits(32);
        cancel.Location = new Point(bottom.ClientSize.Width - cancel.Width - pad, top);
        print.Location  = new Point(cancel.Left - print.Width - gap, top);
        // stretch the summary label
        foreach (Control c in bottom.Controls)
            if (c is Label l && l.AutoEllipsis) { l.Width = Math.Max(bottom.LogicalToDeviceUnits(60), print.Left - l.Left - bottom.LogicalToDeviceUnits(12)); break; }
    }

    /// <summary>
    /// The first sheet has room for cells - StartIndex labels, and each later sheet holds a full
    /// set. For example, with 10 cells, start 7 and 8 units, first is 3, so the result is 1 + (8 -
    /// 3 + 9) / 10 = 2. With 3 or fewer units it is 1.
    /// </summary>
    private int SheetsNeeded()
    {
        int cells = Math.Max(1, QslSheetGeometry.CellCount(_sheet));
        int first = Math.Max(0, cells - StartIndex);
        return _units.Count <= first ? 1 : 1 + (_units.Count - first + cells - 1) / cells;
    }

    private void RefreshPreview()
    {
        _view.Sheet = _sheet;
        // SetImage disposes the previous bitmap, so each refresh frees the last render.
        _view.SetImage(QslSheetPrinter.RenderPreview(_sheet, _sheet.Content, _units, _settings, StartIndex, 150));

        int sheets = SheetsNeeded();
        _lblSummary.Text = $"{_units.Count} label(s) over {sheets} sheet(s)"
                         + (sheets > 1 ? " — every next sheet starts at label 1." : ".");
    }

    protected override void Dispose(bool disposing)
    {
        // Clearing the image here frees the current bitmap as soon as the dialog is disposed.
        if (disposing) _view?.SetImage(null);
        base.Dispose(disposing);
    }

    /// <summary>One rendered sheet, scaled to fit in its page proportions, with a hand cursor over the cells.</summary>
    private sealed class SheetView : Panel
    {
        /// <summary>
        /// _page is the on-screen sheet rectangle from the last paint, and OnMouseDown reuses it
        /// for hit testing.
        /// </summary>
        private Bitmap? _img;
        private RectangleF _page;

        public QslSheetTemplate? Sheet;
        public event Action<int>? CellClicked;

        public SheetView()
        {
            DoubleBuffered = true;
            ResizeRedraw   = true;
            BackColor      = Color.FromArgb(232, 232, 235);
            Cursor         = Cursors.Hand;
        }

        /// <summary>
        /// The view takes ownership of the bitmap it is given and disposes the old one. Passing
        /// null only releases it.
        /// </summary>
        public void SetImage(Bitmap? img) { _img?.Dispose(); _img = img; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Sheet == null) return;
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            var area = new Rectangle(14, 14, ClientSize.Width - 28, ClientSize.Height - 28);
            if (area.Width <= 4 || area.Height <= 4) return;

            // This is pixels per millimetre, chosen so the whole page fits. For example, a 800×600
            // area and a 210×297 mm page give min(3.81, 2.02), so the page is about 424×600 px and
            // centred horizontally.
            float fit = Math.Min(area.Width / Sheet.PageWmm, area.Height / Sheet.PageHmm);
            float w = Sheet.PageWmm * fit, h = Sheet.PageHmm * fit;
            _page = new RectangleF(area.X + (area.Width - w) / 2f, area.Y + (area.Height - h) / 2f, w, h);

            using (var shadow = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
                g.FillRectangle(shadow, _page.X + 3, _page.Y + 3, _page.Width, _page.Height);
            using (var sheetBrush = new SolidBrush(Color.White))
                g.FillRectangle(sheetBrush, _page);

            if (_img != null) g.DrawImage(_img, _page);
            using (var edge = new Pen(Color.FromArgb(150, 150, 150), 1f))
                g.DrawRectangle(edge, _page.X, _page.Y, _page.Width, _page.Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A zero-width _page means no paint has placed the page yet, so the click is ignored.
            if (Sheet == null || _page.Width <= 0) return;

            float mm_x = (e.X - _page.X) / _page.Width * Sheet.PageWmm;
            float mm_y = (e.Y - _page.Y) / _page.Height * Sheet.PageHmm;

            int count = QslSheetGeometry.CellCount(Sheet);
            // Cell edges are inclusive, so a point on a shared border goes to the lower-numbered
            // cell. A click outside every cell does nothing.
            for (int i = 0; i < count; i++)
            {
                var r = QslSheetGeometry.CellRect(Sheet, i);
                if (mm_x >= r.Left && mm_x <= r.Right && mm_y >= r.Top && mm_y <= r.Bottom)
                {
                    CellClicked?.Invoke(i);
                    return;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _img?.Dispose();
            base.Dispose(disposing);
        }
    }
}
