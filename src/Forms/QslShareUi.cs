using System.Drawing;
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// The dialogs around <see cref="QslShare" />: the export button's two choices,
/// the bulk-export folder dialog and the import file dialog. The batch operations
/// and their messages live in QslShare; what stays here needs a form.
/// </summary>
internal static class QslShareUi
{
    /// <summary>
    /// The export button: a two-item menu under it, to export either the current
    /// template or all templates of the kind.
    /// </summary>
    public static void ShowExportMenu(Button button, Action exportThis, string kind)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Export this " + QslShare.Noun(kind) + " template…",
            null, (_, _) => exportThis());
        menu.Items.Add("Export all " + QslShare.Noun(kind) + " templates…",
            null, (_, _) => ExportAll(button.FindForm()!, kind));
        // dispose the menu only after the click that closed it has been handled
        menu.Closed += (_, _) => button.BeginInvoke(menu.Dispose);
        menu.Show(button, new Point(0, button.Height));
    }

    /// <summary>
    /// Save-file dialog → one template as <see cref="QslShare.ForExport" /> writes it. True when the
    /// file was written; a failed write is shown, a cancel says nothing.
    /// </summary>
    public static bool ExportOne(IWin32Window owner, object template, string kind, string name)
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Export " + QslShare.Noun(kind) + " template",
            Filter = "JSON (*.json)|*.json",
            FileName = QslShare.FileName(kind, name),
            InitialDirectory = ExportFolders.Ensure(ExportTopic.QslTemplates, kind),
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;

        try
        {
            var env = QslShare.ForExport(template, kind);
            File.WriteAllText(dlg.FileName, env.ToString(Newtonsoft.Json.Formatting.Indented));
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Write every <paramref name="kind"/> template into one folder the user
    /// picks. Offers to overwrite anything already there.
    /// </summary>
    public static void ExportAll(IWin32Window owner, string kind)
    {
        string noun = QslShare.Noun(kind);
        string start = ExportFolders.Ensure(ExportTopic.QslTemplates, kind);
        using var dlg = new FolderBrowserDialog
        {
            Description = "Export all " + noun + " templates to this folder",
            UseDescriptionForTitle = true,
            InitialDirectory = start,
            SelectedPath = start
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;

        try
        {
            var all = QslShare.AllForExport(kind);
            // Counts only the files that would be replaced, e.g. "3 of the 12 files".
            int existing = all.Count(f => File.Exists(Path.Combine(dlg.SelectedPath, f.FileName)));
            if (existing > 0
                && MessageBox.Show(owner,
                        $"{existing} of the {all.Count} files are already in that folder. Overwrite them?",
                        "Export all " + noun + " templates", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // A failed write stops the loop; files already written stay, and the error goes to the
            // message below.
            foreach (var f in all)
                File.WriteAllText(Path.Combine(dlg.SelectedPath, f.FileName), f.Json);
            // Logged only after every file was written.
            AppLogger.App.Info($"Exported {all.Count} QSL {noun} templates to {dlg.SelectedPath}");

            if (MessageBox.Show(owner,
                    $"Exported {all.Count} {noun} templates to:\n{dlg.SelectedPath}\n\nOpen the folder?",
                    "Export all " + noun + " templates", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes)
                System.Diagnostics.Process.Start("explorer.exe", dlg.SelectedPath);
        }
        catch (Exception ex)
        {
            // Also covers failures from AllForExport and the existence checks.
            MessageBox.Show(owner, ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Open-file dialog → <see cref="QslShare.Import" /> → the summary as a message,
    /// with a warning icon when nothing was usable. Null when the user cancelled.
    /// </summary>
    public static QslShare.ImportResult? Import(IWin32Window owner, string kind)
    {
        string noun = QslShare.Noun(kind);
        using var dlg = new OpenFileDialog
        {
            Title = "Import " + noun + " templates",
            Multiselect = true,
            Filter = "QSL " + noun + " templates (*.json)|*.json|All files (*.*)|*.*",
            // where templates are exported to, so a round trip needs no hunting around
            InitialDirectory = ExportFolders.Ensure(ExportTopic.QslTemplates, kind)
        };
        // Null means cancelled, which callers can tell apart from an import that found nothing.
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;

        var r = QslShare.Import(dlg.FileNames, kind);
        MessageBox.Show(owner, QslShare.Describe(r, kind), "Import " + noun + " templates",
            MessageBoxButtons.OK, r.Total == 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        return r;
    }
}
