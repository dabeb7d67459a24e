/*
 * Lets the user edit a list of label lines in place. The list box shows one summary per line, and
 * the fields below show and edit the selected line. Bind swaps in the template's list and Reload
 * rebuilds the box. LoadDetail copies the selected line into the fields. Each field's handler goes
 * through Edit, which writes straight into that QslLabelLine, refreshes its summary and calls the
 * changed callback. The _busy flag is shared by all of them, so code that fills controls never
 * echoes back into the data.
 */
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// Editor for the header or footer lines of a label template, shaped as ColumnEditor. It edits
/// the list handed in to <see cref="Bind"/> directly.
/// </summary>
internal sealed class LineEditor
{
    public Panel Root { get; } = new Panel();
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _text = new();
    private readonly ComboBox _field = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Half-point steps from 0 to 40; 0 means the template's base size, which Describe shows as
    /// "base".
    /// </summary>
    private readonly NumericUpDown _size = new() { Minimum = 0, Maximum = 40, DecimalPlaces = 1, Increment = 0.5m, Width = 56 };
    private readonly CheckBox _bold = new() { Text = "Bold", AutoSize = true };
    private readonly ComboBox _align = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    // Empty until Bind; then the template's own list.
    private List<QslLabelLine> _lines = new();
    // Set while the code fills the list or the fields, so their change handlers stay quiet.
    private bool _busy;
    /// <summary>
    /// Each edit, add, remove and move calls this once, so the owner hears of every change to the
    /// lines.
    /// </summary>
    private readonly Action _changed;

    public LineEditor(Action changed, ToolTip tips)
    {
        _changed = changed;

        var detail = new Panel { Dock = DockStyle.Top, Height = 96 };
        var lblText = new Label { Text = "Text:", Location = new Point(2, 6), AutoSize = true };
        _text.Location = new Point(60, 3); _text.Width = 240;
        // Every keystroke writes the whole text back to the selected line.
        _text.TextChanged += (_, _) => Edit(l => l.Text = _text.Text);

        var lblField = new Label { Text = "Insert:", Location = new Point(2, 40), AutoSize = true };
        _field.Location = new Point(60, 37); _field.Width = 240;
        foreach (var (tok, what) in QslLabelPrinter.AvailableTokens)
            _field.Items.Add($"{tok}  {what}");
        // The chosen field goes in at the caret; the combo itself keeps no value.
        _field.SelectionChangeCommitted += (_, _) =>
        {
            if (_field.SelectedIndex < 0 || !_text.Enabled) return;
            string tok = QslLabelPrinter.AvailableTokens[_field.SelectedIndex].Token;
            // Any selected text is replaced by the token. For example, text "de " with the caret
            // at 3, nothing selected and token "{CALL}" gives "de {CALL}" with the caret at 9.
            // Setting _text.Text fires TextChanged, which stores the new text through Edit.
            int at = _text.SelectionStart;
            _text.Text = _text.Text.Remove(at, _text.SelectionLength).Insert(at, tok);
            _text.SelectionStart = at + tok.Length;
            // Resets the combo so it shows nothing. SelectionChangeCommitted fires only on the
            // user's own pick, so this reset does not run the handler again.
            _field.SelectedIndex = -1;
        };

        var lblSize = new Label { Text = "Size:", Location = new Point(2, 74), AutoSize = true };
        _size.Location = new Point(60, 71);
        _size.ValueChanged += (_, _) => Edit(l => l.Size = (float)_size.Value);
        _bold.Location = new Point(126, 72);
        _bold.CheckedChanged += (_, _) => Edit(l => l.Bold = _bold.Checked);
        var lblAlign = new Label { Text = "Align:", Location = new Point(190, 74), AutoSize = true };
        _align.Location = new Point(236, 71);
        _align.Items.AddRange(new object[] { "Left", "Center", "Right" });
        // The item index is cast straight to CardHAlign, so the items' order is tied to that
        // enum's values; LoadDetail clamps the other way, to 0..2.
        _align.SelectedIndexChanged += (_, _) => Edit(l => l.Align = (CardHAlign)_align.SelectedIndex);
        detail.Controls.AddRange(new Control[] { lblText, _text, lblField, _field, lblSize, _size, _bold, lblAlign, _align });

        // button strip: add, remove, move up, move down
        var move = new Panel { Dock = DockStyle.Top, Height = 30 };
        var add = new Button { Text = "Add", Location = new Point(2, 2), Width = 60, Height = 26 };
        var del = new Button { Text = "Remove", Location = new Point(66, 2), Width = 68, Height = 26 };
        var up = new Button { Text = "▲", Location = new Point(140, 2), Width = 34, Height = 26 };
        var dn = new Button { Text = "▼", Location = new Point(178, 2), Width = 34, Height = 26 };
        move.Controls.AddRange(new Control[] { add, del, up, dn });

        // Docking follows reverse z-order: detail is docked first at the top, the button strip
        // under it, and the list fills what is left.
        Root.Controls.Add(_list);
        Root.Controls.Add(move);
        Root.Controls.Add(detail);
        DetailRows.Attach(Root, detail, 6, new[]
        {
            new Control[] { lblText, _text },
            new Control[] { lblField, _field },
            new Control[] { lblSize, _size, _bold, lblAlign, _align }
        }, _list);

        add.Click += (_, _) =>
        {
            // New lines start with the call field, are appended at the end and become the
            // selection.
            _lines.Add(new QslLabelLine { Text = "{CALL}" });
            Reload(_lines.Count - 1);
            _changed();
        };
        del.Click += (_, _) =>
        {
            if (Sel < 0) return;
            _lines.RemoveAt(Sel);
            // -1 leaves nothing selected, so the fields go blank and disabled until the user picks
            // a line.
            Reload(-1);
            _changed();
        };
        up.Click += (_, _) => Move(-1);
        dn.Click += (_, _) => Move(1);
        // Ignored while Reload or Edit set the selection themselves; Reload then loads the detail
        // once on its own.
        _list.SelectedIndexChanged += (_, _) => { if (!_busy) LoadDetail(); };

        tips.Tip(_list, "The lines, top to bottom. Select one to edit it below.");
        tips.Tip(_text, "The line's text; fields such as {CALL} or {QSL_VIA_TAG} are filled from the QSO. A line whose fields are all empty is left out.");
        tips.Tip(_field, "Insert a field at the cursor in the text.");
        tips.Tip(_size, "Text size in points; 0 = the template's base size. A line holding {CALL} prints at the call size.");
        tips.Tip(_bold, "Print this line in bold.");
        tips.Tip(_align, "Where the line sits across the label.");
        tips.Tip(add, "Add a new line.");
        tips.Tip(del, "Remove the selected line.");
        tips.Tip(up, "Move the selected line up.");
        tips.Tip(dn, "Move the selected line down.");
    }

