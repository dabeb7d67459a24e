namespace SysaBex.Helpers;

/// <summary>
/// Award references (POTA, WWFF, SOTA, IOTA) as logs write them: one or several in a field,
/// separated by commas, semicolons or spaces.
/// </summary>
public static class Refs
{
    private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n' };

    /// <summary>
    /// The references in a field, trimmed and upper-cased, in their order; empties and repeats are
    /// dropped. Null gives an empty list.
    /// </summary>
    public static List<string> Split(string? value)
    {
        var list = new List<string>();
        foreach (var part in (value ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            string r = part.Trim().ToUpperInvariant();
            if (r.Length > 0 && !list.Contains(r)) list.Add(r);
        }
        return list;
    }

    /// <summary>The field's references as one comma list, "" when there are none.</summary>
    public static string Join(string? value) => string.Join(",", Split(value));

    /// <summary>
    /// A reference without its location tail: POTA writes "K-0817@US-FL", and SIG_INFO wants
    /// "K-0817".
    /// </summary>
    public static string Bare(string reference)
    {
        int at = reference.IndexOf('@');
        return at > 0 ? reference[..at] : reference;
    }
}
