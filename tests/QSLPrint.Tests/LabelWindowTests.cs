using SysaBex.Forms;
using SysaBex.Helpers;
using SysaBex.Models;
using QSLPrint;

namespace QSLPrint.Tests;

/// <summary>The "QSL Labels" window, driven through MainForm.PrintRecords as Print labels… opens it.</summary>
public class LabelWindowTests : IDisposable
{
    private readonly string _home;
    private readonly MainForm _main;

    public LabelWindowTests()
    {
        _home = TestHome.Fresh();
        MainForm.SkipUpdateCheckAtStart = true;
        _main = new MainForm();
        var adi = Path.Combine(_home, "log.adi");
        File.WriteAllText(adi, "<EOH>\n" +
            Qso("DL1AB", "20240301", "20m") + Qso("DL1AB", "20240302", "40m") + Qso("DL1AB", "20240303", "15m") +
            "<CALL:6>3B8/K1 <QSO_DATE:8>20240310 <TIME_ON:4>2200 <BAND:3>17m <MODE:3>SSB <QSL_VIA:5>W1MGR <EOR>\n");
        _main.ImportFiles(new[] { adi }, quiet: true);
    }

    private static string Qso(string call, string date, string band)
        => $"<CALL:{call.Length}>{call} <QSO_DATE:8>{date} <TIME_ON:4>1200 <BAND:3>{band} <MODE:3>SSB <EOR>\n";

    public void Dispose()
    {
        MainForm.ShowPrintOverride = null;
        _main.Dispose();
    }

    private List<QsoRecord> Records => _main.List.Entries.Select(e => e.Qso).ToList();