    private int Sel => _list.SelectedIndex;

    /// <summary>Show a template's lines, editing that list in place.</summary>
    public void Bind(List<QslLabelLine> lines)
    {
        _lines = lines;
        Reload(-1);
    }

    private void Reload(int select)
    {
        // _busy keeps SelectedIndexChanged from loading the detail while the box is rebuilt.
        // LoadDetail then runs once for the final selection, including -1.
        _busy = true;
        _list.Items.Clear();
        foreach (var l in _lines) _list.Items.Add(Describe(l));
        _list.SelectedIndex = select;
        _busy = false;
        LoadDetail();
    }

    /// <summary>
    /// Builds the list entry from the raw text, then the size ("base" when it is 0), ", bold" when
    /// set, and the alignment's name. A size of 7.5 prints as "7.5 pt" and 12 as "12 pt".
    /// </summary>
    private static string Describe(QslLabelLine l)
        => $"{l.Text}  ({(l.Size > 0 ? $"{l.Size:0.#} pt" : "base")}{(l.Bold ? ", bold" : "")}, {l.Align})";

    private void LoadDetail()
    {
        // Filling the fields fires their handlers; _busy keeps them from writing back.
        _busy = true;
        // With no selection the fields show a blank QslLabelLine and are disabled, so Edit cannot
        // be reached from them.
        bool on = Sel >= 0 && Sel < _lines.Count;
        _text.Enabled = _field.Enabled = _size.Enabled = _bold.Enabled = _align.Enabled = on;
        var l = on ? _lines[Sel] : new QslLabelLine();
        _text.Text = l.Text;
        // NumericUpDown throws outside its range; the line keeps its own size until edited.
        _size.Value = (decimal)Math.Clamp(l.Size, 0f, 40f);
        _bold.Checked = l.Bold;
        _align.SelectedIndex = Math.Clamp((int)l.Align, 0, 2);
        _busy = false;
    }

    private void Edit(Action<QslLabelLine> apply)
    {
        // The change is dropped when nothing is selected or when code is filling the fields.
        if (_busy || Sel < 0 || Sel >= _lines.Count) return;
        int i = Sel;
        apply(_lines[i]);
        // Replacing the item can drop the selection; restored quietly so the field being
        // typed in is not reloaded.
        _busy = true;
        _list.Items[i] = Describe(_lines[i]);
        if (_list.SelectedIndex != i) _list.SelectedIndex = i;
        _busy = false;
        _changed();
    }

    private void Move(int dir)
    {
        // Swaps the selected line with its neighbour and keeps it selected: index 2 moving up (dir
        // -1) trades places with index 1, and Reload selects 1. Moving the first line up or the
        // last line down does nothing.
        int i = Sel, j = i + dir;
        if (i < 0 || j < 0 || j >= _lines.Count) return;
        (_lines[i], _lines[j]) = (_lines[j], _lines[i]);
        Reload(j);
        _changed();
    }
}
