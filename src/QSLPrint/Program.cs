using SysaBex.Helpers;

namespace QSLPrint;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        UpdateCheck.Product = Branding.AppName.ToLowerInvariant();
        // [update] host points the update check at another site, e.g. a local one for testing.
        var host = new AppSettings().Get("update", "host", "").Trim();
        if (host.Length > 0) UpdateCheck.Host = host.TrimEnd('/');
        Application.Run(new MainForm());
    }
}
