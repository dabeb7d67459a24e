/*
 * Converts QsoRecord lists to ADIF text and back. Export writes a header and then one block per
 * record from RecordToAdif, which turns modes, reports, regions, confirmation words and reference
 * lists into tags through the small mapping methods here. Import drops the header, splits the text
 * on <EOR> and parses each block with ParseAdifRecord. That parser reads tags in file order, so
 * several fields depend on which tag is allowed to overwrite or fill in another. Every tag seen is
 * also kept in the record's RawFields.
 */
using SysaBex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SysaBex.Helpers;

/// <summary>
/// Maps between the app's QsoRecord fields and ADIF tags in both directions. What export writes
/// under the app's own APP_SYSABEX_ tags, import reads back into the same fields.
/// </summary>
public static class AdifHelper
{
    /// <summary>
    /// Maps the app's mode names onto ADIF mode and submode, keeping a given submode and otherwise
    /// putting the upper-cased mode there: ("FT4", "") gives ("MFSK", "FT4") and ("usb", "") gives
    /// ("SSB", "USB"). CWR and RTTYR drop to the base mode with only the given submode. Unknown
    /// modes pass through trimmed, in their original case.
    /// </summary>
    internal static (string Mode, string Submode) AdifMode(string? mode, string? submode)
    {
        string m = (mode ?? "").Trim();
        string s = (submode ?? "").Trim();
        string up = m.ToUpperInvariant();
        switch (up)
        {
            case "USB":
            case "LSB":
                return ("SSB", s.Length > 0 ? s : up);
            case "CWR": return ("CW", s);
            case "RTTYR": return ("RTTY", s);
            case "FT4":
            case "JS8":
            case "Q65":
            case "FST4W":
            case "FST4":
            case "JTTY":
                return ("MFSK", s.Length > 0 ? s : up);
            case "PSK31":
            case "PSK63":
            case "PSK125":
                return ("PSK", s.Length > 0 ? s : up);
            default:
                return (m, s);
        }
    }

    /// <summary>
    /// Matches a report with a trailing dB figure, such as "59 + 20 dB": two or three digits, a
    /// plus, one or two digits, then "dB", with any spaces around them and in any letter case.
    /// </summary>
    private static readonly Regex RstDbTail = new(@"^\s*(\d{2,3})\s*\+\s*(\d{1,2})\s*dB\s*$",
                                                  RegexOptions.IgnoreCase);

    /// <summary>
    /// Null becomes empty. A match is rebuilt without spaces or the dB suffix ("59 + 20 dB" gives
    /// "59+20"); anything else is returned unchanged.
    /// </summary>
    public static string RstForExport(string? value)
    {
        string v = value ?? "";
        var m = RstDbTail.Match(v);
        return m.Success ? m.Groups[1].Value + "+" + m.Groups[2].Value : v;
    }

    /// <summary>
    /// A single record's block with no file header, always in the Normal format.
    /// </summary>
    public static string ExportSingle(QsoRecord record, string myCallsign)
        => RecordToAdif(record, myCallsign, ExportFormat.Normal);

    /// <summary>
    /// Builds a whole file: the header lines, then the &lt;EOH&gt; marker, then one line per
    /// record.
    /// </summary>
    public static string Export(IEnumerable<QsoRecord> records, string myCallsign,
                                ExportFormat format = ExportFormat.Normal)
    {
        var sb = new StringBuilder();
        // Free text before the first tag; ADIF readers treat it as a header comment.
        sb.AppendLine("QSLPrint ADIF Export");
        // The length is taken from the version string, so changing it keeps the tag length right
        // (5 for "3.1.5").
        const string adifVersion = "3.1.5";
        sb.AppendLine($"<ADIF_VER:{adifVersion.Length}>{adifVersion}");
        // The pattern "yyyyMMdd HHmmss" is 8 + 1 + 6 = 15 characters, which is the length the tag
        // declares, and it is taken in UTC.
        sb.AppendLine($"<CREATED_TIMESTAMP:15>{DateTime.UtcNow.ToString("yyyyMMdd HHmmss", System.Globalization.CultureInfo.InvariantCulture)}");

        // Stamp the program id so other loggers can see which app wrote the file.
        sb.AppendLine(Branding.AdifProgramIdTag);

        // Import looks for this marker and drops everything up to it.
        sb.AppendLine("<EOH>");
        sb.AppendLine();

        foreach (var r in records)
            sb.AppendLine(RecordToAdif(r, myCallsign, format));

        return sb.ToString();
    }

