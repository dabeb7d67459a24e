using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SysaBex.Models;

namespace SysaBex.Helpers
{
    // The QSOs that go on one label: one callsign and QSL manager, at most MaxRowsPerLabel of them.
    public sealed class QslLabelUnit
    {
        public List<QsoRecord> Qsos { get; set; } = new();
    }

    /// <summary>
    /// Fills, draws and prints QSL labels. A label is drawn in millimetres with its top-left corner
    /// at the origin; the roll printer, the sheet printer and the previews place it.
    /// </summary>
    public static class QslLabelPrinter
    {
        // The tokens a text may hold, for the editors' menus and lists.
        public static readonly (string Token, string Description)[] AvailableTokens =
        {
            ("{CALL}", "Callsign"),
            ("{QSL_VIA}", "QSL manager"),
            ("{QSL_VIA_TAG}", "\" via MANAGER\" when there is a QSL manager, else nothing"),
            ("{DATE}", "QSO date"),
            ("{TIME}", "QSO time (UTC)"),
            ("{BAND}", "Band"),
            ("{MODE}", "Mode"),
            ("{FREQ}", "Frequency (MHz)"),
            ("{RST_SENT}", "RST sent"),
            ("{RST_RCVD}", "RST received"),
            ("{NAME}", "Name"),
            ("{COUNTRY}", "Country"),
            ("{SATELLITE}", "Satellite"),
            ("{MY_CALL}", "My callsign"),
            ("{MY_OPERATOR}", "My operator"),
            ("{MY_LOCATOR}", "My locator"),
            ("{MY_LOCATION}", "My location"),
        };

        // How {DATE} may be printed; "" prints the date as logged (yyyy-MM-dd).
        public static readonly string[] DateFormats =
            { "", "dd-MM-yyyy", "dd.MM.yyyy", "dd/MM/yyyy", "MM/dd/yyyy", "yyyy/MM/dd", "dd MMM yyyy", "dd-MMM-yy" };

        // Braces round capitals; only the names above count as tokens, anything else stays as typed.
        private static readonly Regex TokenRx = new(@"\{[A-Z_]+\}");

        // What a label with no QSOs shows, so the design can be judged before anything is selected.
        private static readonly QsoRecord Sample = new()
        {
            Callsign = "CALL", Date = "2026-01-01", Time = "12:00:00", Band = "20m", Mode = "SSB",
            Frequency = "14.250", Name = "Name", Country = "Country",
        };

        /// <summary>
        /// The text with its tokens filled from the QSO. A line whose tokens all come out empty is
        /// left out, so a text made only of empty tokens gives "". Lines without tokens stay.
        /// </summary>
        public static string Fill(string text, QsoRecord qso, AppSettings s, string? dateFormat = null)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var nl = text.Contains("\r\n") ? "\r\n" : "\n";
            var kept = new List<string>();
            foreach (var line in text.Split(new[] { nl }, StringSplitOptions.None))
            {
                bool any = false, filled = false;
                var done = TokenRx.Replace(line, m =>
                {
                    var v = Value(m.Value, qso, s, dateFormat);
                    if (v == null) return m.Value;
                    any = true;
                    if (v.Length > 0) filled = true;
                    return v;
                });
                if (any && !filled) continue;
                kept.Add(done);
            }
            return string.Join(nl, kept);
        }

        // One token's value, or null when the name is no token of ours.
        private static string? Value(string token, QsoRecord q, AppSettings s, string? dateFormat)
        {
            // The station's own fields fall back on the settings when the log left them out.
            static string Or(string? logged, string? station) =>
                string.IsNullOrWhiteSpace(logged) ? (station ?? "").Trim() : logged!.Trim();
            var v = token switch
            {
                "{CALL}" => q.Callsign,
                "{QSL_VIA}" => q.QslVia,
                "{QSL_VIA_TAG}" => string.IsNullOrWhiteSpace(q.QslVia) ? "" : " via " + q.QslVia.Trim(),
                "{DATE}" => FormatDate(q.Date, dateFormat),
                "{TIME}" => ShortTime(q.Time),
                "{BAND}" => q.Band,
                // ADIF files FT4 and the like under MFSK; the submode is what was worked.
                "{MODE}" => string.IsNullOrWhiteSpace(q.Submode) ? q.Mode : q.Submode,
                "{FREQ}" => q.Frequency,
                "{RST_SENT}" => q.Sent,
                "{RST_RCVD}" => q.Received,
                "{NAME}" => q.Name,
                "{COUNTRY}" => q.Country,
                "{SATELLITE}" => q.Satellite,
                "{MY_CALL}" => Or(q.MyCallsign, s.StationCallsign),
                "{MY_OPERATOR}" => Or(q.MyOperator, s.StationOperator),
                "{MY_LOCATOR}" => Or(q.MyLocator, s.StationLocator),
                "{MY_LOCATION}" => Or(q.MyLocation, s.StationLocation),
                _ => null
            };
            // The tag keeps its leading blank; every other value is trimmed.
            return v == null ? null : token == "{QSL_VIA_TAG}" ? v : v.Trim();
        }

