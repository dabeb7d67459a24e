/*
 * Supplies, as extension members, a set of WinForms and file APIs that the rest of the code calls,
 * plus a task dialog built on an ordinary form. Every DPI call answers with one screen DPI read on
 * first use. Placeholder text is kept in a weak table keyed on the TextBox. TaskDialog.ShowDialog
 * builds a form from a TaskDialogPage, waits for it to close and reports the clicked
 * TaskDialogButton, copying radio choices back into the page only when a closing button was used.
 */
using System.Runtime.CompilerServices;

namespace SysaBex.Helpers
{
    // The members of .NET 8 that this code calls and net48 on Mono lacks, as extension members.
    public static class Compat
    {
        // The screen's real DPI, read once.
        private static readonly Lazy<int> ScreenDpi = new(() =>
        {
            // Graphics for the desktop window gives the screen DPI; if that fails, 96 is used.
            try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(g.DpiX); }
            catch { return 96; }
        });

        /// <summary>
        /// Keys are held weakly: an entry goes away with its TextBox, so the table keeps no control
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                // With overwrite set, an existing target is deleted first, because the
                // two-argument File.Move refuses to replace a file.
                if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }
        }

        extension(Control c)
        {
            // Every control reports the same screen DPI, whatever window or monitor it is on.
            public int DeviceDpi => ScreenDpi.Value;

            // Scales a 96-DPI size to the screen: at 120 DPI, 8 becomes 10 and 85 becomes 106
            // (106.25 rounded).
            public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * c.DeviceDpi / 96.0);
        }

        extension(FolderBrowserDialog d)
        {
            // The dialog here always shows its description; the setting is accepted and kept out.
            public bool UseDescriptionForTitle { get => true; set { } }

            // The folder the dialog opens in.
            public string InitialDirectory { get => d.SelectedPath; set => d.SelectedPath = value ?? ""; }
        }

        extension(TextBox t)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(t, out var s) ? s : "";
                // Remove comes before Add because Add throws when the key is already there; null
                // is stored as an empty string.
                set { Placeholders.Remove(t); Placeholders.Add(t, value ?? ""); }
            }
        }
    }
}

namespace System.Windows.Forms
{
    public enum TaskDialogIcon { None, Information }

    public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

    public sealed class TaskDialogButton
    {
        /// <summary>
        /// These are shared instances compared by reference; the Cancel instance is what ShowDialog
        /// returns when no closing button ended the dialog.
        /// </summary>
        public static readonly TaskDialogButton OK = new("OK");
        public static readonly TaskDialogButton Cancel = new("Cancel");

        public string Text { get; }
        public bool Enabled { get; }
        public bool AllowCloseDialog { get; }

        public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
        {
            Text = text; Enabled = enabled; AllowCloseDialog = allowCloseDialog;
        }
    }

    public sealed class TaskDialogRadioButton
    {
        public string Text { get; }
        public bool Checked { get; set; }
        public bool Enabled { get; set; } = true;
        public TaskDialogRadioButton(string text) => Text = text;
    }

    public sealed class TaskDialogPage
    {
        public string Caption { get; set; } = "";
        public string Heading { get; set; } = "";
        public string Text { get; set; } = "";
        public TaskDialogIcon Icon { get; set; }
        public List<TaskDialogRadioButton> RadioButtons { get; } = new();
        public List<TaskDialogButton> Buttons { get; } = new();
        public TaskDialogButton? DefaultButton { get; set; }
    }

    /// <summary>A task dialog on a plain form: heading, text, radio buttons and a row of buttons.</summary>
    public static class TaskDialog
    {
        public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page,
            TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
        {
            // Sized to its content and disposed when ShowDialog returns.
            using var f = new Form
            {
                Text = page.Caption, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = new Font("Segoe UI", 9f),
                StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner
                    ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            };
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Padding = new Padding(14), AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            // An empty heading or text adds no label. A MaximumSize of 460 wide with height 0
            // makes long text wrap and grow downward.
            if (page.Heading.Length > 0)
                panel.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(460, 0),
                    Font = new Font("Segoe UI", 11f), ForeColor = Color.Navy, Margin = new Padding(3, 3, 3, 8) });
            if (page.Text.Length > 0)
                panel.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(460, 0) });
            var radios = new List<(RadioButton Box, TaskDialogRadioButton Item)>();
            foreach (var r in page.RadioButtons)
            {
                var rb = new RadioButton { Text = r.Text, Checked = r.Checked, Enabled = r.Enabled, AutoSize = true };
                radios.Add((rb, r));
                panel.Controls.Add(rb);
            }
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(3, 12, 3, 3) };
            // Stays Cancel unless a button is clicked.
            TaskDialogButton result = TaskDialogButton.Cancel;
            foreach (var b in page.Buttons)
            {
                var btn = new Button { Text = b.Text, Enabled = b.Enabled, AutoSize = true, MinimumSize = new Size(80, 0) };
                btn.Click += (_, _) =>
                {
                    result = b;
                    // A button that does not allow closing still records itself as the result, but
                    // the dialog stays open.
                    if (b.AllowCloseDialog) { f.DialogResult = DialogResult.OK; f.Close(); }
                };
                row.Controls.Add(btn);
                // Enter goes to the page's DefaultButton; with none set, the first button becomes
                // the accept button.
                if (b == page.DefaultButton || (page.DefaultButton == null && f.AcceptButton == null)) f.AcceptButton = btn;
                // Escape maps to the button that is the shared Cancel instance.
                if (b == TaskDialogButton.Cancel) f.CancelButton = btn;
            }
            panel.Controls.Add(row);
            f.Controls.Add(panel);
            // Closing the window any other way answers Cancel.
            if (f.ShowDialog(owner) != DialogResult.OK) return TaskDialogButton.Cancel;
            // Radio states reach the page only after a button close; any other close leaves them
            // as they were.
            foreach (var (box, item) in radios) item.Checked = box.Checked;
            return result;
        }
    }
}
