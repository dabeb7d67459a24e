/*
 * Keeps QSL label templates as one JSON list; Load returns a single Default11354 template when the
 * file is missing, unreadable, null or an empty list, and rewrites one old header text on every
 * load.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SysaBex.Helpers
{
    // The QSL label templates, saved as JSON in the settings folder.
    public static class QslTemplateStore
    {
        private static string FilePath => Path.Combine(AppSettings.SettingsFolder, "qsl_templates.json");

        public static List<QslLabelTemplate> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var list = JsonConvert.DeserializeObject<List<QslLabelTemplate>>(File.ReadAllText(FilePath));
                    if (list != null && list.Count > 0)
                    {
                        UpgradeToRadioLines(list);
                        return list;
                    }
                }
            }
            catch { }
            return new List<QslLabelTemplate> { QslLabelTemplate.Default11354() };
        }

        // A saved header line equal to the old default text gets the QSL-via tag appended.
        private static void UpgradeToRadioLines(List<QslLabelTemplate> list)
        {
            // Only a line equal to the old text after trimming changes; upgraded lines no longer
            // match, so repeating is harmless, and nothing is written until Save.
            foreach (var t in list)
                foreach (var l in t.HeaderLines)
                    if (l.Text.Trim() == "To Radio: {CALL}") l.Text = "To Radio: {CALL}{QSL_VIA_TAG}";
        }

        public static void Save(IEnumerable<QslLabelTemplate> templates)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.SettingsFolder);
                // The whole list is rewritten; unlike the sheet store, a failed write is swallowed
                // without logging.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(templates, Formatting.Indented));
            }
            catch { }
        }
    }
}
