using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SysaBex.Helpers
{
    /// <summary>
    /// Help > Check for updates and the start-up check: asks the update site for the newest
    /// release and offers it when it is newer than this build.
    /// </summary>
    public static class Updater
    {
        private const string Caption = "Check for updates";

        /// <summary>
        /// A manual check always answers; an automatic one speaks only of a newer release that was
        /// not skipped, and puts a failure in the log.
        /// </summary>
        public static async Task CheckAsync(Form owner, AppSettings settings, bool manual)
        {
            string local = QSLPrint.MainForm.Version;
            var (release, reason) = await UpdateCheck.FetchAsync();
            // The window may have been closed while the site was asked.
            if (owner.IsDisposed)
                return;

            if (release == null)
            {
                if (manual)
                    MessageBox.Show(owner, "Could not check for updates: " + reason, Caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    AppLogger.App.Warn("Update check: " + reason);
                return;
            }

            if (!UpdateCheck.IsNewer(local, release.Version))
            {
                if (manual)
                    MessageBox.Show(owner, UpdateCheck.UpToDateText(local), Caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A skipped version is passed over only by the start-up check; asking by hand still
            // shows it.
            if (!manual && UpdateCheck.IsSkipped(settings.Get("update", "skip_version"), release.Version))
                return;

            var download = new TaskDialogButton("Download");
            var skip = new TaskDialogButton("Skip this version");
            var later = new TaskDialogButton("Later");
            var page = new TaskDialogPage
            {
                Caption = Caption, Text = UpdateCheck.Text(release, local), Icon = TaskDialogIcon.Information,
                Buttons = { download, skip, later }, DefaultButton = download,
            };
            var res = TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner);
            if (res == download)
            {
                // UseShellExecute opens the page in the default browser; where there is none the
                // failure is only logged.
                string url = UpdateCheck.DownloadUrl(release);
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { AppLogger.App.Exception("Open the download page " + url, ex); }
            }
            else if (res == skip)
            {
                settings.Set("update", "skip_version", release.Version);
                settings.Save();
            }
        }
    }
}
