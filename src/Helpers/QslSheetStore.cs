/*
 * Keeps sheet templates as one JSON list in the settings folder. Load falls back to a single
 * built-in 20x sheet when the file is missing, unreadable, null or an empty list, and upgrades
 * each loaded sheet through MigrateContent; Save writes the whole list at once and logs instead of
 * throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SysaBex.Helpers
{
    public static class QslSheetStore
    {
        private static string FilePath => Path.Combine(AppSettings.SettingsFolder, "qsl_sheets.json");

        public static List<QslSheetTemplate> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var list = JsonConvert.DeserializeObject<List<QslSheetTemplate>>(File.ReadAllText(FilePath));
                    if (list != null && list.Count > 0)
                    {
                        foreach (var t in list) MigrateContent(t);
                        return list;
                    }
                }
            }
            catch { }
            // A read error is swallowed, so a broken file behaves like a first run, and the next
            // Save replaces it with the caller's list.
            return new List<QslSheetTemplate> { QslSheetTemplate.Default20x() };
        }

        // A sheet now carries its content: JSON from before that only names a label template, whose
        // content is copied in once.
        private static void MigrateContent(QslSheetTemplate t)
        {
            // Older JSON may lack Content entirely, so it gets the default label content first.
            t.Content ??= QslLabelTemplate.Default11354();
            if (string.IsNullOrEmpty(t.ContentTemplate)) return;
            try
            {
                // The label store is read again for each sheet that still names a template;
                // matching ignores case.
                var src = QslTemplateStore.Load()
                    .FirstOrDefault(x => x.Name.Equals(t.ContentTemplate, System.StringComparison.OrdinalIgnoreCase));
                if (src != null)
                {
                    t.CopyContentFrom(src);
                    AppLogger.App.Info($"QSL sheet \"{t.Name}\": content copied from label template \"{src.Name}\"");
                }
            }
            catch { }
            // Cleared even if the named template was not found or the lookup threw, so once this
            // list is saved the copy is not tried again.
            t.ContentTemplate = "";
        }

        public static void Save(IEnumerable<QslSheetTemplate> templates)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.SettingsFolder);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(templates, Formatting.Indented));
            }
            catch (System.Exception ex)
            {
                AppLogger.App.Exception("Saving QSL sheet templates", ex);
            }
        }
    }
}
