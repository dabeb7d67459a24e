using SysaBex.Helpers;
using SysaBex.Models;

namespace QSLPrint.Tests;

public class AdifTests
{
    private readonly string _home;

    public AdifTests() { _home = TestHome.Fresh(); }

    private static string Tag(string tag, string value) => $"<{tag}:{value.Length}>{value} ";

    private static string Qso(string call, string time, string tags) =>
        Tag("CALL", call) + Tag("QSO_DATE", "20240501") + Tag("TIME_ON", time) + Tag("BAND", "20m")
        + Tag("MODE", "SSB") + tags + "<EOR>\n";

    private static string Refs(QsoRecord r) => string.Join("|", r.PotaRef, r.MyPotaRef, r.WwffRef, r.MyWwffRef,
        r.SotaRef, r.MySotaRef, r.IotaRef, r.MyIotaRef);

    // Import through the main window, File > Export's text, and that text imported again.
    [Fact]
    public void ReferencesComeInAsListsAndGoOutAsAdifHelperWritesThem()
    {
        var adi = Path.Combine(_home, "refs.adi");
        File.WriteAllText(adi, "test\n<EOH>\n"
            + Qso("W1AW", "1200", Tag("POTA_REF", "k-0817@US-FL; K-1234 k-0817@us-fl")
                + Tag("MY_POTA_REF", "dl-0001") + Tag("WWFF_REF", "KFF-0001")
                + Tag("APP_SYSABEX_WWFF_REFS", "kff-0001,kff-0002") + Tag("MY_WWFF_REF", "dlff-0001")
                + Tag("SOTA_REF", "w4c/cm-001") + Tag("APP_SYSABEX_MYSOTA_REFS", "dm/bm-001 , dm/bm-002")
                + Tag("IOTA", "na-046") + Tag("MY_IOTA", "eu-129,EU-129"))
            + Qso("K2X", "1300", Tag("SIG", "wwff") + Tag("SIG_INFO", "onff-0001; onff-0002")
                + Tag("MY_SIG", "POTA") + Tag("MY_SIG_INFO", "k-0001")));
        MainForm.SkipUpdateCheckAtStart = true;
        using var f = new MainForm();
        f.ImportFiles(new[] { adi }, quiet: true);
        var recs = f.List.Entries.Select(e => e.Qso).ToList();
        Assert.Equal(2, recs.Count);
        const string first = "K-0817@US-FL,K-1234|DL-0001|KFF-0001,KFF-0002|DLFF-0001|W4C/CM-001|DM/BM-001,DM/BM-002|NA-046|EU-129";
        Assert.Equal(first, Refs(recs[0]));
        Assert.Equal("|K-0001|ONFF-0001,ONFF-0002|||||", Refs(recs[1]));

        string text = WorkList.ToAdif(recs, "N0CALL");
        var raw = AdifHelper.Import(text)[0].RawFields;
        Assert.Equal("K-0817@US-FL,K-1234", raw["POTA_REF"]);
        Assert.Equal("KFF-0001", raw["WWFF_REF"]);
        Assert.Equal("KFF-0001,KFF-0002", raw["APP_SYSABEX_WWFF_REFS"]);
        Assert.False(raw.ContainsKey("APP_SYSABEX_MYWWFF_REFS"));    // a single reference has no list tag
        Assert.Equal("DM/BM-001", raw["MY_SOTA_REF"]);
        Assert.Equal("DM/BM-001,DM/BM-002", raw["APP_SYSABEX_MYSOTA_REFS"]);
        Assert.Equal("POTA", raw["SIG"]);
        Assert.Equal("K-0817,K-1234", raw["SIG_INFO"]);             // bare, without the "@…" tail
        Assert.Equal("DL-0001", raw["MY_SIG_INFO"]);
        Assert.Equal("ONFF-0001,ONFF-0002", AdifHelper.Import(text)[1].RawFields["SIG_INFO"]);

        var back = Path.Combine(_home, "back.adi");
        File.WriteAllText(back, text);
        var again = new WorkList();
        again.Import(back);
        Assert.Equal(recs.Select(Refs), again.Entries.Select(e => Refs(e.Qso)));
    }

