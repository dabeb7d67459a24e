using System.Globalization;

namespace SysaBex.Helpers;

/// <summary>
/// The ADIF enumerations that export checks a region against: ARRL_Section, and
/// Primary_Administrative_Subdivision for the DXCC entities listed here. A DXCC not listed has no
/// known list, and its STATE passes through unchecked.
/// </summary>
public static class AdifEnums
{
    /// <summary>
    /// The ADIF ARRL_Section list (ARRL and RAC sections). GTA, MAR, NT and ON are older Canadian
    /// sections that logs still carry.
    /// </summary>
    private static readonly HashSet<string> ArrlSections = new(StringComparer.OrdinalIgnoreCase)
    {
        "AB", "AK", "AL", "AR", "AZ", "BC", "CO", "CT", "DE", "EB", "EMA", "ENY", "EPA", "EWA",
        "GA", "GH", "GTA", "IA", "ID", "IL", "IN", "KS", "KY", "LA", "LAX", "MAR", "MB", "MDC",
        "ME", "MI", "MN", "MO", "MS", "MT", "NB", "NC", "ND", "NE", "NH", "NL", "NLI", "NM",
        "NNJ", "NNY", "NS", "NT", "NTX", "NV", "OH", "OK", "ON", "ONE", "ONN", "ONS", "OR", "ORG",
        "PAC", "PE", "PR", "QC", "RI", "SB", "SC", "SCV", "SD", "SDG", "SF", "SFL", "SJV", "SK",
        "SNJ", "STX", "SV", "TER", "TN", "UT", "VA", "VI", "VT", "WCF", "WI", "WMA", "WNY", "WPA",
        "WTX", "WV", "WWA", "WY",
    };

    /// <summary>Primary_Administrative_Subdivision: code and name, by DXCC entity code.</summary>
    private static readonly Dictionary<int, (string Code, string Name)[]> Subdivisions = new()
    {
        [1] = new[]    // Canada
        {
            ("NS", "Nova Scotia"), ("QC", "Québec"), ("ON", "Ontario"), ("MB", "Manitoba"),
            ("SK", "Saskatchewan"), ("AB", "Alberta"), ("BC", "British Columbia"),
            ("NT", "Northwest Territories"), ("NB", "New Brunswick"), ("NL", "Newfoundland and Labrador"),
            ("YT", "Yukon"), ("PE", "Prince Edward Island"), ("NU", "Nunavut"),
        },
        [6] = new[] { ("AK", "Alaska") },
        [110] = new[] { ("HI", "Hawaii") },
        [291] = new[]  // United States of America, without Alaska and Hawaii (entities of their own)
        {
            ("CT", "Connecticut"), ("ME", "Maine"), ("MA", "Massachusetts"), ("NH", "New Hampshire"),
            ("RI", "Rhode Island"), ("VT", "Vermont"), ("NJ", "New Jersey"), ("NY", "New York"),
            ("DE", "Delaware"), ("DC", "District of Columbia"), ("MD", "Maryland"), ("PA", "Pennsylvania"),
            ("AL", "Alabama"), ("FL", "Florida"), ("GA", "Georgia"), ("KY", "Kentucky"),
            ("NC", "North Carolina"), ("SC", "South Carolina"), ("TN", "Tennessee"), ("VA", "Virginia"),
            ("AR", "Arkansas"), ("LA", "Louisiana"), ("MS", "Mississippi"), ("NM", "New Mexico"),
            ("OK", "Oklahoma"), ("TX", "Texas"), ("CA", "California"), ("AZ", "Arizona"),
            ("ID", "Idaho"), ("MT", "Montana"), ("NV", "Nevada"), ("OR", "Oregon"),
            ("UT", "Utah"), ("WA", "Washington"), ("WY", "Wyoming"), ("MI", "Michigan"),
            ("OH", "Ohio"), ("WV", "West Virginia"), ("IL", "Illinois"), ("IN", "Indiana"),
            ("WI", "Wisconsin"), ("CO", "Colorado"), ("IA", "Iowa"), ("KS", "Kansas"),
            ("MN", "Minnesota"), ("MO", "Missouri"), ("NE", "Nebraska"), ("ND", "North Dakota"),
            ("SD", "South Dakota"),
        },
    };

    public static bool IsArrlSection(string? value) => ArrlSections.Contains((value ?? "").Trim());

    public static bool KnowsSubdivisions(string? dxcc) => List(dxcc) != null;

    /// <summary>Whether the value is on the DXCC's list, by code or by name, in any case.</summary>
    public static bool IsSubdivision(string? dxcc, string? value) => Find(dxcc, value) != null;

    /// <summary>The subdivision's ADIF code ("California" gives "CA"); a value not on the list comes back as it is.</summary>
    public static string ExportSubdivision(string? dxcc, string value) => Find(dxcc, value) ?? value;

    private static (string Code, string Name)[]? List(string? dxcc) =>
        int.TryParse((dxcc ?? "").Trim(), out int n) && Subdivisions.TryGetValue(n, out var list) ? list : null;

    private static string? Find(string? dxcc, string? value)
    {
        string v = (value ?? "").Trim();
        if (v.Length == 0) return null;
        foreach (var (code, name) in List(dxcc) ?? Array.Empty<(string, string)>())
        {
            // Accents are ignored too, so "Quebec" finds "Québec".
            if (code.Equals(v, StringComparison.OrdinalIgnoreCase)
                || CultureInfo.InvariantCulture.CompareInfo.Compare(name, v,
                       CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0)
                return code;
        }
        return null;
    }
}
