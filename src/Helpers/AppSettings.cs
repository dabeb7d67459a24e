/*
 * Holds INI-style settings in a case-insensitive section-to-key-to-value map, loaded once by the
 * constructor from qslprint.ini in the app data folder. If reading still fails after five tries,
 * LoadFailed makes Save refuse to write, so stored settings are not replaced by defaults. Get and
 * Set run under one lock, and the typed helpers convert with the invariant culture. Save writes to
 * a temp file and moves it over the ini, keeping the previous file as .bak.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SysaBex.Helpers
{
    public class AppSettings
    {
        public static string SettingsFolder => Places.AppData;

        public static string ConfigFile => Path.Combine(SettingsFolder, "qslprint.ini");

        public static string ExportFolder =>
            Path.Combine(Places.Documents, "Export");

        public bool LoadFailed { get; private set; }

        /// <summary>
        /// Sections and keys both ignore case, so "[Station]" and "station" name the same section.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _data
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();

        public AppSettings() => Load();

        private void Load()
        {
            if (!File.Exists(ConfigFile))
                return; // first start: nothing saved yet, defaults apply and Save creates the file

            const int attempts = 5;
            // The loop has no condition and ends only by return. The filtered catch retries
            // attempts 1 to 4 after a 200 ms pause, up to 800 ms in all, and attempt 5 falls
            // through to the final catch.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Keys that appear before any header are stored in the section named "".
                    string current = "";
                    foreach (var raw in File.ReadAllLines(ConfigFile, Encoding.UTF8))
                    {
                        // Also strips a byte-order-mark character, so a header on the first line
                        // still matches.
                        var line = raw.Trim().TrimStart('\uFEFF');
                        if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                            continue;
                        if (line.StartsWith('[') && line.EndsWith(']'))
                        {
                            // "[ station ]" becomes "station"; "[]" gives "", which is how Save
                            // writes the unnamed section.
                            current = line[1..^1].Trim();
                            continue;
                        }

                        // eq > 0 skips lines with no '=' and lines with an empty key. Only the
                        // first '=' splits, so "a=b=c" stores key "a" with value "b=c", and a
                        // later duplicate key wins.
                        int eq = line.IndexOf('=');
                        if (eq > 0)
                            Sec(current)[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                    }
                    return;
                }
                catch (Exception ex) when (attempt < attempts)
                {
                    // the file may be held for a moment - short pause and read again
                    AppLogger.App.Warn($"Reading {ConfigFile} (attempt {attempt}): {ex.Message}");
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    // still unreadable after the last attempt - run on defaults, and flag it
                    // so Save refuses to replace the file with those defaults
                    LoadFailed = true;
                    AppLogger.App.Error($"Reading {ConfigFile} failed: {ex.Message} "
                                      + "- running on defaults, the file is left as it is");
                    return;
                }
            }
        }

        /// <summary>
        /// Creates a section on first use. Callers must hold _lock, except Load, which runs only
        /// from the constructor.
        /// </summary>
        private Dictionary<string, string> Sec(string s)
        {
            if (!_data.TryGetValue(s, out var d))
                _data[s] = d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return d;
        }

        public string Get(string section, string key, string defaultValue = "")
        {
            lock (_lock)
                return _data.TryGetValue(section, out var d) && d.TryGetValue(key, out var v) ? v : defaultValue;
        }

        /// <summary>
        /// A missing or empty value gives the default. Only "true", "1" or "yes" count as true, so
        /// "2" or "no" give false rather than the default.
        /// </summary>
        public bool GetBool(string section, string key, bool defaultValue = false)
        {
            var s = Get(section, key);
            if (s.Length == 0)
                return defaultValue;
            return s.Equals("true", StringComparison.OrdinalIgnoreCase)
                || s == "1" || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing or non-numeric value gives the default. Integer style allows surrounding
        /// whitespace and a leading sign.
        /// </summary>
        public int GetInt(string section, string key, int defaultValue = 0)
            => int.TryParse(Get(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v : defaultValue;

        public void Set(string section, string key, string value)
        {
            // Each value must fit on one line of the file, so line breaks become spaces, and null
            // is stored as "".
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ");
            lock (_lock) Sec(section)[key] = value;
        }

        /// <summary>
        /// Stored as "True"/"False", which GetBool reads back case-insensitively.
        /// </summary>
        public void Set(string section, string key, bool value)
            => Set(section, key, value ? "True" : "False");

        public void Set(string section, string key, int value)
            => Set(section, key, value.ToString(CultureInfo.InvariantCulture));

        public void Save()
        {
            if (LoadFailed)
            {
                AppLogger.App.Warn("Settings not saved: the file could not be read at start, "
                                 + "so it is not overwritten");
                return;
            }
            try
            {
                Directory.CreateDirectory(SettingsFolder);

                // one level back of the previous file
                if (File.Exists(ConfigFile))
                {
                    // A failed backup is ignored so the save still goes ahead.
                    try { File.Copy(ConfigFile, ConfigFile + ".bak", true); } catch { }
                }

                var sb = new StringBuilder();
                lock (_lock)
                {
                    // Sorting keeps the output order stable between saves.
                    foreach (var (section, kv) in _data.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        sb.Append('[').Append(section).AppendLine("]");
                        foreach (var (k, v) in kv.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                            sb.Append(k).Append(" = ").AppendLine(v);
                        sb.AppendLine();
                    }
                }

                // write to a temp file and move it over the ini - an interrupted write leaves the
                // old file intact instead of a truncated one
                string tmp = ConfigFile + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                File.Move(tmp, ConfigFile, true);
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown, so callers keep running.
                AppLogger.App.Warn("Saving the settings: " + ex.Message);
            }
        }

        public string StationCallsign
        {
            get => Get("station", "callsign");
            // For example, " ab1cd " is stored as "AB1CD".
            set => Set("station", "callsign", (value ?? "").Trim().ToUpperInvariant());
        }

        public string StationOperator
        {
            get => Get("station", "operator");
            set => Set("station", "operator", (value ?? "").Trim().ToUpperInvariant());
        }

        public string StationLocator
        {
            get => Get("station", "locator");
            // Unlike the callsign, the locator keeps its case.
            set => Set("station", "locator", (value ?? "").Trim());
        }

        public string StationLocation
        {
            get => Get("station", "location");
            set => Set("station", "location", (value ?? "").Trim());
        }
    }
}