    // Opens the window for all QSOs, lets `act` work in it while it is shown, then closes it.
    private PrintQslForm Run(Action<PrintQslForm> act)
    {
        PrintQslForm? seen = null;
        MainForm.ShowPrintOverride = f =>
        {
            seen = (PrintQslForm)f;
            f.Show();
            Application.DoEvents();
            act(seen);
            Application.DoEvents();
            if (!f.IsDisposed) f.Close();
            return f.DialogResult;
        };
        _main.PrintRecords(MainForm.Kind.Labels, Records);
        return seen!;
    }

    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static Button Btn(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    // The control placed right after the label `text` (each field follows its label).
    private static T After<T>(Control root, string text) where T : Control
    {
        var l = All(root).First(c => c is Label && c.Text == text);
        var cs = l.Parent!.Controls;
        return (T)cs[cs.IndexOf(l) + 1];
    }

    private static string Info(Form f) => All(f).OfType<Label>().First(l => l.AutoEllipsis).Text;

    // Clicks `button` in the modal dialog titled `title` as soon as it shows.
    private static System.Windows.Forms.Timer Answer(string title, string button)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            var d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
            var b = d == null ? null : All(d).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == button);
            if (b == null) return;
            t.Stop();
            b.PerformClick();
        };
        t.Start();
        return t;
    }

    private static void Wait(int ms)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
    }

    [Theory]
    [InlineData("Yes")]
    [InlineData("No")]
    public void PrintLabels_ThenMarkSentOnlyOnYes(string answer)
    {
        var f = Run(w =>
        {
            using var t = Answer("Mark QSL Sent", answer);
            Btn(w, "Print").PerformClick();
        });

        Assert.True(f.Printed);
        Assert.Equal(DialogResult.OK, f.DialogResult);
        var e = _main.List.Entries;
        foreach (var x in e)
        {
            Assert.Equal(answer == "Yes", x.Qso.QslSent == "Y" && x.Qso.QslSentDate != "");
            Assert.Equal(answer == "Yes", x.Printed);
        }
        // The window opens next time on the template it printed with.
        Assert.Equal("57 x 32 mm label", new AppSettings().Get("qsl_label", "last_template", ""));
    }

    [Fact]
    public void NoPrinterChosen_SaysSoAndPrintsNothing()
    {
        string info = "";
        var f = Run(w =>
        {
            After<ComboBox>(w, "Printer:").SelectedIndex = -1;
            Btn(w, "Print").PerformClick();
            info = Info(w);
        });

        Assert.False(f.Printed);
        Assert.True(info.Contains("printer"), info);
        Assert.False(_main.List.Entries.Any(x => x.Printed));
    }

    [Fact]
    public void ContentEdits_GoIntoTheTemplateThatPrints()
    {
        Run(w =>
        {
            using var t = Answer("Mark QSL Sent", "No");
            After<NumericUpDown>(w, "Max QSO rows:").Value = 2;
            After<ComboBox>(w, "Table borders:").SelectedIndex = (int)QslTableBorder.Grid;
            var header = All(w).OfType<TabPage>().First(p => p.Text == "Header");
            All(header).OfType<ListBox>().First().SelectedIndex = 0;
            All(header).OfType<TextBox>().First().Text = "QSL {CALL}";
            Btn(w, "Print").PerformClick();
        });

        var saved = QslTemplateStore.Load()[0];
        Assert.Equal(2, saved.MaxRowsPerLabel);
        Assert.Equal(QslTableBorder.Grid, saved.TableBorder);
        Assert.Equal("QSL {CALL}", saved.HeaderLines[0].Text);
        // Three DL1AB QSOs at two rows a label, and the 3B8/K1 one.
        Assert.Equal(3, QslLabelPrinter.BuildLabelUnits(Records, saved).Count);
    }

    [Fact]
    public void Templates_SaveLitWhileChanged_DeleteKeepsTheLast()
    {
        Run(w =>
        {
            var save = All(w).OfType<Button>().Last(b => b.Text == "Save");
            After<NumericUpDown>(w, "Base pt:").Value = 9;
            Wait(400);
            Assert.NotEqual(save.BackColor, SystemColors.Control);
            save.PerformClick();
            Assert.Equal(SystemColors.Control, save.BackColor);

            Btn(w, "New").PerformClick();
            Assert.Equal(2, QslTemplateStore.Load().Count);
            using (Answer("Delete label template", "Yes")) Btn(w, "Delete").PerformClick();
            // The last one is not even asked about; a "No" stands ready should it be.
            using (Answer("Delete label template", "No")) Btn(w, "Delete").PerformClick();
            Assert.True(Info(w).Contains("last template"), Info(w));
        });

        var all = QslTemplateStore.Load();
        Assert.Equal(1, all.Count);
        var left = all[0];
        Assert.Equal(9f, left.BaseSize);
        Assert.True(PrintTabs.Differs(left, null));
        Assert.False(PrintTabs.Differs(left, QslTemplateStore.Load()[0]));
    }

    [Fact]
    public void Paper_KeptWithTheTemplate_NoPaperTypesOrDriverDialogHere()
    {
        Run(w =>
        {
            var paper = After<ComboBox>(w, "Paper:");
            paper.SelectedIndex = paper.Items.Count - 1;
            var media = After<ComboBox>(w, "Paper type:");
            Assert.Equal("(printer default)", string.Join("|", media.Items.Cast<object>()));
            Assert.False(media.Enabled);
            // No spooler here: the driver's dialog cannot open, it says so and nothing changes.
            using (Answer("Printer setup", "OK")) Btn(w, "Printer setup…").PerformClick();
            Btn(w, "Save").PerformClick();
        });

        var t = QslTemplateStore.Load()[0];
        Assert.NotEqual("", t.PaperName);
        Assert.Equal("", t.MediaTypeName);
        Assert.Equal("", t.DevModeBase64);
    }

    [Fact]
    public void ImportOfASheetFile_IsRefused()
    {
        var file = Path.Combine(_home, "sheet.json");
        File.WriteAllText(file, QslShare.ForExport(new QslSheetTemplate(), QslShare.KindSheet).ToString());
        string said = "";
        Run(w =>
        {
            // The file dialog: its name box gets the file, then Open.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (_, _) =>
            {
                var d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Import label templates");
                var open = d == null ? null : All(d).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open");
                if (open != null)
                {
                    All(d!).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    open.PerformClick();
                    return;
                }
                var box = d == null ? null : All(d).OfType<Button>().FirstOrDefault(b => b.Text == "OK");
                if (box == null) return;
                t.Stop();
                said = d!.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(d) as string ?? "";
                box.PerformClick();
            };
            t.Start();
            Btn(w, "Import").PerformClick();
            t.Dispose();
        });

        Assert.True(said.Contains("QSL Label Sheets window"), said);
        Assert.Equal(1, QslTemplateStore.Load().Count);
    }

    [Fact]
    public void RowSpacing_PushesApartOnlyOverlappingRows()
    {
        using var p = new Panel { Size = new Size(300, 200) };
        var a = new Label { Top = 10, Height = 40 };
        var b = new Label { Top = 30, Height = 20, Left = 120 };
        var c = new Label { Top = 120, Height = 20 };
        p.Controls.AddRange(new Control[] { a, b, c });
        RowSpacing.FixTree(p, 0, false);
        // The row under the overlap moves down with it, keeping its distance.
        Assert.Equal((10, 50, 140), (a.Top, b.Top, c.Top));
        Assert.Equal(220, p.Height);
        RowSpacing.FixTree(p, 0, false);
        Assert.Equal((10, 50, 140), (a.Top, b.Top, c.Top));
    }
}
