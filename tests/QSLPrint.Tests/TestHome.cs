[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QSLPrint.Tests;

/// <summary>A fresh QSLPRINT_HOME for a test class, so app data and documents land in a temp folder.</summary>
public static class TestHome
{
    public static string Fresh()
    {
        var dir = Path.Combine(Path.GetTempPath(), "qslprint-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("QSLPRINT_HOME", dir);
        return dir;
    }

    /// <summary>Runs `act` with the user's culture set to `name`, then puts the old one back.</summary>
    public static void InCulture(string name, Action act)
    {
        var was = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
        try { act(); }
        finally { Thread.CurrentThread.CurrentCulture = was; }
    }
}