    /// <summary>
    /// Where a station's region goes on export. A recognised subdivision of its DXCC goes in <c>STATE</c>
    /// (as is, when the DXCC has no known subdivision list), a recognised ARRL / RAC section in <c>ARRL_SECT</c>;
    /// whatever fits neither is kept in <c>APP_SYSABEX_STATE</c> / <c>APP_SYSABEX_SECTION</c>.
    /// </summary>
    internal readonly record struct SectionOut(string State, string ArrlSect, string OwnState, string OwnSection);

    /// <summary>
    /// Takes region values that may have been entered in either field and sorts them into standard
    /// and app tags. A state is exported as is when the DXCC has no known subdivision list, in the
    /// exported form when it is recognised, and otherwise only in OwnState.
    /// </summary>
    internal static SectionOut SectionTags(string? dxcc, string? state, string? arrlSect)
    {
        string s = (state ?? "").Trim();
        string a = (arrlSect ?? "").Trim();
        // Only a recognised ARRL / RAC section may go into ARRL_SECT; anything else stays in a and
        // ends up in OwnSection.
        string sect = AdifEnums.IsArrlSection(a) ? a : "";
        // A subdivision left in ARRL_SECT belongs in STATE instead.
        if (sect.Length == 0 && s.Length == 0 && AdifEnums.IsSubdivision(dxcc, a))
        { s = a; a = ""; }
        // For a DXCC with a known list, an unrecognised state such as a typo gives an empty
        // outState, so OwnState below keeps the text instead of losing it.
        string outState = s.Length == 0 ? "" : (!AdifEnums.KnowsSubdivisions(dxcc)) ? s
                         : AdifEnums.IsSubdivision(dxcc, s) ? AdifEnums.ExportSubdivision(dxcc, s) : "";
        // After a subdivision has moved out of ARRL_SECT, a is empty, so nothing is written to
        // APP_SYSABEX_SECTION for it.
        return new(outState, sect,
                   outState.Length == 0 ? s : "",
                   sect.Length == 0 ? a : "");
    }

    /// <summary>My own region flows into <c>MY_ARRL_SECT</c> when it is one.</summary>
    internal static (string ArrlSect, string OwnSection) MySectionTags(string? mySection)
    {
        // Trimmed first; an empty value gives two empty strings, which Emit skips.
        string v = (mySection ?? "").Trim();
        return AdifEnums.IsArrlSection(v) ? (v, "") : ("", v);
    }

    /// <summary>QSL_SENT on the wire is one letter; the app stores the word.</summary>
    public static string ConfirmCode(string? value) => (value ?? "").Trim().ToUpperInvariant() switch
    {
        "" => "N",
        "YES" => "Y",
        "NO" => "N",
        "REQUESTED" => "R",
        "QUEUED" => "Q",
        "INVALID" => "I",
        "VERIFIED" => "V",
        _ => (value ?? "").Trim(),
    };

    /// <summary>QSL_SENT_VIA / QSL_RCVD_VIA on the wire is one letter as well.</summary>
    public static string ViaCode(string? value) => (value ?? "").Trim().ToUpperInvariant() switch
    {
        "BUREAU" => "B",
        "DIRECT" => "D",
        "ELECTRONIC" => "E",
        "MANAGER" => "M",
        _ => (value ?? "").Trim(),
    };

