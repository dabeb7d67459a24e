/*
 * Adds Ctrl+Shift+click range selection to a DataGridView that keeps rows selected before the
 * click. SelectionChanged keeps a snapshot of the selected rows. A left click without Shift
 * records the anchor row. A Ctrl+Shift click selects the snapshot plus every row between the
 * anchor and the clicked row.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SysaBex.Helpers;

public static class GridRangeSelect
{
    /// <summary>
    /// One State per grid, held weakly, so a repeated Attach adds no second set of handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, State> States = new();

    private sealed class State
    {
        public bool Applying;
        public int Anchor = -1;
        public HashSet<int> Before = new();
    }

    private static bool CtrlShift => (Control.ModifierKeys & (Keys.Control | Keys.Shift)) == (Keys.Control | Keys.Shift);

    public static void Attach(DataGridView grid)
    {
        if (States.TryGetValue(grid, out _)) return;
        var st = new State();
        States.Add(grid, st);

        grid.SelectionChanged += (_, _) =>
        {
            // No snapshot is taken while Ctrl+Shift is held, so the grid's own reaction to the
            // click cannot replace the rows to keep.
            if (st.Applying || CtrlShift) return;
            st.Before = Selected(grid);
        };

        grid.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var hit = grid.HitTest(e.X, e.Y);
            int row = hit.RowIndex;
            if (row < 0 || hit.Type != DataGridViewHitTestType.Cell) return;

            if ((Control.ModifierKeys & Keys.Shift) == 0)
            {
                // Plain click (or Ctrl+click): grid's own action stands; remember the origin.
                st.Anchor = row;
                return;
            }
            // Shift alone returns here and leaves the grid's own range selection.
            if (!CtrlShift || st.Anchor < 0 || st.Anchor >= grid.RowCount) return;

            // Example: Before {2}, anchor 5, click on row 3 gives target {2,3,4,5}.
            var target = new HashSet<int>(st.Before);
            int from = System.Math.Min(st.Anchor, row), to = System.Math.Max(st.Anchor, row);
            for (int i = from; i <= to; i++) target.Add(i);

            // While Applying is set, SelectionChanged leaves Before alone during these row
            // changes.
            st.Applying = true;
            try
            {
                foreach (DataGridViewRow r in grid.SelectedRows)
                    if (!target.Contains(r.Index)) r.Selected = false;
                foreach (int i in target)
                    if (i < grid.RowCount && !grid.Rows[i].Selected) grid.Rows[i].Selected = true;
            }
            finally
            {
                st.Applying = false;
            }
            st.Before = target;
        };
    }

    private static HashSet<int> Selected(DataGridView grid)
    {
        var set = new HashSet<int>();
        foreach (DataGridViewRow r in grid.SelectedRows) set.Add(r.Index);
        return set;
    }
}
