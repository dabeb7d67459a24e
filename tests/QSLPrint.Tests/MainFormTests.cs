/*
 * Drives MainForm in-process against a fresh test home directory. Each test builds a form, feeds
 * it an ADIF log written to that directory, and checks the list, the grid, the saved files or the
 * dialogs the form raises. Modal dialogs are answered by Answer, which polls Application.OpenForms
 * on a WinForms timer, so it must be armed before the call that opens the dialog. Click, All and
 * Menu find controls by their visible text. Saved state, such as the window place and the work
 * list, is read back through a second MainForm or WorkList to show it reached the disk.
 */
using SysaBex.Models;

namespace QSLPrint.Tests;

/// <summary>The main window's own jobs: start, import, filter and sort, export, the list's menu, the already-sent question.</summary>
public class MainFormTests
{
    /// <summary>
    /// TestHome.Fresh runs once per test, because xUnit builds a new instance for each test method;
    /// every file a test writes goes under this path.
    /// </summary>
    private readonly string _home = TestHome.Fresh();

    /// <summary>
    /// This is set before any MainForm is built, so no update check starts while a test runs. The
    /// field is static, so it also stays set for the other test classes.
    /// </summary>
    public MainFormTests() => MainForm.SkipUpdateCheckAtStart = true;

    /// <summary>
    /// Three QSOs: DL1AB unsent and with QSL_VIA, G4XYZ already QSL_SENT Y, and K1ABC unsent. Two
    /// are on 20m, and their dates fall in March, April and June 2024. The filter, export and
    /// already-sent tests all count on these values.
    /// </summary>
    private const string Adif = "<ADIF_VER:5>3.1.5<EOH>\n"
        + "<CALL:5>DL1AB<QSO_DATE:8>20240305<TIME_ON:4>0741<BAND:3>20m<MODE:3>SSB<QSL_VIA:5>DL9XX<EOR>\n"
        + "<CALL:5>G4XYZ<QSO_DATE:8>20240410<TIME_ON:4>1200<BAND:3>40m<MODE:2>CW<QSL_SENT:1>Y<EOR>\n"
        + "<CALL:5>K1ABC<QSO_DATE:8>20240601<TIME_ON:4>2300<BAND:3>20m<MODE:2>CW<EOR>\n";

    /// <summary>
    /// Writes the text under the test home and returns the full path, ready to pass to ImportFiles.
    /// </summary>
    private string WriteAdif(string name, string text)
    {
        var p = Path.Combine(_home, name);
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>Runs a timer that finds the first open form that matches and acts on it, while a modal dialog runs.</summary>
    internal static void Answer(Func<Form, bool> match, Action<Form> act)
    {
        // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the message loop
        // of the modal dialog that the next call opens. The test must therefore call Answer before
        // that call.
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
            // No form matches yet, so the timer keeps polling every 100 ms.
            if (f == null) return;
            // The timer is stopped before act runs, so one Answer handles exactly one dialog, even
            // if act opens another dialog with its own message loop.
            t.Stop(); t.Dispose();
            act(f);
        };
        t.Start();
    }

    /// <summary>
    /// Depth-first walk that yields each control before its children, so buttons inside nested
    /// panels and tab pages are found too.
    /// </summary>
    internal static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Matches a button by its text with the mnemonic ampersand removed, so "&amp;Yes" matches
    /// "Yes". First throws if no such button exists.
    /// </summary>
    internal static void Click(Form f, string text)
        => All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();

    [Fact]
    public void StartShowsTheListAndRemembersPlaceAndNotSent()
    {
        // The first form is closed and disposed before the second is built, so whatever it stores
        // on closing is written before the new form reads it.
        using (var f = new MainForm())
        {
            f.Show();
            Assert.Equal(13, f.Grid.Columns.Count);
            Assert.StartsWith("Import an ADIF file to begin", ((StatusStrip)f.Controls.OfType<StatusStrip>().Single()).Items[0].Text);
            // The unchecked not-sent box and the bounds set here are what the second form must
            // restore.
            f.NotSentBox.Checked = false;
            f.Bounds = new Rectangle(40, 30, 900, 500);
            f.Close();
        }
        using var again = new MainForm();
        Assert.False(again.NotSentBox.Checked);
        Assert.Equal(new Rectangle(40, 30, 900, 500), again.Bounds);
    }

