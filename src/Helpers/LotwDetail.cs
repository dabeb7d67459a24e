/*
 * Trims a subdivision value and cuts it at the first "//": "Bavaria // x" gives "Bavaria", and
 * null gives "".
 */
using System;

namespace SysaBex.Helpers
{
    public static class LotwDetail
    {
        public static string CleanSubdivision(string v)
        {
            v = (v ?? "").Trim();

            int dashes = v.IndexOf("//", StringComparison.Ordinal);
            if (dashes >= 0)
                return v[..dashes].Trim();

            return v;
        }
    }
}