    /// <summary>One record's ADIF block.</summary>
    private static string RecordToAdif(QsoRecord r, string myCallsign, ExportFormat format)
    {
        // Emit and EmitRefs are local functions that all append to this builder, so the tags come
        // out in the order of the calls below.
        var sb = new StringBuilder();
        Emit("CALL", r.Callsign);
        // A stored date with dashes becomes the eight-digit form ADIF uses.
        Emit("QSO_DATE", r.Date.Replace("-", ""));
        // "12:34" becomes "1234" and "12:34:56" becomes "123456"; any spaces are removed as well.
        Emit("TIME_ON", r.Time.Replace(":", "").Replace(" ", ""));
        Emit("BAND", r.Band);
        var (adifMode, adifSubmode) = AdifMode(r.Mode, r.Submode);
        Emit("MODE", adifMode);
        Emit("SUBMODE", adifSubmode);
        Emit("FREQ", r.Frequency);
        Emit("FREQ_RX", r.FrequencyRx);
        Emit("BAND_RX", r.BandRx);
        // Both reports pass through RstForExport so that dB suffixes are folded into the compact
        // form.
        Emit("RST_SENT", RstForExport(r.Sent));
        Emit("RST_RCVD", RstForExport(r.Received));
        Emit("NAME", r.Name);
        Emit("GRIDSQUARE", r.Locator);
        Emit("COMMENT", r.Comment);
        Emit("COUNTRY", r.Country);
        Emit("DXCC", r.Dxcc);
        Emit("CQZ", r.CqZone);
        Emit("ITUZ", r.ItuZone);
        // One SectionTags call decides all four region tags together, so a value lands in either a
        // standard tag or the app's tag.
        var sec = SectionTags(r.Dxcc, r.State, r.ArrlSect);
        Emit("STATE", sec.State);
        Emit("ARRL_SECT", sec.ArrlSect);
        Emit("APP_SYSABEX_STATE", sec.OwnState);
        Emit("APP_SYSABEX_SECTION", sec.OwnSection);
        Emit("PROP_MODE", r.Propagation);
        Emit("SAT_NAME", r.Satellite);
        // The station callsign comes from the caller, not from the record; Import reads this tag
        // back into the record's MyCallsign.
        Emit("STATION_CALLSIGN", myCallsign);
        Emit("OPERATOR", r.MyOperator);
        Emit("MY_GRIDSQUARE", r.MyLocator);
        Emit("APP_SYSABEX_MY_LOCATION", r.MyLocation);
        // A section that is not recognised goes to the app's tag, and Import puts it back into
        // MyArrlSect only when MY_ARRL_SECT is missing.
        var mySec = MySectionTags(r.MyArrlSect);
        Emit("MY_ARRL_SECT", mySec.ArrlSect);
        Emit("APP_SYSABEX_MY_SECTION", mySec.OwnSection);
        Emit("APP_SYSABEX_TRANSMITTER", r.Transmitter);       // Transmitter 0 = RUN 1, 1 = RUN 2
        Emit("APP_SYSABEX_STATION", r.StationName);
        Emit("APP_SYSABEX_RADIO", r.RadioNr);

        // Confirmation state, as one-letter codes and dates without dashes.
        Emit("QSL_SENT", ConfirmCode(r.QslSent));
        // An empty via word maps to an empty string, so no via tag is written for it.
        Emit("QSL_SENT_VIA", ViaCode(r.QslSentVia));
        Emit("QSL_VIA", r.QslVia);
        Emit("QSL_RCVD", ConfirmCode(r.QslReceived));
        Emit("QSL_RCVD_VIA", ViaCode(r.QslReceivedVia));
        // A null date yields null here, which Emit skips.
        Emit("QSLSDATE", r.QslSentDate?.Replace("-", ""));
        Emit("QSLRDATE", r.QslReceivedDate?.Replace("-", ""));
        Emit("LOTW_QSL_SENT", ConfirmCode(r.LotwSent));
        Emit("LOTW_QSL_RCVD", ConfirmCode(r.LotwReceived));
        Emit("LOTW_QSLSDATE", r.LotwSentDate?.Replace("-", ""));
        Emit("LOTW_QSLRDATE", r.LotwReceivedDate?.Replace("-", ""));
        Emit("EQSL_QSL_SENT", ConfirmCode(r.EqslSent));
        Emit("EQSL_QSL_RCVD", ConfirmCode(r.EqslReceived));
        Emit("EQSL_QSLSDATE", r.EqslSentDate?.Replace("-", ""));
        Emit("EQSL_QSLRDATE", r.EqslReceivedDate?.Replace("-", ""));
        Emit("EQSL_AG", r.EqslAg);
        Emit("APP_SYSABEX_CLUBLOG_MATCH", r.ClubLogMatch);
        Emit("APP_SYSABEX_CLUBLOG_MATCH_DATE", r.ClubLogMatchDate?.Replace("-", ""));

        // POTA references go out as a full comma list; the others as the first reference,
        // with the whole list in the app's own tag when there is more than one.
        EmitRefs("POTA_REF",    "",      r.PotaRef);
        // Like POTA_REF, the whole list goes into the one tag because no own-tag name is given.
        EmitRefs("MY_POTA_REF", "",      r.MyPotaRef);
        // References A and B give WWFF_REF "A" and APP_SYSABEX_WWFF_REFS "A,B". A single
        // reference gives only WWFF_REF.
        EmitRefs("WWFF_REF",    "WWFF",  r.WwffRef);
        EmitRefs("MY_WWFF_REF", "MYWWFF", r.MyWwffRef);
        EmitRefs("SOTA_REF",    "SOTA",  r.SotaRef);
        EmitRefs("MY_SOTA_REF", "MYSOTA", r.MySotaRef);
        EmitRefs("IOTA",        "IOTA",  r.IotaRef);
        EmitRefs("MY_IOTA",     "MYIOTA", r.MyIotaRef);

        // SIG / SIG_INFO carry the POTA references, or the WWFF ones when there are none,
        // for software that reads only those.
        var othersig  = Sig(r.PotaRef,   r.WwffRef);
        Emit("SIG",      othersig.Sig);
        Emit("SIG_INFO", othersig.Info);
        var mysig     = Sig(r.MyPotaRef, r.MyWwffRef);
        Emit("MY_SIG",   mysig.Sig);
        Emit("MY_SIG_INFO", mysig.Info);

        // Contest exchange: a plain serial number goes in STX / SRX, anything else in the _STRING tag.
        Emit(r.SentExchange.Trim().All(char.IsDigit) ? "STX" : "STX_STRING", r.SentExchange);
        // An empty exchange counts as all digits, but Emit writes nothing for it.
        Emit(r.ReceivedExchange.Trim().All(char.IsDigit) ? "SRX" : "SRX_STRING", r.ReceivedExchange);

        Emit("CONTEST_ID", r.Contest);

        // Ends the record; Import splits the file on this marker.
        sb.Append("<EOR>");
        return sb.ToString();

        // The declared length is the string's character count. The trailing space separates tags
        // and is not part of the value. Null and empty values write nothing at all.
        void Emit(string tag, string? value)
        {
            if (!string.IsNullOrEmpty(value))
                sb.Append($"<{tag}:{value.Length}>{value} ");
        }

        // An empty own-tag name writes the full comma list into the standard tag. Otherwise the
        // standard tag gets the first reference, and the full list goes into the app tag only when
        // there is more than one.
        void EmitRefs(string tag, string own, string value)
        {
            var refs = Refs.Split(value);
            // With no references found, neither tag is written.
            if (refs.Count == 0) return;
            if (own.Length == 0)
            { Emit(tag, string.Join(",", refs)); return; }
            Emit(tag, refs[0]);
            if (refs.Count > 1) Emit("APP_SYSABEX_" + own + "_REFS", string.Join(",", refs));
        }
    }

