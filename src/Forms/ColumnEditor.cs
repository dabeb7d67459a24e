/*
 * Edits a shared list of QslColumn entries through three parts: a list of rows, a button strip and
 * a detail panel for the selected column. Bind swaps in the list, and Reload rebuilds the rows and
 * then calls LoadDetail to fill the detail controls. Typing in the detail controls goes through
 * Edit, which changes the selected column in place, rewrites its row and raises the change
 * callback. Add, Remove and the arrow buttons change the list, Reload, restore a selection and
 * notify. The _busy flag stops control events fired by the editor's own writes from feeding back
 * into the columns.
 */
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// Editor for the table columns of a template. It edits the list handed in to
/// <see cref="Bind"/> directly, so every change is visible to whoever shares that list.
/// </summary>
internal sealed class ColumnEditor
{
    public Panel Root { get; } = new Panel();
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _hdr = new();
    private readonly ComboBox _token = new() { DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// LoadDetail clamps stored widths into this 1..40 range for display only. A stored width of 55
    /// shows as 40 but stays 55 until the user changes the value.
    /// </summary>
    private readonly NumericUpDown _width = new() { Minimum = 1, Maximum = 40, Width = 48 };
    /// <summary>
    /// Holds the list given to Bind by reference, not a copy. Until Bind is called it is an empty
    /// list.
    /// </summary>
    private List<QslColumn> _cols = new();
    /// <summary>
    /// True while the editor writes list rows or detail controls. The TextChanged, ValueChanged and
    /// SelectedIndexChanged handlers fired by those writes then do nothing.
    /// </summary>
    private bool _busy;
    private readonly Action _changed;
    private readonly ToolTip _tips;

    public ColumnEditor(Action changed, ToolTip tips)
    {
        _changed = changed;
        _tips = tips;

        // detail panel: header, width and field of the selected column
        var detail = new Panel { Dock = DockStyle.Top, Height = 96 };

        var lblHdr = new Label { Text = "Header:", Location = new Point(2, 6), AutoSize = true };
        detail.Controls.Add(lblHdr);
        _hdr.Location = new Point(60, 3); _hdr.Width = 120;
        _hdr.TextChanged += (_, _) => Edit(c => c.Header = _hdr.Text);
        detail.Controls.Add(_hdr);

        var lblWidth = new Label { Text = "Width:", Location = new Point(196, 6), AutoSize = true };
        detail.Controls.Add(lblWidth);
        _width.Location = new Point(246, 3);
        _width.ValueChanged += (_, _) => Edit(c => c.Width = (int)_width.Value);
        detail.Controls.Add(_width);

        var lblField = new Label { Text = "Field:", Location = new Point(2, 40), AutoSize = true };
        detail.Controls.Add(lblField);
        _token.Location = new Point(60, 37); _token.Width = 240;
        foreach (var (tok, _) in QslLabelPrinter.AvailableTokens)
            _token.Items.Add(tok);
        _token.TextChanged += (_, _) => Edit(c => c.Token = _token.Text);
        detail.Controls.Add(_token);

        bool laying = false;
        int Lay()
        {
            // laying out the rows can raise another layout of the panel; ignore
            // that nested call instead of recursing
            if (laying) return 0;
            laying = true;
            try
            {
                // The value from DetailRows.Stack, plus a 4-unit margin scaled by
                // LogicalToDeviceUnits, is what FitDetail hands to DetailRows.Fit.
                int r = DetailRows.Stack(detail, 6, new[]
                {
                    new Control[] { lblHdr, _hdr, lblWidth, _width },
                    new Control[] { lblField, _token }
                });
                return r + detail.LogicalToDeviceUnits(4);
            }
            finally { laying = false; }
        }
        void FitDetail() => DetailRows.Fit(detail, Lay(), _list);
        void FitDetailLater()
        {
            // once the handle exists, refit after the current layout pass has finished
            if (Root.IsHandleCreated)
            {
                // BeginInvoke queues the refit, so it runs after the current resize or font change
                // has been processed.
                Root.BeginInvoke(new Action(FitDetail));
                return;
            }
            FitDetail();
        }
        // A resize re-stacks the rows only. The laying flag drops any nested call this causes.
        detail.Resize += (_, _) => Lay();

        // button strip: add, remove, move left, move right
        var move = new Panel { Dock = DockStyle.Top, Height = 30 };
        var add = new Button { Text = "Add", Location = new Point(2, 2), Width = 60, Height = 26 };
        var del = new Button { Text = "Remove", Location = new Point(66, 2), Width = 68, Height = 26 };
        var up = new Button { Text = "◀", Location = new Point(140, 2), Width = 34, Height = 26 };
        var dn = new Button { Text = "▶", Location = new Point(178, 2), Width = 34, Height = 26 };

        // the detail panel's height depends on its measured text, so it is fitted
        // now and refitted whenever the editor's size, font or handle changes
        Root.Controls.Add(_list);
        Root.Controls.Add(move);
        Root.Controls.Add(detail);
        FitDetail();
        Root.Resize += (_, _) => FitDetailLater();
        Root.FontChanged += (_, _) => FitDetailLater();
        Root.HandleCreated += (_, _) => FitDetailLater();

        add.Click += (_, _) =>
        {
            // The new column is appended with default values. Selecting it raises
            // SelectedIndexChanged after Reload has cleared _busy, so its values appear in the
            // detail panel.
            _cols.Add(new QslColumn { Header = "COL", Token = "{CALL}", Width = 8 });
            Reload();
            _list.SelectedIndex = _cols.Count - 1;
            Changed();
        };
        del.Click += (_, _) =>
        {
            if (Sel >= 0)
            {
                // Reload clears the rows, so no row is selected afterwards and the detail controls
                // are disabled.
                _cols.RemoveAt(Sel);
                Reload();
                Changed();
            }
        };
        up.Click += (_, _) => Move(-1);
        dn.Click += (_, _) => Move(1);
        move.Controls.AddRange(new Control[] { add, del, up, dn });

        _list.SelectedIndexChanged += (_, _) => { if (!_busy) LoadDetail(); };
        _tips.Tip(_list, "The QSO-table columns, left to right. Select one to edit it below.");
        _tips.Tip(_hdr, "Column header text shown at the top of the column.");
        _tips.Tip(_width, "Column width in characters (relative to the other columns).");
        _tips.Tip(_token, "The data field for this column ({DATE}, {BAND}, {MODE}, {RST_SENT}…).");
        _tips.Tip(add, "Add a new column.");
        _tips.Tip(del, "Remove the selected column.");
        _tips.Tip(up, "Move the selected column left.");
        _tips.Tip(dn, "Move the selected column right.");
    }

    private int Sel => _list.SelectedIndex;

    /// <summary>Show a template's columns, editing that list in place.</summary>
    public void Bind(List<QslColumn> cols)
    {
        _cols = cols;
        Reload();
    }

    private void Reload()
    {
        _busy = true;
        // After Clear nothing is selected. The single LoadDetail call at the end therefore leaves
        // the detail controls empty and disabled.
        _list.Items.Clear();
        foreach (var c in _cols)
            _list.Items.Add(Describe(c));
        _busy = false;
        LoadDetail();
    }

    /// <summary>
    /// Pads the header to 10 characters, left-aligned. Header DATE with token {DATE} and width 8
    /// gives "DATE       {DATE}  (w8)".
    /// </summary>
    private static string Describe(QslColumn c) => $"{c.Header,-10} {c.Token}  (w{c.Width})";

    private void LoadDetail()
    {
        _busy = true;
        bool on = Sel >= 0 && Sel < _cols.Count;
        _hdr.Enabled = _token.Enabled = _width.Enabled = on;
        if (on)
        {
            QslColumn c = _cols[Sel];
            _hdr.Text = c.Header;
            _token.Text = c.Token;
            _width.Value = Math.Clamp(c.Width, 1, 40);
        }
        else
        {
            _hdr.Text = "";
            _token.Text = "";
            // The placeholder 8 matches the width that Add gives a new column.
            _width.Value = 8;
        }
        _busy = false;
    }

    private void Edit(Action<QslColumn> apply)
    {
        if (_busy || Sel < 0 || Sel >= _cols.Count) return;
        int i = Sel;
        apply(_cols[i]);
        _busy = true;
        // Replacing a row's text can drop the selection. Re-selecting it under _busy keeps
        // LoadDetail from overwriting the control the user is typing in.
        _list.Items[i] = Describe(_cols[i]);
        if (_list.SelectedIndex != i) _list.SelectedIndex = i;
        _busy = false;
        Changed();
    }

    private void Move(int dir)
    {
        int i = Sel;
        int j = i + dir;
        // With 3 columns, Left on index 0 gives j = -1, and Right on index 2 gives j = 3; both
        // return without changes.
        if (i < 0 || j < 0 || j >= _cols.Count) return;
        (_cols[i], _cols[j]) = (_cols[j], _cols[i]);
        Reload();
        // Selecting the new position keeps the moved column selected, so it can be moved again.
        _list.SelectedIndex = j;
        Changed();
    }

    /// <summary>
    /// Every change to the columns reaches the callback given to the constructor through this
    /// method.
    /// </summary>
    private void Changed() => _changed();
}
