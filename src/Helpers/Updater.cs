using System.Threading.Tasks;

namespace SysaBex.Helpers
{
    // SKELETON - to be filled.
    public static class Updater
    {
        public static Task CheckAsync(System.Windows.Forms.Form owner, AppSettings settings, bool manual) => Task.CompletedTask;
    }
}
