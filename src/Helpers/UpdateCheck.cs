/*
 * Asks a web endpoint for the latest release. FetchAsync downloads JSON from ApiUrl, Parse turns
 * it into a Release, IsNewer compares dotted version numbers with the local version, and Text
 * builds the prompt shown to the user. Host and Product are settable statics read by every URL, so
 * set them before fetching. Failures come back as a null release plus a reason rather than as
 * exceptions.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SysaBex.Helpers
{
    public static class UpdateCheck
    {
        public static string Host { get; set; } = "https://www.sysabex.com";

        public static string Product { get; set; } = "";

        public const int TimeoutSeconds = 8;

        public sealed record Release(string Version, string Label, string File, string Url, long Size,
            string Date, string Kind);

        public static string ApiUrl =>
            Host + "/api/latest.php" + (Product.Length > 0 ? "?product=" + Uri.EscapeDataString(Product) : "");

        public static string PageUrl =>
            Product.Length > 0 ? Host + "/" + Product + "/" : Host + "/download.php";

        public static string DownloadUrl(Release r)
            => Host + "/" + Regex.Replace(r.Url.TrimStart('/'), "([?&]via=)[^&]*", "${1}update");

        public static Release? Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                var o = JObject.Parse(json);
                var version = (string?)o["version"];
                // Without a version there is no release. Missing fields default to "", or 0 for
                // the size, and the label defaults to "v" plus the version.
                if (string.IsNullOrWhiteSpace(version))
                    return null;
                return new Release(
                    version.Trim(),
                    (string?)o["label"] ?? "v" + version.Trim(),
                    (string?)o["file"] ?? "",
                    (string?)o["url"]  ?? "",
                    (long?)o["size"]   ?? 0,
                    (string?)o["date"] ?? "",
                    (string?)o["kind"] ?? "");
            }
            catch { return null; }
        }

        /// <summary>
        /// The shorter version is padded with zeros: "1.2" against "1.2.0" is not newer, and "1.2"
        /// against "1.10" is, since 10 is greater than 2. An unparsable side gives false.
        /// </summary>
        public static bool IsNewer(string local, string remote)
        {
            var a = Numbers(local);
            var b = Numbers(remote);
            if (a == null || b == null)
                return false;
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (y > x) return true;
                if (y < x) return false;
            }
            return false;
        }

        /// <summary>
        /// True only when both versions parse and are numerically equal, so "v1.2" matches "1.2.0".
        /// </summary>
        public static bool IsSkipped(string skipped, string remote)
            => Numbers(skipped) != null && Numbers(remote) != null
               && !IsNewer(skipped, remote) && !IsNewer(remote, skipped);

        private static long[]? Numbers(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            var t = s!.Trim();
            // One leading "v" is removed. Every part must be a non-negative integer, so "1.2-beta"
            // gives null.
            if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(1);
            if (t.Length == 0)
                return null;
            var parts = t.Split('.');
            var n = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!long.TryParse(parts[i].Trim(), out n[i]) || n[i] < 0)
                    return null;
            return n;
        }

        public static string Text(Release r, string? local)
        {
            string nl = Environment.NewLine;
            string size = r.Size > 0 ? SizeText(r.Size) : "";
            string offer = r.Label;
            if (r.Date.Length > 0)
                offer += ", " + r.Date;
            if (size.Length > 0)
                offer += ", " + size;
            return "A newer version of " + Branding.AppName + " is available." + nl + nl
                 + "You have:  " + (string.IsNullOrWhiteSpace(local) ? "unknown" : local.Trim()) + nl
                 + "Available: " + offer + nl + nl
                 + "Open the download page?";
        }

        public static string UpToDateText(string? local)
            => Branding.AppName + " " + (string.IsNullOrWhiteSpace(local) ? "" : local.Trim())
               + " is the newest version.";

        /// <summary>
        /// Below 1 MiB the size is shown in whole kB, at least 1 (500 bytes gives "1 kB"). Larger
        /// sizes are shown in MB: 1572864 bytes gives 1.5.
        /// </summary>
        private static string SizeText(long bytes)
            => bytes < 1024 * 1024
                ? Math.Max(1, bytes / 1024) + " kB"
                : (bytes / 1048576.0).ToString("0.0") + " MB";

        public static async Task<(Release? Release, string Reason)> FetchAsync(
            string? url = null, int timeoutSeconds = TimeoutSeconds)
        {
            try
            {
                // A new client per call, disposed on return; the timeout defaults to 8 seconds.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
                client.DefaultRequestHeaders.Add("User-Agent", Branding.AppName);
                // ConfigureAwait(true) resumes on the caller's context, such as the UI thread.
                string json = await client.GetStringAsync(url ?? ApiUrl).ConfigureAwait(true);
                var r = Parse(json);
                // The reason is empty on success and explains a null release otherwise.
                return (r, r == null ? "the site reported no release" : "");
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout or an HTTP error status, returns the
                // exception's message as the reason.
                return (null, ex.Message);
            }
        }
    }
}
