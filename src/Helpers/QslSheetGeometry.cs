using System;
using System.Drawing;

namespace SysaBex.Helpers
{
    // The sheet grid, on its own so the editor window and the print code cannot disagree about where
    // a label is. All mm, page origin top-left.
    public static class QslSheetGeometry
    {
        // 0/90/180/270 - the same compass rotation as a label.
        public static int Norm(int deg) => ((deg % 360) + 360) % 360;

        public static float PitchX(QslSheetTemplate t) => t.LabelWmm + t.SpacingXmm;
        public static float PitchY(QslSheetTemplate t) => t.LabelHmm + t.SpacingYmm;
        /// <summary>
        /// Negative counts count as zero, so a bad template gives no cells rather than a negative
        /// count.
        /// </summary>
        public static int CellCount(QslSheetTemplate t) => Math.Max(0, t.Columns) * Math.Max(0, t.Rows);

        // The outermost edges of the grid. Zero cells sizes to nothing.
        public static float UsedWidthMm(QslSheetTemplate t) =>
            t.Columns > 0 ? t.MarginLeftMm + (t.Columns * t.LabelWmm) + ((t.Columns - 1) * t.SpacingXmm) : 0f;

        /// <summary>
        /// With Default20x: 23 + 4 × 39 + 3 × 3 = 188 mm.
        /// </summary>
        public static float UsedHeightMm(QslSheetTemplate t) =>
            t.Rows > 0 ? t.MarginTopMm + (t.Rows * t.LabelHmm) + ((t.Rows - 1) * t.SpacingYmm) : 0f;

        /// <summary>
        /// Negative means the grid runs past that page edge.
        /// </summary>
        public static float RemainderXmm(QslSheetTemplate t) => t.PageWmm - UsedWidthMm(t);
        public static float RemainderYmm(QslSheetTemplate t) => t.PageHmm - UsedHeightMm(t);

        // The printer's clipping, turned into the label's own box: which label goes where on the page
        // depends on how the template is rotated, and clipping is in the feed direction. Worst case over
        // every cell.
        public static (float left, float top, float right, float bottom) WorstLabelUnprintable(
            QslSheetTemplate t, PrinterEdges e)
        {
            // No unprintable edges or no cells: nothing for a label to avoid.
            if (!e.Any || t.Columns <= 0 || t.Rows <= 0) return (0, 0, 0, 0);

            // The printer's edges turned to the feed rotation.
            var (edgeLeft, edgeTop, edgeRight, edgeBottom) = Map(Norm(FeedRotation(t)), e.Left, e.Top, e.Right, e.Bottom);
            float left = 0, top = 0, right = 0, bottom = 0;

            // For each cell, how far the unprintable band on each page edge reaches into it; the
            // largest wins.
            for (int i = 0; i < CellCount(t); i++)
            {
                var c = CellRect(t, i);
                // E.g. a 5 mm left band and a cell at X = 3 mm clip 2 mm of that cell.
                left = Math.Max(left, Math.Max(0, edgeLeft - c.X));
                top = Math.Max(top, Math.Max(0, edgeTop - c.Y));
                right = Math.Max(right, Math.Max(0, (c.X + c.Width) - (t.PageWmm - edgeRight)));
                bottom = Math.Max(bottom, Math.Max(0, (c.Y + c.Height) - (t.PageHmm - edgeBottom)));
            }

            // Back into the label's box - the inverse of the rotation the canvas gets.
            return Map(Norm(t.TextRotation), left, top, right, bottom);
        }

        // The four margins swap among themselves when the box turns.
        private static (float left, float top, float right, float bottom) Map(int rot, float l, float t, float r, float b)
        {
            // At 90, the new left is the old top, and so on round the box.
            switch (rot)
            {
                case 90:  return (t, r, b, l);
                case 180: return (r, b, l, t);
                case 270: return (b, l, t, r);
                default:  return (l, t, r, b);
            }
        }

        // Nothing is crowded or clipped.
        public static bool FitsOnPage(QslSheetTemplate t) => RemainderXmm(t) >= -0.01f && RemainderYmm(t) >= -0.01f;

        // Index is row-major, left to right, top to bottom.
        public static PointF CellOrigin(QslSheetTemplate t, int index)
        {
            // Columns are clamped to at least 1 so the division never divides by zero.
            int cols = Math.Max(1, t.Columns);
            int row = index / cols, col = index % cols;
            return new PointF(t.MarginLeftMm + (col * PitchX(t)), t.MarginTopMm + (row * PitchY(t)));
        }

        public static RectangleF CellRect(QslSheetTemplate t, int index)
        {
            var o = CellOrigin(t, index);
            return new RectangleF(o.X, o.Y, t.LabelWmm, t.LabelHmm);
        }

        // The label box at its rotation - the design size the printer is handed.
        public static SizeF CellDesignSize(QslSheetTemplate t)
        {
            switch (Norm(t.TextRotation))
            {
                case 90:
                // A quarter turn swaps width and height.
                case 270: return new SizeF(t.LabelHmm, t.LabelWmm);
                default: return new SizeF(t.LabelWmm, t.LabelHmm);
            }
        }

        // How the label meets the feed - 90 for landscape paper - with FlipFeed turning it a further 180.
        public static int FeedRotation(QslSheetTemplate t)
        {
            // A page wider than tall is fed turned 90.
            int r = t.PageWmm > t.PageHmm ? 90 : 0;
            return t.FlipFeed ? Norm(r + 180) : r;
        }

        // The footprint in the magazine - the shorter paper edge first.
        public static SizeF Footprint(QslSheetTemplate t) =>
            new SizeF(Math.Min(t.PageWmm, t.PageHmm), Math.Max(t.PageWmm, t.PageHmm));

        // The edge that meets the feed rollers.
        public static float FeedEdgeMm(QslSheetTemplate t) => Math.Min(t.PageWmm, t.PageHmm);

        // The most that fit the paper with the current label and spacing, per axis (0 if one does not at all).
        public static (int columns, int rows) MaxFit(QslSheetTemplate t)
        {
            int Fit(float avail, float label, float pitch)
            {
                if (label <= 0 || avail < label) return 0;
                // E.g. 297 − 18.5 = 278.5 mm, label 49, pitch 52: 1 + floor(229.5 / 52) = 5. The
                // 1e-6 keeps an exact fit from flooring one short; a pitch of zero or less counts
                // one.
                return pitch <= 0 ? 1 : 1 + (int)Math.Floor((avail - label) / pitch + 1e-6);
            }
            return (
                Fit(t.PageWmm - t.MarginLeftMm, t.LabelWmm, PitchX(t)),
                Fit(t.PageHmm - t.MarginTopMm, t.LabelHmm, PitchY(t)));
        }
    }
}
