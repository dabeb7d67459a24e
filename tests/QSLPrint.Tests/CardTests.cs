using System.Reflection;
using SysaBex.Forms;
using SysaBex.Helpers;
using SysaBex.Models;

namespace QSLPrint.Tests;

public class CardTests : IDisposable
{
    private readonly string _home;
    private readonly MainForm _main;
    private readonly List<QsoRecord> _recs;

    public CardTests()
    {
        _home = TestHome.Fresh();
        string Qso(string call, string time) => $"<CALL:{call.Length}>{call} <QSO_DATE:8>20240301 <TIME_ON:4>{time} <BAND:3>20m <MODE:3>SSB <EOR>\n";
        var adi = Path.Combine(_home, "cards.adi");
        File.WriteAllText(adi, "test\n<EOH>\n" + Qso("DL1ABC", "1200") + Qso("DL1ABC", "1300") + Qso("PA3XYZ", "1400") + Qso("G4ABC", "1500"));
        MainForm.SkipUpdateCheckAtStart = true;
        _main = new MainForm();
        _main.ImportFiles(new[] { adi }, quiet: true);
        _recs = _main.List.Entries.Select(e => e.Qso).ToList();
    }

    public void Dispose()
    {
        MainForm.ShowPrintOverride = null;
        _main.Dispose();
    }

    private static T Field<T>(object o, string name)
        => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    // A button on a hidden tab cannot be clicked: its tab is brought up first.
    private static void Click(Control root, string text)
    {
        var b = All(root).OfType<Button>().First(x => x.Text == text);
        for (var c = b.Parent; c != null; c = c.Parent)
            if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
        b.PerformClick();
    }

