/*
 * A WinForms control for editing a caller-owned list of CardField items: the list box on top shows
 * one summary line per field, and the controls below edit the selected field. Each control writes
 * its value straight into the selected item through Edit, which refreshes that item's summary line
 * and raises Changed. Loading values into the controls is guarded by the _busy flag, so those
 * programmatic changes are not written back as edits. The date-format row is enabled only while
 * the text holds the {DATE} token.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// Editor for an ordered list of card text fields (<see cref="CardField"/>).
/// An item's text is any TextBox text — tokens and linebreaks;
/// the optional <see cref="CardField.DateFormat"/> is used only for the {DATE}
/// token.
/// </summary>
public class CardFieldListEditor : UserControl
{
    /// <summary>
    /// This is the caller's own list after Bind, so every edit, add, remove and move changes the
    /// caller's data in place.
    /// </summary>
    private List<CardField> _items = new();
    private readonly ToolTip _tips = new() { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };

    /// <summary>
    /// Raised after every change to an item or to the list's order or size, and not when values are
    /// only loaded into the controls.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// newItemText becomes the text of each field added with the Add button.
    /// </summary>
    public CardFieldListEditor(string newItemText = "{CALL}")
    {
        _newItemText = newItemText;
        BuildUi();
        ReloadList();
    }

    public void Bind(List<CardField> items)
    {
        // A null list is swapped for a fresh one that the caller does not hold, so edits made
        // after that do not reach the caller.
        _items = items ?? new List<CardField>();
        ReloadList();
    }

    // ---------------------------------------------------------------- UI ---

    private ListBox _list = null!;
    private TextBox _txt = null!;
    private NumericUpDown _numX = null!, _numY = null!, _numSize = null!;
    private CheckBox _chkB = null!, _chkI = null!, _chkU = null!;
    private ComboBox _cboAlign = null!, _cboVAlign = null!, _cboDate = null!;
    private Label _lblDate = null!, _lblDateHint = null!;
    /// <summary>
    /// While true, control events do not write into items and selection changes do not reload the
    /// detail controls. This stops values that are being loaded from being written back as edits.
    /// </summary>
    private bool _busy;
    private readonly string _newItemText;

    private void BuildUi()
    {
        static Label Lb(string l, int x, int y, int w) => new()
        {
            Text = l, Location = new Point(x, y), Width = w, Height = 23,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft
        };

        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Inherit;
        Size = new Size(452, 310);

        _list = new ListBox { Location = new Point(8, 8), Size = new Size(330, 132), IntegralHeight = false };
        // Skipped while ReloadList or Edit fills the list. Otherwise LoadDetail would run partway
        // through and, during typing, rewrite the text box under the caret.
        _list.SelectedIndexChanged += (_, _) => { if (!_busy) LoadDetail(); };
        Controls.Add(_list);
        _tips.Tip(_list, "The text fields on the card. Select one to edit it below.");

        var add = new Button { Text = "Add", Location = new Point(344, 8), Width = 100, Height = 26 };
        var remove = new Button { Text = "Remove", Location = new Point(344, 40), Width = 100, Height = 26 };
        var up = new Button { Text = "▲ Up", Location = new Point(344, 80), Width = 100, Height = 26 };
        var dn = new Button { Text = "▼ Down", Location = new Point(344, 112), Width = 100, Height = 26 };
        add.Click += (_, _) => AddItem();
        remove.Click += (_, _) => RemoveItem();
        up.Click += (_, _) => MoveItem(-1);
        dn.Click += (_, _) => MoveItem(1);
        Controls.AddRange(new Control[] { add, remove, up, dn });
        _tips.Tip(add, "Add a new text field.");
        _tips.Tip(remove, "Remove the selected text field.");
        _tips.Tip(up, "Move the selected field up (drawing order).");
        _tips.Tip(dn, "Move the selected field down (drawing order).");

        Controls.Add(new Label { Text = "Text:", Location = new Point(8, 150), Width = 44, Height = 52, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft });
        _txt = new TextBox { Location = new Point(56, 150), Width = 286, Height = 52, Multiline = true, AcceptsReturn = true, WordWrap = true, ScrollBars = ScrollBars.Vertical };
        // UpdateDateRow runs on every keystroke, so typing or deleting {DATE} enables or disables
        // the date row at once.
        _txt.TextChanged += (_, _) => { Edit(f => f.Text = _txt.Text); UpdateDateRow(); };
        Controls.Add(_txt);
        _tips.Tip(_txt, "The text to print — can span multiple lines. Use {tokens} (see “Insert field”), mix text and tokens, or free text. Empty tokens print nothing.");

        var btnTok = new Button { Text = "Insert field ▾", Location = new Point(344, 150), Width = 100, Height = 24 };
        btnTok.Click += (_, _) => ShowTokenMenu(btnTok);
        Controls.Add(btnTok);
        _tips.Tip(btnTok, "Insert a {token} that is filled from the QSO (callsign, date, band…).");

        Controls.Add(Lb("X:", 8, 212, 20));
        _numX = Num(30, 212, -200, 2000);
        _numX.Width = 58;
        _numX.ValueChanged += (_, _) => Edit(f => f.Xmm = (float)_numX.Value);
        Controls.Add(_numX);
        Controls.Add(Lb("Y:", 96, 212, 20));
        _numY = Num(118, 212, -200, 2000);
        _numY.Width = 58;
        _numY.ValueChanged += (_, _) => Edit(f => f.Ymm = (float)_numY.Value);
        Controls.Add(_numY);
        Controls.Add(Lb("pt:", 184, 212, 22));
        // 0 is allowed because a size of 0 means the card's base size; Describe leaves the size
        // out in that case.
        _numSize = Num(210, 212, 0, 200);
        _numSize.Width = 48;
        _numSize.ValueChanged += (_, _) => Edit(f => f.Size = (float)_numSize.Value);
        Controls.Add(_numSize);
        _tips.Tip(_numX, "Horizontal position on the card (mm from the top-left).");
        _tips.Tip(_numY, "Vertical position on the card (mm from the top-left).");
        _tips.Tip(_numSize, "Font size in points. 0 = use the card's base size.");

        _chkB = new CheckBox { Text = "B", Location = new Point(266, 214), AutoSize = true };
        _chkI = new CheckBox { Text = "I", Location = new Point(302, 214), AutoSize = true };
        _chkU = new CheckBox { Text = "U", Location = new Point(336, 214), AutoSize = true };
        _chkB.CheckedChanged += (_, _) => Edit(f => f.Bold = _chkB.Checked);
        _chkI.CheckedChanged += (_, _) => Edit(f => f.Italic = _chkI.Checked);
        _chkU.CheckedChanged += (_, _) => Edit(f => f.Underline = _chkU.Checked);
        Controls.AddRange(new Control[] { _chkB, _chkI, _chkU });
        _tips.Tip(_chkB, "Bold");
        _tips.Tip(_chkI, "Italic");
        _tips.Tip(_chkU, "Underline");

        Controls.Add(Lb("X anchor:", 8, 244, 62));
        _cboAlign = new ComboBox { Location = new Point(74, 244), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboAlign.Items.AddRange(new object[] { "Left", "Center", "Right" });
        // The combo's item order must match the CardHAlign values, because the selected index is
        // cast straight to the enum. The same holds for CardVAlign below.
        _cboAlign.SelectedIndexChanged += (_, _) => Edit(f => f.Align = (CardHAlign)_cboAlign.SelectedIndex);
        Controls.Add(_cboAlign);
        _tips.Tip(_cboAlign, "What the X number means: Left = X is the left edge of the text, Center = X is its middle, Right = X is its right edge.");
        Controls.Add(Lb("Y anchor:", 172, 244, 62));
        _cboVAlign = new ComboBox { Location = new Point(238, 244), Width = 96, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboVAlign.Items.AddRange(new object[] { "Top", "Middle", "Baseline", "Bottom" });
        _cboVAlign.SelectedIndexChanged += (_, _) => Edit(f => f.VAlign = (CardVAlign)_cboVAlign.SelectedIndex);
        Controls.Add(_cboVAlign);
        _tips.Tip(_cboVAlign, "What the Y number means: Top = Y is the top of the line, Middle = Y is the middle of the capitals, Baseline = Y is the line the letters stand on, Bottom = Y is the bottom of the line.");

        _lblDate = Lb("Date:", 8, 276, 62);
        Controls.Add(_lblDate);
        _cboDate = new ComboBox { Location = new Point(74, 276), Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
        var sampleD = new DateTime(2026, 11, 24);
        // Each format is shown with a sample date rendered in it. An empty format string is listed
        // as "As logged".
        foreach (var fmt in QslLabelPrinter.DateFormats)
            _cboDate.Items.Add(fmt.Length == 0
                ? $"As logged  ({sampleD.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)})"
                : $"{fmt}  ({sampleD.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture)})");
        _cboDate.SelectedIndexChanged += (_, _) =>
        {
            // The guard skips the -1 index that a combo reports when it has no selection.
            if (_cboDate.SelectedIndex >= 0)
                Edit(f => f.DateFormat = QslLabelPrinter.DateFormats[_cboDate.SelectedIndex]);
        };
        Controls.Add(_cboDate);
        _tips.Tip(_cboDate, "How {DATE} is printed in this field: d = day, M = month, y = year. As logged = 2026-11-24. Only matters when the text holds {DATE}.");
        _lblDateHint = new Label { Text = "needs {DATE}", Location = new Point(338, 276), Width = 112, Height = 23, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, Visible = false };
        Controls.Add(_lblDateHint);

        ResumeLayout(true);
    }

    /// <summary>
    /// Gives one decimal place with a 0.5 step, so positions and sizes change in half-millimetre or
    /// half-point steps.
    /// </summary>
    private static NumericUpDown Num(int x, int y, decimal min, decimal max) => new()
    {
        Location = new Point(x, y), Width = 70,
        Minimum = min, Maximum = max, DecimalPlaces = 1, Increment = 0.5m
    };

    private int Sel => _list.SelectedIndex;

    /// <summary>
    /// Builds the summary line. For example, text "{CALL}" at X 20, Y 12.5, size 14, bold only,
    /// both alignments with value 0 and no date format gives "{CALL}  @(20,12.5) 14pt B". A nonzero
    /// alignment adds the first letter of its enum name.
    /// </summary>
    private static string Describe(CardField f)
    {
        string style = (f.Bold ? "B" : "") + (f.Italic ? "I" : "") + (f.Underline ? "U" : "");
        return $"{(string.IsNullOrEmpty(f.Text) ? "(empty)" : f.Text)}  " +
               $"@({f.Xmm:0.#},{f.Ymm:0.#})" +
               $"{(f.Size > 0 ? $" {f.Size:0}pt" : "")}" +
               $"{(style.Length > 0 ? " " + style : "")}" +
               $"{((int)f.Align != 0 ? $" {f.Align.ToString()[0]}" : "")}" +
               $"{((int)f.VAlign != 0 ? $" {f.VAlign.ToString()[0]}" : "")}" +
               $"{(string.IsNullOrEmpty(f.DateFormat) ? "" : " " + f.DateFormat)}";
    }

    /// <summary>
    /// Keeps the previous selection index if it is still in range and otherwise picks the first
    /// item. After removing the last of three items (index 2), the list has two items, so index 0
    /// is selected. Selection events are suppressed while this runs, so LoadDetail is called once
    /// at the end.
    /// </summary>
    private void ReloadList()
    {
        _busy = true;
        int sel = _list.SelectedIndex;
        _list.Items.Clear();
        foreach (var f in _items) _list.Items.Add(Describe(f));
        if (sel >= 0 && sel < _list.Items.Count) _list.SelectedIndex = sel;
        else if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        _busy = false;
        LoadDetail();
    }

    private void LoadDetail()
    {
        _busy = true;
        bool has = Sel >= 0 && Sel < _items.Count;
        // _cboDate is not in this list because UpdateDateRow sets its enabled state from the text.
        foreach (var c in (Control[])[_txt, _numX, _numY, _numSize, _chkB, _chkI, _chkU, _cboAlign, _cboVAlign])
            c.Enabled = has;
        if (has)
        {
            var f = _items[Sel];
            _txt.Text = f.Text;
            // Values outside the box's range are shown clamped: an X of 2500 shows as 2000.
            // Because _busy is set, the clamped value is not written back, so the item keeps 2500
            // until the user changes the box.
            _numX.Value = Clamp(_numX, (decimal)f.Xmm);
            _numY.Value = Clamp(_numY, (decimal)f.Ymm);
            _numSize.Value = Clamp(_numSize, (decimal)f.Size);
            _chkB.Checked = f.Bold; _chkI.Checked = f.Italic; _chkU.Checked = f.Underline;
            _cboAlign.SelectedIndex = (int)f.Align;
            _cboVAlign.SelectedIndex = (int)f.VAlign;
            // A null format is treated as empty. A format that is not in DateFormats gives IndexOf
            // -1, which Math.Max turns into the first entry.
            _cboDate.SelectedIndex = Math.Max(0, Array.IndexOf(QslLabelPrinter.DateFormats, f.DateFormat ?? ""));
        }
        else
        {
            _txt.Text = "";
            _numX.Value = _numY.Value = _numSize.Value = 0;
            _chkB.Checked = _chkI.Checked = _chkU.Checked = false;
            // With nothing selected, both alignment combos show their second entry, which is
            // Center and Middle.
            _cboAlign.SelectedIndex = 1;
            _cboVAlign.SelectedIndex = 1;
            _cboDate.SelectedIndex = 0;
        }
        _busy = false;
        UpdateDateRow();
    }

    /// <summary>
    /// The date format only matters to {DATE} — grey it out plus say why while the
    /// text has no date token.
    /// </summary>
    private void UpdateDateRow()
    {
        bool has = Sel >= 0 && Sel < _items.Count;
        // string.Contains here is ordinal and case-sensitive, so "{date}" does not enable the row.
        bool hasDate = has && (_txt.Text ?? "").Contains("{DATE}");
        _cboDate.Enabled = _lblDate.Enabled = hasDate;
        // The hint shows only when a field is selected and its text has no {DATE} token.
        _lblDateHint.Visible = has && !hasDate;
    }

    private static decimal Clamp(NumericUpDown n, decimal v) => Math.Clamp(v, n.Minimum, n.Maximum);

    /// <summary>
    /// Does nothing while loading or with no valid selection, so each control's change handler can
    /// call it without its own checks.
    /// </summary>
    private void Edit(Action<CardField> apply)
    {
        if (_busy || Sel < 0 || Sel >= _items.Count) return;
        int sel = Sel;
        apply(_items[sel]);
        _busy = true;
        // Replacing the list entry can disturb the selection. _busy keeps LoadDetail from firing,
        // and the index is set again so the same field stays selected.
        _list.Items[sel] = Describe(_items[sel]);
        _list.SelectedIndex = sel;
        _busy = false;
        Changed?.Invoke();
    }

    // --------------------------------------------------------- reorder/add/remove ---

    private void AddItem()
    {
        _items.Add(new CardField { Text = _newItemText, Xmm = 20, Ymm = 20, Size = 0, Align = CardHAlign.Center, VAlign = CardVAlign.Middle });
        // ReloadList keeps the old selection. The next line then selects the new last item, and
        // because _busy is now false, that selection loads its detail.
        ReloadList();
        _list.SelectedIndex = _items.Count - 1;
        Changed?.Invoke();
    }

    private void RemoveItem()
    {
        if (Sel < 0) return;
        // After removal, ReloadList keeps the same index when it is still valid, so the next item
        // moves into the selection.
        _items.RemoveAt(Sel);
        ReloadList();
        Changed?.Invoke();
    }

    private void MoveItem(int dir)
    {
        // dir is -1 for up and 1 for down. At the first or last item the move would leave the
        // list, so it is ignored.
        int i = Sel, j = i + dir;
        if (i < 0 || j < 0 || j >= _items.Count) return;
        (_items[i], _items[j]) = (_items[j], _items[i]);
        ReloadList();
        _list.SelectedIndex = j;
        Changed?.Invoke();
    }

    /// <summary>
    /// Inserts a {token} at the caret in the text box.
    /// </summary>
    private void ShowTokenMenu(Control anchor)
    {
        var menu = new ContextMenuStrip();
        foreach (var (token, desc) in QslLabelPrinter.AvailableTokens)
        {
            menu.Items.Add($"{token}  —  {desc}", null, (_, _) =>
            {
                // When no field is selected, the text box is disabled and choosing a token inserts
                // nothing.
                if (!_txt.Enabled) return;
                int at = _txt.SelectionStart;
                // The token is inserted at SelectionStart, and any selected text is kept rather
                // than replaced. Setting Text raises TextChanged, which stores the new text in the
                // item through Edit.
                _txt.Text = _txt.Text.Insert(at, token);
                // Assigning Text moves the caret, so it is put back just after the inserted token.
                _txt.SelectionStart = at + token.Length;
                _txt.Focus();
            });
        }
        // dispose the menu only after the click that closed it has been handled
        menu.Closed += (_, _) => anchor.BeginInvoke(menu.Dispose);
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    protected override void Dispose(bool disposing)
    {
        // Only the ToolTip is disposed here because it is not in Controls. The child controls are
        // left to base.Dispose.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }
}
