/*
 * Holds one logged QSO as flat string properties, each bound by a Newtonsoft.Json attribute to a
 * fixed JSON key. Renaming a C# property is harmless, but changing a key string stops existing
 * files from loading into it. Extended fields marked Ignore with a DefaultValue of "" are left out
 * of the JSON while empty. The other fields, including the QSL and LoTW ones, are always written.
 * The remaining members are computed on demand: a band normaliser, a base-callsign helper and a
 * parsed timestamp, all marked JsonIgnore so they never reach the file.
 */
using Newtonsoft.Json;

namespace SysaBex.Models;

/// <summary>
/// Represents a logged QSO record, serialized via Newtonsoft.Json.
/// </summary>
public class QsoRecord
{
    // ── Core Exchange (Non-Nullable Strings) ──────────────────────────────────
    [JsonProperty("Date")] public string Date { get; set; } = "";
    [JsonProperty("Time")] public string Time { get; set; } = "";
    [JsonProperty("Callsign")] public string Callsign { get; set; } = "";
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("Country")] public string Country { get; set; } = "";
    [JsonProperty("Band")] public string Band { get; set; } = "";
    [JsonProperty("Mode")] public string Mode { get; set; } = "";
    [JsonProperty("Submode")] public string Submode { get; set; } = "";
    [JsonProperty("Frequency")] public string Frequency { get; set; } = "";
    /// <summary>
    /// Sent and Received start as "59" rather than empty. Newtonsoft fills only the keys present in
    /// the JSON, so a record whose JSON lacks them still reads back as "59".
    /// </summary>
    [JsonProperty("Sent")] public string Sent { get; set; } = "59";
    [JsonProperty("Received")] public string Received { get; set; } = "59";
    [JsonProperty("Locator")] public string Locator { get; set; } = "";
    [JsonProperty("Comment")] public string Comment { get; set; } = "";
    [JsonProperty("Satellite")] public string Satellite { get; set; } = "";
    /// <summary>
    /// The JSON key "Prop" differs from the property name, so stored data keeps "Prop" whatever the
    /// property is called.
    /// </summary>
    [JsonProperty("Prop")] public string Propagation { get; set; } = "";
    [JsonProperty("dxcc")] public string Dxcc { get; set; } = "";
    [JsonProperty("CQZ")] public string CqZone { get; set; } = "";
    [JsonProperty("ITUZ")] public string ItuZone { get; set; } = "";
    [JsonProperty("STX")] public string SentExchange { get; set; } = "";
    [JsonProperty("SRX")] public string ReceivedExchange { get; set; } = "";
    /// <summary>
    /// These keys contain spaces, which JSON allows. Any code that reads the stored file by key
    /// must use them exactly, spaces included.
    /// </summary>
    [JsonProperty("My Callsign")] public string MyCallsign { get; set; } = "";
    [JsonProperty("My Operator")] public string MyOperator { get; set; } = "";
    [JsonProperty("My Locator")] public string MyLocator { get; set; } = "";
    [JsonProperty("My Location")] public string MyLocation { get; set; } = "";

    // ── Extended Fields ───────────────────────────────────────────────────────
    [JsonProperty("U", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string Uid { get; set; } = "";
    [JsonProperty("OG", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string Origin { get; set; } = "";
    [JsonProperty("ST", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string State { get; set; } = "";
    [JsonProperty("AS", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string ArrlSect { get; set; } = "";
    [JsonProperty("MYAS", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string MyArrlSect { get; set; } = "";
    [JsonProperty("TX", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string Transmitter { get; set; } = "";
    [JsonProperty("SN", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string StationName { get; set; } = "";
    [JsonProperty("RN", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string RadioNr { get; set; } = "";
    [JsonProperty("FreqRx", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string FrequencyRx { get; set; } = "";
    [JsonProperty("BandRx", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string BandRx { get; set; } = "";
    /// <summary>
    /// Has no DefaultValue attribute, so Ignore compares against the bool default false: only true
    /// is written, and a missing "QU" reads back as false.
    /// </summary>
    [JsonProperty("QU", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool QslQueued { get; set; }
    /// <summary>
    /// Unlike the neighbouring extended fields, the QSL sent and received fields have no Ignore
    /// setting, so they are written even when empty.
    /// </summary>
    [JsonProperty("QS")] public string QslSent { get; set; } = "";
    [JsonProperty("QSD")] public string QslSentDate { get; set; } = "";
    [JsonProperty("QSV")] public string QslSentVia { get; set; } = "";
    [JsonProperty("QR")] public string QslReceived { get; set; } = "";
    [JsonProperty("QRD")] public string QslReceivedDate { get; set; } = "";
    [JsonProperty("QRV")] public string QslReceivedVia { get; set; } = "";
    [JsonProperty("QVI")] public string QslVia { get; set; } = "";
    [JsonProperty("QUP", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string QslQueuePrinted { get; set; } = "";
    [JsonProperty("CT", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string Contest { get; set; } = "";
    /// <summary>
    /// The LoTW fields are always written too, whereas the eQSL fields below are omitted while
    /// empty.
    /// </summary>
    [JsonProperty("LWS")] public string LotwSent { get; set; } = "";
    [JsonProperty("LWSD")] public string LotwSentDate { get; set; } = "";
    [JsonProperty("LWR")] public string LotwReceived { get; set; } = "";
    [JsonProperty("LWRD")] public string LotwReceivedDate { get; set; } = "";
    [JsonProperty("ES", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string EqslSent { get; set; } = "";
    [JsonProperty("ESD", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string EqslSentDate { get; set; } = "";
    [JsonProperty("ER", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string EqslReceived { get; set; } = "";
    [JsonProperty("ERD", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string EqslReceivedDate { get; set; } = "";
    [JsonProperty("EAG", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string EqslAg { get; set; } = "";
    [JsonProperty("POTA", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string PotaRef { get; set; } = "";
    [JsonProperty("MPOTA", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string MyPotaRef { get; set; } = "";
    [JsonProperty("WWFF", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string WwffRef { get; set; } = "";
    [JsonProperty("MWWFF", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string MyWwffRef { get; set; } = "";
    [JsonProperty("SOTA", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string SotaRef { get; set; } = "";
    [JsonProperty("MSOTA", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string MySotaRef { get; set; } = "";
    [JsonProperty("IOTA", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string IotaRef { get; set; } = "";
    [JsonProperty("MIOTA", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string MyIotaRef { get; set; } = "";
    [JsonProperty("CLM", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string ClubLogMatch { get; set; } = "";
    [JsonProperty("CLMD", DefaultValueHandling = DefaultValueHandling.Ignore)][System.ComponentModel.DefaultValue("")] public string ClubLogMatchDate { get; set; } = "";
    /// <summary>
    /// Ignore here compares against the long default 0, so OriginSeq appears in the JSON only when
    /// non-zero.
    /// </summary>
    [JsonProperty("OS", DefaultValueHandling = DefaultValueHandling.Ignore)] public long OriginSeq { get; set; }

    /// <summary>
    /// Excluded from serialization, so RawFields exists only in memory. It stays null unless code
    /// outside this class assigns it.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string>? RawFields { get; set; }

    /// <summary>
    /// Returns a comparable band key without changing the stored Band property.
    /// </summary>
    public static string NormalizeBand(string band)
    {
        // Null, empty and whitespace-only input all map to an empty string instead of throwing.
        if (string.IsNullOrWhiteSpace(band))
            return string.Empty;
        // Lowercasing uses the invariant culture, so the result does not depend on the machine
        // locale; for example, " 20M " becomes "20m".
        return band.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Recomputed from Callsign on every read and never serialized.
    /// </summary>
    [JsonIgnore]
    public string BaseCallsign => BaseOf(Callsign);

    /// <summary>Derives the DXCC-entity-bearing base callsign from a (possibly prefixed/suffixed) callsign.</summary>
    public static string BaseOf(string callsign)
    {
        // A null callsign is treated as "". Splitting "" yields one empty part, so the result is
        // "".
        var parts = (callsign ?? "").Split('/');
        // Cases by slash count: "DL1ABC" is returned as is. With two parts, a first part longer
        // than two characters wins, so "DL1ABC/P" gives "DL1ABC"; otherwise the second wins, so
        // "F/DL1ABC" gives "DL1ABC". With three or more parts the middle one is taken, so
        // "EA8/DL1ABC/P" gives "DL1ABC".
        return parts.Length switch
        {
            1 => parts[0],
            2 => parts[0].Length > 2 ? parts[0] : parts[1],
            _ => parts[1]
        };
    }

    /// <summary>
    /// Parsed from the Date and Time strings on each access and not serialized, so it always
    /// reflects their current text.
    /// </summary>
    [JsonIgnore]
    public DateTime? QsoDateTime
    {
        get
        {
            // Date and Time are joined with one space and matched exactly with the invariant
            // culture. The seconds form "yyyy-MM-dd HH:mm:ss" is tried first. DateTimeStyles.None
            // leaves the result's Kind as Unspecified.
            if (DateTime.TryParseExact(Date + " " + Time,
                "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                return parsed;
            // The fallback accepts a time without seconds in "HH:mm" form, and the parsed value's
            // seconds are zero.
            if (DateTime.TryParseExact(Date + " " + Time,
                "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
                return parsed;
            // Any other layout, such as an empty Date or a time written without colons, gives null
            // instead of throwing.
            return null;
        }
    }
}
