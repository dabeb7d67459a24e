/*
 * Drives the label-sheet window through MainForm.PrintRecords, with ShowPrintOverride replacing
 * the modal show by a plain Show so each test can act on the window directly. The static page,
 * layout and preview helpers are then checked on their own. Dialogs the window opens are answered
 * by a timer from Answer, which is started before the clicks that open them and disposed by the
 * using when the test body ends. Sheet templates go through QslSheetStore in the fresh home the
 * constructor sets up.
 */
using SysaBex.Forms;
using SysaBex.Helpers;
using SysaBex.Models;

namespace QSLPrint.Tests;

// Label sheets: the jobs through MainForm and the sheet window, then the rules they rest on.
public class SheetTests
{
    /// <summary>
    /// Only the side effect is needed: RunSheets writes its log file into the QSLPRINT_HOME folder.
    /// </summary>
    public SheetTests() => TestHome.Fresh();

    /// <summary>
    /// Depth-first search that checks each control before its children and returns the first T that
    /// passes ok, or null if none does.
    /// </summary>
    private static T? Find<T>(Control root, Func<T, bool>? ok = null) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && (ok == null || ok(t))) return t;
            var inner = Find(c, ok);
            if (inner != null) return inner;
        }
        return null;
    }

    // A button on a tab page is clicked as the user would: with its page brought to the front.
    private static void Click(Control root, string text)
    {
        var button = Find<Button>(root, b => b.Text == text)!;
        // Every enclosing tab page is selected, from the innermost outward, up to the form.
        for (var c = button.Parent; c != null; c = c.Parent)
            if (c is TabPage page && page.Parent is TabControl tabs) tabs.SelectedTab = page;
        button.PerformClick();
    }

    // Answers each modal dialog once, from a timer that runs inside the dialog's own message loop.
    private static System.Windows.Forms.Timer Answer(Action<Form> answer)
    {
        var seen = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // ToList copies the open forms first, because answering can open or close forms while
            // the loop runs.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f.Modal && f.Visible && seen.Add(f)) answer(f);
        };
        timer.Start();
        return timer;
    }

    // Imports an .adi through MainForm, as the user would, and opens the sheet window on its QSOs.
    private static List<QsoRecord> RunSheets(string adi, Action<PrintQslSheetForm> drive)
    {
        MainForm.SkipUpdateCheckAtStart = true;
        var file = Path.Combine(Environment.GetEnvironmentVariable("QSLPRINT_HOME")!, "log.adi");
        // A header line ending in <EOH> comes first, so the records are read as coming after the
        // header.
        File.WriteAllText(file, "log <EOH>\n" + adi);
        using var main = new MainForm();
        main.ImportFiles(new[] { file }, quiet: true);
        var recs = main.List.Entries.Select(e => e.Qso).ToList();
        // The override receives the sheet window instead of showing it modally. DoEvents lets the
        // window finish loading before drive runs, and Cancel is returned after the window closes.
        MainForm.ShowPrintOverride = f =>
        {
            f.Show();
            Application.DoEvents();
            drive((PrintQslSheetForm)f);
            f.Close();
            return DialogResult.Cancel;
        };
        // The override is static and would reach other tests, so it is reset in finally.
        try { main.PrintRecords(MainForm.Kind.Sheets, recs); }
        finally { MainForm.ShowPrintOverride = null; }
        return recs;
    }

    /// <summary>
    /// Each call becomes one record on 2024-03-01 at 12:00, 12:01 and so on, so repeated calls
    /// still differ by time.
    /// </summary>
    private static string Qsos(params string[] calls) => string.Concat(calls.Select((c, i) =>
        $"<CALL:{c.Length}>{c} <QSO_DATE:8>20240301 <TIME_ON:4>12{i:00} <BAND:3>20m <MODE:3>SSB <RST_SENT:2>59 <EOR>\n"));

    [Fact]
    public void Print_StartsAtChosenCell_NextPrintContinues_MarksSent()
    {
        var starts = new List<int>();
        // First print: the start dialog reports index 0, the spinner is set to 18, the print goes
        // on, and Yes marks all six sent. The second print opens the dialog at index 3 and is
        // cancelled.
        var recs = RunSheets(Qsos("PA3AB", "DL1XY", "G4ZZ", "F5ABC", "ON4AA", "I2XYZ"), form =>
        {
            using var t = Answer(d =>
            {
                if (d is SheetStartDialog start)
                {
                    starts.Add(start.StartIndex);
                    if (starts.Count == 1) { Find<NumericUpDown>(start)!.Value = 18; Click(start, "Print"); }
                    else Click(start, "Cancel");
                }
                else if (d.Text == "Mark QSL Sent") Click(d, "Yes");
            });
            Click(form, "Print");
            Click(form, "Print");
        });

        // 6 labels from cell 18 of 20: 3 on this sheet, 3 on the next, which then continues at cell 4.
        Assert.Equal(new[] { 0, 3 }, starts);
        Assert.All(recs, r => Assert.Equal("Y", r.QslSent));
        var log = File.ReadAllText(AppLogger.QslPrint.FilePath);
        Assert.True(log.Contains("6 label(s) on 2 page(s) from cell 18"), log);
    }

    [Fact]
    public void EditLayout_OkBringsTheLayoutBack_CancelLeavesIt()
    {
        var summaries = new List<string>();
        RunSheets(Qsos("PA3AB"), form =>
        {
            string Summary() => Find<Label>(form, l => l.Text.Contains(" labels of "))!.Text;
            using var t = Answer(d =>
            {
                if (d is not SheetLayoutForm layout) return;
                // The spinner holding 5 is the column count of the default 5 × 4 layout.
                Find<NumericUpDown>(layout, n => n.Value == 5)!.Value = 6;   // columns
                // When the dialog opens, the summary list already holds one entry, so the first
                // edit is cancelled and the second is confirmed with OK.
                Click(layout, summaries.Count == 1 ? "Cancel" : "OK");
            });
            summaries.Add(Summary());
            Click(form, "Edit sheet layout…");
            summaries.Add(Summary());
            Click(form, "Edit sheet layout…");
            summaries.Add(Summary());
            // With six columns, the window shows the does-not-fit warning.
            Assert.NotNull(Find<Label>(form, l => l.Text.StartsWith("The grid does not fit")));
        });

        Assert.StartsWith("5 × 4 labels", summaries[0]);
        Assert.Equal(summaries[0], summaries[1]);
        Assert.StartsWith("6 × 4 labels", summaries[2]);
    }

    [Fact]
    public void SaveAs_StoresTheTemplate_AndTheWindowReopensOnIt()
    {
        RunSheets(Qsos("PA3AB"), form =>
        {
            // The only dialog is the name prompt, and its first text box takes the name.
            using var t = Answer(d =>
            {
                Find<TextBox>(d)!.Text = "My sheet";
                Click(d, "OK");
            });
            Click(form, "Save as…");
        });

        Assert.True(QslSheetStore.Load().Any(s => s.Name == "My sheet"));
        // A second window opens with the saved template selected in its sheet combo box.
        RunSheets(Qsos("PA3AB"), form =>
            Assert.Equal("My sheet", Find<ComboBox>(form, c => c.Items.Contains("My sheet"))!.SelectedItem));
    }

    [Fact]
    public void ContentGroup_EditsTheSheetsOwnContent_AndTheLabelsToPrint()
    {
        // Three QSOs with one station: one label at 4 rows, three at 1 row.
        string before = "", after = "";
        RunSheets(Qsos("PA3AB", "PA3AB", "PA3AB"), form =>
        {
            var info = Find<Label>(form, l => l.Text.Contains("to print"))!;
            before = info.Text;
            // The spinner at 4 with a maximum of 30 is taken as the max QSO rows setting. At 1,
            // each of the three QSOs needs its own label.
            Find<NumericUpDown>(form, n => n.Value == 4 && n.Maximum == 30)!.Value = 1;   // Max QSO rows
            var until = DateTime.Now.AddSeconds(3);
            // The count label updates after the value changes, so this loop pumps messages for up
            // to 3 s until its text moves.
            while (info.Text == before && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
            after = info.Text;
            Click(form, "Save");
        });

        Assert.True(before.Contains("1 label(s) to print"), before);
        Assert.True(after.Contains("3 label(s) to print"), after);
        Assert.Equal(1, QslSheetStore.Load()[0].Content.MaxRowsPerLabel);
    }

    [Fact]
    public void AnotherPrinter_BringsItsOwnSources_AndDropsTheOldOne()
    {
        // The first stored template is given a printer and a paper source before the window opens.
        var sheets = QslSheetStore.Load();
        sheets[0].Printer = "PDF";
        sheets[0].PaperSource = "Manual Feed";
        QslSheetStore.Save(sheets);
        RunSheets(Qsos("PA3AB"), form =>
        {
            var printer = Find<ComboBox>(form, c => c.Items.Contains("PDF"))!;
            // Adding an item and selecting it acts as picking another printer. Saving then stores
            // an empty paper source instead of Manual Feed.
            printer.SelectedIndex = printer.Items.Add("Another printer");
            Click(form, "Save");
        });
        Assert.Equal("", QslSheetStore.Load()[0].PaperSource);
    }

    /// <summary>
    /// Arguments are cells per sheet, label count and zero-based start. With 20, 6 and 17, the
    /// first sheet takes cells 17 to 19 and the rest start again from 0.
    /// </summary>
    [Theory]
    [InlineData(20, 6, 17, "17 18 19|0 1 2")]   // later sheets from cell 0
    [InlineData(20, 3, 0, "0 1 2")]
    [InlineData(20, 2, 20, "0 1")]              // a start past the grid begins a fresh sheet
    [InlineData(0, 2, 0, "")]                  // no cells, nothing to print on
    public void PageCells_FillTheFirstSheetFromTheStart_ThenWholeSheets(int cells, int labels, int start, string expected)
    {
        var pages = QslSheetPrinter.PageCells(cells, labels, start);
        Assert.Equal(expected, string.Join("|", pages.Select(p => string.Join(" ", p))));
    }

    [Fact]
    public void LayoutCancel_LeavesTheCallersSheet()
    {
        var sheet = QslSheetTemplate.Default20x();
        // The form edits a copy: Result follows the spinner, while the template passed in keeps 5
        // columns.
        using (var f = new SheetLayoutForm(sheet, "PDF", new AppSettings()))
        {
            Find<NumericUpDown>(f, n => n.Value == 5)!.Value = 7;
            Assert.Equal(7, f.Result.Columns);
        }
        Assert.Equal(5, sheet.Columns);
    }

    [Fact]
    public void RenderPreview_MarksTheCellsBeforeTheStartAsUsed()
    {
        var sheet = QslSheetTemplate.Default20x();
        // Rendered at 100 pixels per inch with start 2 and no labels, so cells 0 and 1 are drawn
        // as used and cell 2 stays white.
        using var bmp = QslSheetPrinter.RenderPreview(sheet, sheet.Content, new List<QslLabelUnit>(), new AppSettings(), 2, 100);
        Color Centre(int i)
        {
            // A cell centre in mm becomes pixels as mm / 25.4 * 100.
            var r = QslSheetGeometry.CellRect(sheet, i);
            return bmp.GetPixel((int)((r.X + r.Width / 2) / 25.4 * 100), (int)((r.Y + r.Height / 2) / 25.4 * 100));
        }
        Assert.NotEqual(Color.White.ToArgb(), Centre(1).ToArgb());
        Assert.Equal(Color.White.ToArgb(), Centre(2).ToArgb());
    }

    [Fact]
    public void RenderLabelPreview_HatchesTheStripsThePrinterCannotReach()
    {
        // Portrait, no margin: the first column's left 5 mm lie under the printer's edge.
        var sheet = new QslSheetTemplate { PageWmm = 210, PageHmm = 297, Columns = 2, Rows = 2, LabelWmm = 60, LabelHmm = 40 };
        // PrinterEdges Left 5 makes a 5 mm strip the printer cannot reach. At 100 px per inch that
        // is about 19.7 px, so x 0 to 17 lies inside it.
        using var bmp = QslSheetPrinter.RenderLabelPreview(sheet, null, new AppSettings(), 100, new PrinterEdges { Left = 5 });
        // Red over green, on average: the content drawn there is grey or black and adds nothing.
        float Redness(int x0, int x1)
        {
            float sum = 0;
            for (int x = x0; x < x1; x++)
                for (int y = 0; y < bmp.Height; y++) { var c = bmp.GetPixel(x, y); sum += c.R - c.G; }
            // Mean of red minus green over every pixel in columns x0 to x1 - 1.
            return sum / ((x1 - x0) * bmp.Height);
        }
        Assert.True(Redness(0, 18) > 30, "strip");                    // the first 4.5 mm
        // From x 22, past the strip, the rest of the label shows no red tint.
        Assert.True(Redness(22, bmp.Width) < 1, "rest of the label");
    }
}
