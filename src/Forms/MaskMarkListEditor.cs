/*
 * Edits a caller-supplied list of mask and mark items in place: blocks, crosses, text lines,
 * ellipses and frames. A list box sits above and a detail area below. Bind hands over the list.
 * ReloadList rebuilds the list lines with Describe, and LoadDetail copies the selected item into
 * the controls. Each control's change handler writes back through Edit, which changes the model,
 * rewrites that one list line and raises Changed. The shared _busy flag stops handlers from
 * writing back while the code fills controls itself. UpdateKindUi chooses which rows are hidden
 * for the current type and condition, StackRows stacks the rest without gaps, and LayoutToWidth
 * stretches the wide fields on every resize.
 */
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// Bewerkpaneel voor de blokken, kruisen, teksten en vormen op de kaart (issue #72; meer
/// vormen #673). Lijst boven, detail onder.
/// </summary>
public class MaskMarkListEditor : UserControl
{
    /// <summary>
    /// The list being edited. After Bind this is the caller's own list object, so adds, removals,
    /// swaps and field changes are visible to the caller without any copy back.
    /// </summary>
    private List<MaskMarkItem> _items = new();
    /// <summary>
    /// Tooltip timings are in milliseconds. This ToolTip is not in Controls, so it is disposed
    /// separately in Dispose.
    /// </summary>
    private readonly ToolTip _tips = new()
    {
        AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200
    };
    private ListBox _list = null!;
    private TextBox _txtName = null!;
    private CheckBox _chkOn = null!;
    private ComboBox _cboKind = null!;
    private ComboBox _cboWhen = null!;
    private ComboBox _cboAlign = null!;
    private ComboBox _cboField = null!;
    private ComboBox _cboVAlign = null!;
    private Label _lblName = null!, _lblKind = null!, _lblWhen = null!, _lblField = null!,
        _lblValue = null!, _lblVAlign = null!;
    private TextBox _txtValue = null!;
    private NumericUpDown _numX = null!, _numY = null!, _numW = null!, _numH = null!;
    private Label _lblX = null!, _lblY = null!, _lblW = null!, _lblH = null!, _lblHint = null!,
        _lblText = null!, _lblAlign = null!;
    private TextBox _txtText = null!;
    private CheckBox _chkBold = null!;
    // Lijn-breedte (in mm) en gevuld - de rand ligt binnen W×H, vorm blijft de opgegeven
    // grootte (#673).
    private Label _lblLine = null!;
    private NumericUpDown _numLine = null!;
    private CheckBox _chkFilled = null!;
    private CheckBox _chkCircle = null!;
    /// <summary>
    /// Stays empty until BuildUi assigns it, and LayoutToWidth uses that emptiness to tell that the
    /// controls do not exist yet.
    /// </summary>
    private Button[] _buttons = [];
    /// <summary>
    /// The detail rows in top-to-bottom order. Each inner array is one line that StackRows places
    /// at a single height.
    /// </summary>
    private Control[][] _rows = [];
    /// <summary>Bedieningen die StackRows verbergt.</summary>
    private readonly HashSet<Control> _hidden = [];
    /// <summary>
    /// True while the code itself is setting control values. Edit and several handlers check it, so
    /// filling the detail area never writes back into the model or reloads the detail recursively.
    /// </summary>
    private bool _busy;

    /// <summary>Tekst-items krijgen ook Baseline als Y-anker; de overige soorten niet.</summary>
    private bool _vaText;

    /// <summary>
    /// Raised after every model change made through Edit and after add, remove and move; not raised
    /// by Bind or while _busy is set.
    /// </summary>
    public event System.Action? Changed;

    public MaskMarkListEditor()
    {
        // BuildUi must run first, because ReloadList and LoadDetail touch every control it
        // creates.
        BuildUi();
        // With no items bound yet, this leaves the list empty and LoadDetail disables all detail
        // controls.
        ReloadList();
    }

    public void Bind(List<MaskMarkItem> items)
    {
        // A null list is replaced by a new empty one, so the rest of the class never has to check
        // _items for null.
        _items = items ?? [];
        ReloadList();
    }

