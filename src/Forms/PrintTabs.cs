using Newtonsoft.Json;
using SysaBex.Helpers;

namespace SysaBex.Forms;

/// <summary>
/// The parts the label and sheet print windows share: the save button of the bottom bar, the
/// group boxes turned into tab pages, and the height those tabs need.
/// </summary>
internal static class PrintTabs
{
    private static readonly Color DirtyColor = Color.Gold;

    /// <summary>The bottom bar's save button; ShowDirty lights it while there is something to save.</summary>
    public static Button SaveButton() => new Button { Text = "Save", Size = new Size(85, 28) };

    public static void ShowDirty(Button b, bool dirty)
    {
        b.BackColor = dirty ? DirtyColor : SystemColors.Control;
        b.UseVisualStyleBackColor = !dirty;
    }

    /// <summary>True when the two serialize differently; a missing saved copy (null b) always differs.</summary>
    public static bool Differs(object a, object? b)
        => b == null || JsonConvert.SerializeObject(a) != JsonConvert.SerializeObject(b);

    /// <summary>
    /// Each frame becomes a tab page of its own, in the given order and before the tabs already
    /// there; the frame fills its page.
    /// </summary>
    public static void FramesFirst(TabControl tabs, params (Control frame, string title)[] frames)
    {
        for (int i = 0; i < frames.Length; i++)
        {
            var (frame, title) = frames[i];
            frame.Parent?.Controls.Remove(frame);
            frame.Dock = DockStyle.Fill;
            var page = new TabPage(title);
            page.Controls.Add(frame);
            tabs.TabPages.Insert(i, page);
        }
    }

    /// <summary>The height the tab control needs to show its tallest page whole.</summary>
    public static int NeededHeight(TabControl tabs)
    {
        int pages = 0;
        foreach (TabPage p in tabs.TabPages) pages = Math.Max(pages, Needed(p));
        // The strip of tab headers and the border around the pages.
        return pages + tabs.Height - tabs.DisplayRectangle.Height + tabs.LogicalToDeviceUnits(4);
    }

    // What a control needs to show all it holds: controls docked at top or bottom add up, a
    // filling one adds what it needs itself, the others need room down to their bottom edge.
    private static int Needed(Control c)
    {
        if (c is ScrollableControl sc && sc.AutoScrollMinSize.Height > 0) return sc.AutoScrollMinSize.Height;
        if (c is ListBox lb) return lb.ItemHeight * 4 + c.LogicalToDeviceUnits(4);
        if (c.Controls.Count == 0) return c.Height;

        int docked = 0, free = 0;
        foreach (Control k in c.Controls)
        {
            if (k.Dock is DockStyle.Top or DockStyle.Bottom) docked += k.Height;
            else if (k.Dock == DockStyle.Fill) docked += Needed(k);
            else free = Math.Max(free, k.Bottom);
        }
        // A group box's frame runs below its last row.
        if (free > 0 && c is GroupBox) free += c.LogicalToDeviceUnits(8);
        return Math.Max(docked + c.Padding.Vertical, free);
    }
}

/// <summary>
/// The rows of an editor's detail panel: MaskMarkListEditor.StackRows' stacking for a plain panel.
/// </summary>
internal static class DetailRows
{
    /// <summary>
    /// Puts the rows under each other, <paramref name="gap"/> logical units apart, each control
    /// centred on the tallest of its row. Returns the bottom of the last row.
    /// </summary>
    public static int Stack(Panel parent, int gap, Control[][] rows)
    {
        int g = parent.LogicalToDeviceUnits(gap);
        int y = g;
        foreach (var row in rows)
        {
            if (row.Length == 0) continue;
            int h = row.Max(c => c.Height);
            foreach (var c in row) c.Top = y + (h - c.Height) / 2;
            y += h + g;
        }
        return y - g;
    }

    /// <summary>The detail panel gets the height its rows need; the list fills what is left.</summary>
    public static void Fit(Panel detail, int height, Control list)
    {
        if (detail.Height != height) detail.Height = height;
        // The list docks last, so it takes the room the docked panels leave.
        list.BringToFront();
    }

    /// <summary>
    /// ColumnEditor's wiring for a detail panel under a list in <paramref name="root"/>: the rows
    /// are stacked again on every resize of the panel, and the panel refitted when the editor's
    /// size, font or handle changes.
    /// </summary>
    public static void Attach(Panel root, Panel detail, int gap, Control[][] rows, Control list)
    {
        bool laying = false;
        int Lay()
        {
            // stacking can raise another layout of the panel; that nested call is ignored
            if (laying) return 0;
            laying = true;
            try { return Stack(detail, gap, rows) + detail.LogicalToDeviceUnits(4); }
            finally { laying = false; }
        }
        void FitNow() => Fit(detail, Lay(), list);
        void FitLater()
        {
            // after the current layout pass, once there is a handle to post to
            if (root.IsHandleCreated) root.BeginInvoke(new Action(FitNow));
            else FitNow();
        }
        detail.Resize += (_, _) => Lay();
        FitNow();
        root.Resize += (_, _) => FitLater();
        root.FontChanged += (_, _) => FitLater();
        root.HandleCreated += (_, _) => FitLater();
    }
}

/// <summary>
/// Mends rows of controls that autoscaling (larger fonts, taller boxes) made run into the row
/// below them.
/// </summary>
internal static class RowSpacing
{
    /// <summary>
    /// In <paramref name="root"/> (and with <paramref name="recurse"/> in its plain panels, group
    /// boxes and tabs), a row that overlaps the one above, or comes closer than
    /// <paramref name="gap"/> logical units, moves down with everything under it; the container
    /// grows by as much. Where nothing overlaps nothing moves.
    /// </summary>
    public static void FixTree(Control root, int gap, bool recurse)
    {
        if (recurse)
            foreach (Control c in root.Controls)
                // Editors of their own (MaskMarkListEditor, the preview) lay themselves out.
                if (c.GetType() == typeof(Panel) || c is GroupBox or TabControl or TabPage)
                    FixTree(c, gap, true);
        if (root is TabControl) return;

        int g = root.LogicalToDeviceUnits(gap);
        var free = root.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.None)
                       .OrderBy(c => c.Top).ToList();
        int shift = 0, rowTop = int.MinValue, rowMinH = 0, above = int.MinValue, rowBottom = int.MinValue;
        foreach (var c in free)
        {
            int top = c.Top;
            // Controls whose tops lie within half the smallest height of the row share it.
            if (top >= rowTop + rowMinH / 2)
            {
                above = rowBottom;
                rowTop = top;
                rowMinH = c.Height;
                rowBottom = int.MinValue;
                if (above != int.MinValue && top + shift < above + g) shift = above + g - top;
            }
            rowMinH = Math.Min(rowMinH, c.Height);
            c.Top = top + shift;
            rowBottom = Math.Max(rowBottom, c.Bottom);
        }
        if (shift > 0 && root.Dock == DockStyle.None && root is not Form) root.Height += shift;
    }
}