        // The date is logged as yyyy-MM-dd; one that does not read that way is printed as logged.
        private static string FormatDate(string? date, string? format)
        {
            date = (date ?? "").Trim();
            if (string.IsNullOrEmpty(format)) return date;
            return DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.ToString(format, CultureInfo.InvariantCulture) : date;
        }

        // "14:07:00" prints as "14:07": a QSL gives the minute.
        private static string ShortTime(string? time)
        {
            time = (time ?? "").Trim();
            return time.Length > 5 && time[2] == ':' && time[5] == ':' ? time.Substring(0, 5) : time;
        }

        /// <summary>Labels grouped as the cards are: one callsign and manager per label, spilling
        /// onto the next label past MaxRowsPerLabel.</summary>
        public static List<QslLabelUnit> BuildLabelUnits(IEnumerable<QsoRecord> records, QslLabelTemplate t) =>
            QslCardPrinter.BuildCards(records, t.MaxRowsPerLabel)
                .Select(c => new QslLabelUnit { Qsos = c })
                .ToList();

        // A header or footer line laid out: its text, font, left edge and height.
        private sealed class Laid
        {
            public string Text = "";
            public Font Font = null!;
            public float X, H;
        }

        // The line height of a font in millimetres, from its own metrics.
        private static float LineHeight(Font f)
        {
            var fam = f.FontFamily;
            float em = fam.GetEmHeight(f.Style);
            float mm = f.SizeInPoints / 72f * 25.4f;
            return em > 0 ? mm * fam.GetLineSpacing(f.Style) / em : mm * 1.2f;
        }

        // Lays out the header or footer lines that have something to print.
        private static List<Laid> Lay(QslLabelTemplate t, IEnumerable<QslLabelLine>? lines, QsoRecord head,
                                      AppSettings s, float x0, float iw)
        {
            var laid = new List<Laid>();
            foreach (var line in lines ?? Enumerable.Empty<QslLabelLine>())
            {
                var text = Fill(line.Text ?? "", head, s);
                if (text.Length == 0) continue;
                float size = (line.Text ?? "").Contains("{CALL}") ? t.CallSize : line.Size > 0 ? line.Size : t.BaseSize;
                var style = line.Bold ? FontStyle.Bold : FontStyle.Regular;
                var font = QslCardPrinter.MakeFont(t.FontFamily, size, style);
                var w = QslCardPrinter.TextWidth(text, font);
                // A long call with a manager would run off the label: the line shrinks to fit.
                if (w > iw && w > 0)
                {
                    font.Dispose();
                    font = QslCardPrinter.MakeFont(t.FontFamily, size * iw / w, style);
                    w = QslCardPrinter.TextWidth(text, font);
                }
                float x = line.Align switch
                {
                    CardHAlign.Center => x0 + (iw - w) / 2f,
                    CardHAlign.Right => x0 + iw - w,
                    _ => x0
                };
                int rows = text.Split('\n').Length;
                laid.Add(new Laid { Text = text, Font = font, X = x, H = LineHeight(font) * rows });
            }
            return laid;
        }