    private void BuildUi()
    {
        // Labels get a fixed height of 23 with AutoSize off, so the centring in StackRows has a
        // stable height to work with.
        Label Lb(string t, int x, int y, int w) => new()
            { Text = t, Location = new Point(x, y), Width = w, Height = 23, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };

        // Layout stays suspended while the many controls are added, and ResumeLayout(true) at the
        // end applies it once.
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Inherit;
        // Scrolling relies on AutoScrollMinSize, which StackRows sets from the height of the
        // stacked rows.
        AutoScroll = true;
        Size = new Size(452, 382);

        // --- Boven: itemlijst ---
        _list = new ListBox { Location = new Point(8, 8), Size = new Size(330, 124), IntegralHeight = false };
        // Selecting another entry shows it below. Programmatic selection changes made under _busy
        // (ReloadList, Edit) skip this, and the caller reloads the detail itself if needed.
        _list.SelectedIndexChanged += (_, _) => { if (!_busy) LoadDetail(); };
        Controls.Add(_list);
        _tips.Tip(_list, "The blocks / crosses printed over the card. Select one to edit it below.");

        var btnAdd = new Button { Text = "Add", Location = new Point(344, 8), Width = 100, Height = 26 };
        var btnDel = new Button { Text = "Remove", Location = new Point(344, 40), Width = 100, Height = 26 };
        var btnUp = new Button { Text = "▲ Up", Location = new Point(344, 80), Width = 100, Height = 26 };
        var btnDn = new Button { Text = "▼ Down", Location = new Point(344, 108), Width = 100, Height = 26 };
        // Kept as an array so LayoutToWidth can right-align all four buttons at the widest one's
        // width.
        _buttons = [btnAdd, btnDel, btnUp, btnDn];
        btnAdd.Click += (_, _) => AddItem();
        btnDel.Click += (_, _) => RemoveItem();
        btnUp.Click += (_, _) => MoveItem(-1);
        btnDn.Click += (_, _) => MoveItem(+1);
        Controls.AddRange(_buttons);
        _tips.Tip(btnAdd, "Add a new mask / mark item.");
        _tips.Tip(btnDel, "Remove the selected item.");
        _tips.Tip(btnUp, "Move the selected item up (drawing order).");
        _tips.Tip(btnDn, "Move the selected item down (drawing order).");

        // --- Onder: detail ---
        _lblName = Lb("Name:", 8, 142, 52);
        Controls.Add(_lblName);
        _txtName = new TextBox { Location = new Point(64, 142), Width = 274 };
        _txtName.TextChanged += (_, _) => Edit(m => m.Name = _txtName.Text);
        Controls.Add(_txtName);
        _tips.Tip(_txtName, "A label for this item (e.g. Please QSL, TNX QSL, or your own).");
        _chkOn = new CheckBox { Text = "Print this item", Location = new Point(64, 170), AutoSize = true };
        _chkOn.CheckedChanged += (_, _) => Edit(m => m.Enabled = _chkOn.Checked);
        Controls.Add(_chkOn);
        _tips.Tip(_chkOn, "Only print this item when ticked. Each item has its own switch.");

        _lblKind = Lb("Type:", 8, 198, 52);
        Controls.Add(_lblKind);
        _cboKind = new ComboBox { Location = new Point(64, 198), Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboKind.Items.AddRange(new object[]
            { "Block", "Cross (bold X)", "Text", "Ellipse / circle", "Rectangle (frame)" });
        // Changing the type reloads the whole detail, because the W box holds a font size for Text
        // and a width for the other kinds. Example: Block with Wmm 8 switched to Text makes the
        // box show the item's Size instead.
        _cboKind.SelectedIndexChanged += (_, _) =>
        {
            if (_busy) return;
            // This cast relies on the combo items being in the same order as the MaskMarkKind
            // values. The same holds for When and X anchor.
            Edit(m => m.Kind = (MaskMarkKind)_cboKind.SelectedIndex);
            LoadDetail();          // rijen wisselen per soort
        };
        Controls.Add(_cboKind);
        _tips.Tip(_cboKind,
            "Block = a solid filled rectangle (X/Y = top-left, W×H size). " +
            "Cross = a bold X (X/Y = centre, one size). " +
            "Text = a line of text printed at X/Y, under the same condition. " +
            "Ellipse / circle = a ring or a filled oval of W×H (W = H, or tick Circle, makes it round) - e.g. to circle something on the card. " +
            "Rectangle (frame) = the outline of a W×H box, or filled.");
        _lblWhen = Lb("When:", 8, 226, 52);
        Controls.Add(_lblWhen);
        _cboWhen = new ComboBox { Location = new Point(64, 226), Width = 274, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboWhen.Items.AddRange(new object[]
        {
            "Always", "When QSL received", "When QSL not received",
            "When a field is filled in", "When a field is empty", "When a field is ...", "When a field contains ..."
        });
        // Edit runs first so the model already has the new condition when OfferFieldAsText reads
        // it. UpdateKindUi runs even under _busy, so the Field and Value rows follow the condition
        // while LoadDetail is filling the controls.
        _cboWhen.SelectedIndexChanged += (_, _) =>
        {
            Edit(m => m.When = (MaskMarkWhen)_cboWhen.SelectedIndex);
            if (!_busy) OfferFieldAsText();   // voorwaarde op een veld -> Tekst toont het veld
            UpdateKindUi();        // de vergelijkingswaarde / het veld verschijnen of verdwijnen
        };
        Controls.Add(_cboWhen);
        _tips.Tip(_cboWhen,
            "Print condition, based on the first QSO on the card. " +
            "“When QSL received” hides “Please QSL”; “When QSL not received” hides “TNX QSL”. " +
            "“When a field is filled in” prints only for a QSO that has something in the field below - a Text item then shows what is in it, e.g. the satellite. " +
            "“When a field is ...” / “contains ...” prints only when the field holds that value, e.g. My operator contains N0CALL/P.");

        _lblField = Lb("Field:", 8, 254, 52);
        Controls.Add(_lblField);
        _cboField = new ComboBox { Location = new Point(64, 254), Width = 274, DropDownStyle = ComboBoxStyle.DropDownList };
        // Field choices come from the printer's token list, and one token is left out. Each entry
        // is a FieldChoice, which SelectField relies on when it casts the items.
        foreach (var (token, desc) in QslLabelPrinter.AvailableTokens)
        {
            if (token == "{QSL_VIA_TAG}") continue;
            _cboField.Items.Add(new FieldChoice(token, desc));
        }
        _cboField.SelectedIndexChanged += (_, _) =>
        {
            // With nothing selected (SelectedIndex -1), SelectedItem is null and the stored field
            // becomes an empty string.
            Edit(m => m.Field = (_cboField.SelectedItem as FieldChoice)?.Token ?? "");
            if (!_busy) OfferFieldAsText();   // voorwaarde op een veld -> Tekst toont het veld
        };
        Controls.Add(_cboField);
        _tips.Tip(_cboField, "The field of the QSO the condition looks at. Choose Satellite to print an item only on a satellite QSO; a Text item with {SATELLITE} as its text prints the name. The My ... fields (My callsign, My operator, My locator, My location) are here too.");

        // The Y positions given here are only a starting point, because StackRows sets Top for
        // every shown control. Only the X positions and widths set in BuildUi last.
        _lblValue = Lb("Value:", 8, 254, 52);   // dezelfde rij als Veld - beurtelings zichtbaar
        Controls.Add(_lblValue);
        _txtValue = new TextBox { Location = new Point(64, 254), Width = 274 };
        _txtValue.TextChanged += (_, _) => Edit(m => m.Value = _txtValue.Text);
        Controls.Add(_txtValue);
        _tips.Tip(_txtValue, "The value to look for in the field, e.g. N0CALL/P. Upper or lower case does not matter. is = the whole field is this value; contains = it is somewhere in the field. Empty = never prints.");

        // pos + grootte op twee regels, elk label naast zijn veld (niet uitgesmeerd) - #670/#671
        _lblX = Lb("X mm:", 8, 258, 62);          // rij 1: X ... Y ...
        Controls.Add(_lblX);
        _numX = Num(76, 258);
        _numX.ValueChanged += (_, _) => Edit(m => m.Xmm = (float)_numX.Value);
        Controls.Add(_numX);
        _lblY = Lb("Y mm:", 176, 258, 62);
        Controls.Add(_lblY);
        _numY = Num(244, 258);
        _numY.ValueChanged += (_, _) => Edit(m => m.Ymm = (float)_numY.Value);
        Controls.Add(_numY);

        _lblW = Lb("W mm:", 8, 288, 62);          // rij 2: W ... H ...
        Controls.Add(_lblW);
        _numW = Num(76, 288);
        _numW.ValueChanged += (_, _) => Edit(m =>
        {
            // For Text items the W box holds the font size in points, not a width. LoadDetail
            // reads it back the same way.
            if (m.Kind == MaskMarkKind.Text) m.Size = (float)_numW.Value; else m.Wmm = (float)_numW.Value;
        });
        Controls.Add(_numW);
        _lblH = Lb("H mm:", 176, 288, 62);
        Controls.Add(_lblH);
        _numH = Num(244, 288);
        _numH.ValueChanged += (_, _) => Edit(m => m.Hmm = (float)_numH.Value);
        Controls.Add(_numH);
        // This second handler runs after the Edit handler above, because handlers run in the order
        // they were added. The H change goes through Edit, so the model's height follows as well.
        _numW.ValueChanged += (_, _) =>   // een cirkel houdt zijn proportie als de breedte verandert
        {
            // Only an ellipse with Circle ticked copies W into H. The H change is not made under
            // _busy, so its own handler writes the model height too. Example: W changes from 10 to
            // 12, so Wmm becomes 12, then H is set to 12 and Hmm becomes 12.
            if (!_busy && _chkCircle.Checked && _cboKind.SelectedIndex == (int)MaskMarkKind.Ellipse)
                _numH.Value = Clamp(_numH, _numW.Value);
        };

        _lblLine = Lb("Line mm:", 8, 318, 62);         // rij 3: lijn-breedte + gevuld/cirkel (#673)
        Controls.Add(_lblLine);
        // The line width allows 0 to 20 mm in 0.1 steps. Clamp keeps loaded values inside that
        // range.
        _numLine = new NumericUpDown { Location = new Point(76, 318), Width = 84, Minimum = 0, Maximum = 20, DecimalPlaces = 1, Increment = 0.1m };
        _numLine.ValueChanged += (_, _) => Edit(m => m.LineMm = (float)_numLine.Value);
        Controls.Add(_numLine);
        _chkFilled = new CheckBox { Text = "Filled", Location = new Point(176, 320), AutoSize = true };
        _chkFilled.CheckedChanged += (_, _) =>
        {
            Edit(m => m.Filled = _chkFilled.Checked);
            // Filled decides whether the line-width field is shown, so the rows are recomputed.
            if (!_busy) UpdateKindUi();
        };
        Controls.Add(_chkFilled);
        _chkCircle = new CheckBox { Text = "Circle (H = W)", Location = new Point(254, 320), AutoSize = true };
        _chkCircle.CheckedChanged += (_, _) =>
        {
            Edit(m =>
            {
                m.Circle = _chkCircle.Checked;
                // The model height is set from the model width here, so the H box change below can
                // run under _busy without writing the model again.
                if (m.Circle) m.Hmm = m.Wmm;     // cirkel: H volgt W
            });
            if (!_busy)
            {
                _busy = true;
                // Clamp keeps the copied width within the H box's range before assigning it.
                if (_chkCircle.Checked) _numH.Value = Clamp(_numH, _numW.Value);
                _busy = false;
                // UpdateKindUi then disables the H box for a circle, or enables it again when
                // Circle is cleared.
                UpdateKindUi();
            }
        };
        Controls.Add(_chkCircle);
        _tips.Tip(_numLine, "Thickness of the line (mm). 0 = 0.6 mm. W×H is the OUTSIDE of the line, so the shape stays the size you set.");
        _tips.Tip(_chkFilled, "Fill the shape solid black instead of drawing its outline.");
        _tips.Tip(_chkCircle, "Keep it round: the height follows the width. Untick to set W and H apart (an oval).");

        _lblText = Lb("Text:", 8, 318, 62);
        Controls.Add(_lblText);
        _txtText = new TextBox { Location = new Point(76, 318), Width = 368 };
        _txtText.TextChanged += (_, _) => Edit(m => m.Text = _txtText.Text);
        Controls.Add(_txtText);
        _tips.Tip(_txtText, "The text to print. Free text and/or {TOKEN}s - {CALL}, {DATE}, {QSL_VIA} and the rest, the same ones the other fields take. A line whose tokens are all empty prints nothing at all.");
        _chkBold = new CheckBox { Text = "Bold", Location = new Point(76, 348), AutoSize = true };
        _chkBold.CheckedChanged += (_, _) => Edit(m => m.Bold = _chkBold.Checked);
        Controls.Add(_chkBold);
        _tips.Tip(_chkBold, "Print this text in bold.");

        _lblAlign = Lb("X anchor:", 8, 376, 62);    // rij: X-anker ... Y-anker
        Controls.Add(_lblAlign);
        _cboAlign = new ComboBox { Location = new Point(76, 376), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
        _cboAlign.Items.AddRange(new object[] { "Left", "Center", "Right" });
        _cboAlign.SelectedIndexChanged += (_, _) => Edit(m => m.Align = (CardHAlign)_cboAlign.SelectedIndex);
        Controls.Add(_cboAlign);

        _lblVAlign = Lb("Y anchor:", 176, 376, 62);
        Controls.Add(_lblVAlign);
        _cboVAlign = new ComboBox { Location = new Point(244, 376), Width = 96, DropDownStyle = ComboBoxStyle.DropDownList };
        // Wordt per type opnieuw gevuld (FillVAligns): de lijst hangt af van het type (tekst =
        // met Baseline, overige = zonder) en een opgeslagen waarde die er niet bij hoort (een
        // eerdere Baseline) valt terug op Bottom.
        _cboVAlign.SelectedIndexChanged += (_, _) =>
        { if (_cboVAlign.SelectedIndex >= 0) Edit(m => m.VAlign = VAligns()[_cboVAlign.SelectedIndex]); };
        Controls.Add(_cboVAlign);

        _lblHint = new Label { Location = new Point(8, 378), Width = 436, Height = 48, AutoSize = false, ForeColor = SystemColors.GrayText };
        Controls.Add(_lblHint);

        // Rijen voor StackRows (zichtbaarheid per soort).
        _rows =
        [
            [_lblName, _txtName],
            [_chkOn],
            [_lblKind, _cboKind],
            [_lblWhen, _cboWhen],
            [_lblField, _cboField],
            [_lblValue, _txtValue],
            [_lblX, _numX, _lblY, _numY],
            [_lblW, _numW, _lblH, _numH],
            [_lblLine, _numLine, _chkFilled, _chkCircle],
            [_lblText, _txtText],
            [_lblAlign, _cboAlign, _lblVAlign, _cboVAlign],
            [_chkBold],
            [_lblHint],
        ];
        // This lays out the controls for the starting width. UpdateKindUi then decides which rows
        // stay visible once an item is loaded.
        LayoutToWidth();
        ResumeLayout(true);
    }

    /// <summary>Vult bij een Tekst-item met de voorwaarde "veld ingevuld" het veld als tekst in, zodat wat het veld bevat ook wordt getoond. Alleen als de tekst leeg is of al een sjabloontoken, en niet al gelijk aan het veld.</summary>
    private void OfferFieldAsText()
    {
        // Sel is -1 when nothing is selected, and the upper bound guards against a list line that
        // is out of step with _items.
        if (Sel < 0 || Sel >= _items.Count) return;
        var m = _items[Sel];
        if (m.Kind != MaskMarkKind.Text || m.When != MaskMarkWhen.FieldFilled || string.IsNullOrEmpty(m.Field)) return;
        var cur = (m.Text ?? "").Trim();
        // Text is only replaced when it is empty or exactly one known token. Example: "{CALL}"
        // with field "{SATELLITE}" becomes "{SATELLITE}", while "Sat: {SATELLITE}" is left alone.
        if (cur.Length != 0 && !QslLabelPrinter.AvailableTokens.Any(a => a.Token == cur)) return;   // eigen tekst blijft staan
        if (cur == m.Field) return;   // er staat al precies het veld - niets te bieden
        // Setting the box fires its TextChanged handler, which stores the new text in the model
        // through Edit.
        _txtText.Text = m.Field;
    }

    // ------------------- Indeling / vensterbreedte volgen -------------------

    /// <summary>Knoppen aan de rechterkant, lijst en de brede invoervelden mee op de beschikbare breedte - de #665-vorm voor deze losse control.</summary>
    private void LayoutToWidth()
    {
        // A resize can arrive before BuildUi has created the buttons, so this exits until the
        // controls exist.
        if (_buttons.Length == 0) return;     // nog niet opgebouwd
        const int gap = 8;
        int avail = ClientSize.Width;
        if (avail < 200) return;              // te smal
        int btnW = _buttons.Max(b => b.Width);
        // Buttons sit flush right at the widest button's width. Example: client width 452 with
        // 100-wide buttons puts them at X 344, and the list gets 344 - 8 - 8 = 328 wide.
        int btnX = avail - gap - btnW;
        foreach (var b in _buttons) b.Left = btnX;

        _list.Width = Math.Max(120, btnX - gap - _list.Left);
        // Each wide field runs from its own left edge to 8 pixels from the right border, but never
        // below 120. Example: width 452 gives the name box 452 - 8 - 64 = 380.
        _txtName.Width = Math.Max(120, avail - gap - _txtName.Left);
        _cboWhen.Width = Math.Max(120, avail - gap - _cboWhen.Left);
        _cboField.Width = Math.Max(120, avail - gap - _cboField.Left);
        _txtValue.Width = Math.Max(120, avail - gap - _txtValue.Left);
        _txtText.Width = Math.Max(120, avail - gap - _txtText.Left);
        _lblHint.Width = Math.Max(120, avail - gap - _lblHint.Left);
        StackRows();     // de rij-opmaak per soort
    }

    /// <summary>Stapelt de rijen onder de lijst: verborgen bedieningen uit, de overige per rij verticaal gecentreerd op de hoogste bediening (#670); lege rijen vallen weg.</summary>
    private void StackRows()
    {
        if (_rows.Length == 0) return;
        // The gap and top margin are scaled by DPI, while heights come straight from the controls,
        // which are already in device pixels.
        int gap = this.LogicalToDeviceUnits(6);
        // Rows start under the list. The buttons beside it are not counted, because the list is
        // taller than the button column.
        int y = _list.Bottom + this.LogicalToDeviceUnits(10);     // onder de knoppen naast de lijst
        foreach (var row in _rows)
        {
            var vis = row.Where(c => !_hidden.Contains(c)).ToList();
            // Hidden controls are only made invisible and keep their old Top. The shown ones are
            // moved.
            foreach (var c in row.Where(c => _hidden.Contains(c))) c.Visible = false;
            if (vis.Count == 0) continue;
            int h = vis.Max(c => c.Height);                  // hoogste bediening van de rij
            // Each control is centred on the tallest in its row. Example: a 23-high label next to
            // a 20-high box puts the box at y + 1 because of integer division.
            foreach (var c in vis) { c.Visible = true; c.Top = y + (h - c.Height) / 2; }
            y += h + gap;
        }
        // The width of 0 means only vertical scrolling is driven by this, so rows below the
        // visible height stay reachable.
        AutoScrollMinSize = new Size(0, y);   // bedieningen onder de zichtbare hoogte bereikbaar
    }

    /// <summary>
    /// Only records the wish in _hidden. Nothing changes on screen until StackRows runs, and a
    /// later call for the same control overrides an earlier one.
    /// </summary>
    private void Hide(bool hide, params Control[] cs)
    {
        foreach (var c in cs) { if (hide) _hidden.Add(c); else _hidden.Remove(c); }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Every resize stretches the fields again and restacks the rows through LayoutToWidth.
        LayoutToWidth();
    }

    /// <summary>
    /// Position and size boxes allow 0 to 2000 with one decimal and 0.5 steps. Loaded values
    /// outside that range are clamped, not rejected.
    /// </summary>
    private static NumericUpDown Num(int x, int y) => new()
    {
        Location = new Point(x, y),
        Width = 84,
        Minimum = 0,
        Maximum = 2000,
        DecimalPlaces = 1,
        Increment = 0.5m,
    };

    /// <summary>
    /// The selected list index, or -1 when nothing is selected. List lines and _items share the
    /// same indices.
    /// </summary>
    private int Sel => _list.SelectedIndex;

    /// <summary>
    /// Builds one list line: on/off box, type glyph, name or "(item)", condition, position and
    /// size. Example: an enabled block "Please QSL" at 10,20 sized 8×5 gives "☑ ▬ Please QSL
    /// @(10,20) 8×5". The "0.#" format drops a trailing ".0".
    /// </summary>
    private static string Describe(MaskMarkItem m)
    {
        var when = m.When switch
        {
            MaskMarkWhen.QslReceived => " · QSL rcvd",
            MaskMarkWhen.QslNotReceived => " · no QSL",
            MaskMarkWhen.FieldFilled => " · if " + m.Field,
            MaskMarkWhen.FieldEmpty => " · if no " + m.Field,
            MaskMarkWhen.FieldIs => " · if " + m.Field + " = " + m.Value,
            MaskMarkWhen.FieldContains => " · if " + m.Field + " has " + m.Value,
            _ => "",
        };
        var kind = m.Kind switch
        {
            MaskMarkKind.Cross => "X",
            MaskMarkKind.Text => "T",
            MaskMarkKind.Ellipse => m.Filled ? "●" : "○",
            MaskMarkKind.Rectangle => m.Filled ? "■" : "□",
            _ => "▬",
        };
        // Text items show their trimmed text, crosses a single size, circles a diameter, and every
        // other kind W×H.
        var size = m.Kind == MaskMarkKind.Text ? Cut(m.Text)
            : m.Kind == MaskMarkKind.Cross ? $"size {m.Wmm:0.#}"
            : m.Kind == MaskMarkKind.Ellipse && m.Circle ? $"Ø {m.Wmm:0.#}"
            : $"{m.Wmm:0.#}×{m.Hmm:0.#}";
        return $"{(m.Enabled ? "☑" : "☐")} {kind} {(string.IsNullOrEmpty(m.Name) ? "(item)" : m.Name)}{when}  @({m.Xmm:0.#},{m.Ymm:0.#}) {size}";
    }

    private static string Cut(string? s)
    {
        var t = (s ?? "").Trim();
        // Texts longer than 24 characters show their first 24 plus an ellipsis inside the quotes,
        // so list lines stay short.
        return t.Length == 0 ? "(no text)" : (t.Length > 24 ? "“" + t[..24] + "…”" : "“" + t + "”");
    }

    // ------------------- Lijst / detail -------------------

    private void ReloadList()
    {
        _busy = true;
        // The index must be read before Clear, which empties the list. Example: removing the
        // selected third of three items leaves idx 2 and 2 entries, so the selection falls back to
        // 0.
        int idx = _list.SelectedIndex;
        _list.Items.Clear();
        foreach (var m in _items) _list.Items.Add(Describe(m));
        if (idx >= 0 && idx < _list.Items.Count) _list.SelectedIndex = idx;
        else if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        // _busy is cleared before LoadDetail so the detail is filled once, not once per step of
        // the rebuild.
        _busy = false;
        LoadDetail();
    }

    private void LoadDetail()
    {
        _busy = true;
        bool has = Sel >= 0 && Sel < _items.Count;
        // Without a valid selection every input is disabled, so nothing can be typed that Edit
        // would then drop.
        foreach (var c in new Control[] { _txtName, _chkOn, _cboKind, _cboWhen, _cboField,
                     _numX, _numY, _numW, _numH, _txtText, _chkBold, _cboAlign, _cboVAlign,
                     _txtValue, _numLine, _chkFilled, _chkCircle }) c.Enabled = has;
        if (has)
        {
            var m = _items[Sel];
            _txtName.Text = m.Name;
            _chkOn.Checked = m.Enabled;
            // This index cast assumes the combo entries follow the enum order, as the kind handler
            // does.
            _cboKind.SelectedIndex = (int)m.Kind;
            _cboWhen.SelectedIndex = (int)m.When;
            _numX.Value = Clamp(_numX, (decimal)m.Xmm);
            _numY.Value = Clamp(_numY, (decimal)m.Ymm);
            // This mirrors the W handler: for Text the box shows Size in points, otherwise the
            // width in mm.
            _numW.Value = Clamp(_numW, (decimal)(m.Kind == MaskMarkKind.Text ? m.Size : m.Wmm));
            _numH.Value = Clamp(_numH, (decimal)m.Hmm);
            _txtText.Text = m.Text;
            _chkBold.Checked = m.Bold;
            _cboAlign.SelectedIndex = (int)m.Align;
            _txtValue.Text = m.Value ?? "";
            _numLine.Value = Clamp(_numLine, (decimal)m.LineMm);
            _chkFilled.Checked = m.Filled;
            _chkCircle.Checked = m.Circle;
            // For a round ellipse the H box always shows the width, even if the stored height
            // differs. _busy keeps this from writing the model.
            if (m.Kind == MaskMarkKind.Ellipse && m.Circle) _numH.Value = Clamp(_numH, (decimal)m.Wmm);
            SelectField(m.Field);
        }
        else
        {
            _txtName.Text = "";
            _chkOn.Checked = false;
            _cboKind.SelectedIndex = 0;
            _cboWhen.SelectedIndex = 0;
            // With no selection every numeric box is reset to 0, which is within range for all of
            // them.
            _numX.Value = _numY.Value = _numW.Value = _numH.Value = 0;
            _txtText.Text = "";
            _chkBold.Checked = false;
            _cboAlign.SelectedIndex = 0;
            _txtValue.Text = "";
            _numLine.Value = 0;
            _chkFilled.Checked = _chkCircle.Checked = false;
            SelectField("");
        }
        _busy = false;
        // UpdateKindUi runs after _busy is cleared and sets the rows, hint and H state for the
        // loaded type.
        UpdateKindUi();
    }

    /// <summary>Past de rij-labels, de zichtbare rijen, de hint en de tooltips aan het type en de voorwaarde aan; de Y-ankerlijst volgt het type (tekst = met Baseline).</summary>
    private void UpdateKindUi()
    {
        // A -1 index is read as the first entry (Block, and Always for the condition) so the casts
        // below stay in range.
        var kind = (MaskMarkKind)Math.Max(0, _cboKind.SelectedIndex);
        bool cross = kind == MaskMarkKind.Cross;
        bool text = kind == MaskMarkKind.Text;
        bool shape = kind is MaskMarkKind.Ellipse or MaskMarkKind.Rectangle;
        bool round = kind == MaskMarkKind.Ellipse && _chkCircle.Checked;
        var when = (MaskMarkWhen)Math.Max(0, _cboWhen.SelectedIndex);
        bool needsValue = when is MaskMarkWhen.FieldIs or MaskMarkWhen.FieldContains;
        // Every condition that needs a value also needs a field, while filled and empty only need
        // the field.
        bool needsField = needsValue || when is MaskMarkWhen.FieldFilled or MaskMarkWhen.FieldEmpty;
        FillVAligns(text);
        _lblX.Text = cross ? "X centre:" : "X mm:";
        _lblY.Text = cross ? "Y centre:" : "Y mm:";
        _lblW.Text = text ? "Size pt:" : cross ? "Size mm:" : "W mm:";
        Hide(cross || text, _lblH, _numH);
        // The H box is disabled for a circle and when nothing is selected. LoadDetail enabled it
        // first, so this has the last word.
        _numH.Enabled = !round && !(Sel < 0);   // cirkel: een enkel W-formaat
        // Clears the line row's controls for shapes, so the call after the next settles the
        // line-width pair. Example: a filled ellipse keeps Filled visible but hides the line
        // width.
        Hide(!shape, _lblLine, _numLine, _chkFilled);   // de lijn-rij - regel-breedte, gevuld (#673)
        Hide(kind != MaskMarkKind.Ellipse, _chkCircle);     // de cirkel-optie alleen bij een ellips
        // Gevuld maakt de lijnbreedte overbodig: het lijnveld alleen als de vorm omlijnd wordt
        // (het gevuld-vinkje blijft zichtbaar).
        Hide(!shape || _chkFilled.Checked, _lblLine, _numLine);
        // Only Text items show the text box and the Bold option.
        Hide(!text, _lblText, _txtText, _chkBold);
        // Crosses are placed by their centre, so the anchor row is hidden for them.
        Hide(cross, _lblAlign, _cboAlign, _lblVAlign, _cboVAlign);
        Hide(!needsField, _lblField, _cboField);    // veld alleen bij een voorwaarde "veld ..."
        Hide(!needsValue, _lblValue, _txtValue);
        _lblHint.Text = text ? "Text: X/Y is the anchor point, Size pt 0 = the template's own size."
                : cross ? "Cross: X/Y is the centre, Size is the width / height."
                : kind == MaskMarkKind.Rectangle ? "Rectangle: X/Y is the anchor point (Left + Top = top-left corner), W×H the outside size of the frame."
                : kind == MaskMarkKind.Ellipse ? "Ellipse: X/Y is the anchor point (Center + Middle = the centre), W×H the outside size; W = H is a circle."
                : "Block: X/Y is the anchor point (Left + Top = top-left corner), W×H the size.";
        // The condition sentence is added to the type hint for every field-based condition.
        if (needsField)
            _lblHint.Text += " Printed only when the field " + (when switch
            {
                MaskMarkWhen.FieldFilled => "is filled in.",
                MaskMarkWhen.FieldEmpty => "is empty.",
                MaskMarkWhen.FieldIs => "is the value (any case).",
                _ => "contains the value (any case).",
            });
        _tips.Tip(_cboAlign, text
            ? "What the X number means: Left = X is the left edge of the text, Center = its middle, Right = its right edge."
            : "What the X number means: Left = X is the left edge of the block, Center = its middle, Right = its right edge.");
        _tips.Tip(_cboVAlign, text
            ? "What the Y number means: Top = Y is the top of the line, Middle = the middle of the capitals, Baseline = the line the letters stand on, Bottom = the bottom of the line."
            : "What the Y number means: Top = Y is the top edge of the block, Middle = its middle, Bottom = its bottom edge.");
        _tips.Tip(_numX, cross ? "Horizontal centre of the cross (mm)." : "Left position on the card (mm).");
        _tips.Tip(_numY, cross ? "Vertical centre of the cross (mm)." : "Top position on the card (mm).");
        // Gives the W and H tooltips a name for the shape, with "block" for Block and anything
        // else.
        var shapeName = kind switch
        {
            MaskMarkKind.Ellipse => "ellipse",
            MaskMarkKind.Rectangle => "frame",
            _ => "block",
        };
        _tips.Tip(_numW, text ? "Text size in POINTS. 0 = the template's own base size."
            : cross ? "Size (width = height) of the cross (mm)."
            : "Width of the " + shapeName + " (mm).");
        _tips.Tip(_numH, round ? "A circle: the height is the width (untick Circle to set it apart)."
            : "Height of the " + shapeName + " (mm).");
        // Restacks the rows, because this method changed which controls are hidden.
        StackRows();
    }

    // ------------------- Verankering / veld -------------------

    /// <summary>De Y-ankers die de lijst voor het huidige type toont.</summary>
    private CardVAlign[] VAligns() => _vaText
        ? [CardVAlign.Top, CardVAlign.Middle, CardVAlign.Baseline, CardVAlign.Bottom]
        : [CardVAlign.Top, CardVAlign.Middle, CardVAlign.Bottom];

    /// <summary>
    /// False until FillVAligns first fills the combo, so the first call builds the list whatever
    /// _vaText holds.
    /// </summary>
    private bool _vaFilled;

    private void FillVAligns(bool text)
    {
        // The caller's _busy is saved and restored instead of cleared. Called from inside
        // LoadDetail, the flag stays set for the remaining assignments there.
        bool busy = _busy;
        _busy = true;
        try
        {
            // The entries are only rebuilt when the type switches between text and non-text, so
            // the shown list and VAligns() always agree.
            if (!_vaFilled || _vaText != text)
            {
                _vaText = text;
                _vaFilled = true;
                _cboVAlign.Items.Clear();
                foreach (var a in VAligns()) _cboVAlign.Items.Add(a.ToString());
            }
            var saved = Sel >= 0 && Sel < _items.Count ? _items[Sel].VAlign : CardVAlign.Top;
            // The fallback is only shown on screen. _busy blocks the write-back, so a stored
            // Baseline stays in the model until the user picks another anchor.
            if (!text && saved == CardVAlign.Baseline) saved = CardVAlign.Bottom;   // #76: Baseline bestaat alleen bij tekst
            // An anchor that is not in the list gives IndexOf -1, and Math.Max turns that into
            // Top.
            _cboVAlign.SelectedIndex = Math.Max(0, Array.IndexOf(VAligns(), saved));
        }
        finally
        {
            _busy = busy;
        }
    }

    private void SelectField(string? token)
    {
        // A token that is not in the list, or an empty or null one, gives -1, and setting that
        // clears the combo selection.
        int i = _cboField.Items.Cast<FieldChoice>().ToList().FindIndex(f => f.Token == token);
        _cboField.SelectedIndex = i;
    }

    /// <summary>
    /// NumericUpDown throws when Value is set outside Minimum..Maximum, so loaded values are
    /// limited first. Example: Xmm -3 becomes 0, 2500 becomes 2000.
    /// </summary>
    private static decimal Clamp(NumericUpDown n, decimal v) => Math.Clamp(v, n.Minimum, n.Maximum);

    private void Edit(Action<MaskMarkItem> apply)
    {
        // Writes are dropped while the code fills controls itself and when no valid item is
        // selected.
        if (_busy || Sel < 0 || Sel >= _items.Count) return;
        int i = Sel;
        apply(_items[i]);
        // Rewriting the list line and setting the selection again happen under _busy, so the list
        // handler does not reload the detail in the middle of an edit.
        _busy = true;
        _list.Items[i] = Describe(_items[i]);
        _list.SelectedIndex = i;
        _busy = false;
        Changed?.Invoke();
    }

    // ------------------- Add / remove / move -------------------

    private void AddItem()
    {
        // Other properties of the new item keep the defaults MaskMarkItem gives them.
        _items.Add(new MaskMarkItem
        {
            Name = "New mark",
            Enabled = true,
            Wmm = 8,
            Hmm = 5,
            Text = ""
        });
        ReloadList();
        // Setting the selection with _busy clear fires the list handler, which loads the new item
        // into the detail.
        _list.SelectedIndex = _items.Count - 1;
        Changed?.Invoke();
    }

    private void RemoveItem()
    {
        if (Sel < 0) return;
        _items.RemoveAt(Sel);
        // ReloadList keeps the same index if it still exists, otherwise the first item, and with
        // an empty list it disables the detail.
        ReloadList();
        Changed?.Invoke();
    }

    private void MoveItem(int dir)
    {
        int i = Sel, j = i + dir;
        // Moving the first item up or the last item down does nothing. List order is the order of
        // _items, which the button tooltips call the drawing order.
        if (i < 0 || j < 0 || j >= _items.Count) return;
        (_items[i], _items[j]) = (_items[j], _items[i]);
        ReloadList();
        // The selection follows the moved item to its new position.
        _list.SelectedIndex = j;
        Changed?.Invoke();
    }

    /// <summary>The separate ToolTip is disposed along with the editor.</summary>
    protected override void Dispose(bool disposing)
    {
        // The controls in Controls are disposed by the base class. The ToolTip is only a field, so
        // it is disposed here.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Een keuze in de "Veld"-lijst: het token en zijn omschrijving.</summary>
    private sealed record FieldChoice(string Token, string Description)
    {
        /// <summary>
        /// A ComboBox without DisplayMember shows ToString, so each entry reads as description, two
        /// spaces, then the token.
        /// </summary>
        public override string ToString() => Description + "  " + Token;
    }
}
