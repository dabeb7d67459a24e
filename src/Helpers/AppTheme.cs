using System.Drawing;
using System.Windows.Forms;

namespace SysaBex.Helpers
{
    // One place for the app's colours. The app is light only for now.
    public static class AppTheme
    {
        // Reserved for a future dark scheme.
        public static bool IsDark { get; } = false;

        // The colour a control should use for an effect; passed through unchanged for now.
        public static Color Tint(Color c) => c;

        // Hook for a temporary control to take on the app's scheme; does nothing for now.
        public static void Adopt(Control c)
        {
        }
    }
}