        /// Draws one label with its top-left corner at the origin; g.PageUnit must be millimetres.
        public static void DrawLabel(Graphics g, QslLabelTemplate t, QslLabelUnit? unit, AppSettings s, float wmm, float hmm)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            int max = Math.Max(1, t.MaxRowsPerLabel);
            // With no QSOs every row shows the sample, so the table's full height can be judged.
            var qsos = unit is { Qsos.Count: > 0 } ? unit.Qsos.Take(max).ToList() : Enumerable.Repeat(Sample, max).ToList();
            var head = qsos[0];
            float x0 = t.MarginXmm, iw = Math.Max(1f, wmm - 2 * t.MarginXmm), x1 = x0 + iw;
            float y = t.MarginYmm;
            using var pen = new Pen(Color.Black, 0.15f);

            var header = Lay(t, t.HeaderLines, head, s, x0, iw);
            foreach (var l in header)
            {
                QslCardPrinter.DrawText(g, l.Text, l.Font, l.X, y);
                y += l.H;
                l.Font.Dispose();
            }

            var cols = t.Columns ?? new List<QslColumn>();
            if (cols.Count > 0)
            {
                if (header.Count > 0) y += 0.5f;
                using var font = QslCardPrinter.MakeFont(t.FontFamily, t.BaseSize, FontStyle.Regular);
                using var bold = QslCardPrinter.MakeFont(t.FontFamily, t.BaseSize, FontStyle.Bold);
                // Borders get a little air above and below the text; the columns keep a gap either side.
                float padY = t.TableBorder == QslTableBorder.None ? 0f : 0.3f, padX = 0.4f;
                float rowH = LineHeight(font) + 2 * padY;
                // Widths are relative: the columns share the room between the margins.
                int total = cols.Sum(c => Math.Max(1, c.Width));
                var xs = new float[cols.Count + 1];
                xs[0] = x0;
                for (int i = 0; i < cols.Count; i++) xs[i + 1] = xs[i] + iw * Math.Max(1, cols[i].Width) / total;
                float top = y;

                void Row(Func<QslColumn, string> text, Font f)
                {
                    for (int i = 0; i < cols.Count; i++)
                    {
                        // What is too long for its cell is cut short, so a column never runs into the next.
                        var cell = text(cols[i]);
                        float room = xs[i + 1] - xs[i] - 2 * padX;
                        while (cell.Length > 0 && QslCardPrinter.TextWidth(cell, f) > room) cell = cell.Substring(0, cell.Length - 1);
                        QslCardPrinter.DrawText(g, cell, f, xs[i] + padX, y + padY);
                    }
                    y += rowH;
                }

                if (cols.Any(c => !string.IsNullOrWhiteSpace(c.Header)))
                {
                    Row(c => c.Header ?? "", bold);
                    if (t.HeaderRule || t.TableBorder == QslTableBorder.Grid) g.DrawLine(pen, x0, y, x1, y);
                }
                foreach (var q in qsos)
                {
                    Row(c => Fill(c.Token ?? "", q, s), font);
                    if (t.TableBorder != QslTableBorder.None) g.DrawLine(pen, x0, y, x1, y);
                }
                if (t.TableBorder == QslTableBorder.Grid)
                {
                    g.DrawRectangle(pen, x0, top, iw, y - top);
                    for (int i = 1; i < cols.Count; i++) g.DrawLine(pen, xs[i], top, xs[i], y);
                }
            }

            // The footer stands on the bottom margin.
            var footer = Lay(t, t.FooterLines, head, s, x0, iw);
            float fy = hmm - t.MarginYmm - footer.Sum(l => l.H);
            foreach (var l in footer)
            {
                QslCardPrinter.DrawText(g, l.Text, l.Font, l.X, fy);
                fy += l.H;
                l.Font.Dispose();
            }