    [Fact]
    public void ImportReportsNewDuplicatesAndUnreadableAndKeepsTheList()
    {
        var good = WriteAdif("log.adi", Adif);
        var empty = WriteAdif("empty.adi", "nothing here");
        using (var f = new MainForm())
        {
            // With quiet: true the result is read from LastImportReport, and no dialog has to be
            // answered.
            f.ImportFiles(new[] { good }, quiet: true);
            Assert.Equal("log.adi: 3 new", f.LastImportReport);
            // The same file is imported again, together with a file that holds no ADIF records and
            // a path that does not exist. Each gets its own report line, in that order.
            f.ImportFiles(new[] { good, empty, Path.Combine(_home, "missing.adi") }, quiet: true);
            var lines = f.LastImportReport.Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Equal("log.adi: 0 new, 3 already in the list (skipped)", lines[0]);
            Assert.StartsWith("empty.adi: NOT read", lines[1]);
            Assert.StartsWith("missing.adi: NOT read", lines[2]);
        }
        // A new form reads the saved list, which shows that the import was written to disk and
        // that each entry keeps its source file name.
        using var next = new MainForm();
        Assert.Equal(3, next.List.Entries.Count);
        Assert.Equal("log.adi", next.List.Entries[0].Source);
    }

    [Fact]
    public void AnUnreadableListIsSetAsideBeforeAnythingIsSavedOverIt()
    {
        // The list file is cut off in the middle of an object, so it cannot be parsed as JSON.
        Directory.CreateDirectory(Path.GetDirectoryName(WorkList.FilePath)!);
        File.WriteAllText(WorkList.FilePath, "[ { \"Qso\": { \"Callsign\": \"DL1AB\"");
        // Folders where the set-aside copy would go, so moving the list there fails for now.
        var now = DateTime.Now;
        // Covers the seconds from two before now to nine after it, so the set-aside name built
        // from the clock falls on an existing folder even if the clock ticks during the test.
        var blocked = Enumerable.Range(-2, 12).Select(s => Path.Combine(Path.GetDirectoryName(WorkList.FilePath)!,
            $"qsos.broken-{now.AddSeconds(s):yyyyMMdd-HHmmss}.json")).ToList();
        blocked.ForEach(d => Directory.CreateDirectory(d));
        using var f = new MainForm();
        // Loading has not yet set the broken file aside, because the move failed.
        Assert.DoesNotContain("It was set aside", f.List.Problem);
        f.ImportFiles(new[] { WriteAdif("log.adi", Adif) }, quiet: true);
        // This save must not overwrite the unreadable file while it is still not set aside, so the
        // file still starts with the broken text.
        f.List.Save();
        Assert.StartsWith("[ { \"Qso\"", File.ReadAllText(WorkList.FilePath));

        // With the folders gone, the next save can first move the broken file aside and then write
        // the list.
        blocked.ForEach(d => Directory.Delete(d));
        f.List.Save();
        // Exactly one set-aside copy exists, and it holds the original broken text.
        var aside = Directory.GetFiles(Path.GetDirectoryName(WorkList.FilePath)!, "qsos.broken-*.json");
        Assert.StartsWith("[ { \"Qso\"", File.ReadAllText(Assert.Single(aside)));
        var saved = new WorkList();
        saved.Load();
        Assert.Equal(3, saved.Entries.Count);
    }

