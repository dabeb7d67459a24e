/*
 * Tests the settings dialog, the update checks, the About box and the folder menu items by running
 * real message loops. Update checks go to a local HTTP server started from a Python script in the
 * stubs folder. The first line the script prints becomes UpdateCheck.Host, and the release list it
 * serves decides what the checker reports. Run drives a form's own message loop, collects the text
 * of each dialog that appears and answers it, so that asynchronous work can finish before the form
 * closes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SysaBex.Forms;
using SysaBex.Helpers;
using SysaBex.Models;
using static QSLPrint.Tests.MainFormTests;

namespace QSLPrint.Tests;

/// <summary>File > Settings, the update check by hand and at start, Help > About and website, the folder items.</summary>
public class SettingsTests
{
    /// <summary>
    /// Fresh home per test; settings and logs are written there.
    /// </summary>
    private readonly string _home = TestHome.Fresh();

    public SettingsTests()
    {
        MainForm.SkipUpdateCheckAtStart = true;
        // The product name must match the product field that Site writes into releases.json.
        UpdateCheck.Product = "qslprint";
    }

    /// <summary>
    /// Looked up once, when the class is first used.
    /// </summary>
    private static readonly string Stubs = FindStubs();

    private static string FindStubs()
    {
        // Walks up from the test assembly's folder until it finds a stubs folder holding
        // update_site.py, and throws if it reaches the root first.
        for (var d = new DirectoryInfo(Path.GetDirectoryName(typeof(SettingsTests).Assembly.Location)!); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "update_site.py")))
                return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/");
    }

    /// <summary>The update site's stand-in on a free loopback port: the shipped releases, or only these versions.</summary>
    private sealed class Site : IDisposable
    {
        private readonly Process _p;

        public Site(string home, params string[] versions)
        {
            string args = "\"" + Path.Combine(Stubs, "update_site.py") + "\"";
            // With no versions, the script serves its own release list. Otherwise a releases.json
            // with one entry per version is written and passed with --releases.
            if (versions.Length > 0)
            {
                var file = Path.Combine(home, "releases.json");
                File.WriteAllText(file, new JObject { ["releases"] = new JArray(versions.Select(v => new JObject
                    { ["product"] = "qslprint", ["version"] = v, ["label"] = "v" + v, ["url"] = "/download.php?via=site" })) }.ToString());
                args += " --releases \"" + file + "\"";
            }
            // Output is redirected so the script's first printed line can be read. That line
            // becomes the base address for the update check, and ReadLine blocks until it arrives.
            _p = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            UpdateCheck.Host = _p.StandardOutput.ReadLine()!;
        }

        /// <summary>
        /// Kills the process and then waits, so it has exited before the next test starts another.
        /// </summary>
        public void Dispose() { _p.Kill(); _p.WaitForExit(); }
    }

    /// <summary>
    /// Runs owner's message loop: start runs once it shows, each dialog that opens meanwhile is read and handed to
    /// answer, and the loop ends when no dialog is open and done() holds (at the latest after 15 s). Returns what the
    /// dialogs said.
    /// </summary>
    private static string Run(Form owner, Action start, Func<bool> done, Action<Form> answer)
    {
        var said = new List<string>();
        var answered = new HashSet<Form>();
        // A hard limit, so a dialog that never appears, or a done that never holds, cannot hang
        // the test.
        var until = DateTime.Now.AddSeconds(15);
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            // Each visible form other than the owner is handled once; the set keeps it even after
            // it closes.
            var d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != owner && x.Visible && !answered.Contains(x));
            if (d != null)
            {
                answered.Add(d);
                // Mono's message box draws its text itself and keeps it in a field.
                var text = d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(d);
                // The msgbox_text value, or an empty string if the field is absent, comes first,
                // followed by every label's text, all joined by newlines.
                said.Add(string.Join("\n", All(d).OfType<Label>().Select(l => l.Text).Prepend(text as string ?? "")));
                answer(d);
            }
            else if (!Application.OpenForms.Cast<Form>().Any(x => x != owner && x.Visible) && (done() || DateTime.Now > until))
            {
                t.Stop();
                owner.Close();
            }
        };
        // The timer starts only once the owner is shown, so start runs inside the loop that
        // Application.Run begins.
        owner.Shown += (_, _) => { t.Start(); start(); };
        Application.Run(owner);
        t.Dispose();
        return string.Join("\n", said);
    }

    /// <summary>One Updater check from a window of its own; a dialog is answered with the named button.</summary>
    private static string Check(AppSettings settings, bool manual, string button)
    {
        // Set by the async lambda once CheckAsync completes; Run closes the window only after
        // that.
        bool finished = false;
        using var owner = new Form();
        // The async lambda is used as an Action, so its continuation after the await runs later on
        // the message loop. That is why completion is tracked through finished rather than by the
        // return.
        return Run(owner, async () => { await Updater.CheckAsync(owner, settings, manual); finished = true; },
            () => finished, d => Click(d, button));
    }

    [Fact]
    public void SettingsShowTheStoredValuesAndOkKeepsTheNewOnesForTheExport()
    {
        // Stored before MainForm is built, so the Settings dialog opens showing it.
        var s = new AppSettings { StationCallsign = "DL1OLD" };
        s.Save();
        using var f = new MainForm();
        string? shown = null;
        Run(f, () => Menu(f, "Settings"), () => shown != null, d =>
        {
            var boxes = All(d).OfType<TextBox>().ToList();
            shown = boxes[0].Text;
            // Padded and lowercase on purpose: the saved call must come back trimmed and
            // upper-case.
            boxes[0].Text = " dl2new ";
            boxes[1].Text = "dl2op";
            boxes[2].Text = "JO62QM";
            boxes[3].Text = "Berlin";
            // The only check box is the check-at-start option.
            All(d).OfType<CheckBox>().Single().Checked = false;
            Click(d, "OK");
        });

        Assert.Equal("DL1OLD", shown);
        // A fresh AppSettings reads from disk, which shows the values were saved and not only held
        // in memory.
        var saved = new AppSettings();
        Assert.Equal(("DL2NEW", "DL2OP", "JO62QM", "Berlin"),
            (saved.StationCallsign, saved.StationOperator, saved.StationLocator, saved.StationLocation));
        Assert.False(saved.GetBool("update", "check_at_start", true));
        var qso = new QsoRecord { Callsign = "K1ABC", Date = "2025-03-01", Time = "12:00:00", Band = "20m", Mode = "SSB" };
        // The export takes the station callsign from the saved settings; the 6 is the length of
        // DL2NEW.
        Assert.Contains("<STATION_CALLSIGN:6>DL2NEW", WorkList.ToAdif(new[] { qso }, saved.StationCallsign));
    }

    [Fact]
    public void CancelWritesNothing()
    {
        var s = new AppSettings { StationCallsign = "DL1OLD" };
        // The dialog edits the passed object only on OK. After Cancel the object keeps its
        // callsign, and check_at_start stays unset.
        using var d = new SettingsForm(s);
        d.Show();
        All(d).OfType<TextBox>().First().Text = "DL9NEW";
        All(d).OfType<CheckBox>().Single().Checked = false;
        Click(d, "Cancel");
        Assert.Equal("DL1OLD", s.StationCallsign);
        Assert.Equal("", s.Get("update", "check_at_start"));
    }

    [Fact]
    public void CheckForUpdatesNamesBothVersionsAndSkipStoresTheNewOne()
    {
        using var site = new Site(_home);   // the shipped releases: 1.0.20 is the newest
        using var f = new MainForm();
        // Done once skip_version is stored, which the Skip button does.
        string said = Run(f, () => Menu(f, "Check for updates"),
            () => new AppSettings().Get("update", "skip_version") != "", d => Click(d, "Skip this version"));

        Assert.Contains("v1.0.19", said);
        Assert.Contains("v1.0.20", said);
        // The value is stored without a leading v, while the next test stores "v1.0.20"; the
        // checker treats both as the same version.
        Assert.Equal("1.0.20", new AppSettings().Get("update", "skip_version"));
    }

    [Fact]
    public void ASkippedVersionKeepsOnlyTheAutomaticCheckQuiet()
    {
        // The newest version served is 1.0.20, which is marked skipped below.
        using var site = new Site(_home, "1.0.19", "1.0.20");
        var s = new AppSettings();
        s.Set("update", "skip_version", "v1.0.20");
        // The automatic check shows nothing for the skipped version, while the manual check still
        // offers it.
        Assert.Equal("", Check(s, manual: false, "Later"));
        Assert.Contains("v1.0.20", Check(s, manual: true, "Later"));
    }

    [Fact]
    public void UpToDateIsSaidOnlyWhenAsked()
    {
        // The newest version served is 1.0.19, the one the up-to-date message names.
        using var site = new Site(_home, "1.0.18", "1.0.19");
        Assert.Contains("QSLPrint v1.0.19 is the newest version.", Check(new AppSettings(), manual: true, "OK"));
        Assert.Equal("", Check(new AppSettings(), manual: false, "OK"));
    }

    [Fact]
    public void AFailureIsExplainedWhenAskedAndOnlyLoggedWhenAutomatic()
    {
        // Port 0 lets the system choose a free port. Stopping the listener then leaves an address
        // that refuses connections.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        UpdateCheck.Host = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();   // nobody listens there now

        Assert.Contains("Could not check for updates: ", Check(new AppSettings(), manual: true, "OK"));
        string log = AppLogger.App.FilePath;
        // Only the log text written after this point is searched, starting from the old file
        // length.
        long before = File.Exists(log) ? new FileInfo(log).Length : 0;
        Assert.Equal("", Check(new AppSettings(), manual: false, "OK"));
        Assert.Contains("Update check: ", File.ReadAllText(log).Substring((int)before));
    }

    [Fact]
    public void AboutShowsTheLogoAndLinksAndNoBrowserIsNoCrash()
    {
        using var f = new MainForm();
        int logoWidth = 0, links = 0;
        // The website item runs before About, and the dialog handler also follows the first link.
        // Neither may throw when no browser starts.
        Run(f, () => { Menu(f, "QSLPrint website"); Menu(f, "About"); }, () => links > 0, d =>
        {
            logoWidth = All(d).OfType<PictureBox>().Single(p => p.Image != null).Width;
            var all = All(d).OfType<LinkLabel>().ToList();
            links = all.Count;
            // OnLinkClicked is protected, so reflection raises the click as a user's click would.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(all[0], new object[] { new LinkLabelLinkClickedEventArgs(all[0].Links[0]) });
            Click(d, "OK");
        });
        Assert.Equal(320, logoWidth);
        Assert.Equal(3, links);
    }

    [Fact]
    public void FolderItemsHandTheirFolderToExplorer()
    {
        var log = Path.Combine(_home, "explorer.log");
        // The log path and the PATH prefix make the explorer program in the stubs folder the one
        // found first. Its log file is then expected to get one line per folder it is handed.
        Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var f = new MainForm();
        string[] Lines(int n)
        {
            // explorer.exe runs on its own; wait for its line.
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < n); i++) Thread.Sleep(100);
            return File.ReadAllLines(log);
        }
        Menu(f, "Open the Export folder");
        // Waiting for the first line before the second menu click keeps the two lines in menu
        // order.
        Lines(1);
        Menu(f, "Open the log folder");
        Assert.Equal(new[] { AppSettings.ExportFolder, Path.GetDirectoryName(AppLogger.App.FilePath) }, Lines(2));
    }
}
