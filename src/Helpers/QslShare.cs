/*
 * Moves QSL label, card and sheet templates between workstations as JSON files. On export,
 * ForExport turns a template into JSON, blanks its printer keys, zeroes its calibration offsets
 * (in the template and in any nested Content object) and stamps a _kind; AllForExport does this
 * for every stored template of one kind and keeps file names distinct. Import parses each file,
 * sorts every object with KindOf and turns those of the window's kind into templates. It adds them
 * to the lists loaded from the three stores, renaming clashes and noting missing fonts, then saves
 * each changed store once. Describe turns the ImportResult into a message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SysaBex.Helpers
{
    // Which printer hardware - not the label. A template saved on one workstation names this PC's
    // printer driver, so handed to another it would not print, and the sized-to-the-paper devmode would
    // print at the wrong size. The size stays - that is the label.
    public static class QslShare
    {
        /// <summary>
        /// These strings are written as _kind and matched by KindOf, so changing one makes older
        /// exported files carry an unknown _kind, which KindOf rejects.
        /// </summary>
        public const string KindLabel = "qsl-label";
        public const string KindCard = "qsl-card";
        public const string KindSheet = "qsl-sheet";

        /// <summary>
        /// Strip sets these to empty strings; a key the object does not have is left absent, not
        /// added.
        /// </summary>
        private static readonly string[] PrinterKeys =
            { "Printer", "PaperSource", "DevModeBase64", "DevModePrinter" };

        // The file as it is written out: kind first so it cannot be opened as the wrong one.
        public static JObject ForExport(object template, string kind)
        {
            // The JSON keys are the template's property names, so the keys Strip looks for must
            // match them exactly, such as Printer and DevModeBase64 on a sheet.
            var jo = JObject.FromObject(template);
            Strip(jo);
            // A sheet nests its label content under Content, so any of these keys there are
            // stripped as well.
            if (jo["Content"] is JObject content) Strip(content);
            jo["_kind"] = kind;
            return jo;
        }

        private static void Strip(JObject jo)
        {
            // Keys are blanked rather than removed, so the exported file still shows the field,
            // with an empty value.
            foreach (var k in PrinterKeys) if (jo[k] != null) jo[k] = "";

            // The offsets were measured on the printer that made them - another printer needs its own.
            if (jo["CalXmm"] != null) jo["CalXmm"] = 0f;
            if (jo["CalYmm"] != null) jo["CalYmm"] = 0f;
        }

        public static string FileName(string kind, string name)
        {
            // Characters not allowed in a file name are dropped, e.g. "A/B" gives "AB"; a null
            // name, or one left empty after trimming, becomes "template".
            var safe = string.Concat((name ?? "").Where(c => !System.IO.Path.GetInvalidFileNameChars().Contains(c))).Trim();
            if (safe.Length == 0) safe = "template";
            // Any kind other than label or card is named as a sheet, e.g. (KindCard, "DX") gives
            // "QSL card - DX.json".
            return (kind == KindLabel ? "QSL label" : kind == KindCard ? "QSL card" : "QSL sheet") + " - " + safe + ".json";
        }

        /// <summary>
        /// An unknown kind matches none of the branches and returns an empty list.
        /// </summary>
        public static List<(string FileName, string Json)> AllForExport(string kind)
        {
            var files = new List<(string, string)>();
            if (kind == KindLabel)
                foreach (var t in QslTemplateStore.Load())
                    files.Add((FileName(KindLabel, t.Name), ForExport(t, KindLabel).ToString(Formatting.Indented)));
            if (kind == KindCard)
                foreach (var t in QslCardStore.Load())
                    files.Add((FileName(KindCard, t.Name), ForExport(t, KindCard).ToString(Formatting.Indented)));
            if (kind == KindSheet)
                foreach (var t in QslSheetStore.Load())
                    files.Add((FileName(KindSheet, t.Name), ForExport(t, KindSheet).ToString(Formatting.Indented)));

            // Two templates with the same name should not collide on one file name.
            var taken = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < files.Count; i++)
            {
                // Each file starts counting at 2, and names are compared ignoring case: a second
                // "QSL label - Home.json" becomes "QSL label - Home (2).json".
                var (f, j) = files[i]; var n = f; int k = 2;
                while (!taken.Add(n)) n = System.IO.Path.GetFileNameWithoutExtension(f) + $" ({k++}).json";
                files[i] = (n, j);
            }
            return files;
        }

        public static string KindOf(JObject jo)
        {
            // Null when the object has no _kind key.
            var k = jo.Value<string>("_kind");
            if (k is KindLabel or KindCard or KindSheet) return k;

            // A _kind that is present but unknown is rejected outright rather than guessed from
            // the shape.
            if (k != null) return null;

            // No _kind (an old file): work it out by the shape it has.
            if (jo["Content"] != null || jo["LabelWmm"] != null || jo["ArticleCode"] != null) return KindSheet;
            if (jo["QsosPerCard"] != null || jo["CenterOnPage"] != null || jo["PleaseCover"] != null || jo["Fields"] != null) return KindCard;
            if (jo["PaperName"] != null || jo["CallSize"] != null || jo["Rotate90"] != null || jo["HeaderLines"] != null) return KindLabel;

            return null;
        }

        public static string Noun(string kind) => kind == KindLabel ? "label" : kind == KindCard ? "card" : "sheet";

        public static string WindowOf(string kind) =>
            kind == KindLabel ? "QSL Labels" : kind == KindCard ? "Pre-Printed QSL Cards" : "QSL Label Sheets";

        /// <summary>
        /// Totals per kind plus the names behind each line of the Describe report; MissingFonts is
        /// sorted and case-insensitive, so each font appears once, alphabetically.
        /// </summary>
        public sealed class ImportResult
        {
            public int Labels, Cards, Sheets;
            public int Total => Labels + Cards + Sheets;
            public readonly List<string> Skipped = new();
            public readonly SortedSet<string> MissingFonts = new(System.StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Renamed = new();
            public readonly List<string> NewLabels = new(), NewCards = new(), NewSheets = new();
        }

        // `kind` is the window's own; a file of another kind is skipped with its name, because dropping
        // a label sheet onto Settings and having nothing happen would look broken.
        public static ImportResult Import(IEnumerable<string> files, string kind)
        {
            var r = new ImportResult();
            // Each store is loaded once; imported templates are appended to these lists, so a
            // later file in the same batch is checked against names imported earlier.
            var labels = QslTemplateStore.Load();
            var cards = QslCardStore.Load();
            var sheets = QslSheetStore.Load();
            var installed = InstalledFonts();

            foreach (var file in files)
            {
                List<JObject> all;
                try
                {
                    var root = JToken.Parse(System.IO.File.ReadAllText(file));
                    // A file may hold one object or an array; array entries that are not objects
                    // are dropped, and any other JSON yields an empty list.
                    all = root is JArray ja ? ja.Children<JObject>().ToList() : (root is JObject jo ? new() { jo } : new List<JObject>());
                }
                catch (System.Exception ex) { r.Skipped.Add(System.IO.Path.GetFileName(file) + ": " + ex.Message); continue; }

                if (all.Count == 0) { r.Skipped.Add(System.IO.Path.GetFileName(file) + ": no template in it"); continue; }

                foreach (var jo in all)
                {
                    try
                    {
                        var k = KindOf(jo);
                        // A recognised kind that is not this window's is skipped with a pointer to
                        // the right window; an unrecognised one falls to the "not a QSL template"
                        // branch.
                        if (k != null && k != kind)
                        {
                            r.Skipped.Add($"{System.IO.Path.GetFileName(file)}: a QSL {Noun(k)} template - import it in the {WindowOf(k)} window");
                            continue;
                        }

                        if (k == KindLabel)
                        {
                            var t = jo.ToObject<QslLabelTemplate>() ?? throw new System.IO.InvalidDataException("unreadable");
                            t.Name = Unique(t.Name, "Imported label", labels.Select(x => x.Name), r);
                            NoteMissingFont(t.FontFamily, installed, r);
                            // Added at once so Unique sees this name when the next object is
                            // checked.
                            labels.Add(t); r.Labels++; r.NewLabels.Add(t.Name);
                        }
                        else if (k == KindCard)
                        {
                            var t = jo.ToObject<QslCardTemplate>() ?? throw new System.IO.InvalidDataException("unreadable");
                            t.Name = Unique(t.Name, "Imported card", cards.Select(x => x.Name), r);
                            NoteMissingFont(t.FontFamily, installed, r);
                            cards.Add(t); r.Cards++; r.NewCards.Add(t.Name);
                        }
                        else if (k == KindSheet)
                        {
                            var t = jo.ToObject<QslSheetTemplate>() ?? throw new System.IO.InvalidDataException("unreadable");
                            t.Name = Unique(t.Name, "Imported sheet", sheets.Select(x => x.Name), r);
                            // A sheet's font lives on its nested Content, which can be null if the
                            // JSON had "Content": null.
                            NoteMissingFont(t.Content?.FontFamily, installed, r);
                            sheets.Add(t); r.Sheets++; r.NewSheets.Add(t.Name);
                        }
                        else r.Skipped.Add(System.IO.Path.GetFileName(file) + ": not a QSL template");
                    }
                    catch (System.Exception ex) { r.Skipped.Add(System.IO.Path.GetFileName(file) + ": " + ex.Message); }
                }
            }

            // Saved once per kind, not once per template, so one broken file does not throw away the others.
            if (r.Labels > 0) QslTemplateStore.Save(labels);
            if (r.Cards > 0) QslCardStore.Save(cards);
            if (r.Sheets > 0) QslSheetStore.Save(sheets);

            AppLogger.App.Info($"QSL templates imported: {r.Labels} labels, {r.Cards} cards, {r.Sheets} sheets; skipped {r.Skipped.Count}");
            return r;
        }

        private static string Unique(string name, string fallback, IEnumerable<string> taken, ImportResult r)
        {
            var set = new System.Collections.Generic.HashSet<string>(taken, System.StringComparer.OrdinalIgnoreCase);
            // Example: taken holds "Home" and "home 2", name " Home " trims to "Home", both "Home"
            // and "Home 2" clash ignoring case, so "Home 3" is returned and "Home -> Home 3"
            // recorded.
            var wanted = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
            var n = wanted; int k = 2;
            while (set.Contains(n)) n = $"{wanted} {k++}";
            if (!n.Equals(wanted)) r.Renamed.Add(wanted + " -> " + n);
            return n;
        }

        private static void NoteMissingFont(string family, System.Collections.Generic.HashSet<string> installed, ImportResult r)
        {
            // If fonts could not be listed, installed is empty and every named font is reported
            // missing.
            if (!string.IsNullOrWhiteSpace(family) && !installed.Contains(family)) r.MissingFonts.Add(family);
        }

        private static System.Collections.Generic.HashSet<string> InstalledFonts()
        {
            try
            {
                using var fonts = new System.Drawing.Text.InstalledFontCollection();
                // Family names are matched ignoring case; any failure listing fonts gives an empty
                // set instead of an exception.
                return new System.Collections.Generic.HashSet<string>(
                    fonts.Families.Select(f => f.Name), System.StringComparer.OrdinalIgnoreCase);
            }
            catch { return new(System.StringComparer.OrdinalIgnoreCase); }
        }

        public static string Describe(ImportResult r, string kind)
        {
            var sb = new StringBuilder();
            // Only the window's kind is ever imported, so Total counts one kind; 1 gives "Imported
            // 1 label template.".
            sb.AppendLine($"Imported {r.Total} {Noun(kind)} template{(r.Total == 1 ? "" : "s")}.");
            if (r.Renamed.Count > 0) sb.AppendLine().AppendLine("Name already taken, imported as:").AppendLine(string.Join(System.Environment.NewLine, r.Renamed.Select(x => "  " + x)));
            if (r.MissingFonts.Count > 0)
                sb.AppendLine().AppendLine("Font not installed on this computer (Windows will use another):").AppendLine("  " + string.Join(", ", r.MissingFonts));
            if (r.Skipped.Count > 0) sb.AppendLine().AppendLine("Skipped:").AppendLine(string.Join(System.Environment.NewLine, r.Skipped.Select(x => "  " + x)));
            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