    // TIME_ON is the QSO's time, whether TIME_OFF stands after it or before it; export writes it back.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TimeOnIsTheQsoTimeBesideTimeOff(bool offFirst)
    {
        string off = Tag("TIME_OFF", "153500");
        string adi = offFirst ? off + Qso("KH6MTA", "151000", "") : Qso("KH6MTA", "151000", off);
        var r = AdifHelper.Import(adi)[0];
        Assert.Equal("15:10:00", r.Time);
        Assert.Contains("<TIME_ON:6>151000 ", AdifHelper.ExportSingle(r, "N0CALL"));
    }

    // A Thai user's calendar counts Buddhist years: stored and exported dates still count Gregorian ones.
    [Fact]
    public void DatesStayGregorianUnderAnotherCalendar() => TestHome.InCulture("th-TH", () =>
    {
        var r = AdifHelper.Import(Qso("W1AW", "1207", ""))[0];
        Assert.Equal(new DateTime(2024, 5, 1, 12, 7, 0), r.QsoDateTime);

        var list = new WorkList();
        list.Entries.Add(new Entry { Qso = r });
        list.MarkSent(new[] { r }, "", "");
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(today, r.QslSentDate);
        Assert.Contains("<CREATED_TIMESTAMP:15>" + today.Replace("-", ""), WorkList.ToAdif(new[] { r }, "N0CALL"));

        using var owner = new Form();
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Mark QSL Sent")?.AcceptButton?.PerformClick();
        t.Start();
        var sent = SysaBex.Forms.PrintQslSheetForm.PromptQslSent(owner, 1);
        t.Dispose();
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), sent?.date);
    });

    // The region tags that export writes, then the fields that an import of that export gives back.
    [Theory]
    [InlineData("291", "ca", "", "", "STATE=CA", "CA||")]
    [InlineData("1", "quebec", "", "", "STATE=QC", "QC||")]                         // name, no accent
    [InlineData("291", "AK", "", "", "APP_SYSABEX_STATE=AK", "AK||")]               // Alaska is DXCC 6
    [InlineData("6", "Alaska", "", "", "STATE=AK", "AK||")]
    [InlineData("230", "BY", "", "", "STATE=BY", "BY||")]                           // no list: as is
    [InlineData("", "Somewhere", "", "", "STATE=Somewhere", "Somewhere||")]
    [InlineData("291", "DC", "ema", "wpa", "STATE=DC;ARRL_SECT=ema;MY_ARRL_SECT=wpa", "DC|ema|wpa")]
    [InlineData("291", "TX", "Texas-ish", "home", "STATE=TX;APP_SYSABEX_SECTION=Texas-ish;APP_SYSABEX_MY_SECTION=home", "TX|Texas-ish|home")]
    [InlineData("291", "", "New York", "", "STATE=NY", "NY||")]                     // a subdivision in ARRL_SECT
    [InlineData("291", "NY", "VA", "", "STATE=NY;ARRL_SECT=VA", "NY|VA|")]          // a section stays one
    public void RegionsGoToTheirTagsAndComeBack(string dxcc, string state, string arrl, string myArrl,
                                                string tags, string back)
    {
        string adi = Qso("W1AW", "1200", (dxcc.Length > 0 ? Tag("DXCC", dxcc) : "")
            + (state.Length > 0 ? Tag("STATE", state) : "") + (arrl.Length > 0 ? Tag("ARRL_SECT", arrl) : "")
            + (myArrl.Length > 0 ? Tag("MY_ARRL_SECT", myArrl) : ""));
        string text = AdifHelper.ExportSingle(AdifHelper.Import(adi)[0], "N0CALL");
        var again = AdifHelper.Import(text)[0];
        string[] region = { "STATE", "ARRL_SECT", "MY_ARRL_SECT", "APP_SYSABEX_STATE", "APP_SYSABEX_SECTION", "APP_SYSABEX_MY_SECTION" };
        var written = region.Where(again.RawFields.ContainsKey).Select(t => t + "=" + again.RawFields[t]);
        Assert.Equal(tags.Split(';').OrderBy(t => t), written.OrderBy(t => t));
        Assert.Equal(back, $"{again.State}|{again.ArrlSect}|{again.MyArrlSect}");
    }
}
