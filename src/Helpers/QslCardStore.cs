using System.Collections.Generic;

namespace SysaBex.Helpers
{
    // SKELETON - to be filled.
    public static class QslCardStore
    {
        public static List<QslCardTemplate> Load() => new() { QslCardTemplate.Default() };
        public static void Save(IEnumerable<QslCardTemplate> templates) { }
    }
}
