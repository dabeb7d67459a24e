using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using SysaBex.Models;

namespace SysaBex.Helpers
{
    // SKELETON - to be filled.
    public sealed class QslLabelUnit
    {
        public List<QsoRecord> Qsos { get; } = new();
    }

    public static class QslLabelPrinter
    {
        public static readonly (string, string)[] AvailableTokens = { ("{CALL}", "Callsign") };
        public static readonly string[] DateFormats = { "" };

        public static string Fill(string text, QsoRecord qso, AppSettings s, string? dateFormat = null) => throw new System.NotImplementedException();
        public static List<QslLabelUnit> BuildLabelUnits(IEnumerable<QsoRecord> records, QslLabelTemplate t) => throw new System.NotImplementedException();
        /// Draws one label with its top-left corner at the origin; g.PageUnit must be millimetres.
        public static void DrawLabel(Graphics g, QslLabelTemplate t, QslLabelUnit? unit, AppSettings s, float wmm, float hmm) => throw new System.NotImplementedException();
        public static Bitmap RenderPreview(QslLabelTemplate t, QslLabelUnit? unit, AppSettings s, int dpi, PrinterEdges? edges = null) => throw new System.NotImplementedException();
        public static int Print(QslLabelTemplate t, IReadOnlyList<QslLabelUnit> units, AppSettings s, string printerName) => throw new System.NotImplementedException();
        internal static PrintDocument NewDocument(string printerName, string documentName, string paperName, string paperSource,
                                                  string mediaTypeName, string devModeBase64, string devModePrinter) => throw new System.NotImplementedException();
    }
}
