using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SysaBex.Helpers
{
    // The pre-printed QSL card templates, saved as JSON in the settings folder.
    public static class QslCardStore
    {
        private static string FilePath => Path.Combine(AppSettings.SettingsFolder, "qsl_cards.json");

        public static List<QslCardTemplate> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var list = JsonConvert.DeserializeObject<List<QslCardTemplate>>(File.ReadAllText(FilePath));
                    if (list != null && list.Count > 0)
                    {
                        // Offsets saved in the old design space move to card space once; the
                        // move marks the template, so later loads leave it alone.
                        foreach (var t in list) QslCardPrinter.MigrateCalAxes(t);
                        return list;
                    }
                }
            }
            catch { }
            // A missing, unreadable or empty file gives the sample card, so callers always get
            // at least one.
            return new List<QslCardTemplate> { QslCardTemplate.Default() };
        }

        public static void Save(IEnumerable<QslCardTemplate> templates)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.SettingsFolder);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(templates, Formatting.Indented));
            }
            catch (System.Exception ex)
            {
                AppLogger.App.Exception("Saving QSL card templates", ex);
            }
        }
    }
}
