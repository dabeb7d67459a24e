/*
 * Shows the station callsign, operator, locator and location, plus the start-up update switch, all
 * filled from AppSettings. Nothing reaches the settings until OK is clicked: its Click handler
 * Store copies the four texts and the switch back. Cancel, Escape or closing the window leaves
 * AppSettings as it was.
 */
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// File > Settings: the station's own data, used where a QSO lacks it, and the start-up update
/// check. OK writes into the settings (the caller saves them); Cancel writes nothing.
/// </summary>
public class SettingsForm : Form
{
    private readonly AppSettings _settings;
    private readonly ToolTip _tips = new() { AutoPopDelay = 20000 };
    private readonly TextBox _txtCall;
    private readonly TextBox _txtOperator;
    private readonly TextBox _txtLocator;
    private readonly TextBox _txtLocation;
    private readonly CheckBox _chkUpdates;

    public SettingsForm(AppSettings settings)
    {
        // _settings is only read here and written only by Store.
        _settings = settings;
        // Built without auto-scaling like the other small dialogs, so every size is scaled by hand.
        int U(int px) => (int)(this.DeviceDpi / 96f * px);

        Text = "Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        // The client size is 360 × 236 at 96 DPI; through U it grows with the DPI, for example to
        // 450 × 295 at 120 DPI.
        ClientSize = new Size(U(360), U(236));
        Font = new Font("Arial", 9f);
        AutoScaleMode = AutoScaleMode.None;

        var grp = new GroupBox { Text = "Station", Location = new Point(U(12), U(8)), Size = new Size(U(336), U(146)) };
        // Adds one caption and one text box to the group, each row 29 px further down before
        // scaling. It returns the box so Store can read its text back.
        TextBox Row(int i, string caption, string value, string tip)
        {
            var lbl = new Label { Text = caption, Location = new Point(U(12), U(26 + i * 29)), AutoSize = true };
            var txt = new TextBox { Location = new Point(U(100), U(22 + i * 29)), Width = U(222), Text = value };
            grp.Controls.AddRange(new Control[] { lbl, txt });
            _tips.Tip(txt, tip);
            return txt;
        }
        _txtCall = Row(0, "Callsign:", settings.StationCallsign,
            "Your station callsign. An exported ADIF gives it to QSOs that do not name their own.");
        _txtOperator = Row(1, "Operator:", settings.StationOperator,
            "The operator's callsign, when it differs from the station's ({MY_OPERATOR} on labels).");
        _txtLocator = Row(2, "Locator:", settings.StationLocator, "Your Maidenhead locator, e.g. JO62QM ({MY_LOCATOR} on labels).");
        _txtLocation = Row(3, "Location:", settings.StationLocation, "Your town or place, as printed for {MY_LOCATION}.");

        // Unchecked only when the stored setting says so; with nothing stored it defaults to on.
        _chkUpdates = new CheckBox
        {
            Text = "Check for updates at start", Location = new Point(U(14), U(164)), AutoSize = true,
            Checked = settings.GetBool("update", "check_at_start", true)
        };
        _tips.Tip(_chkUpdates, "A few seconds after start, ask the QSLPrint website whether a newer version is out.");

        var ok = new Button { Text = "OK", Location = new Point(U(176), U(196)), Size = new Size(U(80), U(28)), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Location = new Point(U(266), U(196)), Size = new Size(U(80), U(28)), DialogResult = DialogResult.Cancel };
        // Click runs before the dialog returns OK, including when Enter triggers the AcceptButton,
        // so the settings are written by the time the caller sees OK.
        ok.Click += (_, _) => Store();
        Controls.AddRange(new Control[] { grp, _chkUpdates, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        UITheme.Apply(this);
    }

    /// <summary>The Station… properties trim, and upper-case the callsigns, as they store.</summary>
    private void Store()
    {
        _settings.StationCallsign = _txtCall.Text;
        _settings.StationOperator = _txtOperator.Text;
        _settings.StationLocator = _txtLocator.Text;
        _settings.StationLocation = _txtLocation.Text;
        // Stored under section "update", key "check_at_start", the same pair the constructor
        // reads.
        _settings.Set("update", "check_at_start", _chkUpdates.Checked);
    }
}
