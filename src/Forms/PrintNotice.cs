/*
 * Builds a print confirmation text naming the printer and, when given, the paper and source, shows
 * it in an OK/Cancel box, and reports whether OK was chosen.
 */
using System.Windows.Forms;

namespace SysaBex.Forms;

internal static class PrintNotice
{
    public static bool Confirm(IWin32Window? owner, string title,
        string what, string printer, string? paper, string? source, string afterwards)
    {
        var text = new System.Text.StringBuilder();
        text.Append(what).AppendLine().AppendLine();
        text.Append("Printer:   ").AppendLine(printer);
        // Null, empty or whitespace-only paper and source values drop their line entirely.
        if (!string.IsNullOrWhiteSpace(paper))  text.Append("Paper:     ").AppendLine(paper);
        if (!string.IsNullOrWhiteSpace(source)) text.Append("Source:    ").AppendLine(source);
        text.AppendLine();
        text.Append(afterwards);
        // Cancel, or any result other than OK, returns false.
        return MessageBox.Show(owner,
            text.ToString(), title,
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information) == DialogResult.OK;
    }
}