    [Fact]
    public void FiltersNarrowTheRowsAndHeaderClicksSort()
    {
        using var f = new MainForm();
        f.ImportFiles(new[] { WriteAdif("log.adi", Adif) }, quiet: true);
        f.NotSentBox.Checked = true;
        // With not-sent only, G4XYZ (QSL_SENT Y) drops out.
        Assert.Equal(new[] { "DL1AB", "K1ABC" }, f.Filtered().Select(e => e.Qso.Callsign).ToArray());
        f.NotSentBox.Checked = false;
        f.BandBox.SelectedItem = "20m";
        // Band 20m leaves DL1AB and K1ABC.
        Assert.Equal(2, f.Filtered().Count());
        // Lowercase "k1" still finds K1ABC.
        f.CallBox.Text = "k1";
        Assert.Equal("K1ABC", Assert.Single(f.Filtered()).Qso.Callsign);
        // The status label counts 1 row shown after the filters, 3 entries in the list and 2
        // without QSL sent.
        Assert.Contains("1 shown  -  3 in the list, 2 not sent yet", All(f).OfType<Label>().Select(l => l.Text));
        f.CallBox.Text = ""; f.BandBox.SelectedItem = "All";
        // The first DateTimePicker in control order is taken as the from-date.
        var from = All(f).OfType<DateTimePicker>().First();
        // Under th-TH, whose default calendar is Thai Buddhist, a from-date of April 2024 must
        // still keep only the April and June QSOs. This shows the comparison does not rest on the
        // calendar's year number.
        TestHome.InCulture("th-TH", () =>
        {
            from.Value = new DateTime(2024, 4, 1);
            from.Checked = true;
            Assert.Equal(new[] { "G4XYZ", "K1ABC" }, f.Filtered().Select(e => e.Qso.Callsign).ToArray());
        });
        from.Checked = false;

        // Call column: the first click sorts up, the second down.
        string FirstCall() => (string)f.Grid.Rows[0].Cells[0].Value;
        f.Show();
        var call = f.Grid.Columns["Call"].Index;
        // OnColumnHeaderMouseClick is protected, so it is called through reflection to act as a
        // header click; row index -1 is the header.
        var click = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        click.Invoke(f.Grid, new object[] { new DataGridViewCellMouseEventArgs(call, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
        Assert.Equal("DL1AB", FirstCall());
        click.Invoke(f.Grid, new object[] { new DataGridViewCellMouseEventArgs(call, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
        Assert.Equal("K1ABC", FirstCall());
    }

    /// <summary>
    /// Searches only the first level of each top-level menu's drop-down, matching by prefix with
    /// ampersands removed, so a longer item text still matches.
    /// </summary>
    internal static void Menu(MainForm f, string text)
        => f.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())
            .First(i => i.Text.Replace("&", "").StartsWith(text)).PerformClick();

    [Fact]
    public void ExportWritesThePrintedQsosWithTheirSentFields()
    {
        using var f = new MainForm();
        string said = "";
        // The empty-list message is a message box whose text is read from its private msgbox_text
        // field. The answer is armed before the menu click that opens the box.
        Answer(d => d.GetType().Name.Contains("MessageBox"), d => { said = (string)d.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(d); d.Close(); });
        Menu(f, "Export ADIF");
        Assert.Equal("The list is empty.", said);

        f.ImportFiles(new[] { WriteAdif("log.adi", Adif) }, quiet: true);
        // Marking DL1AB sent makes it the only QSO that the export's default choice writes.
        f.List.MarkSent(new[] { f.List.Entries[0].Qso }, "2024-07-01", "Bureau");
        var target = Path.Combine(_home, "out.adi");
        // The export dialog is recognised as the form titled Export ADIF that has radio buttons.
        // Inside its handler a second Answer is armed for the save-file dialog before OK opens it.
        Answer(d => d.Text == "Export ADIF" && All(d).OfType<RadioButton>().Any(), d =>
        {
            Assert.True(All(d).OfType<RadioButton>().First().Checked);   // only the printed ones
            Answer(s => s.GetType().FullName!.Contains("CommonDialog"), s =>
            {
                // The file-name box is the combo box whose text ends in .adi.
                All(s).OfType<ComboBox>().First(c => c.Text.EndsWith(".adi")).Text = target;
                Click(s, "Save");
            });
            Click(d, "OK");
        });
        Menu(f, "Export ADIF");
        var adi = File.ReadAllText(target);
        Assert.Contains("<CALL:5>DL1AB", adi);
        Assert.DoesNotContain("K1ABC", adi);
        Assert.Contains("<QSL_SENT:1>Y", adi);
        // The sent date is written as YYYYMMDD, and the Bureau route is written as B.
        Assert.Contains("<QSLSDATE:8>20240701", adi);
        Assert.Contains("<QSL_SENT_VIA:1>B", adi);
    }

    /// <summary>
    /// Clears the old selection, then selects every grid row whose first cell equals the call.
    /// </summary>
    private static void Row(MainForm f, string call)
    {
        f.Grid.ClearSelection();
        foreach (DataGridViewRow r in f.Grid.Rows) if ((string)r.Cells[0].Value == call) r.Selected = true;
    }

    /// <summary>
    /// Matches the grid's context menu item by exact text and throws if none exists.
    /// </summary>
    private static void ContextItem(MainForm f, string text)
        => f.Grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();

    [Fact]
    public void ListMenuMarksNotSentRemovesAndClearsOnlyOnYes()
    {
        using var f = new MainForm();
        f.Show();
        // Shows all rows, including the ones already sent.
        f.NotSentBox.Checked = false;
        f.ImportFiles(new[] { WriteAdif("log.adi", Adif) }, quiet: true);
        f.List.MarkSent(f.List.Entries.Select(e => e.Qso).Where(q => q.Callsign == "G4XYZ"), "2024-07-01", "Bureau");
        f.NotSentBox.Checked = true; f.NotSentBox.Checked = false;   // refill after the marking

        Row(f, "G4XYZ");
        ContextItem(f, "Mark as NOT sent");
        var g4 = f.List.Entries.Single(e => e.Qso.Callsign == "G4XYZ");
        // Mark as NOT sent clears QSL_SENT, its date and the printed flag together.
        Assert.Equal(("", "", false), (g4.Qso.QslSent, g4.Qso.QslSentDate, g4.Printed));

        Row(f, "K1ABC");
        // Removal asks first, and Yes confirms it.
        Answer(d => d.GetType().Name == "MessageBoxForm", d => Click(d, "Yes"));
        ContextItem(f, "Remove from the list");
        Assert.DoesNotContain(f.List.Entries, e => e.Qso.Callsign == "K1ABC");

        // Answering No to Clear list keeps both remaining entries.
        Answer(d => d.GetType().Name == "MessageBoxForm", d => Click(d, "No"));
        Menu(f, "Clear list");
        Assert.Equal(2, f.List.Entries.Count);
        Answer(d => d.GetType().Name == "MessageBoxForm", d => Click(d, "Yes"));
        Menu(f, "Clear list");
        // After Yes the emptied list is saved, because a freshly loaded WorkList has no entries.
        var saved = new WorkList();
        saved.Load();
        Assert.Empty(saved.Entries);
    }

    /// <summary>
    /// The button text decides the outcome. Skip keeps only K1ABC, Print all keeps both, and Cancel
    /// yields null.
    /// </summary>
    [Theory]
    [InlineData("Skip them (1 new)", new[] { "K1ABC" })]
    [InlineData("Print all", new[] { "G4XYZ", "K1ABC" })]
    [InlineData("Cancel", null)]
    public void AlreadySentQuestionSkipsPrintsAllOrCancels(string button, string[]? printed)
    {
        using var f = new MainForm();
        f.ImportFiles(new[] { WriteAdif("log.adi", Adif) }, quiet: true);
        // G4XYZ (sent) and K1ABC (not sent) are passed in, so 1 of the 2 is already sent.
        var recs = f.List.Entries.Select(e => e.Qso).Where(q => q.Callsign != "DL1AB").ToList();
        string heading = "";
        Answer(d => d.Text == "Some QSOs already sent", d => { heading = All(d).OfType<Label>().First().Text; Click(d, button); });
        // FilterAlreadySent is private, so it is called through reflection. A null result stands
        // for a cancelled print.
        var filter = typeof(MainForm).GetMethod("FilterAlreadySent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var got = (List<QsoRecord>?)filter.Invoke(f, new object[] { recs });
        Assert.Equal("1 of the 2 selected QSO(s) already have QSL Sent = Y.", heading);
        Assert.Equal(printed, got?.Select(q => q.Callsign).ToArray());
    }
}