            QslCardPrinter.DrawMaskMarks(g, t.MaskMarks, head, s, t.FontFamily, t.BaseSize);
        }

        /// <summary>
        /// One label at true size, as it leaves the printer (turned when Rotate90), with the strips
        /// the printer cannot reach shaded red.
        /// </summary>
        public static Bitmap RenderPreview(QslLabelTemplate t, QslLabelUnit? unit, AppSettings s, int dpi, PrinterEdges? edges = null)
        {
            float w = Math.Max(1f, t.WidthMm), h = Math.Max(1f, t.HeightMm);
            float pw = t.Rotate90 ? h : w, ph = t.Rotate90 ? w : h;
            var bmp = new Bitmap(Math.Max(1, (int)Math.Round(pw / 25.4 * dpi)), Math.Max(1, (int)Math.Round(ph / 25.4 * dpi)));
            bmp.SetResolution(dpi, dpi);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.PageUnit = GraphicsUnit.Millimeter;
            var st = g.Save();
            QslCardPrinter.ApplyRotation(g, t.Rotate90 ? 90 : 0, w, h);
            DrawLabel(g, t, unit, s, w, h);
            g.Restore(st);
            // The edges are the page's, and the picture is the page: they need no turning.
            if (edges is { Any: true })
                QslCardPrinter.DrawDeadStrips(g, edges.Left, edges.Top, edges.Right, edges.Bottom, pw, ph);
            return bmp;
        }

        /// <summary>Prints one label per page on a roll printer, in one job; returns the pages printed.</summary>
        public static int Print(QslLabelTemplate t, IReadOnlyList<QslLabelUnit> units, AppSettings s, string printerName)
        {
            if (units.Count == 0) return 0;
            using var doc = NewDocument(printerName, "QSLPrint QSL labels", t.PaperName, t.PaperSource,
                                        t.MediaTypeName, t.DevModeBase64, t.DevModePrinter);
            int idx = 0;
            doc.PrintPage += (_, e) =>
            {
                var g = e.Graphics!;
                // Mono hands every page the same Graphics, still holding the last page's turn.
                g.ResetTransform();
                g.PageUnit = GraphicsUnit.Millimeter;
                // Offset first, then the turn, as for the cards: the offset moves the label in page millimetres.
                if (t.CalXmm != 0 || t.CalYmm != 0) g.TranslateTransform(t.CalXmm, t.CalYmm);
                QslCardPrinter.ApplyRotation(g, t.Rotate90 ? 90 : 0, t.WidthMm, t.HeightMm);
                DrawLabel(g, t, units[idx], s, t.WidthMm, t.HeightMm);
                idx++;
                e.HasMorePages = idx < units.Count;
            };
            AppLogger.QslPrint.Info($"Labels \"{t.Name}\": {units.Count} to '{printerName}', paper '{t.PaperName}', " +
                $"{t.WidthMm:0.#} x {t.HeightMm:0.#} mm{(t.Rotate90 ? " turned 90" : "")}, offset {t.CalXmm:0.#}/{t.CalYmm:0.#} mm");
            try { doc.Print(); }
            catch (Exception ex)
            {
                AppLogger.QslPrint.Exception("Printing labels", ex);
                throw;
            }
            AppLogger.QslPrint.Info($"Labels: {idx} page(s) printed");
            return idx;
        }

        /// <summary>
        /// A job for the printer with its saved driver settings, then paper by name, source and
        /// media on top; portrait, no margins, no progress window. Every turn and shift is the caller's.
        /// </summary>
        internal static PrintDocument NewDocument(string printerName, string documentName, string paperName, string paperSource,
                                                  string mediaTypeName, string devModeBase64, string devModePrinter)
        {
            var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            if (!doc.PrinterSettings.IsValid)
            {
                doc.Dispose();
                throw new InvalidOperationException("Printer '" + printerName + "' is not available.");
            }
            doc.DocumentName = documentName;
            QslCardPrinter.ApplyDevMode(doc, devModeBase64, devModePrinter, printerName);
            ApplyPaper(doc, paperName);
            QslCardPrinter.ApplyPaperSource(doc, paperSource);
            PrinterMedia.Apply(doc, mediaTypeName);
            doc.DefaultPageSettings.Landscape = false;
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            doc.OriginAtMargins = false;
            doc.PrintController = new StandardPrintController();
            return doc;
        }

        // Selects the paper the printer lists under this name; with none, the printer's default stays.
        private static void ApplyPaper(PrintDocument doc, string? paperName)
        {
            if (string.IsNullOrWhiteSpace(paperName)) return;
            try
            {
                foreach (PaperSize ps in doc.PrinterSettings.PaperSizes)
                    if (string.Equals(ps.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                    { doc.DefaultPageSettings.PaperSize = ps; return; }
                AppLogger.QslPrint.Warn($"Paper '{paperName}' is not offered by '{doc.PrinterSettings.PrinterName}'; its default paper is used.");
            }
            catch (Exception ex) { AppLogger.QslPrint.Warn("Paper list unreadable: " + ex.Message); }
        }
    }
}
