using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SysaBex.Helpers;
using SysaBex.Models;

namespace QSLPrint;

/// <summary>
/// The set of QSLs to print. Kept under AppData like any other data file.
/// </summary>
public sealed class WorkList
{
    public static string FilePath => Path.Combine(Places.AppData, "qsos.json");

    public List<Entry> Entries { get; private set; } = new();

    /// <summary>Non-empty when the saved list had to be set aside because it would not load.</summary>
    public string Problem { get; private set; } = "";

    // An unreadable list that could not be set aside at load: where it goes before a save replaces it.
    private string? _aside;

    public void Load()
    {
        // Reset first, so a load that fails leaves an empty list rather than the previous one.
        Entries = new List<Entry>();
        Problem = "";
        _aside = null;
        if (!File.Exists(FilePath)) return;
        try
        {
            // A file holding only JSON null deserializes to null, which becomes an empty list.
            Entries = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new();
            // Drop any entries without a QSO.
            Entries.RemoveAll(e => e?.Qso == null);

            // Normalize the codes of every QSO, and re-save once if any of them changed.
            int changedCount = Entries.Count(e => Normalize(e.Qso));
            // Re-save only when a code changed, so an already clean list never rewrites the file
            // or its .bak.
            if (changedCount > 0)
            {
                Save();   // Save() also writes a .bak of whatever is already on disk
            }
        }
        catch (Exception x)
        {
            // Set it aside rather than starting over, so nothing already printed or imported is lost.
            var bad = Path.Combine(Places.AppData, $"qsos.broken-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            try { File.Move(FilePath, bad); } catch { _aside = bad; }
            Problem = $"The working list could not be read ({x.Message}). " + (_aside == null
                ? $"It was set aside as {Path.GetFileName(bad)}."
                : $"It could not be set aside yet; it stays as it is until the list is saved, then as {Path.GetFileName(bad)}.");
            AppLogger.App.Exception("Reading " + FilePath, x);
        }
    }

    /// <summary>
    /// Write to a temp file and rename it over the real one, so a crash mid-write cannot leave a
    /// truncated file behind. The previous version is copied to .bak first as well.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Places.AppData);
            var tmp = FilePath + ".tmp";
            // Writing the temp file first means a serialization or write failure leaves the real
            // file untouched.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(Entries, Formatting.Indented));
            // The unreadable list goes aside before anything replaces it; while it cannot, nothing is saved.
            if (_aside != null) { File.Move(FilePath, _aside, true); _aside = null; }
            if (File.Exists(FilePath))
            {
                // Copied before the move so .bak holds the version being replaced.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
            }
            File.Move(tmp, FilePath, true);
        }
        catch (Exception x)
        {
            // Failures are logged, not thrown, so callers such as MarkSent carry on.
            AppLogger.App.Exception("Saving " + FilePath, x);
        }
    }

    /// <summary>
    /// Duplicates are spotted by something more than the callsign - the same callsign worked twice is
    /// two QSOs - so use date, time and band/mode as well.
    /// </summary>
    public static string Key(QsoRecord r) =>
        string.Join("|", (r.Callsign ?? "").Trim().ToUpperInvariant(), (r.Date ?? "").Trim(),
            new string((r.Time ?? "").Where(char.IsDigit).ToArray()) is { Length: > 4 } t
                ? t[..4] : new string((r.Time ?? "").Where(char.IsDigit).ToArray()),
            (r.Band ?? "").Trim().ToUpperInvariant(), (r.Mode ?? "").Trim().ToUpperInvariant());

    public sealed record ImportResult(string File, int Added, int Duplicates, string Error);

    /// <summary>Add a log's contacts to the list, skipping any already there.</summary>
    public ImportResult Import(string path)
    {
        var name = Path.GetFileName(path);
        List<QsoRecord> recs;
        try { recs = AdifHelper.Import(File.ReadAllText(path)); }
        catch (Exception x)
        {
            AppLogger.App.Exception("ADIF import " + path, x);
            return new(name, 0, 0, x.Message);
        }
        // An empty parse is reported as an error rather than as zero added.
        if (recs.Count == 0) return new(name, 0, 0, "no QSOs found - is this an ADIF file?");

        // Time keeps only its first four digits, so "12:34:56" and "1234" give the same key.
        var have = new HashSet<string>(Entries.Select(e => Key(e.Qso)));
        int added = 0, dup = 0;
        foreach (var q in recs)
        {
            // Add returns false for a key already seen, which catches repeats within the same file
            // as well as ones already in the list.
            if (!have.Add(Key(q))) { dup++; continue; }
            Normalize(q);
            Entries.Add(new Entry { Qso = q, Source = name });
            added++;
        }
        AppLogger.App.Info($"Imported {name}: {added} new, {dup} already in the list");
        return new(name, added, dup, "");
    }

    /// <summary>
    /// Normalize the QSL confirmation codes and the sent/received-via codes. Returns whether the
    /// QSO actually changed, so the caller can re-save the list once.
    /// </summary>
    public static bool Normalize(QsoRecord r)
    {
        bool changed = false;
        // A null field counts as "", so only a code that really differs sets changed.
        string Confirm(string? v) { var code = AdifHelper.ConfirmCode(v); if (code != (v??"")) changed = true; return code; }
        string Via(string? v) { var code = AdifHelper.ViaCode(v); if (code != (v??"")) changed = true; return code; }
        r.QslSent       = Confirm(r.QslSent);
        r.QslReceived   = Confirm(r.QslReceived);
        r.LotwSent      = Confirm(r.LotwSent);
        r.LotwReceived  = Confirm(r.LotwReceived);
        r.EqslSent      = Confirm(r.EqslSent);
        r.EqslReceived  = Confirm(r.EqslReceived);
        r.QslSentVia    = Via(r.QslSentVia);
        r.QslReceivedVia= Via(r.QslReceivedVia);
        return changed;
    }

    /// <summary>
    /// Only "Y" or "YES", ignoring case and surrounding spaces.
    /// </summary>
    public static bool IsSent(QsoRecord r) =>
        (r.QslSent ?? "").Trim().ToUpperInvariant() is "Y" or "YES";

    /// <summary>
    /// Mark what has just been printed as sent, with the date and how they went.
    /// </summary>
    public void MarkSent(IEnumerable<QsoRecord> printed, string date, string via)
    {
        // Entries are matched through QsoRecord's own equality.
        var set = new HashSet<QsoRecord>(printed);
        if (string.IsNullOrEmpty(date)) date = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var e in Entries.Where(e => set.Contains(e.Qso)))
        {
            e.Qso.QslSent = "Y";
            e.Qso.QslSentDate = date;
            // An empty via keeps whatever sent-via code was already there.
            if (!string.IsNullOrEmpty(via)) e.Qso.QslSentVia = AdifHelper.ViaCode(via);
            e.Printed = true;
        }
        Save();
    }

    /// <summary>The QSLs in ADIF, for exporting after a run.</summary>
    public static string ToAdif(IEnumerable<QsoRecord> recs, string fallbackCall)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("QSLPrint ADIF Export");
        // Tag lengths count characters: "3.1.5" is 5, and "yyyyMMdd HHmmss" is 15.
        sb.AppendLine($"<ADIF_VER:5>3.1.5");
        sb.AppendLine($"<CREATED_TIMESTAMP:15>{DateTime.UtcNow.ToString("yyyyMMdd HHmmss", System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine(SysaBex.Helpers.Branding.AdifProgramIdTag);
        sb.AppendLine("<EOH>");
        sb.AppendLine();
        foreach (QsoRecord r in recs)
            sb.AppendLine(AdifHelper.ExportSingle(r, string.IsNullOrWhiteSpace(r.MyCallsign) ? fallbackCall : r.MyCallsign));
        return sb.ToString();
    }
}