    private static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Opens the card window through MainForm.PrintRecords and lets `drive` work it while a timer
    /// answers the dialogs that open, in order: "Yes" clicks Yes, "name|OK" types name first.
    /// </summary>
    private void Run(Action<PrintQslCardForm> drive, params string[] answers)
    {
        var left = new Queue<string>(answers);
        int idle = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 10 };
        timer.Tick += (s, e) =>
        {
            var open = Application.OpenForms.Cast<Form>().Where(f => f is not (MainForm or PrintQslCardForm)).ToList();
            // A dialog nobody expected (an error, say) is closed, so the test fails rather than hangs.
            if (left.Count == 0 || ++idle > 1000) { open.Where(f => f.Modal).ToList().ForEach(f => f.Close()); return; }
            var parts = left.Peek().Split('|');
            foreach (var f in open)
            {
                var b = All(f).OfType<Button>().FirstOrDefault(x => x.Text == parts[^1] && x.Enabled);
                if (b == null) continue;
                left.Dequeue();
                idle = 0;
                if (parts.Length > 1) All(f).OfType<TextBox>().First().Text = parts[0];
                b.PerformClick();
                return;
            }
        };
        MainForm.ShowPrintOverride = f =>
        {
            var card = (PrintQslCardForm)f;
            card.Show();
            timer.Start();
            drive(card);
            var result = card.DialogResult;
            card.Close();
            return result;
        };
        _main.PrintRecords(MainForm.Kind.Cards, _recs);
        Assert.Empty(left);
    }

    private static void Feed(PrintQslCardForm f, string key)
        => Field<ComboBox>(f, "_cboFeed").SelectedIndex = Array.FindIndex(QslCardFeed.Choices, c => c.Key == key);

    private List<QsoRecord> Sent() => _recs.Where(r => r.QslSent == "Y").ToList();

    // Cards of the same station share a card; each one is printed, skipped or stopped at the user's word,
    // and only the printed one is marked.
    [Fact]
    public void AskPerCardMarksOnlyThePrintedCards()
    {
        Run(f =>
        {
            Field<NumericUpDown>(f, "_numPerCard").Value = 2;
            Click(f, "Print");
        }, "Print", "Skip", "Stop", "Yes");
        Assert.Equal(new[] { _recs[0], _recs[1] }, Sent());
    }

    [Fact]
    public void BatchStoppedAfterAPageKeepsTheRestUnprinted()
    {
        Run(f => { Feed(f, QslCardFeed.Batch); Click(f, "Print"); }, "OK", "Stop after this card", "Yes");
        var sent = Sent();
        Assert.InRange(sent.Count, 1, 3);
        Assert.Equal(_recs.Take(sent.Count), sent);
    }

    // The Windows queue cannot be read here: every card goes. A tray and paper type this printer
    // lacks are not asked for.
    [Fact]
    public void AutomaticGoesOnWhereTheQueueCannotBeRead()
    {
        var t = QslCardTemplate.Default();
        (t.PaperSource, t.MediaTypeName) = ("Tray 9", "Glossy");
        QslCardStore.Save(new[] { t });
        Run(f => { Feed(f, QslCardFeed.Automatic); Click(f, "Print"); }, "OK", "Yes");
        Assert.Equal(_recs, Sent());
        var saved = QslCardStore.Load().Single();
        Assert.Equal((QslCardFeed.Automatic, "", ""), (saved.Feed, saved.PaperSource, saved.MediaTypeName));
    }

    [Fact]
    public void PreviewFollowsEveryEdit()
    {
        Run(f =>
        {
            var preview = All(f).OfType<PrintQslSheetForm.LabelPreview>().Single();
            byte[] Shot()
            {
                Pump(400);
                using var ms = new MemoryStream();
                Field<Bitmap>(preview, "_img").Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
            var edits = new Action[]
            {
                () => Field<NumericUpDown>(f, "_numW").Value = 140,
                () => Field<ComboBox>(f, "_cboTextRot").SelectedIndex = 1,
                () => Field<NumericUpDown>(f, "_numBase").Value = 20,
                () => Field<NumericUpDown>(f, "_numPerCard").Value = 2,
                () => Field<NumericUpDown>(f, "_numRowDist").Value = 15,
                () => Field<TextBox>(Field<CardFieldListEditor>(f, "_edFields"), "_txt").Text = "{CALL} TNX",
                () => Field<CheckBox>(Field<MaskMarkListEditor>(f, "_edMask"), "_chkOn").Checked = true,
                () => Field<CheckBox>(f, "_chkCalSheet").Checked = true,
                () => Field<NumericUpDown>(f, "_numCalX").Value = 10,
                () => Field<CheckBox>(f, "_chkCenter").Checked = false,
            };
            var before = Shot();
            foreach (var edit in edits)
            {
                edit();
                var after = Shot();
                Assert.NotEqual(before, after);
                before = after;
            }
        });
    }

    [Fact]
    public void CalibrationSheetIsShownAndPrinted()
    {
        Run(f =>
        {
            Field<CheckBox>(f, "_chkCalSheet").Checked = true;
            var preview = All(f).OfType<PrintQslSheetForm.LabelPreview>().Single();
            Assert.True(preview.LabelHmm > 250);        // the sheet, not the card
            Click(f, "Print calibration sheet");
            Assert.StartsWith("Calibration sheet sent to", Field<Label>(f, "_lblInfo").Text);
        });
        Assert.Empty(Sent());
    }

    [Fact]
    public void TemplatesAreMadeCopiedRenamedAndDeletedInTheStore()
    {
        Run(f =>
        {
            Click(f, "New");
            Click(f, "Copy");
            Click(f, "Rename");
            Click(f, "Delete");
        }, "OK", "Mine|OK", "Yes");
        var all = QslCardStore.Load();
        Assert.Equal(new[] { "Sample card (148×105)", "New card" }, all.Select(t => t.Name));
        Assert.Equal(new[] { "Please QSL", "TNX QSL" }, all[1].MaskMarks.Select(m => m.Name));
        Assert.All(all[1].MaskMarks, m => Assert.False(m.Enabled));
        Assert.True(File.Exists(Path.Combine(AppSettings.SettingsFolder, "qsl_cards.json")));
    }

    [Fact]
    public void StoreGivesTheSampleWhenNoneAndMovesOldOffsetsOnce()
    {
        Assert.Equal("Sample card (148×105)", QslCardStore.Load().Single().Name);
        var old = new QslCardTemplate { Name = "Old", Rotation = 90, CalAxes = "design", CalXmm = 3, CalYmm = 5 };
        QslCardStore.Save(new[] { old });
        var t = QslCardStore.Load().Single();
        Assert.Equal(("card", 5f, -3f), (t.CalAxes, t.CalXmm, t.CalYmm));
        Assert.Equal((3f, 5f), QslCardPrinter.PageOffset(t));    // the card moves as it did before
    }
}