    /// <summary>POTA where there is any, WWFF otherwise.</summary>
    private static (string Sig, string Info) Sig(string pota, string wwff)
    {
        // POTA references are passed through Refs.Bare before being joined; WWFF references are
        // joined as split.
        var p = Refs.Split(pota).Select(Refs.Bare).ToList();
        if (p.Count > 0) return ("POTA", string.Join(",", p));
        var w = Refs.Split(wwff);
        return w.Count > 0 ? ("WWFF", string.Join(",", w)) : ("", "");
    }

    /// <summary>
    /// Returns records in file order. Text without an &lt;EOH&gt; marker is parsed from its start.
    /// </summary>
    public static List<QsoRecord> Import(string adifText)
    {
        var records = new List<QsoRecord>();

        int eohIdx = adifText.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
        // The 5 is the length of "<EOH>", so parsing starts right after the marker.
        if (eohIdx >= 0) adifText = adifText[(eohIdx + 5)..];

        // The piece after the last <EOR> is usually only whitespace and is skipped below.
        var parts = Regex.Split(adifText, @"<EOR>", RegexOptions.IgnoreCase);
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part)) continue;
            var record = ParseAdifRecord(part);
            // A block with no CALL tag, or an empty one, is dropped.
            if (!string.IsNullOrEmpty(record.Callsign)) records.Add(record);
        }

        return records;
    }

    /// <summary>
    /// Parses one record. The app's own comma-list tags take precedence over the standard single-reference
    /// tags; SIG / SIG_INFO fill in references that no other tag gave.
    /// </summary>
    private static QsoRecord ParseAdifRecord(string block)
    {
        var record = new QsoRecord();
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Captures the tag name, the declared length and the text up to the next '<'. An optional
        // type letter after the length is accepted and ignored.
        foreach (Match m in Regex.Matches(block, @"<(\w+):(\d+)(?::\w+)?>([^<]*)", RegexOptions.IgnoreCase))
        {
            // The dictionary also ignores case, so raw lookups match however the tag was spelled.
            string tag = m.Groups[1].Value.ToUpper();
            // The value is as long as the tag says, so a '<' inside it (in a comment, say) is kept.
            int at = m.Groups[3].Index;
            // The declared length is cut back to the end of the block when it is too large.
            // "<COMMENT:5>a<b c" gives "a<b c", although the regex itself stopped at "a". The
            // value is then trimmed.
            string value = block.Substring(at, Math.Min(int.Parse(m.Groups[2].Value), block.Length - at)).Trim();
            // When a tag repeats, the raw dictionary keeps the last value.
            raw[tag] = value;

            switch (tag)
            {
                case "CALL": record.Callsign = value.ToUpper(); break;
                case "QSO_DATE": record.Date = FormatDate(value); break;
                // TIME_OFF is used only while no time has been read yet; a TIME_ON anywhere in the
                // block overwrites it.
                case "TIME_OFF":
                    if (string.IsNullOrEmpty(record.Time))
                        record.Time = FormatTime(value);
                    break;
                case "TIME_ON": record.Time = FormatTime(value); break;
                case "BAND": record.Band = QsoRecord.NormalizeBand(value); break;
                case "MODE": record.Mode = value; break;
                case "SUBMODE": record.Submode = value; break;
                case "FREQ": record.Frequency = value; break;
                case "FREQ_RX": record.FrequencyRx = value; break;
                case "BAND_RX": record.BandRx = value; break;
                case "RST_SENT": record.Sent = value; break;
                case "RST_RCVD": record.Received = value; break;
                case "NAME": record.Name = value; break;
                case "GRIDSQUARE": record.Locator = value; break;
                // Both tags fill the same field, so whichever comes later in the block wins.
                case "COMMENT": case "NOTES": record.Comment = value; break;
                case "COUNTRY": record.Country = value; break;
                case "DXCC": record.Dxcc = value; break;
                case "CQZ": record.CqZone = value; break;
                case "ITUZ": record.ItuZone = value; break;

                case "STATE":              // the contacted station's subdivision
                    record.State = LotwDetail.CleanSubdivision(value); break;
                case "ARRL_SECT":
                    record.ArrlSect = value; break;
                case "PROP_MODE": record.Propagation = value; break;
                case "SAT_NAME": record.Satellite = value; break;
                case "MY_GRIDSQUARE": record.MyLocator = value; break;
                case "MY_ARRL_SECT": record.MyArrlSect = value; break;
                case "STATION_CALLSIGN": record.MyCallsign = value; break;
                // Unlike most tags, the first OPERATOR in a block is kept.
                case "OPERATOR": if (string.IsNullOrEmpty(record.MyOperator)) record.MyOperator = value; break;

                case "APP_SYSABEX_MY_SECTION":     // the standard tag wins; the app's own only fills in where it is absent
                    if (record.MyArrlSect.Length == 0) record.MyArrlSect = value; break;
                case "APP_SYSABEX_STATE":
                    // STATE assigns unconditionally, so it replaces this value even if it comes
                    // later in the block.
                    if (record.State.Length == 0) record.State = value; break;
                case "APP_SYSABEX_SECTION":
                    if (record.ArrlSect.Length == 0) record.ArrlSect = value; break;
                // The app's own station tags assign unconditionally, while the N1MM fallbacks
                // below fill only empty fields, so the app's tags win in either order.
                case "APP_SYSABEX_TRANSMITTER": record.Transmitter = value; break;
                case "APP_SYSABEX_STATION": record.StationName = value; break;
                case "APP_SYSABEX_RADIO": record.RadioNr = value; break;
                case "APP_N1MM_NETBIOSNAME": if (record.StationName.Length == 0) record.StationName = value; break;
                case "APP_N1MM_RADIO_NR": if (record.RadioNr.Length == 0) record.RadioNr = value; break;
                // N1MM's "1" and "2" map to the app's "0" and "1", so "2" gives "1"; any other
                // value is ignored.
                case "APP_N1MM_RUN1RUN2":
                    if (record.Transmitter.Length == 0 && (value.Trim() == "1" || value.Trim() == "2"))
                        record.Transmitter = value.Trim() == "1" ? "0" : "1";
                    break;
                case "APP_MINIBOOK_MY_LOCATION":
                case "APP_SYSABEX_MY_LOCATION": record.MyLocation = value; break;

                case "QSL_SENT": record.QslSent = value; break;
                case "QSL_SENT_VIA": record.QslSentVia = value; break;
                case "QSL_VIA": record.QslVia = value; break;
                case "QSL_RCVD": record.QslReceived = value; break;
                case "QSL_RCVD_VIA": record.QslReceivedVia = value; break;
                case "QSLSDATE": record.QslSentDate = FormatDate(value); break;
                case "QSLRDATE": record.QslReceivedDate = FormatDate(value); break;
                case "LOTW_QSL_SENT": record.LotwSent = value; break;
                case "LOTW_QSL_RCVD": record.LotwReceived = value; break;
                case "LOTW_QSLSDATE": record.LotwSentDate = FormatDate(value); break;
                case "LOTW_QSLRDATE": record.LotwReceivedDate = FormatDate(value); break;
                case "EQSL_QSL_SENT": record.EqslSent = value; break;
                case "EQSL_QSL_RCVD": record.EqslReceived = value; break;
                case "EQSL_QSLSDATE": record.EqslSentDate = FormatDate(value); break;
                case "EQSL_QSLRDATE": record.EqslReceivedDate = FormatDate(value); break;
                case "EQSL_AG": record.EqslAg = value; break;
                case "APP_SYSABEX_CLUBLOG_MATCH": record.ClubLogMatch = value; break;
                case "APP_SYSABEX_CLUBLOG_MATCH_DATE":
                    // An eight-character value gets dashes after the fourth and sixth characters;
                    // any other length is stored as given.
                    record.ClubLogMatchDate = value.Length == 8
                        ? $"{value[..4]}-{value.Substring(4, 2)}-{value[6..]}" : value;
                    break;

                // POTA has no app list tag, so the standard tag is always read.
                case "POTA_REF": record.PotaRef = Refs.Join(value); break;
                case "MY_POTA_REF": record.MyPotaRef = Refs.Join(value); break;
                case "WWFF_REF":
                    // The app's own comma list, when present, wins over the standard single reference.
                    if (!raw.ContainsKey("APP_SYSABEX_WWFF_REFS")) record.WwffRef = Refs.Join(value);
                    break;
                case "MY_WWFF_REF":
                    if (!raw.ContainsKey("APP_SYSABEX_MYWWFF_REFS")) record.MyWwffRef = Refs.Join(value);
                    break;
                case "SOTA_REF":
                    if (!raw.ContainsKey("APP_SYSABEX_SOTA_REFS")) record.SotaRef = Refs.Join(value);
                    break;
                case "MY_SOTA_REF":
                    if (!raw.ContainsKey("APP_SYSABEX_MYSOTA_REFS")) record.MySotaRef = Refs.Join(value);
                    break;
                case "IOTA":
                    if (!raw.ContainsKey("APP_SYSABEX_IOTA_REFS")) record.IotaRef = Refs.Join(value);
                    break;
                case "MY_IOTA":
                    if (!raw.ContainsKey("APP_SYSABEX_MYIOTA_REFS")) record.MyIotaRef = Refs.Join(value);
                    break;

                // Together with the ContainsKey checks above, the app's list wins whatever the tag
                // order. Coming later, it overwrites the standard value; coming earlier, it blocks
                // the standard tag.
                case "APP_SYSABEX_WWFF_REFS": record.WwffRef = Refs.Join(value); break;
                case "APP_SYSABEX_MYWWFF_REFS": record.MyWwffRef = Refs.Join(value); break;
                case "APP_SYSABEX_SOTA_REFS": record.SotaRef = Refs.Join(value); break;
                case "APP_SYSABEX_MYSOTA_REFS": record.MySotaRef = Refs.Join(value); break;
                case "APP_SYSABEX_IOTA_REFS": record.IotaRef = Refs.Join(value); break;
                case "APP_SYSABEX_MYIOTA_REFS": record.MyIotaRef = Refs.Join(value); break;

                case "APP_EQSL_AG":          // eQSL's own flat-file key, from a log that came straight out of eQSL
                    // Only a "Y" sets the flag, and only when EQSL_AG has not already set it.
                    if (record.EqslAg.Length == 0 && value.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase))
                        record.EqslAg = "Y"; break;

                // All the aliases fill one field, so the last one read wins.
                case "STX_STRING" or "STX" or "APP_N1MM_SNTNR": record.SentExchange = value; break;
                case "SRX_STRING" or "SRX" or "APP_N1MM_RCVNR" or "APP_N1MM_EXCHANGE1":
                    record.ReceivedExchange = value;
                    break;

                case "CONTEST_ID": record.Contest = value; break;
            }
        }

        // SIG / SIG_INFO fill in references that no other tag gave.
        static void FromSig(Dictionary<string, string> raw, string sigTag, string infoTag,
                            QsoRecord r, bool mine)
        {
            // Both the SIG tag and its INFO tag must be present; either one alone adds nothing.
            if (!raw.TryGetValue(sigTag, out string? sig) || !raw.TryGetValue(infoTag, out string? info)) return;
            // Info that joins to nothing leaves the record unchanged.
            string refs = Refs.Join(info); if (refs.Length == 0) return;
            // Only POTA, WWFF, SOTA and IOTA are handled; other programme names are ignored.
            switch (sig.Trim().ToUpperInvariant())
            {
                case "POTA": if (mine) { if (r.MyPotaRef.Length == 0) r.MyPotaRef = refs; } else { if (r.PotaRef.Length == 0) r.PotaRef = refs; } break;
                case "WWFF": if (mine) { if (r.MyWwffRef.Length == 0) r.MyWwffRef = refs; } else { if (r.WwffRef.Length == 0) r.WwffRef = refs; } break;
                case "SOTA": if (mine) { if (r.MySotaRef.Length == 0) r.MySotaRef = refs; } else { if (r.SotaRef.Length == 0) r.SotaRef = refs; } break;
                case "IOTA": if (mine) { if (r.MyIotaRef.Length == 0) r.MyIotaRef = refs; } else { if (r.IotaRef.Length == 0) r.IotaRef = refs; } break;
            }
        }
        // Called after the tag loop, so references already read from dedicated tags are never
        // overwritten.
        FromSig(raw, "SIG", "SIG_INFO", record, false);
        FromSig(raw, "MY_SIG", "MY_SIG_INFO", record, true);

        // Every tag is kept here, including ones the switch does not handle.
        record.RawFields = raw;
        return record;
    }

    /// <summary>
    /// "YYYYMMDD" becomes "YYYY-MM-DD"; a value with any other length, or one already containing a
    /// dash, is returned trimmed but otherwise unchanged.
    /// </summary>
    private static string FormatDate(string adifDate)
    {
        adifDate = adifDate.Trim();
        if (adifDate.Length == 8 && !adifDate.Contains('-'))
            return $"{adifDate[..4]}-{adifDate.Substring(4, 2)}-{adifDate.Substring(6, 2)}";
        return adifDate;
    }

    /// <summary>
    /// Colons are removed first, so "12:34" and "1234" both give "12:34:00" and "123456" gives
    /// "12:34:56". A five-digit value keeps only its first four digits and gets ":00". Fewer than
    /// four characters are returned as they are.
    /// </summary>
    private static string FormatTime(string adifTime)
    {
        adifTime = adifTime.Trim().Replace(":", "");
        if (adifTime.Length < 4) return adifTime;
        return adifTime[..2] + ":" + adifTime.Substring(2, 2) + (adifTime.Length >= 6 ? ":" + adifTime.Substring(4, 2) : ":00");
    }

    /// <summary>Which kind of ADIF file to write.</summary>
    public enum ExportFormat
    {
        /// <summary>
        /// The default for both Export and ExportSingle.
        /// </summary>
        Normal,

        Pota,

        Wwff,
    }
}
